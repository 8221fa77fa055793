/*
 * Record keeping four interval lists for one part name, one list per relation kind, with Of
 * picking the list for a given kind.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilPartRelation(
    string Part,
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch)
{
    public IReadOnlyList<CookieCutterInterval> Of(StencilRelationKind kind)
    {
        // Any other kind value, even one outside the enum's named members, falls through to
        // PTouch.
        return kind switch
        {
            StencilRelationKind.Hit => Hit,
            StencilRelationKind.Poss => Poss,
            StencilRelationKind.Touch => Touch,
            _ => PTouch
        };
    }
}
