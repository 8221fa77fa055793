using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Base-overlap loss of a cookie-cutter design.
/// </summary>
/// <param name="At">
/// Representative base-overlap point in page design mm.
/// </param>
/// <param name="Area">
/// Base-overlap loss in mm². 0 means no base overlap.
/// </param>
public sealed record CookieCutterBaseLoss(CookieCutterPoint At, double Area);
