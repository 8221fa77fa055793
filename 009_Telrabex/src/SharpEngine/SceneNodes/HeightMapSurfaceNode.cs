using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Defines a scene node that shows a height map surface that is defined by the <see cref="HeightData"/>, <see cref="CenterPosition"/> and <see cref="Size"/>.
/// </summary>
public class HeightMapSurfaceNode : ModelNode
{
    /// <summary>
    /// Extremes of HeightData, recalculated whenever the array is replaced. Both are 0 when
    /// HeightData is null.
    /// </summary>
    private float _heightDataMinValue;
    private float _heightDataMaxValue;

    // List of child HeightMapContoursNode or HeightMapWireframeNode
    private List<object>? _childNodes;

    /// <summary>
    /// Gets the minimum height value. The value is automatically calculated when setting the <see cref="HeightData"/>.
    /// </summary>
    public float HeightDataMinValue
    {
        get => _heightDataMinValue;
        private set => _heightDataMinValue = value;
    }

    /// <summary>
    /// Gets the maximum height value. The value is automatically calculated when setting the <see cref="HeightData"/>.
    /// </summary>
    public float HeightDataMaxValue
    {
        get => _heightDataMaxValue;
        private set => _heightDataMaxValue = value;
    }

    /// <summary>
    /// Both flags start true so the first OnUpdate builds the mesh and refreshes dependent nodes.
    /// </summary>
    private bool _isMeshDirty        = true;
    private bool _isBoundingBoxDirty = true;

