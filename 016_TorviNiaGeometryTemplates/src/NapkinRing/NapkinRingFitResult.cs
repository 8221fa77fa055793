namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>A size / fit verdict for a napkin ring.</summary>
public sealed record NapkinRingFitResult(
    // true = the object fits.
    bool Ok,
    // "" when ok; otherwise why.
    string Why,
    // The percent the verdict started from.
    double FromPercent,
    double ScalePercent,
    // false = the scale search did not reach a fit.
    bool Resolved);
