using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// ArrowModelNode represents a 3D arrow made of cylinders and a cone object
/// </summary>
public class ArrowModelNode : ModelNode
{
    private Vector3 _startPosition;

    /// <summary>
    /// Gets or sets the StartPosition
    /// </summary>
    public Vector3 StartPosition
    {
        get { return _startPosition; }
        set
        {
            // Assigning the current value returns early, so no rebuild is requested for it.
            if (value == _startPosition)
                return;
            _startPosition = value;
            // Every setting in this class marks the mesh dirty, so any change leads to a full
            // rebuild through UpdateMesh.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private Vector3 _endPosition;

    /// <summary>
    /// Gets or sets the EndPosition
    /// </summary>
    public Vector3 EndPosition
    {
        get { return _endPosition; }
        set
        {
            if (value == _endPosition)
                return;
            _endPosition = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _radius = 1;

    /// <summary>
    /// Gets or sets the Radius of the main arrow cylinder
    /// </summary>
    public float Radius
    {
        get { return _radius; }
        set
        {
            // The equality test runs before the range check, so assigning the current value never
            // reaches the check.
            if (value == _radius)
                return;
            CheckIfNonZeroPositive(value, nameof(Radius));
            _radius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// 0 is the default and stands for the automatic tip width worked out in UpdateMesh.
    /// </summary>
    private float _arrowRadius = 0;
    /// <summary>
    /// Gets or sets the ArrowRadius of the top cone
    /// </summary>
    public float ArrowRadius
    {
        get { return _arrowRadius; }
        set
        {
            if (value == _arrowRadius)
                return;
            CheckIfPositiveOrZero(value, nameof(ArrowRadius));
            _arrowRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _arrowAngle = 30;
    /// <summary>
    /// Gets or sets the ArrowAngle in degrees. It defines the angle of the opening of the top cone in the arrow.
    /// </summary>
    public float ArrowAngle
    {
        get { return _arrowAngle; }
        set
        {
            if (value == _arrowAngle)
                return;
            CheckIfNonZeroPositive(value, nameof(ArrowAngle));
            _arrowAngle = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float _maxArrowLength = 0.33f;
    /// <summary>
    /// Gets or sets the MaxArrowLength
    /// </summary>
    public float MaxArrowLength
    {
        get { return _maxArrowLength; }
        set
        {
            if (value == _maxArrowLength)
                return;
            CheckIfNonZeroPositive(value, nameof(MaxArrowLength));
            _maxArrowLength = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private int _segments = 30;
    /// <summary>
    /// Gets or sets the Segments
    /// The default value is 30.
    /// </summary>
    public int Segments
    {
        get { return _segments; }
        set
        {
            if (value == _segments)
                return;
            // At least 3 segments are required, so the round cross-sections always have three or
            // more sides.
            CheckIfNotSmallerThan(value, 3, nameof(Segments));

            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// The default is false, so no texture coordinates are generated unless this is enabled.
    /// </summary>
    private bool _generateTextureCoordinates;
    /// <summary>
    /// Gets or sets the GenerateTextureCoordinates.
    /// The default value is false.
    /// </summary>
    public bool GenerateTextureCoordinates
    {
        get { return _generateTextureCoordinates; }
        set
        {
            if (value == _generateTextureCoordinates)
                return;
            _generateTextureCoordinates = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Constructor.
    /// Note that at least StartPosition and EndPosition must be set for the ArrowModelNode to start displaying the arrow.
    /// </summary>
    public ArrowModelNode() : base(name: null)
    {
    }

    /// <summary>
    /// Constructor.
    /// Note that at least StartPosition and EndPosition must be set for the ArrowModelNode to start displaying the arrow.
    /// </summary>
    /// <param name="name">The optional name of this scene node</param>
    public ArrowModelNode(string name) : base(name)
    {
    }

    /// <summary>
    /// Constructor.
    /// Note that at least StartPosition and EndPosition must be set for the ArrowModelNode to start displaying the arrow.
    /// </summary>
    /// <param name="material">Material</param>
    /// <param name="name">The optional name of this scene node</param>
    public ArrowModelNode(Material material, string? name = null) : base(material, name)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="startPosition">StartPosition</param>
    /// <param name="endPosition">EndPosition</param>
    /// <param name="radius">Radius</param>
    /// <param name="name">The optional name of this scene node</param>
    public ArrowModelNode(Vector3 startPosition, Vector3 endPosition, float radius, string? name = null) : base(name)
    {
        // These fields are assigned directly, so the setter range checks and NotifyChange are not
        // run for constructor arguments.
        _startPosition = startPosition;
        _endPosition = endPosition;
        _radius = radius;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="startPosition">StartPosition</param>
    /// <param name="endPosition">EndPosition</param>
    /// <param name="radius">Radius</param>
    /// <param name="arrowRadius">Arrow Radius</param>
    /// <param name="arrowAngle">Arrow angle in degrees</param>
    /// <param name="segments">Number of segments</param>
    /// <param name="generateTextureCoordinates">Value that specifies are texture coordinates generates</param>
    /// <param name="name">The optional name of this scene node</param>
    public ArrowModelNode(Vector3 startPosition, Vector3 endPosition, float radius, float arrowRadius, float arrowAngle = 60f, int segments = 30, bool generateTextureCoordinates = false, string? name = null) : base(name)
    {
        // The arrowAngle parameter defaults to 60 here, while the field default used by the other
        // constructors is 30.
        _startPosition = startPosition;
        _endPosition = endPosition;
        _radius = radius;
        _arrowRadius = arrowRadius;
        _arrowAngle = arrowAngle;
        _segments = segments;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="startPosition">StartPosition</param>
    /// <param name="endPosition">EndPosition</param>
    /// <param name="radius">Radius</param>
    /// <param name="arrowRadius">Arrow Radius</param>
    /// <param name="arrowAngle">Arrow angle in degrees</param>
    /// <param name="segments">Number of segments</param>
    /// <param name="generateTextureCoordinates">Value that specifies are texture coordinates generates</param>
    /// <param name="material">Material</param>
    /// <param name="name">The optional name of this scene node</param>
    public ArrowModelNode(Vector3 startPosition, Vector3 endPosition, float radius, float arrowRadius, float arrowAngle, int segments, bool generateTextureCoordinates, Material material, string? name = null) : base(material, name)
    {
        // These fields are assigned directly, so the setter range checks and NotifyChange are not
        // run for constructor arguments.
        _startPosition = startPosition;
        _endPosition = endPosition;
        _radius = radius;
        _arrowRadius = arrowRadius;
        _arrowAngle = arrowAngle;
        _segments = segments;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    /// <inheritdoc/>
    protected override void UpdateMesh()
    {
        // A zero-length or non-finite arrow has no direction to build along, so the old mesh is
        // cleared and nothing is drawn until both positions are finite and different.
        if (!MathUtils.IsFinite(_startPosition) || !MathUtils.IsFinite(_endPosition) || _startPosition == _endPosition)
        {
            ClearMesh();
            return;
        }

        // These are local copies, so the derived tip radius is used only for this build and
        // ArrowRadius keeps returning what was assigned, including 0.
        var radius = _radius;
        var arrowRadius = _arrowRadius;

        // An ArrowRadius of 0 means the tip width is derived from the shaft: with Radius 1 the tip
        // radius becomes 2.5.
        if (arrowRadius == 0)
            arrowRadius = 2.5f * radius;

        // The tip is never narrower than the shaft. For example, Radius 2 with ArrowRadius 1
        // builds a tip of radius 2.
        if (arrowRadius < radius)
            arrowRadius = radius;

        // A node named "axis" gives a mesh named "axis-mesh". A null or empty node name gives an
        // unnamed mesh.
        string? meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
        var newMesh = MeshFactory.CreateArrowMesh(_startPosition, _endPosition, radius, arrowRadius, _arrowAngle, _maxArrowLength, _segments, _generateTextureCoordinates, meshName);

        SetMesh(newMesh);
    }
}
