using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Represents a view model for a specific bim track project.
/// </summary>
public struct ProjectViewModel
{
    /// <summary>
    /// The <see cref="BimTrackHub"/> this <see cref="ProjectViewModel"/> belongs to.
    /// </summary>
    public BimTrackHub Hub { get; }
    /// <summary>
    /// The <see cref="BimTrackProject"/> this <see cref="ProjectViewModel"/> represents.
    /// </summary>
    public BimTrackProject Project { get; }

    /// <summary>
    /// Initializes a new <see cref="ProjectViewModel"/>.
    /// </summary>
    /// <param name="hub">The <see cref="BimTrackHub"/> this <see cref="ProjectViewModel"/> belongs to.</param>
    /// <param name="project">The <see cref="BimTrackProject"/> this <see cref="ProjectViewModel"/> represents.</param>
    public ProjectViewModel(BimTrackHub hub, BimTrackProject project)
    {
        Hub = hub;
        Project = project;
    }

    /// <inheritdoc />
    public static explicit operator BimTrackProjectId?(ProjectViewModel vm) => Equals(vm, null) ? null : new BimTrackProjectId(vm.Hub.Id, vm.Project.Id);
}
