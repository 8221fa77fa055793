using System.Text.Json;
using System.Buffers.Binary;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record HolidayPendantRecordFacts(
    string? BodySignature, bool Valid, IReadOnlyList<string> AssetHoles, string? GlyphSnapshot)
{
    public static HolidayPendantRecordFacts None { get; } =
        new(null, false, Array.Empty<string>(), null);
}

public sealed record HolidayPendantEvidenceChange(
    string Key, string Name, string Group, string From, string To, string Detail);

public sealed record HolidayPendantEvidence(
    string Kind,
    string State,
    IReadOnlyList<HolidayPendantEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Effect)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);

/// <summary>
/// Registry of holiday pendant geometry rules: names the <see cref="Current"/> rule and tells
/// whether a rule is known. Without an override only rule 1 exists.
/// </summary>
public static class HolidayPendantGeometryRules
{
    private sealed record Table(
        int Current,
        IReadOnlySet<int> Known,
        Func<int, string, TorviNia.Core.Models.CadMeshData, TorviNia.Core.Models.CadMeshData>? Variant);

    /// <summary>
    /// AsyncLocal keeps an override confined to the async flow that set it, so parallel tests do
    /// not see each other's rules.
    /// </summary>
    private static readonly AsyncLocal<Table?> Override = new();

    public static int Current => Override.Value?.Current ?? 1;

    public static bool IsKnown(int rule)
    {
        var table = Override.Value;
        // With no override only rule 1 is known, matching Current's default.
        return table is null ? rule == 1 : table.Known.Contains(rule);
    }

    /// <summary>
    /// Ambient geometry swap for one holder part of one rule; returns the mesh unchanged when no
    /// override variant is set.
    /// </summary>
    public static TorviNia.Core.Models.CadMeshData Variant(int rule, string role, TorviNia.Core.Models.CadMeshData mesh)
        => Override.Value?.Variant is { } swap ? swap(rule, role, mesh) : mesh;

    public static int Epoch
    {
        get
        {
            var table = Override.Value;
            // Known is sorted before hashing so the same set in any order gives the same epoch;
            // the override path can still hash to 0 by chance.
            return table is null
                ? 0  // no override
                : HashCode.Combine(
                    table.Current,
                    string.Join(',', table.Known.Order()));
        }
    }

    /// <summary>
    /// Scoped replacement of the geometry rules for tests only. <paramref name="variant"/>,
    /// when given, swaps the mesh for a past rule's geometry at render time. Disposing the
    /// result restores the previous state.
    /// </summary>
    public static IDisposable UseForTests(int current, IReadOnlyList<int> known,
        Func<int, string, TorviNia.Core.Models.CadMeshData, TorviNia.Core.Models.CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // The current rule is always added to the known set, so IsKnown(current) holds even when
        // known omits it; duplicates collapse in the set.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        // Dispose restores the value captured here, so nested scopes must be disposed in reverse
        // order to unwind correctly.
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore : IDisposable
    {
        private Action callback;

        public Restore(Action callback) => this.callback = callback;

        public void Dispose() => callback();
    }
}
