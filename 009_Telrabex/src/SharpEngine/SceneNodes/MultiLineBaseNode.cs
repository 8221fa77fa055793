using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// MultiLineBaseNode is used as base node class for MultiLineNode, LineStripNode and MultiLineStripNode nodes.
/// </summary>
public abstract class MultiLineBaseNode : LineBaseNode
{
    private static readonly string ClassName = typeof(MultiLineBaseNode).FullName!;

    private Vector3[] _positions;
    private BoundingBox _positionsBoundingBox;
    private bool _isLineStrip;

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="isLineStrip">
    /// if true then lines are drawin as line strip (to draw a single multi line use LineStripNode; to draw multiple multi lines use MultiLineStripNode); 
    /// if false then lines are drawin as non-connected lines (this is used in MultiLineNode).
    /// </param>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    protected MultiLineBaseNode(bool isLineStrip, string? name = null)
        : base(name)
    {
        // This constructor leaves _positions null and computes no bounds. Both stay unset until
        // positions are assigned.
        _isLineStrip = isLineStrip;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="isLineStrip">
    /// if true then lines are drawin as line strip (to draw a single multi line use LineStripNode; to draw multiple multi lines use MultiLineStripNode); 
    /// if false then lines are drawin as non-connected lines (this is used in MultiLineNode).
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    protected MultiLineBaseNode(bool isLineStrip, Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _isLineStrip = isLineStrip;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="isLineStrip">
    /// if true then lines are drawin as line strip (to draw a single multi line use LineStripNode; to draw multiple multi lines use MultiLineStripNode); 
    /// if false then lines are drawin as non-connected lines (this is used in MultiLineNode).
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">an optional name for the node (used for debugging purposes)</param>
    protected MultiLineBaseNode(bool isLineStrip, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _isLineStrip = isLineStrip;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="isLineStrip">
    /// if true then lines are drawin as line strip (to draw a single multi line use LineStripNode; to draw multiple multi lines use MultiLineStripNode); 
    /// if false then lines are drawin as non-connected lines (this is used in MultiLineNode).
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(bool isLineStrip, Material material, string? name = null)
        : base(material, name)
    {
        _isLineStrip = isLineStrip;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, string? name = null)
        : base(name)
    {
        // _positions must be set before UpdatePositions, which reads it to compute the bounds.
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, Material material, string? name = null)
        : base(material, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        // The given box is used as is instead of being computed from positions.
        UpdatePositions(positionsBoundingBox);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="lineThickness">lineThickness</param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions(positionsBoundingBox);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultiLineBaseNode"/> class.
    /// </summary>
    /// <param name="positions">
    /// The positions.
    /// </param>
    /// <param name="isLineStrip">
    /// ifLineStrip
    /// </param>
    /// <param name="positionsBoundingBox">
    /// positionsBoundingBox
    /// </param>
    /// <param name="material">
    /// material
    /// </param>
    /// <param name="name">
    /// name
    /// </param>
    protected MultiLineBaseNode(Vector3[] positions, bool isLineStrip, BoundingBox positionsBoundingBox, Material material, string? name = null)
        : base(material, name)
    {
        _positions = positions;
        _isLineStrip = isLineStrip;

        UpdatePositions(positionsBoundingBox);
    }

    /// <summary>
    /// Gets the positions of this line.
    /// </summary>
    /// <returns>Vector3 array</returns>
    public Vector3[] GetPositions()
    {
        // Returns the stored array itself, not a copy. Editing its items in place needs a
        // following UpdatePositions call.
        return _positions;
    }

    /// <summary>
    /// Sets the positions of this line and recreates the mesh (only if needed).
    /// </summary>
    /// <param name="newPositions">New positions</param>
    protected void SetPositions(Vector3[] newPositions)
    {
        _positions = newPositions;
        UpdatePositions();
    }

    /// <summary>
    /// Sets the positions of this line and recreates the mesh (only if needed).
    /// </summary>
    /// <param name="newPositions">New positions</param>
    /// <param name="newPositionsBoundingBox">
    /// New positionsBoundingBox
    /// </param>
    protected void SetPositions(Vector3[] newPositions, BoundingBox newPositionsBoundingBox)
    {
        _positions = newPositions;
        UpdatePositions(newPositionsBoundingBox);
    }

    /// <summary>
    /// Call UpdatePositions to update the _positions after the _positions array changed.
    /// This method checks whether a new mesh needs to be created because of the changes in _positions and creates a new mesh if needed.
    /// At the same time this method also updates the positionsBoundingBox and bounding box of this node.
    /// </summary>
    /// <param name="newPositionsBoundingBox">
    /// if specified (is not null) then this BoundingBox is used for positionsBoundingBox
    /// </param>
    protected void UpdatePositions(BoundingBox? newPositionsBoundingBox = null)
    {
        BoundingBox newLocalPositionsBoundingBox;

        // An explicit box skips the FromPoints pass over all positions. It is stored as given,
        // without any check against the points.
        if (newPositionsBoundingBox != null)
            newLocalPositionsBoundingBox = newPositionsBoundingBox.Value;
        else if (_positions == null)
            newLocalPositionsBoundingBox = BoundingBox.Undefined; // no positions
        else
            newLocalPositionsBoundingBox = BoundingBox.FromPoints(_positions);

        _positionsBoundingBox = newLocalPositionsBoundingBox;

        BoundingBox newBoundingBox;

        // An undefined box is passed through untransformed, as is any box when the node has no
        // Transform.
        if (Transform == null || newLocalPositionsBoundingBox.IsUndefined)
            newBoundingBox = newLocalPositionsBoundingBox;
        else
            newBoundingBox = Transform.TransformBoundingBox(newLocalPositionsBoundingBox);

        // The mesh is marked dirty in both branches because the array contents can change while
        // the box stays equal. LocalBoundingBoxChanged is raised only when the box differs.
        if (newBoundingBox != localBoundingBox)
        {
            localBoundingBox = newBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged |
                         SceneNodeDirtyFlags.MeshDirty);
        }
        else
        {
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets the BoundingBox of the positions of this line.
    /// </summary>
    /// <returns>BoundingBox</returns>
    public BoundingBox GetPositionsBoundingBox()
    {
        return _positionsBoundingBox;
    }

    /// <summary>
    /// Gets the boolean value that specifies whether positions are drawn as line strip or as a list of lines.
    /// </summary>
    /// <returns>bool</returns>
    public bool GetIsLineStrip()
    {
        return _isLineStrip;
    }

    /// <summary>
    /// Sets newIsLineStrip property to specify whether positions are drawn as line strip or as a list of lines.
    /// This methods will recreate the mesh (just changes the MeshTopology parameter and does not need to recreate the whole mesh).
    /// </summary>
    /// <param name="newIsLineStrip">If true then lines are merged together; if false then line pairs are drawin as separate lines.</param>
    protected void SetIsLineStrip(bool newIsLineStrip)
    {
        if (_isLineStrip == newIsLineStrip)
            return; // nothing to do

        _isLineStrip = newIsLineStrip;

        // Only an existing PositionsMesh can switch topology in place. Otherwise the mesh is
        // marked dirty and OnUpdate builds it with the new topology.
        var positionsMesh = GetMesh() as PositionsMesh;

        if (positionsMesh != null)
        {
            // The mesh and every rendering item drawn from it, cap items included, are given the
            // same topology.
            positionsMesh.PrimitiveTopology = _isLineStrip ? PrimitiveTopology.LineStrip : PrimitiveTopology.LineList;

            // Update also RenderingItem
            if (renderingItem != null)
                renderingItem.PrimitiveTopology = positionsMesh.PrimitiveTopology;

            // Update also custom caps renderingItems
            if (startLineCapData != null && startLineCapData.RenderingItem != null)
                startLineCapData.RenderingItem.PrimitiveTopology = positionsMesh.PrimitiveTopology;

            if (endLineCapData != null && endLineCapData.RenderingItem != null)
                endLineCapData.RenderingItem.PrimitiveTopology = positionsMesh.PrimitiveTopology;


            // Caps change the geometry, not only the topology. For a strip, the cap meshes and the
            // shortened strip are rebuilt. For a list, the caps are released and the mesh is
            // rebuilt from _positions, because the strip-with-caps mesh was built from a copy with
            // moved ends.
            if (StartLineCap != LineCap.Flat || EndLineCap != LineCap.Flat)
            {
                if (newIsLineStrip)
                    UpdateCapMeshForLineStrip();
                else
                {
                    DisposeStartLineCapData();
                    DisposeEndLineCapData();

                    UpdateMesh(_positions, PrimitiveTopology.LineList);
                }
            }

            NotifyChange(SceneNodeDirtyFlags.MeshChanged);
        }
        else
        {
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// OnUpdate is called from Update method - if this node is dirty.
    /// </summary>
    protected override void OnUpdate()
    {
        // MeshDirty comes from UpdatePositions, and from SetIsLineStrip when no PositionsMesh
        // exists yet.
        if ((DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
        {
            // A LineList pairs positions 0-1, 2-3 and so on. On this path no cap meshes are built.
            if (!_isLineStrip)
            {
                // each two positions define a line (LineList)
                UpdateMesh(_positions, PrimitiveTopology.LineList);
            }
            else
            {
                // if no GeometryShader needed, then we can use LineStrip
                if (lineBaseMaterial != null && lineBaseMaterial.UseGeometryShader)
                    UpdateCapMeshForLineStrip();
                else
                    UpdateMesh(_positions, PrimitiveTopology.LineStrip);
            }
        }
        else if (_isLineStrip && Scene != null &&  Scene.DirtyFlags.HasFlag(SceneDirtyFlags.MaterialComplexChange))
        {
            // This can only happen if the material is SimpleLineMaterial and UseGeometryShader is changed.
            // In this case we need to recreate caps meshes.
            if ((StartLineCap == LineCap.Flat && startLineCapData != null) ||
                (StartLineCap != LineCap.Flat && startLineCapData == null) ||
                (EndLineCap == LineCap.Flat && endLineCapData != null) ||
                (EndLineCap != LineCap.Flat && endLineCapData == null))
            {
                // Rebuild only when the cap data no longer matches the caps: a flat cap that still
                // has cap data, or a non-flat cap that has none.
                UpdateCapMeshForLineStrip();
            }
        }

        base.OnUpdate();
    }

    /// <summary>
    /// This method checks whether a new mesh needs to be created because of the changes in _positions and creates a new mesh if needed.
    /// </summary>
    protected virtual void UpdateCapMeshForLineStrip()
    {
        // Fewer than two points cannot form a segment, and the cap code below reads indexes 0, 1
        // and Length - 2. So the node drops its mesh and both cap meshes instead.
        if (_positions == null || _positions.Length < 2)
        {
            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);

            DisposeStartLineCapData();
            DisposeEndLineCapData();
        }
        else if ((StartLineCap == LineCap.Flat && EndLineCap == LineCap.Flat) || 
                 (Scene == null || Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader))
        {
            // We can also draw the line as LineStrip; the rendering is faster
            UpdateMesh(_positions, PrimitiveTopology.LineStrip);

            // With both ends flat, or the scene not in GeometryShader line mode, the plain strip
            // is enough. Cap meshes left from an earlier build are released.
            DisposeStartLineCapData();
            DisposeEndLineCapData();
        }
        else // Draw with LineStrip when needed and add a custom mesh cap
        {
            // Work on a copy so _positions keeps the caller's points while the capped ends are
            // moved to midpoints below. The copy is a new array on every call, so UpdateMesh at
            // the end always builds a new main mesh instead of updating the existing one in place.
            var capsMeshPositions = new Vector3[_positions.Length];
            Array.Copy(_positions, capsMeshPositions, _positions.Length);

            // A non-flat start cap takes over the start of the first segment. Example: points
            // (0,0,0), (2,0,0), (2,2,0) with only a start cap give midPoint (1,0,0). The strip
            // becomes (1,0,0), (2,0,0), (2,2,0) and the cap mesh is the LineList (0,0,0)-(1,0,0).
            if (StartLineCap != LineCap.Flat)
            {
                var point0 = capsMeshPositions[0];
                var point1 = capsMeshPositions[1];

                var midPoint = new Vector3(0.5f * (point0.X + point1.X),
                                        0.5f * (point0.Y + point1.Y),
                                        0.5f * (point0.Z + point1.Z));

                capsMeshPositions[0] = midPoint;

                if (EndLineCap != LineCap.Flat)
                {
                    // StartLineCap and EndLineCap are drawn separatelly, move point1 to midPoint so the line does not render from it to midPoint from the second time
                    midPoint = point1;
                }

                var positions = new Vector3[2] { point0, midPoint };

                var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-startCapMesh";

                // Cap meshes get the whole line's bounding box, not the box of their own two
                // points.
                var newCapMesh = new PositionsMesh(positions, PrimitiveTopology.LineList, _positionsBoundingBox, meshName);

                if (Scene != null)
                    newCapMesh.InitializeSceneResources(Scene);

                if (startLineCapData == null)
                    startLineCapData = new LineCapData(StartLineCap);
                else
                {
                    // Only an initialized mesh is disposed here. The new cap mesh replaces the old
                    // one either way.
                    if (startLineCapData.CustomMesh != null && startLineCapData.CustomMesh.IsInitialized)
                        startLineCapData.CustomMesh.Dispose();
                }

                startLineCapData.CustomMesh = newCapMesh;

                // An existing rendering item is pointed at the new mesh. When there is none, only
                // CustomMesh is set here.
                if (startLineCapData.RenderingItem != null)
                    UpdateRenderingItemMesh(startLineCapData.RenderingItem, newCapMesh);
            }
            else
            {
                DisposeStartLineCapData();
            }

            if (EndLineCap != LineCap.Flat)
            {
                // For a two-point line, index Length - 2 is index 0, which the start-cap branch
                // above may already have replaced with its midpoint. The end cap then starts from
                // that midpoint, not from the original first point.
                var point0 = capsMeshPositions[capsMeshPositions.Length - 2];
                var point1 = capsMeshPositions[capsMeshPositions.Length - 1];

                var midPoint = new Vector3(0.5f * (point0.X + point1.X),
                                        0.5f * (point0.Y + point1.Y),
                                        0.5f * (point0.Z + point1.Z));

                capsMeshPositions[capsMeshPositions.Length - 1] = midPoint;

                if (StartLineCap != LineCap.Flat)
                {
                    // StartLineCap and EndLineCap are drawn separatelly, move point1 to midPoint so the line does not render from it to midPoint from the second time
                    midPoint = point0;
                }

                var positions = new Vector3[2] { midPoint, point1 };

                var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-endCapMesh";

                var newCapMesh = new PositionsMesh(positions, PrimitiveTopology.LineList, _positionsBoundingBox, meshName);
                if (Scene != null)
                    newCapMesh.InitializeSceneResources(Scene);

                if (endLineCapData == null)
                    endLineCapData = new LineCapData(EndLineCap);
                else
                {
                    if (endLineCapData.CustomMesh != null && endLineCapData.CustomMesh.IsInitialized)
                        endLineCapData.CustomMesh.Dispose();
                }

                endLineCapData.CustomMesh = newCapMesh;

                if (endLineCapData.RenderingItem != null)
                    UpdateRenderingItemMesh(endLineCapData.RenderingItem, newCapMesh);
            }
            else
            {
                DisposeEndLineCapData();
            }

            // The main strip runs from the copy whose capped ends were moved to segment midpoints.
            UpdateMesh(capsMeshPositions, PrimitiveTopology.LineStrip);
        }
    }

    /// <summary>
    ///  This method updates the native buffers.
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="primitiveTopology"></param>
    protected virtual void UpdateMesh(Vector3[]? positions, PrimitiveTopology primitiveTopology)
    {
        // Null or empty positions remove the mesh instead of creating an empty one.
        if (positions == null || positions.Length == 0)
        {
            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
        }
        else
        {
            var existingMesh = GetMesh();

            if (existingMesh != null)
            {
                var positionsMesh = existingMesh as PositionsMesh;

                // A different array reference means a new mesh. The same array, even with edited
                // contents, is updated in place below.
                if (positionsMesh != null && positionsMesh.Positions != positions)
                {
                    DisconnectMesh(disposeMesh: true, disposeLineCapData: false);
                    existingMesh = null;
                }
            }
            if (existingMesh == null)
            {
                var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";

                // We do not use simple LineMesh, but create our custom PositionsMesh
                // because we can also use LineList that does not use next point as last point
                var newMesh = new PositionsMesh(positions, primitiveTopology, _positionsBoundingBox, meshName);

                SetMesh(newMesh, notifyChange: true, clearMeshDirtyFlag: true);
            }
            else
            {
                // On the in-place path primitiveTopology is not applied, so the existing mesh
                // keeps its topology. SetIsLineStrip sets that topology on the mesh directly.
                if (existingMesh.IsInitialized)
                {
                    existingMesh.UpdateMesh(_positionsBoundingBox);
                }

                // Even if _mesh is not initialized yet, there is no need to change the rendering object
                // The rendering objects will be updated when initializing the _mesh

                ClearMeshDirtyFlag();
                NotifyChange(SceneNodeDirtyFlags.MeshChanged);
            }
        }
    }
}
