using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Utilities;


namespace Telrabex.SharpEngine.Common;

/// <summary>
/// PolygonAnalyzer class is used to analyze a polygon points array.
/// The class analyzes which points are convex and concave.
/// Points can later be removed for tessellating complex polygons into smaller triangles.
/// </summary>
public partial class PolygonAnalyzer
{
    private int _pointsCount;
    private Vector2[] _originalPoints;
    private bool _isClosed;
    private bool _isClockwise;
    private bool _isPolygonConvex;
    private float _polygonArea;
    private PolygonVertex _firstVertex;
    internal bool epsilonPositive;
    private bool _isYAxisUp;
    private Vector2 _boundingBoxMin;
    private Vector2 _boundingBoxMax;
    private bool _isSomePointRemoved;
    private LinkedList<PolygonVertex> _stackEarsIndices;

    /// <summary>
    /// Gets the number of points defined for polygon.
    /// </summary>
    public int PointsCount
    {
        get => _pointsCount;
        private set => _pointsCount = value;
    }

    /// <summary>
    /// Gets the original points array as passed to the constructor
    /// </summary>
    public Vector2[] OriginalPoints
    {
        get => _originalPoints;
        private set => _originalPoints = value;
    }

    /// <summary>
    /// Gets a bool that specifies if the first and last point in the provided points array are the same and the points array is closed.
    /// </summary>
    public bool IsClosed
    {
        get => _isClosed;
        private set => _isClosed = value;
    }

    /// <summary>
    /// Gets a bool that specifies if the polygon points are defined in clockwise or counter-clockwise order
    /// </summary>
    public bool IsClockwise
    {
        get => _isClockwise;
        private set => _isClockwise = value;
    }

    /// <summary>
    /// Gets a bool that specifies if the polygon is convex (has no concave points).
    /// </summary>
    public bool IsPolygonConvex
    {
        get => _isPolygonConvex;
        private set => _isPolygonConvex = value;
    }
        
    /// <summary>
    /// Gets the polygon area.
    /// </summary>
    public float PolygonArea
    {
        get => _polygonArea;
        private set => _polygonArea = value;
    }

    /// <summary>
    /// Gets the first PolygonVertex in the doubly-linked list. This is used internally to analyze the convexity of the polygon.
    /// </summary>
    public PolygonVertex FirstVertex
    {
        get => _firstVertex;
        private set => _firstVertex = value;
    }

    /// <summary>
    /// Gets or sets a bool that defines if the polygon should be analyzed with Y axis up or down coordinate system.
    /// In SharpEngine the default IsYAxisUp is true;
    /// </summary>
    public bool IsYAxisUp
    {
        get => _isYAxisUp;
        set
        {
            if (_isYAxisUp == value)
                return;

            _isYAxisUp = value;
            IsClockwise = !IsClockwise; // switch IsClockwise value
        }
    }

    /// <summary>
    /// Get the left bottom corner of the bounding box around the polygon (2D bounding box)
    /// </summary>
    public Vector2 BoundingBoxMin
    {
        get
        {
            if (_isSomePointRemoved)
                UpdateBoundingBox(isUseOriginalPoints: false);

            return _boundingBoxMin;
        }
    }

    /// <summary>
    /// Get the right top corner of the bounding box around the polygon (2D bounding box)
    /// </summary>
    public Vector2 BoundingBoxMax
    {
        get
        {
            if (_isSomePointRemoved)
                UpdateBoundingBox(isUseOriginalPoints: false);

            return _boundingBoxMax;
        }
    }

