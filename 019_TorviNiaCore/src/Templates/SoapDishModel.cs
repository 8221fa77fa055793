/*
 * Holds the computed state of one soap dish design and answers geometric questions about it. Style
 * selects, through the template definition, the member list, whether the dish is two-piece and
 * whether its floor drains on a slope, while the many values with internal setters are filled from
 * elsewhere in the assembly and only read here. AreaAt gives the wet cross-section at a height and
 * Volume integrates it; for two-piece dishes AreaAt subtracts the area from FeetWetArea below the
 * support. MemberPose scores each candidate print orientation with OverhangEstimate over the
 * pieces in Parts and caches the winner per role.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class SoapDishModel
{
    public required string Style { get; init; }
    /// <summary>
    /// Members, Two and Drain are looked up from the template definition on every read, so they
    /// always follow Style and are never stored.
    /// </summary>
    public IReadOnlyList<string> Members => SoapDishTemplateDefinition.Members(Style);
    public bool Two => SoapDishTemplateDefinition.IsTwoPiece(Style);
    public bool Drain => SoapDishTemplateDefinition.Drains(Style);
    /// <summary>
    /// Only Issues decides validity; entries in Dormant do not count.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Parts.Count > 0;
    public bool Drawable { get; internal set; }

    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<SoapDishIssueContext> Contexts { get; } = [];
    public List<SoapDishNote> Notes { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];

    public int K { get; internal set; }
    public double W { get; internal set; }
    public double D { get; internal set; }
    public double Hw { get; internal set; }
    public double Hd { get; internal set; }
    public double H { get; internal set; }
    public double R { get; internal set; }
    public double Tw { get; internal set; }
    public double Tb { get; internal set; }
    public double Ihw { get; internal set; }
    public double Ihd { get; internal set; }
    public double Ir { get; internal set; }
    public double Lhw { get; internal set; }
    public double Lhd { get; internal set; }
    public double Lr { get; internal set; }
    public double SoapU { get; internal set; }
    public double SoapV { get; internal set; }
    public double SoapT { get; internal set; }
    public double SoapRadius { get; internal set; }
    public bool SoapOval { get; internal set; }
    public (double Hp, double Lp) SoapSpan { get; internal set; }
    public double ZHigh { get; internal set; }
    public double UL { get; internal set; }
    public double UR { get; internal set; }
    public double Uo { get; internal set; }
    public double Wo { get; internal set; }
    public double ZSill { get; internal set; }
    public double SpoutLength { get; internal set; }
    public double ZRib { get; internal set; }
    public double ZSupport { get; internal set; }
    public double RibWidth { get; internal set; }
    public double RibV0 { get; internal set; }
    public double Clearance { get; internal set; }
    public double SeatWidth { get; internal set; }
    public double Zs { get; internal set; }
    public double ZTop { get; internal set; }
    public double GridThickness { get; internal set; }
    public double Lip { get; internal set; }
    public double Bearing { get; internal set; }
    public bool Notch { get; internal set; }
    public double NotchWidth { get; internal set; }
    public double NotchDepth { get; internal set; }
    public double ZNotchBottom { get; internal set; }
    public double LocatingDepth { get; internal set; }
    public double Phw { get; internal set; }
    public double Phd { get; internal set; }
    public double Pr { get; internal set; }
    public double SlotField { get; internal set; }
    public double SlotAvailable { get; internal set; }
    public double SlotLength { get; internal set; }
    public int SlotCount { get; internal set; }
    public double SlotWidth { get; internal set; }
    public double BarWidth { get; internal set; }
    public int FeetDistinct { get; internal set; }
    public (double X0, double X1, double Y0, double Y1)? ApproachZone { get; internal set; }
    public double SupportLow { get; internal set; }
    public double LiftRise { get; internal set; }
    public (double Hp, double Lp, double Rp)? LipOpening { get; internal set; }
    /// <summary>
    /// Slope starts with all four values zero; FloorAt, FeetWetArea and AreaAt read its Length and
    /// Tan.
    /// </summary>
    public SoapDishSlope Slope { get; internal set; } = new(0, 0, 0, 0);
    public SoapDishSpout? Spout { get; internal set; }
    public double ZWindow { get; internal set; } = double.PositiveInfinity;
    public double SoapMargin { get; internal set; }
    public (double P, double L) SoapFree { get; internal set; }
    public SoapDishSupport? Support { get; internal set; }
    public SoapDishSupport? Remnant { get; internal set; }
    public double PlateSolidArea { get; internal set; }
    public IReadOnlyList<double> Ribs { get; internal set; } = Array.Empty<double>();
    public CadVector2[] PlateOutline { get; internal set; } = Array.Empty<CadVector2>();
    public double RetentionDepth { get; internal set; }
    public double RetentionVolume { get; internal set; }
    public SoapDishSite? Site { get; internal set; }
    public char SlotAxis { get; internal set; } = 'u';
    public IReadOnlyList<double> SlotCenters { get; internal set; } = Array.Empty<double>();
    public IReadOnlyList<CadVector2[]> Slots { get; internal set; } = Array.Empty<CadVector2[]>();
    public CadVector2[] SlotAllowed { get; internal set; } = Array.Empty<CadVector2>();
    public IReadOnlyList<int> SlotCuts { get; internal set; } = Array.Empty<int>();
    public IReadOnlyList<(double A, double B)> SolidBands { get; internal set; } = Array.Empty<(double, double)>();
    public SoapDishCapacity? Capacity { get; internal set; }
    public IReadOnlyList<SoapDishFoot> Feet { get; internal set; } = Array.Empty<SoapDishFoot>();
    public IReadOnlyList<(int A, int B, double Stagger)> FeetPairs { get; internal set; } = Array.Empty<(int, int, double)>();
    /// <summary>
    /// Keyed by the comma-joined indices of the touching feet, for example "0,2"; filled only for
    /// level floors and always accessed under _capacityGate.
    /// </summary>
    private readonly Dictionary<string, double> _feetWetCache = new(StringComparer.Ordinal);
    private readonly object _capacityGate = new();
    public double? Level { get; internal set; }
    public double LevelVolume { get; internal set; }
    /// <summary>
    /// Starts null despite its non-null type; CleanPose substitutes a default lift while it is
    /// unset.
    /// </summary>
    public SoapDishLift Lift { get; internal set; } = null!;
    public SoapDishCleanCheck? CleanCheck { get; internal set; }
    public double ZMin { get; internal set; } = double.PositiveInfinity;
    public bool SoapOverNotch { get; internal set; }
    public CadVector2[] SoapBoundary { get; internal set; } = Array.Empty<CadVector2>();
    public SoapDishEnvelope? EnvelopeDrain { get; internal set; }
    public SoapDishEnvelope? Envelope { get; internal set; }
    public bool Default90 { get; internal set; }
    public SoapDishStatus? Status { get; internal set; }
    public char Across { get; internal set; } = 'u';
    public CadVector2[] CavityOutline { get; internal set; } = Array.Empty<CadVector2>();

    public List<SoapDishPart> Parts { get; } = [];
    public List<SoapDishConflict> Conflicts { get; } = [];
    public double[] EnvelopeSize { get; internal set; } = Array.Empty<double>();
    public double[] PlanFull { get; internal set; } = Array.Empty<double>();
    public Dictionary<string, double[]> MemberSizes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, SoapDishEnvelope> MemberEnvelopes { get; } = new(StringComparer.Ordinal);

    public IEnumerable<SoapDishPart> MemberParts(string role)
        => Parts.Where(p => p.Role == role);

    public CadVector3 ToUse(CadVector3 w) => RotK(K, w);
    public CadVector2 ToUse(CadVector2 w) { var p = RotK(K, new CadVector3(w.X, w.Y, 0)); return new(p.X, p.Y); }

    /// <summary>
    /// Turns a vector counterclockwise about Z by k quarter turns, so k of 1 maps (1,0,z) to
    /// (0,1,z). Any k other than 1, 2 or 3 returns the vector unchanged.
    /// </summary>
    public static CadVector3 RotK(int k, CadVector3 w) => k switch
    {
        1 => new(-w.Y, w.X, w.Z),
        2 => new(-w.X, -w.Y, w.Z),
        3 => new(w.Y, -w.X, w.Z),
        _ => w
    };

    /// <summary>
    /// Turns by the remaining quarter turns, so it undoes ToUse: K of 1 applies three turns here,
    /// and K of 0 gives (4 - 0) % 4 = 0.
    /// </summary>
    public CadVector3 ToDrain(CadVector3 w) => RotK((4 - K) % 4, w);

    /// <summary>
    /// On a draining floor the height rises linearly from Tb at v = -Length/2; with Tb 3, Length 80
    /// and Tan 0.05, v = 0 gives 3 + 40 × 0.05 = 5.
    /// </summary>
    public double FloorAt(double v) => Drain ? Tb + (v + Slope.Length / 2) * Slope.Tan : Tb;

    /// <summary>
    /// Half sizes centre the shape on (cu, cv); the corner radius is clamped to both half sizes so
    /// the rounded rectangle cannot exceed its own sides.
    /// </summary>
    public CadVector2[] SoapPolygon(double cu, double cv)
    {
        var hu = SoapU / 2;
        var hv = SoapV / 2;

        return SoapOval
            ? SoapDishPolygons.Ellipse(cu, cv, hu, hv, 48)
            : SoapDishPolygons.RoundedRectangle(hu, hv, Math.Min(Math.Min(SoapRadius, hu), hv), cu, cv);
    }

    public double SoapBottom => ZSupport + 0.02;

    public double LocalZ(string role) => role == "soapSupport" ? Zs : 0;

    /// <summary>
    /// Sums the plan area of every foot longer than 0.2 whose bottom lies below z, clipped to the
    /// cavity outline and merged with a union so overlapping feet count once. Returns 0 when no
    /// foot is touching.
    /// </summary>
    public double FeetWetArea(double z)
    {
        var touching = new List<int>();
        for (var i = 0; i < Feet.Count; i++)
            if (Feet[i].Length > 0.2 && z > Feet[i].Bottom) touching.Add(i);

        if (touching.Count == 0)
            return 0;

        // The level-floor result depends only on which feet are touching, not on z, so it can be
        // cached by index set; on a sloped floor it changes with z and is never cached.
        var key = Drain ? null : string.Join(',', touching);
        if (key is not null)
            lock (_capacityGate)
                if (_feetWetCache.TryGetValue(key, out var cached))
                    return cached;

        // Inverts FloorAt: vz is the v where the sloped floor reaches height z, and each clipped
        // foot is cut along that line.
        var vz = Drain
            ? -Slope.Length / 2 + (z - Tb) / Slope.Tan
            : double.NaN;
        var area = SoapDishPolygons.UnionAreaConvex(touching.Select(i =>
        {
            var p = SoapDishPolygons.ClipConvex(Feet[i].Polygon, CavityOutline);
            return Drain && p.Length > 0 ? SoapDishPolygons.ClipHalf(p, 0, 1, vz) : p;
        }).ToList());
        if (key is not null)
            lock (_capacityGate)
                _feetWetCache[key] = area;

        return area;
    }

    /// <summary>
    /// NaN marks an area not yet computed; each is filled on first use and never reset.
    /// </summary>
    private double _openingArea = double.NaN, _lipArea = double.NaN, _cavityArea = double.NaN;

    /// <summary>
    /// Returns the water cross-section at height z; bare leaves out the solids (ribs, feet, plate)
    /// that would otherwise be subtracted. The result is never negative.
    /// </summary>
    public double AreaAt(double z, bool bare = false)
    {
        double WetCut(CadVector2[] outline, double whole)
        {
            if (!Drain)
                return whole;

            // Same inversion of FloorAt as in FeetWetArea, cutting the outline where the floor
            // meets z.
            var vz = -Slope.Length / 2 + (z - Tb) / Slope.Tan;

            return Math.Abs(SoapDishPolygons.Area(SoapDishPolygons.ClipHalf(outline, 0, 1, vz)));
        }

        // At or below the floor there is no water; the small tolerance keeps z equal to Tb at
        // zero.
        if (z <= Tb + 1e-12)
            return 0;

        if (double.IsNaN(_cavityArea)) _cavityArea = Math.Abs(SoapDishPolygons.Area(CavityOutline));
        if (!Two)
        {
            var wet = WetCut(CavityOutline, _cavityArea);
            if (!bare && Style == "S01")
            {
                // Ribs run from RibV0 to Ihd, and only the length already reached by water is
                // subtracted. With Ihd 40, RibV0 10 and reach 25, above is 15, so three ribs 2
                // wide remove 90.
                var reach = -Ihd + (z - Tb) / Slope.Tan;
                var above = Math.Max(0, Math.Min(reach, Ihd) - RibV0);
                wet -= Ribs.Count * RibWidth * above;
            }
            return Math.Max(0, wet);
        }

        // Below the support level Zs a two-piece dish holds water in the cavity around its feet.
        if (z <= Zs)
        {
            var wet = WetCut(CavityOutline, _cavityArea);
            if (!bare) wet -= FeetWetArea(z);
            return Math.Max(0, wet);
        }

        // Above Zs the opening of the soap boundary sets the area, replaced by the lip opening
        // within 1.6 of the top height H.
        if (double.IsNaN(_openingArea)) _openingArea = Math.Abs(SoapDishPolygons.Area(SoapBoundary));
        var area = _openingArea;
        if (LipOpening is { } o && z > H - 1.6)
        {
            if (double.IsNaN(_lipArea))
                _lipArea = Math.Abs(SoapDishPolygons.Area(SoapDishPolygons.RoundedRectangle(o.Hp, o.Lp, o.Rp, 0, 0)));

            area = _lipArea;
        }

        // The plate's solid area counts only up to ZTop.
        if (!bare && z <= ZTop)
            area -= PlateSolidArea;
        
        return Math.Max(0, area);
    }

    /// <summary>
    /// Integrates AreaAt from Tb up to h with the midpoint rule in slices no thicker than 0.02. For
    /// h = Tb + 0.05, n is ceil(2.5) = 3, s is about 0.0167 and samples fall at Tb + 0.0083, 0.025
    /// and 0.0417.
    /// </summary>
    public double Volume(double h, bool bare = false)
    {
        double lo = Tb, total = 0;
        // Written as a negation so a NaN h also returns 0.
        if (!(h > lo)) return 0;
        var n = Math.Max(1, (int)Math.Ceiling((h - lo) / 0.02));
        var s = (h - lo) / n;
        for (var i = 0; i < n; i++) total += AreaAt(lo + ((i + 0.5) * s), bare) * s;
        return total;
    }

    /// <summary>
    /// Maps progress on a 0 to 100 scale to positions in four clamped phases: the soap rises over 0
    /// to 12, moves aside in -X over 12 to 20, the support rises over 20 to 70 and moves aside in
    /// +X over 70 to 100. At 45 the support is half risen and the stage is 1.
    /// </summary>
    public SoapDishCleanPose CleanPose(double progress)
    {
        double Ramp(double from, double to) => Math.Max(0, Math.Min(1, (progress - from) / (to - from)));

        var lift = Lift ?? new SoapDishLift(0, 0, 40, 20, 100);
        var soapZ = lift.SoapRise * Ramp(0, 12);
        var soapX = -lift.Aside * Ramp(12, 20);
        var supportZ = lift.SupportRise * Ramp(20, 70);
        var supportX = lift.Aside * Ramp(70, 100);
        var stage = progress < 20 ? 0 : progress < 70 ? 1 : 2;

        return new SoapDishCleanPose(stage, new CadVector3(soapX, 0, soapZ), new CadVector3(supportX, 0, supportZ));
    }

    /// <summary>
    /// Scores each candidate orientation with OverhangEstimate and keeps the lowest overhang,
    /// listing the rest as alternatives. The lock covers only lookup and store, so the scoring
    /// itself runs outside it.
    /// </summary>
    public SoapDishPose MemberPose(string role)
    {
        lock (_poses)
            if (_poses.TryGetValue(role, out var cached))
                return cached;

        var scored = SoapDishTemplateDefinition.PoseCandidates(role)
            .Select(id => { var (h, lines) = OverhangEstimate(role, PoseDown(id)); return (Id: id, Height: h, Lines: lines); })
            .ToList();

        // An empty candidate list makes this index throw; on ties the strict comparison keeps the
        // earlier candidate.
        var best = scored[0];
        for (var i = 1; i < scored.Count; i++)
            if (scored[i].Height < best.Height) best = scored[i];

        var candidates = new List<(string Id, double Height)>();
        candidates.AddRange(scored.Where(c => c.Id != best.Id).Select(c => (c.Id, c.Height)));

        var pose = new SoapDishPose(best.Id, best.Height, best.Lines, candidates);
        lock (_poses) _poses[role] = pose;

        return pose;
    }

    internal CadVector2[] SoapOutline { get; set; } = Array.Empty<CadVector2>();
    private readonly Dictionary<string, SoapDishPose> _poses = new(StringComparer.Ordinal);

    /// <summary>
    /// Only "top-down" points down along +Z; every other id uses -Z.
    /// </summary>
    public static CadVector3 PoseDown(string id) => id == "top-down" ? new(0, 0, 1) : new(0, 0, -1);

    /// <summary>
    /// Estimates the downward-facing area that is neither on the build surface nor resting on
    /// another piece, and the names of the parts that have it. Despite its name, Height holds this
    /// area.
    /// </summary>
    public (double Height, IReadOnlyList<string> Lines) OverhangEstimate(string role, CadVector3 down)
    {
        var solids = MemberParts(role).SelectMany(q => q.Pieces.Select(s => (s, q.Name))).ToList();
        double Dt(CadVector3 by) => by.X * down.X + by.Y * down.Y + by.Z * down.Z;

        // ztop is the farthest extent along down, the level that lies on the build surface.
        var ztop = double.NegativeInfinity;
        foreach (var (sol, _) in solids)
            foreach (var v in sol.Vertices) ztop = Math.Max(ztop, Dt(v));

        // cos 45°: only faces whose outward normal is within 45° of down count as overhang.
        var cosMax = Math.Sqrt(0.5);
        double area = 0;
        var lines = new List<string>();
        foreach (var (sol, name) in solids)
        {
            var cvx = sol.Vertices;
            var cx = cvx.Average(q => q.X);
            var cy = cvx.Average(q => q.Y);
            var cz = cvx.Average(q => q.Z);
            foreach (var face in sol.Faces())
            {
                var n = SoapDishSolid.Newell(face);
                if (n is null) continue;
                var nrm = n.Value;
                // Newell's direction is flipped when it points toward the vertex average, making
                // it face outward from the piece.
                if ((face[0].X - cx) * nrm.X + (face[0].Y - cy) * nrm.Y + (face[0].Z - cz) * nrm.Z < 0)
                    nrm = new CadVector3(-nrm.X, -nrm.Y, -nrm.Z);

                if (Dt(nrm) <= cosMax + 1e-9) continue;

                // Splits each face into a fan of triangles from its first vertex.
                for (var t = 1; t < face.Length - 1; t++)
                {
                    var a = face[0]; var b = face[t]; var c = face[t + 1];
                    var ex = b.X - a.X; var ey = b.Y - a.Y; var ez = b.Z - a.Z;
                    var fx = c.X - a.X; var fy = c.Y - a.Y; var fz = c.Z - a.Z;
                    var cx2 = ey * fz - ez * fy; var cy2 = ez * fx - ex * fz; var cz2 = ex * fy - ey * fx;
                    var areaSub = Math.Sqrt(cx2 * cx2 + cy2 * cy2 + cz2 * cz2) / 2;
                    if (areaSub < 1e-6) continue;

                    var n2 = 0;
                    var bl = 0;
                    // Samples 10 interior points per triangle on a grid of quarter steps offset by
                    // a third.
                    const int sn = 4, sp = sn - 1;
                    for (var i = 0; i <= sp; i++)
                        for (var j = 0; j <= sp - i; j++, n2++)
                        {
                            var uu = (i + (1.0 / 3)) / sn;
                            var vv = (j + (1.0 / 3)) / sn;
                            var q = new CadVector3(a.X + (ex * uu) + (fx * vv), a.Y + (ey * uu) + (fy * vv), a.Z + (ez * uu) + (fz * vv));
                            // Points within 0.05 of the build surface are treated as supported.
                            if (Dt(q) >= ztop - 0.05) continue;

                            var probe = new CadVector3(q.X + (down.X * 0.05), q.Y + (down.Y * 0.05), q.Z + (down.Z * 0.05));
                            // A probe 0.05 further along down landing inside another piece means
                            // that piece supports this point.
                            if (solids.Any(other => !ReferenceEquals(other.s, sol) && other.s.Contains(probe))) continue;
                            bl++;
                        }

                    if (bl <= 0) continue;
                    // Area scales by the unsupported share: a triangle of area 2 with 4 of 10
                    // samples unsupported adds 0.8.
                    area += areaSub * bl / n2;
                    lines.Add(name);
                }
            }
        }

        // A part with several overhanging triangles appears once.
        return (area, [.. lines.Distinct()]);
    }
}
