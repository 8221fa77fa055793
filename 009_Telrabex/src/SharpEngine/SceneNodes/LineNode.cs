using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Line SceneNode that renders a line from StartPosition to EndPosition.
/// </summary>
public class LineNode : LineBaseNode
{
    private static readonly string         ClassName = typeof(LineNode).FullName!; //Debug

    private static float                   _maxLineArrowLength      = 0.333333f;
    private static float                   _minLineStripArrowLength = 2f;
    private static float                   _minLineListArrowLength;
    private static float                   _lineArrowAngle          = 15f;
    /// <summary>
    /// Cached cotangent of LineArrowAngle. 1 / tan(15°) ≈ 3.732051, which matches the 15 degree
    /// default. The LineArrowAngle setter is the only place shown that recomputes it, so it stays
    /// in step only when the angle is set through that property.
    /// </summary>
    internal static float                  arrowAngleCotangent      = 3.732051f; // Result of 1 / Math.Tan(15 * Math.PI / 180.0)

    private                Vector3[]?      _lineVertexPositions;

    private                Vector3         _startPosition;
    private                Vector3         _endPosition;

    /// <summary>
    /// Gets or sets the length of the line arrow head. 
    /// The minimum value is 0.
    /// Arrow length is relative to the LineThickness.
    /// If MinLineArrowLength and MarLineArrowLength are equal to 0, then no arrows are rendered.
    /// </summary>
    public static float MaxLineArrowLength
    {
        get { return _maxLineArrowLength; }
        set { _maxLineArrowLength = value; }
    }

    /// <summary>
    /// Gets or sets the min length of the line arrow head in case of LineStrip.
    /// Arrow length is relative to the LineThickness.
    /// The minimum value is 0.
    /// If MinLineArrowLength and MarLineArrowLength are equal to 0, then no arrows are rendered.
    /// </summary>
    public static float MinLineStripArrowLength
    {
        get { return _minLineStripArrowLength; }
        set { _minLineStripArrowLength = value; }
    }

    /// <summary>
    /// Gets or sets the min length of the line arrow head in case of LineList.
    /// Arrow length is relative to the LineThickness.
    /// The minimum value is 0.
    /// If MinLineArrowLength and MarLineArrowLength are equal to 0, then no arrows are rendered.
    /// </summary>
    public static float MinLineListArrowLength
    {
        get { return _minLineListArrowLength; }
        set { _minLineListArrowLength = value; }
    }

    /// <summary>
    /// Gets or sets the angle (in degrees) of the line arrow head.
    /// </summary>
    public static float LineArrowAngle
    {
        get { return _lineArrowAngle; }
        // The cotangent is recomputed on every set. For example, 45 degrees gives 1.0 and 30
        // degrees gives about 1.732.
        set { _lineArrowAngle = value; arrowAngleCotangent = 1.0f / MathF.Tan(_lineArrowAngle * (float)Math.PI / 180.0f); }
    }

