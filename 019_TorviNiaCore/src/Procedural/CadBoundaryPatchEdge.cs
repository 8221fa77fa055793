/*
 * Serializable boundary-patch edge made of point lists; unknown JSON members are rejected during
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBoundaryPatchEdge(
    IReadOnlyList<IReadOnlyList<double>> Points,
    IReadOnlyList<IReadOnlyList<double>> First,
    IReadOnlyList<IReadOnlyList<double>> Second);
