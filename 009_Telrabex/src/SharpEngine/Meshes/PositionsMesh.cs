using System;
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// PositionsMesh holds 3D point or line data.
/// </summary>
public class PositionsMesh : Mesh
{
    private Vector3[]? _positions;

    /// <summary>
    /// Gets or sets an array of vertex Positions
    /// </summary>
    public Vector3[]? Positions
    {
        get => _positions;
        set
        {
            // Arrays compare by reference here, so assigning the same array again after editing
            // its elements does nothing. Call UpdateMesh to re-upload the changed data.
            if (_positions == value)
                return;

            _positions = value;
            if (value != null)
                AvailableDataChannels |= MeshDataChannelTypes.VertexData | MeshDataChannelTypes.Positions;
            else
                AvailableDataChannels &= ~(MeshDataChannelTypes.VertexData | MeshDataChannelTypes.Positions);

            // Before initialization only the field and the channel flags change. The GPU buffer is
            // created later in OnInitializeSceneResources.
            if (IsInitialized) // if not, the Positions will be set in the InitializeResources
                UpdateMesh();
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionsMesh"/> class.
    /// </summary>
    /// <param name="positions">Lines to show.</param>
    /// <param name="primitiveTopology">primitive topology (Lines, LineList?)</param>
    /// <param name="name">Name</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="positions"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">Thrown when <pramref name="positions"/> is empty array.></exception>
    public PositionsMesh(Vector3[] positions, PrimitiveTopology primitiveTopology, string? name = null)
        : this(positions, primitiveTopology, BoundingBox.Undefined, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionsMesh"/> class.
    /// </summary>
    /// <param name="positions">Lines to show.</param>
    /// <param name="primitiveTopology">primitive topology (Lines, LineList?)</param>
    /// <param name="boundingBox">Bounding box</param>
    /// <param name="name">Name</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="positions"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">Thrown when <pramref name="positions"/> is empty array.></exception>
    public PositionsMesh(Vector3[] positions, PrimitiveTopology primitiveTopology, BoundingBox boundingBox, string? name = null)
        : base(name)
    {
        // Construction rejects null and empty arrays, but the Positions setter later accepts null
        // and clears the channel flags.
        if (positions == null) 
            throw new ArgumentNullException(nameof(positions));

        if (positions.Length == 0)
            throw new ArgumentException("positions array must not be empty", nameof(positions));

        _positions = positions;
        PrimitiveTopology = primitiveTopology;

        // There is no index buffer. Positions are drawn in array order, grouped by
        // PrimitiveTopology.
        IndexCount = 0;

        // Update AvailableDataChannels
        AvailableDataChannels |= MeshDataChannelTypes.VertexData | MeshDataChannelTypes.Positions;

        // An undefined box means the caller gave none, so it is computed from the points.
        if (boundingBox.IsUndefined)
            BoundingBox = BoundingBox.FromPoints(Positions);
        else
            BoundingBox = boundingBox;
    }

    public override object? GetDataChannel(MeshDataChannelTypes channelType)
    {
        if (channelType == MeshDataChannelTypes.Positions)
            return _positions;
        // The vertex data channel is the same positions array, because each vertex holds only a
        // position.
        if (channelType == MeshDataChannelTypes.VertexData)
            return _positions; // For PositionsMesh VertexBuffer contains only positions (no normals, uv, tangents, colors)
         
        return base.GetDataChannel(channelType);
    }

    // Update the internal VertexBuffer
    protected override void OnUpdateMesh(bool updateBoundingBox)
    {
        CheckIfInitialized();

        // Each update frees the old buffer and allocates a new one sized to the current array. No
        // buffer is reused.
        DisposeVertexBuffer();
        UpdateVertexBuffer(updateBoundingBox);

        if (EngineRuntimeOptions.IsMeshValidationActive && Scene != null && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterMeshUpdate))
            Scene.sceneContext.Validate("After Update and RecreateMesh");

        base.OnUpdateMesh(updateBoundingBox);
    }

    private void UpdateVertexBuffer(bool calculateBoundingBox)
    {
        // A custom vertex buffer is never replaced or cleared here.
        if (IsCustomVertexBuffer)
            return;

        // Without a scene or device nothing is uploaded. OnInitializeSceneResources creates the
        // buffer once they exist.
        if (Scene == null || Scene.GpuDevice == null)
            return;

        if (_positions is { Length: > 0 })
        {
            string vertexBufferName;
            if (string.IsNullOrEmpty(Name))
                vertexBufferName = "VertexBuffer-PositionsMesh3D";
            else
                vertexBufferName = "VertexBuffer-" + Name;

            var vertexGpuBuffer = Scene.GpuDevice.CreateBuffer<Vector3>(_positions,
                BufferUsageFlags.VertexBuffer,
                isDeviceLocal: true,
                canUseBatchStagingDataUpload: true,
                name: vertexBufferName);

            SetVertexBuffer(vertexGpuBuffer, _positions.Length);

            // The box is recomputed only on request, or when none has been set yet.
            if (calculateBoundingBox || BoundingBox.IsUndefined)
                BoundingBox = BoundingBox.FromPoints(_positions);
        }
        else
        {
            // With null or empty positions the mesh keeps no vertex buffer and a vertex count of
            // 0. The box is reset only when recalculation was requested.
            SetVertexBuffer(null, 0);

            if (calculateBoundingBox)
                BoundingBox = BoundingBox.Undefined;
        }
    }

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Passing false keeps a bounding box given to the constructor.
        UpdateVertexBuffer(calculateBoundingBox: false);
        VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// GetDetailsText returns a string that contains the details about the Mesh.
    /// This includes data about all the vertices, triangle indices and triangles.
    /// To limit the size of the returned string, there is a maxVertex, maxTriangleIndices and maxTriangles parameters.
    /// </summary>
    /// <param name="showVertices">True to show vertices; otherwise false.</param>
    /// <param name="showTriangleIndices">True to show triangle indices; otherwise false.</param>
    /// <param name="showTriangles">True to show triangles; otherwise false.</param>
    /// <param name="maxVerticesCount">Maximum vertices count.</param>
    /// <param name="maxTriangleIndicesCount">Maximum triangle indices count.</param>
    /// <param name="maxTrianglesCount">Maximum triangles count.</param>
    /// <returns>A string that contains the details about the Mesh.</returns>
    public override string GetDetailsText(bool showVertices = true, bool showTriangleIndices = true,
        bool showTriangles = true, int maxVerticesCount = 100, int maxTriangleIndicesCount = 300, int maxTrianglesCount = 100)
    {
        var sb = new StringBuilder();

        // The triangle flags and limits have no effect because this mesh has no indices.
        if (showVertices)
        {
            if (_positions == null)
            {
                sb.AppendLine("Positions: <null>");
            }
            else
            {
                var pointsToShow = _positions.Length;
                // A limit of 0 or less shows every position. With 250 positions and the default
                // 100, the header reads "Positions (count: 250; showing only first 100):".
                if (maxVerticesCount > 0)
                    pointsToShow = Math.Min(pointsToShow, maxVerticesCount);

                sb.AppendFormat("Positions (count: {0}", _positions.Length);
                if (pointsToShow < _positions.Length)
                    sb.AppendFormat("; showing only first {0}", pointsToShow);
                sb.AppendLine("):");

                for (var i = 0; i < pointsToShow; i++)
                {
                    sb.AppendFormat("[{0,2}]: ", i).AppendLine(_positions[i].ToString());
                }
            }
        }

        return sb.ToString();
    }
}
