using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Structure that defines a 3D point with color.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
public struct PositionColorVertex : IEquatable<PositionColorVertex>
{
    /// <summary>
    /// Defines the size of the structure in bytes.
    /// </summary>
    public const int SizeInBytes = 7 * sizeof(float); // 28 bytes

    /// <summary>
    /// Gets or sets the 3D position of the PositionColorVertex.
    /// </summary>
    [FieldOffset(0)]
    public Vector3 Position;

    /// <summary>
    /// Gets or sets the color of the PositionColorVertex.
    /// </summary>
    [FieldOffset(3 * sizeof(float))]
    public Color4 Color;

    /// <summary>
    /// Constructs a PositionColorVertex with the provided position and color.
    /// </summary>
    /// <param name="position">3D position of the PositionColorVertex</param>
    /// <param name="color">color of the PositionColorVertex</param>
    public PositionColorVertex(Vector3 position, Color4 color)
    {
        this.Position = position;
        this.Color = color;
    }

        
    /// <summary>
    /// Calculates the bounding box that is needed to visualize the provided vertices.
    /// </summary>
    /// <param name="vertices">PositionColorVertex array</param>
    /// <returns>BoundingBox</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(PositionColorVertex[] vertices)
    {
        if (vertices.Length == 0)
            return BoundingBox.Undefined;

        float minX, maxX, minY, maxY, minZ, maxZ;
        var headPosition = vertices[0].Position;

        minX = maxX = headPosition.X;
        minY = maxY = headPosition.Y;
        minZ = maxZ = headPosition.Z;

        for (var i = 1; i < vertices.Length; i++)
        {
            var position = vertices[i].Position;
                
            float x = position.X;

            if (x < minX)
                minX = x;

            if (x > maxX)
                maxX = x;

                
            float y = position.Y;

            if (y < minY)
                minY = y;

            if (y > maxY)
                maxY = y;


            float z = position.Z;

            if (z < minZ)
                minZ = z;

            if (z > maxZ)
                maxZ = z;
        }


        return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Calculates the bounding box that is needed to visualize the provided vertices.
    /// </summary>
    /// <param name="vertices">PositionColorVertex span</param>
    /// <returns>BoundingBox</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox CalculateBoundingBox(Span<PositionColorVertex> vertices)
    {
        if (vertices.Length == 0)
            return BoundingBox.Undefined;


        float minX, maxX, minY, maxY, minZ, maxZ;
        Vector3 position = vertices[0].Position;

        minX = maxX = position.X;
        minY = maxY = position.Y;
        minZ = maxZ = position.Z;

        for (var i = 1; i < vertices.Length; i++)
        {
            position = vertices[i].Position;
                
            float x = position.X;

            if (x < minX)
                minX = x;

            if (x > maxX)
                maxX = x;


            float y = position.Y;

            if (y < minY)
                minY = y;

            if (y > maxY)
                maxY = y;


            float z = position.Z;

            if (z < minZ)
                minZ = z;

            if (z > maxZ)
                maxZ = z;
        }


        return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Determines whether two values are equal (same Position and Color values).
    /// </summary>
    /// <param name="left">left value</param>
    /// <param name="right">right value</param>
    /// <returns>true if values are equal</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(PositionColorVertex left, PositionColorVertex right)
    {
        return left.Equals(ref right);
    }

    /// <summary>
    /// Determines whether two values are not equal (have different Position or Color values).
    /// </summary>
    /// <param name="left">left value</param>
    /// <param name="right">right value</param>
    /// <returns>true if values are not equal</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(PositionColorVertex left, PositionColorVertex right)
    {
        return !left.Equals(ref right);
    }

    /// <summary>
    /// Returns a hash value for this PositionColorVertex.
    /// </summary>
    /// <returns>hash value</returns>
    public override int GetHashCode()
    {
        int positionHash = HashCode.Combine(this.Position.X, this.Position.Y, this.Position.Z);
        int colorHash = HashCode.Combine(this.Color.Red, this.Color.Green, this.Color.Blue, this.Color.Alpha);
        int hashCode = HashCode.Combine(positionHash, colorHash);

        return hashCode;
    }

    /// <summary>
    /// Determines whether the provided value is equal to the current PositionColorVertex
    /// </summary>
    /// <param name="other">Other PositionColorVertex (provided by reference)</param>
    /// <returns>true if values are equal</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(ref PositionColorVertex other)
    {
        return this.Position == other.Position && this.Color == other.Color;
    }

    /// <summary>
    /// Determines whether the provided value is equal to the current PositionColorVertex
    /// </summary>
    /// <param name="other">Other PositionColorVertex</param>
    /// <returns>true if values are equal</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(PositionColorVertex other)
    {
        return this.Equals(ref other);
    }

    /// <summary>
    /// Determines whether the provided object is equal to the current PositionColorVertex
    /// </summary>
    /// <param name="value">Other object</param>
    /// <returns>true if values are equal</returns>
    public override bool Equals(object? value)
    {
        if (value is not PositionColorVertex o)
            return false;

        return this.Equals(ref o);
    }
}
