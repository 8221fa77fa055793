using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TorusKnotModelNode extends the ModelNode and adds additional properties that enable to easily create and update a torus knot geometry.
/// </summary>
public class TorusKnotModelNode : ModelNode
{
    private Vector3 _centerPosition = new Vector3(0, 0, 0);
    private int _p = 1;
    /// <summary>
    /// _q starts at 0. The Radius1 and Radius2 docs describe this case as a plain torus ring, so a
    /// default node has no windings around the tube.
    /// </summary>
    private int _q;
    private float _radius1 = 5;
    private float _radius2 = 2;
    private float _radius3 = 1;

    /// <summary>
    /// Defaults: 100 segments along the knot and 30 around the tube.
    /// </summary>
    private int _uSegmentsCount = 100;
    private int _vSegmentsCount = 30;

    /// <summary>
    /// Gets or sets the center position of the torus knot
    /// </summary>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set 
        {
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the P parameter for the torus knot. This parameter defines how many times the circle is repeated around radius1.
    /// </summary>
    public int WindingsAroundAxis
    {
        get { return _p; }
        set 
        {
            if (_p == value)
                return;

            // Winding counts are not range-checked; zero and negative values go to the mesh
            // factory unchanged.
            _p = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the Q parameter for the torus knot. This parameter defines how many times the circle is repeated around its center.
    /// </summary>
    public int WindingsAroundTube
    {
        get { return _q; }
        set 
        {
            if (_q == value)
                return;

            _q = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the Radius1 parameter that represents the radius from the torus center to the center of the circle that is repeated around (when WindingsAroundTube=0, then this is the radius of torus ring around which the circle is repeated around Radius1)
    /// </summary>
    public float Radius1
    {
        get { return _radius1; }
        set 
        {
            if (_radius1 == value)
                return;

            // Validated before assignment, so a rejected value leaves the previous radius in
            // place.
            CheckIfPositiveOrZero(value, "Radius1");

            _radius1 = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the Radius2 parameter that represents the radius of the circle that is repeated around (when WindingsAroundTube=0, then this is the radius of the torus ring)
    /// </summary>
    public float Radius2
    {
        get { return _radius2; }
        set 
        {
            if (_radius2 == value)
                return;

            CheckIfPositiveOrZero(value, "Radius2");

            _radius2 = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the Radius3 parameter that represents the offset of the center of the circle that is repeated around (1 is in the middle of the torus ring, 2 is on the outside edge of the torus ring) - higher values result that X profile of the torus knot "wobbles" from ring to ring
    /// </summary>
    public float Radius3
    {
        get { return _radius3; }
        set 
        {
            if (_radius3 == value)
                return;

            CheckIfPositiveOrZero(value, "Radius3");

            _radius3 = value;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the count of segments (from front to the end) that are generated for the torus knot geometry.
    /// </summary>
    public int USegmentsCount
    {
        get { return _uSegmentsCount; }
        set 
        {
            if (_uSegmentsCount == value)
                return;

            // Segment counts use the same check as the radii. They flag only MeshDirty because
            // they change tessellation, not extent.
            CheckIfPositiveOrZero(value, "USegmentsCount");

            _uSegmentsCount = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the count of segments (from right to the left) that are generated for the torus knot geometry.
    /// </summary>
    public int VSegmentsCount
    {
        get { return _vSegmentsCount; }
        set 
        {
            if (_vSegmentsCount == value)
                return;

            CheckIfPositiveOrZero(value, "VSegmentsCount");

            _vSegmentsCount = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TorusKnotModelNode"/> class.
    /// </summary>
    public TorusKnotModelNode()
        : this(name: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TorusKnotModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TorusKnotModelNode(string? name)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TorusKnotModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TorusKnotModelNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TorusKnotModelNode"/> class.
    /// </summary>
    /// <param name="centerPosition">center position</param>
    /// <param name="radius1">radius1</param>
    /// <param name="radius2">radius2</param>
    /// <param name="radius3">radius3</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TorusKnotModelNode(Vector3 centerPosition, float radius1, float radius2, float radius3, Material material, string? name = null)
        : base(material, name)
    {
        _centerPosition = centerPosition;
        _radius1 = radius1;
        _radius2 = radius2;
        _radius3 = radius3;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TorusKnotModelNode"/> class.
    /// </summary>
    /// <param name="centerPosition">center position</param>
    /// <param name="p">p</param>
    /// <param name="q">q</param>
    /// <param name="radius1">radius1</param>
    /// <param name="radius2">radius2</param>
    /// <param name="radius3">radius3</param>
    /// <param name="uSegmentsCount">u segments count</param>
    /// <param name="vSegmentsCount">v segments count</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TorusKnotModelNode(Vector3 centerPosition, int p, int q, float radius1, float radius2, float radius3, int uSegmentsCount, int vSegmentsCount, Material material, string? name = null)
        : base(material, name)
    {
        _centerPosition = centerPosition;

        _p = p;
        _q = q;
        _radius1 = radius1;
        _radius2 = radius2;
        _radius3 = radius3;

        _uSegmentsCount = uSegmentsCount;
        _vSegmentsCount = vSegmentsCount;
    }


    /// <summary>
    /// OnInitializeSceneResources is called when the SceneNode is being added to the scene and all the GPU resources should be created.
    /// </summary>
    /// <param name="scene">scene</param>
    /// <param name="gpuDevice">gpuDevice</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // A mesh is created only if none exists yet. This runs before the base call so that GPU
        // resources are made from it.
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

        // The knot's extent is not derived from its settings, so the box stays Undefined until a
        // mesh is built.
        if (currentMesh == null)
            newBoundingBox = BoundingBox.Undefined;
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
        // Returns the stored center, not the center of the bounding box; updateIfDirty has no
        // effect.
        var returnCenterPosition = _centerPosition;
        
        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            returnCenterPosition = Vector3.Transform(returnCenterPosition, Transform.transformMatrix);

        return returnCenterPosition;
    }


    /// <summary>
    /// UpdateMesh is called by ModelNode when the Mesh should be created or updated.
    /// </summary>
    protected override void UpdateMesh()
    {
        // When _centerPosition is NaN (for example, some RowSeries does not contain valid data)
        // than we should clear the mesh.
        if (!MathUtils.IsFinite(_centerPosition) ||
            !float.IsFinite(_radius1) || !float.IsFinite(_radius2) || !float.IsFinite(_radius3))
        {
            // Any non-finite center or radius clears the mesh and its bounding box instead of
            // reaching the factory. GPU resources are kept.
            ClearMesh(notifyChange: true, clearMeshDirtyFlag: false);
            return;
        }

        // A Name of "Knot" gives "Knot-mesh". A null or empty Name gives a null mesh name.
        string? newMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
        StandardMesh newTorusKnotMesh = MeshFactory.CreateTorusKnotMesh(_centerPosition,
                                                                        _p, _q,
                                                                        _radius1, _radius2, _radius3,
                                                                        _uSegmentsCount, _vSegmentsCount,
                                                                        newMeshName);

        // The center is baked into the vertices, so no mesh transform is used. Every change builds
        // a new mesh.
        SetMesh(newTorusKnotMesh, isMeshCreatedHere: true, meshTransform: null, notifyChange: true, clearMeshDirtyFlag: true);
    }
}
