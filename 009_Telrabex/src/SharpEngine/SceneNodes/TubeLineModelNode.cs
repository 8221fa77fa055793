using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TubeLineModelNode is a specialized ModelNode that contains a tube mesh (tube is made with StandardMesh) that is oriented between start and end positions.
/// <para>
/// The base class ModelNode contains a single mesh and a material. All additional MeshModelNode related properties are defined in this class.
/// </para>
/// <para>
/// This class also supports dynamic changes - when you change any of its properties then the TubeLineModelNode will update its mesh - for example change the StartPosition and EndPosition the tube will be recreated automatically.
/// Note that also the mesh's resources are recreated and all other models in the same scene that share the same mesh will also be updated.
/// </para>
/// <para>
/// The ModelNode also stores its own mesh and material. These can be passed in the constructor or set with Mesh and Material properties.
/// </para>
/// </summary>
public class TubeLineModelNode : ModelNode
{
    /// <summary>
    /// Each node keeps one generated tube mesh. Every shape property marks the mesh dirty, and
    /// UpdateMesh builds a new tube from the current field values.
    /// </summary>
    private Vector3 _startPosition;

    /// <summary>
    /// Gets or sets the position where the tube line starts.
    /// </summary>
    public Vector3 StartPosition
    {
        get => _startPosition;
        set
        {
            // The equality test keeps an unchanged value from marking the mesh dirty, so no
            // needless rebuild is started.
            if (value == _startPosition)
                return;

            _startPosition = value;
            // This only flags the mesh as dirty and builds nothing here; the new tube is created
            // in UpdateMesh.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private Vector3 _endPosition;

    /// <summary>
    /// Gets or sets the position where the tube line ends.
    /// </summary>
    public Vector3 EndPosition
    {
        get => _endPosition;
        set
        {
            if (value == _endPosition)
                return;

            _endPosition = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// The radius defaults to 1 and is not range-checked here; it is passed to MeshFactory
    /// unchanged.
    /// </summary>
    private float _radius = 1;

    /// <summary>
    /// Gets or sets the radius of the tube.
    /// </summary>
    public float Radius
    {
        get => _radius;
        set
        {
            if (value == _radius)
                return;

            _radius = value;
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

            // This check runs after the equality test, so assigning the current value never
            // throws. A circle section needs at least 3 facets.
            CheckIfNotSmallerThan(value, 3, nameof(Segments));

            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private bool _generateTextureCoordinates = true;

    /// <summary>
    /// Gets or sets a value indicating whether generate texture coordinates for each tube segment.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </summary>
    public bool GenerateTextureCoordinates
    {
        get => _generateTextureCoordinates;
        set
        {
            if (value == _generateTextureCoordinates)
                return;

            _generateTextureCoordinates = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private bool _isStartPositionClosed = true;

    /// <summary>
    /// Gets or sets a value indicating whether the tube is closed at the StartPosition.
    /// </summary>
    public bool IsStartPositionClosed
    {
        get => _isStartPositionClosed;
        set
        {
            if (value == _isStartPositionClosed)
                return;

            _isStartPositionClosed = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private bool _isEndPositionClosed = true;

    /// <summary>
    /// Gets or sets a value indicating whether the tube is closed at the EndPosition.
    /// </summary>
    public bool IsEndPositionClosed
    {
        get => _isEndPositionClosed;
        set
        {
            if (value == _isEndPositionClosed)
                return;

            _isEndPositionClosed = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeLineModelNode"/> class.
    /// </summary>
    public TubeLineModelNode()
        : base((string?)null)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeLineModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TubeLineModelNode(string? name)
        : base(name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeLineModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeLineModelNode(Material material, string? name = null)
        : base(material, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeLineModelNode"/> class.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="radius">radius</param>
    /// <param name="segments">segments</param>
    /// <param name="generateTextureCoordinates">generateTextureCoordinates</param>
    /// <param name="isStartPositionClosed">isStartPositionClosed</param>
    /// <param name="isEndPositionClosed">isEndPositionClosed</param>
    /// <param name="name">name</param>
    public TubeLineModelNode(Vector3 startPosition, Vector3 endPosition, float radius, int segments = 30, bool generateTextureCoordinates = true, bool isStartPositionClosed = true, bool isEndPositionClosed = true, string? name = null)
        : base(name)
    {
        // Fields are written directly instead of through the setters, so the Segments check and
        // NotifyChange do not run for constructor arguments.
        _startPosition = startPosition;
        _endPosition = endPosition;
        _radius = radius;
        _segments = segments;
        _generateTextureCoordinates = generateTextureCoordinates;
        _isStartPositionClosed = isStartPositionClosed;
        _isEndPositionClosed = isEndPositionClosed;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeLineModelNode"/> class.
    /// </summary>
    /// <param name="startPosition">startPosition</param>
    /// <param name="endPosition">endPosition</param>
    /// <param name="radius">radius</param>
    /// <param name="segments">segments</param>
    /// <param name="generateTextureCoordinates">generateTextureCoordinates</param>
    /// <param name="isStartPositionClosed">isStartPositionClosed</param>
    /// <param name="isEndPositionClosed">isEndPositionClosed</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubeLineModelNode(Vector3 startPosition, Vector3 endPosition, float radius, int segments, bool generateTextureCoordinates, bool isStartPositionClosed, bool isEndPositionClosed, Material material, string? name = null)
        : base(material, name)
    {
        _startPosition = startPosition;
        _endPosition = endPosition;
        _radius = radius;
        _segments = segments;
        _generateTextureCoordinates = generateTextureCoordinates;
        _isStartPositionClosed = isStartPositionClosed;
        _isEndPositionClosed = isEndPositionClosed;
    }

    /// <inheritdoc/>
    protected override void UpdateMesh()
    {
        // Equal start and end points give no direction to orient the tube along, and non-finite
        // points give no usable geometry. In both cases the node is left without a mesh.
        if (!MathUtils.IsFinite(_startPosition) || !MathUtils.IsFinite(_endPosition) || _startPosition == _endPosition)
        {
            ClearMesh();
            return;
        }

        // The mesh name comes from the node name: "Pipe" gives "Pipe-mesh". A null or empty name
        // gives an unnamed mesh.
        var tubeMesh = MeshFactory.CreateTubeLineMesh(_startPosition, _endPosition,
                    _radius, _segments,
                    _generateTextureCoordinates, _isStartPositionClosed, _isEndPositionClosed,
                    name: string.IsNullOrEmpty(Name) ? null : (Name + "-mesh"));

        // The newly created tube replaces whatever mesh the node held before.
        SetMesh(tubeMesh);
    }
}
