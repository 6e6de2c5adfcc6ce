/*
 * Tracks which family classes of a CAD world layer are visible, defaulting to visible. Changing a
 * class or resetting notifies only the affected geometry items, grouped in one batch.
 */
using System.Collections.Concurrent;
using Eltador.RendererApi;

namespace Eltador.ViewModels;

public class FamilyClassVisibility
{
    private readonly ConcurrentDictionary<FamilyClass, bool> _inner;
    private readonly CadWorldLayer _layer;

    public FamilyClassVisibility(CadWorldLayer layer)
    {
        _inner = new();
        _layer = layer;
    }

    public bool this[FamilyClass familyClass]
    {
        // GetOrAdd records true for a class not seen before, so reading also populates the map.
        get => _inner.GetOrAdd(familyClass, true);
        set
        {
            // Setting the current value does nothing and notifies no item.
            if (this[familyClass] == value)
                return;

            _inner[familyClass] = value;

            using var _ = _layer.Scene.BeginBatchUpdate();
            foreach (var item in _layer.Items.OfType<CadGeometryItem>().Where(i => i.FamilyClass == familyClass))
                item.OnFamilyVisibilyChanged();
        }
    }

    public void Reset()
    {
        // Hidden classes are gathered before clearing, so only items whose visibility actually
        // returns are notified.
        var hiddenClasess = _inner.Where(kvp => !kvp.Value)
            .Select(kvp => kvp.Key)
            .ToHashSet();

        _inner.Clear();

        using var _ = _layer.Scene.BeginBatchUpdate();
        foreach (var item in _layer.Items.OfType<CadGeometryItem>().Where(i => hiddenClasess.Contains(i.FamilyClass)))
            item.OnFamilyVisibilyChanged();
    }
}
