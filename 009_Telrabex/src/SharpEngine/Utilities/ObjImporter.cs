using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.ObjFile;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.SharpEngine.Meshes;

namespace Telrabex.SharpEngine.Utilities
{
    /// <summary>
    /// ObjImported is used to read Wavefront .OBJ files with additional .MTL material file and export it to SharpEngine scene nodes.
    /// </summary>
    public class ObjImporter
    {
        #region Properties and Fields

        private string? _fileNameOrDirectoryPath;
        private string? _resourceDirectory;


        public Func<string, Stream>? ResolveResourceFunc { get; set; }

        public List<string> Errors { get; private set; }

        public bool IgnoreErrors { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use encoding implied by the presence of a Unicode byte order marks.
        /// </summary>
        /// <value>
        /// <c>true</c> to detect encoding from the byte order marks; otherwise, <c>false</c>.
        /// </value>
        public bool DetectEncodingFromByteOrderMarks { get; set; }

        public Dictionary<string, MeshModelNode> NamedObjects { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether two-sided materials are used for the created scene nodes.
        /// </summary>
        public bool UseTwoSidedMaterials { get; set; }


        ObjFileData? _currentObjFileData;
        ObjMesh? _currentMesh;
        ObjMeshGroup? _currentMeshGroup;
        readonly int[] _indexes;

        VulkanDevice? _gpuDevice;
        Scene? _scene; // is null when using async import
        ObjMaterial? _currentMaterial;

        IBitmapIO? _bitmapIO;

        /// <summary>
        /// When set to true, then texture coordinates are inverted from OpenGL to Direct3D (DirectX) order.
        /// <para>
        /// This means the TextureCoordinate Y value will be inverted (set to 1f - TextureCoordinate Y) and texture bitmaps will be vertically inverted.
        /// </para>
        /// <para>
        /// The default value is <c>true</c>.
        /// </para>
        /// </summary>
        public bool InvertYTextureCoordinate { get; set; } = true;


        /// <summary>
        /// When set to true, then 3D lines defined with "l" triplets in .OBJ files are processed and converted to LineMesh.
        /// <para>
        /// The default value is <c>true</c>.
        /// </para>
        /// </summary>
        public bool Read3DLines { get; set; } = true;


        /// <summary>
        /// Gets or sets the default line color to be used when RGB values are not defined in v position
        /// <para>
        /// The default value is <c>Color4.Black</c>.
        /// </para>
        /// </summary>
        public Color4? DefaultLineColor { get; set; } = Color4.Black;


        /// <summary>
        /// Gets or sets the thickness of the lines
        /// <para>
        /// The default value is <c>1</c>.
        /// </para>
        /// </summary>
        public float LineThickness { get; set; } = 1;


        /// <summary>
        /// Gets or sets the depth bias for the lines
        /// <para>
        /// The default value is <c>0.0005f</c>.
        /// </para>
        /// </summary>
        public float LineDepthBias { get; set; } = 0.0005f;


        #endregion

        #region Constructor
        private ObjImporter(IBitmapIO? bitmapIO, Scene? scene, VulkanDevice? gpuDevice)
        {
            _bitmapIO = bitmapIO;

            _scene = scene;
            _gpuDevice = gpuDevice;

            // By default: Ignore all errors.
            IgnoreErrors = true;

            DetectEncodingFromByteOrderMarks = true;

            _indexes = new int[3];

            Errors = [];

            NamedObjects = [];
        }
        
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ObjImporter" /> class.
        /// </summary>
        /// <param name="bitmapIO">InMemoryBitmapIO instance that reads files into memory in a platform independent way or null (then async loading is not supported)</param>
        public ObjImporter(IBitmapIO? bitmapIO = null) : this(bitmapIO, null, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjImporter" /> class.
        /// </summary>
        /// <param name="bitmapIO">InMemoryBitmapIO instance that reads files into memory in a platform independent way or null (then async loading is not supported)</param>
        /// <param name="scene">SharpEngine scene that can then be passed to Import method or is null when using ImportAsync method.</param>
        public ObjImporter(IBitmapIO? bitmapIO, Scene scene) : this(bitmapIO, scene, scene?.GpuDevice) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjImporter" /> class using a non-asynchronous Import method
        /// </summary>
        /// <remarks>
        /// The <paramref name="gpuDevice"/> can be read from the <see cref="Scene.GpuDevice"/> property to which the GroupNode (that is created in Import method) will be added.
        /// </remarks>
        /// <param name="bitmapIO">InMemoryBitmapIO instance that reads files into memory in a platform independent way or null (then async loading is not supported)</param>
        /// <param name="gpuDevice">Gpu device on which the nodes that are created in the Import method will be created</param>
        public ObjImporter(IBitmapIO bitmapIO, VulkanDevice gpuDevice) : this(bitmapIO, null, gpuDevice) { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ObjImporter" /> class using a non-asynchronous Import method
        /// </summary>
        /// <param name="scene">SharpEngine scene that can then be passed to Import method or is null when using ImportAsync method.</param>
        public ObjImporter(Scene scene) : this(null, scene) {}
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ObjImporter" /> class using a non-asynchronous Import method
        /// </summary>
        /// <remarks>
        /// The <paramref name="gpuDevice"/> can be read from the <see cref="Scene.GpuDevice"/> property to which the GroupNode (that is created in Import method) will be added.
        /// </remarks>
        /// <param name="gpuDevice">Gpu device on which the nodes that are created in the Import method will be created</param>
        public ObjImporter(VulkanDevice gpuDevice) : this(null, gpuDevice) {}
        #endregion

        #region Import
        /// <summary>
        /// Reads Wavefront .OBJ and .MTL files and converts the 3D model to  <see cref="GroupNode"/> object model. Calls <see cref="Import(string,string?,StandardMaterial?)"/> method.
        /// </summary>
        /// <param name="objFileName">full .obj file name. If .mtl file is located at the same directory as .obj file, then it will be automatically read. </param>
        /// <returns>Instance of the <see cref="GroupNode"/> object</returns>
        public GroupNode Import(string objFileName)
        {
            return Import(objFileName, GetBaseDir(objFileName), null);
        }


        /// <summary>
        /// Reads Wavefront .OBJ and .MTL files and converts the 3D model to  <see cref="GroupNode"/> object model. 
        /// </summary>
        /// <param name="objFileName">full .obj file name. If .mtl file is located at the same directory as .obj file, then it will be automatically read.</param>
        /// <param name="texturesDirectory">full path of the directory where the referenced textures are located or null if the textures are in the same directory as .obj file.</param>
        /// <param name="defaultMaterial">default material to be used when the referenced .mtl file is missing</param>
        /// <returns>Instance of the <see cref="GroupNode"/> object</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="objFileName"/> is null.</exception>
        public GroupNode Import(string objFileName, string? texturesDirectory, StandardMaterial? defaultMaterial)
        {
            if (objFileName == null)
                throw new ArgumentNullException(nameof(objFileName));


            // First read the file and parse it, because we need to check it does it contains .mtl file reference to correctly create a GroupNode
            var objFileData = ReadObjFileData(objFileName);

            var objFileToSceneNodesConverter = new ObjFileToSceneNodesConverter(_bitmapIO, _scene, _gpuDevice)
            {
                TexturesDirectory = texturesDirectory,
                UseTwoSidedMaterials = UseTwoSidedMaterials,
                InvertYTextureCoordinate = InvertYTextureCoordinate,
                Convert3DLines = Read3DLines,
                DefaultLineColor = DefaultLineColor, 
                LineThickness = LineThickness, 
                LineDepthBias = LineDepthBias,
            };
            if (defaultMaterial != null)
                objFileToSceneNodesConverter.DefaultMaterial = defaultMaterial;

            var groupNode = objFileToSceneNodesConverter.Convert(objFileData);
            groupNode.Name = Path.GetFileName(objFileName);

            this.NamedObjects = objFileToSceneNodesConverter.NamedObjects;

            return groupNode;
        }


        /// <summary>
        /// Reads Wavefront .OBJ and .MTL files and converts the 3D model to  <see cref="GroupNode"/> object model. 
        /// </summary>
        /// <param name="objStream">Stream to read Wavefront .OBJ file</param>
        /// <param name="resolveResourceFunc">function that returns stream for a .mtl or texture file by its file name (or path+file name).</param>
        /// <returns>Instance of the <see cref="GroupNode"/> object</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="objStream"/> is null.</exception>
        public GroupNode Import(Stream objStream, Func<string, Stream> resolveResourceFunc)
        {
            return Import(objStream, resolveResourceFunc, null);
        }

        
        /// <summary>
        /// Reads Wavefront .OBJ and .MTL files and converts the 3D model to  <see cref="GroupNode"/> object model. 
        /// </summary>
        /// <param name="objStream">Stream to read Wavefront .OBJ file</param>
        /// <param name="resolveResourceFunc">function that returns stream for a .mtl or texture file by its file name (or path+file name).</param>
        /// <param name="defaultMaterial">default material to be used when the referenced .mtl file is missing</param>
        /// <returns>Instance of the <see cref="GroupNode"/> object</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="objStream"/> is null.</exception>
        public GroupNode Import(Stream objStream, Func<string, Stream> resolveResourceFunc, Material defaultMaterial)
        {
            if (objStream == null)
                throw new ArgumentNullException(nameof(objStream));


            this.ResolveResourceFunc = resolveResourceFunc;

            // First read the file and parse it, because we need to check it does it contains .mtl file reference to correctly create a GroupNode
            var objFileData = ReadObjFileData(objStream);

            var objFileToSceneNodesConverter = new ObjFileToSceneNodesConverter(_bitmapIO, _scene, _gpuDevice)
            {
                UseTwoSidedMaterials = UseTwoSidedMaterials,
                ResolveResourceFunc = resolveResourceFunc,
                InvertYTextureCoordinate = InvertYTextureCoordinate,
                Convert3DLines = Read3DLines,
                DefaultLineColor = DefaultLineColor, 
                LineThickness = LineThickness,
                LineDepthBias = LineDepthBias,
            };
            if (defaultMaterial != null)
                objFileToSceneNodesConverter.DefaultMaterial = defaultMaterial;

            var groupNode = objFileToSceneNodesConverter.Convert(objFileData);
            
            this.NamedObjects = objFileToSceneNodesConverter.NamedObjects;

            return groupNode;
        }


        /// <summary>
        /// Asynchronously loads a .OBJ file. If Scene is not null then async GPU buffers creation is also supported to improve the startup performance (passing .obj file name is required for this).
        /// </summary>
        /// <remarks>
        /// <para>
        /// To use asynchronous loading, call this method and do not call the Import method.
        /// </para>
        /// <para>
        /// When GenerateGpuBuffers is false, then the buffers are lazily generated on the caller's thread when the node is rendered first time.
        /// </para>
        /// </remarks>
        /// <param name="objFileName">Full file name of the .obj file</param>
        /// <param name="texturesDirectory">
        /// Full path of the directory where the referenced textures are located.
        /// <para>
        /// If texturesDirectory is null, then the textures are in the same directory as .obj file.
        /// </para>
        /// </param>
        /// <param name="defaultMaterial">
        /// Default material to be used when the referenced .mtl file is missing.
        /// </param>
        /// <param name="generateGpuBuffers">
        /// if true, then the generated meshes will have GPU buffers generated - this is a slow operation and is beneficial to use asynchronous loading.
        /// <para>
        /// When false, Scene instance is not used at al, so it is OK to pass a null to Scene property when using the constructor or pass false to this parameter.
        /// </para>
        /// </param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="objFileName"/> is null.</exception>
        /// <exception cref="InvalidOperationException">If <paramref name="generateGpuBuffers"/> is true but Scene is null.</exception>
        public async Task<GroupNode> ImportAsync(string objFileName,
                                                 string? texturesDirectory = null,
                                                 StandardMaterial? defaultMaterial = null,
                                                 bool generateGpuBuffers = true)
        {
            if (objFileName == null)
                throw new ArgumentNullException("objFileName");

            if (generateGpuBuffers && _scene == null && _gpuDevice == null)
                throw new InvalidOperationException("Cannot generateGpuBuffers when using constructor without defining scene or gpuDevice.");


            var currentObjFileData = await Task.Run(() => { return ReadObjFileData(objFileName, true); });


            var localScene = _scene;
            var localGpuDevice = _gpuDevice ?? localScene?.GpuDevice;


            if (generateGpuBuffers && localScene != null && localGpuDevice != null)
            {
                // Create GPU Buffers
                var loadMeshTasks = new List<Task>();

                foreach (var mesh in currentObjFileData.Meshes)
                {
                    foreach (var meshGroup in mesh.ChildMeshGroups)
                    {
                        var geometryMesh = meshGroup.Mesh;

                        if (geometryMesh != null
                            && geometryMesh.Vertices != null
                            && geometryMesh.TriangleIndices != null)
                        {
                            Task loadMeshTask;
                            if (_scene != null)
                                loadMeshTask = geometryMesh.CreateGpuBuffersAsync(localScene, updateBoundingBox: true, updateOctTree: true);
                            else if (_gpuDevice != null)
                                loadMeshTask = geometryMesh.CreateGpuBuffersAsync(_gpuDevice);
                            else
                                throw new Exception("ImportAsync error: Scene and GpuDevice are both null.");


                            loadMeshTasks.Add(loadMeshTask);
                        }
                    }
                }

                // Wait until all async tasks are finished
                await Task.WhenAll(loadMeshTasks);
            }

            var objFileToSceneNodesConverter = new ObjFileToSceneNodesConverter(_bitmapIO, localScene, localGpuDevice)
            {
                UseTwoSidedMaterials = UseTwoSidedMaterials,
                InvertYTextureCoordinate = InvertYTextureCoordinate,
                Convert3DLines = Read3DLines,
                DefaultLineColor = DefaultLineColor, 
                LineThickness = LineThickness, 
                LineDepthBias = LineDepthBias,
            };
            if (defaultMaterial != null)
                objFileToSceneNodesConverter.DefaultMaterial = defaultMaterial;

            var groupNode = objFileToSceneNodesConverter.Convert(currentObjFileData);

            return groupNode;
        }
        #endregion

        #region ReadObjFileData
        /// <summary>
        /// Read and parses the Wavefront .OBJ file.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Referenced .MTL file is also read by using <see cref="ResolveResourceFunc"/> or the .MTL file should be located at the same directory as the specified .OBJ file.
        /// </para>
        /// </remarks>
        /// <param name="objFileName">full .obj file name. If .mtl file is located at the same directory as .obj file, then it will be automatically read. </param>
        /// <param name="generateMeshes">If true then also <see cref="ObjMesh"/> and  <see cref="ObjMeshGroup"/> objects are generated. </param>
        /// <returns>Instance of the <see cref="ObjFileData"/> object</returns>
        public ObjFileData ReadObjFileData(string objFileName, bool generateMeshes = false)
        {
            // Needed for ResolveResource when .mtl file is located in the same directory as .obj file
            _fileNameOrDirectoryPath = objFileName;

            objFileName = FileUtils.FixDirectorySeparator(objFileName);

            _resourceDirectory = Path.GetDirectoryName(objFileName);

            using (var stream = File.OpenText(objFileName))
            {
                ProcessLines(stream);
            }

            var objFileData = _currentObjFileData;

            if (generateMeshes)
                ObjFileToSceneNodesConverter.GenerateMeshes(objFileData, true);


            // Reset internal props
            _currentObjFileData = null;
            _currentMesh = null;
            _currentMeshGroup = null;
            _fileNameOrDirectoryPath = null;

            return objFileData;
        }

        /// <summary>
        /// Read and parses the Wavefront .OBJ file.
        /// </summary>
        /// <remarks>
        /// Referenced .MTL file is also read by using <see cref="ResolveResourceFunc"/>.
        /// </remarks>
        /// <param name="objStream">.OBJ file stream</param>
        /// <param name="generateMeshes">If true then also <see cref="ObjMesh"/> and  <see cref="ObjMeshGroup"/> objects are generated. </param>
        /// <returns>Instance of the <see cref="ObjFileData"/> object</returns>
        public ObjFileData ReadObjFileData(Stream objStream, bool generateMeshes = false)
        {
            // No fileName or directory for ResolveResource
            _fileNameOrDirectoryPath = null;

            using (var stream = new StreamReader(objStream, this.DetectEncodingFromByteOrderMarks))
            {
                ProcessLines(stream);
            }

            var objFileData = _currentObjFileData;

            if (generateMeshes)
                ObjFileToSceneNodesConverter.GenerateMeshes(objFileData, true);


            // Reset internal props
            _currentObjFileData = null;
            _currentMesh = null;
            _currentMeshGroup = null;

            return objFileData;
        }

        [MemberNotNull(nameof(_currentObjFileData))]
        void ProcessLines(TextReader stream)
        {
            var tokenizer = new ObjLineParser();

            _currentObjFileData = new ObjFileData(initialCollectionsCapacity: 10);

            Errors.Clear();

            _currentMesh = null;
            _currentMeshGroup = null;
            _currentMaterial = null;

            int lineNumber = 0;
            StartNewMesh();

            while (stream.Peek() >= 0)
            {
                try
                {
                    tokenizer.Read(stream, ref lineNumber);

                    if (tokenizer.IsComment || !tokenizer.IsValid)
                        continue;

                    switch (tokenizer.Kind)
                    {
                        case ObjLineParser.LineKind.Vertex:
                            _currentObjFileData.Positions.Add(tokenizer.ReadVector3());
                            break;
                        case ObjLineParser.LineKind.TextureCoordinate:
                            _currentObjFileData.TextureCoordinates.Add(tokenizer.ReadVector2());
                            break;
                        case ObjLineParser.LineKind.Normal:
                            _currentObjFileData.Normals.Add(tokenizer.ReadNormal());
                            break;
                        case ObjLineParser.LineKind.Face:
                            ProcessFace(tokenizer);
                            break;
                        case ObjLineParser.LineKind.Line:
                            ProcessLine(tokenizer);
                            break;
                        case ObjLineParser.LineKind.MaterialLibrary:
                            ProcessMaterialLibrary(tokenizer.GetRest());
                            break;
                        case ObjLineParser.LineKind.Group:
                            string groupName = tokenizer.GetRest();
                            // When the previous group isn't populated, avoid creating a new one, just assign the name.
                            if (_currentMesh == null)
                            {
                                StartNewMesh();
                            }
                            else if (_currentMeshGroup == null || _currentMeshGroup.Material != null || _currentMeshGroup.PositionIndexes.Count > 0 || (_currentMeshGroup.PolygonIndexes != null && _currentMeshGroup.PolygonIndexes.Count > 0))
                            {
                                _currentMeshGroup = new ObjMeshGroup();
                                _currentMeshGroup.Material = _currentMaterial;
                                _currentMesh.ChildMeshGroups.Add(_currentMeshGroup);
                            }
                            _currentMeshGroup.Name = groupName;
                            break;
                        case ObjLineParser.LineKind.Object:
                            string objectName = tokenizer.GetRest();
                            if (_currentObjFileData.Positions.Count > 0)
                            {
                                StartNewMesh();
                            }
                            if (_currentMesh != null)
                            {
                                _currentMesh.Name = objectName;
                            }
                            break;
                        case ObjLineParser.LineKind.UseMaterial:
                            string materialName = tokenizer.GetRest();
                            if (!String.IsNullOrEmpty(materialName))
                            {
                                ObjMaterial? material;

                                if (!_currentObjFileData.MaterialLibrary.TryGetValue(materialName, out material))
                                    ProcessError("Material not defined: " + materialName);   // this may result in an exception - depending if IgnoreErrors is set or not.

                                if (_currentMeshGroup != null)
                                {
                                    if (_currentMeshGroup.Material is not null && object.ReferenceEquals(_currentMeshGroup.Material, material) == false)
                                    {
                                        if (_currentMeshGroup.PositionIndexes.Count > 0 || (_currentMeshGroup.PolygonIndexes != null && _currentMeshGroup.PolygonIndexes.Count > 0))
                                        {
                                            // Changing material inside of a mesh group: need to split the mesh group... dont declare usemtl between f point definition! it is just ignored...
                                            var newMeshGroup = new ObjMeshGroup();

                                            if (_currentMesh is not null)
                                            {
                                                newMeshGroup.Name = _currentMesh.Name + "." + materialName;
                                                _currentMesh.ChildMeshGroups.Add(newMeshGroup);

                                                if (_currentMeshGroup.Name == _currentMesh.Name)
                                                    _currentMeshGroup.Name = _currentMesh.Name + "." + _currentMeshGroup.Material.Name;
                                            }

                                            _currentMeshGroup = newMeshGroup;
                                        }
                                    }
                                    _currentMeshGroup.Material = material;
                                }

                                _currentMaterial = material;
                            }
                            break;
                        case ObjLineParser.LineKind.None:
                            ProcessError(string.Format("Invalid file format, ignored line at {0}", lineNumber));
                            break;
                    }
                }
                catch (ObjFileException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ProcessError(new ObjFileException(string.Format("Exception while processing line at {0}: {1}", lineNumber, ex.Message), ex));
                }
            }
        }

        [MemberNotNull(nameof(_currentMesh))]
        [MemberNotNull(nameof(_currentMeshGroup))]
        void StartNewMesh()
        {
            if (_currentMesh != null
                && _currentMesh.Name == null
                && _currentMesh.ChildMeshGroups.Count > 0
                && _currentMesh.ChildMeshGroups[0].Name != null)
            {
                // If the group name was parsed before meshes, make sure the name gets assigned to the first mesh.
                _currentMesh.Name = _currentMesh.ChildMeshGroups[0].Name;
            }

            _currentMesh = new ObjMesh();
            _currentMeshGroup = new ObjMeshGroup();
            _currentMesh.ChildMeshGroups.Add(_currentMeshGroup);

            _currentObjFileData?.Meshes.Add(_currentMesh);
        }

        private void ProcessFace(ObjLineParser tokenizer)
        {
            int count = tokenizer.TokenCount;

            if (count == 3)
            {
                AddPositionIndex(0, tokenizer);
                AddPositionIndex(1, tokenizer);
                AddPositionIndex(2, tokenizer);
            }
            else if (count == 4)
            {
                AddPositionIndex(0, tokenizer);
                AddPositionIndex(1, tokenizer);
                AddPositionIndex(2, tokenizer);
                AddPositionIndex(0, tokenizer);
                AddPositionIndex(2, tokenizer);
                AddPositionIndex(3, tokenizer);
            }
            else if (count == 2)
            {
                AddPositionIndex(0, tokenizer);
                AddPositionIndex(1, tokenizer);
                AddPositionIndex(1, tokenizer);
            }
            else
            {
                for (int i = 1; i < count - 1; i++)
                {
                    AddPositionIndex(0, tokenizer);
                    AddPositionIndex(i, tokenizer);
                    AddPositionIndex(i + 1, tokenizer);
                }
            }
        }

        private void AddPositionIndex(int tokenIndex, ObjLineParser tokenizer)
        {
            if (_currentObjFileData == null || _currentMeshGroup == null)
                return;


            int count = tokenizer.ReadIndices(tokenIndex, _indexes);
            if (count == 0)
                return;

            // Get position index
            int posIndex = _indexes[0];
            if (posIndex <= 0)
                posIndex = _currentObjFileData.Positions.Count + posIndex;
            else
                posIndex -= 1;  // Obj file is 1 based

            if (posIndex < 0)
                return;


            // Handle Only position
            if (count == 1)
            {
                _currentMeshGroup.PositionIndexes.Add(posIndex);
                return;
            }


            // Handle position + Normal or position + Tex.
            int texIndex = _indexes[1];      // can be int.MinValue is tex is not defined
            if (texIndex != int.MinValue)
            {
                if (texIndex < 0)
                    texIndex = _currentObjFileData.TextureCoordinates.Count + texIndex;
                else
                    texIndex -= 1;

                if (texIndex < 0)
                    return;
            }

            int normalIndex;
            if (count > 2)
            {
                normalIndex = _indexes[2];
                if (normalIndex != int.MinValue)
                {
                    if (normalIndex < 0)
                        normalIndex = _currentObjFileData.Normals.Count + normalIndex;
                    else
                        normalIndex -= 1;

                    if (normalIndex < 0)
                        return;
                }
            }
            else
            {
                normalIndex = -1;
            }



            _currentMeshGroup.PositionIndexes.Add(posIndex);

            if (texIndex >= 0)   // -1 means texture index is not defined
                _currentMeshGroup.TextureCoordinateIndexes.Add(texIndex);

            if (normalIndex >= 0)   // -1 means normal index is not defined
                _currentMeshGroup.NormalIndexes.Add(normalIndex);
        }

        private void ProcessLine(ObjLineParser tokenizer)
        {
            int count = tokenizer.TokenCount;

            // -1 separates the polylines
            if (_currentMeshGroup != null && _currentMeshGroup.PolygonIndexes != null && _currentMeshGroup.PolygonIndexes.Count > 0)
                _currentMeshGroup.PolygonIndexes.Add(-1);
                       
            for (int i = 0; i < count; i++)
            {
                AddPolygonIndex(i, tokenizer);
            }            
        }

        private void AddPolygonIndex(int tokenIndex, ObjLineParser tokenizer)
        {
            if (_currentObjFileData == null || _currentMeshGroup == null)
                return;
            

            int count = tokenizer.ReadIndices(tokenIndex, _indexes);
            if (count == 0)
                return;

            // Get position index
            int posIndex = _indexes[0];
            if (posIndex <= 0)
                posIndex = _currentObjFileData.Positions.Count + posIndex;
            else
                posIndex -= 1;  // Obj file is 1 based

            if (posIndex < 0)
                return;

            _currentMeshGroup.PolygonIndexes ??= [];

            _currentMeshGroup.PolygonIndexes.Add(posIndex);
        }

        void LoadMaterial(TextReader streamReader)
        {
            if (_currentObjFileData == null)
                return;

            var tokenizer = new ObjLineParser();

            ObjMaterial? material = null;
            int lineNumber = 0;

            try
            {
                while (streamReader.Peek() >= 0)
                {
                    tokenizer.ReadWithKeyword(streamReader, ref lineNumber);
                    if (tokenizer.IsComment || !tokenizer.IsValid)
                        continue;

                    switch (tokenizer.Kind)
                    {
                        case ObjLineParser.LineKind.NewMaterial:
                            string? name = tokenizer.GetRest();

                            if (name == null)
                                break;

                            material = new ObjMaterial(name);
                            _currentObjFileData.MaterialLibrary[name] = material;
                            break;

                        case ObjLineParser.LineKind.DiffuseColor:
                            material?.DiffuseColor = tokenizer.ReadColor4();
                            break;

                        case ObjLineParser.LineKind.DiffuseTexture:
                            material?.DiffuseTexture = tokenizer.GetRest();
                            break;

                        case ObjLineParser.LineKind.SpecularColor:
                            material?.SpecularColor = tokenizer.ReadColor3();
                            break;

                        case ObjLineParser.LineKind.SpecularTexture:
                            material?.SpecularTexture = tokenizer.GetRest();
                            break;

                        case ObjLineParser.LineKind.SpecularPower:
                            material?.SpecularPower = tokenizer.NextFloat();
                            break;

                        case ObjLineParser.LineKind.EmissiveColor:
                            material?.EmissiveColor = tokenizer.ReadColor3();
                            break;

                        case ObjLineParser.LineKind.Dissolve:
                            material?.Alpha = tokenizer.NextFloat();
                            break;

                        case ObjLineParser.LineKind.Transparency:
                            if (material is not null)
                                material.Alpha = 1 - tokenizer.NextFloat();
                            break;

                        case ObjLineParser.LineKind.BumpTexture:
                            material?.BumpTexture = tokenizer.GetRest();
                            break;  

                        case ObjLineParser.LineKind.AmbientColor:
                            material?.AmbientColor = tokenizer.ReadColor3();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessError(new ObjFileException(string.Format("Exception while processing line at {0}: {1}", lineNumber, ex.Message), ex));
            }
        }

        private void ProcessMaterialLibrary(string? materialFileName)
        {
            if (string.IsNullOrEmpty(materialFileName))
            {
                ProcessError("No image source defined for " + materialFileName);
                return;
            }

            var stream = ResolveResource(materialFileName);
            if (stream == null)
            {
                ProcessError("Failed to load image " + materialFileName);
                return;
            }

            using (stream)
            using (var streamReader = new StreamReader(stream))
            {
                LoadMaterial(streamReader);
            }
        }

        private Stream? ResolveResource(string objResourceName)
        {
            return LoadResourceStream(objResourceName);
        }

        private Stream? LoadResourceStream(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName))
                return null;

            if (ResolveResourceFunc != null)
            {
                var resolvedStream = ResolveResourceFunc(resourceName);
                if (resolvedStream != null)
                    return resolvedStream;
            }

            string? fullFileName = null;

            if (Path.IsPathRooted(resourceName))
            {
                fullFileName = resourceName;
            }
            else if (!string.IsNullOrEmpty(_fileNameOrDirectoryPath))
            {
                string? directory;
                if (!string.IsNullOrEmpty(_resourceDirectory))
                    directory = _resourceDirectory;
                else
                    directory = GetBaseDir(_fileNameOrDirectoryPath);

                if (!string.IsNullOrEmpty(directory))
                    fullFileName = Path.Combine(directory, resourceName);
            }

            if (fullFileName != null && File.Exists(fullFileName))
                return File.OpenRead(fullFileName);

            return null;
        }

        string? GetBaseDir(string? path) 
        {
            if (path == null)
            {
                return null;
            } 
            else 
            {
                int lastIndexForward = path.LastIndexOf('\\');
                int lastIndexBackSlash = path.LastIndexOf('/');
                var lastIndex = Math.Max(lastIndexForward, lastIndexBackSlash);

                if (lastIndex == -1)
                    return null;

                return path.Substring(0, lastIndex + 1);
            }
        }

        void ProcessError(string errorMessage)
        {
            if (!IgnoreErrors)
            {
                throw new ObjFileException(errorMessage);
            }
            else
            {
                Errors.Add(errorMessage);
            }
        }

        void ProcessError(Exception exc)
        {
            if (!IgnoreErrors)
                throw exc;

            Errors.Add(exc.Message);
        }
        #endregion
    }
}
