/*
 * Holds a piecewise cubic Bezier curve as one control point array in which consecutive segments
 * share an end point, so segment k uses indices 3k to 3k+3. Positions are sampled either at a
 * fixed count per segment or adaptively, where a recursive midpoint split inserts points into a
 * reused list until the chord is short, the bend is below an angle threshold or a depth limit is
 * reached. Static helpers can first build control points through given positions, with handles
 * along each point's tangent, and then sample that curve.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Utilities;

public class BezierCurve
{
    public const float DefaultCurveScale = 0.25f;

    /// <summary>
    /// Stored as passed and exposed by ControlPoints, so changes made to that array change the
    /// curve.
    /// </summary>
    private readonly Vector3[] _controlPoints;

    /// <summary>
    /// Working list reused by each adaptive CreateCurvePositions call; the three fields below are
    /// set by that call and read by Subdivide.
    /// </summary>
    private List<Vector3>? _tempPositions;
    private float _minSegmentLength2;
    /// <summary>
    /// Holds the cosine of the angle threshold; a midpoint whose neighbouring chords have a larger
    /// cosine is straight enough to stop splitting.
    /// </summary>
    private float _maxSinAngleBetweenSegments;
    private float _minPart;

    public Vector3[] ControlPoints => _controlPoints;

    public BezierCurve(Vector3[] controlPoints)
    {
        ArgumentNullException.ThrowIfNull(controlPoints);

        if (controlPoints.Length < 4)
            throw new ArgumentNullException(nameof(controlPoints), $"{nameof(controlPoints)} needs to have at least 4 positions");

        _controlPoints = controlPoints;
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3[] CreateCurvePositions(int positionsPerSegment = 30)
    {
        // for each 3 control poinst create a curve segment
        var curvePositions = new Vector3[ (int)MathF.Ceiling(((float)(ControlPoints.Length - 3) / 3)) * positionsPerSegment + 1];

        var curveIndex = 0;
        for (var i = 0; i < ControlPoints.Length - 3; i += 3)
        {
            var p0 = ControlPoints[i];
            var p1 = ControlPoints[i + 1];
            var p2 = ControlPoints[i + 2];
            var p3 = ControlPoints[i + 3];

            // Only the first segment emits t = 0, since each later segment's start equals the
            // previous segment's t = 1 sample.
            if (i == 0)
                curvePositions[curveIndex++] = GetBezierPosition(0, p0, p1, p2, p3);

            for (var j = 1; j <= positionsPerSegment; j++)
            {
                var t = (float)j / positionsPerSegment;

                curvePositions[curveIndex++] = GetBezierPosition(t, p0, p1, p2, p3);
            }
        }

        return curvePositions;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3[] CreateCurvePositions(float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 6)
    {
        if (angleThresholdDegrees <= 0 || angleThresholdDegrees >= 180)
            throw new ArgumentOutOfRangeException(nameof(angleThresholdDegrees), $"{nameof(angleThresholdDegrees)} must be in range [0, 180]. Value with angle from 3 to 10 degrees usually works the best.");

        if (minSegmentLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(minSegmentLength), $"{nameof(minSegmentLength)} must be greater then 0. Value with angle from 3 to 10 degrees usually works the best.");

        if (maxSubdivisionsCount <= 2)
            throw new ArgumentOutOfRangeException(nameof(maxSubdivisionsCount), $"{nameof(maxSubdivisionsCount)} must be greater then 2.");


        _minSegmentLength2 = minSegmentLength * minSegmentLength;
        _maxSinAngleBetweenSegments = MathF.Cos(angleThresholdDegrees * MathF.PI / 180.0f);

        // An interval is split only while its parameter length is at least this; the default 6
        // gives 1/64, so the finest spacing is 1/128 of a segment.
        _minPart = 1f / MathF.Pow(2, maxSubdivisionsCount);

        // Whole segments only; trailing control points that do not complete a segment are ignored.
        var pointCount = (ControlPoints.Length - 1) / 3;
        var curvePositions = new List<Vector3>(pointCount * 4);

        if (_tempPositions == null)
            _tempPositions = new List<Vector3>(20);
        
        // Added once: segment 0 then gets its end point appended and midpoints inserted from index
        // 1, between the two, while later segments start from an empty list and insert from index
        // 0, before their end point.
        var p0 = GetBezierPosition(0, 0f);
        _tempPositions.Add(p0);
        for (var curveIndex = 0; curveIndex < pointCount; curveIndex++)
        {
            // Passed as the insertion index into _tempPositions.
            var startLevel = (curveIndex == 0 ? 1 : 0);

            Subdivide(curveIndex, startLevel);

            curvePositions.AddRange(_tempPositions);
            _tempPositions.Clear();
        }

        return curvePositions.ToArray();
    }

    public Vector3 GetPositionOnCurve(float t)
    {
        if (t < 0f)
            return ControlPoints[0];

        // Larger t returns the last control point, which also keeps the segment index below the
        // segment count.
        if (t > 0.9999)
            return ControlPoints[^1];

        // The segment count uses integer division before multiplying by t; with 7 control points,
        // 2 segments and t = 0.6 give 1.2, so segment 1 at index 3 with local t 0.2.
        float segmentInfo = (ControlPoints.Length - 1) / 3 * t;

        var i = Convert.ToInt32(MathF.Truncate(segmentInfo)) * 3; // find the index of first control point

        var p0 = ControlPoints[i];
        var p1 = ControlPoints[i + 1];
        var p2 = ControlPoints[i + 2];
        var p3 = ControlPoints[i + 3];

        t = segmentInfo - MathF.Truncate(segmentInfo);

        return GetBezierPosition(t, p0, p1, p2, p3);
    }
    

    public static BezierCurve CreateBezierCurveThroughPoints(Vector3[] curvePositions, float curveScale = DefaultCurveScale)
    {
        if (curvePositions == null)
            throw new ArgumentNullException(nameof(curvePositions));

        if (curvePositions.Length < 2)
            throw new ArgumentNullException(nameof(curvePositions), $"{nameof(curvePositions)} needs to contain at least 2 curve positions (current array contains {curvePositions.Length} curve position).");

        var controlPoints = CreateControlPoints(curvePositions, curveScale);

        return new BezierCurve(controlPoints);
    }
    
    public static Vector3[] CreateBezierCurvePositions(Vector3[] controlPoints, int positionsPerSegment = 30)
    {
        var bezierCurve = new BezierCurve(controlPoints);

        return bezierCurve.CreateCurvePositions(positionsPerSegment);
    }

    public static Vector3[] CreateBezierCurvePositions(Vector3[] controlPoints, float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 6)
    {
        var bezierCurve = new BezierCurve(controlPoints);

        return bezierCurve.CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount);
    }

    public static Vector3[] CreateBezierCurvePositionsThroughPoints(Vector3[] curvePositions, int positionsPerSegment = 30, float curveScale = DefaultCurveScale)
    {
        var curve = CreateBezierCurveThroughPoints(curvePositions, curveScale);

        return curve.CreateCurvePositions(positionsPerSegment);
    }

    public static Vector3[] CreateBezierCurvePositionsThroughPoints(Vector3[] curvePositions, float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 6)
    {
        var curve = CreateBezierCurveThroughPoints(curvePositions, DefaultCurveScale);

        return curve.CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount);
    }

    public static Vector3[] CreateBezierCurvePositionsThroughPoints(Vector3[] curvePositions, float curveScale, float angleThresholdDegrees, float minSegmentLength, int maxSubdivisionsCount = 6)
    {
        var curve = CreateBezierCurveThroughPoints(curvePositions, curveScale);

        return curve.CreateCurvePositions(angleThresholdDegrees, minSegmentLength, maxSubdivisionsCount);
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Vector3[] CreateControlPoints(Vector3[] curvePositions, float curveScale)
    {
        var pointCount = curvePositions.Length;

        // For n positions this is 3n - 2 entries, n - 1 segments; 3 positions give 7 control
        // points.
        var controlPoints = new Vector3[2 + (pointCount - 2) * 3 + 2]; // The first 2 points + (pointCount - 2) * 3-> 1 point + 2 control points +  1 point + 2 control points +  1 point + 2 control points + .... + 2 points

        var index = 0;
        for (var i = 0; i < pointCount; i++)
        {
            if (i == 0)
            {
                var p0 = curvePositions[0];
                var p1 = curvePositions[1];

                var yTangent = p1 - p0;

                // The first handle lies on the chord to the next position, curveScale of its
                // length along.
                var p0Handler = p0 + curveScale * yTangent; // point that defines control point for curve between p0 and p1

                controlPoints[index++] = p0;
                controlPoints[index++] = p0Handler;
            }
            else if (i == pointCount - 1)
            {
                var p0 = curvePositions[i - 1];
                var p1 = curvePositions[i];

                var yTangent = p1 - p0;

                var p1Handler = p1 - curveScale * yTangent; // point that defines control point for curve between p0 and p1

                controlPoints[index++] = p1Handler;
                controlPoints[index++] = p1;
            }
            else
            {
                // Both handles lie on one line through p1 along the direction from the previous to
                // the next position, so the curve keeps its direction through p1; each handle's
                // distance is curveScale times the chord on its own side.
                var p0 = curvePositions[i - 1];
                var p1 = curvePositions[i];
                var p2 = curvePositions[i + 1];

                var yTangent = p2 == p0 ? Vector3.Zero : Vector3.Normalize(p2 - p0); // when the curve returns to p0, p1 is a turning point without a tangent

                // Scale the control points relative to the curve length
                var p1Handler = p1 - curveScale * yTangent * (p1 - p0).Length(); // point that defines control point for curve between p0 and p1
                var p2Handler = p1 + curveScale * yTangent * (p2 - p1).Length();    // point that defines control point for curve between p1 and p2

                controlPoints[index++] = p1Handler;
                controlPoints[index++] = p1;
                controlPoints[index++] = p2Handler;
            }
        }

        return controlPoints;
    }

    private Vector3 GetBezierPosition(int segmentIndex, float t)
    {
        var i = segmentIndex * 3; // find the index of first control point

        var p0 = _controlPoints[i];
        var p1 = _controlPoints[i + 1];
        var p2 = _controlPoints[i + 2];
        var p3 = _controlPoints[i + 3];

        return GetBezierPosition(t, p0, p1, p2, p3);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private Vector3 GetBezierPosition(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        // Evaluates (1-t)^3 p0 + 3(1-t)^2 t p1 + 3(1-t) t^2 p2 + t^3 p3; t3 holds t squared and
        // factor3 is t cubed.
        var ti = (1f - t);
        var t3 = t * t;

        var ti2 = ti * ti;
        var ti3 = ti2 * ti;

        var factor1 = 3f * ti2 * t;
        var factor2 = 3f * ti * t3;
        var factor3 = t3 * t;

        return ti3 * p0 + factor1 * p1 + factor2 * p2 + factor3 * p3;
    }

    private void Subdivide(int segmentIndex, int level)
    {
        // Adds the segment's t = 1 end to _tempPositions, then splits the full range [0, 1] using
        // the positions at both ends.
        var p1 = GetBezierPosition(segmentIndex, 0f);

        var p2 = GetBezierPosition(segmentIndex, 1f);
        _tempPositions!.Add(p2); 

        Subdivide(segmentIndex, 0f, 1f, p1, p2, level);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private int Subdivide(int segmentIndex, float uA, float uB, Vector3 a, Vector3 b, int subdivisionPositionsInsertIndex)
    {
        // Returns how many positions were inserted, which the caller uses to shift later
        // insertions so the list stays ordered by parameter.
        var partSize = (uB - uA);

        // avoid deep recursion
        if (partSize < _minPart)
            return 0;

        var u = (uA + uB) * 0.5f;
        var c = GetBezierPosition(segmentIndex, u);

        // Intervals of length 1 and 0.5 are always split, so each segment gets at least the points
        // at u = 0.25, 0.5 and 0.75 before these stopping tests apply.
        if (partSize < 0.5f)
        {
            // check the distance and pass only if it is big enough
            if (Vector3.DistanceSquared(a, b) < _minSegmentLength2)
                return 0;


            var lastSegment = a - c;
            var nextSegment = c - b;

            if (lastSegment.LengthSquared() < 1e-12f && nextSegment.LengthSquared() < 1e-12f)
                return 0;

            var cosAngle = CosAngleBetweenLines(lastSegment, nextSegment);

            // Both vectors point backwards along the curve, so their angle equals the bend at c; a
            // cosine above the threshold cosine means a smaller bend and the split stops.
            if (cosAngle > _maxSinAngleBetweenSegments)
                return 0;
        }

        // Left half first, then c right after its insertions, then the right half after c; with
        // insert index 1 and 2 points from the left, c goes to index 3 and the right half begins
        // at 4.
        var ret = Subdivide(segmentIndex, uA, u, a, c, subdivisionPositionsInsertIndex);

        _tempPositions!.Insert(subdivisionPositionsInsertIndex + ret, c);
        ret++;

        ret += Subdivide(segmentIndex, u, uB, c, b, subdivisionPositionsInsertIndex + ret);

        return ret;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static float CosAngleBetweenLines(Vector3 line1, Vector3 line2)
    {
        var dot = line1.X * line2.X + line1.Y * line2.Y + line1.Z * line2.Z;
        var len1 = MathF.Sqrt(line1.X * line1.X + line1.Y * line1.Y + line1.Z * line1.Z);
        var len2 = MathF.Sqrt(line2.X * line2.X + line2.Y * line2.Y + line2.Z * line2.Z);

        // Zero or NaN lengths give 0, the cosine of a right angle, which stops a split only when
        // the threshold exceeds 90 degrees.
        if (!(len1 > 0) || !(len2 > 0))
            return 0;

        return dot / (len1 * len2);
    }
}
