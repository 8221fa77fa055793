using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// CurveLineNode represents a 3D line that is rendered with lines through the points on a curve.
/// </summary>
/// <remarks>
/// Use <see cref="CurveType"/> to define the type of curve that is used for rendering the line.
/// The curve can be:
/// <list type="bullet">
///     <item><see cref="CurveTypes.BezierCurve"/> - the line goes through the first and last control point and it tries to touch the middle control points. However, the line does not go through the control points.</item>
///     <item><see cref="CurveTypes.BSpline"/> - B-Spline curve that is defined by the control points.</item>
///     <item><see cref="CurveTypes.NURBSCurve"/> - A NURBS curve defines the line where each point has an assigned weight. The weight specifies how close the line goes to the point. When no weights are set, the line is created as a B-Spline curve.</item>
///     <item><see cref="CurveTypes.CurveThroughPoints"/> - In contrast to BSpline, which only ocasionally touches the control points, CurveThroughPoints curve goes exactly through all control points.</item>
/// </list>
/// <para>Use <see cref="ControlPoints"/> or <see cref="SetControlPointsAndWeights"/> to set the control points.</para>
/// </remarks>
public class CurveLineNode : PolyLineBaseNode
{
    /// <summary>
    /// Specifies the curve type of the line the goes through the control points.
    /// </summary>
    public enum CurveTypes
    {
        /// <summary>
        /// No curve type - straight lines are drawn through the control points.
        /// </summary>
        None,

        /// <summary>
        /// B-Spline curve.
        /// </summary>
        BSpline,

        /// <summary>
        /// Non-Uniform Rational Basis Spline curve - a curve with control points that specifies the weights for each control point.
        /// </summary>
        NURBSCurve,
        
        /// <summary>
        /// Bézier Curve.
        /// </summary>
        BezierCurve,

        /// <summary>
        /// Curve through points - a curve that goes exactly through all the control points.
        /// </summary>
        CurveThroughPoints,
    }

    /// <summary>
    /// Specifies that the curve values are calculated by specifying fixed number of positions per each curve segment or by calculating curve details based on the angle at a specific position.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>FixedPositionsPerSegment</b> - uses <see cref="CurveLineNode.PositionsPerSegment"/> to get the intervals for the curve position.
    /// </para>
    /// <para>
    /// <b>AngleBased</b> - Angle-based algorithm creates a better solution where it is better density of positions at places where the curvature is high and there is lower position density where the curve is almost straight. This algorithm uses several parameters to control the resolution of generate curve line: <see cref="AngleThreshold"/>, <see cref="MinSegmentLength"/>, <see cref="MaxSubdivisionsCount"/>.
    /// </para>
    /// </remarks>
    public enum CurveGenerationAlgorithms
    {
        /// <summary>
        /// Curve positions are generated with equal fixed number of segments.
        /// </summary>
        FixedPositionsPerSegment,

        /// <summary>
        /// Angle-based algorithm creates a better solution where it is better density of positions at places where the curvature is high and there is lower position density where the curve is almost straight.
        /// </summary>
        AngleBased,
    }

    /// <summary>
    /// This can be null until assigned, because the simpler constructors never set it.
    /// UpdatePositions treats null the same as an empty array.
    /// </summary>
    private Vector3[] _controlPoints;
    /// <summary>
    /// When weights are null, a NURBS curve falls back to a plain B-spline.
    /// </summary>
    private float[]? _weights;

    private int _positionsPerSegment = 30;
    
    /// <summary>
    /// The angle threshold is in degrees. It is used only by the AngleBased algorithm.
    /// </summary>
    private float _angleThreshold = 5;
    private float _minSegmentLength = 2;
    private int _maxSubdivisionsCount = 6;
    /// <summary>
    /// The curve scale is used only for CurveThroughPoints with FixedPositionsPerSegment.
    /// </summary>
    private float _curveScale = 0.25f;

    private CurveTypes _curveType;
    private CurveGenerationAlgorithms _generationAlgorithm;


