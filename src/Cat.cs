/*
 * Maps each Category to a display label, a tile color, an optional short label painted on tiles,
 * and two flags: whether the kind counts as graphic and whether it wants a thumbnail. Any category
 * a switch does not list falls back to "Other" and a neutral gray.
 */
namespace TellaRex;

internal static class Cat
{
    public static string En(Category c) => c switch
    {
        Category.Folder => "Folders",
        Category.Vector => "Vector",
        Category.Raster => "Raster",
        Category.Pdf => "PDF",
        Category.InDesign => "InDesign",
        Category.Design => "Design files",
        Category.Word => "Word",
        Category.PowerPoint => "PowerPoint",
        Category.Excel => "Excel",
        Category.Video => "Video",
        Category.Audio => "Audio",
        Category.Font => "Fonts",
        Category.Archive => "Archives",
        Category.App => "Apps",
        Category.Text => "Text & Code",
        Category.Model3D => "3D & CAD",
        Category.EBook => "eBooks",
        Category.Email => "Email",
        _ => "Other",
    };
    /// <summary>
    /// The English label from En is the argument passed to L.T, so editing a label in En also
    /// changes what L.T receives.
    /// </summary>
    public static string Title(Category c) => L.T(En(c));

    /// <summary>
    /// Channels are given as fractions and truncated, not rounded: 0.16 * 255 = 40.8 becomes 40.
    /// The full System.Drawing qualifier is needed because inside this class the bare name Color
    /// also resolves to the Color method.
    /// </summary>
    static Color Rgb(double r, double g, double b) => System.Drawing.Color.FromArgb(
        (int)(r * 255), (int)(g * 255), (int)(b * 255));

    public static Color Color(Category c) => c switch
    {
        Category.Folder => Rgb(0.16, 0.56, 0.86),
        Category.Vector => Rgb(0.12, 0.62, 0.36),
        Category.Raster => Rgb(0.20, 0.42, 0.90),
        Category.Pdf => Rgb(0.86, 0.20, 0.20),
        Category.InDesign => Rgb(0.84, 0.18, 0.47),
        Category.Design => Rgb(0.52, 0.32, 0.86),
        Category.Word => Rgb(0.16, 0.36, 0.70),
        Category.PowerPoint => Rgb(0.85, 0.40, 0.16),
        Category.Excel => Rgb(0.10, 0.48, 0.27),
        Category.Video => Rgb(0.55, 0.27, 0.70),
        Category.Audio => Rgb(0.80, 0.30, 0.55),
        Category.Font => Rgb(0.42, 0.42, 0.46),
        Category.Archive => Rgb(0.55, 0.42, 0.27),
        Category.App => Rgb(0.30, 0.45, 0.95),
        Category.Text => Rgb(0.33, 0.45, 0.56),
        Category.Model3D => Rgb(0.93, 0.53, 0.13),
        Category.EBook => Rgb(0.70, 0.45, 0.20),
        Category.Email => Rgb(0.10, 0.60, 0.75),
        _ => Rgb(0.45, 0.45, 0.48),
    };

    public static readonly Color LogoColor = Rgb(0.93, 0.55, 0.10);
    public static readonly Color TagColor = Rgb(0.36, 0.42, 0.55);

    /// <summary>
    /// Only these four kinds count as graphic, and WantsThumb builds on this set.
    /// </summary>
    public static bool IsGraphic(Category c) =>
        c is Category.Vector or Category.Raster or Category.Pdf or Category.Design;

    // Short type label painted on the tile.
    public static string? Tick(Category c) => c switch
    {
        Category.Vector => L.T("Vector "),
        Category.Raster => L.T("Raster "),
        Category.Pdf => "PDF",
        _ => null,
    };

    /// <summary>
    /// Thumbnails are wanted for the graphic kinds plus InDesign, PowerPoint, Video, 3D and eBook
    /// files, and every other category returns false.
    /// </summary>
    public static bool WantsThumb(Category c) => IsGraphic(c) || c is Category.InDesign
        or Category.PowerPoint or Category.Video or Category.Model3D or Category.EBook;
}
