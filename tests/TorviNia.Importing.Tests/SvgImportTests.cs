/*
 * Covers SVG import. SvgDocumentReader is tested for shape contours, extruded objects with their
 * retained sections, and raw subpaths with stroke data. SvgPathFlattener is tested on path
 * commands, including curves, arcs and drawing after a close. Inputs the reader must refuse are
 * tested, and so is AiProfileGeometryFactory scaling a path profile to a target size.
 */
using System.Numerics;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing.Svg;

namespace TorviNia.Importing.Tests;

public class SvgImportTests
{
    private static byte[] Svg(string body, string root = "") =>
        Encoding.UTF8.GetBytes($"<svg xmlns=\"http://www.w3.org/2000/svg\" {root}>{body}</svg>");

    [Fact]
    public void ReadContours_SvgBecomesExpectedShapePaths()
    {
        // viewBox 40x20 shown at 20mm x 10mm: one user unit is 0.5 mm, and Y is flipped to point up.
        var document = SvgDocumentReader.ReadContours(Svg(
            "<rect id=\"plate\" x=\"0\" y=\"0\" width=\"10\" height=\"4\"/>" +
            "<g transform=\"translate(10,0)\" fill-rule=\"evenodd\"><path id=\"tri\" d=\"M0 0 L4 0 L4 4 Z\"/></g>" +
            "<circle cx=\"5\" cy=\"5\" r=\"2\" style=\"display:none\"/>" +
            "<polygon points=\"0,0 1,0 1,1\" fill=\"none\" stroke=\"black\"/>",
            "width=\"20mm\" height=\"10mm\" viewBox=\"0 0 40 20\""));

        // The hidden circle yields neither a shape nor a warning.
        Assert.Collection(document.Shapes,
            plate =>
            {
                Assert.Equal("plate", plate.Name);
                Assert.Equal(SvgFillRule.NonZero, plate.FillRule);
                // The 10x4 rectangle becomes 5x2 mm at 0.5 mm per unit. With Y flipped, its height
                // runs down to -2, and the corners keep their source order.
                Assert.Equal([new Vector2(0, 0), new Vector2(5, 0), new Vector2(5, -2), new Vector2(0, -2)], Assert.Single(plate.Contours));
            },
            triangle =>
            {
                Assert.Equal("tri", triangle.Name);
                Assert.Equal(SvgFillRule.EvenOdd, triangle.FillRule);
                // translate(10,0) moves the triangle 5 mm along X, and it takes its fill rule from
                // the enclosing group. Z closes the contour without repeating the start point, so
                // three points remain.
                Assert.Equal([new Vector2(5, 0), new Vector2(7, 0), new Vector2(7, -2)], Assert.Single(triangle.Contours));
            });
        Assert.Single(document.Warnings); // the stroke-only polygon is skipped with a warning
    }

    [Fact]
    public void ImportWithRetainedInputs_ExtrudesShapesAndKeepsTheirSections()
    {
        // Without a viewBox or a size, one user unit stays one millimetre. The rectangle keeps
        // 10x4, and the last argument, 2, becomes its height.
        var result = SvgDocumentReader.ImportWithRetainedInputs(
            Svg("<rect id=\"plate\" width=\"10\" height=\"4\"/>"), "logo", 2);

        var plate = Assert.Single(result.Objects);
        Assert.Equal("plate", plate.Name);
        Assert.Equal(10, plate.Transform.Size.X, 3);
        Assert.Equal(4, plate.Transform.Size.Y, 3);
        Assert.Equal(2, plate.Transform.Size.Z, 3);
        // The retained input holds the flat four-corner section and points back to the extruded
        // object through SourceObjectId.
        var input = Assert.Single(result.Inputs);
        Assert.Equal(CadProceduralInputKind.Section, input.Kind);
        Assert.Equal(plate.Id, input.SourceObjectId);
        Assert.Equal(4, Assert.Single(input.Section!.Contours).Length);
    }

    [Fact]
    public void ReadSources_KeepsOpenLinesAndScalesStrokeWidth()
    {
        // scale(2) doubles both the points and the stroke width. The text element is reported in
        // the diagnostics rather than rejected.
        var document = SvgDocumentReader.ReadSources(Svg(
            "<g transform=\"scale(2)\"><polyline id=\"wire\" points=\"0,0 5,0 5,5\" fill=\"none\" stroke=\"black\" stroke-width=\"0.5\"/></g>" +
            "<text>hi</text>"));

        var wire = Assert.Single(document.Subpaths);
        Assert.Equal(("wire", false, false), (wire.ElementName, wire.Closed, wire.Filled));
        Assert.Equal(1.0, wire.StrokeWidth, 6);
        // The end point (5,5) is scaled to (10,10), and the Y flip then makes it (10,-10).
        Assert.Equal(new Vector2(10, -10), wire.Points[^1]);
        Assert.Contains(document.Diagnostics, message => message.Contains("<text>"));
    }

