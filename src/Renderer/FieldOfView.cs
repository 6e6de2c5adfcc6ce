/*
 * Immutable field of view in degrees, tagged as horizontal or vertical. It can be built from
 * camera parameters and converted to the other orientation for a given aspect ratio.
 */
using System.Diagnostics;
using Eltador.BasicTypes;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public readonly struct FieldOfView {
    public FieldOfView(double degrees, EltadorAPI.FovType type) {
        Degrees = degrees;
        Type = type;
    }

    /// <summary>
    /// The camera stores its field of view in radians, so it is converted to degrees here.
    /// </summary>
    public FieldOfView(EltadorAPI.CameraParams cameraParams)
        : this(Calculator.RadianToDegree(cameraParams.Fov), cameraParams.FovType) {
    }

    public double Degrees { get; }
    public double Radians => Calculator.DegreeToRadian(Degrees);
    public EltadorAPI.FovType Type { get; }
    
    /// <summary>
    /// Any type other than Horizontal is treated as vertical and converted through the calculator;
    /// an already horizontal value is returned unchanged.
    /// </summary>
    public FieldOfView ToHorizontal(double aspectRatio) {
        if (Type == EltadorAPI.FovType.Horizontal) {
            return this;
        }

        return new FieldOfView(Calculator.RadianToDegree(Calculator.FovVerticalToHorizontal(Radians, aspectRatio)), EltadorAPI.FovType.Horizontal);
    }

    /// <summary>
    /// Mirror of ToHorizontal: any type other than Vertical is treated as horizontal.
    /// </summary>
    public FieldOfView ToVertical(double aspectRatio) {
        if (Type == EltadorAPI.FovType.Vertical) {
            return this;
        }

        return new FieldOfView(Calculator.RadianToDegree(Calculator.FovHorizontalToVertical(Radians, aspectRatio)), EltadorAPI.FovType.Vertical);
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string DebuggerDisplay {
        get {
            // Shows, for example, "60° Vertical", with up to two decimals; any type that is not
            // Horizontal is labelled Vertical.
            return $"{Degrees:0.##}° {(Type == EltadorAPI.FovType.Horizontal ? "Horizontal" : "Vertical")}";
        }
    }
}
