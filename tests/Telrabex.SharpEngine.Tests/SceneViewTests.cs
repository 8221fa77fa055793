/*
 * Exercises a scene view: a pixels node's world bounding box after new positions, raw image output
 * in a chosen format or into a given image, and the shared handle type of the back buffer. It also
 * runs rendering steps that contain nested and empty groups. Each GPU test creates its own device,
 * scene and view and initializes the view at 32 by 32 pixels before use.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class SceneViewTests
{
    [Fact]
    public void Pixels_world_bounding_box_follows_the_box_given_to_UpdatePositions()
    {
        using var scene = new Scene("scene");
        var pixels = new PixelsNode(new[] { Vector3.Zero, Vector3.One }, new BoundingBox(Vector3.Zero, Vector3.One), Color4.White);
        scene.RootNode.Add(pixels);
        scene.RootNode.Update();
        pixels.CleanDirtyFlags(); // as after a rendered frame

        var newBox = new BoundingBox(Vector3.Zero, new Vector3(5));
        // The box passed here, not one computed from the positions, is what the assertion below
        // expects as the world box.
        pixels.UpdatePositions(newBox);
        scene.RootNode.Update();

        Assert.Equal(newBox, pixels.WorldBoundingBox);
    }

    [Fact]
    public void Rendered_raw_image_has_a_row_stride_and_the_format_of_its_bytes_and_fills_a_given_image()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view") { BackgroundColor = new Color4(1, 0, 0, 1) };
        view.Initialize(device, 32, 32);

        var bgraImage = view.RenderToRawImageData(format: StandardBitmapFormats.Bgra);
        var givenImage = new RawImageData(32, 32, 32 * 4, Format.R8G8B8A8Unorm, new byte[32 * 32 * 4]);
        view.RenderToRawImageData(givenImage);

        // The stride is 32 pixels of 4 bytes, so 128 bytes per row.
        Assert.Equal((32 * 4, Format.B8G8R8A8Unorm), (bgraImage.Stride, bgraImage.Format));
        // The given image is R8G8B8A8, so the red background gives 255, 0, 0, 255 for its first
        // pixel; in BGRA order the same red would read 0, 0, 255, 255.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, givenImage.Data[..4]);
    }

    [Fact]
    public void Back_buffer_is_created_with_the_shared_handle_type_asked_for()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32, backBufferSharedHandleType: ExternalMemoryHandleTypeFlags.OpaqueFd);

        Assert.Equal(ExternalMemoryHandleTypeFlags.OpaqueFd, view.SwapChain.SharedHandleType);
    }

    [Fact]
    public void Steps_after_a_nested_group_that_ends_its_parent_and_after_an_empty_group_still_run()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        var outer = new RenderingStepsGroup(view.RenderingSteps, "outer");
        // Inner is the last and only child of outer, so outer's run ends with a nested group.
        var inner = new RenderingStepsGroup(outer.Children, "inner");
        inner.Children.Add(new NoOpStep(view));
        outer.Children.Add(inner);
        var empty = new RenderingStepsGroup(view.RenderingSteps, "empty");
        // Both groups go in front of the view's first step, outer and then empty, and empty has no
        // children.
        view.RenderingSteps.AddBefore(view.RenderingSteps.FirstRenderingStep!, outer, empty);
        var finished = new List<string>();
        outer.AfterRunningStep += (_, _) => finished.Add("outer");
        empty.AfterRunningStep += (_, _) => finished.Add("empty");

        view.Render();

        Assert.Equal(new[] { "outer", "empty" }, finished);
    }

    private sealed class NoOpStep(SceneView view) : RenderingStep(view, "no-op")
    {
        protected override bool OnRun(RenderingContext renderingContext) => true;
    }
}
