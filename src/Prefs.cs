using System.Text.Json;

namespace TellaRex;

internal sealed class RootConfig
{
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// Added by the user in Settings, so it can be removed there.
    public bool Manual { get; set; }
}

internal sealed class Settings
{
    public string Lang { get; set; } = "en";
    public string Sort { get; set; } = "modified";
    public string? Scope { get; set; } = "all";
    public List<RootConfig> Roots { get; set; } = new();
    public bool LoginAsked { get; set; }
    public bool TrackExplorer { get; set; } = true;
    public bool ExplorerCtrlF { get; set; } = true;
    public string Hotkey { get; set; } = "";
}

/// <summary>The settings, kept as JSON in the data folder.</summary>
internal static class Prefs
{
    public static Settings S = new();

    /// Set by the self-test: nothing it changes reaches the disk.
    public static bool NoSave;

    /// KBF_SUPPORT when set, else TellaRex in the user's local app data. Read each time.
    public static string DataDir
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("KBF_SUPPORT");
            if (string.IsNullOrEmpty(d))
                d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TellaRex");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    static string FilePath => Path.Combine(DataDir, "settings.json");

    public static void Load()
    {
        try { S = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { S = new(); }
    }

    public static void Save()
    {
        if (NoSave) return;
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(S, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
