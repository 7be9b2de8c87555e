using System.Runtime.InteropServices;
using System.Text;

namespace TellaRex;

/// <summary>
/// Drives File Explorer itself through the ShellWindows API, on one
/// dedicated thread. The shell is apartment-threaded COM, and STA is a rule
/// of Windows itself: if other work uses the same thread, a call only comes
/// back several minutes later. So everything starts here and comes back to
/// the UI thread through a queue.
/// </summary>
internal static class Explorer
{
    /// <summary>
    /// Jobs run one at a time, in order, on the explorer thread, and their results reach the UI
    /// only through Post.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Jobs = new();
    private static System.Threading.Thread? _thread;
    private static Control? _ui;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);

    public static void Start(Control ui)
    {
        _ui = ui;
        // Later calls only replace the control that results are posted to; the thread is made
        // once.
        if (_thread != null) return;
        _thread = new System.Threading.Thread(() =>
        {
            // A failing job is swallowed so the loop keeps serving later jobs.
            foreach (var job in Jobs.GetConsumingEnumerable())
                try { job(); } catch { }
        })
        { IsBackground = true, Name = "explorer" };
        _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Hands a result to the UI thread.</summary>
    private static void Post(Action a)
    {
        // Results are dropped when the control is gone or has no handle yet, since BeginInvoke
        // needs one.
        try { if (_ui is { IsDisposed: false, IsHandleCreated: true }) _ui.BeginInvoke(a); } catch { }
    }

    public static bool IsExplorer(nint h)
    {
        if (h == 0) return false;
        var sb = new StringBuilder(64);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString() == "CabinetWClass";
    }

    private static dynamic? Shell()
    {
        var t = Type.GetTypeFromProgID("Shell.Application");
        return t == null ? null : Activator.CreateInstance(t);
    }

    /// <summary>The Explorer window whose HWND is the one sought.</summary>
    private static dynamic? WindowFor(dynamic shell, nint hwnd)
    {
        foreach (var w in shell.Windows())
        {
            try
            {
                // ShellWindows can list windows of other hosts, so only those run by explorer.exe
                // are matched on HWND.
                if (!((string)w.FullName).EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                if ((long)w.HWND == (long)hwnd) return w;
            }
            catch { }
        }
        return null;
    }

    /// <summary>The path of the folder open in the window.</summary>
    private static string? FolderOf(dynamic w)
    {
        string? p = null;
        try { p = (string)w.Document.Folder.Self.Path; } catch { }
        // In virtual folders (This PC, folders inside an archive) Path is
        // not a path: it is "::{...}" or empty.
        if (string.IsNullOrEmpty(p) || p.StartsWith("::"))
        {
            try
            {
                var loc = (string)w.LocationURL;
                if (loc.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    p = new Uri(loc).LocalPath;
            }
            catch { }
        }
        if (string.IsNullOrEmpty(p) || p.StartsWith("::") || !Directory.Exists(p))
            return null;
        // This strips a trailing backslash except on a drive root: "C:\Users\" becomes "C:\Users",
        // and "C:\" stays.
        return p.Length > 3 ? p.TrimEnd('\\') : p;
    }

    /// <summary>The folder open in the front window (or null if it is not Explorer).</summary>
    public static void FrontFolder(nint hwnd, Action<string?> done)
    {
        Jobs.Add(() =>
        {
            string? p = null;
            try
            {
                dynamic? shell = Shell();
                dynamic? w = shell == null ? null : WindowFor(shell, hwnd);
                if (w != null)
                    p = FolderOf(w);
            }
            catch { }
            // done always runs on the UI thread, with null when the window was not found or any
            // step failed.
            Post(() => done(p));
        });
    }

    private static void Front(nint hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // restore
        SetForegroundWindow(hwnd);
    }

    /// <summary>Takes the Explorer window to the folder of the search.</summary>
    public static void Go(string path, nint hwnd)
    {
        // A closed or missing window goes straight to a new window, with no trip to the explorer
        // thread.
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            NewWindow(path);
            return;
        }
        Jobs.Add(() =>
        {
            bool ok = false;
            try
            {
                dynamic? shell = Shell();
                dynamic? w = shell == null ? null : WindowFor(shell, hwnd);
                if (w != null) { w.Navigate2(path); ok = true; }
            }
            catch { }
            Post(() => { if (ok) Front(hwnd); else NewWindow(path); });
        });
    }

    /// <summary>Opens an Explorer window on a folder.</summary>
    public static void NewWindow(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Shows the target selected. With no Explorer open, in a new window.</summary>
    public static void Reveal(string path, nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            RevealNew(path);
            return;
        }
        Jobs.Add(() =>
        {
            bool ok = false;
            try
            {
                dynamic? shell = Shell();
                dynamic? w = shell == null ? null : WindowFor(shell, hwnd);
                if (w != null)
                {
                    // GetDirectoryName gives null for a drive root, and then the path itself is
                    // opened.
                    string folder = System.IO.Path.GetDirectoryName(path) ?? path;
                    w.Navigate2(folder);
                    // Waits for the window to load the folder before selecting.
                    for (int i = 0; i < 40; i++)
                    {
                        // This polls up to 40 times at 50 ms, about 2 seconds. Selection is tried
                        // after that even if the folder never matched.
                        System.Threading.Thread.Sleep(50);
                        string? now = FolderOf(w);
                        if (now != null && IndexStore.Same(now, folder)) break;
                    }
                    // A missing item throws here, which sends the reveal to a new window instead.
                    dynamic item = w.Document.Folder.ParseName(System.IO.Path.GetFileName(path));
                    w.Document.SelectItem(item, 1 + 4 + 8 + 16);
                    ok = true;
                }
            }
            catch { }
            Post(() => { if (ok) Front(hwnd); else RevealNew(path); });
        });
    }

    private static void RevealNew(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>The real targets of .lnk shortcuts, through COM (WScript.Shell TargetPath).</summary>
    public static void Targets(List<string> links, Action<List<(string link, string? target)>> done)
    {
        Jobs.Add(() =>
        {
            var outp = new List<(string, string?)>();
            foreach (string l in links)
            {
                string? t = null;
                // There is one pair per link, in input order, with a null target when resolution
                // fails.
                try { t = Valnovik.Common.ShellLink.TargetOf(l); } catch { }
                outp.Add((l, t));
            }
            Post(() => done(outp));
        });
    }
}
