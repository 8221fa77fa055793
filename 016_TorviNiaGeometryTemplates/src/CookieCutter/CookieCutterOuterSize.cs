namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// How the outer envelope is sized. NaN means that axis takes its spec default and stays
/// bound to the length — a full resize — so only breaking a size out of the pair says
/// otherwise, and each pairing keeps its own independent width and height.
/// </summary>
public readonly record struct CookieCutterOuterSize(double Length, double Width = double.NaN,
    double Height = double.NaN, bool LockAspect = true);
