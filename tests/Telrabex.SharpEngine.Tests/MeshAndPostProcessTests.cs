/*
 * Covers GPU buffer creation for a mesh without indices, texture handling in the OBJ material
 * converter and the weights of the Gaussian blur post process. The OBJ tests give the converter a
 * one-pixel red PNG made in memory, either through a resource resolver or from a temporary
 * directory, and dispose the resulting texture themselves. The blur test reaches the protected
 * weight calculation through a small subclass.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.ObjFile;
using Telrabex.SharpEngine.PostProcessing;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")] // one device at a time: the test classes that create one run one after another
public class MeshAndPostProcessTests
{
    private static byte[] CreatePng()
    {
        using var stream = new MemoryStream();
        // The pixel is opaque red, encoded to PNG bytes that every test in the class can reuse.
        var image = new RawImageData(1, 1, 4, Format.R8G8B8A8Unorm, new byte[] { 255, 0, 0, 255 });
        new PngBitmapIO().SaveBitmap(image, stream, ".png");
        return stream.ToArray();
    }

    [Fact]
    public async Task CreateGpuBuffersAsync_creates_only_a_vertex_buffer_for_a_mesh_without_triangle_indices()
    {
        using var device = VulkanDevice.Create();
        var mesh = new TriangleMesh<Vector3>(new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, null, "points");

        await mesh.CreateGpuBuffersAsync(device);

        Assert.NotNull(mesh.VertexBuffer);
        // With null triangle indices, only the vertex buffer is created.
        Assert.Null(mesh.IndexBuffer);
        mesh.Dispose();
    }

    [Fact]
    public void Obj_materials_that_share_a_texture_both_get_the_texture()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        var png = CreatePng();
        // Every resource request gets a new stream over the same PNG bytes, so each read starts at
        // the beginning of the image.
        var converter = new ObjFileToSceneNodesConverter(new PngBitmapIO(), scene, device) { ResolveResourceFunc = _ => new MemoryStream(png) };

        var first = (StandardMaterial)converter.Convert(new ObjMaterial("first") { DiffuseTexture = "wood.png" });
        var second = (StandardMaterial)converter.Convert(new ObjMaterial("second") { DiffuseTexture = "wood.png" });

        Assert.NotNull(first.DiffuseTexture);
        // The same instance means the second material reuses the texture loaded for the same file
        // name instead of loading it again.
        Assert.Same(first.DiffuseTexture, second.DiffuseTexture);
        first.DiffuseTexture!.Dispose();
    }

    [Fact]
    public void Obj_texture_name_with_a_leading_separator_is_found_in_the_textures_directory()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(directory, "wood.png"), CreatePng());
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        var converter = new ObjFileToSceneNodesConverter(new PngBitmapIO(), scene, device) { TexturesDirectory = directory };

        // The name starts with a backslash, yet the converter must still resolve it to wood.png in
        // TexturesDirectory.
        var material = (StandardMaterial)converter.Convert(new ObjMaterial("material") { DiffuseTexture = "\\wood.png" });

        Assert.NotNull(material.DiffuseTexture);
        material.DiffuseTexture!.Dispose();
        Directory.Delete(directory, recursive: true);
    }

    private sealed class GaussianBlurWeights : GaussianBlurPostProcess
    {
        public GaussianBlurWeights(int filterSize) : base(isVerticalBlur: false, filterSize) { }

        public float[] GetWeights()
        {
            var weights = new float[FilterSize];
            // This calls the protected calculation for a horizontal pass over a 100 by 100 size,
            // with null as the first argument, and throws away the offsets array.
            FillOffsetsAndWeights(null!, isVerticalPass: false, 100, 100, new float[FilterSize], weights);
            return weights;
        }
    }

    [Theory]
    [InlineData(3)]
    [InlineData(1)]
    public void Gaussian_blur_weights_of_the_symmetric_kernel_sum_to_one(int filterSize)
    {
        var weights = new GaussianBlurWeights(filterSize) { BlurStandardDeviation = 10 }.GetWeights(); // a wide blur cut off by the filter size

        // With a standard deviation of 10 the kernel is cut off by the filter size, so the sum can
        // reach 1 only if the weights are normalized. With filter size 1, weights[0] stands alone
        // and must itself be 1.
        Assert.Equal(1f, weights[0] + 2 * weights.Skip(1).Sum(), 4); // the center tap once, the others on both sides
    }
}
