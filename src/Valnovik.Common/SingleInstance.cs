/*
 * Keeps one instance per product running in the current session, using a named mutex plus two
 * named auto-reset events that other processes set to ask the owner to come forward or to quit.
 * Claim takes the mutex without waiting. A process that loses sets the show event and gets null.
 * The owner then calls BringForwardOnRequest, which registers thread-pool waits that pass each
 * signal to the form's UI thread. IsRunning and AskToQuit open the mutex by name and release it
 * again if they acquire it. Dispose unregisters the waits and releases the mutex so another
 * process can claim it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Valnovik.Common;

public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _quit;
    private RegisteredWaitHandle? _showWait;
    private RegisteredWaitHandle? _quitWait;
    private bool _disposed;

    private SingleInstance(ProductInfo product, Mutex mutex)
    {
        _mutex = mutex;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName(product));
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(product));
    }

    // Null means another instance already owns it, and it has just been asked to reveal itself.
    public static SingleInstance? Claim(ProductInfo product)
    {
        var mutex = new Mutex(false, MutexName(product));
        bool owned;
        // An abandoned mutex means the previous owner exited without releasing it; the wait still
        // grants ownership, so it counts as claimed.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (owned) return new SingleInstance(product, mutex);

        mutex.Dispose();
        Signal(ShowName(product), allowForeground: true);
        return null;
    }

    // `show` defaults to restoring the form; `quit` defaults to ending the application.
    public void BringForwardOnRequest(Form form, Action? show = null, Action? quit = null)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SingleInstance));
        // Dropping earlier registrations makes a repeated call replace the handlers instead of
        // adding a second pair.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);
        // Passing false for execute-once keeps the wait armed, and because the event is
        // auto-reset, each Set runs the handler once.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => OnUi(form, show ?? (() => Restore(form))), null, Timeout.Infinite, false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) => OnUi(form, quit ?? Application.Exit), null, Timeout.Infinite, false);
    }

    // True while another process owns the instance.
    public static bool IsRunning(ProductInfo product)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var m)) return false;
        using (m)
        {
            // A failed zero wait means another process holds it; a success means this process
            // briefly took it and must release it, or it would look held.
            try { if (!m.WaitOne(0)) return true; }
            catch (AbandonedMutexException) { }
            m.ReleaseMutex();
            return false;
        }
    }

    // Asks a running owner to let go and waits for it to do so. True means the instance
    // is free, or was never running in the first place.
    public static bool AskToQuit(ProductInfo product, TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(MutexName(product), out var m)) return true;
        using (m)
        {
            Signal(QuitName(product), allowForeground: true);
            bool gone;
            // Acquiring the mutex within the timeout shows the owner released it, for example by
            // disposing after handling quit.
            try { gone = m.WaitOne(timeout); }
            catch (AbandonedMutexException) { gone = true; }
            if (gone) m.ReleaseMutex();
            return gone;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);
        _show.Dispose();
        _quit.Dispose();
        // ReleaseMutex throws when the calling thread does not own the mutex; ignoring that still
        // lets the handle be disposed.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }

    /// <summary>
    /// The Local\ prefix scopes every name to the current session.
    /// </summary>
    private static string MutexName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Running";
    private static string ShowName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Show";
    private static string QuitName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Quit";

    private static void Signal(string name, bool allowForeground)
    {
        if (allowForeground) ValnovikNative.AllowSetForegroundWindow(-1);
        // When no owner has created the event, the signal is silently skipped.
        if (EventWaitHandle.TryOpenExisting(name, out var e)) using (e) e.Set();
    }

    private static void OnUi(Form form, Action action)
    {
        // BeginInvoke needs a live handle; if the form is torn down during the call, the request
        // is dropped.
        try { if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private static void Restore(Form form)
    {
        if (form.IsDisposed) return;
        if (!form.Visible) form.Show();
        if (form.WindowState == FormWindowState.Minimized || ValnovikNative.IsIconic(form.Handle))
            ValnovikNative.ShowWindow(form.Handle, 9); // SW_RESTORE
        form.Activate();
        ValnovikNative.SetForegroundWindow(form.Handle);
    }
}
