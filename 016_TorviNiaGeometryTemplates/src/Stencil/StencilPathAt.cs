using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>One path evaluation: the path time, the phase in effect, the
/// visualized and underlying contact states, and the per-row states with
/// their flags.</summary>
public sealed record StencilPathAt(
    double S,
    StencilPhaseAt Phase,
    StencilContactState State,
    StencilContactState KnownState,
    IReadOnlyList<StencilRowAt> Rows,
    bool PaperOff,
    IReadOnlyList<string> Away,
    bool InputInvalid)
{
    /// <summary>Rows whose state is neither unknown nor idle.</summary>
    public IReadOnlyList<StencilRowAt> Known =>
        [.. Rows.Where(r => r.State is not StencilContactState.Unknown and not StencilContactState.Idle)];

    /// <summary>Rows not yet observed.</summary>
    public IReadOnlyList<StencilRowAt> Unknown => [.. Rows.Where(r => r.State == StencilContactState.Unknown)];

    /// <summary>Known rows in a given physical state.</summary>
    /// <param name="state">the state to filter on</param>
    public IReadOnlyList<StencilRowAt> By(StencilContactState state) =>
        [.. Known.Where(r => r.State == state)];

    /// <summary>One row of the sample.</summary>
    /// <param name="kind">which row</param>
    public StencilRowAt? Row(StencilRowKind kind) => Rows.FirstOrDefault(r => r.Kind == kind);
}
