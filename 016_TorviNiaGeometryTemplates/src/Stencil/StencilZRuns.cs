using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

//------------------------------------------------------------------
// Dependency-clean different-pen-along-path visualization substrate.
// This file deliberately has no WPF / UI dependencies.
//------------------------------------------------------------------

//------------------------------ Z-runs ---------------------------

/// <summary>
/// Run of the CAD product <c>StencilZFace.Runs</c>:
/// an interval of face parameter <c>v</c> and its pen class
/// (the pen-boundary description the generator receives anyway).
/// </summary>
public readonly record struct StencilZRun(double F0, double F1, StencilPenClass Class, bool IsPoint);

/// <summary>Downward projection of the product's Z-runs breakpoints onto the pen classes. <c>Approx</c> is a flag, not a result.</summary>
public sealed record StencilZRuns(IReadOnlyList<StencilZRun> Runs, bool Approx);

//------------------------- Timeline runs -------------------------

/// <summary>
/// Run of an interval on the print timeline: parameter <c>s</c> ∈ [T0,T1] and the pen
/// class (the product's Class semantics: Known includes knowable-unknown — such runs
/// get an ?-style annotation).
/// </summary>
public readonly record struct StencilTimelineRun(double T0, double T1, StencilPenClass Class, bool IsPoint);

/// <summary>
/// Run of one phase with a print progress scale: progress = T0 + (T1 - T0)·f (f ∈ [0,1]).
/// The drawing is reproducible from the scale alone:
/// segment + f → nib center, segment + s → z, stroke + s → arrow direction.
/// </summary>
public sealed record StencilTimelineSegment(StencilPathPhase Phase, int Stroke, double T0, double T1, IReadOnlyList<StencilTimelineRun> Runs)
{
    /// <summary>Progress fraction → s.</summary>
    public double ProgressOf(double f) => T0 + (T1 - T0) * f;

    /// <summary>s → progress fraction.</summary>
    public double FractionOf(double s) => T1 > T0 ? (s - T0) / (T1 - T0) : 0;
}
