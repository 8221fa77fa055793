using System.Globalization;
using System.Numerics;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Ray is defined by a start position and a direction.
/// </summary>
public struct Ray : IEquatable<Ray>
{
    public Vector3 Position;
    public Vector3 Direction;

    public Ray(Vector3 position, Vector3 direction)
    {
        Position = position;
        Direction = direction;
    }

    /// <summary>
    /// Transforms the position (as a point) and the direction (as a vector) of this ray by the matrix.
    /// </summary>
    public void Transform(in Matrix4x4 matrix)
    {
        Position = Vector3.Transform(Position, matrix);
        Direction = Vector3.TransformNormal(Direction, matrix);
    }

    /// <summary>
    /// Gets true when Position and Direction are finite numbers and Direction is not zero.
    /// </summary>
    public bool IsValid => float.IsFinite(Position.X) && float.IsFinite(Position.Y) && float.IsFinite(Position.Z) &&
                           float.IsFinite(Direction.X) && float.IsFinite(Direction.Y) && float.IsFinite(Direction.Z) &&
                           Direction != Vector3.Zero;

    /// <summary>
    /// Normalizes the Direction vector.
    /// </summary>
    public void NormalizeDirection()
    {
        Direction = Vector3.Normalize(Direction);
    }

    /// <summary>
    /// Checks if the ray intersects the bounding box (slab method). When true, distance is the distance along the Direction to the first intersection (0 when Position is inside the box).
    /// </summary>
    public bool RayIntersectsBox(ref BoundingBox box, out float distance)
    {
        distance = 0f;
        float tMax = float.MaxValue;

        for (int axis = 0; axis < 3; axis++)
        {
            float position = Position[axis];
            float direction = Direction[axis];
            float min = box.Minimum[axis];
            float max = box.Maximum[axis];

            if (MathF.Abs(direction) < 1e-12f)
            {
                if (position < min || position > max)
                {
                    distance = 0f;
                    return false;
                }
            }
            else
            {
                float inverse = 1.0f / direction;
                float t1 = (min - position) * inverse;
                float t2 = (max - position) * inverse;

                if (t1 > t2)
                    (t1, t2) = (t2, t1);

                distance = MathF.Max(t1, distance);
                tMax = MathF.Min(t2, tMax);

                if (distance > tMax)
                {
                    distance = 0f;
                    return false;
                }
            }
        }

        return true;
    }

    public bool Equals(Ray other) => Position == other.Position && Direction == other.Direction;
    public override bool Equals(object? obj) => obj is Ray other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Position, Direction);
    public static bool operator ==(Ray left, Ray right) => left.Equals(right);
    public static bool operator !=(Ray left, Ray right) => !left.Equals(right);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Position:{0} Direction:{1}", Position, Direction);
}

/// <summary>
/// Result of a ray hit test: the hit position, the hit SceneNode, the distance from the ray origin and the hit triangle.
/// </summary>
public class RayHitTestResult : HitTestResult
{
    public Vector3 HitPosition;
    /// <summary>The hit position in the SceneView's coordinates (set when the hit test started from a 2D position).</summary>
    public Vector2 HitPosition2D;
    public float DistanceToRayOrigin;
    public int TriangleIndex = -1;
    public bool IsBackFacing;

    public RayHitTestResult(Vector3 hitPosition, float distanceToRayOrigin)
    {
        HitPosition = hitPosition;
        DistanceToRayOrigin = distanceToRayOrigin;
    }

    public RayHitTestResult(Vector3 hitPosition, Telrabex.SharpEngine.SceneNodes.SceneNode? sceneNode, float distanceToRayOrigin)
        : base(sceneNode!)
    {
        HitPosition = hitPosition;
        DistanceToRayOrigin = distanceToRayOrigin;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RayHitTestResult: {0} at {1} (distance: {2}, triangle: {3})", HitSceneNode?.ToString() ?? "<null>", HitPosition, DistanceToRayOrigin, TriangleIndex);
}

/// <summary>
/// Ray hit test result of an instanced mesh: it adds the index of the hit instance.
/// </summary>
public class RayInstancedHitTestResult : RayHitTestResult
{
    public int HitInstanceIndex;

    public RayInstancedHitTestResult(RayHitTestResult rayHitTestResult, int hitInstanceIndex)
        : base(rayHitTestResult.HitPosition, rayHitTestResult.HitSceneNode, rayHitTestResult.DistanceToRayOrigin)
    {
        HitPosition2D = rayHitTestResult.HitPosition2D;
        TriangleIndex = rayHitTestResult.TriangleIndex;
        IsBackFacing = rayHitTestResult.IsBackFacing;
        HitInstanceIndex = hitInstanceIndex;
    }

    public override bool IsSameObject(HitTestResult otherHitTestResult)
        => base.IsSameObject(otherHitTestResult) && otherHitTestResult is RayInstancedHitTestResult other && other.HitInstanceIndex == HitInstanceIndex;
}

/// <summary>
/// The six planes of a view frustum; plane normals point into the frustum.
/// </summary>
public struct BoundingFrustum
{
    public Plane Left;
    public Plane Right;
    public Plane Top;
    public Plane Bottom;
    public Plane Near;
    public Plane Far;

    /// <summary>
    /// Creates the frustum from a view-projection matrix (planes are normalized).
    /// </summary>
    public BoundingFrustum(Matrix4x4 viewProjection)
    {
        var m = viewProjection;
        Left = Plane.Normalize(new Plane(m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41));
        Right = Plane.Normalize(new Plane(m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41));
        Bottom = Plane.Normalize(new Plane(m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42));
        Top = Plane.Normalize(new Plane(m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42));
        Near = Plane.Normalize(new Plane(m.M13, m.M23, m.M33, m.M43));
        Far = Plane.Normalize(new Plane(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43));
    }

    public static BoundingFrustum FromCamera(Telrabex.SharpEngine.Cameras.ICamera camera) => new BoundingFrustum(camera.GetViewProjectionMatrix());
}
