namespace TellaRex;

/// Every sort the results can be in, and the titles offered for them.
internal static class Sorts
{
    public static readonly SortKey[] All =
        [SortKey.Modified, SortKey.Created, SortKey.Added, SortKey.Name];

    /// <summary>
    /// Name and any unlisted key take the default arm.
    /// </summary>
    public static string Title(SortKey k) => L.T(k switch
    {
        SortKey.Modified => "Date Modified",
        SortKey.Created => "Date Created",
        SortKey.Added => "Date Added",
        _ => "Name"
    });

    public static string Short(SortKey k) => L.T(k switch
    {
        SortKey.Modified => "Newest modified",
        SortKey.Created => "Newest created",
        SortKey.Added => "Newest added",
        _ => "Name A–Z"
    });

    /// Stored as lowercase strings ("name"/"modified"/"created"/"added"); anything else
    /// reads as modified.
    public static SortKey Parse(string s) => s switch
    {
        "created" => SortKey.Created,
        "added" => SortKey.Added,
        "name" => SortKey.Name,
        _ => SortKey.Modified
    };

    /// <summary>
    /// Round-trips with Parse only while member names match its strings, e.g. Created saves as
    /// "created"; a renamed member reads back as modified.
    /// </summary>
    public static string Save(SortKey k) => k.ToString().ToLowerInvariant();
}
