/*
 * Severity of a view error: Critical, or a Hint.
 */
namespace Eltador.ViewModels.ViewManagement
{
    public enum ViewErrorType
    {
        Critical,
        Hint
    }
}
