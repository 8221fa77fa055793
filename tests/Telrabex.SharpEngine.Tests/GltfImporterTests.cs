/*
 * Builds a one-triangle glTF scene in memory with SharpGLTF, writes it as GLB and imports it with
 * glTFImporter. It checks the mesh, the node transform and the PBR material on the resulting scene
 * node. It then feeds four bytes of junk to check that the importer returns null and logs exactly
 * one error through LoggerCallback. The same importer instance serves both imports, so the
 * messages list is shared.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Schema2;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.glTF;

namespace Telrabex.SharpEngine.Tests;

public class GltfImporterTests
{
    [Fact]
    public void Import_reads_a_glb_triangle_node_with_transform_and_base_color_and_returns_null_for_bad_data()
    {
        var model = ModelRoot.CreateModel();
        var positions = new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY };
        var accessor = model.CreateAccessor();
        // The buffer view holds the raw bytes of the three Vector3 positions. The accessor reads
        // them as 3 VEC3 elements starting at offset 0.
        accessor.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(positions.AsSpan()).ToArray()), 0, 3,
                               new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC3));
        var primitive = model.CreateMesh("tri").CreatePrimitive();
        primitive.SetVertexAccessor("POSITION", accessor);
        primitive.Material = model.CreateMaterial("red");
        primitive.Material.InitializePBRMetallicRoughness();
        // FindChannel returns a nullable struct. The color is set on this local copy, which is
        // assumed to write through to the material.
        var baseColor = primitive.Material.FindChannel("BaseColor")!.Value;
        baseColor.Color = new Vector4(1, 0, 0, 1);
        primitive.Material.FindChannel("MetallicRoughness")!.Value.SetFactor("RoughnessFactor", 0.5f);
        var gltfNode = model.UseScene(0).CreateNode("part");
        gltfNode.Mesh = primitive.LogicalParent;
        // The node is moved by 5 on X, so the vertex at UnitX should land at (6, 0, 0) in world
        // space.
        gltfNode.LocalMatrix = Matrix4x4.CreateTranslation(5, 0, 0);
        using var glb = new MemoryStream();
        model.WriteGLB(glb);
        // WriteGLB leaves the stream at its end, so it is rewound before import.
        glb.Position = 0;

        var messages = new List<string>();
        // Each log entry is stored as "Level: message". The last assertion relies on that prefix
        // to find the error.
        var importer = new glTFImporter(null, null!) { UsePbrMaterial = true, LoggerCallback = (level, message) => messages.Add(level + ": " + message) };
        var root = importer.Import(glb)!;

        var nodes = new List<(MeshModelNode Node, Matrix4x4 World)>();
        // ForEachChild passes each mesh node together with the world matrix accumulated from its
        // parents, starting from identity.
        root.ForEachChild<MeshModelNode>(Matrix4x4.Identity, (node, world) => nodes.Add((node, world)));
        var (meshNode, worldMatrix) = Assert.Single(nodes);
        var mesh = Assert.IsType<StandardMesh>(meshNode.Mesh);
        Assert.Equal(3, mesh.Vertices!.Length);
        Assert.Equal(3, mesh.TriangleIndices!.Length);
        // The node's own transform (identity when null) is applied before the parents' world
        // matrix, following System.Numerics row-vector order. (1,0,0) plus the translation of 5
        // gives (6,0,0).
        Assert.Equal(new Vector3(6, 0, 0), Vector3.Transform(mesh.Vertices[1].Position, (meshNode.Transform?.Value ?? Matrix4x4.Identity) * worldMatrix));
        var material = Assert.IsType<PhysicallyBasedMaterial>(meshNode.Material);
        Assert.Equal(new Color4(1, 0, 0, 1), material.BaseColor);
        Assert.Equal(0.5f, material.Roughness);

        // Four arbitrary bytes are not a GLB, so Import returns null and logs exactly one entry.
        Assert.Null(importer.Import(new MemoryStream(new byte[] { 1, 2, 3, 4 })));
        Assert.StartsWith("Error: ", Assert.Single(messages));
    }
}
