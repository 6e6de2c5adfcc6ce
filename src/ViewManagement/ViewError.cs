/*
 * Pairs an error title with a message that stays null when it is omitted.
 */
namespace Eltador.ViewModels.ViewManagement
{
    public class ViewError
    {
        public string Title { get; }

        public string Message { get; }

        public ViewError(string title, string message = null)
        {
            Title = title;
            Message = message;
        }
    }
}
