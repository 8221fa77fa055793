using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// Closed interval of the outer normal-line parameter: the range one part penetrates
/// an opposite payload along that part's outward direction.
/// </summary>
/// <param name="Lo">Start of the interval (inclusive).</param>
/// <param name="Hi">End of the interval (inclusive).</param>
public readonly record struct BearingHousingSpan(double Lo, double Hi)
{
    /// <summary>
    /// Both ends are inclusive, so a single-point span has Length 0. For example, Lo 1.5 and Hi 4
    /// give 2.5. Nothing stops Hi &lt; Lo, which gives a negative length.
    /// </summary>
    public double Length => Hi - Lo;
}

/// <summary>
/// One stamped machined shape: a bore, a countersink, an assembly through-hole,
/// a foot bolt hole or a reference point.
///
/// U and V are the two coordinates inside the cell. Circular kinds use Radius
/// and InnerRadius; flat-sided kinds use AcrossFlats as apothem.
/// </summary>
/// <param name="Kind">Primitive role.</param>
/// <param name="U">First coordinate inside the cell.</param>
/// <param name="V">Second coordinate inside the cell (circumferential).</param>
/// <param name="Radius">Outer radius or apothem depending on the kind.</param>
/// <param name="InnerRadius">Inner radius for ring kinds, zero otherwise.</param>
/// <param name="AcrossFlats">Across-flats apothem for the flat-sided kinds, zero otherwise.</param>
/// <param name="Rotation">Apothem-axis angle off +u for flat-sided kinds; ignored by the circular kinds.</param>
/// <param name="Segments">Facets around the primitive.</param>
public sealed record BearingHousingPrimitive(
    BearingHousingPrimitiveKind Kind,
    double U,
    double V,
    double Radius,
    double InnerRadius,
    double AcrossFlats,
    double Rotation,
    int Segments);

