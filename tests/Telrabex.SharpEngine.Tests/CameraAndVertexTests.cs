/*
 * Tests camera rotation with a NaN angle, direction recovery from a look-at view matrix, vertex
 * creation when texture coordinates outnumber positions, and forced reallocation in RawImageData.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Tests;

public class CameraAndVertexTests
{
    [Fact]
    public void Cameras_RotateTo_without_animation_keep_angle_given_as_NaN()
    {
        var camera = new FirstPersonCamera { Heading = 30, Attitude = -10 };

        // NaN for heading keeps the current 30 while attitude moves to 20; the
        // TargetPositionCamera check below does the reverse.
        camera.RotateTo(float.NaN, 20);

        Assert.Equal(30, camera.Heading);
        Assert.Equal(20, camera.Attitude);

        var targetCamera = new TargetPositionCamera { Heading = 30, Attitude = -10 };
        targetCamera.RotateTo(40, float.NaN);
        Assert.Equal(40, targetCamera.Heading);
        Assert.Equal(-10, targetCamera.Attitude);
    }

    [Fact]
    public void MatrixCamera_look_and_up_directions_follow_a_look_at_view()
    {
        // The view looks from the origin toward +X with +Z up. The projection is identity, so only
        // the view matrix sets the two directions.
        var camera = new MatrixCamera(Matrix4x4.CreateLookAt(Vector3.Zero, new Vector3(1, 0, 0), new Vector3(0, 0, 1)), Matrix4x4.Identity);

        Assert.Equal(new Vector3(1, 0, 0), camera.GetLookDirection());
        Assert.Equal(new Vector3(0, 0, 1), camera.GetUpDirection());
    }

    [Fact]
    public void PositionNormalTextureVertex_keeps_texture_coordinates_from_a_longer_array()
    {
        var positions = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0) };
        var normals = new[] { Vector3.UnitZ, Vector3.UnitZ };
        // Three texture coordinates for two positions. Each vertex must take the coordinate at its
        // own index, and the extra one is unused.
        var textureCoordinates = new[] { new Vector2(0.1f, 0.2f), new Vector2(0.3f, 0.4f), new Vector2(0.5f, 0.6f) };

        var vertices = PositionNormalTextureVertex.CreateArray(positions, normals, textureCoordinates);
        // The overload that also returns bounds must pair coordinates the same way.
        var verticesWithBounds = PositionNormalTextureVertex.CreateArray(positions, normals, textureCoordinates, out _);

        Assert.Equal(new Vector2(0.3f, 0.4f), vertices[1].TextureCoordinate);
        Assert.Equal(new Vector2(0.3f, 0.4f), verticesWithBounds[1].TextureCoordinate);
    }

    [Fact]
    public void RawImageData_CreateOrResize_recreates_the_data_array_when_asked()
    {
        // A null source makes a new image.
        var image = RawImageData.CreateOrResize(null, 2, 2, 8);
        var oldData = image.Data;

        // Same size, yet the flag forces a new data array instead of reusing the old one.
        var resized = RawImageData.CreateOrResize(image, 2, 2, 8, alwaysRecreateDataArray: true);

        Assert.NotSame(oldData, resized.Data);
    }
}
