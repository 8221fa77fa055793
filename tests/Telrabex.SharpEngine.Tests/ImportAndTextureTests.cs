/*
 * Checks three import and loading paths: the STL importer, which must tell binary files from ASCII
 * ones even when a binary header begins with the word solid; the total transform given to a mesh
 * model that has none of its own; and the texture loader's cleanup after a failed load. The STL
 * test builds a one-triangle binary file by hand and compares its positions with those parsed from
 * an equivalent ASCII text. The texture test needs a Vulkan device, so the class joins the shared
 * device collection.
 */
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class ImportAndTextureTests
{
    [Fact]
    public void Binary_stl_whose_header_starts_with_solid_is_read_as_binary()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            // Binary STL starts with an 80-byte header. Copying the text in at offset 0 leaves the
            // rest zero, so a reader that only checks for a leading solid would take this file for
            // ASCII.
            var header = new byte[80];
            Encoding.ASCII.GetBytes("solid part exported as binary").CopyTo(header, 0);
            writer.Write(header);
            writer.Write(1); // triangles count
            // The normal is (0,0,1) and the corners are (0,0,0), (1,0,0) and (0,1,0), the same
            // facet as the ASCII text below.
            foreach (var value in new float[] { 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0 }) // normal and 3 positions
                writer.Write(value);
            // This is the two-byte attribute count that closes every binary facet record.
            writer.Write((ushort)0);
        }

        var modelNode = new StlImporter().Import(stream.ToArray());

        var vertices = ((StandardMesh)modelNode.Mesh!).Vertices!;
        Assert.Equal(new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, vertices.Select(v => v.Position));

        var asciiStl = "solid part\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid part\n";
        var asciiVertices = ((StandardMesh)new StlImporter().Import(Encoding.ASCII.GetBytes(asciiStl)).Mesh!).Vertices!;
        Assert.Equal(vertices.Select(v => v.Position), asciiVertices.Select(v => v.Position));
    }

    [Fact]
    public void Model_without_own_transform_gets_the_parent_transform()
    {
        var modelNode = new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, Vector3.One), StandardMaterials.Red, "box");
        var parentTransform = new TranslateTransform(1, 2, 3);

        var totalTransform = TransformationUtils.GetTotalMeshTransform(modelNode, parentTransform);

        Assert.Equal(new Vector3(1, 2, 3), totalTransform.TransformPosition(Vector3.Zero));
    }

    [Fact]
    public async Task Failed_texture_loads_do_not_leave_a_background_task_running()
    {
        using var device = VulkanDevice.Create();
        var bitmapIO = new PngBitmapIO();

        await Assert.ThrowsAsync<FileNotFoundException>(() => TextureLoader.CreateTextureAsync("missing-texture.png", device, bitmapIO));
        // A missing file and bytes that are not a PNG are two different failures, and each must
        // leave the loader's background-task flag cleared.
        Assert.False(TextureLoader.IsAnyBackgroundTaskRunning);

        await Assert.ThrowsAnyAsync<Exception>(() => TextureLoader.CreateTextureAsync(new MemoryStream(new byte[] { 1, 2, 3, 4 }), "broken.png", device, bitmapIO));
        Assert.False(TextureLoader.IsAnyBackgroundTaskRunning);
    }
}
