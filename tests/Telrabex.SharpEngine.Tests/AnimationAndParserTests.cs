using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Tests;

public class AnimationAndParserTests
{
    [Fact]
    public void Quaternion_animation_keeps_an_initial_rotation_that_sets_only_some_components()
    {
        var node = new GroupNode("node");
        var animation = AnimationBuilder.CreateTransformationAnimation();
        animation.UseQuaternionsRotation = true;
        animation.AddTarget(node);
        var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2); // X and Y stay 0
        animation.SetInitialRotate(rotation);
        animation.SetTranslate(new Vector3(10, 0, 0));

        animation.Initialize();

        var quaternion = ((StandardQuaternionTransform)node.Transform!).GetQuaternion();
        Assert.Equal(rotation.Z, quaternion.Z, 4);
        Assert.Equal(rotation.W, quaternion.W, 4);
    }
}
