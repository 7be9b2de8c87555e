using System.Drawing;
using System.Reflection;

namespace Valnovik.Common;

public static class AppIcon
{
    /// <summary>The program's own icon (its app.ico resource), else the system's application icon.</summary>
    public static Icon ForWindow()
    {
        try
        {
            using var s = Assembly.GetEntryAssembly()?.GetManifestResourceStream("app.ico");
            if (s != null) return new Icon(s);
        }
        catch { }
        return SystemIcons.Application;
    }
}
