using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// EllipseLineNode is used for rendering a line forming an 3D ellipse.
/// The ellipse can be defined with center position and with width and height directions.
/// To specify the ellipse use: <see cref="Width"/>, <see cref="Height"/>, <see cref="CenterPosition"/>, <see cref="WidthDirection"/>, <see cref="HeightDirection"/>, <see cref="Segments"/> properties.
/// </summary>
/// <remarks>
/// <para>To create a filled 3D circle use CircleModelNode</para>
/// </remarks>
public class EllipseLineNode : PolyLineBaseNode
{
    /// <summary>
    /// The defaults are an ellipse of width and height 1 centered at the origin in the XZ plane.
    /// Cross(X, Z) gives a normal of -Y.
    /// </summary>
    private Vector3 _centerPosition = new(0, 0, 0);
    private Vector3 _widthDirection = new(1, 0, 0);
    private Vector3 _heightDirection = new(0, 0, 1);
    private float _width = 1;
    private float _height = 1;
    private int _segments = 30;

    /// <summary>
    /// The center of the ellipse.
    /// </summary>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set
        {
            if (_centerPosition == value)
                return;

            _centerPosition = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// The direction that defines the ellipse width.
    /// </summary>
    public Vector3 WidthDirection
    {
        get { return _widthDirection; }
        set
        {
            if (_widthDirection == value)
                return;

            _widthDirection = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// The direction that defines the ellipse height.
    /// </summary>
    public Vector3 HeightDirection
    {
        get { return _heightDirection; }
        set
        {
            if (_heightDirection == value)
                return;

            _heightDirection = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// The width of the ellipse.
    /// </summary>
    public float Width
    {
        get { return _width; }
        set
        {
            if (_width == value)
                return;

            // Zero is accepted, which flattens the ellipse into a line along the other axis.
            CheckIfPositiveOrZero(value, "Width");
            _width = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// The height of the ellipse.
    /// </summary>
    public float Height
    {
        get { return _height; }
        set
        {
            if (_height == value)
                return;

            CheckIfPositiveOrZero(value, "Height");
            _height = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// The number of segments the ellipse consists of.
    /// </summary>
    public int Segments
    {
        get { return _segments; }
        set
        {
            if (value == _segments)
                return;

            // The minimum of 3 is checked only when the value differs from the current one.
            CheckIfNotSmallerThan(value, 3, "Segments");
            _segments = value;
            UpdateEllipsePositions();
        }
    }

    /// <summary>
    /// An value that defines the start angle of the ellipse (if it is only the arc of the ellipse) 
    /// This value is always 0 for EllispeLineNode and is changed in EllipseArcLineNode.
    /// </summary>
    protected float startAngle = 0;

    /// <summary>
    /// An value that defines the end angle of the ellipse (if it is only the arc of the ellipse) 
    /// This value is always 360 for EllispeLineNode and is changed in EllipseArcLineNode.
    /// </summary>
    protected float endAngle = 360;


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public EllipseLineNode(string? name = null)
        : base(Color4.Black, LineBaseNode.DefaultLineThickness, name)
    {
        // A new ellipse starts closed. UpdateEllipsePositions recomputes this from the angles.
        isClosed = true;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseLineNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        isClosed = true;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseLineNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        isClosed = true;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">line material</param>
    /// <param name="name">optional node name</param>
    public EllipseLineNode(IPolyLineMaterial material, string? name = null)
        : base(material, name)
    {
        isClosed = true;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="centerPosition">the center of the ellipse</param>
    /// <param name="widthDirection">the direction that defines the ellipse width</param>
    /// <param name="heightDirection">the direction that defines the ellipse height</param>
    /// <param name="width">the width of the ellipse</param>
    /// <param name="height">the height of the ellipse</param>
    /// <param name="segments">an int value with segment count</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public EllipseLineNode(Vector3 centerPosition, Vector3 widthDirection, Vector3 heightDirection, float width, float height, int segments, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _centerPosition = centerPosition;
        _widthDirection = widthDirection;
        _heightDirection = heightDirection;
        _width = width;
        _height = height;
        _segments = segments;
        isClosed = true;

        UpdateEllipsePositions();
    }


    /// <inheritdoc />
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // The simpler constructors never compute positions. They are generated here on first use,
        // before the base sets up GPU resources.
        if (GetPositions() == null)
            UpdateEllipsePositions();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Called when ellipse related properties changed to update the line positions.
    /// </summary>
    protected void UpdateEllipsePositions()
    {
        // Non-finite vectors remove the mesh, and the bounding box is undefined only if it was
        // defined.
        if (!MathUtils.IsFinite(_centerPosition) || !MathUtils.IsFinite(_widthDirection) || !MathUtils.IsFinite(_heightDirection))
        {
            if (!localBoundingBox.IsUndefined) // Note that localBoundingBox will be Undefined initially
            {
                localBoundingBox = BoundingBox.Undefined; // No positions -> undefined bounding box
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }
        
        var linePositions = GetPositions();

        // The array is reused only when its length matches segments + 1. For example, 30 segments
        // need 31 positions.
        if (linePositions == null || linePositions.Length != _segments + 1)
            linePositions = new Vector3[_segments + 1];

        // Height direction only contributes to this normal. The axis actually used for height is
        // recomputed as normal x width direction, so it need not be exactly perpendicular.
        // Parallel directions give a zero normal.
        var normalDirection = Vector3.Cross(Vector3.Normalize(_widthDirection), Vector3.Normalize(_heightDirection));

        // Width and height are diameters, so they are halved into radii. For example, a width of 4
        // gives an x radius of 2.
        FillArc3DPoints(_centerPosition, normalDirection, _widthDirection, _width * 0.5f, _height * 0.5f, startAngle, endAngle, _segments, linePositions);

        // Only a full 0..360 sweep is closed. In that case the last position repeats the first.
        isClosed = MathUtils.IsSame(startAngle, 0) && MathUtils.IsSame(endAngle, 360);

        SetPositions(linePositions);
    }

    /// <summary>
    /// Returns an array of segments + 1 with positions where <paramref name="centerPosition">center position</paramref> is the center of the ellipse arc
    /// and <paramref name="normalDirection">normal direction</paramref> defines the direction of the surface (normal).
    /// <paramref name="zeroAngleDirection">Zero angle direction</paramref> defines the direction that defines where the angle is 0.
    /// If zero angle direction is not specified, a perpendiccular vector to normal will be used.
    /// <para>
    /// Start angle and end angle define the ellipse arc.
    /// If 0 and 360 are set the whole ellipse is returned.
    /// </para>
    /// </summary>
    ///  <param name="centerPosition">center position of the ellipse arc</param>
    ///  <param name="normalDirection">normal direction</param>
    ///  <param name="zeroAngleDirection">zero angle direction (if null, a perpendicular vector to normal is calculated)</param>
    ///  <param name="xRadius">ellipse width</param>
    ///  <param name="yRadius">ellipse height</param>
    ///  <param name="startAngle">A float value that specifies arc start angle (0 to 360).</param>
    ///  <param name="endAngle">A float value that specifies arc end angle (0 to 360).</param>
    ///  <param name="segments">An int value that specifies the number of segments in the arc.</param>
    /// <returns>an array of segments + 1 with positions</returns>
    public static Vector3[] GetArc3DPoints(Vector3 centerPosition, Vector3 normalDirection, Vector3? zeroAngleDirection, float xRadius, float yRadius, float startAngle, float endAngle, int segments)
    {
        // This allocates segments + 1 positions, because both end points of the arc are included.
        var points = new Vector3[segments + 1];
        FillArc3DPoints(centerPosition, normalDirection, zeroAngleDirection, xRadius, yRadius, startAngle, endAngle, segments, points);

        return points;
    }

    /// <summary>
    /// Fills the <paramref name="positions">positions</paramref> (this array must have length of <paramref name="segments"/> + 1).
    /// </summary>
    /// <remarks>
    /// This method is similar to <see cref="GetArc3DPoints"/> just that it reuses the same <paramref name="positions">positions</paramref> array.
    /// </remarks>
    ///  <param name="centerPosition">center position of the ellipse arc</param>
    ///  <param name="normalDirection">normal direction</param>
    ///  <param name="zeroAngleDirection">zero angle direction (if null, a perpendicular vector to normal is calculated)</param>
    ///  <param name="xRadius">ellipse width</param>
    ///  <param name="yRadius">ellipse height</param>
    ///  <param name="startAngle">A float value that specifies arc start angle (0 to 360).</param>
    ///  <param name="endAngle">A float value that specifies arc end angle (0 to 360).</param>
    ///  <param name="segments">An int value that specifies the number of segments in the arc.</param>
    ///  <param name="positions">Vector3 array with length of <paramref name="segments"/> + 1.</param>
    public static void FillArc3DPoints(Vector3 centerPosition, Vector3 normalDirection, Vector3? zeroAngleDirection, float xRadius, float yRadius, float startAngle, float endAngle, int segments, Vector3[] positions)
    {
        // To avoid problems with floating point calculation we return early if startAngle equals endAngle
        if (startAngle == endAngle)
            return;
        
        if (positions.Length != segments + 1)
            throw new ArgumentException($"{nameof(positions)} must be have length {segments + 1} ({nameof(segments)} + 1) instead of {positions.Length})!", nameof(positions));

        Vector3 axisX, axisY;

        // Calculate two perpendicular axis (x and y in the plane defined by the normalDirection vector)
        if (zeroAngleDirection == null || !MathUtils.IsFinite(zeroAngleDirection!.Value))
        {
            normalDirection = Vector3.Normalize(normalDirection);
            MathUtils.GetPerpendicularVectors(normalDirection, out axisX, out axisY);
        }
        else
        {
            normalDirection = Vector3.Normalize(normalDirection);
            axisX = Vector3.Normalize(zeroAngleDirection!.Value);
            // Worked example: with normal -Y and axisX +X, axisY = (-Y) x X = +Z. An angle of 90
            // degrees therefore points along the height direction used by EllipseLineNode.
            axisY = Vector3.Cross(normalDirection, axisX);
        }

        // This is the step per segment in radians. For example, 0..90 degrees over 3 segments
        // gives 30 degrees, about 0.5236.
        var angle = (endAngle - startAngle) * MathF.PI / 180f / segments;
        var angleRadians = startAngle * MathF.PI / 180f;

        // The loop bound is inclusive, so it writes segments + 1 points and fills the whole array.
        for (int i = 0; i <= segments; i++)
        {
            var point = centerPosition + MathF.Sin(angleRadians) * yRadius * axisY + MathF.Cos(angleRadians) * xRadius * axisX;

            positions[i] = point;

            // The last point is set from the end angle instead of accumulated steps, so float
            // drift cannot move it. A full 0..360 ellipse snaps to angle 0, making the last point
            // exactly equal to the first.
            if (i == segments - 1)
            {
                if (endAngle == 360 && startAngle == 0)
                    angleRadians = 0;
                else
                    angleRadians = endAngle * MathF.PI / 180f;
            }
            else
            {
                angleRadians += angle;
            }
        }
    }
}
