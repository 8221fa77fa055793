/*
 * Supplies the current geometry rule, the set of accepted rules and an optional mesh transform,
 * all read from an async-local table. With no table installed, rule 1 is current and the only
 * known rule; UseForTests installs a table until its handle is disposed.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class PictureFrameGeometryRules
{
    private static readonly AsyncLocal<Table?> Override = new();

    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        if (table is null)
        {
            return rule == 1;
        }

        return table.Known.Contains(rule);
    }

    public static int Epoch
    {
        get
        {
            var table = Override.Value;
            if (table is null)
            {
                return 0;
            }

            // Known is sorted before joining, so equal sets give the same value whatever the
            // hash-set order.
            return HashCode.Combine(table.Current, string.Join(',', table.Known.Order()));
        }
    }

    public static IDisposable UseForTests(
        int current,
        IReadOnlyList<int> known,
        Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // Current is appended so it is always known; for example, current 3 with known [1,2] gives
        // {1,2,3}.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        // Disposal puts back the earlier table, so nested uses unwind in reverse order.
        return new Restore(() => Override.Value = before);
    }

    public static CadMeshData Variant(int rule, string role, CadMeshData mesh)
    {
        var variant = Override.Value?.Variant;
        if (variant is null)
        {
            return mesh;
        }

        return variant(rule, role, mesh);
    }

    private sealed record Table(
        int Current,
        IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);

    private sealed class Restore : IDisposable
    {
        private readonly Action _action;

        public Restore(Action action)
        {
            _action = action;
        }

        public void Dispose() => _action();
    }
}
