using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// ModelOptimizer is a static class that can be used to optimize a GroupNode hierarchy.
/// </summary>
public static class ModelOptimizer
{
    /// <summary>
    /// Gets or sets a value indicating whether to automatically generate model names for created MeshModelNode objects.
    /// Default is true and names are concatenated from original MeshModelNode's names.
    /// </summary>
    public static bool AutoGenerateModelNames
    {
        get => _autoGenerateModelNames;
        set => _autoGenerateModelNames = value;
    }

    /// <summary>
    /// Gets or sets the max length for auto generated model name.
    /// If the generated name is longer, then the name for created MeshModelNode will be null.
    /// Default is 30.
    /// </summary>
    public static int MaxAutoGenerateModelNameLength
    {
        get => _maxAutoGenerateModelNameLength;
        set => _maxAutoGenerateModelNameLength = value;
    }

    /// <summary>
    /// Optimize method created a new GroupNode with optimized children nodes.
    /// </summary>
    /// <param name="groupNode">source GroupNode that will be optimized.</param>
    /// <param name="newGroupNodeName">Name for newly created GroupNode</param>
    /// <returns>Optimized GroupNode</returns>
    public static GroupNode Optimize(GroupNode groupNode, string? newGroupNodeName = null)
    {

        if (newGroupNodeName == null && !string.IsNullOrEmpty(groupNode.Name))
            newGroupNodeName = "Optimized_" + groupNode.Name;

        var optimizedGroupNode = new GroupNode(newGroupNodeName);
        
        // Collect all geometry with materials
        var listOfGeometries = new List<MeshGroup>();

        groupNode.ForEachChild(delegate(SceneNode sceneNode, Matrix4x4 transform)
        {
            var modelNode = sceneNode as ModelNode;
            if (modelNode == null)
            {
                optimizedGroupNode.Add(sceneNode);
                return;
            }

            var material = modelNode.Material;
            var backMaterial = modelNode.BackMaterial;
            var mesh = modelNode.GetMesh();
            bool isAdded = false;

            // Add geometry to matching geometry info - when we find correct matching object, then we exit the for loop
            for (int i = listOfGeometries.Count - 1; i >= 0; i--)
            {
                var geometryInfo = listOfGeometries[i];
                if (geometryInfo.Matches(material, backMaterial))
                {
                    geometryInfo.AddMesh(mesh, modelNode.Transform, modelNode.Name);
                    isAdded = true;
                    break;
                }
            }

            // No matching found - add new geometry info
            if (!isAdded)
            {
                var newGeometryInfo = new MeshGroup(material, backMaterial);
                newGeometryInfo.AddMesh(mesh, modelNode.Transform, modelNode.Name);
                listOfGeometries.Add(newGeometryInfo);
            }
        });


        // Loop through all geometry infos and combine all geometries into one mesh (StandardMesh)
        // Add MeshModelNode to optimizedGroupNode
        foreach (var geometryInfo in listOfGeometries)
        {
            var standardMesh = geometryInfo.CreateCombinedMesh();
            if (standardMesh != null)
            {
                var newModelNode = new MeshModelNode(standardMesh, geometryInfo.FrontMaterial, geometryInfo.GeneratedName)
                {
                    BackMaterial = geometryInfo.BackMaterial
                };

                optimizedGroupNode.Add(newModelNode);
            }
        }

        return optimizedGroupNode;
    }


    class MeshGroup
    {
        public readonly Material? FrontMaterial;
        public readonly Material? BackMaterial;

        public string? GeneratedName { get; private set; }

        public int MeshCount  => _meshes.Count;

        private readonly List<Mesh> _meshes = new();
        private readonly List<Transform?> _transforms = new();
        private int _totalVertexCount;
        private int _totalIndexCount;
        private bool _isMaxModelNameLengthReached;

        public MeshGroup(Material? material, Material? backMaterial)
        {
            FrontMaterial = material;
            BackMaterial = backMaterial;
        }

        public bool Matches(Material? material, Material? backMaterial)
        {
            return IsEqualMaterials(material, FrontMaterial) && IsEqualMaterials(backMaterial, BackMaterial);
        }

