using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Utilities;


/// <summary>
/// Class that represent an octree collection used for speeding up ray - triangle intersections.
/// </summary>
/// <remarks>
/// For description of an Octree see: https://en.wikipedia.org/wiki/Octree
/// </remarks>
public partial class MeshOctree
{
    /// <summary>
    /// RootNode is always defined (there is no other property/getter to retrieve root node)
    /// </summary>
    public MeshOctreeNode RootNode;

    /// <summary>
    /// Gets a value where 1 represents that 100% of the childNodeBoundingBox should be included in all six sides when it intersects with the parentNodeBoundingBox. Larger values mean higher overlap.
    /// <para>For more information see: <see cref="MeshOctreeNode.CreateChildNode"/> method</para>
    /// </summary>
    public readonly float ExpandChildBoundingBoxes;

    /// <summary>
    /// Gets a MaxNodeLevel - see <see cref="MeshOctree"/> constructors for more information
    /// </summary>
    public readonly int MaxNodeLevel;

    internal readonly Telrabex.SharpEngine.Common.PositionNormalTextureVertex[]? VertexArray;
    internal readonly Vector3[]? PositionArray;
    internal readonly int[]? IndexArray;

    private readonly float _detectTriangleEdgeHits;

    /// <summary>
    /// MeshOctree constructor.
    /// <para>
    /// It takes an array of PositionNormalTextureVertex structures and a corresponding indices array.
    /// With the help of those two data it uses constructor
    /// <see cref="MeshOctree(Telrabex.SharpEngine.Common.PositionNormalTextureVertex[],int[],Telrabex.SharpEngine.Common.BoundingBox,int,float)"/>.
    /// </para>
    /// </summary>
    /// <param name="vertexBufferArray">array of <see cref="Telrabex.SharpEngine.Common.PositionNormalTextureVertex"/> structures - could be retrieved from StandardMesh MeshObjectNode with MeshObjectNode.Mesh.Vertices</param>
    /// <param name="indicesArray">array of indexes that specifies the indices in vertexBufferArray. If null then it is assumed that there are 3 indices (v1, v2, v3) for each traingle.</param>
    /// <param name="maxNodeLevel">
    /// Defines the MaxNodeLevel of the created MeshOctree.<br/>
    /// <para>
    /// For most simple meshes, 4 significan improvements in HitTest performance can be achieved, while larger values can also be used (but then the creation of octree is much slower).
    /// </para>
    /// <para>Note that the MaxNodeLevel also defines how many BoundingBoxes will be created:</para>
    /// <para>MeshOctreeNode.CollectBoundingBoxesInLevel(levelToRetrieve) can be used to retrieve BoundingBoxes.</para>
    /// <para>a value of 4 can result from 1 to 512 BoundingBoxes (see MeshOctreeNode.CollectBoundingBoxesInLevel for more information)</para>
    /// </param>
    /// <param name="expandChildBoundingBoxes">
    /// <para>
    /// Defines how child node BoundingBoxes are extended when intersecting with parent node BoundingBoxes.<br/>
    /// Possible values are from 0 to 1.<br/>
    /// Value 1 represents that 100% of childNodeBoundingBox should be included in all six sides when intersecting with parentNodeBoundingBox.<br/>
    /// Higher value mean that child BoundingBoxes will overlap more - this will results in better pereformance for complex meshes that have many triangles (when triangles are distributed in many child BoundingBoxes).<br/>
    /// For simple meshes (average number of triangles per node less than 100) use smaller values because more overlapping will slow down HitTest methods.
    /// </para>
    /// </param>
    public MeshOctree(Telrabex.SharpEngine.Common.PositionNormalTextureVertex[] vertexBufferArray, int[]? indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        : this(vertexBufferArray, indicesArray, new Telrabex.SharpEngine.Common.BoundingBox(), maxNodeLevel, expandChildBoundingBoxes)
    {
    }

    /// <summary>
    /// MeshOctree constructor.
    /// </summary>
    /// <param name="vertexBufferArray">array of PositionNormalTextureVertex structures - could be retrieved from StandardMesh MeshObjectNode with MeshObjectNode.Mesh.Vertices</param>
    /// <param name="indicesArray">array of indexes (or null) that specifies the indices in vertexBufferArray. If null then it is assumed that there are 3 indices (v1, v2, v3) for each traingle.</param>
    /// <param name="boundingBox">Sets the <see cref="MeshOctreeNode.NodeBoundingBox"/> to root node. When undefined, it is calculated from the input mesh; it can be used to increase/decrease the root node bounding box.</param>
    /// <param name="maxNodeLevel">
    /// Defines the MaxNodeLevel of the created MeshOctree.<br/>
    /// <para>
    /// For most simple meshes, 4 significan improvements in HitTest performance can be achieved, while larger values can also be used (but then the creation of octree is much slower).
    /// </para>
    /// <para>Note that the MaxNodeLevel also defines how many BoundingBoxes will be created:</para>
    /// <para>MeshOctreeNode.CollectBoundingBoxesInLevel(levelToRetrieve) can be used to retrieve BoundingBoxes.</para>
    /// <para>a value of 4 can result from 1 to 512 BoundingBoxes (see MeshOctreeNode.CollectBoundingBoxesInLevel for more information)</para>
    /// </param>
    /// <param name="expandChildBoundingBoxes">
    /// <para>
    /// Defines how child node BoundingBoxes are extended when intersecting with parent node BoundingBoxes.<br/>
    /// Possible values are from 0 to 1.<br/>
    /// Value 1 represents that 100% of childNodeBoundingBox should be included in all six sides when intersecting with parentNodeBoundingBox.<br/>
    /// Higher value mean that child BoundingBoxes will overlap more - this will results in better pereformance for complex meshes that have many triangles (when triangles are distributed in many child BoundingBoxes).<br/>
    /// For simple meshes (average number of triangles per node less than 100) use smaller values because more overlapping will slow down HitTest methods.
    /// </para>
    /// </param>
    public MeshOctree(Telrabex.SharpEngine.Common.PositionNormalTextureVertex[] vertexBufferArray, int[]? indicesArray, Telrabex.SharpEngine.Common.BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
    {
        this.MaxNodeLevel = maxNodeLevel;
        this.ExpandChildBoundingBoxes = expandChildBoundingBoxes;

        if (boundingBox.IsUndefined)
            boundingBox = Telrabex.SharpEngine.Common.PositionNormalTextureVertex.CalculateBoundingBox(vertexBufferArray);

        this.RootNode = new MeshOctreeNode(this, nodeLevel: 1, boundingBox);

        if (indicesArray == null || indicesArray.Length == 0)
        {
            // create a default indicesArray when not passed
            // this will be used by triangles X * 3 + 0, X * 3 + 1, X * 3 + 2

            var positionsCount = vertexBufferArray.Length;
            
            indicesArray = new int[positionsCount];
            for (var i = 0; i < positionsCount; i++)
                indicesArray[i] = i;
        }


        VertexArray = vertexBufferArray;
        IndexArray = indicesArray;
        PositionArray = null;



        // min edge to hit triangle value is "(width + height + depth of the root node) * 1e-9"

        var octreeWidth = RootNode.NodeBoundingBox.SizeX + RootNode.NodeBoundingBox.SizeY + RootNode.NodeBoundingBox.SizeZ;
        _detectTriangleEdgeHits = octreeWidth > 0 ? octreeWidth * 1e-9f : 1e-7f;


        // Build the octree from the input mesh positions
        var triangleIndex = 0;
        var triangleIndexesCount = indicesArray.Length;
        triangleIndexesCount = triangleIndexesCount - (triangleIndexesCount % 3); // ensure that triangleIndexesCount is not spliting the triangles (we want to have full traingles - not just two indexes, etc.)

        var valuesCount = vertexBufferArray.Length;

        for (var i = 0; i < triangleIndexesCount; i += 3)
        {
            var positionIndex1 = indicesArray[i];
            var positionIndex2 = indicesArray[i + 1];
            var positionIndex3 = indicesArray[i + 2];

            if (positionIndex1 >= valuesCount || positionIndex2 >= valuesCount || positionIndex3 >= valuesCount)
                continue; // the index is outside the array - obviously invalid, so ignore it

            var position1 = vertexBufferArray[positionIndex1].Position;
            var position2 = vertexBufferArray[positionIndex2].Position;
            var position3 = vertexBufferArray[positionIndex3].Position;

            var minX = position1.X < position2.X ? (position1.X < position3.X ? position1.X : position3.X) : (position2.X < position3.X ? position2.X : position3.X);
            var minY = position1.Y < position2.Y ? (position1.Y < position3.Y ? position1.Y : position3.Y) : (position2.Y < position3.Y ? position2.Y : position3.Y);
            var minZ = position1.Z < position2.Z ? (position1.Z < position3.Z ? position1.Z : position3.Z) : (position2.Z < position3.Z ? position2.Z : position3.Z);

            var maxX = position1.X > position2.X ? (position1.X > position3.X ? position1.X : position3.X) : (position2.X > position3.X ? position2.X : position3.X);
            var maxY = position1.Y > position2.Y ? (position1.Y > position3.Y ? position1.Y : position3.Y) : (position2.Y > position3.Y ? position2.Y : position3.Y);
            var maxZ = position1.Z > position2.Z ? (position1.Z > position3.Z ? position1.Z : position3.Z) : (position2.Z > position3.Z ? position2.Z : position3.Z);

            var minVector = new System.Numerics.Vector3(minX, minY, minZ);
            var maxVector = new System.Numerics.Vector3(maxX, maxY, maxZ);

            var triangleBBox = new Common.BoundingBox(minVector, maxVector);

            RootNode.AddTriangle(triangleIndex, ref triangleBBox);

            triangleIndex++;
        }


        // optimize the tree
        RootNode.Optimize(removeEmptyChildNodes: true, moveSingleChildToParent: true);
    }

    /// <summary>
    /// MeshOctree constructor.
    /// <para>
    /// It takes an array of Vector3 structures (positionsArray) and a corresponding indices array.
    /// </para>
    /// </summary>
    /// <param name="positionsArray">array of Vector3 structures - could be retrieved from StandardMesh MeshObjectNode with MeshObjectNode.Mesh.Positions</param>
    /// <param name="indicesArray">array of indexes that specifies the indices in vertexBufferArray. If null then it is assumed that there are 3 indices (v1, v2, v3) for each traingle.</param>
    /// <param name="maxNodeLevel">
    /// Defines the MaxNodeLevel of the created MeshOctree.<br/>
    /// <para>
    /// For most simple meshes, 4 significan improvements in HitTest performance can be achieved, while larger values can also be used (but then the creation of octree is much slower).
    /// </para>
    /// <para>Note that the MaxNodeLevel also defines how many BoundingBoxes will be created:</para>
    /// <para>MeshOctreeNode.CollectBoundingBoxesInLevel(levelToRetrieve) can be used to retrieve BoundingBoxes.</para>
    /// <para>a value of 4 can result from 1 to 512 BoundingBoxes (see MeshOctreeNode.CollectBoundingBoxesInLevel for more information)</para>
    /// </param>
    /// <param name="expandChildBoundingBoxes">
    /// <para>
    /// Defines how child node BoundingBoxes are extended when intersecting with parent node BoundingBoxes.<br/>
    /// Possible values are from 0 to 1.<br/>
    /// Value 1 represents that 100% of childNodeBoundingBox should be included in all six sides when intersecting with parentNodeBoundingBox.<br/>
    /// Higher value mean that child BoundingBoxes will overlap more - this will results in better pereformance for complex meshes that have many triangles (when triangles are distributed in many child BoundingBoxes).<br/>
    /// For simple meshes (average number of triangles per node less than 100) use smaller values because more overlapping will slow down HitTest methods.
    /// </para>
    /// </param>
    public MeshOctree(Vector3[] positionsArray, int[]? indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        : this(positionsArray, indicesArray, new Telrabex.SharpEngine.Common.BoundingBox(), maxNodeLevel, expandChildBoundingBoxes)

    {
    }

    /// <summary>
    /// MeshOctree constructor.
    /// </summary>
    /// <param name="positionsArray">array of Vector3 structures - could be retrieved from StandardMesh MeshObjectNode with MeshObjectNode.Mesh.Positions</param>
    /// <param name="indicesArray">array of indexes (or null) that specifies the indices in vertexBufferArray. If null then it is assumed that there are 3 indices (v1, v2, v3) for each traingle.</param>
    /// <param name="boundingBox">Sets the <see cref="MeshOctreeNode.NodeBoundingBox"/> to root node. When undefined, it is calculated from the input positions; it can be used to increase/decrease the root node bounding box.</param>
    /// <param name="maxNodeLevel">
    /// Defines the MaxNodeLevel of the created MeshOctree.<br/>
    /// <para>
    /// For most simple meshes, 4 significan improvements in HitTest performance can be achieved, while larger values can also be used (but then the creation of octree is much slower).
    /// </para>
    /// <para>Note that the MaxNodeLevel also defines how many BoundingBoxes will be created:</para>
    /// <para>MeshOctreeNode.CollectBoundingBoxesInLevel(levelToRetrieve) can be used to retrieve BoundingBoxes.</para>
    /// <para>a value of 4 can result from 1 to 512 BoundingBoxes (see MeshOctreeNode.CollectBoundingBoxesInLevel for more information)</para>
    /// </param>
    /// <param name="expandChildBoundingBoxes">
    /// <para>
    /// Defines how child node BoundingBoxes are extended when intersecting with parent node BoundingBoxes.<br/>
    /// Possible values are from 0 to 1.<br/>
    /// Value 1 represents that 100% of childNodeBoundingBox should be included in all six sides when intersecting with parentNodeBoundingBox.<br/>
    /// Higher value mean that child BoundingBoxes will overlap more - this will more often result in better pereformance for complex meshes that have many triangles (when triangles are distributed in many child BoundingBoxes).<br/>
    /// For simple meshes (average number of triangles per node less than 100) use smaller values because more overlapping will slow down HitTest methods.
    /// </para>
    /// </param>
    public MeshOctree(Vector3[] positionsArray, int[]? indicesArray, Telrabex.SharpEngine.Common.BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
    {
        this.MaxNodeLevel = maxNodeLevel;
        this.ExpandChildBoundingBoxes = expandChildBoundingBoxes;

        if (boundingBox.IsUndefined)
            boundingBox = Telrabex.SharpEngine.Common.BoundingBox.FromPoints(positionsArray);

        this.RootNode = new MeshOctreeNode(this, nodeLevel: 1, boundingBox);

        if (indicesArray == null || indicesArray.Length == 0)
        {
            // create a default indicesArray when not passed
            // this will be used by triangles X * 3 + 0, X * 3 + 1, X * 3 + 2

            var positionsCount = positionsArray.Length;
            
            indicesArray = new int[positionsCount];
            for (var i = 0; i < positionsCount; i++)
                indicesArray[i] = i;
        }

        PositionArray = positionsArray;
        IndexArray = indicesArray;
        VertexArray = null;


        // min edge to hit triangle value is "(width + height + depth of the root node) * 1e-9"

        var octreeWidth = RootNode.NodeBoundingBox.SizeX + RootNode.NodeBoundingBox.SizeY + RootNode.NodeBoundingBox.SizeZ;
        _detectTriangleEdgeHits = octreeWidth > 0 ? octreeWidth * 1e-9f : 1e-7f;


        // Build the octree from the input mesh positions
        var triangleIndex = 0;
        var triangleIndexesCount = indicesArray.Length;
        triangleIndexesCount = triangleIndexesCount - (triangleIndexesCount % 3); // ensure that triangleIndexesCount is not spliting the triangles (we want to have full traingles - not just two indexes, etc.)

        var valuesCount = positionsArray.Length;

        for (var i = 0; i < triangleIndexesCount; i += 3)
        {
            var positionIndex1 = indicesArray[i];
            var positionIndex2 = indicesArray[i + 1];
            var positionIndex3 = indicesArray[i + 2];

            if (positionIndex1 >= valuesCount || positionIndex2 >= valuesCount || positionIndex3 >= valuesCount)
                continue; // the index is outside the array - obviously invalid, so ignore it

            var position1 = positionsArray[positionIndex1];
            var position2 = positionsArray[positionIndex2];
            var position3 = positionsArray[positionIndex3];

            var minVector = new System.Numerics.Vector3(Math.Min(position1.X, Math.Min(position2.X, position3.X)),
                                                        Math.Min(position1.Y, Math.Min(position2.Y, position3.Y)),
                                                        Math.Min(position1.Z, Math.Min(position2.Z, position3.Z)));

            var maxVector = new System.Numerics.Vector3(Math.Max(position1.X, Math.Max(position2.X, position3.X)),
                                                        Math.Max(position1.Y, Math.Max(position2.Y, position3.Y)),
                                                        Math.Max(position1.Z, Math.Max(position2.Z, position3.Z)));

            var triangleBBox = new Common.BoundingBox(minVector, maxVector);

            RootNode.AddTriangle(triangleIndex, ref triangleBBox);

            triangleIndex++;
        }


        // optimize the tree
        RootNode.Optimize(removeEmptyChildNodes: true, moveSingleChildToParent: true);
    }

    /// <summary>
    /// Determines whether the MeshOctree is hit by a ray and provides additional information about the hit (see from which side, exact hit position, the hit mesh and triangle data in that mesh, etc.).
    /// If the scene is hit at multiple positions, the nearest hit result is returned.
    /// All possible hit results could be retrieved by GetAllHitResults method.
    /// </summary>
    /// <param name="ray">A ray defined in world space that specifies the hit-test ray.</param>
    /// <param name="hitTestContext">HitTestContext structure that defines parameters for hit test.</param>
    /// <returns>
    /// A RayHitTestResult instance if ray hits the octree or null if no ray hit was found.
    /// </returns>
    public Telrabex.SharpEngine.Common.RayHitTestResult? HitTest(ref Telrabex.SharpEngine.Common.Ray ray, Telrabex.SharpEngine.Common.HitTestContext hitTestContext)
    {
        if (!HitTester.IsRayValid(in ray))
            return null;

        return RootNode.HitTest(ref ray, hitTestContext, _detectTriangleEdgeHits);
    }

    /// <summary>
    /// Determines whether the MeshOctree is hit by a ray and provides additional information about the hits (see from which side, exact hit position, the hit geometry and triangle data in that geometry, etc.).
    /// This method returns all possible hit results hit.
    /// </summary>
    /// <param name="ray">A ray defined in world space that specifies the hit-test ray.</param>
    /// <param name="hitTestContext">HitTestContext structure that defines parameters for hit test.</param>
    /// <returns>
    /// A List of all possible RayHitTestResult instances if ray hits the mesh octree (the list can have more than one hit result when the geometry has interiors or when the ray hits the edge point) or an empty list if no ray hit was found.
    /// </returns>
    public List<Common.RayHitTestResult> GetAllHitResults(ref Telrabex.SharpEngine.Common.Ray ray, Telrabex.SharpEngine.Common.HitTestContext hitTestContext)
    {
        var hitResults = new List<Common.RayHitTestResult>();

        if (!HitTester.IsRayValid(in ray))
            return hitResults; // no hit

        // for all hit results in getAll mode we use min detectTriangleEdgeHits
        RootNode.GetAllHitResults(ref ray, hitTestContext, hitResults, 1e-7f);

        if (hitResults.Count > 1)
        {
            // sort the results by the hit distance
            hitResults.Sort(SortRayHitTestResult);

            if (!hitTestContext.HitTestOptions.ReportAllHitTrianglesWhenEdgeIsHit)
            {
                // Remove hits at the same position (this happens when a ray hits an edge shared by triangles)
                RemoveSameHitPositions(hitResults);
            }
        }


        return hitResults;
    }

    static int SortRayHitTestResult(Common.RayHitTestResult a, Common.RayHitTestResult b)
    {
        return a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin);
    }

    void RemoveSameHitPositions(List<Common.RayHitTestResult> hitResults)
    {
        for (var i = hitResults.Count - 1; i >= 1; i--)
        {
            var prevRayHit = hitResults[i - 1];
            var currentRayInfo = hitResults[i];

            // if a hit point is the same as in the previous hit point (this can happen when a ray hit an edge) then remove the current hit point
            if (Math.Abs(prevRayHit.DistanceToRayOrigin - currentRayInfo.DistanceToRayOrigin) < 0.001f)
            {
                var currentRayHitPointToRayDistance = TriangleHitDistanceInfo(currentRayInfo.TriangleIndex, in currentRayInfo.HitPosition);
                if (currentRayHitPointToRayDistance < 0.0001f)
                {
                    var beforeRayHitPointToRayDistance = TriangleHitDistanceInfo(prevRayHit.TriangleIndex, in currentRayInfo.HitPosition);
                    if (beforeRayHitPointToRayDistance < 0.0001f)
                    {
                        // both hit points hit on the same position - remove the last one hit
                        hitResults.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <returns>The distance between hit position and the closest triangle edge</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    float TriangleHitDistanceInfo(int triangleIndex, in System.Numerics.Vector3 hitPosition)
    {
        var indicesArray = IndexArray;
        if (indicesArray == null)
            return float.MaxValue;
        
        var positionIndex1 = indicesArray[triangleIndex * 3];
        var positionIndex2 = indicesArray[triangleIndex * 3 + 1];
        var positionIndex3 = indicesArray[triangleIndex * 3 + 2];

        System.Numerics.Vector3 position1;
        System.Numerics.Vector3 position2;
        System.Numerics.Vector3 position3;
        
        if (VertexArray != null)
        {
            position1 = VertexArray[positionIndex1].Position;
            position2 = VertexArray[positionIndex2].Position;
            position3 = VertexArray[positionIndex3].Position;
        }
        else if (PositionArray != null)
        {
            position1 = PositionArray[positionIndex1];
            position2 = PositionArray[positionIndex2];
            position3 = PositionArray[positionIndex3];
        }
        else
        {
            return float.MaxValue;
        }

        var distanceToLine12 = MathUtils.GetPointToLineDistance(in hitPosition, in position1, in position2);
        var distanceToLine23 = MathUtils.GetPointToLineDistance(in hitPosition, in position2, in position3);
        var distanceTLine31 = MathUtils.GetPointToLineDistance(in hitPosition, in position3, in position1);

        // return the min distance - the distance to the closest triangle edge
        return Math.Min(distanceToLine12, Math.Min(distanceToLine23, distanceTLine31));
    }



    /// <summary>
    /// Method to get number of nodes on specific level in this octree
    /// </summary>
    /// <param name="nodeLevel">node level (1 is root level, to get all nodes specify int.MaxValue)</param>
    public int GetNodesCountInLevel(int nodeLevel)
    {
        if (nodeLevel == 1)
            return 1;


        var nodeCount = 0;
        MeshOctreeNode.CollectNodesCountInLevel(this.RootNode, nodeLevel, true, ref nodeCount);

        return nodeCount;
    }

    /// <summary>
    /// Method to collect BoundingBoxes of all nodes on specific level in this octree
    /// </summary>
    /// <param name="nodeLevel">node level (1 is root level, to get all nodes specify int.MaxValue)</param>
    /// <param name="getActualBoundingBox">
    /// if true (this is the default value) then collect actual bounding box (from min/max triangle positions), otherwise collect the NodeBoundingBox.
    /// </param>
    /// <param name="collectOnlyNodesWithTriangles">
    /// if true (this is the default value) then return only the nodes that contain at least one triangle
    /// </param>
    public List<Telrabex.SharpEngine.Common.BoundingBox> CollectBoundingBoxesInLevel(int nodeLevel, bool getActualBoundingBox = true, bool collectOnlyNodesWithTriangles = true)
    {
        var bboxes = new List<Telrabex.SharpEngine.Common.BoundingBox>();

        MeshOctreeNode.CollectBoundingBoxesInLevel(this.RootNode, nodeLevel, getActualBoundingBox, collectOnlyNodesWithTriangles, bboxes);

        return bboxes;
    }

    /// <summary>
    /// Method to get the number of triangles that are included in all nodes on specific level in this octree.
    /// Note that the same triangle may be included in more than one node - especially when <see cref="ExpandChildBoundingBoxes"/> is larger than zero
    /// </summary>
    /// <param name="nodeLevel">node level (1 is root level, to get all nodes specify int.MaxValue)</param>
    public int GetTrianglesCountInLevel(int nodeLevel)
    {
        var tringlesCountList = new List<int>();

        MeshOctreeNode.CollectNodesTrianglesCountInLevel(this.RootNode, nodeLevel, tringlesCountList);

        return tringlesCountList.Sum();
    }


    /// <summary>
    /// Method to print some node statistic information to debug output
    /// </summary>
    public void DumpNodeStatistics()
    {
        DebugLog.WriteLine(GetNodeStatistics());
    }

    /// <summary>
    /// Returns a text with the number of nodes and triangles on each node level.
    /// </summary>
    public string GetNodeStatistics()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"MeshOctree: MaxNodeLevel: {MaxNodeLevel}");

        for (int level = 1; level <= MaxNodeLevel; level++)
            sb.AppendLine($"  Level {level}: nodes: {GetNodesCountInLevel(level)}, triangles: {GetTrianglesCountInLevel(level)}");

        return sb.ToString();
    }
}
