namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// The state of the path in a row at a cut <c>delta</c>.
/// </summary>
public sealed record CookieCutterPathAtRow(CookieCutterPathRow Row, double Delta, CookieCutterContactState State, CookieCutterContactState? Nominal);
