using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text;
using Valnovik.Common;

namespace TellaRex;

/// <summary>Icons and launching. Icons come back as real colour icons (the file's own, loaded
/// asynchronously so the transparent search window never stalls on it).</summary>
internal static class Shell
{
    private const int SIIGBF_RESIZETOFIT = 0;
    private const int SIIGBF_ICONONLY = 4;

    /// <summary>Keyed on the size too, so the same file can be cached at several sizes.</summary>
    private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The stack makes this queue last-in-first-out, so the newest request, usually the row just
    /// scrolled into view, is fetched before older ones.
    /// </summary>
    private static readonly BlockingCollection<(string Path, int Px, bool Thumb, Control Owner, Action Done)> Queue = new(new ConcurrentStack<(string, int, bool, Control, Action)>());
    /// <summary>
    /// Keys that are queued but not yet fetched. The same file and size is never queued twice while
    /// a fetch is pending.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Asked = new(StringComparer.OrdinalIgnoreCase);
    private static Thread? _worker;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// For example, (C:\a.txt, 32, true) gives "32|1|C:\a.txt". The path goes last, after the
    /// fixed-form fields.
    /// </summary>
    public static string Key(string path, int px, bool thumb) => $"{px}|{(thumb ? 1 : 0)}|{path}";

    /// <summary>Fetched on the caller's thread - only ever a dictionary read, never an icon call.</summary>
    public static Bitmap? Cached(string path, int px, bool thumb) => Cache.TryGetValue(Key(path, px, thumb), out var bmp) ? bmp : null;
    public static bool IsCached(string path, int px, bool thumb) => Cache.ContainsKey(Key(path, px, thumb));

    public static Bitmap? Icon(string path, int px, bool thumbnail = false)
    {
        string key = Key(path, px, thumbnail);
        if (Cache.TryGetValue(key, out var cached)) return cached;
        // Thumbnails first (real previews), falling back to the type's icon.
        Bitmap? bmp = Load(path, px, thumbnail ? SIIGBF_RESIZETOFIT : SIIGBF_ICONONLY)
                      ?? (thumbnail ? Load(path, px, SIIGBF_ICONONLY) : null);
        // The whole cache is cleared once it passes 2000 entries; there is no per-entry eviction.
        if (Cache.Count > 2000) Cache.Clear();
        // Null is stored too, so a failed load is not retried. IsCached tells "failed" apart from
        // "not asked".
        Cache[key] = bmp;
        return bmp;
    }

    /// <summary>Ask for an icon that is not in the cache yet, and say which control it is for: the
    /// done-callback is bounced back through THAT control's handle, so a control that has since gone
    /// away just drops its answer. One queue, one worker thread. <paramref name="done"/> fires once
    /// the bitmap is cached.</summary>
    public static void Request(Control owner, string path, int px, bool thumbnail, Action done)
    {
        string key = Key(path, px, thumbnail);
        if (Cache.ContainsKey(key) || !Asked.TryAdd(key, 0)) return;
        if (_worker is null)
        {
            _worker = new Thread(() =>
            {
                foreach (var (p, size, thumb, target, cb) in Queue.GetConsumingEnumerable())
                {
                    // A disposed owner's request is dropped, and its key is cleared so a later
                    // Request can ask again.
                    if (target.IsDisposed) { Asked.TryRemove(Key(p, size, thumb), out _); continue; }
                    Icon(p, size, thumb);                           // the fetch; caches the bitmap
                    // This runs only after Icon has cached the bitmap, so a repeat Request in
                    // between returns at the ContainsKey check.
                    Asked.TryRemove(Key(p, size, thumb), out _);
                    try { if (!target.IsDisposed && target.IsHandleCreated) target.BeginInvoke(cb); }
                    catch { /* it went away while we were reading the disk */ }
                }
            }) { IsBackground = true, Name = "icons" };
            // Shell image factories are COM objects, so the worker thread runs in a
            // single-threaded apartment.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }
        Queue.Add((path, px, thumbnail, owner, done));
    }

    private static Bitmap? Load(string path, int px, int flags)
    {
        IntPtr hbmp = IntPtr.Zero;
        try
        {
            SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var item);
            // GetImage returns an HRESULT, and anything other than zero counts as failure.
            if (((IShellItemImageFactory)item).GetImage(new SIZE(px, px), flags, out hbmp) != 0 || hbmp == IntPtr.Zero)
                return null;
            return FromHBitmap(hbmp);
        }
        catch { return null; }
        finally { if (hbmp != IntPtr.Zero) DeleteObject(hbmp); }
    }

    private static Bitmap? FromHBitmap(IntPtr h)
    {
        using var raw = Image.FromHbitmap(h);  // needs its own hbitmap - this one is handed to DeleteObject by the caller
        if (Image.GetPixelFormatSize(raw.PixelFormat) < 32) return new Bitmap(raw);
        // 32-bit icons carry alpha; GDI+ and older icons report it as absent (all zero). If every pixel
        // is transparent this way, the icon would draw as nothing - fall back to an opaque decode.
        var data = raw.LockBits(new Rectangle(0, 0, raw.Width, raw.Height), ImageLockMode.ReadOnly, raw.PixelFormat);
        try
        {
            // This wraps the locked bits as ARGB without copying them. It is valid only until
            // UnlockBits, so new Bitmap(view) must make its copy inside the try.
            using var view = new Bitmap(data.Width, data.Height, data.Stride, PixelFormat.Format32bppArgb, data.Scan0);
            bool any = false;
            // Only every third row and column is sampled, so a 48x48 icon checks 16x16 = 256
            // pixels. The offset x * 4 + 3 is the alpha byte of each 4-byte pixel.
            for (int y = 0; y < data.Height && !any; y += 3)
                for (int x = 0; x < data.Width; x += 3)
                    if (Marshal.ReadByte(data.Scan0, y * data.Stride + x * 4 + 3) != 0) { any = true; break; }
            return any ? new Bitmap(view) : new Bitmap(raw);
        }
        finally { raw.UnlockBits(data); }
    }

    /// <summary>Pixel size of an image file, for the details line. Null when it can't be read.</summary>
    public static (int W, int H)? PixelSize(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Without image-data validation only the header is needed, which is enough for the
            // size.
            using var img = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            return (img.Width, img.Height);
        }
        catch { return null; }
    }

    /// <summary>
    /// shell: locations are taken to exist without any check.
    /// </summary>
    public static bool Exists(string p) => p.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
        || File.Exists(p) || Directory.Exists(p);

    public static void Open(string path)
    {
        try
        {
            // shell: locations (Apps) must go through Explorer, not ProcessStartInfo verbatim.
            if (path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + '"') { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? "" });
        }
        catch (Exception ex) { SearchModel.Shared.Flash(L.T("Can't open it") + ": " + ex.Message); }
    }

    public static void CopyText(string text) { try { Clipboard.SetText(text); } catch { /* busy clipboard */ } }

    /// <summary>Drag a result out to Explorer, another app, or the taskbar - what "dragging onto the
    /// taskbar to pin" depends on. Left as copy/link so normal drag-and-drop keeps working.</summary>
    public static void DragOut(Control from, string path)
    {
        // shell: locations and missing paths cannot be dragged.
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        // Tells the drop target a copy is preferred.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        try { from.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Link); }
        catch { /* nothing listening - not an error */ }
    }

    private struct SIZE
    {
        public int cx;
        public int cy;
        public SIZE(int x, int y) { cx = x; cy = y; }
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }
}
