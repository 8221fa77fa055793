using System.Numerics;
using SharpGLTF.Schema2;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Vulkan;
using GltfMaterial = SharpGLTF.Schema2.Material;
using Material = Telrabex.SharpEngine.Materials.Material;

namespace Telrabex.SharpEngine.glTF;

/// <summary>
/// Imports binary glTF (.glb) files into a <see cref="GroupNode"/> hierarchy. The file is read with SharpGLTF;
/// each glTF node becomes a GroupNode with the node's local matrix as its Transform and each triangle primitive
/// becomes a <see cref="MeshModelNode"/> with a <see cref="StandardMesh"/>.
/// </summary>
public class glTFImporter
{
    private readonly IBitmapIO? _bitmapIO;
    private readonly Dictionary<int, Material> _materials = new();
    private ModelRoot? _model;

    /// <summary>Reads animations. This importer reads static geometry only: when set and the file holds animations, a warning says they were skipped.</summary>
    public bool ReadAnimations { get; set; } = true;

    /// <summary>Reads skeletal animation (skins). Skins are not applied: when set and the file holds skins, a warning says so.</summary>
    public bool ReadSkeletalAnimation { get; set; } = true;

    /// <summary>When true, glTF materials become <see cref="PhysicallyBasedMaterial"/>; otherwise <see cref="StandardMaterial"/> with the base color as diffuse color.</summary>
    public bool UsePbrMaterial { get; set; }

    /// <summary>Receives import messages (for example why reading failed).</summary>
    public Action<LogLevels, string>? LoggerCallback { get; set; }

    /// <param name="bitmapIO">Bitmap loader for the embedded textures (may be null).</param>
    /// <param name="gpuDevice">Gpu device; may be null: the materials create their GPU resources when the nodes are added to a scene.</param>
    public glTFImporter(IBitmapIO? bitmapIO, VulkanDevice? gpuDevice)
    {
        _bitmapIO = bitmapIO;
    }

    /// <summary>Reads a .glb stream and returns the root GroupNode, or null when the stream could not be read (the reason goes to <see cref="LoggerCallback"/>).</summary>
    public GroupNode? Import(Stream glbStream)
    {
        Clear();
        try
        {
            _model = ModelRoot.ReadGLB(glbStream, new ReadSettings());
        }
        catch (Exception ex)
        {
            LoggerCallback?.Invoke(LogLevels.Error, "Error reading glTF file: " + ex.Message);
            return null;
        }

        if (ReadAnimations && _model.LogicalAnimations.Count > 0)
            LoggerCallback?.Invoke(LogLevels.Warn, "glTF animations are not imported.");
        if (ReadSkeletalAnimation && _model.LogicalSkins.Count > 0)
            LoggerCallback?.Invoke(LogLevels.Warn, "glTF skins are not imported.");

        var scene = _model.DefaultScene ?? _model.LogicalScenes.FirstOrDefault();
        var root = new GroupNode(scene?.Name);
        foreach (var node in scene?.VisualChildren ?? [])
            root.Add(ConvertNode(node));

        return root;
    }

    /// <summary>Drops the references to the last read glTF model and its materials.</summary>
    public void Clear()
    {
        _model = null;
        _materials.Clear();
    }

    private GroupNode ConvertNode(Node node)
    {
        var groupNode = new GroupNode(node.Name);
        var localMatrix = node.LocalMatrix;
        if (!localMatrix.IsIdentity)
            groupNode.Transform = new MatrixTransform(localMatrix);

        foreach (var primitive in node.Mesh?.Primitives ?? [])
        {
            var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array().ToArray();
            var triangleIndices = primitive.GetTriangleIndices()
                .SelectMany(triangle => new[] { triangle.A, triangle.B, triangle.C })
                .ToArray();
            if (positions is not { Length: > 0 } || triangleIndices.Length == 0)
                continue;

            var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().ToArray();
            var textureCoordinates = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().ToArray();
            var vertices = PositionNormalTextureVertex.CreateArray(positions, normals, textureCoordinates, out var boundingBox);
            var name = node.Name ?? node.Mesh!.Name;
            var mesh = new StandardMesh(vertices, triangleIndices, boundingBox, name);

            var meshModelNode = new MeshModelNode(mesh, name);
            if (primitive.Material is { } gltfMaterial)
                meshModelNode.Material = GetMaterial(gltfMaterial);

            groupNode.Add(meshModelNode);
        }

        foreach (var child in node.VisualChildren)
            groupNode.Add(ConvertNode(child));

        return groupNode;
    }

    private Material GetMaterial(GltfMaterial gltfMaterial)
    {
        if (_materials.TryGetValue(gltfMaterial.LogicalIndex, out var material))
            return material;

        var baseColorChannel = gltfMaterial.FindChannel("BaseColor");
        var baseColor = baseColorChannel?.Color ?? Vector4.One;
        var color = new Color4(baseColor.X, baseColor.Y, baseColor.Z, baseColor.W);

        if (UsePbrMaterial)
        {
            var metallicRoughness = gltfMaterial.FindChannel("MetallicRoughness");
            var pbrMaterial = new PhysicallyBasedMaterial(
                color,
                metallicRoughness?.GetFactor("MetallicFactor") ?? 1f,
                metallicRoughness?.GetFactor("RoughnessFactor") ?? 1f,
                gltfMaterial.Name);

            // The texture is loaded when the material gets a scene and GpuDevice.
            var image = baseColorChannel?.Texture?.PrimaryImage?.Content;
            if (image is { IsEmpty: false } memoryImage)
                pbrMaterial.SetTextureMap(TextureMapTypes.BaseColor, new MemoryStream(memoryImage.Content.ToArray()),
                                          (gltfMaterial.Name ?? "texture") + "." + memoryImage.FileExtension, _bitmapIO);

            material = pbrMaterial;
        }
        else
        {
            material = new StandardMaterial(color, gltfMaterial.Name);
        }

        _materials[gltfMaterial.LogicalIndex] = material;
        return material;
    }
}
