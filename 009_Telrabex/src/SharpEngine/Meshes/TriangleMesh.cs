using System;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;


namespace Telrabex.SharpEngine.Meshes
{
    /// <summary>
    /// TriangleMesh used to visualize a geometry defined with triangles
    /// </summary>
    public class TriangleMesh<T> : Mesh, IRayHitTestedObject, ITriangularMesh, ITriangleIndicesMesh, Common.IOctreeMesh
        where T : unmanaged
    {
        /// <summary>
        /// Used as the log area for warnings written by this class.
        /// </summary>
        private static readonly string LogArea = typeof(TriangleMesh<T>).FullName!;

        private T[]? _vertices;
        private int[]? _triangleIndices;
        private MeshOctree? _octree;
        private OctreeHitHelper? _octreeHitHelper;

        /// <summary>
        /// Gets or sets an array of vertex points that define the positions of the geometry vertices
        /// </summary>
        public T[]? Vertices
        {
            get { return _vertices; }
            set
            {
                // This is reference equality. Assigning the same array after editing its contents
                // does nothing; call RecreateVertexBuffer to upload the changes.
                if (value == _vertices)
                    return;

                SetVertices(value, updateVertexBuffer: true, updateBoundingBox: true, notifyMeshChange: true);
            }
        }

        /// <summary>
        /// Gets or sets an int array of indices that define the indices of the vertices that form the triangles of the mesh geometry.
        /// </summary>
        public int[]? TriangleIndices
        {
            get { return _triangleIndices; }
            set
            {
                // This is reference equality. Assigning the same array after editing its contents
                // does nothing; call RecreateIndexBuffer to upload the changes.
                if (value == _triangleIndices)
                    return;

                SetTriangleIndices(value, updateIndexBuffer: true, notifyMeshChange: true);
            }
        }

        /// <summary>
        /// Read-only property that returns the number of triangles.
        /// This is a calculated value that depends on TriangleIndices.
        /// </summary>
        public int TrianglesCount
        {
            get
            {
                if (TriangleIndices != null)
                    return TriangleIndices.Length / 3;

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets Octree that can be used by HitTest method.
        /// An octree is automatically created in HitTest method when the mesh has at least HitTestOptions.MeshPositionsCountForOctreeGeneration positions.
        /// </summary>
        public MeshOctree? Octree
        {
            get { return _octree; }
            set
            {
                _octree = value;
                // The helper belongs to the previous octree, so it must be dropped whenever the
                // octree changes.
                _octreeHitHelper = null;
            }
        }


        /// <summary>
        /// Constructor (to create default empty mesh)
        /// </summary>
        /// <param name="name">name</param>
        public TriangleMesh(string? name = null)
            : base(name)
        {
            // Every mesh of this class is drawn as a triangle list, with three indices per
            // triangle.
            this.PrimitiveTopology = PrimitiveTopology.TriangleList;
        }


        /// <summary>
        /// Constructor that defines vertices and triangle indices.
        /// BoundingBox of the Mesh is set from the passed vertices.
        /// </summary>
        /// <param name="vertices">array of vertex points that define the positions of the geometry vertices</param>
        /// <param name="triangleIndices">int array of indices that define the indices of the vertices that form the triangles of the mesh geometry</param>
        /// <param name="name">name</param>
        /// <exception cref="System.ArgumentNullException">vertices cannot be null</exception>
        public TriangleMesh(T[] vertices, int[]? triangleIndices, string? name = null)
            : this(name)
        {
            // This check is kept because callers with nullable analysis turned off can still pass
            // null.
            if (vertices == null)
                throw new ArgumentNullException("vertices");

            _vertices = vertices;
            _triangleIndices = triangleIndices;

            // The constructors only store data and counts. GPU buffers are created when a scene
            // initializes the mesh.
            VertexCount = (uint)vertices.Length;

            this.AvailableDataChannels |= MeshDataChannelTypes.VertexData | CheckAndSetDataChannels(vertices);

            if (triangleIndices != null)
            {
                this.AvailableDataChannels |= MeshDataChannelTypes.TriangleIndices;
                IndexCount = (uint)triangleIndices.Length;
            }

            // This computes the box from the runtime array type. An unsupported T makes the
            // constructor throw ArgumentException.
            UpdateBoundingBox(vertices);
        }

        /// <summary>
        /// Constructor that defines vertices and triangle indices.
        /// BoundingBox of the Mesh is set from the passed vertices.
        /// </summary>
        /// <param name="vertices">array of vertex points that define the positions of the geometry vertices</param>
        /// <param name="triangleIndices">int array of indices that define the indices of the vertices that form the triangles of the mesh geometry</param>
        /// <param name="boundingBox">bounding box of the passed mesh. This can be specified for performance reasons (to manually set mesh bounding box and thus skip calculation of the bounding box). If passed BoundingBox is Undefined, then the bounding box is calculated from the mesh.</param>
        /// <param name="name">name</param>
        /// <exception cref="System.ArgumentNullException">vertices cannot be null</exception>
        public TriangleMesh(T[] vertices, int[]? triangleIndices, BoundingBox boundingBox, string? name = null)
            : this(name)
        {
            if (vertices == null)
                throw new ArgumentNullException("vertices");

            _vertices = vertices;
            _triangleIndices = triangleIndices;

            VertexCount = (uint)vertices.Length;

            this.AvailableDataChannels |= MeshDataChannelTypes.VertexData | CheckAndSetDataChannels(vertices);

            if (triangleIndices != null)
            {
                this.AvailableDataChannels |= MeshDataChannelTypes.TriangleIndices;
                IndexCount = (uint)triangleIndices.Length;
            }

            // An explicit box is used as given and is not checked against the vertices.
            if (boundingBox.IsUndefined)
                UpdateBoundingBox(vertices);
            else
                this.BoundingBox = boundingBox;
        }


        /// <summary>
        /// Get triangle positions from Vertices using the triangle at specified index.
        /// This method can be used to receive positions of a triangle at HitTest results - e.g. HitResult.TriangleIndex holds an index of the triangle where hit occurres
        /// </summary>
        /// <param name="triangleIndex">index of the triangle</param>
        /// <param name="p1">return the position of the first triangle point</param>
        /// <param name="p2">return the position of the second triangle point</param>
        /// <param name="p3">return the position of the third triangle point</param>
        /// <exception cref="System.ArgumentOutOfRangeException">thrown when trying to get a triangleIndex that is outside TriangleIndices array</exception>
        /// <exception cref="System.InvalidOperationException">Cannot call GetTrianglePositions because TriangleIndices and / or Vertices are not yet defined.</exception>
        public void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            if (TriangleIndices == null || Vertices == null)
                throw new InvalidOperationException("Cannot call GetTrianglePositions because TriangleIndices and / or Vertices are not yet defined.");

            // For example, triangleIndex 2 reads indices 6, 7 and 8, so TriangleIndices must have
            // at least 9 entries. A negative triangleIndex gives a negative p and is rejected.
            int p = triangleIndex * 3;
            if ((p < 0) || (p + 2 >= TriangleIndices.Length))
                throw new ArgumentOutOfRangeException("triangleIndex", "triangleIndex is out of range (note that this is not an index of an individual triangle index but triangle index and must be smaller than TrianglesCount");

            int vertexIndex1 = TriangleIndices[p];
            int vertexIndex2 = TriangleIndices[p + 1];
            int vertexIndex3 = TriangleIndices[p + 2];

            MeshUtils.GetTriangleFromVertexBuffer(Vertices, vertexIndex1, vertexIndex2, vertexIndex3, out p1, out p2, out p3);
        }

        /// <summary>
        /// Method finds min / max x, y and z values from all passed positions and set those values to the BoundingBox.
        /// This is important if the Vertices array has changed. In that case UpdateBoundingBox() must be called.
        /// </summary>
        public virtual void UpdateBoundingBox()
        {
            UpdateBoundingBox(Vertices);
        }

        /// <summary>
        /// Set the vertices and the bounding box.
        /// This method can be used to set the vertices with defining the boundingBox to skip the calculation of the bounding box.
        /// This can significantly improve performance if we already know the bounding box.
        /// </summary>
        /// <param name="vertices">vertices array</param>
        /// <param name="boundingBox">bounding box for the new vertices</param>
        public void SetVertices(T[]? vertices, BoundingBox boundingBox)
        {
            // updateBoundingBox is false, so the box is not computed before it is overwritten with
            // the given one.
            SetVertices(vertices, updateVertexBuffer: true, updateBoundingBox: false, notifyMeshChange: true);
            BoundingBox = boundingBox;
        }


        /// <summary>
        /// Set Vertices with specifying update parameters.
        /// </summary>
        /// <param name="newVertices">vertices array</param>
        /// <param name="updateVertexBuffer">true to directly recreate vertex buffer</param>
        /// <param name="updateBoundingBox">true to update bounding box</param>
        /// <param name="notifyMeshChange">true to notify that the mesh was changed</param>
        protected void SetVertices(T[]? newVertices, bool updateVertexBuffer, bool updateBoundingBox, bool notifyMeshChange)
        {
            // The field is assigned first because CheckAndSetDataChannels, RecreateVertexBuffer
            // and UpdateBoundingBox all read the current vertices.
            _vertices = newVertices;

            // A null array gives a VertexCount of 0.
            this.VertexCount = (uint)(newVertices != null ? newVertices.Length : 0);

            if (newVertices == null)
            {
                SetVertexBuffer(null, 0);
                // A null array removes every vertex-derived channel, so consumers do not ask for
                // data that no longer exists.
                this.AvailableDataChannels &= ~(MeshDataChannelTypes.VertexData | MeshDataChannelTypes.Positions | MeshDataChannelTypes.Normals | MeshDataChannelTypes.TextureCoordinates | MeshDataChannelTypes.VertexColors);
            }
            else
            {
                // The flags are only added here. Because T is fixed for an instance, each call
                // adds the same set.
                this.AvailableDataChannels |= MeshDataChannelTypes.VertexData | CheckAndSetDataChannels(_vertices);

                // Recreate Vertex buffer to contain the new vertices array
                if (updateVertexBuffer && this.Scene != null && this.Scene.GpuDevice != null)
                    RecreateVertexBuffer(this.Scene.GpuDevice);
            }


            if (updateBoundingBox)
                UpdateBoundingBox();

            if (notifyMeshChange)
                NotifyMeshChange();
        }

        /// <summary>
        /// Set Triangle Indices with specifying update parameters.
        /// </summary>
        /// <param name="newTriangleIndices">indices of the vertices that form the triangles of the mesh geometry</param>
        /// <param name="updateIndexBuffer">true to directly recreate index buffer</param>
        /// <param name="notifyMeshChange">true to notify that the mesh was changed</param>
        protected void SetTriangleIndices(int[]? newTriangleIndices, bool updateIndexBuffer, bool notifyMeshChange)
        {
            _triangleIndices = newTriangleIndices;

            // A null array gives an IndexCount of 0.
            this.IndexCount = (uint)(newTriangleIndices != null ? newTriangleIndices.Length : 0);

            if (newTriangleIndices == null)
            {
                // Clearing the channel and the buffer together keeps the index data and its GPU
                // buffer consistent.
                this.AvailableDataChannels &= ~MeshDataChannelTypes.TriangleIndices;
                SetIndexBuffer(null, 0);
            }
            else
            {
                this.AvailableDataChannels |= MeshDataChannelTypes.TriangleIndices;

                // Recreate Index buffer to contain the new triangle indices array
                if (updateIndexBuffer && this.Scene != null && this.Scene.GpuDevice != null)
                    RecreateIndexBuffer(this.Scene.GpuDevice);
            }


            if (notifyMeshChange)
                NotifyMeshChange();
        }

        /// <summary>
        /// Set a custom vertex buffer when we want to use a pooled GpuBuffer from VulkanDevice's GpuBufferPool.
        /// </summary>
        /// <param name="vertices">vertices array used to initialize Mesh.Vertices property; can be null if it is not needed by the application</param>
        /// <param name="customVertexBuffer">GpuBuffer that holds vertex buffer data</param>
        /// <param name="customVertexBufferDescription">VertexBufferDescription</param>
        public void SetCustomVertexBuffer(T[] vertices, GpuBuffer customVertexBuffer, VertexBufferDescription? customVertexBufferDescription = null)
        {
            // updateVertexBuffer is false so that no automatic buffer is created only to be
            // replaced by the custom one.
            SetVertices(vertices, updateVertexBuffer: false, updateBoundingBox: true, notifyMeshChange: true);
            SetCustomVertexBuffer(customVertexBuffer, customVertexBufferDescription);
        }

        /// <summary>
        /// Set custom vertex buffer (for example when we want to use a pooled GpuBuffer from VulkanDevice.GetPooledGpuBuffer method)
        /// </summary>
        /// <param name="vertices">vertices array used to initialize Mesh.Vertices property; can be null if it is not needed by the application</param>
        /// <param name="customVertexBuffer">GpuBuffer that holds vertex buffer data</param>
        /// <param name="boundingBox">bounding box of the passed mesh. This can be specified for performance reasons (to manually set mesh bounding box and thus skip calculation of the bounding box). If passed BoundingBox is Undefined, then the bounding box is calculated from the mesh.</param>
        /// <param name="customVertexBufferDescription">VertexBufferDescription</param>
        public void SetCustomVertexBuffer(T[] vertices, GpuBuffer customVertexBuffer, BoundingBox boundingBox, VertexBufferDescription? customVertexBufferDescription = null)
        {
            // The bounding box is not computed because the given box is assigned afterwards.
            SetVertices(vertices, updateVertexBuffer: false, updateBoundingBox: false, notifyMeshChange: true);
            SetCustomVertexBuffer(customVertexBuffer, customVertexBufferDescription);
            BoundingBox = boundingBox;
        }

        /// <summary>
        /// Set custom index buffer (for example when we want to use a pooled GpuBuffer from VulkanDevice.GetPooledGpuBuffer method)
        /// </summary>
        /// <param name="newTriangleIndices">array of vertices which construct trianglems; can be null if they are not needed because we will work directly with index buffer</param>
        /// <param name="customIndexBuffer">GpuBuffer that holds vertex buffer data</param>
        /// <param name="boundingBox">bounding box of the mesh's vertices</param>
        /// <param name="indexOffset">indexOffset used as index buffer's offset value when binding vertex buffer to command buffer</param>
        /// <param name="customIndexCount">indexCount used as index buffer's included value when binding vertex buffer to command buffer</param>
        /// <param name="indexBufferType">Specifies IndexType</param>
        public void SetCustomIndexBuffer(int[] newTriangleIndices, GpuBuffer customIndexBuffer, BoundingBox boundingBox, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
        {
            // updateIndexBuffer is false because the custom buffer provides the GPU indices.
            SetTriangleIndices(newTriangleIndices, updateIndexBuffer: false, notifyMeshChange: true);
            SetCustomIndexBuffer(customIndexBuffer, indexOffset, customIndexCount, indexBufferType);
            BoundingBox = boundingBox;
        }

        /// <summary>
        /// Set custom index buffer without specifying content - it is used only when tricngle indices are needed by custom shader
        /// </summary>
        /// <param name="newTriangleIndices">array of vertices which construct trianglems; can be null if they are not needed because we will work directly with index buffer</param>
        /// <param name="customIndexBuffer">GpuBuffer that holds vertex buffer data</param>
        /// <param name="indexOffset">indexOffset used as index buffer's offset value when binding vertex buffer to command buffer</param>
        /// <param name="customIndexCount">indexCount used as index buffer's included value when binding vertex buffer to command buffer</param>
        /// <param name="indexBufferType">Specifies IndexType</param>
        public void SetCustomIndexBuffer(int[] newTriangleIndices, GpuBuffer customIndexBuffer, int indexOffset = 0, int customIndexCount = -1, IndexType indexBufferType = IndexType.Uint32)
        {
            SetTriangleIndices(newTriangleIndices, updateIndexBuffer: false, notifyMeshChange: true);
            SetCustomIndexBuffer(customIndexBuffer, indexOffset, customIndexCount, indexBufferType);
        }


        /// <summary>
        /// The parameter is an object so that the runtime array type can be matched regardless of
        /// T. Null sets Undefined. An array of any type not listed throws ArgumentException.
        /// </summary>
        private void UpdateBoundingBox(object? vertices)
        {
            if (vertices == null)
            {
                this.BoundingBox = BoundingBox.Undefined;
                return;
            }

            var pncVertices = vertices as PositionNormalTextureVertex[];
            if (pncVertices != null)
            {
                this.BoundingBox = PositionNormalTextureVertex.CalculateBoundingBox(pncVertices);
                return;
            }

            var pcVertices = vertices as PositionColorVertex[];
            if (pcVertices != null)
            {
                this.BoundingBox = PositionColorVertex.CalculateBoundingBox(pcVertices);
                return;
            }

            var ptcVertices = vertices as PositionTextureColorVertex[];
            if (ptcVertices != null)
            {
                this.BoundingBox = PositionTextureColorVertex.CalculateBoundingBox(ptcVertices);
                return;
            }

            var ptVertices = vertices as PositionTextureVertex[];
            if (ptVertices != null)
            {
                this.BoundingBox = PositionTextureVertex.CalculateBoundingBox(ptVertices);
                return;
            }

            var ptc3DVertices = vertices as PositionTexture3DVertex[];
            if (ptc3DVertices != null)
            {
                this.BoundingBox = PositionTexture3DVertex.CalculateBoundingBox(ptc3DVertices);
                return;
            }

            var points = vertices as Vector3[];
            if (points != null)
            {
                this.BoundingBox = BoundingBox.FromPoints(points);
                return;
            }

            throw new ArgumentException("Cannot calculate BoundingBox because of unsupported verticesArray type");
        }


        /// <summary>
        /// Gets the domain-specific data of a mesh. The data is defined with ChannelType which represents the type of data that you want to get.
        /// </summary>
        /// <param name="channelType">The type of data channel that you want to return</param>
        /// <returns>
        /// The requested data or <c>null</c> when the channel is not present in the mesh.
        /// </returns>
        public override object? GetDataChannel(MeshDataChannelTypes channelType)
        {
            if (channelType == MeshDataChannelTypes.TriangleIndices)
                return TriangleIndices;
            else if (channelType == MeshDataChannelTypes.Positions)
                return GetPositions();
            else if (channelType == MeshDataChannelTypes.Normals)
                return GetNormals();
            else if (channelType == MeshDataChannelTypes.TextureCoordinates)
                return GetTextureCoordinates();
            else if (channelType == MeshDataChannelTypes.VertexData)
                return Vertices;
            else
                return base.GetDataChannel(channelType);
        }

        /// <summary>
        /// Get positions from the generic vertices array - depending on the concrete type of the vertices.
        /// </summary>
        /// <returns>position or null if called on non-supported vertex type</returns>
        public Vector3[]? GetPositions()
        {
            // A Vector3 array is returned as the same array, so writes to it change Vertices. All
            // other types return a new copy on each call.
            if (this.Vertices is Vector3[] pVertices)
                return pVertices;

            var pncVertices = this.Vertices as PositionNormalTextureVertex[];
            if (pncVertices != null)
            {
                int pointsCount = pncVertices.Length;
                var points = new Vector3[pointsCount];

                for (int i = 0; i < pointsCount; i++)
                {
                    points[i] = pncVertices[i].Position;
                }

                return points;
            }

            var pcVertices = this.Vertices as PositionColorVertex[];
            if (pcVertices != null)
            {
                int pointsCount = pcVertices.Length;
                var points = new Vector3[pointsCount];

                for (int i = 0; i < pointsCount; i++)
                {
                    points[i] = pcVertices[i].Position;
                }

                return points;
            }

            var ptcVertices = this.Vertices as PositionTextureColorVertex[];
            if (ptcVertices != null)
            {
                int pointsCount = ptcVertices.Length;
                var points = new Vector3[pointsCount];

                for (int i = 0; i < pointsCount; i++)
                {
                    points[i] = ptcVertices[i].Position;
                }

                return points;
            }

            var ptVertices = this.Vertices as PositionTextureVertex[];
            if (ptVertices != null)
            {
                int pointsCount = ptVertices.Length;
                var points = new Vector3[pointsCount];

                for (int i = 0; i < pointsCount; i++)
                {
                    points[i] = ptVertices[i].Position;
                }

                return points;
            }


            // Other supported vertex types should return position here

            return null;
        }

        /// <summary>
        /// Get normals from the generic vertices array - depending on the concrete type of the vertices.
        /// </summary>
        /// <returns>normals or null if called on non-supporting vertex type</returns>
        public Vector3[]? GetNormals()
        {
            // Only PositionNormalTextureVertex carries normals; every other type returns null.
            var pncVertices = this.Vertices as PositionNormalTextureVertex[];
            if (pncVertices != null)
            {
                int normalsCount = pncVertices.Length;
                var normals = new Vector3[normalsCount];

                for (int i = 0; i < normalsCount; i++)
                {
                    normals[i] = pncVertices[i].Normal;
                }

                return normals;
            }

            // Other supported vertex types should return normals here

            return null;
        }

        /// <summary>
        /// Get texture coordinates from the generic vertices array - depending on the concrete type of the vertices.
        /// </summary>
        /// <returns>texture coordinates or null if called on non-supporting vertex type</returns>
        public Vector2[]? GetTextureCoordinates()
        {
            // PositionTexture3DVertex is not handled here and returns null.
            var pncVertices = this.Vertices as PositionNormalTextureVertex[];
            if (pncVertices != null)
            {
                int textureCoordinatesCount = pncVertices.Length;
                var textureCoordinates = new Vector2[textureCoordinatesCount];

                for (int i = 0; i < textureCoordinatesCount; i++)
                {
                    textureCoordinates[i] = pncVertices[i].TextureCoordinate;
                }

                return textureCoordinates;
            }

            var ptcVertices = this.Vertices as PositionTextureColorVertex[];
            if (ptcVertices != null)
            {
                int textureCoordinatesCount = ptcVertices.Length;
                var textureCoordinates = new Vector2[textureCoordinatesCount];

                for (int i = 0; i < textureCoordinatesCount; i++)
                {
                    textureCoordinates[i] = ptcVertices[i].TextureCoordinate;
                }

                return textureCoordinates;
            }

            var ptVertices = this.Vertices as PositionTextureVertex[];
            if (ptVertices != null)
            {
                int textureCoordinatesCount = ptVertices.Length;
                var textureCoordinates = new Vector2[textureCoordinatesCount];

                for (int i = 0; i < textureCoordinatesCount; i++)
                {
                    textureCoordinates[i] = ptVertices[i].TextureCoordinate;
                }

                return textureCoordinates;
            }


            // Other supported vertex types should return texture coordinates here

            return null;
        }




        /// <summary>
        /// CreateGpuBuffersAsync method can be used to generate octree (in background Task) and create vertex buffer on GPU directly and after the scene is initialized set it to the mesh
        /// In this way the GPU buffers are created and initialized so they can be used immediately in Scene.FinishInitialization method (so the first scne render is faster)
        /// </summary>
        /// <param name="updateBoundingBox">When true, the mesh's bounding box is recalculated; otherwise, the previously calculated value is reused. If the bounding box has already been calculated, this value is ignored.</param>
        /// <param name="updateOctTree">When true, the mesh's octree is recalculated; otherwise, the previously calculated value is reused.</param>
        /// <returns>Task</returns>
        public async System.Threading.Tasks.Task CreateGpuBuffersAsync(bool updateBoundingBox = true, bool updateOctTree = true)
        {
            if (Scene == null)
                throw new InvalidOperationException("Cannot call CreateGpuBuffersAsync without passing a Scene as a parameter because this Mesh was not yet initialized.");

            // The scene-taking overload also checks that the device exists and that no custom
            // buffers are set.
            await CreateGpuBuffersAsync(Scene, updateBoundingBox, updateOctTree);
        }

        /// <summary>
        /// CreateGpuBuffersAsync can be used to generate Vertex buffer on GPU directly and set it to the mesh.
        /// In this way the GPU buffers are created and initialized so they can be used immediately in OnInitializeSceneResources method (so the first scene render is faster)
        /// </summary>
        /// <param name="gpuDevice">Current VulkanDevice object</param>
        /// <returns>Task</returns>
        public Task CreateGpuBuffersAsync(VulkanDevice gpuDevice)
        {
            // Vertices are required here; without TriangleIndices no index buffer is created (as in RecreateIndexBuffer).
            if (Vertices == null)
                throw new Exception("Vertices is null");


            // The vertex and index buffers are created concurrently.
            var resultVertexBufferTask   = gpuDevice.CreateBufferAsync(Vertices, BufferUsageFlags.VertexBuffer, canUseDeviceLocalHostVisibleMemory: true);
            var resultIndexBufferTask    = TriangleIndices != null && TriangleIndices.Length > 0
                                               ? gpuDevice.CreateBufferAsync(TriangleIndices, BufferUsageFlags.IndexBuffer,  canUseDeviceLocalHostVisibleMemory: true)
                                               : Task.FromResult<GpuBuffer>(null!);

            // The continuation runs even when a buffer task fails. In that case, reading Result
            // throws and the returned Task ends faulted.
            var resultBuffersTask = System.Threading.Tasks.Task.Run(() => System.Threading.Tasks.Task.WaitAll(resultVertexBufferTask, resultIndexBufferTask));

            // At the end of the Task assign return value to _vertexBuffer and _indexBuffer
            return resultBuffersTask.ContinueWith((t) =>
            {
                // This runs on a thread pool thread after both creation tasks have finished.
                SetVertexBuffer(resultVertexBufferTask.Result, Vertices.Length);
                SetIndexBuffer(resultIndexBufferTask.Result, TriangleIndices?.Length ?? 0);
            });
        }

        /// <summary>
        /// CreateGpuBuffersAsync method can be used to generate octree (in background Task) and create vertex buffer on GPU directly and after the scene is initialized set it to the mesh
        /// In this way the GPU buffers are created and initialized so they can be used immediately in Scene.FinishInitialization method (so the first scne render is faster)
        /// </summary>
        /// <param name="scene">Current scene instance</param>
        /// <param name="updateBoundingBox">When true, the mesh's bounding box is recalculated; otherwise, the previously calculated value is reused. If the bounding box has already been calculated, this value is ignored.</param>
        /// <param name="updateOctTree">When true, the mesh's octree is recalculated; otherwise, the previously calculated value is reused.</param>
        /// <returns>Task</returns>
        public async Task CreateGpuBuffersAsync(Scene scene, bool updateBoundingBox = true, bool updateOctTree = true)
        {
            // A mesh that is not yet initialized accepts any scene that has a GpuDevice. An
            // initialized mesh accepts only the Scene it was initialized with.
            if (Scene == null)
            {
                if (scene.GpuDevice == null)
                    throw new ArgumentException("Error calling CreateGpuBuffersAsync because the GpuDevice in the passed Scene object is null.");
            }
            else if (scene != Scene)
            {
                throw new ArgumentException("The passed scene object is different that the Scene that was used to initialized this Mesh");
            }

            // Prevent recreation of user defined vertex or index buffer
            if (IsCustomVertexBuffer || IsCustomIndexBuffer)
                throw new Exception("Cannot call CreateGpuBuffersAsync because this mesh is using a custom vertex and/or index buffer");

            var gpuDevice = scene.GpuDevice;
            if (gpuDevice == null)
                throw new Exception("GpuDevice is null");
            
            // Both GPU buffers exist before the bounding box and octree phase starts.
            await CreateGpuBuffersAsync(gpuDevice);

            // The flag is cleared in finally, so an exception during bounding box or octree
            // generation cannot leave OnInitializeSceneResources permanently skipping resource
            // recreation.
            IsCreatingGpuBuffersAsync = true;

            try
            {
                // start Task on background thread that will update BoundingBox and Octree for the mesh


                bool generateBoundingBox = updateBoundingBox          && BoundingBox.IsUndefined;               // if bounding box is already generated, then do not regenerate it
                bool generateOctree      = updateOctTree
                                           && scene.DefaultHitTestOptions.GenerateOctreeOnMeshInitialization   // this option must be set to create Octree
                                           && Vertices != null                                                 // if no vertices, then there is no need for octree
                                           && Vertices.Length >= scene.DefaultHitTestOptions.MeshPositionsCountForOctreeGeneration; // less vertices than MeshPositionsCountForOctreeGeneration do not need Octree


                // Note that this method is then called in Task.Run (because we want to create the octree in background).
                void UpdateBoundingBoxAndOctreeLocal()
                {
                    if (generateBoundingBox)
                        UpdateBoundingBox(Vertices);

                    if (generateOctree)
                        GenerateOctree(scene.DefaultHitTestOptions);
                }


                // only check if assigned to the mesh once specified number of vertices are used
                // this is needed when a lot of smaller meshes are used (like in the cube with smaller cubes) or also in the torus with small triangles
                if (generateBoundingBox || generateOctree)
                {
                    // Small meshes are processed inline because starting a task would cost more
                    // than the work itself. The threshold comes from EngineRuntimeOptions.
                    bool callOnBackground = Vertices != null && Vertices.Length >= EngineRuntimeOptions.VerticesCountToGenerateBoundingBoxAndOctTreeOnBackgroundThread;
                    if (callOnBackground)
                    {
                        // Awaiting the task means this method completes only after the bounding
                        // box and octree are ready.
                        await System.Threading.Tasks.Task.Run(new Action(UpdateBoundingBoxAndOctreeLocal));
                    }
                    else
                    {
                        // Vertices count is less than minimum enough to calculate Bounding box and octree on background thread

                        if (generateBoundingBox)
                            UpdateBoundingBox(Vertices);

                        if (generateOctree)
                            GenerateOctree(scene.DefaultHitTestOptions);
                    }
                }
            }
            finally
            {
                IsCreatingGpuBuffersAsync = false;
            }
        }


        /// <summary>
        /// Types not listed, including PositionTexture3DVertex, add only the VertexData channel.
        /// </summary>
        private MeshDataChannelTypes CheckAndSetDataChannels<TVertex>(TVertex[]? vertices)
        {
            if (vertices is Vector3[])
                return MeshDataChannelTypes.Positions;
            else if (vertices is PositionNormalTextureVertex[])
                return MeshDataChannelTypes.Positions | MeshDataChannelTypes.Normals | MeshDataChannelTypes.TextureCoordinates;
            else if (vertices is PositionColorVertex[])
                return MeshDataChannelTypes.Positions | MeshDataChannelTypes.VertexColors;
            else if (vertices is PositionTextureColorVertex[])
                return MeshDataChannelTypes.Positions | MeshDataChannelTypes.TextureCoordinates | MeshDataChannelTypes.VertexColors;
            else if (vertices is PositionTextureVertex[])
                return MeshDataChannelTypes.Positions | MeshDataChannelTypes.TextureCoordinates;

            return MeshDataChannelTypes.None;
        }

        /// <summary>
        /// Recreates the vertex and index buffers (and the octree if it was used before) when the mesh is updated.
        /// </summary>
        protected override void OnUpdateMesh(bool updateBoundingBox)
        {
            // Get maxNodeLevel and childBoundingBoxRatio from current octree
            int maxNodeLevel;
            float expandChildBoundingBoxes;

            // The octree settings are read before the buffers are rebuilt, because
            // RecreateVertexBuffer and RecreateIndexBuffer set Octree to null. A maxNodeLevel of 0
            // means there was no octree, so none is rebuilt below.
            var existingOctree = this.Octree;
            if (existingOctree != null)
            {
                maxNodeLevel = existingOctree.MaxNodeLevel;
                expandChildBoundingBoxes = existingOctree.ExpandChildBoundingBoxes;
            }
            else
            {
                maxNodeLevel = 0;
                expandChildBoundingBoxes = 0;
            }


            // The old GPU buffers are released before new ones are created, so both do not exist
            // at once.
            DisposeVertexBuffer();
            DisposeIndexBuffer();

            RecreateResources(updateBoundingBox);

            if (maxNodeLevel > 0)
                Octree = CreateOctree(maxNodeLevel, expandChildBoundingBoxes);

            // This validation runs only when mesh validation is active, the mesh has a scene, and
            // validation is requested after mesh updates.
            if (EngineRuntimeOptions.IsMeshValidationActive && this.Scene != null && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterMeshUpdate))
                this.Scene.sceneContext.Validate("After Update and RecreateMesh");


            // The base update runs after the buffers and octree are rebuilt.
            base.OnUpdateMesh(updateBoundingBox);
        }

        /// <summary>
        /// Called by OnInitializeSceneResources when this mesh is added to the scene (calculate bounding box, create buffers on GPU, ...)
        /// </summary>
        private void RecreateResources(bool updateBoundingBox)
        {
            // Without a scene device, no GPU buffers are created. They are created later when the
            // scene initializes this mesh.
            var gpuDevice = this.Scene?.GpuDevice;

            if (gpuDevice != null)
            {
                RecreateVertexBuffer(gpuDevice);
                RecreateIndexBuffer(gpuDevice);
            }


            // The bounding box must be current before GenerateOctree runs, because CreateOctree
            // builds the octree inside this.BoundingBox. An undefined box is always recalculated,
            // even when updateBoundingBox is false.
            if (updateBoundingBox || BoundingBox.IsUndefined)
                UpdateBoundingBox(Vertices);


            // GenerateOctree still applies its own vertex count threshold and skips meshes that
            // already have an octree.
            if (this.Scene != null && this.Scene.DefaultHitTestOptions.GenerateOctreeOnMeshInitialization)
                GenerateOctree(this.Scene.DefaultHitTestOptions);
        }

        /// <summary>
        /// RecreateVertexBuffer method recreated the VertexBufferArray from the current Vertices data.
        /// This method must be called manually when Vertices data is changed because the VertexBufferArray does no track the changes in Vertices data.
        /// </summary>
        /// <param name="updateBoundingBox">Specifies whether the BoundingBox also needs to be updated</param>
        public void RecreateVertexBuffer(bool updateBoundingBox)
        {
            // These public overloads require an initialized scene, unlike the setters, which defer
            // buffer creation.
            if (this.Scene == null || this.Scene.GpuDevice == null)
                throw new InvalidOperationException("Cannot call RecreateVertexBuffer before the mesh and its Scene are initialized (Scene.GpuDevice is still null).");
            
            RecreateVertexBuffer(this.Scene.GpuDevice);

            if (updateBoundingBox)
                UpdateBoundingBox(Vertices);

            // Notifying after the upload lets listeners see the new buffer.
            NotifyMeshChange();
        }

        /// <summary>
        /// RecreateVertexBuffer method recreated the VertexBufferArray from the current Vertices data.
        /// This method must be called manually when Vertices data is changed because the VertexBufferArray does no track the changes in Vertices data.
        /// </summary>
        /// <param name="newBoundingBox">new bounding box as a new value for Mesh.BoundingBox property</param>
        public void RecreateVertexBuffer(BoundingBox newBoundingBox)
        {
            if (this.Scene == null || this.Scene.GpuDevice == null)
                throw new InvalidOperationException("Cannot call RecreateVertexBuffer before the mesh and its Scene are initialized (Scene.GpuDevice is still null).");

            RecreateVertexBuffer(this.Scene.GpuDevice);
            // The given box is assigned without recalculation, after the buffer is rebuilt.
            BoundingBox = newBoundingBox;

            NotifyMeshChange();
        }

        /// <summary>
        /// RecreateIndexBuffer method recreated the IndexBufferArray from the current TriangleIndices data.
        /// This method must be called manually when TriangleIndices data is changed because the IndexBufferArray does no track the changes in TriangleIndices data.
        /// </summary>
        public void RecreateIndexBuffer()
        {
            if (this.Scene == null || this.Scene.GpuDevice == null)
                throw new InvalidOperationException("Cannot call RecreateIndexBuffer before the mesh and its Scene are initialized (Scene.GpuDevice is still null).");
            
            RecreateIndexBuffer(this.Scene.GpuDevice);

            NotifyMeshChange();
        }

        /// <summary>
        /// RecreateIndexBuffer method recreated the IndexBufferArray from the current TriangleIndices data.
        /// This method must be called manually when TriangleIndices data is changed because the IndexBufferArray does no track the changes in TriangleIndices data.
        /// </summary>
        /// <param name="newBoundingBox">new bounding box as a new value for Mesh.BoundingBox property</param>
        public void RecreateIndexBuffer(BoundingBox newBoundingBox)
        {
            if (this.Scene == null || this.Scene.GpuDevice == null)
                throw new InvalidOperationException("Cannot call RecreateIndexBuffer before the mesh and its Scene are initialized (Scene.GpuDevice is still null).");

            RecreateIndexBuffer(this.Scene.GpuDevice);
            BoundingBox = newBoundingBox;

            NotifyMeshChange();
        }


        private void RecreateVertexBuffer(VulkanDevice gpuDevice)
        {
            // if vertex buffer is initialized by the user - then do not recreate it
            if (IsCustomVertexBuffer)
                return;


            // An empty array is treated like null. It clears the buffer and sets the count to 0,
            // since Vulkan does not allow buffers of size zero.
            if (this.Vertices != null && this.Vertices.Length > 0)
            {
                var vertexBufferDescriptiveName = GetVertexBufferDescriptiveName();

                // The fallback below is triggered by a null buffer handle in the result, not by an
                // exception.
                var vertexBuffer = gpuDevice.CreateBuffer(this.Vertices, BufferUsageFlags.VertexBuffer, true, true, vertexBufferDescriptiveName);

                // If creating a hostVisible buffer failed, then create a buffer that is not hostVisible
                if (vertexBuffer.Buffer.IsNull())
                {
                    vertexBuffer = gpuDevice.CreateBuffer(this.Vertices, BufferUsageFlags.VertexBuffer, false, true, vertexBufferDescriptiveName);
                }

                SetVertexBuffer(vertexBuffer, this.Vertices.Length);
            }
            else
            {
                SetVertexBuffer(null, 0);
            }


            // New buffers mean the vertex data may have changed, so the octree built from the old
            // data is discarded.
            this.Octree = null;
            _octreeHitHelper = null;
        }

        private void RecreateIndexBuffer(VulkanDevice gpuDevice)
        {
            // if index buffer is initialized by the user - then do not recreate it
            if (IsCustomIndexBuffer)
                return;


            // As with vertices, an empty index array produces no GPU buffer.
            if (this.TriangleIndices != null && this.TriangleIndices.Length > 0)
            {
                var indexBufferDescriptiveName = GetIndexBufferDescriptiveName();

                var indexBuffer = gpuDevice.CreateBuffer(this.TriangleIndices, BufferUsageFlags.IndexBuffer, true, true, indexBufferDescriptiveName);

                // If creating a hostVisible buffer failed, then create a buffer that is not hostVisible
                if (indexBuffer.Buffer.IsNull())
                {
                    indexBuffer = gpuDevice.CreateBuffer(this.TriangleIndices, BufferUsageFlags.IndexBuffer, false, true, indexBufferDescriptiveName);
                }

                SetIndexBuffer(indexBuffer, this.TriangleIndices.Length);
            }
            else
            {
                SetIndexBuffer(null, 0);
            }


            this.Octree = null;
            _octreeHitHelper = null;
        }


        /// <summary>
        /// The name labels the GPU buffer; an empty or null mesh name falls back to the class name.
        /// </summary>
        private string GetVertexBufferDescriptiveName()
        {
            if (!string.IsNullOrEmpty(Name))
                return "VertexBuffer-" + Name;
            else
                return "VertexBuffer-TriangleMesh";
        }

        private string GetIndexBufferDescriptiveName()
        {
            if (!string.IsNullOrEmpty(Name))
                return "IndexBuffer-" + Name;
            else
                return "IndexBuffer-TriangleMesh";
        }


        /// <summary>
        /// Method will set VertexBufferDescription and IsAvailableDataChannels properties.
        /// This method will also recreate Vertex buffer and update bounding box.
        /// </summary>
        /// <param name="scene">current scene</param>
        /// <param name="gpuDevice">current gpu device</param>
        protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
        {
            // While CreateGpuBuffersAsync is computing the bounding box and octree, recreating
            // resources here would replace its buffers and reset its octree, so it is skipped.
            if (!IsCreatingGpuBuffersAsync)
                RecreateResources(updateBoundingBox: false);

            // The vertex layout is chosen from the compile-time type T, not from the runtime
            // array. A T with no branch below only logs a warning and leaves
            // VertexBufferDescription as it was.
            if (typeof(T) == typeof(PositionNormalTextureVertex))
            {
                VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();
            }
            else if (typeof(T) == typeof(PositionTextureColorVertex))
            {
                VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionTextureColorVertexBufferDescription();
            }
            else if (typeof(T) == typeof(PositionTextureVertex))
            {
                VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionTextureVertexBufferDescription();
            }
            else if (typeof(T) == typeof(PositionTexture3DVertex))
            {
                VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionTexture3DVertexBufferDescription();
            }
            else if (typeof(T) == typeof(Vector3))
            {
                VertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();
            }
            else
            {
                // Any other T keeps the existing VertexBufferDescription.
                Utilities.Log.Warn?.Write(LogArea, Id, "Unsupported vertex type: " + typeof(T).Name);
            }


            // The base initialization runs after VertexBufferDescription is chosen.
            base.OnInitializeSceneResources(scene, gpuDevice);
        }


        /// <summary>
        /// Create an Octree object from the current Vertices and TriangleIndices.
        /// This method is internally called by HitTest so it does not need to be called manually.
        /// </summary>
        /// <param name="maxNodeLevel">additional parameter that defines how deep an octree hierarchy can be created</param>
        /// <param name="expandChildBoundingBoxes">additional parameter that defines if child octTree node's bounding boxes overlap (each child node's bounding box is increased for defined value on each side)</param>
        /// <returns>MeshOctree</returns>
        /// <exception cref="NotSupportedException">Vertices is not of type PositionNormalTextureVertex, PositionTextureVertex, PositionColorVertex, PositionTextureColorVertex or Vector3</exception>
        public MeshOctree CreateOctree(int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        {
            // A mesh without triangle indices gets no octree.
            var triangleIndices = this.TriangleIndices;
            
            if (triangleIndices == null)
                return null; // No triangles - octree cannot be defined


            // PositionNormalTextureVertex and Vector3 arrays are passed to MeshOctree directly.
            // The other position types are first copied into a new Vector3 array.
            if (Vertices is PositionNormalTextureVertex[] pncVertices)
                return new MeshOctree(pncVertices, triangleIndices, this.BoundingBox, maxNodeLevel, expandChildBoundingBoxes);

            else if (Vertices is Vector3[] vectors)
                return new MeshOctree(vectors, triangleIndices, this.BoundingBox, maxNodeLevel, expandChildBoundingBoxes);

            Vector3[] positions = null;

            if (Vertices is PositionColorVertex[] pcVertices)
            {
                positions = new Vector3[pcVertices.Length];
                for (int i = 0; i < pcVertices.Length; i++)
                    positions[i] = pcVertices[i].Position;
            }
            else if (Vertices is PositionTextureColorVertex[] ptcVertices)
            {
                positions = new Vector3[ptcVertices.Length];
                for (int i = 0; i < ptcVertices.Length; i++)
                    positions[i] = ptcVertices[i].Position;
            }
            else if (Vertices is PositionTextureVertex[] ptVertices)
            {
                positions = new Vector3[ptVertices.Length];
                for (int i = 0; i < ptVertices.Length; i++)
                    positions[i] = ptVertices[i].Position;
            }

            if (positions == null)
                throw new NotSupportedException("Cannot create Octree because Vertices is not of type PositionNormalTextureVertex, PositionTextureVertex, PositionColorVertex, PositionTextureColorVertex or Vector3.");

            // The octree uses the current BoundingBox, so the box should be updated before this is
            // called.
            return new MeshOctree(positions, triangleIndices, this.BoundingBox, maxNodeLevel, expandChildBoundingBoxes);
        }

        /// <summary>
        /// Method checks if Octree should be created (if it was not created already)
        /// </summary>
        /// <param name="hitTestOptions">hit test options that define when and how the octree is created</param>
        private void GenerateOctree(HitTestOptions hitTestOptions)
        {
            // The checks run from cheapest to most specific. An existing octree is kept,
            // regardless of the options passed.
            if (Octree != null)
                return; // Octree was already created

            // VertexCount is compared, not TriangleIndices.Length, so a mesh with few vertices and
            // many triangles is still below the threshold.
            if (this.VertexCount < hitTestOptions.MeshPositionsCountForOctreeGeneration)
                return; // Vertices count is too small to create an octree

            // Vertex types without a position field, including PositionTexture3DVertex, never get
            // an octree here. This avoids the NotSupportedException from CreateOctree.
            if (!(Vertices is PositionNormalTextureVertex[]) &&
                !(Vertices is System.Numerics.Vector3[])                && 
                !(Vertices is PositionColorVertex[])                    && 
                !(Vertices is PositionTextureColorVertex[])             && 
                !(Vertices is PositionTextureVertex[])        )
                return; // Octree can be generated only for the vertex type that has positions

            // The octree depth and child box expansion come from the hit test options.
            Octree = CreateOctree(hitTestOptions.OctreeMaxNodeLevel, hitTestOptions.OctreeExpandChildBoundingBoxes);
        }


        /// <summary>
        /// Get text that contains vertices from the Vertices array and triangle indices from the TriangleIndices array.
        /// This is useful to get information about the content of this mesh (to see if it is defined correctly).
        /// </summary>
        /// <param name="showVertices">true to show the content of the Vertices array; false otherwise</param>
        /// <param name="showTriangleIndices">true to show the content of the TriangleIndices array; false otherwise</param>
        /// <param name="showTriangles">true to create additional strings for each triangle and list vertex positions (vertices) that define the triangle; false otherwise</param>
        /// <param name="maxVerticesCount">Specify how much vertices will be included in the list (use 0 to include all vertices)</param>
        /// <param name="maxTriangleIndicesCount">Specify how much trianlge indices will be included in the list (use 0 to include all triangle indices)</param>
        /// <param name="maxTrianglesCount">ecify how much triangles will be included in the list (use 0 to include all trianbgles)</param>
        /// <returns>Text with vertices and/or triangle indices</returns>
        public override string GetDetailsText(bool showVertices = true, bool showTriangleIndices = true, bool showTriangles = true, int maxVerticesCount = 100, int maxTriangleIndicesCount = 300, int maxTrianglesCount = 100)
        {
            var sb = new StringBuilder();

            if (showVertices)
            {
                if (Vertices == null)
                {
                    sb.AppendLine("Vertices: <null>");
                }
                else
                {
                    int count = Vertices.Length;

                    // 0 or a negative value means no limit.
                    if (maxVerticesCount > 0)
                        count = Math.Min(count, maxVerticesCount);

                    sb.AppendFormat("Vertices (count: {0}", Vertices.Length);
                    if (count < Vertices.Length)
                        sb.AppendFormat("; showing only first {0}", count);

                    sb.AppendLine("):");

                    // Vertices are formatted with their own ToString.
                    for (int i = 0; i < count; i++)
                        sb.AppendFormat("[{0,2}]: ", i).AppendLine(Vertices[i].ToString());
                }
            }

            if (showTriangleIndices)
            {
                // A blank line separates this section from the vertex list.
                if (showVertices) // This will be true when both showVertices and showTriangleIndices are true
                    sb.AppendLine();

                if (TriangleIndices == null)
                {
                    sb.AppendLine("TriangleIndices: <null>");
                }
                else
                {
                    int count = TriangleIndices.Length;

                    if (maxTriangleIndicesCount > 0)
                        count = Math.Min(count, maxTriangleIndicesCount);

                    // The count is rounded down to whole triangles. For example, a limit of 100
                    // shows 99 indices, which is 33 triangles.
                    count -= count % 3; // Show a multiplier of 3 trinagle indices

                    sb.AppendFormat("TriangleIndices (count: {0}", TriangleIndices.Length);
                    if (count < TriangleIndices.Length)
                        sb.AppendFormat("; showing only first {0}", count);

                    sb.AppendLine("):");


                    for (int i = 0; i < count; i += 3)
                        sb.AppendFormat("[{0,2}]: ", i).Append(TriangleIndices[i].ToString()).Append(' ')
                                                       .Append(TriangleIndices[i + 1].ToString()).Append(' ')
                                                       .AppendLine(TriangleIndices[i + 2].ToString());
                }
            }


            if (showTriangles)
            {
                if (showVertices || showTriangleIndices)
                    sb.AppendLine();

                if (Vertices == null)
                {
                    sb.AppendLine("Vertices: <null>");
                }
                else
                {
                    // If TriangleIndices is not assigned - create a triangle indices array that defines triangles going from vertex 0, 1, 2, 3, ...
                    var triangleIndices = this.TriangleIndices;
                    if (triangleIndices == null)
                    {
                        // Without indices, the vertices are listed as consecutive triples: 0 1 2,
                        // 3 4 5, and so on.
                        triangleIndices = new int[Vertices.Length];

                        for (int i = 0; i < Vertices.Length; i++)
                            triangleIndices[i] = i;
                    }


                    int count = triangleIndices.Length;

                    if (maxTrianglesCount > 0)
                        count = Math.Min(count, maxTrianglesCount * 3);

                    count -= count % 3; // Show a multiplier of 3 trinagle indices


                    // The total is reported in triangles, while count is in indices, so it is
                    // divided by 3 when printed.
                    sb.AppendFormat("Triangles (count: {0}", triangleIndices.Length / 3);
                    if (count < triangleIndices.Length)
                        sb.AppendFormat("; showing only first {0}", count / 3);

                    sb.AppendLine("):");


                    for (int i = 0; i < count; i++)
                    {
                        // The first index of each triangle is prefixed with the triangle number;
                        // the other two are indented to line up.
                        if (i % 3 == 0)
                            sb.AppendFormat("{0,3}:", i / 3);
                        else
                            sb.Append("    ");

                        var vertexIndex = triangleIndices[i];
                        sb.AppendFormat("[{0,3}]: ", vertexIndex);
                        sb.AppendLine(Vertices[vertexIndex].ToString());
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Here we reset Octree and _octreeHitHelper so that they do not keep references to the mesh data.
        /// </summary>
        /// <param name="disposing">True when IDispose.Dispose method is called; False when finalizer is called.</param>
        protected override void CheckAndDispose(bool disposing)
        {
            // The octree and helper are cleared before base disposal so they do not keep the mesh
            // data alive.
            Octree = null;
            _octreeHitHelper = null;

            base.CheckAndDispose(disposing);
        }


        /// <summary>
        /// Calculates whether a ray hits the mesh and returns the hit position.
        /// <para>If you cast many rays, you can use the hitTestContext parameter that can be cached between calls (create the HitTestContext once for the whole batch).</para>
        /// </summary>
        /// <param name="localRay">The ray used for the hit test</param>
        /// <param name="hitTestContext">Instance of HitTestContext holding current Viewport3D and HitTestOptions.</param>
        /// <returns>
        /// First hit result or null
        /// </returns>
        public RayHitTestResult? GetClosestHitResult(ref Ray localRay, HitTestContext hitTestContext)
        {
            // A closest-hit query always starts at triangle 0 and does not use the octree helper.
            return HitTest(ref localRay, hitTestContext, startTriangleIndex: 0,
                getOnlyNextHitTest: false);
        }

        /// <summary>
        /// Returns the next hit result (with GeometryHitIndex higher than fromGeometryHitIndex) of the ray hit test.
        /// <para>If you cast many rays, you can use the hitTestContext parameter that can be cached between calls (create the HitTestContext once for the whole batch).</para>
        /// </summary>
        /// <param name="localRay">The ray used for the hit test</param>
        /// <param name="hitTestContext">Instance of HitTestContext holding current Viewport3D and HitTestOptions.</param>
        /// <param name="previousHitResult">
        /// The hit result returned on the previous call (GetClosestHitResult or this method).
        /// If null is passed the closest hit result is returned.
        /// </param>
        /// <returns>Next hit result or null</returns>
        public RayHitTestResult? GetNextHitResult(ref Ray localRay, HitTestContext hitTestContext, RayHitTestResult previousHitResult)
        {
            // Starting one triangle after the previous hit keeps the same triangle from being
            // returned again. A null previous result starts from triangle 0.
            var startTriangleIndex = previousHitResult == null ? 0 : previousHitResult.TriangleIndex + 1;

            return HitTest(ref localRay, hitTestContext, startTriangleIndex, getOnlyNextHitTest: true);
        }

        /// <summary>
        /// Low-level method to do the HitTest on the mesh.
        /// <para>If you cast many rays, you can use the hitTestContext parameter that can be cached between calls (create the HitTestContext once for the whole batch).</para>
        /// </summary>
        /// <param name="localRay">The ray used for the hit test</param>
        /// <param name="hitTestContext">Instance of HitTestContext holding current Viewport3D and HitTestOptions.</param>
        /// <param name="startTriangleIndex">first triangle index to get hit result from</param>
        /// <param name="getOnlyNextHitTest">Set to true if we already have a hit result in previous call and want to get only the next hit result</param>
        /// <param name="throwExceptionWhenUnsupported">when False, null is returned for nonsupporting mesh types; otherwise the exception is thrown</param>
        /// <returns>First hit result or null</returns>
        /// <exception cref="System.NotSupportedException">when VertexBufferArray is not of supporting type</exception>
        public RayHitTestResult? HitTest(ref Ray localRay, HitTestContext hitTestContext, int startTriangleIndex, bool getOnlyNextHitTest, bool throwExceptionWhenUnsupported = false)
        {
            // A mesh without vertices cannot be hit.
            if (Vertices == null)
                return null;


            // The octree is created lazily on the first hit test once the mesh reaches the vertex
            // threshold. That first call pays the construction cost, and later calls return early.
            GenerateOctree(hitTestContext.HitTestOptions);


            RayHitTestResult? hitResult;

            var existingOctree = this.Octree;

            if (existingOctree != null)
            {
                if (!getOnlyNextHitTest)
                {
                    // A closest-hit query goes to the octree directly and does not need the
                    // helper.
                    hitResult = existingOctree.HitTest(ref localRay, hitTestContext);
                }
                else
                {
                    // The helper is tied to one octree instance. It is rebuilt when Octree was
                    // replaced, and it is kept between calls so that repeated next-hit queries
                    // reuse it.
                    if (_octreeHitHelper == null || _octreeHitHelper.Octree != existingOctree)
                        _octreeHitHelper = new OctreeHitHelper(existingOctree);

                    hitResult = _octreeHitHelper.GetNextHitTestResult(ref localRay, hitTestContext, startTriangleIndex);
                }
            }
            else
            {
                // When octree is not used (because we do not have a lot of vertices), then the close tolerance is adjusted to the size of the mesh

                float boundingBoxSize = this.BoundingBox.SizeX + this.BoundingBox.SizeY + this.BoundingBox.SizeZ;

                float closeTolerance;
                // Without an octree, the tolerance scales with the mesh size. A box of 2 x 3 x 5
                // gives a size sum of 10, so the tolerance is 1e-8. A box with zero size on every
                // axis falls back to the fixed value of 1e-7.
                if (boundingBoxSize > 0)
                    closeTolerance = boundingBoxSize * 1e-9f;
                else
                    closeTolerance = 1e-7f;

                // Only the non-octree path reads this option here.
                bool getOnlyFrontFacingTriangles = hitTestContext.HitTestOptions.GetOnlyFrontFacingTriangles;

                if (this.Vertices is PositionNormalTextureVertex[] pncVertices)
                {
                    // The start position counts in indices, not triangles, and includes
                    // IndexOffset. For example, with IndexOffset 0 and startTriangleIndex 4, the
                    // search starts at index 12. With IndexCount 30, that leaves 18 indices, which
                    // is 6 triangles.
                    var startIndex = (int)this.IndexOffset + startTriangleIndex * 3;

                    var triangleIndicesLength = (int)this.IndexCount - startIndex;

                    hitResult = HitTester.HitTest(in localRay, pncVertices, this.TriangleIndices, startIndex, triangleIndicesLength, getOnlyFrontFacingTriangles, getOnlyNextHitTest, closeTolerance);
                }

                else if (this.Vertices is System.Numerics.Vector3[] positions)
                    hitResult = HitTester.HitTest(localRay, positions, TriangleIndices, getOnlyFrontFacingTriangles, startTriangleIndex, getOnlyNextHitTest, closeTolerance);

                else
                {
                    // Without an octree, only PositionNormalTextureVertex and Vector3 vertices can
                    // be tested here. The other position types are still hit tested when an octree
                    // exists, because CreateOctree copies their positions.
                    if (throwExceptionWhenUnsupported)
                        throw new NotSupportedException("Cannot use HitTest method because VertexBufferArray is not of type PositionNormalTextureVertex or Vector3.");

                    return null;
                }
            }


            return hitResult;
        }
    }
}
