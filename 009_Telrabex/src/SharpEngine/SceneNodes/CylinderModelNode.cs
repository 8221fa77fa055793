using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;


/// <summary>
/// CylinderModelNode represents a 3D cylinder.
/// It is created by using SharpEngine.
/// </summary>
/// <remarks>
/// <para>
/// The position of the bottom center of the cylinder can be specified with <see cref="BottomCenterPosition"/>.
/// To rotate the cylinder use the <see cref="SceneNode.Transform"/> property.
/// </para>
/// </remarks>
public class CylinderModelNode : ModelNode
{
    /// <summary>
    /// A zero radius is treated as empty geometry in UpdateMesh, so a default-constructed cylinder
    /// renders nothing.
    /// </summary>
    private Vector3 _bottomCenterPosition;
    private float _radius;
    private float _height;
    private int _segments = 30;
    private bool _isSmooth = true;


    /// <summary>
    /// Gets or sets the cylinder center position (position of bottom circle)
    /// </summary>
    /// <remarks>Use InnerTransform to transform the cylinder if needed.</remarks>
    public Vector3 BottomCenterPosition
    {
        get { return _bottomCenterPosition; }
        set
        {
            // An unchanged value returns early, with no dirty flag and no rebuild.
            if (value == _bottomCenterPosition)
                return;

            _bottomCenterPosition = value;
            // The setter only flags the mesh. The cylinder is regenerated later in UpdateMesh.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the cylinder radius
    /// </summary>
    public float Radius
    {
        get { return _radius; }
        set
        {
            if (value == _radius)
                return;

            _radius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the cylinder height
    /// </summary>
    public float Height
    {
        get { return _height; }
        set
        {
            if (value == _height)
                return;
            
            _height = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the cylinder sides count (minimum 3)
    /// </summary>
    public int Segments
    {
        get { return _segments; }
        set
        {
            if (value == _segments)
                return;

            // The minimum of 3 sides is checked before the field changes, and only when the value
            // differs.
            CheckIfNotSmallerThan(value, 3, "Segments");
            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets if the cylinder is smooth (so it is rendered like a circle) or flat shaded.
    /// </summary>
    public bool IsSmooth
    {
        get { return _isSmooth; }
        set
        {
            if (value == _isSmooth)
                return;

            _isSmooth = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    public CylinderModelNode() : base((string?)null)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public CylinderModelNode(string name) : base(name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">optional name</param>
    public CylinderModelNode(Materials.Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="bottomCenterPosition">the position of the bottom center</param>
    /// <param name="radius">radius of the cylinder</param>
    /// <param name="height">height of the cylinder</param>
    /// <param name="segments">number of sides of the cylinder (minimum 3)</param>
    /// <param name="smooth">when false that each slice is flat shade and the cone has a low-poly shape</param>
    /// <param name="name">optional name</param>
    public CylinderModelNode(Vector3 bottomCenterPosition, float radius, float height, int segments = 30, bool smooth = true, string? name = null) 
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _radius = radius;
        _height = height;
        _segments = segments;
        _isSmooth = smooth;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="bottomCenterPosition">the position of the bottom center</param>
    /// <param name="radius">radius of the cylinder</param>
    /// <param name="height">height of the cylinder</param>
    /// <param name="segments">number of sides of the cylinder (minimum 3)</param>
    /// <param name="smooth">when false that each slice is flat shade and the cone has a low-poly shape</param>
    /// <param name="material">material</param>
    /// <param name="name">optional name</param>
    public CylinderModelNode(Vector3 bottomCenterPosition, float radius, float height, int segments, bool smooth, Materials.Material material, string? name = null) 
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _radius = radius;
        _height = height;
        _segments = segments;
        _isSmooth = smooth;
    }


    /// <inheritdoc />
    protected override void UpdateMesh()
    {
        // A non-finite center, or a radius that is non-finite or zero by MathUtils.IsZero, clears
        // the mesh. The height is passed to the factory as is.
        if (!MathUtils.IsFinite(_bottomCenterPosition) || !float.IsFinite(_radius) || MathUtils.IsZero(_radius))
        {
            ClearMesh(notifyChange: true);
            return;
        }
        
        // The mesh name is the node name plus "-mesh", or null for an unnamed node.
        var basicMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
        
        // Smoothness is passed as the named argument isSmooth. The constructors store it from the
        // parameter called smooth.
        var cylinderMesh = MeshFactory.CreateCylinderMesh(_bottomCenterPosition, _radius, _height, _segments, isSmooth: _isSmooth, name: basicMeshName);

        // The mesh is kept in both local and GPU memory.
        SetMesh(cylinderMesh,
            isMeshCreatedHere: true,
            meshTransform: null,
            notifyChange: true,
            clearMeshDirtyFlag: true);
    }
}
