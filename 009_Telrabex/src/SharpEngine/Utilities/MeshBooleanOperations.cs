using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

// Boolean Operations on Meshes:
// https://en.wikipedia.org/wiki/Constructive_solid_geometry
// - If the two solids overlap, the result of the Addition will be a combined solid that contains all of the combined volume of the original solids.
// - If the two solids overlap, the result of the Subtraction will be a solid that contains the volume of the first solid that is outside of the second solid
// - If the two solids overlap, the result of the Difference will be a solid that contains the volume that is unique to each of the original solids.
// - If the two solids overlap, the result of the Intersection will be a combined solid that contains only the volume the overlaps in both of the original solids.

/// <summary>
/// Class that contains methods that implement boolean operations (boolean mesh operations) on two input meshes.
/// </summary>
/// <remarks>
/// <para>
/// Boolean Operations on Meshes works best on Closed Meshes (or - More formally, a set is closed if it contains all its limit points).<br />
/// This means that the meshes should not have any holes and the triangles in meshes should be sorted to clockwise orientation (when looking from the outside)
/// </para>
/// </remarks>
public static class MeshBooleanOperations
{
    /// <summary>
    /// Gets or sets a CoplanarEpsilon value that specifies the maximal distance from two triangles where these two triangles are considered coplanar.
    /// <para>Default value is 0.001</para>
    /// <para>If the derived meshes from boolean operations contain coplanar triangles, then this value need to be increased.</para>
    /// </summary>
    public static float CoplanarEpsilon = 0.001f;

    /// <summary>
    /// Subtract takes another StandardMesh mesh object (and optional parentTransform) as the the first parameter <paramref name="mesh"/>.
    /// If the two solids overlap, the result of the Subtraction will be a solid that contains the volume of the first solid
    /// that is outside of the second solid. Note that the first solid is the usually bigger of the two and is usually drawn this way in demonstrations, but not necessarily.
    /// </summary>
    /// <param name="sceneNode">ModelNode or GroupNode that need to be transformed</param>
    /// <param name="mesh">Mesh that will be subtracted from current mesh</param>
    /// <param name="parentTransform">optional transformation that will be applied before the mesh operation</param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    /// <param name="generateInnerTriangles">
    /// <para>If true (this is the default value), then new triangles are generated where one mesh intersects the other.</para>
    /// <para>
    /// Using newly generated triangles can be very slow. This is why it is recommended to set this parameter to false (when large meshes are involved).
    /// Then some triangles may be visible in the inner parts of the meshes, but this mostly happens when the CoplanarEpsilon is too large (and should be decreased) or when multiple boolean operations are used.
    /// </para>
    /// </param>
    public static SceneNode Subtract(SceneNode sceneNode, StandardMesh mesh, Transform? parentTransform = null, bool processOnlyIntersectingTriangles = true, bool generateInnerTriangles = true)
    {
        if (sceneNode is ModelNode modelNode)
            return MeshBooleanOperations.Subtract(modelNode, mesh, parentTransform, processOnlyIntersectingTriangles, generateInnerTriangles);
        else if (sceneNode is GroupNode groupNode)
            return MeshBooleanOperations.Subtract(groupNode, mesh, parentTransform, processOnlyIntersectingTriangles, generateInnerTriangles);

        return sceneNode;
    }

