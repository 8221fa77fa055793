/*
 * Holds an async-flow-local rule table that defaults to rule 1 with no mesh variant; disposing the
 * UseForTests handle restores the previous table, so nested overrides unwind innermost first.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Generator/tool rule API kept outside CadMeshData.</summary>
public static class PlanterGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();
    public static int Current => Override.Value?.Current ?? 1;
    public static bool IsKnown(int rule) =>
        Override.Value is { } oldest ? oldest.Known.Contains(rule) : rule == 1;
    /// <summary>
    /// Sorting Known makes the value independent of set order; 0 means no override is active.
    /// </summary>
    public static int Epoch => Override.Value is { } current
        ? HashCode.Combine(current.Current, string.Join(',', current.Known.Order()))
        : 0;

    public static IDisposable UseForTests(int current,
        IReadOnlyList<int> known,
        Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // Current is appended so it is always known, and the set collapses any duplicates.
        Override.Value = new(current, known.Append(current).ToHashSet(), variant);
        return new Restore(() => Override.Value = before);
    }

    /// <summary>
    /// Without a variant, the mesh is returned unchanged.
    /// </summary>
    public static CadMeshData Variant(int rule, string role, CadMeshData mesh) =>
        Override.Value?.Variant is { } variant ? variant(rule, role, mesh) : mesh;

    private sealed record Table(int Current,
        IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);
    private sealed class Restore(Action action) : IDisposable
    { public void Dispose() => action(); }
}
