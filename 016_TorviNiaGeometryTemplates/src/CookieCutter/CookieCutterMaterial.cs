/*
 * Derives the stamp's vertical geometry from a spec and rates the material depth against the inner
 * relief. Position takes a snapshot with defaults filled in, and Evaluate turns spec plus snapshot
 * into a state code with derived press, tip and low-height flags. Evaluate reads B and Tip from
 * the position but depth, tolerance, relief and heights straight from the spec.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public sealed record CookieCutterPosition(
    double H,
    double Zc,
    double Lift,
    double Relief,
    double Tb,
    double D,
    double ErrorD,
    double DisplayD,
    double B,
    bool AutoB,
    bool Known,
    bool Use,
    bool DemoPosition)
{
    /// <summary>
    /// Tip is B minus relief; with B 5 and relief 2, Tip is 3.
    /// </summary>
    public double Tip => B - Relief;
    /// <summary>
    /// Start height adds cutter height, relief and lift to Zc; with Zc 0, H 10, relief 2 and lift 5
    /// it is 17.
    /// </summary>
    public double StampStart => Zc + H + Relief + Lift;
}

public sealed record CookieCutterMaterialResult(
    string State,
    string? Why,
    double D,
    double ErrorD,
    double B,
    double Press,
    double Tip,
    bool CutterLow,
    bool GripLow,
    bool AutoB);

public static class CookieCutterMaterial
{
    public static CookieCutterPosition Position(CookieCutterSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var material = spec.Material;
        // A non-finite diagnostic B falls back to 5.0 and a non-finite Zc falls back to 0, so Tip
        // and StampStart stay finite.
        var b = double.IsFinite(material.DiagnosticB) ? material.DiagnosticB : 5.0;
        var zc = double.IsFinite(spec.Motion.Zc) ? spec.Motion.Zc : 0.0;
        return new(
            spec.Cutter.H,
            zc,
            spec.Motion.Lift,
            spec.Inner.Relief,
            spec.Stamp.Tb,
            material.Known ? material.D : double.NaN,
            material.Known ? material.ErrorD : 0,
            material.DisplayD,
            b,
            material.AutoB,
            material.Known,
            material.Use,
            material.DemoPosition);
    }

    public static CookieCutterMaterialResult Evaluate(
        CookieCutterSpec spec,
        CookieCutterPosition position)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(position);
        var material = spec.Material;
        if (!material.Use)
        {
            return new(
                "off",
                null,
                double.NaN,
                0,
                position.B,
                double.NaN,
                position.Tip,
                false,
                false,
                material.AutoB);
        }

        if (!material.Known)
        {
            // Field errors on any "m." key except "m.B" give "refUnk.bad"; otherwise the source
            // decides between "refUnk.unrec" and "refUnk.unk".
            var recognized = spec.FieldErrors.Any(entry =>
                entry.Item1.StartsWith("m.", StringComparison.Ordinal) && entry.Item1 != "m.B");
            var why = recognized ? "refUnk.bad" :
                material.Source == "unrec" ? "refUnk.unrec" : "refUnk.unk";
            return new(
                "unknown",
                why,
                double.NaN,
                0,
                position.B,
                double.NaN,
                position.Tip,
                false,
                false,
                material.AutoB);
        }

        var relief = spec.Inner.Relief;
        var d = material.D;
        var error = material.ErrorD;
        var h = spec.Cutter.H;
        var grip = spec.Cutter.Hg;
        var minimum = d - error;
        var maximum = d + error;
        // The relief is compared with D plus or minus ErrorD, with a 1e-7 tolerance; for D 3 and
        // ErrorD 0.5, relief 2 is "ok", 3 is "unconf" and 3.5 is "bad".
        var state = relief < minimum - 0.0000001 ? "ok" :
            relief >= maximum - 0.0000001 ? "bad" : "unconf";
        // Press is D minus B plus relief (3 − 5 + 2 = 0 in the example). CutterLow is set when H
        // is at most the maximum, and GripLow when H minus grip is below it.
        return new(
            state,
            null,
            d,
            error,
            position.B,
            d - position.B + relief,
            position.B - relief,
            h <= maximum + 0.0000001,
            h - grip < maximum - 0.0000001,
            material.AutoB);
    }
}
