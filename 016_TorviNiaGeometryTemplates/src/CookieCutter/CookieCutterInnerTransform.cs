using System;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// The effective placement of the optional inner word: uniform scale about the origin, a rotation
/// about it, and a translation. Immutable and comparable, so it can key the render cache — otherwise
/// every candidate size and rotation would re-outline the word (see
/// <c>CookieCutterTemplate.txtOutlineCache</c>). The scale is the ratio, whatever the document calls
/// its percentage; the translation is in drawing points.
/// </summary>
public readonly record struct CookieCutterInnerTransform(double Scale, double Rotation, double Dx, double Dy)
{
    /// <summary>
    /// The transform an inner word has <em>on every drawing</em> — the one both the engraving fill and
    /// a glyph's own outline are placed by. The scale also scales the lines and spaces between words,
    /// the rotation turns every one of them, and the translation is their offset. A finite zero scale /
    /// rotation / translation means "not given", so it cannot be turned into a transform that does
    /// nothing — which would also send the engraving artwork to infinity.
    /// </summary>
    public static CookieCutterInnerTransform Of(CookieCutterInnerSpec inner)
    {
        // Zero, NaN and infinities all fall back to the default, so a scale percent of 0 becomes
        // 100 and yields a ratio of 1 rather than collapsing the word.
        static double Or(double v, double d) => double.IsFinite(v) && v != 0 ? v : d;
        // The local function above is only declared, so the null check still runs before any
        // member of inner is read.
        ArgumentNullException.ThrowIfNull(inner);
        return new CookieCutterInnerTransform(
            Or(inner.ScalePercent, 100) / 100,
            Or(inner.Rotation, 0),
            Or(inner.Dx, 0),
            Or(inner.Dy, 0));
    }

    /// <summary>
    /// The application of this transform to one point — scale, then rotate, then translate. The layout's
    /// collision test and the engraving both go through it, so they always agree with what gets cut.
    /// </summary>
    public CookieCutterPoint Apply(CookieCutterPoint q)
        => Map(q, Scale, Rotation, Dx, Dy);

    /// <summary>
    /// A stable key for caching artwork that depends only on this transform — the outline of the one
    /// word at one size, for instance.
    /// </summary>
    public string Key => $"{CookieCutterParameterResolver.RoundTrip(Scale)},{CookieCutterParameterResolver.RoundTrip(Rotation)},{CookieCutterParameterResolver.RoundTrip(Dx)},{CookieCutterParameterResolver.RoundTrip(Dy)}";

    /// <summary>
    /// Scale, then rotate, then translate — the same order as the engraving artwork
    /// (<c>CookieCutterTemplate.TransformPathsInner</c>), so a collision is tested in the place the
    /// word is actually drawn.
    /// </summary>
    public static CookieCutterPoint Map(CookieCutterPoint q, double s, double rot, double dx, double dy)
    {
        // Scaling comes first so the rotation and translation act on the scaled point, matching
        // the order the engraving artwork uses.
        var x = q.X * s;
        var y = q.Y * s;
        // A zero rotation skips the trigonometry; Math.Sin of the converted angle is not always
        // exactly zero, so this keeps unrotated points exact.
        if (rot == 0)
            return new CookieCutterPoint(dx + x, dy + y);
        // Rotation is in degrees; for example 90 becomes π/2, mapping (1, 0) to (0, 1) before
        // translation.
        var t = rot * Math.PI / 180;
        var ct = Math.Cos(t);
        var st = Math.Sin(t);
        return new CookieCutterPoint(
            dx + x * ct - y * st,
            dy + x * st + y * ct);
    }
}
