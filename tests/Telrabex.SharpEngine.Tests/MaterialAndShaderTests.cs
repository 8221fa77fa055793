/*
 * Checks two material-side helpers. The first is the C# source text produced for vector arrays,
 * including the default array name chosen from the element type. The second is how a physically
 * based material records the sampler type when its base color texture is replaced. The texture
 * test builds three one-pixel white GPU images on one device and sets each in turn as the base
 * color map, keeping a single texture map entry throughout.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")] // one device at a time: the test classes that create one run one after another
public class MaterialAndShaderTests
{
    [Fact]
    public void Vector_array_code_declares_arrays_of_the_arrays_own_vector_type()
    {
        // Each component is printed with two decimals and an f suffix, so 2.5 becomes 2.50f.
        // Without arrayName, a Vector3 array is named positions.
        Assert.Equal("var uvs = new Vector2[]\n{\n    new Vector2(1.00f, 2.50f)\n};", new[] { new Vector2(1, 2.5f) }.ToCSharpString(arrayName: "uvs"));
        Assert.Equal("var positions = new Vector3[]\n{\n    new Vector3(1.00f, 2.00f, 3.00f)\n};", new[] { new Vector3(1, 2, 3) }.ToCSharpString());
    }

    [Fact]
    public void Replacing_a_texture_map_uses_the_given_sampler_type_and_keeps_the_old_one_for_Other()
    {
        using var device = VulkanDevice.Create();
        var pixel = new RawImageData(1, 1, 4, Format.R8G8B8A8Unorm, new byte[] { 255, 255, 255, 255 });
        using var first = new GpuImage(device, pixel, false, "pixel");
        using var second = new GpuImage(device, pixel, false, "pixel");
        using var third = new GpuImage(device, pixel, false, "pixel");
        var material = new PhysicallyBasedMaterial("pbr");

        material.SetTextureMap(TextureMapTypes.BaseColor, first, CommonSamplerTypes.Mirror);
        material.SetTextureMap(TextureMapTypes.BaseColor, second, CommonSamplerTypes.Clamp);
        // Setting the same map type again replaces the entry instead of adding one, and takes the
        // new Clamp sampler type in place of Mirror.
        Assert.Equal(CommonSamplerTypes.Clamp, Assert.Single(material.TextureMaps).TextureSamplerType);

        material.SetTextureMap(TextureMapTypes.BaseColor, third, (GpuSampler?)null); // no sampler object: the sampler type stays
        Assert.Equal(CommonSamplerTypes.Clamp, Assert.Single(material.TextureMaps).TextureSamplerType);
    }
}
