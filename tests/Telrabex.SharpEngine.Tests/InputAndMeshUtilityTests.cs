/*
 * Exercises pointer-drag input, mesh edge analysis, octree ray hits and mesh transformation. The
 * drag test renders a 100 by 100 view of a box around the origin. It routes simulated pointer
 * events through a manually driven input manager and records the position each drag event reports.
 * The other tests work on raw positions and indices, using a scene only as the hit-test context,
 * and check the counts, order and geometry of the results.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class InputAndMeshUtilityTests
{
    [Fact]
    public void Pointer_drag_event_reports_the_current_pointer_position()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 100, 100);
        // The camera targets the origin, where the 10-unit box is centered, so the view center
        // (50, 50) lies over the box.
        view.Camera = new TargetPositionCamera { TargetPosition = Vector3.Zero, Distance = 50, Heading = 0, Attitude = 0 };
        var box = new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(10, 10, 10)), StandardMaterials.Red);
        scene.RootNode.Add(box);
        view.Render(forceRender: true);

        using var eventsManager = new ManualInputEventsManager(view);
        var eventsSource = new ModelNodeEventsSource(box);
        Vector2? dragPosition = null;
        eventsSource.PointerDrag += (sender, e) => dragPosition = e.PointerPosition;
        eventsManager.RegisterEventsSource(eventsSource);
        // Drag positions are taken on the plane through the origin with normal Z.
        eventsManager.RegisterDragSurface(Vector3.UnitZ, Vector3.Zero);

        // The first move, with no buttons, places the pointer over the box before the press at the
        // same point. The drag event must then report the latest position (70, 50), not the
        // earlier (60, 50).
        eventsManager.ProcessPointerMoved(new Vector2(50, 50), PointerButtons.None);
        eventsManager.ProcessPointerPressed(new Vector2(50, 50), PointerButtons.Left);
        eventsManager.ProcessPointerMoved(new Vector2(60, 50), PointerButtons.Left); // begins the drag
        eventsManager.ProcessPointerMoved(new Vector2(70, 50), PointerButtons.Left);

        Assert.Equal(new Vector2(70, 50), dragPosition);
    }

    [Fact]
    public void Edge_lines_after_Analyze_leave_out_a_boundary_edge_covered_by_coplanar_partial_edges()
    {
        // The top triangle's bottom edge (0,0)-(2,0) is covered by the edges (0,0)-(1,0) and (1,0)-(2,0) of two coplanar triangles below it
        var positions = new[]
        {
            new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(1, 1, 0),
            new Vector3(1, 0, 0), new Vector3(1, -1, 0)
        };
        // The indices form three triangles: 0-1-2 on top, and 0-4-3 and 3-4-1 below, which split
        // the bottom edge 0-1 at vertex 3.
        var analyzer = new MeshAnalyzer(positions, new[] { 0, 1, 2, 0, 4, 3, 3, 4, 1 });

        analyzer.Analyze();
#pragma warning disable CS0618 // CreateEdgeLines is obsolete but kept
        var lines = analyzer.CreateEdgeLines(30);
#pragma warning restore CS0618

        // The remaining edges are 0-2, 2-1, 1-4 and 4-0. The inner edge 3-4 joins two coplanar
        // triangles and is left out as well.
        Assert.Equal(8, lines.Count); // only the 4 outer edges
    }

    [Fact]
    public void Octree_GetAllHitResults_returns_every_triangle_the_ray_crosses_in_one_node()
    {
        var positions = new[]
        {
            new Vector3(0, 0, 0), new Vector3(0.1f, 0, 0), new Vector3(0, 0.1f, 0), // small triangle that goes into a child node
            new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(0, 10, 0),
            new Vector3(0, 0, 1), new Vector3(10, 0, 1), new Vector3(0, 10, 1)
        };
        var octree = new MeshOctree(positions, null);
        using var scene = new Scene("scene");
        // The ray from (1, 1, 5) heads down -Z and misses the small triangle. It meets triangle 2
        // at z = 1 after 4 units, then triangle 1 at z = 0 after 5, which fixes the expected
        // order.
        var ray = new Ray(new Vector3(1, 1, 5), -Vector3.UnitZ);

        var hitResults = octree.GetAllHitResults(ref ray, new HitTestContext(scene));

        Assert.Equal(new[] { 2, 1 }, hitResults.Select(h => h.TriangleIndex));
    }

    [Fact]
    public void TransformMesh_rotates_normals_with_the_positions()
    {
        var vertices = new[] { new PositionNormalTextureVertex(new Vector3(1, 0, 0), new Vector3(1, 0, 0), Vector2.Zero) };
        var rotation = new MatrixTransform(Matrix4x4.CreateRotationZ(MathF.PI / 2));

        // A quarter turn about Z takes both the position (1,0,0) and the normal (1,0,0) to
        // (0,1,0), so equal results show the normal went through the same rotation.
        var transformed = MeshUtils.TransformMesh(vertices, rotation)[0];

        Assert.Equal(0f, Vector3.Distance(transformed.Position, transformed.Normal), 4);
    }
}
