using System.Reflection;
using System.Text.RegularExpressions;
using TellaRex;

namespace TellaRex.Tests;

/// <summary>The rules the jobs rest on, grouped by part.</summary>
[Collection("app")]
public class RuleTests(App app)
{
    static SearchModel M => SearchModel.Shared;
    static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Every root passed in is also marked connected, so which copy leads never depends on
    /// connection here.
    /// </summary>
    static SearchResult Run(SearchRequest req, params RootIndex[] roots) =>
        TellaRex.Search.Run(req, roots, new Dictionary<string, string>(), new HashSet<string>(roots.Select(r => r.Path)), () => true)!;

    // ---------------------------------------------------------------- query and folding

    [Fact]
    public void Query_ReadsKindsExtensionsProgramNamesPluralsAndLogoWords()
    {
        // "photos" becomes the Raster kind and "illustrator" the ai extension, so neither stays a
        // token; "boxes" loses its plural but "class" and "bus" keep their final s.
        var q = ParsedQuery.Parse("Logos photos SVG illustrator boxes class bus");
        Assert.Equal(["logo", "box", "class", "bus"], q.Tokens);
        Assert.Equal(["svg", "ai"], q.Exts);
        Assert.Equal([Category.Raster], q.Cats);
        Assert.Equal(["Raster", "SVG", "AI"], q.FilterWords);
        Assert.True(q.LogoWord);
        Assert.False(ParsedQuery.Parse("report").LogoWord);
        // Only an underscore and spaces leave nothing to search, while a lone extension word still
        // counts as a query.
        Assert.True(ParsedQuery.Parse(" _ ").IsEmpty);
        Assert.False(ParsedQuery.Parse("pdf").IsEmpty);
    }

    [Fact]
    public void Fold_UnifiesArabicLettersAndDropsMarks()
    {
        // The underscore becomes a space, hamza alef folds to plain alef and teh marbuta to heh.
        Assert.Equal("اخبار الشركه", Fold.Of("أخبار_الشركة"));
        // Vowel marks are dropped and alef maqsura folds to yeh.
        Assert.Equal("مستشفي", Fold.Of("مُستشفى"));
        // The tatweel stretch is removed.
        Assert.Equal("شعار", Fold.Of("شـعار"));
        // Accents are dropped, the hyphen becomes a space and case is lowered.
        Assert.Equal("cafe menu", Fold.Of("Café-Menu"));
        Assert.True(Fold.ContainsWord("my logo", "logo"));
        Assert.False(Fold.ContainsWord("mylogo", "logo"));
    }

    // ---------------------------------------------------------------- sections, copies, chips

    [Fact]
    public void Copies_OneRowPerFile_TheConnectedPlaceLeads()
    {
        var a = App.Scanned("Plan.pdf");
        var b = App.Scanned("Plan.pdf", "old/Plan.pdf");        // same name, other size: another file
        // Only b counts as connected, so b's copy leads even though a is listed first.
        var r = TellaRex.Search.Run(new SearchRequest { Query = ParsedQuery.Parse("plan") }, [a, b],
            new Dictionary<string, string>(), new HashSet<string> { b.Path }, () => true)!;
        var rows = App.Items(r);
        Assert.Equal(2, rows.Count);
        // The two-root Plan.pdf is the row carrying one copy; old/Plan.pdf has none.
        var plan = rows.Single(i => i.Copies.Count == 1);
        Assert.Equal(Path.Combine(b.Path, "Plan.pdf"), plan.Path);
        Assert.Equal([Path.Combine(a.Path, "Plan.pdf")], plan.Copies);
    }

    [Fact]
    public void Sections_ShowSixEachUnlessThereIsOneKind()
    {
        // Seven PDFs and one text file make two kinds, so the PDF section is capped at six while
        // its Total stays 7.
        var idx = App.Scanned([.. Enumerable.Range(1, 7).Select(i => $"memo {i}.pdf"), "memo.txt"]);
        var r = App.Run("memo", idx);
        Assert.False(r.Expanded);
        Assert.Equal((6, 7), (r.Sections[0].Items.Count, r.Sections[0].Total));
        Assert.True(App.Run("memo pdf", idx).Expanded);
    }

