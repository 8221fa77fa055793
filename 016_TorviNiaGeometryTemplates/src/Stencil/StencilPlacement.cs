using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// One cut opening: its key, region, anchor point, whether it is a hole, its area, the parts it
/// is made of and a name a UI can select it by.
/// </summary>
public sealed record StencilOpening(string Key, Paths64 Region, CookieCutterPoint At, bool Hole, double Area, IReadOnlyList<string> Parts, string Name);

/// <summary>
/// One web piece: its anchor point, its area and whether it is <paramref name="Whole"/>.
/// </summary>
public sealed record StencilWeb(CookieCutterPoint At, double Area, bool Whole);
