using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Output pose of the split collar: the 3×3 row-major rotation checks and builders that the
/// source scope and the test poses use.
/// </summary>
public static class SplitCollarOutput
{
    public const double OrthonormalTolerance = 1e-9;
    public const int DeterminantDigits = 3;
    /// <summary>Advice thresholds as in BushingOutput: degenerate face area, bed window, tie.</summary>
    public const double AdviceDegenerateArea = 1e-12;
    public const double AdviceBedWindow = 1e-6;
    public const double AdviceTieTolerance = 1e-6;
    /// <summary>Gap between members on the plate, as HandStampGenerator.PrintGap.</summary>
    public const double PrintGap = 10;

    /// <summary>Rotation of <paramref name="degrees"/> about X, row-major.</summary>
    public static IReadOnlyList<double> RotationX(double degrees)
    {
        var radians = degrees * Math.PI / 180;
        var c = Math.Cos(radians);
        var s = Math.Sin(radians);
        return [1d, 0d, 0d, 0d, c, -s, 0d, s, c];
    }

    /// <summary>
    /// Nine finite values whose rows are orthonormal within <see cref="OrthonormalTolerance"/> and
    /// whose determinant is not negative (no mirror).
    /// </summary>
    public static SplitCollarMatrixCheck CheckMatrix(IReadOnlyList<double>? matrix)
    {
        if (matrix is null || matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v)))
            return new(false, SplitCollarGeometryText.T("sco.mat.bad"));
        for (var a = 0; a < 3; a++)
            for (var b = 0; b < 3; b++)
            {
                var dot = matrix[a * 3] * matrix[b * 3] + matrix[a * 3 + 1] * matrix[b * 3 + 1] + matrix[a * 3 + 2] * matrix[b * 3 + 2];
                if (Math.Abs(dot - (a == b ? 1 : 0)) > OrthonormalTolerance)
                    return new(false, SplitCollarGeometryText.T("sco.mat.notRot"));
            }
        var det = matrix[0] * (matrix[4] * matrix[8] - matrix[5] * matrix[7])
            - matrix[1] * (matrix[3] * matrix[8] - matrix[5] * matrix[6])
            + matrix[2] * (matrix[3] * matrix[7] - matrix[4] * matrix[6]);
        return det < 0
            ? new(false, SplitCollarGeometryText.T("sco.mat.mirror", SplitCollarGeometryText.Fmt(det, DeterminantDigits)))
            : new(true, string.Empty);
    }

    /// <summary>Output transform of <paramref name="role"/>: the recommended pose, the spec's chosen
    /// pose (Print), or in Edit mode the given edit matrix.</summary>
    public static SplitCollarOutputTransform Transform(SplitCollarSpec spec, string role, SplitCollarOutputMode mode,
        IReadOnlyList<double>? editMatrix = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (mode == SplitCollarOutputMode.Edit) return EditByMatrix(role, editMatrix);
        var pose = SplitCollarTemplateDefinition.PoseDef(role,
            mode == SplitCollarOutputMode.Recommended ? SplitCollarTemplateDefinition.RecommendedPoseId : spec.Pose,
            spec.Structure);
        return new(role, pose.Id, pose.Name, pose.Matrix, null, string.Empty);
    }

    /// <summary>
    /// The edit pose as an output matrix (BushingOutput.EditMatrixOf form): row-major, column j is
    /// the image of local axis j in world coordinates.
    /// </summary>
    public static IReadOnlyList<double> EditMatrixOf(CadRigidPose toWorld)
    {
        ArgumentNullException.ThrowIfNull(toWorld);
        return new double[]
        {
            toWorld.X.X, toWorld.Y.X, toWorld.Z.X,
            toWorld.X.Y, toWorld.Y.Y, toWorld.Z.Y,
            toWorld.X.Z, toWorld.Y.Z, toWorld.Z.Z,
        };
    }

    /// <summary>
    /// Bed-support advice for each pose <paramref name="role"/> may print in (BushingOutput.Advice
    /// form): after the pose's rotation, faces pointing down by more than 45° count as bed contact
    /// when they lie on the lowest Z and as overhang otherwise. The least overhang wins, then the
    /// larger bed contact, then the pose order; a pose with no bed contact is not ranked.
    /// </summary>
    public static IReadOnlyList<SplitCollarPoseAdvice> Advice(CadMeshData mesh, string role, SplitCollarStructure structure)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(role);
        var poses = SplitCollarTemplateDefinition.PosesOf(role, structure);
        var cosine45 = Math.Cos(Math.PI / 4);
        var rows = new List<(SplitCollarPose Pose, double Support, double Bed, int Order)>();
        for (var o = 0; o < poses.Count; o++)
        {
            var rotated = mesh.Vertices.Select(v => SplitCollarEnvelope.Rotate(poses[o].Matrix, v.Position)).ToArray();
            var bed = rotated.Length == 0 ? double.PositiveInfinity : rotated.Min(p => p.Z);
            double support = 0, bedArea = 0;
            var tri = mesh.TriangleIndices;
            for (var i = 0; i + 2 < tri.Length; i += 3)
            {
                var p = rotated[tri[i]]; var q = rotated[tri[i + 1]]; var r = rotated[tri[i + 2]];
                double ux = q.X - p.X, uy = q.Y - p.Y, uz = q.Z - p.Z;
                double vx = r.X - p.X, vy = r.Y - p.Y, vz = r.Z - p.Z;
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                var area = Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
                if (area < AdviceDegenerateArea || nz / (2 * area) >= -cosine45) continue;
                if (Math.Max(p.Z, Math.Max(q.Z, r.Z)) - bed < AdviceBedWindow) bedArea += area;
                else support += area;
            }
            rows.Add((poses[o], support, bedArea, o));
        }
        var best = rows.Where(r => r.Bed > OrthonormalTolerance)
            .OrderBy(r => r, Comparer<(SplitCollarPose Pose, double Support, double Bed, int Order)>.Create((a, b) =>
                Math.Abs(a.Support - b.Support) > AdviceTieTolerance ? a.Support.CompareTo(b.Support)
                : Math.Abs(a.Bed - b.Bed) > AdviceTieTolerance ? b.Bed.CompareTo(a.Bed)
                : a.Order.CompareTo(b.Order)))
            .Select(r => r.Pose.Id).FirstOrDefault();
        return rows.Select(r => new SplitCollarPoseAdvice(role, r.Pose.Id, r.Pose.Name,
                SplitCollarTemplateDefinition.DirectionOf(r.Pose.Matrix) ?? string.Empty, r.Support, r.Bed, r.Order,
                false, r.Bed <= OrthonormalTolerance, r.Pose.Id == best))
            .ToArray();
    }

    /// <summary>
    /// The members' posed meshes side by side on the plate (HandStampGenerator.PrintLayout form):
    /// left to right in the given order with <see cref="PrintGap"/> between them, the run centred
    /// on x = 0, each member centred on y = 0 and floored on z = 0. Total is the run's overall size.
    /// Members are placed in the given order either way; <paramref name="preferPrintability"/>
    /// does not change the placement.
    /// </summary>
    public static SplitCollarPrintLayout Layout(
        IReadOnlyList<(string Role, CadMeshData Mesh, SplitCollarOutputTransform Transform)> items,
        bool preferPrintability = true)
    {
        ArgumentNullException.ThrowIfNull(items);
        var placed = new List<(string Role, SplitCollarOutputTransform Transform, HandStampBox3 Box, double Left)>();
        double left = 0;
        foreach (var (role, mesh, transform) in items)
        {
            if (transform.Matrix is null)
                throw new InvalidOperationException(transform.Why);
            var box = SplitCollarEnvelope.Box(mesh, transform.Matrix);
            placed.Add((role, transform, box, left));
            left += box.X1 - box.X0 + PrintGap;
        }
        var total = placed.Count == 0 ? 0 : left - PrintGap;
        var layoutItems = placed.Select(p =>
        {
            double width = p.Box.X1 - p.Box.X0, depth = p.Box.Y1 - p.Box.Y0, height = p.Box.Z1 - p.Box.Z0;
            var start = p.Left - total / 2;
            return new SplitCollarLayoutItem(p.Role, p.Transform, [width, depth, height], start + width / 2,
                new CadVector3(start - p.Box.X0, -(p.Box.Y0 + p.Box.Y1) / 2, -p.Box.Z0));
        }).ToArray();
        return new SplitCollarPrintLayout(layoutItems,
            [total, layoutItems.Length == 0 ? 0 : layoutItems.Max(i => i.Size[1]), layoutItems.Length == 0 ? 0 : layoutItems.Max(i => i.Size[2])]);
    }

    /// <summary>Edit-pose transform from a row-major 3×3 matrix; a matrix that fails
    /// <see cref="CheckMatrix"/> gives no matrix and the reason.</summary>
    public static SplitCollarOutputTransform EditByMatrix(string role, IReadOnlyList<double>? matrix)
    {
        var check = CheckMatrix(matrix);
        return new(role, SplitCollarTemplateDefinition.EditPoseId, SplitCollarGeometryText.T("sco.edit"),
            check.Ok ? [.. matrix!] : null, null, check.Why);
    }
}
