/*
 * Flips, reverses and measures 2D point lines held as Vector2 arrays, and runs collinearity and
 * point-in-triangle tests. Each flip method first finds the Y range of its input with GetYRange,
 * then mirrors every Y inside that range, so the flipped shape keeps the same vertical extent. The
 * in-place and copy variants mirror each other: the first overwrite the given arrays, the second
 * allocate new ones. For a group of arrays one range is taken over all of them, so the parts stay
 * aligned with each other after the flip.
 */
using System.Numerics;
using Telrabex.SharpEngine.Utilities;

/// <summary>
/// Utilities for flipping 2D lines
/// </summary>
internal class PolygonGeometry
{
    /// <summary>
    /// Reverses the order of <paramref name="lineVector"/> points in place
    /// </summary>
    /// <param name="lineVector">Original <see cref="Vector2"/> line </param>
    public static void ReverseInPlace(Vector2[] lineVector)
    {
        // Two indices close in from both ends and swap until they meet; with an odd length the
        // middle element is never touched.
        for (int i = 0, j = lineVector.Length - 1; i < j; i++, j--)
        {
            var tmp = lineVector[i];
            lineVector[i] = lineVector[j];
            lineVector[j] = tmp;
        }
    }

    /// <summary>
    /// Writes the source from last to first into a new array, so the input stays unchanged; an
    /// empty input gives an empty result.
    /// </summary>
    public static Vector2[] ReversedCopy(Vector2[] linePoints)
    {
        var length = linePoints.Length;

        var reversePoints = new Vector2[length];

        var j = 0;
        for (int i = length - 1; i >= 0; i--)
        {
            reversePoints[j++] = linePoints[i];
        }

        return reversePoints;
    }
    
    /// <summary>
    /// Scans every point once and keeps the smallest and largest Y seen, starting from the first
    /// point's Y.
    /// </summary>
    public static void GetYRange(Vector2[] points, out float minY, out float maxY)
    {
        // We assume that at least one point exists and all points are alive (not null)
        var length = points.Length;

        float currentY = points[0].Y;
        minY = currentY;
        maxY = currentY;
        
        for (var i = 1; i < length; i++)
        {
            currentY = points[i].Y;

            minY = currentY < minY ? currentY : minY;
            maxY = currentY > maxY ? currentY : maxY;
        }
    }
    
    /// <summary>
    /// A null group yields NaN for both bounds. Null inner arrays are skipped, and if no points are
    /// found at all the bounds stay at float.MaxValue and float.MinValue.
    /// </summary>
    public static void GetYRange(Vector2[][]? pointsGroup, out float minY, out float maxY)
    {
        if (pointsGroup == null)
        {
            minY = float.NaN;
            maxY = float.NaN; 
            return;
        }

        // Start from the extreme float values so that the first real point replaces both bounds.
        minY = float.MaxValue;
        maxY = float.MinValue;
        float currentY;
        
        var pointGroupsCount = pointsGroup.Length;

        for (var groupIndex = 0; groupIndex < pointGroupsCount; groupIndex++)
        {
            var points = pointsGroup[groupIndex];

            if (points == null)
                continue;

            var pointsCount = points.Length;

            for (var i = 0; i < pointsCount; i++)
            {
                currentY = points[i].Y;

                minY = currentY < minY ? currentY : minY;
                maxY = currentY > maxY ? currentY : maxY;
            }
        }
    }

    public static void FlipYInPlace(Vector2[] points)
    {
        if (points == null)
            return;

        GetYRange(points, out var minY, out var maxY);
        FlipYWithinRange(points, minY, maxY);
    }

    /// <summary>
    /// The range is shared by all groups, so each part is mirrored about the same axis rather than
    /// about its own range.
    /// </summary>
    public static void FlipYInPlace(Vector2[][] pointsGroup)
    {
        if (pointsGroup == null)
            return;
        
        GetYRange(pointsGroup, out var minY, out var maxY);

        var pointsGroupsLength = pointsGroup.Length;
        
        for (var i = 0; i < pointsGroupsLength; i++)
        {
            FlipYWithinRange(pointsGroup[i], minY, maxY);
        }
    }
    
    public static void FlipYWithinRange(Vector2[] points, float minY, float maxY)
    {
        if (points == null)
            return;
        
        var pointsCount = points.Length;
        // Mirroring y about the middle of [minY, maxY] gives minY + maxY - y; for minY 2, maxY 10
        // and y 3 the result is 9, and the ends 2 and 10 swap places.
        var ySum = minY + maxY;
        
        for (int i = 0; i < pointsCount; i++)
        {
            points[i] = new Vector2(points[i].X, ySum - points[i].Y);
        }
    }

    public static Vector2[]? FlippedYCopy(Vector2[]? points)
    {
        if (points == null)
            return null;

        GetYRange(points, out var minY, out var maxY);
        
        return FlipYWithinRangeCopy(points, minY, maxY);
    }
    
    public static Vector2[][]? FlippedYCopy(Vector2[][]? pointsGroup)
    {
        if (pointsGroup == null)
            return null;
        
        GetYRange(pointsGroup, out var minY, out var maxY);

        var pointsGroupsLength = pointsGroup.Length;

        var resultPointsGroup = new Vector2[pointsGroupsLength][];
        
        for (var i = 0; i < pointsGroupsLength; i++)
        {
            resultPointsGroup[i] = FlipYWithinRangeCopy(pointsGroup[i], minY, maxY);
        }

        return resultPointsGroup;
    }
    
