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
/// MeshUtils class defines various helper methods that generating, modifying and creating new meshes from existing meshes.
/// </summary>
public static class MeshUtils
{
    #region CalculateNormals

    /// <summary>
    /// CalculateNormals recalculates the normal vectors for a passed vertexBuffer.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// To get smoothed normals you can use the <see cref="CreateSmoothShadedMesh(Telrabex.SharpEngine.Meshes.StandardMesh,string)"/> method.
    /// </summary>
    /// <param name="vertexBuffer">PositionNormalTextureVertex array</param>
    /// <param name="indices">indices array</param>
    public static void CalculateNormals(PositionNormalTextureVertex[] vertexBuffer, int[] indices)
    {
        CalculateNormals(vertexBuffer, indices, 0, indices.Length);
    }


    /// <summary>
    /// CalculateNormals recalculates the normal vectors for a passed vertexBuffer.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// To get smoothed normals you can use the <see cref="CreateSmoothShadedMesh(Telrabex.SharpEngine.Meshes.StandardMesh,string)"/> method.
    /// </summary>
    /// <param name="vertexBuffer">PositionNormalTextureVertex array</param>
    /// <param name="indices">indices array</param>
    /// <param name="startTriangleIndex">triangle index to specify where to start with recalculation of normals</param>
    /// <param name="indicesCount">total number of indices to recalculate</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void CalculateNormals(PositionNormalTextureVertex[] vertexBuffer, int[] indices, int startTriangleIndex, int indicesCount)
    {
        indicesCount -= indicesCount % 3;

        if (vertexBuffer == null || indices == null || indicesCount == 0)
            return;

        if (indicesCount > indices.Length)
            throw new ArgumentOutOfRangeException(nameof(indicesCount));

        if (startTriangleIndex + indicesCount > indices.Length)
            throw new ArgumentOutOfRangeException(nameof(startTriangleIndex));

        if (startTriangleIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(startTriangleIndex));

        int positionsCount = vertexBuffer.Length;
        if (positionsCount == 0)
            return;

        fixed (PositionNormalTextureVertex* vertexPtr = vertexBuffer)
        fixed (int* indexPtr = indices)
        {
            float* positionPtrBase = (float*)vertexPtr;

            int* ibPtr = indexPtr;
            float* normalBase = positionPtrBase;

            float* p0Ptr, p1Ptr, p2Ptr;
            uint i0, i1, i2;

            float x0, y0, z0, x1, y1, z1, x2, y2, z2;
            float dx1, dy1, dz1, dx2, dy2, dz2;
            float nx, ny, nz, len, lenSq, invLen;

            // clear normals
            for (int i = 0; i < positionsCount; i++)
            {
                float* n = positionPtrBase + 3;

                n[0] = 0f;
                n[1] = 0f;
                n[2] = 0f;

                positionPtrBase += 8;
            }
            positionPtrBase = normalBase;


            startTriangleIndex = startTriangleIndex - (startTriangleIndex % 3);
            ibPtr += startTriangleIndex;

            for (int i = 0; i < indicesCount; i += 3)
            {
                i0 = (uint)*ibPtr;
                i1 = (uint)*(ibPtr + 1);
                i2 = (uint)*(ibPtr + 2);

                // invalid indices are reset to 0
                if (i0 >= (uint)positionsCount || i1 >= (uint)positionsCount || i2 >= (uint)positionsCount)
                {
                    *ibPtr = 0;
                    *(ibPtr + 1) = 0;
                    *(ibPtr + 2) = 0;

                    ibPtr += 3;
                    continue;
                }

                ibPtr += 3;

                p0Ptr = (float*)((nint)positionPtrBase + (i0 * (8u * sizeof(float))));
                x0 = p0Ptr[0];
                y0 = p0Ptr[1];
                z0 = p0Ptr[2];

                p1Ptr = (float*)((nint)positionPtrBase + (i1 * (8u * sizeof(float))));
                x1 = p1Ptr[0];
                y1 = p1Ptr[1];
                z1 = p1Ptr[2];

                p2Ptr = (float*)((nint)positionPtrBase + (i2 * (8u * sizeof(float))));
                x2 = p2Ptr[0];
                y2 = p2Ptr[1];
                z2 = p2Ptr[2];

                dx1 = x1 - x0;
                dy1 = y1 - y0;
                dz1 = z1 - z0;

                dx2 = x2 - x0;
                dy2 = y2 - y0;
                dz2 = z2 - z0;

                nx = dy1 * dz2 - dz1 * dy2;
                ny = dz1 * dx2 - dx1 * dz2;
                nz = dx1 * dy2 - dy1 * dx2;

                len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);

                if (len > 1e-6f) // avoid tiny
                {
                    invLen = 1f / len;
                    nx *= invLen;
                    ny *= invLen;
                    nz *= invLen;

                    // accumulate normals
                    *(p0Ptr + 3) += nx;
                    *(p0Ptr + 4) += ny;
                    *(p0Ptr + 5) += nz;

                    *(p1Ptr + 3) += nx;
                    *(p1Ptr + 4) += ny;
                    *(p1Ptr + 5) += nz;

                    *(p2Ptr + 3) += nx;
                    *(p2Ptr + 4) += ny;
                    *(p2Ptr + 5) += nz;
                }
                // else: skip triangle
            }

            // normalize ALL vertices once
            for (int v = 0; v < positionsCount; v++)
            {
                nx = normalBase[3];
                ny = normalBase[4];
                nz = normalBase[5];

                lenSq = nx * nx + ny * ny + nz * nz;

                if (lenSq > 1.000001f || lenSq > 1e-6f && lenSq < 0.999999f)
                {
                    len = MathF.Sqrt(lenSq);
                    invLen = 1f / len;

                    nx *= invLen;
                    ny *= invLen;
                    nz *= invLen;
                }

                normalBase[3] = nx;
                normalBase[4] = ny;
                normalBase[5] = nz;

                normalBase += 8;
            }
        }
    }


    /// <summary>
    /// CalculateNormals recalculates the normal vectors for Vector3 array of positions.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="normalize">if true then the returned normals are normalized (unit vectors)</param>
    /// <returns>new Vector3 array with the length of positions array</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector3[] CalculateNormals(Vector3[] positions, bool normalize = true)
    {
        int indicesCount = positions.Length;

        // Use identity indices for positions
        var indices = new int[indicesCount];
        for (int i = 0; i < indicesCount; i++)
            indices[i] = i;

        return CalculateNormals(positions, indices, 0, indicesCount, normalize);
    }

    /// <summary>
    /// CalculateNormals recalculates the normal vectors for Vector3 array of positions and indices.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="indices"></param>
    /// <returns>new Vector3 array with the length of positions array</returns>
    public static Vector3[] CalculateNormals(Vector3[] positions, int[] indices, bool normalize = true)
    {
        return CalculateNormals(positions, indices, 0, indices.Length, normalize);
    }

    /// <summary>
    /// CalculateNormals recalculates the normal vectors for Vector3 array of positions and indices.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="indices"></param>
    /// <param name="startTriangleIndex">triangle index to specify where to start with recalculation of normals</param>
    /// <param name="indicesCount">total number of indices to recalculate</param>
    /// <returns>new Vector3 array with the length of positions array</returns>
    public static Vector3[] CalculateNormals(Vector3[] positions, int[] indices, int startTriangleIndex, int indicesCount, bool normalize = true)
    {
        var normals = new Vector3[positions.Length];
        CalculateNormals(positions, indices, normals, startTriangleIndex, indicesCount, normalize, clearNormalsArray: false);
        return normals;
    }

    /// <summary>
    /// CalculateNormals recalculates the normal vectors for Vector3 array of positions and indices.
    /// <para>
    /// Note that this method does not calculate smoothed normals but the normal for each triangle is calculated.
    /// </para>
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="indices"></param>
    /// <param name="normals">normals array that will be filled with calculated normals (this array must have at least the same length as positions array)</param>
    /// <param name="startTriangleIndex">triangle index to specify where to start with recalculation of normals</param>
    /// <param name="indicesCount">total number of indices to recalculate</param>
    public static void CalculateNormals(Vector3[] positions, int[] indices, Vector3[] normals, int startTriangleIndex, int indicesCount, bool normalize = true)
    {
        CalculateNormals(positions, indices, normals, startTriangleIndex, indicesCount, normalize, clearNormalsArray: true);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void CalculateNormals(Vector3[] positions, int[] indices, Vector3[] normals, int startTriangleIndex, int indicesCount, bool normalize, bool clearNormalsArray)
    {
        indicesCount -= indicesCount % 3;

        if (positions == null || indices == null || indicesCount == 0)
            return;

        if (indicesCount > indices.Length)
            throw new ArgumentOutOfRangeException(nameof(indicesCount));

        if (startTriangleIndex + indicesCount > indices.Length)
            throw new ArgumentOutOfRangeException(nameof(startTriangleIndex));

        if (startTriangleIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(startTriangleIndex));

        int positionsCount = positions.Length;
        if (positionsCount == 0)
            return;

        if (normals == null)
            throw new ArgumentNullException(nameof(normals));

        if (normals.Length < positions.Length)
            throw new ArgumentException("normals array must be at least the same size as the positions array");


        // Clear the passed normals array because normals are accumulated
        if (clearNormalsArray)
        {
            Span<Vector3> normalsSpan = normals;
            normalsSpan.Fill(Vector3.Zero);
        }


        fixed (Vector3* normalsPtr = normals)
        fixed (Vector3* positionPtr = positions)
        fixed (int* indexPtr = indices)
        {
            float* normalPtrBase = (float*)normalsPtr;
            float* positionPtrBase = (float*)positionPtr;

            int* ibPtr = indexPtr;
            
            float* pPtr;
            float* nPtr;
            int i0, i1, i2;

            float x0, y0, z0, x1, y1, z1, x2, y2, z2;
            float dx1, dy1, dz1, dx2, dy2, dz2;
            float nx, ny, nz, length, invLength;


            startTriangleIndex = startTriangleIndex - (startTriangleIndex % 3);
            ibPtr += startTriangleIndex;


            for (int i = 0; i < indicesCount; i += 3)
            {
                i0 = *ibPtr;
                i1 = *(ibPtr + 1);
                i2 = *(ibPtr + 2);

                // invalid indices are reset to 0
                if ((uint)i0 >= (uint)positionsCount || (uint)i1 >= (uint)positionsCount || (uint)i2 >= (uint)positionsCount)
                {
                    *ibPtr = 0;
                    *(ibPtr + 1) = 0;
                    *(ibPtr + 2) = 0;

                    i0 = 0;
                    i1 = 0;
                    i2 = 0;
                }

                ibPtr += 3;

                // positions
                pPtr = positionPtrBase + (i0 * 3);
                x0 = *pPtr;
                y0 = *(pPtr + 1);
                z0 = *(pPtr + 2);

                pPtr = positionPtrBase + (i1 * 3);
                x1 = *pPtr;
                y1 = *(pPtr + 1);
                z1 = *(pPtr + 2);

                pPtr = positionPtrBase + (i2 * 3);
                x2 = *pPtr;
                y2 = *(pPtr + 1);
                z2 = *(pPtr + 2);

                dx1 = x1 - x0;
                dy1 = y1 - y0;
                dz1 = z1 - z0;

                dx2 = x2 - x0;
                dy2 = y2 - y0;
                dz2 = z2 - z0;

                nx = dy1 * dz2 - dz1 * dy2;
                ny = dz1 * dx2 - dx1 * dz2;
                nz = dx1 * dy2 - dy1 * dx2;

                // accumulate the (not normalized) triangle normal to all three vertices
                nPtr = normalPtrBase + (i0 * 3);
                *nPtr += nx;
                *(nPtr + 1) += ny;
                *(nPtr + 2) += nz;

                nPtr = normalPtrBase + (i1 * 3);
                *nPtr += nx;
                *(nPtr + 1) += ny;
                *(nPtr + 2) += nz;

                nPtr = normalPtrBase + (i2 * 3);
                *nPtr += nx;
                *(nPtr + 1) += ny;
                *(nPtr + 2) += nz;
            }

            if (normalize)
            {
                // Normalize the calculated normals
                nPtr = normalPtrBase;

                for (int i = 0; i < positionsCount; i++)
                {
                    nx = *nPtr;
                    ny = *(nPtr + 1);
                    nz = *(nPtr + 2);

                    length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);

                    if (length > 1e-6f)
                    {
                        invLength = 1f / length;
                        nx *= invLength;
                        ny *= invLength;
                        nz *= invLength;
                    }
                    else
                    {
                        nx = ny = nz = 0f;
                    }

                    *nPtr = nx;
                    *(nPtr + 1) = ny;
                    *(nPtr + 2) = nz;

                    nPtr += 3;
                }
            }
        }
    }

    #endregion

    #region CalculateTangentVectors

    /// <summary>
    /// CalculateTangentVectors method calculates the tangent vectors for the specified positions, normals, textureCoordinates and triangleIndices.
    /// </summary>
    /// <param name="positions">Vector3 array</param>
    /// <param name="normals">Vector3 array with the same length as positions</param>
    /// <param name="textureCoordinates">Vector2 array with the same length as positions</param>
    /// <param name="triangleIndices">triangle indices (note that only triangle mesh is supported)</param>
    /// <returns>Vector3 array with the length of passed position array</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector3[] CalculateTangentVectors(Vector3[] positions, Vector3[] normals, Vector2[] textureCoordinates, int[] triangleIndices)
    {
        int numVertices = positions.Length;
        int numIndices = triangleIndices.Length;
        numIndices = numIndices - (numIndices % 3);

        var tangents = new Vector3[numVertices];

        // Calculate the tangent vector for each triangle
        for (int i = 0; i < numIndices; i += 3)
        {
            int index1 = triangleIndices[i];
            int index2 = triangleIndices[i+1];
            int index3 = triangleIndices[i+2];

            Vector3 pos1 = positions[index1];
            Vector3 pos2 = positions[index2];
            Vector3 pos3 = positions[index3];

            Vector2 uv1 = textureCoordinates[index1];
            Vector2 uv2 = textureCoordinates[index2];
            Vector2 uv3 = textureCoordinates[index3];

            float dX12 = pos2.X - pos1.X;
            float dX13 = pos3.X - pos1.X;
            float dY12 = pos2.Y - pos1.Y;
            float dY13 = pos3.Y - pos1.Y;
            float dZ12 = pos2.Z - pos1.Z;
            float dZ13 = pos3.Z - pos1.Z;

            float dU12 = uv2.X - uv1.X;
            float dU13 = uv3.X - uv1.X;
            float dV12 = uv2.Y - uv1.Y;
            float dV13 = uv3.Y - uv1.Y;

            float area = dU12 * dV13 - dU13 * dV12;
            var invArea = 1 / area;

            var triangleTangent = new Vector3((dV13  * dX12 - dV12 * dX13) * invArea,
                                              (dV13  * dY12 - dV12 * dY13) * invArea,
                                              (dV13  * dZ12 - dV12 * dZ13) * invArea);

            tangents[index1] += triangleTangent;
            tangents[index2] += triangleTangent;
            tangents[index3] += triangleTangent;
        }

        // Orthogonalize
        for (int i = 0; i < numVertices; i++)
        {
            Vector3 normal  = normals[i];
            Vector3 tangent = tangents[i];

            // Gram-Schmidt orthogonalization
            var tangentOrthogonal = tangent - normal * Vector3.Dot(normal, tangent);
            tangentOrthogonal = Vector3.Normalize(tangentOrthogonal);

            tangents[i] = tangentOrthogonal;
        }

        return tangents;
    }

    #endregion

    #region CombineMeshes

    /// <summary>
    /// CombineAllMeshes method in the MeshUtils returns a new StandardMesh from the meshes contained inside the passed in GroupNode.
    /// <para>
    /// This method is useful when rendering a large number of objects that have a small (or very simple) mesh, for example cubes.
    /// In such situations combining meshes can result in faster rendering times.
    /// </para>
    /// <para>
    /// To update any changes done in the groupNode use the UpdateCombinedMeshes method.
    /// </para>
    /// <para>
    /// Also note that this method only combines meshes (vertices and indices), but not any material definitions.
    /// </para>
    /// <para>
    /// Only ModelNode objects with a StandardMesh are combined; other scene nodes are ignored.
    /// </para>
    /// </summary>
    /// <param name="groupNode"></param>
    /// <param name="parentTransform">parent transform</param>
    /// <returns>a new StandardMesh</returns>
    public static StandardMesh CombineAllMeshes(GroupNode groupNode, Transform? parentTransform = null)
    {
        return CombineMeshesInternal(GetStandardMeshesFromGroupNode(groupNode, parentTransform), updateExistingMesh: null);
    }


    /// <summary>
    /// CombineMeshes method in the MeshUtils returns a new StandardMesh from the passed in meshes.
    /// </summary>
    /// <param name="mesh1"></param>
    /// <param name="mesh2"></param>
    /// <param name="mesh3"></param>
    /// <param name="mesh4"></param>
    /// <param name="mesh5"></param>
    /// <returns>a new StandardMesh</returns>
    public static StandardMesh CombineMeshes(StandardMesh mesh1, StandardMesh mesh2, StandardMesh? mesh3 = null, StandardMesh? mesh4 = null, StandardMesh? mesh5 = null)
    {
        var meshes = new List<StandardMesh>();
        meshes.Add(mesh1);
        meshes.Add(mesh2);

        if (mesh3 != null)
            meshes.Add(mesh3);

        if (mesh4 != null)
            meshes.Add(mesh4);

        if (mesh5 != null)
            meshes.Add(mesh5);

        return CombineMeshes(meshes);
    }

    /// <summary>
    /// CombineMeshes method in the MeshUtils returns a new StandardMesh from the passed in list of meshes.
    /// </summary>
    /// <param name="meshes"></param>
    /// <returns>a new StandardMesh</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static StandardMesh CombineMeshes(IList<StandardMesh> meshes)
    {
        // All meshes use the identity transformation
        var meshInstances = new MeshInstance[meshes.Count];

        for (int i = 0; i < meshes.Count; i++)
        {
            var mesh = meshes[i];
            var meshInstance = new MeshInstance()
            {
                Mesh = mesh,
                WorldMatrix = Matrix4x4.Identity,
                NormalMatrix = Matrix4x4.Identity,
            };

            meshInstances[i] = meshInstance;
        }

        return CombineMeshesInternal(meshInstances, updateExistingMesh: null);
    }


    /// <summary>
    /// UpdateCombinedMeshes updates the StandardMesh (combined mesh) with the meshes contained inside the passed in GroupNode.
    /// </summary>
    /// <param name="combinedMesh">StandardMesh that will be updated</param>
    /// <param name="groupNode">GroupNode that contains the meshes</param>
    /// <param name="parentTransform">parent transformation</param>
    public static void UpdateCombinedMeshes(StandardMesh combinedMesh, GroupNode groupNode, Transform? parentTransform = null)
    {
        if (combinedMesh == null) 
            throw new ArgumentNullException(nameof(combinedMesh));

        var meshInstances = GetStandardMeshesFromGroupNode(groupNode, parentTransform);
        CombineMeshesInternal(meshInstances, updateExistingMesh: combinedMesh);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static List<MeshInstance> GetStandardMeshesFromGroupNode(GroupNode groupNode, Transform? parentTransform = null)
    {
        if (groupNode == null)
            throw new ArgumentNullException(nameof(groupNode));

        var instances = new List<MeshInstance>();

        // Initialize transform matrix (transform starts with child nodes and then goes up the hierarchy to the rootNode)
        Matrix4x4 parentTransformMatrix;

        if (parentTransform == null || parentTransform.IsIdentity)
            parentTransformMatrix = Matrix4x4.Identity;
        else
            parentTransformMatrix = parentTransform.Value;

        groupNode.ForEachChild<ModelNode>(parentTransformMatrix, CollectModelMesh);

        void CollectModelMesh(ModelNode modelNode, Matrix4x4 currentTransformMatrix)
        {
            // CombineMeshes can only work with standard meshes
            if (modelNode.GetMesh() is not StandardMesh standardMesh)
                return;

            var meshInstance = new MeshInstance()
            {
                Mesh = standardMesh
            };

            // We need to calculate transform that should be applied to mesh

            // fist apply the object transform 
            Matrix4x4 meshTransformMatrix;
            if (modelNode.Transform is { IsIdentity: false })
                meshTransformMatrix = modelNode.Transform.Value * currentTransformMatrix; // Apply object transform
            else
                meshTransformMatrix = currentTransformMatrix;

            // The apply mesh transform (mesh transform can be set by meshNode.SetMeshTransform method)
            Transform? meshTransform = modelNode.GetMeshTransform();
            if (meshTransform is { IsIdentity: false })
                meshTransformMatrix = meshTransform.Value * meshTransformMatrix; // Apply mesh transform

            if (meshTransformMatrix.IsIdentity)
            {
                meshInstance.WorldMatrix = Matrix4x4.Identity;
                meshInstance.NormalMatrix = Matrix4x4.Identity;
            }
            else
            {
                meshInstance.WorldMatrix = meshTransformMatrix;

                var status = Matrix4x4.Invert(meshTransformMatrix, out var inverseMatrix);
                if (status)
                {
                    meshInstance.NormalMatrix = Matrix4x4.Transpose(inverseMatrix);
                }
                else
                {
                    // If matrix is not invertable, then use the normal Matrix for normals transformation
                    meshInstance.NormalMatrix = meshTransformMatrix;
                }
            }

          
            instances.Add(meshInstance);
        }

        return instances;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static StandardMesh CombineMeshesInternal(IList<MeshInstance> meshes, StandardMesh? updateExistingMesh)
    {
        // first count total vertices and indices
        var totalVerticesCount = 0;
        var totalIndicesCount = 0;

        foreach (var meshInstance in meshes)
        {
            var standardMesh = meshInstance.Mesh;

            if (standardMesh.Vertices != null)
                totalVerticesCount += standardMesh.Vertices.Length;
            if (standardMesh.TriangleIndices != null)
                totalIndicesCount += standardMesh.TriangleIndices.Length;
        }

        // Create a new arrays but only if needed
        PositionNormalTextureVertex[] newVertices;
        if (updateExistingMesh != null && updateExistingMesh.Vertices != null && updateExistingMesh.Vertices.Length == totalVerticesCount)
            newVertices = updateExistingMesh.Vertices;
        else
            newVertices = new PositionNormalTextureVertex[totalVerticesCount];

        int[]? newIndices;
        if (updateExistingMesh != null && updateExistingMesh.TriangleIndices != null && updateExistingMesh.TriangleIndices.Length == totalIndicesCount)
            newIndices = null; // no need to update indices
        else
            newIndices = new int[totalIndicesCount];

        int vertexIndex = 0;
        int indicesIndex = 0;

        var bounds = BoundingBox.Undefined;

        foreach (var meshInstance in meshes)
        {
            // We need to transform vertex positions and normals
            var standardMesh = meshInstance.Mesh;

            var vertices = standardMesh.Vertices;

            if (vertices != null)
            {
                int startIndex = vertexIndex;

                int meshVerticesCount = vertices.Length;

                //
                // Transform vertices
                //
                if (meshInstance.WorldMatrix.IsIdentity)
                {
                    for (int i = 0; i < meshVerticesCount; i++)
                    {
                        newVertices[vertexIndex] = vertices[i];

                        vertexIndex++;
                    }
                }
                else
                {
                    var transformMatrix = meshInstance.WorldMatrix;
                    var transformNormalsMatrix = meshInstance.NormalMatrix;

                    for (int i = 0; i < meshVerticesCount; i++)
                    {
                        newVertices[vertexIndex].Position = Vector3.Transform(vertices[i].Position, transformMatrix);
                        newVertices[vertexIndex].Normal = Vector3.Transform(vertices[i].Normal, transformNormalsMatrix);
                        newVertices[vertexIndex].TextureCoordinate = vertices[i].TextureCoordinate;

                        vertexIndex++;
                    }
                }

                //
                // copy / transform triangle indices
                //
                if (newIndices != null)
                {
                    var meshIndices = standardMesh.TriangleIndices;

                    if (meshIndices != null)
                    {
                        int meshIndicesCount = meshIndices.Length;

                        for (int i = 0; i < meshIndicesCount; i++)
                        {
                            newIndices[indicesIndex] = meshIndices[i] + startIndex;

                            indicesIndex++;
                        }
                    }
                }


                var meshBounds = standardMesh.BoundingBox;
                bounds.Add(meshBounds);
            }
        }


        if (updateExistingMesh != null)
        {
            updateExistingMesh.Vertices = newVertices;

            if (newIndices != null)
                updateExistingMesh.TriangleIndices = newIndices;

            return updateExistingMesh;
        }

        return new StandardMesh(newVertices, newIndices, bounds);
    }

    private struct MeshInstance
    {
        public StandardMesh Mesh;
        public Matrix4x4 WorldMatrix;
        public Matrix4x4 NormalMatrix;
    }

    #endregion

    #region TransformMesh

    /// <summary>
    /// TransformMesh method creates a new StandardMesh with the vertices of the passed mesh transformed by the passed transform.
    /// <para>
    /// If the mesh does not have any vertices, then the original mesh is returned.
    /// </para>
    /// </summary>
    /// <param name="mesh"></param>
    /// <param name="transform"></param>
    /// <param name="transformNormals">True to transform also the normals of each vertex</param>
    /// <returns></returns>
    public static StandardMesh TransformMesh(StandardMesh mesh, Transform transform, bool transformNormals = true)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        if (mesh.Vertices == null)
            return mesh;

        var newVertices = TransformMesh(mesh.Vertices, transform, transformNormals);
        var newBounds = PositionNormalTextureVertex.CalculateBoundingBox(newVertices);

        var newMesh = new StandardMesh(newVertices, mesh.TriangleIndices, newBounds);
        return newMesh;
    }


    /// <summary>
    /// TransformMesh method transforms the passed in mesh with the passed transform.
    /// <para>
    /// This method is useful to precalculate static meshes instead of using the transformation during the rendering (in shader).
    /// </para>
    /// </summary>
    /// <param name="vertices"></param>
    /// <param name="transform"></param>
    /// <param name="transformNormals">True to transform also the normals of each vertex</param>
    /// <returns>a new array of transformed vertices</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static PositionNormalTextureVertex[] TransformMesh(PositionNormalTextureVertex[] vertices, Transform transform, bool transformNormals = true)
    {
        var verticesCount = vertices.Length;

        if (transform == null || transform.IsIdentity) 
            return vertices;

        var newVertices = new PositionNormalTextureVertex[verticesCount];

        var transformMatrix = transform.Value;
        
        // Transform positions and normals
        if (transformNormals)
        {
            var isInverted = Matrix4x4.Invert(transformMatrix, out var inverseMatrix);
            if (isInverted)
            {
                inverseMatrix = Matrix4x4.Transpose(inverseMatrix);

                // Normals are transformed with the transposed inverted matrix and then normalized
                for (int i = 0; i < verticesCount; i++)
                {
                    var vertex = vertices[i];

                    var newPosition = Vector3.Transform(vertex.Position, transformMatrix);

                    // Use TransformNormal instead of Transform to correctly transform only normals - see: https://stackoverflow.com/a/14245015/164799
                    var newNormal = Vector3.TransformNormal(vertex.Normal, inverseMatrix);
                    newNormal = Vector3.Normalize(newNormal);

                    newVertices[i] = new PositionNormalTextureVertex(newPosition, newNormal, vertex.TextureCoordinate);
                }
            }
            else
            {
                // Cannot invert matrix - probably scale = 0

                // If the matrix cannot be inverted, then set transformNormals to false - transform only positions
                transformNormals = false;
            }
        }

        if (!transformNormals)
        {
            // Transform only positions
            for (int i = 0; i < verticesCount; i++)
            {
                var vertex = vertices[i];

                var newPosition = Vector3.Transform(vertex.Position, transformMatrix);

                newVertices[i] = new PositionNormalTextureVertex(newPosition, vertex.Normal, vertex.TextureCoordinate);
            }
        }

        return newVertices;
    }

    #endregion

    #region GetStandardVerticesArray

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static PositionNormalTextureVertex[] GetStandardVerticesArray(Mesh mesh, bool calculateMissingNormals = true)
    {
        if (mesh == null)
            return null;

        PositionNormalTextureVertex[] vertices;

        if (mesh is StandardMesh standardMesh)
        {
            vertices = standardMesh.Vertices;
        }
        else if (mesh is TriangleMesh<PositionNormalTextureVertex> standardTriangleMesh)
        {
            vertices = standardTriangleMesh.Vertices;
        }
        else
        {
            int verticesCount = (int)mesh.VertexCount;

            if (verticesCount == 0)
                return System.Array.Empty<PositionNormalTextureVertex>();


            vertices = new PositionNormalTextureVertex[verticesCount];


            var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            if (positions == null || positions.Length == 0)
                return System.Array.Empty<PositionNormalTextureVertex>(); // For mehes without positions we cannot do anything


            var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
            if (triangleIndices == null || triangleIndices.Length == 0)
            {
                triangleIndices = new int[verticesCount];
                for (int i = 0; i < verticesCount; i++) 
                    triangleIndices[i] = i;
            }


            var textureCoordinates = mesh.GetDataChannelArray<Vector2>(MeshDataChannelTypes.TextureCoordinates);
            var normals = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Normals);

            if (textureCoordinates != null && normals != null)
            {
                for (int i = 0; i < verticesCount; i++)
                    vertices[i] = new PositionNormalTextureVertex(positions[i], normals[i], textureCoordinates[i]);
            }
            else
            {
                bool normalsOk = normals != null && normals.Length >= verticesCount;
                if (!normalsOk && calculateMissingNormals)
                {
                    normals = CalculateNormals(positions, triangleIndices, true);
                    normalsOk = true;
                }

                bool textureCoordinatesOk = textureCoordinates != null && textureCoordinates.Length >= verticesCount;

                for (int i = 0; i < verticesCount; i++)
                {
                    var normal = normalsOk ? normals[i] : Vector3.Zero;
                    var textureCoordinate = textureCoordinatesOk ? textureCoordinates[i] : Vector2.Zero;

                    vertices[i] = new PositionNormalTextureVertex(positions[i], normal, textureCoordinate);
                }
            }
        }

        return vertices;
    }

    #endregion

    #region Planar/Cylindrical Texture Coordinates

    #region GenerateCubicTextureCoordinates

    /// <summary>
    /// GenerateCubicTextureCoordinates generates the texture coordinates for the given positions
    /// using a cubical box-projection along the axis dominant to the face normal.
    /// Face normals are computed from positions and triangleIndices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GenerateCubicTextureCoordinates(Vector3[] positions, int[] triangleIndices)
    {
        int indices = triangleIndices.Length;
        indices -= indices % 3;

        var texCoords = new Vector2[positions.Length];

        BoundingBox bounds = BoundingBox.FromPoints(positions);

        Vector3 min = bounds.Minimum;
        Vector3 size = bounds.GetSize();

        var sizeZY = new Vector2(min.Z, min.Y);
        var sizeZYScale = new Vector2(size.Z, size.Y);
        var sizeXZ = new Vector2(min.X, min.Z);
        var sizeXZScale = new Vector2(size.X, size.Z);
        var sizeXY = new Vector2(min.X, min.Y);
        var sizeXYScale = new Vector2(size.X, size.Y);

        for (int i = 0; i < indices; i += 3)
        {
            int index0 = triangleIndices[i];
            int index1 = triangleIndices[i + 1];
            int index2 = triangleIndices[i + 2];

            Vector3 pos0 = positions[index0];
            Vector3 pos1 = positions[index1];
            Vector3 pos2 = positions[index2];

            Vector3 edge1 = pos1 - pos0;
            Vector3 edge2 = pos2 - pos0;

            Vector3 faceNormal = Vector3.Cross(edge1, edge2);

            float nx = faceNormal.X;
            float ny = faceNormal.Y;
            float nz = faceNormal.Z;

            float nxAbs = MathF.Abs(nx);
            float nyAbs = MathF.Abs(ny);
            float nzAbs = MathF.Abs(nz);

            float sizeOrigX;
            float sizeOrigY;
            float sizeScaleX;
            float sizeScaleY;

            Vector2 tex0;
            Vector2 tex1;
            Vector2 tex2;

            // major axis
            if (nxAbs > nyAbs && nxAbs > nzAbs)
            {
                // Z - Y plane
                sizeOrigX = sizeZY.X;
                sizeOrigY = sizeZY.Y;
                sizeScaleX = sizeZYScale.X;
                sizeScaleY = sizeZYScale.Y;

                if (nx < 0)
                {
                    tex0 = new Vector2((pos0.Z - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.Z - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.Z - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2(1 - (pos0.Z - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.Z - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.Z - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
            }
            else if (nyAbs > nzAbs)
            {
                // X - Z plane
                sizeOrigX = sizeXZ.X;
                sizeOrigY = sizeXZ.Y;
                sizeScaleX = sizeXZScale.X;
                sizeScaleY = sizeXZScale.Y;

                if (ny < 0)
                {
                    tex0 = new Vector2(1 - (pos0.X - sizeOrigX) / sizeScaleX, (pos0.Z - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.X - sizeOrigX) / sizeScaleX, (pos1.Z - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.X - sizeOrigX) / sizeScaleX, (pos2.Z - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2((pos0.X - sizeOrigX) / sizeScaleX, (pos0.Z - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.X - sizeOrigX) / sizeScaleX, (pos1.Z - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.X - sizeOrigX) / sizeScaleX, (pos2.Z - sizeOrigY) / sizeScaleY);
                }
            }
            else
            {
                // X - Y plane
                sizeOrigX = sizeXY.X;
                sizeOrigY = sizeXY.Y;
                sizeScaleX = sizeXYScale.X;
                sizeScaleY = sizeXYScale.Y;

                if (nz < 0)
                {
                    tex0 = new Vector2(1 - (pos0.X - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.X - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.X - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2((pos0.X - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.X - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.X - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
            }

            texCoords[index0] = tex0;
            texCoords[index1] = tex1;
            texCoords[index2] = tex2;
        }

        return texCoords;
    }

    /// <summary>
    /// GenerateCubicTextureCoordinates overwrites the texture coordinates of the given mesh
    /// using a cubical box-projection along the axis dominant to the face normal.
    /// Face normals are computed from positions and triangleIndices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GenerateCubicTextureCoordinates(StandardMesh mesh)
    {
        var vertices = mesh.Vertices;
        var triangleIndices = mesh.TriangleIndices;

        if (vertices == null || triangleIndices == null) 
            return;

        var texCoords = GenerateCubicTextureCoordinates(vertices, triangleIndices);

        for (int i = 0; i < vertices.Length; i++)
            vertices[i].TextureCoordinate = texCoords[i];

        if (mesh.IsInitialized) 
            mesh.UpdateMesh();
    }

    /// <summary>
    /// GenerateCubicTextureCoordinates generates the texture coordinates for the given vertices
    /// using a cubical box-projection along the axis dominant to the face normal.
    /// Face normals are computed from positions and triangleIndices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GenerateCubicTextureCoordinates(PositionNormalTextureVertex[] vertices, int[] triangleIndices)
    {
        int indices = triangleIndices.Length;
        indices -= indices % 3;

        var texCoords = new Vector2[vertices.Length];

        BoundingBox bounds = BoundingBox.FromVertices(vertices);

        Vector3 min = bounds.Minimum;
        Vector3 size = bounds.GetSize();

        var sizeZY = new Vector2(min.Z, min.Y);
        var sizeZYScale = new Vector2(size.Z, size.Y);
        var sizeXZ = new Vector2(min.X, min.Z);
        var sizeXZScale = new Vector2(size.X, size.Z);
        var sizeXY = new Vector2(min.X, min.Y);
        var sizeXYScale = new Vector2(size.X, size.Y);

        for (int i = 0; i < indices; i += 3)
        {
            int index0 = triangleIndices[i];
            int index1 = triangleIndices[i + 1];
            int index2 = triangleIndices[i + 2];

            Vector3 pos0 = vertices[index0].Position;
            Vector3 pos1 = vertices[index1].Position;
            Vector3 pos2 = vertices[index2].Position;

            Vector3 edge1 = pos1 - pos0;
            Vector3 edge2 = pos2 - pos0;

            Vector3 faceNormal = Vector3.Cross(edge1, edge2);

            float nx = faceNormal.X;
            float ny = faceNormal.Y;
            float nz = faceNormal.Z;

            float nxAbs = MathF.Abs(nx);
            float nyAbs = MathF.Abs(ny);
            float nzAbs = MathF.Abs(nz);

            float sizeOrigX;
            float sizeOrigY;
            float sizeScaleX;
            float sizeScaleY;

            Vector2 tex0;
            Vector2 tex1;
            Vector2 tex2;

            // major axis
            if (nxAbs > nyAbs && nxAbs > nzAbs)
            {
                // Z - Y plane
                sizeOrigX = sizeZY.X;
                sizeOrigY = sizeZY.Y;
                sizeScaleX = sizeZYScale.X;
                sizeScaleY = sizeZYScale.Y;

                if (nx < 0)
                {
                    tex0 = new Vector2((pos0.Z - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.Z - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.Z - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2(1 - (pos0.Z - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.Z - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.Z - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
            }
            else if (nyAbs > nzAbs)
            {
                // X - Z plane
                sizeOrigX = sizeXZ.X;
                sizeOrigY = sizeXZ.Y;
                sizeScaleX = sizeXZScale.X;
                sizeScaleY = sizeXZScale.Y;

                if (ny < 0)
                {
                    tex0 = new Vector2(1 - (pos0.X - sizeOrigX) / sizeScaleX, (pos0.Z - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.X - sizeOrigX) / sizeScaleX, (pos1.Z - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.X - sizeOrigX) / sizeScaleX, (pos2.Z - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2((pos0.X - sizeOrigX) / sizeScaleX, (pos0.Z - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.X - sizeOrigX) / sizeScaleX, (pos1.Z - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.X - sizeOrigX) / sizeScaleX, (pos2.Z - sizeOrigY) / sizeScaleY);
                }
            }
            else
            {
                // X - Y plane
                sizeOrigX = sizeXY.X;
                sizeOrigY = sizeXY.Y;
                sizeScaleX = sizeXYScale.X;
                sizeScaleY = sizeXYScale.Y;

                if (nz < 0)
                {
                    tex0 = new Vector2(1 - (pos0.X - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2(1 - (pos1.X - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2(1 - (pos2.X - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
                else
                {
                    tex0 = new Vector2((pos0.X - sizeOrigX) / sizeScaleX, 1 - (pos0.Y - sizeOrigY) / sizeScaleY);
                    tex1 = new Vector2((pos1.X - sizeOrigX) / sizeScaleX, 1 - (pos1.Y - sizeOrigY) / sizeScaleY);
                    tex2 = new Vector2((pos2.X - sizeOrigX) / sizeScaleX, 1 - (pos2.Y - sizeOrigY) / sizeScaleY);
                }
            }

            texCoords[index0] = tex0;
            texCoords[index1] = tex1;
            texCoords[index2] = tex2;
        }

        return texCoords;
    }

    #endregion

    #region GeneratePlanarTextureCoordinates

    /// <summary>
    /// GeneratePlanarTextureCoordinates can be used to overwrite Vector2 array of texture coordinates for a specific mesh.
    /// </summary>
    /// <param name="mesh">StandardMesh</param>
    /// <param name="planeNormalVector">Vector3 that represents the normal vector of the plane</param>
    /// <param name="planeHeightVector">Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector</param>
    /// <param name="flipXCoordinate">set this to true to flip (mirror) the texture around the X axis</param>
    /// <param name="flipYCoordinate">set this to true to flip (mirror) the texture around the Y axis</param>
    /// <param name="flipBackwardFacingXCoordinate">if this parameter is true, then the U texture coordinate is mirrored for back facing triangles
    /// <para>
    /// In other words, usually a mesh is generated so that the first triangle's normal is used for the normal vector (in such situation flipBackwardFacingXCoordinate=false is fine).
    /// If this can not be assured, then use flipBackwardFacingXCoordinate=true to correct back faces.
    /// </para>
    /// </param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GeneratePlanarTextureCoordinates(StandardMesh mesh, Vector3 planeNormalVector, Vector3 planeHeightVector, bool flipXCoordinate = false, bool flipYCoordinate = false, bool flipBackwardFacingXCoordinate = false)
    {
        var vertices = mesh.Vertices;
        var triangleIndices = mesh.TriangleIndices;

        if (vertices == null || triangleIndices == null) 
            return;

        var texCoords = GeneratePlanarTextureCoordinates(vertices, triangleIndices, planeNormalVector, planeHeightVector, flipXCoordinate, flipYCoordinate, flipBackwardFacingXCoordinate);

        for (int i = 0; i < vertices.Length; i++)
            vertices[i].TextureCoordinate = texCoords[i];

        if (mesh.IsInitialized) 
            mesh.UpdateMesh();
    }

    /// <summary>
    /// GeneratePlanarTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of positions (with normals and triangleIndices).
    /// </summary>
    /// <param name="positions">array of Vector3 for positions</param>
    /// <param name="triangleIndices"></param>
    /// <param name="normals"></param>
    /// <param name="planeNormalVector">Vector3 that represents the normal vector of the plane</param>
    /// <param name="planeHeightVector">Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector</param>
    /// <param name="flipXCoordinate">set this to true to flip (mirror) the texture around the X axis</param>
    /// <param name="flipYCoordinate">set this to true to flip (mirror) the texture around the Y axis</param>
    /// <param name="flipBackwardFacingXCoordinate">if this parameter is true, then the U texture coordinate is mirrored for back facing triangles
    /// <para>
    /// In other words, usually a mesh is generated so that the first triangle's normal is used for the normal vector (in such situation flipBackwardFacingXCoordinate=false is fine).
    /// If this can not be assured, then use flipBackwardFacingXCoordinate=true to correct back faces.
    /// </para>
    /// </param>
    /// <returns></returns>
    public static Vector2[] GeneratePlanarTextureCoordinates(Vector3[] positions, int[] triangleIndices, Vector3[] normals, Vector3 planeNormalVector, Vector3 planeHeightVector, bool flipXCoordinate = false, bool flipYCoordinate = false, bool flipBackwardFacingXCoordinate = false)
    {
        return GeneratePlanarTextureCoordinates(positions, triangleIndices, normals, planeNormalVector, planeHeightVector, null, null, flipXCoordinate, flipYCoordinate, flipBackwardFacingXCoordinate);
    }

    /// <summary>
    /// GeneratePlanarTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of vertices (with normals and triangleIndices).
    /// </summary>
    /// <param name="vertices">array of PositionNormalTextureVertex</param>
    /// <param name="triangleIndices"></param>
    /// <param name="planeNormalVector">Vector3 that represents the normal vector of the plane</param>
    /// <param name="planeHeightVector">Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector</param>
    /// <param name="flipXCoordinate">set this to true to flip (mirror) the texture around the X axis</param>
    /// <param name="flipYCoordinate">set this to true to flip (mirror) the texture around the Y axis</param>
    /// <param name="flipBackwardFacingXCoordinate">if this parameter is true, then the U texture coordinate is mirrored for back facing triangles
    /// <para>
    /// In other words, usually a mesh is generated so that the first triangle's normal is used for the normal vector (in such situation flipBackwardFacingXCoordinate=false is fine).
    /// If this can not be assured, then use flipBackwardFacingXCoordinate=true to correct back faces.
    /// </para>
    /// </param>
    /// <returns></returns>
    public static Vector2[] GeneratePlanarTextureCoordinates(PositionNormalTextureVertex[] vertices, int[] triangleIndices, Vector3 planeNormalVector, Vector3 planeHeightVector, bool flipXCoordinate = false, bool flipYCoordinate = false, bool flipBackwardFacingXCoordinate = false)
    {
        return GeneratePlanarTextureCoordinates(vertices, triangleIndices, planeNormalVector, planeHeightVector, null, null, flipXCoordinate, flipYCoordinate, flipBackwardFacingXCoordinate);
    }

    /// <summary>
    /// GeneratePlanarTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of positions (with normals and triangleIndices).
    /// </summary>
    /// <param name="positions">array of Vector3 for positions</param>
    /// <param name="triangleIndices"></param>
    /// <param name="normals"></param>
    /// <param name="planeNormalVector">Vector3 that represents the normal vector of the plane</param>
    /// <param name="planeHeightVector">Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector</param>
    /// <param name="customBoundsMin">Custom Min point (bottom-left corner of the texture in 2D space)</param>
    /// <param name="customBoundsMax">Custom Max point (top-right corner of the texture in 2D space)</param>
    /// <param name="flipXCoordinate">set this to true to flip (mirror) the texture around the X axis</param>
    /// <param name="flipYCoordinate">set this to true to flip (mirror) the texture around the Y axis</param>
    /// <param name="flipBackwardFacingXCoordinate">if this parameter is true, then the U texture coordinate is mirrored for back facing triangles
    /// <para>
    /// In other words, usually a mesh is generated so that the first triangle's normal is used for the normal vector (in such situation flipBackwardFacingXCoordinate=false is fine).
    /// If this can not be assured, then use flipBackwardFacingXCoordinate=true to correct back faces.
    /// </para>
    /// </param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GeneratePlanarTextureCoordinates(Vector3[] positions, int[] triangleIndices, Vector3[] normals, Vector3 planeNormalVector, Vector3 planeHeightVector, Vector2? customBoundsMin, Vector2? customBoundsMax, bool flipXCoordinate = false, bool flipYCoordinate = false, bool flipBackwardFacingXCoordinate = false)
    {
        Vector2[] texCoords = Project3DPointsTo2DPlane(positions, planeNormalVector, planeHeightVector, out var boundsMin, out var boundsMax);

        if (customBoundsMin.HasValue) 
            boundsMin = customBoundsMin.Value;

        if (customBoundsMax.HasValue) 
            boundsMax = customBoundsMax.Value;

        float sizeOrigX = boundsMin.X;
        float sizeOrigY = boundsMin.Y;
        float sizeScaleX = boundsMax.X - boundsMin.X;
        float sizeScaleY = boundsMax.Y - boundsMin.Y;


        // For flipBackwardFacingXCoordinate we need to have triangle normals
        if (flipBackwardFacingXCoordinate)
        {
            if (normals == null || normals.Length < positions.Length)
                normals = CalculateNormals(positions, triangleIndices, false);
        }

        for (int i = 0; i < texCoords.Length; i++)
        {
            var texCoord = texCoords[i];

            float x = (texCoord.X - sizeOrigX) / sizeScaleX;

            bool flipX = !flipXCoordinate;

            if (flipBackwardFacingXCoordinate && normals != null)
            {
                // Check if triangle is facing backward and if so, then flip UV mapping
                var normal = normals[i];

                var dotProduct = Vector3.Dot(planeNormalVector, normal);
                if (dotProduct < 0)
                    flipX = !flipX;
            }

            if (flipX)
                x = 1 - x;

            float y = (texCoord.Y - sizeOrigY) / sizeScaleY;
            if (!flipYCoordinate)
                y = 1 - y;

            texCoords[i] = new Vector2(x, y);
        }

        return texCoords;
    }

    /// <summary>
    /// GeneratePlanarTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of vertices (with normals and triangleIndices).
    /// </summary>
    /// <param name="vertices">array of PositionNormalTextureVertex</param>
    /// <param name="triangleIndices"></param>
    /// <param name="planeNormalVector">Vector3 that represents the normal vector of the plane</param>
    /// <param name="planeHeightVector">Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector</param>
    /// <param name="customBoundsMin">Custom Min point (bottom-left corner of the texture in 2D space)</param>
    /// <param name="customBoundsMax">Custom Max point (top-right corner of the texture in 2D space)</param>
    /// <param name="flipXCoordinate">set this to true to flip (mirror) the texture around the X axis</param>
    /// <param name="flipYCoordinate">set this to true to flip (mirror) the texture around the Y axis</param>
    /// <param name="flipBackwardFacingXCoordinate">if this parameter is true, then the U texture coordinate is mirrored for back facing triangles
    /// <para>
    /// In other words, usually a mesh is generated so that the first triangle's normal is used for the normal vector (in such situation flipBackwardFacingXCoordinate=false is fine).
    /// If this can not be assured, then use flipBackwardFacingXCoordinate=true to correct back faces.
    /// </para>
    /// </param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GeneratePlanarTextureCoordinates(PositionNormalTextureVertex[] vertices, int[] triangleIndices, Vector3 planeNormalVector, Vector3 planeHeightVector, Vector2? customBoundsMin, Vector2? customBoundsMax, bool flipXCoordinate = false, bool flipYCoordinate = false, bool flipBackwardFacingXCoordinate = false)
    {
        Vector2[] texCoords = Project3DPointsTo2DPlane(vertices, planeNormalVector, planeHeightVector, out var boundsMin, out var boundsMax);

        if (customBoundsMin.HasValue) 
            boundsMin = customBoundsMin.Value;

        if (customBoundsMax.HasValue) 
            boundsMax = customBoundsMax.Value;

        float sizeOrigX = boundsMin.X;
        float sizeOrigY = boundsMin.Y;
        float sizeScaleX = boundsMax.X - boundsMin.X;
        float sizeScaleY = boundsMax.Y - boundsMin.Y;

        for (int i = 0; i < texCoords.Length; i++)
        {
            var texCoord = texCoords[i];

            float x = (texCoord.X - sizeOrigX) / sizeScaleX;

            bool flipX = !flipXCoordinate;

            if (flipBackwardFacingXCoordinate)
            {
                // Check if triangle is facing backward and if so, then flip UV mapping
                var dotProduct = Vector3.Dot(planeNormalVector, vertices[i].Normal);
                if (dotProduct < 0)
                    flipX = !flipX;
            }

            if (flipX)
                x = 1 - x;

            float y = (texCoord.Y - sizeOrigY) / sizeScaleY;
            if (!flipYCoordinate)
                y = 1 - y;

            texCoords[i] = new Vector2(x, y);
        }

        return texCoords;
    }


    #endregion

    #region GenerateCylindricalTextureCoordinates

    /// <summary>
    /// GenerateCylindricalTextureCoordinates can be used to overwrite mesh texture coordinates to simulate a cylindrical texture mapping.
    /// </summary>
    /// <param name="mesh">StandardMesh</param>
    /// <param name="planeBoundsMin">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector.
    /// <para>
    /// If those values are not defined (null) then the method uses the soon as calculated bounds. Use these values if the default calculation is not good (in the case of incorrect normals for filed area).
    /// </para>
    /// </param>
    /// <param name="planeBoundsMax">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector. <paramref name="planeBoundsMin"/></param>
    /// <param name="cylinderDirectionVector">cylinderDirectionVector is a unit vector that represents the direction the cylinder is extended when transforming 2D disc shape to a 3D cylinder.</param>
    /// <param name="cylinderPlaneHeightVector">cylinderPlaneHeightVector represents a unit vector orthogonal to cylinderDirectionVector. This vector defines the orientation where the texture is starting at - 0 offset. Use this vector to match the shape that was used to generate the mesh.</param>
    /// <param name="invertBottomYCoordinate">Normally the bottom of the plane uses v=0 and the top v=1. If this value is true, then the direction of v is flipped so texutres follow the wall orientation.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GenerateCylindricalTextureCoordinates(StandardMesh mesh, Vector2? planeBoundsMin, Vector2? planeBoundsMax, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector, bool invertBottomYCoordinate = true)
    {
        var vertices = mesh.Vertices;
        var triangleIndices = mesh.TriangleIndices;

        if (vertices == null || triangleIndices == null)
            return;

        var texCoords = GenerateCylindricalTextureCoordinates(vertices, triangleIndices, planeBoundsMin, planeBoundsMax, cylinderDirectionVector, cylinderPlaneHeightVector, invertBottomYCoordinate);

        for (int i = 0; i < vertices.Length; i++)
            vertices[i].TextureCoordinate = texCoords[i];

        if (mesh.IsInitialized)
            mesh.UpdateMesh();
    }

    /// <summary>
    /// GenerateCylindricalTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of positions (with normals and triangleIndices).
    /// </summary>
    /// <param name="positions">array of Vector3 for positions</param>
    /// <param name="triangleIndices"></param>
    /// <param name="normals"></param>
    /// <param name="cylinderDirectionVector">unit Vector3 that defines the cylinder direction (axis)</param>
    /// <param name="cylinderPlaneHeightVector">unit Vector3 that defines the beggining of the texture (makes only sense for closed cylinders, otherwise any can be given)</param>
    /// <returns></returns>
    public static Vector2[] GenerateCylindricalTextureCoordinates(Vector3[] positions, int[] triangleIndices, Vector3[] normals, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector)
    {
        return GenerateCylindricalTextureCoordinates(positions, triangleIndices, normals, null, null, cylinderDirectionVector, cylinderPlaneHeightVector);
    }

    /// <summary>
    /// GenerateCylindricalTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of vertices (with normals and triangleIndices).
    /// </summary>
    /// <param name="vertices">array of PositionNormalTextureVertex</param>
    /// <param name="triangleIndices"></param>
    /// <param name="cylinderDirectionVector">unit Vector3 that defines the cylinder direction (axis)</param>
    /// <param name="cylinderPlaneHeightVector">unit Vector3 that defines the beggining of the texture (makes only sense for closed cylinders, otherwise any can be given)</param>
    /// <returns></returns>
    public static Vector2[] GenerateCylindricalTextureCoordinates(PositionNormalTextureVertex[] vertices, int[] triangleIndices, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector)
    {
        return GenerateCylindricalTextureCoordinates(vertices, triangleIndices, null, null, cylinderDirectionVector, cylinderPlaneHeightVector);
    }


    /// <summary>
    /// GenerateCylindricalTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of positions (with normals and triangleIndices).
    /// </summary>
    /// <param name="positions">array of Vector3 for positions</param>
    /// <param name="triangleIndices"></param>
    /// <param name="normals"></param>
    /// <param name="planeBoundsMin">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector.<para>If those values are not defined (null) then the method uses the soon as calculated bounds. Use these values if the default calculation is not good (in the case of incorrect normals for filed area).</para></param>
    /// <param name="planeBoundsMax">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector. <paramref name="planeBoundsMin"/></param>
    /// <param name="cylinderDirectionVector">cylinderDirectionVector is a unit vector that represents the direction the cylinder is extended when transforming 2D disc shape to a 3D cylinder.</param>
    /// <param name="cylinderPlaneHeightVector">cylinderPlaneHeightVector represents a unit vector orthogonal to cylinderDirectionVector. This vector defines the orientation where the texture is starting at - 0 offset. Use this vector to match the shape that was used to generate the mesh.</param>
    /// <param name="invertBottomYCoordinate">Normally the bottom of the plane uses v=0 and the top v=1. If this value is true, then the direction of v is flipped so texutres follow the wall orientation.</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GenerateCylindricalTextureCoordinates(Vector3[] positions, int[] triangleIndices, Vector3[] normals, Vector2? planeBoundsMin, Vector2? planeBoundsMax, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector, bool invertBottomYCoordinate = true)
    {
        if (positions.Length == 0)
            return System.Array.Empty<Vector2>();

        if (normals == null || normals.Length < positions.Length)
        {
            normals = CalculateNormals(positions, triangleIndices, true);

            if (normals.Length < positions.Length) // Cannot calculate normals
                return System.Array.Empty<Vector2>();
        }

        cylinderDirectionVector = Vector3.Normalize(cylinderDirectionVector);
        cylinderPlaneHeightVector = Vector3.Normalize(cylinderPlaneHeightVector);

        bool[] badNormal = new bool[positions.Length];
        var listOfPositions = new List<Vector3>();

        for (int i = 0; i < positions.Length; i++)
        {
            var cross = Vector3.Cross(normals[i], cylinderDirectionVector);
            bool isBadNormal = cross.LengthSquared() < 0.001f;

            badNormal[i] = isBadNormal;
            if (isBadNormal)
                listOfPositions.Add(positions[i]);
        }

        Vector2 calculatedPlaneBoundsMin = default;
        Vector2 calculatedPlaneBoundsMax = default;

        if (!planeBoundsMin.HasValue || !planeBoundsMax.HasValue)
            Project3DPointsTo2DPlane(listOfPositions.ToArray(), cylinderDirectionVector, cylinderPlaneHeightVector, out calculatedPlaneBoundsMin, out calculatedPlaneBoundsMax);

        return GenerateCylindricalTextureCoordinatesFromPositions(positions, triangleIndices, badNormal, planeBoundsMin ?? calculatedPlaneBoundsMin, planeBoundsMax ?? calculatedPlaneBoundsMax, cylinderDirectionVector, cylinderPlaneHeightVector, invertBottomYCoordinate);
    }


    /// <summary>
    /// GenerateCylindricalTextureCoordinates can be used to generate Vector2 array of texture coordinates for an array of vertices (with normals and triangleIndices).
    /// </summary>
    /// <param name="vertices">array of PositionNormalTextureVertex</param>
    /// <param name="indices"></param>
    /// <param name="planeBoundsMin">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector. <para>If those values are not defined (null) then the method uses the soon as calculated bounds. Use these values if the default calculation is not good (in the case of incorrect normals for filed area).</para></param>
    /// <param name="planeBoundsMax">Bounds in the plane that is defined by cylinderDirectionVector and cylinderPlaneHeightVector. <paramref name="planeBoundsMin"/></param>
    /// <param name="cylinderDirectionVector">cylinderDirectionVector is a unit vector that represents the direction the cylinder is extended when transforming 2D disc shape to a 3D cylinder.</param>
    /// <param name="cylinderPlaneHeightVector">cylinderPlaneHeightVector represents a unit vector orthogonal to cylinderDirectionVector. This vector defines the orientation where the texture is starting at - 0 offset. Use this vector to match the shape that was used to generate the mesh.</param>
    /// <param name="invertBottomYCoordinate">Normally the bottom of the plane uses v=0 and the top v=1. If this value is true, then the direction of v is flipped so texutres follow the wall orientation.</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] GenerateCylindricalTextureCoordinates(PositionNormalTextureVertex[] vertices, int[] indices, Vector2? planeBoundsMin, Vector2? planeBoundsMax, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector, bool invertBottomYCoordinate = true)
    {
        if (vertices.Length == 0)
            return Array.Empty<Vector2>();

        cylinderDirectionVector = Vector3.Normalize(cylinderDirectionVector);
        cylinderPlaneHeightVector = Vector3.Normalize(cylinderPlaneHeightVector);

        bool[] badNormal = new bool[vertices.Length];
        var listOfPositions = new List<Vector3>();

        for (int i = 0; i < vertices.Length; i++)
        {
            var cross = Vector3.Cross(vertices[i].Normal, cylinderDirectionVector);
            bool isBadNormal = cross.LengthSquared() < 0.001f;

            badNormal[i] = isBadNormal;
            if (isBadNormal)
                listOfPositions.Add(vertices[i].Position);
        }

        Vector2 calculatedPlaneBoundsMin = default;
        Vector2 calculatedPlaneBoundsMax = default;

        if (!planeBoundsMin.HasValue || !planeBoundsMax.HasValue)
            Project3DPointsTo2DPlane(listOfPositions.ToArray(), cylinderDirectionVector, cylinderPlaneHeightVector, out calculatedPlaneBoundsMin, out calculatedPlaneBoundsMax);

        return GenerateCylindricalTextureCoordinatesFromVertices(vertices, indices, badNormal, planeBoundsMin ?? calculatedPlaneBoundsMin, planeBoundsMax ?? calculatedPlaneBoundsMax, cylinderDirectionVector, cylinderPlaneHeightVector, invertBottomYCoordinate);
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Vector2[] GenerateCylindricalTextureCoordinatesFromPositions(Vector3[] positions, int[] triangleIndices, bool[] badNormal, Vector2 boundsMin, Vector2 boundsMax, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector, bool invertBottomYCoordinate = true)
    {
        Vector3 planeDirectionVector = Vector3.Cross(cylinderDirectionVector, cylinderPlaneHeightVector);

        var centre = 0.5f * (boundsMin + boundsMax);
        var size = boundsMax - boundsMin;

        // Texture coordinate u is determined by the angle around the cylinder axis and
        // texture coordinate v by the component in the cylinder direction.

        // Determine up-axis component range.
        float minUpAxisComponent = 0f, maxUpAxisComponent = 0f;

        int positionsCount = positions.Length;

        for (int i = 0; i < positionsCount; i++)
        {
            float value = Vector3.Dot(positions[i], cylinderDirectionVector);
            if (i == 0)
            {
                minUpAxisComponent = maxUpAxisComponent = value;
            }
            else
            {
                minUpAxisComponent = MathF.Min(minUpAxisComponent, value);
                maxUpAxisComponent = MathF.Max(maxUpAxisComponent, value);
            }
        }

        if (MathUtils.IsZero(size.X) || MathUtils.IsZero(size.Y))
        {
            for (int i = 0; i < badNormal.Length; i++)
                badNormal[i] = false;
        }

        float delta = (maxUpAxisComponent - minUpAxisComponent);
        float maxComponent = minUpAxisComponent + delta / 2;

        bool isFirst = true;
        float firstS = 0, prevS = 0;

        bool[] calculatedVertices = new bool[positions.Length];
        var texCoords = new Vector2[positions.Length];

        for (int i = 0; i < triangleIndices.Length; i++)
        {
            int vertexIndex = triangleIndices[i];
            if (calculatedVertices[vertexIndex])
                continue;

            var position = positions[vertexIndex];
            // Determine axial heights relative to cylinder centre
            float heightInDirection = Vector3.Dot(position, cylinderDirectionVector);

            float normalizedTextureCoordinate;
            float v;

            float x = Vector3.Dot(position, planeDirectionVector);
            float z = Vector3.Dot(position, cylinderPlaneHeightVector);

            if (badNormal[vertexIndex])
            {
                // Special case for vertices on cap faces where their normals are parallel to the cylinder direction
                normalizedTextureCoordinate = 1 - (x - boundsMin.X) / size.X;
                v = 1 - (z - boundsMin.Y) / size.Y;

                if (invertBottomYCoordinate && heightInDirection < maxComponent)
                    v = 1 - v;
            }
            else
            {
                v = 1 - (heightInDirection - minUpAxisComponent) / delta;

                float normalizedNumerator;

                float centreX = x - centre.X;
                float centreY = z - centre.Y;

                normalizedNumerator = MathF.Atan2(centreX, centreY) / (2 * MathF.PI);

                if (normalizedNumerator < 0.0f)
                    normalizedNumerator += 1;

                if (isFirst)
                {
                    firstS = normalizedNumerator;
                    normalizedNumerator = 0; // Always the first tex coordinate of cylinder to texture coordinate zero
                    prevS = 0;
                    isFirst = false;

                    if (positions.Length > vertexIndex + 2)
                    {
                        for (int j = 1; j <= 2; j++)
                        {
                            var secondPosition = positions[vertexIndex + j];

                            x = Vector3.Dot(secondPosition, planeDirectionVector);
                            z = Vector3.Dot(secondPosition, cylinderPlaneHeightVector);

                            var secondS = MathF.Atan2(x - centre.X, z - centre.Y) / (2 * MathF.PI);

                            if (secondS < 0.0f)
                                secondS++;

                            secondS -= firstS;

                            if (secondS < 0f)
                                secondS++;

                            if (secondS > 1)
                                secondS %= 1f;

                            if (!MathUtils.IsZero(secondS))
                            {
                                prevS = secondS;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    normalizedNumerator -= firstS;

                    if (normalizedNumerator < 0.0f)
                        normalizedNumerator++;

                    if (normalizedNumerator > 1)
                        normalizedNumerator %= 1f;
                }

                if (MathUtils.IsZero(normalizedNumerator))
                {
                    if (prevS > 0.5f)
                        normalizedNumerator = 1;
                }
                else
                {
                    prevS = normalizedNumerator;
                }

                normalizedTextureCoordinate = normalizedNumerator;
            }


            texCoords[vertexIndex] = new Vector2(normalizedTextureCoordinate, v);
            calculatedVertices[vertexIndex] = true;
        }

        return texCoords;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Vector2[] GenerateCylindricalTextureCoordinatesFromVertices(PositionNormalTextureVertex[] vertices, int[] indices, bool[] badNormal, Vector2 boundsMin, Vector2 boundsMax, Vector3 cylinderDirectionVector, Vector3 cylinderPlaneHeightVector, bool invertBottomYCoordinate = true)
    {
        Vector3 planeDirectionVector = Vector3.Cross(cylinderDirectionVector, cylinderPlaneHeightVector);

        var centre = 0.5f * (boundsMin + boundsMax);
        var size = boundsMax - boundsMin;

        // Texture coordinate u is determined by the angle around the cylinder axis and
        // texture coordinate v by the component in the cylinder direction.

        // Determine up-axis component range.
        float minUpAxisComponent = 0f, maxUpAxisComponent = 0f;

        int verticesCount = vertices.Length;

        for (int i = 0; i < verticesCount; i++)
        {
            float value = Vector3.Dot(vertices[i].Position, cylinderDirectionVector);
            if (i == 0)
            {
                minUpAxisComponent = maxUpAxisComponent = value;
            }
            else
            {
                minUpAxisComponent = MathF.Min(minUpAxisComponent, value);
                maxUpAxisComponent = MathF.Max(maxUpAxisComponent, value);
            }
        }

        if (MathUtils.IsZero(size.X) || MathUtils.IsZero(size.Y))
        {
            for (int i = 0; i < badNormal.Length; i++)
                badNormal[i] = false;
        }

        float delta = (maxUpAxisComponent - minUpAxisComponent);
        float maxComponent = minUpAxisComponent + delta / 2;

        bool isFirst = true;
        float firstS = 0, prevS = 0;

        bool[] calculatedVertices = new bool[verticesCount];
        var texCoords = new Vector2[verticesCount];

        for (int i = 0; i < indices.Length; i++)
        {
            int vertexIndex = indices[i];
            if (calculatedVertices[vertexIndex])
                continue;

            var vertexPosition = vertices[vertexIndex].Position;

            // Determine axial heights relative to cylinder centre
            float heightInDirection = Vector3.Dot(vertexPosition, cylinderDirectionVector);

            float normalizedTextureCoordinate;
            float v;

            var x = Vector3.Dot(vertexPosition, planeDirectionVector);
            var z = Vector3.Dot(vertexPosition, cylinderPlaneHeightVector);

            if (badNormal[vertexIndex])
            {
                // Special case for vertices on cap faces where their normals are parallel to the cylinder direction
                normalizedTextureCoordinate = 1 - (x - boundsMin.X) / size.X;
                v = 1 - (z - boundsMin.Y) / size.Y;

                if (invertBottomYCoordinate && heightInDirection < maxComponent)
                    v = 1 - v;
            }
            else
            {
                v = 1 - (heightInDirection - minUpAxisComponent) / delta;

                float normalizedNumerator;

                float centreX = x - centre.X;
                float centreY = z - centre.Y;

                normalizedNumerator = MathF.Atan2(centreX, centreY) / (2 * MathF.PI);

                if (normalizedNumerator < 0.0f)
                    normalizedNumerator += 1;

                if (isFirst)
                {
                    firstS = normalizedNumerator;
                    normalizedNumerator = 0; // Always the first tex coordinate of cylinder to texture coordinate zero
                    prevS = 0;
                    isFirst = false;

                    if (vertices.Length > vertexIndex + 2)
                    {
                        for (int j = 1; j <= 2; j++)
                        {
                            var secondPosition = vertices[vertexIndex + j].Position;

                            x = Vector3.Dot(secondPosition, planeDirectionVector);
                            z = Vector3.Dot(secondPosition, cylinderPlaneHeightVector);

                            var secondS = MathF.Atan2(x - centre.X, z - centre.Y) / (2 * MathF.PI);

                            if (secondS < 0.0f)
                                secondS++;

                            secondS -= firstS;

                            if (secondS < 0f)
                                secondS++;

                            if (secondS > 1)
                                secondS %= 1f;

                            if (!MathUtils.IsZero(secondS))
                            {
                                prevS = secondS;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    normalizedNumerator -= firstS;

                    if (normalizedNumerator < 0.0f)
                        normalizedNumerator++;

                    if (normalizedNumerator > 1)
                        normalizedNumerator %= 1f;
                }

                if (MathUtils.IsZero(normalizedNumerator))
                {
                    if (prevS > 0.5f)
                        normalizedNumerator = 1;
                }
                else
                {
                    prevS = normalizedNumerator;
                }

                normalizedTextureCoordinate = normalizedNumerator;
            }


            texCoords[vertexIndex] = new Vector2(normalizedTextureCoordinate, v);
            calculatedVertices[vertexIndex] = true;
        }

        return texCoords;
    }

    #endregion

    #region Project3DPointsTo2DPlane

    /// <summary>
    /// Convert2DShapeTo3DPositions converts Vector2 array of 2D shape positions to Vector3 positions on the specified base plane.
    /// </summary>
    /// <param name="shape2DPositions">Vector2 array</param>
    /// <param name="targetPlane">plane that is used to project 2D points</param>
    /// <param name="isShapeYUp">if true, then the Y values are not flipped - passtrue to this property if the shape was used for extrusion - so the shape will face up. Pass false (or use inverted value) if the meshes was generated backwards (shape going down).</param>
    /// <param name="sceneCoordinateSystem">Used to correctly create the new Vector3 points in left or right handed coordinates. This is needed for correct normals.</param>
    /// <returns>Vector3 array generated by converting 2D points to a 3D plane</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector3[] Convert2DShapeTo3DPositions(Vector2[] shape2DPositions, Base3DPlaneTypes targetPlane, bool isShapeYUp, CoordinateSystems sceneCoordinateSystem = CoordinateSystems.YUpRightHanded)
    {
        float sign;
        if (sceneCoordinateSystem is CoordinateSystems.YUpRightHanded or CoordinateSystems.ZUpLeftHanded)
            sign = 1;
        else
            sign = -1;

        if (targetPlane == Base3DPlaneTypes.XZ)
            sign *= -1;

        if (!isShapeYUp)
            sign *= -1;

        var positions = new Vector3[shape2DPositions.Length];

        if (targetPlane == Base3DPlaneTypes.XZ)
        {
            for (int i = 0; i < shape2DPositions.Length; i++)
                positions[i] = new Vector3(shape2DPositions[i].X, 0, shape2DPositions[i].Y * sign);
        }
        else if (targetPlane == Base3DPlaneTypes.YZ)
        {
            for (int i = 0; i < shape2DPositions.Length; i++)
                positions[i] = new Vector3(0, shape2DPositions[i].Y * sign, shape2DPositions[i].X);
        }
        else // XY
        {
            for (int i = 0; i < shape2DPositions.Length; i++)
                positions[i] = new Vector3(shape2DPositions[i].X, shape2DPositions[i].Y * sign, 0);
        }

        return positions;
    }


    /// <summary>
    /// Project3DPointsTo2DPlane projects Vector3 array to a 2D plane that is defined by the plane normal and height vectors.
    /// </summary>
    /// <param name="positions">array of Vector3</param>
    /// <param name="planeNormalVector">normal of the plane</param>
    /// <param name="planeHeightVector">
    /// Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector
    /// </param>
    /// <param name="boundsMin">Vector2 that gets the 'minimum' boundary around points projected to the specified plane</param>
    /// <param name="boundsMax">Vector2 that gets the 'maximum' boundary around points projected to the specified plane</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] Project3DPointsTo2DPlane(Vector3[] positions, Vector3 planeNormalVector, Vector3 planeHeightVector, out Vector2 boundsMin, out Vector2 boundsMax)
    {
        planeNormalVector = Vector3.Normalize(planeNormalVector);
        planeHeightVector = Vector3.Normalize(planeHeightVector);

        var planeHorizontalVector = Vector3.Cross(planeNormalVector, planeHeightVector);


        // Project vertex positions to 2D plane - to calculate 2D texture coordinates
        boundsMin = new Vector2(0, 0);
        boundsMax = new Vector2(0, 0);
        var texCoords = new Vector2[positions.Length];

        for (var i = 0; i < positions.Length; i++)
        {
            var v = positions[i];

            var texCoord = new Vector2(Vector3.Dot(v, planeHorizontalVector),
                Vector3.Dot(v, planeHeightVector));

            texCoords[i] = texCoord;

            if (i == 0)
            {
                boundsMin = texCoord;
                boundsMax = texCoord;
            }
            else
            {
                boundsMin = Vector2.Min(boundsMin, texCoord);
                boundsMax = Vector2.Max(boundsMax, texCoord);
            }
        }


        return texCoords;
    }

    /// <summary>
    /// Project3DPointsTo2DPlane projects Vector3 list to a 2D plane that is defined by the plane normal and height vectors.
    /// </summary>
    /// <param name="positions">list of Vector3</param>
    /// <param name="planeNormalVector">normal of the plane</param>
    /// <param name="planeHeightVector">
    /// Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector
    /// </param>
    /// <param name="boundsMin">Vector2 that gets the 'minimum' boundary around points projected to the specified plane</param>
    /// <param name="boundsMax">Vector2 that gets the 'maximum' boundary around points projected to the specified plane</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] Project3DPointsTo2DPlane(List<Vector3> positions, Vector3 planeNormalVector, Vector3 planeHeightVector, out Vector2 boundsMin, out Vector2 boundsMax)
    {
        planeNormalVector = Vector3.Normalize(planeNormalVector);
        planeHeightVector = Vector3.Normalize(planeHeightVector);

        var planeHorizontalVector = Vector3.Cross(planeNormalVector, planeHeightVector);


        // Project vertex positions to 2D plane - to calculate 2D texture coordinates
        boundsMin = new Vector2(0, 0);
        boundsMax = new Vector2(0, 0);
        var texCoords = new Vector2[positions.Count];

        for (var i = 0; i < positions.Count; i++)
        {
            var v = positions[i];

            var texCoord = new Vector2(Vector3.Dot(v, planeHorizontalVector),
                Vector3.Dot(v, planeHeightVector));

            texCoords[i] = texCoord;

            if (i == 0)
            {
                boundsMin = texCoord;
                boundsMax = texCoord;
            }
            else
            {
                boundsMin = Vector2.Min(boundsMin, texCoord);
                boundsMax = Vector2.Max(boundsMax, texCoord);
            }
        }

        return texCoords;
    }

    /// <summary>
    /// Project3DPointsTo2DPlane projects vertex positions to a 2D plane that is defined by the plane normal and height vectors.
    /// </summary>
    /// <param name="vertices">array of PositionNormalTextureVertex</param>
    /// <param name="planeNormalVector">normal of the plane</param>
    /// <param name="planeHeightVector">
    /// Vector3 that represents the orthogonal vector that defines the 'height'. It must be orthogonal to planeNormalVector
    /// </param>
    /// <param name="boundsMin">Vector2 that gets the 'minimum' boundary around points projected to the specified plane</param>
    /// <param name="boundsMax">Vector2 that gets the 'maximum' boundary around points projected to the specified plane</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector2[] Project3DPointsTo2DPlane(PositionNormalTextureVertex[] vertices, Vector3 planeNormalVector, Vector3 planeHeightVector, out Vector2 boundsMin, out Vector2 boundsMax)
    {
        planeNormalVector = Vector3.Normalize(planeNormalVector);
        planeHeightVector = Vector3.Normalize(planeHeightVector);

        var planeHorizontalVector = Vector3.Cross(planeNormalVector, planeHeightVector);


        // Project vertex positions to 2D plane - to calculate 2D texture coordinates
        boundsMin = new Vector2(0, 0);
        boundsMax = new Vector2(0, 0);
        var texCoords = new Vector2[vertices.Length];

        for (var i = 0; i < vertices.Length; i++)
        {
            var v = vertices[i].Position;

            var texCoord = new Vector2(Vector3.Dot(v, planeHorizontalVector),
                Vector3.Dot(v, planeHeightVector));

            texCoords[i] = texCoord;

            if (i == 0)
            {
                boundsMin = texCoord;
                boundsMax = texCoord;
            }
            else
            {
                boundsMin = Vector2.Min(boundsMin, texCoord);
                boundsMax = Vector2.Max(boundsMax, texCoord);
            }
        }

        return texCoords;
    }

    #endregion

    #endregion

    #region RemoveDuplicateFollowingPositions

    /// <summary>
    /// RemoveDuplicateFollowingPositions removes duplicated positions (last point in contour is equal to first point) - used by ExtrudeMeshGenerator.
    /// <para>
    /// If there are any duplicated position (positions where position[i] == position[i + 1]) the this method creates a new new array from first position to last unique position.
    /// </para>
    /// If there are no duplicated positions the this method returns the original array (unchanged).
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="epsilon">define the epsilon check when comparing position. If this value is 0, then only identical values are compared. If the distance is less than or equal to epsilon, then the positions are considered the same.</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector3[] RemoveDuplicateFollowingPositions(Vector3[] positions, float epsilon = 0.00000001f)
    {
        if (positions == null || positions.Length < 2)
            return positions;

        // Search if at least one position is the same as the previous position
        bool foundSame = false;
        int posCount = positions.Length;

        var prevPosition = positions[0];

        for (int i = 1; i < posCount; i++)
        {
            var position = positions[i];
            if (Math.Abs(prevPosition.X - position.X) < epsilon && Math.Abs(prevPosition.Y - position.Y) < epsilon && Math.Abs(prevPosition.Z - position.Z) < epsilon)
            {
                foundSame = true;
                break;
            }

            prevPosition = position;
        }

        if (!foundSame)
            return positions;

        // There are some double positions => remove dubli positions
        var newPositions = new Vector3[posCount - 1];

        prevPosition = positions[0];
        newPositions[0] = prevPosition;

        int newPositionsCount = 1;

        for (int i = 1; i < posCount; i++)
        {
            var position = positions[i];

            if (Math.Abs(prevPosition.X - position.X) > epsilon || Math.Abs(prevPosition.Y - position.Y) > epsilon || Math.Abs(prevPosition.Z - position.Z) > epsilon)
            {
                newPositions[newPositionsCount] = position;
                newPositionsCount++;
                prevPosition = position;
            }
        }
        
        if (newPositionsCount < newPositions.Length)
        {
            var tempPositions = new Vector3[newPositionsCount];
            Array.Copy(newPositions, tempPositions, newPositionsCount);
            newPositions = tempPositions;
        }

        return newPositions;
    }

    #endregion

    #region InverseTriangleIndicesOrientation

    /// <summary>
    /// InverseTriangleIndicesOrientation method changes triangle indices according to clock direction. This is needed when a mirror transformation is applied (when scale is negative, like: ScaleTransform3D(-1, 1, 1)).
    /// If InverseTriangleIndicesOrientation is not applied to indices after mirror transformation, then the normals point in opposite direction than verices are transformed.
    /// </summary>
    /// <param name="triangleIndices">TriangleIndices array</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void InverseTriangleIndicesOrientation(int[] triangleIndices)
    {
        for (int i = 0; i < triangleIndices.Length; i += 3)
        {
            int swapIndex = triangleIndices[i + 1];
            triangleIndices[i + 1] = triangleIndices[i + 2];
            triangleIndices[i + 2] = swapIndex;
        }
    }

    #endregion

    #region SliceMesh

    /// <summary>
    /// GetIntersectingTriangles method returns a list of triangle indices that intersect the specified bounding box.
    /// </summary>
    /// <param name="boundingBox">Bounding box</param>
    /// <param name="mesh">Mesh</param>
    /// <param name="meshTransform">Mesh transform</param>
    /// <returns>List of triangle indices</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static List<int> GetIntersectingTriangles(BoundingBox boundingBox, StandardMesh mesh, Transform? meshTransform = null)
    {
        bool hasTransform = meshTransform != null && !meshTransform.Value.IsIdentity;
        BoundingBox meshBounds = mesh.BoundingBox;
        if (hasTransform)
            meshBounds = meshTransform.TransformBoundingBox(meshBounds);

        int[] indices = mesh.TriangleIndices;
        PositionNormalTextureVertex[] vertices = mesh.Vertices;

        var resultIndices = new List<int>();

        if (indices == null || vertices == null)
            return resultIndices;

        if (!boundingBox.IntersectsWith(meshBounds))
            return resultIndices;


        // Get the box parameters once (avoid repeated property access)
        float boxMinX = boundingBox.Minimum.X;
        float boxMinY = boundingBox.Minimum.Y;
        float boxMinZ = boundingBox.Minimum.Z;

        float boxMaxX = boundingBox.Maximum.X;
        float boxMaxY = boundingBox.Maximum.Y;
        float boxMaxZ = boundingBox.Maximum.Z;

        // Process every triangle in the mesh
        {
            // Assuming indices length is a multiple of 3 (triangle list)
            int triangleCount = indices.Length / 3;

            for (int triangleIndex = 0; triangleIndex < triangleCount; triangleIndex++)
            {
                int baseTriangleIndex = triangleIndex * 3;

                // Get vertex positions
                Vector3 v0 = vertices[indices[baseTriangleIndex    ]].Position;
                Vector3 v1 = vertices[indices[baseTriangleIndex + 1]].Position;
                Vector3 v2 = vertices[indices[baseTriangleIndex + 2]].Position;

                if (hasTransform)
                {
                    v0 = meshTransform.TransformPosition(v0);
                    v1 = meshTransform.TransformPosition(v1);
                    v2 = meshTransform.TransformPosition(v2);
                }

                // Compute the triangle's AABB (component-wise min/max).
                float triMinX = v0.X;
                float triMaxX = v0.X;
                float triMinY = v0.Y;
                float triMaxY = v0.Y;
                float triMinZ = v0.Z;
                float triMaxZ = v0.Z;

                float x = v1.X;
                float y = v1.Y;
                float z = v1.Z;

                triMinX = x < triMinX ? x : triMinX;
                triMaxX = x > triMaxX ? x : triMaxX;
                triMinY = y < triMinY ? y : triMinY;
                triMaxY = y > triMaxY ? y : triMaxY;
                triMinZ = z < triMinZ ? z : triMinZ;
                triMaxZ = z > triMaxZ ? z : triMaxZ;

                x = v2.X;
                y = v2.Y;
                z = v2.Z;

                triMinX = x < triMinX ? x : triMinX;
                triMaxX = x > triMaxX ? x : triMaxX;
                triMinY = y < triMinY ? y : triMinY;
                triMaxY = y > triMaxY ? y : triMaxY;
                triMinZ = z < triMinZ ? z : triMinZ;
                triMaxZ = z > triMaxZ ? z : triMaxZ;

                // Intersection test (both AABBs inclusive).
                // If not (Max < BoxMin || Min > BoxMax) then they intersect.
                if (!(boxMaxX < triMinX || boxMinX > triMaxX ||
                        boxMaxY < triMinY || boxMinY > triMaxY ||
                        boxMaxZ < triMinZ || boxMinZ > triMaxZ))
                {
                    resultIndices.Add(triangleIndex);
                }
            }
        }

        return resultIndices;
    }

    /// <summary>
    /// SplitMeshByIndexesOfTriangles method splits the mesh in two parts - one part contains triangles with indices from the passed list (in the one mesh) and other mesh part contains the rest of the triangles.
    /// </summary>
    /// <param name="originalMesh">StandardMesh that will be split</param>
    /// <param name="indexesOfTriangles">list of triangle indices that will be included in the first part</param>
    /// <param name="preserveOriginalVerticesArray">If true, then each mesh point their vertices to the original vertices array and just specify triangle indices in the new triangleIndices array.
    /// This means that the meshes reference the array from the original mesh, so do not need to recreate new vertices arrays.
    /// <para>
    /// If false, then this method will create new vertices array with duplicated vertices for all triangles (so each triangle points to new vertices with the same position).
    /// </para>
    /// </param>
    /// <param name="mesh1">new mesh with triangles from the indexesOfTriangles (or null if indexesOfTriangles is null or empty)</param>
    /// <param name="mesh2">new mesh with triangles that were not in the indexesOfTriangles (or null if all triangles are inside indexesOfTriangles)</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void SplitMeshByIndexesOfTriangles(StandardMesh originalMesh, List<int> indexesOfTriangles, bool preserveOriginalVerticesArray, out StandardMesh mesh1, out StandardMesh mesh2)
    {
        if (originalMesh == null || originalMesh.Vertices == null || originalMesh.TriangleIndices == null)
        {
            mesh1 = null;
            mesh2 = null;
            return;
        }

        var originalTrianglesCount = originalMesh.TriangleIndices.Length / 3;
        if (indexesOfTriangles == null || indexesOfTriangles.Count == 0)
        {
            mesh1 = null;
            mesh2 = originalMesh;
            return;
        }

        if (indexesOfTriangles.Count == originalTrianglesCount)
        {
            mesh1 = originalMesh;
            mesh2 = null;
            return;
        }
        
        var originalVertices = originalMesh.Vertices;
        var originalIndices = originalMesh.TriangleIndices;
        
        var newIndices1 = new int[indexesOfTriangles.Count * 3];
        var newTrianglesCount2 = originalTrianglesCount - indexesOfTriangles.Count;
        
        var newIndices2 = new int[newTrianglesCount2 * 3];

        PositionNormalTextureVertex[] newVertices1;
        PositionNormalTextureVertex[] newVertices2;

        int trianglesPos = 0;
        int goodTrianglesPos = indexesOfTriangles[0];

        int newIndices1Pos = 0;
        int newIndices2Pos = 0;

        if (preserveOriginalVerticesArray)
        {
            newVertices1 = originalVertices;
            newVertices2 = originalVertices;

            for (int i = 0; i < originalTrianglesCount; i++)
            {
                int index3 = i * 3;

                int v0 = originalIndices[index3];
                int v1 = originalIndices[index3 + 1];
                int v2 = originalIndices[index3 + 2];

                if (goodTrianglesPos == i)
                {
                    newIndices1[newIndices1Pos    ] = v0;
                    newIndices1[newIndices1Pos + 1] = v1;
                    newIndices1[newIndices1Pos + 2] = v2;
                    newIndices1Pos += 3;

                    trianglesPos++;

                    if (indexesOfTriangles.Count > trianglesPos)
                        goodTrianglesPos = indexesOfTriangles[trianglesPos];
                    else
                        goodTrianglesPos = -1;
                }
                else
                {
                    newIndices2[newIndices2Pos    ] = v0;
                    newIndices2[newIndices2Pos + 1] = v1;
                    newIndices2[newIndices2Pos + 2] = v2;
                    newIndices2Pos += 3;
                }
            }
        }
        else
        {
            // Create new vertices arrays
            newVertices1 = new PositionNormalTextureVertex[indexesOfTriangles.Count * 3];
            newVertices2 = new PositionNormalTextureVertex[newTrianglesCount2 * 3];

            int usedVerticesCount1 = 0;
            int usedVerticesCount2 = 0;
            
            int newVertices1Pos = 0;
            int newVertices2Pos = 0;

            for (int i = 0; i < originalTrianglesCount; i++)
            {
                int index3 = i * 3;

                int v0 = originalIndices[index3];
                int v1 = originalIndices[index3 + 1];
                int v2 = originalIndices[index3 + 2];

                var position0 = originalVertices[v0];
                var position1 = originalVertices[v1];
                var position2 = originalVertices[v2];

                if (goodTrianglesPos == i)
                {
                    newVertices1[newVertices1Pos    ] = position0;
                    newVertices1[newVertices1Pos + 1] = position1;
                    newVertices1[newVertices1Pos + 2] = position2;
                    newVertices1Pos += 3;

                    newIndices1[newIndices1Pos    ] = usedVerticesCount1;
                    newIndices1[newIndices1Pos + 1] = usedVerticesCount1 + 1;
                    newIndices1[newIndices1Pos + 2] = usedVerticesCount1 + 2;
                    newIndices1Pos += 3;

                    usedVerticesCount1 += 3;

                    trianglesPos++;

                    if (indexesOfTriangles.Count > trianglesPos)
                        goodTrianglesPos = indexesOfTriangles[trianglesPos];
                    else
                        goodTrianglesPos = -1;
                }
                else
                {
                    newVertices2[newVertices2Pos    ] = position0;
                    newVertices2[newVertices2Pos + 1] = position1;
                    newVertices2[newVertices2Pos + 2] = position2;
                    newVertices2Pos += 3;

                    newIndices2[newIndices2Pos    ] = usedVerticesCount2;
                    newIndices2[newIndices2Pos + 1] = usedVerticesCount2 + 1;
                    newIndices2[newIndices2Pos + 2] = usedVerticesCount2 + 2;
                    newIndices2Pos += 3;

                    usedVerticesCount2 += 3;
                }
            }
        }

        var boundingBox1 = PositionNormalTextureVertex.CalculateBoundingBox(newVertices1);
        var boundingBox2 = PositionNormalTextureVertex.CalculateBoundingBox(newVertices2);

        mesh1 = new StandardMesh(newVertices1, newIndices1, boundingBox1);
        mesh2 = new StandardMesh(newVertices2, newIndices2, boundingBox2);
    }

    /// <summary>
    /// SliceMesh method splits the specified mesh into two parts.
    /// <para>
    /// Method takes the mesh and the splitting plane and returns two new meshes - those meshes form the original mesh.
    /// First one contains all the triangles from the mesh that are in front of the plane and the second one is containing the rest of the meshes (the ones that are behind the plane).
    /// </para>
    /// If some triangle intersects with the plane then the triangles are correspondingly split in two parts - so a new triangle and also the vertices and normals are crated at the split.
    /// </summary>
    /// <param name="plane">Plane</param>
    /// <param name="mesh">Mesh</param>
    /// <param name="transform">Mesh transform</param>
    /// <returns>Two meshes</returns>
    [Obsolete("SliceMesh from MeshUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static (StandardMesh?, StandardMesh?) SliceMesh(Plane plane, StandardMesh mesh, Transformations.Transform? transform = null)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (mesh is { Vertices: not null, TriangleIndices: not null })
        {
            var origVertices = mesh.Vertices;
            var oVerticesCount = origVertices.Length;

            var origIndices = mesh.TriangleIndices;
            var indicesCount = origIndices.Length;
            indicesCount -= indicesCount % 3;

            // Negate D so the calculation on mesh position is "mesh.X * P.Normal.X + mesh.Y * P.Normal.Y + mesh.Z * P.Normal.Z + P.D"
            plane.D = -plane.D;

            if (transform != null)
            {
                var transformMatrix = transform.Value;

                if (transformMatrix.IsIdentity == false)
                {
                    var status = Matrix4x4.Invert(transform.Value, out Matrix4x4 inverseMatrix);
                    
                    if (status)
                    {
                        // Transform the plane into the model space with the inverted transform matrix
                        plane = Plane.Transform(plane, inverseMatrix);
                    }
                }
            }

            var planeNormalVector = plane.Normal;
            var planeD = plane.D;

            // Make new array to hold classification for each vertex
            var classification = new int[oVerticesCount];

            int frontCount = 0;
            int backCount = 0;
            MathUtils.PlaneIntersectionType intersectionFlags = MathUtils.PlaneIntersectionType.Coplanar;

            for (int i = 0; i < oVerticesCount; i++)
            {
                Vector3 position = origVertices[i].Position;

                int vertexResult;
                float dotResult = planeNormalVector.X * position.X + planeNormalVector.Y * position.Y + planeNormalVector.Z * position.Z + planeD;

                if (dotResult < -1e-6f)
                {
                    backCount++;
                    vertexResult = -backCount; // Back
                    intersectionFlags |= MathUtils.PlaneIntersectionType.Back;
                }
                else
                {
                    frontCount++;
                    vertexResult = frontCount; // Front, Coplanar
                    intersectionFlags |= MathUtils.PlaneIntersectionType.Front;
                }

                classification[i] = vertexResult;
            }

            // If all the vertexes are on the same side of the plane, return the entire mesh
            if (intersectionFlags == MathUtils.PlaneIntersectionType.Front || intersectionFlags == MathUtils.PlaneIntersectionType.Coplanar)
                return (mesh, null);

            if (intersectionFlags == MathUtils.PlaneIntersectionType.Back)
                return (null, mesh);

            // The mesh straddles the plane, make separate headPositions and tailPositions
            List<PositionNormalTextureVertex> headPositions = new List<PositionNormalTextureVertex>(oVerticesCount);
            List<int> headIndices = new List<int>(indicesCount);
            List<PositionNormalTextureVertex> tailPositions = new List<PositionNormalTextureVertex>(oVerticesCount);
            List<int> tailIndices = new List<int>(indicesCount);

            // Create initial positions
            for (int i = 0; i < oVerticesCount; i++)
            {
                if (classification[i] > 0) // Front
                    headPositions.Add(origVertices[i]);
                else
                    tailPositions.Add(origVertices[i]);
            }

            // Create intersection positions for split polygons
            // Classify each triangle as whether it got split or not
            // Split the triangle if it was straddling the plane
            // NOTE: Winding order matters in all code below, otherwise triangles will flip sides in the front or back results
            int[] triangleCull = new int[3];

            for (int i = 0; i < indicesCount; i += 3)
            {
                int index0 = origIndices[i];
                int index1 = origIndices[i + 1];
                int index2 = origIndices[i + 2];

                int class0 = classification[index0];
                int class1 = classification[index1];
                int class2 = classification[index2];

                if (class0 > 0 && class1 > 0 && class2 > 0)
                {
                    // All vertexes are on the positive (head) side
                    headIndices.Add(class0 - 1);
                    headIndices.Add(class1 - 1);
                    headIndices.Add(class2 - 1);
                }
                else if (class0 < 0 && class1 < 0 && class2 < 0)
                {
                    // All vertexes are on the negative (tail) side
                    tailIndices.Add(-class0 - 1);
                    tailIndices.Add(-class1 - 1);
                    tailIndices.Add(-class2 - 1);
                }
                else
                {
                    triangleCull[0] = class0;
                    triangleCull[1] = class1;
                    triangleCull[2] = class2;

                    // The slicing
                    int sliceHeadVertexes = 0;
                    int sliceTailVertexes = 0;

                    /*
                     * How the following slicing algorithm works:
                     *
                     * For each point in triangle, the current point is checked against the next point in the triangle.
                     * If the current point is positive (front), we add the current point to the head.
                     * If the current point is negative (back), we add the current point to the tail.
                     * If the current and the next point are on different sides, the edge is split where it intersects the plane
                     * and the intersection point is added to both the head and the tail.
                     *
                     * When a side gets a fourth vertex, an additional triangle is started that reuses the previous vertices.
                     */
                    for (int j = 0; j < 3; j++)
                    {
                        int nextJ = (j + 1) % 3;

                        int c0 = triangleCull[j];
                        int c1 = triangleCull[nextJ];

                        {
                            if (c0 > 0)
                            {
                                if (sliceHeadVertexes == 3)
                                {
                                    int last = headIndices.Count;

                                    // Max of 3 vertexes should exist for slicing
                                    // Repeats vertex on 3 vertex, meaning it came around full circle.
                                    // This fixes the vertex slicing problem on trapezoids.
                                    headIndices.Add(headIndices[last - 3]);
                                    headIndices.Add(headIndices[last - 1]);
                                }

                                headIndices.Add(c0 - 1);
                                sliceHeadVertexes++;
                            }
                            else
                            {
                                if (sliceTailVertexes == 3)
                                {
                                    int last = tailIndices.Count;

                                    // Similar as above, stops slices from being full sides of triangles when they go around the circle
                                    tailIndices.Add(tailIndices[last - 3]);
                                    tailIndices.Add(tailIndices[last - 1]);
                                }

                                tailIndices.Add(-c0 - 1);
                                sliceTailVertexes++;
                            }
                        }

                        if (Math.Sign(c0) != Math.Sign(c1)) // This slices the vertex
                        {
                            PositionNormalTextureVertex v0i;
                            if (c0 > 0)
                                v0i = headPositions[c0 - 1];
                            else
                                v0i = tailPositions[-c0 - 1];

                            PositionNormalTextureVertex v1i = c1 > 0 ? headPositions[c1 - 1] : tailPositions[-c1 - 1];


                            // Intersect with plane
                            Vector3 dir = v1i.Position - v0i.Position;
                            float len = dir.Length();
                            dir = Vector3.Divide(dir, len);

                            // Solve for normalizedLen:
                            // (start + dir * normalizedLen) dot normal = -planeD
                            float normalizedLen = (-planeD - Vector3.Dot(new Vector3(v0i.Position.X, v0i.Position.Y, v0i.Position.Z), planeNormalVector)) / Vector3.Dot(dir, planeNormalVector);
                            Vector3 intersectPos = v0i.Position + dir * normalizedLen;
                            normalizedLen /= len;
                            // normalizedLen between 0.0 and 1.0 now

                            // The result position is the split position, now normals and texture coordinates need to be interpolated
                            Vector3 normalIntersect = Vector3.Normalize(Vector3.Lerp(v0i.Normal, v1i.Normal, normalizedLen));
                            Vector2 texInt = Vector2.Lerp(v0i.TextureCoordinate, v1i.TextureCoordinate, normalizedLen);
                            PositionNormalTextureVertex interpolated = new PositionNormalTextureVertex(intersectPos, normalIntersect, texInt);

                            headPositions.Add(interpolated);

                            if (sliceHeadVertexes == 3)
                            {
                                int last = headIndices.Count;

                                // Max of 3 vertexes should exist for slicing
                                // Repeats vertex on 3 vertex, meaning it came around full circle.
                                // This fixes the vertex slicing problem on trapezoids.
                                headIndices.Add(headIndices[last - 3]);
                                headIndices.Add(headIndices[last - 1]);
                            }

                            headIndices.Add(headPositions.Count - 1);
                            sliceHeadVertexes++;

                            // Shared with it's other side
                            tailPositions.Add(interpolated);

                            if (sliceTailVertexes == 3)
                            {
                                int last = tailIndices.Count;

                                tailIndices.Add(tailIndices[last - 3]);
                                tailIndices.Add(tailIndices[last - 1]);
                            }

                            tailIndices.Add(tailPositions.Count - 1);
                            sliceTailVertexes++;
                        }
                    }
                }
            }

            var head = new StandardMesh(headPositions.ToArray(), headIndices.ToArray());
            var tail = new StandardMesh(tailPositions.ToArray(), tailIndices.ToArray());
            return (head, tail);
        }

        return (null, null);
    }

    #endregion

    #region GetPositionFromVertexBuffer

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Vector3 GetPositionFromVertexBuffer<T>(T[] vertexBuffer, int index) where T : struct
    {
        Vector3 result;

        // Check for some common types
        if (vertexBuffer is PositionNormalTextureVertex[] standardVertexBuffer)
            result = standardVertexBuffer[index].Position;
        else if (vertexBuffer is Vector3 [] vector3VertexBuffer)
            result = vector3VertexBuffer[index];
        else if (vertexBuffer is PositionTextureColorVertex [] positionTextureColorVertexBuffer)
            result = positionTextureColorVertexBuffer[index].Position;
        else
            throw new InvalidOperationException("GetPositionFromVertexBuffer for the passed in vertexBuffer is not implemented for type " + typeof(T).Name);

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GetTriangleFromVertexBuffer<T>(T[] vertexBuffer, int index1, int index2, int index3, out Vector3 p1, out Vector3 p2, out Vector3 p3) where T : struct
    {
        // Check for some common types
        if (vertexBuffer is PositionNormalTextureVertex[] standardVertexBuffer)
        {
            p1 = standardVertexBuffer[index1].Position;
            p2 = standardVertexBuffer[index2].Position;
            p3 = standardVertexBuffer[index3].Position;
        }
        else if (vertexBuffer is Vector3[] vector3VertexBuffer)
        {
            p1 = vector3VertexBuffer[index1];
            p2 = vector3VertexBuffer[index2];
            p3 = vector3VertexBuffer[index3];
        }
        else if (vertexBuffer is PositionTextureColorVertex[] positionTextureColorVertexBuffer)
        {
            p1 = positionTextureColorVertexBuffer[index1].Position;
            p2 = positionTextureColorVertexBuffer[index2].Position;
            p3 = positionTextureColorVertexBuffer[index3].Position;
        }
        else
            throw new InvalidOperationException("GetPositionFromVertexBuffer for the passed in vertexBuffer is not implemented for type " + typeof(T).Name);
    }


    #endregion

    #region CreateFlatShadedMesh

    /// <summary>
    /// CreateFlatShadedMesh method creates a new flat shaded array of positions from the passed in array of positions and array of triangle indices.
    /// <para>
    /// Flat shading is defined by using a separate vertex (so position) for each triangle (so without sharing any vertex (position) with other triangles).
    /// In addition to the new positions, the method also calculates the list of new triangleIndices that should be used with the new positions.
    /// </para>
    /// </summary>
    /// <param name="originalPositions">original array of Vector3 positions</param>
    /// <param name="originalTriangleIndices">original array of TriangleIndices</param>
    /// <returns>new array of Vector3 positions and new array of triangle indices</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static (Vector3[], int []) CreateFlatShadedMesh(Vector3[] originalPositions, int[] originalTriangleIndices)
    {
        var originalIndicesCount = originalTriangleIndices.Length;

        var newPositions = new Vector3[originalIndicesCount];
        var newIndices = new int[originalIndicesCount];

        for (int i = 0; i < originalIndicesCount; i++)
        {
            newPositions[i] = originalPositions[originalTriangleIndices[i]];
            newIndices[i] = i;
        }

        return (newPositions, newIndices);
    }

    /// <summary>
    /// CreateFlatShadedMesh method creates a new flat shaded StandardMesh from the passed in mesh.
    /// <para>
    /// Flat shading is defined by using a separate vertex (so position) for each triangle (so without sharing any vertex (position) with other triangles).
    /// </para>
    /// <para>
    /// The normals of the new vertices are calculated for each triangle.
    /// </para>
    /// </summary>
    /// <param name="mesh">original StandardMesh</param>
    /// <param name="newMeshName">new mesh name (optional)</param>
    /// <returns>new flat shaded StandardMesh</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Meshes.StandardMesh CreateFlatShadedMesh(StandardMesh mesh, string? newMeshName = null)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        if (mesh.Vertices == null || mesh.TriangleIndices == null)
            throw new ArgumentException("Mesh does not have Vertices or TriangleIndices array!");

        var origVertices = mesh.Vertices;
        var origIndices = mesh.TriangleIndices;

        var indicesCount = origIndices.Length;

        var newVertices = new PositionNormalTextureVertex[indicesCount];
        var newIndices = new int [indicesCount];

        for (int i = 0; i < indicesCount; i++)
        {
            newVertices[i] = origVertices[origIndices[i]];
            newIndices[i] = i;
        }
        
        // Instead of calculating normals while creating a vertex, use CalculateNormals method that is more efficient for a larger number of positions
        CalculateNormals(newVertices, newIndices, 0, indicesCount);

        return new StandardMesh(newVertices, newIndices, newMeshName);
    }

    #endregion

    #region CreateSmoothShadedMesh

    /// <summary>
    /// CreateSmoothShadedMesh method creates a new smooth shaded array of positions from the passed in array of positions and array of triangle indices.
    /// <para>
    /// Smooth shading is defined by sharing vertices (positions) from triangles - it means that each shared vertex (position) must have a sum of all normal vectors from all triangles
    /// that share the vertex (specified by the triangle indices).
    /// </para>
    /// <para>
    /// This method implements the basic vertex sharing and returns a new generated positions array that has only unique positions (so without any duplicates).
    /// In addition to the new positions, the method also calculates the list of new triangleIndices that should be used with the new positions.
    /// </para>
    /// <para>
    /// Normals are not calculated by this method.
    /// </para>
    /// </summary>
    /// <param name="originalPositions">original array of Vector3 positions</param>
    /// <param name="originalTriangleIndices">original array of TriangleIndices</param>
    /// <returns>new array of Vector3 positions that only contains unique positions and new array of TriangleIndices so that triangles share vertex where necessary - smooth shading</returns>
    public static (Vector3[], int[]) CreateSmoothShadedMesh(Vector3[] originalPositions, int[] originalTriangleIndices)
    {
        int originalVerticesCount = originalPositions.Length;

        var newVertices = new List<Vector3>(originalVerticesCount / 2);
        var newIndices = new int[originalTriangleIndices.Length];

        // maps new vertices to the original vertex indices
        var originalIndicesMap = new List<int>(originalVerticesCount / 2);
        var hashes = new Dictionary<PositionKey2, int>(originalVerticesCount / 2);

        var positionKeys = new PositionKey2[originalPositions.Length];
        
        DeduplicatePositionVectors(originalPositions, originalTriangleIndices, newVertices, newIndices, originalIndicesMap, hashes, ref positionKeys);

        return (newVertices.ToArray(), newIndices);
    }

    /// <summary>
    /// CreateSmoothShadedMesh method creates a new smooth shaded StandardMesh from the passed in mesh.
    /// <para>
    /// Smooth shading is defined by sharing vertices (positions) from triangles - it means that each shared vertex (position) must have a sum of all normal vectors from all triangles
    /// that share the vertex (specified by the triangle indices).
    /// </para>
    /// <para>
    /// This method implements the basic vertex sharing and returns a new generated StandardMesh that contains only unique positions (so without any duplicates)
    /// and also array of triangle indices with new indices for the calculated positions.
    /// </para>
    /// <para>
    /// Normals are calculated for all new vertices.
    /// </para>
    /// </summary>
    /// <param name="mesh">standard mesh</param>
    /// <param name="newMeshName">new mesh name (optional)</param>
    /// <returns>StandardMesh with new PositionNormalTextureVertex array that has only unique positions and new array of TriangleIndices so that triangles share vertex where necessary - smooth shading</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static StandardMesh CreateSmoothShadedMesh(StandardMesh mesh, string? newMeshName = null)
    {
        if (mesh == null) 
            throw new ArgumentNullException(nameof(mesh));

        if (mesh.Vertices == null || mesh.TriangleIndices == null)
            throw new ArgumentException("Mesh does not have Vertices or TriangleIndices array!");

        var originalVertices = mesh.Vertices;
        var originalVerticesCount = originalVertices.Length;

        var originalTriangleIndices = mesh.TriangleIndices;
        var originalTriangleIndicesCount = originalTriangleIndices.Length;

        var newVertices = new List<PositionNormalTextureVertex>(originalVerticesCount / 2);
        var newIndices = new int[originalTriangleIndicesCount];

        // maps new vertices to the original vertex indices
        var originalIndicesMap = new List<int>(originalVerticesCount / 2);
        var hashes = new Dictionary<PositionKey2, int>(originalVerticesCount / 2);

        var positionKeys = new PositionKey2[originalVerticesCount];

        DeduplicateVertices(originalVertices, originalTriangleIndices, newVertices, newIndices, originalIndicesMap, hashes, ref positionKeys);

        int verticesCount = newVertices.Count;
        var finalVertices = new PositionNormalTextureVertex[verticesCount];

        for (int i = 0; i < verticesCount; i++)
        {
            finalVertices[i] = newVertices[i];
        }

        // Instead of calculating normals while creating a vertex, use CalculateNormals method that is more efficient for a larger number of positions
        MeshUtils.CalculateNormals(finalVertices, newIndices, 0, newIndices.Length);

        return new StandardMesh(finalVertices, newIndices, newMeshName);
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static void DeduplicatePositionVectors(Vector3[] originalPositions, int[] originalTriangleIndices, List<Vector3> newVertices, int[] newIndices, List<int> originalIndicesMap, Dictionary<PositionKey2, int> hashes, ref PositionKey2[] positionKeys)
    {
        var vertexCount = originalPositions.Length;
        if (positionKeys == null || positionKeys.Length < vertexCount)
            positionKeys = new PositionKey2[vertexCount];

        var tempKeys = positionKeys;

        for (int i = 0; i < vertexCount; i++)
        {
            tempKeys[i] = new PositionKey2(originalPositions[i]);
        }

        var originalIndicesCount = originalTriangleIndices.Length;

        // Check if a vertex has been hashed already, and if not add to the hash and output
        // If it has, then output the existing vertex
        int newVertexIndex = 0;

        for (int indicesIndex = 0; indicesIndex < originalIndicesCount; indicesIndex++)
        {
            int originalIndex = originalTriangleIndices[indicesIndex];
            var hash = tempKeys[originalIndex];

            if (!hashes.TryGetValue(hash, out var prev))
            {
                // Unseen vertex (unique vertex) - add it, including mapping back to the original mesh
                prev = newVertexIndex;
                hashes.Add(hash, newVertexIndex);
                originalIndicesMap.Add(originalIndex);
                newVertices.Add(originalPositions[originalIndex]);
                newVertexIndex++;
            }

            newIndices[indicesIndex] = prev;
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static void DeduplicateVertexPositions(PositionNormalTextureVertex[] originalVertices, int[] originalTriangleIndices, List<Vector3> newPositions, int[] newIndices, List<int> originalIndicesMap, Dictionary<PositionKey2, int> hashes, ref PositionKey2[] positionKeys)
    {
        var vertexCount = originalVertices.Length;
        if (positionKeys == null || positionKeys.Length < vertexCount)
            positionKeys = new PositionKey2[vertexCount];

        var tempKeys = positionKeys;

        for (int i = 0; i < vertexCount; i++)
        {
            tempKeys[i] = new PositionKey2(originalVertices[i].Position);
        }

        var originalIndicesCount = originalTriangleIndices.Length;

        // Check if a vertex has been hashed already, and if not add to the hash and output
        // If it has, then output the existing vertex
        int newVertexIndex = 0;

        for (int indicesIndex = 0; indicesIndex < originalIndicesCount; indicesIndex++)
        {
            int originalIndex = originalTriangleIndices[indicesIndex];
            var hash = tempKeys[originalIndex];

            if (!hashes.TryGetValue(hash, out var prev))
            {
                // Unseen vertex (unique vertex) - add its position, including mapping back to the original mesh
                prev = newVertexIndex;
                hashes.Add(hash, newVertexIndex);
                originalIndicesMap.Add(originalIndex);
                newPositions.Add(originalVertices[originalIndex].Position);
                newVertexIndex++;
            }

            newIndices[indicesIndex] = prev;
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static void DeduplicateVertices(PositionNormalTextureVertex[] originalVertices, int[] originalTriangleIndices, List<PositionNormalTextureVertex> newVertices, int[] newIndices, List<int> originalIndicesMap, Dictionary<PositionKey2, int> hashes, ref PositionKey2[] positionKeys)
    {
        var vertexCount = originalVertices.Length;
        if (positionKeys == null || positionKeys.Length < vertexCount)
            positionKeys = new PositionKey2[vertexCount];

        var tempKeys = positionKeys;

        for (int i = 0; i < vertexCount; i++)
        {
            tempKeys[i] = new PositionKey2(originalVertices[i].Position);
        }

        var originalIndicesCount = originalTriangleIndices.Length;

        // Check if a vertex has been hashed already, and if not add to the hash and output
        // If it has, then output the existing vertex
        int newVertexIndex = 0;

        for (int indicesIndex = 0; indicesIndex < originalIndicesCount; indicesIndex++)
        {
            int originalIndex = originalTriangleIndices[indicesIndex];
            var hash = tempKeys[originalIndex];

            if (!hashes.TryGetValue(hash, out var prev))
            {
                // Unseen vertex (unique vertex) - add it, including mapping back to the original mesh
                prev = newVertexIndex;
                hashes.Add(hash, newVertexIndex);
                originalIndicesMap.Add(originalIndex);
                newVertices.Add(originalVertices[originalIndex]);
                newVertexIndex++;
            }

            newIndices[indicesIndex] = prev;
        }
    }


    #endregion

    #region CreateOutlinePositionsMesh

    /// <summary>
    /// CreateOutlinePositionsMesh method creates a new TriangleMesh from the passed mesh so that new mesh contains vertices that are shifted in normal vector direction.
    /// <para>
    /// The triangle indices are also inverted so the triangles are winded in opposite direction.
    /// </para>
    /// </summary>
    /// <param name="mesh">Standard mesh</param>
    /// <param name="outlineDistance">outline distance in world units</param>
    /// <param name="transform">mesh transformation (used to get the final normal direction)</param>
    /// <param name="meshName"></param>
    /// <returns>a new <see cref="TriangleMesh{Vector3}"/> that contains only positions with shifted vertices in normals vector direction</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static TriangleMesh<Vector3> CreateOutlinePositionsMesh(StandardMesh mesh, float outlineDistance, Transform? transform = null, string? meshName = null)
    {
        if (mesh == null || mesh.Vertices == null)
            return null;

        var origVertices = mesh.Vertices;
        var verticesCount = origVertices.Length;
        var outlineVertices = new Vector3[verticesCount];

        var origBounds = mesh.BoundingBox;
        if (origBounds.IsUndefined)
        {
            mesh.UpdateBoundingBox();
            origBounds = mesh.BoundingBox;
        }

        if (transform != null)
        {
            for (int i = 0; i < verticesCount; i++)
            {
                var vertexPosition = origVertices[i].Position;
                var vertexNormal = origVertices[i].Normal;

                vertexPosition = transform.TransformPosition(vertexPosition);
                vertexNormal = Vector3.Normalize(transform.TransformNormal(vertexNormal));

                outlineVertices[i] = vertexPosition + (vertexNormal * outlineDistance);
            }

            origBounds = transform.TransformBoundingBox(origBounds);
        }
        else
        {
            for (int i = 0; i < verticesCount; i++)
            {
                var vertexPosition = origVertices[i].Position;
                var vertexNormal = origVertices[i].Normal;

                outlineVertices[i] = vertexPosition + (vertexNormal * outlineDistance);
            }
        }

        var boundingBox = new BoundingBox(origBounds.Minimum - new Vector3(outlineDistance, outlineDistance, outlineDistance), 
                                          origBounds.Maximum + new Vector3(outlineDistance, outlineDistance, outlineDistance));

        var origIndices = mesh.TriangleIndices;

        TriangleMesh<Vector3> outlineMesh;

        if (origIndices == null)
        {
            // Create mesh that has not specified indices
            outlineMesh = new TriangleMesh<Vector3>("OutlinePositionsMesh");
            outlineMesh.SetVertices(outlineVertices, boundingBox);
        }
        else
        {
            // Inverse the triangle orientation by switching the indices
            int indicesCount = origIndices.Length;
            var swapIndices = new int [indicesCount];

            for (int i = 0; i < indicesCount; i+= 3)
            {
                swapIndices[i] = origIndices[i];
                swapIndices[i+1] = origIndices[i + 2];
                swapIndices[i+2] = origIndices[i + 1];
            }

            outlineMesh = new TriangleMesh<Vector3>(outlineVertices, swapIndices, boundingBox, "OutlinePositionsMesh");
        }

        return outlineMesh;
    }

    /// <summary>
    /// CreateOutlinePositionsMesh method creates a new StandardMesh from the passed mesh so that new mesh contains vertices that are shifted in normal vector direction.
    /// <para>
    /// The triangle indices are also inverted so the triangles are winded in opposite direction; normals and texture coordinates of the new vertices are set to zero.
    /// </para>
    /// </summary>
    /// <param name="mesh">Standard mesh</param>
    /// <param name="outlineDistance">outline distance in world units</param>
    /// <param name="transform">mesh transformation (used to get the final normal direction)</param>
    /// <param name="meshName"></param>
    /// <returns>a new <see cref="StandardMesh"/> that contains the positions with shifted vertices in normals vector direction; normals and texture coordinates are not used</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static StandardMesh CreateOutlineStandardMesh(StandardMesh mesh, float outlineDistance, Transform? transform = null, string? meshName = null)
    {
        if (mesh == null || mesh.Vertices == null)
            return null;

        var origVertices = mesh.Vertices;
        var verticesCount = origVertices.Length;
        var outlineVertices = new PositionNormalTextureVertex[verticesCount];

        if (transform != null)
        {
            for (int i = 0; i < verticesCount; i++)
            {
                var vertexPosition = origVertices[i].Position;
                var vertexNormal = origVertices[i].Normal;

                vertexPosition = transform.TransformPosition(vertexPosition);
                vertexNormal = Vector3.Normalize(transform.TransformNormal(vertexNormal));

                var newPosition = vertexPosition + (vertexNormal * outlineDistance);

                outlineVertices[i] = new PositionNormalTextureVertex(newPosition, Vector3.Zero, Vector2.Zero);
            }
        }
        else
        {
            for (int i = 0; i < verticesCount; i++)
            {
                var vertexPosition = origVertices[i].Position;
                var vertexNormal = origVertices[i].Normal;

                var newPosition = vertexPosition + (vertexNormal * outlineDistance);

                outlineVertices[i] = new PositionNormalTextureVertex(newPosition, Vector3.Zero, Vector2.Zero);
            }
        }

        var boundingBox = new BoundingBox(mesh.BoundingBox.Minimum - new Vector3(outlineDistance, outlineDistance, outlineDistance), 
                                          mesh.BoundingBox.Maximum + new Vector3(outlineDistance, outlineDistance, outlineDistance));

        // So new mesh is same as the original, but vertices are shifted by outlineDistance in the normal vector direction.
        var origIndices = mesh.TriangleIndices;

        StandardMesh outlineMesh;

        if (origIndices == null)
        {
            // Create mesh that has not specified indices
            outlineMesh = new StandardMesh("OutlineStandardMesh");
            outlineMesh.SetVertices(outlineVertices, boundingBox);
        }
        else
        {
            // Inverse the triangle orientation by switching the indices
            int indicesCount = origIndices.Length;
            var swapIndices = new int[indicesCount];

            for (int i = 0; i < indicesCount; i += 3)
            {
                swapIndices[i] = origIndices[i];
                swapIndices[i + 1] = origIndices[i + 2];
                swapIndices[i + 2] = origIndices[i + 1];
            }

            outlineMesh = new StandardMesh(outlineVertices, swapIndices, boundingBox, "OutlineStandardMesh");
        }

        return outlineMesh;
    }

    #endregion
}
