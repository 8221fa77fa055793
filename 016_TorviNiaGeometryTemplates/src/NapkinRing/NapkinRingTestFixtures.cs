namespace TorviNia.Geometry.Templates.NapkinRing;

using System.Threading;

using TorviNia.Core.Models;

/// <summary>
/// Test seam: injects triangle soup into the napkin ring geometry cache and
/// scopes repair overrides, so the mesh repair can be exercised without a real
/// self-intersecting STL.
/// </summary>
public static class NapkinRingTestFixtures
{
    /// <summary>Strategy override for the current async flow.</summary>
    private static readonly AsyncLocal<int?> RuleValue = new();

    /// <summary>Edge-budget override for the current async flow.</summary>
    private static readonly AsyncLocal<int?> BudgetValue = new();

    /// <summary>If set, one member of the baseline components is dropped.</summary>
    private static readonly AsyncLocal<bool> DropValue = new();

    /// <summary>Message to throw inside the guarded section of a rule evaluation, or null.</summary>
    private static readonly AsyncLocal<string?> ThrowMessage = new();

    /// <summary>True while any override, including a mutated cache mesh, is active.</summary>
    public static bool HasOverride
        => RuleValue.Value is not null || BudgetValue.Value is not null
            || DropValue.Value || ThrowMessage.Value is not null
            || NapkinRingGeometryCache.HasTestOverride;

    /// <summary>Strategy override currently active, or null for the production default.</summary>
    public static int? Rule => RuleValue.Value;

    /// <summary>Edge-budget override currently active, or null for the default.</summary>
    public static int? EdgeBudget => BudgetValue.Value;

    /// <summary>True while the member drop fixture is active.</summary>
    public static bool MemberDropped => DropValue.Value;

    /// <summary>Snapshot-key fragment for the active overrides; "-" marks each unset one.</summary>
    public static string Key =>
        $"fx:{RuleValue.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"},"
        + $"{BudgetValue.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"},"
        + $"{(DropValue.Value ? "drop" : "-")},"
        + $"{(NapkinRingGeometryCache.HasTestOverride ? "mesh" : "-")}";

    /// <summary>
    /// Scopes a strategy override to the current async flow; dispose the result to return to the
    /// previous rule.
    /// </summary>
    public static IDisposable UseRule(int rule)
    {
        // The previous value is captured so nested scopes restore the outer override on dispose
        // rather than clearing it.
        var before = RuleValue.Value;
        RuleValue.Value = rule;
        return new Restore(() => RuleValue.Value = before);
    }

    /// <summary>
    /// Removes the last <paramref name="count"/> triangles of the cached mesh.
    /// </summary>
    public static IDisposable DropTriangles(int count = 3)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        return NapkinRingGeometryCache.MutateForTests(m =>
        {
            // Each triangle takes three indices, so count triangles drop 3 * count entries;
            // clamping at zero leaves an empty index list when count exceeds the triangle total.
            var keep = Math.Max(0, m.TriangleIndices.Length - 3 * count);
            return new CadMeshData(m.Vertices.ToArray(), m.TriangleIndices[..keep]);
        });
    }

    /// <summary>
    /// Duplicates the whole body <paramref name="dx"/> in X: same vertices again
    /// and the same triangles, with indices shifted by the vertex count. A second
    /// component that shares no vertex with the first.
    /// </summary>
    public static IDisposable DuplicateBody(double dx = 500.0)
        => NapkinRingGeometryCache.MutateForTests(m =>
        {
            // The copied vertices sit after the originals, so every copied index is shifted by the
            // original vertex count n to point at its own copy.
            var n = m.Vertices.Length;
            var vertices = m.Vertices
                .Concat(m.Vertices.Select(v => new CadMeshVertex(
                    new CadVector3(v.Position.X + dx, v.Position.Y, v.Position.Z),
                    v.Normal, default)))
                .ToArray();
            var triangles = m.TriangleIndices
                .Concat(m.TriangleIndices.Select(i => i + n))
                .ToArray();
            return new CadMeshData(vertices, triangles);
        });

    /// <summary>
    /// Establishes the repair edge budget for the duration, so tests can reach
    /// the main repair or the budget abort path without a large fixture.
    /// </summary>
    public static IDisposable UseEdgeBudget(int budget)
    {
        // Zero is allowed as a budget, so the abort path can be reached with no edges at all.
        ArgumentOutOfRangeException.ThrowIfNegative(budget);
        var before = BudgetValue.Value;
        BudgetValue.Value = budget;
        return new Restore(() => BudgetValue.Value = before);
    }

    /// <summary>
    /// Removes one member of the baseline components for the duration.
    /// </summary>
    public static IDisposable DropMember()
    {
        // Setting true again inside an existing scope is harmless; the captured value puts back
        // the outer state.
        var before = DropValue.Value;
        DropValue.Value = true;
        return new Restore(() => DropValue.Value = before);
    }

    /// <summary>
    /// Raises <paramref name="message"/> from inside the guarded section of the
    /// repair, so the failure fallback can be exercised.
    /// </summary>
    public static IDisposable ThrowInEvaluation(string message)
    {
        // Null is rejected because a null message would read as "no failure armed" in
        // ThrowIfRequested.
        ArgumentNullException.ThrowIfNull(message);
        var before = ThrowMessage.Value;
        ThrowMessage.Value = message;
        return new Restore(() => ThrowMessage.Value = before);
    }

    /// <summary>Raises the scoped evaluation failure, if one is armed.</summary>
    internal static void ThrowIfRequested()
    {
        // Only throws while a ThrowInEvaluation scope is active in this async flow.
        if (ThrowMessage.Value is { } message)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Runs the captured restore action on every Dispose call, with no guard against a second call.
    /// </summary>
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