    /// <summary>
    /// Subtract takes another StandardMesh mesh object (and optional parentTransform) as the the first parameter <paramref name="mesh"/>.
    /// If the two solids overlap, the result of the Subtraction will be a solid that contains the volume of the first solid
    /// that is outside of the second solid. Note that the first solid is the usually bigger of the two and is usually drawn this way in demonstrations, but not necessarily.
    /// </summary>
    /// <param name="groupNode">GroupNode that need to be transformed</param>
    /// <param name="mesh">Mesh that will be subtracted from current mesh</param>
    /// <param name="parentTransform">optional transformation that will be applied before the mesh operation</param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    /// <param name="generateInnerTriangles">
    /// <para>If true (this is the default value), then new triangles are generated where one mesh intersects the other.</para>
    /// <para>
    /// Using newly generated triangles can be very slow. This is why it is recommended to set this parameter to false (when large meshes are involved).
    /// Then some triangles may be visible in the inner parts of the meshes, but this mostly happens when the CoplanarEpsilon is too large (and should be decreased) or when multiple boolean operations are used.
    /// </para>
    /// </param>
    public static GroupNode Subtract(GroupNode groupNode, StandardMesh mesh, Transform? parentTransform = null, bool processOnlyIntersectingTriangles = true, bool generateInnerTriangles = true)
    {
        ArgumentNullException.ThrowIfNull(groupNode);

        if (mesh == null || mesh.Vertices == null || mesh.TriangleIndices == null) // if we transform the whole mesh than return the this
            return groupNode;

        BoundingBox groupBoundingBox = groupNode.GetLocalBoundingBox(updateIfDirty: true);

        if (parentTransform != null)
        {
            if (!parentTransform.IsIdentity)
                groupBoundingBox = parentTransform.TransformBoundingBox(groupBoundingBox);
        }

        if (!groupBoundingBox.IntersectsWith(mesh.BoundingBox))
            return groupNode; // no intersection in BB

        var groupTransform = TransformationUtils.GetCombinedTransformation(parentTransform, groupNode.Transform);


        // we need to always create a new group node
        var newGroupNode = new GroupNode(groupNode.Name);

        for (int i = 0; i < groupNode.Count; i++)
        {
            var childNode = groupNode.GetChild(i);

            SceneNode? newSceneNode;
            if (childNode is ModelNode modelNode)
                newSceneNode = MeshBooleanOperations.Subtract(modelNode, mesh, groupTransform, processOnlyIntersectingTriangles, generateInnerTriangles);
            else if (childNode is GroupNode childGroupNode)
                newSceneNode = MeshBooleanOperations.Subtract(childGroupNode, mesh, groupTransform, processOnlyIntersectingTriangles, generateInnerTriangles);
            else
                newSceneNode = childNode;

            if (newSceneNode != null)
            {
                if (newSceneNode == childNode)
                {
                    // childNode is not changed - move it from the original group to the new group and apply the group transformation to it

                    groupNode.RemoveAt(i);
                    i--;

                    var combinedTransform = TransformationUtils.GetCombinedTransformation(groupTransform, newSceneNode.Transform);
                    newSceneNode.Transform = combinedTransform;
                }

                newGroupNode.Add(newSceneNode);
            }
        }

        return newGroupNode;
    }

    /// <summary>
    /// Subtract takes another StandardMesh mesh object (and optional parentTransform) as the the first parameter <paramref name="mesh"/>.
    /// If the two solids overlap, the result of the Subtraction will be a solid that contains the volume of the first solid
    /// that is outside of the second solid. Note that the first solid is the usually bigger of the two and is usually drawn this way in demonstrations, but not necessarily.
    /// </summary>
    /// <param name="modelNode">ModelNode that need to be transformed</param>
    /// <param name="mesh">Mesh that will be subtracted from current mesh</param>
    /// <param name="parentTransform">optional transformation that will be applied before the mesh operation</param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    /// <param name="generateInnerTriangles">
    /// <para>If true (this is the default value), then new triangles are generated where one mesh intersects the other.</para>
    /// <para>
    /// Using newly generated triangles can be very slow. This is why it is recommended to set this parameter to false (when large meshes are involved).
    /// Then some triangles may be visible in the inner parts of the meshes, but this mostly happens when the CoplanarEpsilon is too large (and should be decreased) or when multiple boolean operations are used.
    /// </para>
    /// </param>
    public static ModelNode? Subtract(ModelNode modelNode, StandardMesh mesh, Transform? parentTransform = null, bool processOnlyIntersectingTriangles = true, bool generateInnerTriangles = true)
    {
        ArgumentNullException.ThrowIfNull(modelNode);

        if (modelNode.GetMesh() is not StandardMesh sourceMesh || mesh == null || mesh.Vertices == null || mesh.TriangleIndices == null) // if we transform the whole mesh than return the this
            return modelNode;

        var sourceMeshBB = sourceMesh.BoundingBox;

        var combinedTransform = TransformationUtils.GetCombinedTransformation(parentTransform, modelNode.Transform);
        if (combinedTransform != null)
        {
            if (!combinedTransform.Value.IsIdentity)
                sourceMeshBB = combinedTransform.TransformBoundingBox(sourceMeshBB); // when swapping meshes modify also the BB
        }

        if (!sourceMeshBB.IntersectsWith(mesh.BoundingBox))
            return modelNode; // no intersection in BB


        // combine source Mesh  and group transform into the source mesh (use prepend)
        if (combinedTransform != null)
        {
            if (!combinedTransform.Value.IsIdentity)
                sourceMesh = MeshUtils.TransformMesh(sourceMesh, combinedTransform, transformNormals: false);// we don't need center position
        }


        var newMesh = Subtract(sourceMesh, mesh, processOnlyIntersectingTriangles, generateInnerTriangles);
        if (newMesh == null || newMesh.Vertices == null || newMesh.Vertices.Length == 0)
            return null;


        var newModelNode = new MeshModelNode(newMesh, modelNode.Material, modelNode.Name)
        {
            BackMaterial = modelNode.BackMaterial,
        };

        return newModelNode;
    }

