using System;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.BimTrack.DTOs;

/// <summary>
///     Model class describing a view type
/// </summary>
[Serializable]
public enum ViewType
{
    /// <summary>
    /// Zero means no view type is set.
    /// </summary>
    None = 0,
    TwoD = 1,
    ThreeD = 2,
    [EnumMember(Value = "Perspective")]
    Perspectiveviewport = 3,
    [EnumMember(Value = "Orthogonal")]
    Orthographicviewport = 4
}
