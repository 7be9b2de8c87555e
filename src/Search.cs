/*
 * Ranks file-index search results and builds them into sections. Run scans every picked root's
 * rows and drops any row that fails the root picks, the scope, the type filter or the chip
 * filters, or whose query tokens are found neither in its name nor in its parent folder. Each kept
 * row becomes a Hit with a tier and a recency score taken from visited-folder scores. Hits with
 * the same name and size across roots merge into one, with the others kept as copies; they are
 * then counted per chip and split into a recent section and per-category sections, which are
 * sorted, capped and turned into ResultItems by Item. Run returns null as soon as isCurrent
 * reports false.
 */
namespace TellaRex;

/// <summary>
/// Eligibility matching plus ranking, chip counts and result sections over the loaded root indexes.
/// </summary>
internal static class Search
{
    /// Folder scores below this don't count as recent.
    public const double RecentFloor = 0.04;

    /// <summary>
    /// Section order for the result list: logo searches lead with vector and PDF,
    /// browsing puts folders and apps last, otherwise apps and folders come first.
    /// </summary>
    public static Category[] SectionOrder(bool logos, bool browse = false) =>
        browse ? [Category.Vector, Category.Raster, Category.Pdf, Category.Design, Category.InDesign, Category.PowerPoint, Category.Word, Category.Excel, Category.Video, Category.Audio, Category.Font, Category.Archive, Category.Text, Category.Model3D, Category.EBook, Category.Email, Category.Other, Category.Folder, Category.App]
        : logos ? [Category.Vector, Category.Pdf, Category.Raster, Category.Design, Category.Folder, Category.InDesign, Category.PowerPoint, Category.Word, Category.Excel,
                   Category.Video, Category.Audio, Category.Font, Category.Archive, Category.Text, Category.Model3D, Category.EBook, Category.Email, Category.App, Category.Other]
        : [Category.App, Category.Folder, Category.Vector, Category.Raster, Category.Pdf, Category.InDesign, Category.Design, Category.Word, Category.PowerPoint, Category.Excel, Category.Video, Category.Audio,
           Category.Font, Category.Archive, Category.Text, Category.Model3D, Category.EBook, Category.Email, Category.Other];

    /// <summary>
    /// Holds the same 19 categories, in the same order, as the default case of SectionOrder.
    /// </summary>
    public static readonly Category[] ChipOrder = [Category.App, Category.Folder, Category.Vector, Category.Raster, Category.Pdf,
        Category.InDesign, Category.Design, Category.Word, Category.PowerPoint, Category.Excel, Category.Video, Category.Audio, Category.Font, Category.Archive, Category.Text, Category.Model3D, Category.EBook, Category.Email, Category.Other];