        static bool IsEqualMaterials(Material? material, Material? otherMaterial)
        {
            if (ReferenceEquals(material, otherMaterial))
                return true;

            if (material == null && otherMaterial == null)
                return true;

            if (material == null || otherMaterial == null)
                return false;

            if (material.GetType() != otherMaterial.GetType())
                return false;

            if (material is StandardMaterialBase standardMaterial && otherMaterial is StandardMaterialBase otherStandardMaterial)
            {
                return MathUtils.IsSame(standardMaterial.DiffuseColor, otherStandardMaterial.DiffuseColor) &&
                       MathUtils.IsSame(standardMaterial.Opacity, otherStandardMaterial.Opacity) &&
                       standardMaterial.HasTransparency == otherStandardMaterial.HasTransparency &&
                       standardMaterial.DiffuseTextureSamplerType == otherStandardMaterial.DiffuseTextureSamplerType &&
                       (standardMaterial.DiffuseTexture == null && otherStandardMaterial.DiffuseTexture == null ||
                        standardMaterial.DiffuseTexture == otherStandardMaterial.DiffuseTexture) &&
                       (standardMaterial._lazyLoadedTextureInfo?.TextureFileName == null && otherStandardMaterial._lazyLoadedTextureInfo?.TextureFileName == null ||
                        standardMaterial._lazyLoadedTextureInfo?.TextureFileName == otherStandardMaterial._lazyLoadedTextureInfo?.TextureFileName);
            }

            return false;
        }

        
        public void AddMesh(Mesh? mesh, Transform? transform, string? modelName)
        {
            if (mesh == null)
                return;


            _meshes.Add(mesh);
            _transforms.Add(transform); // Transform can be null - this is handled in CreateCombinedMesh

            _totalVertexCount += (int)mesh.VertexCount;
            _totalIndexCount += mesh.IndexCount > 0 ? (int)mesh.IndexCount : (int)mesh.VertexCount; // CreateCombinedMesh creates one index for each vertex of a mesh without indices


            if (modelName == null)
                return;

            if (_meshes.Count == 1) // This is the first mesh
                GeneratedName = modelName;
            else if (!_isMaxModelNameLengthReached)
            {
                if (!AutoGenerateModelNames)
                {
                    GeneratedName = null;
                    return;
                }

                if (GeneratedName != null)
                    GeneratedName = GeneratedName + CombinedNamesSymbol + modelName;
                else
                    GeneratedName = modelName;

                if (GeneratedName.Length > _maxAutoGenerateModelNameLength)
                {
                    GeneratedName = null;
                    _isMaxModelNameLengthReached = true;
                }
            }
        }


        public StandardMesh? CreateCombinedMesh()
        {
            if (_totalVertexCount == 0 || _totalIndexCount == 0)
                return null;

            var vertices = new PositionNormalTextureVertex[_totalVertexCount];
            var indices = new int[_totalIndexCount];

            int lastVertexIndex = 0;
            int lastIndexIndex = 0;

            var meshBoundingBox = BoundingBox.Undefined;
            
            for (var meshIndex = 0; meshIndex < _meshes.Count; meshIndex++)
            {
                var mesh = _meshes[meshIndex];
                var meshTransform = _transforms[meshIndex];
                
                var meshVertices = MeshUtils.GetStandardVerticesArray(mesh, calculateMissingNormals: true);
                if (meshVertices == null || meshVertices.Length == 0)
                    continue;

                var verticesCount = meshVertices.Length;
                var vertexOffset = lastVertexIndex;

                // Add transformed vertices
                if (meshTransform == null)
                {
                    for (int i = 0; i < verticesCount; i++)
                    {
                        vertices[lastVertexIndex] = meshVertices[i];
                        lastVertexIndex++;
                    }
                }
                else
                {
                    var transformMatrix = meshTransform.Value;

                    // To correctly transform normals with Vector3.Transform we need to use the inverse transpose of the transform matrix
                    // This is because a normal is a direction vector (not a position vector) so we should not translate it.
                    // For correct transform of normals we need to use the inverse transpose of the matrix (there are exceptions!), but we can also just use the direct transform matrix.
                    var inverted = Matrix4x4.Invert(transformMatrix, out var inverseMatrix);
                    Matrix4x4 normalMatrix = inverted ? Matrix4x4.Transpose(inverseMatrix) : transformMatrix;

                    for (var verticeIndex = 0; verticeIndex < verticesCount; verticeIndex++)
                    {
                        vertices[lastVertexIndex] = new PositionNormalTextureVertex(
                            Vector3.Transform(meshVertices[verticeIndex].Position, transformMatrix),
                            Vector3.Transform(meshVertices[verticeIndex].Normal, normalMatrix),
                            meshVertices[verticeIndex].TextureCoordinate);

                        lastVertexIndex++;
                    }
                }

                // Add indices
                var indicesArray = (mesh is ITriangleIndicesMesh triangleIndicesMesh) ? triangleIndicesMesh.TriangleIndices :
                                       mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
                if (indicesArray != null && indicesArray.Length > 0)
                {
                    var indicesCount = indicesArray.Length;

                    for (var i = 0; i < indicesCount; i++)
                    {
                        indices[lastIndexIndex] = indicesArray[i] + vertexOffset;
                        lastIndexIndex++;
                    }
                }
                else
                {
                    // The Mesh does not have indices - create indices
                    for (var vertexIndex = 0; vertexIndex < verticesCount; vertexIndex++)
                    {
                        indices[lastIndexIndex] = vertexOffset + vertexIndex;
                        lastIndexIndex++;
                    }
                }


                mesh.BoundingBox.Transform(meshTransform, out var transformedBoundingBox); // the vertices above are transformed, so the bounds must be too
                meshBoundingBox.Add(transformedBoundingBox);
            }

            return new StandardMesh(vertices, indices, meshBoundingBox);
        }
    }


    /// <summary>
    /// Specifies the symbol that is used to join the names of the combined models.
    /// </summary>
    public static char CombinedNamesSymbol = '+';
    static bool _autoGenerateModelNames = true;
    static int _maxAutoGenerateModelNameLength = 30;

}
