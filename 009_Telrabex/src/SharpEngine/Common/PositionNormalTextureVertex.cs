using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Struct representing a vertex with position, normal and texture coordinate.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
public struct PositionNormalTextureVertex : IEquatable<PositionNormalTextureVertex>
{
    /// <summary>
    /// The vertex position.
    /// </summary>
    [FieldOffset(0)]
    public Vector3 Position;

    /// <summary>
    /// The vertex normal.
    /// </summary>
    [FieldOffset(12)]
    public Vector3 Normal;

    /// <summary>
    /// The vertex texture coordinate.
    /// </summary>
    [FieldOffset(24)]
    public Vector2 TextureCoordinate;

    /// <summary>
    /// Defines the size of the struct in floats.
    /// </summary>
    public const int SizeInFloats = 8;

    /// <summary>
    /// Defines the size of the struct in bytes.
    /// </summary>
    public const int SizeInBytes = 32;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionNormalTextureVertex"/> struct.
    /// </summary>
    /// <param name="position">Position</param>
    /// <param name="normal">Normal</param>
    /// <param name="textureCoordinate">Texture coordinate</param>
    public PositionNormalTextureVertex(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
    {
        Position = position;
        Normal = normal;
        TextureCoordinate = textureCoordinate;
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>String representing the current object</returns>
    public override string ToString()
    {
        return string.Format(ResourceStringDecryptor.Decrypt("", 57844), Position, Normal, TextureCoordinate);
    }

    /// <summary>
    /// Creates a new vertex array from the specified positions, normals and texture coordinates.
    /// </summary>
    /// <param name="positions">Positions</param>
    /// <param name="normals">Normals (can be null)</param>
    /// <param name="textureCoordinates">Texture coordinates (can be null)</param>
    /// <returns>New vertex array</returns>
    public static PositionNormalTextureVertex[] CreateArray(Vector3[] positions, Vector3[]? normals, Vector2[]? textureCoordinates)
    {
        if (positions == null || positions.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 57793));

        var vertices = new PositionNormalTextureVertex[positions.Length];
        FillArray(vertices, positions, normals, textureCoordinates);

        return vertices;
    }

    /// <summary>
    /// Creates a new vertex array from the specified positions, normals and texture coordinates and calculates the bounding box of the positions.
    /// </summary>
    /// <param name="positions">Positions</param>
    /// <param name="normals">Normals (can be null)</param>
    /// <param name="textureCoordinates">Texture coordinates (can be null)</param>
    /// <param name="boundingBox">Calculated bounding box</param>
    /// <returns>New vertex array</returns>
    public static PositionNormalTextureVertex[] CreateArray(Vector3[] positions, Vector3[]? normals, Vector2[]? textureCoordinates, out BoundingBox boundingBox)
    {
        if (positions == null || positions.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 61369));

        var vertices = new PositionNormalTextureVertex[positions.Length];
        FillArray(vertices, positions, normals, textureCoordinates, out boundingBox);

        return vertices;
    }

    /// <summary>
    /// Fills the vertex array with the specified positions, normals and texture coordinates.
    /// When normals or texture coordinates are null, zero values are used instead.
    /// </summary>
    /// <param name="vertices">Vertex array to fill</param>
    /// <param name="positions">Positions</param>
    /// <param name="normals">Normals (can be null)</param>
    /// <param name="textureCoordinates">Texture coordinates (can be null)</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void FillArray(PositionNormalTextureVertex[] vertices, Vector3[] positions, Vector3[]? normals, Vector2[]? textureCoordinates)
    {
        if (vertices == null || vertices.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 63408));

