/*
 * Tests that animations start from the right values, that a drag on a turned rotator circle yields
 * the angle moved, and how the OBJ importer treats unsupported and blank lines. The rotator test
 * renders a scene on the machine's Vulkan device, so the class runs in the shared device
 * collection.
 */
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class AnimationAndParserTests
{
    [Fact]
    public void Quaternion_animation_keeps_an_initial_rotation_that_sets_only_some_components()
    {
        var node = new GroupNode("node");
        var animation = AnimationBuilder.CreateTransformationAnimation();
        // Quaternion mode makes Initialize give the node a StandardQuaternionTransform, which the
        // cast below relies on.
        animation.UseQuaternionsRotation = true;
        animation.AddTarget(node);
        // 90 degrees about Z gives Z = W = sin 45 = cos 45, about 0.7071, with X and Y zero.
        var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2); // X and Y stay 0
        animation.SetInitialRotate(rotation);
        animation.SetTranslate(new Vector3(10, 0, 0));

        // Translation is animated too. The initial rotation must still survive even though it sets
        // only the Z and W components.
        animation.Initialize();

        var quaternion = ((StandardQuaternionTransform)node.Transform!).GetQuaternion();
        Assert.Equal(rotation.Z, quaternion.Z, 4);
        Assert.Equal(rotation.W, quaternion.W, 4);
    }

    [Fact]
    public void Camera_translate_with_a_single_Set_starts_from_the_current_position()
    {
        var camera = new TargetPositionCamera { TargetPosition = new Vector3(5, 0, 0), Distance = 50 };
        var animation = AnimationBuilder.CreateCameraAnimation(camera);
        // With one Set for TranslateX, Initialize must take the start from the camera, so
        // TargetPosition.X stays 5 rather than jumping to 10.
        animation.Set(CameraAnimatedProperties.TranslateX, 10);

        animation.Initialize();

        Assert.Equal(5f, camera.TargetPosition.X, 4);
    }

    [Fact] // uses the machine's Vulkan device as VulkanDeviceTests do
    public void ModelRotator_drag_on_a_rotated_circle_gives_the_angle_moved_on_that_circle()
    {
        // Needs a real Vulkan device on the machine. The view must be initialized and rendered
        // before Point3DTo2D gives screen points.
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 200, 200);
        view.Camera = new TargetPositionCamera { TargetPosition = Vector3.Zero, Distance = 300, Heading = 30, Attitude = -50 };
        var inputEventsManager = new ManualInputEventsManager(view);
        var rotator = new ModelRotator(inputEventsManager);
        scene.RootNode.Add(rotator.ModelRotatorGroupNode);
        rotator.SetRotation(90, 0, 0); // the Z circle now lies in the XZ plane
        view.Render(forceRender: true);

        // Both points lie 32.5 along X and ±32.5 along Z, so they are 90 degrees apart around the
        // Y axis in the XZ plane.
        var start = view.Point3DTo2D(new Vector3(32.5f, 0, 32.5f));
        var end = view.Point3DTo2D(new Vector3(32.5f, 0, -32.5f)); // 90 degrees further on that circle
        // The pointer hovers first, then is pressed and dragged, so the rotator sees the circle
        // under the pointer before the drag begins.
        inputEventsManager.ProcessPointerMoved(start, PointerButtons.None);
        inputEventsManager.ProcessPointerPressed(start, PointerButtons.Left);
        inputEventsManager.ProcessPointerMoved(end, PointerButtons.Left);

        // The absolute value is compared because the sign depends on the drag direction; a
        // tolerance of 1 degree allows for pixel rounding.
        Assert.Equal(90f, MathF.Abs(rotator.RotateZ), 1);
    }

    [Theory]
    [InlineData("maplib textures.mpl")]
    [InlineData("usemap texture.png")]
    public void Obj_texture_map_directives_are_not_taken_as_material_directives(string line)
    {
        // With IgnoreErrors on, the bad first line is recorded in Errors and reading goes on to
        // the vertex line.
        var importer = new ObjImporter { IgnoreErrors = true };

        importer.ReadObjFileData(new MemoryStream(Encoding.ASCII.GetBytes(line + "\nv 0 0 0\n")));

        Assert.Equal(new[] { "Invalid file format, ignored line at 1" }, importer.Errors);
    }

    [Fact]
    public void Obj_line_of_only_spaces_is_skipped_as_blank()
    {
        var importer = new ObjImporter { IgnoreErrors = false };

        var data = importer.ReadObjFileData(new MemoryStream(Encoding.ASCII.GetBytes("v 0 0 0\n  \nv 1 0 0\n")));

        Assert.Equal(2, data.Positions.Count);
    }
}
