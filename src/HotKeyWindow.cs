/*
 * Maps a numeric preset to a system-wide key combination, registers it on a hidden native window,
 * and runs the supplied callback when Windows posts the hotkey message. Callers construct it with
 * the callback, then call Set whenever the preset changes. Set replaces any earlier registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NASBar {
// Globally registered hotkey (RegisterHotKey), also active while another application
// is focused. An invisible window receives WM_HOTKEY and runs the callback.
public class HotKeyWindow : NativeWindow {
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    /// <summary>
    /// One id is used to register, unregister and match messages, so at most one combination is
    /// active per instance.
    /// </summary>
    const int Id = 20033;
    const uint Alt = 0x0001, Ctrl = 0x0002, Shift = 0x0004, NoRepeat = 0x4000;
    public static readonly string[] Labels = { Loc.L("Brez bližnjice"), "Ctrl+Alt+N", Loc.L("Ctrl+Alt+Preslednica"), "Ctrl+Shift+N", "Ctrl+Alt+S" };
    // None · Ctrl+Alt+N · Ctrl+Alt+Space · Ctrl+Shift+N · Ctrl+Alt+S
    static readonly uint[] Mods = { 0, Ctrl | Alt, Ctrl | Alt, Ctrl | Shift, Ctrl | Alt };
    /// <summary>
    /// Mods and Keys run parallel to Labels by preset index; for example, preset 2 pairs Ctrl|Alt
    /// with Space.
    /// </summary>
    static readonly uint[] Keys = { 0, (uint)System.Windows.Forms.Keys.N, (uint)System.Windows.Forms.Keys.Space, (uint)System.Windows.Forms.Keys.N, (uint)System.Windows.Forms.Keys.S };
    readonly Action pressed;
    bool registered;
    public HotKeyWindow(Action onPressed) {
        pressed = onPressed;
        // If handle creation fails, Handle stays zero and Set returns the unavailable text instead
        // of registering.
        try { CreateHandle(new CreateParams { Caption = "NASBar-hotkey" }); }
        catch (Exception e) { Log.Write(Loc.L("Bližnjica: ") + e.Message); }
    }
    /// <summary>
    /// Returns null for preset 0 and for out-of-range values, so callers can treat null as meaning
    /// no shortcut.
    /// </summary>
    public static string Label(int i) { return i > 0 && i < Labels.Length ? Labels[i] : null; }
    // Registers the preset (0 = remove; drops any existing registration). Returns a conflict/failure text, or null.
    public string Set(int preset) {
        try {
            if (Handle == IntPtr.Zero) return Loc.L("okno za bližnjico ni na voljo");
            if (registered) { UnregisterHotKey(Handle, Id); registered = false; }
            if (preset <= 0 || preset >= Labels.Length) return null;
            // NoRepeat keeps a held key from firing the hotkey repeatedly.
            registered = RegisterHotKey(Handle, Id, Mods[preset] | NoRepeat, Keys[preset]);
            return registered ? null : Labels[preset] + Loc.L(" že uporablja drug program.");
        } catch (Exception e) { return e.Message; }
    }
    protected override void WndProc(ref Message m) {
        const int WM_HOTKEY = 0x0312;
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == Id) {
            // Exceptions from the callback are swallowed so they never escape into the window's
            // message loop.
            try { pressed(); } catch { }
            return;
        }
        base.WndProc(ref m);
    }
}
}
