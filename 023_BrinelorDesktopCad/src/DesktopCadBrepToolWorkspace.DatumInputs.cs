using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>
    /// Private request records that hold parsed tool inputs for this partial workspace; values are
    /// stored as given, with no validation or normalization in these declarations.
    /// </summary>
    /// <summary>
    /// Origin and Size are arrays, so records compare by reference, not by element values.
    /// </summary>
    private sealed record Box(double[] Origin, double[] Size);
    private sealed record Cylinder(double[] Origin, double Radius, double Height);
    private sealed record SketchCut(string Node, double Distance);
    private sealed record Shell(Face Face, double Thickness);
    private sealed record AddDatumInput(CadDatumPlaneDefinition Definition);
    private sealed record SetDatumInput(string Node, CadDatumPlaneDefinition Definition);
    private sealed record BindDatumInput(string Sketch, string Datum);
    private sealed record UnbindDatumInput(string Sketch);
    /// <summary>
    /// Tolerance is an angle in degrees.
    /// </summary>
    private sealed record EdgeDirection(double[] Vector, double ToleranceDegrees);
    private sealed record EdgeBox(double[] Min, double[] Max);
}
