/*
 * Builds one scrollable settings window in which every control is stacked top to bottom in a
 * single flow panel and sized for the screen's DPI through P. Each control writes its change
 * straight away to Prefs, HotKeys, Login or IndexStore as the user makes it. The list of search
 * places is rebuilt by Fill whenever IndexStore raises Changed, and that subscription is dropped
 * when the form closes. The _filling flag keeps the list's own check events, raised during a
 * rebuild, from being sent back to the store.
 */
namespace TellaRex;

/// <summary>One window with everything in it.</summary>
internal sealed class SettingsForm : Form
{
    private readonly FlowLayoutPanel _flow;
    private readonly ListView _places;
    private readonly Label _count, _message, _hotkeyWarn;
    /// <summary>
    /// True only while Fill clears and re-adds the list items, so any ItemChecked events they raise
    /// are not passed on to IndexStore.SetEnabled.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Ratio of the current DPI to 96, used for font pixel sizes. For example, at 144 DPI it is
    /// 1.5, so a 15 px heading becomes 22.5 px.
    /// </summary>
    private float Sc => CurrentAutoScaleDimensions.Width / 96f;
    /// <summary>A size given for a 96 DPI screen, scaled to this one.</summary>
    private int P(double v) => (int)Math.Round(v * CurrentAutoScaleDimensions.Width / 96d);

    public SettingsForm()
    {
        this.Text = L.T("TellaRex Settings");
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        // P scales the 96 DPI sizes, so at 144 DPI the window opens at 990 by 1080 and shrinks no
        // smaller than 780 by 720.
        Size = new Size(P(660), P(720));
        MinimumSize = new Size(P(520), P(480));
        Icon = Valnovik.Common.AppIcon.ForWindow();
        ShowInTaskbar = true;

        _flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new(P(20), P(14), P(20), P(20)),
        };
        Controls.Add(_flow);
        // This width caps wrapping labels, check boxes, rows and the places list, so long text
        // wraps instead of widening the panel.
        int inner = P(600);

