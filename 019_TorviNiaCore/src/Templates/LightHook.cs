using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// Closed bounding box of the merged column — the one envelope the whole pipeline reads
/// (backbone <c>Geometry.Envelope</c>; tube spec 07.2 point 2).
/// </summary>
public sealed record LightHookEnvelope(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>Width, depth, height — derived, never stored (single source, no phantom field).</summary>
    public double[] Size => new[] { X1 - X0, Y1 - Y0, Z1 - Z0 };

    /// <summary>
    /// Reads six bounds in the order X0, X1, Y0, Y1, Z0, Z1, so min and max of each axis sit side
    /// by side; a min-x, min-y, min-z, max-x ordering would scramble the box. The array needs at
    /// least six entries or indexing throws, and extra entries are ignored. Size is X1 − X0 and so
    /// on, so bounds (0, 4, 0, 2, 1, 6) give a size of 4, 2, 5; a max below its min comes out
    /// negative.
    /// </summary>
    internal static LightHookEnvelope Of(double[] b) => new(b[0], b[1], b[2], b[3], b[4], b[5]);
}

/// <summary>
/// One piece of a pose: its root and local overhang (tube spec 07.1 rule 4 — pieces are rooted
/// by PathId, so an overhang may differ by build). <c>Alternatives</c> is the minimisation
/// report: the other candidates with their round-minimum overhang, sorted ascending (tube spec
/// 07.4 item 2 — "uste" makes the alternatives auditable).
/// </summary>
public sealed record LightHookPose(
    string Id,
    double Overhang,
    IReadOnlyList<string> Parts,
    IReadOnlyList<(string PathId, double Overhang)> Alternatives);

/// <summary>
/// The diagnostic matrix the tests assert against (tube spec 07.3). <c>Fit/FitWhy</c> and
/// <c>Path/PathWhy</c> are the reasons behind a non-<c>ok</c> verdict; an empty list is the
/// <c>ok</c> case, which <c>meldUse</c> drops (tube spec 07.1 rule 8).
/// </summary>
public sealed record LightHookStatus(
    string Structure,
    string Fit,
    IReadOnlyList<string> FitWhy,
    string Mount,
    IReadOnlyList<string> MountWhy,
    string Path,
    IReadOnlyList<string> PathWhy,
    string Real);

/// <summary>
/// One revision's evidence (tube spec 15, decisions.md #10 "audit with sweat"): <c>State</c> is
/// the sweat — every revision states it; <c>Changed</c> is the changelog (empty for a
/// <c>CHANGE</c>, which is a knob turn, not a transformation).
/// </summary>
public sealed record LightHookEvidence(string State, IReadOnlyList<string> Changed);

/// <summary>
/// A conflict report (tube spec 07.1 rule 1, 14.5): an extra <c>ROLE</c> or a <c>BOND</c>
/// endpoint off the profile is reported, never expanded into "uste possibilities".
/// </summary>
public sealed record LightHookConflict(string Tag, string? Key = null, string? Part = null);
