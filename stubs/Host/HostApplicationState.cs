// Stand-in for the renderer's host program: its UI shell's application state (IApplicationState): the GUI mode, mode changes with veto, exit.
using System.ComponentModel;
using Eltador.ViewModels;

namespace Eltador.Host;

/// <summary>
/// Keeps the current GUI mode. A change asks the <see cref="GuiModeChanging"/> handlers first; any of
/// them can veto it with a task. Modes are available unless the host marks them otherwise.
/// </summary>
public sealed class HostApplicationState : IApplicationState
{
    private readonly object _sync = new();
    private readonly HashSet<GuiMode> _unavailableModes = new();
    private readonly SemaphoreSlim _transition = new(1, 1);
    private WeakSubscriptionLifetime _modeLifetime = new();
    private GuiMode _guiMode;
    private bool _hasExited;

    public HostApplicationState(GuiMode initialMode = GuiMode.Default)
    {
        _guiMode = initialMode;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<GuiModeChangingEventArgs>? GuiModeChanging;
    public event EventHandler<GuiModeChangedEventArgs>? GuiModeChanged;
    public event EventHandler<GuiModeAvailabilityChangedEventArgs>? GuiModeAvailabilityChanged;

    /// <summary>Raised once when <see cref="Exit"/> is called.</summary>
    public event EventHandler? Exited;

    public GuiMode GuiMode
    {
        get { lock (_sync) return _guiMode; }
    }

    public bool HasExited
    {
        get { lock (_sync) return _hasExited; }
    }

    public IWeakSubscriptionLifetime CurrentModeSubscriptionLifetime
    {
        get { lock (_sync) return _modeLifetime; }
    }

    public bool CanEnterGuiMode(GuiMode mode)
    {
        lock (_sync)
        {
            return !_hasExited && Enum.IsDefined(mode) && !_unavailableModes.Contains(mode);
        }
    }

    /// <summary>The host makes a mode available or unavailable (e.g. a feature that needs a document).</summary>
    public void SetGuiModeAvailability(GuiMode mode, bool isAvailable)
    {
        bool changed;
        lock (_sync)
        {
            changed = isAvailable ? _unavailableModes.Remove(mode) : _unavailableModes.Add(mode);
        }

        if (changed)
        {
            GuiModeAvailabilityChanged?.Invoke(this, new GuiModeAvailabilityChangedEventArgs(mode, () => CanEnterGuiMode(mode)));
        }
    }

    public async Task<bool> TryEnterGuiModeAsync(GuiMode mode)
    {
        if (!CanEnterGuiMode(mode))
        {
            return false;
        }

        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            GuiMode oldMode = GuiMode;
            if (oldMode == mode)
            {
                return true;
            }

            if (!CanEnterGuiMode(mode))
            {
                return false;
            }

            var changing = new GuiModeChangingEventArgs(oldMode, mode);
            GuiModeChanging?.Invoke(this, changing);
            if (await changing.ShouldCancelAsync().ConfigureAwait(false))
            {
                return false;
            }

            WeakSubscriptionLifetime oldLifetime;
            lock (_sync)
            {
                if (_hasExited)
                {
                    return false;
                }

                _guiMode = mode;
                oldLifetime = _modeLifetime;
                _modeLifetime = new WeakSubscriptionLifetime();
            }

            oldLifetime.Terminate();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GuiMode)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentModeSubscriptionLifetime)));
            GuiModeChanged?.Invoke(this, new GuiModeChangedEventArgs(oldMode, mode));
            return true;
        }
        finally
        {
            _transition.Release();
        }
    }

    public Task<bool> ResetGuiModeAsync() => TryEnterGuiModeAsync(GuiMode.Default);

    public void Exit()
    {
        WeakSubscriptionLifetime lifetime;
        lock (_sync)
        {
            if (_hasExited)
            {
                return;
            }

            _hasExited = true;
            lifetime = _modeLifetime;
        }

        lifetime.Terminate();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasExited)));
        Exited?.Invoke(this, EventArgs.Empty);
    }
}