    /// <summary>
    /// Counts for straight paths leave out the closing point. Each curve adds 16 points after its
    /// start, so a quadratic gives 17. The arc from (0,0) to (4,0) with radius 2 is a half circle
    /// around (2,0), which also gives 1 + 16 points.
    /// </summary>
    [Theory]
    [InlineData("M0 0 L4 0 L4 4 Z", 3)]
    [InlineData("m0 0 h4 v4 h-4 z", 4)]
    [InlineData("M0 0 L4 0 L4 4 L0 0", 3)] // a repeated start point closes the contour
    [InlineData("M0 0 Q2 2 4 0 Z", 17)]    // 16 steps per curve
    [InlineData("M0 0 A2 2 0 0 1 4 0 Z", 17)] // a half turn is 16 arc steps
    [InlineData("M0 0A2 2 0 014 0Z", 17)]     // arc flags packed without separators
    public void Flatten_ReadsPathCommands(string pathData, int points)
    {
        var contour = Assert.Single(SvgPathFlattener.Flatten(pathData));
        Assert.Equal(points, contour.Length);
        // Every arc point lies at distance 2 from the centre (2,0), to three decimals.
        if (pathData.Contains('A'))
            Assert.All(contour, point => Assert.Equal(2, Vector2.Distance(point, new Vector2(2, 0)), 3));
    }

    [Fact]
    public void Flatten_DrawingAfterCloseStartsAtThePreviousStart()
    {
        // After the first Z the pen goes back to (0,0), so the second contour starts there and not
        // at (4,4).
        var contours = SvgPathFlattener.Flatten("M0 0 L4 0 L4 4 Z L0 4 L-4 4 Z");

        Assert.Equal(2, contours.Count);
        Assert.Equal([new Vector2(0, 0), new Vector2(0, 4), new Vector2(-4, 4)], contours[1]);
    }

    /// <summary>
    /// The cases are a DTD with an entity, a root that is not svg, a paint-server fill, em units,
    /// an unknown fill rule, an unknown transform, an image, an unknown path command, a 2000-wide
    /// rectangle, and a filled shape with fill none and no stroke.
    /// </summary>
    [Theory]
    [InlineData("<!DOCTYPE svg [<!ENTITY x \"y\">]><svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"1\" height=\"1\"/></svg>")]
    [InlineData("<html><rect width=\"1\" height=\"1\"/></html>")]
    [InlineData("<svg><rect width=\"1\" height=\"1\" fill=\"url(#g)\"/></svg>")]
    [InlineData("<svg><rect width=\"1em\" height=\"1\"/></svg>")]
    [InlineData("<svg><rect width=\"1\" height=\"1\" fill-rule=\"odd\"/></svg>")]
    [InlineData("<svg><rect width=\"1\" height=\"1\" transform=\"spin(3)\"/></svg>")]
    [InlineData("<svg><image href=\"a.png\"/></svg>")]
    [InlineData("<svg><path d=\"M0 0 X4 4\"/></svg>")]
    [InlineData("<svg><rect width=\"2000\" height=\"1\"/></svg>")]
    [InlineData("<svg><rect width=\"1\" height=\"1\" fill=\"none\"/></svg>")]
    public void ReadContours_RejectsWhatItCannotImport(string svg) =>
        Assert.Throws<InvalidDataException>(() => SvgDocumentReader.ReadContours(Encoding.UTF8.GetBytes(svg)));

    [Fact]
    public void AiProfile_IsScaledToItsTargetSize()
    {
        // A 10x5 path scaled to a 20x10 target, with a depth of 3.
        var profile = new CadProfileDefinition(["M0 0 L10 0 L10 5 L0 5 Z"], [], 20, 10, 3);

        var shape = AiProfileGeometryFactory.Create(profile, " badge ", CadObjectRole.Solid, null);

        // Surrounding spaces are trimmed from the name.
        Assert.Equal("badge", shape.Name);
        Assert.Equal(new CadVector3(20, 10, 3), shape.Transform.Size);
        Assert.NotNull(shape.MeshData);
    }
}
