using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// ProcessCrash means the request ended before its semantic outcome could be scheduled or persisted.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepBuildError(
    string Code,
    string Node,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CadBrepEdgeFailure? EdgeFailure = null);
