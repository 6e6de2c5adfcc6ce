/*
 * Holds one loaded object per asset id, made by the caller's loader on first request, until
 * Invalidate clears all entries.
 */
using System;
using System.Collections.Concurrent;

namespace Eltador.ViewModels.AssetsModernApi;

public class OfflineAssetMemoryCache : IOfflineAssetMemoryCache
{
    private readonly ConcurrentDictionary<Guid, object> _entries = new();

    public T GetOrAdd<T>(Guid assetId, Func<Guid, T> load) where T : class => (T)_entries.GetOrAdd(assetId, id => load(id));

    public void Invalidate() => _entries.Clear();
}
