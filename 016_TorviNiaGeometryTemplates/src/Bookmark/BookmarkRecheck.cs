using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Result of comparing re-detected candidates with recorded ones.</summary>
public sealed record BookmarkRecheck(
    IReadOnlyList<string> Codes,
    IReadOnlyList<string> NativeCodes,
    string Heads,
    string Why,
    bool BodyConsistent)
{
    /// <summary>Note shown when the body is consistent; empty otherwise.</summary>
    public string ConsistentNote => BodyConsistent ? BookmarkStatusText.T("bms.recheck.same") : "";
}
