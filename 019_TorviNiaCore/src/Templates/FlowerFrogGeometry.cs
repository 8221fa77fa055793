using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Current and known FLOWER_FROG geometry rules, with an override table for tests.
/// </summary>
public static class FlowerFrogGeometryRules
{
    /// <summary>
    /// AsyncLocal keeps an override visible only to the async flow that set it, so parallel tests
    /// do not see each other's rules.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();

    /// <summary>
    /// Without an override the current rule is 1 and it is the only known rule.
    /// </summary>
    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        return table?.Known.Contains(rule) ?? rule == 1;
    }

    /// <summary>
    /// Zero means no override; otherwise the value changes whenever the current or known rules
    /// change, since the known set is sorted before hashing.
    /// </summary>
    public static int Epoch
    {
        get
        {
            var table = Override.Value;
            return table is null ? 0 : HashCode.Combine(
                table.Current,
                string.Join(',', table.Known.Order()));
        }
    }

    public static IDisposable UseForTests(
        int current,
        IReadOnlyList<int> known,
        Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // The current rule is always added to the known set, so it counts as known even when the
        // list omits it.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        // Disposing restores the previous override, so nested uses must be disposed in reverse
        // order.
        return new Restore(() => Override.Value = before);
    }

    /// <summary>Returns a test-only real geometry changed at one identified assembly site.</summary>
    /// <remarks>The table is isolated by AsyncLocal and the returned object is the original mesh outside that context.</remarks>
    public static CadMeshData Variant(int rule, string role, CadMeshData mesh) =>
        Override.Value?.Variant?.Invoke(rule, role, mesh) ?? mesh;

    private sealed record Table(
        int Current,
        IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>Saved, rebuilt and current signatures of a FLOWER_FROG identity check.</summary>
public sealed record FlowerFrogIdentityState(
    string State,
    int Rule,
    string? Reason,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string>? Current)
{
    public bool Ready => State == "normal";
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>Whether the saved and current signatures agree for the given role.</summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved &&
        Current?.GetValueOrDefault(role) == saved;
}
