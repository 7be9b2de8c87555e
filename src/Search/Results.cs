namespace TellaRex;

/// <summary>The slice of one location a scope searches: all of it, or its top folders
/// named in <see cref="Names"/> (<see cref="Keep"/>) or all but those.</summary>
internal sealed class RootFilter
{
    public bool All { get; private init; }
    public bool Keep { get; private init; }
    public HashSet<string> Names { get; private init; } = new(StringComparer.OrdinalIgnoreCase);

    public static readonly RootFilter Everything = new() { All = true };
    public static RootFilter Only(IEnumerable<string> names) => new() { Keep = true, Names = new(names, StringComparer.OrdinalIgnoreCase) };
    public static RootFilter Except(IEnumerable<string> names) => new() { Keep = false, Names = new(names, StringComparer.OrdinalIgnoreCase) };
}

internal sealed class SearchRequest
{
    public ParsedQuery Query { get; set; } = ParsedQuery.Parse("");
    public HashSet<Chip> Chips { get; set; } = new();
    public SortKey Sort { get; set; }
    /// A folder the search stays inside (the File Explorer scope); null for none.
    public string? Scope { get; set; }
    public Dictionary<string, (int, double)> FolderScores { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// Location path → what of it is searched; null searches every location whole.
    public Dictionary<string, RootFilter>? Roots { get; set; }
}

internal sealed class SearchResult
{
    public List<ResultSection> Sections { get; init; } = new();
    public Dictionary<Chip, int> Counts { get; init; } = new();
    public int Total { get; init; }
    public ParsedQuery Query { get; init; } = ParsedQuery.Parse("");
    public bool Expanded { get; init; }
    public bool Browse { get; init; }
    public int Millis { get; init; }
}

/// <summary>One kind's results; no kind is the recent-folders section that leads.</summary>
internal sealed class ResultSection
{
    public Category? Cat { get; init; }
    public List<ResultItem> Items { get; init; } = new();
    public int Total { get; init; }
    public string Id => Cat?.ToString() ?? "Recent";
    /// The filter that shows the whole section.
    public Chip Chip => Cat is { } c ? Chip.Of(c) : Chip.Recent;
}

internal sealed class ResultItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsDir { get; init; }
    public Category Cat { get; init; }
    public string Ext { get; init; } = "";
    public long Size { get; init; }
    public double Modified { get; init; }
    public double Created { get; init; }
    public double Added { get; init; }
    public bool IsLogo { get; init; }
    /// The location's name, and the trail of folders from it.
    public string Location { get; init; } = "";
    public string Crumbs { get; init; } = "";
    public string Folder { get; init; } = "";
    public bool Connected { get; init; }
    /// The full paths of the same file on other places.
    public List<string> Copies { get; init; } = new();
    public int Visits { get; init; }
    public bool InRecent { get; init; }

    public string Path => Id;
    public bool IsApp => Id.StartsWith(IndexStore.AppsPath, StringComparison.OrdinalIgnoreCase);
}
