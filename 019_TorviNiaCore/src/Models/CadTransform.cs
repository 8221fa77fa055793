/*
 * Describes an object's placement as a position, rotations in degrees, a size and per-axis mirror
 * signs, and turns these into a float matrix. The matrix feeds the half-extent calculation, and
 * that in turn feeds the six axis bounds. Validate checks that sizes are finite and positive, that
 * position and rotation are finite, and that each mirror sign is 1 or -1.
 */
using System.Numerics;

namespace TorviNia.Core.Models;

public sealed record CadTransform(
    CadVector3 Position,
    CadVector3 RotationDegrees,
    CadVector3 Size)
{
    /// <summary>
    /// Defaults to no mirroring; a component of -1 flips that axis inside the scale part of the
    /// matrix.
    /// </summary>
    public CadVector3 MirrorScale { get; init; } = new(1, 1, 1);

    /// <summary>
    /// System.Numerics uses row vectors, so the product scales first, then rotates about X, Y and Z
    /// in that order, then translates; double values are narrowed to float here.
    /// </summary>
    public Matrix4x4 CreateMatrix()
    {
        var scale = Matrix4x4.CreateScale(
            (float)(Size.X * MirrorScale.X),
            (float)(Size.Y * MirrorScale.Y),
            (float)(Size.Z * MirrorScale.Z));
        var rotation = Matrix4x4.CreateRotationX((float)RotationDegrees.X * (MathF.PI / 180f)) *
            Matrix4x4.CreateRotationY((float)RotationDegrees.Y * (MathF.PI / 180f)) *
            Matrix4x4.CreateRotationZ((float)RotationDegrees.Z * (MathF.PI / 180f));
        var translation = Matrix4x4.CreateTranslation(new Vector3(
            (float)Position.X,
            (float)Position.Y,
            (float)Position.Z));

        return scale * rotation * translation;
    }

    /// <summary>
    /// Transforms the eight corners of a unit cube centred on the origin and takes each axis's
    /// largest distance from the moved origin. For example, Size (2,4,6) with no rotation gives
    /// (1,2,3), and a 90 degree turn about Z gives (2,1,3). Mirror signs do not change the result
    /// because the corners are symmetric.
    /// </summary>
    public CadVector3 RotatedHalfExtents
    {
        get
        {
            Matrix4x4 matrix = CreateMatrix();
            Vector3 origin = Vector3.Transform(Vector3.Zero, matrix);
            var minimum = new Vector3(float.PositiveInfinity);
            var maximum = new Vector3(float.NegativeInfinity);
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dy = -1; dy <= 1; dy += 2)
                    for (int dz = -1; dz <= 1; dz += 2)
                    {
                        Vector3 point = Vector3.Transform(
                            new Vector3(dx, dy, dz) * 0.5f, matrix);
                        minimum = Vector3.Min(minimum, point);
                        maximum = Vector3.Max(maximum, point);
                    }
            Vector3 result = Vector3.Max(origin - minimum, maximum - origin);
            return new CadVector3(result.X, result.Y, result.Z);
        }
    }

    /// <summary>
    /// Each bound rebuilds the matrix and all eight corners, so reading all six bounds repeats that
    /// work six times.
    /// </summary>
    public double MinimumX => Position.X - RotatedHalfExtents.X;

    public double MaximumX => Position.X + RotatedHalfExtents.X;

    public double MinimumY => Position.Y - RotatedHalfExtents.Y;

    public double MaximumY => Position.Y + RotatedHalfExtents.Y;

    public double MinimumZ => Position.Z - RotatedHalfExtents.Z;

    public double MaximumZ => Position.Z + RotatedHalfExtents.Z;

    /// <summary>
    /// Checks run in order and the first failure throws; a mirror sign counts as valid within
    /// 0.000001 of 1 in absolute value.
    /// </summary>
    public void Validate()
    {
        if (!IsFinitePositive(Size.X) || !IsFinitePositive(Size.Y) || !IsFinitePositive(Size.Z))
            throw new ArgumentOutOfRangeException(nameof(Size), "对象宽、深、高必须是有限正数。");

        if (!IsFinite(Position) || !IsFinite(RotationDegrees))
            throw new ArgumentOutOfRangeException(nameof(Position), "对象位置和旋转必须是有限数值。");
        if (!IsMirrorSign(MirrorScale.X) || !IsMirrorSign(MirrorScale.Y) ||
            !IsMirrorSign(MirrorScale.Z))
            throw new ArgumentOutOfRangeException(nameof(MirrorScale), "镜像符号只能为 1 或 -1。");
    }

    private static bool IsFinitePositive(double value) => double.IsFinite(value) && value > 0;

    private static bool IsFinite(CadVector3 value) =>
        double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);

    private static bool IsMirrorSign(double value) => Math.Abs(Math.Abs(value) - 1) < 0.000001;
}
