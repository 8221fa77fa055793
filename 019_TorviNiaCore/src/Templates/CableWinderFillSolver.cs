/*
 * Finds where the strand should leave the wound lanes so that the lead-in, the wound length up to
 * the departure and the lead-out together match the requested length Lw, then fills the path with
 * capacity, fill data, drawn pieces and usage metrics. Solve measures slot lengths once into a
 * running total, then scans each slot at 24 sample fractions per lead-out mode and bisects
 * wherever the total length crosses Lw. Depart moves a candidate departure forward onto a face
 * before any flat or spool lead-out is built. A strand index holds the already drawn geometry; it
 * is rewound with marks so that each trial lead-out sees only the strand wound before its
 * departure.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Gaseste punctul de plecare de pe benzi pentru care lungimea infasurata plus capul de iesire
/// egaleaza lungimea ceruta, apoi construieste traseul desenat si metricile de utilizare.
/// </summary>
public static class CableWinderFillSolver
{
    /// <summary>
    /// Half the circumference of a circle of diameter d; for d = 2 this is about 3.1416. Solve
    /// leaves this much strand just before the departure out of the collision index when it builds
    /// a flat lead-out.
    /// </summary>
    public static double Adjacent(double d)
    {
        return Math.PI * d / 2;
    }

    private static string Fmt(double v, int digits)
    {
        return CableWinderParameterResolver.R(v, digits);
    }

    // Avanseaza de la (i, f) pana la primul punct aflat pe o fata; al treilea element arata ca nu s-a gasit.
    public static (int, double, bool) Depart(CableWinderPathContext g, Func<int, CableWinderSlot?> slots, int i, double f)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(slots);
        CableWinderLanes m = g.Lanes;
        // A spool needs no face search, so the position comes back unchanged and without error.
        if (g.Spool) return (i, f, false);
        CableWinderSlot sl = slots(i)!;
        // At most six rounds of advancing; if none reaches a face, the last position is returned
        // with the error flag set.
        for (int rs = 0; rs < 6; rs++)
        {
            // A switch slot is never a departure point: go to the start of the next slot, or
            // report an error at the end of the last slot.
            if (sl.Kind == "switch")
            {
                if (slots(i + 1) is null) return (i, 1, true);
                i++; sl = slots(i)!; f = 0; continue;
            }
            double probe0 = sl.Ta + f * sl.Span;
            // Inside the closing zone of a slot with Zt (past Tb − Zw) the search jumps to the end
            // of that slot.
            if (sl.Zt is not null && probe0 > sl.Tb - sl.Zw + 1e-12 && f < 0.999999999999) f = 1;
            if (f >= 0.999999999999)
            {
                // On the last slot its end is returned, and it counts as an error only when that
                // end lies off every face.
                if (slots(i + 1) is null) return (i, 1, m.FaceAt(sl.Ta + sl.Span) == 0);
                i++; sl = slots(i)!; f = 0;
                if (sl.Kind == "switch") continue;
            }
            double probe = sl.Ta + f * sl.Span;
            if (m.FaceAt(probe) != 0 && !(sl.Zt is not null && probe > sl.Tb - sl.Zw + 1e-12)) return (i, f, false);
            double next = double.PositiveInfinity;
            // Otherwise find the nearest face-piece start at or after probe: each piece's T0 is
            // raised in whole steps of one until it is no longer below probe, and the smallest
            // result wins.
            foreach (CableWinderLoopGeometry.Piece p in m.Geo.Pieces)
            {
                if (p.Face == 0 || p.Dt <= 0) continue;
                double x = p.T0;
                while (x < probe - 1e-12) x++;
                next = Math.Min(next, x);
            }
            double fn = (next - sl.Ta) / sl.Span;
            // If that start lies within this slot, f moves just past it (capped at 1) and is
            // checked in the next round; otherwise the slot end is taken.
            if (fn <= 1.000000000001)
            {
                f = Math.Min(1, fn + 1e-9);
                continue;
            }
            f = 1;
        }
        return (i, f, true);
    }

    /// <summary>
    /// Most failures are reported through add and end the method early; a remaining length gap is
    /// reported and the path is still built.
    /// </summary>
    public static void Solve(CableWinderPathContext g, CableWinderIssueSink add, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(add);
        CableWinderLanes m = g.Lanes;
        CableWinderShape sh = g.Shape;
        double d = g.D;
        double lw = g.Lw; CableWinderPath p = g.Path;
        string lkey = g.LengthField;
        Dictionary<int, CableWinderSlot> cache = new();
        // Slots are fetched lazily and cached; an index outside 0..Count−1 yields null, which
        // Depart treats as having no next slot.
        CableWinderSlot? at(int i) { if (i < 0 || i >= m.Count) return null; return cache.TryGetValue(i, out var x) ? x : cache[i] = CableWinderSlots.At(m, i); }
        // Only turns on the z axis get a sign: +1 for even J and −1 for odd J, both flipped when
        // StartHi is set.
        int jSign(CableWinderSlot sl) => m.Axis != "z" || sl.Kind != "turn" ? 0 : (sl.J % 2 == 0 ? 1 : -1) * (g.StartHi ? -1 : 1);
        CableWinderLeadIn lead = CableWinderLeadInBuilder.Build(g);
        p.LeadIn = lead; double leadOffset = lead.Length;
        if (lead.Failed)
        {
            add("error", "C-WIND-CLIP-LEAD", CableWinderParameterResolver.Phrase("C-WIND-CLIP-LEAD", Fmt(g.A.Rce + d / 2, 2)), g.PosKey(g.Spool ? "pA.ang" : "pA.s"),
                new(null, "A", null, 0, 0, null));
            return;
        }
        // cumBefore[i] is the lead-in length plus the lengths of all slots before i; a lead-in of
        // 10 and slots of 5 and 7 give [10, 15, 22].
        var cumBefore = new List<double> { leadOffset };
        double acc = 0;
        for (int i = 0; i < m.Count && i <= 8000; i++) { token.ThrowIfCancellationRequested(); acc += at(i)!.Len; cumBefore.Add(leadOffset + acc); }
        p.CapacityWind = acc;
        var idx = new CableWinderStrandIndex(d);
        idx.AddPolyline(lead.Points);
        int idxUpTo = 0; var marks = new Dictionary<int, int>();
        string[] modes = g.Spool ? new[] { "fwd", "back" } : new[] { "fwd" };
        var errSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keeps the index holding exactly the lead-in and slots 0..i−1; marks[k] records the state
        // before slot k, so going back to an earlier i rewinds to that mark.
        void ensureIndex(int i)
        {
            if (idxUpTo > i) { idx.Reset(marks[i]); idxUpTo = i; }
            while (idxUpTo < i) { marks[idxUpTo] = idx.Mark(); idx.AddPolyline(CableWinderSlots.Polyline(m, at(idxUpTo)!, 1, 0.6).Item1); idxUpTo++; }
        }
        // Total strand length from clip A to fraction f of slot i.
        double tta(int i, double f) => cumBefore[i] + CableWinderSlots.LengthAt(m, at(i)!, f);
        // Lungime efectiva = lungimea infasurata pana la plecare + capul ales.
        CableWinderLeadOut terminalFrom(int i, double f, double extra, string mode)
        {
            // Without a B end there is no lead-out, and the departure stays exactly at (i, f).
            if (g.B == null)
                return new CableWinderLeadOut { Departure = (i, f), E = CableWinderSlots.Point(m, at(i)!, f),
                    WoundTo = tta(i, f), Mode = "none" };
            var (ji, jf, lErr) = Depart(g, at, i, f);
            if (lErr) return new CableWinderLeadOut { Error = "face" };
            CableWinderSlot sl = at(ji)!; var e = CableWinderSlots.Point(m, sl, jf);
            var dep = new CableWinderDeparture(e, CableWinderSlots.Tangent(m, sl, jf), sl.Kind == "turn" ? sl.Ta + jf * sl.Span : 0, jSign(sl));
            CableWinderLeadOut ot;
            if (g.Spool)
                ot = CableWinderLeadOutBuilder.Spool(g, dep, mode);
            else
            {
                ensureIndex(ji);
                int mark = idx.Mark();
                // The strand of the departure slot is added only up to π·d/2 before the departure,
                // so the lead-out is not tested against the strand it leaves from.
                double back = CableWinderSlots.LengthAt(m, sl, jf) - Adjacent(d);
                if (back > 0) idx.AddPolyline(CableWinderSlots.Polyline(m, sl, CableWinderSlots.FAt(m, sl, back), 0.6).Item1);
                ot = CableWinderLeadOutBuilder.Flat(g, dep, idx, extra);
                // Rewinding removes the temporary slot part, so later trials see the index as
                // ensureIndex left it.
                idx.Reset(mark);
            }
            ot.Departure = (ji, jf); ot.E = e; ot.WoundTo = tta(ji, jf); ot.Mode = mode;
            return ot;
        }
        (double Cap, CableWinderLeadOut Ot) cap(int i, double f, double extra, string mode)
        {
            CableWinderLeadOut ot = terminalFrom(i, f, extra, mode);
            if (ot.Error != null)
            {
                // Error kinds are counted so that a "cover" failure seen anywhere in the search
                // can be reported later.
                errSeen[ot.Error] = errSeen.GetValueOrDefault(ot.Error) + 1;
                return (double.NaN, ot);
            }
            return (ot.WoundTo + ot.Length, ot);
        }
        (double Cap, CableWinderLeadOut Ot) capMin(int i, double f)
        {
            (double Cap, CableWinderLeadOut Ot)? b = null;
            // In spool mode both "fwd" and "back" are tried and the shorter finite total wins;
            // with no finite total the result is a "route" error.
            foreach (var mode in modes)
            {
                var c = cap(i, f, 0, mode);
                if (!double.IsFinite(c.Cap)) continue;
                if (b == null || c.Cap < b.Value.Cap) b = c;
            }
            return b ?? (double.NaN, new CableWinderLeadOut { Error = "route" });
        }
        if (m.Count > 4000) { add("error", "C-WIND-RESOURCE", CableWinderParameterResolver.Phrase("C-WIND-RESOURCE", m.Count.ToString(CultureInfo.InvariantCulture), 4000.ToString(CultureInfo.InvariantCulture)), lkey, new(null, null, null, 0, 0, null)); return; }
        (double Cap, CableWinderLeadOut? Ot) big = m.Count > 0 ? capMin(m.Count - 1, 1) : (leadOffset, null);
        // If no lead-out fits at the very end, capacity falls back to the lead-in plus all wound
        // slots.
        p.Capacity = double.IsFinite(big.Cap) ? big.Cap : leadOffset + acc;
        p.CapacityLeadOut = big.Ot;
        // Only capacity is filled when Lw is not above 0.0005 (NaN included) or there are no
        // slots.
        if (!(lw > 0.0005) || m.Count == 0) return;
        var with0 = capMin(0, 0);
        // Even a departure at the start of the first slot overshoots Lw, so the needed length is
        // stored and reported.
        if (!(with0.Cap <= lw + 1e-09)) { p.ShortNeed = with0.Cap; add("error", "C-WIND-LEAD-SHORT", CableWinderParameterResolver.Phrase("C-WIND-LEAD-SHORT", Fmt(lw, 1), Fmt(with0.Cap, 1)), lkey, new(null, null, null, 0, 0, null)); return; }
        // Upper bound on any lead-out length, built from the envelope diagonal, turn and block
        // allowances and, for spools, the flange circumference; it lets slots that cannot reach Lw
        // be skipped.
        double Lmax = 2 * Math.Sqrt(sh.Envelope[0] * sh.Envelope[0] + sh.Envelope[1] * sh.Envelope[1] + sh.Envelope[2] * sh.Envelope[2]) + 4 * Math.PI * (2 * d) + 8 * (m.J + m.Blocks + 4) * d + 40 * d
            + (g.Spool ? 2 * Math.PI * (sh.FlangeR + d) + 2 * sh.Win : 0);
        var best = new List<(int, double, CableWinderLeadOut)>();
        var near = new List<(int I, double F1, double F2, string Mode)>();
        for (int i0 = 0; i0 < m.Count; i0++)
        {
            token.ThrowIfCancellationRequested();
            var sl0 = at(i0)!;
            // Slots are in winding order, so once the wound length before a slot passes Lw no
            // later slot can match.
            if (cumBefore[i0] > lw + 1e-06) break;
            if (cumBefore[i0] + sl0.Len + Lmax < lw) continue;
            // Largest jump between neighbouring samples still treated as continuous; Len = 48 and
            // d = 1 give 6 + 3 = 9.
            double step = 3 * sl0.Len / 24 + 3 * d;
            var prev = new Dictionary<string, (double Fr, double C)>(StringComparer.Ordinal);
            foreach (var mode in modes) prev[mode] = (0, cap(i0, 0, 0, mode).Cap);
            for (int s = 1; s <= 24; s++)
            {
                double f = s / 24d;
                foreach (var mode in modes)
                {
                    double c = cap(i0, f, 0, mode).Cap;
                    var pv = prev[mode];
                    // A crossing is a finite sample below Lw followed by a finite one at or above
                    // it.
                    if (double.IsFinite(c) && double.IsFinite(pv.C) && pv.C < lw && c >= lw - 1e-09)
                    {
                        double a = pv.Fr, b = f;
                        // Forty-eight halvings of the fraction bracket, keeping b as the side that
                        // reaches Lw.
                        for (int k = 0; k < 48; k++) { double mid = (a + b) / 2, cm = cap(i0, mid, 0, mode).Cap; if (double.IsFinite(cm) && cm >= lw) b = mid; else a = mid; }
                        var exact = cap(i0, b, 0, mode);
                        // The result is accepted only when it lands within 0.0005 of Lw and the
                        // crossing was not a jump from a route change; otherwise the first such
                        // bracket is kept as a near miss.
                        if (Math.Abs(exact.Cap - lw) <= 0.0005 && c - pv.C <= step)
                        {
                            // A later match replaces the current one only with a strictly shorter
                            // lead-out, so ties keep the earliest.
                            if (best.Count == 0 || exact.Ot.Length < best[0].Item3.Length - 1e-09)
                                best = [(i0, b, exact.Ot)];
                        }
                        else if (near.Count == 0) near.Add((i0, a, b, mode));
                    }
                    prev[mode] = (f, c);
                }
            }
        }
        bool ok = false; double gap = 0, fc = 0; double? over = null; int di; double df; CableWinderLeadOut? ot;
        if (best.Count > 0) { (di, df, ot) = best[0]; }
        else if (near.Count == 0)
        {
            // With no crossing at all, the whole winding is used and gap holds how much of Lw is
            // left over.
            di = m.Count - 1; df = 1; ot = big.Ot; ok = true; gap = lw - p.Capacity;
        }
        else
        {
            var n0 = near[0];
            var ol = cap(n0.I, n0.F2, 0, n0.Mode);
            // For a flat lead-out the earlier bracket end is retried with up to 60·d of extra
            // lead-out length (60 when d = 1), found by bisection.
            double lo = 0, hi = 60 * d;
            if (g.Spool || !(cap(n0.I, n0.F1, hi, n0.Mode).Cap >= lw))
            {
                // On a spool, or when even the maximum extra length does not reach Lw, the later
                // bracket end is used and its overshoot is reported.
                di = n0.I; df = n0.F2; ot = ol.Ot; over = ol.Cap - lw;
            }
            else
            {
                for (int k = 0; k < 48; k++) { double mid = (lo + hi) / 2; if (cap(n0.I, n0.F1, mid, n0.Mode).Cap >= lw) hi = mid; else lo = mid; }
                var c = cap(n0.I, n0.F1, hi, n0.Mode);
                if (Math.Abs(c.Cap - lw) <= 0.0005)
                {
                    di = n0.I; df = n0.F1; ot = c.Ot;
                    fc = hi;
                }
                else { di = n0.I; df = n0.F2; ot = ol.Ot; over = ol.Cap - lw; }
            }
        }
        string? lOtE = ot?.Error;
        // A "cover" failure seen during the search takes precedence over any other lead-out error
        // in the message.
        if (lOtE != null && errSeen.ContainsKey("cover") && lOtE != "cover") ot!.Error = "cover";
        string? routeErr = ot?.Error;
        if (routeErr != null) { add("error", "C-WIND-LEADOUT-ROUTE", CableWinderParameterResolver.Phrase("C-WIND-LEADOUT-ROUTE", CableWinderParameterResolver.Fragments["route." + (routeErr is "cover" or "route" or "face" ? routeErr : "route")]), g.PosKey(g.Spool ? "pB.c" : "pB.s"), new(null, "B", null, 0, 0, null)); return; }
        if (over is double ov) add("error", "C-WIND-LEAD-GAP", CableWinderParameterResolver.Phrase("C-WIND-LEAD-GAP", Fmt(ov, 2)), lkey, new(null, null, null, 0, 0, null));
        ot ??= new() { Departure = (di, df), E = CableWinderSlots.Point(m, at(di)!, df), WoundTo = tta(di, df), Mode = "none" };
        // The wound length stored here leaves out the lead-in.
        p.Fill = new(ot.Departure.I, ot.Departure.F, ok, gap, fc, ot.WoundTo - leadOffset, p.Capacity);
        if (ok && g.FitOn)
        {
            // The cross axis reports blocks and N − 1, the other axes J and N.
            string msg = m.Axis == "cross"
                ? CableWinderParameterResolver.Phrase("C-WIND-CAPACITY.2", Fmt(p.Capacity, 1), Fmt(lw, 1), Fmt(gap, 1), m.Blocks.ToString(CultureInfo.InvariantCulture), (m.N - 1).ToString(CultureInfo.InvariantCulture), m.LimitLayer, m.LimitTurns)
                : CableWinderParameterResolver.Phrase("C-WIND-CAPACITY", Fmt(p.Capacity, 1), Fmt(lw, 1), Fmt(gap, 1), m.J.ToString(CultureInfo.InvariantCulture), m.N.ToString(CultureInfo.InvariantCulture), m.LimitLayer, m.LimitTurns);
            add("error", "C-WIND-CAPACITY", msg, lkey, new(null, null, "capShort", gap, 0, null));
        }
        if (ok && !g.FitOn) add("info", "N-WIND-FIT-OFF-SHORT", CableWinderParameterResolver.Phrase("N-WIND-FIT-OFF-SHORT", Fmt(p.Capacity, 1), Fmt(lw, 1)), "Lt", new(null, null, null, 0, 0, null));
        var ps = new List<CableWinderPiece>();
        // clipA takes the first two lead-in points and leadIn starts at the second, so the two
        // pieces share a point.
        if (lead.Points.Count > 1)
            ps.Add(new CableWinderPiece { Kind = "clipA", Points = lead.Points.Take(2).ToList(), End = "A" });
        if (lead.Points.Count > 1)
            ps.Add(new CableWinderPiece { Kind = "leadIn", Points = lead.Points.Skip(1).ToList(), End = "A" });
        for (int i = 0; i <= ot.Departure.I; i++)
        {
            // Every slot before the departure is drawn whole and the departure slot up to its
            // fraction; a fraction of almost zero is not drawn.
            CableWinderSlot sl = at(i)!; double frm = i == ot.Departure.I ? ot.Departure.F : 1; if (frm <= 1e-09) continue;
            var (pts, tags) = CableWinderSlots.Polyline(m, sl, frm, 0.5);
            ps.Add(new() { Kind = sl.Kind == "switch" ? "switch" : "turn", Points = pts, Tags = tags, J = m.Axis == "cross" ? sl.B : sl.J, B = sl.B, Group = sl.Group, I = i, Zt = sl.Zt, F = frm, Length = CableWinderSlots.LengthAt(m, sl, frm), Slot = sl });
        }
        var q = ot.Points;
        if (q.Count > 1)
        {
            // leadOut leaves off the last point and clipB takes the last two, so they share one
            // point.
            ps.Add(new CableWinderPiece { Kind = "leadOut", Points = q.Take(q.Count - 1).ToList(), End = "B" });
            ps.Add(new CableWinderPiece { Kind = "clipB", Points = q.Skip(q.Count - 2).ToList(), End = "B", ExitTop = ot.ExitTop });
        }
        p.Pieces = ps; p.LeadOut = ot;
        int led = 0, lj = 0, lb = 0, lcl = 0; double ltlo = double.PositiveInfinity, lthi = double.NegativeInfinity;
        for (int i = 0; i <= ot.Departure.I; i++)
        {
            CableWinderSlot sl = at(i)!; double frm = i == ot.Departure.I ? ot.Departure.F : 1;
            if (sl.Kind != "turn" || frm <= 1e-09) continue;
            // Only turns drawn whole count as laid, and laid climb turns are counted separately.
            if (frm >= 0.999999999) { led++; if (sl.Zt == "climb") lcl++; }
            lj = Math.Max(lj, sl.J + 1); if (m.Axis == "cross") lb = Math.Max(lb, sl.B + 1);
            // A whole turn spans C0 to C0 + Dc, while a partial turn contributes only C0 to the
            // range.
            double frAt = sl.C0 + sl.Dc * (frm >= 0.999999999 ? 1 : 0);
            ltlo = Math.Min(ltlo, Math.Min(sl.C0, frAt)); lthi = Math.Max(lthi, Math.Max(sl.C0, frAt));
        }
        CableWinderSlot sld = at(ot.Departure.I)!;
        // The partial fraction is kept only when the departure slot is a turn that is not
        // finished; the last value is −gap when the winding ran short and 0 otherwise.
        p.Used = new(ot.Departure.I + 1, led, sld.Kind == "turn" && ot.Departure.F < 0.999999999 ? ot.Departure.F : 0, lj, lb, lcl, ltlo, lthi, ot.E, p.Fill.Wound, ok ? -gap : 0);
    }
}

public sealed record CableWinderLaneIssue(string Code, string Field, string Message, IReadOnlyList<string>? Also = null);
