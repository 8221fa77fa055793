using System.Collections.Generic;
using System;
using Telrabex.SharpEngine.Meshes;
using System.Numerics;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities
{
    /// <summary>
    /// The MeshAnalyzer class creates Edges and Polygons lists from the mesh Positions and TriangleIndices data.
    /// </summary>
    /// <example>
    /// You can use the following string to declare a MeshAnalyzer from Mesh object:
    /// <code>
    /// MeshAnalyzer meshAnalyzer = MeshAnalyzer.TryCreate(mesh);
    /// </code>
    /// 
    /// than you can call the Analyze method to fill the lists:
    /// <code>
    /// meshAnalyzer.Analyze();
    /// </code>
    /// 
    /// To create an edge lines list you can call the CreateEdgeLines method:
    /// <code>
    /// List&lt;int&gt; edgeLinesIndices = meshAnalyzer.CreateEdgeLines(70f);
    /// </code>
    /// </example>
    public partial class MeshAnalyzer
    {
        private System.Numerics.Vector3[] _positions;
        private PositionNormalTextureVertex[] _vertices;

        private int[] _triangleIndices;

        private List<int> _newPositionIndices;

        /// <summary>
        /// Gets a list of all new Vector3 positions.
        /// This list is created when the Analyze method is called.
        /// </summary>
        public List<Vector3> Positions { get; private set; }

        /// <summary>
        /// Gets a list of all edges (each edge is represented with a MeshEdge struct).
        /// This list is created when the Analyze method is called.
        /// </summary>
        public List<MeshEdge> Edges { get; private set; }

        /// <summary>
        /// Gets a list of all polygons (each polygon is represented with a MeshPolygon struct).
        /// This list is created when the Analyze method is called.
        /// </summary>
        public List<MeshPolygon> Polygons { get; private set; }

        /// <summary>
        /// Initializes a new MeshAnalyzer with positions and triangleIndices data.
        ///</summary>
        /// <param name="positions">positions array</param>
        /// <param name="triangleIndices">triangleIndices array (3 positions per each triangle)</param>
        /// <exception cref="ArgumentNullException">Thrown when positions or triangleIndices is null.</exception>
        public MeshAnalyzer(Vector3[] positions, int[] triangleIndices)
        {
            if (positions == null)
                throw new ArgumentNullException(nameof(positions));

            if (triangleIndices == null)
                throw new ArgumentNullException(nameof(triangleIndices));


            _positions = positions;
            _triangleIndices = triangleIndices;
        }

        /// <summary>
        /// Initializes a new MeshAnalyzer with vertices and triangleIndices data.
        ///</summary>
        /// <param name="vertices">vertices array</param>
        /// <param name="triangleIndices">triangleIndices array (3 vertex indices per each triangle)</param>
        /// <exception cref="ArgumentNullException">Thrown when vertices or triangleIndices is null.</exception>
        public MeshAnalyzer(PositionNormalTextureVertex[] vertices, int[] triangleIndices)
        {
            if (vertices == null)
                throw new ArgumentNullException(nameof(vertices));

            if (triangleIndices == null)
                throw new ArgumentNullException(nameof(triangleIndices));


            _vertices = vertices;
            _triangleIndices = triangleIndices;
        }


        /// <summary>
        /// Tries to create a MeshAnalyzer for the specified mesh.
        /// </summary>
        /// <param name="mesh">mesh object</param>
        /// <returns>MeshAnalyzer or null when the mesh does not contain positions or triangleIndices</returns>
        public static MeshAnalyzer? TryCreate(Mesh mesh)
        {
            MeshAnalyzer? meshAnalyzer;

            // First try to get vertices and TriangleIndices from StandardMesh
            StandardMesh? standardMesh = mesh as StandardMesh;

            if (standardMesh is not null && standardMesh.Vertices != null && standardMesh.TriangleIndices != null)
            {
                var vertices = standardMesh.Vertices;
                var triangleIndices = standardMesh.TriangleIndices;

                meshAnalyzer = new MeshAnalyzer(vertices, triangleIndices);
            }
            else
            {
                Vector3[]? positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
                int[]? triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);

                if (positions != null && triangleIndices != null)
                    meshAnalyzer = new MeshAnalyzer(positions, triangleIndices);
                else
                    return null;
            }

            return meshAnalyzer;
        }


        /// <summary>
        /// Analyzes the mesh and fills the Positions, Edges and Polygons lists.
        /// </summary>
        public void Analyze()
        {
            int trianglePositionsCount = _triangleIndices.Length;
            int allPositionsCount = _positions != null ? _positions.Length : _vertices.Length;
            int approximateEdgeLinesCount      = (int)(trianglePositionsCount *  0.5); // We estimate that edges and edge lines will at least 50% of all positions.
            int approximateTrianglePolygonsCount = trianglePositionsCount / 3;
            int approximateNewPositionsCount = (int)(allPositionsCount * 0.5);


            if (Edges == null)
                Edges = new List<MeshEdge>(approximateEdgeLinesCount);
            else
                Edges.Clear();


            if (Polygons == null)
                Polygons = new List<MeshPolygon>(approximateTrianglePolygonsCount);
            else
                Polygons.Clear();



            if (Positions == null)
                Positions = new List<Vector3>(approximateNewPositionsCount);
            else
                Positions.Clear();


            var newTriangleIndices = new int[_triangleIndices.Length]; // Each triangle position has index to the Positions list

            _newPositionIndices = new List<int>(approximateNewPositionsCount);

            var mapOriginalPositionToNewPositionIndices = new Dictionary<PositionKey2, int>(approximateNewPositionsCount);
            PositionKey2[]? position3DObjects = null;

            if (_positions != null)
                MeshUtils.DeduplicatePositionVectors(_positions, _triangleIndices, Positions, newTriangleIndices, _newPositionIndices, mapOriginalPositionToNewPositionIndices, ref position3DObjects);
            else
                MeshUtils.DeduplicateVertexPositions(_vertices, _triangleIndices, Positions, newTriangleIndices, _newPositionIndices, mapOriginalPositionToNewPositionIndices, ref position3DObjects);


            var edgeIndexByKey = new Dictionary<long, int>(approximateEdgeLinesCount);

            var polygonsCount = newTriangleIndices.Length / 3;
            var edgesPerPolygonCount = 3; // each polygon (except on sides or holes) has 3 edges

            for (var triangleIndex = 0; triangleIndex < polygonsCount; triangleIndex++)
            {
                MeshPolygon meshPolygon = new MeshPolygon();
                meshPolygon.EdgeIndexes = new List<int>(edgesPerPolygonCount);
                meshPolygon.IsEdgeFlipped = new List<bool>(edgesPerPolygonCount);

                for (var i = 0; i < edgesPerPolygonCount; i++)
                {
                    var triangleStartPositionIndex = (triangleIndex * 3);

                    int startPosIndex = triangleStartPositionIndex + i;
                    int endPosIndex = i != 2 ? triangleStartPositionIndex + i + 1 : triangleStartPositionIndex;

                    int startNewPositionIndex = newTriangleIndices[startPosIndex];
                    int endNewPositionIndex = newTriangleIndices[endPosIndex];

                    // using long - where higher int is the bigger of the two indices and then there is the lower int - this should always be unique
                    long key = (startNewPositionIndex > endNewPositionIndex) ? startNewPositionIndex * 4294967296 + endNewPositionIndex : endNewPositionIndex * 4294967296 + startNewPositionIndex;


                    bool isNeighboringEdgeStartEndSwitched;
                    int edgeIndex;

                    if (!edgeIndexByKey.TryGetValue(key, out edgeIndex))
                    {
                        // Edge not found
                        var meshEdge = new MeshEdge(startNewPositionIndex, endNewPositionIndex);
                        meshEdge.OriginalPolygonIndex = triangleIndex;
                        Edges.Add(meshEdge);

                        edgeIndex = Edges.Count - 1;

                        edgeIndexByKey.Add(key, edgeIndex);

                        isNeighboringEdgeStartEndSwitched = false;
                    }
                    else
                    {
                        var meshEdge = Edges[edgeIndex];
                        isNeighboringEdgeStartEndSwitched = (meshEdge.StartPositionIndex == endNewPositionIndex);

                        meshEdge.NeighboringPolygonIndex = triangleIndex;
                        meshEdge.IsNeighboringPolygonEdgeFlipped = isNeighboringEdgeStartEndSwitched;

                        Edges[edgeIndex] = meshEdge;
                    }


                    meshPolygon.EdgeIndexes.Add(edgeIndex);
                    meshPolygon.IsEdgeFlipped.Add(isNeighboringEdgeStartEndSwitched);
                }


                var triangleStartIndex = triangleIndex * 3;

                var index0 = _triangleIndices[triangleStartIndex];
                var index1 = _triangleIndices[triangleStartIndex + 1];
                var index2 = _triangleIndices[triangleStartIndex + 2];

                System.Numerics.Vector3 p0, p1, p2;
                if (_positions != null)
                {
                    p0 = _positions[index0];
                    p1 = _positions[index1];
                    p2 = _positions[index2];
                }
                else
                {
                    p0 = _vertices[index0].Position;
                    p1 = _vertices[index1].Position;
                    p2 = _vertices[index2].Position;
                }

                var v1 = p1 - p0;
                var v2 = p2 - p0;

                // Calculate the normal
                var normal = System.Numerics.Vector3.Cross(v1, v2);
                normal = System.Numerics.Vector3.Normalize(normal);

                meshPolygon.Normal = normal;



                Polygons.Add(meshPolygon);
            }

            FindPartialEdges();
        }

        /// <summary>
        /// Creates a list of edge lines indices that can be used to create lines model.
        /// </summary>
        /// <param name="edgeStartAngleInDegrees">edge start angle (in degrees)</param>
        /// <param name="useNewPositions">when true (by default) the indices refer to the Positions list; otherwise they are mapped back to the indices of the original positions</param>
        /// <returns>edge lines indices list - each two numbers in the list represent a start and end vertexIndices of a single edge line</returns>
        [Obsolete("This method is obsolete. Please use EdgeLinesFactory to generate edge lines because it uses a much faster algorithm to generate edge lines. This method will not be removed in any future version and can be used when the new EdgeLinesFactory does not work correctly.")]
        public List<int> CreateEdgeLines(float edgeStartAngleInDegrees, bool useNewPositions = true)
        {
            return CreateEdgeLines(edgeStartAngleInDegrees, useNewPositions, false);
        }

        private List<int> CreateEdgeLines(float edgeStartAngleInDegrees, bool useNewPositions, bool createEdgeLines)
        {
            if (edgeStartAngleInDegrees > 90)
                throw new ArgumentOutOfRangeException(nameof(edgeStartAngleInDegrees), "Edge start angle must be 90 degrees or less");

            float edgeStartAngleInRadians = edgeStartAngleInDegrees * MathF.PI / 180f;


            if (Polygons == null)
                Analyze();


            var lines = new List<int>();

            var edges = this.Edges;

            if (edges == null || Polygons == null)
                return new List<int>(); // You need to call Analyze first


            for (int i = 0; i < edges.Count; i++)
            {
                var edge = edges[i];


                int startPosIndex = edge.StartPositionIndex;
                int endPosIndex = edge.EndPositionIndex;

                var normal = Polygons[edge.OriginalPolygonIndex].Normal;

                float angle;
                if (edge.NeighboringPolygonIndex == -1)
                {
                    // Edge without neighbor
                    // Here we need to check if this edge has partial edges

                    if (edge.PartialEdgePolygonIndexes == null)
                    {
                        if (edge.ParentEdgeIndex == -1)
                            AddNewLineEdge(startPosIndex, endPosIndex, lines, useNewPositions);
                    }
                    else
                    {
                        foreach (var item in edge.PartialEdgePolygonIndexes)
                        {
                            var partialNeighborPolygonIndex = item.Item2;
                            var partialNormal = Polygons[partialNeighborPolygonIndex].Normal;

                            var parDot = Vector3.Dot(normal, partialNormal);
                            var partialAngle = MathUtils.IsOne(parDot) ? 0 : MathF.Acos(parDot);
                            if (partialAngle >= edgeStartAngleInRadians)
                            {
                                var partialMeshEdgeIndex = item.Item1;
                                var partialMeshEdge = edges[partialMeshEdgeIndex];

                                int partialStartPositionIndex = partialMeshEdge.StartPositionIndex;
                                int partialEndPositionIndex = partialMeshEdge.EndPositionIndex;


                                AddNewLineEdge(partialStartPositionIndex, partialEndPositionIndex, lines, useNewPositions);
                            }
                        }
                    }
                }
                else
                {
                    var neighborNormal  = Polygons[edge.NeighboringPolygonIndex].Normal;
                    var neighborDot     = Vector3.Dot(normal, neighborNormal);
                    angle = MathUtils.IsOne(neighborDot) ? 0 : MathF.Acos(neighborDot);

                    if (angle >= edgeStartAngleInRadians)
                    {
                        if (edge.IsNeighboringPolygonEdgeFlipped)
                            (startPosIndex, endPosIndex) = (endPosIndex, startPosIndex);
                    
                        AddNewLineEdge(startPosIndex, endPosIndex, lines, useNewPositions);
                    }
                }

            }

            return lines;
        }

        private void AddNewLineEdge(int startPosIndex, int endPosIndex, List<int> lines, bool useNewPosition)
        {
            if (!useNewPosition && _newPositionIndices != null)
            {
                startPosIndex = _newPositionIndices[startPosIndex];
                endPosIndex = _newPositionIndices[endPosIndex];
            }

            lines.Add(startPosIndex);
            lines.Add(endPosIndex);
        }

        private void FindPartialEdges()
        {
            // This method will process all edges that have NeighboringPolygonIndex -1.
            // It needs to find for each of the edge all parts of this edge that have a neighbor.
            // For example there can be filled holes in the model which means that a single edge can be covered by partial edges of other edges

            var edges = this.Edges;
            var positions = this.Positions;

            if (edges == null || positions == null)
                return;

            // First find all edges without neighbors
            var edgesWithoutNeighborIndices = new List<int>();

            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i].NeighboringPolygonIndex == -1)
                    edgesWithoutNeighborIndices.Add(i);
            }

            var edgesCount = edgesWithoutNeighborIndices.Count;

            int cj;
            int ci;
            int currentEdgeIndex;
            MeshEdge currentEdge;

            int currentEdgeStartPositionIndex;
            int currentEdgeEndPositionIndex;

            System.Numerics.Vector3 currentEdgeStartPosition, currentEdgeEndPosition, currentEdgeDirection;
            float currentEdgeLengthSquared;

            int checkEdgeIndex;
            MeshEdge checkEdge;

            int checkEdgeStartPositionIndex;
            int checkEdgeEndPositionIndex;

            System.Numerics.Vector3 checkEdgeStartPosition, checkEdgeEndPosition, checkEdgeDirectionNormalized;
            System.Numerics.Vector3 changeEdgeDirection;

            for (cj = 0; cj < edgesCount; cj++)
            {
                currentEdgeIndex = edgesWithoutNeighborIndices[cj];
                currentEdge = edges[currentEdgeIndex];

                currentEdgeStartPositionIndex = currentEdge.StartPositionIndex;
                currentEdgeEndPositionIndex = currentEdge.EndPositionIndex;

                currentEdgeStartPosition = positions[currentEdgeStartPositionIndex];
                currentEdgeEndPosition = positions[currentEdgeEndPositionIndex];

                currentEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                currentEdgeLengthSquared = currentEdgeDirection.LengthSquared();

                currentEdgeDirection = System.Numerics.Vector3.Normalize(currentEdgeDirection);


                System.Numerics.Vector3 currentEdgeStartToCheckEdgeStartDirection;
                float currentEdgeLength = 0; // will be lazily initialized in the inner loop - only when needed

                int newPositionIndex = -1;

                int sameStartIndex;

                for (ci = 0; ci < edgesCount; ci++)
                {
                    if (cj == ci) // Do not check self
                        continue;

                    checkEdgeIndex = edgesWithoutNeighborIndices[ci];
                    checkEdge = edges[checkEdgeIndex];

                    if (checkEdge.ParentEdgeIndex != -1)
                        continue; // This check edge is already a partial edge and is not original user edge so we do not need to check it

                    sameStartIndex = -1;

                    checkEdgeStartPositionIndex = checkEdge.StartPositionIndex;
                    checkEdgeEndPositionIndex = checkEdge.EndPositionIndex;

                    if (checkEdgeStartPositionIndex == currentEdgeStartPositionIndex)
                    {
                        sameStartIndex = currentEdgeStartPositionIndex;
                        newPositionIndex = checkEdgeEndPositionIndex;
                    }
                    else if (checkEdgeStartPositionIndex == currentEdgeEndPositionIndex)
                    {
                        sameStartIndex = currentEdgeEndPositionIndex;
                        newPositionIndex = checkEdgeEndPositionIndex;
                    }
                    else if (checkEdgeEndPositionIndex == currentEdgeStartPositionIndex)
                    {
                        sameStartIndex = currentEdgeStartPositionIndex;
                        newPositionIndex = checkEdgeStartPositionIndex;
                    }
                    else if (checkEdgeEndPositionIndex == currentEdgeEndPositionIndex)
                    {
                        sameStartIndex = currentEdgeEndPositionIndex;
                        newPositionIndex = checkEdgeStartPositionIndex;
                    }

                    if (sameStartIndex == -1)
                        continue;


                    System.Numerics.Vector3 newPosition = positions[newPositionIndex];

                    currentEdgeStartToCheckEdgeStartDirection = (newPosition - currentEdgeStartPosition);
                    currentEdgeStartToCheckEdgeStartDirection = System.Numerics.Vector3.Normalize(currentEdgeStartToCheckEdgeStartDirection);


                    var checkWithCurrentCross = System.Numerics.Vector3.Cross(currentEdgeDirection, currentEdgeStartToCheckEdgeStartDirection);
                    var checkWithCurrentCrossLengthSquared = checkWithCurrentCross.LengthSquared(); // We do not need Math.Sqrt because we are checking for zero

                    if (MathUtils.IsZero(checkWithCurrentCrossLengthSquared)) // These 2 vectors point in the same direction
                    {
                        changeEdgeDirection = (positions[sameStartIndex] - newPosition);
                        float checkEdgeDirectionLengthSquared = changeEdgeDirection.LengthSquared();

                        if (currentEdgeLengthSquared > checkEdgeDirectionLengthSquared) // ... and the currentEdge is longer
                        {
                            var checkEdgeStartPosition2 = positions[checkEdge.StartPositionIndex];
                            var checkEdgeEndPosition2 = positions[checkEdge.EndPositionIndex];

                            changeEdgeDirection = (checkEdgeStartPosition2 - currentEdgeStartPosition);
                            float checkEdgeStartDistanceSquared = changeEdgeDirection.LengthSquared();

                            if (checkEdgeStartDistanceSquared <= currentEdgeLengthSquared)
                            {
                                changeEdgeDirection = (checkEdgeStartPosition2 - currentEdgeEndPosition);
                                float checkEdgeEndDistanceSquared = changeEdgeDirection.LengthSquared();

                                if (checkEdgeEndDistanceSquared <= currentEdgeLengthSquared)
                                {
                                    changeEdgeDirection = (checkEdgeEndPosition2 - currentEdgeStartPosition);
                                    checkEdgeStartDistanceSquared = changeEdgeDirection.LengthSquared();

                                    if (checkEdgeStartDistanceSquared <= currentEdgeLengthSquared)
                                    {
                                        changeEdgeDirection = (checkEdgeEndPosition2 - currentEdgeEndPosition);
                                        checkEdgeEndDistanceSquared = changeEdgeDirection.LengthSquared();

                                        if (checkEdgeEndDistanceSquared <= currentEdgeLengthSquared)
                                        {
                                            // The checkEdge lies on the currentEdge - it is a partial part of the currentEdge
                                            if (currentEdgeLength == 0)
                                                currentEdgeLength = MathF.Sqrt(currentEdgeLengthSquared);

                                            changeEdgeDirection = (checkEdgeEndPosition2 - checkEdgeStartPosition2);
                                            var partialEdgeLength = changeEdgeDirection.Length();

                                            if (currentEdge.PartialEdgePolygonIndexes == null)
                                                currentEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                            currentEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(checkEdgeIndex, checkEdge.OriginalPolygonIndex));
                                            currentEdge.CoveredByPartialEdgesPercent += partialEdgeLength / currentEdgeLength;

                                            edges[currentEdgeIndex] = currentEdge; // update also the struct in the edges list

                                            checkEdge.ParentEdgeIndex = currentEdgeIndex; // mark this check edge as a partial edge part of a parent edge at currentEdgeIndex
                                            edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            #region Second pass - find also partial partial edges
            int edgesToProcessCount = 0;
            int edgesToFillHolesCount = 0;

            for (cj = 0; cj < edgesCount; cj++)
            {
                var edgeIndex = edgesWithoutNeighborIndices[cj];
                var edge = edges[edgeIndex];

                if (edge.NeighboringPolygonIndex == -1 && edge.ParentEdgeIndex == -1)
                    edgesToProcessCount++;

                float coveredByPartialEdgesPercent = edge.CoveredByPartialEdgesPercent;
                if (coveredByPartialEdgesPercent > 0 && coveredByPartialEdgesPercent < 0.999)
                    edgesToFillHolesCount++;
            }

            if (edgesToProcessCount > 0 || edgesToFillHolesCount > 0) // only in rare cases we need this second pass
            {
                int edgesToProcessCountOld;
                int edgesToFillHolesCountOld;
                int currentEdgeStartPositionIndex1;
                int currentEdgeEndPositionIndex1;
                int cj1; // looping variable

                float currentEdgePartialLength;

                do
                {
                    edgesToProcessCountOld = edgesToProcessCount;
                    edgesToFillHolesCountOld = edgesToFillHolesCount;

                    for (cj1 = 0; cj1 < edgesCount; cj1++)
                    {
                        currentEdgeIndex = edgesWithoutNeighborIndices[cj1];
                        currentEdge = edges[currentEdgeIndex];

                        if (currentEdge.ParentEdgeIndex != -1 || currentEdge.CoveredByPartialEdgesPercent > 0.999)
                            continue; // We only check real edges - skip all edges that are only parts of some other edge


                        currentEdgeStartPositionIndex1 = currentEdge.StartPositionIndex;
                        currentEdgeEndPositionIndex1 = currentEdge.EndPositionIndex;

                        currentEdgeStartPosition = positions[currentEdgeStartPositionIndex1];
                        currentEdgeEndPosition = positions[currentEdgeEndPositionIndex1];

                        currentEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                        currentEdgeDirection = System.Numerics.Vector3.Normalize(currentEdgeDirection);


                        for (ci = 0; ci < edgesCount; ci++)
                        {
                            if (cj1 == ci) // Do not check self
                                continue;

                            checkEdgeIndex = edgesWithoutNeighborIndices[ci];
                            checkEdge = edges[checkEdgeIndex];


                            bool wasEdgeProcessed = false;

                            checkEdgeStartPositionIndex = checkEdge.StartPositionIndex;
                            checkEdgeEndPositionIndex = checkEdge.EndPositionIndex;

                            checkEdgeStartPosition = positions[checkEdgeStartPositionIndex];
                            checkEdgeEndPosition = positions[checkEdgeEndPositionIndex];
                            checkEdgeDirectionNormalized = (checkEdgeEndPosition - checkEdgeStartPosition);
                            checkEdgeDirectionNormalized = System.Numerics.Vector3.Normalize(checkEdgeDirectionNormalized);


                            var parallelCross = System.Numerics.Vector3.Cross(currentEdgeDirection, checkEdgeDirectionNormalized);
                            var parallelCrossLengthSquared = parallelCross.LengthSquared(); // We do not need Math.Sqrt because we are checking for zero

                            if (MathUtils.IsZero(parallelCrossLengthSquared)) // These 2 edges are parallel
                            {
                                changeEdgeDirection = (checkEdgeEndPosition - checkEdgeStartPosition);
                                float checkEdgeLengthSquared = changeEdgeDirection.LengthSquared();

                                if (currentEdgeStartPositionIndex1 == checkEdgeStartPositionIndex || currentEdgeStartPositionIndex1 == checkEdgeEndPositionIndex ||
                                    currentEdgeEndPositionIndex1   == checkEdgeStartPositionIndex || currentEdgeEndPositionIndex1   == checkEdgeEndPositionIndex)
                                {
                                    // In this check we know that the two edges share a position index and are on the same line
                                    // Now check if the current edge lies inside the check edge

                                    changeEdgeDirection = (currentEdgeStartPosition - checkEdgeStartPosition);
                                    bool isCurrentEdgeStartInsideCheckEdge = changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;

                                    changeEdgeDirection = (currentEdgeStartPosition - checkEdgeEndPosition);
                                    isCurrentEdgeStartInsideCheckEdge &= changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;

                                    // Now check that a currentEdgeEndPosition is inside check edge
                                    changeEdgeDirection = (currentEdgeEndPosition - checkEdgeStartPosition);
                                    bool isCurrentEdgeEndInsideCheckEdge = (changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared);

                                    changeEdgeDirection = (currentEdgeEndPosition - checkEdgeEndPosition);
                                    isCurrentEdgeEndInsideCheckEdge &= changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;

                                    if (isCurrentEdgeStartInsideCheckEdge && isCurrentEdgeEndInsideCheckEdge)
                                    {
                                        // The currentEdge is covered by this checkEdge - add it as a partial edge of the checkEdge
                                        currentEdgePartialLength = (float)Math.Sqrt(checkEdgeLengthSquared);

                                        changeEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                                        var partialEdgeLength = changeEdgeDirection.Length();

                                        if (checkEdge.PartialEdgePolygonIndexes == null)
                                            checkEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                        checkEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(currentEdgeIndex, currentEdge.OriginalPolygonIndex));
                                        checkEdge.CoveredByPartialEdgesPercent += partialEdgeLength / currentEdgePartialLength;

                                        edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list

                                        currentEdge.ParentEdgeIndex = currentEdgeIndex; // mark the current edge as a partial edge
                                        edges[currentEdgeIndex] = currentEdge; // update also the struct in the edges list

                                        if (checkEdge.CoveredByPartialEdgesPercent > 0.999)
                                            edgesToFillHolesCount--;

                                        edgesToProcessCount--;

                                        wasEdgeProcessed = true;
                                    }
                                }

                                // If edge was not processed yet then there is possibility that the current edge overlaps with the check edge but does not lie fully inside it;
                                // in this case a new edge is added
                                if (!wasEdgeProcessed)
                                {
                                    var checkPartialPolygonEdges = checkEdge.PartialEdgePolygonIndexes;
                                    if (checkPartialPolygonEdges != null && checkEdge.CoveredByPartialEdgesPercent < 0.999)
                                    {
                                        for (var pi = 0; pi < checkPartialPolygonEdges.Count; pi++)
                                        {
                                            var partialPolygonEdgeIndex = checkPartialPolygonEdges[pi].Item1;

                                            var partialPolygonEdgeMeshEdge = edges[partialPolygonEdgeIndex];
                                            var partialPolygonEdgeStartPositionIndex = partialPolygonEdgeMeshEdge.StartPositionIndex;
                                            var partialPolygonEdgeEndPositionIndex = partialPolygonEdgeMeshEdge.EndPositionIndex;

                                            // check equal start or end indexes; no matter which is start and which is end
                                            if (currentEdgeStartPositionIndex1 == partialPolygonEdgeStartPositionIndex || currentEdgeStartPositionIndex1 == partialPolygonEdgeEndPositionIndex ||
                                                currentEdgeEndPositionIndex1   == partialPolygonEdgeStartPositionIndex || currentEdgeEndPositionIndex1   == partialPolygonEdgeEndPositionIndex)
                                            {
                                                // The current edge shares a position index with a partial edge of the check edge
                                                // Now check if the current edge lies inside the check edge

                                                changeEdgeDirection = (currentEdgeStartPosition - checkEdgeStartPosition);
                                                bool isCurrentEdgeStartInsideCheckEdge = changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;

                                                changeEdgeDirection = (currentEdgeStartPosition - checkEdgeEndPosition);
                                                isCurrentEdgeStartInsideCheckEdge &= changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;


                                                // Now check that a currentEdgeEndPosition is inside check edge
                                                changeEdgeDirection = (currentEdgeEndPosition - checkEdgeStartPosition);
                                                bool isCurrentEdgeEndInsideCheckEdge = (changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared);

                                                changeEdgeDirection = (currentEdgeEndPosition - checkEdgeEndPosition);
                                                isCurrentEdgeEndInsideCheckEdge &= changeEdgeDirection.LengthSquared() <= checkEdgeLengthSquared;

                                                if (isCurrentEdgeStartInsideCheckEdge && isCurrentEdgeEndInsideCheckEdge)
                                                {
                                                    // The currentEdge is covered by this checkEdge - add it as a partial edge of the checkEdge
                                                    currentEdgePartialLength = (float)Math.Sqrt(checkEdgeLengthSquared);

                                                    changeEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                                                    var partialEdgeLength = (float)changeEdgeDirection.Length();

                                                    if (checkEdge.PartialEdgePolygonIndexes == null)
                                                        checkEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                                    checkEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(currentEdgeIndex, currentEdge.OriginalPolygonIndex));
                                                    checkEdge.CoveredByPartialEdgesPercent += partialEdgeLength / currentEdgePartialLength;

                                                    edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list

                                                    currentEdge.ParentEdgeIndex = currentEdgeIndex; // mark the current edge as a partial edge
                                                    edges[currentEdgeIndex] = currentEdge; // update also the struct in the edges list

                                                    if (checkEdge.CoveredByPartialEdgesPercent > 0.999)
                                                        edgesToFillHolesCount--;

                                                    edgesToProcessCount--;

                                                    wasEdgeProcessed = true;

                                                    break;
                                                } // if (currentEdgeStart/EndIndex_isInside_checkEdgeStart/EndIndex)
                                                else if (isCurrentEdgeStartInsideCheckEdge)
                                                {
                                                    // Only the start of the currentEdge is inside the checkEdge - add a new edge that ends at the currentEdge end

                                                    changeEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                                                    currentEdgeLengthSquared = changeEdgeDirection.LengthSquared();

                                                    changeEdgeDirection = (checkEdgeEndPosition - currentEdgeStartPosition);
                                                    bool isCheckEdgeEndInsideCurrentEdge = changeEdgeDirection.LengthSquared() <= currentEdgeLengthSquared;

                                                    changeEdgeDirection = (checkEdgeEndPosition - currentEdgeEndPosition);
                                                    isCheckEdgeEndInsideCurrentEdge &= changeEdgeDirection.LengthSquared() <= currentEdgeLengthSquared;


                                                    int commonPointIndex;
                                                    if (isCheckEdgeEndInsideCurrentEdge)
                                                         commonPointIndex = checkEdgeStartPositionIndex;
                                                    else commonPointIndex = checkEdgeEndPositionIndex;

                                                    var newEdge = new MeshEdge(commonPointIndex, currentEdgeEndPositionIndex1);
                                                    newEdge.OriginalPolygonIndex = checkEdge.OriginalPolygonIndex; // we add a virtual edge; here we copy original polygon index from the check edge

                                                    var newEdgeIndex = edges.Count;

                                                    // Set parent edge
                                                    newEdge.ParentEdgeIndex = currentEdgeIndex;
                                                    edges.Add(newEdge);


                                                    changeEdgeDirection = (checkEdgeStartPosition - currentEdgeEndPosition);
                                                    currentEdgePartialLength = (float)changeEdgeDirection.Length();

                                                    // When the currentEdge is longer, the new edge is added to the currentEdge
                                                    if (currentEdgeLengthSquared > checkEdgeLengthSquared)
                                                    {
                                                        checkEdge.CoveredByPartialEdgesPercent += currentEdgePartialLength / (float)Math.Sqrt(checkEdgeLengthSquared);
                                                        edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list

                                                        checkEdge = currentEdge;
                                                        checkEdgeIndex = currentEdgeIndex;

                                                        checkEdgeLengthSquared = currentEdgeLengthSquared;
                                                    }


                                                    if (checkEdge.PartialEdgePolygonIndexes == null)
                                                        checkEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                                    checkEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(newEdgeIndex, newEdge.OriginalPolygonIndex));
                                                    checkEdge.CoveredByPartialEdgesPercent += currentEdgePartialLength / (float)Math.Sqrt(checkEdgeLengthSquared);

                                                    edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list


                                                    if (checkEdge.CoveredByPartialEdgesPercent > 0.999)
                                                        edgesToFillHolesCount--;

                                                    edgesToProcessCount--;

                                                    wasEdgeProcessed = true;
                                                    break;

                                                } // if (isCurrentEdgeStartInsideCheckEdge)
                                                else if (isCurrentEdgeEndInsideCheckEdge)
                                                {
                                                    // Only the end of the currentEdge is inside the checkEdge - add a new edge that ends at the currentEdge end

                                                    changeEdgeDirection = (currentEdgeEndPosition - currentEdgeStartPosition);
                                                    currentEdgeLengthSquared = changeEdgeDirection.LengthSquared();

                                                    changeEdgeDirection = (checkEdgeStartPosition - currentEdgeStartPosition);
                                                    bool isCheckEdgeStartInsideCurrentEdge = changeEdgeDirection.LengthSquared() <= currentEdgeLengthSquared;

                                                    changeEdgeDirection = (checkEdgeStartPosition - currentEdgeEndPosition);
                                                    isCheckEdgeStartInsideCurrentEdge &= changeEdgeDirection.LengthSquared() <= currentEdgeLengthSquared;

                                                    int commonPointIndex;
                                                    if (isCheckEdgeStartInsideCurrentEdge)
                                                        commonPointIndex = checkEdgeStartPositionIndex;
                                                    else commonPointIndex = checkEdgeEndPositionIndex;

                                                    var newEdge = new MeshEdge(commonPointIndex, currentEdgeEndPositionIndex1);
                                                    newEdge.OriginalPolygonIndex = checkEdge.OriginalPolygonIndex; // we add a virtual edge; here we copy original polygon index from the check edge

                                                    var newEdgeIndex = edges.Count;

                                                    // Set parent edge
                                                    newEdge.ParentEdgeIndex = currentEdgeIndex;
                                                    edges.Add(newEdge);


                                                    changeEdgeDirection = (checkEdgeEndPosition - currentEdgeEndPosition);
                                                    currentEdgePartialLength = (float)changeEdgeDirection.Length();

                                                    // When the currentEdge is longer, the new edge is added to the currentEdge
                                                    if (currentEdgeLengthSquared > checkEdgeLengthSquared)
                                                    {
                                                        checkEdge.CoveredByPartialEdgesPercent += currentEdgePartialLength / (float)Math.Sqrt(checkEdgeLengthSquared);
                                                        edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list

                                                        checkEdge = currentEdge;
                                                        checkEdgeIndex = currentEdgeIndex;

                                                        checkEdgeLengthSquared = currentEdgeLengthSquared;
                                                    }


                                                    if (checkEdge.PartialEdgePolygonIndexes == null)
                                                        checkEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                                    checkEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(newEdgeIndex, newEdge.OriginalPolygonIndex));
                                                    checkEdge.CoveredByPartialEdgesPercent += currentEdgePartialLength / (float)Math.Sqrt(checkEdgeLengthSquared);

                                                    edges[checkEdgeIndex] = checkEdge; // update also the struct in the edges list


                                                    if (checkEdge.CoveredByPartialEdgesPercent > 0.999)
                                                        edgesToFillHolesCount--;

                                                    edgesToProcessCount--;

                                                    wasEdgeProcessed = true;
                                                    break;

                                                } // if (isCurrentEdgeEndInsideCheckEdge)
                                            } // if (isCurrentEdgeStart/EndIndex_isInside_checkEdge)
                                        } // for checkParts
                                    }
                                }
                            }



                            if (edgesToProcessCount == 0) // If all edges are processed then continue
                                break;
                        } // for check edges
                    } // for current edges

                    if (edgesToProcessCount > 0 && edgesToProcessCount < edgesToProcessCountOld)
                        continue;  // we can do at least one more loop

                    if (edgesToFillHolesCount > 0 && edgesToFillHolesCount < edgesToFillHolesCountOld)
                        continue; // we can do at least one more loop


                    break; // No more edges can be processed
                } while (true);
            }
            #endregion

        }



        /// <summary>
        /// Prints model statistics to debug console output.
        /// </summary>
        public void Dump(bool dumpPositions = true, bool dumpPolygons = true, bool dumpEdges = true)
        {
            DebugLogger.WriteDebugLine(GetMeshAnalyzerInfo(dumpPositions, dumpPolygons, dumpEdges, true));
        }

        /// <summary>
        /// Returns a text with the positions, polygons and edges counts and, when requested, their lists.
        /// </summary>
        public string GetMeshAnalyzerInfo(bool showPositions, bool showPolygons, bool showEdges, bool showIndexes)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"MeshAnalyzer: Positions: {Positions?.Count ?? 0}, Polygons: {Polygons?.Count ?? 0}, Edges: {Edges?.Count ?? 0}");

            if (showPositions && Positions != null)
            {
                sb.AppendLine("Positions:");
                for (int i = 0; i < Positions.Count; i++)
                    sb.AppendLine(showIndexes ? $"  [{i}] {Positions[i]}" : $"  {Positions[i]}");
            }

            if (showPolygons && Polygons != null)
            {
                sb.AppendLine("Polygons:");
                for (int i = 0; i < Polygons.Count; i++)
                    sb.AppendLine(showIndexes ? $"  [{i}] {Polygons[i]}" : $"  {Polygons[i]}");
            }

            if (showEdges && Edges != null)
            {
                sb.AppendLine("Edges:");
                for (int i = 0; i < Edges.Count; i++)
                    sb.AppendLine(showIndexes ? $"  [{i}] {Edges[i]}" : $"  {Edges[i]}");
            }

            return sb.ToString();
        }
    }
}
