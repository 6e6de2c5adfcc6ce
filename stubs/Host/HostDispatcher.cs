// Stand-in for the renderer's host program: its UI-thread dispatcher (IDispatcher) with one UI thread of its own and a SynchronizationContext on it.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Eltador.Host;

/// <summary>
/// The host's UI thread: one thread that runs the work given to it, in the order given. Code that
/// runs on it sees <see cref="SynchronizationContext.Current"/> set to <see cref="SynchronizationContext"/>,
/// so <c>TaskScheduler.FromCurrentSynchronizationContext()</c> and <c>await</c> continuations come back to it.
/// </summary>
public sealed class HostDispatcher : IDispatcher, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly Thread _thread;
    private int _disposed;

    public HostDispatcher(string threadName = "Host UI thread")
    {
        SynchronizationContext = new HostSynchronizationContext(this);
        _thread = new Thread(Run) { IsBackground = true, Name = threadName };
        _thread.Start();
    }

    /// <summary>The synchronization context of the UI thread.</summary>
    public SynchronizationContext SynchronizationContext { get; }

    /// <summary>Raised (on the UI thread) when work posted without a waiter throws.</summary>
    public event EventHandler<Exception>? UnhandledException;

    public bool CheckAccess() => Thread.CurrentThread == _thread;

    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (CheckAccess())
        {
            action();
            return;
        }

        InvokeAsync(action).GetAwaiter().GetResult();
    }

    public T Invoke<T>(Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        if (CheckAccess())
        {
            return func();
        }

        return InvokeAsync(func).GetAwaiter().GetResult();
    }

    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return InvokeAsync(() =>
        {
            action();
            return true;
        });
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (Volatile.Read(ref _disposed) != 0)
        {
            // The host's UI thread has shut down: work that arrives later is not run.
            completion.SetCanceled();
            return completion.Task;
        }

        Enqueue(_ =>
        {
            try
            {
                completion.SetResult(func());
            }
            catch (OperationCanceledException e)
            {
                completion.SetCanceled(e.CancellationToken);
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }
        }, null);
        return completion.Task;
    }

    /// <summary>Runs asynchronous work on the UI thread (its awaits come back to the UI thread); the task ends with it.</summary>
    public Task RunAsync(Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return InvokeAsync(work).Unwrap();
    }

    /// <summary>Runs asynchronous work on the UI thread and gives its result.</summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return InvokeAsync(work).Unwrap();
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Enqueue(_ => action(), null);
    }

    internal void Enqueue(SendOrPostCallback callback, object? state)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            // The host's UI thread has shut down: work that arrives later is not run.
            return;
        }

        try
        {
            _queue.Add((callback, state));
        }
        catch (InvalidOperationException)
        {
            // Shut down between the check and the add.
        }
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            try
            {
                callback(state);
            }
            catch (Exception e)
            {
                var handler = UnhandledException;
                if (handler is null)
                {
                    // Like a UI framework: an exception nobody waits for ends the program, not silently.
                    ExceptionDispatchInfo.Capture(e).Throw();
                }

                handler(this, e);
            }
        }
    }

    /// <summary>Runs what is queued so far, then ends the UI thread.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _queue.CompleteAdding();
        if (!CheckAccess())
        {
            _thread.Join();
        }
    }

    private sealed class HostSynchronizationContext : SynchronizationContext
    {
        private readonly HostDispatcher _dispatcher;

        public HostSynchronizationContext(HostDispatcher dispatcher) => _dispatcher = dispatcher;

        public override void Post(SendOrPostCallback d, object? state) => _dispatcher.Enqueue(d, state);

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (_dispatcher.CheckAccess())
            {
                d(state);
                return;
            }

            _dispatcher.InvokeAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
