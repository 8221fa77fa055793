/*
 * Converts between ViewCube camera angles (heading and attitude, in degrees) and view direction
 * vectors for the preview. RotateToCamera turns a point by the heading about Y and then by the
 * negated attitude about X. CreateViewDirection goes the other way: it turns a direction into a
 * named PreviewViewDirection whose heading lies in (-180, 180] and whose attitude is held within
 * ±89 degrees. Near-vertical views leave the heading undefined, so the overload that takes an up
 * vector reads the heading from that vector; in other cases it falls back to the single-argument
 * form.
 */
using System.Numerics;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;

public sealed record PreviewViewDirection(
    string Name,
    Vector3 Direction,
    float Heading,
    float Attitude);

public static class PreviewViewCubeMath
{
    private const float MaximumAttitude = 89f;
    /// <summary>
    /// Cosine of 30 degrees: a unit direction whose |Y| is at or above this lies within 30 degrees
    /// of straight up or down.
    /// </summary>
    private const float NearVerticalCosine = 0.866025403784f;

    public const float IsometricHeading = -38f;
    public const float IsometricAttitude = -34f;
    public const float RightHeading = -90f;
    public const float LeftHeading = 90f;

    public static Vector3 RotateToCamera(Vector3 point, float heading, float attitude)
    {
        if (!IsFinite(point) || !float.IsFinite(heading) ||
            !float.IsFinite(attitude))
        {
            throw new ArgumentException("ViewCube 姿态必须是有限数。");
        }

        var headingRadians = DegreesToRadians(heading);
        var attitudeRadians = DegreesToRadians(-attitude);

        var headingRotation = Matrix4x4.CreateRotationY(
            headingRadians);
        var attitudeRotation = Matrix4x4.CreateRotationX(
            attitudeRadians);
        // System.Numerics uses row vectors, so this product applies the heading turn first and the
        // attitude turn second.
        var rotation = headingRotation * attitudeRotation;
        return Vector3.Transform(point, rotation);
    }

    public static PreviewViewDirection CreateViewDirection(Vector3 direction)
    {
        if (!IsFinite(direction) || direction.LengthSquared() <= 0.000001f)
        {
            throw new ArgumentException(
                "ViewCube 视图方向必须是有限非零向量。",
                nameof(direction));
        }

        var normalized = Vector3.Normalize(direction);
        var planarLength = MathF.Sqrt(
            normalized.X * normalized.X + normalized.Z * normalized.Z);
        var rawHeading = RadiansToDegrees(MathF.Atan2(
            normalized.X,
            normalized.Z));
        // Heading is the negated angle of the XZ projection, measured from +Z toward +X. For
        // example, (1, 0, 0) gives atan2(1, 0) = 90, so the heading is -90, which is the
        // RightHeading value.
        var heading = NormalizeHeading(-rawHeading);
        var rawAttitude = RadiansToDegrees(MathF.Atan2(
            normalized.Y,
            planarLength));
        // Straight up, (0, 1, 0), gives a rawAttitude of 90, so the attitude is -90 clamped to
        // -89; positive Y therefore maps to a negative attitude.
        var attitude = Math.Clamp(
            -rawAttitude,
            -MaximumAttitude,
            MaximumAttitude);

        return new PreviewViewDirection(
            CreateDirectionName(direction),
            normalized,
            heading,
            attitude);
    }

    public static PreviewViewDirection CreateViewDirection(
        Vector3 direction,
        Vector3 up)
    {
        if (!IsFinite(direction) || direction.LengthSquared() <= 0.000001f)
        {
            throw new ArgumentException(
                "ViewCube 视图方向必须是有限非零向量。",
                nameof(direction));
        }

        var normalized = Vector3.Normalize(direction);
        var upPlanarLength = MathF.Sqrt(
            up.X * up.X + up.Z * up.Z);
        // Falls back when the view is more than 30 degrees off vertical, or when the up vector
        // gives no usable horizontal heading.
        if (MathF.Abs(normalized.Y) < NearVerticalCosine ||
            !IsFinite(up) ||
            upPlanarLength <= 0.000001f)
        {
            return CreateViewDirection(direction);
        }

        var topView = normalized.Y > 0f;
        var heading = NormalizeHeading(RadiansToDegrees(
            topView
            ? MathF.Atan2(up.X, -up.Z)
            : MathF.Atan2(-up.X, up.Z)));
        var attitude = topView ? -MaximumAttitude : MaximumAttitude;
        var headingRadians = DegreesToRadians(heading);
        var attitudeRadians = DegreesToRadians(attitude);
        // Rebuilds the direction from the heading and the ±89 attitude so the returned vector
        // agrees with the angles. For example, a top view with up (0, 0, -1) gives a heading of
        // atan2(0, 1) = 0, and the vector comes out near (0, 0.9998, 0.0175).
        var recomputed = new Vector3(
            -MathF.Sin(headingRadians) * MathF.Cos(attitudeRadians),
            -MathF.Sin(attitudeRadians),
            MathF.Cos(headingRadians) * MathF.Cos(attitudeRadians));

        return new PreviewViewDirection(
            CreateDirectionName(direction),
            Vector3.Normalize(recomputed),
            heading,
            attitude);
    }

    public static float ClampInteractiveAttitude(float attitude)
    {
        if (!float.IsFinite(attitude))
        {
            throw new ArgumentException(
                "相机俯仰角必须是有限数。",
                nameof(attitude));
        }

        return Math.Clamp(
            attitude,
            -MaximumAttitude,
            MaximumAttitude);
    }

    /// <summary>
    /// Works on the raw, unnormalized input, so the 0.0001 threshold is absolute. Parts are added
    /// in Y, Z, X order; for example, (1, 1, 1) gives "top-front-right".
    /// </summary>
    private static string CreateDirectionName(Vector3 direction)
    {
        var names = new List<string>(3);
        if (MathF.Abs(direction.Y) > 0.0001f)
        {
            names.Add(direction.Y > 0f ? "top" : "bottom");
        }

        if (MathF.Abs(direction.Z) > 0.0001f)
        {
            names.Add(direction.Z > 0f ? "front" : "back");
        }

        if (MathF.Abs(direction.X) > 0.0001f)
        {
            names.Add(direction.X > 0f ? "right" : "left");
        }

        return string.Join('-', names);
    }

    private static bool IsFinite(Vector3 vector)
    {
        return float.IsFinite(vector.X)
            && float.IsFinite(vector.Y)
            && float.IsFinite(vector.Z);
    }

    private static float DegreesToRadians(float degrees)
    {
        return degrees * MathF.PI / 180f;
    }

    private static float RadiansToDegrees(float radians)
    {
        return radians * 180f / MathF.PI;
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so results land in (-180, 180]: -190
    /// becomes 170, and -180 becomes 180.
    /// </summary>
    private static float NormalizeHeading(float heading)
    {
        var normalized = heading % 360f;
        if (normalized <= -180f)
        {
            normalized += 360f;
        }
        else if (normalized > 180f)
        {
            normalized -= 360f;
        }

        return normalized;
    }
}
