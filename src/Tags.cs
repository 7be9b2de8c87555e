namespace TellaRex;

// App tags: an item is tagged with an app when it is named for the app, carries one of
// the app's extensions, or sits inside a folder named for the app.
internal static class Tags
{
    public static readonly AppTag[] All = (AppTag[])Enum.GetValues(typeof(AppTag));

    /// <summary>
    /// The result fits a byte only for enum values 0 through 7. A larger value casts to 0, and that
    /// tag would never be set.
    /// </summary>
    public static byte Bit(AppTag a) => (byte)(1 << (int)a);

    /// <summary>
    /// The default arm answers for every value not listed above.
    /// </summary>
    public static string Title(AppTag a) => a switch
    {
        AppTag.Kbtup => "KBTUP",
        AppTag.Lift3D => "Lift 3D",
        AppTag.WhatsApp => "WhatsApp",
        AppTag.Veil => "Veil",
        AppTag.Outlook => "Outlook",
        _ => "Teams",
    };

    // Program names that count as the app's own.
    public static string[] AppNames(AppTag a) => a switch
    {
        AppTag.Kbtup => ["KBTUP"],
        AppTag.Lift3D => ["Lift 3D"],
        AppTag.WhatsApp => ["WhatsApp"],
        AppTag.Veil => ["Veil"],
        AppTag.Outlook => ["Outlook", "Outlook (new)", "Microsoft Outlook", "Outlook (classic)"],
        _ => ["Microsoft Teams", "Teams", "Microsoft Teams (work or school)"],
    };

    /// <summary>
    /// Words are in folded form, since they are matched against folded names. "lift-3d" folds to
    /// "lift 3d", so both spellings are listed.
    /// </summary>
    static string[] Words(AppTag a) => a switch
    {
        AppTag.Kbtup => ["kbtup"],
        AppTag.Lift3D => ["lift 3d", "lift3d"],
        AppTag.WhatsApp => ["whatsapp"],
        AppTag.Veil => ["veil"],
        AppTag.Outlook => ["outlook"],
        _ => ["teams"],
    };

    static string[] Exts(AppTag a) => a switch
    {
        AppTag.Kbtup => ["kbtup"],
        AppTag.Lift3D => ["lift3d"],
        AppTag.Outlook => ["eml", "emlx", "msg", "olm", "pst", "oft", "mbox"],
        _ => [],
    };

    // The categories of the app's own file extensions, each once.
    public static List<Category> OwnCategories(AppTag a)
    {
        var res = new List<Category>();
        // Ordinal sorting makes the order independent of Exts. For Outlook it gives eml, emlx,
        // mbox, msg, oft, olm, pst, hence [Email, Other], since "oft" is not in ByExt.
        foreach (string e in Exts(a).OrderBy(x => x, StringComparer.Ordinal))
        {
            Category c = Formats.ByExt.TryGetValue(e, out Category k) ? k : Category.Other;
            if (!res.Contains(c)) res.Add(c);
        }
        return res;
    }

    /// <summary>
    /// Only these three apps tag items by their enclosing folder.
    /// </summary>
    static bool ByFolder(AppTag a) => a is AppTag.WhatsApp or AppTag.Outlook or AppTag.Teams;

    // Tags an item earns from its name and extension alone.
    public static byte NameTags(string fold, string ext)
    {
        byte b = 0;
        foreach (AppTag a in All)
            if (Exts(a).Contains(ext) || Words(a).Any(w => Fold.ContainsWord(fold, w)))
                b |= Bit(a);
        return b;
    }

    // Tags an item earns from sitting inside a folder named for the app.
    public static byte FolderTags(string fold)
    {
        byte b = 0;
        foreach (AppTag a in All)
            if (ByFolder(a) && Words(a).Any(w => Fold.ContainsWord(fold, w))) b |= Bit(a);
        return b;
    }
}