    /// <summary>
    /// Subtract takes another StandardMesh mesh object <paramref name="mesh2"/> (and optional parentTransform) as the the first parameter <paramref name="mesh1"/>.
    /// If the two solids overlap, the result of the Subtraction will be a solid that contains the volume of the first solid
    /// that is outside of the second solid. Note that the first solid is the usually bigger of the two and is usually drawn this way in demonstrations, but not necessarily.
    /// </summary>
    /// <param name="mesh1">Mesh that will be subtracted from</param>
    /// <param name="mesh2">Mesh that will be subtracted from the first mesh<paramref name="mesh2"/></param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh1"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    /// <param name="generateInnerTriangles">
    /// <para>If true (this is the default value), then new triangles are generated where one mesh intersects the other.</para>
    /// <para>
    /// Using newly generated triangles can be very slow. This is why it is recommended to set this parameter to false (when large meshes are involved).
    /// Then some triangles may be visible in the inner parts of the meshes, but this mostly happens when the CoplanarEpsilon is too large (and should be decreased) or when multiple boolean operations are used.
    /// </para>
    /// </param>
    public static StandardMesh? Subtract(StandardMesh mesh1, StandardMesh mesh2, bool processOnlyIntersectingTriangles = true, bool generateInnerTriangles = true)
    {
        if (mesh1 == null)
            return null;

        if (mesh2 == null)
            return mesh1;
        
        StandardMesh? newMesh;

        if (processOnlyIntersectingTriangles && mesh1.TriangleIndices != null)
        {
            // Test each triangle in the meshToCut if it intersects the whole meshToCut.BoundingBox.
            // When further testing for subtraction then intersect only those triangles that intersect that meshBB

            var trianglesCount = mesh1.TriangleIndices.Length / 3; // each triangle has 3 indices

            var intersectingTriangleIndexes = MeshUtils.GetIntersectingTriangles(mesh2.BoundingBox, mesh1, null);
            if (intersectingTriangleIndexes == null || intersectingTriangleIndexes.Count == 0) 
            {
                // current (source) mesh is not intersecting the meshToCut.BoundingBox at all

                return mesh1; // no intersection
            }

            else if (intersectingTriangleIndexes.Count > trianglesCount * 0.8) // > 80%
            {
                // when more than 80% of the triangles are intersecting than subtract mesh to the whole mesh

                newMesh = MeshSubtractSimple(mesh1, mesh2, generateInnerTriangles);
            }
            else
            {
                // split the current mesh on two meshes - each mesh has part of the triangles into safe mesh and the other part to intersecting mesh

                MeshUtils.SplitMeshByIndexesOfTriangles(mesh1, intersectingTriangleIndexes, preserveOriginalVerticesArray: false, out var intersectingMesh, out var safeMesh);

                var subtractedMesh = MeshSubtractSimple(intersectingMesh, mesh2, generateInnerTriangles);
                if (subtractedMesh == null)
                    newMesh = safeMesh;
                else if (safeMesh != null)
                    newMesh = MeshUtils.CombineMeshes(safeMesh, subtractedMesh, null, null, null);
                else
                    newMesh = subtractedMesh;
            }
        }
        else
        {
            // if we want to subtract the whole meshToCut mesh (processOnlyIntersectingTriangles == false), then there must be some intersection between meshToCut.BoundingBox and currentMesh.BoundingBox

            if (!mesh2.BoundingBox.IntersectsWith(mesh1.BoundingBox))
                newMesh = mesh1;
            else
                newMesh = MeshSubtractSimple(mesh1, mesh2, generateInnerTriangles);
        }

        return newMesh;
    }


