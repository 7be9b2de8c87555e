namespace TellaRex;

/// <summary>
///  What the locations UI shows about one indexed location: its settings, connection state,
///  provider and tenant, and the progress of its index.
/// </summary>
sealed class LocationInfo
{
    public bool Enabled, Manual, Connected, Network;
    public int Items, Scanned;
    public bool Scanning;
    public DateTime? LastScan;
    public PlaceKind Kind;
    /// <summary>
    /// These default to empty strings, so they are never null after construction.
    /// </summary>
    public string Path = "", Name = "", Provider = "", Tenant = "";
    public List<string> SharedTops = new();
}
