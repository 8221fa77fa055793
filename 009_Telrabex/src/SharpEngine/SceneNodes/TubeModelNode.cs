using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TubeModelNode is a specialized ModelNode that contains a tube mesh (tube is made with StandardMesh).
/// <para>
/// The base class ModelNode contains a single mesh and a material. All additional MeshModelNode related properties are defined in this class.
/// </para>
/// <para>
/// This class also supports dynamic changes - when you change any of its properties then the TubeModelNode will update its mesh - for example change the BottomCenterPosition and the Height and the mesh will be created accordingly and the scene will be updated accordingly.
/// Note that also the mesh's resources are recreated and all other models in the same scene that share the same mesh will also be updated.
/// </para>
/// <para>
/// The ModelNode also stores its own mesh and material. These can be passed in the constructor or set with Mesh and Material properties.
/// </para>
/// </summary>
public class TubeModelNode : ModelNode
{
    /// <summary>
    /// All radii and the Height default to 0. A node made with a parameterless constructor has no
    /// size until those are set. HeightDirection defaults to +Y and the angles to 0..360.
    /// </summary>
    private Vector3 _bottomCenterPosition;

    /// <summary>
    /// Gets or sets the position of the center point at the bottom of the tube.
    /// </summary>
    public Vector3 BottomCenterPosition
    {
        get => _bottomCenterPosition;
        set
        {
            if (value == _bottomCenterPosition)
                return;

            _bottomCenterPosition = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// The direction is not normalized or length-checked here. UpdateMesh only tests that it is
    /// finite, then passes it to MeshFactory as is.
    /// </summary>
    private Vector3 _heightDirection = new Vector3(0, 1, 0);

    /// <summary>
    /// Gets or sets the direction in which the Height property is pointing.
    /// <para>
    /// Default value is Vector3(0, 1, 0) - tube has the same direction as the Y axis.
    /// </para>
    /// </summary>
    public Vector3 HeightDirection
    {
        get => _heightDirection;
        set
        {
            if (value == _heightDirection)
                return;

            _heightDirection = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _bottomOuterRadius;

    /// <summary>
    /// Gets or sets the bottom outer cylinder's radius.
    /// </summary>
    public float BottomOuterRadius
    {
        get => _bottomOuterRadius;
        set
        {
            if (value == _bottomOuterRadius)
                return;

            // Negative radii are rejected and zero is accepted. The check runs only when the value
            // actually differs from the stored one.
            CheckIfPositiveOrZero(value, nameof(BottomOuterRadius));

            _bottomOuterRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _bottomInnerRadius;

    /// <summary>
    /// Gets or sets the bottom inner cylinder's radius.
    /// </summary>
    public float BottomInnerRadius
    {
        get => _bottomInnerRadius;
        set
        {
            if (value == _bottomInnerRadius)
                return;

            // Inner radii use the same rule as outer radii: zero or positive. Nothing here
            // compares an inner radius with its outer radius.
            CheckIfPositiveOrZero(value, nameof(BottomInnerRadius));

            _bottomInnerRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _topOuterRadius;

    /// <summary>
    /// Gets or sets the top outer cylinder's radius.
    /// </summary>
    public float TopOuterRadius
    {
        get => _topOuterRadius;
        set
        {
            if (value == _topOuterRadius)
                return;

            CheckIfPositiveOrZero(value, nameof(TopOuterRadius));

            _topOuterRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _topInnerRadius;

    /// <summary>
    /// Gets or sets the top inner cylinder's radius.
    /// </summary>
    public float TopInnerRadius
    {
        get => _topInnerRadius;
        set
        {
            if (value == _topInnerRadius)
                return;

            CheckIfPositiveOrZero(value, nameof(TopInnerRadius));

            _topInnerRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _height;

    /// <summary>
    /// Gets or sets the height of the cylinder (i.e. the distance between bottom and top point of the cylinder).
    /// </summary>
    public float Height
    {
        get => _height;
        set
        {
            if (value == _height)
                return;

            // A zero Height passes the check, and negative values throw.
            CheckIfPositiveOrZero(value, nameof(Height));

            _height = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private int _segments = 30;

    /// <summary>
    /// Gets or sets the number which defines how many facets will be used to show the tube on circle sections.
    /// </summary>
    public int Segments
    {
        get => _segments;
        set
        {
            if (value == _segments)
                return;

            // A circle section needs at least 3 facets. Values below 3 throw before anything is
            // stored.
            CheckIfNotSmallerThan(value, 3, nameof(Segments));

            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _startAngle;

    /// <summary>
    /// Gets or sets the start angle (in degrees).
    /// <para>
    /// By default, the start angle is 0 and the end angle is 360 so the tube is created as a full closed tube.
    /// By changing these two properties, only the part of the tube between the start and the end angle is created.
    /// </para>
    /// </summary>
    public float StartAngle
    {
        get => _startAngle;
        set
        {
            if (value == _startAngle)
                return;

            // Angles are in degrees and are neither range-checked nor normalized; they reach
            // CreateTubeMesh unchanged. For example, 0 and 180 request half of the tube.
            _startAngle = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _endAngle = 360;

    /// <summary>
    /// Gets or sets the end angle (in degrees).
    /// <para>
    /// See the <see cref="StartAngle"/> for more info
    /// </para>
    /// </summary>
    public float EndAngle
    {
        get => _endAngle;
        set
        {
            if (value == _endAngle)
                return;

            _endAngle = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    public TubeModelNode()
        : base((string?)null)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TubeModelNode(string? name)
        : base(name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeModelNode(Material material, string? name = null)
        : base(material, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="outerRadius">outerRadius</param>
    /// <param name="innerRadius">innerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, float outerRadius, float innerRadius, float height, int segments, string? name = null)
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        // The chained assignment gives top and bottom the same radii, so these constructors
        // describe a straight tube along +Y. StartAngle and EndAngle keep their 0 and 360
        // defaults.
        _bottomOuterRadius = _topOuterRadius = outerRadius;
        _bottomInnerRadius = _topInnerRadius = innerRadius;
        _height = height;
        _segments = segments;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="outerRadius">outerRadius</param>
    /// <param name="innerRadius">innerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, float outerRadius, float innerRadius, float height, int segments, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _bottomOuterRadius = _topOuterRadius = outerRadius;
        _bottomInnerRadius = _topInnerRadius = innerRadius;
        _height = height;
        _segments = segments;
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="heightDirection">heightDirection</param>
    /// <param name="outerRadius">outerRadius</param>
    /// <param name="innerRadius">innerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, Vector3 heightDirection, float outerRadius, float innerRadius, float height, int segments, string? name = null)
        : base(name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        // These constructors add an explicit axis; radii are still shared between top and bottom.
        _heightDirection = heightDirection;
        _bottomOuterRadius = _topOuterRadius = outerRadius;
        _bottomInnerRadius = _topInnerRadius = innerRadius;
        _height = height;
        _segments = segments;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="heightDirection">heightDirection</param>
    /// <param name="outerRadius">outerRadius</param>
    /// <param name="innerRadius">innerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, Vector3 heightDirection, float outerRadius, float innerRadius, float height, int segments, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;
        _heightDirection= heightDirection;
        _bottomOuterRadius = _topOuterRadius = outerRadius;
        _bottomInnerRadius = _topInnerRadius = innerRadius;
        _height = height;
        _segments = segments;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="heightDirection">heightDirection</param>
    /// <param name="bottomOuterRadius">bottomOuterRadius</param>
    /// <param name="bottomInnerRadius">bottomInnerRadius</param>
    /// <param name="topOuterRadius">topOuterRadius</param>
    /// <param name="topInnerRadius">topInnerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="startAngle">startAngle</param>
    /// <param name="endAngle">endAngle</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, Vector3 heightDirection, 
                         float bottomOuterRadius, float bottomInnerRadius, float topOuterRadius, float topInnerRadius,
                         float height, int segments, float startAngle, float endAngle, string? name = null)
        : base(name)
    {
        // Only these constructors set all four radii independently. For example, outer radii of 2
        // at the bottom and 1 at the top give a tapered tube.
        _bottomCenterPosition = bottomCenterPosition;

        _heightDirection = heightDirection;

        _bottomOuterRadius = bottomOuterRadius;
        _bottomInnerRadius = bottomInnerRadius;

        _topOuterRadius = topOuterRadius;
        _topInnerRadius = topInnerRadius;
        
        // Like the other fields, Height and Segments are stored without the setter checks.
        _height = height;
        _segments = segments;

        _startAngle = startAngle;
        _endAngle = endAngle;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeModelNode"/> class.
    /// </summary>
    /// <param name="bottomCenterPosition">bottomCenterPosition</param>
    /// <param name="heightDirection">heightDirection</param>
    /// <param name="bottomOuterRadius">bottomOuterRadius</param>
    /// <param name="bottomInnerRadius">bottomInnerRadius</param>
    /// <param name="topOuterRadius">topOuterRadius</param>
    /// <param name="topInnerRadius">topInnerRadius</param>
    /// <param name="height">height</param>
    /// <param name="segments">segments</param>
    /// <param name="startAngle">startAngle</param>
    /// <param name="endAngle">endAngle</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeModelNode(Vector3 bottomCenterPosition, Vector3 heightDirection,
                         float bottomOuterRadius, float bottomInnerRadius, float topOuterRadius, float topInnerRadius,
                         float height, int segments, float startAngle, float endAngle, Material material, string? name = null)
        : base(material, name)
    {
        _bottomCenterPosition = bottomCenterPosition;

        _heightDirection = heightDirection;

        _bottomOuterRadius = bottomOuterRadius;
        _bottomInnerRadius = bottomInnerRadius;

        _topOuterRadius = topOuterRadius;
        _topInnerRadius = topInnerRadius;

        _height = height;
        _segments = segments;

        _startAngle = startAngle;
        _endAngle = endAngle;
    }


    /// <inheritdoc/>
    protected override void UpdateMesh()
    {
        // Only the two vectors are tested for finiteness. Radii, height, segments and angles reach
        // MeshFactory without a check here.
        if (!MathUtils.IsFinite(_bottomCenterPosition) || !MathUtils.IsFinite(_heightDirection))
        {
            ClearMesh();
            return;
        }

        // The mesh name follows the node name with a "-mesh" suffix. A null or empty name leaves
        // the mesh unnamed.
        var tubeMesh = MeshFactory.CreateTubeMesh(_bottomCenterPosition, _heightDirection, 
                                                    _bottomOuterRadius, _bottomInnerRadius, _topOuterRadius, _topInnerRadius,
                                                    _height, _segments, 
                                                    _startAngle, _endAngle,
                                                    name: string.IsNullOrEmpty(Name) ? null : (Name + "-mesh" ));

        // The new tube replaces the previously held mesh.
        SetMesh(tubeMesh);
    }
}
