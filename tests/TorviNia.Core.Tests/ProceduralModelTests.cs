/*
 * Builds a one-parameter procedural program that adds a box whose X size is bound to a width
 * variable, evaluates it into a document, and checks the built size, the range rejection and the
 * STL export. It also exercises the mesh measurements on a hand-built cuboid. A closed cube must
 * measure as watertight with its exact volume and a square mid-height section, and removing one
 * triangle must leave three boundary edges and no volume.
 */
using TorviNia.Core.Ai.Validation;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Tests;

public class ProceduralModelTests
{
    private static CadProceduralProgram BoxProgram(double width)
    {
        // The transform gives a 20×10×10 box placed at z 5, and the numeric binding below replaces
        // its X size with the width variable.
        var add = new CadOperation
        {
            Id = "add-box",
            Kind = CadOperationKind.AddShape,
            ShapeKind = CadShapeKind.Box,
            ShapeDefinitionId = CadShapeDefinitionIds.FromLegacyShapeKind(CadShapeKind.Box),
            Name = "Box",
            PrimitiveParameters = CadPrimitiveParameters.ForShape(CadShapeKind.Box),
            Transform = new CadTransform(new CadVector3(0, 0, 5), CadVector3.Zero, new CadVector3(20, 10, 10)),
            ResultRef = "box"
        };
        var block = new CadCodeOperationBlock(add, new CadOperationNumericBindings { SizeX = new CadNumberVariable("width") }) { TemplateId = null };
        // The values dictionary supplies the width that is evaluated. It must lie within the
        // definition's range, which 30 does and 500 does not.
        return new CadProceduralProgram(
            Guid.NewGuid(),
            [new CadParameterDefinition("width", "Width", CadParameterUnit.Length, 20, 5, 100)],
            new Dictionary<string, double> { ["width"] = width },
            [new CadFeatureNode("box", "Box", [], [block])]);
    }

    [Fact]
    public async Task ProceduralBox_IsBuiltFromItsParameter_AndExportsAsStl()
    {
        var evaluation = await CadProceduralEvaluator.EvaluateAsync(CadDocument.Empty, BoxProgram(30));

        var box = Assert.Single(evaluation.Document.Objects);
        Assert.Equal(30, box.Transform.Size.X, 6);
        Assert.NotNull(evaluation.Document.Procedural);

        // The exported cube is rebuilt by Cuboid from the evaluated box's size, so the STL checks
        // cover the layout of a 12-triangle solid.
        var stl = StlMeshExporter.Export(Cuboid(box.Transform.Size.X, box.Transform.Size.Y, box.Transform.Size.Z));
        Assert.Equal(12, stl.TriangleCount);
        // Binary STL is an 80-byte header, a 4-byte triangle count and 50 bytes per triangle, so
        // 12 triangles give 84 + 600 = 684 bytes, and the count is the int read at offset 80.
        Assert.Equal(84 + 50 * 12, stl.Data.Length);
        Assert.Equal(12, BitConverter.ToInt32(stl.Data, 80));
    }

    [Fact]
    public async Task ParameterOutsideItsRange_IsRejected()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => CadProceduralEvaluator.EvaluateAsync(CadDocument.Empty, BoxProgram(500)));
    }

    [Fact]
    public void ClosedCuboid_MeasuresAsWatertightSolid_WithSquareSection()
    {
        var mesh = Cuboid(10, 10, 10);

        var measured = GeometryMeshMeasurements.Measure(mesh);
        Assert.True(measured.Watertight);
        // A 10 mm cube encloses 10³ = 1000.
        Assert.Equal(1000, measured.Volume!.Value, 6);
        Assert.Equal("pass", measured.SelfIntersectionStatus);

        // Sectioning at 5 cuts the cube midway and leaves one 10×10 outer loop of area 100, which
        // is neither a hole nor fitted as a circle.
        var section = GeometryMeshMeasurements.Section(mesh, 5);
        Assert.Equal("measured", section.Status);
        var loop = Assert.Single(section.Contours);
        Assert.False(loop.IsHole);
        Assert.Equal(100, loop.Area, 6);
        Assert.Null(loop.Circle);

        // A line through the cube's centre (5, 5, 5) along +Z meets material on one interval. Its
        // start is negative and its end positive, so positions are measured from that centre
        // point.
        var inside = Assert.Single(GeometryMeshMeasurements.AxialMaterialIntervals(mesh, new CadVector3(5, 5, 5), new CadVector3(0, 0, 1)));
        Assert.True(inside.Start < 0 && inside.End > 0);
    }

    [Fact]
    public void OpenMesh_HasNoProvenVolume()
    {
        var closed = Cuboid(10, 10, 10);
        // Dropping the last three indices removes the final triangle (1, 6, 5 on the x side),
        // opening its three edges, each of which was shared with a neighbouring triangle.
        var open = closed with { TriangleIndices = closed.TriangleIndices[..^3] };

        var measured = GeometryMeshMeasurements.Measure(open);
        Assert.False(measured.Watertight);
        Assert.Equal(3, measured.BoundaryEdges);
        Assert.Null(measured.Volume);
    }

    /// <summary>An axis-aligned box from the origin, one vertex triple per outward-facing triangle.</summary>
    private static CadMeshData Cuboid(double x, double y, double z)
    {
        CadVector3[] corners =
        [
            new(0, 0, 0), new(x, 0, 0), new(x, y, 0), new(0, y, 0),
            new(0, 0, z), new(x, 0, z), new(x, y, z), new(0, y, z)
        ];
        // Corners 0–3 form the bottom at z 0 and 4–7 the top. Each triple is wound so that the
        // cross product points outward: for example, 0, 2, 1 gives u = (x, y, 0) and v = (x, 0,
        // 0), whose cross product has Z = −xy, pointing down.
        int[] faces = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5];
        var vertices = new List<CadMeshVertex>();
        for (var index = 0; index < faces.Length; index += 3)
        {
            // Each triangle gets its own three vertices, so every vertex carries its face's flat
            // normal and no corners are shared.
            var (a, b, c) = (corners[faces[index]], corners[faces[index + 1]], corners[faces[index + 2]]);
            var (u, v) = (b - a, c - a);
            var normal = new CadVector3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
            // The cross product's length is twice the triangle's area, so for positive sizes the
            // division gives a unit normal; a zero size makes it 0 and the normal NaN.
            var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            normal = new CadVector3(normal.X / length, normal.Y / length, normal.Z / length);
            vertices.AddRange([new CadMeshVertex(a, normal), new CadMeshVertex(b, normal), new CadMeshVertex(c, normal)]);
        }
        // Indices run 0..35 in order, because the vertices are already laid out triangle by
        // triangle.
        return new CadMeshData([.. vertices], [.. Enumerable.Range(0, vertices.Count)]);
    }
}
