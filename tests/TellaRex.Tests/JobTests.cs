using System.Reflection;
using TellaRex;

namespace TellaRex.Tests;

/// <summary>One short test for each job of JOBS.md, through the program as HostForm joins it.</summary>
[Collection("app")]
public class JobTests(App app)
{
    static SearchModel M => SearchModel.Shared;
    static SearchPanel Panel => SearchModel.Panel!;

    static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);
    static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    void Send(int msg, int wParam) => app.On(() =>
    {
        var m = Message.Create(app.Form.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
        Call(app.Form, "WndProc", m);
    });

    [Fact] // job 1
    public void Start_OpensTheSearchWindowAndKeepsTheHostHidden()
    {
        Assert.True(app.PanelOpenedAtStart);
        Assert.False(app.On(() => app.Form.Visible));
        Assert.Same(app.Form, Host.Form);
    }

    [Fact] // job 2
    public void SecondStart_AsksTheRunningOneToShowItsPanel()
    {
        app.On(() => Panel.HidePanel());
        Assert.Null(Valnovik.Common.SingleInstance.Claim(App.Product));
        Assert.True(app.Until(() => Panel.Visible, 5000));
    }

    [Fact] // job 3
    public void Places_AreScannedSavedAndReadBack()
    {
        int onDisk = Directory.EnumerateFileSystemEntries(App.Root, "*", SearchOption.AllDirectories).Count();
        Assert.Equal(onDisk, app.On(() => IndexStore.TotalItems));
        var saved = Directory.GetFiles(Path.Combine(Prefs.DataDir, "Index"), "*.kbfindex").Single();
        Assert.Equal(onDisk, RootIndex.Decode(File.ReadAllBytes(saved), new RootIndex(App.Root))!.AliveCount);
    }

    [Fact] // job 4
    public void Index_FollowsAFileTwoFoldersDown()
    {
        var file = App.At("Projects/Alpha/Zebra memo.txt");
        Assert.Empty(App.Items(app.Search("zebra")));
        File.WriteAllText(file, "z");
        Assert.True(app.Until(() => M.Result.Total == 1 && M.Result.Sections[0].Items[0].Path == file, 8000));
        File.Delete(file);
        Assert.True(app.Until(() => M.Result.Total == 0, 8000));

        // the watchers overflow (the whole place again) soon after the last rescan an overflow forced
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        var watchers = ((Dictionary<string, List<FileSystemWatcher>>)typeof(IndexStore).GetField("Watchers", Hidden)!.GetValue(null)!)[App.Root];
        var lastOverflow = (Dictionary<string, DateTime>)typeof(IndexStore).GetField("LastOverflow", Hidden)!.GetValue(null)!;
        void Overflow() => typeof(IndexStore).GetMethod("Enqueue", Hidden)!.Invoke(null, [App.Root, App.Root, true]);
        int before = app.On(() => IndexStore.TotalItems);
        try
        {
            watchers.ForEach(w => w.EnableRaisingEvents = false);     // only the overflows tell of what follows
            for (int i = 0; i < 101; i++) Directory.CreateDirectory(App.At($"Bulk/Box {i}"));
            Overflow();
            Assert.True(app.Until(() => IndexStore.TotalItems == before + 102, 8000));
            lock (IndexStore.Lock) lastOverflow[App.Root] = DateTime.UtcNow;
            File.WriteAllText(file, "z");
            Overflow();
            Assert.True(app.Until(() => IndexStore.TotalItems == before + 103, 8000));
        }
        finally
        {
            lock (IndexStore.Lock) lastOverflow.Remove(App.Root);
            Directory.Delete(App.At("Bulk"), true);
            File.Delete(file);
            Overflow();     // a rescan now
            app.Until(() => IndexStore.TotalItems == before, 8000);
            watchers.ForEach(w => w.EnableRaisingEvents = true);
        }
    }

    [Fact] // job 5
    public void Search_GivesSectionsByKindAndOneRowForCopies()
    {
        var r = app.Search("logos");
        Assert.Equal([Category.Vector, Category.Raster, Category.Folder], r.Sections.Select(s => s.Cat));
        Assert.Single(r.Sections[0].Items[0].Copies);
        Assert.All(App.Items(app.Search("report pdf")), i => Assert.Equal(Category.Pdf, i.Cat));
        // the box is cleared while "budget" is still searching: its late answer is not shown
        app.On(() => { M.Query = "budget"; Call(M, "Run", true); M.Query = ""; Call(M, "Run", true); Field<System.Windows.Forms.Timer>(M, "_timer").Stop(); });
        Thread.Sleep(1000);
        Assert.Equal(0, app.On(() => M.Result.Total));
        // a row's icon asked for by a list that has since gone away still comes for the next list
        var (gone, notes) = (new ListBox(), App.At("Reports/Report notes.txt"));
        gone.Dispose();
        Shell.Request(gone, notes, 21, false, () => { });
        Thread.Sleep(500);
        app.On(() => Shell.Request(Field<ListBox>(Panel, "_list"), notes, 21, false, () => { }));
        Assert.True(app.Until(() => Shell.IsCached(notes, 21, false), 3000));
    }

    [Fact] // job 6
    public void Chips_TabCyclesThemAndAChipBrowsesAlone()
    {
        app.Search("");
        var first = app.On(() => M.AvailableChips[0]);
        app.Next(() => Call(Panel, "ProcessCmdKey", new Message(), Keys.Tab));
        Assert.Equal([first], app.On(() => M.Chips.ToList()));
        var r = app.Next(() => M.SetChips(Chip.Of(Category.Raster)));
        Assert.True(r.Browse);
        Assert.Equal(3, r.Total);
        Assert.All(r.Sections, s => Assert.Equal(Category.Raster, s.Cat));
        app.Search("report");
        app.Next(() => M.SetChips(Chip.Of(Category.Pdf)));      // the footer counts what the filter leaves
        Assert.Equal("1 result", app.On(() => Field<Label>(Panel, "_footer").Text));
        var chips = Field<ComboBox>(Panel, "_chips");       // Escape with the list open closes both
        Assert.False(app.On(() => { chips.DroppedDown = true; Call(Panel, "ProcessCmdKey", new Message(), Keys.Escape); return chips.DroppedDown; }));
        app.On(() => M.ClearChips());
    }

    [Fact] // job 7
    public void Scope_CtrlNumberPicksTheNthScope()
    {
        Assert.Equal(["all", "pc", "servers"], app.On(() => M.ScopeOptions));
        app.On(() => Call(Panel, "ProcessCmdKey", new Message(), Keys.Control | Keys.D2));
        Assert.Equal("pc", M.Scope);
        Assert.NotEmpty(App.Items(app.Search("budget")));
        app.On(() => M.PickScope(3));         // no server is connected: not offered as live
        Assert.Equal("pc", M.Scope);
        app.On(() => M.SetScope("all"));
    }

    [Fact] // job 8
    public void Sort_IsAppliedAndRemembered()
    {
        try
        {
            Assert.Equal(["Expo stand.jpg", "WhatsApp Image 1.jpeg", "Logo Dark.png"], App.Items(app.Search("photos")).Select(i => i.Name));
            app.On(() => M.SetSort(SortKey.Name));
            Assert.Equal(["Expo stand.jpg", "Logo Dark.png", "WhatsApp Image 1.jpeg"], App.Items(app.Search("photos")).Select(i => i.Name));
            Prefs.Load();
            Assert.Equal("name", Prefs.S.Sort);
        }
        finally { app.On(() => M.SetSort(SortKey.Modified)); }
    }

    [Fact] // job 9
    public void Result_CopiesItsPathAndPinsItsFolder()
    {
        app.Search("budget");
        app.On(() => M.CopyPath());
        Assert.Equal(App.At("Reports/Budget 2026.xlsx"), app.On(() => Clipboard.GetText()));
        app.On(() => M.TogglePin());
        Assert.True(FolderTracker.IsPinned(App.At("Reports")));
        app.On(() => M.TogglePin());
        Assert.False(FolderTracker.IsPinned(App.At("Reports")));
    }

    [Fact] // job 10
    public void HomeList_ShowsPinsAndVisits_MovesHidesAndClears()
    {
        var (a, b, c) = (App.At("Brand"), App.At("Photos"), App.At("Reports"));
        try
        {
            app.On(() => { FolderTracker.Pin(a); FolderTracker.Pin(b); M.GoTo(c, false); });
            app.Search("");
            Assert.Equal(["pin:" + a, "pin:" + b, "rec:" + c], app.On(() => M.NavRows.Select(r => r.Id).ToList()));
            app.On(() => { FolderTracker.MovePin(b, -1); FolderTracker.Hide(c); });
            Assert.Equal(["pin:" + b, "pin:" + a], app.On(() => M.NavRows.Select(r => r.Id).ToList()));
            var list = Field<ListBox>(Panel, "_list");      // the "Pinned" head moved up with b
            Assert.True(app.On(() => list.GetItemHeight(0) > list.GetItemHeight(1)));
            app.On(() => { M.GoTo(c, false); FolderTracker.ClearHistory(); });
            Assert.Empty(FolderTracker.Recent);
        }
        finally { app.On(() => { FolderTracker.Unpin(a); FolderTracker.Unpin(b); FolderTracker.ClearHistory(); }); }
    }

    [Fact] // job 11
    public void RecentFolder_RanksItsMatchesFirst()
    {
        try
        {
            app.On(() => FolderTracker.Record(App.At("Brand/Logos")));
            var r = app.Search("logo");
            Assert.Null(r.Sections[0].Cat);
            Assert.Equal(["Company Logo.svg", "Logo Dark.png", "Logos"], r.Sections[0].Items.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(App.At("Brand/Logos/Company Logo.svg"), r.Sections[0].Items.Single(i => i.Copies.Count == 1).Path);
        }
        finally { app.On(FolderTracker.ClearHistory); }
    }

    [Fact] // job 12
    public void QuickLook_PreviewsAndDownMovesOn()
    {
        app.Search("2026");
        var (first, height) = (M.SelectedId, Panel.Height);
        app.On(() => QuickLook.Toggle(M.SelectedPath!, Panel));
        try
        {
            Assert.True(app.On(() => QuickLook.IsOpen));
            app.On(() => Call(Application.OpenForms.OfType<QuickLook>().Single(), "ProcessCmdKey", new Message(), Keys.Down));
            Assert.NotEqual(first, M.SelectedId);
            var list = Field<ListBox>(Panel, "_list");      // in a short window the list scrolls down to the last row
            app.On(() => { Panel.Height = 240; while (list.SelectedIndex < list.Items.Count - 1) Call(Panel, "ProcessCmdKey", new Message(), Keys.Down); });
            Assert.True(app.On(() => list.GetItemRectangle(list.SelectedIndex).Bottom <= list.ClientSize.Height));
        }
        finally { app.On(() => { QuickLook.CloseIt(); Panel.Height = height; }); }
    }

    [Fact] // job 13
    public void Settings_ListsThePlacesAndRefusesAFolderAlreadySearched()
    {
        var places = app.On(() =>
        {
            using var s = new SettingsForm();
            s.Show();
            return AllControls(s).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Tag).ToList();
        });
        Assert.Equal([App.Root], places);
        Prefs.S.Roots.Add(new RootConfig { Path = App.Root });
        try
        {
            Assert.Equal("It is already searched as part of Sample.", app.On(() => IndexStore.AddFolder(App.At("Reports"))));
            Assert.Single(Prefs.S.Roots);
        }
        finally { Prefs.S.Roots.Clear(); }
    }

    static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => AllControls(x).Prepend(x));

    [Fact] // job 14
    public void TrayMenu_OffersSearchPinsStatusAndQuit()
    {
        var items = app.On(() =>
        {
            FolderTracker.Pin(App.At("Photos"));
            var menu = new ContextMenuStrip();
            Call(app.Form, "BuildMenu", menu);
            FolderTracker.Unpin(App.At("Photos"));
            return menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
        });
        int n = IndexStore.TotalItems;
        Assert.Equal(["Search Files and Folders…", "", "Pinned", "Photos", "", $"{n} items indexed", "Rebuild Index", "Settings…", "العربية", "", "Quit TellaRex"], items);
    }

    [Fact] // job 15
    public void Language_SwitchesToArabicAndBack()
    {
        try
        {
            app.On(Host.ToggleLanguage);
            Assert.Equal("ar", Prefs.S.Lang);
            Assert.Equal(RightToLeft.Yes, app.On(() => Panel.RightToLeft));
            Assert.Equal("١.٥ ك.ب", Dates.Bytes(1500));
            Assert.Equal("إعادة بناء الفهرس", L.T("Rebuild Index"));
        }
        finally { if (L.Ar) app.On(Host.ToggleLanguage); }
        Assert.Equal("1.5 KB", Dates.Bytes(1500));
    }

    [Fact] // job 16
    public void Look_FollowsASettingChange()
    {
        try
        {
            Look.ForceDark = true;
            Send(0x001A, 0);    // WM_SETTINGCHANGE
            Assert.Equal(Color.FromArgb(32, 32, 32), app.On(() => Panel.BackColor));
        }
        finally { Look.ForceDark = false; Send(0x001A, 0); }
        Assert.Equal(Look.Back, app.On(() => Panel.BackColor));
    }

    [Fact] // job 17 (host): the hot key's message reaching the host window
    public void HotKey_OpensThePanel()
    {
        app.On(() => Panel.HidePanel());
        Send(0x0312, 1);        // WM_HOTKEY, the global shortcut
        Assert.True(app.On(() => Panel.Visible));
        Assert.True(HotKeys.MainOK);
    }

    [Fact] // job 18 (host): what a sighting of a folder becomes
    public void Visits_WithinFiveMinutesCountOnce_AndShellPlacesAreNotKept()
    {
        var f = App.At("Photos");
        double t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            app.On(() =>
            {
                FolderTracker.Record(f, t - 1000);
                FolderTracker.Record(f, t - 900);
                FolderTracker.Record(f, t);
                FolderTracker.Record("shell:Downloads");
            });
            Assert.Equal(2, FolderTracker.ScoreTable()[f].Visits);
            Assert.Single(FolderTracker.ScoreTable());
        }
        finally { app.On(FolderTracker.ClearHistory); }
    }

    [Fact] // job 19 (host): an app of the Start menu, once listed
    public void App_IsFoundFirstAndOpensThroughTheShell()
    {
        var apps = Apps.Scan();
        Assert.True(apps.IsApps);
        apps.AddEntry("Lift 3D", 0, false, 0, 0, 0, 0);
        apps.Ids!.Add("Valnovik.Lift3D!App");
        var r = App.Run("lift", apps, App.Scanned("Lift notes.txt"));
        Assert.Equal(Category.App, r.Sections[0].Cat);
        Assert.True(r.Sections[0].Items[0].IsApp);
        Assert.Equal(@"shell:AppsFolder\Valnovik.Lift3D!App", r.Sections[0].Items[0].Path);
    }

    [Fact] // job 20
    public void Login_TurnsOnAndRemoveLoginItemTurnsItOff()
    {
        bool was = Login.IsOn;
        try
        {
            Login.Set(true);
            Assert.True(Login.IsOn);
            var main = typeof(Host).Assembly.GetType("TellaRex.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.Equal(0, main.Invoke(null, [new[] { "--remove-login-item" }]));
            Assert.False(Login.IsOn);
        }
        finally { Login.Set(was); }
    }

    [Fact] // job 21
    public void SelfTest_WalksEveryJobAndReports()
    {
        var dir = Path.Combine(App.Dir, "selftest");
        var exe = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location)!, "TellaRex.exe");
        var run = new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" --selftest \"{dir}\"") { UseShellExecute = false };
        run.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var p = System.Diagnostics.Process.Start(run)!;
        Assert.True(p.WaitForExit(180_000));
        var fails = File.ReadAllLines(Path.Combine(dir, "selftest-report.txt")).Where(l => l.StartsWith("FAIL")).ToList();
        Assert.Equal(["FAIL Start menu apps listed: 0"], fails);   // Shell.Application does not run under Mono
        Assert.Equal(1, p.ExitCode);
        Assert.True(File.Exists(Path.Combine(dir, "quicklook.png")));
    }
}
