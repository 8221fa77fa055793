/*
 * Plans an assembly order for a bearing housing and checks whether each part can travel into
 * place. Plan turns the chain and its hardware into ordered steps, and each step lists as
 * obstacles the parts placed before it. EvaluateStep sweeps a step's moving cells along its axis
 * against those obstacles and against the bore profile, then splits the travel into classified
 * runs. Issues turns the resulting rows into error and warning messages. A single Context is
 * shared by all steps of one Evaluate call, so that obstacle cells are resolved only once per key.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

public static class BearingHousingPath
{
    /// <summary>
    /// Extra travel added past the point where mover and obstacles stop overlapping, so each step's
    /// distance is at least this value for finite boxes.
    /// </summary>
    public const double Clearance = 5;

    /// <summary>
    /// Tolerance that widens the box-overlap prefilter and bounds the grazing test, in which a near
    /// span starting within it and ending by twice it counts as Touch.
    /// </summary>
    public const double PenShrink = 0.02;

    public const double NutDropClearance = 0.5;

    /// <summary>
    /// Severity used to pick a row's worst class, with the highest value winning. Part (2.5)
    /// outranks Touch (2), and any class not listed scores 0.
    /// </summary>
    public static double Rank(BearingHousingPathClass c) =>
        c == BearingHousingPathClass.Pen ? 5
        : c == BearingHousingPathClass.Press ? 4
        : c == BearingHousingPathClass.Near ? 3
        : c == BearingHousingPathClass.Part ? 2.5
        : c == BearingHousingPathClass.Touch ? 2
        : c == BearingHousingPathClass.Sep ? 1 : 0;

    /// <summary>
    /// Short key for each class, with "idle" for any class not listed.
    /// </summary>
    public static string ClassKey(BearingHousingPathClass c) =>
        c == BearingHousingPathClass.Pen ? "pen"
        : c == BearingHousingPathClass.Press ? "press"
        : c == BearingHousingPathClass.Near ? "near"
        : c == BearingHousingPathClass.Part ? "part"
        : c == BearingHousingPathClass.Touch ? "touch"
        : c == BearingHousingPathClass.Sep ? "sep" : "idle";

    public static string ClassName(BearingHousingPathClass c) =>
        c == BearingHousingPathClass.Pen ? BearingHousingGeometryText.T("bhp.class.Pen")
        : c == BearingHousingPathClass.Press ? BearingHousingGeometryText.T("bhp.class.Press")
        : c == BearingHousingPathClass.Near ? BearingHousingGeometryText.T("bhp.class.Near")
        : c == BearingHousingPathClass.Part ? BearingHousingGeometryText.T("bhp.class.Part")
        : c == BearingHousingPathClass.Touch ? BearingHousingGeometryText.T("bhp.class.Touch")
        : c == BearingHousingPathClass.Sep ? BearingHousingGeometryText.T("bhp.class.Sep")
        : BearingHousingGeometryText.T("bhp.class.None");

    /// <summary>
    /// The order matters, because a travel segment takes the first class in this list whose spans
    /// contain its midpoint, so Pen beats Press, Near and Touch. Part and Sep are not interval
    /// classes: they are assigned by coverage or by default.
    /// </summary>
    public static IReadOnlyList<BearingHousingPathClass> IntervalClasses { get; } = new[]
    {
        BearingHousingPathClass.Pen, BearingHousingPathClass.Press,
        BearingHousingPathClass.Near, BearingHousingPathClass.Touch,
    };

    /// <summary>
    /// Builds, for a bearing sliding along the bore axis, the travel spans where the bore profile
    /// is narrower than the bearing radius c.R. Spans where the bore is strictly narrower become
    /// Pen, or Press in a seat or entry zone when press is set. Spans that only reach within eps of
    /// c.R become Near in a seat and Part elsewhere.
    /// </summary>
    public static IReadOnlyDictionary<BearingHousingPathClass, IReadOnlyList<BearingHousingSpan>> BearingAxialSets(BearingHousingChain c, bool press)
    {
        ArgumentNullException.ThrowIfNull(c);

        var o = EmptySets();
        // Part is added on top of the four IntervalClasses keys.
        o[BearingHousingPathClass.Part] = new List<BearingHousingSpan>();
        const double eps = 0.0000001;
        foreach (var q in BearingHousingProfile.Of(c).Segments)
        {
            // t uses a threshold just under c.R and finds real interference, while g uses one just
            // over it and also catches a radius equal to c.R within eps.
            var t = Below(q, c.R - eps);
            var g = Below(q, c.R + eps);
            var seat = q.Zone is BearingHousingBoreZone.Seat or BearingHousingBoreZone.Entry;

            if (t is { } tt)
            {
                // The lower end is moved back by the bearing width c.B, so a narrow band at y 2..6
                // with B 10 gives the span -8..6. EvaluateStep later clips it to the travel range.
                var span = new BearingHousingSpan(tt.Lo - c.B, tt.Hi);
                o[seat && press ? BearingHousingPathClass.Press : BearingHousingPathClass.Pen].Add(span);
            }

            // Only counted when there is no real interference, so one segment never lands in both
            // classes.
            if (g is { } gg && !t.HasValue)
            {
                o[seat ? BearingHousingPathClass.Near : BearingHousingPathClass.Part].Add(new BearingHousingSpan(gg.Lo - c.B, gg.Hi));
            }
        }

        return Freeze(o);
    }

    /// <summary>
    /// Returns the part of a linear segment, from radius R0 at Y0 to R1 at Y1, whose radius is
    /// below rt. It returns null if no part is below.
    /// </summary>
    static BearingHousingSpan? Below(BearingHousingBoreSegment q, double rt)
    {
        double p0 = q.R0 - rt, p1 = q.R1 - rt;
        if (p0 < 0 && p1 < 0)
        {
            return new BearingHousingSpan(q.Y0, q.Y1);
        }

        if (p0 >= 0 && p1 >= 0)
        {
            return null;
        }

        // Linear crossing point. The signs of p0 and p1 differ here, so the divisor is never zero.
        // Example: R0 9, R1 11, rt 10 over Y 0..4 gives y 2, and the result is 0..2.
        double y = q.Y0 + p0 / (p0 - p1) * (q.Y1 - q.Y0);
        return p0 < 0 ? new BearingHousingSpan(q.Y0, y) : new BearingHousingSpan(y, q.Y1);
    }

    /// <summary>
    /// Fresh map holding an empty list for each of the four interval classes.
    /// </summary>
    static Dictionary<BearingHousingPathClass, List<BearingHousingSpan>> EmptySets() =>
        IntervalClasses.ToDictionary(k => k, _ => new List<BearingHousingSpan>());

    /// <summary>
    /// Exposes the same lists as read-only views, without copying them.
    /// </summary>
    static Dictionary<BearingHousingPathClass, IReadOnlyList<BearingHousingSpan>> Freeze(Dictionary<BearingHousingPathClass, List<BearingHousingSpan>> o) =>
        o.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<BearingHousingSpan>)kv.Value);

    /// <summary>
    /// Radial counterpart of BearingAxialSets, for a bearing dropped sideways into the bore. Each
    /// segment within the bearing width is reduced to its smallest radius, which becomes a span
    /// from 0 to the depth DMax at which that radius stops cutting a circle of radius c.R, offset
    /// by gap. Only the Seat zone counts as a seat here; Entry does not.
    /// </summary>
    public static IReadOnlyDictionary<BearingHousingPathClass, IReadOnlyList<BearingHousingSpan>> BearingRadialSets(
        BearingHousingChain c,
        bool press,
        double gap)
    {
        ArgumentNullException.ThrowIfNull(c);

        var o = EmptySets();
        o[BearingHousingPathClass.Part] = new List<BearingHousingSpan>();
        const double eps = 0.0000001;
        // A NaN or infinite gap is treated as zero.
        var g = double.IsFinite(gap) ? gap : 0;
        var r2 = c.R * c.R;
        // Example with R 10 and rm 8: gap 0 gives 6, and gap 2 gives about 4.32. The Max(0, …)
        // keeps the square root real when r exceeds R.
        double DMax(double r) => -g + Math.Sqrt(Math.Max(0, g * g + r2 - r * r));
        foreach (var q in BearingHousingProfile.Of(c).Segments)
        {
            // The segment is clipped to the axial range 0..c.B that the bearing occupies, and
            // segments with no length left are skipped.
            var a = Math.Max(q.Y0, 0);
            var b = Math.Min(q.Y1, c.B);
            if (b <= a + 1e-12)
            {
                continue;
            }

            // Segments are linear, so the smaller endpoint radius is the smallest radius over the
            // clipped range.
            var rm = Math.Min(q.RadiusAt(a), q.RadiusAt(b));
            var seat = q.Zone == BearingHousingBoreZone.Seat;
            if (rm < c.R - eps)
            {
                o[seat && press ? BearingHousingPathClass.Press : BearingHousingPathClass.Pen].Add(new BearingHousingSpan(0, DMax(rm)));
            }
            else if (rm <= c.R + eps)
            {
                // With rm equal to R and gap 0, DMax is 0, so the floor of 1e-6 keeps the contact
                // as a span that is not empty.
                o[seat ? BearingHousingPathClass.Near : BearingHousingPathClass.Part].Add(new BearingHousingSpan(0, Math.Max(DMax(rm), 1e-6)));
            }
        }

        return Freeze(o);
    }

    /// <summary>
    /// Produces the ordered insertion steps for one of three structures: S02, S01, or every other
    /// structure, which uses a cap. pres records the keys placed so far, and each step takes a
    /// snapshot of it as its obstacle list, so the order in which steps are added is also the order
    /// of obstacles.
    /// </summary>
    public static IReadOnlyList<BearingHousingPathStep> Plan(BearingHousingPathInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var c = input.Chain;
        var steps = new List<BearingHousingPathStep>();
        var pres = new List<string>();
        var hw = input.Hardware;
        // Hardware is sorted by its Group string. Items whose group matches none of these are
        // ignored.
        var mnt = hw.Where(h => h.Group == "mnt").ToList();
        var ret = hw.Where(h => h.Group == "ret").ToList();
        var retN = hw.Where(h => h.Group == "retn").ToList();
        var cap = hw.Where(h => h.Group == "cap").ToList();
        var capN = hw.Where(h => h.Group == "capn").ToList();
        var brg = BearingHousingHardwareLayout.BearingCell(c);
        // The body is present before the first step, so every later step checks against it.
        pres.Add("body");

        if (c.Structure == BearingHousingStructure.S02)
        {
            if (c.RetainerOn)
            {
                // In S02, retainer nuts go into their pockets first, with only the body as
                // obstacle, moving in the negative direction along Y.
                foreach (var h in retN)
                {
                    AddNut(h, BearingHousingHardwareLayout.CellsOf(h), new[] { "body" }, "body", BearingHousingMotionAxis.Y, -1, BearingHousingGeometryText.T("bhp.step.nutPocket", h.Name), pre: false);
                    pres.Add(h.Key);
                }
            }

            foreach (var h in mnt)
            {
                AddScrew(h, Names(pres), "body");
                pres.Add(h.Key);
            }

            // Axial bearing insertion, after the mounting screws, so those screws are already in
            // its obstacle list.
            steps.Add(BearingCell(false));
            pres.Add("brg");
            if (c.RetainerOn)
            {
                steps.Add(RetStep());
                pres.Add("ret");
                foreach (var h in ret)
                {
                    AddScrew(h, Names(pres), "ret");
                    pres.Add(h.Key);
                }
            }
        }
        else if (c.Structure == BearingHousingStructure.S01)
        {
            foreach (var h in mnt)
            {
                AddScrew(h, Names(pres), "body");
                pres.Add(h.Key);
            }

            steps.Add(BearingCell(false));
            pres.Add("brg");
            if (c.RetainerOn)
            {
                steps.Add(RetStep());
                pres.Add("ret");
                foreach (var h in ret)
                {
                    AddScrew(h, Names(pres), "ret");
                    pres.Add(h.Key);
                }

                foreach (var h in retN)
                {
                    // In S01, retainer nuts are fitted from the rear last, against everything
                    // already placed.
                    AddNut(h, BearingHousingHardwareLayout.CellsOf(h), Names(pres), "body", BearingHousingMotionAxis.Y, -1, BearingHousingGeometryText.T("bhp.step.nutRear", h.Name), pre: false);
                    pres.Add(h.Key);
                }
            }
        }
        else
        {
            foreach (var h in mnt)
            {
                AddScrew(h, Names(pres), "body");
                pres.Add(h.Key);
            }

            // Structures with a cap take the bearing radially along Z, then lower the cap onto it.
            steps.Add(BearingCell(true));
            pres.Add("brg");
            steps.Add(new BearingHousingPathStep(
                "cap",
                BearingHousingGeometryText.T("bhp.step.cap"),
                BearingHousingPathStepKind.Member,
                BearingHousingCoaxial.Cap,
                BearingHousingMotionAxis.Z,
                1,
                Cells("cap"),
                Names(pres),
                new[] { "body" },
                Array.Empty<string>(),
                true,
                "cap"));
            pres.Add("cap");
            foreach (var h in capN)
            {
                // A nut moves sideways along X, with its direction taken from the sign of h.U.
                var s = h.U > 0 ? 1 : -1;
                // The nut cells are shifted by -0.5 along the axis before being swept.
                var movers = BearingHousingHardwareLayout.CellsOf(h).Select(q => q.ShiftAxial(-0.5)).ToList();
                AddNut(
                    h,
                    movers,
                    Names(pres),
                    null,
                    BearingHousingMotionAxis.X,
                    s,
                    BearingHousingGeometryText.T("bhp.step.nutSide", h.Name, s > 0 ? "−" : "＋"),
                    pre: true);
            }

            foreach (var h in cap)
            {
                // Each cap screw also sees every cap nut as an obstacle, even though the nuts are
                // not yet in pres.
                AddScrew(h, pres.Concat(capN.Select(x => x.Key)).ToList(), "cap");
                pres.Add(h.Key);
            }

            // The cap nut keys are added to pres only after all the cap screws.
            foreach (var h in capN)
            {
                pres.Add(h.Key);
            }
        }

        return steps;

        // Cells of a named member, or none when the input has no member with that key.
        IReadOnlyList<BearingHousingClearanceCell> Cells(string r) =>
            input.Members.TryGetValue(r, out var cells)
                ? BearingHousingHardwareLayout.MemberCells(cells)
                : Array.Empty<BearingHousingClearanceCell>();

        // Copies the list, so that later pres.Add calls do not grow the obstacle list of a step
        // that has already been built.
        IReadOnlyList<string> Names(List<string> src) => src.ToList();

        // Adds a screw step that moves along its own axis, in the direction opposite to h.Sign,
        // with the given seat owner.
        void AddScrew(BearingHousingHardwareItem h, IReadOnlyList<string> obs, string seat)
        {
            // Key of the matching nut, which goes in the list after the seat. "ret:x" becomes
            // "retn:x", "cap:x" becomes "capn:x", and any other key stays the same.
            var m = h.Key.StartsWith("ret:", StringComparison.Ordinal)
                ? "retn:" + h.Key[4..]
                : h.Key.StartsWith("cap:", StringComparison.Ordinal)
                    ? "capn:" + h.Key[4..]
                    : h.Key;
            steps.Add(new BearingHousingPathStep(
                h.Key,
                BearingHousingGeometryText.T("bhp.step.screw", h.Name, h.Axis == BearingHousingCellAxis.Y ? "Y" : "Z"),
                BearingHousingPathStepKind.Screw,
                BearingHousingCoaxial.None,
                h.Axis == BearingHousingCellAxis.Y ? BearingHousingMotionAxis.Y : BearingHousingMotionAxis.Z,
                -h.Sign,
                BearingHousingHardwareLayout.CellsOf(h),
                obs,
                new[] { seat },
                new[] { m },
                true,
                h.Key));
        }

        // Adds a nut step with caller-chosen movers, axis, direction and label. The seat may be
        // null.
        void AddNut(
            BearingHousingHardwareItem h,
            IReadOnlyList<BearingHousingClearanceCell> movers,
            IReadOnlyList<string> obs,
            string? seat,
            BearingHousingMotionAxis a,
            int s,
            string name,
            bool pre)
        {
            // Derives the partner key by removing the "n" of the first "n:", so "retn:3" becomes
            // "ret:3". A key without "n:" is used as it is.
            var k = h.Key.IndexOf("n:", StringComparison.Ordinal);
            var tap = k >= 0 ? h.Key.Remove(k, 1) : h.Key;
            steps.Add(new BearingHousingPathStep(
                h.Key,
                name,
                BearingHousingPathStepKind.Nut,
                BearingHousingCoaxial.None,
                a,
                s,
                movers,
                obs,
                new[] { seat },
                new[] { tap },
                true,
                h.Key,
                pre));
        }

        // pres is read when this is called, not when it is declared, so the bearing sees exactly
        // what was placed before it.
        BearingHousingPathStep BearingCell(bool radial) => radial
            ? new(
                "brg",
                BearingHousingGeometryText.T("bhp.step.brgRadial"),
                BearingHousingPathStepKind.Bearing,
                BearingHousingCoaxial.Radial,
                BearingHousingMotionAxis.Z,
                1,
                new[] { brg },
                Names(pres),
                Array.Empty<string>(),
                Array.Empty<string>(),
                true)
            : new(
                "brg",
                BearingHousingGeometryText.T("bhp.step.brgAxial"),
                BearingHousingPathStepKind.Bearing,
                BearingHousingCoaxial.Axial,
                BearingHousingMotionAxis.Y,
                1,
                new[] { brg },
                Names(pres),
                Array.Empty<string>(),
                Array.Empty<string>(),
                true);

        // The retainer member moves in the positive direction along Y, with the body as its seat.
        BearingHousingPathStep RetStep() =>
            new(
                "ret",
                BearingHousingGeometryText.T("bhp.step.ret"),
                BearingHousingPathStepKind.Member,
                BearingHousingCoaxial.Retainer,
                BearingHousingMotionAxis.Y,
                1,
                Cells("ret"),
                Names(pres),
                new[] { "body" },
                Array.Empty<string>(),
                true,
                "ret");
    }

    public static IReadOnlyList<BearingHousingPathRow> Evaluate(BearingHousingPathInput input, IReadOnlyList<BearingHousingPathStep> steps)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(steps);

        // One Context for all steps, so each obstacle key resolves to cells once per call.
        var ctx = new Context(input);
        return steps.Select(st => EvaluateStep(ctx, st)).ToList();
    }

    public static IReadOnlyList<BearingHousingPathRow> Run(BearingHousingPathInput input) =>
        Evaluate(input, Plan(input));

    /// <summary>
    /// Maps each row's worst class to a message. Pen is an error, Press is a warning, and Near is
    /// an error only when the step is required. A coverage below 1 adds a partial-path error,
    /// unless the worst class is already Pen.
    /// </summary>
    public static IReadOnlyList<BearingHousingPathIssue> Issues(BearingHousingChain c, IReadOnlyList<BearingHousingPathRow> rows)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(rows);

        var issues = new List<BearingHousingPathIssue>();
        foreach (var r in rows)
        {
            // Names the obstacles recorded for class k, or gives an empty string when there are
            // none.
            string Who(BearingHousingPathClass k) => r.WhoOf(k).Count > 0 ? BearingHousingGeometryText.T("bhp.who", string.Join("、", r.WhoOf(k))) : string.Empty;
            var w = r.Worst;
            var lbl = Label(r);
            // A Pen on a bearing step with the lip enabled points the message at the lip height
            // field, not at a solid obstacle.
            var lip = r.Kind == BearingHousingPathStepKind.Bearing && c.LipOn;
            if (w == BearingHousingPathClass.Pen)
            {
                issues.Add(Issue(
                    "error",
                    "pathHit",
                    BearingHousingGeometryText.T("bhp.pathHit", lbl, Who(w), RunsText(r, w), lip ? BearingHousingGeometryText.T("bhp.pathHit.lip") : BearingHousingGeometryText.T("bhp.pathHit.solid")),
                    lip ? "seat.lip.h" : null,
                    false,
                    r.Key,
                    lbl));
            }
            else if (w == BearingHousingPathClass.Press)
            {
                issues.Add(Issue("warn", "pathPress", BearingHousingGeometryText.T("bhp.pathPress", lbl, RunsText(r, w)), "fit.dD", false, r.Key, lbl));
            }
            else if (w == BearingHousingPathClass.Near && r.Required)
            {
                // When unresolved is set, the detail text carries no PenShrink figure, no obstacle
                // names and no runs.
                var detail = r.Unresolved
                    ? BearingHousingGeometryText.T("bhp.pathNear.unres")
                    : BearingHousingGeometryText.T("bhp.pathNear.near", BearingHousingChecks.Fmt(PenShrink, 6), Who(w), RunsText(r, w));
                issues.Add(Issue("error", "pathNear", BearingHousingGeometryText.T("bhp.pathNear", lbl, detail), null, true, r.Key, lbl));
            }

            // Example: a coverage of 0.75 reports 75 percent.
            if (r.Coverage < 1 && w != BearingHousingPathClass.Pen)
            {
                issues.Add(Issue("error", "pathPartial", BearingHousingGeometryText.T("bhp.pathPartial", lbl, BearingHousingChecks.Fmt(r.Coverage * 100, 0)), null, true, r.Key, lbl));
            }
        }

        return issues;
    }

    /// <summary>
    /// Lists at most the first three runs of class k, each as start and end percentages with one
    /// decimal.
    /// </summary>
    static string RunsText(BearingHousingPathRow r, BearingHousingPathClass k) =>
        string.Join("、", r.Runs.Where(q => q.Class == k)
            .Take(3)
            .Select(q => BearingHousingChecks.Fmt(q.Start * 100, 1) + "％～" + BearingHousingChecks.Fmt(q.End * 100, 1) + "％"));

    /// <summary>
    /// Resolves the native code from the template definition first, and falls back to the checks
    /// table.
    /// </summary>
    static BearingHousingPathIssue Issue(string level, string code, string msg, string? field, bool gate, string step, string subject) =>
        new(level, code, BearingHousingTemplateDefinition.NativeCode(code) ?? BearingHousingChecks.NativeCodeOf(code), msg, field, gate, step, subject);

    /// <summary>
    /// Short label for a row. Bearing and member rows use fixed texts, chosen by WorkKey for
    /// members. Screw and nut rows cut their step name at a marker.
    /// </summary>
    public static string Label(BearingHousingPathRow r)
    {
        ArgumentNullException.ThrowIfNull(r);

        return r.Kind switch
        {
            BearingHousingPathStepKind.Bearing => BearingHousingGeometryText.T("bhp.label.brg"),
            BearingHousingPathStepKind.Member => r.Step.WorkKey == "ret" ? BearingHousingGeometryText.T("bhp.label.ret") : BearingHousingGeometryText.T("bhp.label.cap"),
            BearingHousingPathStepKind.Screw => Before(r.Name, " 装入"),
            _ => Before(r.Name, "（"),
        };
    }

    /// <summary>
    /// Display name for an obstacle owner. Bearing and role keys use fixed texts, other keys use
    /// the name of the first hardware item with that key, and the key itself is returned when
    /// nothing matches.
    /// </summary>
    public static string OwnerName(BearingHousingChain c, IReadOnlyList<BearingHousingHardwareItem> hardware, string key)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(hardware);

        if (key == "brg")
        {
            return BearingHousingGeometryText.T("bhp.owner.brg");
        }

        if (key is "body" or "ret" or "cap")
        {
            return BearingHousingTemplateDefinition.RoleName(key, c.Structure);
        }

        return hardware.FirstOrDefault(h => h.Key == key)?.Name ?? key;
    }

    /// <summary>
    /// Returns the whole string when the mark is absent.
    /// </summary>
    static string Before(string s, string mark)
    {
        var i = s.IndexOf(mark, StringComparison.Ordinal);
        return i < 0 ? s : s[..i];
    }

    /// <summary>
    /// Evaluates one step. It sweeps each mover box over the travel distance, collects interval
    /// spans per class from the bore profile, the retainer gap and cell pairs, then cuts 0..dist at
    /// every span end and labels each piece.
    /// </summary>
    static BearingHousingPathRow EvaluateStep(Context ctx, BearingHousingPathStep st)
    {
        var c = ctx.Input.Chain;
        // The cast axis value selects the min/max pair at axis*2 and axis*2+1 of the six-value box
        // (X0, X1, Y0, Y1, Z0, Z1).
        var axis = (int)st.Axis;
        var sign = st.Sign;
        var obstacleCells = ctx.ObstacleCells(st.Obstacles);
        var movers = st.Movers;
        var moverBox = UnionBox(movers);
        // With no obstacles, the movers' own box is used. With neither movers nor obstacles, an
        // all-zero box is used, so dist falls back to Clearance.
        var obstacleBox = UnionBox(obstacleCells) ?? moverBox ?? new double[6];
        moverBox ??= obstacleBox;
        // Travel needed to clear the obstacles, plus Clearance. Example: moving positive with the
        // mover minimum at 10 and the obstacle maximum at 40 gives 30 + 5 = 35.
        var dist = sign > 0 ? Math.Max(0, obstacleBox[axis * 2 + 1] - moverBox[axis * 2]) + Clearance : Math.Max(0, moverBox[axis * 2 + 1] - obstacleBox[axis * 2]) + Clearance;
        // Coverage of this step's key from the input, defaulting to full. Travel beyond dMax is
        // labelled Part.
        var coverage = ctx.Input.Coverage is { } cov && cov.TryGetValue(st.Key, out var u0) ? u0 : 1.0;
        var dMax = dist * coverage;
        var sets = EmptySets();
        var who = IntervalClasses.ToDictionary(k => k, _ => new List<string>());
        var unresolved = false;
        var body = BearingHousingTemplateDefinition.RoleName("body", c.Structure);

        // Coaxial steps take their spans from the bore profile: axial sets for Axial, and radial
        // sets for Radial and Cap, where only Cap uses the split gap.
        if (st.Coax is BearingHousingCoaxial.Axial or BearingHousingCoaxial.Radial or BearingHousingCoaxial.Cap
            && (st.Coax == BearingHousingCoaxial.Axial
                ? BearingAxialSets(c, ctx.Input.Press)
                : BearingRadialSets(c, ctx.Input.Press, st.Coax == BearingHousingCoaxial.Cap ? c.SplitGap : 0)) is { } ring)
        {
            // For a Cap step the clash is credited to the bearing; otherwise it is credited to the
            // body.
            var owner = st.Coax == BearingHousingCoaxial.Cap ? BearingHousingGeometryText.T("bhp.owner.brg") : body;
            foreach (var k in IntervalClasses)
            {
                Accumulate(k, ring[k], owner);
            }
        }

        // A negative axial gap makes the retainer penetrate over its depth, for example -0.3 gives
        // Pen over 0..0.3. A gap within 1e-7 of zero records a tiny Touch, and a positive gap adds
        // nothing.
        if (st.Coax == BearingHousingCoaxial.Retainer && c.GAxial is { } sh)
        {
            if (sh < -1e-7)
            {
                Accumulate(BearingHousingPathClass.Pen, new[] { new BearingHousingSpan(0, -sh) }, BearingHousingGeometryText.T("bhp.owner.brg"));
            }
            else if (Math.Abs(sh) <= 1e-7)
            {
                Accumulate(BearingHousingPathClass.Touch, new[] { new BearingHousingSpan(0, 1e-6) }, BearingHousingGeometryText.T("bhp.owner.brg"));
            }
        }

        // For coaxial steps, the bore sets above already cover the bearing. Bearing cells are
        // skipped as obstacles, and bearing steps also skip body and cap cells, so the same
        // contact is not counted twice.
        var cellAxialBoundary = st.Coax != BearingHousingCoaxial.None;
        foreach (var m in movers)
        {
            // The mover box is stretched along the travel direction by dist, so the overlap test
            // covers the whole swept volume.
            var mb = Box(m);
            if (sign > 0)
            {
                mb[axis * 2 + 1] += dist;
            }
            else
            {
                mb[axis * 2] -= dist;
            }

            foreach (var ob in obstacleCells)
            {
                if (cellAxialBoundary && (ob.Owner == "brg" || (st.Kind == BearingHousingPathStepKind.Bearing && (ob.Owner == "body" || ob.Owner == "cap"))))
                {
                    continue;
                }

                // Owners in the step's mate list are skipped entirely.
                if (st.Mate.Contains(ob.Owner))
                {
                    continue;
                }

                var ob2 = Box(ob);
                // Cheap rejection before the exact pair test: the boxes must overlap on all three
                // axes within PenShrink.
                if (mb[0] > ob2[1] + PenShrink || mb[1] < ob2[0] - PenShrink || mb[2] > ob2[3] + PenShrink || mb[3] < ob2[2] - PenShrink || mb[4] > ob2[5] + PenShrink || mb[5] < ob2[4] - PenShrink)
                {
                    continue;
                }

                var pair = BearingHousingClearance.PairDelta(m, ob, st.Axis, sign);
                unresolved |= pair.Unresolved;
                var p = BearingHousingClearance.Clip(pair.Pen, 0, dist);
                var w = BearingHousingClearance.Clip(pair.Near, 0, dist);
                // Whether the obstacle's owner is this step's seat, which allows grazing contact
                // to count as Touch instead of Near.
                var seatMate = st.Seat.Contains(ob.Owner);
                var obName = ctx.Name(ob.Owner);
                Accumulate(BearingHousingPathClass.Pen, p, obName);
                foreach (var iv in w)
                {
                    // Example: with PenShrink 0.02, the near span 0.01..0.03 is grazing, while
                    // 0.01..0.05 is not.
                    var seatLipGrazing = iv.Lo <= PenShrink + .000000001 && iv.Hi <= 2.0 * PenShrink + .000001;
                    if (seatMate && seatLipGrazing && p.Count == 0)
                    {
                        Accumulate(BearingHousingPathClass.Touch, new[] { iv }, obName);
                    }
                    else if (!p.Any(q => q.Lo <= iv.Lo && q.Hi >= iv.Hi))
                    {
                        Accumulate(BearingHousingPathClass.Near, new[] { iv }, obName);
                    }
                }
            }
        }

        // Overlapping spans of each class are joined before segmentation.
        var merged = sets.ToDictionary(kv => kv.Key, kv => BearingHousingClearance.Union(kv.Value));
        // Breakpoints are the travel ends, the coverage limit and every span end. Values outside
        // 0..dist are dropped next.
        var ds = new HashSet<double> { 0, dist, dMax };
        foreach (var v in merged.Values)
        {
            foreach (var s in v)
            {
                ds.Add(s.Lo);
                ds.Add(s.Hi);
            }
        }

        var ss = ds.Where(x => x >= 0 && x <= dist).OrderBy(x => x).ToList();
        var seg = new List<(double A, double B, BearingHousingPathClass K)>();
        for (var i = 0; i + 1 < ss.Count; i++)
        {
            var x = ss[i];
            var y = ss[i + 1];
            if (y - x < 1e-12)
            {
                continue;
            }

            var mid = (x + y) / 2;
            // Example: dist 35, full coverage and Pen at 10..12 give Sep over 0..10, Pen over
            // 10..12 and Sep over 12..35. Midpoints use strict containment, so a span's own ends
            // do not colour a neighbouring piece.
            var cls = mid > dMax + 1e-12
                ? BearingHousingPathClass.Part
                : IntervalClasses.Where(q => merged[q].Any(z => mid > z.Lo && mid < z.Hi))
                    .Select(q => (BearingHousingPathClass?)q)
                    .FirstOrDefault() ?? BearingHousingPathClass.Sep;
            // Joins pieces of the same class that touch, so that runs are maximal.
            if (seg.Count > 0 && seg[^1].K == cls && Math.Abs(seg[^1].B - x) < 1e-12)
            {
                seg[^1] = (seg[^1].A, y, cls);
            }
            else
            {
                seg.Add((x, y, cls));
            }
        }

        // Flags a touching, penetrating or press span that starts at distance 0. Such a span may
        // be too short to form a run of its own.
        var penBreak = merged[BearingHousingPathClass.Touch].Any(q => q.Lo <= 1e-9)
            || merged[BearingHousingPathClass.Pen].Any(q => q.Lo <= 1e-9)
            || merged[BearingHousingPathClass.Press].Any(q => q.Lo <= 1e-9);
        // Distances become fractions counted from the far end, so distance 0 maps to 1. With dist
        // 35, the span 10..12 becomes 0.657..0.714. dist is never 0 for finite boxes, because of
        // Clearance.
        var runs = seg.Select(q => new BearingHousingPathRun(1 - q.B / dist, 1 - q.A / dist, q.K)).OrderBy(q => q.Start).ToList();
        var present = runs.Select(q => q.Class).ToList();
        if (penBreak && !runs.Any(q => q.Class == BearingHousingPathClass.Pen))
        {
            present.Add(BearingHousingPathClass.Touch);
        }

        // Starts at Sep, so a row with no higher-ranked run reports Sep.
        var worst = BearingHousingPathClass.Sep;
        foreach (var k in present)
        {
            if (Rank(k) > Rank(worst))
            {
                worst = k;
            }
        }

        // An unresolved pair makes the row Near unless it already penetrates, and this replaces
        // Press as well.
        if (unresolved && worst != BearingHousingPathClass.Pen)
        {
            worst = BearingHousingPathClass.Near;
        }

        return new BearingHousingPathRow(st, dist, coverage, runs, worst, who.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value), unresolved, merged);

        // Clips each span to 0..dist and drops spans that come out empty. It records the owner
        // name once per class.
        void Accumulate(BearingHousingPathClass k, IEnumerable<BearingHousingSpan> list, string? w)
        {
            foreach (var v in list)
            {
                var p = BearingHousingClearance.Clip(new[] { v }, 0, dist);
                if (p.Count == 0)
                {
                    continue;
                }

                sets[k].Add(p[0]);
                if (w is not null && !who[k].Contains(w))
                {
                    who[k].Add(w);
                }
            }
        }
    }

    /// <summary>
    /// A cell without a 3D box bounds only its own axis. The other axes get the empty range +∞..−∞,
    /// which leaves a union box unchanged on those axes.
    /// </summary>
    static double[] Box(BearingHousingClearanceCell q) =>
        q.Box3 is { } p
            ? new[] { p.X0, p.X1, p.Y0, p.Y1, p.Z0, p.Z1 }
            : q.Axis == BearingHousingCellAxis.Y
                ? new[] { double.PositiveInfinity, double.NegativeInfinity, q.A0, q.A1, double.PositiveInfinity, double.NegativeInfinity }
                : new[] { double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, q.A0, q.A1 };

    /// <summary>
    /// Smallest box enclosing all the cells, or null when there are none.
    /// </summary>
    static double[]? UnionBox(IEnumerable<BearingHousingClearanceCell> cells)
    {
        double[]? u = null;
        foreach (var c in cells)
        {
            var b = Box(c);
            u = u is null
                ? b
                : new[]
                {
                    Math.Min(u[0], b[0]), Math.Max(u[1], b[1]), Math.Min(u[2], b[2]), Math.Max(u[3], b[3]), Math.Min(u[4], b[4]), Math.Max(u[5], b[5]),
                };
        }

        return u;
    }

    /// <summary>
    /// Resolves obstacle keys to clearance cells for one evaluation run and caches them.
    /// </summary>
    sealed class Context
    {
        /// <summary>
        /// For duplicate hardware keys, the first item wins.
        /// </summary>
        readonly Dictionary<string, BearingHousingHardwareItem> _hw;
        BearingHousingClearanceCell? _brg;
        readonly Dictionary<string, IReadOnlyList<BearingHousingClearanceCell>> _cells = new(StringComparer.Ordinal);

        public Context(BearingHousingPathInput input)
        {
            Input = input;
            _hw = input.Hardware
                .GroupBy(h => h.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        }

        public BearingHousingPathInput Input { get; }

        public string Name(string key) => OwnerName(Input.Chain, Input.Hardware, key);

        public List<BearingHousingClearanceCell> ObstacleCells(IReadOnlyList<string> keys)
        {
            var o = new List<BearingHousingClearanceCell>();
            foreach (var key in keys)
            {
                // Resolution order: a member, then the bearing, then a hardware item, and
                // otherwise no cells. An unknown key is cached as empty, so it is not looked up
                // again.
                if (!_cells.TryGetValue(key, out var cells))
                {
                    if (Input.Members.TryGetValue(key, out var member))
                    {
                        cells = BearingHousingHardwareLayout.MemberCells(member);
                    }
                    else if (key == "brg")
                    {
                        // The bearing cell is built once, on first use.
                        _brg ??= BearingHousingHardwareLayout.BearingCell(Input.Chain);
                        cells = new[] { _brg };
                    }
                    else if (_hw.TryGetValue(key, out var h))
                    {
                        cells = BearingHousingHardwareLayout.CellsOf(h);
                    }
                    else
                    {
                        cells = Array.Empty<BearingHousingClearanceCell>();
                    }

                    _cells[key] = cells;
                }

                o.AddRange(cells);
            }

            return o;
        }
    }
}