    [Fact]
    public void Chips_WithTextOfferOnlyWhatMatches_AndNarrowTheSearch()
    {
        // Only some sample files hold "2026", so chips are offered just for kinds among those
        // matches.
        app.Search("2026");
        var chips = app.On(() => M.AvailableChips);
        Assert.Contains(Chip.Of(Category.Excel), chips);
        Assert.DoesNotContain(Chip.Of(Category.Raster), chips);
        Assert.DoesNotContain(Chip.Logos, chips);
        var r = app.Next(() => M.SetChips(Chip.Of(Category.Pdf)));
        Assert.Equal(["Annual Report 2026.pdf"], App.Items(r).Select(i => i.Name));
        app.Search("");
        Assert.Contains(Chip.Of(Category.Raster), app.On(() => M.AvailableChips));
    }

    [Fact]
    public void Tags_ComeFromTheNameTheExtensionAndAnAppFolder()
    {
        var idx = App.Scanned("WhatsApp Images/pic.jpg", "board.kbtup", "Teams/notes.txt", "Other/teams.txt");
        // Tags hold one byte per entry, in the same order as Names.
        byte TagsOf(string name) => idx.Tags[idx.Names.IndexOf(name)];
        Assert.Equal(Tags.Bit(AppTag.WhatsApp), TagsOf("pic.jpg"));
        Assert.Equal(Tags.Bit(AppTag.Kbtup), TagsOf("board.kbtup"));
        Assert.Equal(Tags.Bit(AppTag.Teams), TagsOf("notes.txt"));
        Assert.Equal(Tags.Bit(AppTag.Teams), TagsOf("teams.txt"));
        Assert.Equal(Category.Design, (Category)idx.Cat[idx.Names.IndexOf("board.kbtup")]);
    }

    // ---------------------------------------------------------------- scopes and sorting

    [Fact]
    public void Scopes_PickTheSliceOfEachPlace()
    {
        var od = new LocationInfo { Path = "/od", Kind = PlaceKind.OneDrive, SharedTops = ["Team - Docs"] };
        Assert.True(SearchModel.Filter("shared", od) is { Keep: true } f && f.Names.SetEquals(["Team - Docs"]));
        Assert.True(SearchModel.Filter("onedrive:/od", od) is { Keep: false, All: false });
        Assert.Null(SearchModel.Filter("onedrive:/other", od));
        Assert.Null(SearchModel.Filter("pc", od));
        // The "pc" scope takes an Apps place whole but leaves a OneDrive place out.
        Assert.Same(RootFilter.Everything, SearchModel.Filter("pc", new LocationInfo { Kind = PlaceKind.Apps }));
        Assert.Null(SearchModel.Filter("servers", new LocationInfo { Kind = PlaceKind.Server, Network = true }));
        Assert.Same(RootFilter.Everything, SearchModel.Filter("cloud:Box", new LocationInfo { Kind = PlaceKind.Cloud, Provider = "Box" }));

        var idx = App.Scanned("Team - Docs/a.txt", "Mine/a.txt", "a.txt");
        List<string> With(RootFilter rf, string? scope = null) =>
            [.. App.Items(Run(new SearchRequest { Query = ParsedQuery.Parse("a.txt"), Roots = new() { [idx.Path] = rf }, Scope = scope }, idx)).Select(i => i.Crumbs)];
        string top = idx.Path;        // no display name given: the place shows as its path
        Assert.Equal([top + " › Team - Docs"], With(RootFilter.Only(["Team - Docs"])));
        // Result order is not under test here, so the rows are sorted first.
        Assert.Equal([top, top + " › Mine"], With(RootFilter.Except(["Team - Docs"])).OrderBy(x => x));
        Assert.Equal([top + " › Mine"], With(RootFilter.Except(["Team - Docs"]), top + "\\Mine"));     // a folder scope inside the slice
    }

    [Fact]
    public void Sort_ByNameOrDate_AndFarFutureDatesCountAsUndated()
    {
        Assert.Equal((SortKey.Name, SortKey.Modified), (Sorts.Parse("name"), Sorts.Parse("bogus")));
        Assert.Equal("created", Sorts.Save(SortKey.Created));
        var dir = App.Scanned("a.txt", "b.txt", "c.txt");
        // The times are Unix seconds; c.txt lies 864000 seconds (ten days) ahead, so it counts as
        // undated and sorts after the dated files.
        var idx = RootIndex.Scan(new RootIndex(dir.Path), new() { ["a.txt"] = 100, ["b.txt"] = 200, ["c.txt"] = Now + 10 * 86400 });
        List<string> By(SortKey k) =>
            [.. App.Items(Run(new SearchRequest { Query = ParsedQuery.Parse("txt"), Sort = k }, idx)).Select(i => i.Name)];
        Assert.Equal(["b.txt", "a.txt", "c.txt"], By(SortKey.Added));
        Assert.Equal(["a.txt", "b.txt", "c.txt"], By(SortKey.Name));
    }

