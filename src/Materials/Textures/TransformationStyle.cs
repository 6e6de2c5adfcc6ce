using System;

namespace Eltador.ViewModels.Materials.Textures;

/// <summary>
/// Serialized, so renaming or reordering values changes stored data.
/// </summary>
[Serializable]
public enum TransformationStyle
{
    /// <summary>
    /// Transformation of scale, rotation, and offset in Unity (mm), Twinmotion (Unreal Units)
    /// and Unreal Engine (Unreal Units)
    /// </summary>
    Metric,
    /// <summary>
    /// Transformation of scale, rotation, and offset in Rhino
    /// </summary>
    Factor
}
