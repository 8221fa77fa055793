/*
 * Builds a triangle mesh for a tube whose bore carries a helical thread and whose outside is
 * circular, hexagonal or lobed. Generate checks the parameters and samples rings of paired bore
 * and outer-wall vertices along the axis. The bore radius at each sample comes from
 * TruncatedSixtyDegreeProfile scaled by an end taper, and the outer radius comes from OuterRadius.
 * The rings are then stitched together, both ends are closed with annular caps through Add, and
 * the validated mesh is passed to CadMeshNormalBuilder.Rebuild, whose result is returned.
 */
namespace TorviNia.Geometry.Templates.Threads;

/// <summary>内螺纹实体参数：螺纹标准、长度、外轮廓尺寸与形状、旋向、径向扩展、瓣数、分段与端部收尾圈数。 / Internal threaded solid parameters: thread standard, length, outer size and profile, handedness, radial expansion, lobe settings, segmentation, and end taper turns.</summary>
public sealed record InternalThreadedBodyParameters(ThreadStandard Standard, double Length, double OuterSize, ThreadedBodyOuterProfile OuterProfile, bool LeftHanded = false, double InternalRadialExpansion = 0, int LobeCount = 8, double LobeRootRatio = 0.78, int RadialSegments = 48, int SamplesPerTurn = 8, double EndTaperTurns = 0.5);

/// <summary>生成带圆形、六角或多瓣外轮廓且两端螺纹渐收的内螺纹实体网格。 / Generates an internal threaded solid mesh with a circular, hexagonal, or lobed outer profile and thread depth tapering off at both ends.</summary>
public static class InternalThreadedBodyGenerator
{
    /// <summary>
    /// Rejects lengths shorter than one pitch or over 500, and an outer size not more than 1.2
    /// larger than the internal major diameter. Segment counts must divide evenly by 6 for hexagons
    /// or by LobeCount for lobes, so every 60° sector or lobe spans whole segments.
    /// </summary>
    public static TorviNia.Core.Models.CadMeshData Generate(InternalThreadedBodyParameters parameters, System.Threading.CancellationToken cancellationToken = default)
    { System.ArgumentNullException.ThrowIfNull(parameters); System.ArgumentNullException.ThrowIfNull(parameters.Standard); ThreadProfileDimensions profile = ThreadProfileCalculator.Internal(parameters.Standard); if (!double.IsFinite(parameters.Length) || parameters.Length < profile.Pitch || parameters.Length > 500 || !double.IsFinite(parameters.OuterSize) || parameters.OuterSize <= profile.MajorDiameter + 1.2 || !double.IsFinite(parameters.InternalRadialExpansion) || parameters.InternalRadialExpansion is < 0 or > 1 || parameters.RadialSegments is < 32 or > 256 || parameters.SamplesPerTurn is < 8 or > 48 || parameters.LobeCount is < 5 or > 24 || parameters.LobeRootRatio is < 0.55 or > 0.95 || parameters.EndTaperTurns is < 0 or > 2) throw new System.ArgumentOutOfRangeException(nameof(parameters)); if ((parameters.OuterProfile == ThreadedBodyOuterProfile.Hexagonal && parameters.RadialSegments % 6 != 0) || (parameters.OuterProfile == ThreadedBodyOuterProfile.Lobed && parameters.RadialSegments % parameters.LobeCount != 0)) throw new System.ArgumentException("径向分段必须能被六角边数或瓣数整除。", nameof(parameters));
        // Example: Length 10, pitch 1.5 and 8 samples per turn give ceiling(53.33) = 54 axial
        // steps; with 48 segments that is 4·54·48 + 4·48 = 10560 triangles, checked against the
        // budget before anything is allocated.
        int axial = System.Math.Max(1, (int)System.Math.Ceiling(parameters.Length / profile.Pitch * parameters.SamplesPerTurn)); long triangles = 4L * axial * parameters.RadialSegments + 4L * parameters.RadialSegments; if (triangles > 250000) throw new System.IO.InvalidDataException("内螺纹实体超过 250000 三角面预算。 ");
        // Each ring holds column = 2·RadialSegments vertices interleaved as bore then outer wall,
        // so index z·column + 2r is the bore vertex and +1 its outer partner. The expansion widens
        // both thread radii equally.
        int ring = axial + 1, column = parameters.RadialSegments * 2; var vertices = new System.Collections.Generic.List<TorviNia.Core.Models.CadMeshVertex>(ring * column); var indices = new System.Collections.Generic.List<int>((int)triangles * 3); double innerRadius = profile.MajorDiameter / 2 + parameters.InternalRadialExpansion, outerRadius = profile.MinorDiameter / 2 + parameters.InternalRadialExpansion, thread = parameters.LeftHanded ? -1 : 1;
        // Phase advances one unit per pitch of height and per full turn of theta, which makes the
        // bore a helix; the sign of thread mirrors it for left-handed threads. Taper scales depth
        // from zero at each end up to full depth: with EndTaperTurns 0.5 and pitch 1.5, height
        // 0.375 gives 0.25 turns and a taper of 0.5. Any sample with less than 0.6 wall aborts the
        // whole build.
        for (int z = 0; z < ring; z++) { cancellationToken.ThrowIfCancellationRequested(); double height = parameters.Length * z / axial, axialTurns = System.Math.Min(height, parameters.Length - height) / profile.Pitch, taper = parameters.EndTaperTurns <= 0 ? 1 : System.Math.Clamp(axialTurns / parameters.EndTaperTurns, 0, 1); for (int r = 0; r < parameters.RadialSegments; r++) { double theta = 2 * System.Math.PI * r / parameters.RadialSegments, phase = height / profile.Pitch - thread * theta / (2 * System.Math.PI), phasePosition = phase - System.Math.Floor(phase), threadRadius = outerRadius + (innerRadius - outerRadius) * (TruncatedSixtyDegreeProfile(phasePosition) * taper), outer = OuterRadius(parameters, theta), cos = System.Math.Cos(theta), sin = System.Math.Sin(theta); if (outer - threadRadius < 0.6) throw new System.ArgumentException("外轮廓与螺纹大径之间的最小壁厚不足 0.6 mm。", nameof(parameters));
            vertices.Add(new TorviNia.Core.Models.CadMeshVertex(new TorviNia.Core.Models.CadVector3(threadRadius * cos, threadRadius * sin, height), new TorviNia.Core.Models.CadVector3(-cos, -sin, 0), default)); vertices.Add(new TorviNia.Core.Models.CadMeshVertex(new TorviNia.Core.Models.CadVector3(outer * cos, outer * sin, height), new TorviNia.Core.Models.CadVector3(cos, sin, 0), default)); } }
        // The outer quads wind so their normals point away from the axis, and the bore quads use
        // the reverse order so theirs point toward it.
        for (int z = 0; z < axial; z++) for (int r = 0; r < parameters.RadialSegments; r++) { int nextR = (r + 1) % parameters.RadialSegments, inner = z * column + r * 2, outer = inner + 1, nextInner = z * column + nextR * 2, nextOuter = nextInner + 1, upper = (z + 1) * column + r * 2, upperOuter = upper + 1, nextUpper = (z + 1) * column + nextR * 2, nextUpperOuter = nextUpper + 1; Add(indices, outer, nextOuter, nextUpperOuter); Add(indices, outer, nextUpperOuter, upperOuter); Add(indices, inner, nextUpper, nextInner); Add(indices, inner, upper, nextUpper); }
        // The bottom annulus winds to face −z and the top copy, offset to the last ring, uses
        // reversed order to face +z, closing the solid.
        int topOffset = axial * column; for (int r = 0; r < parameters.RadialSegments; r++) { int nextR = (r + 1) % parameters.RadialSegments, bottomInner = r * 2, bottomOuter = bottomInner + 1, nextBottomInner = nextR * 2, nextBottomOuter = nextBottomInner + 1; Add(indices, bottomInner, nextBottomOuter, bottomOuter); Add(indices, bottomInner, nextBottomInner, nextBottomOuter); Add(indices, topOffset + bottomInner, topOffset + bottomOuter, topOffset + nextBottomOuter); Add(indices, topOffset + bottomInner, topOffset + nextBottomOuter, topOffset + nextBottomInner); }
        var mesh = new TorviNia.Core.Models.CadMeshData(vertices.ToArray(), indices.ToArray()); mesh.Validate(cancellationToken); return TorviNia.Core.Exporting.CadMeshNormalBuilder.Rebuild(mesh, 40, cancellationToken);
    }

