using TorviNia.AiServer.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace TorviNia.Core.Templates;

/// <summary>Authoring result of a changed shape. A class shape may affect only to its
/// recipients; a manufacturing shape stales the feature-owned geometry too. The empty
/// value means either immediate validation (dimensions) or a no-op choice.</summary>
public sealed record NapkinRingChangeSet(
    IReadOnlyList<string> Keys,
    IReadOnlySet<string> Dependencies,
    bool Manufacturing)
{
    /// <summary>
    /// Empty Keys means no change at all, even when Dependencies is non-empty or Manufacturing is
    /// set.
    /// </summary>
    public bool Any => Keys.Count > 0;
    public bool NonManufacturingOnly => Any && !Manufacturing;
}

/// <summary>Process rule table compiled into the checked binary. Only a test overrides it
/// temporarily; production has no environment switch and no runtime file.</summary>
public static class NapkinRingGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();

    /// <summary>
    /// Without a test override the active rule is always 1.
    /// </summary>
    public static int Current => Override.Value?.Current ?? 1;
    /// <summary>
    /// Each test table decides membership for itself; otherwise 1 is the only known rule.
    /// </summary>
    public static bool IsKnown(int rule) => Override.Value is { } table
        ? table.Known.Contains(rule)
        : rule == 1;

    /// <summary>Cache-key projection of the active compiled table (the single
    /// <see cref="NapkinRingGeometryRules"/> seam): a test-only seeded override invalidates
    /// the memo while the checked table avoids per-request set sorting.</summary>
    public static int Epoch => Override.Value is { } table
        ? HashCode.Combine(table.Current, string.Join(',', table.Known.Order()))
        : 0;

    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // The current rule is always added to the known set, so a test cannot make its own current
        // rule unknown.
        Override.Value = new Table(current, known.Append(current).ToHashSet());
        // Restoring the previous value rather than clearing lets nested overrides unwind in order;
        // disposal order must mirror creation.
        return new Restore(() => Override.Value = before);
    }

    private sealed record Table(int Current, IReadOnlySet<int> Known);
    private sealed class Restore(Action action) : IDisposable { public void Dispose() => action(); }
}
