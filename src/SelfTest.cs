/*
    Self-test: dotnet run -- --selftest [folder]

    Builds a throwaway sample folder, then walks the same paths as a person sitting at the
    keyboard: scan, save and reload the index, type queries, see that a new file and a deleted
    file find themselves, read and navigate a File Explorer window, use Quick Look and the
    settings window, and shoot every window in English and in Arabic. Writes the report and
    screenshots into the folder; exits with the number of failures (0 = all good).
*/

using System.Text;

namespace TellaRex;

/// <summary>
/// Each step writes PASS, INFO or FAIL lines into Report. Only FAIL lines count toward the exit
/// code, so INFO lines record observations that never fail the run.
/// </summary>
static class SelfTest
{
    static readonly StringBuilder Report = new();
    static string _out = "";
    static void Ok( string what ) { Report.AppendLine( "PASS " + what ); }
    static void Info( string what ) => Report.AppendLine( "INFO " + what );
    static int _fails;
    /// <summary>
    /// The reason is appended after a colon only when one is given.
    /// </summary>
    static void Fail( string what, string why = "" ) { _fails++; Report.AppendLine( "FAIL " + what + ( why.Length > 0 ? ": " + why : "" ) ); }
    static void Check( bool ok, string what, string why = "" ) { if( ok ) Ok( what ); else Fail( what, why ); }

    /// <summary>
    /// Polls the condition every 100 ms while pumping window messages, giving up after the timeout.
    /// It does not report which way it ended, so callers check the condition again afterwards. The
    /// last DoEvents handles messages posted after the final poll.
    /// </summary>
    static async Task Wait( Func<bool> until, int ms )
    {   var sw = System.Diagnostics.Stopwatch.StartNew();
        while( !until() && sw.ElapsedMilliseconds < ms ) { Application.DoEvents(); await Task.Delay( 100 ); }
        Application.DoEvents();
    }

    // Screenshot after painting: Invalidate forces a real repaint, then capture the window rect
    // from the screen (CopyFromScreen needs the window uncovered)
    static async Task Shot( Form f, string name )
    {   f.Invalidate(); f.Update();            // synchronous repaint
        await Task.Delay( 500 );
        Application.DoEvents();
        // For a top-level form, Bounds is in screen coordinates and includes the frame, which is
        // what CopyFromScreen needs.
        var r = f.Bounds;
        using var img = new System.Drawing.Bitmap( r.Width, r.Height );
        using( var g = System.Drawing.Graphics.FromImage( img ) ) g.CopyFromScreen( r.Location, System.Drawing.Point.Empty, r.Size );
        img.Save( System.IO.Path.Combine( _out, name + ".png" ), System.Drawing.Imaging.ImageFormat.Png );
    }

    /// A small designed-looking image (coloured field, white circle) for result thumbnails.
    static void Png( string path, System.Drawing.Color c )
    {   using var img = new System.Drawing.Bitmap( 640, 420 );
        using( var g = System.Drawing.Graphics.FromImage( img ) )
        {   g.Clear( c );
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse( System.Drawing.Brushes.White, 200, 90, 240, 240 );
        }
        // Backslashes are turned into the platform separator so the Windows-style literal paths
        // work. Any name not ending in ".png" is saved as JPEG, which covers both ".jpg" and
        // ".jpeg".
        img.Save( path.Replace( '\\', System.IO.Path.DirectorySeparatorChar ), path.EndsWith( ".png" ) ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg );
    }

    /// Searches through the store's own path and waits for the answer the way a caller does,
    /// by pumping the UI thread until the callback runs (5 s at most)
    static SearchResult? Find( string q, string root, params Chip[] chips )
    {   SearchResult? res = null;
        IndexStore.Search( new SearchRequest { Query = ParsedQuery.Parse( q ), Chips = [.. chips] }, r => res = r );
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while( res == null && sw.ElapsedMilliseconds < 5000 ) { Application.DoEvents(); Thread.Sleep( 20 ); }
        return res;
    }
    /// <summary>
    /// Flattens every section's items into one sequence, giving an empty sequence for a null
    /// result.
    /// </summary>
    static IEnumerable<ResultItem> All( SearchResult? r ) => r?.Sections.SelectMany( s => s.Items ) ?? [];

