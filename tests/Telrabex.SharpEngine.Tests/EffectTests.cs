using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")] // one device at a time: the test classes that create one run one after another
public class EffectTests
{
    [Fact]
    public void DepthOnlyEffect_GetDefault_returns_the_depth_only_effect()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);

        Assert.IsType<DepthOnlyEffect>(DepthOnlyEffect.GetDefault(scene));
    }
}
