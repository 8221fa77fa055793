/*
 * Holds records describing coaster record facts and evidence, plus a helper that reads string
 * properties from JSON, and a geometry-rule table. The table defaults to rule 1 and can be swapped
 * per async flow for tests.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class PatternCoasterParameterResolver
{
    /// <summary>
    /// Gives null when the property is absent or is not a JSON string, so numbers and JSON null are
    /// not coerced to text.
    /// </summary>
    internal static string? GetStringProperty(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

public sealed record PatternCoasterRecordFacts(
    string? BodySignature,
    bool Valid,
    bool SvgUnitKnown = false,
    string AdoptToken = "#unk")
{
    public static PatternCoasterRecordFacts None { get; } =
        new(null, false, false, "#unk");
}

public sealed record PatternCoasterEvidenceChange(
    string Key, string Name, string Group, string? From, string To, string Detail);

public sealed record PatternCoasterEvidence(
    string Kind,
    string State,
    IReadOnlyList<PatternCoasterEvidenceChange> Changes,
    IReadOnlyList<(string Name, string Concept, string Hint)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);

public static class PatternCoasterGeometryRules
{
    private sealed record Table(
        int Current,
        IReadOnlySet<int> Known,
        Func<int, string, CadMeshData, CadMeshData>? Variant);

    /// <summary>
    /// Being AsyncLocal, an override applies only to the current async flow and flows started from
    /// it.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();

    public static int Current => Override.Value?.Current ?? 1;
    public static bool IsKnown(int rule) =>
        Override.Value is { } t ? t.Known.Contains(rule) : rule == 1;

    /// <summary>
    /// Sorting the known rules makes the same set yield the same epoch regardless of input order;
    /// HashCode values are only stable within one process.
    /// </summary>
    public static int Epoch => Override.Value is { } t
        ? HashCode.Combine(t.Current, string.Join(',', t.Known.Order()))
        : 0;

    public static IDisposable UseForTests(
        int current, IReadOnlyList<int> known, Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // Appending the current rule keeps it known, e.g. current 3 with known [1,2] gives
        // {1,2,3}.
        Override.Value = new Table(
            current,
            known.Append(current).ToHashSet(),
            variant);
        // Disposing puts back the previous table, so nested overrides unwind when disposed in
        // reverse order.
        return new Restore(() => Override.Value = before);
    }

    public static CadMeshData Variant(int rule, string role, CadMeshData mesh) =>
        Override.Value?.Variant is { } f ? f(rule, role, mesh) : mesh;

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
