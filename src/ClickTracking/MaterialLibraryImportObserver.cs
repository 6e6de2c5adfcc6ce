/*
 * Static hub that relays finished material library imports to subscribers with a null sender; with
 * no subscribers the call does nothing.
 */
namespace Eltador.ViewModels.ClickTracking;

public static class MaterialLibraryImportObserver
{
    public static event EventHandler<MaterialLibraryImportUserAction> MaterialImportComplete;

    public static void OnMaterialImportComplete(MaterialLibraryImportUserAction e)
    {
        MaterialImportComplete?.Invoke(null, e);
    }
}
