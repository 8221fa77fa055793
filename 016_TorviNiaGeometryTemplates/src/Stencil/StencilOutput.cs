/*
 * Derives output-side facts for an evaluated stencil: pose frames taken from the template
 * definition, the size of the mesh rotated into a pose, device fit, print-pose advice and
 * sanitised file names. Advice scores each pose by its downward-facing triangle area and caches
 * the list per mesh fingerprint in a process-wide dictionary. AdviceText turns the recommended and
 * tied entries into one sentence. StencilRect measures how much of a Clipper region an
 * axis-aligned rectangle covers.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// One row per pose. Overhang and Bed are areas of downward-facing triangles above and at the
/// lowest point. MaxHeight is the highest such overhang centroid, and Advice sets the three flags.
/// </summary>
public sealed record StencilPoseAdvice(string Pose, double Overhang, double Bed,
    double MaxHeight, bool NoBed, bool Recommended, bool Tied);

/// <summary>F31 pose/envelope helpers.</summary>
public static partial class StencilOutput
{
    /// <summary>
    /// Keyed by mesh fingerprint with ordinal comparison. Concurrent callers may compute the same
    /// key twice, in which case the last write wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<StencilPoseAdvice>>
        AdviceCache = new(StringComparer.Ordinal);

    /// <summary>Shared F31 output record key.</summary>
    public const string OutputRecordKey = "f31.outputs";
    public static IReadOnlyList<string> Poses => StencilTemplateDefinition.Poses;
    public static CadRigidPose Frame(string pose, double rotationDegrees) =>
        StencilTemplateDefinition.PoseFrame(pose, rotationDegrees);

    public static string PoseKey(string pose) => StencilTemplateDefinition.PoseKey(pose);

    public static IReadOnlyList<double> Envelope(CadMeshData mesh, string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.RotatedSize(mesh, Frame(pose, rotationDegrees));
    }

    public static IReadOnlyList<double> Envelope(StencilEvaluation result, string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An evaluation without a mesh has an envelope of three zeros.
        if (result.Mesh is not { } mesh) return new double[3];
        // A non-finite rotation, whether passed in or taken from the spec, is replaced with 0.
        double rotation = rotationDegrees ?? result.Spec.Output.Rotation;
        return Envelope(mesh, pose ?? result.Spec.Output.Pose,
            double.IsFinite(rotation) ? rotation : 0);
    }

    public static bool FitsDevice(StencilEvaluation result, StencilDevice? device = null,
        string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Returns false when there is no mesh; without an explicit device, the evaluation's own
        // device is checked.
        return result.Mesh is not null && (device ?? result.Device).Fits(Envelope(result, pose, rotationDegrees));
    }

    /// <summary>Advises printability estimates without claiming a slicer result.</summary>
    public static IReadOnlyList<StencilPoseAdvice> Advice(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The evaluation depends only on mesh geometry, never UI-only label parameters.
        string key = PlanterGeometry.LocalFingerprint(mesh);
        if (AdviceCache.TryGetValue(key, out var cached)) return cached;
        var probes = new List<(string Pose, double Overhang, double Bed, double MaxHeight)>();
        // cos 45°. A triangle counts only when the z part of its unit normal is at or below about
        // -0.707, that is, when it faces within 45° of straight down.
        double cos = Math.Cos(Math.PI / 4);
        foreach (string pose in Poses)
        {
            var frame = Frame(pose, 0);
            // Vertices are turned into the pose frame at rotation 0. The lowest local Z is the bed
            // level, and an empty mesh gives 0.
            var local = mesh.Vertices.Select(v => frame.Direction(v.Position)).ToArray();
            double zero = local.Length == 0 ? 0 : local.Min(q => q.Z);
            double overhang = 0, bed = 0, height = 0;
            int[] i = mesh.TriangleIndices;
            // The loop stops at the last full triple, so any trailing indices are ignored.
            for (int k = 0; k + 2 < i.Length; k += 3)
            {
                var a = local[i[k]]; var b = local[i[k + 1]]; var c = local[i[k + 2]];
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z,
                    vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                // The cross product's length is twice the triangle's area, hence the later area /
                // 2.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double area = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Degenerate triangles are skipped to avoid dividing by a near-zero length.
                if (area < 1e-12 || nz / area > -cos) continue;
                double z = (a.Z + b.Z + c.Z) / 3 - zero;
                // A centroid within 1e-6 of the lowest point counts as bed contact. For example, a
                // downward face with z values 0, 0, 0 adds to bed, while one with centroid 5 adds
                // to overhang and raises height to 5.
                if (z < 1e-6) bed += area / 2; else { overhang += area / 2; height = Math.Max(height, z); }
            }
            probes.Add((pose, overhang, bed, height));
        }
        (string Pose, double Overhang, double Bed, double MaxHeight)? best = null;
        // Poses without bed area cannot be recommended. The best pose minimises overhang, breaking
        // near-ties within 1e-6 by larger bed area; if both still tie, the earlier pose in Poses
        // order stays best.
        foreach (var probe in probes.Where(p => p.Bed > 1e-6))
        {
            if (best is not { } top || probe.Overhang < top.Overhang - 1e-6 ||
                (Math.Abs(probe.Overhang - top.Overhang) <= 1e-6 && probe.Bed > top.Bed + 1e-6))
                best = probe;
        }
        IReadOnlyList<StencilPoseAdvice> result = [.. probes.Select(x =>
        {
            bool no = x.Bed <= 1e-6;
            bool rec = x.Pose == best?.Pose;
            // Other poses with bed area whose overhang and bed both match the best within 1e-6 are
            // marked as tied. When no pose has bed area, nothing is recommended or tied.
            bool tie = best is { } chosen && x.Pose != chosen.Pose && x.Bed > 1e-6 &&
                Math.Abs(x.Overhang - chosen.Overhang) <= 1e-6 &&
                Math.Abs(x.Bed - chosen.Bed) <= 1e-6;
            return new StencilPoseAdvice(x.Pose, x.Overhang, x.Bed, x.MaxHeight, no, rec, tie);
        })];
        // The cache is emptied wholesale once it holds more than 64 entries, before the new list
        // is stored.
        if (AdviceCache.Count > 64) AdviceCache.Clear();
        AdviceCache[key] = result;
        return result;
    }

    /// <summary>Advises printability from an evaluated F31 stencil.</summary>
    public static IReadOnlyList<StencilPoseAdvice> Advice(StencilEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Mesh is { } mesh ? Advice(mesh) : [];
    }

    public static string AdviceText(IReadOnlyList<StencilPoseAdvice> advice)
    {
        ArgumentNullException.ThrowIfNull(advice);
        var best = advice.FirstOrDefault(a => a.Recommended);
        if (best is null) return "";
        // Short keeps the pose name only up to its first full-width "（".
        static string Short(string pose) => StencilTemplateDefinition.PoseName(pose).Split('（')[0];
        // Only the first tied pose is named in the text, and no recommended pose gives an empty
        // string.
        var tie = advice.FirstOrDefault(a => a.Tied);
        return tie is null ? StencilParameterResolver.Phrase("advice.one", Short(best.Pose))
            : StencilParameterResolver.Phrase("advice.tied", Short(best.Pose), Short(tie.Pose));
    }

    /// <summary>
    /// Matches backslash, slash, colon, wildcard, quote, angle-bracket and pipe characters, plus
    /// control characters below U+0020.
    /// </summary>
    [GeneratedRegex("[\\\\/:*?\"<>|\\u0000-\\u001f]")]
    private static partial Regex UnsafeName();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex("^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();

    /// <summary>
    /// A null name becomes "" and then the fallback "F31". Whitespace runs collapse to single
    /// spaces, and trailing dots and spaces are trimmed. Reserved device names are checked on the
    /// part before the first dot, so "con.stl" becomes "_con.stl". The result is cut to 80
    /// characters.
    /// </summary>
    public static string SafeName(string name)
    {
        string value = UnsafeName().Replace(name ?? "", "_");
        value = Whitespace().Replace(value, " ").Trim().TrimEnd('.', ' ');
        if (value.Length == 0) value = "F31";
        if (ReservedName().IsMatch(value.Split('.')[0])) value = "_" + value;
        return value.Length <= 80 ? value : value[..80];
    }
}

/// <summary>2-D axis-aligned rectangle for F31 overlap measurement.</summary>
public readonly record struct StencilRect(double X0, double X1, double Y0, double Y1)
{
    /// <summary>
    /// Corners go around the rectangle starting at (X0, Y0), as long pairs produced by Q.
    /// </summary>
    internal (long X, long Y)[] Corners() =>
    [
        (CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y0)),
        (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y0)),
        (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y1)),
        (CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y1)),
    ];

    internal Clipper2Lib.Path64 Path()
    {
        var path = new Clipper2Lib.Path64(4);
        foreach (var (x, y) in Corners()) path.Add(new Clipper2Lib.Point64(x, y));
        return path;
    }

    public double OverlapArea(Clipper2Lib.Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // A rectangle thinner than 1e-12 on either axis, or an empty region, gives 0 without
        // clipping.
        if (X1 - X0 < 1e-12 || Y1 - Y0 < 1e-12 || region.Count == 0) return 0;
        var rect = new Clipper2Lib.Paths64 { Path() };
        // The result is the area of the rectangle's intersection with the region, as computed by
        // the CookieCutter planar helpers.
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(rect, region));
    }
}
