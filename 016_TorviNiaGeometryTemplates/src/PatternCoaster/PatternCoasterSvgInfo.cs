using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>
/// Shape of the resolved SVG backdrop.
/// </summary>
public sealed record PatternCoasterSvgInfo(PatternCoasterSvgResource Resource, bool Found, HolidayPendantSvgResult? Parsed, double K, bool Fit, (double W, double H) Size, int Items, PatternCoasterSvgAdoptState Adopt);
