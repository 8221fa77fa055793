namespace TorviNia.Core.Templates;

using System.Threading;
using TorviNia.Core.Models;

// R3 §Ruleset 1 — the ONE carrier for the PlantLabel geometry rule. It stamps a record at OPEN
// (the row is resident, the Epoch inside it is not), so the rule is scoped to the claiming
// scope: a class-level `static readonly` would stamp once per process and make every later test,
// replay and product run rule 1 no matter which Epoch it declared. The carrier is a pure tagged
// table carried by an AsyncLocal: absent it is the one production value (rule 1, known = {1}),
// traced per logical call.
public static class PlantLabelGeometryRules
{
    // The rule this build applies and the only members geometry variants may name.
    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule)
    {
        // With no override, only rule 1 is known. Any other rule, including 0 or negative values,
        // is reported unknown.
        var seam = Override.Value;
        return seam is null ? rule == 1 : seam.Known.Contains(rule);
    }

    // A pure function of (Current, Known) — the R3 §A Epoch reading by SET membership (gate 13).
    public static int Epoch
        => Override.Value is { } seam
            ? HashCode.Combine(seam.Current, string.Join(',', seam.Known.Order()))
            : 0;

    // Installs a table for the current logical call; the current rule is always a known member.
    // Disposing the result restores the table in effect before.
    public static IDisposable UseForTests(
        int current,
        IReadOnlyList<int> known,
        Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        // The previous table is captured before it is replaced, so nested scopes unwind in reverse
        // order. Disposing restores the outer table, or null, which means production rule 1.
        var before = Override.Value;
        // The current rule is added to the known set, so a caller passing an empty or partial list
        // still gets IsKnown(current) true. Duplicates collapse in the set.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        return new Restore(() => Override.Value = before);
    }

    // Rule-KEYED evidence transform — NEVER a label-name test (gate 6). Receives the rule so an
    // unknown rule is decidable rather than silently inherited. Production passes none.
    public static CadMeshData Variant(int rule, string role, CadMeshData mesh)
    {
        // With no variant installed, the same mesh instance is returned unchanged.
        var variant = Override.Value?.Variant;
        return variant is null ? mesh : variant(rule, role, mesh);
    }

    private sealed record Table(
        int Current,
        IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);

    // The disposable scope: disposing runs the restore action.
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// AsyncLocal flows to awaited continuations but not back to callers. An override set inside
    /// one test's call chain is not seen by concurrent tests.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();
}
