namespace System.Runtime.CompilerServices;

/// Lets records and init accessors compile for .NET Framework 4.8, which lacks this type.
internal static class IsExternalInit { }
