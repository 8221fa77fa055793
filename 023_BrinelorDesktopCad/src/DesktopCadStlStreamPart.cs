namespace Brinelor.Desktop.Cad;

/// <summary>A solid's BREP bytes plus a function producing its homogeneous placement matrix.</summary>
public sealed record DesktopCadStlStreamPart(string Name, byte[] Brep, Func<double[], double[]> Placement)
{
    /// <summary>
    /// Ignores its input and returns a 4x4 identity, leaving the part where it is.
    /// </summary>
    public static double[] Identity(double[] _) => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
}
