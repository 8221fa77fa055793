/*
 * Declares records for plant clip facts, evidence and identity state, plus a geometry rule table
 * that defaults to rule 1 and can be replaced for the current async flow inside a disposable
 * scope. Identity state reports readiness, migratability and per-role signature matches.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record PlantClipRecordFacts(string? BodySignature, string? ClosureSignature, bool Valid);
public sealed record PlantClipEvidenceChange(string Key, string Name, string Group, string From, string To);
public sealed record PlantClipEvidence(string Kind, string State, IReadOnlyList<PlantClipEvidenceChange> Changes, IReadOnlyList<(string Name, string From, string To)> Missing, string Broken, string Link, int? CheckRule);

public static class PlantClipGeometryRules
{
    private sealed record Table(int Current, IReadOnlySet<int> Known, Func<int, string, CadMeshData, CadMeshData>? Variant);
    /// <summary>
    /// AsyncLocal limits an override to the calling async flow and its children, so parallel
    /// callers do not see each other's tables.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<Table?> Override = new();
    public static int Current => Override.Value?.Current ?? 1;
    public static bool IsKnown(int rule) => Override.Value is { } value ? value.Known.Contains(rule) : rule == 1;
    /// <summary>
    /// Zero without an override; otherwise it hashes the current rule with the sorted known set, so
    /// set order does not change it.
    /// </summary>
    public static int Epoch => Override.Value is not { } value ? 0 : HashCode.Combine(value.Current, string.Join(',', value.Known.Order()));
    public static IDisposable UseForTests(int current, IReadOnlyList<int> known, Func<int, string, CadMeshData, CadMeshData>? variant = null)
    {
        var before = Override.Value;
        // The current rule is always added to the known set, so IsKnown(current) holds inside the
        // scope.
        Override.Value = new Table(current, known.Append(current).ToHashSet(), variant);
        return new Restore(() => Override.Value = before);
    }
    public static CadMeshData Variant(int rule, string role, CadMeshData mesh) => Override.Value?.Variant is { } variant ? variant(rule, role, mesh) : mesh;
    private sealed class Restore(Action action) : IDisposable { public void Dispose() => action(); }
}

public sealed record PlantClipIdentityState(
    string State,
    int Rule,
    string? Reason,
    bool StructureInvalid,
    IReadOnlyDictionary<string,string>? Saved,
    IReadOnlyDictionary<string,string>? Rebuilt,
    IReadOnlyDictionary<string,string>? Current)
{
    public bool Ready => State == "normal";
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;
    /// <summary>
    /// False when no saved signature exists for the role, even if the current one is also missing.
    /// </summary>
    public bool SameSignature(string role) => Saved?.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}
