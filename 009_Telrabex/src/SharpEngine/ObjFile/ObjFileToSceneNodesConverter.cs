using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace Telrabex.SharpEngine.ObjFile
{
    /// <summary>
    /// ObjFileToSceneNodesConverter creates SharpEngine's SceneNodes (SceneNode, GroupNode and MeshModelNode) from ObjFileData that is read from an .obj file.
    /// </summary>
    public class ObjFileToSceneNodesConverter
    {
        // Cache used materials to prevent loading the same materials
        private readonly Dictionary<ObjMaterial, StandardMaterial> _standardMaterialsCache;
        private Dictionary<string, GpuImage>? _diffuseTexturesCache;

        private IBitmapIO? _bitmapIO;
        private VulkanDevice? _gpuDevice;

        private Scene? _scene;

        private Material? _defaultMaterial;
        private bool _defaultMaterialIsSet;

        /// <summary>
        /// Gets or sets the default material. This material is used to create MeshModelNode when objects in ObjFile have no material set.
        /// </summary>
        public Material DefaultMaterial
        {
            get
            {
                if (_defaultMaterial == null && !_defaultMaterialIsSet)
                    _defaultMaterial = StandardMaterials.Silver;

                return _defaultMaterial;
            }
            set
            {
                _defaultMaterial         = value;
                _defaultMaterialIsSet = true;
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to use material for back material.
        /// </summary>
        public bool UseTwoSidedMaterials { get; set; } = true;

        /// <summary>
        /// Gets or sets the default back material. This material is used to create BackMaterial for MeshModelNode when UseTwoSidedMaterials is false.
        /// </summary>
        public Material? DefaultBackMaterial { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to invert the Y coordinate of texture coordinates.
        /// </summary>
        public bool InvertYTextureCoordinate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether 3D lines (object defined with 'l' in .obj file) are converted to LineNode and MultiLineNode.
        /// </summary>
        public bool Convert3DLines { get; set; } = true;

        /// <summary>
        /// Gets or sets the Color that is used to create LineNode and MultiLineNode. If null, the diffuse color of material of the respective object is used.
        /// </summary>
        public Color4? DefaultLineColor { get; set; } = Color4.Black;

        /// <summary>
        /// Gets or sets the DepthBias that is used to create LineNode and MultiLineNode.
        /// Because lines are often on top of the model that slightly offset the depth value to make sure that the lines are rendered in front of the model.
        /// </summary>
        public float LineDepthBias { get; set; } = 0.0005f;

        /// <summary>
        /// Gets or sets the thickness of lines that is used to create LineNode and MultiLineNode.
        /// </summary>
        public float LineThickness { get; set; } = 1;

        /// <summary>
        /// Gets or sets the directory path that contains the textures for this .obj file.
        /// </summary>
        public string? TexturesDirectory { get; set; }

        /// <summary>
        /// Gets or sets a function that is used to resolve resources for this .obj file.
        /// </summary>
        public Func<string, Stream?>? ResolveResourceFunc { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to reuse the same material for multiple objects that share the same material.
        /// <para>
        /// Reusing materials reduces the number of created unique Vulkan pipelines and therefore reduces the time to create the first Vulkan pipeline and reduces memory usage.
        /// </para>
        /// </summary>
        public bool ReuseMaterials { get; set; }


        /// <summary>
        /// Gets the Dictionary with the object name as the key and the MeshModelNode as the value that is created when reading objects (with a name) from a .obj file.
        /// The objects can be access after the Convert method was called.
        /// </summary>
        public Dictionary<string, MeshModelNode> NamedObjects { get; private set; }



        /// <summary>
        /// Initializes a new instance of the <see cref="ObjFileToSceneNodesConverter"/> class.
        /// </summary>
        public ObjFileToSceneNodesConverter(IBitmapIO bitmapIO, Scene scene, VulkanDevice gpuDevice)
        {
            _bitmapIO  = bitmapIO;
            _scene     = scene;
            _gpuDevice = gpuDevice;

            ReuseMaterials               = true;
            InvertYTextureCoordinate = true;

            _standardMaterialsCache = new Dictionary<ObjMaterial, StandardMaterial>();
            NamedObjects            = new Dictionary<string, MeshModelNode>();
        }

        /// <summary>
        /// Converts ObjFileData to group (or model) of SceneNode objects.
        /// </summary>
        /// <param name="objFileData">ObjFileData with data loaded from an .obj file.</param>
        /// <returns>A GroupNode with SceneNode objects.</returns>
        public GroupNode Convert(ObjFileData objFileData)
        {
            var groupNode = new GroupNode();

            NamedObjects.Clear();

            // Meshes are a list of MeshGroups
            // MeshGroups are created from 'o' (object) and 'g' (group name) lines.

            foreach (ObjMesh objMesh in objFileData.Meshes)
                AddSceneNodesToChildren(objMesh, objFileData, groupNode);


            _standardMaterialsCache.Clear();
            if (_diffuseTexturesCache != null)
                _diffuseTexturesCache.Clear();

            return groupNode;
        }

        /// <summary>
        /// Converts ObjFileData to group (or model) of SceneNode objects.
        /// </summary>
        /// <param name="meshData">Mesh to convert</param>
        /// <param name="objFileData">ObjFileData with data loaded from an .obj file.</param>
        /// <returns>A GroupNode with SceneNode objects.</returns>
        public SceneNode Convert(ObjMesh meshData, ObjFileData objFileData)
        {
            NamedObjects.Clear();

            var groupNode = new GroupNode();
            AddSceneNodesToChildren(meshData, objFileData, groupNode);

            _standardMaterialsCache.Clear();
            if (_diffuseTexturesCache != null)
                _diffuseTexturesCache.Clear();

            return groupNode.Count == 1 ? ExtractSingleNodeFromGroupNode(groupNode) : groupNode;
        }

        static SceneNode ExtractSingleNodeFromGroupNode(GroupNode groupNode)
        {
            var sceneNode = groupNode[0];
            groupNode.RemoveAt(0);
            groupNode.Dispose();

            return sceneNode;
        }


        /// <summary>
        /// Create Material based on the objMaterial. Optionally creates Texture objects if needed (ReuseMaterial == false or this is first use of the material).
        /// </summary>
        public Material Convert(ObjMaterial? objMaterial)
        {
            if (objMaterial == null)
                return DefaultMaterial;

            StandardMaterial? useStandardMaterial;
            if (ReuseMaterials && _standardMaterialsCache.TryGetValue(objMaterial, out useStandardMaterial))
                return useStandardMaterial;


            useStandardMaterial = new StandardMaterial(objMaterial.Name)
            {
                DiffuseColor       = new Color3(objMaterial.DiffuseColor.Red, objMaterial.DiffuseColor.Green, objMaterial.DiffuseColor.Blue),
                Opacity            = objMaterial.Alpha,
                SpecularColor      = objMaterial.SpecularColor,
                SpecularPower      = objMaterial.SpecularPower,
                EmissiveColor      = objMaterial.EmissiveColor
            };

            if (objMaterial.Alpha < 1)
                useStandardMaterial.HasTransparency = true;

            string? textureFileName = objMaterial.DiffuseTexture;
            if (!string.IsNullOrEmpty(textureFileName))
                CreateTexture(textureFileName!, TexturesDirectory, ResolveResourceFunc, useStandardMaterial);

            if (ReuseMaterials)
                _standardMaterialsCache.Add(objMaterial, useStandardMaterial);

            return useStandardMaterial;
        }

        /// <summary>
        /// Can be used to convert ObjMeshGroup to Mesh (GeometryMesh)
        /// </summary>
        public static void GenerateMeshes(ObjFileData objFileData, bool invertYTextureCoordinate)
        {
            foreach (var objMesh in objFileData.Meshes)
            {
                foreach (var objMeshGroup in objMesh.ChildMeshGroups)
                    GenerateMesh(objMeshGroup, objFileData, invertYTextureCoordinate);
            }
        }
        
        static void GenerateMesh(ObjMeshGroup group, ObjFileData objFileData, bool invertYTextureCoordinate)
        {
            int count = group.PositionIndexes.Count;

            if (count == 0)
                return;

            var sortedUniquePositions         = new Vector3[count];
            int[]? faceIndexes                = new int[count]; // we will not use face indexes to create indices because for each face we have different texture coordinates

            Vector3[]? normalsToUse;
            if (group.NormalIndexes.Count == count)
                normalsToUse = new Vector3[count];
            else
                normalsToUse = null;

            Vector2[]? textureCoordinatesToUse;
            if (group.TextureCoordinateIndexes.Count == count)
                textureCoordinatesToUse = new Vector2[count];
            else
                textureCoordinatesToUse = null;


            var positions            = objFileData.Positions;
            var normals              = objFileData.Normals;
            var textureCoordinates   = objFileData.TextureCoordinates;
            
            var maxTextureCoordinateY = 1f;
            if (invertYTextureCoordinate && textureCoordinatesToUse != null)
            {
                for (int i = 0; i < count; i++)
                {
                    var textureCoordinateIndex = group.TextureCoordinateIndexes[i];
                    maxTextureCoordinateY      = Math.Max(maxTextureCoordinateY, textureCoordinates[textureCoordinateIndex].Y);
                }
            }

            for (int i = 0; i < count; i++)
            {
                var positionIndex        = group.PositionIndexes[i];
                sortedUniquePositions[i] = new Vector3(positions[positionIndex].X, positions[positionIndex].Y, positions[positionIndex].Z);

                if (normalsToUse != null)
                {
                    positionIndex   = group.NormalIndexes[i];
                    normalsToUse[i] = normals[positionIndex];
                }

                if (textureCoordinatesToUse != null)
                {
                    positionIndex = group.TextureCoordinateIndexes[i];

                    // Invert the Y texture coordinate relative to the largest Y texture coordinate (at least 1)
                    if (invertYTextureCoordinate)
                        textureCoordinatesToUse[i] = new Vector2(textureCoordinates[positionIndex].X, maxTextureCoordinateY - textureCoordinates[positionIndex].Y);
                    else
                        textureCoordinatesToUse[i] = textureCoordinates[positionIndex];
                }

                faceIndexes![i] = i;
            }

            if (normalsToUse == null)
                normalsToUse = MeshUtils.CalculateNormals(sortedUniquePositions, faceIndexes!, normalize: true);

            var mesh = new GeometryMesh(sortedUniquePositions, normalsToUse, textureCoordinatesToUse, faceIndexes, group.Name);
            group.Mesh = mesh;
        }


        void AddSceneNodesToChildren(ObjMeshGroup group, ObjFileData objFileData, GroupNode parentGroupNode)
        {
            // LINE/SEGMENT
            List<int> polygonIndexes = group.PolygonIndexes;
            List<Vector3> positions  = objFileData.Positions;
            
            var lineVertices = new List<Vector3>();

            int lastIndex = -1;
            int count     = polygonIndexes.Count;
            for (int polygonIndex = 0; polygonIndex < count; polygonIndex++)
            {
                var index = polygonIndexes[polygonIndex];

                if (index == -1 || lastIndex == -1)
                {
                    lastIndex = index;
                    continue;
                }

                // We need to create two vertices one by one - to form a segment
                lineVertices.Add(positions[lastIndex]);
                lineVertices.Add(positions[index]);

                lastIndex = index;
            }

            if (lineVertices.Count < 2)
                return;

            Color4 lineColor;
            if (DefaultLineColor.HasValue)
                lineColor = DefaultLineColor.Value;
            else
                lineColor = group.Material?.DiffuseColor ?? Color4.Black;

            string? name = group.Name;

            LineBaseNode lineNode;

            if (lineVertices.Count == 2)
                lineNode = new LineNode(lineVertices[0], lineVertices[1], lineColor, LineThickness, name);
            else
                lineNode = new MultiLineNode(lineVertices.ToArray(), false, lineColor, LineThickness, name);

            if (LineDepthBias != 0 && lineNode.Material is ILineMaterial lineMaterial)
                lineMaterial.DepthBias = LineDepthBias;

            parentGroupNode.Add(lineNode);
        }
        void AddSceneNodesToChildren(ObjMesh objMesh, ObjFileData objFileData, GroupNode parentGroupNode)
        {
            foreach (var meshGroup in objMesh.ChildMeshGroups)
            {
                if (meshGroup.PolygonIndexes != null && meshGroup.PolygonIndexes.Count > 1 && Convert3DLines)
                    AddSceneNodesToChildren(meshGroup, objFileData, parentGroupNode);


                if (meshGroup.PositionIndexes.Count == 0)
                    continue;

                var mesh = meshGroup.Mesh;
                if (mesh == null)
                {
                    // Generate mesh in order to be able to create meshModelNode and add it to the parentGroupNode
                    GenerateMesh(meshGroup, objFileData, InvertYTextureCoordinate);

                    mesh = meshGroup.Mesh;

                    if (mesh == null)
                        continue;
                }

                var material = Convert(meshGroup.Material);

                var meshModelNode = new MeshModelNode(mesh, material, meshGroup.Name);
                if (UseTwoSidedMaterials)
                    meshModelNode.BackMaterial = material;
                else
                {
                    if (DefaultBackMaterial != null)
                        meshModelNode.BackMaterial = DefaultBackMaterial;
                }

                parentGroupNode.Add(meshModelNode);

                string? name = meshGroup.Name;
                if (!string.IsNullOrEmpty(name))
                    NamedObjects[name!] = meshModelNode!; // we know that name is not empty
            }
        }

        /// <summary>
        /// Create texture and set it to standardMaterial.DiffuseTexture
        /// </summary>
        protected virtual void CreateTexture(string textureFileName, string? texturesFilePath, Func<string, Stream?>? resolveResourceFunc, StandardMaterial standardMaterial)
        {
            _diffuseTexturesCache ??= new Dictionary<string, GpuImage>();

            GpuImage? gpuImage;
            if (!_diffuseTexturesCache.TryGetValue(textureFileName, out gpuImage))
            {
                Stream? textureStream;

                if (resolveResourceFunc != null)
                    textureStream = resolveResourceFunc(textureFileName);
                else
                    textureStream = null;


                string? existingFileName;

                if (textureStream == null)
                {
                    textureFileName = FileUtils.FixDirectorySeparator(textureFileName);

                    // If fileName is starting with the relative path prefix then remove first two characters
                    if (textureFileName.StartsWith("." + Path.DirectorySeparatorChar))
                        textureFileName = textureFileName.Substring(2);

                    // If fileName is starting with the directory separator then remove first character
                    if (textureFileName.StartsWith(Path.DirectorySeparatorChar + ""))
                        textureFileName = textureFileName.Substring(1);

                    // if file name is not rooted and texture file directory is specified, we will create the full path
                    if (!Path.IsPathRooted(textureFileName) && !string.IsNullOrEmpty(texturesFilePath))
                        textureFileName = Path.Combine(texturesFilePath, textureFileName);

                    existingFileName = CheckTextureFileName(textureFileName);

                    if (existingFileName == null)
                    {
                        // If texture is still not found, then try with texturesFilePath and just the file name

                        if (!string.IsNullOrEmpty(texturesFilePath))
                        {
                            textureFileName = Path.GetFileName(textureFileName);
                            textureFileName = Path.Combine(texturesFilePath, textureFileName);

                            existingFileName = CheckTextureFileName(textureFileName);
                        }

                        if (existingFileName == null)
                            return; // texture file not found
                    }
                }
                else
                {
                    // texture data is read from the stream returned by resolveResourceFunc
                    existingFileName = null;
                }


                if (_bitmapIO != null)
                {
                    if (textureStream != null)
                    {
                        RawImageData? textureImageData = null;

                        // If _bitmapIO does not support stream as input, then make a copy of the texture stream to a temporary directory
                        // and then load it with the LoadBitmap

                        if (!_bitmapIO.IsStreamSupported())
                        {
                            string? tempFileName;
                            try
                            {
                                tempFileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(textureFileName));
                                using var fileStream = File.Create(tempFileName);
                                textureStream.CopyTo(fileStream);
                            }
                            catch
                            {
                                // Cannot create a copy of the texture stream to a temporary directory
                                // Just continue without the texture
                                tempFileName = null;
                            }

                            if (tempFileName != null)
                            {
                                try
                                {
                                    if (_scene is { GpuDevice: { } })
                                        gpuImage = TextureLoader.CreateTexture(tempFileName, _scene, _bitmapIO);
                                    else if (_gpuDevice != null)
                                        gpuImage = TextureLoader.CreateTexture(tempFileName, _gpuDevice, _bitmapIO);
                                    else
                                        textureImageData = _bitmapIO.LoadBitmap(tempFileName);
                                }
                                catch
                                {
                                    // Some errors occurred while loading the texture
                                    // Just continue without the texture
                                    gpuImage = null;
                                }
                                finally
                                {
                                    try
                                    {
                                        // Delete the temporary file
                                        File.Delete(tempFileName);
                                    }
                                    catch
                                    {
                                        // Just ignore this error;
                                    }
                                }
                            }
                        }
                        else
                        {
                            textureImageData = _bitmapIO.LoadBitmap(textureStream, Path.GetExtension(textureFileName));
                        }

                        if (textureImageData != null)
                        {
                            if (_gpuDevice != null)
                                gpuImage = new GpuImage(_gpuDevice, textureImageData, generateMipMaps:true, imageSource:textureFileName)
                                {
                                    IsPreMultipliedAlpha = textureImageData.IsPreMultipliedAlpha ?? false,
                                    HasTransparentPixels = textureImageData.HasTransparentPixels ?? false
                                };
                            else
                                standardMaterial.CreateDiffuseTexture(textureImageData);
                        }

                        textureStream.Close();
                    }
                    else if (existingFileName != null)
                    {
                        if (_scene is { GpuDevice: { } })
                            gpuImage = TextureLoader.CreateTexture(existingFileName, _scene, _bitmapIO);
                        else if (_gpuDevice != null)
                            gpuImage = TextureLoader.CreateTexture(existingFileName, _gpuDevice, _bitmapIO);
                        else
                            standardMaterial.LoadDiffuseTexture(existingFileName, _bitmapIO);
                    }
                    else
                    {
                        gpuImage = null;
                    }
                }
                else
                {
                    gpuImage = null;
                }

                if (gpuImage != null)
                {
                    standardMaterial.DiffuseTexture =  gpuImage;
                    standardMaterial.HasTransparency |= gpuImage.HasTransparentPixels;

                    _diffuseTexturesCache[textureFileName] = gpuImage;
                }

                if (standardMaterial.DiffuseColor == Color3.Black)
                    standardMaterial.DiffuseColor = Color3.White;
            }
            else
            {
                // The texture was already loaded for another material
                standardMaterial.DiffuseTexture = gpuImage;
                standardMaterial.HasTransparency |= gpuImage.HasTransparentPixels;

                if (standardMaterial.DiffuseColor == Color3.Black)
                    standardMaterial.DiffuseColor = Color3.White;
            }
        }

        /// <summary>
        /// Checks the texture file name that is read from the .obj file and returns the name of an existing texture file.
        /// When the file format is supported by the bitmap IO, the file is searched by its name, in the TexturesDirectory
        /// and by its short (8 character) file name. Otherwise a file with the same name and one of the common image extensions is searched.
        /// </summary>
        ///
        /// <param name="textureFileName">
        /// Texture file name read from an .obj file.
        /// </param>
        ///
        /// <returns>
        /// File name of the existing texture file.
        /// Returns null if file does not exist.
        /// </returns>
        protected virtual string? CheckTextureFileName(string textureFileName)
        {
            string? extension = Path.GetExtension(textureFileName);

            if (string.IsNullOrEmpty(extension))
                return null;


            string? existingTextureFileName;

            if (_bitmapIO != null && _bitmapIO.IsFileFormatImportSupported(extension!.ToLower()))
            {
                // First check if file name is a valid file name
                if (File.Exists(textureFileName))
                    return textureFileName;


                if (!Path.IsPathRooted(textureFileName) && !string.IsNullOrEmpty(TexturesDirectory))
                {
                    string texturesFileName = Path.Combine(TexturesDirectory!, textureFileName);
                    if (File.Exists(texturesFileName))
                        return texturesFileName;
                }

                string? directoryName = Path.GetDirectoryName(textureFileName);
                if (directoryName != null)
                {
                    if (Directory.Exists(directoryName))
                    {
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(textureFileName);
                        if (fileNameWithoutExtension.Length == 8)
                        {
                            // Find any file in the directory that starts with the 8 characters of fileNameWithoutExtension
                            string[]? foundFiles = Directory.GetFiles(directoryName, fileNameWithoutExtension + "*" + extension);
                            if (foundFiles is { Length: > 0 })
                                return foundFiles[0];
                        }
                    }
                }

                return null;
            }


            string? directoryName2 = Path.GetDirectoryName(textureFileName);
            if (directoryName2 == null)
                return null;

            string fileNameWithoutExtension2 = Path.GetFileNameWithoutExtension(textureFileName);

            string initialFileName =  Path.Combine(directoryName2, fileNameWithoutExtension2);

            if (File.Exists(initialFileName + ".dds"))
                existingTextureFileName = initialFileName + ".dds";
            else if (File.Exists(initialFileName + ".png"))
                existingTextureFileName = initialFileName + ".png";
            else if (File.Exists(initialFileName + ".jpg"))
                existingTextureFileName = initialFileName + ".jpg";
            else if (File.Exists(initialFileName + ".jpeg"))
                existingTextureFileName = initialFileName + ".jpeg";
            else
                existingTextureFileName = null;


            return existingTextureFileName;
        }
    }
}