    /// <summary>
    /// Creates a new PolygonAnalyzer
    /// </summary>
    /// <param name="points">points definig the polygon</param>
    /// <param name="isYAxisUp">bool that specifies if the polygon should be analyzed with Y axis up or down coordinate system.</param>
    public PolygonAnalyzer(Vector2[] points, bool isYAxisUp = true)
        : this(points, optimizePositions: false, isYAxisUp: isYAxisUp)
    {
    }
    /// <summary>
    /// Creates a new PolygonAnalyzer
    /// </summary>
    /// <param name="points">points definig the polygon</param>
    /// <param name="optimizePositions">bool that specifies if the polygon points should be optimized (duplicated points and points that lie on a line between their neighbors are removed)</param>
    /// <param name="isYAxisUp">bool that specifies if the polygon should be analyzed with Y axis up or down coordinate system.</param>
    /// <exception cref="ArgumentNullException">Thrown when the points array is null</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the points array has less then 3 points</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public PolygonAnalyzer(Vector2[] points, bool optimizePositions, bool isYAxisUp)
    {
        if (points == null)
            throw new ArgumentNullException(nameof(points));

        if (points.Length < 3)
            throw new ArgumentOutOfRangeException(nameof(points), "points array has to have a least 3 points");

        this.OriginalPoints = points;

        this.IsClosed = MathUtils.IsSame(in points[0], in points[points.Length - 1]);
        this.PointsCount = points.Length;

        if (this.IsClosed)
            this.PointsCount--;

        this.IsYAxisUp = isYAxisUp;

        CreateLinkedVertices(points);

        // allocate _stackEarsIndices list
        _stackEarsIndices = new LinkedList<PolygonVertex>();

        if (optimizePositions)
            OptimizeVertices();

        Analyze();
    }

    /// <summary>
    /// Creates a new PolygonAnalyzer
    /// </summary>
    /// <param name="points">points definig the polygon</param>
    /// <param name="polygonIndices">Indices array that specify that polygon points in the points array</param>
    /// <param name="isYAxisUp">bool that specifies if the polygon should be analyzed with Y axis up or down coordinate system.</param>
    /// <exception cref="ArgumentNullException">Thrown when the points or polygonIndices array is null</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the points or polygonIndices array has less then 3 points</exception>
    public PolygonAnalyzer(Vector2[] points, int[] polygonIndices, bool isYAxisUp = true)
    {
        if (points == null)
            throw new ArgumentNullException(nameof(points));

        if (polygonIndices == null)
            throw new ArgumentNullException(nameof(polygonIndices));

        if (points.Length < 3)
            throw new ArgumentOutOfRangeException(nameof(points), "points array has to have a least 3 points");

        if (polygonIndices.Length < 3)
            throw new ArgumentOutOfRangeException(nameof(polygonIndices), "polygonIndices array has to have a least 3 items");

        this.OriginalPoints = points;

        this.IsClosed = points[polygonIndices[0]] == points[polygonIndices[polygonIndices.Length - 1]];
        this.PointsCount = polygonIndices.Length;

        if (this.IsClosed)
            this.PointsCount--;

        this.IsYAxisUp = isYAxisUp;

        CreateLinkedVertices(points, polygonIndices);
        
        // allocate _stackEarsIndices list
        _stackEarsIndices = new LinkedList<PolygonVertex>();

        Analyze();
    }

    /// <summary>
    /// Creates a new PolygonAnalyzer that has points in reveresed order than the points in the current PolygonAnalyzer.
    /// </summary>
    /// <returns>A PolygonAnalyzer with reversed points</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public PolygonAnalyzer CreateReversedPolygonAnalyzer()
    {
        if (PointsCount < 3)
        {
            Vector2[] originalPoints = new Vector2[OriginalPoints.Length];
            Array.Copy(this.OriginalPoints, originalPoints, this.OriginalPoints.Length);
            Array.Reverse(originalPoints);

            return new PolygonAnalyzer(originalPoints, optimizePositions: true, this.IsYAxisUp);
        }

        int count = this.PointsCount;
        Vector2[] reversePoints = new Vector2[count];
        int currentIndex = count - 1; // start at the end

        var currentVertex = this.FirstVertex;
        for (int i = 0; i < count; i++)
        {
            reversePoints[currentIndex] = currentVertex.Point;
            currentVertex.OriginalPointIndex = currentIndex;

            currentIndex--;

            currentVertex = currentVertex.Next;
        }

        var reversedPolygonAnalyzer = new PolygonAnalyzer(reversePoints, this.IsYAxisUp);

        return reversedPolygonAnalyzer;
    }

