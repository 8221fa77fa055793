namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// The napkin's allowed poses for one segment while its front moves along the ring axis: the
/// radius error (ErrorD is a diameter, so ±ErrorD/2), the axial error ±ErrorZ and the lateral
/// error box ±ErrorX × ±ErrorY around the nominal center. Pose gives, for a front position, the
/// bounds of the ring, plaque and union gaps over every allowed pose (positive = separated,
/// negative = penetrating): a single center, a closed form for a circular section in a circular
/// hole, or a 1-Lipschitz branch-and-bound over the lateral box.
/// </summary>
public sealed class NapkinRingDomain
{
    /// <summary>Bracket width at which a bound search stops.</summary>
    private const double Tol = 1e-4;

    /// <summary>Boxes split per search before the search gives up and reports CapReached.</summary>
    private const int BoxCap = 96;

    /// <summary>Boxes split per plaque or union search (region clearances cost more).</summary>
    private const int PlaqueBoxCap = 24;

    private const double Eps = 1e-7;

    private readonly NapkinRingRingShape _ring;
    private readonly NapkinRingSegment _segment;
    private readonly NapkinRingPoseDomain _domain;
    private readonly IReadOnlyList<NapkinRingPlaquePart> _parts;
    private readonly double _tierEps;
    private readonly CancellationToken _ct;
    private readonly double _dr;

    public NapkinRingDomain(
        NapkinRingRingShape ring, NapkinRingSegment segment, NapkinRingPoseDomain domain,
        IReadOnlyList<NapkinRingPlaquePart> parts, double tierEps, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(domain);
        _ring = ring;
        _segment = segment;
        _domain = domain;
        _parts = parts ?? Array.Empty<NapkinRingPlaquePart>();
        _tierEps = tierEps;
        _ct = ct;
        _dr = Math.Max(0.0, domain.ErrorD) / 2.0;
        var lateral = domain.ErrorX > 0 || domain.ErrorY > 0;
        Method = !domain.Any ? NapkinRingDomainMethod.SinglePose
            : !lateral ? NapkinRingDomainMethod.SingleCenter
            : ring.IsCircle && segment.Section.IsCircle ? NapkinRingDomainMethod.ClosedForm
            : NapkinRingDomainMethod.BranchAndBound;
    }

    public NapkinRingDomainMethod Method { get; }

    /// <summary>
    /// Splits the napkin into the segments checked against the ring. Each segment spans [A0, A1]
    /// behind the front. Full coverage gives the whole bundle "nk" over [0, h]; partial coverage
    /// gives only the measured stretch "seg" over [s0, s1] (the rest is not extrapolated). A
    /// known knot adds the thick segment "kn" over [start, start + length] with a circular section
    /// of the knot diameter around the bundle center.
    /// </summary>
    public static IReadOnlyList<NapkinRingSegment> Segments(
        NapkinRingBundleSection section, double h, bool coverage, double s0, double s1,
        double? knotDiameter, double knotStart, double knotLength)
    {
        var o = new List<NapkinRingSegment>();
        if (coverage)
            o.Add(new NapkinRingSegment("seg", NapkinRingRelationText.T("nkr.seg.seg"), s0, s1, section));
        else
            o.Add(new NapkinRingSegment("nk", NapkinRingRelationText.T("nkr.seg.nk"), 0.0, h, section));
        if (knotDiameter is { } kd)
            o.Add(new NapkinRingSegment("kn", NapkinRingRelationText.T("nkr.seg.kn"), knotStart, knotStart + knotLength,
                NapkinRingSection2D.Circle(kd, section.Cx, section.Cy)));
        return o;
    }

