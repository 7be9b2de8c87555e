namespace TellaRex;

/// <summary>The search panel's state: query, chips, result, rows, selection.
/// Searches run through the index store and their results come back by callback.</summary>
internal sealed class SearchModel
{
    /// <summary>
    /// One model for the app. Panel is assigned from outside and may be null.
    /// </summary>
    public static readonly SearchModel Shared = new();
    public static SearchPanel? Panel;

    private string _query = "";
    public string Query
    {
        get => _query;
        set
        {
            if (value == _query) return;
            // Compared trimmed and lowercased. "rep" to "repo" or back keeps the chips; "rep" to
            // "cat", or an empty query, clears them.
            var prev = _query.Trim().ToLowerInvariant();
            var now = value.Trim().ToLowerInvariant();
            _query = value;
            // deleting the term removes whatever the longer query exposed
            if (now.Length == 0 || (!now.StartsWith(prev, StringComparison.Ordinal)
                                    && !prev.StartsWith(now, StringComparison.Ordinal)))
                Chips.Clear();
            // An 80 ms pause lets a run of keystrokes start one search.
            Schedule(80, true);
        }
    }
    public HashSet<Chip> Chips { get; } = new();
    /// <summary>
    /// Read from Prefs when Shared is first touched, so Prefs must already be loaded.
    /// </summary>
    public SortKey Sort { get; private set; } = Sorts.Parse(Prefs.S.Sort);
    public string Scope { get; private set; } = Prefs.S.Scope ?? "all";
    public string? ExplorerFolder { get; private set; }
    public nint ExplorerWindow { get; private set; }

    public SearchResult Result { get; private set; } = new();
    public List<NavRow> NavRows { get; private set; } = new();
    public string? SelectedId { get; set; }
    public string? Notice { get; private set; }
    public bool Searching { get; private set; }

    public bool IsHome => Chips.Count == 0 && NoText;
    public bool NoText => ParsedQuery.Parse(_query).IsEmpty;
    /// <summary>
    /// Selection is held by Id, so it survives a rebuild that brings the same row back.
    /// </summary>
    public NavRow? Selected => SelectedId != null ? NavRows.FirstOrDefault(r => r.Id == SelectedId) : null;

    public event Action? Changed;
    public event Action? ScrollToSelection;
    public event Action? FocusField;

    private readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// Each Run takes a new serial; _running is the serial of the search whose result is still
    /// wanted.
    /// </summary>
    private int _serial;
    private int? _running;
    private bool _resetPending;

    private SearchModel()
    {
        // One-shot: every Schedule starts it again.
        _timer.Tick += (_, _) => { _timer.Stop(); Run(_resetPending); };
        // Only the home list follows folder changes; a shown result is left as it is.
        FolderTracker.Changed += () => { if (IsHome) RebuildNav(false); };   // the open list refreshes
        IndexStore.IndexChanged += () =>
        {
            // a refresh that lands mid-typing would wipe what's shown; existing results
            // stay until the next search, and the home list updates at once
            if (Panel is { Visible: true } && !IsHome) Schedule(0, false);
        };
    }

    public void Raise() => Changed?.Invoke();

    // ------------------------------------------------------------ searching

    public void Schedule(int ms, bool resetSelection)
    {
        // A pending reset is kept if a no-reset request replaces it before the timer fires: typing
        // and then an index change still resets the selection.
        _resetPending = resetSelection || (_timer.Enabled && _resetPending);
        _timer.Stop();
        // A WinForms Timer needs an interval of at least 1, so 0 means as soon as possible.
        _timer.Interval = Math.Max(1, ms);
        _timer.Start();
    }

