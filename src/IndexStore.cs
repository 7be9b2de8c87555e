using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace TellaRex;

// The whole index and every disk read behind it. The UI thread only reads the
// Dictionary shared with it under Lock, and only queues work to the scanners.
// Workers are STA on purpose: they call into CLSID_ShellDispatch for the Apps
// folder's display names, and COM must see the same apartment that created it.
// They are ordinary threads with priorities, never the thread pool.
internal static class IndexStore
{
    private sealed class Place
    {
        public PlaceKind Kind;
        public bool Network, DriveRoot, Cloud, Connected;
        public string Path = "", Name = "", Provider = "", Tenant = "";
        public HashSet<string> TopSkip = new(StringComparer.OrdinalIgnoreCase);
        public List<string> SharedTops = [];
    }

    public const string AppsPath = "shell:AppsFolder";

    public static List<string>? FixedRoots;
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static readonly object Lock = new();
    private static readonly Dictionary<string, RootIndex> Roots = new(StringComparer.OrdinalIgnoreCase);
    private static List<string> _order = [];
    private static readonly Dictionary<string, int> Scanning = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, HashSet<string>> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> RescanAfter = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Dirty = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, Place> _places = new(StringComparer.OrdinalIgnoreCase);

    private static readonly BlockingCollection<string> LocalQueue = [];
    private static readonly BlockingCollection<string> NetworkQueue = [];
    private static readonly ConcurrentQueue<(string root, string rel, bool deep)> Events = new();
    private static System.Threading.Timer? _eventTimer;
    private static readonly Dictionary<string, List<FileSystemWatcher>> Watchers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ScannedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> LastOverflow = new(StringComparer.OrdinalIgnoreCase);
    private static Control? _ui;
    private static readonly List<System.Windows.Forms.Timer> Timers = [];

    public static event Action? Changed;
    public static event Action? IndexChanged;
    public static bool Loaded { get; private set; }
    public static List<LocationInfo> Locations { get; private set; } = [];

    private static string IndexDir
    {
        // The getter creates the folder on every access, so no writer has to.
        get { var d = Path.Combine(Prefs.DataDir, "Index"); Directory.CreateDirectory(d); return d; }
    }
    /// <summary>
    /// Every character not allowed in a file name becomes '_': "C:\Users\x" is kept as
    /// "C__Users_x.kbfindex" in IndexDir.
    /// </summary>
    private static string FileFor(string path)
    {
        var sb = new StringBuilder();
        foreach (var c in path) sb.Append(c is '\\' or ':' or '/' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c);
        return Path.Combine(IndexDir, sb + ".kbfindex");
    }

    public static void Start(Control ui)
    {
        _ui = ui;
        StartWorker("scan-local", LocalQueue, System.Threading.ThreadPriority.BelowNormal);
        StartWorker("scan-network", NetworkQueue, System.Threading.ThreadPriority.Lowest);
        Every(60, SaveDirty);
        // 7200 s is every two hours for network roots, 28800 s every eight hours for local ones,
        // and only for roots both connected and enabled.
        Every(7200, () => { foreach (var p in Snapshot().Where(p => p.Network && p.Connected && Enabled(p.Path))) Scan(p.Path); });
        Every(28800, () => { foreach (var p in Snapshot().Where(p => !p.Network && p.Connected && Enabled(p.Path))) Scan(p.Path); });
        // Adding or removing a drive must not wait for us to notice: the Drive
        // window has to show it live. This is the same question Scan asks about
        // every root before indexing it -- can I see this in Explorer now -- and
        // nothing in the index is touched by it.
        Every(20, RefreshLocations);
        Task.Run(() =>
        {
            foreach (var cfg in Prefs.S.Roots.Where(c => c.Enabled).ToList())
            {
                if (cfg.Path == AppsPath) continue;
                try
                {
                    var file = FileFor(cfg.Path);
                    if (!File.Exists(file)) continue;
                    var idx = new RootIndex(cfg.Path)
                    {
                        DriveRoot = cfg.Path.Length <= 3  // a real drive root, never UNC
                    };
                    var loaded = RootIndex.Decode(File.ReadAllBytes(file), idx);
                    // Stored under Lock because the UI thread may already be reading Roots.
                    if (loaded is not null) lock (Lock) Roots[cfg.Path] = loaded;
                }
                catch { /* stale or partial cache: it will be rebuilt by its scan */ }
            }
            // Set only after every cached index has been tried; discovery then fills in the
            // places.
            Loaded = true;
            RefreshLocations();
        });
    }

