/*
 * Private nested records hold sketch and surface tool inputs, mostly pairing a node string with
 * values such as parameters, control coordinates, positions or a keep choice.
 */
using System;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    private sealed partial record SketchFilletInput;

    /// <summary>
    /// Distances is nullable, so it may be absent.
    /// </summary>
    private sealed record SketchChamferInput(Guid First, Guid Second, Double[]? Distances);

    /// <summary>
    /// Has no members, so any two instances compare equal.
    /// </summary>
    private sealed record Empty;
    private sealed record Parameter(String Node, String Path, Double Value);
    private sealed record GuideCoordinates(String Node, Double[] ControlX, Double[] ControlY);
    private sealed record ControlPoint(String Node, Int32 U, Int32 V, Double[] Position);
    /// <summary>
    /// The record does not check the Position array's length.
    /// </summary>
    private sealed record SketchPoint(Int32 Index, Double[] Position);
    private sealed record SketchPoints(String Node, SketchPoint[] Points);
    private sealed record SketchOrigin(String Node, Double[] Origin);
    private sealed record ProjectionRegion(String Node, String Keep);

    private sealed partial record LoftSections(String Node, String[]? Sections);
}
