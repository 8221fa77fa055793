using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Struct representing a vertex with position and 3D texture coordinate.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
public struct PositionTexture3DVertex : IEquatable<PositionTexture3DVertex>
{
    /// <summary>The vertex position.</summary>
    [FieldOffset(0)]
    public Vector3 Position;

    /// <summary>The vertex 3D texture coordinate.</summary>
    [FieldOffset(12)]
    public Vector3 TextureCoordinate;

    /// <summary>
    /// Defines the size of the struct in floats.
    /// </summary>
    public const int SizeInFloats = 6;

    /// <summary>
    /// Defines the size of the struct in bytes.
    /// </summary>
    public const int SizeInBytes = 24;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionTexture3DVertex"/> struct.
    /// </summary>
    /// <param name="x">Position X</param>
    /// <param name="y">Position Y</param>
    /// <param name="z">Position Z</param>
    /// <param name="u">Texture coordinate U</param>
    /// <param name="v">Texture coordinate V</param>
    /// <param name="w">Texture coordinate W</param>
    public PositionTexture3DVertex(float x, float y, float z, float u, float v, float w)
    {
        Position = new Vector3(x, y, z);
        TextureCoordinate = new Vector3(u, v, w);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionTexture3DVertex"/> struct.
    /// </summary>
    /// <param name="position">Position</param>
    /// <param name="textureCoordinate">Texture coordinate</param>
    public PositionTexture3DVertex(Vector3 position, Vector3 textureCoordinate)
    {
        Position = position;
        TextureCoordinate = textureCoordinate;
    }

    /// <summary>
    /// Calculate the bounding box of the specified vertices array.
    /// </summary>
    /// <param name="vertices">Vertices</param>
    /// <returns>Calculated bounding box</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(PositionTexture3DVertex[] vertices)
    {
        if (vertices.Length == 0)
            return BoundingBox.Undefined;

        float minX, minY, minZ, maxX, maxY, maxZ;

        var position = vertices[0].Position;

        minX = maxX = position.X;
        minY = maxY = position.Y;
        minZ = maxZ = position.Z;

        for (var i = 1; i < vertices.Length; i++) // Starts at 1 because values from 0 index are already used.
        {
            position = vertices[i].Position;

            if (position.X < minX)
                minX = position.X;

            if (position.X > maxX)
                maxX = position.X;

            if (position.Y < minY)
                minY = position.Y;

            if (position.Y > maxY)
                maxY = position.Y;

            if (position.Z < minZ)
                minZ = position.Z;

            if (position.Z > maxZ)
                maxZ = position.Z;
        }

        return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Calculate the bounding box of the specified vertices span.
    /// </summary>
    /// <param name="vertices">Vertices span</param>
    /// <returns>Calculated bounding box</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(Span<PositionTexture3DVertex> vertices)
    {
        if (vertices.Length == 0)
            return BoundingBox.Undefined;

        float minX, minY, minZ, maxX, maxY, maxZ;

        var position = vertices[0].Position;

        minX = maxX = position.X;
        minY = maxY = position.Y;
        minZ = maxZ = position.Z;

        for (var i = 1; i < vertices.Length; i++) // Starts at 1 because values from 0 index are already used.
        {
            position = vertices[i].Position;

            if (position.X < minX)
                minX = position.X;

            if (position.X > maxX)
                maxX = position.X;

            if (position.Y < minY)
                minY = position.Y;

            if (position.Y > maxY)
                maxY = position.Y;

            if (position.Z < minZ)
                minZ = position.Z;

            if (position.Z > maxZ)
                maxZ = position.Z;
        }

        return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }

    #region Equals

    /// <summary>Compares two vertex instances to determine whether they are equal.</summary>
    /// <param name="left">The first instance.</param>
    /// <param name="right">The second instance.</param>
    /// <returns>true if both are equal; otherwise, false.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(PositionTexture3DVertex left, PositionTexture3DVertex right) => left.Equals(ref right);

    /// <summary>Compares two vertex instances to determine whether they are not equal.</summary>
    /// <param name="left">The first instance.</param>
    /// <param name="right">The second instance.</param>
    /// <returns>true if both are not equal; otherwise, false.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(PositionTexture3DVertex left, PositionTexture3DVertex right) => !left.Equals(ref right);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash1 = HashCode.Combine(Position.X, Position.Y, Position.Z);
        var hash2 = HashCode.Combine(TextureCoordinate.X, TextureCoordinate.Y, TextureCoordinate.Z);

        var hash3 = HashCode.Combine(hash1, hash2);

        return hash3;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Style")]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(ref PositionTexture3DVertex other) => Position == other.Position && TextureCoordinate == other.TextureCoordinate;

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(PositionTexture3DVertex other) => Equals(ref other);

    /// <inheritdoc />
    public override bool Equals(object? value)
    {
        PositionTexture3DVertex other;

        if (value is PositionTexture3DVertex vertex) other = vertex;
        else return false;

        return Equals(ref other);
    }

    #endregion Equals

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>String representing the current object</returns>
    public override string ToString()
    {
        return $"Position:{Position}, TextureCoordinate:{TextureCoordinate}";
    }
}
