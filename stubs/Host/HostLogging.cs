// Stand-in for the renderer's host program: its logging (Microsoft.Extensions.Logging ILogger/ILoggerFactory), writing each entry as a line to a log file in the folder given to the stand-in.
using Microsoft.Extensions.Logging;

namespace Eltador.Host;

/// <summary>
/// Writes log entries to <c>&lt;folder&gt;/&lt;fileName&gt;</c>, one line each ("time level [category] message"),
/// with the exception below it. Entries under <see cref="MinimumLevel"/> are dropped.
/// </summary>
public sealed class HostLoggerFactory : ILoggerFactory
{
    private readonly object _writeLock = new();
    private readonly List<ILoggerProvider> _providers = new();
    private bool _disposed;

    public HostLoggerFactory(string folder, string fileName = "Eltador.log", LogLevel minimumLevel = LogLevel.Information)
    {
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, fileName);
        MinimumLevel = minimumLevel;
    }

    public string FilePath { get; }

    public LogLevel MinimumLevel { get; set; }

    /// <summary>Also echo entries of this level and above to the console's error stream (None: never).</summary>
    public LogLevel ConsoleLevel { get; set; } = LogLevel.None;

    public ILogger CreateLogger(string categoryName) => new HostLogger(this, categoryName ?? string.Empty);

    public void AddProvider(ILoggerProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_providers)
        {
            _providers.Add(provider);
        }
    }

    internal void Write(string category, LogLevel level, string message, Exception? exception)
    {
        if (_disposed)
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-11} [{category}] {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_writeLock)
        {
            try
            {
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The log folder went away with the host's root folder (a closed session): the line has nowhere to go.
            }
        }

        if (level >= ConsoleLevel && ConsoleLevel != LogLevel.None)
        {
            Console.Error.WriteLine(line);
        }

        ILoggerProvider[] providers;
        lock (_providers)
        {
            providers = _providers.ToArray();
        }

        foreach (var provider in providers)
        {
            provider.CreateLogger(category).Log(level, default, message, exception, (m, _) => m);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_providers)
        {
            foreach (var provider in _providers)
            {
                provider.Dispose();
            }

            _providers.Clear();
        }
    }
}

/// <summary>A logger of one category; scopes are prefixed to the message.</summary>
public sealed class HostLogger : ILogger
{
    private readonly HostLoggerFactory _factory;
    private readonly string _category;
    private readonly AsyncLocal<ImmutableScopes?> _scopes = new();

    public HostLogger(HostLoggerFactory factory, string category)
    {
        _factory = factory;
        _category = category;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        var parent = _scopes.Value;
        _scopes.Value = new ImmutableScopes(state.ToString() ?? string.Empty, parent);
        return new ScopeEnd(() => _scopes.Value = parent);
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _factory.MinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(formatter);
        var message = formatter(state, exception);
        if (_scopes.Value is { } scopes)
        {
            message = scopes + " " + message;
        }

        _factory.Write(_category, logLevel, message, exception);
    }

    private sealed record ImmutableScopes(string Text, ImmutableScopes? Parent)
    {
        public override string ToString() => Parent is null ? $"[{Text}]" : $"{Parent}[{Text}]";
    }

    private sealed class ScopeEnd(Action end) : IDisposable
    {
        private Action? _end = end;

        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
