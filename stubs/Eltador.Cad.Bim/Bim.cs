// Stand-in for the CAD host program: BIM elements (design elements with properties) of the exported world.
using Eltador.Cad.FlatWorld;

namespace Eltador.Cad.Bim;

/// <summary>One property of a BIM element; properties without a group are shown at the top.</summary>
public sealed record BimInfo(string Name, object Value, BimInfoUnit Unit = BimInfoUnit.None, string? GroupName = null);

/// <summary>A design element with its properties and the exported instances that show it.</summary>
public interface IBimElement
{
    string? Name { get; }
    string? CategoryName { get; }
    FlatWorldContentInstanceId[] AssociatedInstanceIds { get; }
    Task<BimInfo[]> GetAllInfoAsync();
}

/// <summary>A BIM element held in memory by the stand-in.</summary>
public sealed class CadBimElement : IBimElement
{
    private readonly BimInfo[] _info;

    public CadBimElement(string? name, string? categoryName, IEnumerable<FlatWorldContentInstanceId> associatedInstanceIds, IEnumerable<BimInfo> info)
    {
        Name = name;
        CategoryName = categoryName;
        AssociatedInstanceIds = associatedInstanceIds.ToArray();
        _info = info.ToArray();
    }

    public string? Name { get; }
    public string? CategoryName { get; }
    public FlatWorldContentInstanceId[] AssociatedInstanceIds { get; }

    public Task<BimInfo[]> GetAllInfoAsync() => Task.FromResult(_info.ToArray());
}
