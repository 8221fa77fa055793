/*
 * Builds the outline of an emboss tool face and the smaller allowed region inside it. A flat tool
 * evaluates its outer spec and insets the region by the tool margin. A roller is unrolled into a
 * rectangle whose x runs from -length/2 to length/2 and whose y runs from 0 to the circumference,
 * and the band is trimmed from both x ends. Bad input returns Ok false with empty paths instead of
 * throwing.
 */
using System;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolFaceResult(EmbossToolOuterResult Outer, bool Ok, Paths64 O, Paths64 Allowed, double Margin)
{
}

public static class EmbossToolFace
{
    public static EmbossToolFaceResult Domains(EmbossToolSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.IsRoller == false)
        {
            return Domains(EmbossToolOuter.Evaluate(spec.Outer), spec.Tool.Margin);
        }
        var length = spec.Roller.B;
        var circumference = spec.Roller.C0;
        // A NaN or infinite band counts as no margin.
        var margin = double.IsFinite(spec.Roller.Band) ? spec.Roller.Band : 0;
        // Negated positivity tests also reject NaN, not only zero or negative sizes.
        if ((length > 0) == false || (circumference > 0) == false)
        {
            return new EmbossToolFaceResult(null, false, new Paths64(), new Paths64(), margin);
        }
        var o = Unrolled(length, circumference);
        // Example: length 40 and band 5 allow x from -15 to 15, so a band of 20 or more yields an
        // empty allowed set while Ok stays true.
        var safe = (length / 2) - margin > 0 ? Rect(-length / 2 + margin, length / 2 - margin, 0, circumference) : new Paths64();
        return new EmbossToolFaceResult(null, true, o, safe, margin);
    }

    public static EmbossToolFaceResult Domains(EmbossToolOuterResult outer, double margin)
    {
        ArgumentNullException.ThrowIfNull(outer);
        if (outer.IsValid == false)
        {
            return new EmbossToolFaceResult(outer, false, new Paths64(), new Paths64(), margin);
        }
        // Margins at or below 1e-12, or non-finite, reuse the outline unchanged.
        var allowed = margin > 1e-12d && double.IsFinite(margin) ? EmbossToolGeometryCache.Offset(outer.Region, -margin) : outer.Region;
        return new EmbossToolFaceResult(outer, true, outer.Region, allowed, margin);
    }

    public static Paths64 Unrolled(double length, double circumference) { return Rect(-length / 2, length / 2, 0, circumference); }

    /// <summary>
    /// Quantises each bound with Q and emits one four-corner path in the order (x0,y0), (x1,y0),
    /// (x1,y1), (x0,y1).
    /// </summary>
    internal static Paths64 Rect(double x0, double x1, double y0, double y1)
    {
        var a = CookieCutterPlanar.Q(x0);
        var b = CookieCutterPlanar.Q(x1);
        var c = CookieCutterPlanar.Q(y0);
        var d = CookieCutterPlanar.Q(y1);
        var outer = new Paths64();
        outer.Add(new Path64
        {
            new(a, c),
            new(b, c),
            new(b, d),
            new(a, d)
        });
        return outer;
    }
}
