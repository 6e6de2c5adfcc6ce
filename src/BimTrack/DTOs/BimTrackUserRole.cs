using System;

namespace Eltador.ViewModels.BimTrack.DTOs;

/// <summary>
///     Model class describing a user role in a BimTrack Project.
/// </summary>
[Serializable]
public enum BimTrackUserRole
{
    /// <summary>
    /// Explicit values ascend with permissions, from read to full control.
    /// </summary>
    Reader = 0,
    Editor = 1,
    Admin = 2
}
