using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;

[assembly: AvaloniaTestApplication(typeof(Telrabex.SharpEngine.AvaloniaUI.Tests.TestAppBuilder))]

namespace Telrabex.SharpEngine.AvaloniaUI.Tests;

public static class TestAppBuilder
{
    // Skia drawing (not the headless stub), so rendered frames can be captured.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class SharpEngineSceneViewTests
{
    private static (Window Window, SharpEngineSceneView View, TargetPositionCamera Camera) ShowBox()
    {
        var view = new SharpEngineSceneView();
        view.Scene.RootNode.Add(new BoxModelNode(Vector3.Zero, new Vector3(10, 10, 10), "box") { Material = StandardMaterials.Red });
        var camera = new TargetPositionCamera { TargetPosition = Vector3.Zero, Distance = 50, Heading = 30, Attitude = -20 };
        view.SceneView.Camera = camera;
        // Set on the engine's SceneView only: the control itself stays transparent, so colour in
        // the frame comes from the engine's rendered image.
        view.SceneView.BackgroundColor = new Color4(0.2f, 0.4f, 0.6f, 1f);

        var window = new Window { Width = 64, Height = 48, Content = view };
        window.Show();
        for (int i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        return (window, view, camera);
    }

    [AvaloniaFact] // no GPU interop on the headless (and Linux D3D-less) compositor: the WriteableBitmap path shows the scene
    public void Scene_view_with_a_box_shows_the_rendered_scene()
    {
        var (window, view, _) = ShowBox();

        using var frame = window.CaptureRenderedFrame()!;
        using var pixels = frame.Lock();

        Assert.Equal(PresentationTypes.WriteableBitmap, view.PresentationType);
        Assert.Equal(new PixelSize(64, 48), frame.PixelSize);
        var centre = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(pixels.Address + (24 * pixels.RowBytes) + 32 * 4, centre, 0, 4);
        Assert.Equal(new byte[] { 0x33, 0x66, 0x99, 0xFF }, centre); // RGBA of the engine's background
        window.Close();
    }

    [AvaloniaFact]
    public void Pointer_drag_turns_the_camera()
    {
        var (window, view, camera) = ShowBox();
        _ = new MouseCameraController(view);

        window.MouseDown(new Point(20, 20), MouseButton.Left);
        window.MouseMove(new Point(30, 20), RawInputModifiers.LeftMouseButton); // past the controller's move threshold: starts the rotation
        window.MouseMove(new Point(40, 20), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(40, 20), MouseButton.Left);

        Assert.NotEqual(30f, camera.Heading);
        Assert.Equal(-20f, camera.Attitude);
        window.Close();
    }
}
