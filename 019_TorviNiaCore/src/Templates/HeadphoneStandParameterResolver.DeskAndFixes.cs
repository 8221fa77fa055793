/*
 * Builds the desk-style headphone stand and proposes parameter fixes for its validation issues.
 * BuildDesk adds a base, a column, optional ribs and optional pad feet to the shared model through
 * AddPart, and it reports errors to the build's writer. CheckStability needs the base outline and
 * feet that BuildDesk stores, and it combines stand and headphone masses into a tipping margin.
 * Fixes turns one issue's fix generator into candidate parameter changes. Verify then re-evaluates
 * each candidate and keeps at most three that remove the issue without raising any new issue code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class HeadphoneStandParameterResolver
{
    /// <summary>
    /// Creates a part, appends it to m.Parts and returns it, so callers can adjust the part after
    /// it is registered.
    /// </summary>
    private static HeadphoneStandPart AddPart(
        HeadphoneStandModel m, string role, string tag, string name, char axis,
        IReadOnlyList<CadVector2> outer, IReadOnlyList<CadVector2[]> holes,
        double a0, double a1, IReadOnlyList<HeadphoneStandSolid>? pieces = null,
        string? group = null, bool holed = false, bool nutLayer = false,
        bool saddle = false, bool lip = false, HeadphoneStandRecess? recess = null)
    {
        // The outer loop is made counterclockwise and each hole clockwise. Without explicit
        // pieces, the part gets one prism extruded along its axis from a0 to a1: 'y' and 'x' pick
        // those kinds, and any other char falls back to Zp.
        var loop = HeadphoneStandPlanar.CounterClockwise(outer);
        var p = new HeadphoneStandPart
        {
            Role = role,
            Tag = tag,
            Name = name,
            Axis = axis,
            Outer = loop,
            Holes = [.. holes.Select(HeadphoneStandPlanar.Clockwise)],
            A0 = a0,
            A1 = a1,
            Pieces = pieces ?? [HeadphoneStandSolid.Prism(axis == 'y' ? HeadphoneStandSolidKind.Yp : axis == 'x' ? HeadphoneStandSolidKind.Xp : HeadphoneStandSolidKind.Zp, loop, a0, a1)],
            Group = group,
            Holed = holed,
            NutLayer = nutLayer,
            Saddle = saddle,
            Lip = lip,
            Recess = recess,
        };
        m.Parts.Add(p);
        return p;
    }

    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is counterclockwise when x0 &lt; x1
    /// and y0 &lt; y1.
    /// </summary>
    private static CadVector2[] Rect(double x0, double x1, double y0, double y1) =>
    [
        new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1),
    ];

    // ---------- 模型 ----------

    private static void BuildDesk(Build c)
    {
        // Lays out the desk stand from the bottom up and sets the model's heights, saddle, base
        // outline and feet, which CheckStability uses later.
        var m = c.Model;
        var w = c.W;
        var hp = c.V("d.Hp");
        var wb = c.V("d.Wb");
        var db = c.V("d.Db");
        var tb = c.V("d.tb");
        var rb = c.V("d.rb");
        var wc = c.V("d.wc");
        var dc = c.V("d.dc");
        var rh = c.V("d.rh");
        var rl = c.V("d.rl");
        var rt = c.V("d.rt");
        var pads = E(c.Values, "d.feet") == "pads";
        // With pad feet, everything is lifted by the pad thickness d.pt, so the base starts at z0
        // and the saddle sits at z0 + Hp.
        var z0 = pads ? c.V("d.pt") : 0;
        m.Z0 = z0;
        m.H = hp + z0;
        m.Hp = hp;
        m.Ys0 = 0;
        m.Zs = z0 + hp;

        var saddle = HeadphoneStandSaddleProfile.Create(c.Form, c.Sc, c.SR, c.St, c.Sre, m.Zs);
        m.Saddle = saddle;
        // The column ends where the saddle's underside lies at half the column width, so its top
        // meets the saddle at the column's edges.
        m.SupportTop = saddle.BottomAt(wc / 2);
        m.SupportHalf = wc / 2;
        var top = m.SupportTop;

        // The error fires when the visible column, from the base top to the saddle underside, is
        // under 5 units tall. For example, with a top of 20, z0 = 3 and tb = 14, the gap is 3.
        if ((top - (z0 + tb)) < 5.0)
            w.Error("C-HPH-COL-SHORT", Phrase("C-HPH-COL-SHORT", R(top - (z0 + tb), 2), R(hp, 2), R(tb, 2), R(c.St, 2)), "d.Hp", null);

        var baseOutline = HeadphoneStandPlanar.RoundedRectangle(-wb / 2, wb / 2, -db / 2, db / 2, rb);
        m.BaseOutline = baseOutline;
        AddPart(m, "body", "base", "底座", 'z', baseOutline, System.Array.Empty<CadVector2[]>(), z0, z0 + tb);
        // The column reaches 0.6 into the base and 0.6 above its top, so the overlapping solids
        // join into one body.
        AddPart(m, "body", "column", "立柱", 'z', Rect(-wc / 2, wc / 2, -dc / 2, dc / 2), System.Array.Empty<CadVector2[]>(), z0 + tb - 0.6, top + 0.6);

        // A column as wide or as deep as the base, within Eps, is reported even though its part
        // has already been added.
        if (wc > wb - Eps || dc > db - Eps)
            w.Error("C-HPH-COL-WIDE", Phrase("C-HPH-COL-WIDE", R(wc, 2), R(dc, 2), R(wb, 2), R(db, 2)), "d.wc",
                new HeadphoneStandIssueContext(["d.dc"], null, double.NaN, null));

        // Ribs are built only when both rib height and rib length are positive.
        if (rh > 0 && rl > 0)
        {
            // Each rib is a right triangle in its plane. Its base lies at q, 0.6 down into the
            // base plate, and its tip is rh above the base top at the column face.
            var q = z0 + tb - 0.6;
            var r = z0 + tb + rh;
            if (wc / 2 + rl > wb / 2 - Eps || dc / 2 + rl > db / 2 - Eps)
                w.Error("C-HPH-RIB-OUT", Phrase("C-HPH-RIB-OUT", R(rl, 2)), "d.rl", null);

            // Each pair gives the sign and axis of one rib, one per column face: +x, -x, +y, -y.
            foreach (var (sgn, ax) in new[] { (1, 'x'), (-1, 'x'), (1, 'y'), (-1, 'y') })
            {
                if (ax == 'x')
                {
                    // The rib starts 0.6 inside the column face and runs rl outward. Ribs on the x
                    // faces are extruded rt thick along y, and ribs on the y faces along x.
                    var p0 = sgn * wc / 2 - sgn * 0.6;
                    var p1 = sgn * (wc / 2 + rl);
                    AddPart(m, "body", "rib", "加强筋", 'y', [new(p0, q), new(p1, q), new(p0, r)], System.Array.Empty<CadVector2[]>(), -rt / 2, rt / 2);
                }
                else
                {
                    var q0 = sgn * dc / 2 - sgn * 0.6;
                    var q1 = sgn * (dc / 2 + rl);
                    AddPart(m, "body", "rib", "加强筋", 'x', [new(q0, q), new(q1, q), new(q0, r)], System.Array.Empty<CadVector2[]>(), -rt / 2, rt / 2);
                }
            }
        }

        if (pads)
        {
            var pd = c.V("d.pd");
            var pm = c.V("d.pm");
            // The feet sit at the four base corners, pm in from each edge, listed in a loop order
            // starting at (-,-).
            m.Feet = [.. new (int, int)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(s => new CadVector2(s.Item1 * (wb / 2 - pm), s.Item2 * (db / 2 - pm)))];
            // Every foot centre must lie inside the rounded base and at least pd/2 + 1 from its
            // edge. With pd = 10, each centre needs 6 units of clearance.
            if (!m.Feet.All(f => HeadphoneStandPlanar.Inside(f, baseOutline) && HeadphoneStandPlanar.Distance(f, baseOutline) >= (pd / 2) + 1 - Eps))
                w.Error("C-HPH-FEET-OUT", Phrase("C-HPH-FEET-OUT", R(pd, 2), R(pm, 2)), "d.pm",
                    new HeadphoneStandIssueContext(null, "feetOut", double.NaN, null));
        }
    }

    /// <summary>
    /// Sets the model's footprint and stability. A tipping check runs only when both the headphone
    /// mass and the stand mass pass the c.K check.
    /// </summary>
    private static void CheckStability(Build c, bool lK, double l, bool cupsK)
    {
        var m = c.Model;
        var w = c.W;
        // Unchecked masses stay NaN, and the double.IsFinite test below then skips the whole
        // calculation.
        var aP = c.K("hp.m") ? c.V("hp.m") : double.NaN;
        var bM = c.K("d.m") ? c.V("d.m") : double.NaN;
        var pads = E(c.Values, "d.feet") == "pads";

        // With pads, the footprint is the convex hull of the pad circles, each approximated by 12
        // points. Otherwise it is a copy of the base outline.
        m.Foot = pads && m.Feet != null
            ? HeadphoneStandPlanar.Hull(m.Feet.SelectMany(f => HeadphoneStandPlanar.Circle(f.X, f.Y, c.V("d.pd") / 2, 12)))
            : [.. m.BaseOutline];
        m.FootBasis = pads ? "pads" : "base";

        if (double.IsFinite(aP) && double.IsFinite(bM))
        {
            // The stand's mass centre is taken as the centre of the bounding box of all body
            // pieces.
            var b = HeadphoneStandSolid.BoundsOf(m.MemberParts("body").SelectMany(p => p.Pieces));
            var gM = new CadVector3((b[0] + b[1]) / 2, (b[2] + b[3]) / 2, (b[4] + b[5]) / 2);
            // The headphone's mass centre sits l/2 below m.Zr when l is known, and 40 below it
            // otherwise.
            var gH = new CadVector3(0, m.Ys0, m.Zr - (lK ? l / 2 : 40));
            // An accessory on cups moves the headphone's centre 4 units toward the +x side for "R"
            // and toward -x for any other side.
            if (B(c.Values, "acc.on") && cupsK)
                gH = new CadVector3(gH.X + (E(c.Values, "acc.side") == "R" ? 1 : -1) * 4, gH.Y, gH.Z);
            // The combined centre is the mass-weighted mean. For example, bM = 300 and aP = 300
            // with Z values of 50 and 150 give Z = 100.
            var gC = new CadVector3((gM.X * bM + gH.X * aP) / (bM + aP), (gM.Y * bM + gH.Y * aP) / (bM + aP), (gM.Z * bM + gH.Z * aP) / (bM + aP));
            var inside = HeadphoneStandPlanar.Inside(new CadVector2(gC.X, gC.Y), m.Foot);
            // The margin is positive inside the footprint and negative outside.
            var margin = HeadphoneStandPlanar.Distance(new CadVector2(gC.X, gC.Y), m.Foot) * (inside ? 1 : -1);
            // The tip angle uses only a positive margin. A margin of 20 at Z = 100 gives
            // atan(0.2), about 11.3 degrees, and any point outside the footprint gives 0.
            m.Stability = new HeadphoneStandStability(true, gC, margin, Math.Atan2(Math.Max(0, margin), gC.Z) * 180 / Math.PI, inside);
            if (!inside)
                w.Error("C-HPH-STAB", Phrase(pads ? "C-HPH-STAB.2" : "C-HPH-STAB"), "d.Wb", null);
            else if (margin < 5.0 - Eps)
                w.Warn("N-HPH-STAB-LOW", Phrase("N-HPH-STAB-LOW", R(margin, 1)), "d.Wb");
        }
        else
            m.Stability = new HeadphoneStandStability(false, default, double.NaN, double.NaN, true);
        // This note is written whenever pads are off, even when the mass check was skipped.
        if (!pads)
            w.Info("N-HPH-NO-PADS", Phrase("N-HPH-NO-PADS"), "d.pd");
    }

    // ---------- 修正案 ----------

    private static double Up(double v, double step = 0.5) => Math.Ceiling((v / step) - Eps) * step;

    /// <summary>
    /// Returns a new ordinal-keyed copy in which every changed key replaces or adds its entry. The
    /// input dictionaries are left unchanged.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        var v = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (k, nv) in changes)
            v[k] = nv;
        return v;
    }

    /// <summary>
    /// Wraps each number as a TemplateNumberValue. ToDictionary throws if the same key is given
    /// twice.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Set(params (string, double)[] changes) =>
        changes.ToDictionary(c => c.Item1, c => (TemplateParameterValue)new TemplateNumberValue(c.Item2), StringComparer.Ordinal);

    /// <summary>
    /// Returns an empty list for an out-of-range index or an issue with no fix generator. Otherwise
    /// candidates are collected in order of preference and filtered by Verify.
    /// </summary>
    public static IReadOnlyList<HeadphoneStandFix> Fixes(
         IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel model, int issueIndex,
         CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values, nameof(values));
        ArgumentNullException.ThrowIfNull(model, nameof(model));

        if (issueIndex < 0 || issueIndex >= model.Issues.Count)
            return [];

        var issue = model.Issues[issueIndex];
        var ctx = model.Contexts[issueIndex];
        if (ctx.FixGen is not { } gen)
            return [];
        var list = new List<(string, string[], Dictionary<string, TemplateParameterValue>)>();

        switch (gen)
        {
            case "hpLow":
                // Up rounds up to the next multiple of the step, and its Eps tolerance keeps
                // values already on the grid. With a step of 0.5, 12.3 becomes 12.5 and 12.5 stays
                // 12.5.
                Add("fix.hpLow", Set(("d.Hp", Up(ctx.Need, 0.5))), [R(Up(ctx.Need, 0.5), 2)]);
                break;

            case "clampTight":
                {
                    // The gap must hold the thickness k.T, each enabled pad, k.tP and 1 unit of
                    // clearance.
                    var span = Num("k.T") + (B(values, "k.pUon") ? Num("k.pU") : 0) + (B(values, "k.pLon") ? Num("k.pL") : 0) + Num("k.tP") + 1;
                    Add("fix.clampTight", Set(("c.G", Up(span, 0.5))), [R(Up(span, 0.5), 2)]);
                }
                break;

            case "stroke":
                {
                    // The gap c.G shrinks by the shortfall of the clamp's reserve below 2, rounded
                    // up to 0.5. The candidate is dropped if the result would fall below c.G's
                    // minimum.
                    var ink = 2 - (model.Clamp?.Reserve ?? 0);
                    var g = Num("c.G") - Up(ink, 0.5);
                    if (g >= Min("c.G"))
                        Add("fix.stroke", Set(("c.G", g)), [R(g, 2)]);
                }
                break;

            case "nutBear":
                Add("fix.nutBear", Set(("c.wB", 2.4)), [R(2.4, 2)]);
                break;

            case "nutTip":
                {
                    // Lowers c.ys to the largest half-step that still leaves 1.6 below c.Dt. For
                    // example, Dt 20, gE 5, s 3 and cn 5 give 9.4, which floors to 9.
                    var a = Math.Floor((Num("c.Dt") - Num("c.gE") - ((Num("k.s") + Num("k.cn")) / 2) - 1.6) * 2) / 2;
                    if (a >= Min("c.ys"))
                        Add("fix.nutTip", Set(("c.ys", a)), [R(a, 2)]);

                    // The second candidate instead raises c.Dt just enough for the current c.ys.
                    var g = Up(Num("c.ys") + Num("c.gE") + ((Num("k.s") + Num("k.cn")) / 2) + 1.6, 0.5);
                    Add("fix.nutTip.2", Set(("c.Dt", g)), [R(g, 2)]);
                }
                break;

            case "hpHit" or "hpGap":
                {
                    // The height key searched depends on style: c.Dy for S02, w.Dw for S03, and
                    // d.Hp otherwise.
                    var key = model.Style == "S02" ? "c.Dy" : model.Style == "S03" ? "w.Dw" : "d.Hp";
                    var basis = Num(key);
                    var lo = 0.0;
                    var step = 0.5;
                    // Doubles the increase from 0.5 while the model still hits. lo keeps the last
                    // value that hits, and step the first that clears.
                    while (step <= 256 && StillHits(values, key, basis + step, token))
                    {
                        lo = step;
                        step *= 2;
                    }

                    // If nothing up to +256 clears, no candidate is offered.
                    if (step > 256)
                        break;
                    if (basis + step <= Max(key))
                    {
                        // Bisects between lo and step on the 0.5 grid. For example, lo 2 and step
                        // 4 test 3 and then 3.5, ending at the smallest clearing half-step.
                        for (; step - lo > 0.5 + 1e-9; )
                        {
                            // The midpoint is rounded to the nearest 0.5. If that value does not
                            // fall strictly between the bounds, the search stops.
                            var mid = Math.Round(((lo + step) / 2) * 2, MidpointRounding.AwayFromZero) / 2;
                            if (mid > lo && mid < step)
                            {
                                if (StillHits(values, key, basis + mid, token)) lo = mid;
                                else step = mid;
                            }
                            else
                                break;
                        }

                        var code = key == "c.Dy" ? "fix.hpHit.clamp" : key == "w.Dw" ? "fix.hpHit.wall" : "fix.hpHit.desk";
                        Add(code, Set((key, basis + step)), [R(basis + step, 2)]);
                    }
                }
                break;

            case "bandWide":
                Add("fix.bandWide", Set(("sd.w", Up(Num("hb.b") + 2, 0.5))), [R(Up(Num("hb.b") + 2, 0.5), 2)]);
                break;

            case "lipLow":
                {
                    // Raises sd.h so the effective lip reaches at least max(3, hb.t / 2). The
                    // current lip's excess over sd.h is kept.
                    var h = Math.Max(3, Num("hb.t") / 2) - (model.EffectiveLip - Num("sd.h"));
                    Add("fix.lipLow", Set(("sd.h", Up(h, 0.5))), [R(Up(h, 0.5), 2)]);
                }
                break;

            case "edgeContact":
                {
                    // The new radius is 90% of hb.R, floored to a whole unit. A non-convex form is
                    // switched to convex in the same change.
                    var r = Math.Floor(Num("hb.R") * 0.9);
                    if (E(values, "form") != "convex")
                    {
                        var value = Set(("sd.R", r));
                        value["form"] = new TemplateEnumValue("convex");
                        Add("fix.edgeContact", value, [R(r, 2)]);
                    }
                    else
                        Add("fix.edgeContact.2", Set(("sd.R", r)), [R(r, 2)]);
                }
                break;

            case "roundBig":
                Add("fix.roundBig", Set(("sd.re", Num("sd.t"))), [R(Num("sd.t"), 2)]);
                break;

            case "arcChord":
                Add("fix.arcChord", Set(("sd.R", Up(Num("sd.c") / 2 / 0.95 + 0.5, 0.5))), [R(Up(Num("sd.c") / 2 / 0.95 + 0.5, 0.5), 2)]);
                break;

            case "padIn":
                {
                    // Offers both an automatic and an explicit setting, each named after the first
                    // installation direction marked Ok. Nothing is offered when there is no such
                    // direction.
                    var d = model.Install?.Directions.FirstOrDefault(r => r.Ok);
                    if (d is not null)
                    {
                        Add("fix.padIn", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                        {
                            ["k.padIn"] = new TemplateEnumValue("auto"),
                        }, [DirectionName(d.Id)]);
                        Add("fix.padIn.2", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                        {
                            ["k.padIn"] = new TemplateEnumValue(d.Id),
                        }, [DirectionName(d.Id)]);
                    }
                }
                break;

            case "headsGap":
                {
                    var needx = ctx.Need;
                    // For a fixed hanger, w.sH is set to the needed value. If that alone causes a
                    // hole-edge issue, w.Hp is also raised to fit w.z1, the new w.sH, the lip, 1
                    // and Ct.
                    if (E(values, "w.hb") == "fixed")
                    {
                        var h = Up(needx, 0.5);
                        var basis = Set(("w.sH", h));
                        if (Evaluate(Apply(values, basis), token).Issues.Any(i => i.Code == "C-HPH-HOLE-EDGE"))
                        {
                            var lip = Known(values, "w.dk") ? Num("w.dk") / 2 : Num("w.dh") / 2 + 1;
                            basis = Set(("w.sH", h), ("w.Hp", Up(Num("w.z1") + h + lip + 1 + Ct, 0.5)));
                            Add("fix.headsGap.2", basis, [R(h, 2), R(N(basis, "w.Hp"), 2)]);
                        }
                        else
                            Add("fix.headsGap", basis, [R(h, 2)]);
                    }
                    else
                    {
                        // Otherwise w.Hp grows by the shortfall between the need and the current
                        // spacing, rounded up to 0.5.
                        var xc = model.Wall.Spacing;
                        var needxs = Up(needx - xc, 0.5);
                        Add("fix.headsGap.3", Set(("w.Hp", Num("w.Hp") + needxs)), [R(Num("w.Hp") + needxs, 2), R(xc + needxs, 2)]);
                    }
                }
                break;

            case "bandArch":
                {
                    // Tries chords from half a unit under the current one, floored to 0.5, down to
                    // the minimum. For example, 40.3 starts at 39.5, and the first chord with no
                    // arch issue is used.
                    var cmax = Math.Floor(Num("sd.c") * 2) / 2 - 0.5;
                    for (var ch = cmax; ch >= Min("sd.c"); ch -= 0.5)
                        if (!Evaluate(Apply(values, Set(("sd.c", ch))), token).Issues.Any(i => i.Code == "C-HPH-BAND-ARCH"))
                        {
                            Add("fix.bandArch", Set(("sd.c", ch)), [R(ch, 2), R(Num("hb.R"), 2)]);
                            break;
                        }
                }
                break;

            case "feetOut":
                {
                    var rc = Up(Num("d.pd") / 2 + 1 + (Num("d.rb") * 0.3), 0.5);
                    Add("fix.feetOut", Set(("d.pm", rc)), [R(rc, 2)]);
                }
                break;

            case "sadWall":
                {
                    var cu = Up(Num("w.tp") + (Num("sd.w") / 2) + Num("sd.lt") + 1, 0.5);
                    Add("fix.sadWall", Set(("w.Dw", cu)), [R(cu, 2)]);
                }
                break;

            case "holeEdge":
            case "toolPath":
                {
                    // Searches w.za outward one unit at a time up to 60. At each distance the
                    // lower value is tried first, and the first that clears is used.
                    var za = Num("w.za");
                    var code = issue.Code;
                    var step = 1;
                    double? found = null;
                    while (step <= 60 && found is null)
                    {
                        foreach (var sg in new[] { -1, 1 })
                            if (ZaClears(values, code, za + (sg * step), token))
                            {
                                found = za + (sg * step);
                                break;
                            }
                        step++;
                    }

                    if (found is { } p)
                        Add("fix.za", Set(("w.za", p)), [R(p, 2)]);
                }
                break;
        }

        // Checks for cancellation once before verification, because the searches above may have
        // run many evaluations.
        token.ThrowIfCancellationRequested();
        return Verify(values, model, issue, list, token);

        // Candidates are stored in call order, which is the order Verify tries them.
        void Add(string kind, Dictionary<string, TemplateParameterValue> basis, string[] args) => list.Add((kind, args, basis));

        double Num(string p) => N(values, p);
    }

    /// <summary>
    /// Re-evaluates each candidate on the merged values. A candidate is dropped if the issue's code
    /// remains or if any code absent from the original issues appears.
    /// </summary>
    private static List<HeadphoneStandFix> Verify(
        IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel model, TemplateValidationIssue issue,
        List<(string Kind, string[] Args, Dictionary<string, TemplateParameterValue> Basis)> candidates, CancellationToken token)
    {
        // The comparison is by code only, so a new instance of an existing code does not reject a
        // candidate.
        var before = model.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var nfix = new List<HeadphoneStandFix>();
        foreach (var cand in candidates)
        {
            token.ThrowIfCancellationRequested();
            var r = Evaluate(Apply(values, cand.Basis), token);
            if (r.Issues.Any(i => i.Code == issue.Code))
                continue;
            if (r.Issues.Any(i => !before.Contains(i.Code)))
                continue;

            // Each fix keeps the number of issues left after it is applied.
            nfix.Add(new HeadphoneStandFix(issue.Code, issue.ParameterId, cand.Kind, cand.Args,
                Phrase(cand.Kind, [.. cand.Args]), cand.Basis, r.Issues.Count));
            // The search stops after three accepted fixes, so later candidates are never
            // evaluated.
            if (nfix.Count == 3)
                break;
        }
        return nfix;
    }

    /// <summary>
    /// First throws for an unknown key, and .Value throws if the parameter defines no minimum. Max
    /// behaves the same way for maximums.
    /// </summary>
    private static double Min(string key) => HeadphoneStandTemplateDefinition.Definition.Parameters.First(p => p.Id == key).Minimum!.Value;

    private static double Max(string key) => HeadphoneStandTemplateDefinition.Definition.Parameters.First(p => p.Id == key).Maximum!.Value;
}
