using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Всичко за фаза π: име, dt, видимото; (s, z, клас) по W3.</summary>
public sealed record StencilPhaseAt(
    StencilPhase Phase,
    string Name,
    double Delta,
    double F,
    StencilTimelineSegment? Segment = null,
    int? Stroke = null,
    CookieCutterPoint? At = null,
    double? Z = null);
