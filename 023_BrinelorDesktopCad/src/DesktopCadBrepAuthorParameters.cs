/*
 * Declares the two parameter records that tools and assets exchange for NURBS surfaces and path
 * sweeps. Each property's Description attribute states the expected shape and limits for callers.
 */
using System.ComponentModel;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Authored parameter contracts shared by the node registry (nurbsFace v1, pathRectSweep v1), the
/// set_nurbs_surface / set_path_sweep tools and NURBS surface assets. The records check shape and
/// types only; ranges are checked by CadNurbsSurfaceParameters and CadPathSweepParameters.
/// </summary>
public static class DesktopCadBrepAuthorParameters
{
    /// <summary>
    /// Knots and multiplicities together define each clamped knot vector. Example: 4 U controls at
    /// degree 3 need knots [0, 1] with multiplicities [4, 4], since 4 + 4 = 4 + 3 + 1. Five
    /// controls add an interior knot: [0, 0.5, 1] with [4, 1, 4], summing to 9.
    /// </summary>
    public sealed record NurbsSurface(
        [property: Description("Rectangular U by V grid, 2..16 each way, of [x,y,z] controls, each coordinate -10000..10000 mm.")] double[][][] Poles,
        [property: Description("One positive weight 1e-6..1e6 per control point, same grid shape as poles.")] double[][] Weights,
        [property: Description("U degree 1..8, less than the U control count.")] int UDegree,
        [property: Description("V degree 1..8, less than the V control count.")] int VDegree,
        [property: Description("Strictly increasing distinct normalized U knots, first 0 and last 1.")] double[] UKnots,
        [property: Description("Strictly increasing distinct normalized V knots, first 0 and last 1.")] double[] VKnots,
        [property: Description("One per U knot; endpoints uDegree+1, interior 1..uDegree; sum=uCount+uDegree+1.")] int[] UMultiplicities,
        [property: Description("One per V knot; endpoints vDegree+1, interior 1..vDegree; sum=vCount+vDegree+1.")] int[] VMultiplicities);

    /// <summary>
    /// Control k of the path is (ControlX[k], ControlY[k], ControlZ[k]). Widths, Heights and Twists
    /// each need one entry per station. For example, stations [0, 0.5, 1] need three of each.
    /// </summary>
    public sealed record PathSweep(
        [property: Description("Exactly four cubic Bezier path X controls, each -10000..10000 mm.")] double[] ControlX,
        [property: Description("Exactly four cubic Bezier path Y controls, each -10000..10000 mm.")] double[] ControlY,
        [property: Description("Exactly four cubic Bezier path Z controls, each -10000..10000 mm.")] double[] ControlZ,
        [property: Description("3..9 normalized stations, first 0, last 1, increasing by at least 0.001.")] double[] Stations,
        [property: Description("One section width 0.1..100 mm per station.")] double[] Widths,
        [property: Description("One section height 0.1..100 mm per station.")] double[] Heights,
        [property: Description("One section twist -180..180 degrees per station.")] double[] Twists,
        [property: Description("Exactly fixed or parallelTransport.")] string Frame,
        [property: Description("Nonzero [x,y,z] frame reference; for fixed it must never be parallel to the path tangent.")] double[] Reference);
}
