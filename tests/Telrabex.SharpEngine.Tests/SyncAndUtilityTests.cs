/*
 * Covers re-initializing a view's back buffers, image-available semaphore lookup, Bezier positions
 * through a closed path, a camera controller's quick zoom, and index bookkeeping in a dynamic
 * memory block.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class SyncAndUtilityTests
{
    [Fact]
    public void Scene_view_initialized_again_with_more_swap_chain_images_renders_the_next_frames()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        view.DisposeBackBuffers();
        // No device is passed here; the view reuses the one given to the first Initialize.
        view.Initialize(32, 32, preferredSwapChainImagesCount: 2);

        // The && runs the second Render only if the first returns true, so both frames must
        // succeed for the test to pass.
        Assert.True(view.Render(forceRender: true) && view.Render(forceRender: true));
    }

    [Fact]
    public void Image_available_semaphore_set_for_frame_zero_is_found()
    {
        using var device = VulkanDevice.Create(o => o.PreferredSwapChainImagesCount = 2);
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);

        // Tags image-available semaphore 0 with the view's current frame number, so the lookup
        // below has a semaphore for this frame.
        view.SetImageAvailableSemaphoreFrameNumber(0, view.FrameNumber);

        Assert.NotEqual(default(Telrabex.Vulkan.Semaphore), view.GetImageAvailableSemaphore());
    }

    [Fact]
    public void Bezier_curve_through_a_path_that_returns_to_its_start_has_finite_positions()
    {
        var positions = BezierCurve.CreateBezierCurvePositionsThroughPoints(new[] { Vector3.Zero, new Vector3(10, 0, 0), Vector3.Zero }, 4);

        Assert.All(positions, p => Assert.True(float.IsFinite(p.X)));
    }

    [Fact]
    public void Quick_zoom_to_the_pointer_position_restores_the_camera_rotation_center_when_the_pointer_is_released()
    {
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        var camera = new FreeCamera { RotationCenterPosition = new Vector3(1, 2, 3) };
        view.Camera = camera;
        var controller = new ManualPointerCameraController(view)
        {
            ZoomMode = CameraZoomMode.PointerPosition,
            QuickZoomConditions = PointerAndKeyboardConditions.RightPointerButtonPressed,
            PointerMoveThreshold = 0,
            CustomRotationCenterPositionProvider = (_, _) => new Vector3(10, 0, 0)
        };

        controller.ProcessPointerPressed(new Vector2(5, 5), PointerButtons.Right, KeyboardModifiers.None);
        controller.ProcessPointerReleased(PointerButtons.None, KeyboardModifiers.None);

        Assert.Equal(new Vector3(1, 2, 3), camera.RotationCenterPosition);
    }

    [Fact]
    public void Memory_block_keeps_the_last_used_index_when_freeing_the_top_index_above_a_free_one()
    {
        var block = new DynamicMemoryBlock<int>(10);
        block.GetNextFreeIndex();
        block.GetNextFreeIndex();
        block.GetNextFreeIndex();
        // The test takes the three calls to hand out 0, 1 and 2; freeing 1 first leaves a gap just
        // below the top index 2.
        block.FreeIndex(1);

        block.FreeIndex(2);

        Assert.Equal(0, block.LastUsedIndex);
    }
}
