/*
 * Builds keyhole-slot outlines in a local (u, v) frame, maps them to world coordinates, splices
 * them into vertex loops and measures their clearances. Keyhole produces the outline and a fillet
 * limit for each vertex. InsertPath sweeps a disc of diameter d along the slot axis to find
 * overlaps. SpliceFlat inserts clip outlines after the loop vertex that carries their Site, and
 * SpliceFlange builds a sampled rim circle with clips placed at their angles. Both splicers write
 * each clip's K0/K1 vertex range onto the clip, and Residual needs that range to tell keyhole
 * segments from the rest of the loop.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class CableWinderClips {
    // Keyhole slot: entry throat 'w' at u = 0, eye of diameter D centred at u = c, corners filleted 're'.
    // Local frame: u along inward, v along dir. Builds the closed outline with a fillet limit per vertex.
    public static CableWinderKeyhole Keyhole(CadVector2 mid, CadVector2 dir, CadVector2 inward, double w, double D, double re, double c, double sag) {
        // Capping the entry at 0.999·D keeps the throat narrower than the eye, so the inner
        // fillets can meet the eye circle.
        double R = D / 2, halfEntry = Math.Min(w, D * 0.999) / 2, r = re;
        // lip is the u of the inner fillet centres (lip, ±(halfEntry + r)), chosen so their
        // distance to the eye centre (c, 0) is R + r and each fillet is tangent to the eye.
        // Example: D = 4, w = 2, re = 0.5, c = 3 gives R = 2, halfEntry = 1, lip = 3 − √(6.25 −
        // 2.25) = 1.
        double lip = c - Math.Sqrt(Math.Max(0, (R + r) * (R + r) - (halfEntry + r) * (halfEntry + r)));
        // thetaT is the direction from the lower fillet centre toward the eye centre, where the
        // tangent point lies; in the example it is atan2(1.5, 2) ≈ 0.644 rad.
        double thetaT = Math.Atan2(halfEntry + r, c - lip);
        var L = new List<CadVector2>(); var lims = new List<double>();
        // Emit merges a point within 1e-9 of the previous one and keeps the smaller limit, so the
        // shared endpoints of adjacent arcs are not doubled.
        void Emit(CadVector2 q, double lim) { if (L.Count > 0 && CableWinderMath.Dist(q, L[^1]) <= 1e-9) { lims[^1] = Math.Min(lims[^1], lim); return; } L.Add(q); lims.Add(lim); }
        // The outline starts on the outer edge at (0, −halfEntry − re), and the entry fillet turns
        // it onto the throat wall v = −halfEntry; with no fillet, a sharp corner with limit 0 is
        // emitted.
        if (re > 1e-9) foreach (var q in CableWinderMath.ArcPoints(re, -halfEntry - re, re, Math.PI, Math.PI / 2, null, sag)) Emit(q, re); else Emit(new CadVector2(0, -halfEntry), 0);
        if (r > 1e-9) foreach (var q in CableWinderMath.ArcPoints(lip, -halfEntry - r, r, Math.PI / 2, thetaT, null, sag)) Emit(q, r); else Emit(new CadVector2(lip, -halfEntry), 0);
        // With lip < c, both angles point into the left half-plane, so the sweep from t0v to t1v
        // runs counterclockwise through angle 0, the far side of the eye.
        double t0v = Math.Atan2(-(halfEntry + r), lip - c), t1v = Math.Atan2(halfEntry + r, lip - c);
        // Angle 0 is forced as a vertex so the deepest point u = c + R lies exactly on the
        // outline; InsertPath reads it as the largest u.
        var rimArc = CableWinderMath.ArcPoints(c, 0, R, t0v, t1v + (t1v < t0v ? 2 * Math.PI : 0), [0], sag);
        for (int k = 0; k < rimArc.Count; k++) Emit(rimArc[k], (k == 0 || k == rimArc.Count - 1) ? r : double.PositiveInfinity);
        // The two remaining steps mirror the first two, so the outline ends at (0, halfEntry + re)
        // and is left open across the mouth.
        if (r > 1e-9) foreach (var q in CableWinderMath.ArcPoints(lip, halfEntry + r, r, -thetaT, -Math.PI / 2, null, sag)) Emit(q, r); else Emit(new CadVector2(lip, halfEntry), 0);
        if (re > 1e-9) foreach (var q in CableWinderMath.ArcPoints(re, halfEntry + re, re, -Math.PI / 2, -Math.PI, null, sag)) Emit(q, re); else Emit(new CadVector2(0, halfEntry), 0);
        // inward and dir are used as given, without normalising.
        CadVector2 ToWorld(CadVector2 q) => new(mid.X + q.X * inward.X + q.Y * dir.X, mid.Y + q.X * inward.Y + q.Y * dir.Y);
        // Lip is lip − re, the length of straight throat wall between the entry fillet and the
        // inner fillet.
        var kh = new CableWinderKeyhole { Local = L, Points = [.. L.Select(ToWorld)], Limits = lims,
            ChannelEnd = lip, Lip = lip - re, R = R, HalfEntry = halfEntry, World = ToWorld };
        return kh;
    }

    public static CableWinderInsertPath InsertPath(CableWinderKeyhole kh, double d, double re) {
        if (kh is null) throw new ArgumentNullException(nameof(kh));
        double rad = d / 2; double halfEntry = kh.HalfEntry;
        // Obstacles in tip-local coords (u = coord along inward, v = perpendicular): the two
        // ring-loop edge stubs beside the entry and the keyhole outline itself.
        var B = new IReadOnlyList<CadVector2>[] { new[] { new CadVector2(-rad - 4, -halfEntry - re - 6), new CadVector2(0, -halfEntry - re) },
                      kh.Local,
                      new[] { new CadVector2(0, halfEntry + re), new CadVector2(-rad - 4, halfEntry + re + 6) } };
        // The sweep starts with the disc's leading edge 1 unit outside the mouth at u = 0. It ends
        // at seat, the largest u minus R, which is the eye centre c; in the example seat = 5 − 2 =
        // 3.
        double u0 = -rad - 1; double seat = kh.Local.Aggregate(0d, (m, q) => Math.Max(m, q.X)) - kh.R;
        // Penetration at u: rad minus the distance from the axis point (u, 0) to the nearest obstacle.
        double Pen(double u) => rad - B.Min(line => CableWinderMath.PolylineDistance(new CadVector2(u, 0), line));
        var us = new List<double>();
        // Steps are 0.05 apart and stop short of seat; seat is then appended, so the end point is
        // always sampled.
        for (double u = u0; u < seat - 1e-9; u += 0.05) us.Add(u);
        us.Add(seat);
        double worst = 0; (double U, double P, string Seg)? first = null;
        // worst stays 0 if nothing overlaps. first keeps the earliest u whose penetration exceeds
        // 0.01, labelled by its zone along the slot.
        foreach (double u in us) { double p = Pen(u); if (p > worst) worst = p;
            string seg = u <= 0 ? "outside" : u < re ? "flare" : u < kh.ChannelEnd ? "channel" : "cavity";
            if (first == null && p > 0.01) first = (u, p, seg); }
        return new CableWinderInsertPath { Steps = us.Count, Worst = worst, First = first, U0 = u0, Seat = seat, Penetration = Pen };
    }

    public static List<CableWinderVertex> SpliceFlat(IReadOnlyList<CableWinderVertex> loop, IReadOnlyList<CableWinderClip> clips) {
        var o = new List<CableWinderVertex>(loop.Count + 400);
        foreach (var v in loop) { o.Add(v with { Site = null });
            // Clips whose Site matches are inserted in T order right after their host vertex. K0
            // and K1 are written back onto each clip as the indices of its first and last outline
            // points.
            if (v.Site is not null) foreach (var cl in clips.Where(c => c.Site == v.Site).OrderBy(c => c.T)) { cl.K0 = o.Count;
                var kh = cl.Keyhole;
                for (int k = 0; k < kh.Points.Count; k++) o.Add(new CableWinderVertex(kh.Points[k], cl.Rce, "f.clip" + cl.End, null) { Lim = kh.Limits[k], Cell = "clip" + cl.End });
                // The last outline point rejoins the loop, so it takes the host's R and Feature
                // and drops the clip Cell.
                cl.K1 = o.Count - 1; o[^1] = o[^1] with { R = v.R, Feature = v.Feature, Cell = null }; } }
        return o;
    }

    public static List<CableWinderVertex> SpliceFlange(double rf, double round, IReadOnlyList<CableWinderClip> clips, string flange) {
        // A half-span of atan2(HalfWidth, rf) brackets a chord of width 2·HalfWidth at radius rf.
        var ks = clips.Where(c => c.Site == flange)
            .Select(c => (C: c, A0: c.Angle - Math.Atan2(c.HalfWidth, rf), A1: c.Angle + Math.Atan2(c.HalfWidth, rf))).ToList();
        var live = new List<(double A, CadVector2 P, CableWinderClip End)>();
        // The rim is sampled every 2.5°. The modulo term folds a − Angle into [−π, π), so samples
        // within a clip's half-span are dropped even when the span crosses angle 0.
        for (int k = 0; k < 144; k++) { double a = k / 144.0 * 2 * Math.PI;
            if (!ks.Any(m => Math.Abs(((a - m.C.Angle) % (2 * Math.PI) + 3 * Math.PI) % (2 * Math.PI) - Math.PI) < m.A1 - m.C.Angle + 1e-9))
                live.Add((a, new CadVector2(rf * Math.Cos(a), rf * Math.Sin(a)), null)); }
        // The marker sits at A0 wrapped into [0, 2π), minus 1e-7, so it sorts before a rim sample
        // at the same angle and each keyhole lands in its gap.
        foreach (var k in ks) { double a = ((k.A0 % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI); live.Add((a - 1e-7, default, k.C)); }
        var o = new List<CableWinderVertex>(544);
        foreach (var e in live.OrderBy(e => e.A)) if (e.End is { } cl) { cl.K0 = o.Count;
            var kh = cl.Keyhole;
            for (int k = 0; k < kh.Points.Count; k++) o.Add(new CableWinderVertex(kh.Points[k], cl.Rce, "f.clip" + cl.End, null) { Lim = kh.Limits[k], Cell = "clip" + cl.End });
            cl.K1 = o.Count - 1; o[^1] = o[^1] with { R = round, Feature = "f.s4.rim", Cell = null };
        } else o.Add(new CableWinderVertex(e.P, round, "f.s4.rim", null));
        return o;
    }

    // Signed clearance of one clip against the loop. Returns (residual mm, culprit label).
    public static (double R, string L) Residual(CableWinderClip ck, IReadOnlyList<CableWinderVertex> loop, bool spool) {
        int m = loop.Count;
        var segs = new List<(int K, CadVector2 P, CadVector2 Q, string F, bool Cav, bool Nk)>(m);
        // Segment k runs from vertex k to k + 1 and wraps at the end. Cav marks segments inside
        // the outline range [K0, K1). Nk marks the two segments touching the outline and, when
        // spool is set, every rim segment outside it.
        for (int k = 0; k < m; k++)
            segs.Add((k, loop[k].P, loop[(k + 1) % m].P, loop[k].Feature,
                      k >= ck.K0 && k < ck.K1, (k == ck.K0 - 1 || k == ck.K1 || (spool && !(k >= ck.K0 && k < ck.K1) && loop[k].Feature == "f.s4.rim"))));
        var best = (R: double.PositiveInfinity, L: "");
        // (1) the clip centre against every loop segment outside the keyhole.
        foreach (var s in segs) if (!s.Cav) { double d = CableWinderMath.SegmentDistance(ck.Center, s.P, s.Q) - ck.R - ck.Rce;
            if (d < best.R) best = (d, s.Nk ? "f.neck" : s.F); }
        // Channel-end caps: |T - O| - R - Rce at the channel end points.
        if (ck.Re > 1e-9) foreach (int sg in new[] { -1, 1 }) {
            // Local (Re, ±(HalfEntry + Re)) is the entry fillet centre, so this is the gap between
            // each fillet arc and the grown clip circle.
            double d = CableWinderMath.Dist(ck.Keyhole.World(new CadVector2(ck.Re, sg * (ck.Keyhole.HalfEntry + ck.Re))), ck.Center) - ck.Re - ck.R - ck.Rce;
            if (d < best.R) best = (d, "f.neck"); }
        // (2) the keyhole walls beyond the entry flare against the rest of the loop.
        var walls = new List<(CadVector2 A, CadVector2 B)>();
        for (int k = ck.K0; k < ck.K1; k++) { var A = loop[k].P; var B = loop[(k + 1) % m].P;
            // du is the start point's depth along inward; only segments that start past the entry
            // flare count as walls.
            var du = (A.X - ck.Mid.X) * ck.Inward.X + (A.Y - ck.Mid.Y) * ck.Inward.Y;
            if (du > ck.Re + 1e-6) walls.Add((A, B)); }
        foreach (var s in segs) if (!s.Cav && !s.Nk) foreach (var (A, B) in walls) {
            double d = CableWinderMath.SegmentSegment(A, B, s.P, s.Q) - ck.Rce;
            if (d < best.R) best = (d, s.F); }
        // The minimum over all checks is returned; it stays +∞ with an empty label if nothing was
        // tested.
        return best;
    }
}
