using System;
using System.Diagnostics;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// SceneNode that holds a reference to a Mesh and a Material or an Effect to visualize the object.
/// </summary>
[DebuggerDisplay("Name: {Name}")]
public class MeshModelNode : ModelNode
{
    /// <summary>
    /// Gets or sets a mesh that defines the geometry of this ModelNode.
    /// </summary>
    public Mesh? Mesh
    {
        get { return GetMesh(); }
        set { SetMesh(value); }
    }

    #region constructors
    /// <summary>
    /// Initializes a new MeshModelNode instance.
    /// </summary>
    /// <param name="name">name</param>
    public MeshModelNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new MeshModelNode instance and sets the Mesh property.
    /// </summary>
    /// <param name="mesh">mesh</param>
    /// <param name="name">name</param>
    public MeshModelNode(Mesh mesh, string? name = null)
        : base(name)
    {
        // The Mesh property accepts null, but this constructor requires a mesh and throws on null
        // before anything is assigned.
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));

        Mesh = mesh;
    }

    /// <summary>
    /// Initializes a new MeshModelNode instance and sets the Mesh and Material properties.
    /// </summary>
    /// <param name="mesh">mesh</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public MeshModelNode(Mesh mesh, Material material, string? name = null)
        : this(mesh, name)
    {
        // Material is assigned after the chained constructor has already set Mesh.
        Material = material;
    }
    #endregion


    /// <summary>
    /// Sets the custom vertex buffer that will be used by the specified mesh (a shortcut for calling SetCustomVertexBuffer on the LineChart.Mesh object).
    /// This method can only be called when the LineChart.Mesh is a StandardMesh object (holds PositionNormalTextureVertex vertices).
    /// </summary>
    /// <param name="vertices">a PositionNormalTextureVertex array that hold positions of the triangle vertices; this array is needed to enable hit-testing</param>
    /// <param name="customVertexBuffer">GpuBuffer object that takes entire buffer memory with mesh vertex data</param>
    /// <param name="customVertexBufferDescription">VertexBufferDescription; can be null is the vertices are of the type PositionNormalTextureVertex</param>
    public void SetCustomVertexBuffer(PositionNormalTextureVertex[] vertices, GpuBuffer customVertexBuffer, VertexBufferDescription? customVertexBufferDescription = null)
    {
        // Only StandardMesh and TriangleMesh<PositionNormalTextureVertex> accept a custom vertex
        // buffer. StandardMesh is tested first, so a mesh that matches both types goes to the
        // StandardMesh call.
        if (Mesh is StandardMesh standardMesh)
        {
            standardMesh.SetCustomVertexBuffer(vertices, customVertexBuffer, customVertexBufferDescription);
        }
        else if (Mesh is TriangleMesh<PositionNormalTextureVertex> triangleMesh)
        {
            triangleMesh.SetCustomVertexBuffer(vertices, customVertexBuffer, customVertexBufferDescription);
        }
        else
        {
            // A null Mesh also lands here. The exception is thrown before any notification is
            // raised.
            throw new ArgumentException("SetCustomVertexBuffer can be called only when Mesh is StandardMesh or TriangleMesh<PositionNormalTextureVertex>. Call SetCustomVertexBuffer on the Mesh object and then call NotifyChange(SceneNodeDirtyFlags.MeshChanged) on this MeshModelNode.");
        }

        // MeshChanged is raised only after the mesh has accepted the buffer. It lets the node
        // react to geometry that was replaced outside its normal update path.
        NotifyChange(SceneNodeDirtyFlags.MeshChanged);
    }

    /// <summary>
    /// Sets the custom vertex buffer that will be used by the specified mesh and also provides the boundingBox.
    /// If boundingBox is not null, then it will be used to calculate BoundingBox and position of the 3D object.
    /// This method can only be called when the LineChart.Mesh is a StandardMesh object (holds PositionNormalTextureVertex vertices).
    /// </summary>
    /// <param name="vertices">a PositionNormalTextureVertex array that hold positions of the triangle vertices; this array is needed to enable hit-testing</param>
    /// <param name="customVertexBuffer">GpuBuffer object that takes entire buffer memory with mesh vertex data</param>
    /// <param name="boundingBox">BoundingBox</param>
    /// <param name="customVertexBufferDescription">VertexBufferDescription; can be null is the vertices are of the type PositionNormalTextureVertex</param>
    public void SetCustomVertexBuffer(PositionNormalTextureVertex[] vertices, GpuBuffer customVertexBuffer, BoundingBox boundingBox, VertexBufferDescription? customVertexBufferDescription = null)
    {
        if (Mesh is StandardMesh standardMesh)
        {
            // The given bounding box is passed to the mesh unchanged. This node does not check it
            // against the vertices.
            standardMesh.SetCustomVertexBuffer(vertices, customVertexBuffer, boundingBox, customVertexBufferDescription);
        }
        else if (Mesh is TriangleMesh<PositionNormalTextureVertex> triangleMesh)
        {
            triangleMesh.SetCustomVertexBuffer(vertices, customVertexBuffer, boundingBox, customVertexBufferDescription);
        }
        else
        {
            throw new ArgumentException("SetCustomVertexBuffer can be called only when Mesh is StandardMesh or TriangleMesh<PositionNormalTextureVertex>. Call SetCustomVertexBuffer on the Mesh object and then call NotifyChange(SceneNodeDirtyFlags.MeshChanged) on this MeshModelNode.");
        }

        NotifyChange(SceneNodeDirtyFlags.MeshChanged);
    }

    /// <summary>
    /// Sets the custom index buffer that will be used by the specified mesh (a shortcut for calling SetCustomIndexBuffer on the LineChart.Mesh object).
    /// This method can only be called when the LineChart.Mesh is a StandardMesh object (holds PositionNormalTextureVertex vertices).
    /// </summary>
    /// <param name="newTriangleIndices">triangle indices; this array is needed to enable hit-testing</param>
    /// <param name="customIndexBuffer">GpuBuffer object that takes entire buffer memory with mesh index data</param>
    /// <param name="boundingBox">BoundingBox must be calculated from the vertices</param>
    /// <param name="indexOffset">starting index in the customIndexBuffer</param>
    /// <param name="customIndexCount">used index count; if not provided (or -1), then the count of all indices is used</param>
    /// <param name="indexBufferType">type of customIndexBuffer (default is <see cref="IndexType.Uint32"/>)</param>
    public void SetCustomIndexBuffer(int[] newTriangleIndices, GpuBuffer customIndexBuffer, BoundingBox boundingBox, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
    {
        if (Mesh is StandardMesh standardMesh)
        {
            // indexOffset, customIndexCount and indexBufferType are forwarded as given. A
            // customIndexCount of -1 is passed through for the mesh to interpret.
            standardMesh.SetCustomIndexBuffer(newTriangleIndices, customIndexBuffer, boundingBox, indexOffset, customIndexCount, indexBufferType);
        }
        else if (Mesh is TriangleMesh<PositionNormalTextureVertex> triangleMesh)
        {
            triangleMesh.SetCustomIndexBuffer(newTriangleIndices, customIndexBuffer, boundingBox, indexOffset, customIndexCount, indexBufferType);
        }
        else
        {
            throw new ArgumentException("SetCustomIndexBuffer can be called only when Mesh is StandardMesh or TriangleMesh<PositionNormalTextureVertex>. Call SetCustomIndexBuffer on the Mesh object and then call NotifyChange(SceneNodeDirtyFlags.MeshChanged) on this MeshModelNode.");
        }

        NotifyChange(SceneNodeDirtyFlags.MeshChanged);
    }

    /// <summary>
    /// Sets the custom index buffer that will be used by the specified mesh (a shortcut for calling SetCustomIndexBuffer on the LineChart.Mesh object).
    /// This method can only be called when the LineChart.Mesh is a StandardMesh object (holds PositionNormalTextureVertex vertices).
    /// </summary>
    /// <param name="newTriangleIndices">triangle indices; this array is needed to enable hit-testing</param>
    /// <param name="customIndexBuffer">GpuBuffer object that takes entire buffer memory with mesh index data</param>
    /// <param name="indexOffset">starting index in the customIndexBuffer</param>
    /// <param name="customIndexCount">used index count; if not provided (or -1), then the count of all indices is used</param>
    /// <param name="indexBufferType">type of customIndexBuffer (default is <see cref="IndexType.Uint32"/>)</param>
    public void SetCustomIndexBuffer(int[] newTriangleIndices, GpuBuffer customIndexBuffer, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
    {
        if (Mesh is StandardMesh standardMesh)
        {
            // This overload passes no bounding box, so the box the mesh already holds is left to
            // the mesh to keep or recompute.
            standardMesh.SetCustomIndexBuffer(newTriangleIndices, customIndexBuffer, indexOffset, customIndexCount, indexBufferType);
        }
        else if (Mesh is TriangleMesh<PositionNormalTextureVertex> triangleMesh)
        {
            triangleMesh.SetCustomIndexBuffer(newTriangleIndices, customIndexBuffer, indexOffset, customIndexCount, indexBufferType);
        }
        else
        {
            throw new ArgumentException("SetCustomIndexBuffer can be called only when Mesh is StandardMesh or TriangleMesh<PositionNormalTextureVertex>. Call SetCustomIndexBuffer on the Mesh object and then call NotifyChange(SceneNodeDirtyFlags.MeshChanged) on this MeshModelNode.");
        }

        NotifyChange(SceneNodeDirtyFlags.MeshChanged);
    }


    /// <summary>
    /// Updates the scene node and notifies a change of the buffer data when the version of the Mesh has changed.
    /// </summary>
    protected override void OnUpdate()
    {
        // The null check short-circuits, so IsMeshVersionChanged is called only when a mesh
        // exists. Any version change raises both the vertex and index data flags together.
        if (Mesh != null && IsMeshVersionChanged())
            NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged | SceneNodeDirtyFlags.MeshIndexBufferDataChanged);

        base.OnUpdate();
    }


    /// <summary>
    /// Disposes the mesh and material together with the model node
    /// </summary>
    /// <param name="disposeMaterial">if set to true, then the Material is also disposed</param>
    /// <param name="disposeTexture">if set to true, then also the textures that are referenced by the material are disposed; this parameter is ignored if disposeMaterial is false</param>
    public void DisposeWithMeshAndMaterial(bool disposeMaterial = true, bool disposeTexture = true)
    {
        // These fields must be set before Dispose(), which reads them. The mesh is always marked
        // for disposal.
        this.disposeMesh = true;

        // This is only ever set to true here, so passing false leaves an earlier true value in
        // place.
        if (disposeMaterial)
            this.disposeMaterial = true;

        // This is assigned even when disposeMaterial is false. Whether it has any effect then
        // depends on how Dispose uses it.
        this.disposeTexture = disposeTexture;

        Dispose();
    }
}
