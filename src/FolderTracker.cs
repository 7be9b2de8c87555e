using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TellaRex;

internal sealed record FolderStat(string Path, string Name, string Crumbs, DateTime Last, int Visits, double Score, bool Exists);

/// <summary>
/// Keeps track of which folders the user actually uses, so the Places tab can lead with
/// the right folders on an empty search. Three sources feed it:
///
/// 1. Windows' own Quick-access history — the .lnk files in the Recent folder. These
///    records survive for months, so the *first* time the user runs Find we seed from
///    that history rather than starting cold.
/// 2. The folder the Explorer window in front of you is showing, sampled gently by polling.
///    It has to be confirmed twice, so a brief glance doesn't count as a visit.
/// 3. Pinned folders — always shown, in the order you pinned them.
///
/// Visits are kept raw and the score is recomputed on read with a decay, so "used a fortnight
/// ago" counts for more than "used a year ago" and the list rotates on its own.
/// </summary>
internal static class FolderTracker
{
    /// <summary>
    /// T is Unix time in seconds, with a millisecond fraction.
    /// </summary>
    public sealed class Visit { public string Path { get; set; } = ""; public double T { get; set; } }

    private static List<string> _pinned = new();
    private static List<Visit> _visits = new();
    private static HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
    private static double _recentSeen;          // newest .lnk timestamp folded in (the seed)
    private static bool _seeded;
    private static string? _lastSeen;
    private static int _seenCount;
    private static bool _polling;
    private static bool _saveScheduled;
    private static Control? _ui;

    /// <summary>
    /// 14 × 86,400 gives 1,209,600 seconds.
    /// </summary>
    private const double HalfLife = 14 * 24 * 3600.0;   // about two weeks

    public static List<FolderStat> Recent { get; private set; } = new();
    public static List<FolderStat> Frequent { get; private set; } = new();
    public static List<FolderStat> PinnedStats { get; private set; } = new();

    public static event Action? Changed;

    private static string FilePath => Path.Combine(Prefs.DataDir, "folders.json");
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // ─── lifecycle ─────────────────────────────────────────────────────