    public static Vector2[] FlipYWithinRangeCopy(Vector2[] points, float minY, float maxY)
    {
        var pointsCount = points.Length;
        var ySum = minY + maxY;

        var resultPoints = new Vector2[pointsCount];
        
        for (int i = 0; i < pointsCount; i++)
        {
            resultPoints[i] = new Vector2(points[i].X, ySum - points[i].Y);
        }

        return resultPoints;
    }
    
    /// <summary>
    /// The point lies on segment BC only if it is collinear with B and C (zero cross product) and
    /// inside the axis-aligned box of the two ends. For B(0,0), C(4,4), P(2,2) both hold, while
    /// P(6,6) is collinear but fails the box test.
    /// </summary>
    public static bool IsPointOnSegment(Vector2 point, Vector2 lineB, Vector2 lineC)
    {
        var vectorBC = lineC - lineB;
        var vectorBP = point - lineB;
        // if cross product is zero the points are colinear

        var crossproduct = vectorBC.X * vectorBP.Y - vectorBC.Y * vectorBP.X;

        if (!MathUtils.IsZero(crossproduct))
            return false;

        float minX = float.Min(lineB.X, lineC.X);
        float maxX = float.Max(lineB.X, lineC.X);
        
        float minY = float.Min(lineB.Y, lineC.Y);
        float maxY = float.Max(lineB.Y, lineC.Y);

        return (minX <= point.X && point.X <= maxX && minY <= point.Y && point.Y <= maxY);
    }

    /// <summary>
    /// Returns the 2D cross product of (P2 - P1) and (point - P1): positive when the point is to
    /// the left of the direction P1 to P2, negative to the right, zero when collinear.
    /// </summary>
    public static float Cross(Vector2 point, Vector2 segmentP1, Vector2 segmentP2)
    {
        Vector2 ab = segmentP2 - segmentP1; // The line
        Vector2 ap = point - segmentP1;

        return ab.X * ap.Y - ab.Y * ap.X;
    }

    public static bool IsWithinBounds(Vector2 point, Vector2 segmentP1, Vector2 segmentP2)
    {
        return Math.Min(segmentP1.X, segmentP2.X) <= point.X && point.X <= Math.Max(segmentP1.X, segmentP2.X) &&
               Math.Min(segmentP1.Y, segmentP2.Y) <= point.Y && point.Y <= Math.Max(segmentP1.Y, segmentP2.Y);
    }

    /// <summary>
    /// Requires all three edge cross products to be positive, so a true result is only possible for
    /// triangles listed counterclockwise; points on an edge or near it fall below the small margin
    /// and give false.
    /// </summary>
    public static bool IsPointStrictlyInsideTriangle(in Vector2 point, in Vector2 triangleP1, in Vector2 triangleP2, in Vector2 triangleP3)
    {
        return IsPointInTriangle(in point, in triangleP1, in triangleP2, in triangleP3)
               && (Cross(point, triangleP1, triangleP2) > 0.0000001
                   && Cross(point, triangleP2, triangleP3) > 0.0000001
                   && Cross(point, triangleP3, triangleP1) > 0.0000001);
    }

    /// <summary>
    /// Solves for barycentric weights uu along P1 to P3 and vv along P1 to P2; the point is inside
    /// when both are non-negative and their sum is at most one, with small margins so points on
    /// edges count as inside. For triangle (0,0),(1,0),(0,1) and point (0.25,0.25), the dot
    /// products give invDenom 1, uu 0.25 and vv 0.25, sum 0.5, so true.
    /// </summary>
    public static bool IsPointInTriangle(in Vector2 point, in Vector2 triangleP1, in Vector2 triangleP2, in Vector2 triangleP3)
    {
        // Compute vectors
        var v0 = triangleP3 - triangleP1;
        var v1 = triangleP2 - triangleP1;
        var v2 = point - triangleP1;

        var dot00 = Vector2.Dot(v0, v0);
        var dot01 = Vector2.Dot(v0, v1);
        var dot02 = Vector2.Dot(v0, v2);
        var dot11 = Vector2.Dot(v1, v1);
        var dot12 = Vector2.Dot(v1, v2);

        // Compute barycentric coordinates
        var invDenom = 1f / (dot00 * dot11 - dot01 * dot01);
        var uu = (dot11 * dot02 - dot01 * dot12) * invDenom;
        var vv = (dot00 * dot12 - dot01 * dot02) * invDenom;

        // Check if point is in triangle
        return (uu > -0.00000001) && (vv > -0.00000001) && (uu + vv < 1.00000000001);
    }
    
    /// <summary>
    /// The expression equals twice the signed area of the triangle, so it is zero when the three
    /// points are collinear; for (0,0),(1,1),(2,2) it is 0 + 2 - 2 = 0.
    /// </summary>
    public static bool IsDegenerateTriangle(in Vector2 point, in Vector2 triangleP2, in Vector2 triangleP3)
    {
        return MathUtils.IsZero(point.X*(triangleP2.Y - triangleP3.Y)
                              + triangleP2.X*(triangleP3.Y - point.Y)
                              + triangleP3.X*(point.Y - triangleP2.Y));
    }
}
