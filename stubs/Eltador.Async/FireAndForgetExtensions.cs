// Replacement for the maker's library Eltador.Async: FireAndForget, running a task without awaiting it while still observing its failure.
namespace Eltador.Async
{
    public static class FireAndForgetExtensions
    {
        /// <summary>
        /// Lets the task run on; when it fails, <paramref name="onFail"/> gets the exception (cancellation is not a failure).
        /// The exception is always observed, so it never surfaces as an unobserved task exception.
        /// </summary>
        public static void FireAndForget(this Task task, Action<Exception>? onFail = null, Action? onSuccess = null)
        {
            if (task is null) throw new ArgumentNullException(nameof(task));
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    var exception = t.Exception!.InnerExceptions.Count == 1 ? t.Exception.InnerException! : t.Exception;
                    onFail?.Invoke(exception);
                }
                else if (t.IsCompletedSuccessfully)
                {
                    onSuccess?.Invoke();
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