    private Vector3 _centerPosition = new Vector3(0, 0, 0);
    public  Vector3 CenterPosition
    {
        get => _centerPosition;
        set
        {
            if (_centerPosition == value)
                return;

            _centerPosition       = value;
            _isMeshDirty          = true;
            _isBoundingBoxDirty   = true;
            UpdateLocalBoundingBox();

            // Children HeightMapContoursNode and HeightMapWireframeNode use the same center position
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private Vector3 _size = new Vector3(1, 1, 1);
    public  Vector3 Size
    {
        get => _size;
        set
        {
            if (_size == value)
                return;

            // Validation runs after the equality check, so assigning the current value never
            // throws.
            CheckIfPositiveOrZero(value, nameof(Size));

            _size               = value;
            _isMeshDirty        = true;
            _isBoundingBoxDirty = true;
            UpdateLocalBoundingBox();

            // Children HeightMapContoursNode and HeightMapWireframeNode use the same size
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float[,]? _heightData;
    public float[,]? HeightData
    {
        get => _heightData;
        set
        {
            // Reference comparison: editing the array in place and assigning the same instance
            // again returns here without a rebuild. Only a different array instance, or null,
            // triggers an update.
            if (_heightData == value)
                return;

            _heightData       = value;
            // Recalculated before the mesh is marked dirty, because UpdateMesh passes min and max
            // to the mesh builder and uses them as the default texture range.
            CalculateMinMaxValues();
            _isMeshDirty      = true;
            // This flag makes the next OnUpdate also rebuild the dependent wireframe and contour
            // nodes.
            _isBoundingBoxDirty = true;

            // Children HeightMapContoursNode and HeightMapWireframeNode use the same height data
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private bool _useHeightValuesAsTextureCoordinates;
    public  bool UseHeightValuesAsTextureCoordinates
    {
        get => _useHeightValuesAsTextureCoordinates;
        set
        {
            if (_useHeightValuesAsTextureCoordinates == value)
                return;

            _useHeightValuesAsTextureCoordinates = value;
            // Texture options affect only this node's texture coordinates, so the bounding box
            // flag and dependent nodes are left alone.
            _isMeshDirty                         = true;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// NaN selects HeightDataMinValue, and UpdateMesh treats any non-finite value the same way. NaN
    /// never equals itself, so assigning NaN when the value is already NaN still marks the mesh
    /// dirty.
    /// </summary>
    private float _minTextureHeight = float.NaN;
    public  float MinTextureHeight
    {
        get => _minTextureHeight;
        set
        {
            if (_minTextureHeight == value)
                return;

            _minTextureHeight = value;
            _isMeshDirty      = true;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Same NaN fallback and equality behaviour as MinTextureHeight, using HeightDataMaxValue.
    /// </summary>
    private float _maxTextureHeight = float.NaN;
    public  float MaxTextureHeight
    {
        get => _maxTextureHeight;
        set
        {
            if (_maxTextureHeight == value)
                return;

            _maxTextureHeight = value;
            _isMeshDirty      = true;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapSurfaceNode"/> class with specified name.
    /// </summary>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapSurfaceNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapSurfaceNode"/> class.
    /// </summary>
    /// <param name="centerPosition">The center position of the height map (relative to the <see cref="SceneNode.Transform"/>).</param>
    /// <param name="size">The size of the height map along X, Y and Z axis.</param>
    /// <param name="heightData">
    /// A two-dimensional array that defines the shape of the height map (<see cref="HeightData"/>).
    /// If heightData is <c>null</c> the height map is defined as a plane.
    /// </param>
    /// <param name="useHeightValuesAsTextureCoordinates">
    /// Specifies whether height data values should be used as values for generating the texture coordinates.
    /// </param>
    /// <param name="minTextureHeight">
    /// Specifies the minHeightValue (which corresponds to U = 0) that will be used for calculating the texture coordinate U values
    /// when <see cref="UseHeightValuesAsTextureCoordinates"/> is <c>true</c>.
    /// When this value is set to <see cref="float.NaN"/>, <see cref="HeightDataMinValue"/> is used to get the min height value.
    /// </param>
    /// <param name="maxTextureHeight">
    /// Specifies the maxHeightValue (which corresponds to U = 1) that will be used for calculating the texture coordinate U values
    /// when <see cref="UseHeightValuesAsTextureCoordinates"/> is <c>true</c>.
    /// When this value is set to <see cref="float.NaN"/>, <see cref="HeightDataMaxValue"/> is used to get the max height value.
    /// </param>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapSurfaceNode(Vector3 centerPosition, Vector3 size, float[,]? heightData = null, bool useHeightValuesAsTextureCoordinates = false, float minTextureHeight = float.NaN, float maxTextureHeight = float.NaN, string? name = null)
        : base(name)
    {
        // Fields are assigned directly, bypassing the setters, so Size is not validated here and
        // no change notification is raised.
        _centerPosition   = centerPosition;
        _size             = size;
        _heightData       = heightData;
        _useHeightValuesAsTextureCoordinates = useHeightValuesAsTextureCoordinates;
        _minTextureHeight = minTextureHeight;
        _maxTextureHeight = maxTextureHeight;

        // Min and max must be known before the bounding box is calculated.
        CalculateMinMaxValues();
        UpdateLocalBoundingBox();
    }


    /// <summary>
    /// Creates a two-dimensional float[] array that represent height data from Y values of the provided <see cref="RawImageData"/>.
    /// The returned value can be directly set to the <see cref="HeightData"/> property of a <see cref="HeightMapSurfaceNode"/>.
    /// </summary>
    /// <param name="imageData">The <see cref="RawImageData"/> where pixel intensities (Y values) are used for height values.</param>
    /// <returns>The float[,] array that defines the height map data.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static float[,] CreateHeightDataFromImageData(RawImageData imageData)
    {
        // Indexed [x, y] with width as the first dimension, matching the [x, z] layout the mesh
        // builders read.
        var heightData = new float[imageData.Width, imageData.Height];

        switch (imageData.Format)
        {
            // Both four-byte layouts sum the first three bytes, so channel order does not change
            // the result. The fourth (alpha) byte is skipped.
            case Format.R8G8B8A8Unorm:
            case Format.B8G8R8A8Unorm:
                for (var y = 0; y < imageData.Height; y++)
                {
                    // Each row starts at y * Stride, so any padding at the end of a row is
                    // skipped.
                    var imageDataOffset = y * imageData.Stride;

                    for (var x = 0; x < imageData.Width; x++)
                    {
                        // Average of the three colour bytes scaled to 0..1. For example, bytes
                        // 255, 0, 0 give 255 / 765 ≈ 0.333, and white gives 1.
                        var value = (imageData.Data[imageDataOffset] + imageData.Data[imageDataOffset + 1] + imageData.Data[imageDataOffset + 2]) * (1f / (3 * 255f));

                        heightData[x, y] = value;

                        imageDataOffset += 4;
                    }
                }

                break;

            case Format.R8Unorm:
                for (var y = 0; y < imageData.Height; y++)
                {
                    var imageDataOffset = y * imageData.Stride;

                    for (var x = 0; x < imageData.Width; x++)
                    {
                        var value = imageData.Data[imageDataOffset] * (1f / 255f);

                        heightData[x, y] = value;

                        imageDataOffset++;
                    }
                }

                break;

            default:
                // Any other format throws instead of returning zeros.
                throw new ArgumentException($"Unsupported image data format ({imageData.Format})!", nameof(imageData));
        }

        return heightData;
    }


    /// <summary>
    /// Creates a <see cref="StandardMesh"/> for the height map surface.
    /// </summary>
    /// <param name="centerPosition">The center position of the height map (relative to the <see cref="SceneNode.Transform"/>).</param>
    /// <param name="size">The size of the height map along X, Y and Z axis.</param>
    /// <param name="heightData">A two-dimensional array that defines the shape of the height map (<see cref="HeightData"/>).</param>
    /// <param name="minDataValue">
    /// The minimum value of the provided height data (heightMap[x, y] value).
    /// This value is used to set the min height in the <see cref="ModelNode.BoundingBox"/>.
    /// </param>
    /// <param name="maxDataValue">
    /// The maximum value of the provided height data (heightMap[x, y] value).
    /// This value is used to set the max height in the <see cref="ModelNode.BoundingBox"/>.
    /// </param>
    /// <param name="useHeightValuesAsTextureCoordinates">
    /// Specifies whether height data values should be used as values for generating the texture coordinates.
    /// </param>
    /// <param name="minTextureHeight">
    /// Specifies the minHeightValue (which corresponds to U = 0) that will be used for calculating the texture coordinate U values
    /// when <paramref name="useHeightValuesAsTextureCoordinates"/> is <c>true</c>.
    /// </param>
    /// <param name="maxTextureHeight">
    /// Specifies the maxHeightValue (which corresponds to U = 1) that will be used for calculating the texture coordinate U values
    /// when <paramref name="useHeightValuesAsTextureCoordinates"/> is <c>true</c>.
    /// </param>
    /// <param name="name">Name of the mesh (optional).</param>
    /// <returns><see cref="StandardMesh"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static StandardMesh CreateHeightMapSurfaceMesh(Vector3 centerPosition,
                                                          Vector3 size,
                                                          float[,] heightData,
                                                          float minDataValue, float maxDataValue,
                                                          bool useHeightValuesAsTextureCoordinates,
                                                          float minTextureHeight, float maxTextureHeight,
                                                          string? name = null)
    {
        var xCount = heightData.GetLength(0);
        var yCount = heightData.GetLength(1);

        // Grid spacing. For example, size.X = 10 with 11 samples gives a step of 1. An axis with
        // one sample divides by zero and yields a non-finite float, not an exception.
        var deltaX = size.X / (xCount - 1);
        var deltaY = size.Z / (yCount - 1);

        var xValue = centerPosition.X - 0.5f * size.X;


        // Swapped so callers may pass the range in either order.
        if (minDataValue > maxDataValue)
            (minDataValue, maxDataValue) = (maxDataValue, minDataValue);

        // (0, 0) is what CalculateMinMaxValues returns for null data, so it is treated as a range
        // that was not given, and the range is taken from the data itself. All-zero data still
        // ends up as (0, 0).
        if (minDataValue == 0 && maxDataValue == 0)
        {
            (minDataValue, maxDataValue) = CalculateMinMaxValues(heightData);
        }

        var height   = size.Y;
        var zMinimum = centerPosition.Y - 0.5f * size.Y;


        var positions = new Vector3[xCount * yCount];

        var positionIndex = 0;

        for (var xIndex = 0; xIndex < xCount; xIndex++)
        {
            var yValue = centerPosition.Z - 0.5f * size.Z;

            for (var yIndex = 0; yIndex < yCount; yIndex++)
            {
                // Height values 0..1 span the box from bottom to top. With center Y = 0 and size Y
                // = 2, a value of 0.75 gives 0.75 * 2 - 1 = 0.5. Values outside 0..1 land outside
                // the box.
                var zValue = heightData[xIndex, yIndex] * height + zMinimum;

                // The local named yValue walks along Z and zValue is the height, so the vertex is
                // (x, height, z). Vertices are stored X-major, index = xIndex * yCount + yIndex,
                // and the index loop below relies on that order.
                positions[positionIndex] = new Vector3(xValue, zValue, yValue);
                positionIndex++;

                yValue += deltaY;
            }

            xValue += deltaX;
        }


        // Set textureCoordinates
        var textureCoordinates = new Vector2[xCount * yCount];

        positionIndex = 0;

        if (useHeightValuesAsTextureCoordinates)
        {
            // Equal texture heights give a scale of 0, so every U becomes 0 instead of dividing by
            // zero.
            var uvScale = maxTextureHeight == minTextureHeight ? 0 : 1 / (maxTextureHeight - minTextureHeight);

            for (var xIndex = 0; xIndex < xCount; xIndex++)
            {
                for (var yIndex = 0; yIndex < yCount; yIndex++)
                {
                    var heightValue = heightData[xIndex, yIndex];
                    // Maps the texture range to U 0..1. With range 0..2, a height of 0.5 gives U =
                    // 0.25. Heights outside the range give U outside 0..1.
                    heightValue = (heightValue - minTextureHeight) * uvScale;

                    // V is fixed at 0.5, so only one row of the texture is sampled, as a gradient
                    // by height.
                    textureCoordinates[positionIndex] = new Vector2(heightValue, 0.5f);
                    positionIndex++;
                }
            }
        }
        else
        {
            // Calculate UV values between 0 .. 1
            for (var xIndex = 0; xIndex < xCount; xIndex++)
            {
                var u = (float)xIndex / (xCount - 1);

                for (var yIndex = 0; yIndex < yCount; yIndex++)
                {
                    var v = (float)yIndex / (yCount - 1);

                    textureCoordinates[positionIndex] = new Vector2(u, v);
                    positionIndex++;
                }
            }
        }


        var indices = new int[6 * xCount * yCount];

        positionIndex = 0;

        for (var xCounter = 0; xCounter < xCount - 1; xCounter++)
        {
            // First vertex indices of grid columns xCounter and xCounter + 1 in the X-major vertex
            // order.
            var xOffset = xCounter * yCount;
            var xOffset2 = (xCounter + 1) * yCount;

            for (var yCounter = 0; yCounter < yCount - 1; yCounter++)
            {
                // Second vertex in line
                var xOffset3 = yCounter + 1;

                // Generate triangle indices in a way so that the edge always go from one corner to the opposite corner
                if ((xCounter + yCounter) % 2 == 1)
                {
                    // The diagonal flips between neighbouring cells in a checkerboard pattern. All
                    // four triples keep the same winding, so reordering any triple flips that
                    // face.
                    indices[positionIndex]     = yCounter + xOffset;
                    indices[positionIndex + 1] = xOffset3 + xOffset;
                    indices[positionIndex + 2] = yCounter + xOffset2;

                    indices[positionIndex + 3] = yCounter + xOffset2;
                    indices[positionIndex + 4] = xOffset3 + xOffset;
                    indices[positionIndex + 5] = xOffset3 + xOffset2;
                }
                else
                {
                    indices[positionIndex]     = yCounter + xOffset;
                    indices[positionIndex + 1] = xOffset3 + xOffset;
                    indices[positionIndex + 2] = xOffset3 + xOffset2;

                    indices[positionIndex + 3] = yCounter + xOffset;
                    indices[positionIndex + 4] = xOffset3 + xOffset2;
                    indices[positionIndex + 5] = yCounter + xOffset2;
                }

                // Each cell writes six indices, two triangles.
                positionIndex += 6;
            }
        }


        // Calculate normals
        var normalVectors = MeshUtils.CalculateNormals(positions, indices, normalize: true);

        // Positions, normals and texture coordinates share the same vertex order, so they are
        // combined index by index.
        var vertexPositionNormalTextures = PositionNormalTextureVertex.CreateArray(positions, normalVectors, textureCoordinates);

        // Height limits use the same mapping as the vertices, (value - 0.5) * size.Y above the
        // center, so data 0..1 spans the full size.Y.
        var boundingBox = new BoundingBox(new Vector3(centerPosition.X - 0.5f * size.X, centerPosition.Y + (minDataValue - 0.5f) * size.Y, centerPosition.Z - 0.5f * size.Z),
                                          new Vector3(centerPosition.X + 0.5f * size.X, centerPosition.Y + (maxDataValue - 0.5f) * size.Y, centerPosition.Z + 0.5f * size.Z));

        var heightMapSurfaceMeshData = new StandardMesh(vertexPositionNormalTextures,
                                                        indices,
                                                        boundingBox: boundingBox,
                                                        name: name);

        return heightMapSurfaceMeshData;
    }

    internal void AddDependentNode(object childNode)
    {
        // Allocated on first use. Entries are added by dependent constructors and removed in their
        // Dispose.
        _childNodes ??= new List<object>();
        _childNodes.Add(childNode);
    }

    internal void RemoveDependentNode(object childNode)
    {
        _childNodes?.Remove(childNode);
    }

    private void UpdateSimilarNodeHeightData()
    {
        if (_childNodes == null)
            return;

        // Dependents read center, size and height data from this node through their getters, so
        // rebuilding them here picks up the new values.
        foreach (var similarNode in _childNodes)
        {
            if (similarNode is HeightMapWireframeNode wireframeNode)
                wireframeNode.UpdateWireframeMesh();
            else if (similarNode is HeightMapContoursNode contourNode)
                contourNode.RebuildContours();
        }

        // Cleared only here, so texture options alone never trigger a dependent rebuild.
        _isBoundingBoxDirty = false;
    }

    /// <summary>
    /// Called so that derived scene node class can update the data.
    /// </summary>
    protected override void OnUpdate()
    {
        // This node's own mesh is rebuilt before the dependents are refreshed.
        if (_isMeshDirty)
            UpdateMesh();

        if (_isBoundingBoxDirty)
            UpdateSimilarNodeHeightData();
    }


    /// <summary>
    /// Updates the local bounding box of this height map.
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        var newLocalBoundingBox = CalculateBoundingBox(GetMesh(), Transform, in _centerPosition, in _size);
        if (localBoundingBox != newLocalBoundingBox)
        {
            localBoundingBox = newLocalBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
    }

    /// <summary>
    /// Calculates the local bounding box used by <see cref="HeightMapSurfaceNode"/>, <see cref="HeightMapContoursNode"/> and <see cref="HeightMapWireframeNode"/>.
    /// </summary>
    /// <param name="mesh">InMesh.</param>
    /// <param name="transform">Transform.</param>
    /// <param name="centerPosition">Center position.</param>
    /// <param name="size">Size.</param>
    /// <returns><see cref="BoundingBox"/>.</returns>
    internal static BoundingBox CalculateBoundingBox(Mesh? mesh, Transformations.Transform? transform, in Vector3 centerPosition, in Vector3 size)
    {
        // A defined mesh bounding box is returned as is. Otherwise the box comes from center and
        // size, transformed when a non-identity Transform is set.
        if (mesh != null)
        {
            if (!mesh.BoundingBox.IsUndefined)
                return mesh.BoundingBox;
        }

        var newLocalBoundingBox = BoundingBox.FromCenterAndSize(in centerPosition, in size);
        if (transform != null && !transform.IsIdentity)
            newLocalBoundingBox = transform.TransformBoundingBox(newLocalBoundingBox);

        return newLocalBoundingBox;
    }


    private void CalculateMinMaxValues()
    {
        var (heightDataMinValue, heightDataMaxValue) = CalculateMinMaxValues(_heightData);

        HeightDataMinValue = heightDataMinValue;
        HeightDataMaxValue = heightDataMaxValue;
    }

    private static (float MinValue, float MaxValue) CalculateMinMaxValues(float[,]? heightData)
    {
        // Null data yields (0, 0), which CreateHeightMapSurfaceMesh treats as a range that was not
        // given. An empty array returns the two infinities unchanged.
        if (heightData == null)
            return (0, 0);

        // Initialize min and max with maximum values
        float heightDataMinValue = float.PositiveInfinity, heightDataMaxValue = float.NegativeInfinity;

        // Calculate HeightDataMinValue and HeightDataMaxValue
        foreach (var value in heightData)
        {
            heightDataMinValue = MathF.Min(heightDataMinValue, value);
            heightDataMaxValue = MathF.Max(heightDataMaxValue, value);
        }

        return (heightDataMinValue, heightDataMaxValue);
    }

    /// <summary>
    /// Called from the Update method when the Mesh is marked as dirty.
    /// <para>
    /// This method creates the height map surface mesh (or a plane mesh when <see cref="HeightData"/> is null)
    /// and sets it to this scene node.
    /// </para>
    /// </summary>
    protected override void UpdateMesh()
    {
        StandardMesh heightMapSurfaceMeshData;
        if (_heightData == null)
        {
            // Null height data gives a flat plane with one segment per side, facing +Y, at the
            // center.
            heightMapSurfaceMeshData = MeshFactory.CreatePlaneMesh(_centerPosition, planeNormal: new Vector3(0, 1, 0), planeHeightDirection: new Vector3(0, 0, -1), _size.X, _size.Z, 1, 1, name: "FlatHeightMapPlaneMesh");
        }
        else
        {
            var meshName = Name == null ? "HeightMapSurfaceMesh" : Name + "-mesh";

            // Non-finite texture heights fall back to the data range, so the NaN defaults map U
            // from the minimum to the maximum height.
            heightMapSurfaceMeshData = CreateHeightMapSurfaceMesh(_centerPosition, _size, _heightData, HeightDataMinValue, HeightDataMaxValue, _useHeightValuesAsTextureCoordinates, float.IsFinite(_minTextureHeight) ? _minTextureHeight : HeightDataMinValue, float.IsFinite(_maxTextureHeight) ? _maxTextureHeight : HeightDataMaxValue, name: meshName);
        }

        SetMesh(heightMapSurfaceMeshData);

        // Cleared after SetMesh, so an exception while building leaves the flag set for the next
        // update.
        _isMeshDirty = false;
    }
}
