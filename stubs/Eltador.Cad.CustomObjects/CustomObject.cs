// Stand-in for the CAD host program: the custom objects (lights, sounds, external documents) a user places in the design.
namespace Eltador.Cad.CustomObjects;

/// <summary>Base of every custom object the CAD host stores with its parameters.</summary>
public abstract record CustomObject;

/// <summary>Base of the light custom objects.</summary>
public abstract record Light : CustomObject;

public record SphericalLight : Light
{
    public double LuminousIntensity { get; init; }
    public double LightSourceRadius { get; init; }
}

public record IesLight : Light
{
    public double LuminousIntensity { get; init; }
    public byte[]? IesFileContent { get; init; }
    public string? FilenameHint { get; init; }
}

public record SpotLight : Light
{
    public double LuminousIntensity { get; init; }
    /// <summary>Beam angle in radians.</summary>
    public double BeamAngle { get; init; }
}

public record LinearLight : Light
{
    public double LuminousIntensity { get; init; }
    public double Length { get; init; }
}

public record RectangularLight : Light
{
    public double LuminousPower { get; init; }
    public double Length { get; init; }
    public double Width { get; init; }
}

public record DiskLight : Light
{
    public double LuminousPower { get; init; }
    public double LightSourceRadius { get; init; }
}

public record Sound : CustomObject
{
    public string? SoundFilepath { get; init; }
    public double Volume { get; init; }
    public double DistanceAtZeroVolume { get; init; }
    public double DistanceAtFullVolume { get; init; }
}

public record ExternalDocument : CustomObject
{
    public string? Filepath { get; init; }
}
