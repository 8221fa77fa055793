using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// This class represents a sub-mesh that defines a part of mesh data with a single material of multiple materials MultiMaterialModelNode.
/// </summary>
/// <remarks>
/// Multiple SubMeshes are used to define per face materials which are supported in the MultiMaterialModelNode.
/// </remarks>
public class SubMesh
{
    /// <summary>
    /// Gets or sets the name of this sub-mesh.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets or sets index of material that will be used for this sub mesh.
    /// </summary>
    /// <remarks>
    /// Value -1 means that the default material of the MultiMaterialModelNode will be used.
    /// </remarks>
    public int MaterialIndex
    {
        get => _materialIndex;
        set 
        {
            if (_materialIndex == value)
                return;

            // The previous value is kept because the parent receives both the old and the new
            // index. The last argument is true for the front material and false in
            // BackMaterialIndex.
            var oldMaterialIndex = _materialIndex;

            _materialIndex = value;
            ParentNode?.UpdateSubMeshMaterialIndex(this, oldMaterialIndex, value, true);
        }
    }
    private int _materialIndex;

    /// <summary>
    /// Defines an additional back-face material that will be used when showing back-faces.
    /// </summary>
    /// <remarks>
    /// Value -1 means that there is no back-face material and the default material will be
    /// used on both sides (with correct normals so the material will be reversed).
    /// </remarks>
    public int BackMaterialIndex
    {
        get => _backMaterialIndex;
        set
        {
            if (_backMaterialIndex == value)
                return;

            var oldBackMaterialIndex = _backMaterialIndex;

            _backMaterialIndex = value;
            ParentNode?.UpdateSubMeshMaterialIndex(this, oldBackMaterialIndex, value, false);
        }
    }
    private int _backMaterialIndex;


    /// <summary>
    /// Gets or sets the start index in the Mesh Index buffer used as the start for this sub-mesh.
    /// </summary>
    public int StartIndexLocation
    {
        get => _startIndexLocation;
        set 
        {
            if (_startIndexLocation == value)
                return;

            _startIndexLocation = value;
            // The new range is applied to existing rendering items before the parent is notified.
            // The box is then flagged as auto because it may no longer cover the new range.
            OnIndicesChanged();
            ParentNode?.NotifyMeshIndexBufferChanged();
            IsBoundingBoxAuto = true;
        }
    }
    private int _startIndexLocation;

    /// <summary>
    /// Gets or sets the number of indices in the Mesh Index buffer used for this sub-mesh.
    /// </summary>
    public int IndexCount
    {
        get => _indexCount;
        set 
        {
            if (_indexCount == value)
                return;

            _indexCount = value;
            OnIndicesChanged();
            ParentNode?.NotifyMeshIndexBufferChanged();
            IsBoundingBoxAuto = true;
        }
    }
    private int _indexCount;

    /// <summary>
    /// Gets or sets the BoundingBox used for this sub-mesh.
    /// </summary>
    public BoundingBox BoundingBox
    {
        get => _boundingBox;
        set 
        {
            if (_boundingBox == value)
                return;

            _boundingBox = value;

            ParentNode?.NotifyMeshIndexBufferChanged();
            // An explicitly assigned box turns off the auto flag, so it is kept as given.
            IsBoundingBoxAuto = false;
        }
    }
    private BoundingBox _boundingBox;

    internal RenderingItem? FrontRenderingItem;
    internal RenderingItem? BackRenderingItem;

    internal bool IsBoundingBoxAuto;
    internal MultiMaterialModelNode? ParentNode;

