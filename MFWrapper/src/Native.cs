using System;

/// <summary>
/// The library's own global helpers; the host's half of Native is Media Foundation's.
/// </summary>
internal static partial class Native
{
    internal static Guid FromGUID(_GUID guid) { return guid; }
}
