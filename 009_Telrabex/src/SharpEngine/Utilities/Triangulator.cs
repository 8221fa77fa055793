using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Triangulator can convert simple polygons to triangle indices (note that this class cannot create triangles for polygons with self-intersecting edges)
/// </summary>
public class Triangulator
{
    private PolygonAnalyzer? _polygonAnalyzer;

    private bool _isPolygonChanged;
    private Vector2[]? _points;
    private int[]? _polygonIndices;

    private List<PolygonGroup>? _polygons;

    private bool _isYAxisUp;

    /// <summary>
    /// Gets a value indicating whether the polygon is closed shape
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public bool IsClosed
    {
        get
        {
            CheckAnalyzer(nameof(IsClosed));
            return _polygonAnalyzer.IsClosed;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the polygon vertices are ordered in clockwise order
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public bool IsClockwise
    {
        get
        {
            CheckAnalyzer(nameof(IsClockwise));
            return _polygonAnalyzer.IsClockwise;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the polygon is convex
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public bool IsPolygonConvex
    {
        get
        {
            CheckAnalyzer(nameof(IsPolygonConvex));
            return _polygonAnalyzer.IsPolygonConvex;
        }
    }

    /// <summary>
    /// Gets a value indicating the area of the polygon (if this is a closed shape and Y-axis is pointing up).
    /// </summary>
    public float PolygonArea
    {
        get
        {
            CheckAnalyzer(nameof(PolygonArea));
            return _polygonAnalyzer.PolygonArea;
        }
    }

    /// <summary>
    /// Returns the polygon points.
    /// </summary>
    /// <returns>Point array</returns>
    public Vector2[]? GetPositions()
    {
        return _points;
    }


    /// <summary>
    /// Gets a value indicating whether the polygon uses Y-axis as screen coords (Y is pointing up)
    /// </summary>
    public bool IsYAxisUp
    {
        get => _isYAxisUp;
        private set => _isYAxisUp = value;
    }

    /// <summary>
    /// Gets a value indicating whether the polygon points in the opposite direction than it was specified in the constructor.
    /// </summary>
    public bool IsPolygonPositionsOrderReversed { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether holes are ordered by X property before punching them into the polygon.
    /// <para>
    /// <b>Note:</b> this property is only relevant when the Triangulate is executed and holes are specified to be punched into the polygon.
    /// </para>
    /// </summary>
    public bool OrderHolesByXPosition { get; set; } = true;

    /// <summary>
    /// Gets a value indicating whether the Triangulate method could not find the polygon ears (it could not create correct triangles from the specified positions).
    /// </summary>
    public bool FailedToFindPolygonEars { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Triangulator"/> class with the specified polygon points.
    /// <para>
    /// Call AddHole to punch holes into the polygon.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    public Triangulator(Vector2[] points)
        : this(points, true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Triangulator"/> class with the specified polygon points.
    /// <para>
    /// Call AddHole to punch holes into the polygon.
    /// </para>
    /// </summary>
    /// <param name="points">polygon point array</param>
    /// <param name="isYAxisUp">true if y is pointing up; if y is pointing down then false</param>
    /// <exception cref="ArgumentNullException"></exception>
    public Triangulator(Vector2[] points, bool isYAxisUp)
    {
        _points = points;

        _polygonAnalyzer = new PolygonAnalyzer(points, isYAxisUp);
        _isPolygonChanged = false;

        IsYAxisUp = isYAxisUp;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Triangulator"/> class with the specified polygon points and polygon indices.
    /// </summary>
    /// <param name="points">array of points that contain the polygon</param>
    /// <param name="polygonIndices">array of polygon indices</param>
    /// <param name="isYAxisUp">true if y is pointing up (this is the default); if y is pointing down then false</param>
    /// <exception cref="ArgumentNullException"></exception>
    public Triangulator(Vector2[] points, int[] polygonIndices, bool isYAxisUp = true)
    {
        _points = points;
        _polygonIndices = polygonIndices;

        _polygonAnalyzer = new PolygonAnalyzer(points, polygonIndices, isYAxisUp);
        _isPolygonChanged = false;

        IsYAxisUp = isYAxisUp;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Triangulator(IList<Vector2[]> polygons, bool isYAxisUp = true, bool optimizePositions = true)
    {
        IsYAxisUp = isYAxisUp;

        var polygonAnalyzers = new List<PolygonAnalyzer>(polygons.Count);

        float maxArea = float.MinValue;
        bool isOuterPolygonClockWise = false;

        int clockWiseCount = 0;
        int counterClockWiseCount = 0;

        for (int i = 0; i < polygons.Count; i++)
        {
            var points = polygons[i];
            if (points == null || points.Length < 3)
                continue;

            var polygonAnalyzer = new PolygonAnalyzer(points, optimizePositions, isYAxisUp);
            polygonAnalyzers.Add(polygonAnalyzer);
            
            float area = MathF.Abs(polygonAnalyzer.PolygonArea); // use absolute value to find the bigger one (in case of holes which are negative)
            if (area > maxArea)
            {
                maxArea = area;
                isOuterPolygonClockWise = polygonAnalyzer.IsClockwise;
            }

            if(polygonAnalyzer.IsClockwise)
                clockWiseCount++;
            else
                counterClockWiseCount++;

        }

        int polygonsCount = clockWiseCount;
        _polygons = new List<PolygonGroup>(polygonsCount);

        for (int i = 0; i < polygonAnalyzers.Count; i++)
        {
            var polygonAnalyzer = polygonAnalyzers[i];

            if (polygonAnalyzer.IsClockwise != isOuterPolygonClockWise) // this is not outer polygon
                continue;

            var newPolygons = new PolygonGroup(polygonAnalyzer);
            _polygons.Add(newPolygons);
        }

        // Find holes and add them to the polygon that contains them
        
        var holeIndices = new List<int>();

        for (int i = 0; i < polygonAnalyzers.Count; i++)
        {
            var polygonAnalyzer = polygonAnalyzers[i];

            if (polygonAnalyzer.IsClockwise == isOuterPolygonClockWise) // this is outer polygon
                continue;


            var holeBoundingBoxMin = polygonAnalyzer.BoundingBoxMin;
            var holeBboundingBoxMax = polygonAnalyzer.BoundingBoxMax;

            // Check all possible polygons and check if this hole is maybe inside the boundingBox of the other polygon
            for (int polygonIndex = 0; polygonIndex < _polygons.Count; polygonIndex++)
            {
                var boundingBoxMin = _polygons[polygonIndex].BoundsMin;
                var boundingBoxMax = _polygons[polygonIndex].BoundsMax;

                if (boundingBoxMin.X > holeBboundingBoxMax.X // hole is to the left
                    || boundingBoxMax.X < holeBoundingBoxMin.X // hole is to the right
                    || boundingBoxMin.Y > holeBboundingBoxMax.Y // hole is to the top
                    || boundingBoxMax.Y < holeBoundingBoxMin.Y) // hole is to the bottom
                    continue;

                holeIndices.Add(polygonIndex);
            }



            if (holeIndices.Count == 1)
            {
                int polygonIndex = holeIndices[0];
                _polygons[polygonIndex].Holes.Add(polygonAnalyzer); // this will probably be the most used option
            }
            else if (holeIndices.Count > 1) // we need to check if hole is really inside one of the polygon
            {
                var holeFirstPosition = polygonAnalyzer.FirstVertex.Point;

                bool isPointIncluded = false;
                foreach (var holePolygonIndex in holeIndices)
                {
                    isPointIncluded = _polygons[holePolygonIndex].Analyzer.IsPointInsidePolygon(holeFirstPosition);
                    if (isPointIncluded)
                    {
                        _polygons[holePolygonIndex].Holes.Add(polygonAnalyzer);
                        break;
                    }
                }

                if(!isPointIncluded)
                    holeIndices.Clear();
            }

            if (holeIndices.Count == 0) // this will only happen if we failed to find the parent polygon for the current hole
            {
                // create a new polygon and add it to _polygons - this will probably be the right parent for this hole
                var reversedPolygonAnalyzer = polygonAnalyzer.CreateReversedPolygonAnalyzer();
                var newPolygons = new PolygonGroup(reversedPolygonAnalyzer);
                _polygons.Add(newPolygons);
            }

            holeIndices.Clear();
        }
    }

    /// <summary>
    /// Converts polygon points to triangle point indices.
    /// </summary>
    /// <param name="points">Point array</param> 
    public static List<int> Triangulate(Vector2[] points)
    {
        var triangulator = new Triangulator(points);
        return triangulator.CreateTriangleIndices();
    }

    /// <summary>
    /// Triangulate is a static method that can be used to transform a polygon specified with polygons point arrays to triangles that are added to positions and triangleIndices.
    /// <para>
    /// The outer polygon is the polygon with the biggest area. This polygon can contain holes.
    /// When holes are included then they are written in the opposite direction than the outer polygon.
    /// </para>
    ///<para>
    /// The holes can (but does not have to) be specified with Exactly the same (or very close) values as the points of the outer polygon. Vertices are joined by finding the minimum possible distance.
    /// </para>
    /// </summary>
    /// <param name="polygons">Point arrays that specify a polygon (outer polygon and holes)</param>
    /// <param name="positions">List point points to which new generated points are added</param>
    /// <param name="triangleIndices">List triangle indices to which new generated triangle indices are added</param>
    public static void Triangulate(Vector2[][] polygons, out List<Vector2> positions, out List<int> triangleIndices)
    {
        var triangulator = new Triangulator(polygons);
        triangulator.Triangulate(out positions, out triangleIndices);
    }

    /// <summary>
    /// Triangulate is a static method that can be used to transform a polygon specified with polygons point arrays to triangles that are added to positions and triangleIndices.
    /// </summary>
    /// <param name="positions">List point points to which new generated points are added</param>
    /// <param name="triangleIndices">List triangle indices to which new generated triangle indices are added</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Triangulate(out List<Vector2> positions, out List<int> triangleIndices)
    {
        if (_polygons == null)
        {
            // If there are no other polygons with holes than just analyze the main polygon
            // This will only happen if this class was constructed with a single polygon (without AddHole)
            triangleIndices = CreateTriangleIndices();
            positions = _points!.ToList();
            return;
        }


        // 1) First calculate how many points are needed and then create a single positions and triangleIndices array
        int totalPointsCount = 0;
        int totalTriangleIndices = 0;

        for (int i = 0; i < _polygons.Count; i++)
        {
            int polygonPointsCount = _polygons[i].Analyzer.PointsCount;

            for (int j = 0; j < _polygons[i].Holes.Count; j++)
            {
                var holePolygonAnalyzer = _polygons[i].Holes[j];

                if (holePolygonAnalyzer != null)
                    polygonPointsCount += holePolygonAnalyzer.PointsCount + 2;
            }

            totalPointsCount += polygonPointsCount;
        
            totalTriangleIndices += (polygonPointsCount - 2); // number of triangles is (number of points - 2)
        }

        positions = new List<Vector2>(totalPointsCount);
        triangleIndices = new List<int>(totalTriangleIndices * 3); // each triangle needs 3 values in array

        // PUNCH HOLES into polygons and ADD THE POINTS TO POSITIONS COLLECTION

        var holesToPunch = new List<PolygonAnalyzer>();
        for (var polygonIndex = 0; polygonIndex < _polygons.Count; polygonIndex++)
        {
            var polygonData = _polygons[polygonIndex];
            var polygonAnalyzer = polygonData.Analyzer;
            

            // PUNCH HOLES - combine the main polygon and its holes into a single closed shape
            if (polygonData.Holes.Count > 0)
            {
                List<PolygonAnalyzer> holes;
                if (OrderHolesByXPosition)
                    holes = polygonData.Holes.OrderBy(p => p == null ? 0f : (p.BoundingBoxMin.X + p.BoundingBoxMax.X)).ToList();
                else
                    holes = polygonData.Holes;

                PunchHoles(polygonAnalyzer, holes, holesToPunch);

                // after punch holes we need to analyze the combined polygon again
                polygonAnalyzer.Analyze();
            }

            int startPointIndex = positions.Count;

            if (polygonAnalyzer.IsPolygonConvex)
            {
                // If the polygon is convex, then we can triangulate it very quickly
                Triangulate(polygonAnalyzer.FirstVertex, polygonAnalyzer, triangleIndices, startPointIndex, polygonAnalyzer.IsClockwise);
                FailedToFindPolygonEars = false;
            }
            else
            {
                // First try the default way with all the polygon's positions
                bool earsFound = Triangulate(polygonAnalyzer, triangleIndices, startPointIndex, polygonAnalyzer.IsClockwise, true);
                FailedToFindPolygonEars = !earsFound;
            }


            foreach(var position in polygonAnalyzer.OriginalPoints!)
                positions.Add(position);


            if (holesToPunch.Count > 0)
            {
                // Create a new PolygonGroup for the holes that could not be punched into the polygon
                
                foreach (var holeToPunch in holesToPunch)
                {
                    var newPolygons = new PolygonGroup(holeToPunch);
                    _polygons.Add(newPolygons);
                }

                holesToPunch.Clear();
            }
        }
    }

    /// <summary>
    /// Adds a hole points to the original polygon points.
    /// <para>
    /// Note: the direction of the specified polygon point array is reversed if it has the same direction as the polygon - this is because holes must be specified in the opposite direction.
    /// </para>
    /// </summary>
    /// <param name="points">polygon points - should be oriented in the opposite direction than the polygon</param>
    /// <returns>True if specified polygon points direction was not reversed.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool AddHole(Vector2[] points)
    {
        if (_polygonIndices != null)
            throw new InvalidOperationException("AddHole method is only supported for shapes that were defined by positions array.");


        CheckAnalyzer();


        var holeAnalyzer = new PolygonAnalyzer(points, IsYAxisUp);

        bool wasReversed = false;

        // If polygon and hole are both in the same direction, then reverse the direction of the hole        
        if (holeAnalyzer.IsClockwise == _polygonAnalyzer.IsClockwise)
        {
            var reversedPoints = PolygonGeometry.ReversedCopy(points);
            holeAnalyzer = new PolygonAnalyzer(reversedPoints!, IsYAxisUp);
            wasReversed = true;
        }


        if (_polygons == null)
        {
            // If AddHole is called for the first time, then create _polygons and add current points as _polygons[0].Analyzer
            // So this way the inner holes are directly added to new _polygons class
            _polygons = new List<PolygonGroup>();
            var newPolygons = new PolygonGroup(_polygonAnalyzer);
            _polygons.Add(newPolygons);
        }

        _polygons[0].Holes.Add(holeAnalyzer);

        return !wasReversed;
    }
    
    /// <summary>
    /// Converts polygon points to triangle point indices.
    /// </summary>
    /// <returns>List ints that represend points indices of a created triangle</returns> 
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public List<int> CreateTriangleIndices()
    {
        if (_polygons != null && _polygons.Count > 0)
            throw new InvalidOperationException("Cannot use CreateTriangleIndices because there are already some polygons specified with AddHole method or some positions that include holes and are specified with Triangulate class constructor.\nCall Triangulate() method to get the triangle indices.");


        CheckAnalyzer();

        var indices = new List<int>((_polygonAnalyzer.PointsCount - 2) * 3); // PointsCount - 2 = Number of Resulting Triangles; Multiply by 3 for the triangle indices - 3 vertices per triangle


        if (_polygonAnalyzer.IsPolygonConvex)
        {
            // If the polygon is convex, then we can triangulate it very quickly
            Triangulate(_polygonAnalyzer.FirstVertex, _polygonAnalyzer, indices, 0, !IsYAxisUp);
            FailedToFindPolygonEars = false;
        }
        else
        {
            bool earsFound = Triangulate(_polygonAnalyzer, indices, 0, !IsYAxisUp, false);
            FailedToFindPolygonEars = !earsFound;
        }

        _isPolygonChanged = true;

        return indices;
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void PunchHoles(PolygonAnalyzer outerPolygonAnalyzer, List<PolygonAnalyzer> holes, List<PolygonAnalyzer> holePolygonToPunchIntoList)
    {
        var allAnalyzers = new List<PolygonAnalyzer>(holes.Count + 1);

        allAnalyzers.Add(outerPolygonAnalyzer);
        allAnalyzers.AddRange(holes);

        for (var holeIndex = 0; holeIndex < holes.Count; holeIndex++)
        {
            var holePolygonAnalyzer = holes[holeIndex];
            if (holePolygonAnalyzer == null) // if polygon is null, then this is already reused - joined with another polygon
                break;

            if (FindClosestFistAndSecondVertex(holeIndex + 1, allAnalyzers, out PolygonVertex? holePunchIntoVertex, out PolygonVertex? holeFontInPunchedIntoVertex, out int punchIntoPolygonIndex)
                && holePunchIntoVertex != null && holeFontInPunchedIntoVertex != null)
            {
                var punchIntoVertices = allAnalyzers[punchIntoPolygonIndex];

                punchIntoVertices?.AddBridge(holeFontInPunchedIntoVertex, holePunchIntoVertex); // update vertices to include
            }
            else
            {
                // if we could not find closest point in the remaining polygons than just add remaining holes to answer without changes
                holePolygonToPunchIntoList?.Add(holePolygonAnalyzer);
            }

            // hole point array is reused in joined polygon so we need to mark it for removal
            holes[holeIndex] = null!;
            allAnalyzers[holeIndex + 1] = null!;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private bool FindClosestFistAndSecondVertex(int mergableIndex, List<PolygonAnalyzer> polygonList, out PolygonVertex? bestPolygonVertex, out PolygonVertex? bestHolePolygonVertex, out int polygonIndex)
    {
        var holePolygon = polygonList[mergableIndex];
        if (holePolygon == null) // this should never happen
        {
            bestPolygonVertex = null;
            bestHolePolygonVertex = null;
            polygonIndex = -1;
            return false;
        }

        // find the bestPolygonVertex and check if we can join it to first or second vertex in the hole polygon
        bestPolygonVertex = FindBestPolygonVertexToJoinWithHole(holePolygon);

        FindBestPair(bestPolygonVertex, polygonList, mergableIndex, out polygonIndex, out var bestSecondVertex, out var bestPoint, out var isBestPointInFirstVertex);

        if (polygonIndex == -1 || bestSecondVertex == null) // no joinable vertices found
        {
            bestPolygonVertex = null;
            bestHolePolygonVertex = null;
            polygonIndex = -1;

            return false;
        }

        if (isBestPointInFirstVertex)
        {
            // the closest edge point is a vertex, so join directly to it
            bestHolePolygonVertex = bestSecondVertex;
        }
        else
        {
            var polygonPosition = bestPolygonVertex.Point;

            // This is the problematic case
            var linkedPolygonPositions = new List<Tuple<int, PolygonVertex>>();

            var bestPolygonPosition = polygonPosition;
            var bestSecondVertexPosition = bestSecondVertex.Point;
            var bestPointPosition = bestPoint;

            for (int i = 0; i < polygonList.Count; i++)
            {
                var polygonAnalyzer = polygonList[i];
                if (polygonAnalyzer == null)
                    continue;

                foreach (var vertex in polygonAnalyzer.GetEnumerator())
                {
                    var otherPolygonPosition = vertex.Point;

                    if (MathUtils.IsSame(otherPolygonPosition, bestPolygonPosition))
                        continue;

                    if (MathUtils.IsSame(otherPolygonPosition, bestSecondVertexPosition))
                        continue;

                    if (PolygonGeometry.IsPointInTriangle(otherPolygonPosition, bestPolygonPosition, bestSecondVertexPosition, bestPointPosition))
                        linkedPolygonPositions.Add(new Tuple<int, PolygonVertex>(i, vertex));
                }
            }

            if (linkedPolygonPositions.Count == 0)
            {
                bestHolePolygonVertex = bestSecondVertex;
            }
            else
            {
                // There are some points that are inside triangle bestPolygonPosition -- bestSecondVertexPosition -- bestPosition
                // Now find the point with the least distance
                var bestDistance = float.MaxValue;
                int bestFoundPointIndex = -1;

                for (int i = 0; i < linkedPolygonPositions.Count; i++)
                {
                    var isCloser = false;
                    float distance;

                    // Use length squared for better performance
                    distance = Vector2.DistanceSquared(linkedPolygonPositions[i].Item2.Point, bestPolygonPosition);
                    isCloser = distance < bestDistance;

                    if (isCloser)
                    {
                        bestDistance = distance;
                        bestFoundPointIndex = i;
                    }
                }

                bestHolePolygonVertex = linkedPolygonPositions[bestFoundPointIndex].Item2;
                polygonIndex = linkedPolygonPositions[bestFoundPointIndex].Item1;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private PolygonVertex FindBestPolygonVertexToJoinWithHole(PolygonAnalyzer holePolygonAnalyzer)
    {
        // find the hole vertex with the max X
        float bestHoleMaxX = float.MinValue;

        PolygonVertex? bestHolePolygonVertex = null;

        foreach (var holePolygonVertex in holePolygonAnalyzer.GetEnumerator())
        {
            // Find vertex with the bigger x coordinate
            if (holePolygonVertex.Point.X > bestHoleMaxX)
            {
                bestHoleMaxX = holePolygonVertex.Point.X;
                bestHolePolygonVertex = holePolygonVertex;
            }
        }


        if (bestHolePolygonVertex == null) // just for sure
            bestHolePolygonVertex = holePolygonAnalyzer.FirstVertex;

        return bestHolePolygonVertex;
    }


    // for a given holePolygonVertex, find on its right side a vertex with the least distance from this vertex
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void FindBestPair(PolygonVertex holePolygonVertex, List<PolygonAnalyzer> polygonList, int polygonToSkip, out int polygonIndex, out PolygonVertex? bestSecondVertex, out Vector2 bestPoint, out bool isBestPointInFirstVertex)
    {
        var point = holePolygonVertex.Point;

        var holePointX = point.X;
        var holePointY = point.Y;

        var bestDistance = float.MaxValue;
        bestSecondVertex = null;
        polygonIndex = -1;

        bestPoint = point; // by default set bestPoint to the same point that is specified as a parameter - this is done just in case we cannot find the edge
        isBestPointInFirstVertex = false;

        for (var i = 0; i < polygonList.Count; i++)
        {
            if (i == polygonToSkip)
                continue;

            var polygonAnalyzer = polygonList[i];
            if (polygonAnalyzer == null) // polygon is reused (meged into another polygon), so it is null here
                continue;

            foreach (var polygonVertex in polygonAnalyzer.GetEnumerator())
            {
                // Check if the start point of the edge is to the left ot the testPoint
                var vertexPosition = polygonVertex.Point;
                var nextVertexPosition = polygonVertex.Next.Point;

                if (holePointX > vertexPosition.X && holePointX > nextVertexPosition.X)
                    continue;

                // Check if the Y is between this point and the first vertex 
                var minY = MathF.Min(vertexPosition.Y, nextVertexPosition.Y);
                var maxY = MathF.Max(vertexPosition.Y, nextVertexPosition.Y);

                if (holePointY < minY || holePointY > maxY)
                    continue;

                var yDelta = nextVertexPosition.Y - vertexPosition.Y;

                var weight = (holePointY - vertexPosition.Y) / yDelta;
                var xIntersectPoint = vertexPosition.X + weight * (nextVertexPosition.X - vertexPosition.X);

                var distance = (xIntersectPoint - holePointX); // check if > 0 just for sure

                if (distance < 0 || !(distance < bestDistance))
                    continue;

                bestDistance = distance;

                if (MathUtils.IsZero(weight)) // first vertex is the closest edge point
                {
                    bestSecondVertex = polygonVertex;
                    isBestPointInFirstVertex = true;
                }
                else if (MathUtils.IsOne(weight)) // this should be a very rare occurrence - only when the first point in a polygon has two different neighbour points - for example a a shape has a cross in the center (exactly in the center of the bounding box)
                {
                    bestSecondVertex = polygonVertex.Next;
                    isBestPointInFirstVertex = true;
                }
                else
                {
                    // vertex.X and m_vertNext.X should be the same but are slightly off
                    bestSecondVertex = nextVertexPosition.X > vertexPosition.X ? polygonVertex.Next : polygonVertex;
                    isBestPointInFirstVertex = false;
                }

                polygonIndex = i;
                bestPoint = new Vector2(xIntersectPoint, holePointY);
            }
        }
    }


    [MemberNotNull(nameof(_polygonAnalyzer))]
    private void CheckAnalyzer(string parameter)
    {
        if (_polygonAnalyzer == null)
            throw new InvalidOperationException($"{parameter} cannot be read because Triangulator's parameterless constructor was called.\nUse constructor with a polygon points instead or call AddHole method to specify the main polygon and the holes.");
    }

    [MemberNotNull(nameof(_polygonAnalyzer))]
    private void CheckAnalyzer()
    {
        if (_isPolygonChanged || _polygonAnalyzer == null)
        {
            // Polygon informations must be re-evaluated
            if (_polygonIndices != null)
                _polygonAnalyzer = new PolygonAnalyzer(_points!, _polygonIndices, IsYAxisUp); // use _point and _polygonIndices
            else
                _polygonAnalyzer = new PolygonAnalyzer(_points!, IsYAxisUp); // use _point

            _isPolygonChanged = false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool Triangulate(PolygonAnalyzer polygonAnalyzer, List<int> triangleIndices, int startPointIndex, bool isClockWise, bool checkForProblems)
    {
        var startPolygonVertex = polygonAnalyzer.FirstVertex;

        while (polygonAnalyzer.PointsCount > 3 && !polygonAnalyzer.IsPolygonConvex)
        {
            var polygonVertex = polygonAnalyzer.PopEar();

            if (polygonVertex == null)
            {
                polygonAnalyzer.OptimizeVertices();    // try to optimize polygon positions
                polygonAnalyzer.Analyze();

                polygonVertex = polygonAnalyzer.PopEar();
                if (polygonVertex == null)
                {
                    // try again without checks if vertices are on the same line
                    polygonAnalyzer.epsilonPositive = true;

                    polygonAnalyzer.Analyze();
                    polygonVertex = polygonAnalyzer.PopEar();

                    polygonAnalyzer.epsilonPositive = false;

                    if (polygonVertex == null)
                    {
                        if (checkForProblems)
                            return false;
                       
                        startPolygonVertex = polygonAnalyzer.FirstVertex;
                        break;
                    }
                }
            }

            var lastIndex   = polygonVertex.Previous.OriginalPointIndex + startPointIndex;
            var currentIndex = polygonVertex.OriginalPointIndex + startPointIndex;
            var nextIndex   = polygonVertex.Next.OriginalPointIndex + startPointIndex;


            // The triangle from bottom to top so reverse the index order
            if(isClockWise)
            {
                var temp = nextIndex;
                nextIndex = currentIndex;
                currentIndex = temp;
            }

            triangleIndices.Add(lastIndex);
            triangleIndices.Add(currentIndex);
            triangleIndices.Add(nextIndex);

            startPolygonVertex = polygonVertex.Previous;

            polygonAnalyzer.RemoveVertex(polygonVertex);
        }

        // This is used for the convex shapes and when we fail to find the next useful triangle. So the edge vertices will still have the correct values
        Triangulate(startPolygonVertex, polygonAnalyzer, triangleIndices, startPointIndex, isClockWise);

        return true;
    }

    private static void Triangulate(PolygonVertex startPolygonVertex, PolygonAnalyzer polygonAnalyzer, List<int> triangleIndices, int startPointIndex, bool isClockWise)
    {
        int firstReferenceIndex = startPolygonVertex.OriginalPointIndex;

        var currentPolygonVertex = startPolygonVertex.Next;

        // first point is used in all triangles; the next two points are the next two vertices on the shape
        if (isClockWise)
        {
            for (int i = 0; i < polygonAnalyzer.PointsCount - 2; i++)
            {
                triangleIndices.Add(firstReferenceIndex + startPointIndex);
                triangleIndices.Add(currentPolygonVertex.Next.OriginalPointIndex + startPointIndex);
                triangleIndices.Add(currentPolygonVertex.OriginalPointIndex + startPointIndex);

                currentPolygonVertex = currentPolygonVertex.Next;
            }
        }
        else
        {
            for (int i = 0; i < polygonAnalyzer.PointsCount - 2; i++)
            {
                triangleIndices.Add(firstReferenceIndex + startPointIndex);
                triangleIndices.Add(currentPolygonVertex.OriginalPointIndex + startPointIndex);
                triangleIndices.Add(currentPolygonVertex.Next.OriginalPointIndex + startPointIndex);

                currentPolygonVertex = currentPolygonVertex.Next;
            }
        }
    }


    /// <summary>
    /// Projects 3D positions to 2D points by rejecting the dominant axis of the polygon's normal.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] Project3DPositionTo2D(Vector3[] positions)
    {
        if (positions == null || positions.Length < 3)
            throw new ArgumentException("Vertices has to be an array with a minimum length of three.");


        // Form a normal vector from three points
        var v0 = positions[0];
        var v1 = positions[1];
        var v2 = positions[2];

        var a = v0 - v1;
        var b = v2 - v1;
        var n = Vector3.Cross(a, b);
        var absN = Vector3.Abs(n);

        var pointsCount = positions.Length;
        var polygonPoints = new Vector2[pointsCount];
            
        // By checking the dominant axis we can reject one of the axis
        if (absN.X > absN.Y && absN.X > absN.Z)
        {
            // reject x
            for (var i = 0; i < pointsCount; i++)
            {
                polygonPoints[i] = new Vector2(positions[i].Y, positions[i].Z);
            }
        }
        else if (absN.Y > absN.Z)
        {
            // reject y
            for (var i = 0; i < pointsCount; i++)
            {
                polygonPoints[i] = new Vector2(positions[i].X, positions[i].Z);
            }
        }
        else
        {
            // reject z
            for (var i = 0; i < pointsCount; i++)
            {
                polygonPoints[i] = new Vector2(positions[i].X, positions[i].Y);
            }
        }

        return polygonPoints;
    }


    /// <summary>
    /// Projects the 3D positions that are referenced by polygonIndices to 2D points by rejecting the dominant axis of the polygon's normal.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] Project3DPositionTo2D(Vector3[] positions, int[] polygonIndices)
    {
        if (positions == null || positions.Length < 3)
            throw new ArgumentException("positions have to be an array with a minimum length of three.");

        if (polygonIndices == null || polygonIndices.Length < 3)
            throw new ArgumentException("polygonIndices have to be an array with a minimum length of three.");


        // Form a normal vector from three points
        var v0 = positions[polygonIndices[0]];
        var v1 = positions[polygonIndices[1]];
        var v2 = positions[polygonIndices[2]];

        var a = v0 - v1;
        var b = v2 - v1;
        var n = Vector3.Cross(a, b);
        var absN = Vector3.Abs(n);

        var pointsCount = polygonIndices.Length;
        var polygonPoints = new Vector2[pointsCount];

        // By checking the dominant axis we can reject one of the axis
        if (absN.X > absN.Y && absN.X > absN.Z)
        {
            // reject x
            for (int i = 0; i < pointsCount; i++)
            {
                var p = positions[polygonIndices[i]];
                polygonPoints[i] = new Vector2(p.Y, p.Z);
            }
        }
        else if (absN.Y > absN.Z)
        {
            // reject y
            for (int i = 0; i < pointsCount; i++)
            {
                var p = positions[polygonIndices[i]];
                polygonPoints[i] = new Vector2(p.X, p.Z);
            }
        }
        else
        {
            // reject z
            for (int i = 0; i < pointsCount; i++)
            {
                var p = positions[polygonIndices[i]];
                polygonPoints[i] = new Vector2(p.X, p.Y);
            }
        }

        return polygonPoints;
    }


    private struct PolygonGroup
    {
        public Vector2 BoundsMin;
        public Vector2 BoundsMax;

        public PolygonAnalyzer Analyzer;

        public List<PolygonAnalyzer> Holes;

        public PolygonGroup(PolygonAnalyzer polygonAnalyzer)
        {
            BoundsMin = polygonAnalyzer.BoundingBoxMin;
            BoundsMax = polygonAnalyzer.BoundingBoxMax;

            Analyzer = polygonAnalyzer;
            Holes = new List<PolygonAnalyzer>();
        }
    }
}
