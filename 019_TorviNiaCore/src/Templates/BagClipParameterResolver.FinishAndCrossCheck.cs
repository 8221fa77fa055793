/*
 * Finishes and cross-checks a bag clip model. It checks that each member's parts form one
 * connected body, and it computes axis-aligned bounds for the whole model and for each member. It
 * also turns the model's issue and note codes into a status summary. CrossCheck measures overlaps
 * between the first two members' solids, and CheckCross raises one error per new conflict key. The
 * remaining helpers read typed parameter values, format numbers, list the parameter keys active
 * for the chosen options and style, and check those keys against their ranges.
 */
namespace TorviNia.Core.Templates;

using System.Globalization;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

public static partial class BagClipParameterResolver
{
    /// <summary>
    /// Handles each member separately, starting from its first non-empty part. It keeps passing
    /// over the parts and adds any part that has a piece whose Hit against a piece of an already
    /// connected part reaches the threshold. It stops after a pass that adds nothing. Parts that
    /// were never reached get one error per member, naming at most four distinct parts.
    /// </summary>
    private static void CheckConnected(BagClipModel m, Collector w)
    {
        foreach (var mem in m.Members)
        {
            // Parts without pieces are dropped so they cannot be reported as disconnected. A
            // member left with fewer than two parts is skipped.
            var ps = m.MemberParts(mem).Where(q => q.Pieces.Count > (0)).ToArray();
            if (ps.Length < 2)
            {
                continue;
            }

            // Index 0 seeds the connected set. Suppose part 1 touches only part 2, and part 2
            // touches part 0. Then the first pass adds 2, and a second pass is needed to add 1.
            var seen = new HashSet<int> { 0 };
            var progress = true;
            while (progress)
            {
                progress = false;
                for (var i = 0; i < ps.Length; i++)
                {
                    if (seen.Contains(i))
                    {
                        continue;
                    }

                    // The threshold sits just under 0.3, so a Hit of 0.3 with floating-point error
                    // still counts as touching.
                    if (seen.Any(j => ps[i].Pieces.Any(a => ps[j].Pieces.Any(b => BagClipSolid.Hit(a, b) >= 0.299999))))
                    {
                        seen.Add(i);
                        progress = true;
                    }
                }
            }

            var other = ps.Where((_, i) => !seen.Contains(i)).Select(q => PartName(q.Tag)).Distinct().Take(4).ToArray();
            if (other.Length > (0))
            {
                // The field depends on the style: S01 uses "s.t", S02 uses "l.ta", and any other
                // style uses "e.ta".
                w.Error("C-BGC-DISCONNECTED", Phrase("C-BGC-DISCONNECTED", BagClipTemplateDefinition.RoleName(mem), string.Join("、", other)), m.Style == "S01" ? "s.t" : (m.Style == "S02" ? "l.ta" : "e.ta"), null);
            }
        }
    }

    /// <summary>
    /// Returns [minX, maxX, minY, maxY, minZ, maxZ]. With no parts, the minimums stay +∞ and the
    /// maximums stay −∞.
    /// </summary>
    public static double[] PartBounds(IEnumerable<BagClipPart> parts)
    {
        var b = new[] { double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity };
        void Add(double x, double y, double z)
        {
            b[0] = Math.Min(b[0], x);
            b[1] = Math.Max(b[1], x);
            b[2] = Math.Min(b[2], y);
            b[3] = Math.Max(b[3], y);
            b[4] = Math.Min(b[4], z);
            b[5] = Math.Max(b[5], z);
        }
        foreach (var q in parts)
        {
            // An axis 'c' part is a stack of rings along X. Each ring (cx, r) adds the box from
            // (cx, −r, −r) to (cx, r, r), centred on the Y/Z origin.
            if (q.Axis == 'c')
            {
                foreach (var (cx, r) in q.Rings)
                {
                    Add(cx, -r, -r);
                    Add(cx, r, r);
                }

                continue;
            }

            // Every outline point is extruded to both A0 and A1 along the part's axis, and the
            // point's X and Y fill the other two coordinates in order. For example, axis 'y' with
            // point (3, 4) and A0=0, A1=10 adds (3, 0, 4) and (3, 10, 4).
            foreach (var p in q.Outline)
            {
                foreach (var t in new[] { q.A0, q.A1 })
                {
                    switch (q.Axis)
                    {
                        case 'x':
                        {
                            Add(t, p.X, p.Y);
                            break;
                        }

                        case 'y':
                        {
                            Add(p.X, t, p.Y);
                            break;
                        }

                        default:
                        {
                            Add(p.X, p.Y, t);
                            break;
                        }
                    }
                }
            }
        }

        return b;
    }

