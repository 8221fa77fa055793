using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;


/// <summary>
/// ConeModelNode represents a 3D cone.
/// It is created by using SharpEngine.
/// </summary>
/// <remarks>
/// <para>
/// The position of the Cone bottom center can be specified with <see cref="BottomCenterPosition"/>.
/// The cone direction (bottom to top) is specified with the vector in the magnitude of <see cref="Height"/> height.
/// </para>
/// </remarks>
public class ConeModelNode : ModelNode
{
    /// <summary>
    /// All radii and the height start at zero. A default-constructed cone has no extent until they
    /// are set.
    /// </summary>
    private Vector3 _bottomCenterPosition;
    private float _topRadius;
    private float _bottomRadius;
    private float _height;
    private int _segments = 30;
    private bool _isSmooth = true;

    /// <summary>
    /// Gets or sets the bottom center position of the cone (defined in local coordinate system)
    /// </summary>
    /// <remarks>Use InnerTransform to transform the cone if needed.</remarks>

    public Vector3 BottomCenterPosition
    {
        get { return _bottomCenterPosition; }
        set
        {
            // An unchanged value returns early, with no dirty flag and no rebuild.
            if (value == _bottomCenterPosition)
                return;

            _bottomCenterPosition = value;
            // The setter only flags the mesh. MeshFactory runs later in UpdateMesh.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the top radius of the cone
    /// </summary>
    public float TopRadius
    {
        get { return _topRadius; }
        set
        {
            if (value == _topRadius)
                return;

            _topRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the bottom radius of the cone
    /// </summary>
    public float BottomRadius
    {
        get { return _bottomRadius; }
        set
        {
            if (value == _bottomRadius)
                return;

            _bottomRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the height of the cone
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
    /// Gets or sets the number of sides of the cone (minimum 3)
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
    /// Gets or sets if the cone is smooth (smooth shaded).
    /// When false that each slice is flat shade and the cone has a low-poly shape.
    /// </summary>
    public bool IsSmooth
    {
        get  { return _isSmooth; }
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
    public ConeModelNode() : base((string?)null)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public ConeModelNode(string name) : base(name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">optional name</param>
    public ConeModelNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="bottomCenterPosition">the base center position of the cone</param>
    /// <param name="topRadius">top radius of the cone</param>
    /// <param name="bottomRadius">bottom radius of the cone</param>
    /// <param name="height">height of the cone</param>
    /// <param name="segments">number of sides of the cone (minimum 3)</param>
    /// <param name="isSmooth">when false that each slice is flat shade and the cone has a low-poly shape</param>
    /// <param name="name">optional name</param>
    public ConeModelNode(Vector3 bottomCenterPosition, float topRadius, float bottomRadius, float height, int segments = 30, bool isSmooth = true, string? name = null)
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _topRadius = topRadius;
        _bottomRadius = bottomRadius;
        _height = height;
        _segments = segments;
        _isSmooth = isSmooth;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="bottomCenterPosition">the base center position of the cone</param>
    /// <param name="topRadius">top radius of the cone</param>
    /// <param name="bottomRadius">bottom radius of the cone</param>
    /// <param name="height">height of the cone</param>
    /// <param name="segments">number of sides of the cone (minimum 3)</param>
    /// <param name="isSmooth">when false that each slice is flat shade and the cone has a low-poly shape</param>
    /// <param name="material">material</param>
    /// <param name="name">optional name</param>
    public ConeModelNode(Vector3 bottomCenterPosition, float topRadius, float bottomRadius, float height, int segments, bool isSmooth, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _topRadius = topRadius;
        _bottomRadius = bottomRadius;
        _height = height;
        _segments = segments;
        _isSmooth = isSmooth;
    }


    /// <inheritdoc />
    protected override void UpdateMesh()
    {
        // Only the bottom center is tested for finiteness. A non-finite position clears the mesh
        // instead of building one.
        if (!MathUtils.IsFinite(_bottomCenterPosition))
        {
            ClearMesh(notifyChange: true);
            return;
        }
        
        // The mesh name is the node name plus "-mesh", or null when the node has no name.
        var basicMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";

        // The top radius comes before the bottom radius in this call. Swapping them turns the cone
        // upside down.
        var coneMesh = MeshFactory.CreateConeMesh(_bottomCenterPosition, _topRadius, _bottomRadius, _height, _segments, _isSmooth, name: basicMeshName);

        // The mesh is kept in both local and GPU memory.
        SetMesh(coneMesh,
            isMeshCreatedHere: true,
            meshTransform: null,
            notifyChange: true,
            clearMeshDirtyFlag: true);
    }
}
