/*
 * Previews one file at a time in a single window tied to a search panel, whose only instance is
 * held in the static _open field. Toggle either closes that window or creates, loads and shows a
 * new one. LoadFile makes a bitmap copy for the listed image extensions, otherwise hands real
 * files to the preview host, and otherwise falls back to the shell icon; OnPaint scales whatever
 * bitmap results. The owner's KeepOpen is set while the window is open and is cleared by the
 * FormClosed handler, which also reactivates the owner. Up and Down ask the shared search model to
 * move its selection and reload from the newly selected path.
 */
namespace TellaRex;

/// <summary>
///  Preview window for a result of the find panel. <c>Esc</c>/<c>Space</c>/<c>Ctrl+Y</c> close it;
///  <c>Up</c>/<c>Down</c> move through the results and preview the newly selected one.
///  Common image formats are drawn directly; other files go through <see cref="PreviewHost"/>,
///  and the file's large shell icon is shown when neither works.
/// </summary>
sealed class QuickLook : Form
{
    static QuickLook? _open;

    public static bool IsOpen => _open is { IsDisposed: false, Visible: true };

    readonly PreviewHost _host = new() { Dock = DockStyle.Fill };
    Image? _img;
    string _path = "";
    readonly SearchPanel _owner;

    QuickLook(SearchPanel owner)
    {
        _owner = owner;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Look.Back;
        DoubleBuffered = true;
        Controls.Add(_host);
        var scr = Screen.FromControl(owner).WorkingArea;
        // The window is 70% by 80% of the working area of the owner's screen, centred: a 1920x1040
        // area gives 1344x832, placed 288 pixels from the left and 104 from the top.
        Size = new Size(scr.Width * 7 / 10, scr.Height * 8 / 10);
        Location = new Point(scr.Left + (scr.Width - Width) / 2, scr.Top + (scr.Height - Height) / 2);
        Valnovik.Common.ValnovikTheme.FollowInTitleBar(this);
    }

    public static void Toggle(string path, SearchPanel owner)
    {
        // Toggling again while a preview is open closes it and returns focus to the panel instead
        // of opening a new one.
        if (IsOpen) { CloseIt(); owner.Activate(); return; }
        if (path == null || !Shell.Exists(path)) { System.Media.SystemSounds.Beep.Play(); return; }
        _open = new QuickLook(owner);
        _open.LoadFile(path);
        // KeepOpen stays true until the FormClosed handler below resets it.
        owner.KeepOpen = true;
        _open.Show();
        _open.FormClosed += (_, _) =>
        {
            owner.KeepOpen = false;
            if (owner.Visible) owner.Activate();
        };
    }

    public static void CloseIt()
    {
        if (IsOpen) _open!.Close();
        _open = null;
    }

    void LoadFile(string path)
    {
        _path = path;
        Text = Path.GetFileName(path);
        // The window is reused when the arrow keys change the file, so the previous preview and
        // image are released first.
        _host.Close();
        _img?.Dispose();
        _img = null;

        var ext = Formats.Ext(path);
        if (ext is "png" or "jpg" or "jpe" or "gif" or "bmp" or "tif" or "ico"
            or "jpeg" or "jfif" or "tiff")
        {
            try
            {
                using var fs = System.IO.File.OpenRead(path);
                using var i = Image.FromStream(fs);
                // Copying into a new Bitmap lets the using statements dispose the stream and the
                // decoded image while the copy stays drawable.
                _img = new Bitmap(i);
            }
            catch { }
        }
        // Only real files that were not decoded as images reach the preview host; shell: paths and
        // files the host cannot open fall through to the icon.
        if (_img == null && !path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            && System.IO.File.Exists(path) && _host.Open(path))
        {
            _host.Visible = true;
            return;
        }
        _host.Visible = false;
        // A decoded image is kept; otherwise the 768-pixel shell icon is copied, or the value
        // stays null and OnPaint draws only the background.
        _img ??= Shell.Icon(path, 768, true) is { } big ? new Bitmap(big) : null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(Look.Back);
        if (_img == null) return;
        var area = Rectangle.Inflate(ClientRectangle, -20, -20);
        // k fits the image inside the 20-pixel inset. For example, a 200x100 image in a 1000x600
        // area gives k = min(5, 6) = 5, which is capped to 2 because the width is under 400, so it
        // is drawn at 400x200.
        float k = Math.Min(1f * area.Width / _img.Width, 1f * area.Height / _img.Height);
        if (k > 1 && _img.Width < 400) k = Math.Min(k, 2); // small images are enlarged at most twice
        int w = (int)(_img.Width * k), h = (int)(_img.Height * k);
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(_img, area.X + (area.Width - w) / 2,
            area.Y + (area.Height - h) / 2, w, h);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

    protected override bool ProcessCmdKey(ref Message msg, Keys k)
    {
        var key = k & Keys.KeyCode;
        if (key == Keys.Escape || key == Keys.Space || (key == Keys.Y && k.HasFlag(Keys.Control)))
        { Close(); return true; }
        if (key is Keys.Down or Keys.Up)
        {   // Down/Up move the selection in the results and preview the new one
            SearchModel.Shared.Move(key == Keys.Down ? 1 : -1);
            if (SearchModel.Shared.SelectedPath is { } p) LoadFile(p);
            return true;
        }
        return base.ProcessCmdKey(ref msg, k);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _host.Close();
        _img?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// This nested class shadows System.IO.Path within QuickLook, so the window title keeps shell:
    /// paths whole instead of cutting them to a file name.
    /// </summary>
    static class Path
    {
        public static string GetFileName(string p)
        {
            if (!p.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
                return System.IO.Path.GetFileName(p);
            return p;
        }
    }
}
