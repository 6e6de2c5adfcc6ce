/*
 * Maps each of the three projection modes to its localised display name for the interface.
 */
using System;

using Eltador.BasicTypes;

namespace Eltador.ViewModels.ViewManagement;

public static class ProjectionModesExtension
{
    public static string GetModeName(this ProjectionModes projectionMode)
    {
        // Any other enum value throws ArgumentOutOfRangeException instead of returning a fallback
        // name.
        return projectionMode switch
        {
            ProjectionModes.Perspective => Localization.ViewManagement.ProjectionModeNames_Perspective,
            ProjectionModes.TwoPoint => Localization.ViewManagement.ProjectionModeNames_TwoPoint,
            ProjectionModes.Orthographic => Localization.ViewManagement.ProjectionModeNames_Orthographic,
            _ => throw new ArgumentOutOfRangeException(nameof(projectionMode), projectionMode, null),
        };
    }
}
