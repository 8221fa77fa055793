/*
 * Holds a solved sponge rack as measurements, outlines and check results that other code fills
 * through internal setters, and derives from them what callers read. TopAt and DrainAt give
 * heights along the depth axis from those values. The three pose methods turn a progress value,
 * sampled up to 100, into a phase number and offsets by clamped linear ramps. MemberPose ranks the
 * style's candidate down directions by OverhangEstimate, which measures downward-facing area
 * resting neither on the lowest level nor on another piece, and caches the winner per role, so
 * later changes to Parts do not alter a pose already computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>The solved, pose-free sponge-rack instance.</summary>
public sealed class SpongeRackModel
{
    public required string Style { get; init; }

    /// <summary>
    /// Recomputed on every read from the template definition for the current Style; nothing is
    /// stored here.
    /// </summary>
    public IReadOnlyList<string> Members => SpongeRackTemplateDefinition.Members(Style);
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<SpongeRackIssueContext> Contexts { get; } = [];
    public List<SpongeRackNote> Notes { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];
    /// <summary>
    /// Only Issues decide validity; entries in Dormant, Notes or Conflicts leave the model valid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Parts.Count > 0;
    public bool Drawable { get; internal set; }
    public double W { get; internal set; }
    public double D { get; internal set; }
    public double H { get; internal set; }
    public double R { get; internal set; }
    public double Tw { get; internal set; }
    public double Tf { get; internal set; }
    public double Hw { get; internal set; }
    public double Hd { get; internal set; }
    public double Collector { get; internal set; }
    public double Db { get; internal set; }
    public double YFront { get; internal set; }
    public double Yc { get; internal set; }
    public double Xn { get; internal set; }
    public double Yn { get; internal set; }
    public double Ri { get; internal set; }
    public int SlotCount { get; internal set; }
    public double SlotWidth { get; internal set; }
    public double BarWidth { get; internal set; }
    public double Pitch { get; internal set; }
    public double SlotField { get; internal set; }
    public double SlotAvailable { get; internal set; }
    public double SlotLength { get; internal set; }
    public IReadOnlyList<double> SlotCenters { get; internal set; } = [];
    public IReadOnlyList<CadVector2[]> Slots { get; internal set; } = [];
    public IReadOnlyList<(double lo, double hi)> Bars { get; internal set; } = [];
    public CadVector2[] Inner { get; internal set; } = [];
    /// <summary>
    /// Starts at positive infinity rather than zero, unlike most measurements here.
    /// </summary>
    public double SlotMargin { get; internal set; } = double.PositiveInfinity;
    public CadVector2[] Outline { get; internal set; } = [];
    public CadVector2[] MidOutline { get; internal set; } = [];
    public SpongeRackSlope Slope { get; internal set; } = new(0, 0, 0, 0);
    public double Tb { get; internal set; }
    public double YFi { get; internal set; }
    public double ZDrainHigh { get; internal set; }
    /// <summary>
    /// NaN until assigned; any ordered comparison with NaN is false, so a reader testing it against
    /// a limit sees neither pass nor fail.
    /// </summary>
    public double RailClearance { get; internal set; } = double.NaN;
    public double ZMin { get; internal set; } = double.PositiveInfinity;
    public double ZRailBottom { get; internal set; }
    public double ZSupport { get; internal set; }
    public double ZRail { get; internal set; }
    public double ZBackRail { get; internal set; }
    public SpongeRackWindow? Window { get; internal set; }
    public double WindowFrame { get; internal set; }
    public SpongeRackOutlet? Outlet { get; internal set; }
    public double ZSill { get; internal set; }
    public double SpoutLength { get; internal set; }
    public SpongeRackSpout? Spout { get; internal set; }
    public double RetentionDepth { get; internal set; }
    public double RetentionVolume { get; internal set; }
    public SpongeRackSite? Site { get; internal set; }
    public double Lip { get; internal set; }
    public double ZLip { get; internal set; }
    public double SpongeX { get; internal set; }
    public double SpongeY { get; internal set; }
    public double SpongeZ { get; internal set; }
    public double SpongeRadiusMaximum { get; internal set; }
    public double? SpongeRadius { get; internal set; }
    public bool SpongeUsed { get; internal set; }
    public bool SpongeOn { get; internal set; }
    public double EntryDepth { get; internal set; }
    public bool SpongeTall { get; internal set; }
    public double SpongeRestY { get; internal set; }
    public double? SpongeMargin { get; internal set; }
    public (double left, double right)? SpongeFree { get; internal set; }
    public SpongeRackSupport? Support { get; internal set; }
    public double? Lean { get; internal set; }
    public double? FootMargin { get; internal set; }
    public SpongeRackPathCheck? PathCheck { get; internal set; }
    /// <summary>
    /// 76 samples: every whole step from 0 to 50, then every second step from 52 to 100, so the
    /// first half of the path is sampled twice as densely.
    /// </summary>
    public static IReadOnlyList<double> PathProgresses { get; } = [.. Enumerable.Range(0, 51).Select(i => (double)i), .. Enumerable.Range(26, 25).Select(i => 2.0 * i)];
    /// <summary>
    /// 81 samples: even steps from 0 to 40, then every whole step from 41 to 100, the reverse of
    /// the path sampling.
    /// </summary>
    public static IReadOnlyList<double> HangProgresses { get; } = [.. Enumerable.Range(0, 21).Select(i => 2.0 * i), .. Enumerable.Range(41, 60).Select(i => (double)i)];
    public SpongeRackPathPlan Path { get; internal set; } = new(30, 0, -60);
    public double HookGap { get; internal set; } = double.NaN;
    public CadVector2[] PlateOutline { get; internal set; } = [];
    public IReadOnlyList<(SpongeRackSolid piece, string owner)> ScrewHeads { get; internal set; } = [];
    public List<string> MountWhy { get; } = [];
    public SpongeRackSolid? Sponge0 { get; internal set; }
    public SpongeRackEars? Ears { get; internal set; }
    public double EarRootLimit { get; internal set; }
    public SpongeRackEdge? Edge { get; internal set; }
    public SpongeRackHangPlan? Hang { get; internal set; }
    public SpongeRackHangCheck? HangCheck { get; internal set; }
    public double PlateThickness { get; internal set; }
    public SpongeRackHoles? Holes { get; internal set; }
    public SpongeRackDrip? Drip { get; internal set; }
    public SpongeRackEnvelope? Envelope { get; internal set; }
    public List<SpongeRackPart> Parts { get; } = [];
    public List<SpongeRackConflict> Conflicts { get; } = [];
    public bool Default90 { get; internal set; }
    public SpongeRackStatus Status { get; internal set; }
    public double[] EnvelopeSize { get; internal set; } = [];

    public IEnumerable<SpongeRackPart> MemberParts(string role) => Parts;

    /// <summary>
    /// For S01, any y at or in front of -Hd (within 1e-9) gets the flat ZRailBottom; every other y
    /// interpolates linearly from ZRail at y = -Hd to ZBackRail at y = -Hd + D. With Hd 10, D 100,
    /// ZRail 5, ZBackRail 15 and y 40, the result is 5 + 50/100 * 10 = 10.
    /// </summary>
    public double TopAt(double y) => Style == "S01" && y < -Hd + 1e-9 ? ZRailBottom : ZRail + (y + Hd) / D * (ZBackRail - ZRail);

    /// <summary>
    /// A straight drain line through height Tb at y = YFi; with Tb 4, Slope.Tan 0.05 and y 20 above
    /// YFi it gives 5. Styles other than S01 always get 0.
    /// </summary>
    public double DrainAt(double y) => Style == "S01" ? Tb + (y - YFi) * Slope.Tan : 0;

    /// <summary>
    /// Cache of MemberPose results keyed by role with ordinal comparison; guarded by locking on the
    /// dictionary itself.
    /// </summary>
    private readonly Dictionary<string, SpongeRackPose> _poses = new(StringComparer.Ordinal);
    public SpongeRackPathPose PathPose(double progress)
    {
        // Clamped ramp: 0 before a, 1 after e, linear between, so each motion segment holds its
        // end value outside its window.
        double U(double a, double e) => Math.Max(0, Math.Min(1, (progress - a) / (e - a)));
        var p = Path;
        // y moves from 0 to Entry over progress 0 to 10, stays there, then moves on to Out over 50
        // to 100; z rises from 0 to Rise over 10 to 50. At progress 30, y is Entry and z is half
        // of Rise.
        var y = p.Entry * U(0, 10) + (p.Out - p.Entry) * U(50, 100);
        var z = p.Rise * U(10, 50);
        // Phase 0 before 10, phase 1 from 10 through 50 inclusive, phase 2 after; the boundaries
        // match the ramp windows above.
        return new(progress < 10 ? 0 : progress <= 50 ? 1 : 2, new CadVector3(0, y, z));
    }

    public SpongeRackHangPose HangPose(double progress)
    {
        double U(double a, double e) => Math.Max(0, Math.Min(1, (progress - a) / (e - a)));
        // Without a solved Hang plan a fixed default plan is used, so the animation still runs.
        var h = Hang ?? new SpongeRackHangPlan(20, -20);
        // The start offset shrinks to 0 over progress 0 to 40, then the lift falls to 0 over 40 to
        // 100; at 70 the offset is 0 and the lift is half of Lift. The offset goes into the
        // vector's Y slot.
        var x = h.Start * (1 - U(0, 40));
        var lift = h.Lift * (1 - U(40, 100));
        return new(progress < 40 ? 0 : progress < 100 ? 1 : 2, new CadVector3(0, x, lift));
    }

    public static SpongeRackScrewPose ScrewPose(double progress)
    {
        double U(double a, double b) => Math.Max(0, Math.Min(1, (progress - a) / (b - a)));
        // Two fractions run over 0 to 45 and 50 to 95, leaving pauses around each; at progress 20
        // they are 20/45, about 0.44, and 0.
        return new(progress < 50 ? 0 : progress < 100 ? 1 : 2, U(0, 45), U(50, 95));
    }

    public IReadOnlyList<CadVector2> SpongeProbe(double cx, double cy)
    {
        var pts = new List<CadVector2>(36);
        var hx = SpongeX / 2;
        var hy = SpongeY / 2;
        // Nine evenly spaced points on each of the four edges of a SpongeX by SpongeY rectangle
        // centred on (cx, cy), 36 in all; each corner appears twice.
        for (var i = 0; i <= 8; i++)
        {
            var t = i / 8.0;
            pts.Add(new CadVector2(cx - hx + 2 * hx * t, cy - hy));
            pts.Add(new CadVector2(cx - hx + 2 * hx * t, cy + hy));
            pts.Add(new CadVector2(cx - hx, cy - hy + 2 * hy * t));
            pts.Add(new CadVector2(cx + hx, cy - hy + 2 * hy * t));
        }

        return pts;
    }

    public CadVector2[] SpongeSection()
    {
        // Empty unless the sponge is on and a radius was solved; the last argument is ZSupport +
        // SpongeZ/2, so a 30-high sponge on a support at 10 passes 25.
        return SpongeOn && SpongeRadius is { } radius ? SpongeRackPolygons.RoundedRectangle(SpongeX / 2, SpongeZ / 2, radius, 0, ZSupport + SpongeZ / 2) : [];
    }

    /// <summary>
    /// "top-down" and "back-down" map to +Z and +Y; every other id, including unknown ones, falls
    /// back to -Z.
    /// </summary>
    public static CadVector3 PoseDown(string id) => id switch { "top-down" => new(0, 0, 1), "back-down" => new(0, 1, 0), _ => new(0, 0, -1) };

    public (double mass, IReadOnlyList<string> contact) OverhangEstimate(string role, CadVector3 down)
    {
        // Every piece of every part, paired with its part name, acts as both a surface to test and
        // a possible support for the others.
        var srcs = Parts.SelectMany(q => q.Pieces.Select(s => (s, q.Name))).ToList();
        double Dt(CadVector3 by) => by.X * down.X + by.Y * down.Y + by.Z * down.Z;
        // The largest projection onto down is the lowest point in that orientation, used as the
        // level everything rests on; with no vertices it stays at negative infinity.
        var yMax = double.NegativeInfinity;
        foreach (var c in srcs)
        foreach (var p in c.s.Vertices)
            yMax = Math.Max(yMax, Dt(p));
        var cos45 = Math.Sqrt(0.5);
        var mass = 0.0;
        var contact = new List<string>();
        foreach (var (s, name) in srcs)
        {
            var vc = s.Vertices;
            var cx = vc.Average(q => q.X);
            var cy = vc.Average(q => q.Y);
            var cz = vc.Average(q => q.Z);
            foreach (var face in s.Faces())
            {
                var unit = SpongeRackSolid.Newell(face);
                if (unit is null) continue;
                var normalSeed = unit.Value;
                // The Newell normal is flipped when it points toward the piece's vertex average,
                // so it faces outward.
                if ((face[0].X - cx) * normalSeed.X + (face[0].Y - cy) * normalSeed.Y + (face[0].Z - cz) * normalSeed.Z < 0)
                    normalSeed = new(-normalSeed.X, -normalSeed.Y, -normalSeed.Z);
                var normal = normalSeed;
                // Only faces whose outward normal is within 45 degrees of down count as overhangs;
                // steeper walls and upward faces are skipped.
                if (Dt(normal) <= cos45 + 1e-9) continue;
                // Each face is fanned into triangles from its first vertex, and each triangle is
                // weighed separately.
                for (var k = 1; k < face.Length - 1; k++)
                {
                    var o = face[0];
                    var p = face[k];
                    var q = face[k + 1];
                    var vx = p.X - o.X;
                    var vy = p.Y - o.Y;
                    var vz = p.Z - o.Z;
                    var wx = q.X - o.X;
                    var wy = q.Y - o.Y;
                    var wz = q.Z - o.Z;
                    var crx = vy * wz - vz * wy;
                    var cry = vz * wx - vx * wz;
                    var crz = vx * wy - vy * wx;
                    var area = Math.Sqrt(crx * crx + cry * cry + crz * crz) / 2;
                    if (area < 1e-6) continue;
                    var probes = 0;
                    var sunk = 0;
                    // Ten interior sample points per triangle (4 + 3 + 2 + 1); u and v stay below
                    // 1 together, e.g. i 3 and j 0 give 0.83 and 0.08.
                    for (var i = 0; i < 4; i++)
                        for (var j = 0; j < 4 - i; j++)
                        {
                            var u = (i + 1 / 3.0) / 4;
                            var v = (j + 1 / 3.0) / 4;
                            var pt = new CadVector3(o.X + vx * u + wx * v, o.Y + vy * u + wy * v, o.Z + vz * u + wz * v);
                            probes++;
                            // A point within 0.05 of the lowest level rests on it; it counts
                            // toward probes but never as unsupported.
                            if (Dt(pt) >= yMax - 0.05) continue;
                            var probe = new CadVector3(pt.X + down.X * 0.05, pt.Y + down.Y * 0.05, pt.Z + down.Z * 0.05);
                            // A point is unsupported when a nudge of 0.05 along down lands inside
                            // no other piece.
                            if (!srcs.Any(q => !ReferenceEquals(q.s, s) && q.s.Contains(probe))) sunk++;
                        }

                    if (sunk <= 0) continue;
                    // Area is scaled by the unsupported share: a triangle of area 12 with 5 of 10
                    // points unsupported adds 6.
                    mass += area * sunk / probes;
                    contact.Add(name);
                }
            }
        }

        // Part names repeat once per triangle above, so they are deduplicated before returning.
        return (mass, contact.Distinct().ToList());
    }

    public SpongeRackPose MemberPose(string role)
    {
        // The lock covers only the lookup and the store; two threads asking for the same role may
        // both compute, and the later store wins.
        lock (_poses) if (_poses.TryGetValue(role, out var ready)) return ready;
        var any = SpongeRackTemplateDefinition.PoseCandidates(Style).Select(id => { var (mass, contact) = OverhangEstimate(role, PoseDown(id)); return (id, mass, contact); }).ToList();
        var best = any[0];
        // Strict comparison keeps the earliest candidate on equal mass, so candidate order breaks
        // ties; an empty candidate list throws at any[0].
        foreach (var c in any.Skip(1)) if (c.mass < best.mass) best = c;
        // The rejected candidates are kept with their masses so callers can compare them with the
        // chosen pose.
        var new_ = new SpongeRackPose(best.id, best.mass, best.contact, [.. any.Where(c => c.id != best.id).Select(c => (c.id, c.mass))]);
        lock (_poses) _poses[role] = new_;
        return new_;
    }
}