    /// <summary>
    /// Uses one decimal place. For example, [80.04, 45.5, 12] becomes "80×45.5×12".
    /// </summary>
    public static string SizeText(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v, 1)));

    /// <summary>
    /// First stores envelopes and sizes, then emits style-specific notes, then derives each status
    /// from m.Issues and m.Notes. The status therefore reflects only issues and warnings recorded
    /// on the model before this runs.
    /// </summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, Collector w)
    {
        m.Envelope = BagClipEnvelope.Of(PartBounds(m.Parts));
        m.EnvelopeSize = m.Envelope.Size;
        foreach (var mem in m.Members)
        {
            m.MemberEnvelopes[mem] = BagClipEnvelope.Of(PartBounds(m.MemberParts(mem)));
            m.MemberSizes[mem] = m.MemberEnvelopes[mem].Size;
        }

        // The tiny tolerance keeps 90 plus rounding noise inside the limit. Both the overall size
        // and every member's size must stay within 90 on all axes.
        m.Default90 = m.EnvelopeSize.All(v => v <= 90.000000001) && m.MemberSizes.Values.All(s => s.All(v => v <= 90.000000001));
        var sandwich = m.Style == "S03";
        // The message text depends on whether the style is S03 and on Default90. The field depends
        // on how length is given.
        w.Info("N-BGC-DEF90", Phrase(sandwich ? (m.Default90 ? "N-BGC-DEF90.2" : "N-BGC-DEF90.4") : (m.Default90 ? "N-BGC-DEF90" : "N-BGC-DEF90.3"), SizeText(m.EnvelopeSize)), E(values, "len.by") == "total" ? "len.Lt" : "len.Le");
        if (m.Bag.Use)
        {
            w.Info("N-BGC-BAG-REF", Phrase("N-BGC-BAG-REF", R(m.Bag.Wflat)), "bag.w");
        }

        w.Info("N-BGC-NOT-SEAL", Phrase("N-BGC-NOT-SEAL"), "bag.w");
        if (m.Style == "S01")
        {
            w.Info("N-BGC-HOLD-UNVERIFIED", Phrase("N-BGC-HOLD-UNVERIFIED"), "s.k");
        }

        if (m.Style == "S02")
        {
            w.Info("N-BGC-HOLD-UNVERIFIED", Phrase("N-BGC-HOLD-UNVERIFIED.2"), "l.h");
            var cd = m.Bump;
            var gh = m.GuideHalf;
            // The message is chosen in this order: bump ≤ 0 gives variant .3, bump beyond the
            // guide half-width plus Eps gives .2, otherwise the main text with both values.
            w.Info("N-BGC-NO-SELF-LOCK", cd <= (0) ? Phrase("N-BGC-NO-SELF-LOCK.3") : (cd > (gh + Eps) ? Phrase("N-BGC-NO-SELF-LOCK.2") : Phrase("N-BGC-NO-SELF-LOCK", R(cd), R(gh))), "l.hb");
        }

        if (sandwich)
        {
            var evs = EvidenceState(values);
            // The evidence is kept on the model because the status below reads m.Evidence.State.
            m.Evidence = evs;
            w.Info("N-BGC-ELASTIC-UNVERIFIED", Phrase(evs.State == "record" ? "N-BGC-ELASTIC-UNVERIFIED" : "N-BGC-ELASTIC-UNVERIFIED.2", R(m.DemoOpen)), "e.go");
            if (evs.State == "stale")
            {
                w.Warn("N-BGC-EV-STALE", Phrase("N-BGC-EV-STALE", EvidenceChangeText(evs)), "e.g0", null);
            }
        }

        var issues = m.Issues.Select(i => i.Code).ToHashSet();
        var warns = m.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet();
        var known = FitCodes.Concat(BagCodes).Concat(CoverCodes).Concat(PathCodes).ToHashSet();
        // Structure is fine only when every issue code belongs to one of the four known code sets.
        // No issues at all counts as fine, while any unrecognised code makes the model not
        // drawable.
        var ok = !issues.Any(c => !known.Contains(c));
        m.Drawable = ok;
        // Fit is "na" when m.Two is false and "bad" on any fit issue. It is "partial" when one of
        // the three loose/snug warnings is present, and "ok" otherwise.
        var fit = !m.Two ? "na" : (issues.Overlaps(FitCodes) ? "bad" : (warns.Overlaps(new[] { "N-BGC-FIT-LOOSE", "N-BGC-GUIDE-LOOSE", "N-BGC-GUIDE-SNUG" }) ? "partial" : "ok"));
        var bag = m.Bag;
        var BagWhyList = new List<string>();
        string Bag;
        if (!bag.Use)
        {
            Bag = "unknown";
        }
        else if (issues.Overlaps(BagCodes))
        {
            Bag = "bad";
        }
        else
        {
            // A zone or zip without a T value makes the edge count as free.
            var hfree = bag.Zones.Any(z => !z.T.HasValue) || (bag.Zip != null && !bag.Zip.T.HasValue);
            if (!bag.H.HasValue)
            {
                BagWhyList.Add("hfree");
            }

            if (hfree)
            {
                BagWhyList.Add("edge");
            }

            if (warns.Overlaps(new[] { "N-BGC-WRAP-SNUG", "N-BGC-SLIT-SNUG" }))
            {
                BagWhyList.Add("snug");
            }

            if (warns.Contains("N-BGC-OVER-DEPTH"))
            {
                BagWhyList.Add("depth");
            }

            if (warns.Contains("N-BGC-BAG-IN-GUIDE"))
            {
                BagWhyList.Add("guide");
            }

            // A fold-measurement-unknown note of any level also makes the bag "partial", even
            // though it adds no reason to the list.
            Bag = BagWhyList.Count > (0) || m.Notes.Any(n => n.Code == "N-BGC-FOLD-MEAS-UNKNOWN") ? "partial" : "ok";
        }

        // Cover is unknown without a bag, "bad" on any cover issue, and "partial" on the
        // tight-cover warning.
        var Cover = !bag.Use ? "unknown" : (issues.Overlaps(CoverCodes) ? "bad" : (warns.Contains("N-BGC-COVER-TIGHT") ? "partial" : "ok"));
        var path = m.Path;
        var PathWhyList = new List<string>();
        string Path;
        // Recorded path hits count as "bad" just like path issue codes. Otherwise each of three
        // conditions adds a reason: bag off, possible hits, or a close pass.
        if (issues.Overlaps(PathCodes) || (path != null && path.Hits is {Count: > 0}))
        {
            Path = "bad";
        }
        else
        {
            if (!bag.Use)
            {
                PathWhyList.Add("off");
            }

            if (path != null && path.Maybes is {Count: > 0})
            {
                PathWhyList.Add("maybe");
            }

            if (path?.Close != null)
            {
                PathWhyList.Add("close");
            }

            Path = PathWhyList.Count > (0) ? "partial" : "ok";
        }

        // Argument order matches StatusText. Hold is always "pending", material is the evidence
        // state or "na", and real is always "unverified".
        m.Status = new BagClipStatus(
            ok ? "ok" : "bad",
            fit,
            Bag,
            BagWhyList,
            Cover,
            Path,
            PathWhyList,
            "pending",
            sandwich ? m.Evidence.State : "na",
            "unverified");
        w.Info("N-BGC-REAL-UNVERIFIED", Phrase(sandwich ? "N-BGC-REAL-UNVERIFIED" : "N-BGC-REAL-UNVERIFIED.2"), "bag.w");
    }

    /// <summary>
    /// Example output: "struct ok, fit na, bag partial(hfree/edge), cover ok, path ok(), hold
    /// pending, mat na, real unverified".
    /// </summary>
    public static string StatusText(BagClipStatus status) =>
        $"struct {status.Structure}, fit {status.Fit}, bag {status.Bag}({string.Join('/', status.BagWhy)}), cover {status.Cover}, path {status.Path}({string.Join('/', status.PathWhy)}), hold {status.Hold}, mat {status.Material}, real {status.Real}";

    /// <summary>检查前两个成员的零件两两相交。可注入 offsets 供整体移动试算用。</summary>
    public static IReadOnlyList<BagClipCross> CrossCheck(BagClipModel m, IReadOnlyDictionary<string, CadVector3>? offsets = null)
    {
        ArgumentNullException.ThrowIfNull(m);
        var ms = m.Members;
        var none = Array.Empty<BagClipCross>();
        if (ms.Count < (2))
        {
            return none;
        }

        var A = m.MemberSolids(ms[0], offsets).ToList();
        var B = m.MemberSolids(ms[1], offsets).ToList();
        // Entries are keyed by the ordered tag pair, so several solids with the same two tags
        // merge into one result. Depth keeps the maximum, volume is summed, and X0/X1 widen to the
        // combined span.
        var seen = new Dictionary<(string Tag, string Tag2), (double Depth, double Volume, double X0, double X1)>();
        // Keeps first-seen order and the parts from the first hit of each pair. This makes the
        // output order follow the iteration over A and then B.
        var undirected = new List<((string Tag, string Tag2) K, BagClipPart A, BagClipPart B)>();
        foreach (var (ap, sa) in A)
        {
            foreach (var (bp, sb) in B)
            {
                var d = BagClipSolid.Hit(sa, sb);
                // Depths at or below 0.005 are treated as contact, not crossing.
                if (d <= (0.005))
                {
                    continue;
                }

                var k = (ap.Tag, bp.Tag);
                if (!seen.TryGetValue(k, out var t))
                {
                    t = (0.0, 0.0, double.PositiveInfinity, double.NegativeInfinity);
                    undirected.Add((k, ap, bp));
                }

                t.Depth = Math.Max(t.Depth, d);
                // Volume and span only accumulate when an overlap volume is returned and the A
                // solid has Kind 0. Otherwise volume stays 0 and X0/X1 stay infinite, which R
                // prints as "—".
                if (BagClipSolid.OverlapVolume(sa, sb) is {} ov && sa.Kind == 0)
                {
                    t.Volume += ov.Volume;
                    t.X0 = Math.Min(t.X0, ov.Lo);
                    t.X1 = Math.Max(t.X1, ov.Hi);
                }

                seen[k] = t;
            }
        }

        var o = new List<BagClipCross>();
        o.AddRange(undirected.Select(u => new BagClipCross(u.A, u.B, seen[u.K].Depth, seen[u.K].Volume, seen[u.K].X0, seen[u.K].X1)));
        return o;
    }

    /// <summary>
    /// For S01, every tag other than shoulder or handle maps to "rod", so several crossings can
    /// share one key. Other styles key on "rigid:" plus A's tag.
    /// </summary>
    private static string CrossKey(BagClipModel m, BagClipCross o) => m.Style == "S01" ? o.A.Tag switch { "shoulder" => "shoulder", "handle" => "handle", _ => "rod" } : "rigid:" + o.A.Tag;

    /// <summary>
    /// m.Cross is rebuilt on every call, but FinalKeys is not cleared here. So a key already
    /// present, from an earlier call or other code, records the crossing without another conflict
    /// or error.
    /// </summary>
    private static void CheckCross(BagClipModel m, Collector w)
    {
        m.Cross.Clear();
        foreach (var o in CrossCheck(m))
        {
            m.Cross.Add(o);
            var fk = CrossKey(m, o);
            if (!m.FinalKeys.Contains(fk))
            {
                m.FinalKeys.Add(fk);
                m.Conflicts.Add(new BagClipConflict("cross", o.A, o.B, fk));
                var field = m.Style == "S01" ? (fk == "shoulder" ? "r.ds" : "s.k") : "l.cg";
                // Crossings that have a measured volume report depth, volume and X span. The
                // others report depth only.
                var message = o.Volume > (0) ? Phrase("C-BGC-CROSS-OVERLAP", BagClipTemplateDefinition.RoleName(o.A.Role), PartName(o.A.Tag), BagClipTemplateDefinition.RoleName(o.B.Role), PartName(o.B.Tag), R(o.Depth, 3), R(o.Volume, 3), R(o.X0), R(o.X1)) : Phrase("C-BGC-CROSS-OVERLAP.2", BagClipTemplateDefinition.RoleName(o.A.Role), PartName(o.A.Tag), BagClipTemplateDefinition.RoleName(o.B.Role), PartName(o.B.Tag), R(o.Depth, 3));
                w.Error("C-BGC-CROSS-OVERLAP", message, field, new BagClipIssueContext(null, null, fk, double.NaN));
            }
        }
    }

    /// <summary>
    /// The indexer throws when the key is missing, and the cast throws when the value is not an
    /// enum.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts number or integer values; any other type throws InvalidCastException naming the id.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] is TemplateNumberValue n ? n.Value : values[id] is TemplateIntegerValue n2 ? n2.Value : throw new InvalidCastException(id);

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    /// <summary>
    /// Non-optional keys are always known. An optional key is known only when its set flag exists
    /// and is a true boolean.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) => !BagClipTemplateDefinition.IsOptional(key) || values.GetValueOrDefault(BagClipTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;

    /// <summary>
    /// Non-finite values print as "—". Rounding goes half away from zero and trailing zeros are
    /// dropped, so R(1.25, 1) gives "1.3". R(−0.004) rounds to "-0", which is returned as "0".
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }

        var s = digits == (0) ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    public static string Label(string id) => BagClipTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Micrometres are divided by 1000, so 80 µm gives 0.08 mm.
    /// </summary>
    public static double ThicknessMm(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "bag.tu") == "um" ? (N(values, "bag.t") / (1000)) : N(values, "bag.t");

    /// <summary>
    /// The keys come in this order: bag keys (only when the bag is used), then the length key, then
    /// "env.s", then the style keys. Any style other than S01 or S02 gets the "e." list.
    /// </summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var o = new List<string>();
        if (B(values, "bag.use"))
        {
            o.AddRange(["bag.w", "bag.h"]);
            var f = E(values, "bag.fold");
            if (f == "sides")
            {
                o.Add("bag.sf");
            }

            if (f == "over")
            {
                o.Add("bag.hf");
            }

            if (E(values, "bag.by") == "meas")
            {
                o.Add("bag.T");
            }
            else
            {
                o.AddRange(["bag.t", "bag.n"]);
            }

            if (B(values, "edge.seal"))
            {
                o.AddRange(["edge.sw", "edge.sT"]);
            }

            if (B(values, "edge.zip"))
            {
                o.AddRange(["edge.zy", "edge.zw", "edge.zT"]);
            }
        }

        o.Add(E(values, "len.by") == "total" ? "len.Lt" : "len.Le");
        o.Add("env.s");
        switch (E(values, "style"))
        {
            case "S01":
            {
                o.AddRange(["r.d", "r.tc", "r.lt", "r.ov", "r.ds", "r.ls", "r.hw", "r.hh", "r.hl", "r.hr", "s.k", "s.t", "s.ws", "s.r", "s.fl", "s.fe", "s.fw", "s.fx"]);
                break;
            }

            case "S02":
            {
                o.AddRange(["b.bw", "b.tb", "b.tg", "b.cw", "b.cb", "b.ls", "b.le", "b.sz", "b.rb", "l.ld", "l.h", "l.cg", "l.ta", "l.tw", "l.tl", "l.ry", "l.rw", "l.cc", "l.hb", "l.r"]);
                // "l.ub" is active only when "l.hb" is positive.
                if (N(values, "l.hb") > (0))
                {
                    o.Add("l.ub");
                }

                break;
            }

            default:
            {
                o.AddRange(["e.W", "e.g0", "e.ta", "e.toe", "e.Dl", "e.tl", "e.rr", "e.gl", "e.gf", "e.go"]);
                break;
            }
        }

        return o;
    }

    /// <summary>
    /// Each key is read through N, so every key passed in must hold a number or integer. Unknown
    /// optional keys are skipped. Each key gets at most one message, checked in this order: not
    /// finite, not an integer, out of range. Both the integer and range checks allow Eps.
    /// </summary>
    private static List<(string Key, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
    {
        var o = new List<(string Key, string Message)>();
        var unit = E(values, "bag.tu");
        foreach (var k in keys)
        {
            if (!Known(values, k))
            {
                continue;
            }

            var v = N(values, k);
            // Ranges depend on the thickness unit, so a thickness limit can differ between mm and
            // µm.
            var (lo, hi) = BagClipTemplateDefinition.FieldRange(k, unit);
            if (!double.IsFinite(v))
            {
                o.Add((k, Phrase("field.nan")));
            }
            else if (BagClipTemplateDefinition.IntegerKeys.Contains(k) && Math.Abs(v - Math.Round(v)) > Eps)
            {
                o.Add((k, Phrase("field.int")));
            }
            else if (v < (lo - Eps) || v > (hi + Eps))
            {
                o.Add((k, Phrase("field.range", R(lo, 3), R(hi, 3), BagClipTemplateDefinition.FieldUnit(k, unit))));
            }
        }

        return o;
    }

    /// <summary>
    /// Reads the key's range bound, using millimetres unless another unit is given; Min below does
    /// the same.
    /// </summary>
    public static double Max(string key, string unit = "mm") => BagClipTemplateDefinition.FieldRange(key, unit).Max;

    public static double Min(string key, string unit = "mm") => BagClipTemplateDefinition.FieldRange(key, unit).Min;
}
