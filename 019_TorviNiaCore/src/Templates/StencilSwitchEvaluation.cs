using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Templates;

/// <summary>Envelope and error heads of a stencil switch evaluation.</summary>
public sealed record StencilSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    IReadOnlyList<string> ErrorHeads);