    /// <summary>
    /// Check if the provided point is inside the polygon that is described with CW or CCW points
    /// </summary>
    /// <param name="point">point to check</param>
    /// <returns>bool that specifies if the point is inside the polygon</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool IsPointInsidePolygon(Vector2 point)
    {
        if (_isSomePointRemoved)
            UpdateBoundingBox(isUseOriginalPoints: false);

        // First check if the throw point is outside the bounds
        if (point.X < _boundingBoxMin.X || point.X > _boundingBoxMax.X ||
            point.Y < _boundingBoxMin.Y || point.Y > _boundingBoxMax.Y)
            return false;

        float x = point.X;
        float y = point.Y;

        int intersectCount = 0;
        int polygonPointsCount = this.PointsCount;
        var currentPoint = this.FirstVertex;
        for (var i = 0; i < polygonPointsCount; i++)
        {
            var vi = currentPoint.Point;
            var vj = currentPoint.Next.Point;

            // Check if the test point is outside the polygon on the right.
            if (x > vi.X && x > vj.X)
            {
                // Point is outside the polygon, so continue to next point.
                currentPoint = currentPoint.Next;
                continue;
            }

            var minY = MathF.Min(vi.Y, vj.Y);
            var maxY = MathF.Max(vi.Y, vj.Y);

            if (y <= minY || y > maxY)
            {
                // Point is outside the polygon bounding box, so continue to next point.
                currentPoint = currentPoint.Next;
                continue;
            }

            // Note that if Y == minY, then Y is outside - so point is only inside the polygon if y > minY && y <= maxY


            // The point intersects the rectangle of the line.
            // Calculate the X coordinate of the intersection.

            // X coordinates at the lower and at the upper end of the line
            var minYX = vi.Y < vj.Y ? vi.X : vj.X;
            var maxYX = vi.Y < vj.Y ? vj.X : vi.X;

            var diffY = maxY - minY;
            var yPositionRatio = (y - minY) / diffY;

            var polygonLineX = minYX + (yPositionRatio * (maxYX - minYX));

            // Test if the point is on the line.
            if (polygonLineX - x < 0)
            {
                // Point is outside the polygon, so continue to next point.
                currentPoint = currentPoint.Next;
                continue;
            }

            // Count the intersection
            intersectCount++;

            // Continue to next point.
            currentPoint = currentPoint.Next;
        }

        bool isInside = intersectCount % 2 == 1;

        return isInside;
    }

    /// <summary>
    /// Returns an enumerable sequence of PolygonVertex objects for the analyzed PolygonAnalyzer.
    /// </summary>
    /// <returns>Enumerable sequence of PolygonVertex objects</returns>
    public IEnumerable<PolygonVertex> GetEnumerator()
    {
        var current = this.FirstVertex;
        int itemsCount = this.PointsCount;

        for (int i = 0; i < itemsCount; i++)
        {
            var vertex = current;
            yield return vertex;

            current = current.Next;
        }
    }

