// Stand-in for the CAD host program: the exported world's contents (lights, sounds, assets, RPCs), materials and ids.
using Eltador.Cad.Assets;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.Cad.ExportedWorld;

/// <summary>
/// Id of an exported element: a number given by the host, or the identity of an exported object
/// (two ids made from the same object are equal).
/// </summary>
public readonly struct ExportId : IEquatable<ExportId>
{
    private readonly object? _reference;
    private readonly long _value;

    public ExportId(long value)
    {
        _value = value;
        _reference = null;
    }

    public ExportId(object reference)
    {
        _reference = reference ?? throw new ArgumentNullException(nameof(reference));
        _value = 0;
    }

    /// <summary>The element has no material.</summary>
    public static readonly ExportId NoMaterialAssigned = new(-1);
    /// <summary>This side is not drawn.</summary>
    public static readonly ExportId HideThisSideOfFace = new(-2);
    /// <summary>The element takes the material of its parent.</summary>
    public static readonly ExportId UseParentMaterial = new(-3);

    /// <summary>True for a real element: not default and not one of the special material ids.</summary>
    public bool HasValue => _reference is not null || _value > 0;

    /// <summary>The referenced object, or the number as a boxed long.</summary>
    public object Id => _reference ?? _value;

    public bool Equals(ExportId other) =>
        _reference is null ? other._reference is null && _value == other._value : ReferenceEquals(_reference, other._reference);

    public override bool Equals(object? obj) => obj is ExportId other && Equals(other);

    public override int GetHashCode() =>
        _reference is null ? _value.GetHashCode() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_reference);

    public static bool operator ==(ExportId left, ExportId right) => left.Equals(right);
    public static bool operator !=(ExportId left, ExportId right) => !left.Equals(right);

    public override string ToString() =>
        _reference is null
            ? _value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{_reference.GetType().Name}#{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_reference):x8}";
}

/// <summary>A material of the exported world: the design's material and an optional alternative.</summary>
public sealed record WorldGraphMaterial
{
    public string Name { get; init; } = string.Empty;
    public Materials.Material? MainMaterial { get; init; }
    /// <summary>Used instead of the main material when alternative materials are switched on.</summary>
    public Materials.Material? AlternativeMaterial { get; init; }
}

/// <summary>Base of every content the host exports (geometry, light, sound, asset, RPC).</summary>
public abstract record ExportedModelContent;

/// <summary>Mesh geometry of the exported world tree, made of faces.</summary>
public record ExportedGeometry : ExportedModelContent
{
    public Eltador.WorldExport.ExportedFace[] Faces { get; init; } = Array.Empty<Eltador.WorldExport.ExportedFace>();
    public BillboardConfiguration BillboardConfiguration { get; init; }
}

/// <summary>Base of the exported lights; intensity in candela (or lumen for area lights).</summary>
public abstract record ExportedLight : ExportedModelContent
{
    public double Intensity { get; init; }
    /// <summary>Light colour, or null to take the colour of the light's material.</summary>
    public vec3? Color { get; init; }
    /// <summary>The host's light could not be matched exactly and was approximated.</summary>
    public bool IsApproximationOfCadLight { get; init; }
}

public sealed record ExportedPointLight : ExportedLight
{
    public double LightSourceRadius { get; init; }
}

public sealed record ExportedSpotLight : ExportedLight
{
    /// <summary>Beam angle in radians.</summary>
    public double BeamAngle { get; init; }
}

public sealed record ExportedIesLight : ExportedLight
{
    public byte[] IesFileContent { get; init; } = Array.Empty<byte>();
    public string IesFile { get; init; } = string.Empty;
}

public sealed record ExportedLinearLight : ExportedLight
{
    public double Length { get; init; }
}

public sealed record ExportedRectangularLight : ExportedLight
{
    public double Length { get; init; }
    public double Width { get; init; }
}

public sealed record ExportedDiskLight : ExportedLight
{
    public double LightSourceRadius { get; init; }
}

/// <summary>A light with a free shape and distribution (e.g. from Revit families).</summary>
public sealed record ExportedComplexLight : ExportedLight
{
    public EltadorAPI.LightShape LightShape { get; init; }
    public EltadorAPI.LightDistribution LightDistribution { get; init; }
    public byte[]? IesFileContent { get; init; }
    public string IesFile { get; init; } = string.Empty;
    /// <summary>Beam angle in radians.</summary>
    public float BeamAngle { get; init; }
    /// <summary>First size of the shape (length or radius) in metres.</summary>
    public float ShapeParam1 { get; init; }
    /// <summary>Second size of the shape (width) in metres.</summary>
    public float ShapeParam2 { get; init; }
}

public sealed record ExportedSound : ExportedModelContent
{
    public string SoundFile { get; init; } = string.Empty;
    public float Volume { get; init; } = 100;
    public float DistanceAtFullVolume { get; init; } = 1;
    public float DistanceAtZeroVolume { get; init; } = 20;
}

/// <summary>An asset placed in the design.</summary>
public sealed record ExportedAsset : ExportedModelContent
{
    public AssetSourceType Source { get; init; }
    /// <summary>Variant id of the asset.</summary>
    public Guid Id { get; init; }
}

/// <summary>A (Revit) RPC placed in the design, replaced by an asset in the renderer.</summary>
public sealed record ExportedRpc : ExportedModelContent
{
    /// <summary>Id of the RPC content (the RPC file's identifier).</summary>
    public string Guid { get; init; } = string.Empty;
    public bool IgnoreFitAabb { get; init; }
    public double HeightInFeet { get; init; }
    public dvec3 BbSize { get; init; }
}
