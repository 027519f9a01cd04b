using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenReplay;

/// <summary>
/// A hidden window that registers one global hotkey (user32 RegisterHotKey) and
/// raises Pressed on WM_HOTKEY. Where RegisterHotKey is not there (Mono off Windows) or the
/// combination is taken, Register returns false and the tray menu stays the way to save.
/// </summary>
public sealed class HotkeyWindow : NativeWindow, IDisposable
{
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    private const uint MOD_NOREPEAT = 0x4000;
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 1;

    private bool _registered;

    public event Action? Pressed;

    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "ScreenReplay hotkey" });

    /// <summary>Registers the combination ("Alt+F10"), replacing any earlier one.</summary>
    public bool Register(string hotkey)
    {
        Unregister();
        if (!TryParse(hotkey, out var modifiers, out var vk)) return false;
        try
        {
            _registered = RegisterHotKey(Handle, HotkeyId, modifiers | MOD_NOREPEAT, vk);
        }
        catch (Exception)
        {
            // user32 is missing (DllNotFoundException / EntryPointNotFoundException)
            _registered = false;
        }
        return _registered;
    }

    private void Unregister()
    {
        if (!_registered) return;
        try { UnregisterHotKey(Handle, HotkeyId); } catch { }
        _registered = false;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HotkeyId) Pressed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        Unregister();
        try { DestroyHandle(); }
        catch (InvalidCastException) { }   // Mono's X11 backend takes every window it destroys for a Control's
    }

    private static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Esc"] = 0x1B, ["Escape"] = 0x1B, ["Space"] = 0x20, ["Enter"] = 0x0D, ["Return"] = 0x0D,
        ["Tab"] = 0x09, ["Backspace"] = 0x08, ["PrintScreen"] = 0x2C, ["PrtSc"] = 0x2C, ["Pause"] = 0x13,
        ["Insert"] = 0x2D, ["Ins"] = 0x2D, ["Delete"] = 0x2E, ["Del"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PgUp"] = 0x21, ["PageDown"] = 0x22, ["PgDn"] = 0x22,
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
    };

    /// <summary>Parses "Mod+Mod+Key" (Ctrl/Control, Alt, Shift, Win) into RegisterHotKey's modifier
    /// flags and virtual-key code. Exactly one non-modifier key is required.</summary>
    public static bool TryParse(string text, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var raw in text.Split('+'))
        {
            var part = raw.Trim();
            switch (part.ToLowerInvariant())
            {
                case "alt": modifiers |= MOD_ALT; continue;
                case "ctrl": case "control": modifiers |= MOD_CONTROL; continue;
                case "shift": modifiers |= MOD_SHIFT; continue;
                case "win": case "windows": modifiers |= MOD_WIN; continue;
            }
            if (vk != 0) return false;               // two keys
            if (!TryParseKey(part, out vk)) return false;
        }
        return vk != 0;
    }

    private static bool TryParseKey(string key, out uint vk)
    {
        vk = 0;
        if (key.Length == 0) return false;   // "Alt+" or "Ctrl++": an empty part is no key
        if (key.Length == 1)
        {
            char c = char.ToUpperInvariant(key[0]);
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) { vk = c; return true; }
            return false;
        }
        if (Named.TryGetValue(key, out vk)) return true;
        if ((key[0] == 'F' || key[0] == 'f') && int.TryParse(key.Substring(1), out int f) && f >= 1 && f <= 24)
        {
            vk = (uint)(0x70 + f - 1);
            return true;
        }
        if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && key.Length == 7 && char.IsDigit(key[6]))
        {
            vk = (uint)(0x60 + key[6] - '0');
            return true;
        }
        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
