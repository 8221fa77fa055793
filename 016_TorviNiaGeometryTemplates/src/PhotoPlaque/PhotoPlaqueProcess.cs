/*
 * Works out, for a plaque lowered onto its mount, the ranges of offset d between 0 and the lift at
 * which each obstacle box hits or touches the panel, then turns those ranges into issues and
 * per-offset states. Evaluate gathers support parts, an optional fixture and the enabled "ob" and
 * "lt" reference boxes. It sizes the range with LiftOf and runs PathBox on each box, growing and
 * shrinking boxes that carry an error. The resulting PhotoPlaquePathResult feeds At, which
 * classifies every row at one offset, and AtText, NominalText and CertText render the findings.
 * DeltaAtProgress maps a motion progress onto the offset fed to At.
 */
using System.Numerics;
using TorviNia.Core.Templates;
using BoxDict = System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static class PhotoPlaqueProcess
{
    /// <summary>
    /// Tolerance for how far the lift may sit below or above the support top before a liftShort
    /// issue is raised.
    /// </summary>
    const double E = 1e-07;

    /// <summary>
    /// Returns the offset intervals at which box qw, placed in the panel frame at height seat + d,
    /// overlaps a band or height-field block. Hit collects contacts with positive overlap. Touch is
    /// every contact, hits included.
    /// </summary>
    public static (List<PhotoPlaqueInterval> Hit, List<PhotoPlaqueInterval> Touch)
        PathBox(PhotoPlaquePanelPieces pc, PhotoPlaqueBox qw, double seat, double dlo, double dhi)
    {
        ArgumentNullException.ThrowIfNull(pc);
        // Triangle pieces are clipped from this floor up, so block geometry below Z = 0 or below
        // the box's bottom is ignored.
        double uy = Math.Max(qw.Z0, 0.0);
        var hit = new List<PhotoPlaqueInterval>();
        var touch = new List<PhotoPlaqueInterval>();
        // Converts a piece's Y extent into the offsets where the shifted box overlaps it. With
        // qw.Y0 = 10, qw.Y1 = 12, seat = 5 and a piece spanning Y 3..4, the span is d in [1, 4].
        void PushI(double ylo, double yhi, bool open)
        {
            double ahh = qw.Y0 - seat - yhi, all = qw.Y1 - seat - ylo;
            // Spans lying wholly outside [dlo, dhi], allowing 1e-9 of slack, are dropped rather
            // than clipped here.
            if (all < dlo - 1e-9 || ahh > dhi + 1e-9) return;
            (open ? hit : touch).Add(PhotoPlaqueInterval.Span(ahh, all));
        }
        foreach (var b in pc.Bands)
        {
            double xo = Math.Min(qw.X1, b.X1) - Math.Max(qw.X0, b.X0), zo = Math.Min(qw.Z1, b.Z1) - Math.Max(qw.Z0, b.Z0);
            // A zero-width overlap in X or Z is kept as a touch. Only a negative overlap skips the
            // band.
            if (xo < -1e-12 || zo < -1e-12) continue;
            double ylo = b.Y0, yhi = b.Y1;
            // For a non-rectangular band the Y extent comes from the polygon clipped to the box's
            // X span.
            if (!b.IsRect)
            {
                var cl = PhotoPlaqueFit.ClipRect(b.Polygon, qw.X0, qw.X1, -1e9, 1e9);
                if (cl.Count < 2) continue;
                ylo = cl.Min(q => q.Y); yhi = cl.Max(q => q.Y);
                // A clipped polygon with no area but real X overlap has no material inside the
                // box, so it is skipped. When the X overlap is itself zero, the degenerate piece
                // still counts as a touch.
                if (PhotoPlaqueFit.PolyArea(cl) <= 1e-12 && xo > 1e-12) continue;
            }
            // A hit needs strictly positive overlap in both X and Z.
            PushI(ylo, yhi, xo > 1e-12 && zo > 1e-12);
        }
        // Blocks are examined only when the box reaches above the floor uy.
        if (qw.Z1 > uy + 1e-12)
        {
            Span<(double, double, double)> tr = stackalloc (double, double, double)[6];
            foreach (var c in pc.Blocks)
            {
                // Both tests together reduce to skipping blocks whose top lies more than 1e-12
                // below uy.
                if (c.ZMax <= uy + 1e-12 && c.ZMax < uy - 1e-12) continue;
                if (c.X1 < qw.X0 - 1e-12 || c.X0 > qw.X1 + 1e-12) continue;
                double cfy = qw.Y0 - seat - c.Y1;
                // Rejects a whole block early when its Y span cannot fall inside [dlo, dhi],
                // before any per-cell work.
                if (qw.Y1 - seat - c.Y0 < dlo - 1e-9 || cfy > dhi + 1e-9) continue;
                for (int jj = c.J0; jj < c.J1; jj++)
                    for (int ii = c.I0; ii < c.I1; ii++)
                    {
                        // CellTris fills the six-slot buffer with two triangles for cell (ii, jj),
                        // three points each.
                        pc.CellTris(ii, jj, tr);
                        for (int t2 = 0; t2 < 2; t2++)
                        {
                            var p0 = tr[t2 * 3]; var p1 = tr[t2 * 3 + 1]; var p2 = tr[t2 * 3 + 2];
                            // Orientation is normalised before the plane and clipping steps use
                            // the vertex order.
                            PhotoPlaqueFit.TriCcw(ref p0, ref p1, ref p2);
                            var (ai, bi, di) = PhotoPlaqueFit.TriPlane(p0, p1, p2);
                            var in2 = new List<PhotoPlaqueVec2> { new(p0.Item1, p0.Item2), new(p1.Item1, p1.Item2), new(p2.Item1, p2.Item2) };
                            // Three clips cut the triangle's XY footprint to the box's X span and
                            // to the side where the triangle's plane stands at or above uy.
                            in2 = PhotoPlaqueFit.ClipHalfPlane(in2, -1, 0, -qw.X0);
                            in2 = PhotoPlaqueFit.ClipHalfPlane(in2, 1, 0, qw.X1);
                            in2 = PhotoPlaqueFit.ClipHalfPlane(in2, -ai, -bi, di - uy);
                            if (in2.Count < 3) continue;
                            double at2 = PhotoPlaqueFit.PolyArea(in2);
                            // A flat triangle lying exactly at uy only grazes the floor, so it may
                            // touch but never hit.
                            bool dg = Math.Abs(ai) < 1e-15 && Math.Abs(bi) < 1e-15 && Math.Abs(di - uy) <= 1e-12;
                            // Hits need a clipped piece with area, a non-flat-at-floor plane and a
                            // box with positive X width. Every other case is a touch.
                            PushI(in2.Min(q => q.Y), in2.Max(q => q.Y), at2 > 1e-14 && !dg && qw.X1 - qw.X0 > 1e-12);
                        }
                    }
            }
        }
        // Hits are merged into the touch list too, so callers subtract hits to get touch-only
        // ranges.
        return (PhotoPlaqueIntervals.Merge(hit),
                PhotoPlaqueIntervals.Merge(touch.Concat(hit).ToList()));
    }

    /// <summary>
    /// When lift is not automatic the "mv.lift" value is used as is. Otherwise mount "B" with a
    /// base gives its Sd plus 2, mount "U" gives Hp plus 4, and anything else gives 6.
    /// </summary>
    public static double LiftOf(BoxDict values, PhotoPlaqueModel m)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(m);
        if (!PhotoPlaqueParameterResolver.AutoLift(values)) return PhotoPlaqueParameterResolver.N(values, "mv.lift");
        return m.Mount == "B" && m.Base is { } bd ? bd.Sd + 2 : m.Mount == "U" ? m.Hp + 4 : 6;
    }

    /// <summary>
    /// Progress is clamped to 0..100, and a non-finite value counts as 0. From 0 to 45 the offset
    /// falls from lift to 0, it stays at 0 through 55, then climbs back to lift at 100. With lift
    /// 10, progress 22.5 gives 5 and progress 77.5 gives 5.
    /// </summary>
    public static double DeltaAtProgress(double lift, double progress)
    {
        double g = Math.Max(0, Math.Min(100, double.IsFinite(progress) ? progress : 0));
        return g <= 45 ? lift * (1 - g / 45) : g <= 55 ? 0 : lift * (g - 55) / 45;
    }

    /// <summary>
    /// Builds one row per object with its hit, possible-hit, touch and possible-touch ranges
    /// clipped to [0, lift]. It adds issues to the caller's collection and returns an overall
    /// state: hit, unk, ptouch, touch or ok.
    /// </summary>
    public static PhotoPlaquePathResult Evaluate(PhotoPlaqueAssembly g, BoxDict values,
        IReadOnlyCollection<string> refBad, ICollection<PhotoPlaqueRelationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(g); ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(refBad); ArgumentNullException.ThrowIfNull(issues);
        var m = g.Model;
        var pc = g.Pieces;
        var sup = g.SupportBoxes;
        double lift = LiftOf(values, m);
        var bs = new List<PathObject>();

        double num(string key) => PhotoPlaqueParameterResolver.N(values, key);
        // True when a support part overlaps the strip |x| < Wp/2 by more than 1e-12.
        bool nearAxis(PathObject b) => b.Box!.X1 > -m.Wp / 2 + 1e-12 && b.Box!.X0 < m.Wp / 2 - 1e-12;
        double footTop(PathObject b) => b.Box!.Y1 - m.Seat;
        // Depth of a support box against the panel pieces when the panel sits at seat + lift.
        double depthOf(PathObject b) => PhotoPlaqueFit.DepthBox(pc, PhotoPlaqueFit.ToLocal(b.Box!, m.Seat + lift)).S;

        if (sup is not null)
        {
            string rl = PhotoPlaqueParameterResolver.Phrase("role." + sup.Role);
            foreach (var pt in sup.Parts) bs.Add(new PathObject(PhotoPlaqueParameterResolver.Phrase("obj.part", rl, pt.Name), "sup", pt.Id, pt.Box, false, null, null));
        }

        // Adds a fixed extra obstacle box only while the current test fixtures enable Obstacle21.
        if (PhotoPlaqueTestFixtures.Current is { Obstacle21: true })
            bs.Add(new PathObject(PhotoPlaqueParameterResolver.Phrase("obj.fixture21"), "fx", null, new(-1, 1, 86, 87, 0.2, 0.4), false, null, null));
        foreach (string k in BoxRefs)
        {
            if (!PhotoPlaqueParameterResolver.RefOn(values, k)) continue;
            string nm = PhotoPlaqueParameterResolver.Phrase("ref." + k);
            // A reference counts as ready only when its source is known and its w, h and d are
            // known. Any refBad key under its prefix marks it invalid instead.
            bool ready = PhotoPlaqueParameterResolver.SourceKnown(PhotoPlaqueParameterResolver.Source(values, k)) && BoxDims.All(q => PhotoPlaqueParameterResolver.Known(values, k + "." + q));
            bool bad = refBad.Any(q => q.StartsWith(k + ".", StringComparison.Ordinal));
            if (!ready || bad) bs.Add(new PathObject(nm, k, null, null, true, PhotoPlaqueParameterResolver.Phrase(!ready ? "why.refUnknown" : "why.refInvalid"), null));
            else
            {
                // Box is centred on x, y, z with full extents w, h, d.
                var bx = new PhotoPlaqueBox(num(k + ".x") - num(k + ".w") / 2, num(k + ".x") + num(k + ".w") / 2,
                    num(k + ".y") - num(k + ".h") / 2, num(k + ".y") + num(k + ".h") / 2,
                    num(k + ".z") - num(k + ".d") / 2, num(k + ".z") + num(k + ".d") / 2);
                // "lt" uses one uncertainty, "lt.e", on all three axes. Other references use
                // "ob.ex", "ob.ey" and "ob.ez".
                var er = k == "lt" ? new[] { num("lt.e"), num("lt.e"), num("lt.e") } : new[] { num("ob.ex"), num("ob.ey"), num("ob.ez") };
                bs.Add(new PathObject(nm, k, null, bx, false, null, er));
            }
        }

        var rs = new List<PhotoPlaquePathRow>();
        var unk = new List<string>();
        foreach (var b in bs)
        {
            // Support rows carry no box, so At never computes a gap for them.
            PhotoPlaqueBox? bo = b.Kind == "sup" ? null : b.Box;
            // Unknown objects get empty ranges and are listed by name for the summaries.
            if (b.Unknown) { rs.Add(new(b.Name, b.Kind, b.PartId, null, true, b.Why, [], [], [], [], [], false, false, null, null, null)); unk.Add(b.Name); continue; }
            var bp = b.Box!;
            List<PhotoPlaqueInterval> hit, poss, ptouch, touch;
            PhotoPlaqueNominalPath? nom = null;
            PhotoPlaqueCertificate? cert = null;
            double[]? er = null;
            // An uncertainty applies only when at least one axis is positive. Otherwise the exact
            // box is used alone.
            if (b.Error is { } e && (e[0] > 0 || e[1] > 0 || e[2] > 0))
            {
                // The grown box covers every position the uncertain object could occupy, and its
                // hits bound the possible hits.
                var (hitG, posG) = PathBox(pc, PhotoPlaqueReferences.Grow(bp, e[0], e[1], e[2]), m.Seat, 0, lift);
                var shrink = PhotoPlaqueReferences.Shrink(bp, e[0], e[1], e[2]);
                var (hitS, posS) = shrink is { } sx ? PathBox(pc, sx, m.Seat, 0, lift) : (new List<PhotoPlaqueInterval>(), new List<PhotoPlaqueInterval>());
                var (hitN, posN) = PathBox(pc, bp, m.Seat, 0, lift);
                var cv = PhotoPlaqueReferences.CoverDelta(PhotoPlaqueReferences.SolidBoxes(pc), bp, e, m.Seat);
                // Certain hits are the union of shrunk-box hits and the cover intervals from
                // CoverDelta.
                var hitA = PhotoPlaqueIntervals.UnionOpen(hitS.Concat(cv.Intervals).ToList());
                // The certificate records which evidence proved the hits. Its last field marks a
                // shrunk box that is missing ("empty") or has a zero-width axis ("flat").
                cert = new(PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Open(hitS), 0, lift),
                    PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Open(cv.Intervals), 0, lift), cv.Used,
                    shrink is { } shr ? (shr.X1 - shr.X0 <= 1e-12 || shr.Y1 - shr.Y0 <= 1e-12 || shr.Z1 - shr.Z0 <= 1e-12 ? "flat" : null) : "empty");
                // Possible hits are grown-box hits not already certain. The two flags record
                // whether each end meets a certain-hit interval.
                var sub = PhotoPlaqueIntervals.SubtractOpen(hitG, hitA)
                    .Select(i => new PhotoPlaqueInterval(i.Lo, i.Hi, hitA.Any(j => Math.Abs(j.Hi - i.Lo) <= 1e-12), hitA.Any(j => Math.Abs(j.Lo - i.Hi) <= 1e-12))).ToList();
                // Certain touches are shrunk-box contacts that are not grown-box hits.
                var pt2 = PhotoPlaqueIntervals.Subtract(posS, hitG);
                // Possible touches are grown-box contacts that are neither hits nor certain
                // touches. Pieces lying inside a certain touch are dropped, and each end is
                // flagged when it does not meet a certain touch.
                var ps = PhotoPlaqueIntervals.Subtract(PhotoPlaqueIntervals.Subtract(posG, hitG), pt2).Where(i => !pt2.Any(j => i.Lo >= j.Lo - 1e-12 && i.Hi <= j.Hi + 1e-12))
                    .Select(i => new PhotoPlaqueInterval(i.Lo, i.Hi, !pt2.Any(j => Math.Abs(j.Hi - i.Lo) <= 1e-12), !pt2.Any(j => Math.Abs(j.Lo - i.Hi) <= 1e-12)));
                hit = PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Open(hitA), 0, lift);
                poss = PhotoPlaqueIntervals.Clip(sub, 0, lift);
                touch = PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Closed(pt2), 0, lift);
                ptouch = PhotoPlaqueIntervals.Clip(ps, 0, lift);
                er = e;
                // The nominal path uses the exact box, so At can also report what happens with
                // zero uncertainty.
                nom = new(PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Open(hitN), 0, lift), PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Closed(PhotoPlaqueIntervals.Subtract(posN, hitN)), 0, lift));
            }
            else { var (hitS2, posS) = PathBox(pc, bp, m.Seat, 0, lift); hit = PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Open(hitS2), 0, lift); poss = []; ptouch = [];
                touch = PhotoPlaqueIntervals.Clip(PhotoPlaqueIntervals.Closed(PhotoPlaqueIntervals.Subtract(posS, hitS2)), 0, lift); }
            // Only the support part named as the seat can land.
            bool seat = b.Kind == "sup" && sup is not null && b.PartId == sup.SeatPartId;
            bool land = seat && touch.Any(i => Math.Abs(i.Lo) <= 1e-9 && Math.Abs(i.Hi) <= 1e-9);
            // A zero-length touch at d = 0 on the seat is the landing itself, so it is removed
            // from TouchX. The summary state therefore does not call it a touch.
            var tch = touch.Where(i => !seat || !(Math.Abs(i.Lo) <= 1e-9 && Math.Abs(i.Hi) <= 1e-9)).ToList();
            rs.Add(new(b.Name, b.Kind, b.PartId, bo, false, null, hit, poss, touch, ptouch, tch, seat, land, er, nom, cert));
        }
        // tz is the highest support foot top near the axis, taken relative to the seat. st is how
        // far the lift clears it. ptz is the greatest depth of any support at full lift.
        var sts = bs.Where(b => b.Kind == "sup").ToList();
        var stSub = sts.Where(nearAxis).ToList();
        double? tz = stSub.Count > 0 ? stSub.Max(footTop) : null;
        double? ptz = sts.Count > 0 ? sts.Max(depthOf) : null;
        double? st = tz is { } tzv ? lift - tzv : null;
        bool af = ptz is { } ptzv && ptzv > E;
        // Lift at or below the support top by more than E raises an error. The message depends on
        // whether supports overlap at full lift, on lift being level with the top within E, or on
        // lift being below it.
        if (sup is not null && st is { } stv && stv <= E)
        {
            string where = PhotoPlaqueParameterResolver.Phrase(m.Mount == "B" ? "where.slot" : "where.rails");
            string msg = af ? PhotoPlaqueParameterResolver.Phrase("liftShort.2", PhotoPlaqueParameterResolver.R(lift, 3), where, PhotoPlaqueParameterResolver.R(tz!.Value, 3)) :
                stv > -E ? PhotoPlaqueParameterResolver.Phrase("liftShort.3", PhotoPlaqueParameterResolver.R(lift, 3), where, PhotoPlaqueParameterResolver.Phrase(m.Mount == "B" ? "where.slotMouth" : "where.railTop"), PhotoPlaqueParameterResolver.R(tz!.Value, 3)) :
                PhotoPlaqueParameterResolver.Phrase("liftShort", PhotoPlaqueParameterResolver.R(lift, 3), where, PhotoPlaqueParameterResolver.R(tz!.Value, 3));
            // The issue points at "mv.lift" only when lift is set by hand.
            issues.Add(new PhotoPlaqueRelationIssue("error", "liftShort", msg, PhotoPlaqueParameterResolver.AutoLift(values) ? null : "mv.lift", "mnt", "proc", null));
        }
        var hits = rs.Where(r => r.Hit.Count > 0).ToList();
        var poss2 = rs.Where(r => r.Poss.Count > 0).ToList();
        var ptouch2 = rs.Where(r => r.PTouch.Count > 0).ToList();
        string uj = string.Join("、", unk);
        foreach (var r in hits)
        {
            string iv = PhotoPlaqueIntervals.Text(r.Hit);
            string ct = r.Cert is null ? "" : CertText(r.Cert);
            issues.Add(new PhotoPlaqueRelationIssue("error", "pathHit",
                ct.Length == 0
                    ? (unk.Count == 0 ? PhotoPlaqueParameterResolver.Phrase("pathHit", r.Name, iv) : PhotoPlaqueParameterResolver.Phrase("pathHit.3", r.Name, iv, uj))
                    : (unk.Count == 0 ? PhotoPlaqueParameterResolver.Phrase("pathHit.2", r.Name, iv, ct) : PhotoPlaqueParameterResolver.Phrase("pathHit.4", r.Name, iv, ct, uj)),
                null, "mnt", "proc", r.Name));
        }
        foreach (var r in poss2)
        {
            // Error is non-null here because possible hits are produced only in the uncertainty
            // branch.
            string ev = string.Join("／", r.Error!.Select(v => PhotoPlaqueParameterResolver.R(v, 3)));
            issues.Add(new PhotoPlaqueRelationIssue("warn", "pathPoss",
                r.Hit.Count > 0
                    ? PhotoPlaqueParameterResolver.Phrase("pathPoss.2", r.Name, ev, PhotoPlaqueIntervals.Text(r.Poss), PhotoPlaqueIntervals.Text(r.Hit))
                    : PhotoPlaqueParameterResolver.Phrase("pathPoss", r.Name, ev, PhotoPlaqueIntervals.Text(r.Poss)),
                null, "mnt", "proc", r.Name));
        }
        foreach (var r in ptouch2) issues.Add(new PhotoPlaqueRelationIssue("info", "pathPTouch",
            PhotoPlaqueParameterResolver.Phrase("pathPTouch", r.Name, string.Join("／", r.Error!.Select(v => PhotoPlaqueParameterResolver.R(v, 3))), PhotoPlaqueIntervals.Text(r.PTouch)),
            null, "mnt", "proc", r.Name));
        // Any hit ranks first, then possible hits or unknown objects, then possible touches, then
        // touches excluding landing. With none of these the state is ok.
        string sv = hits.Count > 0 ? "hit" : poss2.Count > 0 || unk.Count > 0 ? "unk" : ptouch2.Count > 0 ? "ptouch" : rs.Any(r => r.TouchX.Count > 0) ? "touch" : "ok";
        return new PhotoPlaquePathResult(pc, m.Seat, lift, rs, unk, st, tz, af, sv);
    }

    /// <summary>
    /// Returns "" when the certificate has neither shrink nor cover evidence. Otherwise a cover
    /// sentence naming the used boxes, with any empty or flat shrink noted, comes before the shrink
    /// sentence.
    /// </summary>
    public static string CertText(PhotoPlaqueCertificate c)
    {
        ArgumentNullException.ThrowIfNull(c);
        bool sh = c.Shrink.Count > 0, cv = c.Cover.Count > 0;
        if (!sh && !cv) return "";
        var ps = new List<string>();
        if (cv) { string u = string.Join("、", c.Used); ps.Add(c.ShrinkDegenerate is { } q ? PhotoPlaqueParameterResolver.Phrase("cert.coverDeg", u, PhotoPlaqueParameterResolver.Phrase(q == "empty" ? "cert.empty" : "cert.flat")) : PhotoPlaqueParameterResolver.Phrase("cert.cover", u)); }
        if (sh) ps.Add(PhotoPlaqueParameterResolver.Phrase("cert.shrink"));
        return PhotoPlaqueParameterResolver.Phrase("cert.head", string.Join("；", ps));
    }

    /// <summary>
    /// Classifies each row at offset d with precedence hit, poss, touch (land for the seat at d =
    /// 0), ptouch, clear. It then groups the known rows by Order.
    /// </summary>
    public static PhotoPlaquePathAt At(PhotoPlaquePathResult p, double d)
    {
        ArgumentNullException.ThrowIfNull(p);
        var rows = p.Rows.Select(r =>
        {
            if (r.Unknown) return new PhotoPlaquePathAtRow(r.Name, r.Kind, "unk", r.Why, null, null, null);
            // Each later flag requires the earlier ones to be false, which enforces the
            // precedence.
            bool onH = r.Hit.Any(i => PhotoPlaqueIntervals.Contains(i, d)), onP = !onH && r.Poss.Any(i => PhotoPlaqueIntervals.Contains(i, d)), onT = !onH && !onP && r.Touch.Any(i => PhotoPlaqueIntervals.Contains(i, d)),
                 onS = !onH && !onP && !onT && r.PTouch.Any(i => PhotoPlaqueIntervals.Contains(i, d));
            string st = onH ? "hit" : onP ? "poss" : onT ? (r.Seat && Math.Abs(d) <= 1e-9 ? "land" : "touch") : onS ? "ptouch" : "clear";
            string? nom = null;
            // Rows with uncertainty also get their nominal-box state at d.
            if (r.Error is not null && r.Nominal is { } no) nom = no.Hit.Any(i => PhotoPlaqueIntervals.Contains(i, d)) ? "hit" : no.Touch.Any(i => PhotoPlaqueIntervals.Contains(i, d)) ? "touch" : "clear";
            double? gap = null;
            // The gap is measured only when the relevant state is clear: the nominal state for
            // uncertain rows and the actual state otherwise.
            if (r.Box is { } rb && (r.Error is not null ? nom == "clear" : st == "clear")) gap = p.GapAt(rb, d);
            return new PhotoPlaquePathAtRow(r.Name, r.Kind, st, null, r.Error, nom, gap);
        }).ToList();
        var known = rows.Where(x => x.St != "unk").ToList();
        var unknown = rows.Where(x => x.St == "unk").ToList();
        // Clear rows fall outside Order, so they appear in no group.
        var by = Order.ToDictionary(k => k, k => (IReadOnlyList<PhotoPlaquePathAtRow>)[.. known.Where(x => x.St == k)], StringComparer.Ordinal);
        string sv = Order.FirstOrDefault(k => by[k].Count > 0) ?? "clear";
        // Hit and poss outrank unknown objects. Otherwise any unknown makes the overall state
        // "unk".
        string sx = sv is "hit" or "poss" ? sv : unknown.Count > 0 ? "unk" : sv;
        var land = by["land"].Count > 0 ? by["land"][0] : null;
        var away = new List<PhotoPlaqueAway>();
        // Relies on rows keeping the order of p.Rows. It lists objects that hit somewhere on the
        // path but not at d.
        for (int i = 0; i < p.Rows.Count; i++)
        {
            var r = p.Rows[i];
            if (!r.Unknown && r.Hit.Count > 0 && rows[i].St != "hit") away.Add(new(r.Name, r.Hit));
        }
        // The landing row is named separately only when landing is not already the top group.
        string? ug = sv != "clear" ? string.Join("、", by[sv].Select(x => x.Name)) : null, land2 = land is { } l && sv != "land" ? l.Name : null;
        return new PhotoPlaquePathAt(d, sx, sv, by, ug, land2, [.. unknown.Select(x => x.Name)], rows, away);
    }

    /// <summary>
    /// Rows without uncertainty yield "". Otherwise the text gives the nominal hit or touch, then a
    /// finite gap, and falls back to a plain clear phrase.
    /// </summary>
    public static string NominalText(PhotoPlaquePathAtRow? x)
        => x?.Error is null ? "" : x.Nom == "hit" ? PhotoPlaqueParameterResolver.Phrase("nom.hit") : x.Nom == "touch" ? PhotoPlaqueParameterResolver.Phrase("nom.touch")
            : x.Gap is { } g && double.IsFinite(g) ? PhotoPlaqueParameterResolver.Phrase("nom.gap", PhotoPlaqueParameterResolver.G(g)) : PhotoPlaqueParameterResolver.Phrase("nom.clear");

    public static string AtText(PhotoPlaquePathAt? a)
    {
        // Possible touches always show their nominal state. Uncertain rows in other groups show it
        // too, except in the land group.
        string who(string k, IReadOnlyList<PhotoPlaquePathAtRow> l) => string.Join("、", l.Select(x => k == "ptouch" ? PhotoPlaqueParameterResolver.Phrase("at.who.ptouch", x.Name, NominalText(x))
            : x.Error is not null && k == "touch" ? PhotoPlaqueParameterResolver.Phrase("at.who.touchErr", x.Name, NominalText(x))
            : x.Error is not null && k == "hit" ? PhotoPlaqueParameterResolver.Phrase("at.who.hitErr", x.Name, NominalText(x))
            : x.Error is not null && k != "land" ? PhotoPlaqueParameterResolver.Phrase("at.who.err", x.Name, NominalText(x)) : x.Name));
        if (a is null) return "";
        var gs = Order.Where(k => a.By[k].Count > 0).ToList();
        var xs = new List<string>();
        // The top group leads. With no groups, unknown objects make it "known clear" rather than
        // plain clear.
        xs.Add(gs.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("at.group", PhotoPlaqueParameterResolver.Phrase("pst." + gs[0]), who(gs[0], a.By[gs[0]])) :
            a.Unknown.Count > 0 ? PhotoPlaqueParameterResolver.Phrase("at.knownClear") : PhotoPlaqueParameterResolver.Phrase("pst.clear"));
        foreach (string k in gs.Skip(1)) xs.Add(PhotoPlaqueParameterResolver.Phrase("at.also", PhotoPlaqueParameterResolver.Phrase("pst." + k), who(k, a.By[k])));
        // Clear non-support rows with a finite gap report their separation.
        var cs = a.Rows.Where(x => x.St == "clear" && x.Kind != "sup" && x.Gap is { } g && double.IsFinite(g))
            .Select(x => PhotoPlaqueParameterResolver.Phrase(x.Error is not null ? "at.sepErr" : "at.sep", x.Name, PhotoPlaqueParameterResolver.G(x.Gap))).ToList();
        if (cs.Count > 0) xs.Add(string.Join("、", cs));
        if (a.Unknown.Count > 0) xs.Add(PhotoPlaqueParameterResolver.Phrase("at.unk", string.Join("、", a.Unknown)));
        if (a.Away.Count > 0) xs.Add(PhotoPlaqueParameterResolver.Phrase("at.away", string.Join("；", a.Away.Select(x => PhotoPlaqueParameterResolver.Phrase("at.awayItem", x.Name, PhotoPlaqueIntervals.Text(x.Intervals))))));
        return string.Join("；", xs);
    }

    /// <summary>
    /// Reference keys read from the values, and the dimension suffixes that must be known for a
    /// reference to be ready.
    /// </summary>
    private static readonly string[] BoxRefs = ["ob", "lt"];
    private static readonly string[] BoxDims = ["w", "h", "d"];
    /// <summary>
    /// Severity order used for grouping and for choosing the top state in At and AtText.
    /// </summary>
    public static IReadOnlyList<string> Order { get; } = ["hit", "poss", "ptouch", "touch", "land"];

    /// <summary>
    /// One object checked along the path. Box is null only for unknown references, and Error holds
    /// per-axis uncertainties for reference boxes.
    /// </summary>
    private sealed record PathObject(string Name, string Kind, string? PartId, PhotoPlaqueBox? Box, bool Unknown, string? Why, double[]? Error);
}
