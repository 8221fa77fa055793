using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Tests;

public class CameraAndVertexTests
{
    [Fact]
    public void FirstPersonCamera_RotateTo_without_animation_keeps_angle_given_as_NaN()
    {
        var camera = new FirstPersonCamera { Heading = 30, Attitude = -10 };

        camera.RotateTo(float.NaN, 20);

        Assert.Equal(30, camera.Heading);
        Assert.Equal(20, camera.Attitude);
    }
}
