namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// One of the four parallel segments in a <see cref="FlowerFrogHoleCheck"/> — a flower-frog block's
/// plug band or one of its boring-unit column tunnels — as y-intervals along the block length, with
/// the optional elevator <c>R:</c> and whether any lateral field on its row inscribed it.
/// </summary>
public sealed record FlowerFrogSegment(string Id,
                                       string Name,
                                       double Ua,
                                       double Ub,
                                       double? R,
                                       bool Unknown);

/// <summary>One ordered segment pair compared along the block's length.</summary>
public sealed record FlowerFrogHoleCheck(string Kind, string A, string B, double Gap, bool Cross = false);

/// <summary>
/// One <c>flower_frog.json</c> <c>checks[]</c> record: a single evaluated relation between two
/// assembly items, in that file's exact shape (<c>B2/report.md</c>), with two explicitly optional
/// end-plate-only fields on the deck/band record. This is B3's own model type — B2's
/// <c>FlowerFrogValidationReport</c>, <c>FlowerFrogValidationFinding</c>, and
/// <c>FlowerFrogValidationSummary</c> stay untouched (B2/B2.1's sealed fixture contract); B3 does not
/// wrap or subclass them — it owns its own richer model here.
/// </summary>
public sealed class FlowerFrogCheckItem
{
    /// <summary>
    /// Name has a public setter while Obj only has init, so an item can be renamed after
    /// construction but never re-targeted to another object. Because Name is required, every
    /// initializer must supply it.
    /// </summary>
    public required string Name { get; set; }
    public required string Obj { get; init; }
    public string? Seg { get; init; }                                // 份_N:SEG | null/entangled: unattributable
    /// <summary>
    /// Null here is not the same as 0. A zero gap is a measured touch, while null means no gap was
    /// measured, and both are written out as they stand.
    /// </summary>
    public double? Gap { get; set; }                                 // mm; negative = overlap. Serialized literally even when null (JSON null).
    /// <summary>
    /// This default applies whenever a constructor leaves Basis unset, so an item with no basis
    /// given reads as measured on ideal coordinates.
    /// </summary>
    public string Basis { get; set; } = "ideal";                     // "ideal" | "mesh+…" — whose coordinates Gap was measured on
    /// <summary>
    /// State is required with no default, so every item must carry an explicit verdict when it is
    /// built.
    /// </summary>
    public required string State { get; set; }                       // B3-reported (worst evidence under the aggregation rule)
    /// <summary>
    /// Iv is a reference type. Copies made through With share this array, so replace it rather than
    /// editing its elements when only one item should change.
    /// </summary>
    public double[]? Iv { get; set; }                                // [ua,ub] consumed y-interval along the run; clipped to the plate's own extent
    public double? Mesh { get; init; }                               // mesh-fidelity sample error on the checked surface (<c>≥d</c>; null if a platespec gap carried none)
    public double? Dev { get; init; }                                // Δ vs the as-built identity
    public string? Sec { get; init; }                                // B2.1 import-marker section key
    public double? Zs { get; init; }                                 // that section's per-band Z (end-plate only)
    public double? SecR { get; init; }                               // that section's control-point R
    public bool Face { get; init; }                                  // crossed the boundary with no band contact
    public bool Miss { get; set; }                                   // band missed its boring unit along the run
    public bool Off { get; set; }                                    // free-XY band carrying zero seated column
    /// <summary>
    /// Why is null when no refusal was recorded.
    /// </summary>
    public string? Why { get; set; }                                 // standalone evidence refusal (no full/none/face/miss verdict produced)
    public double? Area { get; init; }                               // overlap area (mm²) for an areal relation
    /// <summary>
    /// Tag has a setter, so provenance can be stamped after the item is built. Copies made through
    /// With keep whatever tag the original held at that moment.
    /// </summary>
    public string? Tag { get; set; }                                 // diagonal-disc cross-block provenance ("X:moulding")
    public bool Edge { get; init; }                                  // the component carries no per-end orientation (stalkends absent, BH DD:17)
    public bool Zf { get; init; }                                    // no Z evidence on the plate — Basis is ideal by declaration, not as a fallback
    public bool Fin { get; set; }                                    // cap touches an exterior finished surface beyond the tolerance
    public string? Where { get; set; }                               // sub_decomposition path |on:... or |hole flow tag|...
    public double? D3 { get; set; }                                  // pure 3-D gap (mm) — routed-line clearance
    public double? Gz { get; set; }                                  // along-Z gap (mm), negative for a mirror-seated pair
    public string? Rel { get; init; }                                // recipient-relative divergence ("was:gap_min=…" / "now:gap_min=…")
    public bool Lb { get; init; }                                    // an extent-only connector carrying a modest ±d position error
    public string? Mat { get; init; }                                // entering/passing principal-wave test: pcn:class[+tol] | exemption
    public double? E { get; init; }                                  // entering wave projected onto the block-exit normal (mm)
    public bool Chk { get; init; }                                   // editor/upstream audit flag — refinement only, never the verdict
    public bool Band { get; init; }                                  // end-plate band exit is a bearing level the pipe meets, not a face it blocks
    public bool Unseat { get; init; }                                // the spacer seats on column ends that stop above the arc chord
    public string? Note { get; init; }                               // free-form evidence note (B2.1 runtime marker decisions, entanglement findings, ...)
    public bool Whole { get; init; }                                 // a void pair to a finished face (half-pass legend "whole")
    /// <summary>
    /// Proc stays null until With assigns it. Since it has a public setter, it can also be changed
    /// directly on any item.
    /// </summary>
    public string? Proc { get; set; }                                // the processing colour ("rose", "cream") on an item carol seated

