namespace TorviNia.Core.Templates;

/// <summary>
/// One resolved bookmark CHAIN — the positions, thicknesses and radii of the
/// spine, pre-computed once in plain millimetres.
/// </summary>
/// <param name="Ok">
/// <c>true</c> iff every input the style uses is finite.
/// </param>
/// <param name="Style">
/// Which style the chain was built for. <see cref="BookmarkStyle.S01"/> is the
/// straight style, <see cref="BookmarkStyle.S03"/> the ramped one.
/// </param>
/// <param name="L">
/// Envelope length.
/// </param>
/// <param name="Ts">
/// Thickness below the <see cref="Y0"/> knee, and everywhere on S01.
/// </param>
/// <param name="Th">
/// Thickness past <see cref="Yj"/>. Equals <see cref="Ts"/> on S01.
/// </param>
/// <param name="W">
/// Width: the slipper width on S01, the rod width on S03.
/// </param>
/// <param name="Wq">
/// Plaque width. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="H">
/// Height taken off the envelope length before the ramp ends. S03 only;
/// resolves to 0 on S01.
/// </param>
/// <param name="Lam">
/// Ramp length between <see cref="Y0"/> and <see cref="Yj"/>. S03 only;
/// resolves to 0 on S01.
/// </param>
/// <param name="Ov">
/// Tip-holder overlap. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="T">
/// Brush-rod-lug base. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="G">
/// Brush-rod-lug wall thickness. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="Ls">
/// Brush-rod-lug throat length. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="Gr">
/// Brush-rod-lug throat radius. S03 only; resolves to 0 on S01.
/// </param>
/// <param name="M">
/// Kiss gap between 2D zones and roller ring.
/// </param>
/// <param name="Neg">
/// <c>true</c> when the profile is negative (engraved).
/// </param>
/// <param name="Hr">
/// Relief height of a positive profile; 0 on negative profiles.
/// </param>
/// <param name="D">
/// Engrave depth of a negative profile; 0 on positive profiles.
/// </param>
/// <param name="Yj">
/// End of the ramp, <c>L − H</c> on S03; <c>L</c> on S01.
/// </param>
/// <param name="Y0">
/// The knee where the ramp starts, <c>Yj − Lam</c> on S03; <c>L</c> on S01.
/// </param>
/// <param name="Yu">
/// <c>Y0 − Gr</c>. S03 only; NaN on S01.
/// </param>
/// <param name="Yl">
/// <c>Yu − Ls</c>. S03 only; NaN on S01.
/// </param>
/// <param name="A">
/// Tip-holder base width, <c>(W − T − 2·G)/2</c>. S03 only; NaN on S01.
/// </param>
/// <param name="Tip">
/// <c>Yl + G</c>. S03 only; NaN on S01.
/// </param>
/// <param name="Free">
/// <c>Ls − G</c>. S03 only; NaN on S01.
/// </param>
/// <param name="TMin">
/// Envelope floor value.
/// </param>
/// <param name="AMin">
/// Flat end valley half-width clamp.
/// </param>
/// <param name="Urc">
/// Brush rod neck arc centre Z. S03 only; resolves to 0 on S01 or when not
/// finite.
/// </param>
/// <param name="Utr">
/// Brush rod tube centre Z. S03 only; resolves to 0 on S01 or when not finite.
/// </param>
/// <param name="Rt">
/// Rod tube radius; resolves to 0 when not finite.
/// </param>
/// <param name="Rc">
/// Rod neck arc radius.
/// </param>
/// <param name="Nt">
/// Tip thickness minimum.
/// </param>
/// <param name="RoundEnd">
/// Outermost spine end: round (<c>true</c>) or sharp (<c>false</c>).
/// </param>
/// <param name="Brc">
/// Round flat-end arc radius; resolves to 0 when not finite.
/// </param>
/// <param name="Tz">
/// Narrow end thickness.
/// </param>
/// <param name="Hole">
/// <c>true</c> when a hanger hole is present — S01 only (always <c>false</c>
/// on S03).
/// </param>
/// <param name="Hd">
/// Hole diameter.
/// </param>
/// <param name="Hy">
/// Hole centre Y.
/// </param>
public sealed record BookmarkChain(
    bool Ok,
    BookmarkStyle Style,
    double L,
    double Ts,
    double Th,
    double W,
    double Wq,
    double H,
    double Lam,
    double Ov,
    double T,
    double G,
    double Ls,
    double Gr,
    double M,
    bool Neg,
    double Hr,
    double D,
    double Yj,
    double Y0,
    double Yu,
    double Yl,
    double A,
    double Tip,
    double Free,
    double TMin,
    double AMin,
    double Urc,
    double Utr,
    double Rt,
    double Rc,
    double Nt,
    bool RoundEnd,
    double Brc,
    double Tz,
    bool Hole,
    double Hd,
    double Hy)
{
    /// <summary>
    /// <c>true</c> for <see cref="BookmarkStyle.S01"/>, the straight style.
    /// </summary>
    public bool IsS01 => Style == BookmarkStyle.S01;

    /// <summary>
    /// <c>true</c> for <see cref="BookmarkStyle.S03"/>, the ramped style.
    /// </summary>
    public bool IsS03 => Style == BookmarkStyle.S03;

    /// <summary>
    /// Thickness of the top plane. <see cref="Ts"/> on S01; <see cref="Th"/>
    /// otherwise.
    /// </summary>
    public double TopThickness => IsS01 ? Ts : Th;

    /// <summary>
    /// The profile's relief. Positive: <see cref="Hr"/>. Negative:
    /// <c>−<see cref="D"/></c>.
    /// </summary>
    public double Relief => Neg ? -D : Hr;
}
