using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// The result of one graphic normalization: normalized items, namespace, fit scale, read tolerance and a
/// diagnostic reason.
/// </summary>
/// <param name="Ok">True when the graphic bounds resolved and produced normalized items.</param>
/// <param name="Key">The library-graphic key.</param>
/// <param name="Namespace">The item namespace derived from the key.</param>
/// <param name="Items">The normalized items (empty when unavailable).</param>
/// <param name="Scale">The fit scale from graphic units to millimeters. 0 when unavailable.</param>
/// <param name="Tolerance">The tolerance the graphic was read at.</param>
/// <param name="Reason">The first read/adoption diagnostic when unavailable, else null.</param>
public sealed record BookmarkGraphicAdoption(
    bool Ok,
    string Key,
    string Namespace,
    IReadOnlyList<CookieCutterItem> Items,
    double Scale,
    double Tolerance,
    string? Reason);
