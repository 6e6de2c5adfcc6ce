// Replacement for the maker's library Eltador.Extensions: MessageBus, which posts work onto the caller's message loop to run after the current message.
namespace Eltador.Extensions
{
    public static class MessageBus
    {
        /// <summary>
        /// Runs <paramref name="action"/> later, after the current message has been handled: posted to the caller's synchronization
        /// context (the UI thread's message loop) when there is one, otherwise queued to the thread pool.
        /// </summary>
        public static void PostOnMessageBox(Action action)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));
            var context = SynchronizationContext.Current;
            if (context != null)
                context.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}