/// <summary>
/// One labelled cell in its stamped order. Carrying the labels with the span
/// lets a reviewer point at exactly which owner's region and which kind of cut
/// produced it.
///
/// Region is the cell's 2-D cross-section and Bounds its conservative overlap
/// filter; the cell is that cross-section swept along Axis between A0 and A1.
///
/// Outline is the sketch of the one primitive per cell (or empty for a
/// hand-built cell).
/// </summary>
/// <param name="axis">Primary stamping direction: Tangential or Radial.</param>
/// <param name="a0">Lower bound of the edit interval on the stamping axis.</param>
/// <param name="a1">Upper bound of the edit interval on the stamping axis.</param>
/// <param name="region">The cell's 2-D cross-section.</param>
/// <param name="bounds">Its xy bounding box, the conservative overlap filter; null for a hand-built cell.</param>
/// <param name="primitive">The one machined shape this cell carries; null for a hand-built cell or a stock span.</param>
/// <param name="outline">The 2-D sketch the primitive was stamped from; empty for a hand-built cell.</param>
/// <param name="owner">Who claimed the cell: the label of the governing clearance rule.</param>
/// <param name="part">Functional role (bearing_seat, drain_hole, fill_hole, vent_hole, screw_hole).</param>
public sealed class BearingHousingClearanceCell(
    BearingHousingCellAxis axis,
    double a0,
    double a1,
    Paths64 region,
    CookieCutterBounds? bounds,
    BearingHousingPrimitive? primitive,
    IReadOnlyList<CookieCutterPoint> outline,
    string owner,
    string part)
{
    // Cached on first use: recomputing the bounds and rings of a large region every time is costly.
    private CookieCutterBounds? _regionBounds;
    /// <summary>
    /// A separate flag is needed because Bounds may return null as a real result. Testing
    /// _regionBounds for null alone would recompute a null box on every call.
    /// </summary>
    private bool _regionBoundsDone;
    /// <summary>
    /// Cached without a lock, so concurrent first reads may each run RingsOf, and the last write is
    /// kept.
    /// </summary>
    private IReadOnlyList<double[]>? _rings;

    /// <summary>
    /// Not validated. Any value other than Tangential is treated as Radial by MotionAxis and Box3.
    /// </summary>
    public BearingHousingCellAxis Axis { get; } = axis;

    /// <summary>
    /// A0 and A1 are not checked for order. ShiftAxial moves both by the same delta, so their
    /// difference is kept.
    /// </summary>
    public double A0 { get; } = a0;

    public double A1 { get; } = a1;

    /// <summary>The cell's 2-D cross-section.</summary>
    public Paths64 Region { get; } = region ?? throw new ArgumentNullException(nameof(region));

    /// <summary>xy bounding box of Region; used to cull spatial-grid neighbours before exact modelling.</summary>
    public CookieCutterBounds? Bounds { get; } = bounds;

    /// <summary>
    /// The single primitive this cell carries: a blueprint that pins this cell
    /// to the analytic truth instead of reverse-engineering it back from the cell's corner
    /// samples, which cannot tell a square region from a circular one of the same size.
    /// </summary>
    public BearingHousingPrimitive? Primitive { get; } = primitive;

    /// <summary>
    /// The named 2-D sketch the primitive was stamped from. Empty whenever the cell
    /// has no sketch.
    /// </summary>
    public IReadOnlyList<CookieCutterPoint> Outline { get; } = outline;

    /// <summary>Whom the pair rules must defer to.</summary>
    public string Owner { get; } = owner ?? throw new ArgumentNullException(nameof(owner));

    /// <summary>
    /// Owner and Part must be non-null, but Outline is stored unchecked and may be null if a caller
    /// passes one.
    /// </summary>
    public string Part { get; } = part ?? throw new ArgumentNullException(nameof(part));

    /// <summary>The motion axis of the cell field: Y for Tangential, Z for Radial.</summary>
    public BearingHousingMotionAxis MotionAxis => Axis == BearingHousingCellAxis.Y
        ? BearingHousingMotionAxis.Y
        : BearingHousingMotionAxis.Z;

    /// <summary>
    /// Bounding box of the 2-D cross-section (Region alone, not swept by [A0, A1]).
    /// The first caller pays a single bounds computation over the whole region; after that
    /// the cell carries its own box.
    /// </summary>
    public CookieCutterBounds? RegionBounds
    {
        get
        {
            if (!_regionBoundsDone)
            {
                // Only the 2-D cross-section is measured here; the sweep over [A0, A1] is not
                // included.
                _regionBounds = CookieCutterPlanar.Bounds(Region);
                // Set after the assignment so that a null result is cached too.
                _regionBoundsDone = true;
            }

            return _regionBounds;
        }
    }

    /// <summary>
    /// The region flattened to raw (x, y) arrays, cached like RegionBounds.
    /// </summary>
    public IReadOnlyList<double[]> Rings => _rings ?? (_rings = BearingHousingClearance.RingsOf(Region));

    /// <summary>
    /// Finite 3-D box of the swept cell for spatial binning.
    /// <see cref="Bounds"/> is in (u, v) swept along Axis by [A0, A1], mapped to a
    /// <see cref="HandStampBox3"/>; cells with no cross-section bounds yield null.
    /// </summary>
    public HandStampBox3? Box3
    {
        get
        {
            var rb = Bounds;
            // This uses the supplied Bounds, not the lazily computed RegionBounds, so a hand-built
            // cell with null Bounds gets no box even when its Region is non-empty.
            if (rb is not { } b)
            {
                return null;
            }

            // Tangential puts the stamping interval in the middle (Y) slot and v in Z. Radial
            // keeps (u, v) in X and Y and puts the interval in Z, matching MotionAxis. For
            // example, Bounds x 0..2, y 1..3 with A0 5 and A1 7 gives Tangential (0, 2, 5, 7, 1,
            // 3) and Radial (0, 2, 1, 3, 5, 7).
            return Axis == BearingHousingCellAxis.Y
                ? new HandStampBox3(b.X0, b.X1, A0, A1, b.Y0, b.Y1)
                : new HandStampBox3(b.X0, b.X1, b.Y0, b.Y1, A0, A1);
        }
    }

    /// <summary>Same cell with a different owner.</summary>
    public BearingHousingClearanceCell WithOwner(string owner) =>
        new(Axis, A0, A1, Region, Bounds, Primitive, Outline, owner, Part);

    /// <summary>
    /// The cell whose interval on the stamping axis is shifted by <paramref name="delta"/>:
    /// a translation of the same cut. Region/Bounds carry over as is.
    /// </summary>
    public BearingHousingClearanceCell ShiftAxial(double delta) =>
        new(Axis, A0 + delta, A1 + delta, Region, Bounds, Primitive, Outline, Owner, Part);
}

/// <summary>
/// One ordered pair's outward clearance distance after edits. Pen is the
/// normal-line parameter span along A's outward direction that penetrates B's
/// payload. Near is the same pair's residual separation along A's outward
/// direction. Empty means no contact.
/// </summary>
/// <param name="Pen">Penetration spans (inclusive).</param>
/// <param name="Near">Clearance spans.</param>
/// <param name="Unresolved">True when no rule resolved the pair.</param>
public sealed record BearingHousingPairDelta(
    IReadOnlyList<BearingHousingSpan> Pen,
    IReadOnlyList<BearingHousingSpan> Near,
    bool Unresolved)
{
    /// <summary>
    /// Shared empty instance with Unresolved false, meaning no contact. This is distinct from a
    /// pair that no rule resolved, which sets Unresolved true.
    /// </summary>
    public static BearingHousingPairDelta None { get; } = new([], [], false);
}
