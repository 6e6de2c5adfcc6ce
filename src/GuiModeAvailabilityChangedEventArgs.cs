/*
 * Event data naming a GUI mode whose availability is computed by a delegate on every read of
 * IsAvailable.
 */
using System;

namespace Eltador.ViewModels;

public sealed class GuiModeAvailabilityChangedEventArgs : EventArgs
{
    private readonly Func<bool> _isAvailable;

    public GuiMode Mode { get; }

    public bool IsAvailable => _isAvailable();

    public GuiModeAvailabilityChangedEventArgs(GuiMode mode, Func<bool> isAvailable)
    {
        Mode = mode;
        _isAvailable = isAvailable;
    }
}
