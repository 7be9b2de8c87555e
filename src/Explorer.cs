using System.Runtime.InteropServices;
using System.Text;

namespace TellaRex;

/// <summary>
/// Controla o proprio Explorador do Windows pela API do ShellWindows, num
/// unico thread dedicado. O shell e COM com apartamento, e STA e uma regra
/// do proprio Windows: se outro trabalho usar o mesmo thread, a chamada so
/// volta varios minutos depois. Por isso tudo parte daqui e volta por uma
/// fila ao thread de interface.
/// </summary>
internal static class Explorer
{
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
        if (_thread != null) return;
        _thread = new System.Threading.Thread(() =>
        {
            foreach (var job in Jobs.GetConsumingEnumerable())
                try { job(); } catch { }
        })
        { IsBackground = true, Name = "explorer" };
        _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Entrega um resultado ao thread de interface.</summary>
    private static void Post(Action a)
    {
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

    /// <summary>Janela do Explorer cujo HWND bate com a procurada.</summary>
    private static dynamic? WindowFor(dynamic shell, nint hwnd)
    {
        foreach (var w in shell.Windows())
        {
            try
            {
                if (!((string)w.FullName).EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                if ((long)w.HWND == (long)hwnd) return w;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Caminho da pasta aberta na janela.</summary>
    private static string? FolderOf(dynamic w)
    {
        string? p = null;
        try { p = (string)w.Document.Folder.Self.Path; } catch { }
        // Em pastas virtuais (este Computador, pastas do arquivo) o Path nao
        // e um caminho: "::{...}" ou vem vazio.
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
        return p.Length > 3 ? p.TrimEnd('\\') : p;
    }

    /// <summary>Pasta aberta na janela da frente (ou null se nao for Explorer).</summary>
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
            Post(() => done(p));
        });
    }

    private static void Front(nint hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // restaurar
        SetForegroundWindow(hwnd);
    }

    /// <summary>Leva a janela do Explorer a pasta da busca.</summary>
    public static void Go(string path, nint hwnd)
    {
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

    /// <summary>Abre um Explorer em uma pasta.</summary>
    public static void NewWindow(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Mostra o alvo selecionado. Sem Explorer aberto, um novo janela.</summary>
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
                    string folder = System.IO.Path.GetDirectoryName(path) ?? path;
                    w.Navigate2(folder);
                    // Espera a janela carregar a pasta antes de selecionar.
                    for (int i = 0; i < 40; i++)
                    {
                        System.Threading.Thread.Sleep(50);
                        string? now = FolderOf(w);
                        if (now != null && IndexStore.Same(now, folder)) break;
                    }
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

    /// <summary>Alvo real de atalhos .lnk, por COM (WScript.Shell TargetPath).</summary>
    public static void Targets(List<string> links, Action<List<(string link, string? target)>> done)
    {
        Jobs.Add(() =>
        {
            var outp = new List<(string, string?)>();
            foreach (string l in links)
            {
                string? t = null;
                try { t = Valnovik.Common.ShellLink.TargetOf(l); } catch { }
                outp.Add((l, t));
            }
            Post(() => done(outp));
        });
    }
}