    /// Fold each recent-folder's score down onto its children (a folder child needs no match of
    /// its own — its parent's recency carries), take the max with any direct folder-row score.
    /// Returns both arrays: the folded per-folder scores and the direct ones.
    static (double[] item, double[] folder) RecentFolders(RootIndex r,
        List<(string Folder, double Score)> visited)
    {
        // Holds the direct visit scores, indexed by directory id; rows with no visit stay 0.
        double[] sc = new double[r.Dirs.Count];
        bool any = false;
        // The trailing separator keeps a sibling such as C:\Database\x from matching the root
        // C:\Data.
        string pfx = r.Path.EndsWith(Path.DirectorySeparatorChar) ? r.Path : r.Path + Path.DirectorySeparatorChar;
        foreach (var (f, v) in visited)
        {
            // a folder only counts if it lies under this root and is indexed.
            if (!f.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)) continue;
            // Index keys use backslashes, so the relative part is normalised to them before
            // lookup.
            if (!r.DirId.TryGetValue(f.Substring(pfx.Length).Replace(Path.DirectorySeparatorChar, '\\'), out int k)) continue;
            // If the same folder is visited more than once, only its highest score is kept.
            sc[k] = Math.Max(sc[k], v);
            any = true;
        }
        // Empty arrays tell Run there is no recency for this root, which skips all folding
        // lookups.
        if (!any) return (Array.Empty<double>(), Array.Empty<double>());
        // Folding reads only sc, the direct scores, so recency spreads one level only: with A
        // visited at 0.5, A\B gets 0.5 but A\B\C stays 0.
        double[] eff = (double[])sc.Clone();
        for (int i = 0; i < r.Dirs.Count; i++)
        {
            string rel = r.Dirs[i];
            // The empty path is the root directory and has no parent to inherit from.
            if (rel.Length == 0) continue;
            int s = rel.LastIndexOf('\\');
            // A top-level folder like "Clients" has no backslash, so its parent is the root key
            // "".
            if (r.DirId.TryGetValue(s >= 0 ? rel.Substring(0, s) : "", out int p) && sc[p] > eff[i]) eff[i] = sc[p];
        }
        return (eff, sc);
    }

    public static SearchResult? Run(SearchRequest req, IReadOnlyList<RootIndex> roots,
        IReadOnlyDictionary<string, string> names, ISet<string> connected, Func<bool> isCurrent)
    {
        const int expandCap = 400;
        var started = DateTime.UtcNow;
        var q = req.Query;

        var hits = new List<Hit>(4096);
        // Only folders scoring at least RecentFloor feed recency; Item2 is the score and Item1 the
        // visit count.
        var recentP = req.FolderScores.Where(kv => kv.Value.Item2 >= RecentFloor)
                                      .Select(kv => (kv.Key, kv.Value.Item2)).ToList();
        var catChip = new HashSet<Category>(req.Chips.Where(c => c.Kind == ChipKind.Cat).Select(c => c.Category));
        bool logoChip = req.Chips.Contains(Chip.Logos), recentChip = req.Chips.Contains(Chip.Recent);
        byte tagMask = 0;
        // Sets one bit per tag chip; a row then passes the tag filter if it shares any bit with
        // this mask.
        foreach (Chip c in req.Chips) if (c.Kind == ChipKind.Tag) tagMask = (byte)(tagMask | Tags.Bit(c.Tag));
        // An empty query means browsing, where chip filters are applied during the scan rather
        // than afterwards.
        bool browse = q.IsEmpty;
        var catSet = new HashSet<byte>(catChip.Select(c => (byte)c));     // hot-loop ordinal test, no enum cast
        for (int ri = 0; ri < roots.Count; ri++)
        {
            if (!isCurrent()) return null;
            var r = roots[ri];
            bool[]? allowed = null;
            RootFilter? pick = null;
            if (req.Roots is not null)
            {
                // A null Roots map means all roots take part; otherwise roots absent from it are
                // skipped.
                if (!req.Roots.TryGetValue(r.Path, out var filter)) continue;      // this root isn't picked
                if (!filter.All)
                {
                    pick = filter;
                    // Each directory is judged by its top-level segment: with Names {Clients} and
                    // Keep true, "Clients\Acme" passes and "Archive" fails; the root dir "" passes
                    // only in exclude mode.
                    allowed = r.Dirs.Select(d =>
                    {
                        if (d.Length == 0) return !filter.Keep;
                        int s = d.IndexOf('\\');
                        return filter.Names.Contains(s >= 0 ? d.Substring(0, s) : d) == filter.Keep;
                    }).ToArray();
                }
            }
            // Falls back to 0 when the root directory has no entry under "".
            int rootDir = r.DirId.TryGetValue("", out var rd) ? rd : 0;

            if (req.Scope is { } scope)
            {
                // Both paths are compared without a trailing backslash, so "D:\Work\" and
                // "D:\Work" match.
                var root = r.Path.TrimEnd('\\');
                var sc = scope.TrimEnd('\\');
                // Scope inside this root narrows its rows; scope above this root keeps the whole
                // root; any other scope skips the root.
                if (string.Equals(sc, root, StringComparison.OrdinalIgnoreCase) || sc.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase))
                {
                    // Example: root D:\Work with scope D:\Work\Logos gives rel "Logos"; rows whose
                    // parent is Logos or below it pass, while the Logos folder row itself, whose
                    // parent is the root, does not.
                    var rel = sc.Length == root.Length ? "" : sc[(root.Length + 1)..];
                    if (rel.Length > 0)      // keep this root's subtree rows only; its root-level entries lie outside
                    {
                        allowed = r.Dirs.Select(d =>
                            string.Equals(d, rel, StringComparison.OrdinalIgnoreCase) || d.StartsWith(rel + '\\', StringComparison.OrdinalIgnoreCase)).ToArray();
                        // Clearing pick makes the scope replace any name-based root pick for this
                        // root.
                        pick = null;
                    }
                    // else the scoped subtree is the root itself → every row of this root passes; leave allowed null
                }
                else if (!root.StartsWith(sc + '\\', StringComparison.OrdinalIgnoreCase))
                    continue;                 // this root lies outside the scoped path → contributes nothing
            }

            // Per-token match against each folder's folded path, so a token missing from a file name
            // can still be satisfied by its parent folder.
            int nt = q.Tokens.Count;
            // Precomputed once per root, so the row loop tests a token against the parent folder
            // by a simple array lookup.
            bool[][] tokDir = new bool[nt][];
            for (int k = 0; k < nt; k++)
            {
                string t = q.Tokens[k];
                tokDir[k] = r.DirFold.Select(df => Fold.Contains(df, t)).ToArray();
            }
            // Extensions unknown to Formats are dropped rather than matching nothing.
            var extIds = new HashSet<ushort>(q.Exts.Select(Formats.ExistingExtId).Where(x => x.HasValue).Select(x => x!.Value));
            bool typed = q.Cats.Count > 0 || q.Exts.Count > 0;
            var typeCats = new HashSet<byte>(q.Cats.Select(c => (byte)c));
            double[] fc, fs;
            if (recentP.Count != 0)
                (fc, fs) = RecentFolders(r, recentP);
            else
            {
                fc = Array.Empty<double>();
                fs = Array.Empty<double>();
            }

            for (int i = 0; i < r.Count; i++)
            {
                if (!r.IsAlive(i)) continue;
                int parent = r.Parent[i];
                if (allowed != null)
                {
                    // Root-level rows have no top-level folder segment, so they are tested against
                    // the pick by their own name.
                    if (pick != null && parent == rootDir)
                    {
                        // a root-level entry of a picked root is kept or dropped by its own name
                        if (pick.Names.Contains(r.Names[i]) != pick.Keep) continue;
                    }
                    else if (!allowed[parent]) continue;
                }
                // With a type query, a row passes if either its category or its extension matches.
                if (typed && !typeCats.Contains(r.Cat[i]) && !extIds.Contains(r.Ext[i])) continue;
                if (browse && ((catSet.Count > 0 && !catSet.Contains(r.Cat[i])) || (logoChip && !r.IsLogo(i)) ||
                               (tagMask != 0 && (r.Tags[i] & tagMask) == 0))) continue;

                // inName stays true only if every token is in the row's own name. Example: "acme
                // logo" against logo.svg in Clients\Acme matches "acme" through the folder, which
                // gives tier 1; an empty query gives tier 0.
                bool ok = true, inName = true;
                string fold = r.Folds[i];
                for (int k = 0; k < nt; k++)
                {
                    if (Fold.Contains(fold, q.Tokens[k])) continue;
                    inName = false;
                    if (!tokDir[k][parent]) { ok = false; break; }
                }
                if (!ok) continue;

                // A row inherits the folded score of its parent folder, and a folder row also
                // takes its own direct score if that is higher.
                double recency = fc.Length == 0 ? 0d : fc[parent];
                if (fc.Length != 0 && r.IsDir(i) && r.DirId.TryGetValue(r.RelPath(i), out int own))
                    recency = Math.Max(recency, fs[own]);
                // With the Recent chip while browsing, rows with no recency are dropped at once.
                if (browse && recentChip && recency == 0d) continue;
                hits.Add(new Hit { Root = ri, I = i, Tier = (byte)(inName ? 0 : 1), Recent = recency });
            }
        }
        if (!isCurrent()) return null;

        // Dedup across ALL roots: same filename+size under multiple roots becomes one tile, the rest ride in copies.
        var seen = new Dictionary<Key, int>();
        var uniq = new List<Hit>();
        var copies = new Dictionary<int, List<Hit>>();
        foreach (var h in hits)
        {
            var r = roots[h.Root];
            // Apps merge by name only and folders by folded relative path; the sizes -2 and -1
            // keep both kinds from colliding with file keys.
            var key = r.IsApps ? new Key(r.Folds[h.I], -2L, "")
                    : r.IsDir(h.I) ? new Key("", -1L, Fold.Of(r.RelPath(h.I)))
                    : new Key(r.Folds[h.I], r.Size[h.I], "");
            if (seen.TryGetValue(key, out int pos))
            {
                if (!copies.TryGetValue(pos, out var list)) copies[pos] = list = [];
                // The better hit takes the slot and the one it replaces becomes a copy, so the
                // result does not depend on root order.
                if (Better(h, uniq[pos])) { list.Add(uniq[pos]); uniq[pos] = h; }
                else list.Add(h);
            }
            else
            {
                seen[key] = uniq.Count;
                uniq.Add(h);
            }
        }

        var counts = new Dictionary<Chip, int>();
        // Counts are taken before chip filtering, so each chip shows how many hits it would keep.
        if (!browse)
        {
            foreach (var h in uniq)
            {
                var r = roots[h.Root];
                Bump(Chip.Of((Category)r.Cat[h.I]));
                if (r.IsLogo(h.I)) Bump(Chip.Logos);
                if (h.Recent > 0) Bump(Chip.Recent);
                byte t = r.Tags[h.I];
                if (t != 0) foreach (var a in Tags.All) if ((t & Tags.Bit(a)) != 0) Bump(Chip.Of(a));
            }
        }

        // eligibility→recency→mtime: one pass decides membership, a second orders the lists.
        var recent = new List<int>();
        var byCat = new Dictionary<Category, List<int>>();
        for (int u = 0; u < uniq.Count; u++)
        {
            var h = uniq[u];
            var r = roots[h.Root];
            var c = (Category)r.Cat[h.I];
            // Repeats the browse-time chip filters so that they also apply to query results.
            if ((catChip.Count > 0 && !catChip.Contains(c)) ||
                (logoChip && !r.IsLogo(h.I)) || (recentChip && h.Recent == 0) ||
                (tagMask != 0 && (r.Tags[h.I] & tagMask) == 0)) continue;
            // A recent hit is listed only in the recent section, never also under its category.
            if (h.Recent > 0) recent.Add(u);    // any recency — no participation cutoff
            else (byCat.TryGetValue(c, out List<int>? list) ? list : (byCat[c] = [])).Add(u);
        }

        // clock skew tolerance: dates more than two days in the future sort as undated
        double latest = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d + 172800d;
        // Expands when any chip is active or when exactly one section would appear, e.g. only PDFs
        // and nothing recent, which raises the cap from 6 or 8 to 400.
        bool expanded = req.Chips.Count > 0 || byCat.Count + (recent.Count != 0 ? 1 : 0) == 1;
        int sectionCap = expanded ? expandCap : 6;
        var sections = new List<ResultSection>();
        if (recent.Count > 0)
        {
            recent.Sort(ByRecent);
            sections.Add(new ResultSection { Cat = null, Items = Build(recent.Take(expanded ? expandCap : 8)), Total = recent.Count });
        }
        // Either the word in the query or the Logos chip selects the logo section order.
        var order = SectionOrder(q.LogoWord | logoChip, browse).ToList();
        // A tag chip that owns categories lights those sections first.
        var ownCats = Tags.All.Where(a => (tagMask & Tags.Bit(a)) != 0).SelectMany(a => Tags.OwnCategories(a)).ToList();
        if (ownCats.Count > 0)
            order = ownCats.Concat(order.Where(c => !ownCats.Contains(c))).ToList();
        foreach (var c in order)
        {
            if (!byCat.TryGetValue(c, out var list) || list.Count == 0) continue;
            // Checked before each section sort, since sorting large lists is the costly step.
            if (!isCurrent()) return null;
            list.Sort(ByTier);
            sections.Add(new ResultSection { Cat = c, Items = Build(list.Take(sectionCap)), Total = list.Count });
        }

        return new SearchResult { Sections = sections, Counts = counts, Total = uniq.Count,
                                  Query = q, Expanded = expanded, Browse = browse,
                                  Millis = (int)(DateTime.UtcNow - started).TotalMilliseconds };

        // Adds one to a chip's count, starting it at 1 the first time.
        void Bump(Chip c) => counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;

        // Which copy represents a duplicate group: connected root, then recency, tier, newest mtime, root order.
        bool Better(Hit a, Hit b)
        {
            var ra = roots[a.Root];
            var rb = roots[b.Root];
            bool ca = connected.Contains(ra.Path), cb = connected.Contains(rb.Path);
            // A hit on a connected root wins first; the remaining ties follow the order named in
            // the comment above.
            if (ca != cb) return ca;
            if (a.Recent != b.Recent) return a.Recent > b.Recent;
            if (a.Tier != b.Tier) return a.Tier < b.Tier;
            double ma = ra.Mtime[a.I], mb = rb.Mtime[b.I];
            if (ma != mb) return ma > mb;
            return a.Root < b.Root;
        }

        // Clamped dates become 0 and so sort after every real date in the descending order.
        double Clamp(double d) => d > latest ? 0d : d;

        int ByDate(int a, int b)
        {
            var ua = uniq[a];
            var ub = uniq[b];
            var rua = roots[ua.Root];
            var rub = roots[ub.Root];
            double x, y;
            switch (req.Sort)
            {
                case SortKey.Modified: x = Clamp(rua.Mtime[ua.I]); y = Clamp(rub.Mtime[ub.I]); break;
                case SortKey.Created: x = Clamp(rua.Btime[ua.I]); y = Clamp(rub.Btime[ub.I]); break;
                case SortKey.Added: x = Clamp(rua.Added[ua.I]); y = Clamp(rub.Added[ub.I]); break;
                default: x = y = 0d; break;
            }
            // Newest first; equal dates, including every pair under the default sort, fall back to
            // ordinal order of the folded name.
            return x != y ? y.CompareTo(x) : string.CompareOrdinal(rua.Folds[ua.I], rub.Folds[ub.I]);
        }

        int ByRecent(int a, int b)
        {
            var ua = uniq[a];
            var ub = uniq[b];
            // Tier comes first even in the recent section, so full name matches lead, then higher
            // recency, then date.
            if (ua.Tier != ub.Tier) return ua.Tier.CompareTo(ub.Tier);
            if (ua.Recent != ub.Recent) return ub.Recent.CompareTo(ua.Recent);
            return ByDate(a, b);
        }

        int ByTier(int a, int b)
        {
            var ua = uniq[a];
            var ub = uniq[b];
            return ua.Tier != ub.Tier ? ua.Tier.CompareTo(ub.Tier) : ByDate(a, b);
        }

        List<ResultItem> Build(IEnumerable<int> list) => [.. list.Select(u => ItemAt(u))];

        // Location + breadcrumb text differ per copy (the path differs), so copies keep their full paths.
        ResultItem ItemAt(int u)
        {
            var hx = uniq[u];
            // Each copy is resolved to its full path through its own root.
            List<string> cp = copies.TryGetValue(u, out var c) ? c.Select(d => roots[d.Root].FullPath(d.I)).ToList() : [];
            return Item(roots[hx.Root], hx.I, names, connected, cp, req.FolderScores, hx.Recent > 0);
        }
    }

    public static ResultItem Item(RootIndex r, int i, IReadOnlyDictionary<string, string> names, ISet<string> connected, List<string> copies,
        Dictionary<string, (int, double)> scores, bool recent = false)
    {
        // The parent folder's relative path, which is empty for rows directly under the root.
        var folder = r.Dirs[r.Parent[i]];
        var full = r.FullPath(i);
        // A display name for the root is used when one is given; otherwise the raw path is shown.
        string root = names.TryGetValue(r.Path, out var f) ? f : r.Path;
        string px = root;
        // Example: root name Work with folder Clients\Acme gives "Work › Clients › Acme".
        if (folder.Length > 0) px += " › " + string.Join(" › ", folder.Split('\\'));
        var cat = (Category)r.Cat[i];
        bool dir = r.IsDir(i);
        return new ResultItem
        {
            Id = full,
            Name = r.Names[i], IsDir = dir, Cat = cat,
            Ext = dir || r.IsApps ? "" : Formats.ExtName(r.Ext[i]),
            Size = r.Size[i], Modified = r.Mtime[i], Created = r.Btime[i], Added = r.Added[i],
            IsLogo = r.IsLogo(i), Location = root, Crumbs = px,
            Folder = r.IsApps ? "" : r.Absolute(folder),
            Connected = connected.Contains(r.Path),
            Copies = copies,
            Visits = dir && scores.TryGetValue(full, out (int, double) v) ? v.Item1 : 0,
            InRecent = recent
        };
    }

    /// <summary>
    /// Record-struct equality makes Name, Size and Rel together the dedup key.
    /// </summary>
    private readonly record struct Key(string Name, long Size, string Rel);

    private struct Hit
    {
        public int Root;
        public int I;
        public byte Tier;
        public double Recent;
    }
}

/// <summary>
/// A navigation row keyed by Id that may carry a result item, a folder stat or a show-all chip;
/// each of these is null unless it is supplied.
/// </summary>
internal sealed record NavRow(string Id, ResultItem? Item = null, FolderStat? Folder = null, Chip? ShowAll = null);
