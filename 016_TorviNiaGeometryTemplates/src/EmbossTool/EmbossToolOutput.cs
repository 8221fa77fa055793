using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Settled-pose flat contact and the ranked print-direction advice.</summary>
public sealed record EmbossToolPoseAdvice(string Pose, double Overhang, double Bed, double MaxHeight, bool NoBed, bool Recommended);

/// <summary>
/// Output poses, export envelopes, print-direction advice, file names and manifest lines.
/// </summary>
public static partial class EmbossToolOutput
{
    /// <summary>Record key for the output choices.</summary>
    public const string OutputRecordKey = "f32.outputs";

    /// <summary>Ordered pose keys of a role.</summary>
    public static IReadOnlyList<string> Poses(string role) => EmbossToolTemplateDefinition.PoseKeysOf(role);

    /// <summary>
    /// Output pose frame of a role; a non-finite rotation counts as zero.
    /// </summary>
    public static CadRigidPose Frame(string role, string pose, double rotationDegrees)
        => EmbossToolTemplateDefinition.PoseFrame(role, pose, double.IsFinite(rotationDegrees) ? rotationDegrees : 0);

    /// <summary>
    /// Settled X/Y/Z span of the mesh under the pose.
    /// </summary>
    public static IReadOnlyList<double> Envelope(CadMeshData mesh, string role, string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.RotatedSize(mesh, Frame(role, pose, rotationDegrees));
    }

    /// <summary>
    /// Envelope of a produced part; pose and rotation default to the stored output choice,
    /// and a part without a mesh measures zero.
    /// </summary>
    public static IReadOnlyList<double> Envelope(EmbossToolEvaluation result, string role, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.Mesh(role);
        // Missing pose or rotation falls back to the spec's stored output choice.
        return mesh == null ? new[] { 0d, 0d, 0d } : Envelope(mesh, role, pose ?? result.Spec.Output.Pose(role), rotationDegrees ?? result.Spec.Output.Rotation);
    }

    /// <summary>
    /// Whether the produced part's envelope fits the device.
    /// </summary>
    public static bool FitsDevice(EmbossToolEvaluation result, string role, EmbossToolDevice? device = null, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A role with no produced part never fits, whatever its envelope.
        return result.Part(role) is not null && (device ?? result.Device).Fits(Envelope(result, role, pose, rotationDegrees));
    }

