using System;

namespace Valnovik.Common;

public static class ShellLink
{
    /// <summary>The target of a .lnk shortcut, read through WScript.Shell; null when it has none.</summary>
    public static string? TargetOf(string path)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return null;
        dynamic shell = Activator.CreateInstance(t)!;
        string target = shell.CreateShortcut(path).TargetPath;
        return string.IsNullOrEmpty(target) ? null : target;
    }
}
