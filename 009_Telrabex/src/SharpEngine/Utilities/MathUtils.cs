using System.Numerics;
using System.Runtime.CompilerServices;

using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Math helpers of the engine: float comparisons with a tolerance, plane and ray math, shadow matrices.
/// </summary>
public static class MathUtils
{
    /// <summary>Tolerance used by the comparisons of this class.</summary>
    public const float Epsilon = 1e-6f;

    /// <summary>Tolerance used by the comparisons of double values.</summary>
    public const double DoubleEpsilon = 1e-12;

    /// <summary>Matrix with all values set to zero.</summary>
    public static readonly Matrix4x4 ZeroMatrix4x4 = new Matrix4x4();

    /// <summary>
    /// Defines where an object lies relative to a plane (the normal points to the Front side).
    /// </summary>
    [Flags]
    public enum PlaneIntersectionType
    {
        Coplanar = 0,
        Front = 1,
        Back = 2,
        Spanning = Front | Back
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsZero(this float value) => MathF.Abs(value) < Epsilon;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsZero(double value) => Math.Abs(value) < DoubleEpsilon;

    public static bool IsZero(in Vector3 value) => IsZero(value.X) && IsZero(value.Y) && IsZero(value.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNotZero(this float value) => !IsZero(value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsOne(this float value) => IsZero(value - 1f);

    /// <summary>Returns true when the value is bigger than zero (and not treated as zero) and is finite.</summary>
    public static bool IsNonZeroPositive(this float value) => value > 0 && !IsZero(value) && float.IsFinite(value);

    public static bool IsNonZeroPositive(Vector2 value) => IsNonZeroPositive(value.X) && IsNonZeroPositive(value.Y);

    public static bool IsNonZeroPositive(Vector3 value) => IsNonZeroPositive(value.X) && IsNonZeroPositive(value.Y) && IsNonZeroPositive(value.Z);

    /// <summary>Returns true when the value is zero or positive and is finite.</summary>
    public static bool IsPositiveOrZero(float value) => (value >= 0 || IsZero(value)) && float.IsFinite(value);

    public static bool IsPositiveOrZero(Vector2 value) => IsPositiveOrZero(value.X) && IsPositiveOrZero(value.Y);

    public static bool IsPositiveOrZero(Vector3 value) => IsPositiveOrZero(value.X) && IsPositiveOrZero(value.Y) && IsPositiveOrZero(value.Z);

    /// <summary>Returns true when the value is bigger than zero or is treated as zero.</summary>
    public static bool IsZeroOrBigger(float value) => value >= 0 || IsZero(value);

    /// <summary>Compares two values with a tolerance that grows with their size.</summary>
    public static bool IsSame(float a, float b)
    {
        if (a == b)
            return true;
        float diff = MathF.Abs(a - b);
        return diff < Epsilon || diff <= Epsilon * MathF.Max(MathF.Abs(a), MathF.Abs(b));
    }

    public static bool IsSame(double a, double b)
    {
        if (a == b)
            return true;
        double diff = Math.Abs(a - b);
        return diff < DoubleEpsilon || diff <= DoubleEpsilon * Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public static bool IsSame(in Vector2 a, in Vector2 b) => IsSame(a.X, b.X) && IsSame(a.Y, b.Y);

    public static bool IsSame(in Vector3 a, in Vector3 b) => IsSame(a.X, b.X) && IsSame(a.Y, b.Y) && IsSame(a.Z, b.Z);

    public static bool IsSame(in Vector4 a, in Vector4 b) => IsSame(a.X, b.X) && IsSame(a.Y, b.Y) && IsSame(a.Z, b.Z) && IsSame(a.W, b.W);

    public static bool IsSame(in Quaternion a, in Quaternion b) => IsSame(a.X, b.X) && IsSame(a.Y, b.Y) && IsSame(a.Z, b.Z) && IsSame(a.W, b.W);

    public static bool IsSame(in Color3 a, in Color3 b) => IsSame(a.Red, b.Red) && IsSame(a.Green, b.Green) && IsSame(a.Blue, b.Blue);

    public static bool IsSame(in Color4 a, in Color4 b) => IsSame(a.Red, b.Red) && IsSame(a.Green, b.Green) && IsSame(a.Blue, b.Blue) && IsSame(a.Alpha, b.Alpha);

    public static bool IsSame(in Matrix4x4 a, in Matrix4x4 b)
        => IsSame(a.M11, b.M11) && IsSame(a.M12, b.M12) && IsSame(a.M13, b.M13) && IsSame(a.M14, b.M14) &&
           IsSame(a.M21, b.M21) && IsSame(a.M22, b.M22) && IsSame(a.M23, b.M23) && IsSame(a.M24, b.M24) &&
           IsSame(a.M31, b.M31) && IsSame(a.M32, b.M32) && IsSame(a.M33, b.M33) && IsSame(a.M34, b.M34) &&
           IsSame(a.M41, b.M41) && IsSame(a.M42, b.M42) && IsSame(a.M43, b.M43) && IsSame(a.M44, b.M44);

    public static bool IsFinite(in Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);

    public static bool IsFinite(in Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    public static bool IsFinite(in Vector4 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) && float.IsFinite(value.W);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float DegreesToRadians(float degrees) => degrees * (MathF.PI / 180f);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float RadiansToDegrees(float radians) => radians * (180f / MathF.PI);

    /// <summary>Returns true when value is a power of 2 (0 is not).</summary>
    public static bool IsPower2(int value) => value > 0 && (value & (value - 1)) == 0;

    public static bool IsPower2(uint value) => value != 0 && (value & (value - 1)) == 0;

    /// <summary>Returns the integer (floor) base 2 logarithm of a positive value.</summary>
    public static int Log2(int value) => value <= 0 ? 0 : BitOperations.Log2((uint)value);

    /// <summary>Rounds value up to the next multiple of alignment.</summary>
    public static long Align(long value, long alignment) => alignment <= 0 ? value : (value + alignment - 1) / alignment * alignment;

    public static ulong Align(ulong value, ulong alignment) => alignment == 0 ? value : (value + alignment - 1) / alignment * alignment;

    public static int Align(int value, int alignment) => alignment <= 0 ? value : (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// Returns the signed difference from angle1 to angle2 in degrees, in the range (-180, 180].
    /// </summary>
    public static float GetSignedAngleDiff(float angle1, float angle2)
    {
        float diff = (angle2 - angle1) % 360f;
        if (diff > 180f)
            diff -= 360f;
        else if (diff <= -180f)
            diff += 360f;
        return diff;
    }

    /// <summary>Returns the normalized normal of the triangle (p1, p2, p3) with counter-clockwise orientation.</summary>
    public static Vector3 CalculateNormal(Vector3 p1, Vector3 p2, Vector3 p3) => Vector3.Normalize(Vector3.Cross(p2 - p1, p3 - p1));

    /// <summary>Returns the distance of the point from the infinite line through linePoint1 and linePoint2.</summary>
    public static float GetPointToLineDistance(in Vector3 point, in Vector3 linePoint1, in Vector3 linePoint2)
    {
        var lineDirection = linePoint2 - linePoint1;
        float lengthSquared = lineDirection.LengthSquared();
        if (lengthSquared == 0)
            return Vector3.Distance(point, linePoint1);

        return Vector3.Cross(point - linePoint1, lineDirection).Length() / MathF.Sqrt(lengthSquared);
    }

    /// <summary>Returns two normalized vectors that are perpendicular to the vector and to each other.</summary>
    public static (Vector3, Vector3) GetPerpendicularVectors(in Vector3 vector)
    {
        GetPerpendicularVectors(vector, out var p1, out var p2);
        return (p1, p2);
    }

    /// <summary>Gets two normalized vectors that are perpendicular to the vector and to each other.</summary>
    public static void GetPerpendicularVectors(in Vector3 vector, out Vector3 perpendicular1, out Vector3 perpendicular2)
    {
        var normalized = Vector3.Normalize(vector);
        // Use the axis that is the least parallel to the vector
        var helper = MathF.Abs(normalized.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        perpendicular1 = Vector3.Normalize(Vector3.Cross(helper, normalized));
        perpendicular2 = Vector3.Cross(normalized, perpendicular1);
    }

    /// <summary>Returns the coordinate axes on which the vector has a non-zero component.</summary>
    public static CoordinateAxes GetCoordinateAxes(Vector3 vector)
    {
        var axes = CoordinateAxes.None;
        if (!IsZero(vector.X)) axes |= CoordinateAxes.XAxis;
        if (!IsZero(vector.Y)) axes |= CoordinateAxes.YAxis;
        if (!IsZero(vector.Z)) axes |= CoordinateAxes.ZAxis;
        return axes;
    }

    /// <summary>Returns the point on the plane that is the closest to the coordinate origin.</summary>
    public static Vector3 GetPointOnPlane(in Plane plane) => plane.Normal * (-plane.D / plane.Normal.LengthSquared());

    /// <summary>
    /// Gets the intersection of the ray with the plane. Returns false when the ray is parallel to the plane.
    /// </summary>
    public static bool RayPlaneIntersection(in Vector3 rayPosition, in Vector3 rayDirection, in Vector3 pointOnPlane, in Vector3 planeNormal, out Vector3 intersectionPoint)
    {
        float denominator = Vector3.Dot(planeNormal, rayDirection);
        if (IsZero(denominator))
        {
            intersectionPoint = default;
            return false;
        }

        float t = Vector3.Dot(planeNormal, pointOnPlane - rayPosition) / denominator;
        intersectionPoint = rayPosition + t * rayDirection;
        return true;
    }

    /// <summary>Returns on which side of the plane the bounding box lies (or Spanning when it crosses the plane).</summary>
    public static PlaneIntersectionType GetPlaneIntersection(in Plane plane, in BoundingBox boundingBox)
    {
        // Corner that is the furthest in the direction of the normal and the one in the opposite direction
        var positive = new Vector3(plane.Normal.X >= 0 ? boundingBox.Maximum.X : boundingBox.Minimum.X,
                                   plane.Normal.Y >= 0 ? boundingBox.Maximum.Y : boundingBox.Minimum.Y,
                                   plane.Normal.Z >= 0 ? boundingBox.Maximum.Z : boundingBox.Minimum.Z);
        var negative = new Vector3(plane.Normal.X >= 0 ? boundingBox.Minimum.X : boundingBox.Maximum.X,
                                   plane.Normal.Y >= 0 ? boundingBox.Minimum.Y : boundingBox.Maximum.Y,
                                   plane.Normal.Z >= 0 ? boundingBox.Minimum.Z : boundingBox.Maximum.Z);

        float positiveDistance = Plane.DotCoordinate(plane, positive);
        float negativeDistance = Plane.DotCoordinate(plane, negative);

        var result = PlaneIntersectionType.Coplanar;
        if (positiveDistance > Epsilon) result |= PlaneIntersectionType.Front;
        if (negativeDistance < -Epsilon) result |= PlaneIntersectionType.Back;
        return result;
    }

    /// <summary>Returns true when the matrix has no rotation, skew or projection (only scale and translation).</summary>
    public static bool IsOnlyTranslateAndScaleMatrix(in Matrix4x4 matrix)
        => matrix.M12 == 0 && matrix.M13 == 0 && matrix.M14 == 0 &&
           matrix.M21 == 0 && matrix.M23 == 0 && matrix.M24 == 0 &&
           matrix.M31 == 0 && matrix.M32 == 0 && matrix.M34 == 0 &&
           matrix.M44 == 1;

    /// <summary>Transforms the position by a matrix that may have a projection (the result is divided by W).</summary>
    public static Vector3 TransformNonAffine(in Vector3 position, in Matrix4x4 matrix)
    {
        var v = Vector4.Transform(new Vector4(position, 1), matrix);
        return v.W == 0 || v.W == 1 ? new Vector3(v.X, v.Y, v.Z) : new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
    }

    /// <summary>
    /// Returns the matrix that projects positions onto the plane along the light direction (the direction in which the light shines).
    /// </summary>
    public static Matrix4x4 GetDirectionalLightShadowMatrix(in Vector3 lightDirection, in Plane plane)
        => GetShadowMatrix(new Vector4(-lightDirection, 0), Plane.Normalize(plane));

    /// <summary>
    /// Returns the matrix that projects positions onto the plane from the point light position.
    /// </summary>
    public static Matrix4x4 GetPointLightShadowMatrix(in Vector3 lightPosition, in Plane plane)
        => GetShadowMatrix(new Vector4(lightPosition, 1), Plane.Normalize(plane));

    // Planar projection shadow matrix for the light L (w = 0: direction towards the light, w = 1: light position).
    private static Matrix4x4 GetShadowMatrix(Vector4 l, Plane p)
    {
        float a = p.Normal.X, b = p.Normal.Y, c = p.Normal.Z, d = p.D;
        float dot = a * l.X + b * l.Y + c * l.Z + d * l.W;

        return new Matrix4x4(
            dot - l.X * a, -l.Y * a, -l.Z * a, -l.W * a,
            -l.X * b, dot - l.Y * b, -l.Z * b, -l.W * b,
            -l.X * c, -l.Y * c, dot - l.Z * c, -l.W * c,
            -l.X * d, -l.Y * d, -l.Z * d, dot - l.W * d);
    }

    /// <summary>
    /// Returns the center of a rectangle of totalSize whose position is defined by positionType (for example TopLeft) in the plane of widthDirection and heightDirection.
    /// </summary>
    public static Vector3 GetCenterPosition(in Vector3 position, PositionTypes positionType, in Vector3 widthDirection, in Vector3 heightDirection, Vector2 totalSize)
    {
        var center = position;

        if ((positionType & PositionTypes.Left) != 0)
            center += widthDirection * (totalSize.X * 0.5f);
        else if ((positionType & PositionTypes.Right) != 0)
            center -= widthDirection * (totalSize.X * 0.5f);

        if ((positionType & PositionTypes.Top) != 0)
            center -= heightDirection * (totalSize.Y * 0.5f);
        else if ((positionType & PositionTypes.Bottom) != 0)
            center += heightDirection * (totalSize.Y * 0.5f);

        return center;
    }

    /// <summary>
    /// Returns the center of a box of size whose position is defined by positionType; width goes along widthDirection, height along heightDirection and depth along their cross product.
    /// </summary>
    public static Vector3 GetCenterPosition(in Vector3 position, PositionTypes positionType, in Vector3 size, Vector3 widthDirection, Vector3 heightDirection)
    {
        var center = GetCenterPosition(position, positionType, widthDirection, heightDirection, new Vector2(size.X, size.Y));
        var depthDirection = Vector3.Cross(widthDirection, heightDirection);

        if ((positionType & PositionTypes.Front) != 0)
            center -= depthDirection * (size.Z * 0.5f);
        else if ((positionType & PositionTypes.Back) != 0)
            center += depthDirection * (size.Z * 0.5f);

        return center;
    }
}
