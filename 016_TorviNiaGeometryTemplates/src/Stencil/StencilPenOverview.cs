using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// A pen's quantities: its envelope, its domain, the insertion envelope, and any
/// unknown attributes carried verbatim. Post-level, no layer.
/// </summary>
public sealed record StencilPenOverview(
    StencilPenEnvelope Envelope,
    StencilPenDomain Domain,
    StencilPenEnvelope Insertion,
    string Unknown)
{
    /// <summary>Envelope radius.</summary>
    public double? R => Envelope.R;

    /// <summary>Twice the envelope radius; null when the radius is unknown.</summary>
    public double? Diameter => 2 * Envelope.R;

    /// <summary>The envelope's U position; null when absent.</summary>
    public double? UAt => Envelope.UAt;

    /// <summary>The envelope's Z position; null when absent.</summary>
    public double? ZAt => Envelope.ZAt;
}
