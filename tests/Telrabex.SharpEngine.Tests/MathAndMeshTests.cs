/*
 * Checks geometry helpers and a few internal engine parts. The mesh tests compute each triangle's
 * normal as the cross product of two edges and compare it with the direction from a center, so
 * winding order decides the result. The color, plane and matrix-formatting tests compare computed
 * values with known answers. Two tests reach internal types, a background queue and an arrow drag
 * handle, through reflection by type name; the drag test renders a 100 by 100 view of a bar lying
 * along X.
 */
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Tests;

[Collection("Vulkan device")]
public class MathAndMeshTests
{
    [Fact]
    public void BoxMesh_has_closed_outward_faces_and_its_bounds()
    {
        // The first argument is the center and the second the size, so center (1,2,3) with size
        // (2,4,6) spans from 0 up to (2,4,6).
        var mesh = MeshFactory.CreateBoxMesh(new Vector3(1, 2, 3), new Vector3(2, 4, 6));

        Assert.Equal(new Vector3(0, 0, 0), mesh.BoundingBox.Minimum);
        Assert.Equal(new Vector3(2, 4, 6), mesh.BoundingBox.Maximum);

        var vertices = mesh.Vertices!;
        var indices = mesh.TriangleIndices!;
        // Six faces of two triangles each, at three indices per triangle, give 36.
        Assert.Equal(36, indices.Length);

        // Every triangle faces away from the box center (counter-clockwise front faces).
        var center = new Vector3(1, 2, 3);
        for (int i = 0; i < indices.Length; i += 3)
        {
            var p1 = vertices[indices[i]].Position;
            var p2 = vertices[indices[i + 1]].Position;
            var p3 = vertices[indices[i + 2]].Position;
            var normal = Vector3.Cross(p2 - p1, p3 - p1);
            // The dot product with the vector from the box center to the triangle centroid must be
            // positive for the normal to point out.
            Assert.True(Vector3.Dot(normal, (p1 + p2 + p3) / 3 - center) > 0);
        }
    }

    [Fact]
    public void Triangulator_covers_a_concave_polygon_exactly()
    {
        // L shape, area 3
        var points = new[] { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };

        var indices = Triangulator.Triangulate(points);

        // An n-sided polygon needs n - 2 triangles, so the six-point L needs 4 triangles, or 12
        // indices.
        Assert.Equal((points.Length - 2) * 3, indices.Count);
        float area = 0;
        for (int i = 0; i < indices.Count; i += 3)
        {
            var a = points[indices[i]];
            var b = points[indices[i + 1]];
            var c = points[indices[i + 2]];
            // Half the absolute 2D cross product of two edges is the triangle area. Because
            // absolute values ignore winding, an overlap or gap would change the total from 3.
            area += MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
        }
        Assert.Equal(3f, area, 4);
    }

    [Theory]
    [InlineData(1f, 0f, 0f)]
    [InlineData(0.2f, 0.7f, 0.37f)]
    [InlineData(0.5f, 0.5f, 0.5f)]
    public void Hsv_conversion_round_trips(float red, float green, float blue)
    {
        // The three HSV components come back in X, Y and Z and are passed on in that order.
        var hsv = Color3.ConvertRgbToHsv(new Color3(red, green, blue));
        var rgb = Color3.FromHsv(hsv.X, hsv.Y, hsv.Z);

        Assert.True(MathUtils.IsSame(new Color3(red, green, blue), rgb));
    }

    [Theory]
    [InlineData(1f, MathUtils.PlaneIntersectionType.Front)]
    [InlineData(-3f, MathUtils.PlaneIntersectionType.Back)]
    [InlineData(-0.5f, MathUtils.PlaneIntersectionType.Spanning)]
    public void Plane_intersection_of_a_box(float boxOffset, MathUtils.PlaneIntersectionType expected)
    {
        // The box spans boxOffset to boxOffset + 1 in Y. Offset 1 puts it fully above y = 0, -3
        // fully below (-3 to -2), and -0.5 across it (-0.5 to 0.5).
        var box = new BoundingBox(new Vector3(-1, boxOffset, -1), new Vector3(1, boxOffset + 1, 1));
        var plane = new Plane(Vector3.UnitY, 0); // y = 0

        Assert.Equal(expected, MathUtils.GetPlaneIntersection(plane, box));
    }

    [Fact]
    public void Extruded_side_walls_do_not_depend_on_the_outline_start_vertex()
    {
        // The same counter-clockwise square outline, once starting at (10, 0) and once at (11, 1).
        var fromFirstCorner = new[] { new Vector2(10, 0), new Vector2(11, 0), new Vector2(11, 1), new Vector2(10, 1) };
        var fromThirdCorner = new[] { new Vector2(11, 1), new Vector2(10, 1), new Vector2(10, 0), new Vector2(11, 0) };

        Assert.Equal(SideWallOrientation(fromFirstCorner), SideWallOrientation(fromThirdCorner));
    }

