/*
 * Declares four user32 calls: letting a given process set the foreground window, testing whether a
 * window is minimised, changing its show state and bringing it forward.
 */
using System;
using System.Runtime.InteropServices;

namespace Valnovik.Common;

internal static class ValnovikNative
{
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
}
