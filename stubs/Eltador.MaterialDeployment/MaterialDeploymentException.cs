// Replacement for the maker's material deployment service library (Eltador.MaterialDeployment): its error.
using System;

namespace Eltador.MaterialDeployment
{
    /// <summary>The material library cannot answer (unknown material, unreadable library data).</summary>
    public class MaterialDeploymentException : Exception
    {
        public MaterialDeploymentException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
