using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// SphereModelNode extends the ModelNode and adds additional properties that enable to easily create and update a standard sphere geometry.   
/// </summary>
public class SphereModelNode : ModelNode
{
    private Vector3 _centerPosition = new(0, 0, 0);
    private float _radius = 1f;
    private int _segments = 30;
    private bool _useSharedSphereMesh = true;


    /// <summary>
    /// Gets or sets the center position of the sphere
    /// </summary>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set 
        {
            // Vector3 equality is false when a component is NaN, so assigning a NaN position
            // raises the change on every assignment.
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the radius of the sphere
    /// </summary>
    public float Radius
    {
        get { return _radius; }
        set 
        {
            if (_radius == value)
                return;

            // The check runs before assignment, so a rejected radius leaves the previous value in
            // place.
            CheckIfNonZeroPositive(value, "Radius");

            _radius = value;

            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the count of segments that are generated for the sphere geometry
    /// </summary>
    public int Segments
    {
        get { return _segments; }
        set 
        {
            if (_segments == value)
                return;

            CheckIfNotSmallerThan(value, 3, "Segments");

            _segments = value;
            // The segment count changes only the tessellation, so the bounding box is not flagged.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Gets or sets a bool that specifies whether a shared sphere mesh can be used (most spheres use the same SphereMesh that is shared through all instances to conserve memory)
    /// </summary>
    public bool UseSharedSphereMesh
    {
        get { return _useSharedSphereMesh; }
        set 
        {
            if (_useSharedSphereMesh == value)
                return;

            _useSharedSphereMesh = value; 
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereModelNode"/> class.
    /// </summary>
    public SphereModelNode()
        : base(name: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public SphereModelNode(string? name)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public SphereModelNode(Material material, string? name)
        : base(material, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereModelNode"/> class.
    /// </summary>
    /// <param name="centerPosition">center position</param>
    /// <param name="radius">radius</param>
    /// <param name="name">name</param>
    public SphereModelNode(Vector3 centerPosition, float radius, string? name = null)
        : base(name)
    {
        _centerPosition = centerPosition;
        _radius = radius;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SphereModelNode"/> class.
    /// </summary>
    /// <param name="centerPosition">center position</param>
    /// <param name="radius">radius</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public SphereModelNode(Vector3 centerPosition, float radius,
                           Material material, string? name = null)
        : base(material, name)
    {
        _centerPosition = centerPosition;
        _radius = radius;
    }


    /// <summary>
    /// OnInitializeSceneResources is called when the SceneNode is being added to the scene and all the GPU resources should be created.
    /// </summary>
    /// <param name="scene">scene</param>
    /// <param name="gpuDevice">gpuDevice</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // On the shared path UpdateMesh builds nothing while Scene is null. A node that still has
        // no mesh gets one here, before the base call creates GPU resources from it.
        if (GetMesh() == null)
            UpdateMesh();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// UpdateLocalBoundingBox updates LocalBoundingBox property
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        BoundingBox newBoundingBox;

        Mesh? currentMesh = GetMesh();

        // Before a mesh exists, the box is taken from the center and radius, so bounds are
        // available without building geometry.
        if (currentMesh == null)
            newBoundingBox = BoundingBox.FromSphere(_centerPosition, _radius);
        else
            newBoundingBox = currentMesh.BoundingBox;


        UseMeshBoundingBox(newBoundingBox);
    }

    /// <summary>
    /// GetCenterPosition returns the center position of the SceneNode.
    /// </summary>
    /// <param name="applyTransformation">when true applies the current Transformation</param>
    /// <param name="updateIfDirty">when true here is a check if the center position/bounding box needs to be recalculated (and recalculation is performed)</param>
    /// <returns>center position</returns>
    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        // Reads the stored center directly; updateIfDirty has no effect here.
        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            return Vector3.Transform(_centerPosition, Transform.transformMatrix);

        return _centerPosition;
    }


    /// <summary>
    /// UpdateMesh is called by ModelNode when the Mesh should be created or updated (when CenterPosition, Radius, Segments or UseSharedSphereMesh changes).
    /// </summary>
    protected override void UpdateMesh()
    {
        // When _centerPosition is NaN (for example, some RowSeries does not contain valid data)
        // than we should clear the mesh.
        if (!MathUtils.IsFinite(_centerPosition))
        {
            ClearMesh(notifyChange: true, clearMeshDirtyFlag: false);
            return;
        }

        Matrix4x4 sphereMeshTransformMatrix;
        StandardMesh? sphereMesh;
        MatrixTransform sphereMeshTransform;

        // The shared mesh is used only with the default 30 segments. Any other count, or
        // UseSharedSphereMesh set to false, builds a separate mesh with the center and radius
        // baked into its vertices.
        if (UseSharedSphereMesh && _segments == 30)
        {
            // Simple sphere (with 30 segments) can use a shared sphere mesh that is located at ZERO position and has radius of 1.
            // MeshTransformation is used to position and resize the shared sphere to specified position and radius

            if (Scene == null)
                return;


            // Scales the unit sphere by the radius and then moves it to the center; the
            // translation sits in the last row. Example: radius 2 and center (1,2,3) map the unit
            // point (1,0,0) to (3,2,3).
            sphereMeshTransformMatrix = new Matrix4x4(
                _radius, 0, 0, 0, 
                0, _radius, 0, 0, 
                0, 0, _radius, 0,
                _centerPosition.X, _centerPosition.Y, _centerPosition.Z, 1);

            Mesh? currentMesh = GetMesh();

            sphereMesh = MeshFactory.GetSharedSphereMesh(Scene); // this will create a new mesh only once and use it then for all SphereModelNodes that are used in this scene

            // This path ends without calling SetMesh, so the mesh dirty flag is cleared here
            // explicitly.
            if (currentMesh == sphereMesh)
            {
                // Sphere mesh is correctly set
                // Only update the transformation and exit
                SetMeshTransform(in sphereMeshTransformMatrix);
                ClearMeshDirtyFlag();
                return;
            }

            // Create a new transform for the shared sphere mesh
            sphereMeshTransform = new MatrixTransform(ref sphereMeshTransformMatrix);

            // Call SetMesh with storeMeshObjectReference = false, shouldCloneMesh = true, freezeMesh = true)
            SetMesh(sphereMesh, isMeshCreatedHere: false, meshTransform: sphereMeshTransform, notifyChange: true, clearMeshDirtyFlag: true);
        }
        else
        {
            // Complex sphere

            string? newMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
            // A Name of "Ball" gives a mesh named "Ball-mesh". A null or empty Name gives a null
            // mesh name. No mesh transform is needed because the center and radius are in the
            // vertices.
            StandardMesh newSphereMesh = MeshFactory.CreateSphereMesh(_centerPosition, _radius, _segments, newMeshName);

            SetMesh(newSphereMesh, isMeshCreatedHere: true, meshTransform: null, notifyChange: true, clearMeshDirtyFlag: true);
        }
    }
}
