// Stand-in for the renderer's host program: the progress overlay of its renderer window (IRendererProgressOverlay); it shows each progress until that progress completes.
using System.ComponentModel;
using Eltador.Progress;
using Eltador.RendererApi;

namespace Eltador.Host;

/// <summary>Keeps the progresses shown in the renderer window, in the order shown; a completed one leaves the overlay.</summary>
public sealed class HostRendererProgressOverlay : IRendererProgressOverlay
{
    private readonly object _sync = new();
    private readonly List<IProgressInfo> _shown = new();

    /// <summary>Raised when a progress is shown or leaves the overlay.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<IProgressInfo> Shown
    {
        get { lock (_sync) return _shown.ToArray(); }
    }

    /// <summary>The progress on top (the latest shown that is still running), or null.</summary>
    public IProgressInfo? Current
    {
        get { lock (_sync) return _shown.Count > 0 ? _shown[^1] : null; }
    }

    public void ShowProgress(IProgressInfo progressInfo)
    {
        ArgumentNullException.ThrowIfNull(progressInfo);
        if (progressInfo.IsCompleted)
        {
            return;
        }

        lock (_sync)
        {
            if (_shown.Contains(progressInfo))
            {
                return;
            }

            _shown.Add(progressInfo);
        }

        progressInfo.PropertyChanged += OnProgressChanged;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnProgressChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not IProgressInfo progress || !progress.IsCompleted)
        {
            return;
        }

        progress.PropertyChanged -= OnProgressChanged;
        bool removed;
        lock (_sync)
        {
            removed = _shown.Remove(progress);
        }

        if (removed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