    // +1 when every side triangle faces away from the prism center, -1 when every one faces inward.
    private static int SideWallOrientation(Vector2[] outline)
    {
        var extrudeVector = new Vector3(0, 0, 1);
        // The outline is passed both as the cap shape with its triangulation and as the only entry
        // of the contour array, and it is extruded 1 along Z.
        var mesh = MeshFactory.CreateExtrudedMesh(outline, Triangulator.Triangulate(outline).ToArray(), new[] { outline },
                                                  isSmooth: false, flipNormals: false, modelOffset: Vector3.Zero,
                                                  extrudeVector: extrudeVector, shapeYVector: new Vector3(0, 1, 0));
        var vertices = mesh.Vertices!;
        var indices = mesh.TriangleIndices!;
        var center = mesh.BoundingBox.GetCenterPosition();

        var signs = new HashSet<int>();
        for (int i = 0; i < indices.Length; i += 3)
        {
            var p1 = vertices[indices[i]].Position;
            var p2 = vertices[indices[i + 1]].Position;
            var p3 = vertices[indices[i + 2]].Position;
            var normal = Vector3.Cross(p2 - p1, p3 - p1);
            // A triangle whose unit normal points more than halfway along the extrusion axis is a
            // cap; only the side-wall triangles are tested.
            if (MathF.Abs(Vector3.Dot(Vector3.Normalize(normal), extrudeVector)) > 0.5f)
                continue; // bottom or top face

            // Each side triangle adds the sign of its normal against the direction from the prism
            // center. Mixed winding would leave both +1 and -1 in the set and fail Assert.Single.
            signs.Add(MathF.Sign(Vector3.Dot(normal, (p1 + p2 + p3) / 3 - center)));
        }

        return Assert.Single(signs);
    }

    [Fact]
    public void AxisLineNode_lines_start_at_the_position_and_have_the_given_length()
    {
        var axisLineNode = new AxisLineNode(new Vector3(10, 20, 30), 50);

        Assert.Equal(50, axisLineNode.Length);
        // The three children are the X, Y and Z axis lines, each ending 50 units from (10, 20, 30)
        // along its own axis.
        Assert.Equal(new Vector3(60, 20, 30), ((LineNode)axisLineNode[0]).EndPosition);
        Assert.Equal(new Vector3(10, 70, 30), ((LineNode)axisLineNode[1]).EndPosition);
        Assert.Equal(new Vector3(10, 20, 80), ((LineNode)axisLineNode[2]).EndPosition);
    }

    [Fact]
    public void Matrices_formatted_horizontally_put_each_matrix_row_on_its_own_line()
    {
        var text = new[] { Matrix4x4.Identity, Matrix4x4.CreateTranslation(1, 2, 3) }.FormatMatricesHorizontally(new[] { "A", "B" });

        // Each output line holds both matrices side by side, so two 4 by 4 matrices still give
        // only four row lines after the names line.
        var lines = text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, lines.Length); // the names, then the four rows
        Assert.StartsWith("A", lines[0]);
        // A System.Numerics translation sits in the fourth row, so the second matrix's last row
        // ends the line with 1.00 2.00 3.00 1.00.
        Assert.EndsWith("1.00  2.00  3.00  1.00 !", lines[4]);
    }

    [Fact]
    public void Background_queue_stops_when_asked_while_it_waits_for_items()
    {
        // BackgroundQueue`1 is looked up by name in the engine assembly and closed over string, so
        // all its members are reached through reflection.
        var queueType = typeof(Scene).Assembly.GetType("BackgroundQueue`1")!.MakeGenericType(typeof(string));
        // The six constructor arguments are matched by position, starting with an item handler
        // that ignores every item. The queue is disposed when the test ends.
        using var queue = (IDisposable)Activator.CreateInstance(queueType, new Action<string>(_ => { }), null, null, true, 0, null)!;
        var isRunning = queueType.GetProperty("IsRunning")!;

        // The test waits up to 5 seconds for the queue's worker to start, then asks it to stop
        // while it has no item to process.
        Assert.True(SpinWait.SpinUntil(() => (bool)isRunning.GetValue(queue)!, 5000));
        queueType.GetMethod("RequestStop")!.Invoke(queue, null);

        Assert.True(SpinWait.SpinUntil(() => !(bool)isRunning.GetValue(queue)!, 5000));
    }

    [Fact]
    public void Arrow_drag_handle_made_from_a_model_moves_along_its_direction()
    {
        using var device = VulkanDevice.Create();
        using var scene = new Scene("scene");
        using var view = new SceneView(scene, "view");
        view.Initialize(device, 100, 100);
        view.Camera = new TargetPositionCamera { TargetPosition = Vector3.Zero, Distance = 50, Heading = 0, Attitude = 0 };
        var arrowNode = new MeshModelNode(MeshFactory.CreateBoxMesh(new Vector3(5, 0, 0), new Vector3(10, 1, 1)), StandardMaterials.Red);
        scene.RootNode.Add(arrowNode);

        using var eventsManager = new ManualInputEventsManager(view);
        // The handle is built from the events manager, the bar model and the X axis as its
        // direction.
        var handleType = typeof(Scene).Assembly.GetType("ArrowDragHandle")!;
        var handle = Activator.CreateInstance(handleType, eventsManager, arrowNode, Vector3.UnitX)!;
        // Push starts the drag at the view center, and Map turns a pointer 10 pixels to the right
        // into a movement. A positive X shows that the movement follows the arrow's direction.
        handleType.GetMethod("Push")!.Invoke(handle, new object[] { new Vector2(50, 50) });
        var moved = (Vector3)handleType.GetMethod("Map")!.Invoke(handle, new object[] { new Vector2(60, 50) })!;

        Assert.True(moved.X > 0, moved.ToString());
    }
}
