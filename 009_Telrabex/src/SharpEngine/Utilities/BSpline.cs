using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Utilities;

public class BSpline
{
    private readonly int _curveDegree;
    private readonly Vector3[] _controlPoints;
    private readonly float[]? _weights;

    /// <summary>
    /// Gets the degree of the curve
    /// </summary>
    public int CurveDegree => _curveDegree;
    
    /// <summary>
    /// Gets the array of control point positions
    /// </summary>
    public Vector3[] ControlPoints => _controlPoints;

    /// <summary>
    /// Gets the array of control point weights
    /// </summary>
    public float[]? Weights => _weights;

    private readonly int[] _knots;
    private readonly float _maxKnot;

    private Vector4[]? _spaceControlPoints;

    private List<Vector3>? _subdividedPoints;
    private float _maxDistance;
    private float _minAngleCos3;
    private float _minStepSize;
    private float _maxStepSize;

    /// <summary>
    /// Initializes a new instance of the BSpline class using the specified control points with a default curve degree.
    /// </summary>
    /// <param name="controlPoints">An array of Vector3 values representing the control points that define the B-spline curve. Cannot be null.</param>
    public BSpline(Vector3[] controlPoints)
        : this(controlPoints, null, 3)
    {
    }

    /// <summary>
    /// Initializes a new instance of the BSpline class using the specified control points and weights.
    /// </summary>
    /// <remarks>The B-spline will use a default curve degree of 3 (cubic spline). Each control point is paired
    /// with a corresponding weight, allowing for the creation of non-uniform rational B-splines (NURBS).</remarks>
    /// <param name="controlPoints">An array of Vector3 values that define the control points of the B-spline curve. Each point determines the
    /// shape and position of the curve.</param>
    /// <param name="weights">An array of float values specifying the weight for each control point. The weights must have the same length as
    /// the controlPoints array and affect how strongly each control point influences the shape of the curve.</param>
    public BSpline(Vector3[] controlPoints, float[] weights)
        : this(controlPoints, weights, 3)
    {
    }

    /// <summary>
    /// Initializes a new instance of the BSpline class using the specified control points and curve degree.
    /// </summary>
    /// <param name="controlPoints">An array of Vector3 values that define the control points of the Bézier curve. Cannot be null.</param>
    /// <param name="curveDegree">The degree of the curve. Determines the number of control points influencing each curve segment. Must be a positive
    /// integer greater than zero.</param>
    public BSpline(Vector3[] controlPoints, int curveDegree)
        : this(controlPoints, null, curveDegree)
    {
    }

    /// <summary>
    /// BSpline or NURBS curve with specified control points, weights and curve degree.
    /// </summary>
    /// <param name="controlPoints">An array of Vector3 values that define the control points of the Bézier curve. Cannot be null.</param>
    /// <param name="weights">An array of floating-point values representing the weights associated with each control point. Must have the same length as the controlPoints array. Each weight must be a non-negative value; higher values increase the influence of
    /// the corresponding control point.</param>
    /// <param name="curveDegree">The degree of the curve. Determines the number of control points influencing each curve segment. Must be a positive
    /// integer greater than zero.</param>
    /// <exception cref="ArgumentNullException">Thrown when the control points array is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the curveDegree is less than or equal to zero.</exception>
    /// <exception cref="ArgumentException">Control points are not set or length of the controlPoints is less then curveDegree + 1.</exception>
    public BSpline(Vector3[] controlPoints, float[]? weights, int curveDegree)
    {
        if (controlPoints == null)
            throw new ArgumentNullException(nameof(controlPoints), "Control points are not set");

        if (curveDegree <= 0)
            throw new ArgumentOutOfRangeException(nameof(curveDegree), "Curve degree must be a positive integer greater than zero.");

        if (controlPoints.Length <= curveDegree)
            throw new ArgumentException($"The BSpline is defined by {curveDegree + 1} or more control points", nameof(controlPoints));

        if(weights != null && controlPoints.Length != weights.Length)
            throw new ArgumentException("Length of the controlPoints does not match the length of the weights");

        _controlPoints = controlPoints;
        _weights = weights;
        _curveDegree = curveDegree;

        _knots = CreateUniformKnotVector(controlPoints.Length, curveDegree);
        _maxKnot = Convert.ToSingle(_knots[^1]);
    }

