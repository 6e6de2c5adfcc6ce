// Replacement for the maker's library Eltador.Hotkeys: key strokes, the hot-key contract and their display text.
namespace Eltador.Hotkeys
{
    /// <summary>Modifier keys of a key stroke (bit flags, as stored in the settings).</summary>
    [Flags]
    public enum ModifierKeys
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8,
    }

    /// <summary>A key with its modifiers; <see cref="PhysicalKey"/> is the platform's virtual key code.</summary>
    public sealed record KeyStroke(ModifierKeys Modifiers, int PhysicalKey)
    {
        public bool IsEmpty => PhysicalKey == 0;
    }

    /// <summary>A global hot key: the bound key stroke (null when unbound) and whether its registration with the system succeeded.</summary>
    public interface IHotKey
    {
        KeyStroke? KeyStroke { get; set; }

        bool IsActive { get; }

        event EventHandler RegistrationChanged;
    }

    /// <summary>Formats key strokes for display, for example "Ctrl+Shift+F12".</summary>
    public static class HotKeyFormatter
    {
        public static string FormatLocalizedKey(IHotKey? hotKey) => FormatLocalizedKey(hotKey?.KeyStroke);

        public static string FormatLocalizedKey(KeyStroke? keyStroke)
        {
            if (keyStroke is null || keyStroke.IsEmpty)
                return string.Empty;
            var parts = new List<string>();
            if (keyStroke.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (keyStroke.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (keyStroke.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (keyStroke.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(KeyName(keyStroke.PhysicalKey));
            return string.Join("+", parts);
        }

        /// <summary>Name of a virtual key code (Windows virtual-key numbering).</summary>
        public static string KeyName(int virtualKey) => virtualKey switch
        {
            >= 0x30 and <= 0x39 => ((char)virtualKey).ToString(),
            >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
            >= 0x60 and <= 0x69 => "Num" + (virtualKey - 0x60),
            >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
            0x08 => "Backspace",
            0x09 => "Tab",
            0x0D => "Enter",
            0x13 => "Pause",
            0x1B => "Esc",
            0x20 => "Space",
            0x21 => "PageUp",
            0x22 => "PageDown",
            0x23 => "End",
            0x24 => "Home",
            0x25 => "Left",
            0x26 => "Up",
            0x27 => "Right",
            0x28 => "Down",
            0x2C => "PrintScreen",
            0x2D => "Insert",
            0x2E => "Delete",
            _ => "Key" + virtualKey,
        };
    }
}
