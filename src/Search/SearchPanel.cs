/*
 * Shows the state of SearchModel.Shared in a borderless, topmost window and passes every key,
 * click and choice back to it. The model's Changed event runs Fill, which rebuilds the filter
 * dropdown only when the chip list differs and the row list only when the model hands over a new
 * NavRows list, then restores the selection. While Fill or ShowSelection write into the controls,
 * _filling keeps those writes from echoing back into the model. Rows are owner-drawn, with an
 * optional section head above, and mirrored for Arabic. ShowPanel prepares and shows the window;
 * losing focus hides it unless a menu, the dropdown or KeepOpen holds it.
 */
namespace TellaRex;

/// <summary>
/// The search window: the query box, the one filter dropdown, scope and sort, the list of rows
/// and a footer. Everything it shows comes from <see cref="SearchModel.Shared"/>, and every key
/// and click goes back to it.
/// </summary>
internal sealed class SearchPanel : Form
{
    /// <summary>
    /// Read afresh on each use, so the panel always talks to whatever SearchModel.Shared currently
    /// is.
    /// </summary>
    static SearchModel M => SearchModel.Shared;
    /// <summary>
    /// A plain row is 44 px tall and one that starts a section 68, the 24 px head sitting above it;
    /// icons are 32 px square.
    /// </summary>
    const int RowH = 44, HeadH = 24, Icon32 = 32;

    readonly TextBox _box;
    readonly ComboBox _chips;
    readonly Button _scope, _sort;
    readonly ListBox _list;
    readonly Label _footer;
    readonly FlowLayoutPanel _bar;
    readonly ContextMenuStrip _scopeMenu = Look.Menu(), _sortMenu = Look.Menu(), _rowMenu = Look.Menu();
    /// <summary>
    /// Row Id → head text drawn above that row; rebuilt together with the rows in Fill.
    /// </summary>
    readonly Dictionary<string, string> _heads = new();
    /// <summary>
    /// Also reset to null by ApplyLanguage, so the dropdown is refilled with texts in the new
    /// language.
    /// </summary>
    List<Chip>? _shownChips;     // null until the list is filled
    /// <summary>
    /// Compared by reference with M.NavRows, so rows change on screen only when the model hands
    /// over a new list.
    /// </summary>
    List<NavRow>? _shownRows;
    /// <summary>
    /// True while the panel writes model state into its own controls, so their change handlers
    /// don't send it straight back.
    /// </summary>
    bool _filling;
    /// <summary>
    /// Where the last mouse press happened, the start point for the drag threshold.
    /// </summary>
    Point _down;

    /// <summary>While true (Quick Look is open over it), losing focus does not hide the panel.</summary>
    public bool KeepOpen { get; set; }

    public SearchPanel()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        // The position is set by ShowPanel each time it is shown.
        StartPosition = FormStartPosition.Manual;
        Size = new Size(680, 540);
        Padding = new Padding(12);
        Icon = Valnovik.Common.AppIcon.ForWindow();

        _box = new TextBox { Dock = DockStyle.Top, Font = Look.Px(20, 400), BorderStyle = BorderStyle.FixedSingle };
        // Typing goes to the model; text Fill puts in the box is not sent back.
        _box.TextChanged += (_, _) => { if (!_filling) M.Query = _box.Text; };

