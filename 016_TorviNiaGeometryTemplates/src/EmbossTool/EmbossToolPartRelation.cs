/*
 * Holds one part's joint intervals grouped into four relation lists and returns the list matching
 * a requested relation kind.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Part-facing relation facts retained as public inspection data, not printed layers.
/// </summary>
public sealed record EmbossToolPartRelation(
    string Part,
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch)
{
    public IReadOnlyList<CookieCutterInterval> Of(EmbossToolRelationKind kind)
    {
        // Any kind other than Hit, Poss or Touch, including an undefined enum value, returns
        // PTouch instead of throwing.
        return kind switch
        {
            EmbossToolRelationKind.Hit => Hit,
            EmbossToolRelationKind.Poss => Poss,
            EmbossToolRelationKind.Touch => Touch,
            _ => PTouch
        };
    }
}
