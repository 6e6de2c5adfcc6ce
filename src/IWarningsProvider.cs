/*
 * Holds the settable flag that controls whether the documents warning is shown.
 */
namespace Eltador.ViewModels
{
    public interface IWarningsProvider
    {
        bool ShowDocumentsWarning { get; set; }
    }
}
