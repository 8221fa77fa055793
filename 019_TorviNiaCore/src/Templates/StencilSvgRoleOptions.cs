using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>Rendering and fit options for the generic version's SVG_ROLE slot.</summary>
public sealed record StencilSvgRoleOptions(
    double TargetLongSide = 80,
    double? MillimetersPerUnit = null,
    double? FitShortSide = null);
