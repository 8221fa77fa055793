/*
 * Builds and checks a record that ties a request's root action and model run to a B-rep inspection
 * with no failing findings. Create and CreateLocal differ only in the version they stamp, 1 or 2.
 * Both go through CreateCore, which serializes the inspection and the accepted unknown ids to
 * JSON, assigns a new event id and then runs Validate, so an invalid record is never returned.
 * Validate parses the stored JSON again and cross-checks it against the copied hashes.
 * IsCurrentFor later compares those hashes with a live source.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// This request-scoped ledger is a privacy contract. Its inspection JSON may name input objects or queues, but
/// must never contain their contents, secret-backed handles, artefact bytes, or kernel-only local paths.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepAdoption(
    int Version,
    Guid EventId,
    Guid RootActionId,
    string Model,
    int ModelDispatches,
    string Requirements,
    string SourceFingerprint,
    string MeshHash,
    string InspectionJson,
    string AcceptedUnknownsJson)
{
    /// <summary>
    /// Web defaults give camelCase names. Because unmapped members are disallowed and required
    /// constructor parameters are enforced, stored JSON with extra or missing fields fails in
    /// Validate. MaxDepth caps nesting at 16.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    public static CadBrepAdoption Create(Guid rootActionId, string model, int modelDispatches,
        string requirements, CadBrepInspection inspection, IReadOnlyList<string> acceptedUnknowns) =>
        CreateCore(version: 1, rootActionId, model, modelDispatches, requirements, inspection, acceptedUnknowns);

    public static CadBrepAdoption CreateLocal(Guid rootActionId, string model, int modelDispatches,
        string requirements, CadBrepInspection inspection, IReadOnlyList<string> acceptedUnknowns) =>
        CreateCore(version: 2, rootActionId, model, modelDispatches, requirements, inspection, acceptedUnknowns);

    private static CadBrepAdoption CreateCore(int version, Guid rootActionId, string model,
        int modelDispatches, string requirements, CadBrepInspection inspection,
        IReadOnlyList<string> acceptedUnknowns)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        ArgumentNullException.ThrowIfNull(acceptedUnknowns);
        // The fingerprint and mesh hash are copied from the inspection, so the cross-check in
        // Validate holds for freshly created records.
        var value = new CadBrepAdoption(version, Guid.NewGuid(), rootActionId, model, modelDispatches,
            requirements, SourceFingerprint: inspection.SourceFingerprint, MeshHash: inspection.MeshHash,
            InspectionJson: JsonSerializer.Serialize(inspection, Json),
            AcceptedUnknownsJson: JsonSerializer.Serialize(acceptedUnknowns, Json));
        value.Validate();
        return value;
    }

    public void Validate()
    {
        // Version 1 allows at most 4 dispatches, while version 2 only needs at least 1. Size
        // limits count UTF-8 bytes, not characters.
        if (Version is not (1 or 2) || EventId == Guid.Empty || RootActionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(Model) || Model.Length > 128 ||
            ModelDispatches < 1 || Version == 1 && ModelDispatches > 4 ||
            string.IsNullOrWhiteSpace(Requirements) ||
            System.Text.Encoding.UTF8.GetByteCount(Requirements) > 1048576 ||
            !IsHash(SourceFingerprint) || !IsHash(MeshHash) ||
            InspectionJson is null || System.Text.Encoding.UTF8.GetByteCount(InspectionJson) > 2097152 ||
            AcceptedUnknownsJson is null || System.Text.Encoding.UTF8.GetByteCount(AcceptedUnknownsJson) > 32768)
            throw new InvalidDataException("BREP_ADOPTION_INVALID");
        var inspection = JsonSerializer.Deserialize<CadBrepInspection>(InspectionJson, Json)
            ?? throw new InvalidDataException("BREP_ADOPTION_INSPECTION");
        inspection.Validate();
        if (inspection.SourceFingerprint != SourceFingerprint || inspection.MeshHash != MeshHash ||
            inspection.Findings.Any(x => x.Verdict == "Fail"))
            throw new InvalidDataException("BREP_ADOPTION_INSPECTION_FAILED");
        // JSON that reads as null falls through the pattern and throws instead of yielding a null
        // array.
        var accepted = JsonSerializer.Deserialize<string[]>(AcceptedUnknownsJson, Json) is { } unknowns
            ? unknowns : throw new InvalidDataException("BREP_ADOPTION_UNKNOWN_ACCEPTANCE");
        // For findings A Unknown, B Pass and C Unknown, the expected ids are [A, C]. The accepted
        // list ["C","A"] passes once sorted, while ["A"] or ["A","A","C"] throws.
        var expected = inspection.Findings.Where(x => x.Verdict == "Unknown").Select(x => x.Id)
            .Order(StringComparer.Ordinal).ToArray();
        if (accepted.Length > 128 || accepted.Any(string.IsNullOrWhiteSpace) ||
            accepted.Distinct(StringComparer.Ordinal).Count() != accepted.Length ||
            !accepted.Order(StringComparer.Ordinal).SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException("BREP_ADOPTION_UNKNOWN_ACCEPTANCE");
    }

    /// <summary>
    /// A source counts as current only when it needs no rebuild, has no error, and matches both
    /// hashes.
    /// </summary>
    public bool IsCurrentFor(CadBrepObjectSource source) =>
        !source.NeedsRebuild && source.Error is null &&
        SourceFingerprint == source.SourceFingerprint && MeshHash == source.MeshHash;

    /// <summary>
    /// Accepts exactly 64 hex digits in either letter case.
    /// </summary>
    internal static bool IsHash(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