    private static void Every(int seconds, Action a)
    {
        // A WinForms timer, so the action runs on the UI thread; Interval is in milliseconds, 60
        // becoming 60 000.
        var t = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
        t.Tick += (_, _) => a();
        t.Start();
        Timers.Add(t);
    }

    // One scanner per queue is enough: a scan is I/O bound, and two at once on
    // the same disk only fights for the arm. Folder changes arriving meanwhile
    // are remembered per root and applied at the end, so nothing is lost.
    private static void StartWorker(string name, BlockingCollection<string> q, System.Threading.ThreadPriority pri)
    {
        var t = new Thread(() =>
        {
            foreach (var path in q.GetConsumingEnumerable())
            {
                try { DoScan(path); }
                catch
                {
                    // A scan that throws must not leave the root stuck at 0%
                    // with its spinner on forever.
                    lock (Lock) Scanning.Remove(path);
                }
            }
        })
        { IsBackground = true, Name = name, Priority = pri };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    // Runs the action on the UI thread while the window is there; once it is
    // gone the action runs right here instead.
    private static void Post(Action a)
    {
        try
        {
            // If the window goes away between the check and BeginInvoke, the exception is
            // swallowed and the action does not run.
            if (_ui is { IsDisposed: false, IsHandleCreated: true }) _ui.BeginInvoke(a);
            else a();
        }
        catch { }
    }

    private static List<Place> Snapshot()
    {
        // Copies the list under Lock; the Place objects themselves are shared.
        lock (Lock) return [.. _places.Values];
    }
    private static bool Enabled(string path)
    {
        return Prefs.S.Roots.Any(c => c.Enabled && Same(c.Path, path));
    }
    public static bool Same(string a, string b)
    {
        // Trailing backslashes are ignored, so "D:\" and "D:" match; case is ignored too.
        return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    // What this PC has right now. Only roots the OS itself says are present;
    // a mapped drive that has gone away is simply left out until it returns,
    // and its index is kept on disk.
    private static List<Place> Discover()
    {
        // With FixedRoots set, discovery is replaced entirely: only those paths, as plain places,
        // connected when the folder exists.
        if (FixedRoots is not null) return [.. FixedRoots.Select(p => new Place
        {
            Path = p, Kind = PlaceKind.Pc,
            Name = Path.GetFileName(p.TrimEnd('\\')),
            Connected = Directory.Exists(p)
        })];

        var list = new List<Place>();
        var home = new Place { Path = Home, Kind = PlaceKind.Pc, Name = "Home", Connected = true };
        home.TopSkip.Add("AppData");
        list.Add(home);
        list.Add(new Place { Path = AppsPath, Kind = PlaceKind.Apps, Name = "Apps", Connected = true });

        List<string> accounts = [];       // OneDrive account folders
        var libraries = new List<string>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                using var a = root!.OpenSubKey(name);
                if (a?.GetValue("UserFolder") is string uf && Directory.Exists(uf))
                    accounts.Add(uf.TrimEnd('\\'));
                using var s = a?.OpenSubKey("ScopeIdToMountPointPathCache");
                foreach (var value in s?.GetValueNames() ?? [])
                    if (s!.GetValue(value) is string l && Directory.Exists(l)) libraries.Add(l.TrimEnd('\\'));
            }
        }
        catch { }
        foreach (var env in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var v = Environment.GetEnvironmentVariable(env);
            if (v?.Length > 0 && Directory.Exists(v)) accounts.Add(v.TrimEnd('\\'));
        }
        // The registry and the environment variables often name the same folder; duplicates are
        // dropped ignoring case.
        foreach (var p in accounts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(p);
            var po = new Place
            {
                Path = p, Kind = PlaceKind.OneDrive, Cloud = true, Connected = true,
                Provider = "OneDrive", Name = name
            };
            // "OneDrive - Team" gives the Tenant "Team".
            if (name.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                po.Tenant = name["OneDrive - ".Length..];
            po.SharedTops = SharedTops(p);
            list.Add(po);
        }
        // Libraries inside an account folder are covered by it. The rest are grouped by parent
        // folder, so several libraries under one parent become one place.
        foreach (var l in libraries.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(l => !accounts.Any(a => l.StartsWith(a + '\\', StringComparison.OrdinalIgnoreCase) || Same(l, a)))
            .Select(l => Path.GetDirectoryName(l) ?? l).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A parent that is Home itself is not added; Home is indexed already.
            if (!Same(l, Home) && Directory.Exists(l))
                list.Add(new Place { Path = l, Kind = PlaceKind.SharedLib, Cloud = true, Connected = true, Provider = "OneDrive", Name = Path.GetFileName(l) });
        }

        // Dropbox, Box, Google Drive and iCloud keep their everyday files here
        // as well, as ordinary folders. Indexing them is plain file indexing.
        foreach (var folder in SafeDirs(Home))
        {
            var n = Path.GetFileName(folder);
            string? provider =
                n.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase) ? "Dropbox" :
                n.Equals("Box", StringComparison.OrdinalIgnoreCase) ? "Box" :
                n.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase) ? "iCloud Drive" :
                n.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) ? "Google Drive" : null;
            // A folder already listed, for instance as a OneDrive account, is not added twice.
            if (provider is not null && !list.Any(p => Same(p.Path, folder)))
                list.Add(new Place { Path = folder, Kind = PlaceKind.Cloud, Cloud = true, Connected = true, Provider = provider, Name = provider });
        }

        // Anything the user has placed inside their own profile is text-searched
        // on its own, so the walk that sweeps Home must not sweep it again.
        foreach (var p in list.Where(p => p.Cloud))
            if (Same(Path.GetDirectoryName(p.Path) ?? "", Home)) home.TopSkip.Add(Path.GetFileName(p.Path));

        // Appending the separator makes GetPathRoot return "C:\" with its backslash, the same form
        // as DriveInfo.Name.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) ?? @"C:\";
        foreach (var di in SafeDrives())
        {
            try
            {
                var root = di.Name;
                if (string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase)) continue;   // the system drive is left out
                if (di.DriveType is DriveType.NoRootDirectory or DriveType.Unknown or DriveType.CDRom or DriveType.Ram) continue;
                // VolumeLabel throws on a drive that is not ready, so this check comes first.
                if (!di.IsReady) continue;
                var r = root.TrimEnd('\\');
                var vol = di.VolumeLabel ?? "";
                // Mapped network drives go to the lowest-priority queue and get no watchers.
                if (di.DriveType == DriveType.Network)
                    list.Add(new Place { Path = root, Kind = PlaceKind.Server, Network = true, Connected = true, Name = vol.Length > 0 ? $"{vol} ({r})" : r });
                else if (vol.Equals("Google Drive", StringComparison.OrdinalIgnoreCase))
                    // Same product as the Google Drive folder under Home: Drive for desktop can show up as a drive letter.
                    list.Add(new Place { Path = root, Kind = PlaceKind.Cloud, Cloud = true, Connected = true, Provider = "Google Drive", Name = "Google Drive" });
                else
                    list.Add(new Place { Path = root, Kind = PlaceKind.Drive, DriveRoot = true, Connected = true, Name = vol.Length > 0 ? vol : r });
            }
            catch { }
        }
        return list;
    }

    private static IEnumerable<string> SafeDirs(string p)
    {
        try { return Directory.GetDirectories(p); } catch { return []; }
    }
    private static DriveInfo[] SafeDrives()
    {
        try { return DriveInfo.GetDrives(); } catch { return []; }
    }

    // The folders directly inside a OneDrive account folder whose names hold
    // " - ", the way shared libraries are named there, sorted by name.
    private static List<string> SharedTops(string path)
    {
        return [.. SafeDirs(path).Select(Path.GetFileName)
            .Where(n => n is not null && !n.StartsWith('.') && n!.Contains(" - ", StringComparison.Ordinal))
            .Select(n => n!)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];
    }

    public static void RefreshLocations()
    {
        // Only one discovery runs at a time. A call made meanwhile is dropped, not queued; the
        // next 20-second tick picks up what it missed.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                var found = Discover();
                Post(() => Apply(found));
            }
            finally { Interlocked.Exchange(ref _refreshing, 0); }
        });
    }
    private static int _refreshing;

    private static void Apply(List<Place> found)
    {
        // A new place is remembered, switched on, and scanned right away.
        var changed = false;
        foreach (var p in found)
            if (Prefs.S.Roots.FirstOrDefault(c => Same(c.Path, p.Path)) is null && FixedRoots is null)
            {
                Prefs.S.Roots.Add(new RootConfig { Path = p.Path, Enabled = true });
                changed = true;
            }
        if (changed) Prefs.Save();

        var order = (FixedRoots is null ? Prefs.S.Roots : FixedRoots.Select(p => new RootConfig { Path = p }).ToList());
        var places = new Dictionary<string, Place>(StringComparer.OrdinalIgnoreCase);
        foreach (var cfg in order)
            places[cfg.Path] = found.FirstOrDefault(f => Same(f.Path, cfg.Path)) ?? Remembered(cfg);

        var enabledOrder = order.Where(c => c.Enabled).Select(c => c.Path).ToList();

        lock (Lock)
        {
            _places = places;
            // OrderBy is stable: Apps moves to the end and every other root keeps its configured
            // order, which Search follows.
            _order = [.. enabledOrder.OrderBy(p => p == AppsPath ? 1 : 0)];
            // Disabled or removed roots leave memory here; their cache files stay on disk unless
            // Remove deleted them.
            foreach (var gone in Roots.Keys.ToList())
                if (!_order.Contains(gone, StringComparer.OrdinalIgnoreCase)) Roots.Remove(gone);
            foreach (var path in _order)
            {
                // Apps has no cache file; it is always rebuilt by Apps.Scan.
                if (Roots.ContainsKey(path) || path == AppsPath) continue;
                try
                {
                    var file = FileFor(path);
                    if (!File.Exists(file)) continue;
                    var loaded = RootIndex.Decode(File.ReadAllBytes(file), Shape(places[path]));
                    if (loaded is not null) Roots[path] = loaded;
                }
                catch { /* partial cache: the scan below will redo it */ }
            }
            // Discovery builds new Place objects every time, so loaded indexes take their settings
            // from them. TopSkip becomes the same HashSet instance as the place's.
            foreach (var kv in Roots)
            {
                if (places.TryGetValue(kv.Key, out var p))
                {
                    kv.Value.TopSkip = p.TopSkip;
                    kv.Value.Cloud = p.Cloud;
                    kv.Value.DriveRoot = p.DriveRoot;
                }
            }
        }

        // Scan only what the OS can see right now.
        var connected = enabledOrder.Where(p => places[p].Connected).ToList();
        // Only connected local folders are watched; network roots rely on the two-hour timer.
        RestartWatchers([.. connected.Where(p => !places[p].Network && p != AppsPath).Select(p => places[p])]);
        foreach (var path in connected)
            if (ScannedThisSession.Add(path)) Scan(path);      // once per run is enough; then watchers and the timer
        // A root not connected now is forgotten, so it is scanned again as soon as it returns.
        ScannedThisSession.RemoveWhere(p => !connected.Contains(p, StringComparer.OrdinalIgnoreCase));
        Publish();
    }

    // A configured root that discovery did not report right now. What it is
    // has to be guessed from its path and from the last published list.
    private static Place Remembered(RootConfig c)
    {
        var p = c.Path;
        // A drive root of three characters or fewer is never counted as connected here, whether or
        // not it exists.
        var pl = new Place
        {
            Path = p,
            Name = Path.GetFileName(p.TrimEnd('\\')),
            Kind = PlaceKind.Pc,
            // \\host alone is not something Directory.Exists answers about;
            // only a share underneath it is a real root.
            Connected = !(p.StartsWith(@"\\") && p.TrimEnd('\\').IndexOf('\\', 2) < 0) && p.Length > 3 && Directory.Exists(p)
        };
        if (p.Length <= 3) { pl.Kind = PlaceKind.Drive; pl.DriveRoot = true; pl.Name = p.TrimEnd('\\'); }
        if (p.StartsWith(@"\\")) { pl.Kind = PlaceKind.Server; pl.Network = true; }
        var loc = Locations.FirstOrDefault(l => Same(l.Path, p));
        // The last published entry, when there is one, overrides the guesses above for name, kind,
        // provider and network.
        if (loc is not null) { pl.Name = loc.Name; pl.Kind = loc.Kind; pl.Provider = loc.Provider; pl.Network = loc.Network; }
        return pl;
    }

    private static RootIndex Shape(Place p) =>
        new(p.Path) { TopSkip = p.TopSkip, DriveRoot = p.DriveRoot, Cloud = p.Cloud };

    // The same name Explorer gives the root, for anything that has reached us
    // without a label of its own (for instance the place of a search result).
    public static string DisplayName(string path)
    {
        Place? p;
        lock (Lock) _places.TryGetValue(path, out p);
        if (p is null)
        {
            var leaf = Path.GetFileName(path.TrimEnd('\\'));
            return leaf is { Length: > 0 } ? leaf : path;
        }
        return p.Kind switch
        {
            PlaceKind.Pc when Same(p.Path, Home) => L.T("Home"),
            PlaceKind.Apps => L.T("Apps"),
            _ => p.Name
        };
    }

    public static void SetEnabled(string path, bool on)
    {
        var cfg = Prefs.S.Roots.FirstOrDefault(c => Same(c.Path, path));
        if (cfg is null) return;
        cfg.Enabled = on;
        Prefs.Save();
        // Forgetting the path lets a later re-enable scan it at once.
        if (!on) ScannedThisSession.Remove(path);
        RefreshLocations();
    }

    public static string? AddFolder(string path)
    {
        path = path.TrimEnd('\\');
        // A bare drive such as "D:" or "D:\\" becomes "D:\", the form discovery uses.
        if (path.Length <= 2) path += '\\';
        if (Prefs.S.Roots.Any(c => Same(c.Path, path))) return L.T("That folder is already in the list.");
        // The separator keeps "C:\Data2" from counting as inside "C:\Data". Only enabled roots
        // cover; adding a parent of an existing root is allowed.
        var covered = Prefs.S.Roots.FirstOrDefault(c => c.Enabled && c.Path != AppsPath &&
            path.StartsWith(c.Path.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (covered is not null) return L.F("It is already searched as part of {0}.", DisplayName(covered.Path));
        Prefs.S.Roots.Add(new RootConfig { Path = path, Enabled = true, Manual = true });
        Prefs.Save();
        RefreshLocations();
        return null;
    }

    public static void Remove(string path)
    {
        Prefs.S.Roots.RemoveAll(c => Same(c.Path, path));
        Prefs.Save();
        ScannedThisSession.Remove(path);
        // The in-memory index is dropped by Apply after the refresh below.
        try { File.Delete(FileFor(path)); } catch { }
        RefreshLocations();
    }

    public static void RebuildAll()
    {
        // With FixedRoots set, every place is rescanned, connected or not.
        foreach (var p in Snapshot().Where(p => (p.Connected && Enabled(p.Path)) || FixedRoots is not null))
            Scan(p.Path);
    }

    public static void Scan(string path)
    {
        Place? place;
        lock (Lock)
        {
            // The entry is set before queuing, so a path sits in a queue at most once until DoScan
            // or the worker's catch removes it; every Scan call in between returns here.
            if (Scanning.ContainsKey(path)) return;
            _places.TryGetValue(path, out place);
            Scanning[path] = 0;
        }
        Publish();
        (place?.Network == true ? NetworkQueue : LocalQueue).Add(path);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize,
        out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsSize);

    // The serial number of the volume holding `path`, or "" when the volume
    // cannot say. A kept index is only reused for a scan of the same volume.
    private static string VolumeId(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (root is null) return "";
            if (!root.EndsWith('\\')) root += '\\';
            // Null buffers with size 0 ask for the serial only. "X8" pads to eight hex digits:
            // 0x1A2B gives "00001A2B".
            return GetVolumeInformation(root, null!, 0, out var serial, out _, out _, null!, 0)
                ? serial.ToString("X8") : "";
        }
        catch { return ""; }
    }

    private static void DoScan(string path)
    {
        if (path == AppsPath)
        {
            var apps = Apps.Scan();
            lock (Lock)
            {
                Scanning.Remove(path);
                // The apps list is kept only while Apps is still enabled; it is never written to
                // disk.
                if (_order.Contains(path)) Roots[path] = apps;
            }
            Publish();
            NotifyChanged();
            return;
        }

        Dictionary<string, double>? kept = null;
        var volume = VolumeId(path);
        Place? pl;
        lock (Lock)
        {
            _places.TryGetValue(path, out pl);
            // The old index is reused only when it came from the same volume serial, or when it
            // carries no serial at all. Another volume at the same letter, or a volume that cannot
            // report its serial now while the old one did, starts from nothing.
            if (Roots.TryGetValue(path, out var old) && (old.VolumeId == volume || old.VolumeId.Length == 0))
                kept = old.AddedMap();
        }

        // The root may have disappeared by now, or never be there at all
        // (\\host, or a path configured by hand). Either way the check is
        // about whether it can be seen now, not about what it was.
        Func<bool> gone = () => !Directory.Exists(path);

        var last = DateTime.MinValue;
        var idx = RootIndex.Scan(pl is null ? new RootIndex(path) : Shape(pl), kept, gone, n =>
        {
            // Progress reaches the UI at most every 0.5 s; `last` is touched only by this worker
            // thread.
            if ((DateTime.UtcNow - last).TotalSeconds < 0.5) return;
            last = DateTime.UtcNow;
            lock (Lock) Scanning[path] = n;
            Publish();
        });
        idx.VolumeId = volume;

        // If the root vanished during the walk the result is partial, so it is neither written nor
        // installed, and the previous index stays in Roots. Scanning, Pending and RescanAfter are
        // still cleared below.
        var finished = !gone();
        if (finished)
        {
            try { File.WriteAllBytes(FileFor(path), idx.Encode()); } catch { }
        }
        bool again;
        lock (Lock)
        {
            Scanning.Remove(path);
            var relevant = _order.Contains(path, StringComparer.OrdinalIgnoreCase);
            if (finished && relevant)
            {
                Roots[path] = idx;
                if (Pending.TryGetValue(path, out var changed))
                {
                    foreach (var rel in changed) idx.Refresh(rel, false);
                    if (changed.Count > 0) Dirty.Add(path);
                }
            }
            Pending.Remove(path);           // never leak for a root that is not coming back
            again = RescanAfter.Remove(path);
        }
        if (again)
        {
            // Runs 30 s later through Post, so the scan is started on the UI thread.
            Task.Delay(30000).ContinueWith(_ => Post(() => Scan(path)));
        }
        Publish();
        NotifyChanged();
    }

    // --------------------------------------------------------------
    //  Watching
    // --------------------------------------------------------------
    private static void RestartWatchers(List<Place> places)
    {
        foreach (var gone in Watchers.Keys.ToList())
            if (!places.Any(p => Same(p.Path, gone)))
            {
                foreach (var w in Watchers[gone]) w.Dispose();
                Watchers.Remove(gone);
            }
        foreach (var p in places)
        {
            if (Watchers.ContainsKey(p.Path)) continue;
            var list = new List<FileSystemWatcher>();
            if (Same(p.Path, Home) && FixedRoots is null)
            {
                // Home itself is not watched recursively: AppData churns
                // constantly and is never part of it. The folders under it are,
                // and a folder that appears later gets its own watcher then.
                list.Add(Watch(p.Path, p.Path, false));
                foreach (var f in SafeDirs(p.Path))
                {
                    var n = Path.GetFileName(f);
                    if (p.TopSkip.Contains(n) || n.StartsWith('.')) continue;
                    try
                    {
                        // Hidden, system and linked folders are left unwatched.
                        var attrs = File.GetAttributes(f);
                        if ((attrs & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    }
                    catch { continue; }     // vanished or unreadable; checked again when it is still there
                    list.Add(Watch(p.Path, f, true));
                }
            }
            else
            {
                list.Add(Watch(p.Path, p.Path, true));
            }
            Watchers[p.Path] = [.. list.Where(w => w is not null).Select(w => w!)];
        }
    }

    private static FileSystemWatcher? Watch(string root, string folder, bool deep)
    {
        FileSystemWatcher w;
        try
        {
            w = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = deep,
                InternalBufferSize = 64 * 1024,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
        }
        catch { return null; }       // offline, ACL, path since gone: checked again next time we rescan
        Action<string> onChange = full =>
        {
            // Events arrive on thread-pool threads. Only the parent folder is refreshed, shallow,
            // since a change shows in its parent's listing.
            var parent = Path.GetDirectoryName(full) ?? root;
            Enqueue(root, parent, false);
            // Home's own watcher is not recursive, so a folder created directly under Home gets
            // its own recursive watcher. Watchers is only touched on the UI thread, hence the
            // Post; the check stops a second watcher when the event repeats.
            if (!deep && Same(parent, root) && Directory.Exists(full))
            {
                Post(() =>
                {
                    if (!Watchers.TryGetValue(root, out var list)) return;
                    if (!list.Any(x => Same(x.Path, full)))
                    {
                        var nw = Watch(root, full, true);
                        if (nw is not null) list.Add(nw);
                    }
                });
            }
        };
        w.Created += (_, e) => onChange(e.FullPath);
        w.Deleted += (_, e) => onChange(e.FullPath);
        w.Changed += (_, e) => onChange(e.FullPath);
        // Both the old and the new parent are refreshed, so a move between folders is seen on both
        // sides.
        w.Renamed += (_, e) => { onChange(e.OldFullPath); onChange(e.FullPath); };
        // A whole-root deep change with rel "": the listing must be taken again since events were
        // lost.
        w.Error += (_, _) => Enqueue(root, root, true);            // buffer overflow: the whole root is looked at again
        try { w.EnableRaisingEvents = true; } catch { }
        return w;
    }

    private static void Enqueue(string root, string folder, bool deep)
    {
        var r = root.TrimEnd('\\');
        var f = folder.TrimEnd('\\');
        // Example: root "C:\Data" and folder "C:\Data\Docs\A" give "Docs\A"; the root itself gives
        // "".
        var rel = f.Length <= r.Length ? "" : f[(r.Length + 1)..].Replace(Path.DirectorySeparatorChar, '\\');
        Events.Enqueue((root, rel, deep));
        _eventTimer ??= new System.Threading.Timer(_ => ProcessEvents(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // Each event pushes the timer back to 1.5 s, so a burst is processed once, 1.5 s after its
        // last event.
        _eventTimer.Change(1500, System.Threading.Timeout.Infinite);
    }

    private static void ProcessEvents()
    {
        var todo = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        while (Events.TryDequeue(out var e))
        {
            if (!todo.TryGetValue(e.root, out var m)) todo[e.root] = m = new(StringComparer.OrdinalIgnoreCase);
            // Deep wins when one folder is reported both ways in a batch: the value is (seen
            // before and deep before) or deep now, so a later shallow event never downgrades an
            // earlier deep one.
            m[e.rel] = m.TryGetValue(e.rel, out var prev) && prev || e.deep;
        }
        if (todo.Count == 0) return;

        var tooMany = new List<string>();
        lock (Lock)
        {
            foreach (var (root, changed) in todo)
            {
                // A scan is running: remember the change and apply it when the
                // scan has finished.
                if (Scanning.ContainsKey(root))
                {
                    if (!Pending.TryGetValue(root, out var set)) Pending[root] = set = new(StringComparer.OrdinalIgnoreCase);
                    set.UnionWith(changed.Keys);
                    // Pending only holds folders to refresh shallow, so a deep change also asks
                    // for a rescan once this scan is done.
                    if (changed.Values.Any(v => v)) RescanAfter.Add(root);
                    continue;
                }
                // A root with no loaded index has nothing to refresh; its next scan sees the
                // change.
                if (!Roots.TryGetValue(root, out var idx)) continue;
                // A deep change under a folder holding more than 100 folders rescans the whole
                // root instead of refreshing in place, at most once per ten minutes per root;
                // inside that window the change is refreshed in place below.
                if (changed.Any(kv => kv.Value && idx.FolderCount(kv.Key) > 100) &&
                    !(LastOverflow.TryGetValue(root, out var last) && (DateTime.UtcNow - last).TotalMinutes <= 10))
                {
                    // A whole large subtree changed: the root is rescanned, at most every ten minutes; in between, refreshed below.
                    LastOverflow[root] = DateTime.UtcNow;
                    tooMany.Add(root);
                }
                else
                {
                    foreach (var (rel, deep) in changed)
                    {
                        if (idx.Skips(rel)) continue;
                        idx.Refresh(rel, deep);
                    }
                    // Marked so SaveDirty writes it within a minute.
                    Dirty.Add(root);
                }
            }
        }
        // Scans are started on the UI thread, as the timers and Apply do.
        foreach (var root in tooMany) Post(() => Scan(root));
        Publish();
        NotifyChanged();
    }

    // Tells the UI, at most once every 600 ms, that the index has changed.
    private static void NotifyChanged()
    {
        // The first call schedules one notification 600 ms later and covers every call until it
        // fires. The flag clears before the Post, so a change after that schedules the next one.
        if (Interlocked.Exchange(ref _changeScheduled, 1) == 1) return;
        Task.Delay(600).ContinueWith(_ => { Interlocked.Exchange(ref _changeScheduled, 0); Post(() => IndexChanged?.Invoke()); });
    }
    private static int _changeScheduled;

    public static void SaveDirty()
    {
        List<(string path, RootIndex idx)> todo;
        lock (Lock)
        {
            // Taken and cleared under Lock, so a root changed during the write is marked again and
            // saved next round.
            todo = [.. Dirty.Where(Roots.ContainsKey).Select(p => (p, Roots[p]))];
            Dirty.Clear();
        }
        Task.Run(() =>
        {
            foreach (var (path, idx) in todo)
            {
                byte[] data;
                // Encode runs under Lock because refreshes change the index under it; only the
                // write happens outside.
                lock (Lock) data = idx.Encode();
                try { File.WriteAllBytes(FileFor(path), data); } catch { }
            }
        });
    }

    public static void SaveNow()
    {
        // Synchronous and under Lock throughout, so no index can be changed or marked between its
        // encoding and the clear.
        lock (Lock)
        {
            foreach (var path in Dirty)
                if (Roots.TryGetValue(path, out var idx))
                    try { File.WriteAllBytes(FileFor(path), idx.Encode()); } catch { }
            Dirty.Clear();
        }
    }

    private static int _generation;

    // Takes the per-root counts under the lock, then rebuilds Locations on
    // the UI thread, including which roots are being scanned right now.
    public static void Publish()
    {
        var stats = new Dictionary<string, (int alive, double last, int? scanning)>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Place> places;
        lock (Lock)
        {
            foreach (var kv in Roots)
                stats[kv.Key] = (kv.Value.AliveCount, kv.Value.LastScan, Scanning.TryGetValue(kv.Key, out var n) ? n : null);
            // A root scanning for the first time has no index yet and still appears, with 0 items.
            foreach (var kv in Scanning)
                if (!stats.ContainsKey(kv.Key)) stats[kv.Key] = (0, 0, kv.Value);
            places = new(_places, StringComparer.OrdinalIgnoreCase);
        }
        Post(() =>
        {
            // Only configured roots that have a place are listed, in configured order.
            Locations = [.. (FixedRoots is null ? Prefs.S.Roots : FixedRoots.Select(p => new RootConfig { Path = p }))
                .Where(c => places.ContainsKey(c.Path))
                .Select(c =>
                {
                    var pl = places[c.Path];
                    stats.TryGetValue(c.Path, out var st);
                    // LastScan holds seconds since the Unix epoch; 0 means never scanned.
                    return new LocationInfo
                    {
                        Path = c.Path,
                        Name = DisplayName(c.Path),
                        Enabled = c.Enabled,
                        Manual = c.Manual,
                        Connected = pl.Connected,
                        Network = pl.Network,
                        Items = st.alive,
                        LastScan = st.last > 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)(st.last * 1000)).LocalDateTime : null,
                        Scanning = st.scanning is not null,
                        Scanned = st.scanning ?? 0,
                        Kind = pl.Kind,
                        Provider = pl.Provider,
                        Tenant = pl.Tenant,
                        SharedTops = pl.SharedTops
                    };
                })];
            Changed?.Invoke();
        });
    }

    public static int TotalItems => Locations.Where(l => l.Enabled).Sum(l => l.Items);
    public static List<LocationInfo> ScanningNow => [.. Locations.Where(l => l.Enabled && l.Scanning)];

    public static void Search(SearchRequest req, Action<SearchResult> done)
    {
        // Each search bumps the generation; an older search still running sees the mismatch
        // through the predicate, and its result is dropped even if it completes.
        var gen = Interlocked.Increment(ref _generation);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names and connection state come from the last published Locations, copied before the
        // search leaves this thread.
        foreach (var l in Locations) names[l.Path] = l.Name;
        var connected = new HashSet<string>(Locations.Where(l => l.Connected).Select(l => l.Path), StringComparer.OrdinalIgnoreCase);

        Task.Run(() =>
        {
            SearchResult? res;
            // The search holds Lock for its whole run, so scan progress and folder refreshes wait
            // until it finishes or is superseded.
            lock (Lock)
            {
                var idxs = _order.Where(Roots.ContainsKey).Select(p => Roots[p]).ToList();
                res = TellaRex.Search.Run(req, idxs, names, connected, () => Volatile.Read(ref _generation) == gen);
            }
            if (res is not null) Post(() => { if (Volatile.Read(ref _generation) == gen) done(res); });
        });
    }

    // The full path of the first app whose name matches one of `names`,
    // ignoring case, or null when there is none.
    public static string? AppPathNamed(IEnumerable<string> names)
    {
        lock (Lock)
        {
            // An apps index with no Ids counts as no apps.
            if (!Roots.TryGetValue(AppsPath, out var apps) || apps.Ids is null) return null;
            // Names are tried in the given order: an earlier name wins even when a later one
            // matches an app listed first.
            foreach (var name in names)
                for (var i = 0; i < apps.Count; i++)
                    if (string.Equals(apps.Names[i], name, StringComparison.OrdinalIgnoreCase)) return apps.FullPath(i);
            return null;
        }
    }
}
