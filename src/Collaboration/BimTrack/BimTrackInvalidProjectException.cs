using System;
using Eltador.ViewModels.BimTrack;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// Represents an error caused because of an invalid project.
/// </summary>
public class BimTrackInvalidProjectException : Exception
{
    /// <summary>
    /// Initializes a new <see cref="BimTrackInvalidProjectException"/>.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="projectId">The <see cref="BimTrackProjectId"/> that caused this exception.</param>
    public BimTrackInvalidProjectException(string message, BimTrackProjectId projectId) : base(message)
    {
        // Keeps the offending project so handlers can tell which selection to reject.
        ProjectId = projectId;
    }
    
    /// <summary>
    /// Gets the <see cref="BimTrackProjectId"/> that caused this exception.
    /// </summary>
    public BimTrackProjectId ProjectId { get; }
}
