// Replacement for the maker's base library (namespace Eltador): IDispatcher, the UI-thread dispatcher that the host program provides.
namespace Eltador
{
    public interface IDispatcher
    {
        /// <summary>True when the calling thread is the dispatcher's thread.</summary>
        bool CheckAccess();

        /// <summary>Runs the action on the dispatcher's thread and waits for it.</summary>
        void Invoke(Action action);

        /// <summary>Runs the function on the dispatcher's thread and returns its result.</summary>
        T Invoke<T>(Func<T> func);

        /// <summary>Queues the action on the dispatcher's thread; the task completes when it has run.</summary>
        Task InvokeAsync(Action action);

        /// <summary>Queues the function on the dispatcher's thread; the task gives its result.</summary>
        Task<T> InvokeAsync<T>(Func<T> func);

        /// <summary>Queues the action on the dispatcher's thread without waiting.</summary>
        void Post(Action action);
    }
}
