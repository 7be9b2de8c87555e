namespace TellaRex;

/// <summary>One filter of the dropdown: recent folders, logos, a kind or an app tag. Equal by value.</summary>
internal readonly record struct Chip(ChipKind Kind, Category Category = default, AppTag Tag = default)
{
    public static readonly Chip Recent = new(ChipKind.Recent);
    public static readonly Chip Logos = new(ChipKind.Logos);
    public static Chip Of(Category c) => new(ChipKind.Cat, c);
    public static Chip Of(AppTag t) => new(ChipKind.Tag, Tag: t);
}

/// <summary>
/// What was typed, folded: the words a name must contain, and the words that name a kind
/// ("photos"), an extension ("pdf", "svg") or a program ("illustrator") and so narrow the search.
/// </summary>
internal sealed class ParsedQuery
{
    public List<string> Tokens { get; } = new();
    public List<string> Exts { get; } = new();
    public List<Category> Cats { get; } = new();
    /// The kind and extension words as they are shown ("SVG", "Raster").
    public List<string> FilterWords { get; } = new();
    /// A word of the query names a logo ("logo", "brand", "شعار").
    public bool LogoWord { get; private set; }

    public bool IsEmpty => Tokens.Count == 0 && Exts.Count == 0 && Cats.Count == 0;

    public static ParsedQuery Parse(string text)
    {
        var q = new ParsedQuery();
        foreach (string w in Fold.Of(text).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Formats.QueryKinds.TryGetValue(w, out var cats))
            {
                foreach (var c in cats.Where(c => !q.Cats.Contains(c))) { q.Cats.Add(c); q.FilterWords.Add(Cat.Title(c)); }
            }
            else if (Formats.QueryExts.Contains(w)) AddExt(q, w);
            else if (Formats.QueryExtWords.TryGetValue(w, out var exts)) foreach (string e in exts) AddExt(q, e);
            else
            {
                string t = Singular(w);
                q.LogoWord |= Fold.HasLogoWord(t);
                q.Tokens.Add(t);
            }
        }
        return q;
    }

    static void AddExt(ParsedQuery q, string e)
    {
        if (q.Exts.Contains(e)) return;
        q.Exts.Add(e);
        q.FilterWords.Add(e.ToUpperInvariant());
    }

    /// An English plural loses its ending ("logos" → "logo", "sketches" → "sketch"), so the
    /// singular in a name matches too; what is left is always the start of the word typed.
    static string Singular(string w)
    {
        if (w.Length <= 3 || !w.All(c => c is >= 'a' and <= 'z') || !w.EndsWith("s") || w.EndsWith("ss")) return w;
        foreach (string end in new[] { "ches", "shes", "xes", "sses" })
            if (w.EndsWith(end)) return w[..^2];
        return w[..^1];
    }
}
