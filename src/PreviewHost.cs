/*
 * Looks up the preview handler CLSID the shell associates with a path's extension, creates that
 * COM object, initialises it with the file path, a shell item or a read stream, and points it at
 * this control's window. Open calls Close first, so at most one handler and one stream are held at
 * a time. OnResize keeps the handler's rectangle in step with the client area. Close, also run
 * from Dispose, unloads and releases both.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;

namespace TellaRex;

/// Hosts the Explorer preview handler registered for a file's extension and
/// renders it into this window's own HWND with SetWindow/DoPreview/SetRect —
/// the same COM interfaces Explorer's Preview pane uses.

internal sealed class PreviewHost : Control
{
    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithItem
    {
        void Initialize([MarshalAs(UnmanagedType.Interface)] object psi, uint grfMode);
    }

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithStream
    {
        void Initialize(IStream pstream, uint grfMode);
    }

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr phwnd);
        /// <summary>
        /// PreserveSig returns the raw HRESULT as the result instead of turning a failure code into
        /// an exception.
        /// </summary>
        [PreserveSig] uint TranslateAccelerator(ref MSG pmsg);
    }

    /// <summary>
    /// Sequential layout keeps the fields in the Win32 RECT order: left, top, right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time, ptX, ptY; }

    /// <summary>
    /// Both fields are set only by Open and cleared in Close; the stream is kept so Close can
    /// release it after the handler is unloaded.
    /// </summary>
    private IPreviewHandler? _handler;
    private IStream? _stream;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, int str, string pszAssoc, string? pszExtra, StringBuilder pszOut, ref uint pcchOut);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint attrs, bool create, IntPtr template, out IStream stream);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// The CLSID of the preview handler registered for path's extension, as
    /// the shell association for the IPreviewHandler interface reports it.
    public static Guid? HandlerFor(string path)
    {
        string ext = System.IO.Path.GetExtension(path);
        if (ext.Length == 0) return null;

        // len is the buffer capacity passed in and the length written back; a braced CLSID string
        // is 38 characters, so it fits in 64.
        uint len = 64;
        var output = new StringBuilder((int)len);
        // ASSOCF_INIT_DEFAULTTOSTAR, ASSOCSTR_SHELLEXTENSION
        int hr = AssocQueryString(4, 16, ext, "{8895b1c6-b41f-4c1c-a562-0d564250836f}", output, ref len);
        // A nonzero HRESULT, such as when no handler is registered, or text that is not a GUID,
        // gives null.
        return hr == 0 && Guid.TryParse(output.ToString(), out var clsid) ? clsid : null;
    }

    /// Load path into this control. Returns false — leaving the caller's
    /// native panel in place — on anything short of a successful DoPreview:
    /// no handler, a CLSID this machine can't instantiate, or any failure
    /// along the Initialize chain.
    public bool Open(string path)
    {
        Close();
        // Close runs first, so a failed Open still leaves no earlier preview loaded.
        if (HandlerFor(path) is not { } clsid) return false;

        try
        {
            // A null type returns false; a CLSID that cannot be created makes CreateInstance
            // throw, and the catch turns that into Close and false.
            var type = Type.GetTypeFromCLSID(clsid);
            if (type is null) return false;
            object obj = Activator.CreateInstance(type)!;

            // The initialisation interfaces are tried in order: file, item,
            // then stream.
            if (obj is IInitializeWithFile f) f.Initialize(path, 0);
            else if (obj is IInitializeWithItem i)
            {
                // The import has PreserveSig = false, so a failing HRESULT throws here and lands
                // in the catch below.
                SHCreateItemFromParsingName(path, IntPtr.Zero, new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), out object item);
                i.Initialize(item, 0);
            }
            else if (obj is IInitializeWithStream s)
            {
                // STGM_READ | STGM_SHARE_DENY_WRITE
                if (SHCreateStreamOnFileEx(path, 32u, 0, false, IntPtr.Zero, out IStream stream) != 0)
                { Marshal.FinalReleaseComObject(obj); return false; }
                // The stream is stored before Initialize, so Close releases it even if Initialize
                // throws.
                _stream = stream;
                s.Initialize(stream, 0);
            }
            else { Marshal.FinalReleaseComObject(obj); return false; }

            // The cast throws if the object lacks IPreviewHandler, and the catch handles that.
            _handler = (IPreviewHandler)obj;
            var rect = Rect();
            // SetWindow comes before DoPreview, so the handler has the parent window and bounds
            // when it renders; reading Handle creates this control's window if it has none yet.
            _handler.SetWindow(Handle, ref rect);
            _handler.DoPreview();
            return true;
        }
        catch
        {
            Close();
            return false;
        }
    }

    /// <summary>
    /// Coordinates are relative to the client area, so left and top are always zero.
    /// </summary>
    private RECT Rect() => new() { left = 0, top = 0, right = ClientSize.Width, bottom = ClientSize.Height };

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_handler is not null)
        {
            // Errors from the handler during a resize are swallowed, so a failing preview does not
            // break layout.
            try { var r = Rect(); _handler.SetRect(ref r); }
            catch { }
        }
    }

    public void Close()
    {
        if (_handler is not null)
        {
            // Unload comes before the release so the handler can tear down its view; each step is
            // wrapped so one failure does not stop the rest.
            try { _handler.Unload(); } catch { }
            try { Marshal.FinalReleaseComObject(_handler); } catch { }
        }
        _handler = null;
        if (_stream is not null)
        {
            // The stream is released only after the handler that reads it has been let go.
            try { Marshal.ReleaseComObject(_stream); } catch { }
            _stream = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Close runs before base.Dispose, so the handler unloads while this control's window still
        // exists.
        Close();
        base.Dispose(disposing);
    }
}
