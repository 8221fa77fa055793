using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using System.Numerics;
using Telrabex.SharpEngine.Vulkan; // System.Numerics must always be after the Telrabex.SharpEngine.Common.Transformations (and similar) because SharpEngine uses Vector2, ... by default, but sometimes we want to overwrite this with System.Numerics


namespace Telrabex.SharpEngine.SceneNodes;


/// <summary>
/// BoxModelNode defines a model that represents a simple box model
/// </summary>
public class BoxModelNode : ModelNode
{
    /// <summary>
    /// Holds the enum default until set. The position and size constructors set Center explicitly.
    /// </summary>
    private PositionTypes _positionType;

    private Vector3 _position = new Vector3(0, 0, 0);
    /// <summary>
    /// Size starts at zero, so a box built with the parameterless constructors has no extent until
    /// Size is set.
    /// </summary>
    private Vector3 _size     = new Vector3(0, 0, 0);

    private int _xSegmentsCount = 1;
    private int _ySegmentsCount = 1;
    private int _zSegmentsCount = 1;

    /// <summary>
    /// The shared mesh is used only while all three segment counts are 1. Otherwise each node
    /// builds its own mesh.
    /// </summary>
    private bool _useSharedBoxMesh = true;


    #region Public and Internal properties

    /// <summary>
    /// Get or sets the position of the box.
    /// </summary>
    public Vector3 Position
    {
        get { return _position; }
        set
        {
            if (_position == value)
                return;

            _position = value;

            // Position is baked into either the custom mesh or the shared mesh transform, so both
            // the bounds and the mesh are refreshed.
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    
    /// <summary>
    /// Gets or sets a PositionType that specifies how to interpret the Position for 3D box.
    /// <see cref="Common.PositionTypes.Center"/> means that the Position specifies the center of the 3D box.
    /// The default value is <see cref="Common.PositionTypes.Center"/>.
    /// </summary>
    public PositionTypes PositionType
    {
        get { return _positionType; }
        set
        {
            if (value == _positionType)
                return;

            _positionType = value;

            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Get or sets the size of the box model.
    /// </summary>
    public Vector3 Size
    {
        get { return _size; }
        set
        {
            if (_size == value)
                return;

            // Negative components are rejected before the field changes.
            SceneNode.CheckIfPositiveOrZero(value, "Size");

            _size = value;

            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets number of segments of the box along the X axis.
    /// </summary>
    public int XSegmentsCount
    {
        get { return _xSegmentsCount; }
        set
        {
            if (_xSegmentsCount == value)
                return;

            SceneNode.CheckIfPositiveOrZero(value, "XSegmentsCount");

            _xSegmentsCount = value;

            // Segment counts affect only the mesh. The bounding box depends on position and size
            // alone.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets number of segments of the box along the Y axis.
    /// </summary>
    public int YSegmentsCount
    {
        get { return _ySegmentsCount; }
        set
        {
            if (_ySegmentsCount == value)
                return;

            SceneNode.CheckIfPositiveOrZero(value, "YSegmentsCount");

            _ySegmentsCount = value;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets number of segments of the box along the Z axis.
    /// </summary>
    public int ZSegmentsCount
    {
        get { return _zSegmentsCount; }
        set
        {
            if (_zSegmentsCount == value)
                return;

            SceneNode.CheckIfPositiveOrZero(value, "ZSegmentsCount");

            _zSegmentsCount = value;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets whether to use a shared in memory mesh (instead of creating a new mesh when SegmentsCounts are set to 1).
    /// <para>
    /// When this is set to true, then also each BoxModelNode objects (that use this mesh) should have number of segments set to 1.
    /// </para>
    /// <para>
    /// Set this to false to ensure that each instance of the BoxModelNode will have its unique mesh.
    /// </para>
    /// <para>
    /// Default is true
    /// </para>
    /// </summary>
    public bool UseSharedBoxMesh
    {
        get { return _useSharedBoxMesh; }
        set
        {
            if (_useSharedBoxMesh == value)
                return;

            _useSharedBoxMesh = value;
            // Switching modes swaps between the shared mesh and a node-owned mesh on the next mesh
            // update.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new instance of BoxModelNode
    /// </summary>
    public BoxModelNode()
        : this(name: null)
    {
    }

    /// <summary>
    /// Creates a new instance of BoxModelNode
    /// </summary>
    /// <param name="name">Node name</param>
    public BoxModelNode(string? name)
        : base(name)
    {
        // nothing else to do here - just create a new node
    }

    /// <summary>
    /// Creates a new instance of BoxModelNode
    /// </summary>
    /// <param name="material">material used for rendering the box</param>
    /// <param name="name">Node name</param>
    public BoxModelNode(Material material, string? name = null)
        : base(material, name)
    {
        // nothing else to do here - just create a new node
    }
    
    /// <summary>
    /// Creates a new instance of BoxModelNode
    /// </summary>
    /// <param name="centerPosition">center position of the model</param>
    /// <param name="size">size of the model</param>
    /// <param name="name">Node name</param>
    public BoxModelNode(Vector3 centerPosition, Vector3 size, string? name = null)
        : base(name)
    {
        // Fields are set directly without change notifications. The mesh is built in
        // OnInitializeSceneResources when the node joins a scene.
        _position = centerPosition;
        _positionType = PositionTypes.Center; // Position specifies the center of the box
        _size = size;
    }

    /// <summary>
    /// Creates a new instance of BoxModelNode
    /// </summary>
    /// <param name="centerPosition">center position of the model</param>
    /// <param name="size">size of the model</param>
    /// <param name="material">material used for rendering the box</param>
    /// <param name="name">name for the BoxModelNode</param>
    public BoxModelNode(Vector3 centerPosition, Vector3 size, Material material, string? name = null)
        : base(material, name)
    {
        _position = centerPosition;
        _positionType = PositionTypes.Center; // Position specifies the center of the box
        _size = size;
    }


    #endregion

    #region OnInitializeSceneResources
    /// <summary>
    /// Override this method to initialize any scene resource used by this node (like Effects, Materials, ...) .
    /// <para>
    /// This method is called when node is initially added to a scene node structure.
    /// </para>
    /// </summary>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // This method is called when the node is added to Scene
        // Create the mesh if it was not created yet
        if (this.GetMesh() == null)
            UpdateMesh();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }
    #endregion

    #region UpdateLocalBoundingBox
    /// <summary>
    /// Updates the local bounding box from the mesh, or from the position and size when the mesh is not yet created.
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        BoundingBox localBoundingBox;

        var mesh = this.GetMesh();
        // Before the mesh exists, bounds come from position and size. Center (0,0,0) and size
        // (2,4,6) give min (-1,-2,-3) and max (1,2,3).
        if (mesh == null)
        {
            // Calculate bounding box from _position and _size
            var offset = MathUtils.GetCenterPosition(in _position, _positionType, in _size, new Vector3(1, 0, 0), new Vector3(0, 1, 0)); // direction do not matter

            var offsetX = offset.X;
            var offsetY = offset.Y;
            var offsetZ = offset.Z;
            
            var halfSize = _size * 0.5f;

            localBoundingBox = new BoundingBox(new Vector3(offsetX - halfSize.X, offsetY - halfSize.Y, offsetZ - halfSize.Z),
                                               new Vector3(offsetX + halfSize.X, offsetY + halfSize.Y, offsetZ + halfSize.Z));
            
        }
        else
        {
            // Get bounding box from mesh
            localBoundingBox = mesh.BoundingBox;
        }

        this.UseMeshBoundingBox(localBoundingBox);
    }
    #endregion

    #region GetCenterPosition
    /// <summary>
    /// GetCenterPosition returns the center point that is used when PositionType is not set to PositionTypes.Center.
    /// </summary>
    /// <param name="applyTransformation">
    ///   if set to true the calculated center position is transformed with Transform value in a global coordinates system. If set to to false, the returned position is in a local coordinates system.
    /// </param>
    /// <param name="updateIfDirty">applyTransformation is true then TransformationChanged will also be called to update any change in the Transform value</param>
    /// <returns>Vector3 - center position</returns>
    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        Vector3 position;

        if (_positionType == PositionTypes.Center)
            position = _position;
        else
            position = MathUtils.GetCenterPosition(_position, _positionType, _size, new Vector3(1, 0, 0), new Vector3(0, 1, 0)); // direction do not matter

        if (applyTransformation)
        {
            // An identity transform is skipped, since it would not change the position.
            if (Transform != null && !Transform.IsIdentity)
                position = Vector3.Transform(position, Transform.transformMatrix);
        }

        return position;
    }
    #endregion

    #region UpdateMesh
    /// <summary>
    /// In UpdateMesh we create or update Mesh or Mesh and MeshTransformation.
    /// <para>
    /// Note that also when we use SharedMesh we need to create a new MatrixTransform with the scale just for this instance of BoxModelNode.
    /// </para>
    /// </summary>
    protected override void UpdateMesh()
    {
        // A NaN or infinite position or size leaves the node without a mesh instead of building
        // geometry from those values.
        if (!MathUtils.IsFinite(_position) || !MathUtils.IsFinite(_size))
        {
            this.ClearMesh(); // make sure to clear previous mesh
            return;
        }

        // First convert position and _positionType to center point
        var centerPosition = _positionType == PositionTypes.Center ? _position : // already set as centerPosition
                                                                   MathUtils.GetCenterPosition(_position, _positionType, _size, new Vector3(1, 0, 0), new Vector3(0, 1, 0));

        // The shared mesh needs a Scene. Without one nothing is set, and
        // OnInitializeSceneResources calls UpdateMesh again while the mesh is still null.
        if ((_useSharedBoxMesh && _xSegmentsCount == 1 && _ySegmentsCount == 1 && _zSegmentsCount == 1))
        {
            // Use SharedBoxMesh
            // Create a transformation matrix that scales the mesh defines a box with axes sizes 1,1,1
            // In this way we do not need to crete a new mesh but only apply the scale transformation to the shared mesh
            // Save the transformation matrix in the MeshTransformation and rend the SharedBoxMesh with the MeshTransformation
            if (this.Scene == null)
                return;

            // System.Numerics uses row vectors, so the translation goes in the fourth row. With
            // size (2,3,4) and center (5,0,0), vertex (0.5,0.5,0.5) maps to (6,1.5,2).
            var scaleMatrix = new Matrix4x4(_size.X,       0,       0,   0,
                                                0,   _size.Y,       0,   0,
                                                0,       0,   _size.Z,   0,
                                       centerPosition.X, centerPosition.Y, centerPosition.Z, 1);

            var oldMesh = this.GetMesh();

            var sharedMesh = MeshFactory.GetSharedBoxMesh(this.Scene);
            // Already on the shared mesh, so only the per-node transform changes and the mesh is
            // not reassigned.
            if (oldMesh == sharedMesh)
            {
                this.SetMeshTransform(scaleMatrix); // set this last, because it might also change MeshBoundingBox and set MeshIsDirty
                this.ClearMeshDirtyFlag();
            }
            else
            {
                var meshTransform = new MatrixTransform(ref scaleMatrix);

                this.SetMesh(mesh: sharedMesh,
                              isMeshCreatedHere: false, // MeshTransformation already takes care of bounding box changes
                              meshTransform: meshTransform,
                              notifyChange: true); // just in case SharedMesh.BoundingBox is null then CalculateBoundingBox would return null
            }
        }
        else
        {
            // Create a new custom mesh
            var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
            // A custom mesh has center and size baked into its vertices, so no mesh transform is
            // used and bounds come from the mesh.
            var newCustomMesh = MeshFactory.CreateBoxMesh(centerPosition, _size, _xSegmentsCount, _ySegmentsCount, _zSegmentsCount, meshName);
            SetMesh(mesh: newCustomMesh,
                     isMeshCreatedHere: true,
                     meshTransform: null,
                     notifyChange: true); // calculate bounding box from mesh
        }
    }
    #endregion
}