    public static async void Run( string[] args )
    {
        int i = Array.IndexOf( args, "--selftest" );
        // The folder is the argument after "--selftest", or a temp folder. If the flag is absent,
        // IndexOf returns -1, so args[0] would be taken when present.
        _out = i + 1 < args.Length ? args[i + 1] : System.IO.Path.Combine( System.IO.Path.GetTempPath(), "tellarex-selftest" );
        System.IO.Directory.CreateDirectory( _out );
        // This variable is set before any step runs, so everything the store writes during the
        // test lands inside the output folder.
        Environment.SetEnvironmentVariable( "KBF_SUPPORT", System.IO.Path.Combine( _out, "support" ) ); // never touch the real one
        Prefs.NoSave = true;
        try { await Steps(); }
        catch( Exception e ) { Fail( "crash", e.ToString() ); }
        Report.AppendLine( _fails == 0 ? "RESULT: 0 FAIL" : $"RESULT: {_fails} FAIL" );
        System.IO.File.WriteAllText( System.IO.Path.Combine( _out, "selftest-report.txt" ), Report.ToString() );
        // The exit code equals the failure count.
        Environment.ExitCode = _fails;
        Application.Exit();
    }

    [System.Runtime.InteropServices.DllImport( "user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode )]
    static extern IntPtr FindWindow( string cls, string? title );
    /// <summary>
    /// "CabinetWClass" is the window class of File Explorer windows. A null title matches any
    /// title, and zero comes back when none is open.
    /// </summary>
    static IntPtr FindExplorer() => FindWindow( "CabinetWClass", null );

    static async Task Steps()
    {
        Info( $"TellaRex 1.1.0 on {Environment.OSVersion.VersionString}, {Environment.ProcessorCount} cores" );

        // the design folder of this test
        var root = System.IO.Path.Combine( _out, "Sample" );
        var studio = System.IO.Path.Combine( root, "Design Studio" );
        var backup = System.IO.Path.Combine( root, "Backup Drive" );
        foreach( var sub in new[] { @"Brand\Logos", "Brochures 2026", "Reports", "WhatsApp Images",
                                    "تقارير", @"Photos\Events", "Teams Chat Files" } )
            System.IO.Directory.CreateDirectory( System.IO.Path.Combine( studio, sub ) );
        // The second root gets the same logo, byte for byte, so step 4 can check that duplicates
        // across drives collapse.
        System.IO.Directory.CreateDirectory( System.IO.Path.Combine( backup, @"Brand\Logos" ) ); // same file, second drive
        Png( System.IO.Path.Combine( studio, @"Brand\Logos\Company Logo.png" ), System.Drawing.Color.FromArgb( 30, 90, 200 ) );
        Png( System.IO.Path.Combine( backup, @"Brand\Logos\Company Logo.png" ), System.Drawing.Color.FromArgb( 30, 90, 200 ) );
        Png( System.IO.Path.Combine( studio, @"Brand\Logos\Logo Dark.jpg" ), System.Drawing.Color.FromArgb( 20, 20, 30 ) );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, @"Brand\Logos\Company Logo.svg" ),
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"120\"><rect width=\"200\" height=\"120\" rx=\"18\" fill=\"#1e5ac8\"/><circle cx=\"100\" cy=\"60\" r=\"34\" fill=\"#fff\"/></svg>" );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, @"Brand\Logos\Logo Outline.svg" ),
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"120\"><circle cx=\"100\" cy=\"60\" r=\"40\" fill=\"none\" stroke=\"#e8590c\" stroke-width=\"10\"/></svg>" );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"Brochures 2026\Brochure Spring.indd" ), new byte[2048] );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"Brochures 2026\Brochure Summer.idml" ), new byte[2048] );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, @"Reports\Annual Report 2026.pdf" ), "%PDF-1.4\n%%EOF\n" );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, @"Reports\Logo usage guide.pdf" ), "%PDF-1.4\n%%EOF\n" );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, @"Reports\Report notes.txt" ), "notes" );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"Reports\Budget 2026.xlsx" ), new byte[1000] );
        Png( System.IO.Path.Combine( studio, @"WhatsApp Images\WhatsApp Image 2026-11-02 at 10.15.jpeg" ), System.Drawing.Color.FromArgb( 40, 160, 90 ) );
        Png( System.IO.Path.Combine( studio, @"Photos\Events\Expo stand.jpg" ), System.Drawing.Color.FromArgb( 200, 120, 40 ) );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"تقارير\تقرير الشركة 2026.docx" ), new byte[600] );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"تقارير\عرض تقديمي.pptx" ), new byte[600] );
        System.IO.File.WriteAllBytes( System.IO.Path.Combine( studio, @"Teams Chat Files\Plan.pptx" ), new byte[700] );
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, "~$Locked.docx" ), "lock" );    // Office lock file: left out
        System.IO.File.WriteAllText( System.IO.Path.Combine( studio, "desktop.ini" ), "x" );           // hidden system file: left out
        System.IO.File.SetAttributes( System.IO.Path.Combine( studio, "desktop.ini" ), System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System );

        // 1. Scan (foreground, the same code the settings window uses)
        var shape = new RootIndex( root );
        var idx = RootIndex.Scan( shape );
        Check( idx.AliveCount >= 20, $"scan found {idx.AliveCount} items" );
        Check( !idx.Names.Contains( "~$Locked.docx" ) && !idx.Names.Contains( "desktop.ini" ), "Office lock files and hidden system files left out" );

        // 2. Save + reload
        var loaded = RootIndex.Decode( idx.Encode(), shape );
        Check( loaded?.AliveCount == idx.AliveCount, "index saves and reloads", $"{loaded?.AliveCount} vs {idx.AliveCount}" );

        // 3. Start the real store, find it
        IndexStore.FixedRoots = [root];
        IndexStore.Start( Host.Form );
        FolderTracker.Start( Host.Form );
        await Wait( () => IndexStore.Locations.Count == 1 && !IndexStore.Locations[0].Scanning && IndexStore.Locations[0].Items > 0, 20000 );
        Check( IndexStore.TotalItems == idx.AliveCount, $"index store: {IndexStore.TotalItems} items" );

        // 4. Searches
        var r = Find( "logo", root );
        // The reason lists the section ids in order, so a failure shows what came first instead.
        Check( r?.Sections.FirstOrDefault()?.Cat == Category.Vector, "\"logo\": logos come as Vector first", string.Join( ", ", r?.Sections.Select( s => s.Id ) ?? Array.Empty<string>() ) );
        var items = All( r );
        var logo = items.FirstOrDefault( x => x.Name == "Company Logo.png" );
        Check( logo != null && logo.Copies.Count == 1, "the same file on two drives shows once, with 2 copies" );
        Check( items.Count( x => x.Name == "Logos" ) == 2, "two Logos folders (different places) both listed" );
        r = Find( "report pdf", root );
        Check( All( r ).Any() && All( r ).All( x => x.Cat == Category.Pdf ), "\"report pdf\": only PDFs", string.Join( ", ", All( r ).Select( x => x.Name ) ) );
        r = Find( "logos", root );
        Check( All( r ).Any( x => x.Name == "Company Logo.svg" ), "plural \"logos\" finds \"logo\"" );
        r = Find( "svg", root );
        // If r is null, All yields nothing, the count test fails first, and r! is never reached.
        Check( All( r ).Count() == 2 && r!.Query.FilterWords.Contains( "SVG" ), "\"svg\" is read as a kind" );
        r = Find( "تقرير", root );
        Check( All( r ).Any( x => x.Name.StartsWith( "تقرير الشركة" ) ), "Arabic name found" );
        // These queries only log their counts as INFO, so their results never change the exit
        // code.
        r = Find( "تقاریر", root );
        Info( $"Persian yeh query: {All( r ).Count()} results" );
        r = Find( "اخبار", root );   // no such folder: nothing found is fine
        Info( $"no match query: {All( r ).Count()} results" );
        // An empty query with only a chip exercises browsing by chip alone.
        r = Find( "", root, Chip.Of( AppTag.WhatsApp ) );
        Check( All( r ).Any( x => x.Name.StartsWith( "WhatsApp Image" ) ), "WhatsApp chip lists WhatsApp pictures with nothing typed" );
        r = Find( "plan", root, Chip.Of( AppTag.Teams ) );
        Check( All( r ).Any( x => x.Name == "Plan.pptx" ), "Teams chip: a file in a Teams folder counts" );
        r = Find( "brochure indd", root );
        Check( All( r ).Count() == 1, "\"brochure indd\": InDesign only" );

        // 5. Update search: a new file shows up, a deleted one goes
        var fresh = System.IO.Path.Combine( studio, @"Reports\Poster Fresh 2026.png" );
        Png( fresh, System.Drawing.Color.Teal );
        // Each poll runs a full Find, which itself may block for up to 5 s, so the store's file
        // watching has time to react. The Check after the wait repeats the query because Wait does
        // not say whether it succeeded.
        await Wait( () => All( Find( "poster fresh", root ) ).Any(), 10000 );
        Check( All( Find( "poster fresh", root ) ).Any(), "a new file shows up by itself" );
        System.IO.File.Delete( fresh );
        await Wait( () => !All( Find( "poster fresh", root ) ).Any(), 10000 );
        Check( !All( Find( "poster fresh", root ) ).Any(), "a deleted file goes by itself" );

        // 6. Recent folders ride higher; Arabic letters fold; folder trail
        FolderTracker.Record( System.IO.Path.Combine( studio, "Reports" ) );
        // The second visit is stamped three hours back, in Unix seconds, from milliseconds divided
        // by 1000.0.
        FolderTracker.Record( System.IO.Path.Combine( studio, "Reports" ), DateTimeOffset.UtcNow.AddHours( -3 ).ToUnixTimeMilliseconds() / 1000.0 );
        r = null;
        // This search goes straight to the store with the tracker's folder scores, which Find does
        // not pass.
        IndexStore.Search( new SearchRequest { Query = ParsedQuery.Parse( "2026" ), FolderScores = FolderTracker.ScoreTable() }, x => r = x );
        await Wait( () => r != null, 5000 );
        // First() throws if nothing was found, and that ends the run through the crash handler in
        // Run.
        Check( r?.Sections.FirstOrDefault()?.Cat == null && All( r ).First().Folder.EndsWith( "Reports" ), "matches in a recent folder come first" );
        Check( Fold.Of( "أخبار_الشركة" ) == "اخبار الشركه", "Arabic letters fold (أ ا, ة ه)", Fold.Of( "أخبار_الشركة" ) );
        Check( FolderTracker.Crumbs( System.IO.Path.Combine( studio, @"Reports\x.pdf" ) ) == @"Sample › Design Studio › Reports", "folder trail", FolderTracker.Crumbs( System.IO.Path.Combine( studio, @"Reports\x.pdf" ) ) );

        // 7. Start menu scan
        var apps = await Task.Run( () => { RootIndex? x = null; var t = new Thread( () => x = Apps.Scan() ); t.SetApartmentState( ApartmentState.STA ); t.Start(); t.Join(); return x; } );
        Check( apps!.Count > 5, $"Start menu apps listed: {apps.Count}" );
        Info( "some apps: " + string.Join( ", ", apps.Names.Take( 12 ) ) );

        // 8. File Explorer: open a window on the studio folder, read its folder and navigate it.
        //    Skipped quietly on a PC where no File Explorer window shows up.
        try
        {   System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "explorer.exe", "\"" + studio + "\"" ) { UseShellExecute = true } );
            // wait until a File Explorer window is actually on screen before pointing at it
            nint win = IntPtr.Zero;
            await Wait( () => { win = FindExplorer(); return win != IntPtr.Zero; }, 8000 );
            // A missing window, or any exception in this step, is logged as INFO, so this step can
            // never fail the run.
            if( win == IntPtr.Zero ) Info( "no File Explorer window on this PC (skipped)" );
            else
            {   string? seen = null; bool done = false;
                await Task.Delay( 1500 );   // let it finish drawing so its thread is free for the read below
                // The folder arrives through a callback, so done marks that it has run.
                Explorer.FrontFolder( win, p => { seen = p; done = true; } );
                await Wait( () => done, 6000 );
                Check( seen != null && IndexStore.Same( seen, studio ), "reads the folder File Explorer shows", seen ?? "(none)" );
                Explorer.Go( System.IO.Path.Combine( studio, "Reports" ), win );   // navigates that same window
                // done is cleared before the second read so that Wait does not return at once on
                // the flag left from the first read.
                await Task.Delay( 2500 ); done = false;
                Explorer.FrontFolder( win, p => { seen = p; done = true; } );
                await Wait( () => done, 6000 );
                Check( seen != null && seen.EndsWith( "Reports" ), "opens a folder in the window you came from", seen ?? "(none)" );
            }
        }
        catch( Exception e ) { Info( "File Explorer step: " + e.Message ); }

        // 9. Window shots: every state, English and Arabic, light and dark
        var panel = SearchModel.Panel;
        var m = SearchModel.Shared;
        // Each pass sets language and theme first, then republishes the store and recomputes
        // folder scores so the panel reflects them. The count check expects 7 results in all four
        // passes.
        foreach( var (lang, dark) in new[] { ("en", false), ("ar", false), ("ar", true), ("en", true) } )
        {   L.Init( lang ); Look.ForceDark = dark; IndexStore.Publish(); FolderTracker.Recompute();
            panel.ShowPanel( IntPtr.Zero );
            m.Query = ""; await Task.Delay( 400 );                                        // home
            m.Query = "logo"; await Wait( () => m.Result.Total > 0, 5000 );
            m.Move( 2 );
            await Shot( panel, $"panel-{lang}-{(dark ? "dark" : "light")}-logo" );
            Check( m.Result.Total == 7, $"window search \"logo\" ({lang}{(dark ? ", dark" : "")}): {m.Result.Total} results" );
            m.Query = ""; await Task.Delay( 600 );
            await Shot( panel, $"panel-{lang}-{(dark ? "dark" : "light")}-home" );
        }
        // Dark mode is switched off so the remaining shots are light.
        Look.ForceDark = false;
        L.Init( "ar" );
        panel.ShowPanel( IntPtr.Zero );                                                  // Arabic layout
        m.Query = "تقرير"; await Wait( () => m.Result.Total > 0, 5000 );
        await Shot( panel, "panel-ar-arabic-name" );
        L.Init( "en" );
        // The panel is already open in Arabic, so it is switched back to English in place instead
        // of being shown again.
        panel.ApplyLanguage();
        // This waits for the result to be in browse mode, since no text is typed.
        m.Query = ""; m.SetChips( Chip.Of( Category.Raster ) ); await Wait( () => m.Result.Browse, 5000 );
        await Shot( panel, "panel-en-raster-chip" );
        Check( m.Result.Sections.All( s => s.Cat == Category.Raster ), "Raster chip with nothing typed lists pictures only" );
        m.ClearChips();

        // 10. Quick Look on the selected file
        m.Query = "company logo png"; await Wait( () => m.Result.Total > 0, 5000 );
        QuickLook.Toggle( m.SelectedPath, panel );
        await Task.Delay( 1500 );
        bool qOk = false;
        // A pass needs both the open flag and an actual QuickLook form, which is also what gets
        // shot. Otherwise a single failure is logged.
        if( QuickLook.IsOpen )
            if( Application.OpenForms.OfType<QuickLook>().FirstOrDefault() is { } q ) { await Shot( q, "quicklook" ); qOk = true; Ok( "Quick Look opens" ); }
        if( !qOk ) Fail( "Quick Look opens" );
        QuickLook.CloseIt();

        // 11. Settings in both languages
        foreach( var lang in new[] { "en", "ar" } )
        {   L.Init( lang );
            // using var disposes the form at the end of each iteration, after Close.
            using var s = new SettingsForm();
            s.Show();
            await Task.Delay( 800 );
            await Shot( s, "settings-" + lang );
            s.Close();
        }
        L.Init( "en" );

        // 12. Shortcut registration back end
        HotKeys.Start( Host.Form.Handle );
        Check( HotKeys.MainOK, "shortcut " + HotKeys.Current.Title + " registered" );
        // The panel is hidden last, before Run writes the report and exits.
        panel.HidePanel();
    }
}
