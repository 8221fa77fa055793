/*
 * Packs a 3D position and a 2D texture coordinate into one tightly laid-out vertex, so an array of
 * these can be read as consecutive floats. Two overloads, one for arrays and one for spans, find
 * the axis-aligned bounding box of a vertex set in a single min/max scan. Equality compares both
 * vectors exactly, and both operators and both public Equals overloads call the by-ref Equals, so
 * all of them agree.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// The size is 5 floats, which is 20 bytes. The position starts at byte 0 and the texture
/// coordinate at byte 12, with no padding between or after them.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 5 * sizeof(float))]
public struct PositionTextureVertex : IEquatable<PositionTextureVertex>
{
    [FieldOffset( 0 * sizeof(float))] public Vector3 Position;
    [FieldOffset(3 * sizeof(float))] public Vector2 TextureCoordinate;

    /// <summary>
    /// These constants repeat the StructLayout size. If a field is added, the attribute and both
    /// constants must be changed together.
    /// </summary>
    public const int SizeInFloats = 5;
    public const int SizeInBytes = SizeInFloats * sizeof(float);

    public PositionTextureVertex(float x, float y, float z, float u, float v)
    {
        Position = new Vector3(x, y, z);
        TextureCoordinate = new Vector2(u, v);
    }

    public PositionTextureVertex(Vector3 position, Vector2 textureCoordinate)
    {
        Position = position;
        TextureCoordinate = textureCoordinate;
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(PositionTextureVertex[] vertices)
    {
        // Empty input returns BoundingBox.Undefined instead of a box built from default values.
        if (vertices.Length == 0)
            return BoundingBox.Undefined;

        // Min and max start at the first vertex, so the loop begins at index 1. For example,
        // positions (1,5,0) and (3,2,-1) give a min of (1,2,-1) and a max of (3,5,0).
        var pos = vertices[0].Position;
        float minVCoordX = pos.X;
        float maxVCoordX = minVCoordX;
        float minVCoordY = pos.Y;
        float maxVCoordY = minVCoordY;
        float minVCoordZ = pos.Z;
        float maxVCoordZ = minVCoordZ;

        for (int i = 1; i < vertices.Length; ++i)
        {
            pos = vertices[i].Position;
            if (pos.X < minVCoordX) minVCoordX = pos.X;
            if (pos.X > maxVCoordX) maxVCoordX = pos.X;
            if (pos.Y < minVCoordY) minVCoordY = pos.Y;
            if (pos.Y > maxVCoordY) maxVCoordY = pos.Y;
            if (pos.Z < minVCoordZ) minVCoordZ = pos.Z;
            if (pos.Z > maxVCoordZ) maxVCoordZ = pos.Z;
        }

        return new BoundingBox(new Vector3(minVCoordX, minVCoordY, minVCoordZ), new Vector3(maxVCoordX, maxVCoordY, maxVCoordZ));
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(Span<PositionTextureVertex> vertices)
    {
        if (vertices.Length == 0)
            return BoundingBox.Undefined;

        var pos = vertices[0].Position;
        float minVCoordX = pos.X;
        float maxVCoordX = minVCoordX;
        float minVCoordY = pos.Y;
        float maxVCoordY = minVCoordY;
        float minVCoordZ = pos.Z;
        float maxVCoordZ = minVCoordZ;

        for (int i = 1; i < vertices.Length; ++i)
        {
            pos = vertices[i].Position;
            if (pos.X < minVCoordX) minVCoordX = pos.X;
            if (pos.X > maxVCoordX) maxVCoordX = pos.X;
            if (pos.Y < minVCoordY) minVCoordY = pos.Y;
            if (pos.Y > maxVCoordY) maxVCoordY = pos.Y;
            if (pos.Z < minVCoordZ) minVCoordZ = pos.Z;
            if (pos.Z > maxVCoordZ) maxVCoordZ = pos.Z;
        }

        return new BoundingBox(new Vector3(minVCoordX, minVCoordY, minVCoordZ), new Vector3(maxVCoordX, maxVCoordY, maxVCoordZ));
    }

    #region Operators
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(PositionTextureVertex left, PositionTextureVertex right)
    {
        return left.Equals(ref right);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(PositionTextureVertex left, PositionTextureVertex right)
    {
        return !left.Equals(ref right);
    }
    #endregion

    #region Object Members

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode()
    {
        // The position components and the texture components are hashed separately and then
        // combined. Equals compares these same five floats, so equal vertices get equal hash
        // codes.
        var positionHash = HashCode.Combine(Position.X, Position.Y, Position.Z);
        var textureHash = HashCode.Combine(TextureCoordinate.X, TextureCoordinate.Y);
        return HashCode.Combine(positionHash, textureHash);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(ref PositionTextureVertex other)
    {
        // The float comparison is exact, with no tolerance, so vertices that differ only by
        // rounding are not equal.
        return Position == other.Position && TextureCoordinate == other.TextureCoordinate;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(PositionTextureVertex other)
    {
        return Equals(ref other);
    }

    public override bool Equals(object? value)
    {
        // The type check returns false for null and for other types before the value is unboxed
        // into a local copy.
        if (!(value is PositionTextureVertex))
            return false;

        var strongValue = (PositionTextureVertex)value;
        return Equals(ref strongValue);
    }

    /// <summary>
    /// Returns a <see cref="String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
        return $"Position: {Position}, TextureCoordinate: {TextureCoordinate}";
    }

    #endregion
}
