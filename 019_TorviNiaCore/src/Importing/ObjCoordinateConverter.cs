/*
 * Converts OBJ vertices from Y-up to Z-up and reverses triangle index order. ConvertYUpVertex maps
 * (x, y, z) to (x, -z, y), which is a rotation about X that sends source up (0, 1, 0) to (0, 0,
 * 1). ConvertLegacyMirroredYUpVertex swaps Y and Z, which is a mirror. Normals take the same
 * mapping as positions.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;

/// <summary>
/// OBJ 坐标转换。
/// 新标准路径把源 Y-up 转为 Z-up；旧版路径直接交换 Y/Z 轴（镜像）。
/// </summary>
public static class ObjCoordinateConverter
{
    public static CadMeshVertex ConvertYUpVertex(CadVector3 position, CadVector3 normal, CadVector2 textureCoordinate) =>
        new(
            new CadVector3(position.X, -position.Z, position.Y),
            new CadVector3(normal.X, -normal.Z, normal.Y),
            textureCoordinate);

    public static CadMeshVertex ConvertLegacyMirroredYUpVertex(CadVector3 position, CadVector3 normal, CadVector2 textureCoordinate) =>
        new(
            new CadVector3(position.X, position.Z, position.Y),
            new CadVector3(normal.X, normal.Z, normal.Y),
            textureCoordinate);

    /// <summary>
    /// Keeps each triple's first index and swaps the other two, which flips the right-hand-rule
    /// normal. The index count must be a nonzero multiple of three.
    /// </summary>
    public static int[] ReverseTriangleWinding(ReadOnlySpan<int> sourceIndices)
    {
        if (sourceIndices.Length == 0 || sourceIndices.Length % 3 != 0) {
            throw new InvalidDataException("OBJ 三角形索引数量无效。");
        }
        var reversed = new int[sourceIndices.Length];
        for (var offset = 0; offset < sourceIndices.Length; offset += 3) {
            reversed[offset] = sourceIndices[offset];
            reversed[offset + 1] = sourceIndices[offset + 2];
            reversed[offset + 2] = sourceIndices[offset + 1];
        }
        return reversed;
    }
}
