/*
 * Describes changed keys, their dependencies and a manufacturing flag.
 */
using System.Collections.Immutable;

namespace TorviNia.Core.Templates;

public sealed record SplitCollarChangeSet(
    IReadOnlyList<string> Keys,
    IReadOnlySet<string> Dependencies,
    bool Manufacturing)
{
    public bool Any => Keys.Count > 0;
    public bool NonManufacturingOnly => Any && !Manufacturing;
    /// <summary>
    /// With keys present but no dependencies, All returns true, so the set still counts as
    /// view-only.
    /// </summary>
    public bool ViewOnly => Any && Dependencies.All(d => d == "view");
}