    /// <summary>
    /// Overhang and bed-contact area for each pose of the role; the pose with the least overhang that rests
    /// on the bed is recommended. Results are cached by mesh fingerprint.
    /// </summary>
    public static IReadOnlyList<EmbossToolPoseAdvice> Advice(CadMeshData mesh, string role)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        var fingerprint = role + "|" + PlanterGeometry.LocalFingerprint(mesh);
        if (AdviceCache.TryGetValue(fingerprint, out var hit)) return hit;
        const double planeTolerance = 1e-6;
        // Cos 45° is about 0.707, so only faces whose normal points downward by more than 45° from
        // horizontal count as facing down; steeper side walls are skipped.
        var flatEpsilon = Math.Cos(Math.PI / 4);
        var rows = new List<(string Pose, double Overhang, double Bed, double MaxHeight, int Order)>();
        var poses = Poses(role);
        for (var i = 0; i < poses.Count; i++)
        {
            var frame = Frame(role, poses[i], 0);
            // The advice is computed at zero rotation, so it does not depend on the stored output
            // rotation.
            var world = mesh.Vertices.Select(v => frame.Direction(v.Position)).ToArray();
            // The lowest vertex after the pose rotation is the bed plane; an empty mesh uses zero.
            var floor = world.Length == 0 ? 0 : world.Min(q => q.Z);
            double overhang = 0, bed = 0, maxHeight = 0;
            var triangles = mesh.TriangleIndices;
            for (var f = 0; f + 2 < triangles.Length; f += 3)
            {
                var a = world[triangles[f]];
                var b = world[triangles[f + 1]];
                var c = world[triangles[f + 2]];
                var ux = b.X - a.X;
                var uy = b.Y - a.Y;
                var uz = b.Z - a.Z;
                var vx = c.X - a.X;
                var vy = c.Y - a.Y;
                var vz = c.Z - a.Z;
                var nx = uy * vz - uz * vy;
                var ny = uz * vx - ux * vz;
                var nz = ux * vy - uy * vx;
                var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // The cross product length is twice the triangle area; degenerate faces below
                // 1e-12 area and faces not pointing down are skipped.
                if (length / 2 < 1e-12 || nz / length >= -flatEpsilon) continue;
                var highest = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                var lowest = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                // A downward face whose highest corner sits within 1e-6 of the floor lies on the
                // bed and adds contact area; otherwise it is overhang.
                if (highest - floor < 1e-6) bed += length / 2;
                else
                {
                    overhang += length / 2;
                    // MaxHeight is the largest lift of an overhang face's lowest corner above the
                    // bed, e.g. a face at z 4..5 over floor 1 gives 3.
                    maxHeight = Math.Max(maxHeight, lowest - floor);
                }
            }
            rows.Add((poses[i], overhang, bed, maxHeight, i));
        }
        // Only poses with bed contact above the tolerance qualify. The ranking uses least
        // overhang, then most bed area, then pose order, with ties inside 1e-6 falling through.
        // Best stays null if no pose touches the bed.
        var best = rows.Where(r => r.Bed > planeTolerance)
            .OrderBy(r => r, Comparer<(string Pose, double Overhang, double Bed, double MaxHeight, int Order)>.Create((a, b) =>
                Math.Abs(a.Overhang - b.Overhang) > planeTolerance ? a.Overhang.CompareTo(b.Overhang)
                : Math.Abs(a.Bed - b.Bed) > planeTolerance ? b.Bed.CompareTo(a.Bed)
                : a.Order.CompareTo(b.Order)))
            .Select(r => r.Pose).FirstOrDefault();
        var ranked = new List<EmbossToolPoseAdvice>();
        ranked.AddRange(rows.Select(x =>
            new EmbossToolPoseAdvice(x.Pose, x.Overhang, x.Bed, x.MaxHeight, x.Bed <= planeTolerance, x.Pose == best)));
        IReadOnlyList<EmbossToolPoseAdvice> result = ranked;
        // Once the cache holds more than 64 entries it is cleared completely rather than trimmed;
        // the key includes the role because poses differ per role.
        if (AdviceCache.Count > 64) AdviceCache.Clear();
        AdviceCache[fingerprint] = result;
        return result;
    }

    private static readonly ConcurrentDictionary<string, IReadOnlyList<EmbossToolPoseAdvice>> AdviceCache = new(StringComparer.Ordinal);

    /// <summary>Advice for the part the result produced; empty when it has no mesh.</summary>
    public static IReadOnlyList<EmbossToolPoseAdvice> Advice(EmbossToolEvaluation result, string role)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.Mesh(role);
        return mesh == null ? Array.Empty<EmbossToolPoseAdvice>() : Advice(mesh, role);
    }

    /// <summary>
    /// Advisory sentence naming the recommended pose; empty when no pose is recommended.
    /// </summary>
    public static string AdviceText(IReadOnlyList<EmbossToolPoseAdvice> advice, string role)
    {
        ArgumentNullException.ThrowIfNull(advice);
        var best = advice.FirstOrDefault(a => a.Recommended);
        // Only the text before the full-width parenthesis is used, dropping any parenthetical part
        // of the pose name.
        return best == null ? "" : EmbossToolParameterResolver.Phrase("out.advice", EmbossToolTemplateDefinition.PoseName(role, best.Pose).Split('（')[0]);
    }

    [GeneratedRegex("[\\\\/:*?\"<>|\\x00-\\x1f]")] private static partial Regex UnsafeName();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    [GeneratedRegex("^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();

    /// <summary>Platform-neutral export filename stem.</summary>
    public static string SafeName(string name)
    {
        // Path separators, wildcard and quote characters and control codes become underscores; a
        // null name is treated as empty.
        var cleaned = UnsafeName().Replace(name ?? "", "_");
        cleaned = Whitespace().Replace(cleaned, " ").Trim().TrimEnd('.', ' ');
        // A name that is empty after cleaning falls back to the "F32" stem.
        if (cleaned.Length == 0) cleaned = "F32";
        // Only the part before the first dot is tested, so "con.stl" is also prefixed, e.g.
        // becoming "_con.stl".
        if (ReservedName().IsMatch(cleaned.Split('.')[0])) cleaned = "_" + cleaned;
        // The name is cut at 80 characters, after the reserved-name prefix has been added.
        return cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

    /// <summary>
    /// Manifest lines: one per produced part with its pose and settled size, then a note naming the produced
    /// parts when only some members were produced, then a hardware note for rollers.
    /// </summary>
    public static IReadOnlyList<string> ManifestLines(EmbossToolEvaluation result, IEnumerable<string>? roles = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Requested roles without a produced part are dropped, so every later line refers only to
        // parts that exist.
        var wanted = (roles ?? result.Members).Where(r => result.Part(r) is not null).ToList();
        var lines = new List<string>(wanted.Count + 2);
        foreach (var role in wanted)
            lines.Add(EmbossToolParameterResolver.Phrase("out.member", EmbossToolTemplateDefinition.RoleName(role),
                EmbossToolTemplateDefinition.PoseName(role, result.Spec.Output.Pose(role)).Split('（')[0],
                EmbossToolParameterResolver.Size(Envelope(result, role, null, null))));
        // The partial note appears only when some but not all members were produced.
        if (wanted.Count > 0 && wanted.Count < result.Members.Count)
            lines.Add(EmbossToolParameterResolver.Phrase("out.partial", string.Join("、", wanted.Select(EmbossToolTemplateDefinition.RoleName))));
        // The hardware note is added for rollers only when at least one part was produced.
        if (result.Spec.IsRoller && wanted.Count > 0) lines.Add(EmbossToolParameterResolver.Phrase("out.hardware"));
        return lines;
    }
}
