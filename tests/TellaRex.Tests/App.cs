using TellaRex;

namespace TellaRex.Tests;

/// <summary>
/// The program as it starts: HostForm on its own STA thread with its message loop, the index
/// store on <see cref="IndexStore.FixedRoots"/> (a sample folder), and the settings and index in
/// a temporary folder (KBF_SUPPORT). Every test of the collection shares it, one at a time.
/// </summary>
public sealed class App : IDisposable
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "tellarex-tests-" + Guid.NewGuid().ToString("N")[..8]);
    public static readonly string Root = Path.Combine(Dir, "Sample");
    internal static readonly Valnovik.Common.ProductInfo Product = new("TellaRexTests", "TellaRex", "tellarex", "1.1.0", "");
    internal HostForm Form = null!;
    /// <summary>Whether the search window was open once the program had started.</summary>
    public readonly bool PanelOpenedAtStart;
    readonly Thread _ui;

    public App()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Projects", "Alpha"));
        var day = new DateTime(2026, 1, 1);
        foreach (var (rel, bytes) in new[]
        {
            ("Brand/Logos/Company Logo.svg", 171), ("Brand/Logos/Logo Dark.png", 900),
            ("Reports/Annual Report 2026.pdf", 15), ("Reports/Report notes.txt", 5), ("Reports/Budget 2026.xlsx", 1000),
            ("Backup/Brand/Logos/Company Logo.svg", 171), ("تقارير/تقرير الشركة 2026.docx", 600),
            ("WhatsApp Images/WhatsApp Image 1.jpeg", 700), ("Photos/Expo stand.jpg", 800),
        })
        {
            var p = Path.Combine(Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, new byte[bytes]);
            File.SetLastWriteTime(p, day = day.AddDays(1));     // each newer than the one before
        }
        Environment.SetEnvironmentVariable("KBF_SUPPORT", Path.Combine(Dir, "support"));
        Prefs.Load();
        L.Init(Prefs.S.Lang);
        IndexStore.FixedRoots = [Root];
        var started = new ManualResetEventSlim();
        _ui = new Thread(() => Valnovik.Common.ValnovikApp.Run(Product, [], () =>
        {
            Form = new HostForm([]);
            Form.HandleCreated += (_, _) => Form.BeginInvoke(started.Set);
            return Form;
        }, _ => Host.ShowPanel())) { IsBackground = true };
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        started.Wait(20000);
        PanelOpenedAtStart = Until(() => SearchModel.Panel is { Visible: true });
        Until(() => IndexStore.Locations.Count == 1 && !IndexStore.Locations[0].Scanning && IndexStore.Locations[0].Items > 0);
    }

    /// <summary>Runs on the UI thread, as everything in the program does.</summary>
    public T On<T>(Func<T> f) => (T)Form.Invoke(f);
    public void On(Action a) => Form.Invoke(a);

    /// <summary>Waits, with the UI thread running, until the condition holds there (10 s at most).</summary>
    public bool Until(Func<bool> cond, int ms = 10000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (On(cond)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Makes a change on the UI thread and waits for the search result that follows it.</summary>
    internal SearchResult Next(Action change)
    {
        var before = On(() => SearchModel.Shared.Result);
        On(change);
        Until(() => !ReferenceEquals(SearchModel.Shared.Result, before));
        return On(() => SearchModel.Shared.Result);
    }

    /// <summary>Opens the search window, types a query into it (from an empty one) and waits for its answer.</summary>
    internal SearchResult Search(string query)
    {
        var home = Next(() => { SearchModel.Panel!.ShowPanel(0); SearchModel.Shared.Query = ""; SearchModel.Shared.ClearChips(); });
        return query.Length == 0 ? home : Next(() => SearchModel.Shared.Query = query);
    }

    internal static string At(string rel) => Path.Combine(Root, rel);

    /// <summary>A folder of its own with these files (relative paths, any content), scanned.</summary>
    internal static RootIndex Scanned(params string[] files)
    {
        var dir = Path.Combine(Dir, Guid.NewGuid().ToString("N")[..6]);
        foreach (var f in files)
        {
            var p = Path.Combine(dir, f);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, f);
        }
        return RootIndex.Scan(new RootIndex(dir));
    }

    /// <summary>Runs a search straight on the given indexes, as IndexStore does.</summary>
    internal static SearchResult Run(string query, params RootIndex[] roots) =>
        TellaRex.Search.Run(new SearchRequest { Query = ParsedQuery.Parse(query) }, roots,
            new Dictionary<string, string>(), new HashSet<string>(roots.Select(r => r.Path)), () => true)!;

    internal static List<ResultItem> Items(SearchResult r) => [.. r.Sections.SelectMany(s => s.Items)];

    public void Dispose()
    {
        try { On(() => Form.Close()); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<App> { }
