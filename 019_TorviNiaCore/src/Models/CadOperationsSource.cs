using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Models;

/// <summary>
/// Saved record of an operations graph with its build hashes, manifest and object bindings, so a
/// stored design can be rebuilt and checked.
/// </summary>
public sealed record CadOperationsSource(
    JsonElement Graph,
    string BuiltInputHash,
    string RuntimeFingerprint,
    JsonElement ArtifactManifest,
    IReadOnlyList<CadOperationsBinding> Bindings)
{
    /// <summary>
    /// The optional members below are left out of written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadFeaturePlanSource? FeaturePlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CloudJobId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CloudServiceId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadCloudProject? CloudHead { get; init; }

    /// <summary>
    /// Recomputed from Graph on each read, so it differs from BuiltInputHash once the graph changes
    /// after the build that set that value.
    /// </summary>
    public string InputHash => CadOperationsCanonicalJson.Hash(Graph);

    /// <summary>
    /// The graph must be valid and built (its hash equal to the built hash), the document must not
    /// also carry a procedural program, and every binding must name a distinct object whose mesh
    /// still has the hash recorded when it was bound.
    /// </summary>
    public void Validate(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        CadOperationsGraphValidator.Validate(Graph);
        if (BuiltInputHash != InputHash || document.Procedural != null)
            throw new InvalidDataException("OPERATIONS_SOURCE_STALE");
        if (!CadCanonicalJson.IsHash(RuntimeFingerprint) || ArtifactManifest.ValueKind != JsonValueKind.Object
            || Bindings is null || Bindings.Count < 1 || Bindings.Select(binding => binding.ObjectId).Distinct().Count() != Bindings.Count)
            throw new InvalidDataException("OPERATIONS_SOURCE_INVALID");
        foreach (var binding in Bindings)
            if (document.Objects.SingleOrDefault(item => item.Id == binding.ObjectId)?.MeshData is not { } mesh || CadQuerySource.GeometryHash(mesh) != binding.MeshHash)
                throw new InvalidDataException("OPERATIONS_CACHE_MISMATCH");
    }
}
