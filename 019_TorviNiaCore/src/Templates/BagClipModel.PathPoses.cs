/*
 * Derives animation poses, print orientations and opening heights for a clip model whose many
 * dimension properties are filled in from outside this file, most of them starting as NaN.
 * PathPose turns a progress value from 0 to 100 into a track offset or a grip opening for the
 * model's Style, and it finds the phase index through PhaseOf and the Phases table. MemberPose
 * scores every candidate down direction of a member with OverhangEstimate, keeps the lowest, and
 * caches the result per role. Parts, TipX, Travel, DemoOpen, JawWidth and Clamp must be set before
 * these methods give finite results.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

public sealed partial class BagClipModel
{
    public required string Style { get; init; }
    /// <summary>
    /// True for every style except "S03".
    /// </summary>
    public bool Two => Style != "S03";
    public IReadOnlyList<string> Members => BagClipTemplateDefinition.Members(Style);
    /// <summary>
    /// Only Issues counts here; entries in Dormant do not make the model invalid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Parts.Count > 0;
    /// <summary>
    /// Each table covers 0..100 in ranges that touch end to end. Any style other than "S02" or
    /// "S03", "S01" included, uses the default table.
    /// </summary>
    public static IReadOnlyList<(int from, int to)> Phases(string style) => style switch
    {
        "S02" => [(0, 15), (15, 55), (55, 60), (60, 90), (90, 100)],
        "S03" => [(0, 20), (20, 50), (50, 60), (60, 75), (75, 90), (90, 100)],
        _ => [(0, 20), (20, 60), (60, 62), (62, 90), (90, 100)],
    };
    /// <summary>
    /// Each progress falls inside a phase of the same style; for example, the default "seat" at 61
    /// lies in the short (60, 62) phase.
    /// </summary>
    public static IReadOnlyList<(string role, int progress)> Actions(string style) => style switch
    {
        "S02" => [("install", 35), ("seat", 57), ("open", 75), ("remove", 96)],
        "S03" => [("install", 35), ("seat", 58), ("open", 68), ("remove", 95)],
        _ => [("install", 40), ("seat", 61), ("open", 76), ("remove", 96)],
    };
    /// <summary>
    /// The phases are scanned in order for the first one whose upper bound, plus 1e-9, reaches
    /// progress, so a boundary belongs to the earlier phase. With the default table, 20 gives index
    /// 0 and 20.5 gives index 1.
    /// </summary>
    public static int PhaseOf(string style, double progress)
    {
        var phases = Phases(style);
        for (var index = 0; index < phases.Count; index++)
            if (progress <= phases[index].to + 1e-9) return index;
        // Reached for progress above 100, and for NaN because every comparison fails; both give
        // the last phase.
        return phases.Count - 1;
    }
    /// Path-follower animation pose at the given progress, clamped to 0..100.
    public BagClipPathPose PathPose(double progress)
    {
        var p = Math.Max(0.0, Math.Min(100.0, progress));
        var phase = PhaseOf(Style, p);
        if (Style == "S01")
        {
            // The track starts at TipX + 2, ramps to 0 between 20 and 60, stays at 0 until 62, and
            // is back by 90. At p = 40 it sits at travel / 2. While TipX is NaN, every range
            // except the 0.0 hold gives NaN.
            var travel = TipX + 2.0;
            var trackX = p switch { < 20 => travel, <= 60 => travel * (1 - (p - 20) / 40.0), <= 62 => 0.0, <= 90 => travel * (p - 62) / 28.0, _ => travel };
            // The mode is "flat" only near the ends, below 10 or from 95 on; in between it is
            // "wrap".
            return new BagClipPathPose(p, phase, trackX, p < 10 || p >= 95 ? "flat" : "wrap", 0.0, 0.0);
        }
        if (Style == "S02")
        {
            var travel = Travel;
            // The same ramp shape uses the S02 breakpoints 15, 55, 60 and 90, which match its
            // phase table; p = 75 gives travel * 0.5.
            var trackX = p switch { < 15 => travel, <= 55 => travel * (1 - (p - 15) / 40.0), <= 60 => 0.0, <= 90 => travel * (p - 60) / 30.0, _ => travel };
            return new BagClipPathPose(p, phase, trackX, p < 5 || p >= 95 ? "off" : "flat", 0.0, 0.0);
        }
        // Every remaining style, "S03" and unknown styles included, keeps the track at 0 and
        // animates the grip gap and its vertical offset instead.
        var open = DemoOpen;
        // A missing clamp, or a clamp with a non-positive A, makes the demo gap 0, so the jaws
        // close fully between 50 and 60.
        var demo = Clamp is { A: > 0 } ? Clamp.A : 0.0;
        var openY = JawWidth + 4.0;
        // The gap opens over 0..20 and eases from DemoOpen to the clamp value over 50..60. It
        // reopens by 75 and shuts to 0 over 90..100. With open 10 and demo 4, p = 55 gives 10 + (4
        // − 10) · 0.5 = 7.
        var gripGap = p switch { <= 20 => open * p / 20, <= 50 => open, <= 60 => open + (demo - open) * (p - 50) / 10, <= 75 => demo + (open - demo) * (p - 60) / 15, <= 90 => open, _ => open * (1 - (p - 90) / 10) };
        // The grip moves from -openY up to 0 over 20..50, stays at 0 through 75, and drops back by
        // 90. At p = 35 it is at -openY / 2.
        var gripOffsetY = p switch { <= 20 => -openY, <= 50 => -openY * (1 - (p - 20) / 30), <= 75 => 0.0, <= 90 => -openY * (p - 75) / 15, _ => -openY };
        return new BagClipPathPose(p, phase, 0.0, "flat", gripGap, gripOffsetY);
    }
    /// <summary>
    /// 101 integer steps, from 0 to 100 inclusive.
    /// </summary>
    public static IReadOnlyList<int> PathProgresses { get; } = [.. Enumerable.Range(0, 101)];
    /// Pose shown in use: a follower style at its seated progress; otherwise the grip closed on the clamp when the bag is used.
    public BagClipPathPose UsePose() => Style switch
    {
        "S01" => PathPose(60.0),
        "S02" => PathPose(57.0),
        _ => new BagClipPathPose(57.0, PhaseOf("S03", 57.0), 0.0, "flat", Bag.Use ? Clamp?.A ?? 0.0 : 0.0, 0.0),
    };
    // Overhang: area of faces facing `down` more steeply than 45° that lie off the bed and are not supported by another piece.
    public (double area, IReadOnlyList<string> tags) OverhangEstimate(string role, CadVector3 down)
    {
        // Flattens the pieces of every part with this role and keeps each part's tag next to its
        // pieces.
        var items = Parts.Where(p => p.Role == role)
            .SelectMany(q => q.Pieces.Select(s => (piece: s, tag: q.Tag))).ToList();
        // The largest vertex projection onto down marks the bed level. With no pieces it stays at
        // negative infinity, nothing is sampled, and the result is (0, empty).
        var zMax = double.NegativeInfinity;
        foreach (var (piece, _) in items)
            foreach (var v in piece.Vertices)
                zMax = Math.Max(zMax, v.X * down.X + v.Y * down.Y + v.Z * down.Z);
        // sqrt(0.5) is cos 45°, so a face counts only when its normal's component along down
        // exceeds it.
        var critical = Math.Sqrt(0.5);
        var area = 0.0;
        var tags = new List<string>();
        foreach (var (piece, tag) in items)
        {
            var vs = piece.Vertices;
            // The vertex average gives the reference point used to orient each face normal.
            var center = new CadVector3(vs.Average(v => v.X), vs.Average(v => v.Y), vs.Average(v => v.Z));
            foreach (var loop in piece.Faces())
            {
                static CadVector3 Sub(CadVector3 a, CadVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

                var normal = BagClipSolid.Newell(loop);
                // Faces for which Newell yields no normal are skipped.
                if (normal is not { } n) continue;
                // A normal that points back toward the vertex average is flipped, so it points
                // away from the piece's centre.
                if (Sub(loop[0], center).X * n.X + Sub(loop[0], center).Y * n.Y
                    + Sub(loop[0], center).Z * n.Z < 0) n = new CadVector3(-n.X, -n.Y, -n.Z);
                if ((n.X * down.X + n.Y * down.Y + n.Z * down.Z) <= critical + 1e-9) continue;
                // Fans triangles from loop[0]; a loop of n vertices gives n − 2 triangles.
                for (var tri = 1; tri < loop.Length - 1; tri++)
                {
                    var p0 = loop[0]; var p1 = loop[tri]; var p2 = loop[tri + 1];
                    var ux = p1.X - p0.X; var uy = p1.Y - p0.Y; var uz = p1.Z - p0.Z;
                    var vx = p2.X - p0.X; var vy = p2.Y - p0.Y; var vz = p2.Z - p0.Z;
                    var cx = uy * vz - uz * vy; var cy = uz * vx - ux * vz; var cz = ux * vy - uy * vx;
                    // Half the cross-product magnitude; perpendicular legs of 2 and 3 give an area
                    // of 3.
                    var triArea = Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
                    if (triArea < 1e-6) continue;
                    // Ten interior sample points per triangle.
                    var hits = 0; var total = 0;
                    // Since i + j ≤ 3, this yields 4 + 3 + 2 + 1 = 10 points. The largest u + v is
                    // (3 + 2/3) / 4 ≈ 0.92, so every point lies strictly inside the triangle.
                    for (var i = 0; i < 4; i++)
                        for (var j = 0; j + i <= 3; j++)
                        {
                            const double offset = 1.0 / 3.0;
                            var u = (i + offset) / 4; var v = (j + offset) / 4;
                            var point = new CadVector3(p0.X + ux * u + vx * v,
                                                       p0.Y + uy * u + vy * v,
                                                       p0.Z + uz * u + vz * v);
                            total++;
                            // Points within 0.05 of the bed level rest on the bed: they count
                            // toward total but never as hits.
                            if (point.X * down.X + point.Y * down.Y + point.Z * down.Z >= zMax - 0.05) continue;
                            // The probe sits 0.05 further along down. A point is unsupported when
                            // no other piece of the same role contains that probe.
                            var probe = new CadVector3(point.X + down.X * 0.05, point.Y + down.Y * 0.05, point.Z + down.Z * 0.05);
                            if (!items.Any(q => q.piece != piece && q.piece.Contains(probe))) hits++;
                        }
                    // Area is weighted by the unsupported fraction, so 4 hits of 10 on a triangle
                    // of area 3 add 1.2. Tags repeat per triangle and are deduplicated on return.
                    if (hits > 0) { area += triArea * hits / total; tags.Add(tag); }
                }
            }
        }
        return (area, tags.Distinct().ToList());
    }
    // The printed pose is chosen once per member and cached.
    readonly Dictionary<string, BagClipPose> _poses = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the lookup and the store take the lock; scoring runs outside it. Concurrent first calls
    /// for one role can each compute a pose, and the later store replaces the earlier one.
    /// </summary>
    public BagClipPose MemberPose(string role)
    {
        lock (_poses) if (_poses.TryGetValue(role, out var known)) return known;
        var scored = BagClipTemplateDefinition.PoseCandidates(role)
            .Select(id => { var (area, tags) = OverhangEstimate(role, BagClipTemplateDefinition.PoseDown(role, id)); return (id, area, tags); }).ToList();
        // At least one candidate is required, or indexing the empty list throws. Strict less-than
        // keeps the earliest on ties, so areas [5, 3, 3] choose the second.
        var best = scored[0];
        foreach (var candidate in scored.Skip(1)) if (candidate.area < best.area) best = candidate;
        // Every other candidate id is kept with its area, for comparison.
        var pose = new BagClipPose(best.id, best.area, best.tags,
            scored.Where(c => c.id != best.id).Select(c => (c.id, c.area)).ToList());
        lock (_poses) _poses[role] = pose;
        return pose;
    }
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<BagClipIssueContext> Contexts { get; } = [];
    public List<BagClipNote> Notes { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];
    public BagClipBag Bag { get; internal set; } = BagClipBag.Off;
    public bool Drawable { get; internal set; }
    public BagClipLength Length { get; internal set; }
    /// <summary>
    /// Both ends are NaN until set, so Leff is NaN until then as well.
    /// </summary>
    public (double min, double max) Segment { get; internal set; } = (double.NaN, double.NaN);
    public double Leff => Segment.max - Segment.min;
    public double HneedValue { get; internal set; } = double.NaN;
    public double ClampDepth { get; internal set; } = double.NaN;
    public (double x0, double x1)? BagSpan { get; internal set; }
    public (double exit, double neutral, double rear, double tongue)? Cover { get; internal set; }
    public (double exit, double neutral, double rear)? Hfree { get; internal set; }
    public List<BagClipPart> Parts { get; } = [];
    public List<BagClipConflict> Conflicts { get; } = [];
    public List<string> FinalKeys { get; } = [];
    public List<BagClipCross> Cross { get; } = [];
    public BagClipPath Path { get; internal set; }
    public BagClipSpace Space { get; internal set; }
    public double[] EnvelopeSize { get; internal set; } = [];
    public Dictionary<string, BagClipEnvelope> MemberEnvelopes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, double[]> MemberSizes { get; } = new(StringComparer.Ordinal);
    public BagClipEnvelope Envelope { get; internal set; }
    public BagClipStatus Status { get; internal set; }
    public BagClipEvidence Evidence { get; internal set; }
    public BagClipRadiusTable Radii { get; internal set; }
    /// <summary>
    /// Dimensions start as NaN, so any formula that reads one before it is set, such as GFree or
    /// PathPose, gives NaN rather than a plausible number.
    /// </summary>
    public double D { get; internal set; } = double.NaN;
    public double Ds { get; internal set; } = double.NaN;
    public double SleeveLength { get; internal set; } = double.NaN;
    public double RodEnd { get; internal set; } = double.NaN;
    public double TipX { get; internal set; } = double.NaN;
    public double Ri { get; internal set; } = double.NaN;
    public double Ro { get; internal set; } = double.NaN;
    public double Slit { get; internal set; } = double.NaN;
    public double FlareLength { get; internal set; } = double.NaN;
    public double Flare { get; internal set; } = double.NaN;
    public double SleeveWall { get; internal set; } = double.NaN;
    public double ShoulderDiameter { get; internal set; } = double.NaN;
    public double ShoulderLength { get; internal set; } = double.NaN;
    public double BandWidth { get; internal set; } = double.NaN;
    public double BaseThickness { get; internal set; } = double.NaN;
    public double CurbWidth { get; internal set; } = double.NaN;
    public double CurbHeight { get; internal set; } = double.NaN;
    public double TongueY { get; internal set; } = double.NaN;
    public double BackY { get; internal set; } = double.NaN;
    public double ArmBottom { get; internal set; } = double.NaN;
    public double ArmTop { get; internal set; } = double.NaN;
    public double LipBottom { get; internal set; } = double.NaN;
    public double LipTop { get; internal set; } = double.NaN;
    public double GuideHalf { get; internal set; } = double.NaN;
    public double Guide { get; internal set; } = double.NaN;
    public double ClampGap { get; internal set; } = double.NaN;
    public bool Default90 { get; internal set; }
    public double SliderLength { get; internal set; } = double.NaN;
    public double BaseLength { get; internal set; } = double.NaN;
    public double SliderStart { get; internal set; } = double.NaN;
    public double Lead { get; internal set; } = double.NaN;
    public double RibY { get; internal set; } = double.NaN;
    public double RibWidth { get; internal set; } = double.NaN;
    /// <summary>
    /// Unlike its neighbours, Bump defaults to 0 rather than NaN.
    /// </summary>
    public double Bump { get; internal set; }
    public double BumpAt { get; internal set; } = double.NaN;
    public double RibHeight { get; internal set; } = double.NaN;
    public double Travel { get; internal set; } = double.NaN;
    public double JawWidth { get; internal set; } = double.NaN;
    public double G0 { get; internal set; } = double.NaN;
    public double Toe { get; internal set; } = double.NaN;
    public double ArmThickness { get; internal set; } = double.NaN;
    public double LoopWall { get; internal set; } = double.NaN;
    public double GripLength { get; internal set; } = double.NaN;
    public double GripFlare { get; internal set; } = double.NaN;
    public double DemoOpen { get; internal set; } = double.NaN;
    public double LoopOuter { get; internal set; } = double.NaN;
    public double LoopInner { get; internal set; } = double.NaN;
    public double RootRadius { get; internal set; } = double.NaN;
    public double RootHalf { get; internal set; } = double.NaN;
    public double LoopCenter { get; internal set; } = double.NaN;
    public double JawStart { get; internal set; } = double.NaN;
    public double JawEnd { get; internal set; } = double.NaN;
    public double BodyLength { get; internal set; } = double.NaN;
    public BagClipWrap Wrap { get; internal set; }
    public bool ZipInWrap { get; internal set; }
    public BagClipDelta Delta { get; internal set; }
    public BagClipOpen Open { get; internal set; }
    public BagClipClamp Clamp { get; internal set; }
    /// Free opening height below the loop: toe near the back, parallel at the jaws.
    public double GFree(double x) =>
        G0 + Toe * Math.Max(0, Math.Min(1, (JawEnd - x) / (JawEnd - JawStart)));
    /// <summary>
    /// The opening term is 0 at LoopCenter and equals a at JawEnd, growing linearly in x, and it
    /// continues past JawEnd.
    /// </summary>
    public double GAt(double x, double a) => GFree(x) + a * (x - LoopCenter) / (JawEnd - LoopCenter);
    /// <summary>
    /// Twice the half gap plus arm and grip flare, plus the opening term of GAt taken at BodyLength
    /// rather than at JawEnd.
    /// </summary>
    public double OpenHeight(double a) =>
        2 * (G0 / 2 + ArmThickness + GripFlare) + a * (BodyLength - LoopCenter) / (JawEnd - LoopCenter);
    public CadVector2[] Profile { get; internal set; } = [];
    public IEnumerable<BagClipPart> MemberParts(string role) => Parts.Where(p => p.Role == role);
    /// <summary>
    /// Only the slider with a finite SliderStart is shifted along x; every other case returns the
    /// origin.
    /// </summary>
    public CadVector3 LocalOrigin(string role) => role == "slider" && double.IsFinite(SliderStart)
        ? new CadVector3(SliderStart, 0, 0) : CadVector3.Zero;
    /// Amount that places the envelope's xy centre on the origin with its floor on z=0; zero for a model without a finite envelope.
    public CadVector3 PlacementShift {
        get {
            var e = Envelope;
            // Summing the five bounds catches any NaN or infinity in one test; Z1 is not part of
            // the check. X0 = −10 and X1 = 30 give an x shift of −10.
            if (e is null || !double.IsFinite(e.X0 + e.X1 + e.Y0 + e.Y1 + e.Z0)) return CadVector3.Zero;
            return new CadVector3(-(e.X0 + e.X1) / 2, -(e.Y0 + e.Y1) / 2, -e.Z0);
        }
    }
}