    private void Run(bool resetSelection)
    {
        var q = ParsedQuery.Parse(_query);
        var serial = ++_serial;

        // Nothing to search: clearing _running drops any result still on its way, and the home
        // list is shown.
        if (q.IsEmpty && Chips.Count == 0)
        {
            _running = null; Searching = false;
            Result = new SearchResult();
            RebuildNav(true);
            return;
        }

        _running = serial;
        // Only show "Searching…" if this search is still alive after 400 ms. A newly
        // typed letter bumps the serial, so a keystroke never produces a visible flicker.
        var slow = new System.Windows.Forms.Timer { Interval = 400 };
        // Each timer disposes itself on its one tick.
        slow.Tick += (_, _) => { slow.Dispose(); if (_running == serial) { Searching = true; Raise(); } };
        slow.Start();

        var request = new SearchRequest
        {
            Query = q,
            Chips = new HashSet<Chip>(Chips),
            Sort = Sort,
            Scope = Scope == "explorer" ? ExplorerFolder : null,
            FolderScores = FolderTracker.ScoreTable()
        };
        // Scopes are read by key: each enabled location gets the slice the scope searches.
        if (Scope != "all" && Scope != "explorer")
        {
            var f = new Dictionary<string, RootFilter>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in IndexStore.Locations.Where(l => l.Enabled))
                if (Filter(Scope, l) is { } rf) f[l.Path] = rf;
            request.Roots = f;
        }
        IndexStore.Search(request, res =>
        {
            if (_running != serial) return;      // a newer query, or none, has taken its place
            _running = null; Searching = false;
            Result = res;
            RebuildNav(resetSelection);
        });
    }

    // ------------------------------------------------------------- the list

    public void RebuildNav(bool reset)
    {
        var rows = new List<NavRow>();
        if (IsHome)
        {
            foreach (var f in FolderTracker.PinnedStats) rows.Add(new NavRow("pin:" + f.Path, null, Folder: f));
            foreach (var f in FolderTracker.Frequent) rows.Add(new NavRow("freq:" + f.Path, null, Folder: f));
            foreach (var f in FolderTracker.Recent) rows.Add(new NavRow("rec:" + f.Path, null, Folder: f));
        }
        else
        {
            foreach (var s in Result.Sections)
            {
                foreach (var it in s.Items) rows.Add(new NavRow(it.Id, it));
                // A "show all" row follows a section that was cut short, unless the result is
                // already expanded.
                if (s.Total > s.Items.Count && !Result.Expanded)
                    rows.Add(new NavRow("all:" + s.Id, null, ShowAll: s.Chip));
            }
        }
        NavRows = rows;
        // The first row is selected on a reset or when the old selection is gone; Raise runs
        // either way.
        if (reset || SelectedId == null || rows.All(r => r.Id != SelectedId))
        {
            SelectedId = rows.FirstOrDefault()?.Id;
            Raise();
            ScrollToSelection?.Invoke();
        }
        else Raise();
    }

    public void Move(int d)
    {
        if (NavRows.Count == 0) return;
        // With nothing selected FindIndex is -1, so Down lands on row 0 and Up clamps to row 0.
        var i = NavRows.FindIndex(r => r.Id == SelectedId) + d;
        // Clamp rather than wrap: reversing a shortcut you gone too far
        // on should be honest about there being nothing further along.
        i = Math.Clamp(i, 0, NavRows.Count - 1);
        SelectedId = NavRows[i].Id;
        Raise();
        ScrollToSelection?.Invoke();
    }

    // A filter is one chip at a time, picked from the one dropdown.
    // Put a type word ("videos", "photos") in the search
    // box and it carries the search on its own, with or without a chip.
    public void CycleChip(bool forward)
    {
        var options = new List<Chip?> { null };                // null = no filter
        options.AddRange(AvailableChips.Cast<Chip?>());
        if (options.Count <= 1) return;
        var current = Chips.Count == 1 ? Chips.First() : (Chip?)null;
        // With options [none, A, B] and B current, forward wraps to none. Several chips, or a chip
        // no longer offered, count as position 0.
        var i = (Math.Max(0, options.IndexOf(current)) + (forward ? 1 : options.Count - 1)) % options.Count;
        Chips.Clear();
        if (options[i] is { } c) Chips.Add(c);
        ChipsChanged();
    }

    public void Toggle(Chip c)
    {
        // Unlike SetChips this can leave several chips set; CycleChip then treats them as none.
        if (!Chips.Remove(c)) Chips.Add(c);
        ChipsChanged();
    }

    public void ClearChips()
    {
        Chips.Clear();
        ChipsChanged();
    }

    // Choosing a filter replaces whatever was there: a filter is
    // one chip at a time, so it can't mean "all of these".
    public void SetChips(Chip c)
    {
        Chips.Clear();
        Chips.Add(c);
        ChipsChanged();
    }

    private void ChipsChanged()
    {
        Raise();
        Schedule(0, resetSelection: true);
    }

    public void SetSort(SortKey k)
    {
        Sort = k;
        // The sort is saved straight away.
        Prefs.S.Sort = Sorts.Save(k);
        Prefs.Save();
        Schedule(0, resetSelection: true);
    }

    private static bool OneDriveAccount(LocationInfo l) => l.Kind == PlaceKind.OneDrive;

    /// <summary>The slice of a location a scope searches.
    /// Null means the scope doesn't apply to that location at all.</summary>
    public static RootFilter? Filter(string scope, LocationInfo l)
    {
        // These two never narrow a location.
        if (scope == "all" || scope == "explorer") return RootFilter.Everything;
        switch (scope)
        {
            case "pc": return l.Kind is PlaceKind.Pc or PlaceKind.Apps ? RootFilter.Everything : null;
            case "servers":
                // Connected network locations only.
                return l.Network && l.Connected ? RootFilter.Everything : null;
            case "shared":
                if (l.Kind == PlaceKind.SharedLib) return RootFilter.Everything;
                // OneDrive counts only through the folders others shared with that account.
                return OneDriveAccount(l) && l.SharedTops.Count > 0
                    ? RootFilter.Only(l.SharedTops) : null;
        }
        // The provider name follows the six-character "cloud:" prefix.
        if (scope.StartsWith("cloud:"))
            return l.Kind == PlaceKind.Cloud && l.Provider == scope[6..] ? RootFilter.Everything : null;
        // By location: one OneDrive account, one named drive.
        if (scope.StartsWith("onedrive:"))
            return IndexStore.Same(l.Path, scope[9..]) ? RootFilter.Except(l.SharedTops) : null;
        if (scope.StartsWith("drive:"))
            return IndexStore.Same(l.Path, scope[6..]) ? RootFilter.Everything : null;
        // An unknown scope searches everything.
        return RootFilter.Everything;
    }

    /// <summary>Every scope that is actually worth offering - a menu should
    /// not sell you a filter that selects nothing this user could search.</summary>
    public List<string> ScopeOptions
    {
        get
        {
            // The order matters: PickScope numbers these by position, so 1 is "all".
            var o = new List<string> { "all", "pc" };
            var locs = IndexStore.Locations.Where(l => l.Enabled).ToList();

            // One entry per OneDrive location. The tenant reaches the label through ScopeInfo.
            o.AddRange(locs.Where(OneDriveAccount).Select(l => "onedrive:" + l.Path));
            if (locs.Any(l => OneDriveAccount(l) && l.SharedTops.Count > 0
                              || l.Kind == PlaceKind.SharedLib)) o.Add("shared");

            // any cloud provider, one entry each
            foreach (var p in locs.Where(l => l.Kind == PlaceKind.Cloud).Select(l => l.Provider).Distinct())
                o.Add("cloud:" + p);

            // a disconnected drive is still there - what it says may be all there is
            o.AddRange(locs.Where(l => l.Kind == PlaceKind.Drive).Select(l => "drive:" + l.Path));
            o.Add("servers");
            // Offered only while a folder is known for the Explorer window.
            if (ExplorerFolder is not null) o.Add("explorer");
            return o;
        }
    }

    /// <summary>Label and state for one scope. The second value says whether the
    /// scope can be used right now.</summary>
    public (string Label, bool Live, string Help) ScopeInfo(string s)
    {
        var locs = IndexStore.Locations.Where(l => l.Enabled).ToList();
        if (s == "all") return (L.T("Everywhere"), true,
            L.T("Every location: this PC, cloud folders, drives and servers"));
        if (s == "pc") return (L.T("This PC"), true, L.T("Home and the apps on this PC"));
        if (s.StartsWith("cloud:"))
        {
            // "all iCloud"/"all MEGA" only when there are several accounts to mean it for
            var p = s[6..];
            var n = locs.Count(l => l.Kind == PlaceKind.Cloud && l.Provider == p);
            // Two accounts of one provider give the help "All 2 … accounts"; a single one just
            // gives its name.
            return (p, true, n > 1 ? L.F("All {0} {1} accounts", n, p) : p);
        }
        if (s.StartsWith("onedrive:"))
        {
            var l = locs.FirstOrDefault(l => IndexStore.Same(l.Path, s[9..]));
            var many = locs.Count(OneDriveAccount);
            var peel = l is { SharedTops.Count: > 0 } ? L.T(", without the folders others shared with you") : "";
            var ten = l?.Tenant ?? "";
            // The tenant goes into the label only with more than one OneDrive and a known tenant.
            return (many > 1 && ten.Length > 0 ? "OneDrive " + ten : L.T("My OneDrive"),
                    true, (ten.Length > 0 ? "OneDrive – " + ten : "OneDrive") + peel);
        }
        if (s == "shared")
        {
            var names = locs.Where(OneDriveAccount).SelectMany(l => l.SharedTops)
                .Concat(locs.Where(l => l.Kind == PlaceKind.SharedLib).Select(l => l.Name))
                .Distinct().OrderBy(x => x).ToList();
            // Not usable when nothing is shared with the user.
            return (L.T("Shared with me"), names.Count > 0,
                L.T("Shared with you in OneDrive: ") + string.Join(", ", names));
        }
        if (s.StartsWith("drive:"))
        {
            var l = locs.FirstOrDefault(l => IndexStore.Same(l.Path, s[6..]));
            var live = l?.Connected ?? false;
            var name = l?.Name ?? s[6..];
            // A drive stays usable while disconnected; the help then says its saved list is
            // searched.
            return (name, true,
                live ? s[6..] : L.F("{0} is not connected - its saved list is searched", name));
        }
        if (s == "servers")
        {
            var n = locs.Where(l => l.Network && l.Connected).ToList();
            return (L.T("Servers"), n.Count > 0,
                n.Count == 0 ? L.T("No network drive is connected - map one in File Explorer")
                             : L.T("Connected servers: ") + string.Join(", ", n.Select(x => x.Name)));
        }
        // Reached for "explorer" and any scope not matched above; usable only when a folder is
        // known.
        var folder = ExplorerFolder ?? "";
        return (L.F("In “{0}”", FolderTracker.DisplayName(folder)), folder.Length > 0, folder);
    }

    public void SetScope(string s)
    {
        if (s == Scope) return;
        Scope = s;
        // The explorer scope is not saved, as it depends on the window the panel was opened from.
        if (s != "explorer") { Prefs.S.Scope = s; Prefs.Save(); }
        Raise();
        Schedule(0, resetSelection: true);
    }

    /// <summary>Picks the n-th scope of the menu; 1 selects "Everywhere".</summary>
    public void PickScope(int n)
    {
        var o = ScopeOptions;
        // Numbers out of range, or scopes not usable now, are ignored.
        if (n >= 1 && n <= o.Count && ScopeInfo(o[n - 1]).Live) SetScope(o[n - 1]);
    }

    /// <summary>Only chips that would bring something back, so the row is a real choice.</summary>
    public List<Chip> AvailableChips
    {
        get
        {
            int C(Chip c) => Result.Counts.TryGetValue(c, out var n) ? n : 0;
            var o = new List<Chip>();
            if (NoText)   // filters work on their own: nothing to search, so everything applies
            {
                if (FolderTracker.Recent.Count > 0 || FolderTracker.Frequent.Count > 0 || FolderTracker.PinnedStats.Count > 0)
                    o.Add(Chip.Recent);
                o.Add(Chip.Logos);
                o.AddRange(Search.ChipOrder.Select(Chip.Of));
                o.AddRange(Tags.All.Select(Chip.Of));
                return o;
            }
            // Only chips with matches are offered.
            // A chip already waiting for results stays put until the count comes back.
            if (C(Chip.Recent) > 0 || Chips.Contains(Chip.Recent)) o.Add(Chip.Recent);
            if (C(Chip.Logos) > 0 || Chips.Contains(Chip.Logos)) o.Add(Chip.Logos);
            foreach (var c in Search.ChipOrder)
                if (C(Chip.Of(c)) > 0 || Chips.Contains(Chip.Of(c))) o.Add(Chip.Of(c));
            o.AddRange(Tags.All.Select(Chip.Of));
            return o;
        }
    }

    public static string ChipTitle(Chip c) => c.Kind switch
    {
        ChipKind.Recent => L.T("Recent folders"),
        ChipKind.Logos => L.T("Logos"),
        ChipKind.Cat => Cat.Title(c.Category),
        _ => Tags.Title(c.Tag),
    };

    public static Color ChipColor(Chip c) => c.Kind switch
    {
        ChipKind.Recent => Cat.Color(Category.Folder),
        ChipKind.Logos => Cat.LogoColor,
        ChipKind.Cat => Cat.Color(c.Category),
        _ => Cat.TagColor,
    };

    // ------------------------------------------------------------ activation

    public void Activate(bool alternate)
    {
        var row = Selected;
        // An item opens, a folder row navigates, and a show-all row narrows to that section's
        // chip.
        if (row?.Item is { } it) { Open(it, alternate); return; }
        if (row?.Folder is { } f) { GoTo(f.Path, alternate); return; }
        if (row?.ShowAll is { } c) SetChips(c);
    }

    public void Open(ResultItem it, bool reveal)
    {
        if (!Shell.Exists(it.Path))       // renamed or deleted since it was indexed
        {
            Flash(it.Connected ? L.T("That item is no longer there.")
                               : L.F("{0} is not connected.", it.Location));
            return;
        }
        var explorer = ExplorerWindow;
        Panel!.HidePanel();
        if (it.IsApp) Shell.Open(it.Path);
        else if (it.IsDir)
        {
            FolderTracker.Record(it.Path);
            if (reveal) Explorer.NewWindow(it.Path); else Explorer.Go(it.Path, explorer);
        }
        else
        {
            // For a file the folder it sits in is recorded, not the file.
            FolderTracker.Record(it.Folder);
            if (reveal) Explorer.Reveal(it.Path, explorer); else Shell.Open(it.Path);
        }
    }

    public void GoTo(string path, bool newWindow)
    {
        if (!Directory.Exists(path)) { Flash(L.T("That folder isn't available - its drive may not be connected.")); return; }
        // A new window is asked for by passing 0 instead of the current window.
        var explorer = newWindow ? 0 : ExplorerWindow;
        Panel!.HidePanel();
        FolderTracker.Record(path);
        Explorer.Go(path, explorer);
    }

    public void Reveal(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) { Flash(L.T("That item is not available.")); return; }
        var explorer = ExplorerWindow;
        Panel!.HidePanel();
        Explorer.Reveal(path, explorer);
    }

    public string? SelectedPath => Selected?.Item?.Path ?? Selected?.Folder?.Path;

    public void CopyPath(string? p = null)
    {
        var path = p ?? SelectedPath;
        if (path is null) return;
        Shell.CopyText(path);
        Flash(L.T("Path copied"));
    }

    public void TogglePin()
    {
        var row = Selected;
        // Apps cannot be pinned; a file pins its folder.
        var path = row?.Item is { } it ? (it.IsApp ? null : it.IsDir ? it.Path : it.Folder)
                                       : row?.Folder?.Path;
        if (path is null) return;
        if (FolderTracker.IsPinned(path)) { FolderTracker.Unpin(path); Flash(L.T("Unpinned")); }
        else { FolderTracker.Pin(path); Flash(L.F("Pinned {0}", FolderTracker.DisplayName(path))); }
    }

    /// <summary>A transient notice in the footer - never a modal alert.</summary>
    public void Flash(string text)
    {
        Notice = text;
        Raise();
        var t = new System.Windows.Forms.Timer { Interval = 2500 };
        // Cleared only if no other notice has replaced it; a repeated identical text is cleared by
        // the earlier timer.
        t.Tick += (_, _) => { t.Dispose(); if (Notice == text) { Notice = null; Raise(); } };
        t.Start();
    }

    public void Prepare(nint explorer)
    {
        ExplorerWindow = explorer;
        Notice = null;
        if (explorer == 0)
        {
            ExplorerFolder = null;
            // Without an Explorer window the explorer scope falls back to the saved one.
            if (Scope == "explorer") Scope = Prefs.S.Scope ?? "all";
        }
        else
        {
            Explorer.FrontFolder(explorer, p =>
            {
                ExplorerFolder = p;
                // A window with no folder cannot serve the explorer scope.
                if (p is null && Scope == "explorer") Scope = "all";
                Raise();
            });
        }
        // A remembered scope can name a place that isn't there any more -
        // an account that has signed out, a drive that's been unmapped.
        if (Scope != "explorer" && (!ScopeOptions.Contains(Scope) || !ScopeInfo(Scope).Live))
            Scope = "all";
        // The home list is rebuilt at once; otherwise the search runs again, keeping the
        // selection.
        if (IsHome) RebuildNav(true); else Schedule(0, false);
        FocusField?.Invoke();
    }
}