    /// <summary>
    /// Links vertex a with vertex b and inserts Steiner points that close the polygon
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void AddBridge(PolygonVertex pointA, PolygonVertex pointB)
    {
        // count vertices in the loop that starts at B
        int count = 1;
        var currentPoint = pointB;

        while (currentPoint.Next != pointB)
        {
            currentPoint = currentPoint.Next;
            count++;
        }
            
        var tempA = pointA.Next;
        var tempB = pointB.Previous;

        // link a and b
        pointA.Next = pointB;
        pointB.Previous = pointA;

        // create steiner vertex with no next and no previous
        var steinerVertex = new PolygonVertex(pointB.Point, index: -1, null, null)
        {
            IsSteiner = true
        };


        if (PolygonGeometry.IsPointOnSegment(pointB.Point, pointA.Point, tempA.Point))
        {
            this.PointsCount += count + 1;

            steinerVertex.Previous = tempB;
            steinerVertex.Previous.Next = steinerVertex;
            steinerVertex.Next = tempA;
            steinerVertex.Next.Previous = steinerVertex;
        }
        else
        {
            this.PointsCount += count + 2;

            // link c and a
            var pointC = new PolygonVertex(pointA.Point, index: -1, steinerVertex, tempA)
            {
                IsSteiner = true
            };
                
            steinerVertex.Previous = tempB;
            steinerVertex.Previous.Next = steinerVertex;
            steinerVertex.Next = pointC;
            tempA.Previous = pointC;
        }

        int currentIndex = 0;
        var copiedPoints = new Vector2[PointsCount];

        var currentVertex = this.FirstVertex;

        int itemsCount = this.PointsCount;
        for (int i = 0; i < itemsCount; i++)
        {
            currentVertex.Index = currentIndex;
            currentVertex.OriginalPointIndex = currentIndex;

            copiedPoints[currentIndex] = currentVertex.Point;
            currentIndex++;

            currentVertex = currentVertex.Next;
        }

        // Update OriginalPoints because here we have new points
        this.OriginalPoints = copiedPoints;

        _isSomePointRemoved = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [MemberNotNull(nameof(FirstVertex))]
    private void CreateLinkedVertices(Vector2[] points)
    {
        // Create a doubly-linked list
        this.FirstVertex = PolygonVertex.CreateFromPoints(points, PointsCount);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [MemberNotNull(nameof(FirstVertex))]
    private void CreateLinkedVertices(Vector2[] points, int[] polygonIndices)
    {
        // Create a doubly-linked list
        this.FirstVertex = new PolygonVertex(points[polygonIndices[0]], index: 0, previous: null, next: null);

        var currentPoint = this.FirstVertex;

        int itemsCount = this.PointsCount;
        for (var i = 1; i < itemsCount; i++)
        {
            var vertex = new PolygonVertex(points[polygonIndices[i]], index: i, previous: currentPoint, next: null);

            currentPoint.Next = vertex;
            currentPoint = vertex;
        }

        this.FirstVertex.Previous = currentPoint; // link first vertex to the last vertex
        currentPoint.Next = this.FirstVertex; // close the CCW list
    }

    /// <summary>
    /// Internal function to quickly remove an ear from list
    /// </summary>
    /// <returns>PolygonVertex that can be used to convert to Triangle</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal PolygonVertex? PopEar()
    {
        if (_stackEarsIndices.Count == 0 || _stackEarsIndices.First == null)
            return null;

        var earVertex = _stackEarsIndices.First.Value;

        earVertex.IsEar = false;

        _stackEarsIndices.RemoveFirst();

        return earVertex;
    }

    /// <summary>
    /// Internal function to add an ear into stack
    /// </summary>
    /// <param name="earVertex">PolygonVertex that was added as an ear</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void PushEar(PolygonVertex earVertex)
    {
        earVertex.IsEar = true;
        _stackEarsIndices.AddFirst(earVertex);
    }

    /// <summary>
    /// Internal function to remove a vertex from the stack of ears
    /// </summary>
    /// <param name="vertex">PolygonVertex that needs to be removed</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void RemoveEar(PolygonVertex vertex)
    {
        vertex.IsEar = false;

        _stackEarsIndices.Remove(vertex);
    }

    /// <summary>
    /// Pre-calculation of polygon attributes - won't be needed again
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Analyze()
    {
        float polygonArea = 0f;
        this.IsPolygonConvex = true;

        var currentPoint = this.FirstVertex;

        var secondPointPosition = currentPoint.Point;
        var previousVector = secondPointPosition - currentPoint.Previous.Point;

        // We also add polygon bounds - this way it is not needed to process all points after each RemoveVertex
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;

        int itemsCount = this.PointsCount;
        for (var i = 0; i < itemsCount; i++)
        {
            var nextPoint = currentPoint.Next;
            var firstPointPosition = nextPoint.Point;

            polygonArea += secondPointPosition.X * firstPointPosition.Y - firstPointPosition.X * secondPointPosition.Y;

            var nextVector = firstPointPosition - secondPointPosition;

            float crossProduct = previousVector.X * nextVector.Y - previousVector.Y * nextVector.X;

            currentPoint.IsConvex = MathUtils.IsZeroOrBigger(crossProduct);

            previousVector = nextVector;
            currentPoint = nextPoint;

            secondPointPosition = firstPointPosition;


            // Check bounds
            float x = secondPointPosition.X;
            float y = secondPointPosition.Y;

            minX = x < minX ? x : minX;
            minY = y < minY ? y : minY;
            maxX = x > maxX ? x : maxX;
            maxY = y > maxY ? y : maxY;
        }


        _boundingBoxMin = new Vector2(minX, minY);
        _boundingBoxMax = new Vector2(maxX, maxY);
        _isSomePointRemoved = false;


        this.PolygonArea = polygonArea / 2;

        this.IsClockwise = (this.IsYAxisUp ? this.PolygonArea < 0 : this.PolygonArea > 0);

        if (this.IsClockwise == this.IsYAxisUp) // Reverse all IsConvex because
                                                //  we analyzed the points as if they are in counter-clockwise order
        {
            // Note: we do reverse by switching each IsConvex value because this is faster than changing vertices order

            var currentVertex = this.FirstVertex;

            for (var i = 0; i < PointsCount; i++)
            {
                currentVertex.IsConvex = !currentVertex.IsConvex;

                currentVertex = currentVertex.Next;
            }
        }


        _stackEarsIndices.Clear();

        currentPoint = this.FirstVertex;
        do
        {
            bool isEar = IsEarVertex(currentPoint);
            currentPoint.IsEar = isEar;

            if (isEar)
                _stackEarsIndices.AddLast(currentPoint);

            currentPoint = currentPoint.Next;
        }
        while (currentPoint != this.FirstVertex);


        UpdateIsPolygonConvex(); // Cache the isPolygonConvex so IsPolygonConvex will not need to analyze all points
    }

    /// <summary>
    /// Will remove as much points as possible but there will stay some points that are very close together
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void OptimizeVertices()
    {
        var currentPoint = this.FirstVertex;

        while (currentPoint.Next != this.FirstVertex) // stop one point before the end
        {
            if (currentPoint.IsSteiner)
            {
                currentPoint = currentPoint.Next;
                continue;
            }
                
            var pointA = currentPoint;
            var pointB = currentPoint.Next;
            var pointC = pointB.Next;


            var pointAPos = pointA.Point;
            var pointBPos = pointB.Point;

            if (MathUtils.IsSame(in pointAPos, in pointBPos))
            {
                RemoveVertex(pointA);
            }
            else
            {
                var pointCPos = pointC.Point;
                if (PolygonGeometry.IsPointOnSegment(pointBPos, pointAPos, pointCPos))
                {
                    pointB = pointB.Previous;

                    RemoveVertex(pointA.Next);
                }
            }

            currentPoint = pointB;
        }
    }

    /// <summary>
    /// Removes a point from list and singals it needs an update
    /// </summary>
    /// <param name="vertexToRemove">Vertex object</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void RemoveVertex(PolygonVertex vertexToRemove)
    {
        var previousPoint = vertexToRemove.Previous;
        var nextPoint = vertexToRemove.Next;

        // Do the points removal - That is all that is needed to remove a point from doubly linked list
        previousPoint.Next = nextPoint;
        nextPoint.Previous = previousPoint;
            
        this.PointsCount--;

        // If vertexToRemove is the same as FirstVertex then update FirstVertex
        if (vertexToRemove == this.FirstVertex)
            this.FirstVertex = this.FirstVertex.Next;


        // We need to update IsConvex property for both nextVertex and prevVertex points after we have removed one point
        if (previousPoint.IsConvex == false)
        {
            var first = previousPoint.Point - previousPoint.Previous.Point;
            var second = nextPoint.Point - previousPoint.Point;

            bool setConvex = MathUtils.IsZeroOrBigger(first.X * second.Y - first.Y * second.X);

            if (this.IsClockwise == this.IsYAxisUp)
                setConvex = !setConvex;

            previousPoint.IsConvex = setConvex;
        }

        // Add new ears
        if (previousPoint.IsConvex)
        {
            bool isEar2 = IsEarVertex(previousPoint);

            // if it is now an ear and it wasn't an ear - add to the ears list
            if (!previousPoint.IsEar && isEar2)
                PushEar(previousPoint);

            // if it is no longer an ear then remove points from list
            else if (previousPoint.IsEar && !isEar2)
                RemoveEar(previousPoint);
        }



        // Repeat for forward point
        if (nextPoint.IsConvex == false)
        {
            var first = nextPoint.Point - previousPoint.Point;
            var second = nextPoint.Next.Point - nextPoint.Point;

            bool setConvex = MathUtils.IsZeroOrBigger(first.X * second.Y - first.Y * second.X);

            if (this.IsClockwise == this.IsYAxisUp)
                setConvex = !setConvex;

            nextPoint.IsConvex = setConvex;
        }


        if (nextPoint.IsConvex)
        {
            bool isEarNext = IsEarVertex(nextPoint);

            // if it is now an ear and it wasn't an ear - add to the ears list
            if (!nextPoint.IsEar && isEarNext)
                PushEar(nextPoint);

            // if it is no longer an ear then remove points from list
            else if (nextPoint.IsEar && !isEarNext)
                RemoveEar(nextPoint);
        }



        // remove potential item from list
        if (vertexToRemove.IsEar)
            RemoveEar(vertexToRemove);


        UpdateIsPolygonConvex(); // Update the _isPolygonConvex because we have removed one vertex

        _isSomePointRemoved = true; // and one or more points were removed
    }

    /// <summary>
    /// Analyzes current polygon if it is still convex
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateIsPolygonConvex()
    {
        bool isPolygonConvex = true;

        var currentVertex = this.FirstVertex;
        for (var i = 0; i < PointsCount; i++)
        {
            if (currentVertex.IsConvex == false)
            {
                isPolygonConvex = false;
                break;
            }

            currentVertex = currentVertex.Next;
        }

        this.IsPolygonConvex = isPolygonConvex;
    }

    /// <summary>
    /// Internal function to check if the current polygon is ear
    /// </summary>
    /// <param name="vertex">PolygonVertex object</param>
    /// <returns>True, if it is an ear</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal bool IsEarVertex(PolygonVertex vertex)
    {
        if (!vertex.IsConvex) // if vertex is concave, it is not an ear...
            return false;

        var prevVertex = vertex.Previous;

        Vector2 pointA = prevVertex.Point;
        Vector2 pointB = vertex.Point;
        Vector2 pointC = vertex.Next.Point;

        if (PolygonGeometry.IsDegenerateTriangle(in pointA, in pointB, in pointC))
            return false;


        float epsilon = epsilonPositive ? 1e-08f : -1e-08f;

        var ab = (pointC - pointA);
        var ac = (pointB - pointA);

        float abDotab = Vector2.Dot(ab, ab);
        float abDotac = Vector2.Dot(ab, ac);
        float acDotac = Vector2.Dot(ac, ac);

        float invDenom = 1f / (abDotab * acDotac - abDotac * abDotac);


        bool hasPointInside = false;
        var nextVertex = vertex.Next.Next;

        // Iterate through every PolygonVertex in CW or CCW order
        int itemsCount = this.PointsCount - 3;
        for (var i = 0; i < itemsCount; i++)
        {
            // Note: stop when we come back to the previous vertex (point A)
            if (nextVertex == prevVertex)
                break;

            // Check only concave points (convex points are those from triangle)
            if (nextVertex.IsConvex)
            {
                // this will go to next point
                nextVertex = nextVertex.Next;
                continue;
            }

            var nextPoint = nextVertex.Point;


            // Compute vectors        
            var az = nextPoint - pointA;

            float abDotaz = Vector2.Dot(ab, az);
            float acDotaz = Vector2.Dot(ac, az);

            // Calculate barycentric coordinates
            float u = (acDotac * abDotaz - abDotac * acDotaz) * invDenom;
            float v = (abDotab * acDotaz - abDotac * abDotaz) * invDenom;
                        
            // Check if the point is inside the triangle
            if (u > epsilon && v > epsilon && (u + v) < 1f)
            {
                hasPointInside = true;
                break;
            }

            nextVertex = nextVertex.Next;
        }

        return !hasPointInside;
    }

    /// <summary>
    /// UpdateBoundingBox recalculates the polygon bounding box
    /// </summary>
    /// <param name="isUseOriginalPoints">bool whic defines if original points should be used to calculate the bounding box or the points that are still in the doubly-linked list</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void UpdateBoundingBox(bool isUseOriginalPoints)
    {
        // We also add polygon bounds - this way it is not needed to process all points after each RemoveVertex
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;

        if (isUseOriginalPoints)
        {
            var originalPointsCount = OriginalPoints.Length;
            for (var i = 0; i < originalPointsCount; i++)
            {
                var point = this.OriginalPoints[i];

                float x = point.X;
                float y = point.Y;

                minX = x < minX ? x : minX;
                minY = y < minY ? y : minY;
                maxX = x > maxX ? x : maxX;
                maxY = y > maxY ? y : maxY;
            }
        }
        else
        {
            int itemsCount = this.PointsCount;

            var currentVertex = this.FirstVertex;
            for (var i = 0; i < itemsCount; i++)
            {
                var point = currentVertex.Point;

                float x = point.X;
                float y = point.Y;

                minX = x < minX ? x : minX;
                minY = y < minY ? y : minY;
                maxX = x > maxX ? x : maxX;
                maxY = y > maxY ? y : maxY;

                currentVertex = currentVertex.Next;
            }
        }

        _boundingBoxMin = new Vector2(minX, minY);
        _boundingBoxMax = new Vector2(maxX, maxY);
        _isSomePointRemoved = false;
    }

    /// <summary>
    /// Dump will log all vertices on the doubly linked list
    /// </summary>
    public void Dump()
    {
        DebugLogger.WriteDebugLine(GetDumpString());
    }

    /// <summary>
    /// Returns a text with the polygon data and one line for each vertex on the doubly linked list.
    /// </summary>
    public string GetDumpString()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"PolygonAnalyzer: PointsCount: {_pointsCount}, IsClosed: {_isClosed}, IsClockwise: {_isClockwise}, IsConvex: {_isPolygonConvex}, Area: {_polygonArea}");

        var vertex = _firstVertex;
        if (vertex == null)
            return sb.ToString();

        do
        {
            sb.AppendLine($"  [{vertex.Index}] {vertex.Point.X}, {vertex.Point.Y} (original index: {vertex.OriginalPointIndex}, convex: {vertex.IsConvex}, ear: {vertex.IsEar})");
            vertex = vertex.Next;
        } while (vertex != null && vertex != _firstVertex);

        return sb.ToString();
    }

