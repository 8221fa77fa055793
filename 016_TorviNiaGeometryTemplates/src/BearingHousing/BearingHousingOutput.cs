/*
 * Turns a bearing-housing part into a printable output: it picks a pose for a role, either the
 * recommended one or an "edit" pose with a fixed or caller-supplied 3×3 row-major rotation, and
 * wraps it in a transform with an H/V direction. Place then measures the rotated mesh's envelope
 * and derives a translation, and Apply bakes rotation and translation into a new mesh, so
 * Transform, Place and Apply run in that order. Advice scores every pose of a role by
 * downward-facing area that rests on the floor against area left hanging, and marks the best.
 * SafeName and UniqueFileNames build Windows-legal, case-insensitively distinct file names.
 */
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.BearingHousing;

public static partial class BearingHousingOutput
{
    public static string EditPoseName => BearingHousingOutputContext.T("bho.edit");

    public static BearingHousingPose RecommendedPose(BearingHousingSpec spec, string role)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(role);
        // If spec.Poses has no entry for role, the dictionary value type's default is passed on
        // and PoseDef decides.
        return BearingHousingTemplateDefinition.PoseDef(role, spec.Poses.GetValueOrDefault(role), spec.Structure);
    }

    /// <summary>
    /// Edit mode returns "edit" without touching spec, so a null spec only fails in the other mode.
    /// </summary>
    public static string PoseId(BearingHousingSpec spec, string role, BearingHousingOutputMode mode) =>
        mode == BearingHousingOutputMode.Edit ? "edit" : RecommendedPose(spec, role).Id;

    public static BearingHousingOutputTransform Transform(BearingHousingSpec spec, string role, string poseId)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(poseId);
        // "edit" is a reserved id: this overload always uses the definition's fixed EditMatrix,
        // never a caller matrix.
        if (poseId == "edit")
        {
            IReadOnlyList<double> matrix = BearingHousingTemplateDefinition.EditMatrix;
            return new BearingHousingOutputTransform(role, "edit", EditPoseName, matrix, DirectionOf(matrix), 0.0);
        }

        // An id not in the role's pose table throws rather than silently falling back to the
        // recommended pose.
        BearingHousingPose pose = BearingHousingTemplateDefinition.PosesOf(role, spec.Structure)
                                      .FirstOrDefault(p => p.Id == poseId)
                                  ?? throw new ArgumentException($"姿态「{poseId}」不在角色 {role} 的姿态表里：不回退到推荐姿态。", nameof(poseId));
        return new BearingHousingOutputTransform(role, pose.Id, pose.Name, pose.Matrix, DirectionOf(pose.Matrix), 0.0);
    }

    public static BearingHousingOutputTransform Transform(BearingHousingSpec spec, string role, BearingHousingOutputMode mode) =>
        Transform(spec, role, PoseId(spec, role, mode));

    public static BearingHousingOutputTransform Transform(
        BearingHousingSpec spec,
        string role,
        string poseId,
        IReadOnlyList<double>? editMatrix)
    {
        ArgumentNullException.ThrowIfNull(poseId);
        // A null editMatrix with "edit" ends up on the fixed EditMatrix; spec and role are checked
        // by the delegated overload in that path.
        if (poseId != "edit" || editMatrix is null)
        {
            return Transform(spec, role, poseId);
        }

        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(role);
        double[] matrix = CleanMatrix(editMatrix);
        return new BearingHousingOutputTransform(
            role, "edit", EditPoseName, matrix, DirectionOf(matrix), 0.0);
    }

    /// <summary>编辑坐标系到世界坐标系的旋转矩阵 → 本输出器的 3×3 矩阵。</summary>
    public static IReadOnlyList<double> EditMatrixOf(CadRigidPose toWorld)
    {
        ArgumentNullException.ThrowIfNull(toWorld);
        // Each world axis of the pose becomes a column of the row-major list, so indices 0–2 hold
        // the X components of the X, Y and Z axes.
        return CleanMatrix(
        [
            toWorld.X.X, toWorld.Y.X, toWorld.Z.X,
            toWorld.X.Y, toWorld.Y.Y, toWorld.Z.Y,
            toWorld.X.Z, toWorld.Y.Z, toWorld.Z.Z
        ]);
    }

    private static double[] CleanMatrix(IReadOnlyList<double> matrix)
    {
        // Exactly 9 finite entries are required; NaN or infinity in any slot throws.
        if (matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v)))
        {
            throw new ArgumentException("编辑变换必须是 9 个有限分量的 3×3 矩阵。", nameof(matrix));
        }

        double[] result = new double[9];
        for (int i = 0; i < 9; i++)
        {
            double value = matrix[i];
            // Values within 1e-12 of -1, 0 or 1 snap to that integer, e.g. 6.1e-17 → 0 and
            // -0.9999999999999998 → -1, while 0.5 or 2.0 pass through; adding 0.0 turns -0.0 into
            // +0.0 so it formats as "0", not "-0".
            double rounded = Math.Round(value);
            result[i] = Math.Abs(value - rounded) <= 1e-12 && Math.Abs(rounded) <= 1.0
                ? rounded + 0.0
                : value;
        }
        return result;
    }

    public static string BodyDirection(BearingHousingSpec spec, BearingHousingOutputMode mode)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return BearingHousingTemplateDefinition.OutputDirection(PoseId(spec, "body", mode), spec.Structure);
    }

    public static string DirectionOf(IReadOnlyList<double> matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        // Index 7 is row 2, column 1, the Z component of the part's Y axis: identity gives 0 →
        // "H", a quarter turn about X gives ±1 → "V"; lists shorter than 8 entries throw.
        return Math.Abs(matrix[7]) > 0.5 ? "V" : "H";
    }

    public static BearingHousingOutputPlacement Place(CadMeshData mesh, BearingHousingOutputTransform transform)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(transform);
        // The translation centres the envelope on X and Y and lifts its lowest point to Z = 0,
        // e.g. X 10..30, Y -4..6, Z 5..20 gives (-20, -1, -5).
        HandStampBox3 envelope = BearingHousingEnvelope.Box(mesh, transform.Matrix);
        return new BearingHousingOutputPlacement(
            transform,
            envelope,
            new CadVector3(-(envelope.X0 + envelope.X1) / 2.0, -(envelope.Y0 + envelope.Y1) / 2.0, -envelope.Z0));
    }

    /// <summary>
    /// The placement must come from Place on this same mesh for the translation to match. Normals
    /// are only rotated, never translated, and both vertex and index arrays are fresh copies.
    /// </summary>
    public static CadMeshData Apply(CadMeshData mesh, BearingHousingOutputPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(placement);
        IReadOnlyList<double> matrix = placement.Transform.Matrix;
        var translation = placement.Translation;
        var vertices = new CadMeshVertex[mesh.Vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            var vertex = mesh.Vertices[i];
            CadVector3 position = BearingHousingEnvelope.Rotate(matrix, vertex.Position);
            vertices[i] = vertex with
            {
                Position = new(position.X + translation.X, position.Y + translation.Y, position.Z + translation.Z),
                Normal = BearingHousingEnvelope.Rotate(matrix, vertex.Normal)
            };
        }

        return mesh with { Vertices = vertices, TriangleIndices = mesh.TriangleIndices.ToArray() };
    }

    public static IReadOnlyList<BearingHousingPoseAdvice> Advice(
        CadMeshData mesh,
        string role,
        BearingHousingStructure structure)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(role);
        const double minArea = 1e-6;
        // cos 45°: only triangles whose unit normal points down by more than 45° from horizontal
        // count at all.
        double supportNormalZ = Math.Cos(Math.PI / 4.0);
        var poses = BearingHousingTemplateDefinition.PosesOf(role, structure);
        var rows = new List<(BearingHousingPose pose, double risk, double bearing, int order)>();
        for (int p = 0; p < poses.Count; p++)
        {
            var matrix = poses[p].Matrix;
            CadVector3[] rotated = mesh.Vertices.Select(v => BearingHousingEnvelope.Rotate(matrix, v.Position)).ToArray();
            // An empty mesh gives floor 0 and no triangles, so risk and bearing both stay 0 and
            // the pose is never chosen.
            double floor = rotated.Length == 0 ? 0.0 : rotated.Min(q => q.Z);
            double risk = 0.0;
            double bearing = 0.0;
            for (int i = 0; i + 2 < mesh.TriangleIndices.Length; i += 3)
            {
                var a = rotated[mesh.TriangleIndices[i]];
                var b = rotated[mesh.TriangleIndices[i + 1]];
                var c = rotated[mesh.TriangleIndices[i + 2]];
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                // Cross product for winding a→b→c; its length is twice the triangle's area, so nz
                // / doubleArea is the unit normal's Z.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double doubleArea = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // A face pointing straight down (-1) is counted; one tilted 60° from down (-0.5)
                // is skipped.
                if (doubleArea / 2.0 < 1e-12 || nz / doubleArea >= -supportNormalZ)
                {
                    continue;
                }

                // A downward face lying entirely within 1e-6 of the lowest point rests on the
                // build floor; anything higher hangs in the air.
                if (Math.Max(a.Z, Math.Max(b.Z, c.Z)) - floor < 1e-6)
                {
                    bearing += doubleArea / 2.0;
                }
                else
                {
                    risk += doubleArea / 2.0;
                }
            }

            rows.Add((poses[p], risk, bearing, p));
        }

        // Only poses with real bearing area compete: least risk wins, then most bearing, then
        // table order, with ties inside 1e-6 treated as equal; if none qualify, best stays null
        // and no pose is marked.
        string? best = rows.Where(r => r.bearing > minArea)
            .OrderBy(r => r, Comparer<(BearingHousingPose pose, double risk, double bearing, int order)>.Create((a, b) =>
                Math.Abs(a.risk - b.risk) > minArea ? a.risk.CompareTo(b.risk) :
                Math.Abs(a.bearing - b.bearing) > minArea ? b.bearing.CompareTo(a.bearing) : a.order.CompareTo(b.order)))
            .Select(r => r.pose.Id)
            .FirstOrDefault();
        // One row per pose, in table order; the sixth argument is true when the pose has no
        // meaningful bearing area.
        return [.. rows.Select(r => new BearingHousingPoseAdvice(
            r.pose.Id, r.pose.Name, r.pose.Direction, r.risk, r.bearing, r.bearing <= minArea, r.pose.Id == best))];
    }

    public static string SafeName(string name)
    {
        // Null becomes empty. Separators, wildcards, quotes, angle brackets, pipe and control
        // characters 0–31 become "_", e.g. "a/b." → "a_b".
        string safe = UnsafeName().Replace(name ?? string.Empty, "_");
        safe = TrailingDotSpace().Replace(safe, string.Empty);
        // Only the whole name counts as a device name, case-insensitively, so "COM1" → "_COM1" but
        // "con.txt" stays.
        if (ReservedName().IsMatch(safe))
        {
            safe = "_" + safe;
        }

        // A name stripped to nothing, such as "...", becomes "_".
        return safe.Length == 0 ? "_" : safe;
    }

    public static IReadOnlyList<string> UniqueFileNames(IEnumerable<string> bases, string extension = ".stl")
    {
        ArgumentNullException.ThrowIfNull(bases);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (string baseName in bases)
        {
            string candidate = baseName + extension;
            int suffix = 2;
            // Comparison ignores case, so ["A", "a", "A"] gives "A.stl", "a (2).stl", "A (3).stl",
            // because "A (2).stl" clashes with "a (2).stl".
            while (!used.Add(candidate))
            {
                candidate = baseName + " (" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + extension;
                suffix++;
            }

            result.Add(candidate);
        }

        return result;
    }

    [GeneratedRegex(@"[\\/:*?""<>|\u0000-\u001f]")]
    private static partial Regex UnsafeName();
    [GeneratedRegex(@"[. ]+$")]
    private static partial Regex TrailingDotSpace();
    [GeneratedRegex(@"^(con|prn|aux|nul|com\d|lpt\d)$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}

/// <summary>
/// Bundles a placed member with its size verdict and both pose fingerprints; Transform and Envelope
/// just read through Placement, so they always agree with it.
/// </summary>
public sealed record BearingHousingOutputMember(
    string Role,
    string Name,
    string Signature,
    BearingHousingOutputPlacement Placement,
    bool Fits,
    EngineeringSizeVerdict Size,
    string OutputPoseFingerprint,
    string ProjectPoseFingerprint)
{
    public BearingHousingOutputTransform Transform => Placement.Transform;
    public IReadOnlyList<double> Envelope => Placement.Envelope;
}
