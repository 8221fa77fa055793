namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// One node of a 2D outline. Kind records which factory built it, and so which properties carry
/// data.
/// </summary>
public sealed class HolidayPendantPrim
{
    /// <summary>
    /// Private, so shapes come only from the factories, each of which sets the fields of its own
    /// kind.
    /// </summary>
    private HolidayPendantPrim(HolidayPendantPrimKind kind) => Kind = kind;

    public HolidayPendantPrimKind Kind { get; }

    // Only the fields the kind uses are set; the rest keep their defaults.
    public double Cx { get; private init; }
    public double Cy { get; private init; }
    /// <summary>
    /// Used by Circle, Capsule and RoundRect. For RoundRect it is clamped into [0, min(hw, hh)];
    /// for example, r = 5 with hw = 3 and hh = 2 becomes 2.
    /// </summary>
    public double R { get; private init; }
    public double A { get; private init; }
    public double Hw { get; private init; }
    public double Hh { get; private init; }
    public (double X, double Y) P0 { get; private init; }
    public (double X, double Y) P1 { get; private init; }
    public double W { get; private init; }
    /// <summary>
    /// Empty by default, so kinds other than Poly never expose null rings.
    /// </summary>
    public IReadOnlyList<(double X, double Y)[]> Rings { get; private init; } = Array.Empty<(double X, double Y)[]>();
    public bool NonZero { get; private init; }
    /// <summary>
    /// The shape is DiffA with DiffB removed. Either operand may itself be a Diff.
    /// </summary>
    public HolidayPendantPrim? DiffA { get; private init; }
    public HolidayPendantPrim? DiffB { get; private init; }

    // Circle centred at (cx,cy) with radius r.
    public static HolidayPendantPrim Circle(double cx, double cy, double r)
        => new(HolidayPendantPrimKind.Circle) { Cx = cx, Cy = cy, R = r };

    // Capsule on segment (cx±a, cy), radius r.
    public static HolidayPendantPrim Capsule(double cx, double cy, double a, double r)
        => new(HolidayPendantPrimKind.Capsule) { Cx = cx, Cy = cy, A = a, R = r };

    // Rounded rectangle: extent ±hw×±hh, corner radius r (clamped to min(hw,hh)).
    // Non-finite radii are replaced with 0.
    public static HolidayPendantPrim RoundRect(double cx, double cy, double hw, double hh, double r)
        => new(HolidayPendantPrimKind.RoundRect)
        {
            Cx = cx,
            Cy = cy,
            Hw = hw,
            Hh = hh,
            R = Math.Max(0, Math.Min(double.IsFinite(r) ? r : 0, Math.Min(hw, hh))),
        };

    // Rectangle swept along segment p0→p1 with width w (closed).
    public static HolidayPendantPrim Rect((double X, double Y) p0, (double X, double Y) p1, double w)
        => new(HolidayPendantPrimKind.Rect) { P0 = p0, P1 = p1, W = w };

    // Filled polygon set. nonZero=true ⇒ holes via winding.
    public static HolidayPendantPrim Poly(IReadOnlyList<(double X, double Y)[]> rings, bool nonZero)
        => new(HolidayPendantPrimKind.Poly) { Rings = rings, NonZero = nonZero };

    // Set difference of two primitives.
    public static HolidayPendantPrim Diff(HolidayPendantPrim a, HolidayPendantPrim b)
        => new(HolidayPendantPrimKind.Diff) { DiffA = a, DiffB = b };
}
