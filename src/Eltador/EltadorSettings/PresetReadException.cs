/*
 * Reports a failure while reading a preset. It builds a message that names the preset and keeps
 * the underlying exception as the inner exception.
 */
using System;
using Eltador.Cad.Documents;

namespace Eltador.EltadorSettings;

public class PresetReadException : PresetException
{
    public PresetReadException(PresetReference preset, ICadDocument document, Exception innerException)
      : base(
        preset,
        document,
        $"An error occurred while reading preset '{preset.Name}'.",
        innerException)
    {
    }
}
