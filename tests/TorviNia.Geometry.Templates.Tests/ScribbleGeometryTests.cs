/*
 * Builds contours from a scribble document in contour mode. It checks that a rectangle and an
 * overlapping clockwise freehand square merge into one outline, whose area is the two squares less
 * their shared part.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Tests;

public class ScribbleGeometryTests
{
    [Fact]
    public void ClockwiseOutlineOverlappingARectangleFillsTheOverlap()
    {
        // A 40 mm square drawn clockwise (seen Y up) over a 40 mm rectangle, overlapping by 20 × 20.
        var document = new CadScribbleDocument
        {
            Width = 100,
            Height = 100,
            Mode = CadScribbleMode.Contour,
            Elements =
            [
                new() { Tool = CadScribbleTool.Rectangle, Points = [new(10, 10), new(50, 50)] },
                new() { Tool = CadScribbleTool.Freehand, Points = [new(30, 30), new(70, 30), new(70, 70), new(30, 70), new(30, 30)] },
            ],
        };

        var contours = CadScribbleGeometryBuilder.BuildContours(document, 100, 100);

        var outline = Assert.Single(contours);
        // The shoelace formula takes half the summed cross products of consecutive points, made
        // absolute so the winding does not matter: 1600 + 1600 − 400 = 2800.
        var area = Math.Abs(Enumerable.Range(0, outline.Length)
            .Sum(i => outline[i].X * outline[(i + 1) % outline.Length].Y - outline[(i + 1) % outline.Length].X * outline[i].Y) / 2);
        Assert.Equal(40 * 40 * 2 - 20 * 20, area, 1);
    }
}
