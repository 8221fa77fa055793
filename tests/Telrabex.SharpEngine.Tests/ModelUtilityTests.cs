/*
 * Checks model-level utilities that work on scene nodes without a GPU device: the model optimizer
 * that merges a group's meshes, the translation that places a model's bounds at a target, planar
 * shadows from a point light, and the slicer that cuts nodes with a plane. Most tests build small
 * groups of box models, with or without their own transforms. They then check the index counts,
 * bounds or node counts of the result.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Tests;

public class ModelUtilityTests
{
    /// <summary>
    /// The three-vertex triangle has null indices, so the optimizer must supply an index for each
    /// vertex itself.
    /// </summary>
    private static TriangleMesh<PositionNormalTextureVertex> CreateTriangleWithoutIndices() =>
        new(new[]
        {
            new PositionNormalTextureVertex(new Vector3(0, 0, 0), Vector3.UnitZ, Vector2.Zero),
            new PositionNormalTextureVertex(new Vector3(1, 0, 0), Vector3.UnitZ, Vector2.Zero),
            new PositionNormalTextureVertex(new Vector3(0, 1, 0), Vector3.UnitZ, Vector2.Zero),
        }, null);

    [Fact]
    public void Optimizer_gives_meshes_without_indices_one_index_per_vertex()
    {
        var mixedGroup = new GroupNode("mixed");
        mixedGroup.Add(new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, Vector3.One), StandardMaterials.Red, "box"));
        mixedGroup.Add(new MeshModelNode(CreateTriangleWithoutIndices(), StandardMaterials.Red, "triangle"));

        var combinedMesh = (StandardMesh)((MeshModelNode)ModelOptimizer.Optimize(mixedGroup)[0]).Mesh!;
        // The box brings 36 indices and the triangle without indices one per vertex, 3, so the
        // combined mesh has 39.
        Assert.Equal(36 + 3, combinedMesh.TriangleIndices!.Length);

        var nonIndexedGroup = new GroupNode("nonIndexed");
        nonIndexedGroup.Add(new MeshModelNode(CreateTriangleWithoutIndices(), StandardMaterials.Red, "triangle"));

        // A group whose only model has no indices must still produce exactly one optimized node.
        Assert.Single(ModelOptimizer.Optimize(nonIndexedGroup));
    }

    [Fact]
    public void Front_position_puts_the_front_face_of_the_model_at_the_target_and_back_the_back_face()
    {
        var bounds = new BoundingBox(new Vector3(0, 0, 0), new Vector3(2, 2, 2));

        // The 2-unit box spans z 0 to 2. Front moves it by -2 so its face at z = 2 lands on the
        // target at 0, and Back needs no move because its face at z = 0 is already there.
        Assert.Equal(-2, ModelUtils.GetModelTranslationVector(bounds, Vector3.Zero, PositionTypes.Front).Z);
        Assert.Equal(0, ModelUtils.GetModelTranslationVector(bounds, Vector3.Zero, PositionTypes.Back).Z);
    }

    [Fact]
    public void Point_light_shadow_puts_each_vertex_where_its_light_ray_meets_the_plane()
    {
        var mesh = new StandardMesh(new[]
        {
            new PositionNormalTextureVertex(new Vector3(2, 5, 0), Vector3.UnitY, Vector2.Zero),
            new PositionNormalTextureVertex(new Vector3(0, 8, 1), Vector3.UnitY, Vector2.Zero),
            new PositionNormalTextureVertex(new Vector3(-1, 5, -1), Vector3.UnitY, Vector2.Zero),
        }, new[] { 0, 1, 2 });

        // ClipToPlane is off, so the shadow positions can be compared with the plain projection
        // onto the plane.
        var shadowCreator = new PlanarShadowMeshCreator(mesh) { ClipToPlane = false };
        shadowCreator.SetPlane(Vector3.Zero, Vector3.UnitY, -Vector3.UnitZ, new Vector2(100, 100));
        // From the light at (0,10,0), vertex (2,5,0) is halfway down, so its ray reaches y = 0 at
        // twice the offset, (4,0,0). Vertex (0,8,1) is 2 below the light, so its offset (0,-2,1)
        // is scaled by 10 / 2 = 5, giving (0,0,5).
        shadowCreator.ApplyPointLight(new Vector3(0, 10, 0));

        var shadowVertices = shadowCreator.ShadowMesh!.Vertices!;
        Assert.True(Vector3.Distance(new Vector3(4, 0, 0), shadowVertices[0].Position) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(0, 0, 5), shadowVertices[1].Position) < 1e-4f);
    }

    [Fact]
    public void Slicing_a_group_collects_its_intersection_points_and_can_be_repeated()
    {
        var boxMesh = MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(2, 2, 2));
        var groupNode = new GroupNode("group");
        groupNode.Add(new MeshModelNode(boxMesh, StandardMaterials.Red, "box"));

        // The plane y = 0 cuts through the middle of the 2-unit box, which spans -1 to 1 around
        // the origin.
        var slicer = new Slicer(new Plane(Vector3.UnitY, 0));

        Assert.NotNull(slicer.SliceGroupNode(groupNode));
        Assert.NotEmpty(slicer.GetIntersectionPoints(boxMesh, false)!);

        // A second slice with the same slicer must still give a result.
        Assert.NotNull(slicer.SliceGroupNode(groupNode));
    }

    [Fact]
    public void Optimized_mesh_bounds_cover_the_transformed_models()
    {
        var groupNode = new GroupNode("group");
        groupNode.Add(new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, Vector3.One), StandardMaterials.Red, "box")
        {
            Transform = new TranslateTransform(10, 0, 0)
        });

        // The unit box around the origin spans -0.5 to 0.5, so after the translation by 10 the
        // combined bounds must start at 9.5 in X.
        var combinedMesh = ((MeshModelNode)ModelOptimizer.Optimize(groupNode)[0]).Mesh!;

        Assert.Equal(9.5f, combinedMesh.BoundingBox.Minimum.X, 1e-4f);
    }

    [Fact]
    public void Slicing_a_group_whose_models_share_one_mesh_does_not_throw()
    {
        var boxMesh = MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(2, 2, 2));
        var groupNode = new GroupNode("group");
        groupNode.Add(new MeshModelNode(boxMesh, StandardMaterials.Red, "box1"));
        // Both models reference boxMesh and one is moved by 5 in X, so the slicer meets the same
        // mesh twice.
        groupNode.Add(new MeshModelNode(boxMesh, StandardMaterials.Red, "box2") { Transform = new TranslateTransform(5, 0, 0) });

        var slicer = new Slicer(new Plane(Vector3.UnitY, 0));
        slicer.SliceSceneNode(groupNode, out var frontNode, out var backNode);

        // Both boxes straddle y = 0, so each leaves a part in the front group.
        Assert.Equal(2, ((GroupNode)frontNode!).Count);
    }
}
