/*
 * Runs the app from a hidden window whose handle receives hot-key, device-change and
 * setting-change messages, and whose constructor sets up the tray icon and a context menu that is
 * rebuilt each time it opens. Once the handle exists, Startup runs from the message loop, creates
 * the search panel, starts the other services and installs a foreground-change hook. The hook
 * keeps the last foreground window of another process in LastOther and tells HotKeys whether that
 * window is Explorer. Closing unhooks, hides the tray icon and saves the index and folder data.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace TellaRex;

// Invisible host window: owns the tray icon, the hot key, and drives the
// whole app from its message pump.
internal sealed class HostForm : Form
{
    const int WM_HOTKEY = 0x0312;
    const int WM_DEVICECHANGE = 0x0219;
    const int WM_SETTINGCHANGE = 0x001A;
    /// <summary>
    /// WM_HOTKEY carries the hot key's id in WParam. This id triggers the Explorer action, and
    /// every other id toggles the panel.
    /// </summary>
    const int ExplorerKeyId = 2;

    readonly NotifyIcon _tray;
    readonly string[] _args;
    nint _hook;
    /// <summary>
    /// Keeping the delegate in a field stops it from being garbage-collected while native code
    /// still calls it through the hook.
    /// </summary>
    WinEventProc? _proc;

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint tid, uint flags);

    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint h);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    /// <summary>
    /// Holds the last foreground window that belongs to another process. Our own windows never
    /// overwrite it, so it still points at the window that was in front before the panel appeared.
    /// </summary>
    public nint LastOther { get; private set; }

    public HostForm(string[] args)
    {
        _args = args;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
        Size = new Size(1, 1);
        Text = "TellaRex";
        Host.Form = this;

        _tray = new NotifyIcon
        {
            Text = "TellaRex",
            Icon = AppIconSmall(),
            Visible = !args.Contains("--selftest"),
        };
        _tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) Host.TogglePanel(); };
        var menu = Look.Menu();
        // Rebuilding on each Opening keeps the folder lists, index counts and language current.
        // Cancel is reset after filling because WinForms may have marked the strip as cancelled
        // while it had no items.
        menu.Opening += (_, e) => { BuildMenu(menu); e.Cancel = false; };
        _tray.ContextMenuStrip = menu;
    }

    static Icon AppIconSmall()
    {
        try
        {
            using var s = typeof(HostForm).Assembly.GetManifestResourceStream("app.ico");
            if (s != null) return new Icon(s, SystemInformation.SmallIconSize);
        }
        catch
        {
        }
        return SystemIcons.Application;
    }

    /// <summary>
    /// The first call creates the handle, which fires OnHandleCreated and so Startup, but the
    /// window always stays hidden, even when Application.Run asks to show it.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Never show the host window.
        if (!IsHandleCreated)
        {
            CreateHandle();
            value = false;
        }
        base.SetVisibleCore(false);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // BeginInvoke defers Startup until the message loop runs, after handle creation has
        // finished.
        BeginInvoke(new Action(Startup));
    }

    void Startup()
    {
        SearchModel.Panel = new SearchPanel();
        SearchModel.Panel.CreateControl();
        Explorer.Start(this);
        if (_args.Contains("--selftest"))
        {
            // Self-test mode returns before the index, folder tracker, hot keys and hook are
            // started.
            SelfTest.Run(_args);
            return;
        }
        IndexStore.Start(this);
        FolderTracker.Start(this);
        HotKeys.Start(Handle);
        _proc = OnForeground;
        // Event 3 is EVENT_SYSTEM_FOREGROUND. Zero process and thread ids watch all windows, and
        // flag 0 (out of context) delivers callbacks through this thread's message loop.
        _hook = SetWinEventHook(3, 3, IntPtr.Zero, _proc, 0, 0, 0);
        // Runs once on the current foreground window so the Explorer key state is correct before
        // the first switch.
        OnForeground(IntPtr.Zero, 3, GetForegroundWindow(), 0, 0, 0, 0);
        if (!_args.Contains("--background")) Host.ShowPanel();
    }

    void OnForeground(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd == IntPtr.Zero) return;
        GetWindowThreadProcessId(hwnd, out uint pid);
        if ((int)pid == System.Diagnostics.Process.GetCurrentProcess().Id)
        {
            // Our own windows never count as Explorer.
            HotKeys.UpdateExplorerKey(false);
            return;
        }
        LastOther = hwnd;
        HotKeys.UpdateExplorerKey(Explorer.IsExplorer(hwnd));
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            if (m.WParam.ToInt32() == ExplorerKeyId) Host.ShowForExplorer();
            else Host.TogglePanel();
            return;
        }
        if (m.Msg == WM_DEVICECHANGE) IndexStore.RefreshLocations();
        if (m.Msg == WM_SETTINGCHANGE)
        {
            Look.ForgetAccent();
            SearchModel.Panel?.ApplyLanguage();
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_hook != IntPtr.Zero) UnhookWinEvent(_hook);
        _tray.Visible = false;
        IndexStore.SaveNow();
        FolderTracker.Save();
        base.OnFormClosing(e);
    }

    void BuildMenu(ContextMenuStrip m)
    {
        m.Items.Clear();
        m.RightToLeft = L.Ar ? RightToLeft.Yes : RightToLeft.No;
        var open = Look.Item(L.T("Search Files and Folders…"), Host.ShowPanel);
        open.ShortcutKeyDisplayString = HotKeys.Current.Title;
        open.Font = Look.Px(13, 600);
        m.Items.Add(open);
        // Empty lists add no section, and folders that no longer exist are shown but disabled.
        void Folders(string title, List<FolderStat> list)
        {
            if (list.Count == 0) return;
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripLabel(title) { ForeColor = Look.Dim });
            foreach (var f in list)
            {
                var it = Look.Item(f.Name, () =>
                {
                    FolderTracker.Record(f.Path);
                    // Opens the folder in the last other window if that window is Explorer, and
                    // otherwise passes a zero handle.
                    Explorer.Go(f.Path, Explorer.IsExplorer(LastOther) ? LastOther : IntPtr.Zero);
                }, enabled: f.Exists);
                it.ToolTipText = f.Path;
                it.Image = Shell.Icon(f.Path, 16);
                m.Items.Add(it);
            }
        }
        Folders(L.T("Pinned"), FolderTracker.PinnedStats);
        Folders(L.T("Frequent"), [.. FolderTracker.Frequent.Take(8)]);
        Folders(L.T("Recent"), [.. FolderTracker.Recent.Take(8)]);
        m.Items.Add(new ToolStripSeparator());
        // Shows progress for the first location still being scanned, and otherwise the total
        // count. Numbers are formatted with the invariant culture, so 12345 shows as 12,345.
        var scan = IndexStore.ScanningNow.FirstOrDefault();
        m.Items.Add(Look.Item(scan != null
            ? L.F("Indexing {0}… {1}", scan.Name, scan.Scanned.ToString("N0", CultureInfo.InvariantCulture))
            : L.F("{0} items indexed", IndexStore.TotalItems.ToString("N0", CultureInfo.InvariantCulture)), null, enabled: false));
        m.Items.Add(Look.Item(L.T("Rebuild Index"), IndexStore.RebuildAll));
        m.Items.Add(Look.Item(L.T("Settings…"), Host.OpenSettings));
        m.Items.Add(Look.Item(L.Ar ? "English" : "العربية", Host.ToggleLanguage));
        m.Items.Add(new ToolStripSeparator());
        // Close runs OnFormClosing, which saves the state, before Application.Exit ends the loop.
        m.Items.Add(Look.Item(L.T("Quit TellaRex"), () => { Close(); Application.Exit(); }));
    }

    delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);
}
