using System;

namespace Eltador.ViewModels.Collaboration.Bcf
{
    /// <summary>
    /// The message carries the name of the archive element that could not be read.
    /// </summary>
    public class BcfContentElementNotFoundException : Exception
    {
        public BcfContentElementNotFoundException(string missingElement)
            : base(missingElement)
        {
        }
    }
}