    /// <summary>
    /// Internal function to check validity of the data
    /// </summary>
    [Conditional("CHECK_INTEGRITY")]
    private void CheckIntegrity()
    {
        int count = 0;
        PolygonVertex tmp = this.FirstVertex;
        while (tmp.Next != this.FirstVertex)
        {
            tmp = tmp.Next;
            count++;
        }
        ++count;
    }
}

/// <summary>
/// PolygonVertex is used inside PolygonAnalyzer
/// </summary>
public class PolygonVertex
{
    /// <summary>
    /// Gets or sets the previous PolygonVertex in the doubly-linked list.
    /// </summary>
    public PolygonVertex Previous;

    /// <summary>
    /// Gets or sets the next PolygonVertex in the doubly-linked list.
    /// </summary>
    public PolygonVertex Next;

    /// <summary>
    /// Gets or sets the position of point in PolygonVertex.
    /// </summary>
    public Vector2 Point;

    /// <summary>
    /// Gets or sets a bool that specifies if the current PolygonVertex is a concave or convex point.
    /// </summary>
    public bool IsConvex;

    /// <summary>
    /// Gets or sets a bool that specifies if the current PolygonVertex was defined as an ear.
    /// </summary>
    public bool IsEar;

    /// <summary>
    /// Gets or sets a bool that specifies if the current PolygonVertex is SteinerPoint (points that are manually added to the polygon).
    /// </summary>
    public bool IsSteiner;

