using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan; // System.Numerics must always be after the Telrabex.SharpEngine.Common.Transformations (and similar) because SharpEngine uses Vector2, ... by default, but sometimes we want to overwrite this with System.Numerics

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Represents a line that has a form of a circle. This is done by setting LineBaseNode.IsClosed to true and the <br />
/// <see cref="Segments"/> to a desired value. Higher value for <see cref="Segments"/> also means smoother lines.
/// </summary>
public class CircleLineNode : PolyLineBaseNode
{
    private Vector3 _centerPosition = new Vector3(0,       0, 0);
    private Vector3 _normal         = new Vector3(0,       1, 0);
    /// <summary>
    /// The default of 30 segments gives 31 positions.
    /// </summary>
    private int     _segments       = 30;

    private float   _radius = 1;

    private Vector3?  _zeroAngleDirection;


    /// <summary>
    /// Gets or sets the center position of the circle.
    /// </summary>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set
        {
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            OnCircleLinePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the normal direction of the plane where the circle lies.
    /// </summary>
    public Vector3 Normal
    {
        get { return _normal; }
        set
        {
            if (_normal == value)
                return;

            _normal = value;
            OnCircleLinePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the direction in the plane for the the angle 0.
    /// </summary>
    public Vector3? ZeroAngleDirection
    {
        get { return _zeroAngleDirection; }
        set
        {
            if (_zeroAngleDirection == value)
                return;

            _zeroAngleDirection = value;
            OnCircleLinePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the number of segments of the circle. This must be greater or equal to 3.
    /// </summary>
    public int Segments
    {
        get { return _segments; }
        set
        {
            if (value == _segments)
                return;

            // Fewer than 3 segments cannot enclose an area and are rejected.
            SceneNode.CheckIfNotSmallerThan(value, 3, nameof(Segments));

            _segments = value;
            OnCircleLinePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the circle radius
    /// </summary>
    public float Radius
    {
        get { return _radius; }
        set
        {
            if (_radius == value)
                return;

            // A radius of zero is allowed and places every point at the center.
            SceneNode.CheckIfPositiveOrZero(value, nameof(Radius));

            _radius = value;
            OnCircleLinePropertyChanged();
        }
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="name">node name</param>
    public CircleLineNode(string? name = null)
        : base(Color4.Black, DefaultLineThickness, name)
    {
        // Every constructor marks the polyline closed so the last point joins back to the first.
        isClosed = true;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="lineColor">the color of the line.</param>
    /// <param name="lineThickness">the thickness of the line.</param>
    /// <param name="name">node name</param>
    public CircleLineNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(new PolyLineMaterial(lineColor, lineThickness), name)
    {
        isClosed        = true;
        // This constructor creates its own material, so the node is responsible for disposing it.
        disposeMaterial = true;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="material">the material of the circle.</param>
    /// <param name="name">node name</param>
    public CircleLineNode(IPolyLineMaterial? material, string? name = null)
        : base(material, name)
    {
        isClosed = true;
    }

    /// <summary>
    /// <see cref="SceneNode.OnInitializeSceneResources"/>
    /// </summary>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Positions are generated here if no property change has built them before the node joins
        // a scene.
        if (this.GetPositions() == null)
            OnCircleLinePropertyChanged();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }


    private void OnCircleLinePropertyChanged()
    {
        // With a NaN or infinite center or normal, bounds become undefined and the mesh is dropped
        // instead of filling points.
        if (!MathUtils.IsFinite(_centerPosition) || !MathUtils.IsFinite(_normal))
        {
            // Values contains Infinity or NaN
            if (!localBoundingBox.IsUndefined)
            {
                localBoundingBox = BoundingBox.Undefined;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            this.SetMesh(mesh: null,
                         notifyChange: true,
                         clearMeshDirtyFlag: true);

            return;
        }

        var positions = GetPositions();
        // The existing array is reused while its length still matches segments + 1 points spanning
        // 0 to 360 degrees, e.g. 31 for 30 segments.
        if (positions == null || positions.Length != _segments + 1)
            positions = new Vector3[_segments + 1];

        EllipseLineNode.FillArc3DPoints(_centerPosition, _normal, _zeroAngleDirection, _radius, _radius, 0, 360, _segments, positions);

        // Called even when the array was reused, since it was filled in place.
        SetPositions(positions);
    }
}
