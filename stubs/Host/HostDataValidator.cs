// Stand-in for the renderer's host program: its error dialog for invalid input (IDataValidator); the errors are logged and kept for the host to show.
using Eltador.ViewModels;
using Microsoft.Extensions.Logging;

namespace Eltador.Host;

/// <summary>Keeps every reported validation error in order and logs it; the host reads them.</summary>
public sealed class HostDataValidator : IDataValidator
{
    private readonly ILogger _logger;
    private readonly List<string> _errors = new();

    public HostDataValidator(ILogger logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<string> Errors
    {
        get { lock (_errors) return _errors.ToArray(); }
    }

    public void NotifyError(string message = "")
    {
        message ??= string.Empty;
        lock (_errors)
        {
            _errors.Add(message);
        }

        _logger.LogWarning("Invalid input{Separator}{Message}", message.Length > 0 ? ": " : string.Empty, message);
    }
}
