using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// The working buffers and pools are instance fields that each call fills and clears, so calls on
/// one instance must not overlap.
/// </summary>
public class EdgeLinesFactory
{
    private List<Vector3>? _uniqueTrianglePositions;
    private List<int>? _uniqueTrianglePositionOriginalIndices;
    private Dictionary<PositionKey2, int>? _uniqueTriangleIndices;
    /// <summary>
    /// Indexed by the lower position index of an edge. Each entry's Index is the higher index,
    /// Position is the first triangle's normal, and Cosine is the largest dot product seen with a
    /// later triangle's normal. A Cosine of -1 means only one triangle has used the edge so far.
    /// </summary>
    private List<RotationState>?[]? _triangleIndexToEdges;
    private List<EdgeLineCandidate>? _notSharedIndexLines;
    private Dictionary<EdgeGroupKey, List<EdgeLineCandidate>>? _sharedIndexLinesByCenterPositionKey;
    private PositionKey2[]? _edgeKeysToCheck;

    private ObjectPool<RotationState>? _indexLineEdgePool;
    private ObjectPool<List<RotationState>>? _indexLineEdgeListsPool;
    private ObjectPool<EdgeLineCandidate>? _indexLinePool;
    private ObjectPool<List<EdgeLineCandidate>>? _indexLineListsPool;

    /// <summary>
    /// Gets or sets a value that specifies whether the factory should process edges 
    /// that are not fully covered by neighboring triangles.
    /// When enabled, atop of fully covered edges that are added to EdgeLineIndices
    /// the factory also determines partially covered edges and adds only the part that is not covered.
    /// </summary>
    /// <remarks>
    /// This is a slow process and should be enabled only if needed.<br />
    /// The default value is true.
    /// </remarks>
    public bool ProcessPartiallyCoveredEdges { get; set; }

    /// <summary>
    /// Gets or sets a value that specifies whether the factory should map all duplicate positions into one unique position.<br />
    /// This means that also triangles that have the same positions will be processed together.
    /// </summary>
    /// <remarks>
    /// Disable this only if it is clear that every triangle has unique positions.<br />
    /// The default value is true.
    /// </remarks>
    public bool ProcessDuplicatePositions { get; set; }

    /// <summary>
    /// Gets or sets the value that specifies whether to add also all outer edges ofthemesh.<br />
    /// Outer edges are edges that are not shared between any triangles.
    /// </summary>
    /// <value>The value indicating whether to add mesh outer edges.</value>
    /// <remarks>
    /// When this is true (default) then all outer edges are added to the result <b>edgeLinePositions</b>.
    /// When this is false then only non-coplanar edges are added.
    /// </remarks>
    public bool AddMeshOuterEdges { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to cache intermediate objects between several calls of CreateEdgeLineIndices.<br />
    /// If false, the intermediate objects are released after each call.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [cache intermediate objects]; otherwise, <c>false</c>.
    /// </value>
    /// <remarks>
    /// The default value is true.
    /// </remarks>
    public bool CacheIntermediateObjects { get; set; }

    /// <summary>
    /// Gets or sets the float precision imprecision tolerance.
    /// </summary>
    /// <value>
    /// The float value tolerance.
    /// </value>
    public float FloatImprecisionTolerance { get; set; } = (float)0.0001;


    /// <summary>
    /// Initializes a new instance of the class.
    /// </summary>
    public EdgeLinesFactory()
    {
        ProcessPartiallyCoveredEdges = true;
        ProcessDuplicatePositions = true;
        AddMeshOuterEdges = true;
        CacheIntermediateObjects = true;
    }


    /// <summary>
    /// Gets the edge lines positions that can be used to visualize the edges of the mesh data.
    /// </summary>
    /// <param name="sceneNode">SceneNode with the mesh data whose edges will be returned</param>
    /// <param name="edgeStartAngleInDegrees">angle to check if two triangles meet at a sharp edge; typically value between 0 and 45</param>
    /// <param name="parentTransform">optional transformation of the parent</param>
    /// <returns>List of Vector3 values - each two positions define the start and end of one edge</returns>
    public List<Vector3> CreateEdgeLines(SceneNode sceneNode, float edgeStartAngleInDegrees, Transformations.Transform? parentTransform = null)
    {
        var edgeLinePositions = new List<Vector3>();

        AddEdgeLines(sceneNode, edgeStartAngleInDegrees, edgeLinePositions, parentTransform);

        return edgeLinePositions;
    }


    /// <summary>
    /// Appends to linePositions without clearing it. Nodes other than GroupNode and ModelNode add
    /// nothing.
    /// </summary>
    public void AddEdgeLines(SceneNode sceneNode, float edgeStartAngleInDegrees, List<Vector3> linePositions, Transform? parentTransform = null)
    {
        var combinedTransform = TransformationUtils.CombineTransformations(parentTransform, sceneNode.Transform, updateExistingTransform: false);

        // A missing or identity transform skips the per-position transform below.
        bool hasTransformation = combinedTransform != null && !combinedTransform.IsIdentity;

        var transformMatrix = hasTransformation ? combinedTransform!.Value : Matrix4x4.Identity;

        if (sceneNode is GroupNode groupNode)
        {
            AddEdgeLinesGroupNodeInternal(groupNode, edgeStartAngleInDegrees, ref transformMatrix, hasTransformation, linePositions);
        }
        else if (sceneNode is ModelNode modelNode)
        {
            AddEdgeLinesModelNodeInternal(modelNode, edgeStartAngleInDegrees, ref transformMatrix, hasTransformation, linePositions);
        }
    }


    private void AddEdgeLinesGroupNodeInternal(GroupNode groupNode, float edgeStartAngleInDegrees, ref Matrix4x4 transformMatrix, bool hasTransformation, List<Vector3> linePositions)
    {
        foreach (var childNode in groupNode)
        {
            Matrix4x4 childTransformMatrix;

            // System.Numerics uses row vectors, so child * parent applies the child transform
            // first. When nothing has been applied yet, transformMatrix is Identity and the child
            // matrix is used directly.
            if (childNode.Transform != null && !childNode.Transform.IsIdentity)
            {
                // First transformation in the hierarchy
                if (!hasTransformation)
                {
                    childTransformMatrix = childNode.Transform.Value;
                    // This also changes the flag for later siblings. Their matrix is still
                    // Identity * transform, so the result is the same.
                    hasTransformation = true;
                }
                else
                {
                    childTransformMatrix = childNode.Transform.Value * transformMatrix;
                }
            }
            else
            {
                childTransformMatrix = transformMatrix;
            }

            if (childNode is GroupNode childGroupNode)
            {
                AddEdgeLinesGroupNodeInternal(childGroupNode, edgeStartAngleInDegrees, ref childTransformMatrix, hasTransformation, linePositions);
            }
            else if (childNode is ModelNode childModelNode)
            {
                AddEdgeLinesModelNodeInternal(childModelNode, edgeStartAngleInDegrees, ref childTransformMatrix, hasTransformation, linePositions);
            }
        }
    }


    private void AddEdgeLinesModelNodeInternal(ModelNode modelNode, float edgeStartAngleInDegrees, ref Matrix4x4 transformMatrix, bool hasTransformation, List<Vector3> linePositions)
    {
        var mesh = modelNode.GetMesh();

        if (mesh == null)
            return;

        var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
        var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);

        if (positions == null || positions.Length == 0)
            return;

        // Without indices, each consecutive three positions form one triangle.
        if (triangleIndices == null) // No indices - just read as triangles
        {
            var positionsLength = positions.Length;

            triangleIndices = new int[positionsLength];

            for (var i = 0; i < positionsLength; i++)
                triangleIndices[i] = i;
        }


        // A stored channel is reused whatever edgeStartAngleInDegrees is, so a different angle has
        // no effect once the channel is set.
        var edgeLineIndices = mesh.GetDataChannel<List<int>>(MeshDataChannelTypes.EdgeLineIndices);
        if (edgeLineIndices == null)
            edgeLineIndices = CreateEdgeLineIndices(positions, triangleIndices, edgeStartAngleInDegrees);

        // Locked meshes do not store the result, so their edges are recomputed on every call.
        if (!mesh.IsLocked)
            mesh.SetDataChannel(MeshDataChannelTypes.EdgeLineIndices, edgeLineIndices);


        if (hasTransformation)
        {
            var localTransformMatrix = transformMatrix;

            // Each pair of indices becomes a pair of positions, one line segment.
            for (var i = 0; i < edgeLineIndices.Count; ++i)
            {
                var position = positions[edgeLineIndices[i]];
                var transformedPosition = Vector3.Transform(position, localTransformMatrix);

                linePositions.Add(transformedPosition);
            }
        }
        else
        {
            for (var i = 0; i < edgeLineIndices.Count; ++i)
            {
                var position = positions[edgeLineIndices[i]];
                linePositions.Add(position);
            }
        }
    }

