/*
 * Builds rotation matrices from Euler angles in degrees and finds which local axis a world axis
 * lands on, so a scale along a world axis can be applied along a matching local axis. A rotation
 * counts as aligned when every world axis matches one local axis with an absolute cosine of at
 * least the tolerance.
 */
using System.Numerics;

namespace Brinelor.Desktop.Workspace;

public static class WorkspaceScaleAxisMapper
{
    public const double DefaultAlignmentTolerance = 0.999;

    public static Matrix4x4 CreateRotation(
        double xDegrees,
        double yDegrees,
        double zDegrees)
    {
        // System.Numerics uses row vectors, so in this product X is applied first, then Y, then Z.
        return Matrix4x4.CreateRotationX(ToRadians(xDegrees)) *
               Matrix4x4.CreateRotationY(ToRadians(yDegrees)) *
               Matrix4x4.CreateRotationZ(ToRadians(zDegrees));
    }

    public static bool TryMapWorldAxisToLocal(
        Matrix4x4 rotation,
        WorkspaceTransformAxis worldAxis,
        out WorkspaceTransformAxis localAxis,
        double tolerance = DefaultAlignmentTolerance)
    {
        // Any axis other than X, Y or Z, such as Uniform, maps to Uniform and succeeds.
        var worldIndex = worldAxis switch
        {
            WorkspaceTransformAxis.X => 0,
            WorkspaceTransformAxis.Y => 1,
            WorkspaceTransformAxis.Z => 2,
            _ => -1
        };
        if (worldIndex < 0)
        {
            localAxis = WorkspaceTransformAxis.Uniform;
            return true;
        }

        var bestAxis = 0;
        var bestMagnitude = -1d;
        // Row r holds local axis r in world space, so the component in column worldIndex is its
        // cosine with the world axis. Example: 90° about Z gives M11≈0, M21=-1, M31=0 for world X,
        // so row 1 wins and the result is local Y. Ties keep the earlier row because the
        // comparison is strict.
        for (var row = 0; row < 3; row++)
        {
            var magnitude = Math.Abs(GetComponent(rotation, row, worldIndex));
            if (magnitude > bestMagnitude)
            {
                bestMagnitude = magnitude;
                bestAxis = row;
            }
        }

        // For a 45° tilt the best magnitude is about 0.707, below 0.999, so no single local axis
        // matches and the result is Uniform with false.
        if (bestMagnitude < tolerance)
        {
            localAxis = WorkspaceTransformAxis.Uniform;
            return false;
        }

        localAxis = bestAxis switch
        {
            0 => WorkspaceTransformAxis.X,
            1 => WorkspaceTransformAxis.Y,
            _ => WorkspaceTransformAxis.Z
        };
        return true;
    }

    public static bool IsAxisAligned(
        Matrix4x4 rotation,
        double tolerance = DefaultAlignmentTolerance)
    {
        return TryMapWorldAxisToLocal(rotation, WorkspaceTransformAxis.X,
                   out _, tolerance) &&
               TryMapWorldAxisToLocal(rotation, WorkspaceTransformAxis.Y,
                   out _, tolerance) &&
               TryMapWorldAxisToLocal(rotation, WorkspaceTransformAxis.Z,
                   out _, tolerance);
    }

    /// <summary>
    /// The M33 fallbacks are only reached for indices outside 0–2, which this class never passes.
    /// </summary>
    private static double GetComponent(Matrix4x4 matrix, int row, int column)
    {
        return row switch
        {
            0 => column switch { 0 => matrix.M11, 1 => matrix.M12, 2 => matrix.M13, _ => matrix.M33 },
            1 => column switch { 0 => matrix.M21, 1 => matrix.M22, 2 => matrix.M23, _ => matrix.M33 },
            2 => column switch { 0 => matrix.M31, 1 => matrix.M32, _ => matrix.M33 },
            _ => matrix.M33
        };
    }

    private static float ToRadians(double degrees)
    {
        // Narrowed to float because Matrix4x4 stores and takes float values.
        return (float)(degrees * Math.PI / 180);
    }
}
