using System;

namespace TorviNia.Core.Templates;

// The stencil's own relation-union reading — ambiguities that are design
// and ambiguities that are mistakes sit side by side in one revealed
// situation (ADR-0043). Classed by DESIGN COUNTERPART, never by stencil
// role: silhouette-side faces across holes (the spread between range
// bounds, the band between neighbouring through boundaries) are the
// stencil's teachable measurements — DrawingLint owns "role" reasoning
// (ADR-0036 §7.5/§7.10, staff-confirmed).

/// <summary>
/// A design fact about a pair: a CUT-touching pair or a PLACED-hole pair.
/// The stencil reads only the kind, the error kind, and the glyph's
/// directed gap/error-span (cross-validated in Bounded Context Map §7) —
/// everything else of the fact stays the engine's matter.
/// </summary>
public sealed record StencilFaceRelation(
    string Name, double Diameter, string Kind, string ErrorKind,
    double Gap, double ErrorSpan)
{
    /// <summary>Distinct cover = max(0, -gap); 0 when disjoint or touching.</summary>
    public double Cover => Math.Max(0, -Gap);
}