    static StandardMesh? MeshSubtractSimple(StandardMesh mesh1, StandardMesh mesh2, bool generateInnerTriangles = true)
    {
        if (mesh1 == null)
            return null;

        if (mesh2 == null)
            return mesh1;


        var mesh1Polygons = ToPolygons(mesh1);
        var mesh2Polygons = ToPolygons(mesh2);

        var csgTree1 = new CsgTree(mesh1Polygons);
        var csgTree2 = new CsgTree(mesh2Polygons);


        var processedTree = csgTree1.Subtract(csgTree2, generateInnerTriangles);
        if (processedTree.Polygons == null)
            return null;

        var subtractedMesh = BuildMesh(processedTree.Polygons);
        return subtractedMesh;
    }

    /// <summary>
    /// Union takes another StandardMesh mesh object (and optional parentTransform) as the the first parameter.
    /// If the two solids overlap, the result of the Addition will be a combined solid that contains all of the combined volume of the original solids.
    /// </summary>
    /// <param name="mesh1">Mesh that will be united (added) to the second mesh<paramref name="mesh2"/></param>
    /// <param name="mesh2">Mesh that will be united (added) to the first mesh<paramref name="mesh2"/></param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh1"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    public static StandardMesh? Union(StandardMesh mesh1, StandardMesh mesh2, bool processOnlyIntersectingTriangles = true)
    {
        if (mesh1 == null || mesh1.TriangleIndices == null)
            return mesh2;

        if (mesh2 == null)
            return mesh1;

        StandardMesh? newMesh;

        if (processOnlyIntersectingTriangles)
        {
            // Test each triangle in the meshToCut if it intersects the whole meshToCut.BoundingBox.
            // When further testing for subtraction then intersect only those triangles that intersect that meshBB

            var trianglesCount = mesh1.TriangleIndices.Length / 3; // each triangle has 3 indices

            var intersectingTriangleIndexes = MeshUtils.GetIntersectingTriangles(mesh2.BoundingBox, mesh1, null);
            if (intersectingTriangleIndexes == null || intersectingTriangleIndexes.Count == 0)
            {
                // current (source) mesh is not intersecting the meshToCut.BoundingBox at all

                // when no intersection, then combine both meshes without any booleain operations
                newMesh = MeshUtils.CombineMeshes(mesh1, mesh2, null, null, null);
            }
            else if (intersectingTriangleIndexes.Count > trianglesCount * 0.8) // > 80%
            {
                // when more than 80% of the triangles are intersecting than subtract mesh to the whole mesh
                newMesh = MeshUnionSimple(mesh1, mesh2);
            }
            else
            {
                // split the current mesh on two meshes - each mesh has part of the triangles into safe mesh and the other part to intersecting mesh

                MeshUtils.SplitMeshByIndexesOfTriangles(mesh1, intersectingTriangleIndexes, preserveOriginalVerticesArray: false, out var intersectingMesh, out var safeMesh);

                var subtractedMesh = MeshUnionSimple(intersectingMesh, mesh2);

                if (subtractedMesh == null)
                    newMesh = safeMesh;
                else if (safeMesh != null)
                    newMesh = MeshUtils.CombineMeshes(safeMesh, subtractedMesh, null, null, null);
                else
                    newMesh = subtractedMesh;
            }
        }
        else
        {
            // if we want to subtract the whole meshToCut mesh (processOnlyIntersectingTriangles == false), then there must be some intersection between meshToCut.BoundingBox and currentMesh.BoundingBox

            if (!mesh2.BoundingBox.IntersectsWith(mesh1.BoundingBox))
                newMesh = MeshUtils.CombineMeshes(mesh1, mesh2, null, null, null); // when no intersection, then combine both meshes without any booleain operations
            else
                newMesh = MeshUnionSimple(mesh1, mesh2);
        }

        return newMesh;
    }

