/*
 * Event data carrying the previous and the new GUI mode of a mode switch.
 */
using System;

namespace Eltador.ViewModels;

public class GuiModeChangedEventArgs : EventArgs
{
    public GuiMode OldMode { get; }
    public GuiMode NewMode { get; }

    public GuiModeChangedEventArgs(GuiMode oldMode, GuiMode newMode)
    {
        OldMode = oldMode;
        NewMode = newMode;
    }
}