    /// <summary>Bounds over every allowed pose with the napkin front at <paramref name="frontZ"/>.</summary>
    public NapkinRingPoseBounds Pose(double frontZ)
    {
        _ct.ThrowIfCancellationRequested();
        var zf = frontZ - _segment.A0;
        var zb = frontZ - _segment.A1;
        var sec = _segment.Section;
        var c0 = (X: sec.Cx, Y: sec.Cy);
        var cap = false;

        var nominalRing = NapkinRingClearance.RingClearance(_ring, sec, 0.0, zb, zf);
        var ring = RingBounds(zb, zf, ref cap);

        NapkinRingBounds? plaque = null;
        NapkinRingBounds? union = null;
        var nominalPlaque = double.PositiveInfinity;
        var plaqueName = "";
        if (_parts.Count > 0)
        {
            (nominalPlaque, plaqueName) = PlaqueGap(c0, 0.0, zb, zf);
            plaque = Search(
                c => PlaqueGap(c, _dr, zb - _domain.ErrorZ, zf + _domain.ErrorZ).Gap,
                c => Achieved(dz => PlaqueGap(c, _dr, zb + dz, zf + dz).Gap, min: true),
                c => PlaqueUpper(c, zb, zf),
                c => Achieved(dz => PlaqueGap(c, -_dr, zb + dz, zf + dz).Gap, min: false),
                PlaqueBoxCap, "bnb", c => PlaqueGap(c, _dr, zb, zf).Name, ref cap);
            union = Search(
                c => Math.Min(RingLower(c, zb, zf), PlaqueGap(c, _dr, zb - _domain.ErrorZ, zf + _domain.ErrorZ).Gap),
                c => Achieved(dz => Math.Min(RingAt(c, _dr, zb + dz, zf + dz),
                    PlaqueGap(c, _dr, zb + dz, zf + dz).Gap), min: true),
                c => Math.Min(RingUpper(c, zb, zf), PlaqueUpper(c, zb, zf)),
                c => Achieved(dz => Math.Min(RingAt(c, -_dr, zb + dz, zf + dz),
                    PlaqueGap(c, -_dr, zb + dz, zf + dz).Gap), min: false),
                PlaqueBoxCap, "bnb", c =>
                {
                    var (g, n) = PlaqueGap(c, _dr, zb, zf);
                    return g < RingAt(c, _dr, zb, zf) ? n : NapkinRingRelationText.T("nkr.who.ring");
                }, ref cap);
        }

        var nominal = new NapkinRingPoseNominal(nominalRing, nominalPlaque, plaqueName,
            Math.Min(nominalRing.C, nominalPlaque));
        return new NapkinRingPoseBounds(zf, zb, ring, plaque, union, nominal, cap);
    }

    // ——— ring ———

    private NapkinRingBounds RingBounds(double zb, double zf, ref bool cap)
    {
        var who = NapkinRingRelationText.T("nkr.who.ring");
        if (Method == NapkinRingDomainMethod.ClosedForm)
            return ClosedForm(zb, zf, who);
        return Search(c => RingLower(c, zb, zf),
            c => Achieved(dz => RingAt(c, _dr, zb + dz, zf + dz), min: true),
            c => RingUpper(c, zb, zf),
            c => Achieved(dz => RingAt(c, -_dr, zb + dz, zf + dz), min: false),
            BoxCap, Method == NapkinRingDomainMethod.BranchAndBound ? "bnb" : Method == NapkinRingDomainMethod.SingleCenter ? "single" : "exact",
            _ => who, ref cap);
    }

    private double RingAt((double X, double Y) c, double dr, double zb, double zf) =>
        NapkinRingClearance.RingClearance(_ring, _segment.Section.At(c.X, c.Y), dr, zb, zf).C;

    /// <summary>Lower bound at center c over radius and axial error: the largest radius and the
    /// union of all axial placements (a larger sheet never has a larger gap).</summary>
    private double RingLower((double X, double Y) c, double zb, double zf) =>
        RingAt(c, _dr, zb - _domain.ErrorZ, zf + _domain.ErrorZ);

    /// <summary>Upper bound at center c over radius and axial error.</summary>
    private double RingUpper((double X, double Y) c, double zb, double zf)
    {
        var range = NapkinRingSection2D.Range(_ring.A, _ring.B, _segment.Section.At(c.X, c.Y), -_dr);
        return RingUpper(range, zb, zf);
    }

    private double RingUpper(NapkinRingDistanceRange range, double zb, double zf)
    {
        var ez = _domain.ErrorZ;
        // The axial gap is convex in the shift, so its maximum sits at an end of the shift range.
        var dl = Math.Max(Math.Max(zb - ez - _ring.L, -(zf - ez)), Math.Max(zb + ez - _ring.L, -(zf + ez)));
        // Every placement covers the common part of all placements, so the bore cut over that part
        // bounds the cut over any placement; without a common part the cut is at most R.
        var dm = zb + ez <= zf - ez
            ? _ring.DeltaMin(zb + ez, zf - ez) ?? _ring.Delta(zf - ez <= 0 ? 0.0 : _ring.L)
            : Math.Max(0.0, _ring.R);
        return Math.Max(dl, Math.Max(dm - range.DMax, range.DMin - _ring.T));
    }