    /// <summary>
    /// Gets or sets the curve control points.
    /// </summary>
    public Vector3[] ControlPoints
    {
        get { return _controlPoints; }
        set
        {
            // There is no equality check, and the array is kept by reference. Reassigning the same
            // array after editing its contents in place is how those edits get regenerated.
            _controlPoints = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the curve weights (values only used for NURBSCurve curves).
    /// </summary>
    public float[]? Weights
    {
        get { return _weights; }
        set
        {
            // Weights affect only NURBS curves, so other curve types skip the rebuild.
            _weights = value;
            if (_curveType == CurveTypes.NURBSCurve)
                UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the number of positions generated between each 2 control points.
    /// </summary>
    /// <remarks>Higher count will means nicer lookion curve line, but will also mean higher GPU usage.</remarks>
    public int PositionsPerSegment
    {
        get { return _positionsPerSegment; }
            set
        {
            // Every setter regenerates immediately, even for a parameter the current curve type or
            // algorithm does not use.
            if (_positionsPerSegment == value)
                return;

            _positionsPerSegment = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets an angle threshold in degrees. 
    /// <para/>
    /// This property is only used when <see cref="GenerationAlgorithm"/> is set to <see cref="CurveGenerationAlgorithms.AngleBased"/>.
    /// </summary>
    /// <remarks>
    /// The smallest angle between two segments. If this value is exceeded, new segments are added. The default value is 5 degrees.
    /// </remarks>
    public float AngleThreshold
    {
        get { return _angleThreshold; }
        set
        {
            if (_angleThreshold == value)
                return;

            _angleThreshold = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the minimal segment length in 3D world coordinate space.
    /// <para/>
    /// This property is only used when <see cref="GenerationAlgorithm"/> is set to <see cref="CurveGenerationAlgorithms.AngleBased"/>.
    /// </summary>
    /// <remarks>
    /// The length of the curve between two points. If the centerline under the curve is longer, new points are added.
    /// Setting a minimal segment leads to a smooth curve structure in strongly curved areas. The smaller the segment, the more accurate the curve structure will be.
    /// This limitation can be disabled by setting the property to 0. In this case, <see cref="AngleThreshold"/> controls the valid angle range between two segments.
    /// The default value is 2.
    /// </remarks>
    public float MinSegmentLength
    {
        get { return _minSegmentLength; }
        set
        {
            if (_minSegmentLength == value)
                return;

            _minSegmentLength = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the maximum subdivisions count of the curve.
    /// <para/>
    /// This property is only used when <see cref="GenerationAlgorithm"/> is set to <see cref="CurveGenerationAlgorithms.AngleBased"/>.
    /// </summary>
    /// <remarks>
    /// The maximum recursion level when creating curve segments. The maximum level of detail can thus be limited. The default value is 6.
    /// </remarks>
    public int MaxSubdivisionsCount
    {
        get { return _maxSubdivisionsCount; }
        set
        {
            if (_maxSubdivisionsCount == value)
                return;

            _maxSubdivisionsCount = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the curve scale that is used when creating a <see cref="CurveTypes.CurveThroughPoints"/> curve with a fixed number of positions per segment.
    /// </summary>
    public float CurveScale
    {
        get { return _curveScale; }
        set
        {
            if (_curveScale == value)
                return;

            _curveScale = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the curve type of the curve line.
    /// </summary>
    public CurveTypes CurveType
    {
        get { return _curveType; }
        set
        {
            if (_curveType == value)
                return;

            _curveType = value;
            UpdatePositions();
        }
    }

    /// <summary>
    /// Gets or sets the generation algorithm - how is the number of positions per each segements defined - a constant number or based on the angle and position will be generated more at places with high curvature of the curve.
    /// </summary>
    public CurveGenerationAlgorithms GenerationAlgorithm
    {
        get { return _generationAlgorithm; }
        set
        {
            if (_generationAlgorithm == value)
                return;

            _generationAlgorithm = value;
            UpdatePositions();
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional node name</param>
    public CurveLineNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public CurveLineNode(Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public CurveLineNode(Color3 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">line material</param>
    /// <param name="name">optional node name</param>
    public CurveLineNode(IPolyLineMaterial material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="curveType">curve type</param>
    /// <param name="controlPoints">curve control points</param>
    /// <param name="weights">curve weights</param>
    /// <param name="positionsPerSegment">number of positions that are created between each 2 consecutive control points</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public CurveLineNode(CurveTypes curveType, Vector3[] controlPoints, float[]? weights, int positionsPerSegment, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        // Fields are written directly so that the positions are computed once, after all inputs
        // are in place.
        _curveType = curveType;
        _controlPoints = controlPoints;
        _weights = weights;
        _positionsPerSegment = positionsPerSegment;

        UpdatePositions();
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="curveType">curve type</param>
    /// <param name="controlPoints">curve control points</param>
    /// <param name="positionsPerSegment">number of positions that are created between each 2 consecutive control points</param>
    /// <param name="lineColor">line color</param>
    /// <param name="lineThickness">line thickness</param>
    /// <param name="name">optional node name</param>
    public CurveLineNode(CurveTypes curveType, Vector3[] controlPoints, int positionsPerSegment, Color4 lineColor, float lineThickness, string? name = null)
        : base(lineColor, lineThickness, name)
    {
        _curveType = curveType;
        _controlPoints = controlPoints;
        _positionsPerSegment = positionsPerSegment;

        UpdatePositions();
    }

    /// <summary>
    /// Sets the control points and weights and updates the line positions.
    /// </summary>
    /// <param name="controlPoints">curve control points</param>
    /// <param name="weights">curve weights</param>
    public void SetControlPointsAndWeights(Vector3[] controlPoints, float[]? weights)
    {
        // Setting both before a single update avoids an intermediate rebuild that pairs new points
        // with old weights, whose counts may differ.
        _controlPoints = controlPoints;
        _weights = weights;

        UpdatePositions();
    }

    /// <summary>
    /// Calculates the curve points and updates the line data
    /// </summary>
    public void UpdatePositions()
    {
        // Null or empty control points remove the mesh instead of producing a zero-length line.
        if (_controlPoints == null || _controlPoints.Length == 0)
        {
            // Control points are not defined
            if (!localBoundingBox.IsUndefined) // Note that localBoundingBox will be Undefined initially
            {
                localBoundingBox = BoundingBox.Undefined; // No positions -> undefined bounding box
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            SetMesh(null, notifyChange: true, clearMeshDirtyFlag: true);
            return;
        }

        Vector3[] newPositions;

        switch (_curveType)
        {
            case CurveTypes.BezierCurve:
                if (_generationAlgorithm == CurveGenerationAlgorithms.AngleBased)
                    newPositions = BezierCurve.CreateBezierCurvePositions(
                                        _controlPoints, 
                                        angleThresholdDegrees: _angleThreshold, 
                                        minSegmentLength: _minSegmentLength, 
                                        maxSubdivisionsCount: _maxSubdivisionsCount);
                else
                    #pragma warning disable CS0618
                    newPositions = BezierCurve.CreateBezierCurvePositions(_controlPoints, _positionsPerSegment);
                #pragma warning restore CS0618
                break;

            case CurveTypes.CurveThroughPoints:
                // CurveScale is passed only in the fixed-count branch. The angle-based overload
                // does not take it.
                if (_generationAlgorithm == CurveGenerationAlgorithms.AngleBased)
                    newPositions = BezierCurve.CreateBezierCurvePositionsThroughPoints(
                                        _controlPoints, 
                                        angleThresholdDegrees: _angleThreshold, 
                                        minSegmentLength: _minSegmentLength, 
                                        maxSubdivisionsCount: _maxSubdivisionsCount);

                else
                    newPositions = BezierCurve.CreateBezierCurvePositionsThroughPoints(_controlPoints, _positionsPerSegment, this.CurveScale);
                break;

            // B-spline is the only type where Weights is never consulted.
            case CurveTypes.BSpline:
                if (_generationAlgorithm == CurveGenerationAlgorithms.AngleBased)
                    newPositions = BSpline.CreateBSplinePositions(
                                        _controlPoints, 
                                        angleThresholdDegrees: _angleThreshold, 
                                        minSegmentLength: _minSegmentLength, 
                                        maxSubdivisionsCount: _maxSubdivisionsCount);
                
                else
                    newPositions = BSpline.CreateBSplinePositions(_controlPoints, _positionsPerSegment);
                break;
            
            case CurveTypes.NURBSCurve:
                if (_generationAlgorithm == CurveGenerationAlgorithms.AngleBased)
                {
                    // Without weights, NURBS produces exactly the same positions as BSpline with
                    // the same parameters.
                    if (_weights == null)
                        newPositions = BSpline.CreateBSplinePositions(
                                            _controlPoints, 
                                            angleThresholdDegrees: _angleThreshold, 
                                            minSegmentLength: _minSegmentLength, 
                                            maxSubdivisionsCount: _maxSubdivisionsCount);

                    else
                        newPositions = BSpline.CreateNURBSCurvePositions(
                                            _controlPoints,
                                            _weights,
                                            angleThresholdDegrees: _angleThreshold,
                                            minSegmentLength: _minSegmentLength,
                                            maxSubdivisionsCount: _maxSubdivisionsCount);
                }
                else
                {
                    // This has the same weight fallback as the angle-based branch above, using
                    // PositionsPerSegment instead.
                    if (_weights == null)
                        newPositions = BSpline.CreateBSplinePositions(_controlPoints, _positionsPerSegment);
                    else
                        newPositions = BSpline.CreateNURBSCurvePositions(_controlPoints, _weights, _positionsPerSegment);
                }

                break;
            
            // For None, or any value not listed, the control points are drawn as straight
            // segments. They are copied into a new array, so the line never shares the caller's
            // array.
            default:
                newPositions = new Vector3[_controlPoints.Length];
                for (int i = 0; i < _controlPoints.Length; i++)
                    newPositions[i] = _controlPoints[i];
                break;
        }

        SetPositions(newPositions);
    }
}
