/*
 * Four values numbered from zero, so a default or unset SortKey is Modified.
 */
namespace TellaRex;

internal enum SortKey { Modified, Created, Added, Name }