    /// <summary>
    /// Gets or sets the index of the current PolygonVertex in the points array.
    /// </summary>
    public int Index;

    /// <summary>
    /// Gets or sets the original point index in the points array passed to the PolygonAnalyzer.
    /// </summary>
    public int OriginalPointIndex;


    /// <summary>
    /// Creates a new PolygonVertex
    /// </summary>
    /// <param name="point">point position of the PolygonVertex</param>
    /// <param name="index">index of the current PolygonVertex in the points array</param>
    /// <param name="previous">previous PolygonVertex in the doubly-linked list</param>
    /// <param name="next">next PolygonVertex in the doubly-linked list</param>
    public PolygonVertex(Vector2 point, int index, PolygonVertex previous, PolygonVertex next)
    {
        this.Previous = previous;
        this.Next = next;
        this.Point = point;
        this.IsConvex = true;
        this.IsEar = false;
        this.Index = index;
        this.OriginalPointIndex = index;
    }

    /// <summary>
    /// Creates a doubly-linked list of all vertices in order like they are stored in points array
    /// </summary>
    /// <param name="points">points array</param>
    /// <param name="count">number of points in the array that should be used or -1 to use all points in the array</param>
    /// <returns>first PolygonVertex in the doubly-linked list</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static PolygonVertex CreateFromPoints(Vector2[] points, int count = -1)
    {
        var firstVertex = new PolygonVertex(points[0], index: 0, previous: null, next: null);
        var currentPoint = firstVertex;

        int itemsCount = (count > 0 ? count : points.Length);
        for (var i = 1; i < itemsCount; i++)
        {
            var vertex = new PolygonVertex(points[i], index: i, previous: currentPoint, next: null);

            currentPoint.Next = vertex;
            currentPoint = vertex;
        }

        firstVertex.Previous = currentPoint; // link first vertex to the last vertex
        currentPoint.Next = firstVertex; // close the CCW list

        return firstVertex;
    }



