/*
 * Reports a failure while writing a preset. The message names the preset and the original
 * exception is kept as the inner exception.
 */
using System;
using Eltador.Cad.Documents;

namespace Eltador.EltadorSettings
{
    public class PresetWriteException : PresetException
    {
        public PresetWriteException(PresetReference preset, ICadDocument document, Exception innerException)
          : base(
            preset,
            document,
            $"An error occurred while writing preset '{preset.Name}'.",
            innerException)
        {
        }
    }
}
