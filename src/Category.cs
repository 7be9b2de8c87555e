/*
 * Nineteen byte-backed values numbered zero to eighteen, so reordering changes the numbers they
 * hold.
 */
namespace TellaRex;

internal enum Category : byte
{
    Folder, Vector, Raster, Pdf, InDesign, Design, Word, PowerPoint, Excel,
    Video, Audio, Font, Archive, Other, App, Text, Model3D, EBook, Email
}
