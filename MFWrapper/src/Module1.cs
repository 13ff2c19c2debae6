using System;

/// <summary>
/// The library's own global helpers; the host's half of Module1 is Media Foundation's.
/// </summary>
internal static partial class Module1
{
    internal static Guid FromGUID(_GUID guid) { return guid; }
}