    /// <summary>
    /// Creates the indices of the edge lines for the mesh that is defined by the positions and triangleIndices.
    /// Each two indices define the start and end position of one edge line.
    /// </summary>
    /// <param name="positions">mesh positions</param>
    /// <param name="triangleIndices">mesh triangle indices</param>
    /// <param name="edgeStartAngleInDegrees">angle to check if two triangles meet at a sharp edge</param>
    /// <returns>List of edge line indices</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public List<int> CreateEdgeLineIndices(Vector3[] positions, int[] triangleIndices, float edgeStartAngleInDegrees)
    {
        var positionsLength = positions.Length;
        var triangleIndicesLength = triangleIndices.Length;


        // Fewer than three positions cannot form a triangle.
        if (positionsLength < 3)
        {
            return [];
        }

        // Exactly three positions are taken as one triangle, and triangleIndices is not read. Only
        // its outer edges can be produced.
        if (positionsLength == 3)
        {
            List<int> lineIndices;
            if (AddMeshOuterEdges)
                lineIndices = [0, 1, 1, 2, 2, 0];
            else
                lineIndices = [];

            return lineIndices;
        }

        // Four positions take the two-triangle path.
        if (positionsLength == 4)
        {
            return AddEdgeLinesFor2TrianglesTest(positions, triangleIndices, edgeStartAngleInDegrees);
        }


        // Capacity guess that assumes about half the positions are duplicates. For example, 1000
        // positions give 500.
        var approximatelyUniquePositions = (int)(positionsLength * 0.5);

        List<Vector3> trianglePositions;
        List<int> trianglePositionsOriginalIndices;
        var newTriangleIndices = new int[triangleIndicesLength];

        if (ProcessDuplicatePositions)
        {
            if (_uniqueTrianglePositions == null)
                _uniqueTrianglePositions = new List<Vector3>(approximatelyUniquePositions);

            if (_uniqueTrianglePositionOriginalIndices == null)
                _uniqueTrianglePositionOriginalIndices = new List<int>(approximatelyUniquePositions);

            if (_uniqueTriangleIndices == null)
                _uniqueTriangleIndices = new Dictionary<PositionKey2, int>(approximatelyUniquePositions);


            trianglePositions = _uniqueTrianglePositions;
            trianglePositionsOriginalIndices = _uniqueTrianglePositionOriginalIndices;

            var uniqueTriangleIndices = _uniqueTriangleIndices;

            // The code that follows reads trianglePositions, newTriangleIndices and
            // trianglePositionsOriginalIndices. These hold the merged positions, the triangle
            // indices remapped to them, and the way back to the caller's indices.
            MeshUtils.DeduplicatePositionVectors(positions, triangleIndices, trianglePositions, newTriangleIndices, trianglePositionsOriginalIndices, uniqueTriangleIndices, ref _edgeKeysToCheck);
            // Cleared at once, so a cached dictionary holds no keys between calls.
            uniqueTriangleIndices.Clear();
        }
        else
        {
            if (_uniqueTrianglePositions == null)
                _uniqueTrianglePositions = new List<Vector3>(positionsLength);

            if (_uniqueTrianglePositionOriginalIndices == null)
                _uniqueTrianglePositionOriginalIndices = new List<int>(positionsLength);


            trianglePositions = _uniqueTrianglePositions;
            trianglePositionsOriginalIndices = _uniqueTrianglePositionOriginalIndices;

            // Identity mapping, so later code can always go through
            // trianglePositionsOriginalIndices.
            for (var i = 0; i < positionsLength; i++)
            {
                trianglePositions.Add(positions[i]);
                trianglePositionsOriginalIndices.Add(i);
            }

            for (var i = 0; i < triangleIndicesLength; i++)
            {
                newTriangleIndices[i] = triangleIndices[i];
            }
        }

        var trianglePositionsLength = trianglePositions.Count;

        // Reused only when large enough. Every entry must be null on entry, which the cleanup loop
        // and the uncached reset both ensure.
        if (_triangleIndexToEdges == null || _triangleIndexToEdges.Length < trianglePositionsLength)
            _triangleIndexToEdges = new List<RotationState>?[trianglePositionsLength];

        var triangleIndexToEdges = _triangleIndexToEdges;


        if (_indexLineEdgePool == null)
            _indexLineEdgePool = new ObjectPool<RotationState>(trianglePositionsLength, null, resetOnReturn: true);

        if (_indexLineEdgeListsPool == null)
            _indexLineEdgeListsPool = new ObjectPool<List<RotationState>>(trianglePositionsLength, clearList => clearList.Clear(), resetOnReturn: true);


        var notUniqueTrianglesCount = 0;

        // For example, 30 degrees gives about 0.866. Triangles whose normals differ by 40 degrees
        // have a cosine of about 0.766, which is at most 0.866, so their edge is kept.
        var startAngleCos = Math.Cos(edgeStartAngleInDegrees * Math.PI / 180); // convert from degrees to radians

        // Important: operations on triangle indices must not make triangle clockwise (swap two indices instead of flipping one triangle)  

        // newTriangleIndices.Length must be divisible by 3 - we need to check this in case someone sets wrong indices and positions (to avoid crash)
        triangleIndicesLength -= triangleIndicesLength % 3;

        // Indices are processed in whole triangles only. For example, 14 indices are read as 12,
        // and the last two are ignored.
        for (var i = 0; i < triangleIndicesLength; i += 3)
        {
            var p1 = trianglePositions[newTriangleIndices[i + 0]];
            var p2 = trianglePositions[newTriangleIndices[i + 1]];
            var p3 = trianglePositions[newTriangleIndices[i + 2]];

            var v1 = new Vector3(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z);
            var v2 = new Vector3(p3.X - p1.X, p3.Y - p1.Y, p3.Z - p1.Z);

            var normal = Vector3.Cross(v1, v2);

            normal = Vector3.Normalize(normal);
            // A degenerate triangle has a zero cross product, which normalizes to NaN. Such a
            // triangle is skipped and contributes no edges.
            if (float.IsNaN(normal.X))
                continue;

            for (var j = 0; j < 3; j++)
            {
                // Visits the edges (0,1), (1,2) and (2,0) of the current triangle.
                var i1 = i + j;
                var i2 = i + ((j + 1) % 3);

                var i1Value = newTriangleIndices[i1];
                var i2Value = newTriangleIndices[i2];

                // Make the i1 value to be less than i2 value
                if (i1Value > i2Value)
                {
                    (i1Value, i2Value) = (i2Value, i1Value);
                }

                // Keying by the smaller index lets both triangles that share an edge find the same
                // entry, whatever their winding.
                var edges = triangleIndexToEdges[i1Value];
                if (edges == null)
                {
                    var edgeLine = _indexLineEdgePool.GetObject();
                    edgeLine.Index = i2Value;
                    edgeLine.Position = normal;
                    edgeLine.Cosine = -1;

                    edges = _indexLineEdgeListsPool.GetObject();
                    edges.Add(edgeLine);

                    triangleIndexToEdges[i1Value] = edges;
                }
                else
                {
                    var otherIndexLinesLength = edges.Count;

                    var foundLine = false;
                    for (var k = 0; k < otherIndexLinesLength; k++)
                    {
                        var otherEdgeLine = edges[k];
                        if (otherEdgeLine.Index == i2Value)
                        {
                            // With three or more triangles on an edge, each is compared with the
                            // first triangle's normal, and the largest cosine is kept. The edge
                            // then counts as sharp only if no later triangle is close to coplanar
                            // with the first.
                            var angleCos = Vector3.Dot(otherEdgeLine.Position, normal);

                            if (angleCos > otherEdgeLine.Cosine)
                                otherEdgeLine.Cosine = angleCos;

                            foundLine = true;

                            // We are only interested in this line if it has a sharp edge angle
                            if (otherEdgeLine.Cosine < startAngleCos)
                            {
                                // This is only a capacity hint for the result list, so an over- or
                                // under-count changes allocation, not output.
                                notUniqueTrianglesCount++; // This value is used to construct a new list with defined capacity
                                break;
                            }

                            break;
                        }
                    }

                    if (!foundLine)
                    {
                        var edgeLine = _indexLineEdgePool.GetObject();
                        edgeLine.Index = i2Value;
                        edgeLine.Position = normal;
                        edgeLine.Cosine = -1;

                        edges.Add(edgeLine);
                    }
                }
            }
        }


        // We are creating a new list with defined capacity to avoid memory re-allocations
        // one edge has two line indices, and we do not need to add all edges

        var edgeLineIndices = new List<int>(notUniqueTrianglesCount * 2);


        var shouldCheckPartialEdgeCoverage = ProcessPartiallyCoveredEdges;
        var addMeshOuterEdges = AddMeshOuterEdges;

        // Outer edges are collected when either flag is set, because the partial-coverage check
        // needs them even when they are not emitted directly.
        var outerEdgeLines = ProcessPartiallyCoveredEdges || AddMeshOuterEdges;

        if (outerEdgeLines)
        {
            if (_notSharedIndexLines == null)
                _notSharedIndexLines = new List<EdgeLineCandidate>();

            if (_indexLinePool == null)
                _indexLinePool = new ObjectPool<EdgeLineCandidate>(64, null, resetOnReturn: true);
        }

        var notSharedLines = outerEdgeLines ? _notSharedIndexLines : null;


        // Add to final results
        for (var i = 0; i < trianglePositionsLength; i++)
        {
            // Positions that are never the lower index of an edge have no entry.
            var uniqueEdges = triangleIndexToEdges[i];
            if (uniqueEdges == null)
                continue;

            var edgesCount = uniqueEdges.Count;

            for (var j = 0; j < edgesCount; j++)
            {
                var edge = uniqueEdges[j];

                var angle = edge.Cosine;

                // Check if the edge was not used by two triangles
                // If it was not used by two triangles then angle value is -1

                if (angle == -1) // Edge is not shared by two triangles - is located at the outer border
                {
                    if (outerEdgeLines)
                    {
                        var p1 = trianglePositions[i];
                        var p2 = trianglePositions[edge.Index];

                        // Candidates come from a pool, so every field is reassigned here. Any
                        // field left out would carry a value from an earlier use.
                        var notSharedLine = _indexLinePool!.GetObject();

                        notSharedLine.Start3 = p1;
                        notSharedLine.End3 = p2;
                        notSharedLine.FirstIndex = i;
                        notSharedLine.SecondIndex = edge.Index;
                        notSharedLine.Normal = edge.Position;
                        notSharedLine.DefinedPartJ = 0; // reset DefinedPartJ from previous usage of this cached object

                        if (notSharedLine.IndicesOfContainedLines != null)
                            notSharedLine.IndicesOfContainedLines.Clear();

                        if (shouldCheckPartialEdgeCoverage)
                        {
                            notSharedLine.SetUniqueStatus();
                        }

                        notSharedLines!.Add(notSharedLine);
                    }
                }
                else if (angle <= startAngleCos)  // Only add the line if its angle is a sharp edge
                {
                    // Output always uses the caller's original indices, not the merged position
                    // indices.
                    edgeLineIndices.Add(trianglePositionsOriginalIndices[i]);
                    edgeLineIndices.Add(trianglePositionsOriginalIndices[edge.Index]);
                }
            }
        }

        // In this part we test the partially covered edges.
        // When checking partialy covered edges then we add edgeLineIndices in this part.
        // When addMeshOuterEdges is true then we may add edgeLineIndices in this part

        if (notSharedLines != null && notSharedLines.Count > 0)
        {
            var notSharedLinesCount = notSharedLines.Count;

            // For a proper expanding of edges, we need to add all not shared edges
            if (addMeshOuterEdges && !shouldCheckPartialEdgeCoverage)
            {
                for (var i = 0; i < notSharedLinesCount; i++)
                {
                    var notSharedLine = notSharedLines[i];
                    edgeLineIndices.Add(trianglePositionsOriginalIndices[notSharedLine.FirstIndex]);
                    edgeLineIndices.Add(trianglePositionsOriginalIndices[notSharedLine.SecondIndex]);
                }
            }
            else
            {
                if (_sharedIndexLinesByCenterPositionKey == null)
                    _sharedIndexLinesByCenterPositionKey = new Dictionary<EdgeGroupKey, List<EdgeLineCandidate>>(256);

                if (_indexLineListsPool == null)
                    _indexLineListsPool = new ObjectPool<List<EdgeLineCandidate>>(notSharedLinesCount, lineLists => lineLists.Clear(), resetOnReturn: true);

                var sharedIndexLinesByCenterPositionKey = _sharedIndexLinesByCenterPositionKey;

                // Candidates are grouped by CenterPositionKey. Only candidates in the same group
                // are compared, so the pairwise loop below is quadratic per group rather than over
                // all outer edges.
                for (var i = 0; i < notSharedLinesCount; i++)
                {
                    var notSharedLine = notSharedLines[i];

                    EdgeGroupKey centerPositionKey = notSharedLine.CenterPositionKey;

                    if (!sharedIndexLinesByCenterPositionKey.TryGetValue(centerPositionKey, out var centerPositionSharedLines))
                    {
                        centerPositionSharedLines = _indexLineListsPool.GetObject();
                        sharedIndexLinesByCenterPositionKey.Add(centerPositionKey, centerPositionSharedLines);
                    }

                    centerPositionSharedLines.Add(notSharedLine);
                }


                foreach (var centerPositionLines in sharedIndexLinesByCenterPositionKey.Values)
                {
                    var centerPositionLinesCount = centerPositionLines.Count;

                    // A lone candidate has nothing to overlap with, so it can only appear as an
                    // outer edge.
                    if (centerPositionLinesCount == 1)
                    {
                        if (addMeshOuterEdges) // keep the only line as an outside edge
                        {
                            var temp = centerPositionLines[0];
                            edgeLineIndices.Add(trianglePositionsOriginalIndices[temp.FirstIndex]);
                            edgeLineIndices.Add(trianglePositionsOriginalIndices[temp.SecondIndex]);
                        }
                    }
                    else
                    {
                        for (var i = 0; i < centerPositionLinesCount; i++)
                        {
                            var line = centerPositionLines[i];

                            var index1 = line.FirstIndex;
                            var index2 = line.SecondIndex;

                            var hasIdenticalLine = false;

                            // Compare the line with next lines
                            // Checking if the found line is identical to some other line and if it has opposite direction uses a lot of CPU time

                            var s1p1 = line.Start3;
                            var s1p2 = line.End3;

                            // When we compare many edges with the same center position, we can compare their bounds first 
                            // to avoid more complex condition checking later in the loop (for many edges this gives up to twice better performance).

                            var line1MinX = MathF.Min(s1p1.X, s1p2.X);
                            var line1MaxX = MathF.Max(s1p1.X, s1p2.X);

                            var line1MinY = MathF.Min(s1p1.Y, s1p2.Y);
                            var line1MaxY = MathF.Max(s1p1.Y, s1p2.Y);

                            var line1MinZ = MathF.Min(s1p1.Z, s1p2.Z);
                            var line1MaxZ = MathF.Max(s1p1.Z, s1p2.Z);

                            // Each pair in the group is visited once (j > i), so both lines are
                            // updated in the same pass.
                            for (var j = i + 1; j < centerPositionLinesCount; j++)
                            {
                                var otherLine = centerPositionLines[j];

                                // These variables hold start and end coordinates on each axis, not
                                // minimum and maximum. The pair is skipped when neither endpoint
                                // of otherLine falls within line's extent on that axis.
                                var line2MinX = otherLine.Start3.X;
                                var line2MaxX = otherLine.End3.X;

                                // Test two other bound sides
                                if ((line2MinX < line1MinX || line2MinX > line1MaxX) && (line2MaxX < line1MinX || line2MaxX > line1MaxX))
                                    continue;


                                line2MinX = otherLine.Start3.Y;
                                line2MaxX = otherLine.End3.Y;

                                // Test two other bound sides
                                if ((line2MinX < line1MinY || line2MinX > line1MaxY) && (line2MaxX < line1MinY || line2MaxX > line1MaxY))
                                    continue;


                                line2MinX = otherLine.Start3.Z;
                                line2MaxX = otherLine.End3.Z;

                                // Test two other bound sides
                                if ((line2MinX < line1MinZ || line2MinX > line1MaxZ) && (line2MaxX < line1MinZ || line2MaxX > line1MaxZ))
                                    continue;




                                var index3 = otherLine.FirstIndex;
                                var index4 = otherLine.SecondIndex;

                                // Lines that share an index:
                                // - when they point in the same direction, they are skipped if one line continues the other
                                //   (the end of one line is the start of the other line);
                                // - when they point in opposite directions, they are skipped if they start or end at the same index.

                                hasIdenticalLine = index1 == index3 || index1 == index4 || index2 == index3 || index2 == index4;
                                if (hasIdenticalLine)
                                {
                                    if (Vector3.Dot(line.Direction, otherLine.Direction) > 0)
                                    {
                                        if (index2 == index3 || index1 == index4)
                                            continue;
                                    }
                                    else if (index2 == index4 || index1 == index3)
                                    {
                                        continue;
                                    }

                                    var movementRate = line.UniquenessAmount / otherLine.UniquenessAmount;

                                    // to avoid undefined outputs due to imprecision of floating point values 
                                    // FloatImprecisionTolerance value added to the outputs
                                    EdgeLineCandidate shorterLine;
                                    // When movementRate exceeds 1, otherLine is marked fully
                                    // covered, and its position j in this group is recorded on
                                    // line.
                                    if (movementRate > 1) // line is longer than otherLine
                                    {
                                        line.DefinedPartJ += 1f / movementRate + FloatImprecisionTolerance;
                                        otherLine.DefinedPartJ = 1f;

                                        shorterLine = line;

                                        if (shorterLine.IndicesOfContainedLines == null)
                                            shorterLine.IndicesOfContainedLines = new List<int>();

                                        // Stored indices are positions in centerPositionLines.
                                        // AddLinesIndicesFromContainedLinesHolders resolves them
                                        // against the same list.
                                        line.IndicesOfContainedLines!.Add(j);
                                    }
                                    else
                                    {
                                        line.DefinedPartJ = 1f;
                                        otherLine.DefinedPartJ += movementRate + FloatImprecisionTolerance;

                                        shorterLine = otherLine;

                                        if (shorterLine.IndicesOfContainedLines == null)
                                            shorterLine.IndicesOfContainedLines = new List<int>();

                                        otherLine.IndicesOfContainedLines!.Add(i);
                                    }
                                }


                                if (!hasIdenticalLine)
                                {
                                    // The last test checks if the start of the other line lies on the same line
                                    // as this line (the direction from this line start to the other line start
                                    // is parallel to the direction of this line).

                                    var angleSimilarity = Vector3.Dot(Vector3.Normalize(new Vector3(otherLine.Start3.X - line.Start3.X, otherLine.Start3.Y - line.Start3.Y, otherLine.Start3.Z - line.Start3.Z)), line.Direction);

                                    // With the default tolerance of 0.0001, the lines count as
                                    // collinear when |dot| > 0.9999, which is within about 0.8
                                    // degrees of parallel in either direction.
                                    hasIdenticalLine = angleSimilarity > 1 - FloatImprecisionTolerance || angleSimilarity < -1 + FloatImprecisionTolerance;

                                    if (hasIdenticalLine)
                                    {
                                        var s2p1 = otherLine.Start3;
                                        var s2p2 = otherLine.End3;

                                        // Each call gives the overlap fraction on one axis. The
                                        // largest of the three is used because an axis on which
                                        // the line is flat returns 0.
                                        var movement1 = GetRatioMovement(s1p1.X, s1p2.X, s2p1.X, s2p2.X);
                                        var movement2 = GetRatioMovement(s1p1.Y, s1p2.Y, s2p1.Y, s2p2.Y);
                                        var movement3 = GetRatioMovement(s1p1.Z, s1p2.Z, s2p1.Z, s2p2.Z);

                                        // FloatImprecisionTolerance is added to the values due to floating point imprecision (for example: value is 0.5 but true value is 0.4999999126)
                                        line.DefinedPartJ += MathF.Max(movement1.Item1, MathF.Max(movement2.Item1, movement3.Item1)) + FloatImprecisionTolerance;
                                        otherLine.DefinedPartJ += MathF.Max(movement1.Item2, MathF.Max(movement2.Item2, movement3.Item2)) + FloatImprecisionTolerance;
                                    }
                                }

                                // Sharp angle: only create a line if its angle is a sharp edge
                                if (hasIdenticalLine && Vector3.Dot(line.Normal, otherLine.Normal) <= startAngleCos)
                                {
                                    // Only add differences
                                    var sqrDiagonalLength = (s1p1 - s1p2).LengthSquared();

                                    var pos1 = otherLine.Start3;
                                    var pos2 = otherLine.End3;
                                    var isPos1Inside = ((pos1 - s1p1).LengthSquared() <= sqrDiagonalLength) && ((pos1 - s1p2).LengthSquared() <= sqrDiagonalLength);
                                    var isPos2Inside = ((pos2 - s1p1).LengthSquared() <= sqrDiagonalLength) && ((pos2 - s1p2).LengthSquared() <= sqrDiagonalLength);

                                    int edgeIndex1, edgeIndex2;

                                    // Both ends of otherLine lie within line, so otherLine itself
                                    // is the sharp part to emit.
                                    if (isPos1Inside && isPos2Inside)
                                    {
                                        edgeIndex1 = otherLine.FirstIndex;
                                        edgeIndex2 = otherLine.SecondIndex;
                                    }
                                    else
                                    {
                                        var sqrDiagonalLength2 = (pos1 - pos2).LengthSquared();

                                        var isPos3Inside = ((s1p1 - pos1).LengthSquared() <= sqrDiagonalLength2) && ((s1p1 - pos2).LengthSquared() <= sqrDiagonalLength2);

                                        // Partial overlap: the emitted segment runs from the end
                                        // of otherLine that lies inside line to the end of line
                                        // that lies inside otherLine. If neither end of line is
                                        // inside, the whole line is used.
                                        if (isPos1Inside)
                                        {
                                            if (isPos3Inside && (line.FirstIndex != otherLine.FirstIndex))
                                            {
                                                edgeIndex1 = line.FirstIndex;
                                                edgeIndex2 = otherLine.FirstIndex;
                                            }
                                            else
                                            {
                                                var isPos4Inside = ((s1p2 - pos1).LengthSquared() <= sqrDiagonalLength2) && ((s1p2 - pos2).LengthSquared() <= sqrDiagonalLength2);

                                                if (isPos4Inside)
                                                {
                                                    edgeIndex1 = otherLine.FirstIndex;
                                                    edgeIndex2 = line.SecondIndex;
                                                }
                                                else
                                                {
                                                    edgeIndex1 = line.FirstIndex;
                                                    edgeIndex2 = line.SecondIndex;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (isPos3Inside && (line.FirstIndex != otherLine.SecondIndex))
                                            {
                                                edgeIndex1 = line.FirstIndex;
                                                edgeIndex2 = otherLine.SecondIndex;
                                            }
                                            else
                                            {
                                                var isPos4Inside = ((s1p2 - pos1).LengthSquared() <= sqrDiagonalLength2) && ((s1p2 - pos2).LengthSquared() <= sqrDiagonalLength2);

                                                if (isPos4Inside)
                                                {
                                                    edgeIndex1 = otherLine.SecondIndex;
                                                    edgeIndex2 = line.SecondIndex;
                                                }
                                                else
                                                {
                                                    edgeIndex1 = line.FirstIndex;
                                                    edgeIndex2 = line.SecondIndex;
                                                }
                                            }
                                        }
                                    }

                                    edgeLineIndices.Add(trianglePositionsOriginalIndices[edgeIndex1]);
                                    edgeLineIndices.Add(trianglePositionsOriginalIndices[edgeIndex2]);
                                }
                            }


                            // By this point every pair that includes this line has been compared.
                            // Earlier lines updated it while they were the outer line, so
                            // DefinedPartJ is final. A value below 1 means part of the edge is not
                            // covered.
                            if (addMeshOuterEdges && line.DefinedPartJ < 1)
                            {
                                // Add also partial edges with a very small covered part

                                // Consider the edge fully open if its defined part is very small
                                var isTrueOpenEdge = line.DefinedPartJ < 0.01f;

                                if (isTrueOpenEdge)
                                {
                                    edgeLineIndices.Add(trianglePositionsOriginalIndices[index1]);
                                    edgeLineIndices.Add(trianglePositionsOriginalIndices[index2]);
                                }
                                else
                                {
                                    // Otherwise only the uncovered remainders recorded through
                                    // contained lines are emitted.
                                    if (line.IndicesOfContainedLines != null)
                                        this.AddLinesIndicesFromContainedLinesHolders(line, centerPositionLines, trianglePositionsOriginalIndices, edgeLineIndices);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Pooled objects are returned and collections cleared, so their capacity carries over to
        // the next call.
        if (CacheIntermediateObjects)
        {
            _uniqueTrianglePositions!.Clear();
            _uniqueTrianglePositionOriginalIndices!.Clear();
            _uniqueTriangleIndices?.Clear();

            if (_notSharedIndexLines != null && _indexLinePool != null)
            {
                for (var i = _notSharedIndexLines.Count - 1; i >= 0; i--)
                    _indexLinePool.ReturnObject(_notSharedIndexLines[i]);

                _notSharedIndexLines.Clear();
            }

            // Nulling each entry restores the all-null state that the next call relies on. The
            // whole array is scanned because a larger array from an earlier call may be reused.
            if (_triangleIndexToEdges != null)
            {
                for (var i = _triangleIndexToEdges.Length - 1; i >= 0; i--)
                {
                    var edges = _triangleIndexToEdges[i];
                    if (edges != null)
                    {
                        for (var j = edges.Count - 1; j >= 0; j--)
                        {
                            _indexLineEdgePool!.ReturnObject(edges[j]);
                        }

                        _indexLineEdgeListsPool!.ReturnObject(edges);

                        _triangleIndexToEdges[i] = null;
                    }
                }
            }

            if (notSharedLines != null && _indexLinePool != null)
            {
                for (var i = notSharedLines.Count - 1; i >= 0; i--)
                    _indexLinePool.ReturnObject(notSharedLines[i]);
            }

            if (_sharedIndexLinesByCenterPositionKey != null && _indexLineListsPool != null)
            {
                foreach (var indexLinesList in _sharedIndexLinesByCenterPositionKey.Values)
                {
                    _indexLineListsPool!.ReturnObject(indexLinesList);
                }

                _sharedIndexLinesByCenterPositionKey.Clear();
            }
        }
        else // ! CacheIntermediateObjects
        {
            // Everything is released, so the next call allocates new buffers and pools.
            _uniqueTrianglePositions = null;
            _uniqueTrianglePositionOriginalIndices = null;
            _uniqueTriangleIndices = null;
            _notSharedIndexLines = null;
            _sharedIndexLinesByCenterPositionKey = null;
            _triangleIndexToEdges = null;
            _edgeKeysToCheck = null;

            _indexLinePool = null;
            _indexLineEdgePool = null;
            _indexLineListsPool = null;
            _indexLineEdgeListsPool = null;
        }

        return edgeLineIndices;
    }


    #region Private methods for CalculateEdgeLines
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private List<int> AddEdgeLinesFor2TrianglesTest(Vector3[] positions, int[] triangleIndices, float edgeStartAngleInDegrees)
    {
        // Any index count other than six returns nothing, even when AddMeshOuterEdges is true.
        if (triangleIndices.Length != 6)
            return [];

        // Get the normal of the first triangle
        var p1 = positions[triangleIndices[0]];
        var p2 = positions[triangleIndices[1]];
        var p3 = positions[triangleIndices[2]];

        var v1 = p2 - p1;
        var v2 = p3 - p1;

        var normal1 = Vector3.Normalize(Vector3.Cross(v1, v2));


        // Get the normal of the second triangle
        var p11 = positions[triangleIndices[3]];
        var p22 = positions[triangleIndices[4]];
        var p33 = positions[triangleIndices[5]];

        var v3 = p22 - p11;
        var v4 = p33 - p11;

        var normal2 = Vector3.Normalize(Vector3.Cross(v3, v4));


        var cosAngle1 = Vector3.Dot(normal1, normal2);
        // Normals whose cosine IsOne reports as one are treated as coplanar and never give a sharp
        // edge.
        var isSingularCase = MathUtils.IsOne(cosAngle1);

        var hasSharpAngle = !isSingularCase && cosAngle1 < MathF.Cos(edgeStartAngleInDegrees * MathF.PI / 180);

        // Nothing can be produced when the shared edge is not sharp and outer edges are off.
        if (!hasSharpAngle && !AddMeshOuterEdges)
            return [];


        // Find the indices that connect two triangles
        // When connecting two triangles, we must omit the shared edge and use only four points of the outer edge to create the border

        var sharedIndexCounters = new int[4];
        // Indices must lie in 0..3 because the counter array has four slots. A larger index throws
        // IndexOutOfRangeException.
        var firstSharedIndex = -1;
        var secondSharedIndex = -1;
        var isValid = false;
        for (var i = 0; i < triangleIndices.Length; i++)
        {
            var index = triangleIndices[i];

            var count = sharedIndexCounters[index] + 1;

            // An index seen twice belongs to both triangles. Two triangles sharing one edge give
            // exactly two such indices.
            if (count == 2)
            {
                if (firstSharedIndex == -1)
                    firstSharedIndex = index;
                else
                    secondSharedIndex = index;
            }
            else if (count > 2) // That should never happen because each triangle has different three indices
            {
                // Setting isValid sends the mesh to the branch that draws all six triangle edges.
                isValid = true;
            }

            sharedIndexCounters[index] = count;
        }

        // Without two shared indices there is no common edge, so the same branch is taken.
        isValid |= firstSharedIndex == -1 || secondSharedIndex == -1; // That should never happen

        if (isValid)
        {
            if (AddMeshOuterEdges)
            {
                // Add all edges of both triangles
                var fourEdgesIndices = new List<int>(12);
                for (var triangleIndex = 0; triangleIndex < 2; triangleIndex++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        var i1 = (triangleIndex * 3) + j;
                        var i2 = (triangleIndex * 3) + (j + 1) % 3;

                        fourEdgesIndices.Add(triangleIndices[i1]);
                        fourEdgesIndices.Add(triangleIndices[i2]);
                    }
                }

                return fourEdgesIndices;
            }

            return [];
        }

        // Eight indices for the four outer edges, plus two for a sharp shared edge. With both, the
        // capacity is 10.
        var finalIndices = new List<int>((AddMeshOuterEdges ? 8 : 0) + (hasSharpAngle ? 2 : 0));

        // Add the four outer edges (skip the shared edge)
        if (AddMeshOuterEdges)
        {
            for (var triangleIndex = 0; triangleIndex < 2; triangleIndex++)
            {
                for (var j = 0; j < 3; j++)
                {
                    var i1 = (triangleIndex * 3) + j;
                    var i2 = (triangleIndex * 3) + (j + 1) % 3;

                    var index1 = triangleIndices[i1];
                    var index2 = triangleIndices[i2];

                    // Skips the shared edge in either direction, leaving the four outer edges.
                    if (index1 != firstSharedIndex || index2 != secondSharedIndex)
                    {
                        if (index1 != secondSharedIndex || index2 != firstSharedIndex)
                        {
                            finalIndices.Add(index1);
                            finalIndices.Add(index2);
                        }
                    }
                }
            }
        }

        // Add the shared edge
        if (hasSharpAngle)
        {
            finalIndices.Add(firstSharedIndex);
            finalIndices.Add(secondSharedIndex);
        }

        return finalIndices;
    }


    /// <summary>
    /// For each recorded line that shares an endpoint with this line, emits the segment between the
    /// two far endpoints, which is the uncovered remainder. For example, line A(0)–B(10) with a
    /// contained line A–C(4) emits B–C, covering 4..10.
    /// </summary>
    private void AddLinesIndicesFromContainedLinesHolders(EdgeLineCandidate line, List<EdgeLineCandidate> holdersOfLine, List<int> trianglePositionsOriginalIndices, List<int> edgeLineIndices)
    {
        if (line.IndicesOfContainedLines == null)
            return;

        var lineFirstIndex = line.FirstIndex;
        var lineSecondIndex = line.SecondIndex;

        foreach (var i in line.IndicesOfContainedLines)
        {
            // Recorded indices are positions in the same group list that was used when they were
            // added. Any index outside that list is ignored.
            if (i >= holdersOfLine.Count)
                continue;

            var otherIndexLine = holdersOfLine[i];

            int outerFirstIndex, outerSecondIndex;

            var otherIndexLineFirstIndex = otherIndexLine.FirstIndex;
            var otherIndexLineSecondIndex = otherIndexLine.SecondIndex;

            if (lineFirstIndex == otherIndexLineFirstIndex || lineFirstIndex == otherIndexLineSecondIndex)
            {
                outerFirstIndex = lineSecondIndex;

                if (lineFirstIndex == otherIndexLineFirstIndex)
                    outerSecondIndex = otherIndexLineSecondIndex;
                else
                    outerSecondIndex = otherIndexLineFirstIndex;
            }
            else if (lineSecondIndex == otherIndexLineFirstIndex || lineSecondIndex == otherIndexLineSecondIndex)
            {
                outerFirstIndex = lineFirstIndex;

                if (lineSecondIndex == otherIndexLineFirstIndex)
                    outerSecondIndex = otherIndexLineSecondIndex;
                else
                    outerSecondIndex = otherIndexLineFirstIndex;
            }
            else // Not one of the above
            {
                // A contained line that shares no endpoint with this line produces no output.
                outerFirstIndex = -1;
                outerSecondIndex = -1;
            }

            if (outerFirstIndex >= 0)
            {
                edgeLineIndices.Add(trianglePositionsOriginalIndices[outerFirstIndex]);
                edgeLineIndices.Add(trianglePositionsOriginalIndices[outerSecondIndex]);
            }
        }
    }

    /// <summary>
    /// Returns the overlap of two collinear segments on one axis, as a fraction of each segment's
    /// extent on that axis. For example, 0..10 and 5..15 overlap by 5 and give (0.5, 0.5), while
    /// 0..10 and 2..4 give (0.2, 1.0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private (float, float) GetRatioMovement(float line1Start, float line1End, float line2Start, float line2End)
    {
        float line1Min, line1Max;

        if (line1Start < line1End)
        {
            line1Min = line1Start;
            line1Max = line1End;
        }
        else
        {
            line1Min = line1End;
            line1Max = line1Start;
        }

        var edge1Length = line1Max - line1Min;

        float line2Min, line2Max;

        if (line2Start < line2End)
        {
            line2Min = line2Start;
            line2Max = line2End;
        }
        else
        {
            line2Min = line2End;
            line2Max = line2Start;
        }

        var edge2Length = line2Max - line2Min;


        // An axis on which either line is flat returns (0, 0), so the caller's maximum over the
        // three axes ignores it. The limits differ: 1e-6 for the first line and 1e-7 for the
        // second.
        if (edge1Length < 1e-6 || edge2Length < 1e-7)
            return (0f, 0f);


        float intersectionCut;

        // The comparisons are strict, so lines that start at the same coordinate fall through to a
        // cut of 0. For example, 0..10 and 0..5 give 0 on that axis.
        if (line1Min < line2Min && line2Min < line1Max)
        {
            // line2 starts inside line1
            if (line1Max < line2Max)
            {
                // line2 ends after line1
                intersectionCut = line1Max - line2Min;
            }
            else
            {
                // line2 is inside line1
                intersectionCut = line2Max - line2Min;
            }
        }
        else if (line2Min < line1Min && line1Min < line2Max)
        {
            // line1 starts inside line2
            if (line1Max > line2Max)
            {
                intersectionCut = line2Max - line1Min;
            }
            else
            {
                intersectionCut = line1Max - line1Min;
            }
        }
        else
        {
            intersectionCut = 0;
        }


        return (intersectionCut / edge1Length, intersectionCut / edge2Length);
    }

    #endregion
}
