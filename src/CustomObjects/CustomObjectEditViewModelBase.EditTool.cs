using System.Threading.Tasks;

namespace Eltador.ViewModels.CustomObjects
{
    public abstract partial class CustomObjectEditViewModelBase<TCustomObject>
    {
        /// <summary>
        /// Starts the CAD host's interactive edit tool for the selected object. Failures are only
        /// logged, like the other calls into the host.
        /// </summary>
        private void StartEditTool()
        {
            CustomObjects
                .StartEditToolAsync()
                .ContinueWith(t => Logger.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
