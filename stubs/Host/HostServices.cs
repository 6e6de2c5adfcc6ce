// Stand-in for the renderer's host program: its shutdown coordination (IShutdownManager) and product-version reader (IVersionReader).
using System.Reflection;

namespace Eltador.Host;

/// <summary>
/// Shutdown with keep-alive scopes: <see cref="ShutdownAsync"/> marks the shutdown as requested and
/// completes when every open scope has been disposed.
/// </summary>
public sealed class HostShutdownManager : IShutdownManager
{
    private readonly object _sync = new();
    private readonly List<KeepAliveScope> _scopes = new();
    private TaskCompletionSource? _allClosed;
    private bool _requested;

    public bool IsShutdownRequested
    {
        get { lock (_sync) return _requested; }
    }

    /// <summary>The reasons of the scopes still open.</summary>
    public IReadOnlyList<object> OpenScopeReasons
    {
        get { lock (_sync) return _scopes.Select(s => s.Reason).ToArray(); }
    }

    public IDisposable BeginKeepAliveScope(object reason)
    {
        var scope = new KeepAliveScope(this, reason);
        lock (_sync)
        {
            _scopes.Add(scope);
        }

        return scope;
    }

    /// <summary>Requests the shutdown; the task ends when no keep-alive scope is open any more.</summary>
    public Task ShutdownAsync()
    {
        lock (_sync)
        {
            _requested = true;
            if (_scopes.Count == 0)
            {
                return Task.CompletedTask;
            }

            _allClosed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _allClosed.Task;
        }
    }

    private void Close(KeepAliveScope scope)
    {
        TaskCompletionSource? done = null;
        lock (_sync)
        {
            if (_scopes.Remove(scope) && _scopes.Count == 0 && _allClosed is not null)
            {
                done = _allClosed;
                _allClosed = null;
            }
        }

        done?.TrySetResult();
    }

    private sealed class KeepAliveScope : IDisposable
    {
        private HostShutdownManager? _owner;

        public KeepAliveScope(HostShutdownManager owner, object reason)
        {
            _owner = owner;
            Reason = reason;
        }

        public object Reason { get; }

        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Close(this);
    }
}

/// <summary>Reads the product's version from the given assembly (the library's by default).</summary>
public sealed class HostVersionReader : IVersionReader
{
    private readonly Assembly _assembly;

    public HostVersionReader()
        : this(typeof(Eltador.ViewModels.IApplicationState).Assembly)
    {
    }

    public HostVersionReader(Assembly assembly)
    {
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
    }

    public Version ProductVersion => ReadProductVersion();

    public Version ReadProductVersion()
    {
        var informational = _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is not null)
        {
            var plain = informational.Split('+', '-')[0];
            if (Version.TryParse(plain, out var version))
            {
                return version;
            }
        }

        return _assembly.GetName().Version ?? new Version(0, 0);
    }

    public string ReadTechnicalVersion()
        => _assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
           ?? (_assembly.GetName().Version ?? new Version(0, 0)).ToString();
}
