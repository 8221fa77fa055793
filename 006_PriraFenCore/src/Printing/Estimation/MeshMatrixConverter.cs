/*
 * Converts between a Matrix4x4 and a jagged 4×4 float array in row order, with a null array
 * standing for the identity. Both directions run the same validation. Every element must be
 * finite. The fourth column must be within tolerance of [0,0,0,1], which keeps the transform
 * affine. The determinant's magnitude must exceed a small tolerance, which keeps the transform
 * invertible.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

public static class MeshMatrixConverter
{
    private const float AffineTolerance = 0.000001f;
    private const float DeterminantTolerance = 0.00000001f;

    public static float[][] ToNetworkRows(Matrix4x4 matrix)
    {
        Validate(matrix);
        // Row i holds Mi1 to Mi4, so the translation that Matrix4x4 stores in M41 to M43 ends up
        // in the last row.
        return
        [
            [matrix.M11, matrix.M12, matrix.M13, matrix.M14],
            [matrix.M21, matrix.M22, matrix.M23, matrix.M24],
            [matrix.M31, matrix.M32, matrix.M33, matrix.M34],
            [matrix.M41, matrix.M42, matrix.M43, matrix.M44],
        ];
    }

    public static Matrix4x4 FromNetworkRows(float[][]? rows)
    {
        if (rows is null)
        {
            return Matrix4x4.Identity;
        }
        // The shape is checked before any indexing, so a short or null row raises
        // PrintEstimateException instead of an indexing error.
        if (rows.Length != 4 || rows.Any(row => row is null || row.Length != 4))
        {
            throw new PrintEstimateException("meshMatrix 必须是恰好 4 行、每行 4 列的矩阵。");
        }

        var matrix = new Matrix4x4(
            rows[0][0],
            rows[0][1],
            rows[0][2],
            rows[0][3],
            rows[1][0],
            rows[1][1],
            rows[1][2],
            rows[1][3],
            rows[2][0],
            rows[2][1],
            rows[2][2],
            rows[2][3],
            rows[3][0],
            rows[3][1],
            rows[3][2],
            rows[3][3]);
        Validate(matrix);
        return matrix;
    }

    private static void Validate(Matrix4x4 matrix)
    {
        var values = new[]
        {
            matrix.M11, matrix.M12, matrix.M13, matrix.M14,
            matrix.M21, matrix.M22, matrix.M23, matrix.M24,
            matrix.M31, matrix.M32, matrix.M33, matrix.M34,
            matrix.M41, matrix.M42, matrix.M43, matrix.M44,
        };
        if (values.Any(value => !float.IsFinite(value)))
        {
            throw new PrintEstimateException("meshMatrix 必须只包含有限数字。");
        }
        if (MathF.Abs(matrix.M14) > AffineTolerance ||
            MathF.Abs(matrix.M24) > AffineTolerance ||
            MathF.Abs(matrix.M34) > AffineTolerance ||
            MathF.Abs(matrix.M44 - 1) > AffineTolerance)
        {
            throw new PrintEstimateException("meshMatrix 必须是仿射矩阵，透视列应为 [0, 0, 0, 1]。");
        }

        var determinant = matrix.GetDeterminant();
        // A uniform scale of 0.1 gives a determinant of 0.001 and passes. A scale of 0.001 gives
        // 1e-9, which is at or below the tolerance and is rejected.
        if (!float.IsFinite(determinant) || MathF.Abs(determinant) <= DeterminantTolerance)
        {
            throw new PrintEstimateException("meshMatrix 不可逆，无法用于打印几何变换。");
        }
    }
}