    private static double OuterRadius(InternalThreadedBodyParameters parameters, double angle)
    {
        double circumscribed = parameters.OuterSize / 2;
        // The hexagon divides by the cosine of the angle folded into ±30°, so OuterSize/2 is
        // reached at multiples of 60° and the radius grows by up to 1/cos 30° ≈ 1.155 between
        // them. Lobes swing between LobeRootRatio and 1 times OuterSize/2.
        return parameters.OuterProfile switch
        {
            ThreadedBodyOuterProfile.Circular => circumscribed,
            ThreadedBodyOuterProfile.Hexagonal => circumscribed / System.Math.Cos(System.Math.IEEERemainder(angle, System.Math.PI / 3)),
            ThreadedBodyOuterProfile.Lobed => circumscribed * (parameters.LobeRootRatio + (1 - parameters.LobeRootRatio) * (0.5 + 0.5 * System.Math.Cos(parameters.LobeCount * angle))),
            _ => throw new System.ArgumentOutOfRangeException(nameof(parameters))
        };
    }

    private static double TruncatedSixtyDegreeProfile(double phase)
    {
        double distance = System.Math.Abs(phase - 0.5);
        // Phase 0.5 is the crest, held flat at full depth within ±0.0625. Depth then falls
        // linearly to zero at 0.4375 from the crest: phase 0.25 gives 1 − 0.1875/0.375 = 0.5.
        return distance <= 0.0625 ? 1 : (distance >= 0.4375 ? 0 : 1 - (distance - 0.0625) / 0.375);
    }

    private static void Add(System.Collections.Generic.List<int> indices, int a, int b, int c)
    {
        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }
}
