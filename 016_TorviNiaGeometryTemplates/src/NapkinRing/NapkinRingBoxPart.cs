using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>One part's four Z membership sets, each a list of intervals.</summary>
public sealed record NapkinRingBoxPart(
    string Part,
    IReadOnlyList<CookieCutterInterval> Hit,
    IReadOnlyList<CookieCutterInterval> Poss,
    IReadOnlyList<CookieCutterInterval> Touch,
    IReadOnlyList<CookieCutterInterval> PTouch)
{
    /// <summary>The interval list for <paramref name="kind"/>.</summary>
    public IReadOnlyList<CookieCutterInterval> Of(NapkinRingBoxKind kind) => kind switch
    {
        NapkinRingBoxKind.Hit => Hit,
        NapkinRingBoxKind.Poss => Poss,
        NapkinRingBoxKind.Touch => Touch,
        _ => PTouch,
    };
}