    /// <summary>
    /// Circular section in a circular hole: the gap depends on the center only through its
    /// distance d from the hole axis. The inner margin falls and the outer margin rises with d, so
    /// the minimum over [dNear, dFar] is at an end or where the two cross, the maximum at an end.
    /// </summary>
    private NapkinRingBounds ClosedForm(double zb, double zf, string who)
    {
        var sec = _segment.Section;
        var ex = _domain.ErrorX;
        var ey = _domain.ErrorY;
        var nearX = Math.Clamp(0.0, sec.Cx - ex, sec.Cx + ex);
        var nearY = Math.Clamp(0.0, sec.Cy - ey, sec.Cy + ey);
        var farX = Math.Abs(sec.Cx - ex) > Math.Abs(sec.Cx + ex) ? sec.Cx - ex : sec.Cx + ex;
        var farY = Math.Abs(sec.Cy - ey) > Math.Abs(sec.Cy + ey) ? sec.Cy - ey : sec.Cy + ey;
        var dn = Math.Sqrt(nearX * nearX + nearY * nearY);
        var df = Math.Sqrt(farX * farX + farY * farY);
        var a = _ring.A;
        var ez = _domain.ErrorZ;

        // Lower: largest radius, union of axial placements.
        var lo0 = NapkinRingClearance.RingClearance(_ring, sec.At(0, 0), _dr, zb - ez, zf + ez);
        var dmL = lo0.Dl;
        var dlL = lo0.Cz;
        double lower(double d)
        {
            var rr = sec.Ra + _dr;
            return Math.Max(dlL, Math.Max(dmL - (d + rr - a), Math.Max(d - rr, 0) - a - _ring.T));
        }

        var rrL = sec.Ra + _dr;
        var cands = new List<double> { dn, df };
        // Crossings of the inner and outer margins, for d below and above the section radius.
        foreach (var d in new[] { (dmL + 2 * a + _ring.T) / 2.0, dmL + 2 * a + _ring.T - rrL })
            if (d >= dn && d <= df) cands.Add(d);
        var dLo = cands.OrderBy(lower).First();
        var loL = lower(dLo);

        double upper(double d) => RingUpper(new NapkinRingDistanceRange(
            Math.Max(d - (sec.Ra - _dr), 0) - a, d + sec.Ra - _dr - a), zb, zf);
        var dHi = upper(dn) >= upper(df) ? dn : df;
        var hiU = upper(dHi);

        var wLo = PointAt(nearX, nearY, farX, farY, dn, df, dLo);
        var wHi = PointAt(nearX, nearY, farX, farY, dn, df, dHi);
        var loU = Achieved(dz => RingAt(wLo, _dr, zb + dz, zf + dz), min: true);
        var hiL = Achieved(dz => RingAt(wHi, -_dr, zb + dz, zf + dz), min: false);
        return new NapkinRingBounds(loL, Math.Max(loL, loU), Math.Min(hiL, hiU), hiU, wLo, wHi, "closed", who);
    }

    /// <summary>A center in the box at distance d from the axis, on the segment near→far.</summary>
    private static (double X, double Y) PointAt(double nx, double ny, double fx, double fy, double dn, double df, double d)
    {
        if (d <= dn) return (nx, ny);
        if (d >= df) return (fx, fy);
        double lo = 0, hi = 1;
        for (var i = 0; i < 50; i++)
        {
            var m = (lo + hi) / 2;
            var x = nx + (fx - nx) * m;
            var y = ny + (fy - ny) * m;
            if (Math.Sqrt(x * x + y * y) < d) lo = m; else hi = m;
        }
        return (nx + (fx - nx) * lo, ny + (fy - ny) * lo);
    }

    // ——— plaque ———

    /// <summary>
    /// Smallest gap between the section (grown by dr) and any plaque part. Each part's gap is the
    /// larger of its axial gap to [zb, zf] and its region clearance.
    /// </summary>
    private (double Gap, string Name) PlaqueGap((double X, double Y) c, double dr, double zb, double zf)
    {
        var pts = NapkinRingSection2D.Ring(_segment.Section.At(c.X, c.Y), dr, _tierEps);
        var best = double.PositiveInfinity;
        var name = "";
        foreach (var p in _parts)
        {
            _ct.ThrowIfCancellationRequested();
            var axial = Math.Max(p.Z0 - zf, zb - p.Z1);
            var g = Math.Max(axial, NapkinRingClearance.RegionClearance(pts, p));
            if (g < best)
            {
                best = g;
                name = p.Name;
            }
        }
        return (best, name);
    }

