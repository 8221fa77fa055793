using System.Collections.Generic;
using System.Linq;

using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>One geometry check row. <see cref="StateKey"/> is <c>"ok"</c> for the default state and
/// <c>"fail"</c> for every other state.</summary>
public sealed record BushingCheckRow
{
    public required string Id { get; init; }
    public string Layer { get; init; } = "G";
    public required BushingCheckState State { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
    public string? Field { get; init; }
    public IReadOnlyList<string> Also { get; init; } = [];
    public bool Hard { get; init; }
    public bool Gate { get; init; }
    public string? Where { get; init; }
    public double? Value { get; init; }
    /// <summary>
    /// Any non-default state counts as a failure, so adding a new state value makes it report
    /// "fail" without touching this line.
    /// </summary>
    public string StateKey => State != default ? "fail" : "ok";
}

/// <summary>The check rows of the bushing assembly together with the overall geometry verdict and the
/// wall minimum they were evaluated against.</summary>
public sealed record BushingGeometryChecks(IReadOnlyList<BushingCheckRow> Rows, bool GeometryOk,
    BushingWallMinimum Wall)
{
    /// <summary>True iff any hard row failed.</summary>
    public bool Hard => Rows.Any(r => r.Hard && r.State is BushingCheckState.Fail);
}
