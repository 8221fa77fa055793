/*
 * Computes print-orientation output data for a bookmark evaluation: pose frames, the rotated
 * bounding envelope and whether it fits a device, per-pose overhang advice, status text lines, a
 * frozen output entry and file names safe for the file system. Most public methods take either a
 * raw mesh with an explicit pose, or an evaluation whose spec's output pose and rotation fill in
 * any argument left null. Advice results are cached in a shared static dictionary keyed by a mesh
 * fingerprint, and the text builders combine Summary, EnvelopeLine and the advice rows into the
 * final report.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>F34 4.3.3-4.3.4: orientation preview, overhang draft from actual geometry, envelope, and batch filenames.</summary>
public static partial class BookmarkOutput
{
    public const string OutputRecordKey = "f34.outputs";

    public static IReadOnlyList<string> Poses => BookmarkTemplateDefinition.Poses;

    /// <summary>
    /// A non-finite rotation (NaN or infinity) is replaced by 0 before the frame is built.
    /// </summary>
    public static CadRigidPose OutMat(string pose, double rotationDegrees)
        => BookmarkTemplateDefinition.PoseFrame(pose, double.IsFinite(rotationDegrees) ? rotationDegrees : 0);

    public static CadRigidPose OutMat(BookmarkEvaluation result, string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        return OutMat(pose ?? result.Spec.Output.Pose, rotationDegrees ?? result.Spec.Output.Rotation);
    }

    public static string PoseKey(string pose) => BookmarkTemplateDefinition.PoseKey(pose);

    public static IReadOnlyList<double> Envelope(CadMeshData mesh, string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.RotatedSize(mesh, OutMat(pose, rotationDegrees));
    }

    public static IReadOnlyList<double> Envelope(BookmarkEvaluation result, string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var mesh = result.Mesh;
        // A missing or vertex-less mesh gives a zero envelope instead of being rotated.
        if (mesh is null || mesh.Vertices.Length == 0) return [0, 0, 0];
        return Envelope(mesh, pose ?? result.Spec.Output.Pose, rotationDegrees ?? result.Spec.Output.Rotation);
    }

    public static bool FitsDevice(BookmarkEvaluation result, BookmarkDevice? device = null,
        string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Without a non-empty mesh this returns false and never asks the device.
        return result.Mesh is { Vertices.Length: > 0 } && (device ?? result.Device)
            .Fits(Envelope(result, pose, rotationDegrees));
    }

    public static IReadOnlyList<BookmarkPoseAdvice> Advice(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Results are reused for any mesh with the same fingerprint, so every caller with that
        // fingerprint gets the same list instance.
        var key = PlanterGeometry.LocalFingerprint(mesh);
        if (AdviceCache.TryGetValue(key, out var cached)) return cached;

        // The constant is π/4, so cos45 ≈ 0.7071 and a face counts only if its normal points more
        // than 45° below horizontal.
        const double c45 = 0.7853981633974483; var cos45 = Math.Cos(c45);
        var draft = new List<(string Pose, double Overhang, double Bed, double Z, int Order)>();
        for (var i = 0; i < Poses.Count; i++)
        {
            var mat = OutMat(Poses[i], 0);
            // Each pose is evaluated at rotation 0.
            var points = mesh.Vertices.Select(v => mat.Direction(v.Position)).ToArray();
            // zMin is the bed height in this pose; bed contact and overhang heights are measured
            // from it.
            var zMin = points.Length == 0 ? 0 : points.Min(q => q.Z);
            const double tolerance = 1e-6;
            double over = 0, bed = 0, maxBed = 0;
            var indices = mesh.TriangleIndices;
            for (var j = 0; j + 2 < indices.Length; j += 3)
            {
                var a = points[indices[j]]; var b = points[indices[j + 1]]; var c = points[indices[j + 2]];
                var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
                var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
                // The normal is the cross product of (b−a) and (c−a), so its direction follows the
                // triangle's vertex order and its length is twice the triangle area.
                var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
                var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Degenerate triangles are skipped, as are faces that are not steep enough
                // downward: a face pointing straight down has nz/len = −1 and is kept, one tilted
                // 60° from straight down has −0.5 and is skipped.
                if (len / 2 < 1e-12 || nz / len >= -cos45) continue;
                var hi = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                var lo = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                // A downward face whose highest vertex lies within 1e-6 of zMin rests on the bed
                // and adds its area to bed; any other adds to overhang, and Z records the largest
                // height of such a face's lowest vertex above the bed.
                if (hi - zMin < tolerance) bed += len / 2;
                else { over += len / 2; maxBed = Math.Max(maxBed, lo - zMin); }
            }
            draft.Add((Poses[i], over, bed, maxBed, i));
        }
        // Only poses with bed contact can be recommended; the lowest overhang wins, then the
        // larger bed area, then the earlier pose, with differences up to 1e-6 treated as ties. If
        // no pose has bed contact, best stays null and nothing is recommended.
        var best = draft.Where(r => r.Bed > 1e-6)
            .OrderBy(r => r, Comparer<(string Pose, double Overhang, double Bed, double Z, int Order)>.Create((a, b) =>
                Math.Abs(a.Overhang - b.Overhang) > 1e-6 ? a.Overhang.CompareTo(b.Overhang) :
                Math.Abs(a.Bed - b.Bed) > 1e-6 ? b.Bed.CompareTo(a.Bed) : a.Order.CompareTo(b.Order)))
            .Select(r => r.Pose).FirstOrDefault();
        var advice = new List<BookmarkPoseAdvice>();
        advice.AddRange(draft.Select(x =>
            new BookmarkPoseAdvice(x.Pose, x.Overhang, x.Bed, x.Z, x.Bed <= 1e-6, x.Pose == best)));
        IReadOnlyList<BookmarkPoseAdvice> readonlyAdvice = [.. advice];
        // The cache is emptied completely once it holds more than 64 entries, rather than evicting
        // single keys.
        if (AdviceCache.Count > 64) AdviceCache.Clear();
        AdviceCache[key] = readonlyAdvice;
        return readonlyAdvice;
    }

    public static IReadOnlyList<BookmarkPoseAdvice> Advice(BookmarkEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Advice uses the body mesh, not result.Mesh, and gives an empty list unless the body is
        // valid.
        return result.Body is { Valid: true } body ? Advice(body.Mesh) : Array.Empty<BookmarkPoseAdvice>();
    }

    public static string AdviceText(IReadOnlyList<BookmarkPoseAdvice> advice)
    {
        ArgumentNullException.ThrowIfNull(advice);
        var best = advice.FirstOrDefault(a => a.Recommended);
        // An empty string means no pose was recommended; Lines relies on this to skip the line.
        return best is null ? "" : BookmarkStatusText.T("bmo.advice", ShortPose(best.Pose));
    }

    public static string AdviceRow(BookmarkPoseAdvice row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return BookmarkStatusText.T("bmo.advice.row", ShortPose(row.Pose),
            BookmarkParameterResolver.R(row.Overhang, 1), BookmarkParameterResolver.R(row.Bed, 1),
            row.NoBed ? BookmarkStatusText.T("bmo.advice.noBed") : "",
            row.Recommended ? BookmarkStatusText.T("bmo.advice.rec") : "");
    }

    public static string EnvelopeLine(BookmarkEvaluation result, BookmarkDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Non-drawable results produce an empty line rather than an envelope.
        if (!result.Drawable) return "";
        var env = Envelope(result);
        return BookmarkStatusText.T("bmo.envelope", string.Join(" × ", env.Select(v => BookmarkParameterResolver.R(v, 3))),
            BookmarkStatusText.T(FitsDevice(result, device) ? "bmo.envelope.fit" : "bmo.envelope.out"));
    }

    public static string Summary(BookmarkEvaluation result, string? pose = null,
        double? rotationDegrees = null, BookmarkDevice? device = null, bool slice = false)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Checks run in order: pending, then invalid, and only then is the envelope computed.
        if (result.Pending) return BookmarkStatusText.T("bmo.pending", BookmarkParameterResolver.StateWord("pend"));
        if (!result.IsValid)
            return BookmarkStatusText.T("bmo.bad",
                result.Errors.FirstOrDefault()?.Head ?? BookmarkStatusText.T("bms.noSolid"));
        var box = device ?? result.Device;
        var env = Envelope(result, pose, rotationDegrees);
        var text = BookmarkParameterResolver.Size(env);
        var body = box.Fits(env)
            ? BookmarkStatusText.T("bmo.ok", BookmarkStatusText.T("bmo.lead"), text)
            : BookmarkStatusText.T("bmo.limit", text, BookmarkParameterResolver.R(env[2], 2),
                string.Join("×", box.Size.Select(v => BookmarkParameterResolver.R(v, 2))),
                BookmarkStatusText.T(slice ? "bmo.limit.slice" : "bmo.limit.export"));
        return body + BookmarkStatusText.T("bmo.status", result.Status.Line()) +
            (result.Default90 ? BookmarkStatusText.T("bmo.def90") : "") + BookmarkStatusText.T("bmo.real");
    }

    public static IReadOnlyList<string> Lines(BookmarkEvaluation result, BookmarkDevice? device = null,
        bool slice = false)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The summary is always the first line, even for pending or invalid results.
        var lines = new List<string> { Summary(result, device: device, slice: slice) };
        // Non-drawable results stop after the summary.
        if (!result.Drawable) return lines;
        lines.Add(EnvelopeLine(result, device));
        var advice = Advice(result);
        lines.AddRange(advice.Select(AdviceRow));
        var best = AdviceText(advice);
        if (best.Length > 0) lines.Add(best);
        lines.Add(BookmarkStatusText.T("bmo.note"));
        lines.Add(BookmarkStatusText.T("bmo.refs"));
        return lines;
    }

    /// <summary>F51 §3.2.4: frozen output identity; F49/F50 interaction is applied only by the consumer.</summary>
    public static BookmarkOutputEntry? Entry(BookmarkEvaluation result, Guid itemId, int instanceVersion,
        int memberVersion, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // With no signature no entry is produced.
        if (result.Signature is not { } signature) return null;
        var selectedPose = PoseKey(pose ?? result.Spec.Output.Pose);
        var value = rotationDegrees ?? result.Spec.Output.Rotation;
        return new BookmarkOutputEntry("body", itemId, instanceVersion, memberVersion,
            selectedPose, double.IsFinite(value) ? value : 0, Envelope(result, selectedPose, value),
            signature, BookmarkCheckRules.Current);
    }

    public static string SafeName(string name)
    {
        // Path separators, wildcard and quote characters and control characters U+0000–U+001F each
        // become an underscore, and null is treated as empty.
        var value = UnsafeName().Replace(name ?? "", "_");
        value = Whitespace().Replace(value, " ").Trim().TrimEnd('.', ' ');
        if (value.Length == 0) value = BookmarkStatusText.T("bmo.fileName");
        // Reserved device names are matched on the part before the first dot, so "con.txt" becomes
        // "_con.txt" while "console.txt" is unchanged.
        if (ReservedName().IsMatch(value.Split('.')[0])) value = "_" + value;
        // Names are cut to 80 characters after all other steps.
        return value.Length <= 80 ? value : value[..80];
    }

    public static IReadOnlyList<string> SafeNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Duplicates are detected case-insensitively on the cleaned name, so "A", "a", "a" become
        // "A", "a (2)", "a (3)".
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in names)
        {
            var stem = SafeName(name);
            var candidate = stem;
            var n = 2;
            // Numbering starts at 2 and increases until the suffixed candidate is not already
            // used, including names that came in with such a suffix.
            while (!used.Add(candidate))
            {
                candidate = stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                n++;
            }
            result.Add(candidate);
        }
        return result;
    }

    internal static void ClearCache() => AdviceCache.Clear();

    /// <summary>
    /// Shared by all callers and threads; ClearCache and the size check in Advice are the only ways
    /// to drop entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<BookmarkPoseAdvice>> AdviceCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps only the text before the first full-width opening parenthesis of the pose's display
    /// name.
    /// </summary>
    private static string ShortPose(string pose) => BookmarkTemplateDefinition.PoseName(pose).Split('（')[0];
    [GeneratedRegex(@"[\\/:*?""<>|\u0000-\u001f]")] private static partial Regex UnsafeName();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    [GeneratedRegex(@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}