    private double PlaqueUpper((double X, double Y) c, double zb, double zf)
    {
        var ez = _domain.ErrorZ;
        var pts = NapkinRingSection2D.Ring(_segment.Section.At(c.X, c.Y), -_dr, _tierEps);
        var best = double.PositiveInfinity;
        foreach (var p in _parts)
        {
            // The axial gap is convex in the shift, so its maximum sits at an end of the range.
            var axial = Math.Max(Math.Max(p.Z0 - (zf - ez), zb - ez - p.Z1), Math.Max(p.Z0 - (zf + ez), zb + ez - p.Z1));
            best = Math.Min(best, Math.Max(axial, NapkinRingClearance.RegionClearance(pts, p)));
        }
        return best;
    }

    // ——— search ———

    /// <summary>The smallest (or largest) gap among the axial placements −ErrorZ, 0, +ErrorZ:
    /// each one is an allowed pose, so the value is attained.</summary>
    private double Achieved(Func<double, double> at, bool min)
    {
        var ez = _domain.ErrorZ;
        var v = at(0.0);
        if (ez > 0)
            foreach (var dz in new[] { -ez, ez })
            {
                var w = at(dz);
                v = min ? Math.Min(v, w) : Math.Max(v, w);
            }
        return v;
    }

    /// <summary>
    /// Bounds the smallest and the largest gap over the lateral box. lower/upper bound the gap over
    /// radius and axial error at a center; achievedLo/achievedHi are gaps of real poses at a
    /// center. The gap is 1-Lipschitz in the center, so a box of half-diagonal ρ around c cannot go
    /// below lower(c) − ρ or above upper(c) + ρ. Boxes are split (best first) until the bracket is
    /// narrower than Tol, the sign is certified, or the cap is reached.
    /// </summary>
    private NapkinRingBounds Search(
        Func<(double X, double Y), double> lower, Func<(double X, double Y), double> achievedLo,
        Func<(double X, double Y), double> upper, Func<(double X, double Y), double> achievedHi,
        int boxCap, string how, Func<(double X, double Y), string> who, ref bool cap)
    {
        var c0 = (X: _segment.Section.Cx, Y: _segment.Section.Cy);
        var ex = _domain.ErrorX;
        var ey = _domain.ErrorY;
        if (!(ex > 0) && !(ey > 0))
        {
            var l = lower(c0);
            var u = upper(c0);
            var al = Math.Max(l, achievedLo(c0));
            var ah = Math.Min(u, achievedHi(c0));
            return new NapkinRingBounds(l, al, ah, u, c0, c0, how, who(c0));
        }

        var (loL, loU, wLo, capLo) = Extreme(c0, ex, ey, lower, achievedLo, boxCap, min: true);
        var (hiU, hiL, wHi, capHi) = Extreme(c0, ex, ey, upper, achievedHi, boxCap, min: false);
        cap |= capLo || capHi;
        return new NapkinRingBounds(loL, Math.Max(loL, loU), Math.Min(hiL, hiU), hiU, wLo, wHi, how, who(wLo));
    }

    private (double Bound, double Attained, (double X, double Y) Witness, bool Cap) Extreme(
        (double X, double Y) c0, double ex, double ey,
        Func<(double X, double Y), double> bound, Func<(double X, double Y), double> attained,
        int boxCap, bool min)
    {
        // Signs turn the maximum search into a minimum search.
        var sg = min ? 1.0 : -1.0;
        var open = new PriorityQueue<(double X, double Y, double Hx, double Hy), double>();
        void Push(double x, double y, double hx, double hy) =>
            open.Enqueue((x, y, hx, hy), sg * bound((x, y)) - Math.Sqrt(hx * hx + hy * hy));

        var best = sg * attained(c0);
        var witness = c0;
        Push(c0.X, c0.Y, ex, ey);
        var splits = 0;
        while (true)
        {
            _ct.ThrowIfCancellationRequested();
            open.TryPeek(out var box, out var key);
            // key is the certified bound over all open boxes (in the searched sign).
            var done = best - key <= Tol
                || (min ? key > Eps || best < -Eps : -key < -Eps || -best > Eps);
            if (done) return (sg * key, sg * best, witness, false);
            if (splits >= boxCap) return (sg * key, sg * best, witness, true);
            open.Dequeue();
            splits++;
            var hx = box.Hx / 2;
            var hy = box.Hy / 2;
            foreach (var (dx, dy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
            {
                var x = box.X + dx * hx;
                var y = box.Y + dy * hy;
                var a = sg * attained((x, y));
                if (a < best)
                {
                    best = a;
                    witness = (x, y);
                }
                Push(x, y, hx, hy);
            }
        }
    }
}
