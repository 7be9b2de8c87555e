namespace TellaRex;

/// <summary>Opens and closes the search panel and the settings window from the tray icon.</summary>
internal static class Host
{
    public static HostForm Form = null!;
    static SettingsForm? _settings;

    static SearchPanel Panel => SearchModel.Panel;

    /// <summary>Opens the panel for the window the user was last in, if that is an Explorer window.</summary>
    public static void ShowPanel()
    {
        var hwnd = Form.LastOther;
        // If the last window is not Explorer, 0 is passed instead of its handle.
        Panel.ShowPanel(Explorer.IsExplorer(hwnd) ? hwnd : 0);
    }
    /// <summary>Tray icon click or double-click (see <see cref="ShowPanel"/>).</summary>
    public static void TogglePanel()
    {
        // A panel that is visible but not focused goes through ShowPanel again rather than being
        // hidden.
        if (Panel.Visible && System.Windows.Forms.Form.ActiveForm == Panel) { Panel.HidePanel(); return; }
        ShowPanel();
    }
    public static void ShowForExplorer() => ShowPanel();

    public static void OpenSettings()
    {
        Panel.KeepOpen = false;
        Panel.Hide();
        if (_settings == null || _settings.IsDisposed) _settings = new SettingsForm();
        _settings.Show();
        _settings.Activate();
    }

    public static void ToggleLanguage()
    {
        Prefs.S.Lang = L.Ar ? "en" : "ar";
        Prefs.Save();
        L.Init(Prefs.S.Lang);
        IndexStore.Publish();
        FolderTracker.Recompute();
        Panel.ApplyLanguage();
        SearchModel.Shared.RebuildNav(false);
        if (!SearchModel.Shared.IsHome) SearchModel.Shared.Schedule(0, false);
        // A visible settings window is recreated at its old bounds so it shows the new language.
        if (_settings is { IsDisposed: false, Visible: true })
        {
            var b = _settings.Bounds;
            _settings.Close();
            _settings = new();
            _settings.Show();
            _settings.Bounds = b;
        }
    }
}
