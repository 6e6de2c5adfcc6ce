using System;
using System.ComponentModel;
using System.Xml.Serialization;
using GlmSharp;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// A saved camera viewpoint of an issue, with an optional position, orientation and captured image.
/// </summary>
public interface IViewport : INotifyPropertyChanged
{
    int Id { get; }

    /// <summary>
    /// Represents a reference back to the persisted object hierarchy (which is a two-way reference).
    /// </summary>
    ICollaborationIssue Owner { get; }

    /// <summary>
    /// Null means that value was not recorded.
    /// </summary>
    vec3? Position { get; set; }
    quat? CameraOrientation { get; set; }
    vec3? CameraPosition { get; set; }

    /// <summary>
    /// Guid of the stored image resource for this viewpoint.
    /// </summary>
    [ResourceGuid]
    Guid Image { get; set; }
}
