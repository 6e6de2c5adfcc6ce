namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
/// In-memory data of the offline asset library that becomes stale when the library files change.
/// </summary>
public interface IOfflineAssetMemoryCache
{
    /// <summary>Drops everything held, so it is read again from the files.</summary>
    void Invalidate();
}
