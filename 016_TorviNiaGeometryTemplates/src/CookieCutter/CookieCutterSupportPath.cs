/*
 * Immutable record holding five interval lists, a Gap0 value and an error that may be null.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterSupportPath(
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> NominalHit,
    IReadOnlyList<CookieCutterInterval> NominalTouch,
    double Gap0,
    CookieCutterRelationError? Error);
