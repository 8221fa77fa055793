using System.Text.Json.Serialization;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Procedural;

/// <summary>
/// One executable, independently testable CAD operation. The executor resolves its dependencies and
/// runs its operation blocks in order.
/// </summary>
public sealed record CadFeatureNode(
    string Id,
    string Name,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<CadCodeBlock> Blocks)
{
    /// <summary>Present for a template-as-node; absent for a plain operation-pipeline node.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadTemplateInstance? Template { get; init; }

    /// <summary>Present for a multi-output primitive-template-as-node (one solid per requested output).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadMultiOutputTemplateInstance? MultiTemplate { get; init; }

    /// <summary>Present for a part-set-template-as-node.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadPartSetTemplateInstance? PartSetTemplate { get; init; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of the serialized form; it is recomputed from
    /// whichever of the three template properties is present, so any of them being non-null makes
    /// this a template node.
    /// </summary>
    [JsonIgnore]
    public bool IsTemplateNode => Template is not null || MultiTemplate is not null || PartSetTemplate is not null;

    /// <summary>Versions this node's stable output identities. Increment when its topology changes.</summary>
    public int OperatorVersion { get; init; } = 1;

    /// <summary>
    /// Defaults to true, so a node read from JSON that omits this property stays enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The scene item ids each declared input port of this node binds to, in port order.
    /// Absent when the node has nothing to bind.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? SourceObjectIds { get; init; }
}
