// Stand-in for the CAD host program: the properties of a CAD view that can be written, and the results.
namespace Eltador.Cad.Views;

/// <summary>Changes to write into a view; a null member is left as it is.</summary>
public record ViewProperties
{
    public string? Name { get; init; }
    public Camera? Camera { get; init; }
    public SunPosition? SunPosition { get; init; }
}

public enum ViewProperty
{
    Name,
    CameraView,
    CameraProjectionMode,
    SunPosition,
}

public enum ViewPropertySetResult
{
    Success,
    Failed,
    Unchanged,
}

public enum SetCameraResult
{
    Success,
    Failure,
    Cancelled,
}

/// <summary>Answer of the host to a proposed view name.</summary>
public record ViewNameValidationResult(bool IsNameValid, string? ErrorMessage)
{
    public static ViewNameValidationResult Valid { get; } = new(true, null);
}

/// <summary>Projection of the current viewport, for asking whether a view can be created from it.</summary>
public enum ProjectionState
{
    Perspective,
    Parallel,
    Slanted,
}
