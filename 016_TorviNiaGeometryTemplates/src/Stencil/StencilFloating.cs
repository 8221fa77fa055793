/*
 * Holds one floating-material entry listed by StencilModel: a location and its area.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilFloating(CookieCutterPoint At, double Area);