        if (positions == null || positions.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 62067));

        if (vertices.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 63685));

        if (normals != null && normals.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 58168));

        if (textureCoordinates != null && textureCoordinates.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 60261));

        int count = positions.Length;

        if (normals != null && textureCoordinates != null)
        {
            for (int i = 0; i < count; i++)
            {
                vertices[i].Position = positions[i];
                vertices[i].Normal = normals[i];
                vertices[i].TextureCoordinate = textureCoordinates[i];
            }
        }
        else if (normals != null)
        {
            for (int i = 0; i < count; i++)
            {
                vertices[i].Position = positions[i];
                vertices[i].Normal = normals[i];
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }
        else if (textureCoordinates != null)
        {
            for (int i = 0; i < count; i++)
            {
                vertices[i].Position = positions[i];
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = textureCoordinates[i];
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                vertices[i].Position = positions[i];
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }
    }

    /// <summary>
    /// Fills the vertex array with the specified positions, normals and texture coordinates and calculates the bounding box of the positions.
    /// When normals or texture coordinates are null, zero values are used instead.
    /// </summary>
    /// <param name="vertices">Vertex array to fill</param>
    /// <param name="positions">Positions</param>
    /// <param name="normals">Normals (can be null)</param>
    /// <param name="textureCoordinates">Texture coordinates (can be null)</param>
    /// <param name="boundingBox">Calculated bounding box</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void FillArray(PositionNormalTextureVertex[] vertices, Vector3[] positions, Vector3[]? normals, Vector2[]? textureCoordinates, out BoundingBox boundingBox)
    {
        if (vertices == null || vertices.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 61808));

        if (positions == null || positions.Length == 0)
            throw new ArgumentNullException(ResourceStringDecryptor.Decrypt("", 58857));

        if (vertices.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 58203));

        if (normals != null && normals.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 60649));

        if (textureCoordinates != null && textureCoordinates.Length < positions.Length)
            throw new ArgumentException(ResourceStringDecryptor.Decrypt("", 58494));

        int count = positions.Length;

        float minX, minY, minZ, maxX, maxY, maxZ;

        minX = maxX = positions[0].X;
        minY = maxY = positions[0].Y;
        minZ = maxZ = positions[0].Z;

        if (normals != null && textureCoordinates != null)
        {
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];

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

                vertices[i].Position = position;
                vertices[i].Normal = normals[i];
                vertices[i].TextureCoordinate = textureCoordinates[i];
            }
        }
        else if (normals != null)
        {
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];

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

                vertices[i].Position = position;
                vertices[i].Normal = normals[i];
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }
        else if (textureCoordinates != null)
        {
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];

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

                vertices[i].Position = position;
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = textureCoordinates[i];
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];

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

                vertices[i].Position = position;
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }

        boundingBox = new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Calculate the bounding box of the specified vertices array.
    /// </summary>
    /// <param name="vertices">Vertices</param>
    /// <returns>Calculated bounding box</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(PositionNormalTextureVertex[] vertices)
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
    public static BoundingBox CalculateBoundingBox(Span<PositionNormalTextureVertex> vertices)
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
    public static bool operator ==(PositionNormalTextureVertex left, PositionNormalTextureVertex right) => left.Equals(ref right);

    /// <summary>Compares two vertex instances to determine whether they are not equal.</summary>
    /// <param name="left">The first instance.</param>
    /// <param name="right">The second instance.</param>
    /// <returns>true if both are not equal; otherwise, false.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(PositionNormalTextureVertex left, PositionNormalTextureVertex right) => !left.Equals(ref right);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var positionHash = HashCode.Combine(Position.X, Position.Y, Position.Z);
        var normalHash = HashCode.Combine(Normal.X, Normal.Y, Normal.Z);
        var textureCoordinateHash = HashCode.Combine(TextureCoordinate.X, TextureCoordinate.Y);

        return HashCode.Combine(positionHash, normalHash, textureCoordinateHash);
    }

    /// <summary>Compares this instance with the specified vertex passed by reference.</summary>
    /// <param name="other">The other vertex.</param>
    /// <returns>true if both are equal; otherwise, false.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(ref PositionNormalTextureVertex other) => Position == other.Position && Normal == other.Normal && TextureCoordinate == other.TextureCoordinate;

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(PositionNormalTextureVertex other) => Equals(ref other);

    /// <inheritdoc />
    public override bool Equals(object? value)
    {
        PositionNormalTextureVertex other;

        if (value is PositionNormalTextureVertex vertex) other = vertex;
        else return false;

        return Equals(ref other);
    }

    #endregion Equals
}
