/*
 * Holds the computed state of a rack template (style, dimensions, slots, layout, parts and
 * diagnostics), which other code fills through the internal setters. From that state it derives
 * two animations: one for lifting and sliding an item out of a slot, and one for raising and
 * moving the tray aside. It also scores candidate down directions by the area of downward-facing,
 * unsupported faces. MemberPose runs OverhangEstimate once for each candidate pose from the
 * template definition and caches the lowest-scoring result per role under a lock.
 */
using TorviNia.Core.Models;
using System.Globalization;

namespace TorviNia.Core.Templates;

public sealed class ToothbrushRackModel
{
    /// <summary>
    /// Per-role pose cache. Only MemberPose writes it and nothing here clears it, so a pose
    /// computed before Parts or Form change keeps being returned.
    /// </summary>
    private readonly Dictionary<string, ToothbrushRackPose> _poses = new(StringComparer.Ordinal);
    public required string Style { get; init; }
    /// <summary>
    /// Exact ordinal match against "S03"; RackRole and everything keyed on the "rack" role depend
    /// on it.
    /// </summary>
    public bool Two => Style == "S03";
    public IReadOnlyList<string> Members => ToothbrushRackTemplateDefinition.Members(Style);
    /// <summary>
    /// LocalZ gives a tray offset only to the "rack" role, so that role appears only for the
    /// two-piece style.
    /// </summary>
    public string RackRole => Two ? "rack" : "body";
    public string Form { get; internal set; } = "holes";
    public string Per { get; internal set; } = "same";
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<ToothbrushRackIssueContext> Contexts { get; } = [];
    public List<ToothbrushRackNote> Notes { get; } = [];
    public List<TemplateValidationIssue> Dormant { get; } = [];
    public IReadOnlyList<string> Ids { get; internal set; } = Array.Empty<string>();
    public IReadOnlyList<string> Order { get; internal set; } = ToothbrushRackTemplateDefinition.SlotIds;
    public Dictionary<string, ToothbrushRackSlot> Slots { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Only Issues counts here; entries in Dormant do not make the model invalid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Parts.Count > 0;
    public bool Drawable { get; internal set; }
    public ToothbrushRackLevels? Levels { get; internal set; }
    public ToothbrushRackLayout? Layout { get; internal set; }
    public double W { get; internal set; }
    public double D { get; internal set; }
    public double Hw { get; internal set; }
    public double Hd { get; internal set; }
    public double H { get; internal set; }
    public double R { get; internal set; }
    public double Tw { get; internal set; }
    public double Tb { get; internal set; }
    public double RingHeight { get; internal set; }
    public double RingWall { get; internal set; }
    public double Bar { get; internal set; }
    public double ZRest { get; internal set; }
    public double ZBase { get; internal set; }
    public double TopZ { get; internal set; }
    /// <summary>
    /// NaN means unset; PullPlan checks double.IsFinite before using it and otherwise falls back to
    /// ZRest.
    /// </summary>
    public double LipTop { get; internal set; } = double.NaN;
    public double CleanOpen { get; internal set; } = double.NaN;
    public double? EnvironmentTop { get; internal set; }
    public CadVector2[] Outline { get; internal set; } = Array.Empty<CadVector2>();
    public ToothbrushRackTray? Tray { get; internal set; }
    public (string Side, bool? Two, double Rise, double Drop)? Drip { get; internal set; }
    public List<(string A, string B, double Center, double Width, bool Inner)> Webs { get; } = [];
    public Dictionary<string, ToothbrushRackPass> Pass { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, ToothbrushRackLean> Lean { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, ToothbrushRackHeadState> Heads { get; } = new(StringComparer.Ordinal);
    public List<ToothbrushRackPair> Pairs { get; } = [];
    public Dictionary<string, ToothbrushRackPull> Pull { get; } = new(StringComparer.Ordinal);
    public double PullNeedTop { get; internal set; } = double.NaN;
    public List<ToothbrushRackOpening> Openings { get; } = [];
    public List<ToothbrushRackDrainSlot> DrainSlots { get; } = [];
    public List<ToothbrushRackPart> Parts { get; } = [];
    public List<ToothbrushRackConflict> Conflicts { get; } = [];
    public double[] EnvelopeSize { get; internal set; } = Array.Empty<double>();
    public ToothbrushRackEnvelope? Envelope { get; internal set; }
    public Dictionary<string, ToothbrushRackEnvelope> MemberEnvelopes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, double[]> MemberSizes { get; } = new(StringComparer.Ordinal);
    public bool Default90 { get; internal set; }
    public double? BrushTop { get; internal set; }
    public ToothbrushRackStatus? Status { get; internal set; }

    public IEnumerable<ToothbrushRackPart> MemberParts(string role) => Parts.Where(p => p.Role == role);

    public ToothbrushRackPoint? PointOf(string id) => Layout?.Points.FirstOrDefault(p => p.Id == id);

    public string LabelOf(string id)
    {
        // The index in Order becomes a 1-based label, so the third id gives "T3". An id that is
        // not in Order is returned unchanged.
        int index = Order.ToList().IndexOf(id);
        return index >= 0 ? "T" + (index + 1).ToString(CultureInfo.InvariantCulture) : id;
    }

    /// <summary>
    /// Only the "rack" role sits on the tray skirt height; with no tray, or for any other role, the
    /// offset is 0.
    /// </summary>
    public double LocalZ(string role) => role == "rack" ? (Tray?.ZSkirt ?? 0.0) : 0.0;

    /// <summary>
    /// The 101 integer steps 0..100 match the range that PullPose and CleanPose clamp progress to.
    /// </summary>
    public static IReadOnlyList<double> PullProgresses { get; } = Enumerable.Range(0, 101).Select(i => (double)i).ToList();

    public ToothbrushRackPullPlan PullPlan(string id, double? rise = null)
    {
        ToothbrushRackPoint? cell = PointOf(id);
        // When the point, the slot or Levels is missing, a zero plan with Direction -1 is
        // returned, so poses built from it stay at the origin.
        if (cell is null || !Slots.TryGetValue(id, out ToothbrushRackSlot? slot) || Levels is null)
        {
            return new ToothbrushRackPullPlan(0, 0, -1, 0, 0);
        }

        // The height to clear is the guide top for the "holes" form; otherwise it is the lip top
        // when set, else the rest height.
        double target = Form == "holes" ? Levels.ZGuideTop : (double.IsFinite(LipTop) ? LipTop : ZRest);
        // Clears the target by 5 above the rest height; a target of 40 with ZRest 20 gives 25.
        double planLift = target + 5 - ZRest;
        Pull.TryGetValue(id, out ToothbrushRackPull? pull);
        // Precedence is the explicit argument, then a finite stored rise, then planLift.
        double r = rise ?? (pull is not null && double.IsFinite(pull.Rise) ? pull.Rise : planLift);
        // Back-row cells leave toward +Y and all others toward -Y.
        int direction = cell.Row == "back" ? 1 : -1;
        // Half-width comes from the stored exit half if finite, else half the slot diameter, else
        // 5.
        double half = pull is not null && double.IsFinite(pull.ExitHalf) ? pull.ExitHalf : (double.IsFinite(slot.Need.Diameter) ? slot.Need.Diameter : 10) / 2;
        // Distance from the cell to the edge at -Hd or +Hd in the travel direction, plus the
        // half-width and 12. A front cell at Y=-10 with Hd=30 and half 5 gives 20+5+12=37.
        double away = (direction < 0 ? cell.Y + Hd : Hd - cell.Y) + half + 12;
        // Base carries planLift, so Raised reports a rise above the planned one.
        return new ToothbrushRackPullPlan(r, planLift, direction, away, target);
    }

    public ToothbrushRackPullPose PullPose(string id, double progress, double? rise = null)
    {
        ToothbrushRackPullPlan plan = PullPlan(id, rise);
        // Progress is clamped to 0..100, so values outside that range hold the end poses.
        double p = Math.Max(0, Math.Min(100, progress));
        double up;
        double outward;
        // The first 60% only lifts and the last 40% only slides out. With Rise 25, p=30 gives up
        // 12.5; p=80 gives the full rise and half of Away outward.
        if (p <= 60)
        {
            up = plan.Rise * p / 60;
            outward = 0;
        }
        else
        {
            up = plan.Rise;
            outward = plan.Direction * plan.Away * (p - 60) / 40;
        }

        return new ToothbrushRackPullPose(p <= 60 ? 0 : 1, new CadVector3(0, outward, up));
    }

    public ToothbrushRackCleanPose CleanPose(double progress)
    {
        double p = Math.Max(0, Math.Min(100, progress));
        // A positive stored rise wins; otherwise Sd+5 is used, which is 9 with no tray.
        double lift = Tray is { LiftRise: > 0 } ? Tray.LiftRise : (Tray?.Sd ?? 4.0) + 5;
        // The default side travel is 2*OutHd+16, which is 76 with no tray.
        double aside = Tray is { LiftAside: > 0 } ? Tray.LiftAside : 2 * (Tray?.OutHd ?? 30.0) + 16;
        // Fraction of the first stage (0..40) done, reported later as a percent.
        double p1 = Math.Min(1, p / 40);
        CadVector3 place = CadVector3.Zero;
        CadVector3 extract = CadVector3.Zero;
        if (p > 40)
        {
            double k = Math.Min(1, (p - 40) / 18);
            // From 40 to 58 the lift ramps up to full. From 58 to 75 the tray also moves along X
            // by 2*Hw+24; with Hw=50 and p=66.5 that is 124*0.5=62.
            place = new CadVector3(p > 58 ? (2 * Hw + 24) * Math.Min(1, (p - 58) / 17) : 0, 0, lift * k);
        }

        if (p > 75)
        {
            // After 75 the extract offset slides to -aside in Y, reaching it at 100.
            extract = new CadVector3(0, -aside * Math.Min(1, (p - 75) / 25), 0);
        }

        // Stage index 0..3 with boundaries at 40, 58 and 75, matching the motion ranges above.
        return new ToothbrushRackCleanPose(p <= 40 ? 0 : p <= 58 ? 1 : p <= 75 ? 2 : 3, p1 * 100, place, extract);
    }

    /// <summary>
    /// Unknown ids fall back to the -Z direction.
    /// </summary>
    public static CadVector3 PoseDown(string id) => id switch
    {
        "front-down" => new CadVector3(0, -1, 0),
        "top-down" => new CadVector3(0, 0, 1),
        "side-down" => new CadVector3(1, 0, 0),
        _ => new CadVector3(0, 0, -1)
    };

    public (double Estimate, IReadOnlyList<string> Members) OverhangEstimate(string role, CadVector3 down)
    {
        // Pairs each solid with its part's tag so hits can be reported per member.
        var tagged = Parts.Where(q => q.Role == role)
            .SelectMany(q => q.Pieces.Select(s => (Solid: s, Tag: q.Tag)))
            .ToList();
        // Largest extent along the down direction, that is, the plane the shape rests on; it stays
        // at negative infinity when there are no vertices.
        double top = double.NegativeInfinity;
        foreach ((ToothbrushRackSolid solid, _) in tagged)
        {
            foreach (CadVector3 v in solid.Vertices)
            {
                top = Math.Max(top, v.X * down.X + v.Y * down.Y + v.Z * down.Z);
            }
        }

        // A face counts only if its outward normal's dot with down exceeds cos 45°; the tolerance
        // keeps faces at exactly that value out.
        double limit = Math.Sqrt(0.5);
        const double tolerance = 1e-9;
        double estimate = 0;
        var members = new List<string>();
        foreach ((ToothbrushRackSolid solid, string tag) in tagged)
        {
            CadVector3[] vertices = solid.Vertices;
            // The vertex centroid is used to flip each face normal so that it points away from the
            // solid.
            double cx = vertices.Average(q => q.X), cy = vertices.Average(q => q.Y), cz = vertices.Average(q => q.Z);
            foreach (CadVector3[] face in solid.Faces())
            {
                CadVector3? raw = ToothbrushRackSolid.Newell(face);
                if (raw is null)
                {
                    continue;
                }

                CadVector3 normal = raw.Value;
                if ((face[0].X - cx) * normal.X + (face[0].Y - cy) * normal.Y + (face[0].Z - cz) * normal.Z < 0)
                {
                    normal = new CadVector3(-normal.X, -normal.Y, -normal.Z);
                }

                if (normal.X * down.X + normal.Y * down.Y + normal.Z * down.Z <= limit + tolerance)
                {
                    continue;
                }

                // Fan triangulation from the first vertex of each face.
                for (int t = 1; t < face.Length - 1; t++)
                {
                    CadVector3 a = face[0], b = face[t], c = face[t + 1];
                    double ax = b.X - a.X, ay = b.Y - a.Y, az = b.Z - a.Z, bx = c.X - a.X, by = c.Y - a.Y, bz = c.Z - a.Z;
                    double cross = (ay * bz - az * by) * (ay * bz - az * by) + (az * bx - ax * bz) * (az * bx - ax * bz) + (ax * by - ay * bx) * (ax * by - ay * bx);
                    double area = Math.Sqrt(cross) / 2;
                    // Degenerate triangles are skipped so they add no probes.
                    if (area < 0.000001)
                    {
                        continue;
                    }

                    int hit = 0;
                    int probes = 0;
                    // Ten sample points per triangle (4+3+2+1), all strictly inside because u+v
                    // stays below 1.
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4 - i; j++)
                        {
                            double u = (i + 1.0 / 3.0) / 4, v = (j + 1.0 / 3.0) / 4;
                            CadVector3 center = new(a.X + ax * u + bx * v, a.Y + ay * u + by * v, a.Z + az * u + bz * v);
                            probes++;
                            // Samples within 0.05 of the resting plane lie on the base and are not
                            // hits, but they still count toward probes.
                            if (center.X * down.X + center.Y * down.Y + center.Z * down.Z >= top - 0.05)
                            {
                                continue;
                            }

                            CadVector3 probe = new(center.X + down.X * 0.05, center.Y + down.Y * 0.05, center.Z + down.Z * 0.05);
                            // A sample is supported when a point 0.05 further down lies inside
                            // another solid of the same role.
                            if (!tagged.Any(q => !ReferenceEquals(q.Solid, solid) && q.Solid.Contains(probe)))
                            {
                                hit++;
                            }
                        }
                    }

                    if (hit > 0)
                    {
                        // Area is weighted by the unsupported fraction: area 20 with 4 of 10 hits
                        // adds 8.
                        estimate += area * hit / probes;
                        members.Add(tag);
                    }
                }
            }
        }

        // A tag appears once even if many of its faces overhang.
        return (estimate, members.Distinct().ToList());
    }

    public ToothbrushRackPose MemberPose(string role)
    {
        // The lock covers only the dictionary, so concurrent callers may both compute the same
        // role, and the later write replaces the earlier one.
        lock (_poses)
        {
            if (_poses.TryGetValue(role, out ToothbrushRackPose? cached))
            {
                return cached;
            }
        }

        var tie = ToothbrushRackTemplateDefinition.PoseCandidates(role, Form);
        var sizes = tie.Select(id =>
        {
            (double e, IReadOnlyList<string> m) = OverhangEstimate(role, PoseDown(id));
            return (id, e, m);
        }).ToList();
        (string best, double estimate, IReadOnlyList<string> members) = sizes[0];
        foreach ((string candidate, double candidateEstimate, IReadOnlyList<string> candidateMembers) in sizes.Skip(1))
        {
            // The comparison is strict, so ties keep the earlier candidate.
            if (candidateEstimate < estimate)
            {
                best = candidate;
                estimate = candidateEstimate;
                members = candidateMembers;
            }
        }

        var runners = new List<(string Pose, double Estimate)>();
        // Runners are every other candidate, in candidate order, with their estimates.
        runners.AddRange(sizes.Where(c => c.id != best).Select(c => (c.id, c.e)));
        var result = new ToothbrushRackPose(best, estimate, members, runners);
        lock (_poses)
        {
            _poses[role] = result;
        }

        return result;
    }
}
public sealed record ToothbrushRackPullPlan(double Rise, double Base, int Direction, double Away, double Top)
{
    /// <summary>
    /// The small margin keeps a rise equal to planLift from counting as raised.
    /// </summary>
    public bool Raised => Rise > Base + 1e-9;
}
