/*
 * Checks when rendering layers sort again and how layers and views set up drawing. The sort tests
 * add rendering items with no scene node and sort once. They then change an item's sort value or
 * world bounds, raise the matching dirty flag on the rendering context and expect Sort to report a
 * new order. Other tests cover toggling sorting, the aspect ratio given to a custom camera on a
 * shrunk custom viewport, and the clear color of a half-transparent background read back from a 32
 * by 32 render.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")] // one device at a time: the test classes that create one run one after another
public class RenderingLayerTests
{
    [Fact]
    public void Material_sorted_layer_is_sorted_again_when_a_material_changes()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        var context = new RenderingContext(view);
        var camera = new TargetPositionCamera();
        var first = new RenderingItem { StateSortValue = 2 };
        var second = new RenderingItem { StateSortValue = 1 };
        using var layer = new MaterialSortedRenderingLayer("layer");
        layer.Add(first, null!);
        layer.Add(second, null!);
        // After this first sort, second (value 1) comes before first (value 2).
        layer.Sort(context, camera, false);

        // Lowering first to 0 changes the order only if the layer sorts again, which the
        // MaterialChanged flag must trigger.
        first.StateSortValue = 0;
        context.UpdateDirtyFlags(SceneDirtyFlags.MaterialChanged, SceneViewDirtyFlags.None);

        // Sort returns true for a new sort, and first, now with the lowest value of 0, leads.
        Assert.True(layer.Sort(context, camera, false));
        Assert.Same(first, layer[0]);
    }

    [Fact]
    public void Camera_distance_sorted_layer_is_sorted_again_when_objects_move()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        var context = new RenderingContext(view);
        var camera = new FirstPersonCamera { CameraPosition = Vector3.Zero };
        // Seen from the camera at the origin, near lies closer than far. Moving near to 18..19
        // later makes it the farthest item.
        var near = new RenderingItem { WorldBoundingBox = new BoundingBox(new Vector3(1), new Vector3(2)) };
        var far = new RenderingItem { WorldBoundingBox = new BoundingBox(new Vector3(8), new Vector3(9)) };
        using var layer = new CameraDistanceSortedRenderingLayer("layer", containsTransparentObjects: true);
        layer.Add(near, null!);
        layer.Add(far, null!);
        layer.Sort(context, camera, false);

        near.WorldBoundingBox = new BoundingBox(new Vector3(18), new Vector3(19));
        // The world-matrix dirty flag tells the layer that objects moved, so it must measure the
        // distances again and put near, now the farthest item, first.
        context.UpdateDirtyFlags(SceneDirtyFlags.SceneNodesWorldMatrixChanged, SceneViewDirtyFlags.None);

        Assert.True(layer.Sort(context, camera, false));
        Assert.Same(near, layer[0]); // distant objects first
    }

    [Fact]
    public void Sorted_layer_is_read_after_sorting_is_turned_off_and_on_again()
    {
        var item = new RenderingItem();
        using var layer = new MaterialSortedRenderingLayer("layer");
        layer.Add(item, null!);
        layer.Sort(null!, null!, false); // one item: sorted without a rendering context

        // After sorting is switched off and on again, both indexing and enumeration must still
        // return the single item.
        layer.IsSortingEnabled = false;
        layer.IsSortingEnabled = true;

        Assert.Same(item, layer[0]);
        Assert.Equal(new[] { item }, layer);
    }

    [Fact]
    public void Custom_camera_aspect_ratio_follows_a_viewport_reduced_by_negative_sizes()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        var camera = new TargetPositionCamera();
        // The negative width and height reduce the view size, to 32 - 16 = 16 wide and 32 - 8 = 24
        // high.
        var layer = new RenderingLayer("custom") { CustomCamera = camera, CustomViewport = new Viewport(0, 0, -16, -8, 0, 1) };
        scene.AddRenderingLayerAfter(layer, scene.OverlayRenderingLayer);

        // Fetching the descriptor set for this layer is what sets up the custom camera for the
        // reduced viewport.
        layer.GetCustomSceneDescriptorSet(view.RenderingContext);

        // 16 / 24 gives an aspect ratio of about 0.667, checked to three decimals.
        Assert.Equal((32f - 16) / (32 - 8), camera.AspectRatio, 3);
    }

    [Fact] // the background is drawn without a licence
    public void Half_transparent_background_is_cleared_premultiplied_by_its_alpha()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        view.BackgroundColor = new Color4(0.4f, 0.8f, 0.4f, 0.5f);

        var image = view.RenderToRawImageData(format: StandardBitmapFormats.Rgba);

        // Multiplying 0.4, 0.8 and 0.4 by alpha 0.5 gives 0.2, 0.4 and 0.2, which are 51, 102 and
        // 51 out of 255 (0x33, 0x66, 0x33). Alpha 0.5 gives 127.5, which rounds to 128 (0x80).
        Assert.Equal(new byte[] { 0x33, 0x66, 0x33, 0x80 }, image.Data[..4]); // top-left pixel
    }
}
