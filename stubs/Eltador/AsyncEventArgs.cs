// Replacement for the maker's base library (namespace Eltador): AsyncEventArgs, event arguments that collect tasks the raiser can await.
namespace Eltador
{
    public class AsyncEventArgs : EventArgs
    {
        private readonly List<Task> _awaitedTasks = new();

        public new static AsyncEventArgs Empty => new();

        /// <summary>Registers a task that the raiser of the event waits for.</summary>
        public void AddAwaitedTask(Task task)
        {
            if (task is null) throw new ArgumentNullException(nameof(task));
            lock (_awaitedTasks) _awaitedTasks.Add(task);
        }

        public IReadOnlyList<Task> AwaitedTasks
        {
            get { lock (_awaitedTasks) return _awaitedTasks.ToArray(); }
        }

        /// <summary>Waits for all tasks that handlers registered.</summary>
        public Task WhenAll() => Task.WhenAll(AwaitedTasks);
    }
}

namespace Eltador
{
    public static class AsyncEventHandlerExtensions
    {
        /// <summary>Raises the event and then waits for every task the handlers registered with <see cref="AsyncEventArgs.AddAwaitedTask"/>.</summary>
        public static async Task InvokeAsync<TArgs>(this EventHandler<TArgs>? handler, object? sender, TArgs args)
            where TArgs : AsyncEventArgs
        {
            if (args is null) throw new ArgumentNullException(nameof(args));
            handler?.Invoke(sender, args);
            await args.WhenAll().ConfigureAwait(false);
        }
    }
}
