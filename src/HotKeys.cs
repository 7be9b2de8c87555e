using System.Runtime.InteropServices;

namespace TellaRex;

/// <summary>The global shortcut (hot key 1) and Ctrl+F while File Explorer is in front (hot key 2),
/// both delivered to the host window as WM_HOTKEY.</summary>
internal static class HotKeys
{
    internal sealed record Preset(string Id, string Title, uint Mods, Keys Key);

    const uint Alt = 1, Ctrl = 2, Shift = 4, Win = 8, NoRepeat = 0x4000;
    const int MainId = 1, ExplorerId = 2;

    public static readonly Preset[] Presets =
    [
        new("ctrl-alt-space", "Ctrl+Alt+Space", Ctrl | Alt, Keys.Space),
        new("alt-space", "Alt+Space", Alt, Keys.Space),
        new("ctrl-shift-space", "Ctrl+Shift+Space", Ctrl | Shift, Keys.Space),
        new("win-shift-f", "Win+Shift+F", Win | Shift, Keys.F),
    ];

    static nint _hwnd;
    static bool _explorerOn;

    public static Preset Current => Presets.FirstOrDefault(p => p.Id == Prefs.S.Hotkey) ?? Presets[0];
    public static bool MainOK { get; private set; }

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hwnd, int id);

    public static void Start(nint hwnd)
    {
        _hwnd = hwnd;
        RegisterMain();
    }

    /// <summary>(Re)registers the chosen shortcut; false when another app holds it.</summary>
    public static bool RegisterMain()
    {
        UnregisterHotKey(_hwnd, MainId);
        var p = Current;
        return MainOK = RegisterHotKey(_hwnd, MainId, p.Mods | NoRepeat, (uint)p.Key);
    }

    /// <summary>Ctrl+F is ours only while <paramref name="force"/> says File Explorer is the window
    /// in front, and the setting is on.</summary>
    public static void UpdateExplorerKey(bool force)
    {
        bool want = force && Prefs.S.ExplorerCtrlF;
        if (want == _explorerOn) return;
        if (want) _explorerOn = RegisterHotKey(_hwnd, ExplorerId, Ctrl | NoRepeat, (uint)Keys.F);
        else { UnregisterHotKey(_hwnd, ExplorerId); _explorerOn = false; }
    }
}
