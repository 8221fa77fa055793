/*
 * Immutable record for one proposed correction: the parameter values to set, the envelopes before
 * and after, its ask and its measured impact.
 */
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Stencil;
/// <summary>Opravný návrh: ten jeden jistý skutek – change.* jména tohoto manifestu.</summary>
public sealed record StencilFix(
        string Label,
        IReadOnlyDictionary<string, TemplateParameterValue> Set,
        string Verify,
        int Rest,
        StencilFixAsk Ask,
        IReadOnlyList<double> EnvelopeBefore,
        IReadOnlyList<double> EnvelopeAfter,
        StencilFixImpact Impact)
{
    /// <summary>
    /// Defaults to an empty array, so it is never null when left unset.
    /// </summary>
    public IReadOnlyList<string> NewBridges { get; init; } = Array.Empty<string>();
}
