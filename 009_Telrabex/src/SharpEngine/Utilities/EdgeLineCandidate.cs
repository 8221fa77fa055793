using System;
using System.Collections.Generic;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Key of a position for merging duplicate positions (see MeshUtils.DeduplicatePositionVectors):
/// two keys are equal when their positions are equal (0 and -0 count as the same value).
/// </summary>
internal readonly struct PositionKey2 : IEquatable<PositionKey2>
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public PositionKey2(Vector3 position)
    {
        // + 0f turns -0 into +0 so that both give the same hash code
        X = position.X + 0f;
        Y = position.Y + 0f;
        Z = position.Z + 0f;
    }

    public bool Equals(PositionKey2 other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is PositionKey2 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// Key of a 2D position quantized to integer coordinates (see Slicer): positions that round to the same values are merged.
/// </summary>
internal readonly record struct PositionKey(uint X, uint Y);

/// <summary>
/// Key of the infinite line that an edge lies on: its direction (with the sign made unique) and the point of the line
/// closest to the origin, both rounded. Collinear edges (that can cover each other) get the same key.
/// </summary>
internal readonly record struct EdgeGroupKey(int DirectionX, int DirectionY, int DirectionZ, long PointX, long PointY, long PointZ)
{
    // Directions are compared to about 0.06 degrees, line positions to 1/1000 of a unit.
    private const float DirectionPrecision = 1000f;
    private const float PositionPrecision = 1000f;

    public static EdgeGroupKey FromLine(Vector3 start, Vector3 direction)
    {
        // The same line can be defined in both directions: use the direction whose first non-zero component is positive.
        if (direction.X < 0 || (direction.X == 0 && (direction.Y < 0 || (direction.Y == 0 && direction.Z < 0))))
            direction = -direction;

        var closestPoint = start - Vector3.Dot(start, direction) * direction;

        return new EdgeGroupKey((int)MathF.Round(direction.X * DirectionPrecision),
                                (int)MathF.Round(direction.Y * DirectionPrecision),
                                (int)MathF.Round(direction.Z * DirectionPrecision),
                                (long)MathF.Round(closestPoint.X * PositionPrecision),
                                (long)MathF.Round(closestPoint.Y * PositionPrecision),
                                (long)MathF.Round(closestPoint.Z * PositionPrecision));
    }
}

/// <summary>
/// An edge that is used by only one triangle (an outer edge) and is checked by EdgeLinesFactory
/// for being covered by other collinear outer edges. Instances come from an ObjectPool and are reused.
/// </summary>
internal class EdgeLineCandidate
{
    public Vector3 Start3;
    public Vector3 End3;

    public int FirstIndex;
    public int SecondIndex;

    /// <summary>
    /// Normal of the triangle that uses this edge.
    /// </summary>
    public Vector3 Normal;

    /// <summary>
    /// Part of the edge (0..1) that is covered by other edges.
    /// </summary>
    public float DefinedPartJ;

    /// <summary>
    /// Indices (in the list of the edge's group) of the shorter edges that this edge contains.
    /// </summary>
    public List<int>? IndicesOfContainedLines;

    /// <summary>
    /// Normalized direction from Start3 to End3 (set by <see cref="SetUniqueStatus"/>).
    /// </summary>
    public Vector3 Direction;

    /// <summary>
    /// Length of the edge (set by <see cref="SetUniqueStatus"/>).
    /// </summary>
    public float UniquenessAmount;

    /// <summary>
    /// Key of the line this edge lies on (set by <see cref="SetUniqueStatus"/>).
    /// </summary>
    public EdgeGroupKey CenterPositionKey;

    /// <summary>
    /// Calculates Direction, UniquenessAmount (length) and CenterPositionKey from Start3 and End3.
    /// </summary>
    public void SetUniqueStatus()
    {
        var vector = End3 - Start3;
        UniquenessAmount = vector.Length();
        Direction = UniquenessAmount > 0 ? vector / UniquenessAmount : Vector3.Zero;
        CenterPositionKey = EdgeGroupKey.FromLine(Start3, Direction);
    }
}