        // These local helpers append to _flow through Add and return the control, so a caller can
        // keep a reference to it. Btn is the exception, adding to the row it is given.
        Label Head(string t) => Add(new Label { Text = t, AutoSize = true, Font = Look.Px(15 * Sc, 600), Margin = new(0, P(16), 0, P(6)) });
        Label Text(string t) => Add(new Label { Text = t, AutoSize = true, MaximumSize = new(inner, 0), ForeColor = Look.Dim, Font = Look.Px(12 * Sc, 400), Margin = new(0, P(2), 0, P(8)) });
        Button Btn(FlowLayoutPanel row, string t, Action click)
        {
            var b = new Button { Text = t, AutoSize = true, Padding = new(P(8), P(2), P(8), P(2)), Margin = new(0, 0, P(8), 0) };
            b.Click += (_, _) => click();
            row.Controls.Add(b);
            return b;
        }
        CheckBox Check(string t, bool on, Action<bool> set)
        {
            var c = Add(new CheckBox { Text = t, Checked = on, AutoSize = true, MaximumSize = new(inner, 0), Margin = new(0, P(4), 0, P(2)) });
            c.CheckedChanged += (_, _) => set(c.Checked);
            return c;
        }
        FlowLayoutPanel Row()
        {
            var r = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new(0, P(4), 0, P(4)), MaximumSize = new(inner, 0) };
            return Add(r);
        }

        // ---- Language ---------------------------------------------------------------
        Head(L.T("Language"));
        var lang = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(200) });
        lang.Items.AddRange(["English", "العربية"]);
        lang.SelectedIndex = L.Ar ? 1 : 0;
        // Index 1 is Arabic. The toggle runs only when the choice differs from the current
        // language. BeginInvoke defers it until this event handler has returned.
        lang.SelectedIndexChanged += (_, _) => { if ((lang.SelectedIndex == 1) != L.Ar) BeginInvoke((Action)Host.ToggleLanguage); };

        // ---- Shortcuts --------------------------------------------------------------
        Head(L.T("Shortcuts"));
        // The preference is saved before the Explorer key is re-applied with force set to false.
        Check(L.T("Ctrl+F in File Explorer opens TellaRex instead of File Explorer's search"), Prefs.S.ExplorerCtrlF,
            v => { Prefs.S.ExplorerCtrlF = v; Prefs.Save(); HotKeys.UpdateExplorerKey(force: false); });
        Text(L.T("Only while File Explorer is the window in front - Ctrl+F keeps working in PowerPoint, Word and every other app."));
        var hk = Row();
        hk.Controls.Add(new Label { Text = L.T("Shortcut anywhere"), AutoSize = true, Margin = new(0, P(6), P(10), 0) });
        var keys = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = P(200) };
        keys.Items.AddRange([.. HotKeys.Presets.Select(p => p.Title)]);
        // FindIndex gives -1 when the current hotkey id is not a preset, and Math.Max turns that
        // into the first preset. This is set before the handler below is attached, so opening the
        // form does not re-register the hotkey.
        keys.SelectedIndex = Math.Max(0, Array.FindIndex(HotKeys.Presets, p => p.Id == HotKeys.Current.Id));
        hk.Controls.Add(keys);
        // Visible when the window opens only if the main hotkey is not registered.
        _hotkeyWarn = Add(new Label { AutoSize = true, ForeColor = Color.DarkOrange, MaximumSize = new(inner, 0),
            Visible = !HotKeys.MainOK, Text = L.F("Another app already uses {0}. Pick a different one.", HotKeys.Current.Title) });
        keys.SelectedIndexChanged += (_, _) =>
        {
            // The choice is saved first. The warning is then rebuilt from HotKeys.Current and
            // shown only when RegisterMain returned false.
            Prefs.S.Hotkey = HotKeys.Presets[keys.SelectedIndex].Id;
            Prefs.Save();
            bool ok = HotKeys.RegisterMain();
            _hotkeyWarn.Text = L.F("Another app already uses {0}. Pick a different one.", HotKeys.Current.Title);
            _hotkeyWarn.Visible = !ok;
        };

        // ---- Taskbar ----------------------------------------------------------------
        Head(L.T("Taskbar button"));
        Text(L.T("Open Start, right-click TellaRex and choose Pin to taskbar. Clicking it opens the search."));

        // ---- Recent and frequent ----------------------------------------------------
        Head(L.T("Recent and frequent folders"));
        Check(L.T("Remember the folders I open in File Explorer"), Prefs.S.TrackExplorer,
            v => { Prefs.S.TrackExplorer = v; Prefs.Save(); });
        Text(L.T("TellaRex asks File Explorer every two seconds, while it is in front, which folder its window shows. It also notes the folders of files you open in any app (Windows' Recent items)."));
        Btn(Row(), L.T("Clear History"), () => FolderTracker.ClearHistory());

        // ---- Search these places ----------------------------------------------------
        Head(L.T("Search these places"));
        _places = Add(new ListView
        {
            View = View.Details, CheckBoxes = true, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None,
            Width = inner, Height = P(210), BorderStyle = BorderStyle.FixedSingle, RightToLeftLayout = L.Ar, MultiSelect = false,
        });
        _places.Columns.Add("", P(200));
        // At 96 DPI the columns are 200 and 374 wide, which is 26 less than the list's 600.
        _places.Columns.Add("", inner - P(226));
        // Each item's Tag holds its location path. Items without a string Tag are ignored.
        _places.ItemChecked += (_, e) => { if (!_filling && e.Item.Tag is string p) IndexStore.SetEnabled(p, e.Item.Checked); };

        var buttons = Row();
        Btn(buttons, L.T("Add Folder…"), AddFolder);
        Btn(buttons, L.T("Remove"), () =>
        {
            // Acts only when exactly one item is selected. Only a manually added location is
            // removed. Drives, or a path no longer in Locations (where ?. yields null), are left
            // alone without a message.
            if (_places.SelectedItems.Count == 1 && _places.SelectedItems[0].Tag is string p)
            {
                if (IndexStore.Locations.FirstOrDefault(l => l.Path == p)?.Manual == true) IndexStore.Remove(p);
            }
        });
        Btn(buttons, L.T("Rebuild Index"), IndexStore.RebuildAll);
        // The total count sits in the button row, and its text is set by Fill.
        _count = new Label { AutoSize = true, ForeColor = Look.Dim, Margin = new(P(8), P(8), 0, 0) };
        buttons.Controls.Add(_count);

        // Shows whatever message IndexStore.AddFolder returns.
        _message = Add(new Label { AutoSize = true, ForeColor = Color.DarkOrange, MaximumSize = new(inner, 0) });

        Text(L.T("Drives and network drives are added by themselves when they connect. A place that is not connected keeps its list, so its files still show up (greyed). Folders you add yourself can be removed."));

        // ---- General ----------------------------------------------------------------
        Head(L.T("General"));
        Check(L.T("Open TellaRex when I sign in to Windows"), Login.IsOn, on => Login.Set(on));
        Text(L.T("Only file and folder names and dates are indexed, on this PC. Nothing is uploaded."));
        Text("TellaRex 1.1.0 · © 2026 VALNOVIK");

        Look.Style(this);
        // For Arabic the whole flow is laid out right to left, and the places list mirrors through
        // RightToLeftLayout.
        _flow.RightToLeft = L.Ar ? RightToLeft.Yes : RightToLeft.No;

        IndexStore.Changed += Fill;
        // Without this, the store would keep calling Fill for a closed form.
        FormClosed += (_, _) => IndexStore.Changed -= Fill;
        Fill();
    }

    /// <summary>Rebuilt from the shared store, so the panel and this window never disagree.</summary>
    private void Fill()
    {
        // Changed can still arrive after the form is disposed, so the rebuild is skipped then.
        if (IsDisposed) return;
        _filling = true;
        _places.BeginUpdate();
        _places.Items.Clear();
        foreach (var loc in IndexStore.Locations)
        {
            var parts = new List<string>();
            // Exactly one status comes first: Off, the running scan count, or the item count. A
            // full line might read "1,234 items · not connected · scanned … · D:\" (the path shown
            // here is only an example).
            if (!loc.Enabled) parts.Add(L.T("Off"));
            else if (loc.Scanning) parts.Add(L.F("Indexing… {0}", loc.Scanned.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
            else parts.Add(L.F("{0} items", loc.Items.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
            if (!loc.Connected) parts.Add(L.T("not connected"));
            // The last-scan time is left out while a scan is running, because the running count
            // already replaces it.
            if (loc.LastScan is { } when && !loc.Scanning) parts.Add(L.F("scanned {0}", Dates.Relative(when)));
            // Apps locations show no path.
            if (loc.Kind != PlaceKind.Apps) parts.Add(loc.Path);
            // Items that are not connected are drawn dim but keep their check state.
            var item = new ListViewItem([loc.Name, string.Join(" · ", parts)])
            {
                Checked = loc.Enabled, Tag = loc.Path,
                ForeColor = loc.Connected ? Look.Text : Look.Dim,
            };
            _places.Items.Add(item);
        }
        _places.EndUpdate();
        // Counts use the invariant culture, so grouping is always a comma, for example 12,345.
        _count.Text = L.F("{0} items", IndexStore.TotalItems.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        _filling = false;
    }

    private void AddFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = L.T("Search This Folder") };
        // A null result from AddFolder clears any earlier message.
        if (dlg.ShowDialog(this) == DialogResult.OK) _message.Text = IndexStore.AddFolder(dlg.SelectedPath) ?? "";
    }

    /// <summary>
    /// Returns the same control with its own type, so callers can chain property use or keep it in
    /// a field.
    /// </summary>
    private T Add<T>(T c) where T : Control { _flow.Controls.Add(c); return c; }
}
