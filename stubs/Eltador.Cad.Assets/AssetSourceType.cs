// Stand-in for the CAD host program: where an asset comes from.
namespace Eltador.Cad.Assets;

/// <summary>
/// Source of an asset. The library's files name the same few sources in several ways; names
/// that mean the same source are aliases of one value.
/// </summary>
public enum AssetSourceType
{
    None = 0,

    /// <summary>Assets of the user's own (custom) library on disk.</summary>
    Local = 1,
    FileSystem = Local,
    Sketchup = Local,
    LocalLibrary = Local,
    Custom = Local,
    CustomStandalone = Local,
    Enmod = Local,

    /// <summary>Assets of the online content service.</summary>
    Remote = 2,
    Cosmos = Remote,
    Cloud = Remote,
    Online = Remote,
    CloudStorage = Remote,
    Rad = Remote,

    /// <summary>Assets installed for offline use.</summary>
    OfflineStore = 3,
    OfflineAsset = OfflineStore,

    /// <summary>Legacy RPC assets served by the asset service.</summary>
    Raas = 4,

    /// <summary>The predefined materials library.</summary>
    PredefinedMaterials = 5,
}