    /// <summary>
    /// Gets or sets the start position of the line.
    /// </summary>
    public Vector3 StartPosition
    {
        get { return _startPosition; }
        set
        {
            // Skipping an equal value avoids recomputing the bounding box and raising MeshDirty. A
            // NaN component never compares equal, so assigning a position that contains NaN always
            // goes through.
            if (_startPosition == value)
                return;

            _startPosition = value;

            // The bounding box is updated at once, while the mesh is only marked dirty and is
            // rebuilt later in OnUpdate.
            UpdateLocalBoundingBox();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the end position of the line.
    /// </summary>
    public Vector3 EndPosition
    {
        get { return _endPosition; }
        set
        {
            if (_endPosition == value)
                return;

            _endPosition = value;

            UpdateLocalBoundingBox();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    #region Constructors
    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="name">name</param>
    public LineNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">name</param>
    public LineNode(Color3 lineColor, float lineThickness = 1.0f, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public LineNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="name">name</param>
    public LineNode(Vector3 startPosition, Vector3 endPosition, string? name = null)
        : base(name)
    {
        StartPosition = startPosition;
        EndPosition = endPosition;

        // When both positions are the default zero vector, the setters return early. This call is
        // then the one that evaluates the bounding box, which comes out Undefined for a
        // zero-length line.
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public LineNode(Vector3 startPosition, Vector3 endPosition, Material material, string? name = null)
        : base(material, name)
    {
        StartPosition = startPosition;
        EndPosition = endPosition;

        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">name</param>
    public LineNode(Vector3 startPosition, Vector3 endPosition, Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        StartPosition = startPosition;
        EndPosition = endPosition;

        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Initializes a new LineNode instance.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">name</param>
    public LineNode(Vector3 startPosition, Vector3 endPosition, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        StartPosition = startPosition;
        EndPosition = endPosition;

        UpdateLocalBoundingBox();
    }
    #endregion


    /// <summary>
    /// Updates the scene node and recreates or updates the line mesh when the mesh is dirty.
    /// </summary>
    protected override void OnUpdate()
    {
        // The mesh is rebuilt only when MeshDirty is set. This happens before base.OnUpdate, so
        // the new mesh and the MeshChanged notification are in place when the base update runs.
        if ((DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
            UpdateMesh();

        base.OnUpdate();
    }
    
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMesh()
    {
        // MeshDirty

        Vector3 startPosition = StartPosition;
        Vector3 endPosition   = EndPosition;

        // Non-finite or coincident end points give no drawable line. The mesh is removed without
        // being disposed.
        if (!MathUtils.IsFinite(startPosition) || !MathUtils.IsFinite(endPosition) || startPosition == endPosition)
        {
            // There is no valid line - set mesh to null
            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: false);
            return;
        }

        BoundingBox localLineBoundingBox = BoundingBox.FromPoints(startPosition, endPosition);

        // The array is allocated once and reused, so later updates overwrite its two entries in
        // place.
        if (_lineVertexPositions == null)
            _lineVertexPositions = new Vector3[2];

        _lineVertexPositions[0] = startPosition;
        _lineVertexPositions[1] = endPosition;

        var positionsMesh = GetMesh() as PositionsMesh;

        // If the existing mesh does not have exactly 2 positions, then we
        // create a new mesh to replace it.
        if (positionsMesh != null && positionsMesh.Positions.Length != 2)
            positionsMesh = null;

        if (positionsMesh == null)
        {
            // A node named "Axis" gives a mesh named "Axis-mesh". A null or empty name leaves the
            // mesh unnamed.
            string? meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";

            positionsMesh = new PositionsMesh(_lineVertexPositions, PrimitiveTopology.LineList, localLineBoundingBox, name: meshName);
            // A newly created mesh is owned by this node, so disposeMesh is true.
            SetMesh(positionsMesh, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }

        // An existing mesh that is not yet initialized is left untouched here. Only an initialized
        // mesh is updated in place.
        if (positionsMesh.IsInitialized)
        {
            // Update existing positionsMesh

            // When only LineThickness is changed, then mesh is not recreated, but it is updated here
            positionsMesh.UpdateMesh(localLineBoundingBox);

            ClearMeshDirtyFlag(); // ClearMeshDirtyFlag can be called before notifying with MeshChanged
            NotifyChange(SceneNodeDirtyFlags.MeshChanged); // So that DepthRange and other depended values are recalculated


            // Update LocationBoundingBox and if it is changed, notify the change
            UpdateLocalBoundingBox();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateLocalBoundingBox()
    {
        // The local box is the transformed box of the two end points, or Undefined when the line
        // is not valid.
        Vector3 startPosition = StartPosition;
        Vector3 endPosition   = EndPosition;

        BoundingBox hibrdBoundingBox;

        if (!MathUtils.IsFinite(startPosition) || !MathUtils.IsFinite(endPosition) || startPosition == endPosition)
        {
            // There is no valid line 
            hibrdBoundingBox = BoundingBox.Undefined;
        }
        else
        {
            BoundingBox boundingBox = BoundingBox.FromPoints(startPosition, endPosition);

            if (Transform == null)
                hibrdBoundingBox = boundingBox;
            else
                hibrdBoundingBox = Transform.TransformBoundingBox(boundingBox);
        }

        // LocalBoundingBoxChanged is raised only when the box actually differs. Both setters and
        // UpdateMesh call this method, so repeated calls cost no notification.
        if (hibrdBoundingBox != localBoundingBox)
        {
            localBoundingBox = hibrdBoundingBox;

            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
    }
}
