using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Output pose of the split collar: the 3×3 row-major rotation checks and builders that the
/// source scope and the test poses use.
/// </summary>
public static class SplitCollarOutput
{
    public const double OrthonormalTolerance = 1e-9;
    public const int DeterminantDigits = 3;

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

    /// <summary>Edit-pose transform from a row-major 3×3 matrix; a matrix that fails
    /// <see cref="CheckMatrix"/> gives no matrix and the reason.</summary>
    public static SplitCollarOutputTransform EditByMatrix(string role, IReadOnlyList<double>? matrix)
    {
        var check = CheckMatrix(matrix);
        return new(role, SplitCollarTemplateDefinition.EditPoseId, SplitCollarGeometryText.T("sco.edit"),
            check.Ok ? [.. matrix!] : null, null, check.Why);
    }
}