        // DropDownList allows only listed entries, drawn by DrawChip.
        _chips = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, DrawMode = DrawMode.OwnerDrawFixed, Margin = new(0, 0, 8, 0) };
        _chips.DrawItem += DrawChip;
        _chips.SelectionChangeCommitted += (_, _) =>
        {
            // SelectionChangeCommitted fires for a user's choice only, not for Fill setting
            // SelectedIndex. Entry 0 is the "All kinds" string, not a Chip, so choosing it clears
            // the filters.
            if (_chips.SelectedItem is Chip c) M.SetChips(c); else M.ClearChips();
        };
        _scope = new Button { AutoSize = true, Margin = new(0, 0, 8, 0) };
        _scope.Click += (_, _) => ShowScopeMenu();
        _sort = new Button { AutoSize = true };
        _sort.Click += (_, _) => ShowSortMenu();
        _bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new(0, 8, 0, 8) };
        _bar.Controls.AddRange([_chips, _scope, _sort]);

        // ItemHeight, the tallest row: Mono scrolls a selected row into view by counting rows of that height.
        _list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawVariable, IntegralHeight = false, BorderStyle = BorderStyle.None, ItemHeight = RowH + HeadH };
        // Head looks the row up in _heads, so Fill must fill _heads before adding the items that
        // get measured.
        _list.MeasureItem += (_, e) => e.ItemHeight = RowH + (Head(e.Index) != null ? HeadH : 0);
        _list.DrawItem += DrawRow;
        _list.SelectedIndexChanged += (_, _) =>
        {
            // A user's selection becomes the model's SelectedId; the selection ShowSelection sets
            // is skipped here.
            if (!_filling && _list.SelectedItem is NavRow r) { M.SelectedId = r.Id; M.Raise(); }
        };
        // A double-click opens the item as Enter without Ctrl does.
        _list.MouseDoubleClick += (_, _) => M.Activate(false);
        _list.MouseDown += (_, e) =>
        {
            _down = e.Location;
            int i = _list.IndexFromPoint(e.Location);
            // Any button selects the row under the pointer first, so the context menu acts on the
            // row clicked; a click on empty space changes nothing and shows no menu.
            if (i >= 0) _list.SelectedIndex = i;
            if (e.Button == MouseButtons.Right && i >= 0) ShowRowMenu(e.Location);
        };
        _list.MouseMove += (_, e) =>
        {
            // A drag starts only with the left button held, a press that began on a row, a
            // selected item that is not an app, and movement past the system drag size on either
            // axis.
            var drag = SystemInformation.DragSize;
            if (e.Button == MouseButtons.Left && _list.IndexFromPoint(_down) >= 0 && M.Selected?.Item is { IsApp: false } it &&
                (Math.Abs(e.X - _down.X) > drag.Width || Math.Abs(e.Y - _down.Y) > drag.Height))
                Shell.DragOut(_list, it.Path);
        };

        _footer = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
        // WinForms docks the last-added control first, so the box takes the top, the bar goes
        // under it, the footer takes the bottom and the list fills what is left.
        Controls.AddRange([_list, _footer, _bar, _box]);

        M.Changed += Fill;
        M.ScrollToSelection += ShowSelection;
        M.FocusField += FocusField;
        // The model is shared and outlives the form, so the handlers are removed on disposal;
        // otherwise its events would still call into a disposed form.
        Disposed += (_, _) => { M.Changed -= Fill; M.ScrollToSelection -= ShowSelection; M.FocusField -= FocusField; };
        ApplyLanguage();
    }

    /// <summary>Prepares the model for the window the user came from (an Explorer window or 0) and shows the panel.</summary>
    public void ShowPanel(nint explorer)
    {
        // Runs first so a language or theme change since the last showing applies, and it forces a
        // full refill.
        ApplyLanguage();
        M.Prepare(explorer);
        var scr = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centred across the working area of the screen under the cursor, a sixth of the way down:
        // on a 1920×1040 area at 0,0 the panel sits at 620,173.
        Location = new Point(scr.Left + (scr.Width - Width) / 2, scr.Top + scr.Height / 6);
        Show();
        Activate();
        // After Show and Activate, since FocusField does nothing while the form is hidden.
        FocusField();
    }

    public void HidePanel()
    {
        // Quick Look is closed first so it doesn't stay on screen after the panel is gone.
        QuickLook.CloseIt();
        _chips.DroppedDown = false;     // Mono leaves an open list behind a hidden window, and falls over on the next click
        Hide();
    }

    /// <summary>Texts, direction and colours again, after a language or theme change.</summary>
    public void ApplyLanguage()
    {
        Text = L.T("Search files and folders");
        RightToLeft = L.Ar ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = L.Ar;
        _bar.FlowDirection = L.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _footer.TextAlign = L.Ar ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
        // The three menus are built in code and not children of the form, so they take the
        // direction by hand.
        foreach (var m in new[] { _scopeMenu, _sortMenu, _rowMenu }) m.RightToLeft = RightToLeft;
        Look.Style(this);
        // Style gives a ListBox the field colour; the list is set back to Back so it matches the
        // rows, which are painted with Back.
        _list.BackColor = Look.Back;
        // Style leaves a Dim foreground as it is, so the footer stays dim on later Style calls.
        _footer.ForeColor = Look.Dim;
        _shownRows = null;
        // Clearing both makes the Fill below rebuild the dropdown and the rows in the new
        // language.
        _shownChips = null;
        Fill();
    }

    void FocusField()
    {
        // The model may ask for focus at any time; while hidden the request is ignored.
        if (!Visible) return;
        _box.Focus();
        // Selecting all lets the next keystroke replace the previous query.
        _box.SelectAll();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Focus moving to one of the panel's own menus, the open dropdown or Quick Look (KeepOpen)
        // would otherwise hide it.
        if (!KeepOpen && !_scopeMenu.Visible && !_sortMenu.Visible && !_rowMenu.Visible && !_chips.DroppedDown) HidePanel();
    }

    // ------------------------------------------------------------ showing the model

    void Fill()
    {
        if (IsDisposed) return;
        _filling = true;
        // Written only when it differs, so the caret isn't moved while the user types; after a
        // write the caret goes to the end.
        if (_box.Text != M.Query) { _box.Text = M.Query; _box.SelectionStart = _box.Text.Length; }

        var chips = M.AvailableChips;
        // Chip is a record struct, so SequenceEqual compares by value and an equal new list does
        // not rebuild the dropdown.
        if (_shownChips is null || !chips.SequenceEqual(_shownChips))
        {
            _shownChips = chips;
            _chips.Items.Clear();
            _chips.Items.Add(L.T("All kinds"));
            foreach (var c in chips) _chips.Items.Add(c);
        }
        // The +1 skips "All kinds". Only a single active chip shows as its entry; none or several
        // show entry 0, and a chip not in the list gives IndexOf -1, which Math.Max also turns
        // into 0.
        _chips.SelectedIndex = M.Chips.Count == 1 ? Math.Max(0, _shownChips.IndexOf(M.Chips.First()) + 1) : 0;
        _scope.Text = M.ScopeInfo(M.Scope).Label + " ▾";
        _sort.Text = Sorts.Short(M.Sort) + " ▾";

        if (!ReferenceEquals(_shownRows, M.NavRows))
        {
            _shownRows = M.NavRows;
            _heads.Clear();
            string? last = null;
            foreach (var r in M.NavRows.Where(r => r.Folder != null))
            {
                // A folder row's kind is the part of its Id before the first colon. A head goes
                // only on the first row of each run of one kind: pin:a, pin:b, freq:c get "Pinned"
                // on pin:a and "Frequent" on freq:c; any kind other than pin or freq is titled
                // Recent.
                var kind = r.Id[..r.Id.IndexOf(':')];
                if (kind != last) _heads[r.Id] = L.T(kind switch { "pin" => "Pinned", "freq" => "Frequent", _ => "Recent" });
                last = kind;
            }
            foreach (var s in M.Result.Sections.Where(s => s.Items.Count > 0))
                _heads[s.Items[0].Id] = s.Cat is { } cat ? Cat.Title(cat) : L.T("Recent folders");
            _list.Refresh();    // forgets the heights measured under the heads before: Mono keeps them per item, equal by value
            // The items are swapped inside one update so the list repaints once.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in M.NavRows) _list.Items.Add(r);
            _list.EndUpdate();
        }
        // Runs even when the rows were kept, since the model's selection may have moved.
        ShowSelection();
        _list.Invalidate();

        // Result.Total counts the matches before a filter narrows them; the sections hold what it leaves.
        int shown = M.Chips.Count == 0 ? M.Result.Total : M.Result.Sections.Sum(s => s.Total);
        // A notice from the model wins, then the searching text, then nothing on the home view,
        // then the count: 1 gives "1 result", 12 gives "12 results", and in Arabic the digits
        // become Arabic-Indic.
        _footer.Text = M.Notice ?? (M.Searching ? L.T("Searching…")
            : M.IsHome ? "" : shown == 0 ? L.T("No results") : L.Count(shown, "1 result", "{0} results"));
        _filling = false;
    }

    /// <summary>Selects (and so scrolls to) the model's selected row.</summary>
    void ShowSelection()
    {
        // The previous flag is restored rather than cleared, so a call from inside Fill leaves
        // Fill's guard on until Fill ends.
        bool was = _filling;
        _filling = true;
        // When no row has the model's id, FindIndex gives -1 and the list ends up with nothing
        // selected.
        _list.SelectedIndex = M.NavRows.FindIndex(r => r.Id == M.SelectedId);
        _filling = was;
    }

    /// <summary>
    /// Out-of-range indexes give no head, so measuring or drawing at a bad index adds no height.
    /// </summary>
    string? Head(int index) =>
        index >= 0 && index < _list.Items.Count && _heads.TryGetValue(((NavRow)_list.Items[index]).Id, out var h) ? h : null;

    void DrawChip(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Index -1 means no entry to draw, so only the background is painted.
        if (e.Index < 0) return;
        var item = _chips.Items[e.Index];
        var text = item is Chip c ? SearchModel.ChipTitle(c) : L.T("All kinds");
        int x = e.Bounds.X + 4;
        if (item is Chip chip)
        {
            using var dot = new SolidBrush(SearchModel.ChipColor(chip));
            // A 10 px dot in the chip's colour, centred vertically; the text then starts 16 px
            // further in.
            e.Graphics.FillEllipse(dot, x, e.Bounds.Y + (e.Bounds.Height - 10) / 2, 10, 10);
            x += 16;
        }
        TextRenderer.DrawText(e.Graphics, text, _chips.Font, new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height),
            (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : Look.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    void DrawRow(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var g = e.Graphics;
        var row = (NavRow)_list.Items[e.Index];
        var b = e.Bounds;
        // The whole bounds, head strip included, get the window's background before anything else.
        using (var back = new SolidBrush(Look.Back)) g.FillRectangle(back, b);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | (L.Ar ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Left);
        // mirrored for Arabic: x is measured from the right edge
        Rectangle At(int x, int y, int w, int h) => new(L.Ar ? b.Right - x - w : b.Left + x, y, w, h);

        if (Head(e.Index) is { } head)
        {
            using var bold = Look.Px(12, 600);
            TextRenderer.DrawText(g, head, bold, At(8, b.Top, b.Width - 16, HeadH), Look.Dim, flags);
            // After the head is drawn the rest of the row is drawn in the bounds below it, so the
            // selection highlight does not cover the head.
            b = new Rectangle(b.Left, b.Top + HeadH, b.Width, b.Height - HeadH);
        }
        if ((e.State & DrawItemState.Selected) != 0)
            using (var sel = new SolidBrush(Color.FromArgb(60, Look.Accent))) g.FillRectangle(sel, b);

        string title, sub, side;
        string? path;
        bool live;
        // Folder rows keep the folder category, which picks the thumbnail choice and tile colour
        // below.
        var cat = Category.Folder;
        if (row.Item is { } it)
        {
            path = it.Path; cat = it.Cat; live = it.Connected; title = it.Name;
            sub = it.Crumbs + (it.Copies.Count > 0 ? " · " + L.Count(it.Copies.Count, "1 more copy", "{0} more copies") : "");
            // Dates and sizes go in the side column; folders and apps show the date only.
            side = Dates.Short(it.Modified) + (it.IsDir || it.IsApp ? "" : " · " + Dates.Bytes(it.Size));
        }
        else if (row.Folder is { } f)
        {
            path = f.Path; live = f.Exists; title = f.Name; sub = f.Crumbs;
            // When Last is DateTime.MinValue the side column stays empty.
            side = f.Last > DateTime.MinValue ? Dates.Relative(f.Last) : "";
        }
        else
        {
            // A show-all row has no path, so it gets no icon and its text starts at 14 px instead
            // of 52.
            path = null; live = true; title = L.F("Show all {0}", row.ShowAll is { } c ? SearchModel.ChipTitle(c) : "");
            sub = side = "";
        }

        int top = b.Top + (b.Height - Icon32) / 2;
        bool thumb = Cat.WantsThumb(cat);
        var icon = path == null ? null : Shell.Cached(path, Icon32, thumb);
        // A cached icon is drawn now; otherwise one is requested and the list repaints when it
        // arrives, a coloured square of the row's category standing in meanwhile.
        if (path != null && !Shell.IsCached(path, Icon32, thumb)) Shell.Request(_list, path, Icon32, thumb, _list.Invalidate);
        if (icon != null) g.DrawImage(icon, At(10, top, Icon32, Icon32));
        else if (path != null)
            using (var tile = new SolidBrush(Cat.Color(cat))) g.FillRectangle(tile, At(14, top + 4, Icon32 - 8, Icon32 - 8));

        using var font = Look.Px(14, 400);
        using var small = Look.Px(12, 400);
        // 52 px clears the icon drawn from 10 to 42; the last 170 px are kept for the date and
        // size.
        int textX = path == null ? 14 : 52, sideW = 170;
        // The title is dimmed for an item whose place is not connected or a folder that no longer
        // exists.
        TextRenderer.DrawText(g, title, font, At(textX, b.Top + 3, b.Width - textX - sideW, 20), live ? Look.Text : Look.Dim, flags);
        TextRenderer.DrawText(g, sub, small, At(textX, b.Top + 22, b.Width - textX - sideW, 18), Look.Dim, flags);
        // The side column goes through At as well, so it sits at the right edge in English and the
        // left in Arabic, and its alignment flips to hug that outer edge.
        TextRenderer.DrawText(g, side, small, At(b.Width - sideW, b.Top, sideW - 10, b.Height), Look.Dim,
            flags & ~(TextFormatFlags.Left | TextFormatFlags.Right) | (L.Ar ? TextFormatFlags.Left : TextFormatFlags.Right));
    }

    // ------------------------------------------------------------ menus

    void ShowScopeMenu()
    {
        // Rebuilt on every opening so labels, availability and the check mark follow the model.
        _scopeMenu.Items.Clear();
        int n = 0;
        foreach (var s in M.ScopeOptions)
        {
            var (label, live, help) = M.ScopeInfo(s);
            // A scope that isn't live is listed but disabled.
            var it = Look.Item(label, () => M.SetScope(s), live);
            it.Checked = s == M.Scope;
            it.ToolTipText = help;
            // Only the first nine show Ctrl+1 to Ctrl+9, matching the keys ProcessCmdKey sends to
            // PickScope.
            if (++n <= 9) it.ShortcutKeyDisplayString = "Ctrl+" + n;
            _scopeMenu.Items.Add(it);
        }
        // Opens just under the button.
        _scopeMenu.Show(_scope, new Point(0, _scope.Height));
    }

    void ShowSortMenu()
    {
        _sortMenu.Items.Clear();
        foreach (var k in Sorts.All)
        {
            var it = Look.Item(Sorts.Title(k), () => M.SetSort(k));
            it.Checked = k == M.Sort;
            _sortMenu.Items.Add(it);
        }
        _sortMenu.Show(_sort, new Point(0, _sort.Height));
    }

    void ShowRowMenu(Point at)
    {
        var row = M.Selected;
        // Nothing is selected or the row is a show-all link: no menu.
        if (row == null || row.ShowAll != null) return;
        _rowMenu.Items.Clear();
        _rowMenu.Items.Add(Look.Item(L.T("Open"), () => M.Activate(false)));
        // Show in Folder and Quick Look need a result item that is not an app; folder rows have no
        // item and skip them.
        if (row.Item is { IsApp: false })
        {
            _rowMenu.Items.Add(Look.Item(L.T("Show in Folder"), () => M.Reveal(M.SelectedPath!)));
            _rowMenu.Items.Add(Look.Item(L.T("Quick Look"), ToggleQuickLook));
        }
        // Copy Path and pinning apply to everything but apps, folder rows included.
        if (row.Item is not { IsApp: true })
        {
            _rowMenu.Items.Add(Look.Item(L.T("Copy Path"), () => M.CopyPath()));
            // The folder to pin is the item itself when it is a folder, else the folder holding
            // it; a folder row pins its own path.
            var folder = row.Item is { } it ? (it.IsDir ? it.Path : it.Folder) : row.Folder!.Path;
            _rowMenu.Items.Add(Look.Item(L.T(FolderTracker.IsPinned(folder) ? "Unpin Folder" : "Pin Folder"), M.TogglePin));
        }
        // Pinned rows can be reordered; other folder rows can be hidden; result items get neither.
        if (row.Id.StartsWith("pin:"))
        {
            _rowMenu.Items.Add(Look.Item(L.T("Move Up"), () => MovePin(-1)));
            _rowMenu.Items.Add(Look.Item(L.T("Move Down"), () => MovePin(1)));
        }
        else if (row.Folder != null) _rowMenu.Items.Add(Look.Item(L.T("Hide"), HideFolder));
        _rowMenu.Show(_list, at);
    }

    void MovePin(int by)
    {
        // Only a pinned folder row moves; -1 moves it up and 1 down.
        if (M.Selected is { Folder: { } f } r && r.Id.StartsWith("pin:")) FolderTracker.MovePin(f.Path, by);
    }

    void HideFolder()
    {
        // Hiding applies only to folder rows that aren't pinned.
        if (M.Selected is { Folder: { } f } r && !r.Id.StartsWith("pin:")) FolderTracker.Hide(f.Path);
    }

    void ToggleQuickLook()
    {
        if (M.SelectedPath is { } p) QuickLook.Toggle(p, this);
    }

    // ------------------------------------------------------------ keys

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // The key code without modifiers, with each modifier read separately.
        var key = keyData & Keys.KeyCode;
        bool ctrl = (keyData & Keys.Control) != 0, shift = (keyData & Keys.Shift) != 0, alt = (keyData & Keys.Alt) != 0;
        switch (key)
        {
            case Keys.Escape: HidePanel(); return true;
            // This must come before the plain Up/Down case, because the switch takes the first
            // match: with Alt held the pin moves instead of the selection.
            case Keys.Up or Keys.Down when alt: MovePin(key == Keys.Up ? -1 : 1); return true;
            case Keys.Up or Keys.Down: M.Move(key == Keys.Up ? -1 : 1); return true;
            // Ctrl+Enter passes true to Activate, plain Enter false.
            case Keys.Enter: M.Activate(ctrl); return true;
            // Returning true keeps Tab from moving focus; it cycles chips forward, and Shift+Tab
            // cycles back.
            case Keys.Tab: M.CycleChip(!shift); return true;
            // D0 to D9 are consecutive key codes, so Ctrl+3 gives 3.
            case >= Keys.D1 and <= Keys.D9 when ctrl: M.PickScope(key - Keys.D0); return true;
            case Keys.Y when ctrl: ToggleQuickLook(); return true;
            // Space toggles Quick Look only while the list has focus, so a space typed in the box
            // still goes into the query.
            case Keys.Space when _list.Focused: ToggleQuickLook(); return true;
            case Keys.C when ctrl && shift: M.CopyPath(); return true;
            case Keys.D when ctrl: M.TogglePin(); return true;
            // The key is consumed even when nothing is selected.
            case Keys.R when ctrl: if (M.SelectedPath is { } p) M.Reveal(p); return true;
            case Keys.Delete when shift: HideFolder(); return true;
        }
        // Any other key goes on as usual, so typing reaches the box.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
