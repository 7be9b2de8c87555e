/*
 * Switches starting at sign-in through a string value, named after the program, in the current
 * user's Run key. Set writes the quoted executable path with --background or deletes the value,
 * and ignores any registry failure.
 */
using Microsoft.Win32;

namespace TellaRex;

/// <summary>Start at sign-in: the program's entry in the current user's Run key.</summary>
internal static class Login
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "TellaRex";

    public static bool IsOn
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing key, or a value that isn't a string, reads as off.
                return k?.GetValue(Name) is string;
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) k.SetValue(Name, $"\"{Application.ExecutablePath}\" --background");
            else k.DeleteValue(Name, false);
        }
        catch { }
    }
}