    static StandardMesh? MeshUnionSimple(StandardMesh mesh1, StandardMesh mesh2)
    {
        if (mesh1 == null)
            return mesh2;

        if (mesh2 == null)
            return mesh1;


        var mesh1Polygons = ToPolygons(mesh1);
        var mesh2Polygons = ToPolygons(mesh2);

        var csgTree1 = new CsgTree(mesh1Polygons);
        var csgTree2 = new CsgTree(mesh2Polygons);


        var processedTree = csgTree1.Union(csgTree2);

        var unionMesh = BuildMesh(processedTree.Polygons);
        return unionMesh;
    }


    /// <summary>
    /// Intersect takes another StandardMesh mesh object (and optional parentTransform) as the the first parameter.
    /// If the two solids overlap, the result of the Intersection will be a combined solid that contains only the volume the overlaps in both of the original solids.
    /// </summary>
    /// <param name="mesh1">Mesh that will be intersected with the second mesh<paramref name="mesh2"/></param>
    /// <param name="mesh2">Mesh that will be intersected with the first mesh<paramref name="mesh2"/></param>
    /// <param name="processOnlyIntersectingTriangles">If true (this is default value) then mesh subtraction works on each triangle of the<paramref name="mesh1"/> and checks if the triangle intersects the boundinxBox of the current  (source) mesh. If yes, then it will test the intersection of that triangle and the source mesh.
    /// This can speed up mesh subtraction if the source mesh contains many triangles.
    /// </param>
    public static StandardMesh? Intersect(StandardMesh mesh1, StandardMesh mesh2, bool processOnlyIntersectingTriangles = true)
    {
        if (mesh1 == null || mesh2 == null || mesh1.TriangleIndices == null)
            return null;

        StandardMesh? newMesh;

        if (processOnlyIntersectingTriangles)
        {
            // Test each triangle in the meshToCut if it intersects the whole meshToCut.BoundingBox.
            // When further testing for subtraction then intersect only those triangles that intersect that meshBB

            var trianglesCount = mesh1.TriangleIndices.Length / 3; // each triangle has 3 indices

            var intersectingTriangleIndexes = MeshUtils.GetIntersectingTriangles(mesh2.BoundingBox, mesh1, null);
            if (intersectingTriangleIndexes == null || intersectingTriangleIndexes.Count == 0)
            {
                // current (source) mesh is not intersecting the meshToCut.BoundingBox at all

                // when intersecting with the whole mesh then when nothing intersects then result will be empty
                newMesh = null;
            }
            else if (intersectingTriangleIndexes.Count > trianglesCount * 0.8) // > 80%
            {
                // when more than 80% of the triangles are intersecting than subtract mesh to the whole mesh
                newMesh = MeshIntersectSimple(mesh1, mesh2);
            }
            else
            {
                // split the current mesh on two meshes - each mesh has part of the triangles into safe mesh and the other part to intersecting mesh

                MeshUtils.SplitMeshByIndexesOfTriangles(mesh1, intersectingTriangleIndexes, preserveOriginalVerticesArray: false, out var intersectingMesh, out _);

                var intersectsMesh = MeshIntersectSimple(intersectingMesh, mesh2);

                newMesh = intersectsMesh;
            }
        }
        else
        {
            // if we want to subtract the whole meshToCut mesh (processOnlyIntersectingTriangles == false), then there must be some intersection between meshToCut.BoundingBox and currentMesh.BoundingBox

            if (!mesh2.BoundingBox.IntersectsWith(mesh1.BoundingBox))
                newMesh = null; // no intersection
            else
                newMesh = MeshIntersectSimple(mesh1, mesh2);
        }

        return newMesh;
    }