    /// <summary>
    /// Creates an array of positions on a cubic B-spline curve that is defined by the specified control points.
    /// </summary>
    /// <param name="controlPoints">Control points of the curve.</param>
    /// <param name="positionsPerSegment">The number of positions calculated for each segment of the curve.</param>
    /// <returns>An array of positions on the curve.</returns>
    public static Vector3[] CreateBSplinePositions(Vector3[] controlPoints, int positionsPerSegment = 30)
    {
        var bSpline = new BSpline(controlPoints);
        return bSpline.CreateCurvePositions(positionsPerSegment: positionsPerSegment);
    }

    public static Vector3[] CreateBSplinePositions(Vector3[] controlPoints, float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 10)
    {
        var bSpline = new BSpline(controlPoints);
        return bSpline.CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount);
    }

    public static Vector3[] CreateNURBSCurvePositions(Vector3[] controlPoints, float[]? weights, int positionsPerSegment = 30)
    {
        var bSpline = new BSpline(controlPoints, weights);
        return bSpline.CreateNURBSCurvePositions(positionsPerSegment);
    }

    public static Vector3[] CreateNURBSCurvePositions(Vector3[] controlPoints, float[]? weights, float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 10)
    {
        var bSpline = new BSpline(controlPoints, weights);
        return bSpline.CreateNURBSCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount);
    }

    /// <summary>
    /// Creates an array of 3D positions representing points along a B-spline curve defined by the current control
    /// points.
    /// </summary>
    /// <remarks>This method may be optimized for performance on supported platforms. The number of positions
    /// generated depends on the number of control points and the value of positionsPerSegment. For smoother curves,
    /// increase the number of positions per segment, at the cost of more computation and memory usage.</remarks>
    /// <param name="positionsPerSegment">The number of position samples to calculate for each segment of the B-spline curve. Must be a positive
    /// integer. The default value is 30.</param>
    /// <returns>An array of Vector3 values, each representing a sampled position along the B-spline curve. The length of the
    /// array is equal to (number of control points - 1) multiplied by positionsPerSegment.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3[] CreateCurvePositions(int positionsPerSegment = 30)
    {
        var totalPositionsCount = (ControlPoints.Length - 1) * positionsPerSegment;
        var points = new Vector3[totalPositionsCount];

        var length = _knots.Length;
        var currentKnotIndex = 0;

        for (var pointIndex = 0; pointIndex < totalPositionsCount; pointIndex++)
        {
            var t = _maxKnot * pointIndex / (totalPositionsCount - 1);

            // To solve floating error
            if (pointIndex == totalPositionsCount - 1)
                t -= 0.001f;

            while (currentKnotIndex < length - 1 && _knots[currentKnotIndex + 1] <= t)
                currentKnotIndex++;

            points[pointIndex] = CalcVectorOnBSpline(currentKnotIndex, CurveDegree, t);
        }

        return points;
    }

    /// <summary>
    /// Creates a series of points along a B-spline curve, generating a higher number of segments in areas where the
    /// curve's direction changes significantly, as determined by the specified angle threshold.
    /// </summary>
    /// <remarks>Segments are subdivided more densely where the curve's direction changes rapidly, producing a
    /// smoother visual representation on tight corners. The actual point count may vary depending on the shape of the
    /// curve and the provided parameters.</remarks>
    /// <param name="angleThresholdDegrees">The minimum angle, in degrees, between segments before additional points are added. Must be greater than 0 and less than
    /// 180. Lower values result in more points being generated at sharper corners.</param>
    /// <param name="minSegmentLength">The minimum allowed length for a segment. Segments shorter than this value will not be subdivided. Must be
    /// greater than 0.</param>
    /// <param name="maxSubdivisionsCount">The maximum number of subdivisions to perform per segment. Defaults to 10. Increasing this value can produce
    /// smoother corners but may result in a higher number of generated points.</param>
    /// <returns>An array of Vector3 representing the generated points along the curve. The array includes points added where the
    /// curve's direction changes by at least the specified angle threshold.</returns>
    public Vector3[] CreateCurvePositions(float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 10)
    {
        return CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount, false);
    }


    /// <summary>
    /// Generates an array of 3D points representing the evaluated positions along a NURBS curve.
    /// </summary>
    /// <remarks>This method may be optimized for performance on supported platforms. The number of points
    /// generated is proportional to the number of control points on the curve and the specified
    /// positionsPerSegment. Higher values for positionsPerSegment result in a smoother curve but require more
    /// computation and memory.</remarks>
    /// <param name="positionsPerSegment">The number of evaluated points to generate for each segment of the curve. Must be a positive integer greater
    /// than zero.</param>
    /// <returns>An array of Vector3 values, each representing a point on the NURBS curve. The array length is equal to
    /// (number of control points - 1) multiplied by positionsPerSegment.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3[] CreateNURBSCurvePositions(int positionsPerSegment = 30)
    {
        if (Weights == null)
            throw new Exception("NURBS curve can only be created if the is a Weights array set");

        var totalPositionsCount = (ControlPoints.Length - 1) * positionsPerSegment;
        var points = new Vector3[totalPositionsCount];

        InitForNURBS(); // Make sure that the _spaceControlPoints are created

        var length = _knots.Length;
        var currentKnotIndex = 0;

        for (var pointIndex = 0; pointIndex < totalPositionsCount; pointIndex++)
        {
            var t = _maxKnot * pointIndex / (totalPositionsCount - 1);

            // To solve floating error
            if (pointIndex == totalPositionsCount - 1)
                t -= 0.001f;

            while (currentKnotIndex < length - 1 && _knots[currentKnotIndex + 1] <= t)
                currentKnotIndex++;

            var p = CalcVectorInSpace(currentKnotIndex, CurveDegree, t);
            points[pointIndex] = new Vector3(p.X, p.Y, p.Z) / p.W;
        }

        return points;
    }

    /// <summary>
    /// Generates a set of points representing a Non-Uniform Rational B-Spline (NURBS) curve with angle-based adaptive subdivision.
    /// </summary>
    /// <remarks>This method subdivides the NURBS curve into smaller segments where the curve's geometry (based
    /// on angle between segments) indicates that subdivision is necessary. The angleThresholdDegrees parameter controls
    /// the trade-off between segment size and the accuracy of the curve's shape. If weights are not defined for the
    /// control points, an exception will be thrown.</remarks>
    /// <param name="angleThresholdDegrees">The angle threshold (in degrees) between subdivision segments. Lower values will create smaller segments,
    /// while higher values will lead to fewer segments. Typically, a value around 1-5 degrees is suitable for most
    /// curves.</param>
    /// <param name="minSegmentLength">The minimum length for a subdivision segment. Prevents segments that are too small from being created. This
    /// value is specified in the same units as the curve (e.g., meters, pixels, etc).</param>
    /// <returns>An array of 3D points representing the subdivided NURBS curve. The points are ordered sequentially along the
    /// curve.</returns>
    /// <exception cref="Exception">Thrown if the control points used to define the NURBS curve do not have assigned weights.</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3[] CreateNURBSCurvePositions(float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 10)
    {
        if (Weights == null)
            throw new Exception("NURBS curve can only be created if the is a Weights array set");

        return CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount, true);
    }


    /// <summary>
    /// Returns the position on the B-spline for the specified parameter value along the curve.
    /// </summary>
    /// <remarks>The method uses internal knot values to map the input parameter to a position along the
    /// B-spline.</remarks>
    /// <param name="t">A value representing the parameter along the B-spline, typically in the range [0, 1], where 0 corresponds to
    /// the start of the curve and 1 corresponds to the end.</param>
    /// <returns>A Vector3 that represents the 3D position on the B-spline at the specified parameter value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3 GetPositionOnBSpline(float t)
    {
        if (t <= 0)
            return ControlPoints[0];
        if (t >= 0.9999f)
            return ControlPoints[^1];

        var length = _knots.Length;
        t *= _maxKnot;

        // Find currentKnotIndex that contains t
        var currentKnotIndex = 0;
        while (currentKnotIndex < length - 1 && _knots[currentKnotIndex + 1] <= t)
            currentKnotIndex++;

        return CalcVectorOnBSpline(currentKnotIndex, CurveDegree, t);
    }

    /// <summary>
    /// Returns the position on the NURBS curve corresponding to the specified parameter value.
    /// </summary>
    /// <remarks>The method requires that the curve has assigned weights; otherwise, an exception is thrown.
    /// The parameter t is internally scaled to match the curve's parameterization. This method is suitable for
    /// evaluating positions at arbitrary points along the curve, but does not provide tangent or derivative
    /// information.</remarks>
    /// <param name="t">The normalized parameter value at which to evaluate the curve, typically in the range [0, 1]. A value of 0
    /// corresponds to the start of the curve, and 1 corresponds to the end.</param>
    /// <returns>A Vector3 that represents the 3D position on the NURBS curve at the specified parameter value.</returns>
    /// <exception cref="Exception">Thrown if the curve does not have assigned weights.</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3 GetPositionOnNURBSCurve(float t)
    {
        if (Weights == null)
            throw new Exception("NURBS curve can only be created if the is a Weights array set");

        InitForNURBS(); // Make sure that the _spaceControlPoints are created

        if (t < 0)
            t = 0;
        else if (t > 0.9999f)
            t = 0.9999f;

        var length = _knots.Length;
        t *= _maxKnot;

        // Find currentKnotIndex that contains t
        var currentKnotIndex = 0;
        while (currentKnotIndex < length - 1 && _knots[currentKnotIndex + 1] <= t)
            currentKnotIndex++;

        var p = CalcVectorInSpace(currentKnotIndex, CurveDegree, t);
        return new Vector3(p.X, p.Y, p.Z) / p.W;
    }

    // Recursive function that calculates point on BSpline
  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private Vector3 CalcVectorOnBSpline(int index, int degreeSpan, float t)
    {
        var alpha = (t - _knots[index]) / (_knots[index + CurveDegree - degreeSpan + 1] - _knots[index]);

        Vector3 vector0, vector1;

        if (degreeSpan == 1)
        {
            vector0 = ControlPoints[index - 1];
            vector1 = ControlPoints[index];
        }
        else
        {
            vector0 = CalcVectorOnBSpline(index - 1, degreeSpan - 1, t);
            vector1 = CalcVectorOnBSpline(index, degreeSpan - 1, t);
        }

        return (1f - alpha) * vector0 + alpha * vector1;
    }

    // Recursive function that calculates point NURBS curve
    // Points are calculated in space, where the p.w is not equal to 1,
    // so after the function is called the calculated result must be divided by its p.w
    // The end result is x, y, z, and w values of the 4D point.
    // To get 3D position: new Vector3(point.X, point.Y, point.Z) / point.W;

  [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private Vector4 CalcVectorInSpace(int index, int degreeSpan, float t)
    {
        if (_spaceControlPoints == null)
            throw new InvalidOperationException("Space points not initialized. Call InitForNURBS() first.");

        var alpha = (t - _knots[index]) / (_knots[index + CurveDegree - degreeSpan + 1] - _knots[index]);

        Vector4 vector0, vector1;

        if (degreeSpan == 1)
        {
            vector0 = _spaceControlPoints[index - 1];
            vector1 = _spaceControlPoints[index];
        }
        else
        {
            vector0 = CalcVectorInSpace(index - 1, degreeSpan - 1, t);
            vector1 = CalcVectorInSpace(index, degreeSpan - 1, t);
        }

        return (1f - alpha) * vector0 + alpha * vector1;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void InitForNURBS()
    {
        // Make sure that the _spaceControlPoints are created
        if (_spaceControlPoints != null || Weights == null) // spaceControlPoints are already initialized
            return;

        _spaceControlPoints = new Vector4[ControlPoints.Length];
        for (var i = 0; i < ControlPoints.Length; i++)
        {
            var point = ControlPoints[i];
            var weight = Weights[i];

            // If point in VectorInSpace (weight) is not equal to 1
            // Multiply original coordinates with that factor
            // For easier usage in CalcVectorInSpace() function
            if (weight == 1) // Avoid multiplications and divisions
            {
                _spaceControlPoints[i] = new Vector4(point, 1);
            }
            else
            {
                _spaceControlPoints[i] = new Vector4(point * weight, weight);
            }
        }
    }

    /// <summary>
    /// Every knot vector is divided by the curveDegree + 1 knots in the beginning and the end
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] CreateUniformKnotVector(int controlPointsCount, int curveDegree)
    {
        var knotVector = controlPointsCount + curveDegree + 1;
        var knots = new int[knotVector];

        var numerator = 0;
        for (var i = 0; i < knotVector; i++)
        {
            knots[i] = numerator;
            if (i >= curveDegree && i < controlPointsCount)
                numerator++;
        }

        return knots;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private Vector3[] CreateCurvePositions(float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount, bool useNURBSCurve)
    {
        if (angleThresholdDegrees <= 0f || angleThresholdDegrees >= 180f)
            throw new ArgumentOutOfRangeException(nameof(angleThresholdDegrees), "angleThresholdDegrees must be greater than 0 and less than 180");

        if(minSegmentLength <= 0f)
            throw new ArgumentOutOfRangeException(nameof(minSegmentLength), "minSegmentLength must be greater than 0");

        if (useNURBSCurve && _weights == null)
            throw new InvalidOperationException("WaySpline is null and useNURBSCurve is true.");

        // Each knot has one curve segment, so to optimize the allocation
        // Estimation based on experience with one maxSubdivisionsCount
        _subdividedPoints = new List<Vector3>(_controlPoints.Length * 6);

        var pointStart = GetPositionOnCurve(0f, useNURBSCurve);
        var pointEnd = GetPositionOnCurve(1f, useNURBSCurve);

        _maxDistance = minSegmentLength * minSegmentLength;
        _minAngleCos3 = MathF.Cos(angleThresholdDegrees * MathF.PI / 180);
        _minStepSize = 1 / (_controlPoints.Length * 2f);
        _maxStepSize = MathF.Min(1 / MathF.Pow(2, maxSubdivisionsCount), _minStepSize);

        _subdividedPoints.Add(pointStart);
        _subdividedPoints.Add(pointEnd);

        InsertSmallerSegments(0, 1f, pointStart, pointEnd, useNURBSCurve, 1);

        return _subdividedPoints.ToArray();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private int InsertSmallerSegments(float startT, float endT, Vector3 point, Vector3 p1, bool useNURBSCurve, int newInsertIndex)
    {
        if (_subdividedPoints == null)
            throw new InvalidOperationException("BSpline has not been initialized. Call CreateCurvePositions() first.");

        var stepSize = endT - startT;

        if (stepSize < _maxStepSize)
            // If the stepSize is already very small, do no more subdivisions
            return 0;

        var middleT = (startT + endT) * 0.5f;
        var middlePoint = GetPositionOnCurve(middleT, useNURBSCurve);


        if (stepSize < _minStepSize)
        {
            // Check if the segment (point - p1) is not too small
            if ((p1 - point).LengthSquared() < _maxDistance)
                return 0;

            // Check angle between (middlePoint - point) and (middlePoint - p1)
            // This can be used, if we need a continues or smooth line between subdivided points

            var dirToMiddle = point - middlePoint;
            var dirToP1 = middlePoint - p1;

            // Evaluate 3D path and upsample the areas where the path is turning sharply (and are therefore not approximated well by a simple line).
            var lenDir = dirToMiddle.LengthSquared();
            var lenP1 = dirToP1.LengthSquared();

            if (lenDir < 1e-12f && lenP1 < 1e-12f) // Almost identical points
                return 0;

            dirToMiddle = Vector3.Normalize(dirToMiddle);
            dirToP1 = Vector3.Normalize(dirToP1);

            var dot = Vector3.Dot(dirToMiddle, dirToP1);
            if (dot > _minAngleCos3) // Do not have sufficient angle
                return 0;
        }

        // if here then continue subdivisions

        // First subdivide the start and middle
        var newCount = InsertSmallerSegments(startT, middleT, point, middlePoint, useNURBSCurve, newInsertIndex);

        _subdividedPoints.Insert(newInsertIndex + newCount, middlePoint); // Insert to the right index
        newCount++;

        // Then subdivide the middle and the end
        newCount += InsertSmallerSegments(middleT, endT, middlePoint, p1, useNURBSCurve, newInsertIndex + newCount);

        return newCount;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private Vector3 GetPositionOnCurve(float t, bool useNURBSCurve) => useNURBSCurve ? GetPositionOnNURBSCurve(t) : GetPositionOnBSpline(t);
}
