/*
 * Seven int-backed values numbered from zero, so reordering changes each value's number.
 */
namespace TellaRex;

internal enum PlaceKind { Pc, Apps, OneDrive, SharedLib, Cloud, Drive, Server }