    static StandardMesh? MeshIntersectSimple(StandardMesh mesh1, StandardMesh mesh2)
    {
        if (mesh1 == null || mesh2 == null)
            return null; // intersection of null with something is null


        var mesh1Polygons = ToPolygons(mesh1);
        var mesh2Polygons = ToPolygons(mesh2);

        var csgTree1 = new CsgTree(mesh1Polygons);
        var csgTree2 = new CsgTree(mesh2Polygons);


        var processedTree = csgTree1.Intersect(csgTree2);
        if (processedTree.Polygons == null)
            return null;

        var intersectMesh = BuildMesh(processedTree.Polygons);

        return intersectMesh;
    }


    internal static StandardMesh BuildMesh(List<CsgTree.CsgPolygon> polygons)
    {
        var verticesCount = 0;
        var trianglesCount = 0;

        foreach (var polygon in polygons)
        {
            var polygonVerticesCount = polygon.Vertices.Count;
            verticesCount += polygonVerticesCount;
            trianglesCount += polygonVerticesCount - 2;
        }

        var vertices = new PositionNormalTextureVertex[verticesCount];
        var triangleIndices = new int[trianglesCount * 3];

        var vertexIndex = 0;
        var triangleIndex = 0;

        foreach (var polygon in polygons)
        {
            var polygonPositions = polygon.Vertices;

            if (polygonPositions.Count == 3)
            {
                // general triangle
                vertices[vertexIndex].Position     = polygonPositions[0];
                vertices[vertexIndex + 1].Position = polygonPositions[1];
                vertices[vertexIndex + 2].Position = polygonPositions[2];

                triangleIndices[triangleIndex]     = vertexIndex;
                triangleIndices[triangleIndex + 1] = vertexIndex + 1;
                triangleIndices[triangleIndex + 2] = vertexIndex + 2;

                vertexIndex += 3;
                triangleIndex += 3;
            }
            else
            {
                // polygon with more than 3 positions is triangulated as a triangle fan from its first position
                var polygonPositionsCount = polygonPositions.Count;
                var firstVertexIndex = vertexIndex;

                for (var i = 0; i < polygonPositionsCount; i++)
                    vertices[vertexIndex + i].Position = polygonPositions[i];

                vertexIndex += polygonPositionsCount;

                var secondVertexIndex = firstVertexIndex + 1;
                for (var i = 0; i < polygonPositionsCount - 2; i++)
                {
                    triangleIndices[triangleIndex]     = firstVertexIndex;
                    triangleIndices[triangleIndex + 1] = secondVertexIndex;
                    triangleIndices[triangleIndex + 2] = secondVertexIndex + 1;

                    secondVertexIndex++;
                    triangleIndex += 3;
                }
            }
        }

        var boundingBox = PositionNormalTextureVertex.CalculateBoundingBox(vertices);
        var mesh = new StandardMesh(vertices, triangleIndices, boundingBox, (string?)null);

        MeshUtils.CalculateNormals(vertices, triangleIndices);

        return mesh;
    }

    internal static List<CsgTree.CsgPolygon> ToPolygons(StandardMesh mesh)
    {
        if (mesh == null || mesh.TriangleIndices == null || mesh.Vertices == null)
            return new List<CsgTree.CsgPolygon>();  // no triangles, no polygons

        var triangleIndices = mesh.TriangleIndices;
        var vertices = mesh.Vertices;

        var indicesCount = triangleIndices.Length;
        indicesCount -= indicesCount % 3; // use only full triangles

        var polygons = new List<CsgTree.CsgPolygon>(indicesCount / 3);

        for (var i = 0; i < indicesCount; i += 3)
        {
            var polygon = new CsgTree.CsgPolygon(new List<Vector3>()
            {
                vertices[triangleIndices[i]].Position,
                vertices[triangleIndices[i + 1]].Position,
                vertices[triangleIndices[i + 2]].Position
            });

            if (polygon.IsValid)
                polygons.Add(polygon);
        }

        return polygons;
    }
}
