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
}
