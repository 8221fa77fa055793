namespace TorviNia.Core.Templates;

/// <summary>
/// Kind and Points are required members, so every object initializer must set both. All other
/// members are init-only and fixed after construction.
/// </summary>
public sealed class ToothbrushRackLayout
{
    /// <summary>ACTUAL MATERIAL GEOMETRY - canonical tube sizing consumes these while topology display does NOT; any release-gate CAD chain is audited over both, never only the display/validation report.</summary>
    public required string Kind { get; init; }                 // single | pairStack
    public required IReadOnlyList<ToothbrushRackPoint> Points { get; init; }  // smart rows: material guide columns; carry tube
    public int Columns { get; init; }                          // material guide columns
    /// <summary>
    /// Defaults to one row when the initializer does not set it.
    /// </summary>
    public int Rows { get; init; } = 1;
    public bool Two { get; init; }                             // two brushes per guide
    public bool Staggered { get; init; }                       // safe selected-front rows
    public int Front { get; init; }                            // selected front table-tube rows
    public int Back { get; init; }                             // retained back rows
    /// <summary>
    /// NaN is the default for "not given". Every comparison with NaN is false, so callers must test
    /// double.IsNaN before using Pitch in a bound or a sum.
    /// </summary>
    public double Pitch { get; init; } = double.NaN;           // measured per-SKU column pitch (for brushes > 28 mm)
    /// <summary>
    /// Defaults to NaN like Pitch, so the same double.IsNaN check applies.
    /// </summary>
    public double RowPitch { get; init; } = double.NaN;        // smart front-to-back value; retained back rows separately
    public double W { get; init; }                             // canonical material envelope width
    public double D { get; init; }                             // canonical material envelope depth
    public double MarginX { get; init; }                       // outer gap between two series
    public double MarginY { get; init; }                       // front gap to cartridge window
    public double Divider { get; init; }                       // divider columns between UNLIKE brushes (picker doubles 6)
    /// <summary>
    /// NaN by default. A check like "top &gt; MaxTop" then never fails unless NaN is tested first.
    /// </summary>
    public double MaxTop { get; init; } = double.NaN;          // user limit on highest tube level (must stay under window)
    /// <summary>
    /// NaN by default, with the same IsNaN rule as MaxTop.
    /// </summary>
    public double NetDepth { get; init; } = double.NaN;        // user value = visible back opening target (shift solves inside)
    public IReadOnlyList<double> Widths { get; init; } = [];   // per-neck widths when a hole exceeds stock; empty → uniform Pitch
    /// <summary>
    /// Defaults to an empty list, never null, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<double> Dividers { get; init; } = []; // per-boundary clearance; column (Mix wobble), series, or rectangle
}

/// <summary>
/// Geometric truth of the guide section -- the product contract (Template-3MF-Spec.md Part H):
///   * tubes do NOT touch the bed,
///   * their ends (top and bottom) do NOT touch the bottom block nor the cartridge window,
///   * clearance exactly 25 mm between neighbouring tube surfaces.
/// Derived from the 256x96 reference (physically measured, Z stated by the user):
///   levels        Z=94.2 (ONE row) or Z=113.5 (TWO rows); tube radius = max - 25 exactly
///   guide spans   the first 4 mm + hole + last 5 mm; messages at Y=10 and Y=90, depth 22 mm
///                 (Z 82..102, left/right sides). Y in the materialized display frame.
/// `Two` follows the number of front tube rows; the back rows remain retained.
/// </summary>
public sealed record ToothbrushRackLevels(bool Two, string Form,
    double H,           // model height of the rows near the FRONT edge
    double Base,        // Z of the slope block end, if any
    double ZBase,       // Z of explicitly materialized rows near the back edge
    double ZRest,       // Z of the hole axis near FRONT = Z of bottom-run tube CENTRES = ZAxis
    double ZGuideTop,   // Z of ABSOLUTE end of the top tail    (= ZRest + 2.5 x tdia exactly)
    double ZGuideBottom,// Z of ABSOLUTE START of the bottom tail (= ZRest - 2.5 x tdia exactly)
    double Guide,       // zone above array, gap to guide under-side (= MustPass + guide clearance)
    double MustPass,    // zone above largest tube end (front-edge height, not bed clearance)
    double Band0,
    double Band1);

/// <summary>
/// Covered defaults to true, so a pass built with only State counts as covered. RectFit is
/// nullable, so null stays distinct from an explicit false.
/// </summary>
public sealed record ToothbrushRackPass(string State,
    double Need = double.NaN, bool Covered = true, ToothbrushRackSegment? At = null,
    double Hole = double.NaN, double Margin = double.NaN, double Wobble = double.NaN, bool? RectFit = null);

/// <summary>
/// Lean and Span are required. The play and spacer values default to NaN when the caller does not
/// supply them.
/// </summary>
public sealed record ToothbrushRackLean(double Lean, double Span,
    double GuidePlay = double.NaN,  // guide square less tube, half per side
    double TailPlay = double.NaN,   // narrow lead-in square ends within guide walls
    double Side = double.NaN,       // spacer envelope D2 -> cartridge inner wall
    double Back = double.NaN,       // solved joint-to-rear D3 inside servable FD
    double Lip = double.NaN);       // spacer D2 ledge height

/// <summary>
/// Poly is an array, so record equality compares it by reference: two states with equal points in
/// separate arrays are not equal. Its elements also stay writable after construction. Why, Z0 and
/// Z1 may be left out, leaving null or NaN.
/// </summary>
public sealed record ToothbrushRackHeadState(string State, string? Why = null, double Z0 = double.NaN, double Z1 = double.NaN, TorviNia.Core.Models.CadVector2[]? Poly = null);
