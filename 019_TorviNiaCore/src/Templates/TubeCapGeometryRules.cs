/*
 * Tracks which geometry rule version tube caps follow. With no override, the current rule is 1,
 * only rule 1 is known, the epoch is 0 and Variant returns the mesh unchanged. UseForTests
 * installs an async-local table that changes all four answers for the current async flow, and
 * disposing its handle puts the previous table back.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 几何规则版本。生产版始终按 rule 1 工作；测试可用
/// async-local 版本表覆盖当前规则、已知规则和网格变体。
/// </summary>
public static class TubeCapGeometryRules
{
    static readonly AsyncLocal<Table?> Override = new();
    sealed record Table(int Current, IReadOnlySet<int> Known, Func<int, CadMeshData, CadMeshData>? Variant);
    sealed class Restore(Action action) : IDisposable { public void Dispose() => action(); }

    public static int Current => Override.Value?.Current ?? 1;
    public static bool IsKnown(int rule) => Override.Value is { } table
        ? table.Known.Contains(rule)
        : rule == 1;
    /// <summary>
    /// The known set is sorted before hashing, so passing the same rules in any order gives the
    /// same value within a process.
    /// </summary>
    public static int Epoch => Override.Value is { } t
        ? HashCode.Combine(t.Current, string.Join(',', t.Known.Order()))
        : 0;
    public static IDisposable UseForTests(
        int current,
        IReadOnlyList<int> known,
        Func<int, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // The current rule is always added to Known, so current 3 with known [1] yields {1, 3},
        // and IsKnown(3) is true.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        // Each handle restores the table it replaced, so nested scopes unwind correctly only when
        // disposed in reverse order.
        return new Restore(() => Override.Value = before);
    }
    public static CadMeshData Variant(int rule, CadMeshData mesh) =>
        Override.Value?.Variant?.Invoke(rule, mesh) ?? mesh;
}

public sealed record TubeCapIdentityState(
    string State, int Rule, string? Reason, bool StructureInvalid,
    string? Saved, string? Rebuilt, string? Current)
{
    public bool Ready => State == "normal";
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;
    /// <summary>
    /// False when both Saved and Current are null, because Saved must be non-null.
    /// </summary>
    public bool SameSignature => Saved is not null && Saved == Current;
}
