using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// MeshTrianglesSorter class can be used to sort triangle indices from the most far away triangle to the closest triangle.
/// This is mainly used for transparent objects (because triangles must be rendered from backside towards front side - as used by Painter's algorithm).
/// 
/// This class should be instantiated with the constructor that needs the fist two parameters (verticesArray and indicesArray).
/// </summary>
public class MeshTrianglesSorter
{
    readonly int[] _indicesArray;
    readonly Vector3[] _trianglePositions;
    bool _isFirstSort;

    readonly float[] _cameraDistances;
    readonly int[] _origSortedIndices;

    /// <summary>
    /// Gets the reference to the sorted TriangleIndices array.
    /// The SortByCameraDistance method will sort the indices in this array (instead of creating a copy of the indices).
    /// </summary>
    public int[] SortedIndicesArray { get; private set; }

    Vector3[] _transformedPositions;
    Matrix4x4 _transformMatrix;

    /// <summary>
    /// Gets the current object transformation matrix (used in the Transform method)
    /// </summary>
    public Matrix4x4 TransformMatrix => _transformMatrix;


    /// <summary>
    /// Initializes a new instance of the MeshTrianglesSorter class.
    /// </summary>
    /// <param name="vertexBufferArray">The vertex buffer array.</param>
    /// <param name="indicesArray">The indices array.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public MeshTrianglesSorter(PositionNormalTextureVertex[] vertexBufferArray, int[] indicesArray)
    {
        if (vertexBufferArray == null)
            throw new ArgumentNullException(nameof(vertexBufferArray));

        if (indicesArray == null)
            throw new ArgumentNullException(nameof(indicesArray));

        _indicesArray = indicesArray;

        var trianglesCount = indicesArray.Length / 3;

        var trianglePositions = new Vector3[trianglesCount];

        const float factor = 1.0f / 3.0f;

        var maxIndex = trianglesCount * 3;

        var triangleIndex = 0;

        for (var i = 0; i < maxIndex; i += 3)
        {
            var index0 = indicesArray[i];
            var index1 = indicesArray[i + 1];
            var index2 = indicesArray[i + 2];

            var position0 = vertexBufferArray[index0].Position;
            var position1 = vertexBufferArray[index1].Position;
            var position2 = vertexBufferArray[index2].Position;

            trianglePositions[triangleIndex] = new Vector3((position0.X + position1.X + position2.X) * factor,
                                                            (position0.Y + position1.Y + position2.Y) * factor,
                                                            (position0.Z + position1.Z + position2.Z) * factor);

            triangleIndex++;
        }

        _trianglePositions = trianglePositions;

        SortedIndicesArray = new int[indicesArray.Length];

        _isFirstSort = true;

        _cameraDistances = new float[trianglesCount];
        _origSortedIndices = new int[trianglesCount];

        for (var i = 0; i < trianglesCount; i++)
        {
            _origSortedIndices[i] = i;
        }

        _transformMatrix = Matrix4x4.Identity;
    }

    /// <summary>
    /// Initializes a new instance of the MeshTrianglesSorter class.
    /// </summary>
    /// <param name="vertexBufferArray">The vertex buffer array.</param>
    /// <param name="indicesArray">The indices array.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public MeshTrianglesSorter(PositionColorVertex[] vertexBufferArray, int[] indicesArray)
    {
        if (vertexBufferArray == null)
            throw new ArgumentNullException(nameof(vertexBufferArray));

        if (indicesArray == null)
            throw new ArgumentNullException(nameof(indicesArray));

        _indicesArray = indicesArray;

        var trianglesCount = indicesArray.Length / 3;

        var trianglePositions = new Vector3[trianglesCount];

        const float factor = 1.0f / 3.0f;

        var maxIndex = trianglesCount * 3;

        var triangleIndex = 0;

        for (var i = 0; i < maxIndex; i+=3)
        {
            var index0 = indicesArray[i];
            var index1 = indicesArray[i + 1];
            var index2 = indicesArray[i + 2];

            var position0 = vertexBufferArray[index0].Position;
            var position1 = vertexBufferArray[index1].Position;
            var position2 = vertexBufferArray[index2].Position;

            trianglePositions[triangleIndex] = new Vector3((position0.X + position1.X + position2.X) * factor,
                                                            (position0.Y + position1.Y + position2.Y) * factor,
                                                            (position0.Z + position1.Z + position2.Z) * factor);

            triangleIndex++;
        }

        _trianglePositions = trianglePositions;

        SortedIndicesArray = new int[indicesArray.Length];

        _isFirstSort = true;

        _cameraDistances = new float[trianglesCount];
        _origSortedIndices = new int[trianglesCount];

        for (var i = 0; i < trianglesCount; i++)
        {
            _origSortedIndices[i] = i;
        }


        _transformMatrix = Matrix4x4.Identity;
    }

