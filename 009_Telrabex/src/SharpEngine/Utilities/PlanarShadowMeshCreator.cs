/*
 * Builds a flat shadow mesh by transforming a mesh's vertex positions with a shadow matrix that
 * projects them onto a plane, and can clip the result to the plane's rectangle. The constructors
 * copy positions and triangle indices either from one mesh or from all meshes combined from a
 * group node, and UpdateMesh or UpdateGroupNode refreshes those copies after the source changes.
 * SetPlane must run before any Apply call, because it sets the projection plane and the four clip
 * planes. Each Apply call reuses the vertex array and ShadowMesh when the vertex count is
 * unchanged, then slices the mesh against the clip planes that cross it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities
{
    public class PlanarShadowMeshCreator
    {
        public GroupNode? OriginalGroupNode { get; private set; }
        public StandardMesh? OriginalMesh { get; private set; }

        /// <summary>
        /// When true, every shadow vertex gets the plane normal; when false, normals are recomputed
        /// from the projected triangles on each Apply call.
        /// </summary>
        public bool SimplifyNormalCalculation { get; set; } = true;
        /// <summary>
        /// Defaults to false, but both constructors set it to true.
        /// </summary>
        public bool ClipToPlane { get; set; }

        public StandardMesh? ShadowMesh { get; private set; }

        public Plane Plane
        {
            get { return _plane; }
        }


        private Vector3[]? _originalVertices; // only positions from OriginalMeshCopy
        private int[]? _originalIndices;

        private PositionNormalTextureVertex[]? _shadowVertices;
        /// <summary>
        /// Plane normal last written into the shadow vertices; Vector3.Zero forces the simplified
        /// path to rewrite the normals.
        /// </summary>
        private Vector3 _lastPlaneVertex = Vector3.Zero;
        /// <summary>
        /// Created once from the group node, then updated in place on later refreshes.
        /// </summary>
        private StandardMesh? _temporaryCombinedMesh;

        private Plane _plane;
        private Vector3 _planeWidthVector;
        /// <summary>
        /// Stays null until SetPlane runs, and ApplyShadowMatrix throws while it is null.
        /// </summary>
        private Plane[]? _clipPlanes;
        private Slicer? _slicer;



        public PlanarShadowMeshCreator(GroupNode originalGroupNode)
        {
            ArgumentNullException.ThrowIfNull(originalGroupNode);


            OriginalGroupNode = originalGroupNode;
            // Captures the group's geometry at construction, so Apply calls work as soon as a
            // plane is set.
            UpdateGroupNode();

            ClipToPlane = true;
        }

        public PlanarShadowMeshCreator(StandardMesh originalMesh)
        {
            ArgumentNullException.ThrowIfNull(originalMesh);


            OriginalMesh = originalMesh;
            PrepareMesh(originalMesh);

            ClipToPlane = true;
        }


        public void UpdateMesh()
        {
            if (OriginalMesh == null)
                throw new Exception("OriginalMesh is not set (this instance was created with OriginalGroupNode option)");

            PrepareMesh(OriginalMesh);
        }

        public void UpdateGroupNode()
        {
            if (OriginalGroupNode == null)
                throw new Exception("OriginalGroupNode is not set (this instance was created with OriginalMesh option)");

            // The first call combines the meshes; later calls update the existing combined mesh
            // rather than allocating a new one.
            if (_temporaryCombinedMesh == null)
                _temporaryCombinedMesh = MeshUtils.CombineAllMeshes(OriginalGroupNode);
            else
                MeshUtils.UpdateCombinedMeshes(_temporaryCombinedMesh, OriginalGroupNode);

            PrepareMesh(_temporaryCombinedMesh);
        }


        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void PrepareMesh(StandardMesh mesh)
        {
            // If either array is missing, both caches are cleared, and ApplyShadowMatrix then sets
            // ShadowMesh to null.
            if (mesh.Vertices == null || mesh.TriangleIndices == null)
            {
                _originalVertices = null;
                _originalIndices = null;
                return;
            }
            
            int vertexCount = mesh.Vertices.Length;
            
            // Reallocates only when the vertex count changed; otherwise the positions are
            // overwritten in place.
            if (_originalVertices == null || _originalVertices.Length != vertexCount)
                _originalVertices = new Vector3[vertexCount];

            for (var i = 0; i < vertexCount; i++)
                _originalVertices[i] = mesh.Vertices[i].Position;
            

            if (_originalIndices == null || _originalIndices.Length != mesh.TriangleIndices.Length)
                _originalIndices = new int[mesh.TriangleIndices.Length];
            
            // The indices are copied into the creator's own array, so later edits to the source
            // are not seen until the next update call.
            Array.Copy(mesh.TriangleIndices, _originalIndices, mesh.TriangleIndices.Length);
        }


        public void SetPlane(PlaneModelNode planeModelNode)
        {
            SetPlane(planeModelNode.GetCenterPosition(true, true), planeModelNode.Normal, planeModelNode.HeightDirection, planeModelNode.Size);
        }

        public void SetPlane(Vector3 planeCenterPosition, Vector3 planeNormal, Vector3 planeHeightVector, Vector2 planeSize)
        {
            const int ClipPlanesCount = 4;

            planeNormal = Vector3.Normalize(planeNormal);
            planeHeightVector = Vector3.Normalize(planeHeightVector);

            // The width vector is the cross product of the normalized inputs; it has unit length
            // only when the normal and height direction are perpendicular.
            _planeWidthVector = Vector3.Cross(planeNormal, planeHeightVector);


            _plane = CreatePlaneFromPointAndNormal(planeCenterPosition, planeNormal);

            if (_clipPlanes == null)
                _clipPlanes = new Plane[ClipPlanesCount];

            // Each clip plane passes through one edge of the rectangle, with its normal pointing
            // back toward the center. Example: with size X = 4, the first edge lies 2 units along
            // the width vector and its normal is the negated width vector.
            _clipPlanes[0] = CreatePlaneFromPointAndNormal(planeCenterPosition + (_planeWidthVector * planeSize.X * 0.5f), -_planeWidthVector);
            _clipPlanes[1] = CreatePlaneFromPointAndNormal(planeCenterPosition - (_planeWidthVector * planeSize.X * 0.5f),  _planeWidthVector);
            _clipPlanes[2] = CreatePlaneFromPointAndNormal(planeCenterPosition + (planeHeightVector * planeSize.Y * 0.5f), -planeHeightVector);
            _clipPlanes[3] = CreatePlaneFromPointAndNormal(planeCenterPosition - (planeHeightVector * planeSize.Y * 0.5f),  planeHeightVector);
        }

        private Plane CreatePlaneFromPointAndNormal(Vector3 pointOnPlane, Vector3 normalDirection)
        {
            // D is the negated dot product of normal and point, so dot(n, x) + D is zero on the
            // plane. Example: n = (0,1,0) and p = (0,2,0) give D = -2.
            var w = -((normalDirection.X * pointOnPlane.X) + (normalDirection.Y * pointOnPlane.Y) + (normalDirection.Z * pointOnPlane.Z));
            var plane = new Plane(normalDirection.X, normalDirection.Y, normalDirection.Z, w);
            return plane;
        }


        public void ApplyDirectionalLight(Vector3 directionalLightDirection)
        {
            directionalLightDirection = Vector3.Normalize(directionalLightDirection);

            var shadowMatrix = MathUtils.GetDirectionalLightShadowMatrix(in directionalLightDirection, in _plane);

            ApplyShadowMatrix(shadowMatrix);
        }

        public void ApplyPointLight(Vector3 pointLightPosition)
        {
            var shadowMatrix = MathUtils.GetPointLightShadowMatrix(in pointLightPosition, in _plane);

            ApplyShadowMatrix(shadowMatrix);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void ApplyShadowMatrix(Matrix4x4 shadowMatrix)
        {
            // Requires SetPlane to have been called, because that call fills the clip planes.
            if (_clipPlanes == null)
                throw new Exception("Before calling ApplyDirectionalLight or ApplyPointLight, PlanarShadowMeshClipper.AddShadowToMesh must be called once to set clipPlanes");

            // A source without vertices or indices produces no shadow mesh.
            if (_originalVertices == null)
            {
                ShadowMesh = null;
                return;
            }

            var planeNormal = _plane.Normal;

            var planeVertexCount = _originalVertices.Length;

            PositionNormalTextureVertex[] planeVertices;
            // A new array resets the remembered normal, so normals are written into the fresh
            // vertices.
            if (_shadowVertices != null && _shadowVertices.Length == planeVertexCount)
            {
                planeVertices = _shadowVertices;
            }
            else
            {
                planeVertices = new PositionNormalTextureVertex[planeVertexCount];

                _lastPlaneVertex = Vector3.Zero; // so it must be set - with this we force setting normals

                _shadowVertices = planeVertices;
            }


            var originalVertices = _originalVertices;

            // In the simplified mode, normals are written only when the plane normal changed since
            // the last write; otherwise only positions are updated.
            if (planeNormal != _lastPlaneVertex && SimplifyNormalCalculation) // quad is rendered with front side - set the same normal for every shadow mesh vertex
            {
                for (var i = 0; i < planeVertexCount; i++)
                {
                    var shadowPosition = Vector4.Transform(originalVertices[i], shadowMatrix); // a point light gives each vertex its own w
                    // Dividing by W turns the homogeneous transform result back into a 3D point.
                    planeVertices[i].Position = new Vector3(shadowPosition.X, shadowPosition.Y, shadowPosition.Z) / shadowPosition.W;
                    planeVertices[i].Normal = planeNormal;
                }

                _lastPlaneVertex = planeNormal;
            }
            else
            {
                for (var i = 0; i < planeVertexCount; i++)
                {
                    var shadowPosition = Vector4.Transform(originalVertices[i], shadowMatrix); // a point light gives each vertex its own w
                    planeVertices[i].Position = new Vector3(shadowPosition.X, shadowPosition.Y, shadowPosition.Z) / shadowPosition.W;
                }
            }


            // Without the simplification, normals come from the projected triangles and overwrite
            // whatever the vertices held.
            if (!SimplifyNormalCalculation && _originalIndices != null)
            {
                // calculate normals
                MeshUtils.CalculateNormals(planeVertices, _originalIndices);
            }

            // Created on first use; later calls overwrite the Vertices and TriangleIndices of
            // whatever mesh ShadowMesh holds.
            if (ShadowMesh == null)
                ShadowMesh = new StandardMesh(null);

            var currentMesh = ShadowMesh;

            currentMesh.Vertices = planeVertices;
            currentMesh.TriangleIndices = _originalIndices;
            // Runs after vertices and indices are replaced; the clipping loop below reads this
            // mesh's BoundingBox.
            currentMesh.UpdateMesh();

            if (ClipToPlane)
            {
                if (_slicer == null)
                    _slicer = new Slicer();

                // For each clip plane, a box that spans it is sliced, a box entirely behind it
                // discards the mesh, and a box in front leaves the mesh unchanged. If slicing
                // returns null, the loop stops and keeps the last mesh.
                for (var i = 0; i < 4; i++)
                {
                    // This is the bounding box of the current, possibly already sliced, mesh, so
                    // each plane is tested against the result of the previous cuts.
                    var boundingBox = currentMesh.BoundingBox;
                    var planeIntersection = MathUtils.GetPlaneIntersection(in _clipPlanes[i], in boundingBox);

                    if (planeIntersection == MathUtils.PlaneIntersectionType.Spanning)
                    {
                        _slicer.Plane = _clipPlanes[i];

                        var clipedMesh = _slicer.SliceMesh(currentMesh, null);
                        if (clipedMesh == null)
                            break;

                        currentMesh = clipedMesh;
                    }
                    else if (planeIntersection == MathUtils.PlaneIntersectionType.Back)
                    {
                        currentMesh = null; // everything will be clipped
                        break;
                    }
                }
                // ShadowMesh becomes the sliced mesh or null; when ClipToPlane is false it stays
                // the unclipped projected mesh.
                ShadowMesh = currentMesh;
            }
        }
    }
}