    public static void Start(Control ui, bool learn = true)
    {
        _ui = ui;
        Load();
        Recompute();
        // Only the window that owns the data does the learning: a second instance reads
        // the file but must not also poll or watch.
        if (!learn) return;
        // The seed runs once per data file. _seeded is set before the links resolve and is
        // persisted by the next save.
        ReadRecentItems(!_seeded);
        _seeded = true;

        var poll = new System.Windows.Forms.Timer { Interval = 2000 };
        poll.Tick += (_, _) => Poll();
        poll.Start();
        // New .lnk files appear when you open documents, so keep the seed warm.
        var recent = new System.Windows.Forms.Timer { Interval = 90_000 };
        recent.Tick += (_, _) => ReadRecentItems(false);
        recent.Start();
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    private static double IdleSeconds()
    {
        var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // If the call fails, idle time reads as 0 and polling carries on.
        if (!GetLastInputInfo(ref li)) return 0;
        // Both tick counts are taken as unsigned 32-bit milliseconds, so the subtraction still
        // gives the right gap after the counter wraps roughly every 49.7 days.
        return unchecked((uint)(Environment.TickCount - (int)li.dwTime)) / 1000.0;
    }

    private static void Poll()
    {
        if (!Prefs.S.TrackExplorer || _polling) return;
        var foreground = GetForegroundWindow();
        // Leaving Explorer resets confirmation, so coming back needs two sightings again.
        if (!Explorer.IsExplorer(foreground)) { _seenCount = 0; _lastSeen = null; return; }
        // Reading the path costs a round-trip into Explorer; only do it while someone
        // is actually using the screen.
        if (IdleSeconds() > 60) return;
        // Blocks a second Explorer request while the first is still pending; the callback clears
        // it.
        _polling = true;
        Explorer.FrontFolder(foreground, path =>
        {
            _polling = false;
            if (path == null) { _seenCount = 0; _lastSeen = null; return; }
            if (string.Equals(path, _lastSeen, StringComparison.OrdinalIgnoreCase))
            {
                // The first sighting only sets _lastSeen with a count of 0. The second makes it 1
                // and records the visit. Later sightings push the count past 1, so a long stay in
                // one folder is recorded only once until the path changes or focus leaves
                // Explorer.
                if (++_seenCount == 1) Record(path);       // second sighting = a visit
            }
            else { _lastSeen = path; _seenCount = 0; }
        });
    }

    /// <summary>A genuine visit. Repeats of the same folder within five minutes count as one.</summary>
    public static void Record(string folder, double? at = null)
    {
        // Drive roots such as "C:\" keep their backslash; "C:\Work\" becomes "C:\Work".
        var path = folder.Length > 3 ? folder.TrimEnd('\\') : folder;
        if (!WorthKeeping(path)) return;
        var now = at ?? Now;
        var last = _visits.FindLastIndex(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
        // Only the latest entry for this path is checked. Abs lets an older seeded time merge too,
        // and Max keeps the later of the two times.
        if (last >= 0 && Math.Abs(now - _visits[last].T) < 300) _visits[last].T = Math.Max(_visits[last].T, now);
        else _visits.Add(new Visit { Path = path, T = now });
        // Trims by insertion order, so the entries dropped are the earliest added, not always the
        // oldest in time.
        if (_visits.Count > 5000) _visits.RemoveRange(0, _visits.Count - 5000);
        // A new visit brings a hidden folder back.
        _hidden.Remove(path);
        Recompute();
        ScheduleSave();
    }

    /// <summary>Shell paths, AppData, Windows, Program Files and dot-folders are noise, not places.</summary>
    private static bool WorthKeeping(string path)
    {
        if (path.Length <= 3 || path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) return false;
        if (path.StartsWith("::")) return false;
        // Rejects a dot at the start of any segment, so "C:\repo\.git\x" is dropped along with
        // everything under it.
        if (path.Split('\\').Any(p => p.StartsWith('.'))) return false;
        foreach (var root in new[]
        {
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
        })
        {
            var r = Environment.GetFolderPath(root);
            // GetFolderPath gives an empty string for a folder that doesn't exist, so that entry
            // is skipped. The added backslash stops "C:\Windows" from matching "C:\WindowsApps".
            if (r.Length > 0 && (IndexStore.Same(path, r)
                || path.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))) return false;
        }
        return true;
    }

    // ─── pinning ───────────────────────────────────────────────────────

    public static void Pin(string path)
    {
        if (IsPinned(path)) return;
        _pinned.Add(path); Recompute(); ScheduleSave();
    }
    public static void Unpin(string path)
    {
        _pinned.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Recompute(); ScheduleSave();
    }
    public static bool IsPinned(string path) => _pinned.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));

    public static void MovePin(string path, int by)
    {
        var i = _pinned.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return;
        var j = Math.Clamp(i + by, 0, _pinned.Count - 1);
        (_pinned[i], _pinned[j]) = (_pinned[j], _pinned[i]);
        Recompute(); ScheduleSave();
    }

    public static void Hide(string path) { _hidden.Add(path); Recompute(); ScheduleSave(); }
    public static void ClearHistory() { _visits.Clear(); _hidden.Clear(); Recompute(); ScheduleSave(); }

    /// <summary>
    /// Visit count and decayed score per folder — used by Places to boost a folder's
    /// local matches, so "down" lands in your Downloads rather than some 'downloads'
    /// sitting elsewhere. Pinned folders get a flat bonus of five to their score.
    /// </summary>
    public static Dictionary<string, (int Visits, double Score)> ScoreTable()
    {
        var now = Now;
        var acc = new Dictionary<string, (int Visits, double Score)>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in _visits)
        {
            // Weight halves every fourteen days: a visit made now counts 1, one 14 days old counts
            // 0.5, and one 28 days old counts 0.25.
            var w = Math.Pow(0.5, (now - v.T) / HalfLife);
            acc[v.Path] = acc.TryGetValue(v.Path, out var e) ? (e.Visits + 1, e.Score + w) : (1, w);
        }
        foreach (var p in _pinned)
            acc[p] = acc.TryGetValue(p, out var e) ? (e.Visits, e.Score + 5) : (0, 5);
        return acc;
    }

    // ─── scoring ───────────────────────────────────────────────────────

    public static void Recompute()
    {
        var now = Now;
        var last = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var score = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in _visits)
        {
            // Max is needed because _visits is in insertion order, not time order: seeded links
            // can carry times older than visits already stored.
            last[v.Path] = Math.Max(last.TryGetValue(v.Path, out var l) ? l : 0, v.T);
            count[v.Path] = (count.TryGetValue(v.Path, out var c) ? c : 0) + 1;
            score[v.Path] = (score.TryGetValue(v.Path, out var s) ? s : 0) + Math.Pow(0.5, (now - v.T) / HalfLife);
        }
        // Pinned folders are left out here because they already appear in PinnedStats. Hidden ones
        // appear nowhere.
        var candidates = last.Keys.Where(k => !_hidden.Contains(k) && !IsPinned(k)).ToList();

        // "Most used" wants folders you actually visit — one stray visit shouldn't get
        // there on a single fluke.
        var frequent = candidates.Where(k => count[k] >= 2)
            .OrderByDescending(k => score[k]).Take(10).ToList();
        Frequent = frequent.Select(p => Describe(p, last, count, score)).ToList();

        // "Recent" is just newest-first, leaving out what "Most used" already shows.
        var shown = new HashSet<string>(frequent, StringComparer.OrdinalIgnoreCase);
        // A folder shows in at most one of Frequent and Recent.
        Recent = candidates.Where(k => !shown.Contains(k))
            .OrderByDescending(k => last[k]).Take(15).Select(p => Describe(p, last, count, score))
            .ToList();
        PinnedStats = _pinned.Select(p => Describe(p, last, count, score)).ToList();
        Changed?.Invoke();
    }

    public static string DisplayName(string path)
    {
        if (IndexStore.Same(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) return L.T("Home");
        if (path.Length <= 3) return IndexStore.Locations.FirstOrDefault(l => IndexStore.Same(l.Path, path))?.Name ?? path.TrimEnd('\\');
        return Path.GetFileName(path.TrimEnd('\\'));
    }

    /// <summary>"Drive (E) › Dropbox › Work › Daily" — the folder's place in the world.</summary>
    public static string Crumbs(string path)
    {
        var root = IndexStore.Locations
            .Where(l => l.Kind != PlaceKind.Apps && (IndexStore.Same(l.Path, path)
                || path.StartsWith(l.Path.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(l => l.Path.Length).FirstOrDefault();
        var parts = new List<string>();
        if (root != null)
        {
            parts.Add(root.Name);
            // With root "D:\" trimmed to "D:", the path "D:\Work\Daily" leaves "Work\Daily",
            // giving the crumbs "Drive › Work".
            var rest = path.Length > root.Path.TrimEnd('\\').Length ? path[(root.Path.TrimEnd('\\').Length + 1)..] : "";
            if (rest.Length > 0) parts.AddRange(rest.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries));
            else return "";   // the root itself — nothing to add
        }
        else parts.AddRange(path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries));
        // When parts is empty, Take(-1) yields nothing and the result is "".
        return string.Join(" › ", parts.Take(parts.Count - 1));  // drop the last — that's the name shown
    }

    private static FolderStat Describe(string p, Dictionary<string, double> last, Dictionary<string, int> count, Dictionary<string, double> score)
        => new(p, DisplayName(p), Crumbs(p),
               last.TryGetValue(p, out var t) ? DateTimeOffset.FromUnixTimeMilliseconds((long)(t * 1000)).LocalDateTime : DateTime.MinValue,
               count.TryGetValue(p, out var c) ? c : 0,
               score.TryGetValue(p, out var s) ? s : 0,
               Directory.Exists(p));

    // ─── the Quick-access history (the seed) ───────────────────────────

    /// <summary>
    /// The newest .lnk files in Quick-access (40 on the first run, then up to 60 newer ones),
    /// and the folder each one points at — one Explorer round-trip for the whole batch.
    /// Files are turned into their folder: the user visited WHAT is in there.
    /// </summary>
    private static void ReadRecentItems(bool first)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        List<(string Link, DateTime When)> items;
        try
        {
            items = new DirectoryInfo(folder).GetFiles("*.lnk")
                .Select(f => (f.FullName, f.LastWriteTimeUtc))
                .Where(x => first || new DateTimeOffset(x.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0 > _recentSeen)
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .Take(first ? 40 : 60).ToList();
        }
        catch { return; }
        // The newest timestamp is captured now but only stored in the callback. If the targets
        // never resolve, the same links are read again on the next pass.
        var newest = items.Count == 0 ? _recentSeen : Math.Max(_recentSeen, new DateTimeOffset(items[0].When).ToUnixTimeMilliseconds() / 1000.0);
        if (items.Count == 0) return;

        var when = items.ToDictionary(l => l.Link, l => new DateTimeOffset(l.When).ToUnixTimeMilliseconds() / 1000.0, StringComparer.OrdinalIgnoreCase);
        Explorer.Targets(items.Select(l => l.Link).ToList(), results =>
        {
            // Links are recorded oldest first, so the five-minute merge in Record compares
            // neighbours in time order.
            foreach (var (link, target) in results.OrderBy(r => when[r.link]))
            {
                if (string.IsNullOrEmpty(target)) continue;
                // A target that no longer exists fails Directory.Exists, so it is treated as a
                // file and its parent is recorded.
                var folderOf = Directory.Exists(target) ? target : Path.GetDirectoryName(target) ?? "";
                if (folderOf.Length > 0) Record(folderOf, when[link]);
            }
            _recentSeen = newest;
            ScheduleSave();
        });
    }

    // ─── persistence ───────────────────────────────────────────────────

    private static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            if (s == null) return;
            // Missing lists in the file fall back to empty ones.
            _visits = s.Visits ?? new();
            _pinned = s.Pinned ?? new();
            _hidden = new HashSet<string>(s.Hidden ?? new(), StringComparer.OrdinalIgnoreCase);
            _recentSeen = s.RecentSeen; _seeded = s.Seeded;
        }
        catch { }
    }

    private static void ScheduleSave()
    {
        if (_saveScheduled) return;
        _saveScheduled = true;
        var t = new System.Windows.Forms.Timer { Interval = 3000 };
        // All changes made within the three seconds go out in one write, because Save serialises
        // the current state. The timer disposes itself after firing once.
        t.Tick += (_, _) => { t.Dispose(); _saveScheduled = false; Save(); };
        t.Start();
    }

    public static void Save()
    {
        try
        {
            var s = new Saved { Visits = _visits, Pinned = _pinned, Hidden = _hidden.ToList(), RecentSeen = _recentSeen, Seeded = _seeded };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
        }
        catch { }
    }

    private sealed class Saved
    {
        public List<Visit> Visits { get; set; } = new();
        public List<string> Pinned { get; set; } = new();
        public List<string> Hidden { get; set; } = new();
        public double RecentSeen { get; set; }
        public bool Seeded { get; set; }
    }
}
