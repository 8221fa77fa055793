using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TubePathModelNode is a specialized ModelNode that contains a tube mesh (tube is made with StandardMesh) that is generated along the specified path positions.
/// <para>
/// The base class ModelNode contains a single mesh and a material. All additional MeshModelNode related properties are defined in this class.
/// </para>
/// <para>
/// This class also supports dynamic changes - when you change any of its properties then the TubePathModelNode will update its mesh - for example change the PathPositions and the tube will be regenerated along the new positions and the changes will be shown in the scene.
/// Note that also the mesh's resources are recreated and all other models in the same scene that share the same mesh will also be updated.
/// </para>
/// <para>
/// The ModelNode also stores its own mesh and material. These can be passed in the constructor or set with Mesh and Material properties.
/// </para>
/// </summary>
public class TubePathModelNode : ModelNode
{
    /// <summary>
    /// The node stores the caller's array reference, not a copy.
    /// </summary>
    private Vector3[]? _pathPositions;

    /// <summary>
    /// Gets or sets the tube's path positions.
    /// </summary>
    public Vector3[]? PathPositions
    {
        get => _pathPositions;
        set
        {
            // The == operator on arrays compares references. Changing elements of the current
            // array and assigning the same instance back does not trigger a rebuild; assign a new
            // array instead.
            if (value == _pathPositions)
                return;

            _pathPositions = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Unlike TubeLineModelNode, the radius defaults to 0 here and is not validated.
    /// </summary>
    private float _radius;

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

    /// <summary>
    /// By default the tube ends are closed and the path is open, so the last point is not joined to
    /// the first.
    /// </summary>
    private bool _isTubeClosed = true;

    /// <summary>
    /// Gets or sets a value indicating whether the tube is closed.
    /// </summary>
    public bool IsTubeClosed
    {
        get => _isTubeClosed;
        set
        {
            if (value == _isTubeClosed)
                return;

            _isTubeClosed = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private bool _isPathClosed;

    /// <summary>
    /// Gets or sets a value indicating whether the path (formed by the path points) is closed (i.e. the last point connects to the first point).
    /// </summary>
    public bool IsPathClosed
    {
        get => _isPathClosed;
        set
        {
            if (value == _isPathClosed)
                return;

            _isPathClosed = value;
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

            // A circle section needs at least 3 facets; the check is skipped when the value is
            // unchanged.
            CheckIfNotSmallerThan(value, 3, nameof(Segments));

            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private Vector2[]? _pathPositionTextureCoordinates;

    /// <summary>
    /// Gets or sets the texture coordinates that are mapped to path positions.
    /// <para>
    /// Texture coordinates are generated only when GenerateTextureCoordinates is set to true and when PathPositionTextureCoordinates are not null and have the same length as PathPositions.
    /// </para>
    /// </summary>
    public Vector2[]? PathPositionTextureCoordinates
    {
        get => _pathPositionTextureCoordinates;
        set
        {
            // This is a reference comparison as well, so editing this array in place needs a new
            // array instance to trigger a rebuild.
            if (value == _pathPositionTextureCoordinates)
                return;

            _pathPositionTextureCoordinates = value;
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

    /// <summary>
    /// Initializes a new instance of the <see cref="TubePathModelNode"/> class.
    /// </summary>
    public TubePathModelNode()
        : base((string?)null)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubePathModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TubePathModelNode(string? name)
        : base(name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubePathModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubePathModelNode(Material material, string? name = null)
        : base(material, name)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubePathModelNode"/> class.
    /// </summary>
    /// <param name="pathPositions">pathPositions</param>
    /// <param name="radius">radius</param>
    /// <param name="isTubeClosed">isTubeClosed</param>
    /// <param name="isPathClosed">isPathClosed</param>
    /// <param name="segments">segments</param>
    /// <param name="pathPositionTextureCoordinates">pathPositionTextureCoordinates</param>
    /// <param name="generateTextureCoordinates">generateTextureCoordinates</param>
    /// <param name="name">name</param>
    public TubePathModelNode(Vector3[] pathPositions, float radius, bool isTubeClosed, bool isPathClosed,
                            int segments, Vector2[]? pathPositionTextureCoordinates = null, bool generateTextureCoordinates = true, string? name = null)
        : base(name)
    {
        // Both arrays are kept by reference. Later edits to them show up in the next rebuild but
        // do not start one.
        _pathPositions = pathPositions;
        _radius = radius;
        _isTubeClosed = isTubeClosed;
        _isPathClosed = isPathClosed;
        // Segments is stored without the setter's minimum check.
        _segments = segments;
        _pathPositionTextureCoordinates = pathPositionTextureCoordinates;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TubePathModelNode"/> class.
    /// </summary>
    /// <param name="pathPositions">pathPositions</param>
    /// <param name="radius">radius</param>
    /// <param name="isTubeClosed">isTubeClosed</param>
    /// <param name="isPathClosed">isPathClosed</param>
    /// <param name="segments">segments</param>
    /// <param name="pathPositionTextureCoordinates">pathPositionTextureCoordinates</param>
    /// <param name="generateTextureCoordinates">generateTextureCoordinates</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TubePathModelNode(Vector3[] pathPositions, float radius, bool isTubeClosed, bool isPathClosed,
                            int segments, Vector2[]? pathPositionTextureCoordinates, bool generateTextureCoordinates, Material material, string? name = null)
        : base(material, name)
    {
        _pathPositions = pathPositions;
        _radius = radius;
        _isTubeClosed = isTubeClosed;
        _isPathClosed = isPathClosed;
        _segments = segments;
        _pathPositionTextureCoordinates = pathPositionTextureCoordinates;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    /// <inheritdoc/>
    protected override void UpdateMesh()
    {
        // A null or empty path gives nothing to sweep the tube along, so the mesh is cleared.
        // Non-empty arrays of any length are passed on to MeshFactory.
        if (_pathPositions == null || _pathPositions.Length == 0)
        {
            ClearMesh();
            return;
        }

        // The texture coordinate array goes to MeshFactory even if its length differs from the
        // path; the property docs say coordinates are generated only when the lengths match.
        var tubeMesh = MeshFactory.CreateTubeMeshAlongPath(_pathPositions, _radius,
                    _isTubeClosed, _isPathClosed,
                    _segments,
                    _pathPositionTextureCoordinates, _generateTextureCoordinates,
                    name: string.IsNullOrEmpty(Name) ? null : (Name + "-mesh"));

        // The new tube replaces the previously held mesh.
        SetMesh(tubeMesh);
    }
}
