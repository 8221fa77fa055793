using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Outcome of adopting one stencil's graphic layer: whether it can be represented, and if so under
/// which shared region key and namespace, with which items at what scale and tolerance; if not, the
/// reason reported for that stencil.
/// </summary>
/// <param name="Ok">True when the graphic is represented and the items are usable.</param>
/// <param name="Key">The shared content-addressed region key (<see cref="StencilGeometryCache.GeoKey"/>).</param>
/// <param name="Namespace">The namespace the graphic is placed in; unused on a false <see cref="Ok"/>.</param>
/// <param name="Items">The graphic's items.</param>
/// <param name="Scale">The scale the items are used at.</param>
/// <param name="Tolerance">The tolerance the items are used at.</param>
/// <param name="Reason">Why the graphic was not adopted.</param>
public sealed record StencilGraphicAdoption(bool Ok, string? Key, string? Namespace, IReadOnlyList<CookieCutterItem>? Items, double Scale, double Tolerance, string? Reason);
