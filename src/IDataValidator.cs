/*
 * Lets validation code report an error, with the message optional.
 */
namespace Eltador.ViewModels
{
    public interface IDataValidator
    {
        void NotifyError(string message = "");
    }
}
