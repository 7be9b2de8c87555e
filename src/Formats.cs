/*
 * Classifies file names by extension and holds the word tables used to read search queries. Ext
 * takes the lowercase text after the last dot, and For, IsPackage and ExtId all start from it, so
 * its rules decide what every lookup sees. ByExt maps extensions to a Category, PackageExts marks
 * folders handled as single documents, and QueryKinds, QueryExts and QueryExtWords turn bare query
 * words into categories or extensions. ExtId interns each extension as a ushort under a lock it
 * shares with ExistingExtId and ExtName, so ids can be handed out from several threads.
 */
namespace TellaRex;

internal static class Formats
{
    /// <summary>
    /// Each Add splits a space-separated list and assigns every extension through the indexer, so
    /// an extension listed twice would take the category of the later call.
    /// </summary>
    static Dictionary<string, Category> Build()
    {
        var m = new Dictionary<string, Category>(StringComparer.Ordinal);
        void Add(Category c, string list)
        {
            // RemoveEmptyEntries stops a doubled space from adding an empty key. Ext returns ""
            // for names with no extension, and such a key would give all of those names a
            // category.
            foreach (string e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries)) m[e] = c;
        }

        Add(Category.Vector, "ai eps svg svgz cdr emf wmf dxf");
        Add(Category.Raster, "png jpg jpeg jpe jfif tif tiff psd psb heic heif webp gif bmp avif jp2 ico tga exr hdr dng cr2 cr3 nef arw raf orf rw2");
        Add(Category.Pdf, "pdf");
        Add(Category.InDesign, "indd idml indt inx indb");
        Add(Category.Design, "kbtup lift3d afdesign afphoto afpub sketch fig xd");
        Add(Category.Word, "doc docx docm dot dotx rtf rtfd pages odt");
        Add(Category.PowerPoint, "ppt pptx pptm pot potx potm pps ppsx ppam key");
        Add(Category.Excel, "xls xlsx xlsm xlsb xltx csv numbers ods");
        Add(Category.Video, "mp4 mov m4v avi mkv wmv webm mts m2ts mxf mpg mpeg 3gp aep prproj");
        Add(Category.Audio, "mp3 wav aac m4a aif aiff flac ogg opus wma caf");
        Add(Category.Font, "ttf otf ttc woff woff2 dfont");
        Add(Category.Archive, "zip rar 7z tar gz tgz bz2 xz dmg pkg iso");
        Add(Category.App, "app");
        // Less common types: more photo/RAW formats, print interchange, project files of
        // graphics, audio and video programs, installers, e-books, text, 3D and mail.
        Add(Category.Vector, "ait ps cgm odg epsf");
        Add(Category.Raster, "jxl jpf jpx j2k pct pict pcx ppm pgm pbm pnm sgi xcf kra procreate clip pxd pxm apng icns srw pef x3f 3fr iiq erf mef mos nrw sr2 srf dcr kdc");
        Add(Category.InDesign, "indl icml");
        Add(Category.Design, "penlab graffle vsd vsdx drawio ase aco abr atn qxp");
        Add(Category.Word, "dotm odm wpd wps");
        Add(Category.PowerPoint, "odp sldx thmx ppsm");
        Add(Category.Excel, "tsv xltm xla xlam");
        Add(Category.Video, "flv f4v vob ogv m2v mod tod hevc braw r3d drp veg dv divx rm rmvb asf");
        Add(Category.Audio, "amr mid midi aifc ac3 dts ape wv m4b m4r spx mka au gsm aup3 als sesx");
        Add(Category.Font, "fon fnt pfb pfm afm eot otc suit bdf pcf");
        Add(Category.Archive, "zst lz lzma cab sit sitx sea ace arj cpio rpm deb xip sparseimage img toast vhd vhdx vmdk lzh tbz tbz2 txz jar war");
        Add(Category.App, "exe msi apk ipa appx msix appxbundle msixbundle workflow");
        Add(Category.Text, "txt text md markdown json xml yaml yml toml ini cfg conf log html htm xhtml css scss sass less js mjs cjs jsx tsx py rb php pl java kt kts swift m mm c cc cpp cxx h hpp cs go rs scala lua r sql sh bash zsh fish bat cmd ps1 vbs vba bas applescript scpt srt vtt ass sub tex bib plist ipynb");
        Add(Category.Model3D, "obj fbx stl blend glb gltf usdz usd usda usdc 3ds c4d max ma mb skp dwg dae ply step stp iges igs 3mf abc lxo f3d");
        Add(Category.EBook, "epub mobi azw azw3 ibooks fb2 djvu cbz cbr");
        Add(Category.Email, "eml emlx msg mbox olm pst");
        return m;
    }
    /// <summary>
    /// Built once when the class initialises. Keys are lowercase and compared ordinally, which
    /// matches what Ext returns.
    /// </summary>
    public static readonly Dictionary<string, Category> ByExt = Build();

    // Extensions treated as one document (a folder with one of these extensions is a
    // single file, not a folder you descend into).
    public static readonly HashSet<string> PackageExts = new(StringComparer.Ordinal)
    {
        "app", "bundle", "framework", "plugin", "kext", "appex",
        "photoslibrary", "musiclibrary", "fcpbundle", "key", "pages", "numbers", "rtfd",
        "xcodeproj", "xcworkspace", "sparsebundle", "lrlibrary", "imovielibrary", "tvlibrary",
        "logicx", "band", "playground", "scptd", "lpdf", "lightroom", "aplibrary", "photolibrary",
    };

    /// <summary>
    /// Maps a query word to the categories it stands for, and one word may stand for several:
    /// "image" gives both Vector and Raster.
    /// </summary>
    static Dictionary<string, Category[]> BuildKinds()
    {
        var m = new Dictionary<string, Category[]>(StringComparer.Ordinal);
        void Add(Category[] c, string words)
        {
            // All words from one Add call share the same array instance, so changing that array's
            // contents would change the result for each of those words.
            foreach (string w in words.Split(' ')) m[w] = c;
        }
        Add([Category.Vector], "vector vectors");
        Add([Category.Raster], "raster rasters bitmap bitmaps photo photos picture pictures");
        Add([Category.Vector, Category.Raster], "image images graphic graphics");
        Add([Category.Pdf], "pdfs");
        Add([Category.InDesign], "indesign");
        Add([Category.Word], "word");
        Add([Category.PowerPoint], "powerpoint keynote");
        Add([Category.Excel], "excel spreadsheet spreadsheets");
        Add([Category.Video], "video videos movie movies");
        Add([Category.Audio], "audio sound sounds music");
        Add([Category.Font], "font fonts");
        Add([Category.Archive], "archive archives");
        Add([Category.Folder], "folder folders");
        Add([Category.App], "apps");
        Add([Category.Model3D], "3d cad");
        Add([Category.EBook], "ebook ebooks");
        return m;
    }
    public static readonly Dictionary<string, Category[]> QueryKinds = BuildKinds();

    // Extensions a query may name as a bare word, without the dot ("logo ai", "report pdf").
    public static readonly HashSet<string> QueryExts = new(StringComparer.Ordinal)
    {
        "eps", "svg", "cdr", "emf", "png", "jpg", "jpeg", "tif", "tiff", "psd", "psb",
        "heic", "webp", "gif", "bmp", "pdf", "indd", "idml", "kbtup", "afdesign", "sketch",
        "doc", "docx", "rtf", "ppt", "pptx", "potx", "xls", "xlsx", "csv", "mp4", "mov",
        "avi", "mkv", "mp3", "wav", "m4a", "aif", "aiff", "ttf", "otf", "woff", "zip", "rar",
        "dmg", "pkg",
    };

    // Program names people type for the files they make: "illustrator" means .ai,
    // "photoshop" means the PSD itself.
    public static readonly Dictionary<string, string[]> QueryExtWords = new(StringComparer.Ordinal)
    {
        ["illustrator"] = ["ai"],
        ["photoshop"] = ["psd", "psb"],
    };

    // Full current extension (after the last dot), lowercased.
    public static string Ext(string name)
    {
        // Returns "" when there is no dot, when the only dot is the first character, as in
        // ".gitignore", and when the name ends in a dot.
        int i = name.LastIndexOf('.');
        if (i <= 0 || i == name.Length - 1) return "";
        // Trailing text longer than 10 characters is not taken as an extension, so
        // "notes.longdescription" gives "". For "Photo.JPEG" the dot is at index 5 and the result
        // is "jpeg"; "archive.tar.gz" gives only "gz".
        if (name.Length - i - 1 > 10) return "";   // not a real extension
        return name[(i + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// Names with no extension, or with one missing from ByExt, fall back to Category.Other.
    /// </summary>
    public static Category For(string name) =>
        ByExt.TryGetValue(Ext(name), out Category c) ? c : Category.Other;

    public static bool IsPackage(string name) =>
        PackageExts.Contains(Ext(name));

    // Dense ids for extensions: records/results store an ushort, the name is looked up
    // once. Id 0 is "" (no extension / extension count exceeded). Thread-safe because
    // ids may be assigned concurrently.
    static readonly object Lock = new();
    /// <summary>
    /// ExtIds and ExtNames mirror each other: ExtNames[id] holds the extension and ExtIds maps it
    /// back to that id. Both change only inside Lock and together, so they stay in step.
    /// </summary>
    static readonly Dictionary<string, ushort> ExtIds = new(StringComparer.Ordinal) { [""] = 0 };
    static readonly List<string> ExtNames = [""];

    /// <summary>
    /// Each id is the list length before adding, so new extensions get 1, 2, 3 and so on in order
    /// of first sight. An extension seen before always gets its first id back.
    /// </summary>
    public static ushort ExtId(string name)
    {
        string e = Ext(name);
        lock (Lock)
        {
            if (ExtIds.TryGetValue(e, out ushort id)) return id;
            // Once 65535 names are stored, each unseen extension gets 0 and shares it with names
            // that have no extension, and nothing more is added.
            if (ExtNames.Count >= ushort.MaxValue) return 0;
            id = (ushort)ExtNames.Count;
            ExtIds[e] = id;
            ExtNames.Add(e);
            return id;
        }
    }

    // For match-time filters: unknown extension -> no id (never allocate per candidate).
    public static ushort? ExistingExtId(string e)
    {
        // Takes an extension already extracted, not a file name. It returns null for one never
        // seen, so a filter can tell an unknown extension from "", which is id 0.
        lock (Lock) return ExtIds.TryGetValue(e, out ushort id) ? id : null;
    }

    public static string ExtName(ushort id)
    {
        // An id past the end of the list reads as "" instead of throwing.
        lock (Lock) return id < ExtNames.Count ? ExtNames[id] : "";
    }
}
