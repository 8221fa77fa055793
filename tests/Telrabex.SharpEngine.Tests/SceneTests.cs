/*
 * Checks hit testing and axis titles. One test renders a red box on the scene's background layer
 * in front of a green box and casts a ray through both. Two tests build an axis node from a title
 * alone and check its title, its derived name and the title of a clone.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class SceneTests
{
    [Fact]
    public void Closest_hit_prefers_a_farther_normal_layer_node_to_a_nearer_background_layer_node()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 32, 32);
        // The near box spans z 15 to 25 and the far box z -5 to 5, so a ray from z 100 going down
        // z meets the near box first, at z 25, and the far one only at z 5.
        var near = new BoxModelNode(new Vector3(0, 0, 20), new Vector3(10, 10, 10), StandardMaterials.Red, "near") { CustomRenderingLayer = scene.BackgroundRenderingLayer };
        var far = new BoxModelNode(Vector3.Zero, new Vector3(10, 10, 10), StandardMaterials.Green, "far");
        scene.RootNode.Add(near);
        scene.RootNode.Add(far);
        view.Render();

        var hit = scene.GetClosestHitObject(new Ray(new Vector3(0, 0, 100), new Vector3(0, 0, -1)),
                                            customHitTestOptions: new HitTestOptions { BackgroundRenderingLayer = scene.BackgroundRenderingLayer });

        Assert.Same(far, hit?.HitSceneNode);
    }

    [Fact]
    public void Axis_created_with_a_title_and_no_text_creator_shows_that_title()
    {
        var axis = new AxisWithLabelsNode(axisTitle: "X");

        Assert.Equal(("X", "XAxis"), (axis.AxisTitle, axis.Name));
    }

    [Fact]
    public void Cloned_axis_takes_the_title_given_to_Clone()
    {
        var axis = new AxisWithLabelsNode(axisTitle: "X");

        Assert.Equal("Y", axis.Clone("Y").AxisTitle);
    }
}