    /// <summary>
    /// A shallow copy of this item with its processing colour set (D4's staged first axis,
    /// <c>Director/PROPOSAL-assembly-customizer.md</c>).
    /// </summary>
    public FlowerFrogCheckItem With(string proc)
    {
        // MemberwiseClone copies every field in one step, including the required Name, Obj and
        // State and all the init-only members. An object initializer would have to restate each of
        // them and would fail to compile if a required one were left out. The copy is shallow, so
        // the Iv array is the same instance in both items.
        var copy = (FlowerFrogCheckItem)MemberwiseClone();
        // Proc is the only member reassigned here, so the original item keeps its own Proc value
        // and every other value matches the original.
        copy.Proc = proc;
        // The returned copy is a separate object. Reassigning a settable property on it, such as
        // Gap or State, does not affect the original, but writing into its Iv elements does.
        return copy;
    }
}

/// <summary>
/// B3's own wire shape for a flower-frog piece's deck/band record: this piece's evaluation resolved
/// against the *four* flanking boring units themselves (not against a runway's separate, independent
/// opening list) — the one shape that answers a unit on either flange across the deck, which no
/// single flange's packed unit could carry alone (<c>Director/DESIGN-flower-frog-reliability.md §4:232-273</c>).
/// Deliberately NOT a widened <see cref="TorviNia.Geometry.Templates.Runway.RunwayDeckSupport"/>
/// — that type stays untouched by B3.
/// </summary>
public sealed record FlowerFrogSupport(string State,
                                       string Why = "",
                                       double Wall = 0.0,
                                       double Cover = 0.0,
                                       double AtX = 0.0,
                                       double AtY = 0.0,
                                       double Width = 0.0,
                                       int HoleRim = 0);

/// <summary>
/// The no-contact-too gap datum (DESIGN v2 item 10) surfaced in JSON: free-space separation stamped
/// alongside <c>State</c>, on every disc pair's whole verdict regardless of contact — not folded into
/// any overlap depth and never able to cap another system's gap.
/// </summary>
public sealed record FlowerFrogDiscGap(bool Overlap, double Area, double Gap);

/// <summary>
/// One part's complete "does it fit, and how well" judgement (keystone verification in the
/// methodology design: the placement crrow consumes <see cref="Gap"/> rather than recomputing gap; the
/// carol/coal surface consumes the whole record).
/// </summary>
public sealed record FlowerFrogFit(string State,
                                   string Why = "",
                                   // Zero deck overlap is a legitimate verdict — "None by any mount" is
                                   // unknown, not 0‰, and a zero default would hand the base-to-end butt
                                   // joint of a closure-rail flower frog a perfect bill of health.
                                   double Gap = double.NaN,
                                   double AtX = 0.0,
                                   double AtY = 0.0,
                                   // B3's new pair-typed fields, mirroring B2's orientation/rotation/transOff/
                                   // Surface pattern (FlowerFrog.crow:1547, 1690-1698): "in" vs "beyond",
                                   // "ideal" vs "mesh+…", honest absence as 0.0 when the spacer never
                                   // reached the stock at all (the four flanking boring units missed the
                                   // plate entirely). B3 does not yet enumerate the legacy's "rough" mode
                                   // (which itself traces back to B1's DiagnosticType enum) or the
                                   // Z-overlap diagnostic (DESIGN v2 item 17) — B3.1's own typed input.
                                   string Regime = "in",
                                   string Basis = "ideal",
                                   // No-contact is free-space gap honestly computed — never "None by any
                                   // mount" (a half-gap-18 overlap was what cost block #19 the winner).
                                   FlowerFrogDiscGap? Disc = null,
                                   // The whole-record typesetter shows ?‰ for depth the run never
                                   // measured; the judges still read the nan.
                                   string DepthUnknown = "");