    /// <summary>
    /// Returns a bool that defines if the provided other PolygonVertex object is equal to this PolygonVertex object.
    /// </summary>
    /// <param name="other">other PolygonVertex</param>
    /// <returns>true if the PolygonVertex objects are equal</returns>
    protected bool Equals(PolygonVertex other)
    {
        // We only compare Point and Next (we don't check Previsou because we can have the same point when we are insertin SteinerPoints
        // The reason for including Next in comparison is that two points can have the same position (for example when we have some points appearing more then once in path)
        return Point.Equals(other.Point) && Next == other.Next;
    }

    /// <summary>
    /// Returns a bool that defines if the provided obj is equal to this PolygonVertex object.
    /// </summary>
    /// <param name="obj">object</param>
    /// <returns>true if the object is equal to this PolygonVertex object; otherwise false.</returns>
    public override bool Equals(object? obj)
    {
        if (obj is null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        if (obj.GetType() != GetType())
            return false;

        return Equals((PolygonVertex)obj);
    }

    /// <summary>
    /// This function returns a hash value based on this PolygonVertex object properties.
    /// </summary>
    /// <returns>hash value</returns>
    public override int GetHashCode()
    {
        return (Next != null ? Next.Point.GetHashCode() : 0) * 397 ^ Point.GetHashCode();
    }
}
