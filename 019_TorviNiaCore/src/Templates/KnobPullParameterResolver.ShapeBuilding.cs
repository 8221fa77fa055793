/*
 * Checks the numeric parameters of a knob or a two-footed pull and fills a KnobPullModel with nut,
 * screw, washer, board, pocket, head or bridge shape, envelope and holes, reporting each problem
 * to the Collector with a code, a message, the parameter key to blame and optional related keys or
 * fix hint. The steps read what earlier steps stored on the model, so they need a fixed order.
 * BuildHardware comes before BuildPocket, because margin mode reads the nut. BuildPocket comes
 * before BuildShape, which reads the pocket. BuildShape sets Top and Positions, which CheckSteps
 * and BuildHoles need. Comparisons allow a small tolerance, so values that are equal within it
 * count as touching.
 */
namespace TorviNia.Core.Templates;

using System.Text.RegularExpressions;
using TorviNia.Core.Models;

public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// Records errors but never stops early, so the nut, screw, washer and board are built even
    /// from values that failed a check.
    /// </summary>
    private static void BuildHardware(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        if (m.HardwareUse)
        {
            double sf = N(values, "h.sf");
            double mValue = N(values, "h.m");
            double d = N(values, "h.d");
            // sMin is twice sf divided by KnobPullPolygons.Sqrt3. An optional e must lie strictly
            // above sf and at most sMin, and each bound has its own message.
            double sMin = 2.0 * sf / KnobPullPolygons.Sqrt3;
            double? e = Opt(values, "h.e"), nbValue = Opt(values, "h.nb");
            if (e is double eValue && eValue > sMin + 1e-06)
            {
                w.Error("C-KNP-NUT-SHAPE", Phrase("C-KNP-NUT-SHAPE", R(eValue, 2), R(sf, 2), R(sMin, 3)), "h.e");
            }

            if (e is double eSmall && eSmall < sf + 1e-06)
            {
                w.Error("C-KNP-NUT-SHAPE", Phrase("C-KNP-NUT-SHAPE.2", R(eSmall, 2), R(sf, 2)), "h.e");
            }

            // Both the optional nb value and sf must be larger than the screw diameter d.
            if (nbValue is double nb && nb <= d + Eps)
            {
                w.Error("C-KNP-NUT-SHAPE", Phrase("C-KNP-NUT-SHAPE.3", R(nb, 2), R(d, 2)), "h.nb");
            }

            if (sf <= d + Eps)
            {
                w.Error("C-KNP-NUT-SHAPE", Phrase("C-KNP-NUT-SHAPE.4", R(sf, 2), R(d, 2)), "h.sf");
            }

            // When both u1 and u2 are given, u1 must be below u2, and u2 must not go past the
            // screw length L.
            double? u1 = Opt(values, "h.u1"), u2 = Opt(values, "h.u2");
            double length = N(values, "h.L");
            if (u1 is double u1Value && u2 is double u2Value && u1Value >= u2Value - Eps)
            {
                w.Error("C-KNP-THREAD-RANGE", Phrase("C-KNP-THREAD-RANGE", R(u1Value, 2), R(u2Value, 2)), "h.u2");
            }

            if (u2 is double u2Over && u2Over > length + Eps)
            {
                w.Error("C-KNP-THREAD-RANGE", Phrase("C-KNP-THREAD-RANGE.2", R(u2Over, 2), R(length, 2)), "h.u2", new KnobPullIssueContext(["h.L"]));
            }

            bool washer = B(values, "h.wu");
            // The washer's outer and inner sizes are compared only when the washer is switched on
            // and both values are present.
            if (washer && Opt(values, "h.wo") is double wo && Opt(values, "h.wi") is double wi && wo <= wi + Eps)
            {
                w.Error("C-KNP-WASHER-SHAPE", Phrase("C-KNP-WASHER-SHAPE", R(wo, 2), R(wi, 2)), "h.wo");
            }

            m.Nut = new KnobPullNut(sf, mValue, d, e, sMin, nbValue);
            m.Screw = new KnobPullScrew(d, length, N(values, "h.Dk"), N(values, "h.k"), u1, u2);
            m.Washer = washer ? new KnobPullWasher(Opt(values, "h.w"), Opt(values, "h.wo"), Opt(values, "h.wi")) : null;
            m.Exclusion = N(values, "h.v1");
        }

        if (m.BoardUse)
        {
            // P0 is read only for style S03. Other styles store null here.
            double? p0 = m.Style == "S03" ? N(values, "b.P0") : null;
            m.Board = new KnobPullBoard(N(values, "b.T"), N(values, "b.Dh"), p0);
        }

        string ss = T(values, "h.ss"), ns = T(values, "h.ns");
        string ssn = SpecNormal(ss), nsn = SpecNormal(ns);
        // The third element is null when either text is empty after normalizing. Otherwise it says
        // whether the two normalized specs are equal.
        m.Spec = (ss, ns, ssn.Length > 0 && nsn.Length > 0 ? ssn == nsn : null, B(values, "h.pk"));
    }

    /// <summary>
    /// Removes all whitespace, maps ×, x, X, the full-width asterisk and * to x, drops text in
    /// ASCII or full-width parentheses, then upper-cases. For example, "M6 x 20 (ISO)" becomes
    /// "M6x20(ISO)", then "M6x20", then "M6X20". Null input gives an empty string.
    /// </summary>
    public static string SpecNormal(string? text) => Regex.Replace(Regex.Replace(Regex.Replace(text ?? "", @"\s+", ""), @"[×xX＊*]", "x"), @"（.*?）|\(.*?\)", "").ToUpperInvariant();

    /// <summary>
    /// Returns false when the pocket can't be sized. In that case later steps should not rely on
    /// it.
    /// </summary>
    private static bool BuildPocket(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        string by = E(values, "n.by");

        double width, height;
        // Margin mode sizes the pocket from the nut plus clearances, so it needs hardware. Without
        // that guard, m.Nut would not have been set by BuildHardware.
        if (by == "margin")
        {
            if (!m.HardwareUse)
            {
                w.Error("C-KNP-POCKET-NEED-HW", Phrase("C-KNP-POCKET-NEED-HW"), "n.gf", new KnobPullIssueContext(FixGen: "pocketNeedHw"));
                return false;
            }

            width = m.Nut.Sf + N(values, "n.gf");
            height = m.Nut.M + N(values, "n.ga");
        }
        else
        {
            width = N(values, "n.W");
            height = N(values, "n.H");
        }

        double dw = N(values, "n.dw");
        double outer = width + dw;
        // The pocket is stored before the outer-width check, so it stays on the model even when
        // this method returns false.
        m.Pocket = new KnobPullPocket(width, height, outer, N(values, "n.s"), N(values, "n.dc"), N(values, "n.b"), by);

        // Outer is the width plus dw. For example, width 8 with dw −7.9 gives 0.1, which fails.
        if (outer <= 0.2)
        {
            w.Error("C-KNP-SLOT-SHAPE", Phrase("C-KNP-SLOT-SHAPE", R(outer, 2), R(width, 2), R(dw, 2)), "n.dw", new KnobPullIssueContext(FixGen: "slotShape"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// True once the model holds any issue whose code is in ShapeStopCodes. Codes outside that set
    /// let building go on.
    /// </summary>
    private static bool ShapeStopped(KnobPullModel m) => m.Issues.Any(i => ShapeStopCodes.Contains(i.Code));

    /// <summary>
    /// Runs the knob checks or the pull checks. It stops at once on a flat petal or on a match
    /// basis without a board, and later on any shape-stopping issue. Otherwise it adds positions
    /// and the envelope.
    /// </summary>
    private static bool BuildShape(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        var p = m.Pocket;
        if (m.Knob)
        {
            m.Th = N(values, "k.th");
            m.Dn = N(values, "k.dn");
            m.Hb = N(values, "k.hb");
            m.Re = N(values, "k.re");
            m.Rf = N(values, "k.rf");
            m.Direction = E(values, "k.dir");
            if (m.Style == "S01")
            {
                m.D = N(values, "k.D");
            }
            else
            {
                m.Dm = N(values, "k.Dm");
                m.Dv = N(values, "k.Dv");
                // The petal count comes in as a number and is rounded to the nearest integer.
                m.N = (int)Math.Round(N(values, "k.n"));
            }

            // A flat petal returns before the other knob checks, because the curvature below needs
            // Dm above Dv.
            if (m.Style == "S02" && m.Dm <= m.Dv + 0.0005)
            {
                w.Error("C-KNP-PETAL-FLAT", Phrase("C-KNP-PETAL-FLAT", R(m.Dm, 2), R(m.Dv, 2)), "k.Dm", new KnobPullIssueContext(["k.Dv"], FixGen: "petalFlat"));
                return false;
            }
            if (m.Re > m.Th / 2 + Eps)
            {
                w.Error("C-KNP-EDGE-ROUND", Phrase("C-KNP-EDGE-ROUND", R(m.Re, 2), R(m.Th / 2, 2)), "k.re", new KnobPullIssueContext(["k.th"], FixGen: "edgeRound"));
            }

            if (m.Style == "S02")
            {
                var curvature = KnobPullPolygons.PetalCurvature(m.Dm, m.Dv, m.N);
                m.Curvature = curvature;
                // The largest edge round the petal takes: the tip's radius, and the valley's unless the valley is concave.
                var maxRound = curvature.cutIsB ? curvature.ra : Math.Min(curvature.ra, curvature.rb);
                if (m.Re > maxRound + Eps)
                {
                    w.Error("C-KNP-PETAL-ROUND", Phrase("C-KNP-PETAL-ROUND", R(m.Re, 2), R(maxRound, 3)), "k.re", new KnobPullIssueContext(["k.Dm", "k.Dv", "k.n"], "petalRound"));
                }
                else if (maxRound < 1.5 - Eps)
                {
                    // The thin-edge warning is given only when the edge round fits but the largest
                    // possible round is under 1.5.
                    w.Warn("N-KNP-THIN-EDGE", Phrase("N-KNP-THIN-EDGE", R(maxRound, 2), R(1.5, 2)), "k.n");
                }
            }

            double hb = m.HeadRMin;
            // RimFlat is the flat ring left on the head after the edge round, and the neck radius
            // plus its fillet must fit inside it.
            m.RimFlat = hb - m.Re;
            if (m.Dn / 2 + m.Rf > m.RimFlat + Eps)
            {
                // If the neck alone is wider than the head, the diameters are reported. Otherwise
                // the sum is reported. For example, with HeadRMin 15 and Re 2, RimFlat is 13. Dn
                // 20 and Rf 4 give 10 + 4 = 14, which fails, and since 10 < 15 the sum message is
                // used.
                string message = m.Dn / 2 >= hb
                    ? Phrase(m.Style == "S02" ? "C-KNP-FILLET-OVER.2" : "C-KNP-FILLET-OVER", R(m.Dn, 2), R(2 * hb, 2))
                    : Phrase(m.Style == "S02" ? "C-KNP-FILLET-OVER.4" : "C-KNP-FILLET-OVER.3", R(m.Dn / 2, 2), R(m.Rf, 2), R(m.Dn / 2 + m.Rf, 2), R(m.RimFlat, 2));
                w.Error("C-KNP-FILLET-OVER", message, "k.rf", new KnobPullIssueContext(["k.dn", "k.re"], "filletOver"));
            }

            // The pocket top must stay below where the neck fillet begins.
            if (p.Top > m.Hb - m.Rf + Eps)
            {
                w.Error("C-KNP-POCKET-HEAD", Phrase("C-KNP-POCKET-HEAD", R(p.Top, 2), R(m.Hb - m.Rf, 2)), "n.s", new KnobPullIssueContext(["k.hb", "k.rf"], "pocketHead"));
            }

            m.Top = m.Hb + m.Th;
            // Top is the full knob height. A blind depth reaching it would cut through the head.
            if (p.B >= m.Top - Eps)
            {
                w.Error("C-KNP-BLIND-DEEP", Phrase("C-KNP-BLIND-DEEP", R(p.B, 2), R(m.Top, 2)), "n.b", new KnobPullIssueContext(FixGen: "blindDeep"));
            }

            if (ShapeStopped(m))
            {
                return false;
            }

            // A knob has one position at the origin. Its entry angle comes from the chosen
            // direction and its outline is a circle of the neck radius.
            m.Positions.Add(new KnobPullPosition
            {
                Id = "C",
                Name = PositionName("C"),
                X = 0,
                Phi = KnobPullTemplateDefinition.EntryAngle(m.Direction),
                Entry = m.Direction,
                Outer = new KnobPullOuter("circ", m.Dn / 2, 0, 0, 0)
            });
        }
        else
        {
            m.Fx = N(values, "u.fx");
            m.Fz = N(values, "u.fz");
            m.Yu = N(values, "u.yu");
            m.Bz = N(values, "u.bz");
            m.Bt = N(values, "u.bt");
            m.Ri = N(values, "u.ri");
            m.Fr = N(values, "u.fr");
            m.HoleBasis = E(values, "u.by");
            // Match mode takes the foot spacing from the board's P0, so it can't work without a
            // board.
            if (m.HoleBasis == "match" && !m.BoardUse)
            {
                w.Error("C-KNP-MATCH-NEED-BOARD", Phrase("C-KNP-MATCH-NEED-BOARD", R(N(values, "b.P0"), 2)), "b.P0", new KnobPullIssueContext(FixGen: "matchNeedBoard"));
                return false;
            }

            m.P = m.HoleBasis == "match" ? N(values, "b.P0") : N(values, "u.P");
            if (m.Fr > Math.Min(m.Fx, m.Fz) / 2 + Eps)
            {
                w.Error("C-KNP-FOOT-ROUND", Phrase("C-KNP-FOOT-ROUND", R(m.Fr, 2), R(Math.Min(m.Fx, m.Fz) / 2, 2)), "u.fr", new KnobPullIssueContext(FixGen: "footRound"));
            }

            if (m.Bz > m.Fz - 2 * m.Fr + Eps)
            {
                w.Error("C-KNP-BRIDGE-EDGE", Phrase("C-KNP-BRIDGE-EDGE", R(m.Bz, 2), R(m.Fz, 2), R(m.Fr, 2), R(m.Fz - 2 * m.Fr, 2)), "u.bz", new KnobPullIssueContext(["u.fz", "u.fr"], "bridgeEdge"));
            }

            // The no-grip gap is checked only when the feet don't overlap. For example, P 96, Fx
            // 20 and Ri 5 leave 96 − 20 − 10 = 66.
            if (m.P <= m.Fx + 0.0005)
            {
                w.Error("C-KNP-FOOT-OVERLAP", Phrase("C-KNP-FOOT-OVERLAP", R(m.P, 2), R(m.Fx, 2)), m.HoleBasis == "match" ? "b.P0" : "u.P", new KnobPullIssueContext(["u.fx"], "footOverlap"));
            }
            else if (m.P - m.Fx - 2 * m.Ri <= 0.0005)
            {
                w.Error("C-KNP-GRIP-NONE", Phrase("C-KNP-GRIP-NONE", R(m.P - m.Fx, 2), R(m.Ri, 2), R(m.P - m.Fx - 2 * m.Ri, 2)), "u.ri", new KnobPullIssueContext(["u.fx"], "gripNone"));
            }

            if (m.Ri >= m.Yu - Eps)
            {
                w.Error("C-KNP-FILLET-TALL", Phrase("C-KNP-FILLET-TALL", R(m.Ri, 2), R(m.Yu, 2)), "u.ri", new KnobPullIssueContext(["u.yu"], "filletTall"));
            }

            if (p.Top > m.Yu + Eps)
            {
                w.Error("C-KNP-POCKET-HEAD", Phrase("C-KNP-POCKET-HEAD.2", R(p.Top, 2), R(m.Yu, 2)), "n.s", new KnobPullIssueContext(["u.yu"], "pocketHead"));
            }

            if (p.B > m.Yu + Eps)
            {
                w.Error("C-KNP-BLIND-DEEP", Phrase("C-KNP-BLIND-DEEP.2", R(p.B, 2), R(m.Yu, 2)), "n.b", new KnobPullIssueContext(["u.yu"], "blindDeep"));
            }

            if (ShapeStopped(m))
            {
                return false;
            }

            m.Top = m.Yu + m.Bt;
            var outer = new KnobPullOuter("rrect", 0, m.Fx / 2, m.Fz / 2, m.Fr);
            // The two feet sit at ±P/2, face opposite ways and share one rounded-rectangle outline
            // object.
            m.Positions.Add(new KnobPullPosition { Id = "L", Name = PositionName("L"), X = m.P / 2, Phi = 0, Entry = "+x", Outer = outer });
            m.Positions.Add(new KnobPullPosition { Id = "R", Name = PositionName("R"), X = -m.P / 2, Phi = Math.PI, Entry = "-x", Outer = outer });
            // This check comes after the stop check, so a differing-sides error does not keep
            // positions, profile or envelope from being built.
            if (!m.SidesSame)
            {
                w.Error("C-KNP-SIDES-DIFF", Phrase("C-KNP-SIDES-DIFF"), "h.same", new KnobPullIssueContext(FixGen: "sidesDiff"));
            }

            m.BridgeProfile = BridgeProfile(m);
        }

        m.Envelope = AnalyticEnvelope(m);
        return true;
    }

    /// <summary>
    /// Builds the bridge cross-section from −Length/2 to +Length/2, between yu and yu + bt. When ri
    /// exceeds Eps, arcs of radius ri are inserted on the underside at ±Xi. Otherwise the underside
    /// is the straight line at yu.
    /// </summary>
    public static CadVector2[] BridgeProfile(KnobPullModel m)
    {
        double hx = m.Length / 2, xi = m.Xi, yu = m.Yu, bt = m.Bt, ri = m.Ri;
        var points = new List<CadVector2>
        {
            new(-hx, yu)
        };
        if (ri > Eps)
        {
            points.Add(new(-xi, yu));
            points.AddRange(KnobPullPolygons.Arc(-xi + ri, yu - ri, ri, Math.PI, Math.PI / 2, 8));
            points.AddRange(KnobPullPolygons.Arc(xi - ri, yu - ri, ri, Math.PI / 2, 0, 8));
            points.Add(new(xi, yu));
        }

        points.AddRange([new(hx, yu), new(hx, yu + bt), new(-hx, yu + bt)]);
        return KnobPullPolygons.CounterClockwise(KnobPullPolygons.Clean(points));
    }

    /// <summary>
    /// A knob's envelope is the head polygon's bounds, widened so that it covers at least the neck
    /// radius each way, with height Hb + Th. A pull uses the bridge length, foot depth and Yu + Bt.
    /// </summary>
    private static KnobPullEnvelope AnalyticEnvelope(KnobPullModel m)
    {
        if (m.Knob)
        {
            var bounds = KnobPullPolygons.Bounds(KnobPullPolygons.HeadPolygon(m.Style, m.D, m.Dm, m.Dv, m.N, 0));
            // Here hb holds the neck radius Dn/2, not HeadRMin.
            double hb = m.Dn / 2;
            return new KnobPullEnvelope(Math.Min(bounds.uLo, -hb), Math.Max(bounds.uHi, hb), 0, m.Hb + m.Th, Math.Min(bounds.vLo, -hb), Math.Max(bounds.vHi, hb));
        }

        return new KnobPullEnvelope(-m.Length / 2, m.Length / 2, 0, m.Yu + m.Bt, -m.Fz / 2, m.Fz / 2);
    }

    /// <summary>
    /// Uses m.Top and m.Pocket, so it must run after BuildShape. The end wall must be at least 2,
    /// with a separate message when it is essentially zero.
    /// </summary>
    private static void CheckSteps(KnobPullModel m, Collector w)
    {
        var p = m.Pocket;
        if (p.S < 2 - Eps)
        {
            w.Error("C-KNP-END-THIN", Phrase(p.S < Eps ? "C-KNP-END-THIN" : "C-KNP-END-THIN.2", R(p.S, 2), R(2, 2)), "n.s", new KnobPullIssueContext(FixGen: "endThin"));
        }

        if (p.B < p.Top - Eps)
        {
            w.Error("C-KNP-BLIND-SHORT", Phrase("C-KNP-BLIND-SHORT", R(p.B, 2), R(p.Top, 2)), "n.b", new KnobPullIssueContext(FixGen: "blindShort"));
        }

        // At least 2 must remain above the blind bottom. For example, Top 25 and B 24 leave 1. The
        // error is skipped if a BLIND-DEEP issue was already recorded, so it is not reported
        // twice.
        if (m.Top - p.B < 2 - Eps && !m.Issues.Any(i => i.Code == "C-KNP-BLIND-DEEP"))
        {
            w.Error("C-KNP-BLIND-DEEP", Phrase("C-KNP-BLIND-DEEP.3", R(m.Top - p.B, 2), R(2, 2)), "n.b", new KnobPullIssueContext(FixGen: "blindDeep"));
        }
    }

    /// <summary>
    /// Board holes use half of Dh. A knob gets one hole at the centre, and a pull gets two at
    /// ±P0/2.
    /// </summary>
    private static void BuildHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m)
    {
        if (m.Board is { } board)
        {
            if (m.Knob)
            {
                m.Holes.Add(new KnobPullHole("C", 0, board.Dh / 2));
            }
            else
            {
                double p0 = N(values, "b.P0");
                m.Holes.Add(new KnobPullHole("L", p0 / 2, board.Dh / 2));
                m.Holes.Add(new KnobPullHole("R", -p0 / 2, board.Dh / 2));
            }
        }

        foreach (var position in m.Positions)
        {
            // Each position is paired with the first hole of the same Id. Dx is the offset from
            // position to hole, or 0 when there is no hole. For example, P 96 and P0 90 give L a
            // Dx of 48 − 45 = 3 and R a Dx of −3. In match mode P equals P0, so Dx is 0.
            var hole = m.Holes.FirstOrDefault(x => x.Id == position.Id);
            position.Hole = hole;
            position.Dx = hole is null ? 0.0 : position.X - hole.X;
        }
    }
}
