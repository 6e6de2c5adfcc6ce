// Stand-in for the CAD host program: ids of the flat world (the exported design as contents, instances and materials).
namespace Eltador.Cad.FlatWorld;

/// <summary>Id of a placed instance; stable while the instance exists.</summary>
public readonly record struct FlatWorldContentInstanceId(int Value)
{
    /// <summary>An id that no instance has (used by placeholders).</summary>
    public static readonly FlatWorldContentInstanceId UnusedId = new(-1);

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Id of a content (geometry, light, sound, asset, RPC) that instances refer to.</summary>
public readonly record struct FlatWorldContentId(int Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Id of a material; negative values have special meanings.</summary>
public readonly record struct FlatWorldMaterialId(int Value)
{
    /// <summary>The face has no material; the renderer's default is used.</summary>
    public static readonly FlatWorldMaterialId NoMaterialAssigned = new(-1);
    /// <summary>This side of the face is not drawn.</summary>
    public static readonly FlatWorldMaterialId HideThisSideOfFace = new(-2);
    /// <summary>The face takes the material of the instance that holds it.</summary>
    public static readonly FlatWorldMaterialId UseParentMaterial = new(-3);

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Id of a group of assets that are edited together.</summary>
public readonly record struct FlatWorldAssetGroupId(int Value)
{
    public static readonly FlatWorldAssetGroupId NoGroup = new(0);

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
