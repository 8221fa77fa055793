/*
 * Immutable record pairing a support class with an optional gap, an error value, a reason text and
 * a short code.
 */
namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterSupportStatic(
    CookieCutterSupportClass Class,
    double? Gap0,
    double Error,
    string Why)
{
    /// <summary>
    /// Any class value outside the five named cases, such as a cast undefined integer, maps to
    /// "unk".
    /// </summary>
    public string Code => Class switch
    {
        CookieCutterSupportClass.Separated => "sep",
        CookieCutterSupportClass.Touch => "touch",
        CookieCutterSupportClass.Hit => "hit",
        CookieCutterSupportClass.Unconfirmed => "unconf",
        CookieCutterSupportClass.Off => "off",
        _ => "unk"
    };
}
