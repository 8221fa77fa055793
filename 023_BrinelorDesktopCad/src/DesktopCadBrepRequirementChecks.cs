/*
 * Turns the parsed brief requirements and the solid's measured features into at most two
 * inspection findings, one for overall size and one for holes. Each finding has a Pass, Fail or
 * Unknown status and a JSON detail payload. The size check compares sorted declared dimensions
 * with sorted bounding-box extents, and total height with the Z extent, using Tolerance. The hole
 * check keeps only small holes and counts them as axis lines through AxisLines. SpacingVerdict
 * then judges the pitch among holes of the most common radius, and Failed builds the failure
 * entries that carry the user's quote.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>Checks the requirements stated in the user's brief against the
/// solid's measured features: overall size and total height, hole count and
/// hole spacing. A collinear row whose pitch only partly matches is Unknown
/// unless the user ordered the spacing uniform.</summary>
public static class DesktopCadBrepRequirementChecks
{
    /// <summary>
    /// Equals the key that the anonymous failedRequirements lists below serialize under, because
    /// JsonSerializer keeps anonymous property names unchanged by default.
    /// </summary>
    public const string FailedRequirementsField = "failedRequirements";

    /// <summary>A failed criterion, named by its requirement id, with the
    /// user's quote when one was recorded. Kind: "recorded-requirement" when
    /// the source is definite, otherwise "host-reading-of-user-text".</summary>
    private static object Failed(DesktopCadBrepHardRequirements requirements,
        string requirement, string expected, string actual)
    {
        // The returned source supplies both the quote and the definiteness flag copied into the
        // entry.
        var source = requirements.SourceOf(requirement);
        return new
        {
            requirement,
            expected,
            actual,
            userText = source.Quote,
            definite = source.Definite,
            kind = source.Definite ? "recorded-requirement" : "host-reading-of-user-text"
        };
    }

    /// <summary>
    /// Rounds to three decimals and drops trailing zeros with invariant culture: 12.5004 gives
    /// "12.5" and 40 gives "40".
    /// </summary>
    private static string Mm(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The allowed deviation is 0.3 or 0.5% of the magnitude, whichever is larger, so the two cross
    /// at 60: Tolerance(40) is 0.3 and Tolerance(200) is 1.0.
    /// </summary>
    public static double Tolerance(double value) => Math.Max(0.3, Math.Abs(value) * 0.005);

    /// <summary>
    /// Builds the bounding-box finding when any size requirement exists and the hole finding when a
    /// count or spacing exists. Each becomes a plain Unknown message when features is null.
    /// </summary>
    public static IReadOnlyList<CadBrepInspectionFinding> Evaluate(
        DesktopCadBrepHardRequirements? requirements,
        DesktopCadBrepGeometryFeatures? features)
    {
        // With no requirements, nothing is reported, even when features are available.
        if (requirements is null || requirements.IsEmpty) return [];
        var findings = new List<CadBrepInspectionFinding>();
        // An ambiguous envelope alone still yields a bounding-box finding; with features present
        // it ends as Unknown, because no check can clear all.
        if (requirements.Envelope is not null || requirements.TotalHeight.HasValue || requirements.EnvelopeAmbiguous)
        {
            if (features is null)
            {
                findings.Add(new("bounding-box", "整体外形尺寸", "Unknown", "No exact solid bounding box from the current runtime."));
            }
            else
            {
                // Extents stay in X, Y, Z order, so extent[2] is the vertical size used for total
                // height.
                var extent = new[]
                {
                    features.BoundsMax.X - features.BoundsMin.X,
                    features.BoundsMax.Y - features.BoundsMin.Y,
                    features.BoundsMax.Z - features.BoundsMin.Z
                };
                var all = true;
                var checks = new List<object>();
                var failedRequirements = new List<object>();
                if (requirements.Envelope is { } declared)
                {
                    var sortedDeclared = declared.Order().ToArray();
                    var sortedActual = extent.Order().ToArray();
                    // Sorting both sides ignores orientation. Declared 20×100×50 against measured
                    // 100.2, 50, 20 compares 100 with 100.2 under Tolerance(100) = 0.5 and passes.
                    // Zip stops at the shorter sequence, so fewer declared values are paired with
                    // the smallest extents.
                    var sizeMatches = sortedDeclared.Zip(sortedActual).All(pair => Math.Abs(pair.First - pair.Second) <= Tolerance(pair.First));
                    all &= sizeMatches;
                    checks.Add(new
                    {
                        id = "envelope",
                        declared,
                        actual = sortedActual.Select(v => Math.Round(v, 3)),
                        matches = sizeMatches
                    });
                    // The failure text shows the declared values in the user's order and the
                    // measured extents in X×Y×Z order, not the sorted pairing that was compared.
                    if (!sizeMatches)
                        failedRequirements.Add(Failed(requirements, "envelope",
                            string.Join("×", declared.Select(Mm)),
                            string.Join("×", extent.Select(Mm))));
                }
                if (requirements.TotalHeight is { } height)
                {
                    // Height is compared only with the Z extent, never with X or Y.
                    var heightMatches = Math.Abs(extent[2] - height) <= Tolerance(height);
                    all &= heightMatches;
                    checks.Add(new { id = "totalHeight", declared = height, actual = Math.Round(extent[2], 3), matches = heightMatches });
                    if (!heightMatches)
                        failedRequirements.Add(Failed(requirements, "totalHeight",
                            Mm(height), Mm(extent[2])));
                }
                if (requirements.EnvelopeAmbiguous)
                    checks.Add(new { id = "envelope", ambiguous = true, reason = "several size triples in one sentence; overall size not determinable" });
                // A failed check wins over ambiguity; ambiguity with passing checks gives Unknown.
                var status = !all ? "Fail" : requirements.EnvelopeAmbiguous ? "Unknown" : "Pass";
                findings.Add(new(
                    "bounding-box",
                    "整体外形尺寸",
                    status,
                    JsonSerializer.Serialize(new
                    {
                        method = "exact-solid-optimal-bounding-box",
                        tolerance = "max(0.3 mm, 0.5%)",
                        min = new[] { features.BoundsMin.X, features.BoundsMin.Y, features.BoundsMin.Z },
                        max = new[] { features.BoundsMax.X, features.BoundsMax.Y, features.BoundsMax.Z },
                        checks,
                        failedRequirements
                    })));
            }
        }

        if (requirements.HoleCount.HasValue || requirements.HoleSpacing.HasValue)
        {
            if (features is null)
            {
                findings.Add(new("hole-count", "孔数与孔位", "Unknown", "No exact hole summary from the current runtime."));
            }
            else
            {
                // The small-hole limit comes from the shorter plan side: an 80×60 part gives plan
                // 60, so only holes with radius up to 15 count.
                var plan = Math.Min(
                    features.BoundsMax.X - features.BoundsMin.X,
                    features.BoundsMax.Y - features.BoundsMin.Y);
                // Small cylindrical holes: radius at most a quarter of the
                // shorter plan extent. Coaxial segments of one small hole
                // (a through hole and its counterbore or step) group into one
                // visible hole.
                var matched = features.Holes.Where(hole => hole.Radius <= plan / 4).ToArray();
                var lines = AxisLines(matched);
                // Cleared by a failed count or a failed spacing; an Unknown spacing leaves it true
                // and is tracked separately.
                var visible = true;
                var checks = new List<object>();
                var failedRequirements = new List<object>();
                string? uncertainSpacing = null;
                if (requirements.HoleCount is { } count)
                {
                    // The count uses axis lines, not segments: four counterbored through holes
                    // give eight matched segments but four lines.
                    var matches = lines.Count == count;
                    visible &= matches;
                    checks.Add(new { id = "holeCount", declared = count, actual = lines.Count, grouping = "hole axes (coaxial cylindrical segments such as a through hole and its counterbore count as one hole)", axisSegments = matched.Length, matches });
                    if (!matches)
                        failedRequirements.Add(Failed(requirements, "holeCount",
                            count.ToString(CultureInfo.InvariantCulture),
                            lines.Count.ToString(CultureInfo.InvariantCulture)));
                }
                if (requirements.HoleSpacing is { } spacing)
                {
                    // Spacing is judged on matched segments, not on lines; SpacingVerdict picks
                    // one radius group, so counterbore segments of another radius drop out.
                    var verdict = SpacingVerdict(matched, spacing, requirements.SpacingUniform);
                    if (verdict.Status == "Fail")
                    {
                        visible = false;
                        failedRequirements.Add(Failed(requirements, "holeSpacing",
                            Mm(spacing), JsonSerializer.Serialize(verdict.Check)));
                    }
                    else if (verdict.Status == "Unknown") uncertainSpacing = "holeSpacing";
                    checks.Add(verdict.Check);
                }
                // Status precedence is Fail, then Unknown, then Pass. The payload lists at most 16
                // matched segments and reports how many were left out.
                findings.Add(new(
                    "hole-count",
                    "孔数与孔位",
                    !visible ? "Fail" : uncertainSpacing is not null ? "Unknown" : "Pass",
                    JsonSerializer.Serialize(new
                    {
                        method = "small holes counted by axis line: coaxial cylindrical segments (a through hole with its counterbore or step) are one hole; spacing uses holes of one radius",
                        smallHole = "radius <= shorter plan extent / 4",
                        checks,
                        matched = matched.Take(16).Select(h => new
                        {
                            center = new[] { h.Center.X, h.Center.Y, h.Center.Z },
                            axis = new[] { h.Axis.X, h.Axis.Y, h.Axis.Z },
                            radius = h.Radius,
                            length = h.Length
                        }),
                        omittedMatchedFaces = Math.Max(matched.Length - 16, 0),
                        failedRequirements
                    })));
            }
        }
        return findings;
    }

    /// <summary>Groups holes by axis line: one drilled hole may span a through
    /// and a counterbored cylindrical segment, so parallel directions plus an
    /// axis distance of at most 0.05 are read instead of exact axis
    /// equality.</summary>
    internal static IReadOnlyList<IReadOnlyList<DesktopCadBrepHole>> AxisLines(IReadOnlyList<DesktopCadBrepHole> holes)
    {
        // First-fit grouping: each hole joins the first line whose seed (its first member) it
        // matches, so results can depend on input order.
        var lines = new List<List<DesktopCadBrepHole>>();
        foreach (var hole in holes)
        {
            var line = lines.FirstOrDefault(l =>
            {
                var a = l[0];
                // The absolute dot product makes opposite axis directions count as parallel;
                // 0.999999 allows roughly 0.08 degrees between axes.
                var dot = a.Axis.X * hole.Axis.X + a.Axis.Y * hole.Axis.Y + a.Axis.Z * hole.Axis.Z;
                return Math.Abs(dot) >= 0.999999 && Distance(a.Center, hole.Center, a.Axis) <= 0.05;
            });
            // A hole that matches no line's seed starts a new line.
            if (line is null) lines.Add([hole]);
            else line.Add(hole);
        }
        return lines;
    }

    /// <summary>
    /// Returns a status string and an anonymous check object for the JSON payload. A row with every
    /// pitch within 0.2 of spacing passes, and a row with none fails. Holes that are not in one row
    /// are judged by nearest-neighbor distances instead.
    /// </summary>
    internal static (string Status, object Check) SpacingVerdict(
        IReadOnlyList<DesktopCadBrepHole> holes, double spacing, bool uniform)
    {
        // Holes of the most common radius lying on a straight line: take the
        // chord between the farthest pair and require every hole within
        // 0.2 of it.
        var group = holes.GroupBy(h => Math.Round(h.Radius, 4)).OrderByDescending(g => g.Count()).FirstOrDefault()?.ToArray() ?? [];
        // An empty input or a most-common radius group with a single member fails outright.
        if (group.Length < 2)
            return ("Fail", new { id = "holeSpacing", declared = spacing, reason = "fewer than two holes of one size", matches = false });
        // The first hole's axis serves as the projection axis for the whole group, so all
        // distances are measured as seen along it.
        var axis = group[0].Axis;
        // Checks every pair and takes the two centers farthest apart across the axis as the ends
        // of the row.
        var (start, end) = group.SelectMany((p, i) => group.Skip(i + 1).Select(q => (p, q)))
            .MaxBy(pair => Distance(pair.Item1.Center, pair.Item2.Center, axis));
        var chord = Distance(start.Center, end.Center, axis);
        // If the ends coincide, Unit returns a zero vector, and the chord guard below routes to
        // the non-collinear branch.
        var direction = Unit(Project(Sub(end.Center, start.Center), axis));
        if (chord > 1e-6 && group.All(h => Distance2D(Project(Sub(h.Center, start.Center), axis), direction) <= 0.2))
        {
            // On a straight line the pitch is each neighboring pair's distance
            // along the line.
            var values = group.Select(h => Dot(Project(Sub(h.Center, start.Center), axis), direction))
                .Order().ToArray();
            var pitches = values.Zip(values.Skip(1), (x, y) => y - x).ToArray();
            var matching = pitches.Count(d => Math.Abs(d - spacing) <= 0.2);
            // A partial match on a row of three or more holes is Unknown
            // unless the user ordered a uniform pitch.
            var status = matching == pitches.Length ? "Pass" : matching == 0 || uniform || group.Length == 2 ? "Fail" : "Unknown";
            return (status, new { id = "holeSpacing", declared = spacing, pattern = "collinear", pitches = pitches.Select(d => Math.Round(d, 3)), uniform, matches = status == "Pass" });
        }
        // Each hole's nearest-neighbor distance across the axis. A square grid 30 apart with
        // spacing 30 gives all 30s and passes. ReferenceEquals skips only the hole itself, so a
        // coincident duplicate yields 0.
        var spacings = group.Select(h => group.Where(o => !ReferenceEquals(o, h))
            .Min(o => Distance(h.Center, o.Center, axis))).ToArray();
        var neighborwise = spacings.Count(d => Math.Abs(d - spacing) <= 0.2);
        // No uniform override applies here: a partial match is always Unknown.
        var statusValue = neighborwise == spacings.Length ? "Pass" : neighborwise == 0 ? "Fail" : "Unknown";
        return (statusValue, new { id = "holeSpacing", declared = spacing, pattern = "non-collinear", spacings = spacings.Select(d => Math.Round(d, 3)), matches = statusValue == "Pass" });
    }

    private static double[] Sub(CadVector3 a, CadVector3 b) => [a.X - b.X, a.Y - b.Y, a.Z - b.Z];

    /// <summary>
    /// Removes the component along axis; the result is the perpendicular part only when axis has
    /// unit length.
    /// </summary>
    private static double[] Project(double[] v, CadVector3 axis)
    {
        var dot = v[0] * axis.X + v[1] * axis.Y + v[2] * axis.Z;
        return [v[0] - dot * axis.X, v[1] - dot * axis.Y, v[2] - dot * axis.Z];
    }

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double[] Unit(double[] v)
    {
        var length = Math.Sqrt(Dot(v, v));
        // Vectors shorter than 1e-12 become a zero vector instead of dividing by a near-zero
        // length.
        return length < 1e-12 ? new double[3] : [v[0] / length, v[1] / length, v[2] / length];
    }

    /// <summary>
    /// Distance from point v to the line through the origin along direction; with a zero direction
    /// it returns the length of v.
    /// </summary>
    private static double Distance2D(double[] v, double[] direction)
    {
        var projection = Dot(v, direction);
        double[] difference =
        [
            v[0] - projection * direction[0],
            v[1] - projection * direction[1],
            v[2] - projection * direction[2]
        ];
        return Math.Sqrt(Dot(difference, difference));
    }

    /// <summary>
    /// Distance between a and b after removing their separation along axis, which assumes axis is a
    /// unit vector.
    /// </summary>
    private static double Distance(CadVector3 a, CadVector3 b, CadVector3 axis)
    {
        var x = b.X - a.X;
        var y = b.Y - a.Y;
        var z = b.Z - a.Z;
        var projection = x * axis.X + y * axis.Y + z * axis.Z;
        x -= projection * axis.X;
        y -= projection * axis.Y;
        z -= projection * axis.Z;
        return Math.Sqrt(x * x + y * y + z * z);
    }
}
