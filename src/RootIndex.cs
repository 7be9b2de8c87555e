using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Text;

namespace TellaRex;

/// One indexed location. Structure-of-arrays (parallel lists).
///
/// A record is marked dead rather than removed: a file watcher updates one path at a time, and
/// compacting on every change would rescan the whole index.
internal sealed class RootIndex
{
    /// <summary>
    /// Bits of Flags. Only FDir is written by Encode; FAlive and FLogo are recomputed by AddEntry
    /// when the data is read back.
    /// </summary>
    public const byte FDir = 1;
    public const byte FAlive = 2;
    public const byte FLogo = 4;

    private const uint Magic = 0x3157424B;   // "KBW1"
    public static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        // Not things anyone filed on purpose.
        "node_modules", "__pycache__", "site-packages", "venv", "DerivedData",
        "$RECYCLE.BIN", "System Volume Information", "RECYCLER"
    };

    /// Top-level names that only count as noise on a drive root — on a user's own folder a
    /// Program Files under OneDrive or a backup is exactly what they might be looking for.
    public static readonly HashSet<string> DriveRootSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "PerfLogs",
        "Recovery", "$WinREAgent", "$Windows.~BT", "$Windows.~WS", "MSOCache",
        "Config.Msi", "OneDriveTemp", "$SysReset", "inetpub"
    };

    /// <summary>
    /// One level per call: Fill and Refresh do the walking themselves.
    /// </summary>
    private static readonly EnumerationOptions Opts = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = 0    // hidden and system are filtered below
    };

    public readonly string Path;
    public string VolumeId = "";
    public double LastScan;
    public bool IsApps;

    /// The app list's AppsFolder keys, one per entry; null when they are not known.
    public List<string>? Ids;

    /// <summary>
    /// Parallel lists indexed by directory id. A removed folder keeps its row here and only loses
    /// its DirId key, because entries point into Dirs by position.
    /// </summary>
    public readonly List<string> Dirs = new();
    public readonly List<string> DirFold = new();
    public readonly List<bool> DirLogo = new();
    public readonly List<byte> DirTags = new();
    public readonly Dictionary<string, int> DirId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parallel lists indexed by entry number; Parent holds an index into Dirs. Every list must
    /// grow together, which AddEntry does.
    /// </summary>
    public readonly List<string> Names = new();
    public readonly List<string> Folds = new();
    public readonly List<int> Parent = new();
    public readonly List<byte> Cat = new();
    public readonly List<ushort> Ext = new();
    public readonly List<byte> Flags = new();
    public readonly List<byte> Tags = new();
    public readonly List<long> Size = new();
    public readonly List<double> Mtime = new();
    public readonly List<double> Btime = new();
    public readonly List<double> Added = new();

    public int Count => Names.Count;
    public int AliveCount { get; private set; }
    public bool IsAlive(int i) => (Flags[i] & FAlive) != 0;
    public bool IsDir(int i) => (Flags[i] & FDir) != 0;
    public bool IsLogo(int i) => (Flags[i] & FLogo) != 0;

    /// Folders the scan is not allowed to read whatever their name: a user's own file can be
    /// seeded "Program Files", and it is still theirs. At the drive root it is Windows's.
    public HashSet<string> TopSkip = new(StringComparer.OrdinalIgnoreCase);
    public bool DriveRoot;

    /// Whether reparse points may be followed: on for a cloud folder, where the dataless
    /// placeholders the index wants to find are one and directory junctions are not.
    public bool Cloud;

    public RootIndex(string path) { Path = path; }

    // MARK: - paths

    public string Absolute(string rel) => rel.Length == 0 ? Path : System.IO.Path.Join(Path, rel.Replace('\\', System.IO.Path.DirectorySeparatorChar));

    public string RelPath(int i)
    {
        string d = Dirs[Parent[i]];
        // Entries of the location itself sit under the "" directory and have no prefix.
        return d.Length == 0 ? Names[i] : d + "\\" + Names[i];
    }

    public string FullPath(int i) =>
        IsApps && Ids != null ? IndexStore.AppsPath + "\\" + Ids[i] : Absolute(RelPath(i));

    public int AddDir(string rel)
    {
        if (DirId.TryGetValue(rel, out int id)) return id;
        return AppendDir(rel);
    }

    /// <summary>
    /// Always makes a new row, even for a key already in DirId; Decode relies on this so ids match
    /// the positions Encode wrote.
    /// </summary>
    public int AppendDir(string rel)
    {
        int id = Dirs.Count;
        string fold = Fold.Of(rel);
        Dirs.Add(rel);
        DirFold.Add(fold);
        DirLogo.Add(Fold.HasLogoWord(fold));
        DirTags.Add(TellaRex.Tags.FolderTags(fold));
        DirId[rel] = id;
        return id;
    }

    public int AddEntry(string name, int parent, bool isDir, long size, double mtime, double btime, double added)
    {
        string fold = Fold.Of(name);
        var cat = isDir ? Category.Folder : (IsApps ? Category.App : Formats.For(name));

        byte fl = (byte)(FAlive | (isDir ? FDir : 0));
        // The logo flag is only for graphic categories, and is set when the name or its parent
        // folder carries a logo word.
        if (TellaRex.Cat.IsGraphic(cat) && (Fold.HasLogoWord(fold) || DirLogo[parent])) fl |= FLogo;

        Names.Add(name); Folds.Add(fold); Parent.Add(parent);
        Cat.Add((byte)cat);
        Ext.Add(isDir || IsApps ? (ushort)0 : Formats.ExtId(name));
        Flags.Add(fl);
        // An entry carries its own name tags plus every tag of its folder.
        Tags.Add((byte)(TellaRex.Tags.NameTags(fold, isDir ? "" : Formats.Ext(name)) | DirTags[parent]));
        Size.Add(size); Mtime.Add(mtime); Btime.Add(btime); Added.Add(added);
        AliveCount++;
        return Names.Count - 1;
    }

    public void Kill(int i)
    {
        // Killing twice must not lower AliveCount twice.
        if (!IsAlive(i)) return;
        // unchecked is needed because ~FAlive is a negative int that does not fit a byte.
        Flags[i] &= unchecked((byte)~FAlive);
        AliveCount--;
    }

    public void KillSubtree(string rel)
    {
        string prefix = rel + "\\";
        var ids = new HashSet<int>();
        foreach (var kv in DirId)
            if (kv.Key.Equals(rel, StringComparison.OrdinalIgnoreCase) ||
                kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                ids.Add(kv.Value);
        if (ids.Count == 0) return;
        // A full pass over the entries; ids holds rel and every folder below it, so the whole
        // subtree dies.
        for (int i = 0; i < Count; i++)
            if (IsAlive(i) && ids.Contains(Parent[i])) Kill(i);
        // The rows stay in Dirs; with the key gone, a later AddDir for the same path makes a fresh
        // row with no old children.
        foreach (int id in ids) DirId.Remove(Dirs[id]);
    }

    public int FolderCount(string rel)
    {
        // The "" key counts too, so this is every known folder including the location itself;
        // otherwise rel itself is counted along with its subfolders.
        if (rel.Length == 0) return DirId.Count;
        string prefix = rel + "\\";
        int n = 0;
        foreach (string d in DirId.Keys)
            if (d.Equals(rel, StringComparison.OrdinalIgnoreCase) ||
                d.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    public Dictionary<string, double> AddedMap()
    {
        var map = new Dictionary<string, double>(AliveCount, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < Count; i++)
            if (IsAlive(i)) map[RelPath(i)] = Added[i];
        return map;
    }

    // MARK: - scanning

    /// Editors and travellers: never a file anyone filed on purpose.
    ///
    /// AdobeFnt*.lst is Photoshop's font cache: regenerated, never opened as a document.
    public static bool IsJunk(string name)
    {
        if (name.StartsWith("~$", StringComparison.Ordinal)) return true;
        string lowered = name.ToLowerInvariant();
        if (lowered is "thumbs.db" or "ehthumbs.db" or "desktop.ini" or "icon\r") return true;
        return name.StartsWith("AdobeFnt", StringComparison.Ordinal) &&
               name.EndsWith(".lst", StringComparison.Ordinal);
    }

    public bool Skips(string rel)
    {
        if (rel.Length == 0) return false;
        // A part starting with '.' or named in SkipDirs hides the whole subtree at any depth;
        // TopSkip and DriveRootSkip only apply to the first part.
        string[] parts = rel.Split('\\');
        if (TopSkip.Contains(parts[0]) || (DriveRoot && DriveRootSkip.Contains(parts[0]))) return true;
        foreach (string part in parts)
        {
            if (part.StartsWith('.') || SkipDirs.Contains(part)) return true;
        }
        return false;
    }

    public static double Unix(DateTimeOffset t) =>
        t.UtcDateTime.Year < 1971 ? 0 : t.ToUnixTimeMilliseconds() / 1000.0;

    internal readonly struct Ent
    {
        public readonly string Name;
        public readonly FileAttributes Attr;
        public readonly long Length;
        public readonly double M;
        public readonly double B;
        public Ent(string n, FileAttributes a, long l, double m, double b)
        { Name = n; Attr = a; Length = l; M = m; B = b; }
        public bool IsDirectory => (Attr & FileAttributes.Directory) != 0;
    }

    /// partial: what was read before a failure will do; else a failure gives null.
    public static List<Ent>? List(string abs, bool partial = true)
    {
        var result = new List<Ent>();
        try
        {
            foreach (Ent e in new FileSystemEnumerable<Ent>(abs,
                static (ref FileSystemEntry x) => new Ent(
                    x.FileName.ToString(), x.Attributes,
                    x.IsDirectory ? 0 : x.Length,
                    Unix(x.LastWriteTimeUtc), Unix(x.CreationTimeUtc)), Opts))
            {
                // Opts skips no attributes, so hidden and system entries are dropped here.
                if ((e.Attr & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                if (e.Name.Length == 0 || e.Name[0] == '.' || IsJunk(e.Name)) continue;
                result.Add(e);
            }
        }
        catch { if (!partial) return null; /* unreadable, offline, or raced away */ }
        return result;
    }

    /// Whether a child is recorded and whether it is to be walked.
    public (bool Record, bool Descend) Rule(string rel, Ent e, bool folder)
    {
        // The top-level skip lists only apply directly under the location.
        if (rel.Length == 0 && (TopSkip.Contains(e.Name) || (DriveRoot && DriveRootSkip.Contains(e.Name))))
            return (false, false);
        if (!folder) return (true, false);
        // Reparse points are still recorded; they are only walked for a cloud location.
        bool skipLink = (e.Attr & FileAttributes.ReparsePoint) != 0 && !Cloud;
        return (true, !skipLink && !SkipDirs.Contains(e.Name));
    }

    /// Index a stack of directories rather than recursing: each directory is enumerated in
    /// full before any of its children is opened.
    public void Fill(List<(string Abs, string Rel, int ParentId)> start, Func<string, double, double, double> added,
        Func<bool>? cancelled = null, Action<int>? progress = null)
    {
        var pending = new Stack<(string Abs, string Rel, int ParentId)>(start);
        int n = 0;
        while (pending.Count > 0)
        {
            var (abs, rel, parentId) = pending.Pop();
            // Cancellation is checked once per directory, and what was indexed so far stays in
            // place.
            if (cancelled?.Invoke() == true) return;
            foreach (Ent e in List(abs))
            {
                // A package directory is recorded as a file and never descended into.
                bool folder = e.IsDirectory && !Formats.IsPackage(e.Name);
                string sub = rel.Length == 0 ? e.Name : rel + "\\" + e.Name;
                var (record, descend) = Rule(rel, e, folder);

                if (record)
                {
                    AddEntry(e.Name, parentId, folder,
                        folder ? 0 : e.Length,
                        e.M, e.B,
                        added(sub, e.B, e.M));
                    // Progress is reported every 5000 recorded entries.
                    if (++n % 5000 == 0) progress?.Invoke(n);
                }
                // AddDir runs before the push so the children already have their parent id when
                // the folder is popped.
                if (descend) pending.Push((System.IO.Path.Join(abs, e.Name), sub, AddDir(sub)));
            }
        }
    }

    /// previous: path -> date added from the last index, so rebuilding this location does not
    /// restamp every result as new.
    public static RootIndex Scan(RootIndex shape, Dictionary<string, double>? previous = null,
        Func<bool>? cancelled = null, Action<int>? progress = null)
    {
        var idx = new RootIndex(shape.Path) { TopSkip = shape.TopSkip, DriveRoot = shape.DriveRoot, Cloud = shape.Cloud };
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        idx.Fill([(shape.Path, "", idx.AddDir(""))],
            (key, b, m) => previous != null ? (previous.TryGetValue(key, out double p) ? p : now)
                                            : (b > 0 ? b : m),
            cancelled, progress);
        idx.LastScan = now;
        return idx;
    }

    /// Reconcile rather than rebuild: a change under a million-entry index costs one folder's
    /// enumeration instead of the whole walk.
    public void Refresh(string rel, bool deep)
    {
        if (Skips(rel)) return;
        int cut = rel.LastIndexOf('\\');
        // null marks the location itself, which has no parent to fall back to.
        string parentRel = rel.Length == 0 ? null! : (cut < 0 ? "" : rel[..cut]);

        // A folder not known yet is picked up by refreshing its parent one level; the parentRel !=
        // rel check stops a loop on itself.
        if (!DirId.TryGetValue(rel, out int dirId))
        {
            if (parentRel != null && parentRel != rel) Refresh(parentRel, false);
            return;
        }
        string abs = Absolute(rel);
        // A vanished folder is killed by its parent's refresh; only the location itself is killed
        // here directly.
        if (!Directory.Exists(abs))
        {
            if (parentRel != null) Refresh(parentRel, false);
            else KillSubtree(rel);
            return;
        }

        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        var known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The live direct children by name; whatever is still here after the listing has been
        // deleted.
        for (int i = 0; i < Count; i++)
            if (Parent[i] == dirId && IsAlive(i)) known[Names[i]] = i;

        var fresh = new List<(string Abs, string Rel, int Parent)>();
        var deeper = new List<string>();

        // AddDir reuses a row for the same key, so a folder that went away and came back
        // would inherit the children of its old incarnation.
        string inside = rel.Length == 0 ? "" : rel + "\\";
        var surviving = new HashSet<string>(
            DirId.Keys.Where(d => d.Length > 0 && d.StartsWith(inside, StringComparison.OrdinalIgnoreCase) &&
                                  d.IndexOf('\\', inside.Length) < 0),
            StringComparer.OrdinalIgnoreCase);

        if (List(abs, false) is not { } listed) return;     // not read whole: what is known stays until the next look
        foreach (Ent e in listed)
        {
            bool folder = e.IsDirectory && !Formats.IsPackage(e.Name);
            string sub = rel.Length == 0 ? e.Name : rel + "\\" + e.Name;
            if (folder) surviving.Remove(sub);
            var (record, descend) = Rule(rel, e, folder);

            if (record)
            {
                if (known.Remove(e.Name, out int i))
                {
                    if (IsDir(i) == folder)
                    {
                        Mtime[i] = e.M;
                        Btime[i] = e.B;
                        if (!folder) Size[i] = e.Length;
                        // Only folders already indexed are refreshed deeply; new ones are filled
                        // whole below.
                        if (deep && folder && DirId.ContainsKey(sub)) deeper.Add(sub);
                        continue;
                    }
                    // Became a file or a folder out from under us.
                    Kill(i);
                    // IsDir still reads the old kind, since Kill only clears FAlive.
                    if (IsDir(i)) KillSubtree(sub);
                }
                // Anything new since the last look is stamped with now as its date added.
                AddEntry(e.Name, dirId, folder, folder ? 0 : e.Length, e.M, e.B, now);
                if (descend) fresh.Add((System.IO.Path.Join(abs, e.Name), sub, AddDir(sub)));
            }
        }

        foreach (int i in known.Values) { Kill(i); if (IsDir(i)) KillSubtree(RelPath(i)); }
        foreach (string d in surviving) KillSubtree(d);

        if (fresh.Count > 0) Fill(fresh, (_, _, _) => now);
        foreach (string d in deeper) Refresh(d, true);
    }

    // MARK: - persistence

    public byte[] Encode()
    {
        // Initial capacity is a size estimate; the stream grows past it if needed.
        using var ms = new MemoryStream(AliveCount * 64 + Dirs.Count * 40);
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            w.Write(Magic);
            w.Write(Path);
            w.Write(VolumeId);
            w.Write(LastScan);
            w.Write(Dirs.Count);
            foreach (string d in Dirs) w.Write(d);
            // Equal to the number of records the loop writes, which Decode reads back as count.
            w.Write(AliveCount);
            for (int i = 0; i < Count; i++)
            {
                if (!IsAlive(i)) continue;
                // Parent is a row index, which is why every row of Dirs is written, dead ones
                // included.
                w.Write(Parent[i]);
                w.Write(Names[i]);
                w.Write((byte)(Flags[i] & FDir));
                w.Write(Size[i]);
                w.Write(Mtime[i]);
                w.Write(Btime[i]);
                w.Write(Added[i]);
            }
        }
        return ms.ToArray();
    }

    /// Null if the data is wrong, corrupt, or belongs to a drive now mounted somewhere else.
    public static RootIndex? Decode(byte[] data, RootIndex shape)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            if (r.ReadUInt32() != Magic) return null;
            // Data written for another path is refused (case-insensitive), even when well formed.
            if (!string.Equals(r.ReadString(), shape.Path, StringComparison.OrdinalIgnoreCase)) return null;
            var idx = new RootIndex(shape.Path) { TopSkip = shape.TopSkip, DriveRoot = shape.DriveRoot, Cloud = shape.Cloud };
            idx.VolumeId = r.ReadString();
            idx.LastScan = r.ReadDouble();
            int dirs = r.ReadInt32();
            for (int i = 0; i < dirs; i++) idx.AppendDir(r.ReadString());
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int parent = r.ReadInt32();
                string name = r.ReadString();
                byte kind = r.ReadByte();
                long size = r.ReadInt64();
                double m = r.ReadDouble(), b = r.ReadDouble(), a = r.ReadDouble();
                // Checked before AddEntry, which indexes DirLogo and DirTags by parent.
                if (parent < 0 || parent >= idx.Dirs.Count) return null;
                idx.AddEntry(name, parent, (kind & FDir) != 0, size, m, b, a);
            }
            // A deleted folder keeps its row (entries point into Dirs by position), not its id.
            var alive = new HashSet<string>(Enumerable.Range(0, idx.Count).Where(idx.IsDir).Select(idx.RelPath), StringComparer.OrdinalIgnoreCase);
            // Folders with no live entry of their own lose their key; "" always keeps its key.
            foreach (string d in idx.Dirs) if (d.Length > 0 && !alive.Contains(d)) idx.DirId.Remove(d);
            return idx;
        }
        catch { return null; }
    }
}
