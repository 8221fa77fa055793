/*
 * Skins a mesh on the CPU from a skeleton's current pose. The constructor captures the mesh's rest
 * positions once. UpdateVertexPositions blends each vertex across its weighted bones into a reused
 * buffer. UpdateMeshGeometry then writes that buffer back into the mesh's own vertex storage for
 * the matching mesh type, recomputing normals for types that carry them, and calls UpdateMesh.
 * Positions are always rebuilt from the captured rest positions, so repeated updates do not
 * accumulate.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation;

public class AnimatedSkeletonMesh
{
    public Mesh Mesh { get; }
    public Skeleton Skeleton { get; }

    private readonly Vector3[] _originalPositions;
    private Vector3[]? _animatedPositions;
    private Vector3[]? _animatedNormals;

    public AnimatedSkeletonMesh(Mesh mesh, Skeleton skeleton)
    {
        // Only the bone list is validated here; a mesh type that GetSourcePositions does not
        // handle throws from that call instead.
        if (mesh.Bones == null)
            throw new ArgumentException("Mesh does not contain any bones");

        Mesh = mesh;
        Skeleton = skeleton;

        // The null-forgiving operator hides a possible null for an empty or missing vertex array;
        // UpdateVertexPositions then returns at its early exit without changing the mesh.
        _originalPositions = GetSourcePositions(mesh)!;
    }

    /// <summary>
    /// Reads each skeleton node's CurrentWorldMatrix as it stands, so the pose applied is whatever
    /// those matrices hold at call time.
    /// </summary>
    public virtual void UpdateVertexPositions()
    {
        var originalPositions = _originalPositions;
        var meshBones = this.Mesh.Bones;

        if (originalPositions == null || originalPositions.Length == 0 ||
            meshBones == null)
            return;


        // The buffer is allocated once and reused on later calls, and replaced only if the rest
        // vertex count differs from its length.
        if (_animatedPositions == null || _animatedPositions.Length != originalPositions.Length)
            _animatedPositions = new Vector3[originalPositions.Length];

        var animatedPositions = _animatedPositions;

        // Clearing is required because bone contributions are summed with +=. A vertex that no
        // bone weights stays at the origin.
        for (int i = 0; i < animatedPositions.Length; i++)
            animatedPositions[i] = Vector3.Zero;


        foreach (var skeletonNode in this.Skeleton.SkeletonNodes)
        {
            var boneIndex = skeletonNode.BoneIndex;
            // A BoneIndex of -1 marks a node with no matching mesh bone, so it contributes
            // nothing.
            if (boneIndex == -1)
                continue;

            // BoneIndex is used directly as an index into Mesh.Bones, so an out-of-range value
            // throws.
            var bone = meshBones[boneIndex];
            var weights = bone.Weights;
            // With System.Numerics row vectors, Vector3.Transform applies the offset matrix first
            // and the node's world matrix second.
            var boneMatrix = bone.OffsetMatrix * skeletonNode.CurrentWorldMatrix;

            for (int i = 0; i < weights.Length; i++)
            {
                // VertexId indexes both the rest and the animated arrays, which have the same
                // length.
                int vertexIndex = weights[i].VertexId;
                float weight = weights[i].Weight;

                var transformedVector = Vector3.Transform(originalPositions[vertexIndex], boneMatrix);
                // This is the transformed position scaled by the weight. For example, if one bone
                // maps a vertex to (1,0,0) and another maps it to (3,0,0), weights of 0.5 each sum
                // to (2,0,0).
                animatedPositions[vertexIndex] += new Vector3(transformedVector.X * weight, transformedVector.Y * weight, transformedVector.Z * weight);
            }
        }

        UpdateMeshGeometry();
    }

    private void UpdateMeshGeometry()
    {
        var animatedPositions = this._animatedPositions;
        if (animatedPositions == null || animatedPositions.Length == 0 ||
            Mesh == null)
            return;

        // The mesh types are checked in the same order as in GetSourcePositions, so positions are
        // read and written in the same layout.
        if (Mesh is StandardMesh standardMesh)
        {
            var vertices = standardMesh.Vertices;
            // Normals are rebuilt from the skinned positions, with one normal per vertex. If the
            // mesh has no triangle index channel, this returns null and the vertex array is left
            // unchanged.
            var triangleNormals = CalculateTriangleNormals(this.Mesh);

            // A vertex array whose length differs from the skinned buffer is skipped, but
            // UpdateMesh is still called below.
            if (vertices != null && vertices.Length == animatedPositions.Length &&
                triangleNormals != null)
            {
                var verticesCount = vertices.Length;

                for (int i = 0; i < verticesCount; i++)
                    vertices[i] = new PositionNormalTextureVertex(animatedPositions[i], triangleNormals[i], vertices[i].TextureCoordinate);
            }
        }
        else if (Mesh is TriangleMesh<PositionNormalTextureVertex> positionNormalTextureVertexMesh)
        {
            var vertices = positionNormalTextureVertexMesh.Vertices;
            var triangleNormals = CalculateTriangleNormals(Mesh);

            if (vertices != null && vertices.Length == animatedPositions.Length && triangleNormals != null)
            {
                var verticesCount = vertices.Length;

                for (int i = 0; i < verticesCount; i++)
                    vertices[i] = new PositionNormalTextureVertex(animatedPositions[i], triangleNormals[i], vertices[i].TextureCoordinate);
            }
        }
        else if (Mesh is TriangleMesh<PositionTextureVertex> positionTextureVertexMesh)
        {
            var vertices = positionTextureVertexMesh.Vertices;

            if (vertices != null && vertices.Length == animatedPositions.Length)
            {
                var verticesCount = vertices.Length;

                for (int i = 0; i < verticesCount; i++)
                    vertices[i] = new PositionTextureVertex(animatedPositions[i], vertices[i].TextureCoordinate);
            }
        }
        else if (Mesh is TriangleMesh<PositionTextureColorVertex> positionTextureColorVertexMesh)
        {
            var vertices = positionTextureColorVertexMesh.Vertices;

            if (vertices != null && vertices.Length == animatedPositions.Length)
            {
                var verticesCount = vertices.Length;

                for (int i = 0; i < verticesCount; i++)
                    vertices[i] = new PositionTextureColorVertex(animatedPositions[i], vertices[i].TextureCoordinate, vertices[i].Color);
            }
        }
        else if (Mesh is GeometryMesh geometryMesh)
        {
            // For this type, a missing index channel leaves the normals as null.
            var triangleNormals = CalculateTriangleNormals(Mesh);

            geometryMesh.Positions = animatedPositions;
            geometryMesh.Normals = triangleNormals;
        }
        else if (Mesh is PositionsMesh positionsMesh)
        {
            positionsMesh.Positions = animatedPositions;
        }
        else 
        {
            // This branch mirrors the type check in GetSourcePositions. An unsupported mesh
            // normally fails there during construction instead.
            throw new InvalidOperationException("Unsupported mesh type: " + Mesh.GetType().Name + ". Expected StandardMesh, GeometryMesh or PositionsMesh.");
        }

        Mesh.UpdateMesh(); // tell the mesh that the data has changed
    }

    /// <summary>
    /// The normals buffer is reused across calls and reallocated only when the skinned vertex count
    /// changes.
    /// </summary>
    private Vector3[]? CalculateTriangleNormals(Mesh mesh)
    {
        var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
        if (triangleIndices == null)
            return null;

        var transformedPositions = this._animatedPositions;

        // The null-forgiving operators rely on the only caller having already checked that the
        // skinned buffer is non-empty.
        if (_animatedNormals == null || _animatedNormals.Length != transformedPositions!.Length)
            _animatedNormals = new Vector3[transformedPositions!.Length];

        var normals = _animatedNormals;
        // The range runs from index 0 over the whole triangle index array.
        MeshUtils.CalculateNormals(transformedPositions!, triangleIndices, normals, 0, triangleIndices.Length, true);

        return normals;
    }

    /// <summary>
    /// The four vertex-struct branches each copy the Position field of every vertex into a new
    /// array. A null or empty vertex array returns null.
    /// </summary>
    private Vector3[]? GetSourcePositions(Mesh? mesh)
    {
        Vector3[]? sourcePositions = null;
        if (mesh == null)
            return null;

        if (mesh is StandardMesh standardMesh)
        {
            var originalVertices = standardMesh.Vertices;

            if (originalVertices != null)
            {
                var originalVertexCount = originalVertices.Length;

                if (originalVertexCount > 0)
                {
                    sourcePositions = new Vector3[originalVertexCount];

                    for (int i = 0; i < originalVertexCount; i++)
                        sourcePositions[i] = originalVertices[i].Position;
                }
            }
        }
        else if (mesh is TriangleMesh<PositionNormalTextureVertex> positionNormalTextureVertexMesh)
        {
            var originalVertices = positionNormalTextureVertexMesh.Vertices;

            if (originalVertices != null)
            {
                var originalVertexCount = originalVertices.Length;

                if (originalVertexCount > 0)
                {
                    sourcePositions = new Vector3[originalVertexCount];

                    for (int i = 0; i < originalVertexCount; i++)
                        sourcePositions[i] = originalVertices[i].Position;
                }
            }
        }
        else if (mesh is TriangleMesh<PositionTextureVertex> positionTextureVertexMesh)
        {
            var originalVertices = positionTextureVertexMesh.Vertices;

            if (originalVertices != null)
            {
                var originalVertexCount = originalVertices.Length;

                if (originalVertexCount > 0)
                {
                    sourcePositions = new Vector3[originalVertexCount];

                    for (int i = 0; i < originalVertexCount; i++)
                        sourcePositions[i] = originalVertices[i].Position;
                }
            }
        }
        else if (mesh is TriangleMesh<PositionTextureColorVertex> positionTextureColorVertexMesh)
        {
            var originalVertices = positionTextureColorVertexMesh.Vertices;

            if (originalVertices != null)
            {
                var originalVertexCount = originalVertices.Length;

                if (originalVertexCount > 0)
                {
                    sourcePositions = new Vector3[originalVertexCount];

                    for (int i = 0; i < originalVertexCount; i++)
                        sourcePositions[i] = originalVertices[i].Position;
                }
            }
        }
        else if (mesh is GeometryMesh geometryMesh)
        {
            // For this type and the next, whatever the Positions property returns is stored
            // directly, without the per-vertex copy loop.
            sourcePositions = geometryMesh.Positions;
        }
        else if (mesh is PositionsMesh positionsMesh)
        {
            sourcePositions = positionsMesh.Positions;
        }
        else
        {
            throw new InvalidOperationException("Unsupported mesh type: " + mesh.GetType().Name + ". Expected StandardMesh, GeometryMesh or PositionsMesh.");
        }

        return sourcePositions;
    }
}
