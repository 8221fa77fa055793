namespace TorviNia.Core.Templates;

/// <summary>What changed and which occurrences must be visited to notice.</summary>
public sealed record BookmarkChangeSet(
    IReadOnlyList<string> Keys,
    IReadOnlySet<string> Dependencies,
    bool Manufacturing)
{
    public bool Any => Keys.Count > 0;
    /// <summary>
    /// True only when something changed and none of it touches manufacturing.
    /// </summary>
    public bool NonManufacturingOnly => Any && !Manufacturing;
}
