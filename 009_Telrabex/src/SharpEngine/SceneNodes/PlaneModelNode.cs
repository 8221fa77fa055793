using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System.Numerics;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// PlaneModelNode represents a node that is rendered as a plane mesh (with one texture coordinate).
/// </summary>
public class PlaneModelNode : ModelNode
{
    private Vector3 _position = new Vector3(0, 0, 0);
    private PositionTypes _positionType;

    private Vector2 _size = new Vector2(1, 1);
    private Vector3 _normal = new Vector3(0, 1, 0);
    /// <summary>
    /// Defaults give a plane facing +Y with its top towards -Z. Width = Cross((0,0,-1),(0,1,0)) =
    /// (1,0,0).
    /// </summary>
    private Vector3 _heightDirection = new Vector3(0, 0, -1);
    private int _widthSegmentsCount = 1;
    private int _heightSegmentsCount = 1;

    private bool _useSharedPlaneMesh = true;

    /// <summary>
    /// Changes the center position of the plane
    /// </summary>
    public Vector3 Position
    {
        get => _position;
        set
        {
            if (_position == value)
                return;

            _position = value;
            // Every geometry setter marks MeshDirty only when the value really changes, so setting
            // an equal value causes no rebuild.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Change the position type that is used when setting Position.
    /// <para>
    /// Default: Center
    /// Possible values: Center, BottomLeft, BottomRight, TopLeft, TopRight.
    /// </para>
    /// </summary>
    public PositionTypes PositionType
    {
        get => _positionType;
        set
        {
            if (value == _positionType)
                return;

            _positionType = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Sets the plane width and height.
    /// </summary>
    public Vector2 Size
    {
        get => _size;
        set
        {
            if (_size == value)
                return;

            // Validation runs only for a new value; assigning the current value returns before it.
            CheckIfPositiveOrZero(value, nameof(Size));
            _size = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Sets the normal vector that defines the plane orientation. The normal vector is perpendicular to the surface of the plane.
    /// <para>This normal vector and the HeightDirection are used to define the side where the plane is visible (based on the outer front of the face).</para>
    /// <para>
    /// Default: 0, 1, 0 (normal vector is pointed in up direction - plane is by default a horizontal plane facing up).
    /// </para>
    /// </summary>
    public Vector3 Normal
    {
        get => _normal;
        set
        {
            if (_normal == value)
                return;

            _normal = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Sets the vector that specifies the top direction (from bottom to top) of the plane.
    /// <para>This HeightDirection and the Normal vector are used to define the side where the plane is visible (based on the outer front of the face).</para>
    /// <para>
    /// Default: 0, 0, -1
    /// </para>
    /// </summary>
    public Vector3 HeightDirection
    {
        get => _heightDirection;
        set
        {
            if (_heightDirection == value)
                return;

            _heightDirection = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Sets the number of vertex segments in the width direction.
    /// </summary>
    public int WidthSegmentsCount
    {
        get => _widthSegmentsCount;
        set
        {
            if (_widthSegmentsCount == value)
                return;

            // A count of 0 or less makes UpdateMesh clear the mesh instead of building one.
            CheckIfPositiveOrZero(value, nameof(WidthSegmentsCount));

            _widthSegmentsCount = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Sets the number of vertex segments in the height direction.
    /// </summary>
    public int HeightSegmentsCount
    {
        get => _heightSegmentsCount;
        set
        {
            if (_heightSegmentsCount == value)
                return;

            CheckIfPositiveOrZero(value, nameof(HeightSegmentsCount));

            _heightSegmentsCount = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Determines if shared mesh is used when this plane should be created using the MeshFactory.CreatePlaneMesh method.
    /// When shared mesh is used, then the same mesh is used for all planes and a specific transformation is used to define the plane orientation.
    /// <para>
    /// Default: true (planes are automatically shared)
    /// </para>
    /// </summary>
    public bool UseSharedPlaneMesh
    {
        // The shared mesh is used only with 1x1 segments. With more segments a separate mesh is
        // always built, whatever this flag says.
        get => _useSharedPlaneMesh;
        set
        {
            if (_useSharedPlaneMesh == value)
                return;

            _useSharedPlaneMesh = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// PlaneModelNode constructor.
    /// </summary>
    public PlaneModelNode()
        : base(null)
    {
    }

    /// <summary>
    /// PlaneModelNode constructor.
    /// </summary>
    /// <param name="name">SceneNode name.</param>
    public PlaneModelNode(string name)
        : base(name)
    {
    }

    /// <summary>
    /// PlaneModelNode constructor.
    /// </summary>
    /// <param name="centerPosition">center position of the plane.</param>
    /// <param name="size">plane width and height (depth is not defined).</param>
    /// <param name="normal">normal vector that defines the plane orientation. The normal vector is perpendicular to the surface of the plane.</param>
    /// <param name="heightDirection">vector that specifies the top direction (from bottom to top) of the plane.</param>
    /// <param name="name">SceneNode name.</param>
    public PlaneModelNode(Vector3 centerPosition, Vector2 size, Vector3 normal, Vector3 heightDirection, string? name = null)
        : this(centerPosition, PositionTypes.Center, size, normal, heightDirection, name)
    {
    }

    /// <summary>
    /// PlaneModelNode constructor.
    /// </summary>
    /// <param name="position">plane position.</param>
    /// <param name="positionType">position type is one of the following values: Center, BottomLeft, BottomRight, TopLeft or TopRight.</param>
    /// <param name="size">plane width and height (depth is not defined).</param>
    /// <param name="normal">normal vector that defines the plane orientation. The normal vector is perpendicular to the surface of the plane.</param>
    /// <param name="heightDirection">vector that specifies the top direction (from bottom to top) of the plane.</param>
    /// <param name="name">SceneNode name.</param>
    public PlaneModelNode(Vector3 position, PositionTypes positionType, Vector2 size, Vector3 normal, Vector3 heightDirection, string? name = null)
        : base(name)
    {
        // Fields are set directly, bypassing the setters, so no MeshDirty notification is raised
        // during construction.
        _position = position;
        _positionType = positionType;

        _size = size;
        _normal = normal;
        _heightDirection = heightDirection;
    }

    /// <summary>
    /// Method that is overridden for the PlaneModelNode to check if the Mesh was already generated and if not it calls the UpdateMesh method.
    /// </summary>
    /// <param name="scene">Scene that this node will be attached to</param>
    /// <param name="gpuDevice">VulkanDevice that is used to create GPU resources</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // An existing mesh is kept. If Scene is still null, the shared-mesh path of UpdateMesh
        // returns without setting a mesh.
        if (GetMesh() == null)
            UpdateMesh();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Method that is overridden for the PlaneModelNode to return the LocalBoundingBox for the plane (based on plane size and position/orientation) or the bounding box of Mesh.
    /// <para>
    /// If Mesh is defined then its LocalBoundingBox is used and we only guarantee that the plane bounding box is correct after the Mesh creation.
    /// </para>
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        BoundingBox localBoundingBox;

        var mesh = GetMesh();
        if (mesh == null)
        {
            // When mesh is not yet defined, then we need to return the bounding box of the plane - calculated from position, size, normal and height direction
            var normalizedHeightDirection = Vector3.Normalize(_heightDirection);
            // Only the direction of Normal matters here, because the cross product is normalized.
            var widthDirection = Vector3.Normalize(Vector3.Cross(normalizedHeightDirection, _normal));

            // Use the center positions of a plane
            var position = MathUtils.GetCenterPosition(in _position, _positionType, in widthDirection, in _heightDirection, _size);

            var halfWidthVector = widthDirection * _size.X * 0.5f;
            var halfHeightVector = normalizedHeightDirection * _size.Y * 0.5f;

            // For a default plane of size (2,1) centered at the origin, the corners are (-1,0,0.5)
            // and (1,0,-0.5).
            localBoundingBox = BoundingBox.FromPoints(position - halfWidthVector - halfHeightVector, position + halfWidthVector + halfHeightVector);
        }
        else
        {
            localBoundingBox = mesh.BoundingBox;
        }

        UseMeshBoundingBox(localBoundingBox);
    }

    /// <summary>
    /// Calculate the center position of the plane.
    /// </summary>
    /// <param name="applyTransformation">Optional parameter (by default set to true) that define that the center position is transformed by Transform (if defined); set to false to return only non-transformed center position.</param>
    /// <param name="updateIfDirty"></param>
    /// <returns>Vector3</returns>
    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        Vector3 centerPosition;

        if (_positionType == PositionTypes.Center)
        {
            centerPosition = _position;
        }
        else
        {
            // Same Cross(height, normal) operand order as UpdateMesh. Swapping the operands would
            // mirror corner types such as BottomLeft.
            var widthDirection = Vector3.Cross(_heightDirection, _normal);
            centerPosition = MathUtils.GetCenterPosition(in _position, _positionType, in widthDirection, in _heightDirection, _size);
        }

        // Only Transform is applied here. The shared mesh transform, which already holds the
        // center as its translation, is not applied again.
        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            centerPosition = Vector3.Transform(centerPosition, Transform.transformMatrix);

        return centerPosition;
    }

    /// <summary>
    /// Set the Normal and HeightDirection by using camera direction - so that the plane will always be visible to the camera
    /// </summary>
    /// <param name="camera">camera</param>
    /// <exception cref="System.ArgumentNullException"></exception>
    public void AlignWithCamera(ICamera camera)
    {
        if (camera == null)
            throw new System.ArgumentNullException(nameof(camera));

        // HeightDirection is set before Normal, and each setter marks MeshDirty; the mesh is
        // rebuilt later, not between the two assignments.
        var vectors = camera.GetCameraMatrices(true).Item1;

        HeightDirection = new Vector3(vectors.M12, vectors.M22, vectors.M32); // Up direction
        Normal = new Vector3(vectors.M13, vectors.M23, vectors.M33); // Forward direction
    }

    /// <summary>
    /// Overridden UpdateMesh creates the plane geometry based on the Properties values or it sets the shared plane mesh.
    /// For more info see UseSharedPlaneMesh property.
    /// </summary>
    protected override void UpdateMesh()
    {
        // Some checks before the mesh is updated
        // if any property has NaN or Infinity value or properties could not be used, then remove mesh (set it to null) and return
        if (!MathUtils.IsFinite(_position) || !MathUtils.IsFinite(_size) || !MathUtils.IsFinite(_heightDirection) || !MathUtils.IsFinite(_normal)
            || MathUtils.IsSame(in _normal, in _heightDirection)
            || _widthSegmentsCount <= 0 || _heightSegmentsCount <= 0)
        {
            // Unusable input leaves the node without a mesh instead of throwing. This covers
            // non-finite values, Normal equal to HeightDirection (no width direction) and a
            // segment count of 0 or less.
            ClearMesh(notifyChange: true);
            return;
        }

        var normalizedNormal = Vector3.Normalize(_normal);
        var normalizedHeightDirection = Vector3.Normalize(_heightDirection);
        // Both inputs are unit length, but the width is unit length only when height and normal
        // are perpendicular, since |a×b| = sin θ.
        var widthDirection = Vector3.Cross(normalizedHeightDirection, normalizedNormal);

        // Use the center positions of a plane
        Vector3 centerPosition;
        if (_positionType == PositionTypes.Center)
            centerPosition = _position;
        else
            centerPosition = MathUtils.GetCenterPosition(in _position, _positionType, in widthDirection, in normalizedHeightDirection, _size);

        // The matrix rows map the shared mesh's X axis to width*Size.X, Y to height*Size.Y and Z
        // to the normal, with the center as translation. The default orientation with size (4,2)
        // at (1,0,0) gives rows (4,0,0), (0,0,-2), (0,1,0), (1,0,0).
        if (_useSharedPlaneMesh && _widthSegmentsCount == 1 && _heightSegmentsCount == 1)
        {
            // Without a Scene the shared mesh cannot be looked up, so the current mesh is left as
            // is.
            if (Scene == null) // When creating shared mesh, we need to pass the scene reference
                return;

            // We can use a shared mesh that uses a transformation
            var transformMatrix = new Matrix4x4(
                widthDirection.X * _size.X, widthDirection.Y * _size.X, widthDirection.Z * _size.X, 0,
                normalizedHeightDirection.X * _size.Y, normalizedHeightDirection.Y * _size.Y, normalizedHeightDirection.Z * _size.Y, 0,
                normalizedNormal.X, normalizedNormal.Y, normalizedNormal.Z, 0,
                centerPosition.X, centerPosition.Y, centerPosition.Z, 1
            );

            var oldMesh = GetMesh();
            var newMesh = MeshFactory.GetSharedPlaneMesh(Scene);

            // Same shared mesh already set, so only its transform changes. The dirty flag is
            // cleared by hand because no SetMesh call follows.
            if (ReferenceEquals(oldMesh, newMesh))
            {
                SetMeshTransform(in transformMatrix);
                ClearMeshDirtyFlag();
            }
            else
            {
                // A new MatrixTransform is created only when switching to the shared mesh; after
                // that SetMeshTransform updates it.
                var transform = new MatrixTransform(ref transformMatrix);
                SetMesh(newMesh, isMeshCreatedHere: false, meshTransform: transform, notifyChange: true, clearMeshDirtyFlag: true);
            }
        }
        else
        {
            var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";

            var newMesh = MeshFactory.CreatePlaneMesh(centerPosition, normalizedNormal, normalizedHeightDirection, _size.X, _size.Y, _widthSegmentsCount, _heightSegmentsCount, meshName);
            // Each node owns this mesh, so the previous one is disposed. Position and orientation
            // are in the vertices, so no mesh transform is passed.
            SetMesh(newMesh, isMeshCreatedHere: true, notifyChange: true, clearMeshDirtyFlag: true);
        }
    }
}
