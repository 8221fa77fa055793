/*
 * Builds and checks right-handed orthonormal workplanes and converts points between world
 * coordinates and a workplane's local frame. Local X and Y lie in the plane and local Z runs along
 * its normal. Create derives both in-plane axes from a surface normal, and each conversion
 * validates the workplane first. Basis construction and validation use float System.Numerics
 * vectors, which is why their tolerances are loose.
 */
using System.IO;
using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

public static class CadWorkplaneService
{
    /// <summary>
    /// Threshold on squared vector length below which a normal or tangent counts as zero.
    /// </summary>
    private const double Epsilon = 0.0000001;

    public static CadWorkplane Create(CadVector3 origin, CadVector3 surfaceNormal)
    {
        EnsureFinite(origin, nameof(origin));
        var normal = Normalize(surfaceNormal, nameof(surfaceNormal));
        // The reference axis is world Z unless the normal lies within about 26 degrees of Z. For
        // normal (0,0,1) the reference is UnitY, giving tangent Y×Z = (1,0,0) and then axisY = Z×X
        // = (0,1,0), which is the identity frame.
        var tangent = Vector3.Cross(
            MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY,
            normal);
        tangent = Vector3.Normalize(tangent);
        // Falls back to world X as the reference if the cross product came out degenerate or
        // non-finite.
        if (!IsFinite(tangent) || tangent.LengthSquared() < Epsilon)
        {
            tangent = Vector3.Normalize(Vector3.Cross(Vector3.UnitX, normal));
        }

        // normal × tangent makes tangent × axisY equal the normal, which is the right-handed test
        // Validate applies.
        var axisY = Vector3.Normalize(Vector3.Cross(normal, tangent));
        var workplane = new CadWorkplane(
            origin,
            ToCad(tangent),
            ToCad(axisY),
            ToCad(normal));
        Validate(workplane);
        return workplane;
    }

    /// <summary>
    /// Projects the offset from the origin onto each axis, which inverts LocalToWorld only because
    /// the axes are orthonormal. For example, origin (1,0,0) with identity axes maps world (3,2,5)
    /// to local (2,2,5).
    /// </summary>
    public static CadVector3 WorldToLocal(CadWorkplane workplane, CadVector3 world)
    {
        Validate(workplane);
        EnsureFinite(world, nameof(world));
        var delta = world - workplane.Origin;
        return new CadVector3(
            Dot(delta, workplane.AxisX),
            Dot(delta, workplane.AxisY),
            Dot(delta, workplane.Normal));
    }

    public static CadVector3 LocalToWorld(CadWorkplane workplane, CadVector3 local)
    {
        Validate(workplane);
        EnsureFinite(local, nameof(local));
        return workplane.Origin
            + Multiply(workplane.AxisX, local.X)
            + Multiply(workplane.AxisY, local.Y)
            + Multiply(workplane.Normal, local.Z);
    }

    public static CadVector3 GetObjectRotationDegrees(CadWorkplane workplane)
    {
        Validate(workplane);
        // The rows are the three axes with zero translation, so a pure rotation is handed to
        // CadGroupService for Euler extraction.
        var matrix = new Matrix4x4(
            (float)workplane.AxisX.X,
            (float)workplane.AxisX.Y,
            (float)workplane.AxisX.Z,
            0,
            (float)workplane.AxisY.X,
            (float)workplane.AxisY.Y,
            (float)workplane.AxisY.Z,
            0,
            (float)workplane.Normal.X,
            (float)workplane.Normal.Y,
            (float)workplane.Normal.Z,
            0,
            0,
            0,
            0,
            1);
        return CadGroupService.ExtractEulerDegrees(matrix);
    }

    public static void Validate(CadWorkplane workplane)
    {
        ArgumentNullException.ThrowIfNull(workplane);
        EnsureFinite(workplane.Origin, nameof(CadWorkplane.Origin));
        var axisX = ToVector(workplane.AxisX);
        var axisY = ToVector(workplane.AxisY);
        var normal = ToVector(workplane.Normal);
        // Axes are cast to float first, so a double too large for float becomes infinity and fails
        // the finiteness check. The last test rejects a left-handed basis, whose triple product is
        // -1.
        if (!IsFinite(axisX)
            || !IsFinite(axisY)
            || !IsFinite(normal)
            || MathF.Abs(axisX.Length() - 1f) > 0.0001
            || MathF.Abs(axisY.Length() - 1f) > 0.0001
            || MathF.Abs(normal.Length() - 1f) > 0.0001
            || MathF.Abs(Vector3.Dot(axisX, axisY)) > 0.0001
            || MathF.Abs(Vector3.Dot(axisX, normal)) > 0.0001
            || MathF.Abs(Vector3.Dot(axisY, normal)) > 0.0001
            || Vector3.Dot(Vector3.Cross(axisX, axisY), normal) < 0.999)
        {
            throw new InvalidDataException("工作平面轴必须是有限、单位长度的右手正交基。");
        }
    }

    private static Vector3 Normalize(CadVector3 value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        var vector = ToVector(value);
        if (vector.LengthSquared() < Epsilon)
        {
            throw new ArgumentOutOfRangeException(parameterName, "表面法线不能为零向量。");
        }

        return Vector3.Normalize(vector);
    }

    private static void EnsureFinite(CadVector3 value, string parameterName)
    {
        if (!double.IsFinite(value.X)
            || !double.IsFinite(value.Y)
            || !double.IsFinite(value.Z))
        {
            throw new ArgumentOutOfRangeException(parameterName, "工作平面坐标必须是有限数值。");
        }
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    private static double Dot(CadVector3 first, CadVector3 second) =>
        first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    private static CadVector3 Multiply(CadVector3 value, double factor) =>
        new(value.X * factor, value.Y * factor, value.Z * factor);

    private static Vector3 ToVector(CadVector3 value) =>
        new((float)value.X, (float)value.Y, (float)value.Z);

    private static CadVector3 ToCad(Vector3 value) => new(value.X, value.Y, value.Z);
}
