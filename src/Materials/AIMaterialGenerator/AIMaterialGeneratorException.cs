using System;

namespace Eltador.ViewModels.Materials.AIMaterialGenerator;

/// <summary>
/// The exception that is thrown when AI material generator encounters an error.
/// </summary>
public class AIMaterialGeneratorException : Exception
{
    /// <summary>
    /// Standard exception constructors, so callers can wrap inner failures with context.
    /// </summary>
    public AIMaterialGeneratorException()
    {
    }

    public AIMaterialGeneratorException(string message) : base(message)
    {
    }

    public AIMaterialGeneratorException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
