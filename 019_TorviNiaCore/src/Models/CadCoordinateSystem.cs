using System.Numerics;

namespace TorviNia.Core.Models;

/// <summary>
/// Converts between CAD coordinates (Z up) and scene coordinates (Y up): CAD (x, y, z) is scene
/// (x, z, -y), so the CAD Y axis points along negative scene Z.
/// </summary>
public static class CadCoordinateSystem
{
    private static readonly Matrix4x4 CadToYUpBasis = new(
        1, 0, 0, 0,
        0, 0, -1, 0,
        0, 1, 0, 0,
        0, 0, 0, 1);

    private static readonly Matrix4x4 YUpToCadBasis = Matrix4x4.Transpose(CadToYUpBasis);

    public static Vector3 CadToYUp(Vector3 cad) => new(cad.X, cad.Z, -cad.Y);

    public static Vector3 YUpToCad(Vector3 yUp) => new(yUp.X, -yUp.Z, yUp.Y);

    /// <summary>
    /// Re-expresses a CAD-space matrix (row-vector convention) in scene space.
    /// </summary>
    public static Matrix4x4 CadMatrixToYUp(Matrix4x4 cad) => YUpToCadBasis * cad * CadToYUpBasis;
}
