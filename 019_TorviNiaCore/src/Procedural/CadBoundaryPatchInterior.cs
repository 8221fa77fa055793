/*
 * Interior patch point at integer indices; unknown JSON members are rejected.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBoundaryPatchInterior(int U, int V, IReadOnlyList<double> Position);
