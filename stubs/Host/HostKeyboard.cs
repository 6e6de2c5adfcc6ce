// Stand-in for the renderer's host program: the keyboard modifier state of its window (IEltadorKeyboard), set by the host as keys go down and up.
using Eltador.ViewModels;

namespace Eltador.Host;

/// <summary>Holds the modifier keys the host reports; reading gives the state at the time of reading.</summary>
public sealed class HostKeyboard : IEltadorKeyboard
{
    private volatile bool _shift;
    private volatile bool _alt;
    private volatile bool _ctrl;

    public bool IsShiftPressed => _shift;
    public bool IsAltPressed => _alt;
    public bool IsCtrlPressed => _ctrl;

    /// <summary>The host reports a modifier key going down or up.</summary>
    public void SetKey(HostModifierKey key, bool isPressed)
    {
        switch (key)
        {
            case HostModifierKey.Shift: _shift = isPressed; break;
            case HostModifierKey.Alt: _alt = isPressed; break;
            case HostModifierKey.Ctrl: _ctrl = isPressed; break;
            default: throw new ArgumentOutOfRangeException(nameof(key), key, null);
        }
    }

    /// <summary>All keys up (e.g. when the window loses focus).</summary>
    public void ReleaseAll()
    {
        _shift = false;
        _alt = false;
        _ctrl = false;
    }
}

public enum HostModifierKey
{
    Shift,
    Alt,
    Ctrl,
}