    // ---------------------------------------------------------------- the index

    [Fact]
    public void Index_ReloadsAndRefusesCorruptOrForeignData()
    {
        var idx = App.Scanned("a.txt", "f/b.txt");
        var data = idx.Encode();
        var shape = new RootIndex(idx.Path);
        // The folder "f" is an entry of its own; sorting by length then text keeps the check apart
        // from stored order.
        Assert.Equal(["f", "a.txt", "b.txt"], RootIndex.Decode(data, shape)!.Names.OrderBy(n => n.Length).ThenBy(n => n));
        // Data written for one root path is refused for another.
        Assert.Null(RootIndex.Decode(data, new RootIndex(idx.Path + "2")));
        Assert.Null(RootIndex.Decode(data[..^5], shape));
        var bad = (byte[])data.Clone();
        bad[0] ^= 0xFF;
        Assert.Null(RootIndex.Decode(bad, shape));
    }

    [Fact]
    public void Index_ReconcilesAFolderWhenThingsAppearGoOrChangeKind()
    {
        var idx = App.Scanned("x/a.txt", "x/k", "y/z/deep.txt");
        string X(string n) => Path.Combine(idx.Path, "x", n);
        List<string> Alive() => [.. Enumerable.Range(0, idx.Count).Where(idx.IsAlive).Select(i => idx.RelPath(i) + (idx.IsDir(i) ? "/" : ""))];
        File.WriteAllText(X("new.txt"), "n");
        File.Delete(X("a.txt"));
        File.Delete(X("k"));
        Directory.CreateDirectory(X("k"));
        File.WriteAllText(Path.Combine(X("k"), "inner.txt"), "i");
        // Only x is reconciled here; a file that became a folder must come back as a folder with
        // its contents.
        idx.Refresh("x", false);
        Directory.Delete(Path.Combine(idx.Path, "y"), true);
        // After y is deleted, refreshing y\z drops the whole vanished branch, so no y entry stays
        // alive.
        idx.Refresh(@"y\z", false);
        // RelPath separates with backslashes; the trailing slash is added by this test to mark
        // folders.
        Assert.Equal([@"x/", @"x\k/", @"x\k\inner.txt", @"x\new.txt"], Alive().OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public void Discover_FindsHomeAndApps_AndLeavesTheSystemDriveOut_AShareAddedByHandIsConnected()
    {
        var fixedRoots = IndexStore.FixedRoots;
        // With FixedRoots cleared, Discover looks at the real machine; the finally block puts the
        // old value back.
        IndexStore.FixedRoots = null;
        try
        {
            var found = (System.Collections.IEnumerable)typeof(IndexStore).GetMethod("Discover", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
            var paths = found.Cast<object>().Select(p => (string)p.GetType().GetField("Path")!.GetValue(p)!).ToList();
            Assert.Equal([Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), IndexStore.AppsPath], paths.Take(2));
            Assert.DoesNotContain(Path.GetPathRoot(Environment.CurrentDirectory), paths);
            // a configured root that discovery does not report: with MONO_IOMAP, \\tmp\… is the folder /tmp/…
            var share = @"\\" + App.Root.TrimStart('/').Replace('/', '\\');
            bool Connected(string path)
            {
                var p = typeof(IndexStore).GetMethod("Remembered", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new RootConfig { Path = path }])!;
                return (bool)p.GetType().GetField("Connected")!.GetValue(p)!;
            }
            Assert.True(Connected(share));
            Assert.False(Connected(@"\\" + App.Root.Split('/')[1]));     // \\host alone is no root
        }
        finally { IndexStore.FixedRoots = fixedRoots; }
    }

    // ---------------------------------------------------------------- folders used

    [Fact]
    public void Scores_DecayByHalfEveryTwoWeeks_PinsAddFive_OldVisitsAreNotRecent()
    {
        var (now, old, pin) = (App.At("Reports"), App.At("Photos"), App.At("Brand"));
        try
        {
            // A visit 14 days old (1209600 seconds) should weigh half a fresh one.
            app.On(() => { FolderTracker.Record(now); FolderTracker.Record(old, Now - 14 * 86400); FolderTracker.Pin(pin); });
            var t = FolderTracker.ScoreTable();
            Assert.InRange(t[now].Score, 0.99, 1.0);
            Assert.InRange(t[old].Score, 0.49, 0.51);
            // A pinned folder with no visits reads as (0, 5.0).
            Assert.Equal((0, 5.0), t[pin]);
        }
        finally { app.On(() => { FolderTracker.Unpin(pin); FolderTracker.ClearHistory(); }); }

        var idx = App.Scanned("f/g/a.txt", "b.txt");
        SearchResult With(double score) => Run(new SearchRequest { Query = ParsedQuery.Parse("txt"),
            FolderScores = new() { [Path.Combine(idx.Path, "f", "g")] = (1, score) } }, idx);
        // A folder score of 0.5 yields a first section without a category, and 0.01 yields none.
        Assert.Null(With(0.5).Sections[0].Cat);
        Assert.All(With(0.01).Sections, s => Assert.NotNull(s.Cat));
    }

    [Fact]
    public void Frequent_NeedsTwoVisits_RecentTakesTheRest()
    {
        var (twice, once) = (App.At("Reports"), App.At("Photos"));
        try
        {
            // Two visits an hour apart make a folder frequent; the folder seen once is left to
            // Recent.
            app.On(() => { FolderTracker.Record(twice, Now - 3600); FolderTracker.Record(twice); FolderTracker.Record(once); });
            Assert.Equal([twice], FolderTracker.Frequent.Select(f => f.Path));
            Assert.Equal([once], FolderTracker.Recent.Select(f => f.Path));
            Assert.Equal("Sample", FolderTracker.Recent[0].Crumbs);
            Assert.Equal("Sample › Reports", FolderTracker.Crumbs(App.At("Reports/x.pdf")));
        }
        finally { app.On(FolderTracker.ClearHistory); }
    }

    // ---------------------------------------------------------------- language and settings

    [Fact]
    public void Arabic_HasEveryTextAndCountsInArabicDigits()
    {
        var table = (Dictionary<string, string>)typeof(L).GetField("Arabic", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Five levels up from the test output is the repository, where the src folder is expected.
        var src = Path.Combine(AppContext.BaseDirectory, "../../../../../src");
        // Captures each literal English text given to L.T, L.F or L.Count, including the second,
        // plural form.
        var texts = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).SelectMany(f =>
            Regex.Matches(File.ReadAllText(f), @"L\.(?:T|F|Count)\(\s*(?:[^"";]*?,\s*)?""((?:[^""\\]|\\.)*)""(?:\s*,\s*""((?:[^""\\]|\\.)*)"")?")
                .Cast<Match>().SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value }))
            .Where(t => t.Length > 0).Concat(Enum.GetValues(typeof(Category)).Cast<Category>().Select(Cat.En)).Distinct().ToList();
        // Keeps the check from passing when the pattern stops matching anything.
        Assert.True(texts.Count > 80);
        // The captures still hold source escapes, while the table keys hold the real text.
        var untranslated = texts.Where(t => !table.ContainsKey(Regex.Unescape(t))).ToList();
        Assert.Empty(untranslated);
        try
        {
            L.Init("ar");
            // Arabic counts use Arabic-Indic digits, and a count of one takes the singular text.
            Assert.Equal(("قبل ٣ أيام", "قبل يوم"), (L.Count(3, "1 day ago", "{0} days ago"), L.Count(1, "1 day ago", "{0} days ago")));
        }
        finally { L.Init("en"); }
        Assert.Equal("3 days ago", L.Count(3, "1 day ago", "{0} days ago"));
    }

    [Fact]
    public void Settings_AreSavedAndReadBack_ABadFileGivesDefaults_NoSaveWritesNothing()
    {
        var file = Path.Combine(Prefs.DataDir, "settings.json");
        // The real settings file is restored in the finally block.
        var kept = File.Exists(file) ? File.ReadAllText(file) : "{}";
        try
        {
            Prefs.S.Hotkey = "alt-space";
            Prefs.S.Roots.Add(new RootConfig { Path = "/data", Manual = true });
            Prefs.Save();
            Prefs.Load();
            // Enabled was never set, so true is its default.
            Assert.Equal(("alt-space", "/data", true, true), (Prefs.S.Hotkey, Prefs.S.Roots[0].Path, Prefs.S.Roots[0].Manual, Prefs.S.Roots[0].Enabled));
            File.WriteAllText(file, "{ not json");
            Prefs.Load();
            // An unreadable file yields defaults: no hotkey, no roots and the "all" scope.
            Assert.Equal(("", 0, "all"), (Prefs.S.Hotkey, Prefs.S.Roots.Count, Prefs.S.Scope));
            Prefs.NoSave = true;
            Prefs.Save();
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
        finally { Prefs.NoSave = false; File.WriteAllText(file, kept); Prefs.Load(); }
    }
}
