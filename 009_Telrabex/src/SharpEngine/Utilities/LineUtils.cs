#nullable disable
using System;
using System.Collections.Generic;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// LineUtils gives methods to help with drawing lines
/// </summary>
public static class LineUtils
{
    /// <summary>
    /// GetWireframeLinePositions creates an array of Vector3 that contains all the mesh's triangle edges from which we can create a wireframe LineNode
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="removedDuplicateLines">
    /// If set to true, then the duplicate lines are removed (some lines are otherwise drawn twice on the same position).
    /// (If removedDuplicateLines is true, then this method can be considerably slower.)
    /// </param>
    /// <param name="transform">optional transform</param>
    /// <param name="distinctLinesHashSet">
    /// Optional distinctLinesHashSet that will be used to check for duplicated lines.
    /// This object is cleared when this method starts.
    /// This can be used to prevent GC when this method is called multiple times.
    /// This parameter is ignored when removedDuplicateLines is set to false.
    /// </param>
    /// <returns>Vector3[]</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Vector3[] GetWireframeLinePositions(Mesh mesh, bool removedDuplicateLines = false, Transform? transform = null,
                                                      HashSet<ulong>? distinctLinesHashSet = null)
    {
        #region Check for ArgumentNullExceptions
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));
        #endregion

        
        bool hasTransform = transform != null;
        Matrix4x4 transformMatrix = transform?.Value ?? Matrix4x4.Identity;

        List<Vector3> linePositions;

        if (removedDuplicateLines)
        {
            linePositions = new List<Vector3>((int)(mesh.VertexCount * 0.7));
            AddDistinctMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform, distinctLinesHashSet);
        }
        else
        {
            linePositions = new List<Vector3>((int)mesh.VertexCount);
            AddMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform);
        }

        return linePositions.ToArray();
    }

    /// <summary>
    /// AddWireframeLinePositions adds all the mesh's triangle edges positions to the specified linePositions list.
    /// </summary>
    /// <param name="linePositions">List of Vector3 to which the line positions are added</param>
    /// <param name="mesh">mesh</param>
    /// <param name="removedDuplicateLines">
    /// If set to true, then the duplicate lines are removed (some lines are otherwise drawn twice on the same position).
    /// (If removedDuplicateLines is true, then this method can be considerably slower.)
    /// </param>
    /// <param name="transform">Optional transform</param>
    /// <param name="distinctLinesHashSet">
    /// Optional distinctLinesHashSet that will be used to check for duplicated lines.
    /// This object is cleared when this method starts.
    /// This can be used to prevent GC when this method is called multiple times.
    /// This parameter is ignored when removedDuplicateLines is set to false.
    /// </param>
    public static void AddWireframeLinePositions(List<Vector3> linePositions, Mesh mesh, bool removedDuplicateLines = false, Transform? transform = null,
                                                 HashSet<ulong>? distinctLinesHashSet = null)
    {
        if (linePositions == null)
            throw new ArgumentNullException(nameof(linePositions));

        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));


        bool hasTransform = transform != null;
        Matrix4x4 transformMatrix = transform?.Value ?? Matrix4x4.Identity;

        if (removedDuplicateLines)
            AddDistinctMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform, distinctLinesHashSet);
        else
            AddMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform);
    }

    /// <summary>
    /// AddWireframeLinePositions adds all the mesh's triangle edges positions to the specified linePositions list.
    /// </summary>
    /// <param name="linePositions">List of Vector3 to which the line positions are added</param>
    /// <param name="mesh">mesh</param>
    /// <param name="removedDuplicateLines">
    /// If set to true, then the duplicate lines are removed (some lines are otherwise drawn twice on the same position).
    /// (If removedDuplicateLines is true, then this method can be considerably slower.)
    /// </param>
    /// <param name="transformMatrix">Transform matrix</param>
    /// <param name="distinctLinesHashSet">
    /// Optional distinctLinesHashSet that will be used to check for duplicated lines.
    /// This object is cleared when this method starts.
    /// This can be used to prevent GC when this method is called multiple times.
    /// This parameter is ignored when removedDuplicateLines is set to false.
    /// </param>
    /// <exception cref="ArgumentNullException"></exception>
    public static void AddWireframeLinePositions(List<Vector3> linePositions, Mesh mesh, Matrix4x4 transformMatrix,
                                                 bool removedDuplicateLines = false, HashSet<ulong>? distinctLinesHashSet = null)
    {
        if (linePositions == null)
            throw new ArgumentNullException(nameof(linePositions));

        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));


        if (removedDuplicateLines)
            AddDistinctMeshWireframeLinePositions(linePositions, mesh, transformMatrix, true, distinctLinesHashSet);
        else
            AddMeshWireframeLinePositions(linePositions, mesh, transformMatrix, true);
    }

    /// <summary>
    /// GetWireframeLinePositions creates an array of Vector3 that contain all the mesh's triangle edges from which we can create a wireframe LineNode
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <param name="removedDuplicateLines">
    /// If set to true, then the duplicate lines are removed (some lines are otherwise drawn twice on the same position).
    /// (If removedDuplicateLines is true, then this method can be considerably slower.)
    /// </param>
    /// <param name="transform">Optional transform</param>
    /// <param name="distinctLinesHashSet">
    /// Optional distinctLinesHashSet that will be used to check for duplicated lines.
    /// This object is cleared when this method starts.
    /// This can be used to prevent GC when this method is called multiple times.
    /// This parameter is ignored when removedDuplicateLines is set to false.
    /// </param>
    /// <returns>Vector3[]</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Vector3[] GetWireframeLinePositions(SceneNode sceneNode, bool removedDuplicateLines = false, Transform? transform = null,
                                                      HashSet<ulong>? distinctLinesHashSet = null)
    {
        #region Check for ArgumentNullExceptions
        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));
        #endregion

        Matrix4x4 transformMatrix;
        bool hasTransform;

        if (sceneNode.Transform != null && !sceneNode.Transform.IsIdentity)
        {
            hasTransform = true;

            if (transform != null && !transform.IsIdentity)
                transformMatrix = transform.Value * sceneNode.Transform.Value; // First apply transform and then sceneNode.Transform
            else
                transformMatrix = sceneNode.Transform.Value;
        }
        else if (transform != null && !transform.IsIdentity)
        {
            hasTransform = true;
            transformMatrix = transform.Value;
        }
        else
        {
            hasTransform  = false;
            transformMatrix = Matrix4x4.Identity;
        }


        int capacity = ModelUtils.CountAllPositions(sceneNode);

        if (removedDuplicateLines)
            capacity = (int)(capacity * 0.7f); // Some lines are on the same positions if duplicated lines were removed

        var linePositions = new List<Vector3>(capacity: capacity);

        if (sceneNode is GroupNode groupNode)
            AddWireframeLinePositions(groupNode, removedDuplicateLines, transformMatrix, hasTransform, linePositions, distinctLinesHashSet);
        else if (sceneNode is ModelNode modelNode)
            AddWireframeLinePositions(modelNode, removedDuplicateLines, transformMatrix, hasTransform, linePositions, distinctLinesHashSet);


        return linePositions.ToArray();
    }

    private static void AddWireframeLinePositions(GroupNode groupNode, bool removedDuplicateLines, Matrix4x4 transformMatrix, bool hasTransform, List<Vector3> linePositions,
                                                  HashSet<ulong>? distinctLinesHashSet = null)
    {
        foreach (SceneNode childSceneNode in groupNode)
        {
            Matrix4x4 combinedMatrix;

            if (childSceneNode.Transform != null && !childSceneNode.Transform.IsIdentity)
            {
                if (!hasTransform)
                {
                    // No transform from parent node -> just use transform from current child
                    combinedMatrix = childSceneNode.Transform.Value;
                    hasTransform = true;
                }
                else
                {
                    combinedMatrix = childSceneNode.Transform.Value * transformMatrix; // First apply transform and then sceneNode.Transform
                }
            }
            else
            {
                combinedMatrix = transformMatrix;
            }

            // NOTE: We do not return transformMatrix!
            // combinedMatrix is an intermediate result that will be the same for all other children on the same level

            if (childSceneNode is GroupNode childGroupNode)
                AddWireframeLinePositions(childGroupNode, removedDuplicateLines, combinedMatrix, hasTransform, linePositions, distinctLinesHashSet);
            else if (childSceneNode is ModelNode childModelNode)
                AddWireframeLinePositions(childModelNode, removedDuplicateLines, combinedMatrix, hasTransform, linePositions, distinctLinesHashSet);
        }
    }

    private static void AddWireframeLinePositions(ModelNode modelNode, bool removedDuplicateLines, Matrix4x4 transformMatrix, bool hasTransform, List<Vector3> linePositions,
                                                  HashSet<ulong>? distinctLinesHashSet = null)
    {
        // Check for Mesh
        Mesh? mesh = modelNode.GetMesh();
        if (mesh == null)
            return;

        Transform? meshTransform = modelNode.GetMeshTransform();

        if (meshTransform != null && !meshTransform.IsIdentity)
        {
            if (hasTransform)
            {
                // Combine transform of ModelNode and MeshTransform
                transformMatrix = transformMatrix * meshTransform.Value; // model transform * mesh transform
            }
            else
            {
                // No transform from ModelNode, only use MeshTransform
                transformMatrix = meshTransform.Value;
            }

            hasTransform = true;
        }

        if (removedDuplicateLines)
            AddDistinctMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform, distinctLinesHashSet);
        else
            AddMeshWireframeLinePositions(linePositions, mesh, transformMatrix, hasTransform);
    }

    private static void AddMeshWireframeLinePositions(List<Vector3> linePositions, Mesh mesh, Matrix4x4 transformMatrix, bool transform)
    {
        if (mesh is StandardMesh standardMesh)
        {
            // Check TriangleIndices - if PositionType is Point then there should be no TriangleIndices
            int[]? triangleIndices = standardMesh.TriangleIndices;

            // We can execute much faster when we access directly standardMesh.Vertices
            PositionNormalTextureVertex[]? positionNormalTextureVertices = standardMesh.Vertices;
            if (positionNormalTextureVertices == null || positionNormalTextureVertices.Length == 0)
                return;


            if (triangleIndices == null)
            {
                // No triangle indices -> create them - triangle indices just follow one after another
                int vertexCount = positionNormalTextureVertices.Length;
                triangleIndices = new int[vertexCount];

                for (var i = 0; i < vertexCount; i++)
                    triangleIndices[i] = i;
            }

            int triangleIndicesLength = triangleIndices.Length;

            if (transform)
            {
                // With transform
                for (var i = 0; i < triangleIndicesLength; i += 3)
                {
                    Vector3 position1 = Vector3.Transform(positionNormalTextureVertices[triangleIndices[i]].Position, transformMatrix);
                    Vector3 position2 = Vector3.Transform(positionNormalTextureVertices[triangleIndices[i + 1]].Position, transformMatrix);
                    Vector3 position3 = Vector3.Transform(positionNormalTextureVertices[triangleIndices[i + 2]].Position, transformMatrix);

                    linePositions.Add(position1);
                    linePositions.Add(position2);

                    linePositions.Add(position2);
                    linePositions.Add(position3);

                    linePositions.Add(position3);
                    linePositions.Add(position1);
                }
            }
            else
            {
                for (var i = 0; i < triangleIndicesLength; i += 3)
                {
                    Vector3 position1 = positionNormalTextureVertices[triangleIndices[i]].Position;
                    Vector3 position2 = positionNormalTextureVertices[triangleIndices[i + 1]].Position;
                    Vector3 position3 = positionNormalTextureVertices[triangleIndices[i + 2]].Position;

                    linePositions.Add(position1);
                    linePositions.Add(position2);

                    linePositions.Add(position2);
                    linePositions.Add(position3);

                    linePositions.Add(position3);
                    linePositions.Add(position1);
                }
            }
        }
        else
        {
            Vector3[]? positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            int[]? triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);

            if (triangleIndices == null || positions == null)
                return;


            int triangleIndicesLength = triangleIndices.Length;

            if (transform)
            {
                for (var i = 0; i < triangleIndicesLength; i += 3)
                {
                    Vector3 position1 = Vector3.Transform(positions[triangleIndices[i]], transformMatrix);
                    Vector3 position2 = Vector3.Transform(positions[triangleIndices[i + 1]], transformMatrix);
                    Vector3 position3 = Vector3.Transform(positions[triangleIndices[i + 2]], transformMatrix);

                    linePositions.Add(position1);
                    linePositions.Add(position2);

                    linePositions.Add(position2);
                    linePositions.Add(position3);

                    linePositions.Add(position3);
                    linePositions.Add(position1);
                }
            }
            else
            {
                for (var i = 0; i < triangleIndicesLength; i += 3)
                {
                    Vector3 position1 = positions[triangleIndices[i]];
                    Vector3 position2 = positions[triangleIndices[i + 1]];
                    Vector3 position3 = positions[triangleIndices[i + 2]];

                    linePositions.Add(position1);
                    linePositions.Add(position2);

                    linePositions.Add(position2);
                    linePositions.Add(position3);

                    linePositions.Add(position3);
                    linePositions.Add(position1);
                }
            }
        }
    } // End of AddMeshWireframeLinePositions

    private static void AddDistinctMeshWireframeLinePositions(List<Vector3> linePositions, Mesh mesh, Matrix4x4 transformMatrix,
                                                              bool transform, HashSet<ulong>? distinctLinesHashSet = null)
    {
        #region Check for MeshDataChannelTypes.Positions
        Vector3[]? positions;
        PositionNormalTextureVertex[]? positionNormalTextureVertices;

        if (mesh is StandardMesh standardMesh)
        {
            // We can execute much faster when we access directly standardMesh.Vertices
            positions = null;
            positionNormalTextureVertices = standardMesh.Vertices;
        }
        else
        {
            positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            positionNormalTextureVertices = null;
        }
            
        if (positionNormalTextureVertices == null && positions == null)
            return;

        int vertexCount = positionNormalTextureVertices?.Length ?? positions?.Length ?? 0;
        #endregion

        #region Check for TriangleIndices
        int[]? triangleIndices;
        if (mesh is StandardMesh standardMeshWithIndices)
        {
            // Check TriangleIndices - if PositionType is Point then there should be no TriangleIndices
            triangleIndices = standardMeshWithIndices.TriangleIndices;
        }
        else
        {
            triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
        }
        #endregion

        #region Check if triangleIndices exist
        if (triangleIndices == null)
        {
            // No triangle indices -> create them - triangle indices just follow one after another
            triangleIndices = new int[vertexCount];

            for (var i = 0; i < vertexCount; i++)
                triangleIndices[i] = i;
        }
        #endregion


        int triangleIndicesLength = triangleIndices.Length;

        #region Prepare distinctLinesHashSet and estimatedLinesCount
        ulong vertsCount = (ulong)vertexCount;
        var estimatedLinesCount = (int)(triangleIndicesLength * 0.7); // In 3D meshes each line should be used twice; In 2D (planes) lines are used 1.5 times each

        if (distinctLinesHashSet != null)
        {
            distinctLinesHashSet.Clear();
            distinctLinesHashSet.EnsureCapacity(estimatedLinesCount); // Set capacity
        }
        else
        {
            distinctLinesHashSet = new HashSet<ulong>(estimatedLinesCount);
        }
        #endregion


        Vector3 p1 = default, p2 = default, p3 = default;

        // ReSharper disable once RedundantAssignment
        triangleIndicesLength = triangleIndicesLength - triangleIndicesLength % 3; // remove last values that are < 3

        // Loop through all triangles
        for (var i = 0; i < triangleIndicesLength; i += 3)
        {
            ulong i1 = (ulong)triangleIndices[i];
            ulong i2 = (ulong)triangleIndices[i + 1];
            ulong i3 = (ulong)triangleIndices[i + 2];

            if (i1 < vertsCount && i2 < vertsCount && i3 < vertsCount) // make sure that no indices is out of le limit
            {
                // Calculate individual lines hash codes

                // Using hash codes is much more efficient than adding Vector3 objects to HashSet

                ulong hash1; // line 1
                if (i1 < i2)
                    hash1 = (i1 << 32) + i2;
                else
                    hash1 = (i2 << 32) + i1;

                bool hash1IsNew;

                if (distinctLinesHashSet.Contains(hash1))
                {
                    hash1IsNew = false;
                }
                else
                {
                    distinctLinesHashSet.Add(hash1);
                    hash1IsNew = true;
                }

                ulong hash2; // line 2
                if (i2 < i3)
                    hash2 = (i2 << 32) + i3;
                else
                    hash2 = (i3 << 32) + i2;

                bool hash2IsNew;

                if (distinctLinesHashSet.Contains(hash2))
                {
                    hash2IsNew = false;
                }
                else
                {
                    distinctLinesHashSet.Add(hash2);
                    hash2IsNew = true;
                }

                ulong hash3; // line 3
                if (i3 < i1)
                    hash3 = (i3 << 32) + i1;
                else
                    hash3 = (i1 << 32) + i3;

                bool hash3IsNew;

                if (distinctLinesHashSet.Contains(hash3))
                {
                    hash3IsNew = false;
                }
                else
                {
                    distinctLinesHashSet.Add(hash3);
                    hash3IsNew = true;
                }


                if (hash1IsNew || hash3IsNew)
                {
                    p1 = positionNormalTextureVertices?[i1].Position ?? positions![i1];

                    if (transform)
                        p1 = Vector3.Transform(p1, transformMatrix);
                }


                if (hash1IsNew || hash2IsNew)
                {
                    p2 = positionNormalTextureVertices?[i2].Position ?? positions![i2];

                    if (transform)
                        p2 = Vector3.Transform(p2, transformMatrix);
                }


                if (hash2IsNew || hash3IsNew)
                {
                    p3 = positionNormalTextureVertices?[i3].Position ?? positions![i3];

                    if (transform)
                        p3 = Vector3.Transform(p3, transformMatrix);
                }


                if (hash1IsNew)
                {
                    linePositions.Add(p1);
                    linePositions.Add(p2);
                }

                if (hash2IsNew)
                {
                    linePositions.Add(p2);
                    linePositions.Add(p3);
                }

                if (hash3IsNew)
                {
                    linePositions.Add(p3);
                    linePositions.Add(p1);
                }
            }
        }
    } // End of AddDistinctMeshWireframeLinePositions

    /// <summary>
    /// GetNormalLinePositions returns an array of positions for lines representing the mesh.Normals
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="normalsLength">Length of normal lines</param>
    /// <param name="transform">Optional transform</param>
    /// <returns>Vector3 array</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Vector3[] GetNormalLinePositions(Mesh mesh, float normalsLength = 0, Transform? transform = null)
    {
        #region Check for ArgumentNullExceptions
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));
        #endregion

        if (MathUtils.IsZero(normalsLength))
        {
            normalsLength = mesh.BoundingBox.GetDiagonalLength() * 0.05f; // Set normals length to 5% of mesh size

            if (transform != null && !transform.IsIdentity)
            {
                // Scale normalsLength based on _transform
                normalsLength = normalsLength * ((transform.Value.M11 + transform.Value.M22 + transform.Value.M33) / 3);
            }
        }

        Vector3[]? positions  = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
        Vector3[]? normals = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Normals);

        if (positions == null || normals == null)
            return null;

        var linePositions = new Vector3[positions.Length * 2];

        for (var i = 0; i < positions.Length; i++)
        {
            Vector3 position = positions[i];
            Vector3 normal = normals[i];

            if (transform != null && !transform.IsIdentity)
            {
                position = Vector3.Transform(position, transform.Value);
                normal = Vector3.TransformNormal(normal, transform.Value);
            }

            normal = Vector3.Normalize(normal);

            linePositions[i * 2] = position;
            linePositions[i * 2 + 1] = position + (normal * normalsLength);
        }

        return linePositions;
    }

    /// <summary>
    /// GetNormalLinePositions returns an array of positions for lines representing the mesh.Normals
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="transformMatrix">transform matrix</param>
    /// <param name="normalsLength">Length of normal lines</param>
    /// <returns>Vector3 array</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Vector3[] GetNormalLinePositions(Mesh mesh, Matrix4x4 transformMatrix, float normalsLength = 0)
    {
        #region Check for ArgumentNullExceptions
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));
        #endregion

        if (MathUtils.IsZero(normalsLength))
        {
            normalsLength = mesh.BoundingBox.GetDiagonalLength() * 0.05f; // Set normals length to 5% of mesh size

            // Scale normalsLength based on transformMatrix
            normalsLength = normalsLength * ((transformMatrix.M11 + transformMatrix.M22 + transformMatrix.M33) / 3);
        }

        Vector3[]? positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
        Vector3[]? normals = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Normals);

        if (positions == null || normals == null)
            return null;

        var linePositions = new Vector3[positions.Length * 2];

        for (var i = 0; i < positions.Length; i++)
        {
            Vector3 position = positions[i];
            position = Vector3.Transform(position, transformMatrix);

            Vector3 normal = normals[i];
            normal = Vector3.TransformNormal(normal, transformMatrix);
            normal = Vector3.Normalize(normal);

            linePositions[i * 2]     = position;
            linePositions[i * 2 + 1] = position + (normal * normalsLength);
        }

        return linePositions;
    }
    #region EdgeLines
    /// <summary>
    /// This method finds ModelNode objects with the mesh geometry
    /// and create a new MultiLineNode with edge lines for each mesh.
    /// <para>
    /// The startAngleInDegrees defines by how many degrees normal of two triangles must differ to create a line.
    /// </para>
    /// <para>
    /// Created line nodes are added to the specified linesRootNode.
    /// </para>
    /// <para>
    /// This method uses EdgeLinesFactory.CreateEdgeLineIndices method.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <param name="edgeStartAngleInDegrees">startAngleInDegrees defines by how many degrees normal of two triangles must differ to create a line</param>
    /// <param name="lineThickness">thickness of the lines</param>
    /// <param name="lineColor">lineColor</param>
    /// <param name="linesRootNode">parent GroupNode for line nodes</param>
    /// <param name="parentTransform">parent transformation that defines the current scene node's 3D space</param>
    /// <remarks>This method does not support SceneNodes with instancing (SceneNode.IsInstancingRoot == true)</remarks>
    public static void CreateEdgeLinesForEachSceneNode(SceneNode sceneNode, float edgeStartAngleInDegrees,
                                                       float lineThickness, Color4 lineColor, GroupNode linesRootNode, Transform? parentTransform = null)
    {
        var lineMaterial = new LineMaterial(lineColor, lineThickness);
        CreateEdgeLinesForEachSceneNode(sceneNode, edgeStartAngleInDegrees, lineMaterial, linesRootNode, parentTransform);
    }

    /// <summary>
    /// This method finds ModelNode objects with the mesh geometry
    /// and create a new MultiLineNode with edge lines for each mesh.
    /// <para>
    /// The startAngleInDegrees defines by how many degrees normal of two triangles must differ to create a line.
    /// </para>
    /// <para>
    /// Created line nodes are added to the specified linesRootNode.
    /// </para>
    /// <para>
    /// This method uses EdgeLinesFactory.CreateEdgeLineIndices method.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <param name="edgeStartAngleInDegrees">startAngleInDegrees defines by how many degrees normal of two triangles must differ to create a line</param>
    /// <param name="lineMaterial">LineMaterial to use for the line nodes</param>
    /// <param name="linesRootNode">parent GroupNode for line nodes</param>
    /// <param name="parentTransform">parent transformation that defines the current scene node's 3D space</param>
    /// <remarks>This method does not support SceneNodes with instancing (SceneNode.IsInstancingRoot == true)</remarks>
    public static void CreateEdgeLinesForEachSceneNode(SceneNode sceneNode, float edgeStartAngleInDegrees,
                                                       LineMaterial lineMaterial, GroupNode linesRootNode, Transform? parentTransform = null)
    {
        var edgeLinesFactory = new EdgeLinesFactory();

        if (sceneNode is GroupNode groupNode)
        {
            Transform? combinedTransform = TransformationUtils.CombineTransformations(parentTransform, sceneNode.Transform, updateExistingTransform: false);

            Matrix4x4 parentMatrix = combinedTransform is { IsIdentity: false }
                ? combinedTransform.Value
                : Matrix4x4.Identity;

            groupNode.ForEachChild(parentMatrix, 
                (child, childMatrix) =>
                {
                    if (child is ModelNode modelNode)
                    {
                        var childTransform = childMatrix.IsIdentity ? null : new MatrixTransform(childMatrix);
                        CreateEdgeLinesForModelNode(modelNode, edgeLinesFactory, edgeStartAngleInDegrees, lineMaterial, linesRootNode, childTransform);
                    }
                });
        }
        else if (sceneNode is ModelNode modelNode)
        {
            CreateEdgeLinesForModelNode(modelNode, edgeLinesFactory, edgeStartAngleInDegrees, lineMaterial, linesRootNode, parentTransform);
        }
    }

    private static void CreateEdgeLinesForModelNode(ModelNode modelNode, EdgeLinesFactory edgeLinesFactory, float edgeStartAngleInDegrees,
                                                    LineMaterial lineMaterial, GroupNode linesRootNode, Transform? parentTransform = null)
    {
        Transform? combinedTransform = TransformationUtils.CombineTransformations(parentTransform, modelNode.Transform, updateExistingTransform: false);

        bool hasTransform = combinedTransform is { IsIdentity: false };

        Matrix4x4 modelNodeMatrix;
        if (hasTransform)
            modelNodeMatrix = combinedTransform!.Value;
        else
            modelNodeMatrix = Matrix4x4.Identity;

        var linePositions = new List<Vector3>();
        // Positions stay in the ModelNode's space because the combined transform is set to the MultiLineNode below
        AddEdgeLinePositions(modelNode, edgeLinesFactory, edgeStartAngleInDegrees, ref modelNodeMatrix, hasTransform: false, linePositions);

        if (linePositions.Count == 0)
            return;

        var multiLineNode = new MultiLineNode(linePositions.ToArray(), isLineStrip: false, material: lineMaterial);

        if (parentTransform != null || (modelNode.Transform != null && !modelNode.Transform.IsIdentity))
            multiLineNode.Transform = TransformationUtils.CombineTransformations(parentTransform, modelNode.Transform, updateExistingTransform: false);

        linesRootNode.Add(multiLineNode);
    }

    /// <summary>
    /// This method finds all ModelNode instances in the specified sceneNode
    /// and creates edge lines positions for them and adds the positions into the specified linePositions List.
    /// <para>
    /// These positions can be used to create a MultiLineNode: new MultiLineNode(linePositions.ToArray())
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <param name="edgeStartAngleInDegrees">
    /// Specify by how many degrees normal of two triangles must differ to create a line.
    /// </param>
    /// <param name="linePositions">List of Vector3 positions</param>
    /// <param name="parentTransform">Optional parent transform</param>
    /// <remarks>
    /// This method does not support sceneNode with instancing (SceneNode.IsInstancingRoot == true)
    /// </remarks>
    public static void AddEdgeLinePositions(SceneNode sceneNode, float edgeStartAngleInDegrees, List<Vector3> linePositions,
                                            Transform? parentTransform = null)
    {
        Transform? combinedTransform = TransformationUtils.CombineTransformations(parentTransform, sceneNode.Transform, updateExistingTransform: false);

        bool hasTransform = combinedTransform is { IsIdentity: false };

        Matrix4x4 transformMatrix;
        if (hasTransform)
            transformMatrix = combinedTransform!.Value;
        else
            transformMatrix = Matrix4x4.Identity;

        var edgeLinesFactory = new EdgeLinesFactory();

        if (sceneNode is GroupNode groupNode)
        {
            AddEdgeLinePositions(groupNode, edgeLinesFactory, edgeStartAngleInDegrees, ref transformMatrix, hasTransform, linePositions);
        }
        else if (sceneNode is ModelNode modelNode)
        {
            AddEdgeLinePositions(modelNode, edgeLinesFactory, edgeStartAngleInDegrees, ref transformMatrix, hasTransform, linePositions);
        }
    }

    /// <summary>
    /// GenerateEdgeLineIndices generates line indices (must be one line by 2 indices) on the ModelNodes in the specified sceneNode.
    /// <para>
    /// These indices are then used by the LineUtils.AddEdgeLinePositions method.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <param name="edgeStartAngleInDegrees">
    /// Specify by how many degrees normal of two triangles must differ to create a line.
    /// </param>
    /// <remarks>
    /// This method does not support sceneNode with instancing (SceneNode.IsInstancingRoot == true)
    /// </remarks>
    public static void GenerateEdgeLineIndices(SceneNode sceneNode, float edgeStartAngleInDegrees)
    {
        var edgeLinesFactory = new EdgeLinesFactory();
        edgeLinesFactory.CreateEdgeLines(sceneNode, edgeStartAngleInDegrees, null);
    }

    /// <summary>
    /// ClearEdgeLineIndices removes the edge line indices on the ModelNodes in the sceneNode that were created by the LineUtils.GenerateEdgeLineIndices method.
    /// </summary>
    /// <param name="sceneNode">SceneNode</param>
    /// <remarks>See also: <seealso cref="AddEdgeLinePositions(Telrabex.SharpEngine.SceneNodes.SceneNode,float,System.Collections.Generic.List{System.Numerics.Vector3},Telrabex.SharpEngine.Transformations.Transform?)"/></remarks>
    public static void ClearEdgeLineIndices(SceneNode sceneNode)
    {
        if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild(child =>
                                   {
                                       if (child is ModelNode modelNode)
                                       {
                                           Mesh? mesh = modelNode.GetMesh();
                                           mesh?.RemoveDataChannel(MeshDataChannelTypes.EdgeLineIndices, disposeGpuBuffer: true);
                                       }
                                   });
        }
        else if (sceneNode is ModelNode modelNode)
        {
            Mesh? mesh = modelNode.GetMesh();
            mesh?.RemoveDataChannel(MeshDataChannelTypes.EdgeLineIndices, disposeGpuBuffer: true);
        }
    }

    private static void AddEdgeLinePositions(GroupNode groupNode, EdgeLinesFactory edgeLinesFactory, float edgeStartAngleInDegrees, ref Matrix4x4 transformMatrix,
                                             bool hasTransform, List<Vector3> linePositions)
    {
        foreach (SceneNode childSceneNode in groupNode)
        {
            Matrix4x4 combinedMatrix;

            if (childSceneNode.Transform != null && !childSceneNode.Transform.IsIdentity)
            {
                if (!hasTransform)
                {
                    // No transform from parent node -> just use transform from current child
                    combinedMatrix = childSceneNode.Transform.Value;
                    hasTransform = true;
                }
                else
                {
                    combinedMatrix = childSceneNode.Transform.Value * transformMatrix; // First apply transform and then sceneNode.Transform
                }
            }
            else
            {
                combinedMatrix = transformMatrix;
            }

            // NOTE: We do not return transformMatrix!
            // combinedMatrix is an intermediate result that will be the same for all other children on the same level

            if (childSceneNode is GroupNode childGroupNode)
                AddEdgeLinePositions(childGroupNode, edgeLinesFactory, edgeStartAngleInDegrees, ref combinedMatrix, hasTransform, linePositions);
            else if (childSceneNode is ModelNode childModelNode)
                AddEdgeLinePositions(childModelNode, edgeLinesFactory, edgeStartAngleInDegrees, ref combinedMatrix, hasTransform, linePositions);
        }
    }

    private static void AddEdgeLinePositions(ModelNode modelNode, EdgeLinesFactory edgeLinesFactory, float edgeStartAngleInDegrees, ref Matrix4x4 transformMatrix,
                                             bool hasTransform, List<Vector3> linePositions)
    {
        // Check for Mesh
        Mesh? mesh = modelNode.GetMesh();
        if (mesh == null)
            return;

        Vector3[]? positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
        int[]? triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
        if (positions == null || triangleIndices == null)
            return;


        List<int>? edgeLineIndices = mesh.GetDataChannel<List<int>>(MeshDataChannelTypes.EdgeLineIndices);

        if (edgeLineIndices == null)
        {
            edgeLineIndices = edgeLinesFactory.CreateEdgeLineIndices(positions, triangleIndices, edgeStartAngleInDegrees);

            if (!mesh.IsLocked && edgeLineIndices.Count > 0)
                mesh.SetDataChannel(MeshDataChannelTypes.EdgeLineIndices, edgeLineIndices);
        }


        if (hasTransform)
        {
            Matrix4x4 tmpMatrix = transformMatrix;

            for (var i = 0; i < edgeLineIndices.Count; i++)
            {
                Vector3 position = Vector3.Transform(positions[edgeLineIndices[i]], tmpMatrix);
                linePositions.Add(position);
            }
        }
        else
        {
            for (var i = 0; i < edgeLineIndices.Count; i++)
            {
                Vector3 position = positions[edgeLineIndices[i]];
                linePositions.Add(position);
            }
        }
    }
    #endregion
}
