/*
 * Static hub that relays finished export actions to subscribers, raising the event with a null
 * sender.
 */
namespace Eltador.ViewModels.ClickTracking;

public static class ExportObserver
{
    public static event EventHandler<ExportUserAction> ExportComplete;

    public static void OnExportComplete(ExportUserAction e)
    {
        ExportComplete?.Invoke(null, e);
    }
}
