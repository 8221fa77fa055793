using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Deterministic geometry-rule selection. Rule 1 is the only production rule; tests may scope
/// other known rules and per-rule variant builds.
/// </summary>
public static class BushingGeometryRules
{
    /// <summary>
    /// AsyncLocal scopes the override to the current async flow. Parallel tests on other flows
    /// still see the production rule.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();

    /// <summary>The production current rule. No production rule other than 1 exists.</summary>
    public static int Current => Override.Value?.Current ?? 1;

    /// <summary>True inside a <see cref="UseForTests"/> scope, so tests can tell a scoped set apart.</summary>
    public static bool HasTestOverride => Override.Value is not null;

    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        // Without an override only rule 1 is known, and every other number, including 0 and
        // negatives, is unknown.
        return table is null ? rule == 1 : table.Known.Contains(rule);
    }

    public static string Name(int rule) => BushingTemplateDefinition.GeometryRuleName(rule);

    /// <summary>The variant build registered for a rule, or null when none exists.</summary>
    internal static Func<CadMeshData, CadMeshData>? Variant(int rule) =>
        Override.Value?.Variants.GetValueOrDefault(rule);

    /// <summary>
    /// Deterministic tests only: a scoped current/known override and a variant build per rule.
    /// Disposing the returned object restores the previous state.
    /// </summary>
    public static IDisposable UseForTests(
        int current, IReadOnlyList<int> known,
        IReadOnlyDictionary<int, Func<CadMeshData, CadMeshData>>? variants = null)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        Override.Value = new Table(
            current,
            known.Append(current).ToHashSet(),
            variants ?? new Dictionary<int, Func<CadMeshData, CadMeshData>>());
        // Restore puts back the value captured here, not null. Nested scopes must be disposed
        // innermost first to unwind correctly.
        return new Restore(() => Override.Value = before);
    }

    private sealed record Table(
        int Current, IReadOnlySet<int> Known,
        IReadOnlyDictionary<int, Func<CadMeshData, CadMeshData>> Variants);

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
