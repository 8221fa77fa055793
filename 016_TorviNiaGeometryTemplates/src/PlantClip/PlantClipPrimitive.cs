namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>SDF primitive: a disk or an axis-aligned rectangle.</summary>
public sealed record PlantClipPrimitive(bool IsDisk, double Cx, double Cy, double R,
    double X0, double X1, double Y0, double Y1)
{
    /// <summary>
    /// The unused fields stay zero, so a disk's rectangle bounds and a rectangle's center and
    /// radius carry no meaning; equality between records still compares them.
    /// </summary>
    public static PlantClipPrimitive Disk(double cx, double cy, double r) => new(true, cx, cy, r, 0, 0, 0, 0);
    /// <summary>
    /// Edges run X0,Y0 → X1,Y0 → X1,Y1 → X0,Y1 and back, so the segments are counterclockwise only
    /// when X0 &lt; X1 and Y0 &lt; Y1.
    /// </summary>
    public static PlantClipPrimitive Rect(double x0, double x1, double y0, double y1) => new(false, 0, 0, 0, x0, x1, y0, y1);

    /// <summary>Signed distance to the primitive (negative inside).</summary>
    public double Sd(double x, double y) => IsDisk
        ? Math.Sqrt((x - Cx) * (x - Cx) + (y - Cy) * (y - Cy)) - R
        : PlantClipIdeal.SdRect(x, y, X0, X1, Y0, Y1);

    /// <summary>Rectangle edges as (a,b) segments.</summary>
    public ((double, double) a, (double, double) b)[] Edges() => new[]
    {
        ((X0, Y0), (X1, Y0)), ((X1, Y0), (X1, Y1)), ((X1, Y1), (X0, Y1)), ((X0, Y1), (X0, Y0)),
    };
}

/// <summary>A SOP term: intersection of positive and (complemented) negative primitives.</summary>
public sealed record PlantClipTerm(
    IReadOnlyList<PlantClipPrimitive> Pos,
    IReadOnlyList<PlantClipPrimitive> Neg);
