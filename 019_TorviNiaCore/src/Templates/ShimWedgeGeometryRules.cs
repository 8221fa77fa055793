/*
 * Tracks which geometry rule numbers are current and known: rule 1 alone by default, or a table
 * installed for the current async flow by UseForTests. That table can also supply a mesh transform
 * for Variant, which otherwise returns the mesh unchanged.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class ShimWedgeGeometryRules
{
    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule) => Override.Value is { } table
        ? table.Known.Contains(rule)
        : rule == 1;

    /// <summary>
    /// The known set is sorted before hashing, so the same rules in any order give the same epoch.
    /// </summary>
    public static int Epoch => Override.Value is { } table
        ? HashCode.Combine(table.Current, string.Join(',', table.Known.Order()))
        : 0;

    public static IDisposable UseForTests(
        int current, IReadOnlyList<int> known, Func<int, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // Current is added to the known set, so IsKnown(current) is true even when the list omits
        // it.
        Override.Value = new(current, known.Append(current).ToHashSet(), variant);
        // Disposing restores the previous table, so nested overrides must be disposed innermost
        // first.
        return new Restore(() => Override.Value = before);
    }

    public static CadMeshData Variant(int rule, CadMeshData mesh) => Override.Value?.Variant is { } f
        ? f(rule, mesh)
        : mesh;

    private static readonly AsyncLocal<Table?> Override = new();

    private sealed record Table(
        int Current, IReadOnlySet<int> Known, Func<int, CadMeshData, CadMeshData>? Variant);

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
