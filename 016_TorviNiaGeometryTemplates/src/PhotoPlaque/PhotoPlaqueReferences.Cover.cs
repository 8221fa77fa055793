using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public static partial class PhotoPlaqueReferences
{
    /// <summary>
    /// Boxes of certain panel material (panel frame): the rectangular bands over z ∈ [0, Tm], the
    /// largest axis-aligned rectangles inside each chamfered corner over the same z, and each image
    /// block over z ∈ [0, lowest node of the block] (the relief is linear between nodes). Cached on
    /// the pieces.
    /// </summary>
    public static IReadOnlyList<PhotoPlaqueSolidBox> SolidBoxes(PhotoPlaquePanelPieces pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        if (pc.SolidCache is { } cached) return cached;
        var r = new List<PhotoPlaqueSolidBox>();
        foreach (var b in pc.Bands)
        {
            if (b.Z1 - b.Z0 <= 1e-12) continue;
            if (b.IsRect) { r.Add(new(b.Id, b.Name, new(b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1))); continue; }
            // Convex piece: every rectangle on its vertex coordinates whose corners lie inside it,
            // keeping only the maximal ones.
            var ring = b.Polygon.ToList();
            if (PhotoPlaqueFit.PolyArea(ring) <= 1e-12) continue;
            if (PhotoPlaqueModel.SignedArea(ring) < 0) ring.Reverse();
            var xs = ring.Select(p => p.X).Distinct().OrderBy(v => v).ToList();
            var ys = ring.Select(p => p.Y).Distinct().OrderBy(v => v).ToList();
            bool In(double x, double y) => PhotoPlaqueSupport.SignedDepth(new(x, y), ring) >= -1e-12;
            var rects = new List<(double X0, double X1, double Y0, double Y1)>();
            for (int i = 0; i < xs.Count; i++) for (int j = i + 1; j < xs.Count; j++)
                for (int k = 0; k < ys.Count; k++) for (int l = k + 1; l < ys.Count; l++)
                    if (In(xs[i], ys[k]) && In(xs[j], ys[k]) && In(xs[j], ys[l]) && In(xs[i], ys[l]))
                        rects.Add((xs[i], xs[j], ys[k], ys[l]));
            int n = 0;
            foreach (var q in rects)
            {
                if (rects.Any(o => o != q && o.X0 <= q.X0 && o.X1 >= q.X1 && o.Y0 <= q.Y0 && o.Y1 >= q.Y1)) continue;
                r.Add(new($"{b.Id}.{n++}", b.Name, new(q.X0, q.X1, q.Y0, q.Y1, b.Z0, b.Z1)));
            }
        }
        string img = Phrase("obj.piece.image");
        for (int i = 0; i < pc.Blocks.Count; i++)
        {
            var c = pc.Blocks[i];
            if (c.ZMin > 1e-12) r.Add(new($"image.{i}", img, new(c.X0, c.X1, c.Y0, c.Y1, 0, c.ZMin)));
        }
        pc.SolidCache = r;
        return r;
    }

    /// <summary>
    /// Lift deltas δ at which the box (world frame), wherever it lies within ±err on each axis,
    /// overlaps the certain panel solids (lifted to seat + δ) with positive volume. For a fixed δ the
    /// placements that overlap one solid form an open box of offsets, so the proof is that the
    /// union of those boxes covers the closed error box; it only changes where a solid's Y offset
    /// range meets ±err, so each piece between those breakpoints (and each breakpoint) is tested
    /// once.
    /// </summary>
    public static PhotoPlaqueCover CoverDelta(IReadOnlyList<PhotoPlaqueSolidBox> solids, PhotoPlaqueBox box,
        IReadOnlyList<double> err, double seat)
    {
        ArgumentNullException.ThrowIfNull(solids); ArgumentNullException.ThrowIfNull(box); ArgumentNullException.ThrowIfNull(err);
        double ex = err[0], ey = err[1], ez = err[2];
        // Offsets t overlap solid s on an axis when box.lo + t < s.hi and box.hi + t > s.lo.
        var cand = solids.Where(s => box.X0 - ex < s.Box.X1 && box.X1 + ex > s.Box.X0
            && box.Z0 - ez < s.Box.Z1 && box.Z1 + ez > s.Box.Z0).ToList();
        var brk = new List<double>();
        foreach (var s in cand)
            foreach (double e in new[] { -ey, ey })
            {
                // Y offsets overlapping s at lift d: (s.Y0 + seat + d - box.Y1, s.Y1 + seat + d - box.Y0).
                brk.Add(e - s.Box.Y0 - seat + box.Y1);
                brk.Add(e - s.Box.Y1 - seat + box.Y0);
            }
        brk = brk.Distinct().OrderBy(v => v).ToList();
        var used = new List<string>();
        bool Covered(double d, bool record)
        {
            var bs = cand.Select(s => (S: s, X0: s.Box.X0 - box.X1, X1: s.Box.X1 - box.X0,
                Y0: s.Box.Y0 + seat + d - box.Y1, Y1: s.Box.Y1 + seat + d - box.Y0,
                Z0: s.Box.Z0 - box.Z1, Z1: s.Box.Z1 - box.Z0))
                .Where(b => b.X0 < ex && b.X1 > -ex && b.Y0 < ey && b.Y1 > -ey && b.Z0 < ez && b.Z1 > -ez).ToList();
            if (bs.Count == 0) return false;
            static List<double> Probe(double e, IEnumerable<double> cuts)
            {
                var c = cuts.Where(v => v > -e && v < e).Append(-e).Append(e).Distinct().OrderBy(v => v).ToList();
                var p = new List<double>(c);
                for (int i = 0; i + 1 < c.Count; i++) p.Add((c[i] + c[i + 1]) / 2);
                return p;
            }
            var px = Probe(ex, bs.SelectMany(b => new[] { b.X0, b.X1 }));
            var py = Probe(ey, bs.SelectMany(b => new[] { b.Y0, b.Y1 }));
            var pz = Probe(ez, bs.SelectMany(b => new[] { b.Z0, b.Z1 }));
            var hit = new HashSet<PhotoPlaqueSolidBox>();
            foreach (var x in px) foreach (var y in py) foreach (var z in pz)
            {
                var f = bs.FirstOrDefault(b => x > b.X0 && x < b.X1 && y > b.Y0 && y < b.Y1 && z > b.Z0 && z < b.Z1);
                if (f.S is null) return false;
                hit.Add(f.S);
            }
            if (record) foreach (var s in hit) if (!used.Contains(s.Name)) used.Add(s.Name);
            return true;
        }
        var iv = new List<PhotoPlaqueInterval>();
        for (int i = 0; i + 1 < brk.Count; i++)
        {
            double a = brk[i], b = brk[i + 1];
            if (b - a <= 1e-12 || !Covered((a + b) / 2, true)) continue;
            // Neighbouring pieces join only when the breakpoint between them is covered too.
            if (iv.Count > 0 && Math.Abs(iv[^1].Hi - a) <= 1e-12 && Covered(a, false)) iv[^1] = PhotoPlaqueInterval.Span(iv[^1].Lo, b);
            else iv.Add(PhotoPlaqueInterval.Span(a, b));
        }
        return new PhotoPlaqueCover(iv, used, cand.Count);
    }
}