    /// <summary>
    /// Initializes a new instance of the MeshTrianglesSorter class.
    /// </summary>
    /// <param name="vertexBufferArray">The vertex buffer array.</param>
    /// <param name="indicesArray">The indices array.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public MeshTrianglesSorter(Vector3[] vertexBufferArray, int[] indicesArray)
    {
        if (vertexBufferArray == null)
            throw new ArgumentNullException(nameof(vertexBufferArray));

        if (indicesArray == null)
            throw new ArgumentNullException(nameof(indicesArray));

        _indicesArray = indicesArray;

        var trianglesCount = indicesArray.Length / 3;

        var trianglePositions = new Vector3[trianglesCount];

        const float factor = 1.0f / 3.0f;

        var maxIndex = trianglesCount * 3;

        var triangleIndex = 0;

        for (var i = 0; i < maxIndex; i += 3)
        {
            var index0 = indicesArray[i];
            var index1 = indicesArray[i + 1];
            var index2 = indicesArray[i + 2];

            var position0 = vertexBufferArray[index0];
            var position1 = vertexBufferArray[index1];
            var position2 = vertexBufferArray[index2];

            trianglePositions[triangleIndex] = new Vector3((position0.X + position1.X + position2.X) * factor,
                (position0.Y + position1.Y + position2.Y) * factor,
                (position0.Z + position1.Z + position2.Z) * factor);

            triangleIndex++;
        }


        _trianglePositions = trianglePositions;

        SortedIndicesArray = new int[indicesArray.Length];

        _isFirstSort = true;

        _cameraDistances = new float[trianglesCount];
        _origSortedIndices = new int[trianglesCount];

        for (var i = 0; i < trianglesCount; i++)
        {
            _origSortedIndices[i] = i;
        }


        _transformMatrix = Matrix4x4.Identity;
    }


    /// <summary>
    /// Transforms the centers of the triangles with the specified transformMatrix.
    /// When an identity matrix is specified, the original centers are used.
    /// </summary>
    /// <param name="transformMatrix">transformMatrix</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Transform(Matrix4x4 transformMatrix)
    {
        if (_transformMatrix == transformMatrix)
            return; // The specified transformMatrix is already used in _transformedPositions

        _transformMatrix = transformMatrix;

        if (transformMatrix.IsIdentity)
        {
            _transformedPositions = null;
            return;
        }

        var itemsCount = _trianglePositions.Length;

        if (_transformedPositions == null) // _transformedPositions is initialized in the first Transform method call
            _transformedPositions = new Vector3[itemsCount];


        for (var i = 0; i < itemsCount; i++)
        {
            _transformedPositions[i] = Vector3.Transform(_trianglePositions[i], transformMatrix);
        }
    }

    /// <summary>
    /// Calculates the order of the indices so that triangles that are most far away from the camera are in the sequence
    /// before the triangles that are closer to the camera.
    /// </summary>
    /// <param name="cameraPosition">camera position</param>
    /// <returns>Reference to the SortedIndicesArray where the order of triangle indices are from the triangle most far away from camera position and the triangle that is closest to camera position as the last.</returns>
    public int[] SortByCameraDistance(Vector3 cameraPosition)
    {
        return SortByCameraDistance(cameraPosition, checkIfAlreadySorted: true, isSorted: out _);
    }

    /// <summary>
    /// Calculates the order of the indices so that triangles that are most far away from the camera are in the sequence
    /// before the triangles that are closer to the camera.
    /// </summary>
    /// <param name="cameraPosition">camera position</param>
    /// <param name="checkIfAlreadySorted">
    /// When true then the mehtod tries to prevent unnecessarily sorting when the SortedIndicesArray is already sorted.
    /// Practically this means that the method that checks if the triangles are already sorted is called first and when they are sorted then the method returns.
    /// There is a small penalty when triangles are already sorted but when sorting triangles then there can be this significant improvement.
    /// 
    /// Default is true.
    /// </param>
    /// <param name="isSorted">Returned value - false when no sorting was needed; true when triangles were sorted and the sorted triangles are in the SortedIndicesArray.</param>
    /// <returns>Reference to the SortedIndicesArray where the order of triangle indices are from the triangle most far away from camera position and the triangle that is closest to camera position as the last.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int[] SortByCameraDistance(Vector3 cameraPosition, bool checkIfAlreadySorted, out bool isSorted)
    {
        var itemsCount = _trianglePositions.Length;

        var cameraPositionX = cameraPosition.X;
        var cameraPositionY = cameraPosition.Y;
        var cameraPositionZ = cameraPosition.Z;

        // Optimization: calculate lenght in the same loop - instead of Vector.SqrLength
        var usedTrianglePositions = _transformedPositions != null ? _transformedPositions : _trianglePositions;

        for (var i = 0; i < itemsCount; i++)
        {
            var usedTrianglePosition = usedTrianglePositions[i];

            var differenceX = cameraPositionX - usedTrianglePosition.X;
            var differenceY = cameraPositionY - usedTrianglePosition.Y;
            var differenceZ = cameraPositionZ - usedTrianglePosition.Z;

            _cameraDistances[i] = differenceX * differenceX + differenceY * differenceY + differenceZ * differenceZ;
        }

        isSorted = RadixSorter.SortDescending(_cameraDistances, _origSortedIndices, itemsCount, checkIfAlreadySorted);

        if (isSorted || _isFirstSort)
        {
            var triangleIndices = SortedIndicesArray;
            
            var targetIndex = 0;

            for (var i = 0; i < itemsCount; i++)
            {
                var curIndex = _origSortedIndices[i] * 3;

                var index0 = _indicesArray[curIndex];
                var index1 = _indicesArray[curIndex + 1];
                var index2 = _indicesArray[curIndex + 2];

                triangleIndices[targetIndex] = index0;
                triangleIndices[targetIndex + 1] = index1;
                triangleIndices[targetIndex + 2] = index2;

                targetIndex += 3;
            }

            _isFirstSort = false;
        }

        return SortedIndicesArray;
    }
}
