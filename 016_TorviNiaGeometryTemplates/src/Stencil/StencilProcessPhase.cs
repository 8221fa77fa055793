using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// One phase of a stroke: its id, a phase name for diagnostics and an optional travel fraction.
/// </summary>
public sealed record StencilProcessPhase(string Id, string Name, double? Travel = null);
