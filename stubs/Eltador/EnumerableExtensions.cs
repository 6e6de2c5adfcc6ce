// Replacement for the maker's base library (namespace Eltador): small extension methods on sequences and tasks used throughout the code.
using System.Runtime.CompilerServices;

namespace Eltador
{
    public static class EnumerableExtensions
    {
        /// <summary>Runs the action for each item, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (action is null) throw new ArgumentNullException(nameof(action));
            foreach (var item in source)
                action(item);
        }
    }

    public static class TaskAwaitExtensions
    {
        /// <summary>Short for <c>ConfigureAwait(false)</c>: the continuation does not return to the captured context.</summary>
        public static ConfiguredTaskAwaitable Caf(this Task task) => task.ConfigureAwait(false);

        /// <inheritdoc cref="Caf(Task)"/>
        public static ConfiguredTaskAwaitable<T> Caf<T>(this Task<T> task) => task.ConfigureAwait(false);

        /// <inheritdoc cref="Caf(Task)"/>
        public static ConfiguredValueTaskAwaitable Caf(this ValueTask task) => task.ConfigureAwait(false);

        /// <inheritdoc cref="Caf(Task)"/>
        public static ConfiguredValueTaskAwaitable<T> Caf<T>(this ValueTask<T> task) => task.ConfigureAwait(false);
    }
}