    /// <summary>
    /// Initializes a new instance of the <see cref="SubMesh"/> class.
    /// </summary>
    /// <param name="name">Sub-mesh name</param>
    public SubMesh(string? name = null)
    {
        Name = name;
        // -1 means the default material is used and there is no back material. This constructor
        // leaves IsBoundingBoxAuto false, unlike the index-range constructor.
        _materialIndex = -1;
        _backMaterialIndex = -1;
        _boundingBox = BoundingBox.Undefined;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SubMesh"/> class.
    /// </summary>
    /// <param name="materialIndex">Material index to be set on this sub-mesh. (-1 = use default material)</param>
    /// <param name="startIndexLocation">Starting index in index buffer used for this sub-mesh</param>
    /// <param name="indexCount">Number of indices used in the index buffer used for this sub-mesh</param>
    /// <param name="name">Sub-mesh name</param>
    public SubMesh(int materialIndex, int startIndexLocation, int indexCount, string? name = null)
    {
        Name = name;
        _materialIndex = materialIndex;
        _startIndexLocation = startIndexLocation;
        _indexCount = indexCount;
        _boundingBox = BoundingBox.Undefined;
        // No box is given, so it is flagged as auto.
        IsBoundingBoxAuto = true;
        _backMaterialIndex = -1;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SubMesh"/> class.
    /// </summary>
    /// <param name="materialIndex">Material index to be set on this sub-mesh. (-1 = use default material)</param>
    /// <param name="startIndexLocation">Starting index in index buffer used for this sub-mesh</param>
    /// <param name="indexCount">Number of indices used in the index buffer used for this sub-mesh</param>
    /// <param name="boundingBox">BoundingBox of this sub-mesh</param>
    /// <param name="name">Sub-mesh name</param>
    public SubMesh(int materialIndex, int startIndexLocation, int indexCount, BoundingBox boundingBox, string? name = null)
    {
        Name = name;
        _materialIndex = materialIndex;
        _startIndexLocation = startIndexLocation;
        _indexCount = indexCount;
        _boundingBox = boundingBox;
        IsBoundingBoxAuto = false;
        _backMaterialIndex = -1;
    }

    /// <summary>
    /// Changes the material assigned to this sub-mesh.
    /// </summary>
    /// <param name="newMaterial">new material</param>
    /// <exception cref="InvalidOperationException">Thrown when newMaterial material was not yet added to the MultiMaterialModelNode Materials collection.</exception>
    public void ChangeMaterial(Material newMaterial)
    {
        // A material can only be resolved to an index through the parent node, so a sub-mesh
        // without a parent cannot change material.
        if (ParentNode == null)
            throw new InvalidOperationException("Cannot call ChangeMaterial before SubMesh has been added to the MultiMaterialModelNode");

        var newMaterialIndex = ParentNode.GetMaterialIndex(newMaterial);
        if (_materialIndex == newMaterialIndex)
            return;

        _materialIndex = newMaterialIndex;
        ParentNode?.NotifyMeshIndexBufferChanged();
    }

    /// <summary>
    /// Changes the back material assigned to this sub-mesh.
    /// </summary>
    /// <param name="newBackMaterial">new back material</param>
    /// <exception cref="InvalidOperationException">Thrown when newBackMaterial material was not yet added to the MultiMaterialModelNode Materials collection.</exception>
    public void ChangeBackMaterial(Material newBackMaterial)
    {
        if (ParentNode == null)
            throw new InvalidOperationException("Cannot call ChangeBackMaterial before SubMesh has been added to the MultiMaterialModelNode");

        var newMaterialIndex = ParentNode.GetMaterialIndex(newBackMaterial);
        if (_backMaterialIndex == newMaterialIndex)
            return;

        _backMaterialIndex = newMaterialIndex;
        ParentNode?.NotifyMeshIndexBufferChanged();
    }

    /// <summary>
    /// Updates the bounding box of this sub-mesh by using its positions.
    /// </summary>
    public void UpdateBoundingBox()
    {
        if (ParentNode == null)
            return;

        var mesh = ParentNode.GetMesh();

        // A mesh with the standard vertex type is read directly. Any other mesh falls back to its
        // Positions and TriangleIndices data channels.
        if (mesh is TriangleMesh<PositionNormalTextureVertex> triangleMesh)
        {
            var vertices = triangleMesh.Vertices;
            var triangleIndices = triangleMesh.TriangleIndices;

            if (vertices != null && triangleIndices != null)
            {
                var boundingBox = BoundingBox.Undefined;

                var startIndexInTriangle = StartIndexLocation;
                // The end is exclusive: start 6 with count 3 reads indices 6, 7 and 8. The range
                // must lie inside the triangle index array, or indexing throws. A count of 0
                // leaves the box undefined.
                var lastIndexInTriangle = StartIndexLocation + IndexCount;

                for (var i = startIndexInTriangle; i < lastIndexInTriangle; i++)
                {
                    var point = vertices[triangleIndices[i]].Position;
                    boundingBox.Add(point);
                }

                _boundingBox = boundingBox;
            }
            else
            {
                _boundingBox = BoundingBox.Undefined;
            }
        }
        else if (mesh != null)
        {
            // The mesh is not TriangleMesh<PositionNormalTextureVertex>, so we can still try to get mesh data channel
            // get positions and indices

            var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);

            if (positions != null && triangleIndices != null)
            {
                var boundingBox = BoundingBox.Undefined;

                var startIndexInTriangle = StartIndexLocation;
                var lastIndexInTriangle = StartIndexLocation + IndexCount;

                for (var i = startIndexInTriangle; i < lastIndexInTriangle; i++)
                {
                    var point = positions[triangleIndices[i]];
                    boundingBox.Add(point);
                }

                _boundingBox = boundingBox;
            }
            else
            {
                _boundingBox = BoundingBox.Undefined;
            }
        }
        else
        {
            _boundingBox = BoundingBox.Undefined;
        }


        // The computed box now counts as set, so the auto flag is cleared.
        IsBoundingBoxAuto = false;
    }

    // called from the MultiMaterialModelNode when the sub-mesh is added to the MultiMaterialModelNode.SubMeshes list
    internal void SetParentNode(MultiMaterialModelNode? multiMaterialModelNode)
    {
        // Re-adding to the same node or detaching with null is allowed. Moving to a different node
        // requires detaching first.
        if (ParentNode != null && ParentNode != multiMaterialModelNode)
        {
            if (multiMaterialModelNode != null)
                throw new InvalidOperationException("Cannot add SubMesh to MultiMaterialModelNode because it was already added to another MultiMaterialModelNode.");
        }

        ParentNode = multiMaterialModelNode;
    }

    private void OnIndicesChanged()
    {
        // Nothing needs updating until rendering items exist.
        if (FrontRenderingItem == null && BackRenderingItem == null)
            return; // rendering items not yet created

        // Negative values are clamped to 0 before the uint cast; otherwise -1 would become
        // 4294967295.
        var firstIndex = (uint)Math.Max(_startIndexLocation, 0);
        var indicesCount = (uint)Math.Max(_indexCount, 0);

        if (ParentNode != null)
        {
            var mesh = ParentNode.GetMesh();
            if (mesh != null)
            {
                var maxIndexCount = mesh.IndexCount;
                // Example with mesh IndexCount 30: start 24 and count 12 become first 24, count 6.
                // Start 40 becomes first 30, count 0. Because firstIndex never exceeds the
                // maximum, the subtraction below cannot wrap.
                firstIndex = Math.Min(firstIndex, maxIndexCount); // we can not exeed mesh IndexCount

                indicesCount = Math.Min(indicesCount, maxIndexCount - firstIndex);
            }
        }

        if (FrontRenderingItem != null)
        {
            // Front and back items always draw the same index range.
            FrontRenderingItem.FirstIndex = firstIndex;
            FrontRenderingItem.IndexCount = indicesCount;
        }

        if (BackRenderingItem != null)
        {
            BackRenderingItem.FirstIndex = firstIndex;
            BackRenderingItem.IndexCount = indicesCount;
        }
    }
}
