/*
 * Base class for preset failures. It carries the preset reference and the CAD document involved,
 * along with a message and the underlying exception, all set at construction.
 */
using System;
using Eltador.Cad.Documents;

namespace Eltador.EltadorSettings;

public abstract class PresetException : ApplicationException
{
    public PresetReference Preset { get; }

    public ICadDocument Document { get; }

    protected PresetException(PresetReference preset, ICadDocument document, string message, Exception innerException)
          : base(message, innerException)
    {
        Preset = preset;
        Document = document;
    }
}
