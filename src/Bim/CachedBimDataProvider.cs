/*
 * Caches the BIM elements of the current rendering session, plus two lookups between those
 * elements and the scene's geometry items, each built on first request. Both lookups await the
 * element list and match its instance IDs against the scene's items. Clear swaps in fresh lazies
 * and raises Cleared; it runs at construction, after a qualifying renderer update, and when
 * fetching fails. A search replaces only the element list and keeps a snapshot of the full list so
 * that an empty query can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Bim;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;

namespace Eltador.ViewModels.Bim;

public sealed class CachedBimDataProvider : ICachedBimDataProvider
{
    private readonly ICadConfiguration         _cadConfiguration;
    private readonly Func<EltadorScene>        _scene;
    private readonly TryGetRenderingSession    _renderingSessionProvider;
    /// <summary>
    /// Snapshot of the full element list, taken by the first non-empty search since the last Clear;
    /// null means no search has captured it yet.
    /// </summary>
    private          IBimElement[]             _unfilteredBimElements;
    private          Lazy<Task<IBimElement[]>> _bimElements;

    private Lazy<Task<Dictionary<CadGeometryItem, IBimElement>>> _geometryItemLookup;
    private Lazy<Task<IDictionary<IBimElement, CadGeometryItem[]>>> _instancesByBimElementLookup;

    public bool IsBimSupported => _cadConfiguration.IsBimSupported;

    public event EventHandler<EventArgs> Cleared;

    public CachedBimDataProvider(ICadConfiguration cadConfiguration, Func<EltadorScene> scene, TryGetRenderingSession renderingSessionProvider)
    {
        _cadConfiguration         = cadConfiguration;
        _scene                    = scene;
        _renderingSessionProvider = renderingSessionProvider;

        // Clear creates the lazies, so every getter works before any renderer update arrives.
        Clear();
        if (IsBimSupported)
        {
            // Without BIM support nothing subscribes, so renderer updates never clear this cache.
            EltadorScene.MainSceneRendererUpdateStarting += MainSceneRendererUpdateStarting;
        }
    }

    private void MainSceneRendererUpdateStarting(object sender, Eltador.SceneModel.RendererUpdateEventArgs e)
    {
        // Clears only after the update succeeds, and only when the BIM data flag is set and at
        // least one geometry item changed.
        e.OnUpdateSucceeded(
            result =>
            {
                if (result.RendererChanges.HasFlag(Eltador.SceneModel.RendererUpdateCategories.BimData)
                        && result.ChangedObjects.OfType<CadGeometryItem>().Any())
                {
                    Clear();
                }
            });
    }

    public Task<IBimElement[]> GetBimElementsOfActiveViewAsync() => _bimElements.Value;

    public async Task<IBimElement> GetByCadGeometryItemAsync(CadGeometryItem geometryItem)
    {
        var lookup = await _geometryItemLookup.Value;
        lookup.TryGetValue(geometryItem, out var bimElement);

        return bimElement;
    }

    public async Task<IEnumerable<CadGeometryItem>> GetInstancesByBimElementAsync(IBimElement element)
    {
        var lookup = await _instancesByBimElementLookup.Value;
        // Elements without an entry give an empty sequence instead of null.
        return lookup.TryGetValue(element, out var instances) ? instances : [];
    }

    public async Task ApplySearchQueryAsync(string query)
    {
        if (string.IsNullOrEmpty(query))
        {
            // Null here means no search ran since Clear, so the current list is already
            // unfiltered.
            if (_unfilteredBimElements != null)
            {
                _bimElements = new Lazy<Task<IBimElement[]>>(() => Task.FromResult(_unfilteredBimElements));
            }

            return;
        }

        // Each query filters the full snapshot, not the previous result, so going from "wal" back
        // to "wa" widens the result again.
        if (_unfilteredBimElements == null)
        {
            _unfilteredBimElements = await _bimElements.Value;
        }

        var filteredItems = _unfilteredBimElements.Where(BimElementComparer).ToArray();
        _bimElements = new Lazy<Task<IBimElement[]>>(() => Task.FromResult(filteredItems));
        return;

        bool BimElementComparer(IBimElement bimElement)
        {
            return Predicate(bimElement.Name) || Predicate(bimElement.CategoryName);
        }

        // Case-insensitive substring match on name or category, so the query "door" matches a name
        // "Front Door" or a category "Doors".
        bool Predicate(string str) => str.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) > -1;
    }

    public void Clear()
    {
        // Replacing the lazies drops all cached tasks, and the next access of each starts a new
        // fetch or build.
        _bimElements                 = new Lazy<Task<IBimElement[]>>(CacheBimElementsAsync);
        _geometryItemLookup          = new Lazy<Task<Dictionary<CadGeometryItem, IBimElement>>>(CacheBimElementsByGeometryItemAsync);
        _unfilteredBimElements       = null;
        _instancesByBimElementLookup = new Lazy<Task<IDictionary<IBimElement, CadGeometryItem[]>>>(CacheGeometryItemsByBimElementIdsAsync);

        Cleared?.Invoke(this, EventArgs.Empty);
    }

    private async Task<IBimElement[]> CacheBimElementsAsync()
    {
        try
        {
            // With no BIM support or no session, the result is an empty array, which stays cached
            // until the next Clear.
            if (IsBimSupported)
            {
                var cadRenderingSession = _renderingSessionProvider();
                if (cadRenderingSession != null)
                {
                    return await cadRenderingSession.GetAllBimElementsAsync();
                }
            }

            return Array.Empty<IBimElement>();
        }
        catch
        {
            // If the collecting of BIM data failed, we need to reset the state of this controller.
            Clear();
            // Callers already holding the task still see the exception, while the lazy created by
            // Clear lets the next request retry.
            throw;
        }
    }

    private async Task<Dictionary<CadGeometryItem, IBimElement>> CacheBimElementsByGeometryItemAsync()
    {
        var dict = new Dictionary<CadGeometryItem, IBimElement>();

        // Awaits whichever element list the field holds when this lookup is first built, filtered
        // or not.
        var bimElements = await _bimElements.Value;
        // ToDictionary throws if two scene items share an instance ID.
        var ids2Items = _scene().CadWorld.Items.OfType<CadGeometryItem>().ToDictionary(cgi => cgi.CadInstanceId);

        foreach (var bimElement in bimElements)
        {
            foreach (var instanceId in bimElement.AssociatedInstanceIds)
            {
                if (ids2Items.TryGetValue(instanceId, out var item))
                {
                    // If several elements list the same instance ID, the last one enumerated wins.
                    dict[item] = bimElement;
                }
            }
        }

        return dict;
    }

    private async Task<IDictionary<IBimElement, CadGeometryItem[]>> CacheGeometryItemsByBimElementIdsAsync()
    {
        // Cache the render instance IDs of BIM elements for faster resolution.
        var renderInstanceCache = new Dictionary<IBimElement, CadGeometryItem[]>();

        var bimElements = await _bimElements.Value;
        var ids2Items = _scene().CadWorld.Items.OfType<CadGeometryItem>().ToDictionary(cgi => cgi.CadInstanceId);

        foreach (var bimElement in bimElements)
        {
            var renderInstances = new List<CadGeometryItem>();

            foreach (var instanceId in bimElement.AssociatedInstanceIds)
            {
                if (ids2Items.TryGetValue(instanceId, out var item))
                {
                    renderInstances.Add(item);
                }
            }

            // Every element gets an entry, which is an empty array when none of its IDs match a
            // scene item.
            renderInstanceCache[bimElement] = renderInstances.ToArray();
        }

        return renderInstanceCache;
    }
}
