using Microsoft.Win32;

namespace TellaRex;

/// <summary>The light and dark look. It follows the system's app theme and accent colour
/// (read from the registry once, until <see cref="ForgetAccent"/>).</summary>
internal static class Look
{
    /// Dark whatever the system says (the self-test's dark screenshots).
    public static bool ForceDark;

    static bool? _dark;
    static Color? _accent;

    public static bool Dark => ForceDark || (_dark ??= Valnovik.Common.ValnovikTheme.SystemDark);

    public static Color Back => Dark ? Color.FromArgb(32, 32, 32) : Color.FromArgb(249, 249, 249);
    public static Color Text => Dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(26, 26, 26);
    public static Color Dim => Dark ? Color.FromArgb(160, 160, 160) : Color.FromArgb(105, 105, 105);
    public static Color Field => Dark ? Color.FromArgb(45, 45, 45) : Color.White;

    /// The system's accent colour (DWM keeps it as 0xAABBGGRR).
    public static Color Accent => _accent ??= ReadAccent();

    static Color ReadAccent()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            if (k?.GetValue("AccentColor") is int v)
                return Color.FromArgb(v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
        }
        catch { }
        return Color.FromArgb(0, 103, 192);
    }

    /// The system's settings changed: read the theme and the accent again.
    public static void ForgetAccent() { _accent = null; _dark = null; }

    /// A font of <paramref name="size"/> pixels; weight 600 and above is bold.
    public static Font Px(double size, int weight) =>
        new("Segoe UI", (float)size, weight >= 600 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    /// The look's colours on a form and everything in it.
    public static void Style(Control c)
    {
        c.BackColor = c is TextBox or ComboBox or ListBox or ListView ? Field : Back;
        if (c.ForeColor != Dim && c.ForeColor != Color.DarkOrange) c.ForeColor = Text;
        if (c is Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Dim; }
        foreach (Control child in c.Controls) Style(child);
    }

    public static ContextMenuStrip Menu() => new() { BackColor = Back, ForeColor = Text, ShowImageMargin = true };

    public static ToolStripMenuItem Item(string text, Action? action, bool enabled = true)
    {
        var it = new ToolStripMenuItem(text) { Enabled = enabled, ForeColor = Text };
        if (action != null) it.Click += (_, _) => action();
        return it;
    }
}
