// Stand-in for the renderer's API (Eltador.RendererApi): the collection that maps exported materials to renderer material ids.
using Eltador.Cad.ExportedWorld;

namespace Eltador.RendererApi;

/// <summary>
/// Hands out one renderer material id per exported material (ids from 1; 0 is the default material) and raises
/// MaterialAdded when a material first gets an id, so the caller can send it.
/// </summary>
public class EltadorMaterialCollection : IEltadorMaterialCollection
{
    public const int DefaultMaterialId = 0;

    private readonly object _gate = new();
    private readonly Dictionary<ExportId, int> _ids = new();
    private int _nextId = 1;

    public event EventHandler<MaterialAddedEventArgs>? MaterialAdded;

    /// <summary>The id of the material; a material without one gets the next id. Materials that are not assigned use the default material.</summary>
    public int GetId(ExportId material)
    {
        if (material == ExportId.NoMaterialAssigned || material == ExportId.UseParentMaterial)
            return DefaultMaterialId;

        int id;
        lock (_gate)
        {
            if (_ids.TryGetValue(material, out id))
                return id;
            id = _nextId++;
            _ids[material] = id;
        }

        MaterialAdded?.Invoke(this, new MaterialAddedEventArgs(material, id));
        return id;
    }

    public bool HasId(ExportId material, out int materialId)
    {
        lock (_gate) return _ids.TryGetValue(material, out materialId);
    }

    public bool RemoveId(ExportId material, out int materialId)
    {
        lock (_gate) return _ids.Remove(material, out materialId);
    }

    /// <summary>Sends the default material (id 0) that unassigned faces use.</summary>
    public void SendDefaultMaterials(IEltadorWorldApi worldApi)
    {
        var parameter = MaterialParameter.Default;
        var textures = TextureParams.Default;
        worldApi.AddMaterial(DefaultMaterialId, ref parameter, ref textures);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _ids.Clear();
            _nextId = 1;
        }
    }
}
