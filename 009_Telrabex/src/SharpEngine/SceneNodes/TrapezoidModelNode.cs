using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TrapezoidModelNode extends the ModelNode and adds additional properties that enable to easily create and update a trapezoid geometry.
/// </summary>
public class TrapezoidModelNode : ModelNode
{
    /// <summary>
    /// Positions and sizes default to zero. A node made with a name-only or material-only
    /// constructor has no extent until they are set.
    /// </summary>
    private Vector3 _bottomCenterPosition;
    private Vector2 _bottomSize;
    private Vector3 _topCenterPosition;
    private Vector2 _topSize;
    /// <summary>
    /// The default axes put the left-right size along +X and the front-back size along +Z. With
    /// these values the bottom and top faces lie parallel to the XZ plane.
    /// </summary>
    private Vector3 _sizeXVector = new Vector3(1, 0, 0);
    private Vector3 _sizeYVector = new Vector3(0, 0, 1);


    /// <summary>
    /// Gets or sets the bottom center position
    /// </summary>
    public Vector3 BottomCenterPosition
    {
        get { return _bottomCenterPosition; }
        set
        {
            // A NaN component never compares equal, so assigning it raises the change every time.
            if (value == _bottomCenterPosition)
                return;

            _bottomCenterPosition = value;
            // Only MeshDirty is raised here. The sphere and torus knot setters also flag
            // LocalBoundingBoxChanged.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the bottom size
    /// </summary>
    public Vector2 BottomSize
    {
        get { return _bottomSize; }
        set
        {
            if (value == _bottomSize) 
                return;

            _bottomSize = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the top center position
    /// </summary>
    public Vector3 TopCenterPosition
    {
        get { return _topCenterPosition; }
        set 
        {
            if (value == _topCenterPosition) 
                return;

            _topCenterPosition = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the top size
    /// </summary>
    public Vector2 TopSize
    {
        get { return _topSize; }
        set
        {
            if (value == _topSize)
                return;

            _topSize = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Gets or sets a vector that is used to specify the direction of the left-right direction (when viewed from above). The length of the vector is not important.
    /// </summary>
    public Vector3 SizeXVector
    {
        get { return _sizeXVector; }
        set
        {
            if (value == _sizeXVector)
                return;

            _sizeXVector = value;
            // A zero-length direction vector is not rejected here and is passed on to the mesh
            // factory.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets a vector that is used to specify the direction of the front-back direction (when viewed from above). The length of the vector is not important.
    /// </summary>
    public Vector3 SizeYVector
    {
        get { return _sizeYVector; }
        set
        {
            if (value == _sizeYVector)
                return;

            _sizeYVector = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    public TrapezoidModelNode()
        : base(name: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TrapezoidModelNode(string? name)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TrapezoidModelNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottom center position</param>
    /// <param name="bottomSize">bottom size</param>
    /// <param name="topCenterPosition">top center position</param>
    /// <param name="topSize">top size</param>
    /// <param name="name">name</param>
    public TrapezoidModelNode(Vector3 bottomCenterPosition, Vector2 bottomSize, Vector3 topCenterPosition, Vector2 topSize, string? name = null)
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _bottomSize = bottomSize;
        _topCenterPosition = topCenterPosition;
        _topSize = topSize;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottom center position</param>
    /// <param name="bottomSize">bottom size</param>
    /// <param name="topCenterPosition">top center position</param>
    /// <param name="topSize">top size</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TrapezoidModelNode(Vector3 bottomCenterPosition, Vector2 bottomSize, Vector3 topCenterPosition, Vector2 topSize, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _bottomSize = bottomSize;
        _topCenterPosition = topCenterPosition;
        _topSize = topSize;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottom center position</param>
    /// <param name="bottomSize">bottom size</param>
    /// <param name="topCenterPosition">top center position</param>
    /// <param name="topSize">top size</param>
    /// <param name="sizeXVector">size x vector</param>
    /// <param name="sizeYVector">size y vector</param>
    /// <param name="name">name</param>
    public TrapezoidModelNode(Vector3 bottomCenterPosition, Vector2 bottomSize, Vector3 topCenterPosition, Vector2 topSize, Vector3 sizeXVector, Vector3 sizeYVector, string? name = null)
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _bottomSize = bottomSize;
        _topCenterPosition = topCenterPosition;
        _topSize = topSize;
        _sizeXVector = sizeXVector;
        _sizeYVector = sizeYVector;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TrapezoidModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottom center position</param>
    /// <param name="bottomSize">bottom size</param>
    /// <param name="topCenterPosition">top center position</param>
    /// <param name="topSize">top size</param>
    /// <param name="sizeXVector">size x vector</param>
    /// <param name="sizeYVector">size y vector</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TrapezoidModelNode(Vector3 bottomCenterPosition, Vector2 bottomSize, Vector3 topCenterPosition, Vector2 topSize, Vector3 sizeXVector, Vector3 sizeYVector, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _bottomSize = bottomSize;
        _topCenterPosition = topCenterPosition;
        _topSize = topSize;
        _sizeXVector = sizeXVector;
        _sizeYVector = sizeYVector;
    }


    /// <summary>
    /// UpdateMesh is called by ModelNode when the Mesh should be created or updated (when defines with
    /// TrapezoidModelNode's BottomCenterPosition, BottomSize, TopCenterPosition, TopSize changes).
    /// </summary>
    protected override void UpdateMesh()
    {
        // When _bottomCenterPosition is NaN (for example, some RowSeries does not contain valid data)
        // than we should clear the mesh.
        if (!MathUtils.IsFinite(_bottomCenterPosition) || !MathUtils.IsFinite(_topCenterPosition))
        {
            // Only the two center positions are tested; sizes and direction vectors reach the
            // factory as they are. A non-finite center clears the mesh and bounding box but keeps
            // GPU resources.
            ClearMesh(notifyChange: true, clearMeshDirtyFlag: false);
            return;
        }

        // A Name of "Box" gives "Box-mesh". A null or empty Name gives a null mesh name.
        string? newMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
        var newBoxMesh = MeshFactory.CreateTrapezoidMesh(_bottomCenterPosition, _bottomSize,
                                                            _topCenterPosition, _topSize,
                                                            _sizeXVector, _sizeYVector,
                                                            newMeshName);

        // Each change builds a fresh mesh; nothing is reused from the previous one.
        SetMesh(newBoxMesh, isMeshCreatedHere: true, meshTransform: null, notifyChange: true, clearMeshDirtyFlag: true);
    }
}
