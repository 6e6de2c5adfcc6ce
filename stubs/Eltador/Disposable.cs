// Replacement for the maker's base library (namespace Eltador): Disposable, a base class with the dispose pattern (Dispose(bool) runs once) and Disposable.Create for an action run on dispose.
namespace Eltador
{
    public class Disposable : IDisposable
    {
        private int _disposed;

        protected Disposable()
        {
        }

        /// <summary>A disposable that does nothing.</summary>
        public static IDisposable Empty => new Disposable();

        /// <summary>Creates an IDisposable that runs <paramref name="onDispose"/> on the first Dispose call.</summary>
        public static IDisposable Create(Action onDispose) => new ActionDisposable(onDispose ?? throw new ArgumentNullException(nameof(onDispose)));

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        /// <summary>Disposes once; later calls do nothing.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases the resources; <paramref name="disposing"/> is true when called from <see cref="Dispose()"/>.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        private sealed class ActionDisposable(Action onDispose) : Disposable
        {
            protected override void Dispose(bool disposing)
            {
                if (disposing) onDispose();
            }
        }
    }
}
