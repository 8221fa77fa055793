/*
 * Checks whether an item, a ring, a tool or the style's moving pieces collide with the fixture
 * while moving through 101 sampled poses, then turns the results into model state and diagnostics.
 * ItemObstacles builds 2D outlines in the item's (y, z) frame, and ItemHitAt measures one item
 * position against them. PathCheck walks the poses, marking each sample as ok, maybe or hit, and
 * keeps the tightest passing clearance. CheckPath must run after issues and contexts exist,
 * because it writes path progress into those contexts and reports a limited number of errors and
 * warnings. SyncDerived and StyleSwitch recompute dependent parameters when a value or the style
 * changes.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LightHookParameterResolver
{
    /// <summary>
    /// Outlines are shifted by -ZC in z, and the wall also by -YF in y, to match the item
    /// coordinates that PathCheck later offsets by YF and ZC. Parts tagged hook, fillet or gusset
    /// are always included, and the remaining obstacles depend on whether the style is S03.
    /// </summary>
    public static IReadOnlyList<LightHookObstacle> ItemObstacles(LightHookModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var result = new List<LightHookObstacle>();
        foreach (var part in m.Parts.Where(q => q.Tag is "hook" or "fillet" or "gusset"))
        {
            result.Add(new(Q(m, part.Outline), Phrase("part." + part.Tag), part.Tag, "h.o"));
        }

        var yLift = m.ZC;
        var xBack = m.YF;
        if (m.Style != "S03")
        {
            var plateThickness = m.PlateThickness;
            var plateHeight = m.PlateHeight;
            // The plate spans from -plateThickness-1 to 0 in y, and the wall is a 400-deep block
            // that reaches 400 past the plate's bottom and top so that the item cannot slip around
            // it.
            result.Add(new([new(-plateThickness - 1, -yLift), new(0, -yLift), new(0, plateHeight - yLift), new(-plateThickness - 1, plateHeight - yLift)], Phrase("face.plate"), "plate", "h.o"));
            result.Add(new([new(-xBack - 400, -yLift - 400), new(-xBack, -yLift - 400), new(-xBack, plateHeight - yLift + 400), new(-xBack - 400, plateHeight - yLift + 400)], Phrase("part.wallShort"), "wall", "h.o"));
            foreach (var head in m.Heads)
            {
                // Heads outside the span are skipped. A missing radius falls back to half the hole
                // diameter.
                if (!head.InSpan) continue;
                var rhs = head.R ?? m.HoleDiameter / 2;
                // Only a head with both a height and a radius becomes a real obstacle. Otherwise a
                // 4-wide placeholder is marked Unknown, with field s.hd when the radius is missing
                // or s.hh when only the height is missing, so any overlap with it is reported as a
                // maybe rather than a hit.
                if (head.Height is { } hhs && head.R is not null)
                    result.Add(new([new(0, head.ZLocal - rhs), new(hhs, head.ZLocal - rhs), new(hhs, head.ZLocal + rhs), new(0, head.ZLocal + rhs)], Phrase("part.head", SideName(head.Index)), "head", "s.z"));
                else
                    result.Add(new([new(0, head.ZLocal - rhs), new(4, head.ZLocal - rhs), new(4, head.ZLocal + rhs), new(0, head.ZLocal + rhs)], Phrase("part.headUnknown", SideName(head.Index)), "head", head.R is null ? "s.hd" : "s.hh", Unknown: true));
            }
        }
        else
        {
            var flapThickness = m.FlapThickness;
            var flapTop = m.Zb;
            var flapLength = m.FlapLength;
            var bridgeThickness = m.BridgeThickness;
            var boardGap = m.BoardThickness;
            result.Add(new([new(-flapThickness - 1, flapTop - flapLength - yLift), new(0, flapTop - flapLength - yLift), new(0, flapTop + bridgeThickness - yLift), new(-flapThickness - 1, flapTop + bridgeThickness - yLift)], Phrase("face.flap"), "plate", "h.o"));
            // The board is boardGap thick behind -xBack and reaches 600 below the lift origin. The
            // ledge is added only when both its depth and its outward extent are known, as a
            // 3-thick strip.
            result.Add(new([new(-xBack - boardGap, -yLift - 600), new(-xBack, -yLift - 600), new(-xBack, -yLift), new(-xBack - boardGap, -yLift)], Phrase("part.boardFront"), "board", "h.o"));
            if (m.NearLedgeDepth is { } ledgeDepth && m.NearLedgeOut is { } ledgeOut)
                result.Add(new([new(-xBack, -ledgeDepth - 3 - yLift), new(-xBack + ledgeOut, -ledgeDepth - 3 - yLift), new(-xBack + ledgeOut, -ledgeDepth - yLift), new(-xBack, -ledgeDepth - yLift)], Phrase("part.ledgeNear"), "ledge", "e.fp"));
        }
        return result;
    }

    /// <summary>
    /// Real is the deepest overlapping known obstacle, and Unknown is the first overlapping Unknown
    /// one. Pen is the smallest clearance to a non-overlapping known obstacle; it stays +infinity
    /// when there is none.
    /// </summary>
    private static (LightHookObstacle? Real, double RealDist, LightHookObstacle? Unknown, double Pen, string PenName) ItemHitAt(LightHookModel m, IReadOnlyList<LightHookObstacle> obs, double y, double z)
    {
        var shape = m.Item.Shape;
        LightHookObstacle? real = null;
        LightHookObstacle? unknown = null;
        var realDist = 0.0;
        var pen = double.PositiveInfinity;
        var penName = "";
        // Any shape kind other than rect is treated as a circle of radius R about (y, z).
        CadVector2[]? corners = shape.Kind == "rect" ? [new(y - shape.W / 2, z - shape.T / 2), new(y + shape.W / 2, z - shape.T / 2), new(y + shape.W / 2, z + shape.T / 2), new(y - shape.W / 2, z + shape.T / 2)] : null;
        foreach (var ob in obs)
        {
            double dist, signed;
            if (corners is null)
            {
                var c = new CadVector2(y, z);
                var d = LightHookPolygons.Distance(c, ob.Outline);
                var inside = LightHookPolygons.Inside(c, ob.Outline);
                // For a circle, dist is the penetration depth. With R=3 and the centre 5 outside,
                // dist=-2 and signed=2; with the centre inside, dist=R+d and signed is fixed at
                // -1.
                dist = inside ? shape.R + d : shape.R - d;
                signed = inside ? -1 : d - shape.R;
            }
            else
            {
                var worst = double.NegativeInfinity;
                // Each rectangle edge is sampled at 21 points, including both ends. Inside samples
                // count as +d and outside ones as -d, so worst becomes the deepest penetration or,
                // if nothing is inside, the negated nearest clearance.
                for (var i = 0; i < 4; i++)
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % 4];
                    for (var s = 0; s <= 20; s++)
                    {
                        var p = new CadVector2(a.X + (b.X - a.X) * s / 20, a.Y + (b.Y - a.Y) * s / 20);
                        var d = LightHookPolygons.Distance(p, ob.Outline);
                        worst = Math.Max(worst, LightHookPolygons.Inside(p, ob.Outline) ? d : -d);
                    }
                }
                // Edge sampling alone cannot see an obstacle corner poking into the rectangle
                // between samples, so obstacle vertices inside the rectangle also raise worst by
                // their depth.
                foreach (var v in ob.Outline)
                {
                    if (LightHookPolygons.Inside(v, corners))
                        worst = Math.Max(worst, LightHookPolygons.Distance(v, corners));
                }
                dist = worst;
                signed = -worst;
            }
            // Overlaps of 0.005 or less count as touching rather than colliding, so they feed the
            // clearance tracking instead.
            if (dist > 0.005)
            {
                if (ob.Unknown)
                    unknown ??= ob;
                else if (real is null || dist > realDist)
                {
                    real = ob;
                    realDist = dist;
                }
            }
            else if (!ob.Unknown && signed < pen)
            {
                pen = signed;
                penName = ob.Name;
            }
        }
        return (real, realDist, unknown, pen, penName);
    }

    /// <summary>
    /// Builds a key for a pair of parts in the form "a|b".
    /// </summary>
    private static string PairKey(string a, string b) => $"{a}|{b}";

    /// <summary>
    /// Samples k = 0..100 come from PathPose. Each sample's state starts as ok, and a later maybe
    /// never downgrades a hit. Hits, maybes and the closest pass are gathered through the local
    /// Hit, Mb and Pass functions declared below the loop.
    /// </summary>
    public static LightHookPath PathCheck(LightHookModel m, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(m);
        var hits = new List<LightHookPathHit>();
        var maybes = new List<LightHookPathMaybe>();
        var hk = new HashSet<string>(StringComparer.Ordinal);
        var mk = new HashSet<string>(StringComparer.Ordinal);
        LightHookPathClose? close = null;
        var samples = new List<string>(101);
        var topMax = double.NegativeInfinity;
        var s = m.Style;
        var ring = m.ItemUse && m.Item?.Kind == "ring";
        // Without item use or a rest position the obstacle list is empty, so ItemHitAt then
        // reports no collision.
        var items = m.ItemUse && m.Rest is not null ? ItemObstacles(m) : Array.Empty<LightHookObstacle>();
        var boards = s == "S03" ? BoardShapes(m) : null;
        var pieces = s == "S03" ? m.Parts.SelectMany(q => q.Pieces.Select(pc => (Part: q, Poly: pc.Polygon))).ToList() : null;
        for (var k = 0; k < 101; k++)
        {
            token.ThrowIfCancellationRequested();
            var pose = PathPose(m, k);
            var state = "ok";

            if (s == "S02" && pose.ToolIndex >= 0)
            {
                var toolIndex = pose.ToolIndex;
                var hook = m.Heads[toolIndex];
                var side = SideName(toolIndex);
                // The tool must fit around the hook. With dist 4 and a tool diameter of 6 the
                // result is a hit; with dist 4 and diameter 6, dist - dt/2 = 1 is passed as the
                // clearance, and only a clearance under -0.005 becomes a hit.
                var dist = HookProjectionDistance(m, hook.X, hook.Z);
                if (m.ToolDiameter is not {} dt)
                {
                    state = "maybe"; Mb("tool" + toolIndex, k, Phrase("path.toolNear", side), Phrase("with.tool"), "s.td");
                }
                else if (dist < dt / 2 - 0.005)
                {
                    state = "hit"; Hit("tool" + toolIndex, k, Phrase("path.tool", R(dt, 2), side), false, PairKey("tool","hook"), "s.td", "toolBlocked");
                }
                else Pass(k, dist - dt / 2, Phrase("close.toolHook"), "s.td");

                // The second tool is checked against the first head only when the tool is wider
                // than the head. With pitch 10, tool 8 and head 6, the gap is 10 - 7 = 3.
                if (toolIndex == 1 && m.ToolDiameter is {} dt2 && m.HeadDiameter is {} hd && dt2 > hd + Eps)
                {
                    var gness = m.HolePitch - (dt2 + hd) / 2;
                    if (gness < -0.005)
                    {
                        state = "hit"; Hit("toolHead", k, Phrase("path.toolHead", R(dt2, 2), R(m.HolePitch, 2), R((dt2 + hd) / 2, 2)), false, PairKey("tool","head0"), "s.p");
                    }
                    else Pass(k, gness, Phrase("close.toolHead"), "s.p");
                }
                // Head seating is checked only in the last sixth of the tool's progress; the small
                // tolerance keeps exactly 5/6 included.
                if (pose.ToolProgress >= 5.0 / 6 - 1e-9)
                {
                    if (m.HeadDiameter is null || m.HeadHeight is null)
                    {
                        state = state == "hit" ? state : "maybe";
                        Mb("head" + toolIndex, k, Phrase("path.headSeat", side), Phrase(m.HeadDiameter is null ? "with.headD" : "with.headH"), m.HeadDiameter is null ? "s.hd" : "s.hh");
                    }
                    else
                    {
                        if (dist < m.HeadDiameter.Value / 2 - 0.005)
                        {
                            state = "hit"; Hit("headHook", k, Phrase("path.headHook", side), false, PairKey("head" + toolIndex,"hook"), "s.z");
                        }
                        if (toolIndex == 1 && m.HolePitch < m.HeadDiameter.Value - 0.005)
                        {
                            state = "hit"; Hit("heads", k, Phrase("path.heads"), false, PairKey("head1","head0"), "s.p", "headsOverlap");
                        }
                    }
                }
            }

            // S03 pieces are checked whenever the pose moves them and also at the first and last
            // samples, so the resting positions are always tested.
            if (s == "S03" && (pose.Dy != 0 || pose.Dz != 0 || k <= 16 || k >= 92))
            {
                foreach (var p in pieces!)
                {
                    var moved = p.Poly.Select(v => new CadVector2(v.X + pose.Dy, v.Y + pose.Dz)).ToArray();
                    var nm = Phrase("part." + p.Part.Tag);
                    foreach (var b in boards!)
                    {
                        var d = LightHookPolygons.Penetration2D(moved, b.Outline);
                        if (b.Unknown)
                        {
                            if (d > 0.005) { state = state == "hit" ? state : "maybe"; Mb(b.Key, k, Phrase("path.frameOver", nm, b.Name), b.Name, b.Field); }
                        }
                        else if (d > 0.005) { state = "hit"; Hit(b.Key, k, Phrase("path.frameHit", nm, b.Name, R(d, 2)), false, PairKey(p.Part.Tag,b.Key), b.Field, b.Fix); }
                        else if (d > -0.1) Pass(k, -d, Phrase("close.pair", nm, b.Name), b.Field);
                    }
                    if (m.UpAvailable is {} ua)
                    {
                        var top = moved.Max(v => v.Y);
                        if (top > ua + 0.005)
                        {
                            state = "hit"; Hit("up", k, Phrase("path.up", R(top, 1), R(ua, 1)), false, PairKey(p.Part.Tag,"up"), "e.up", "spaceTop");
                        }
                    }
                }
            }

            if (pose.Item is { } pos)
            {
                if (pos.Kind == "ring")
                {
                    var ring2 = m.Ring!;
                    // When DC exceeds Di, the ring collides in mode t, or in mode h at or below U
                    // + Dr, without any geometric clearance test.
                    if (ring2.DC > ring2.Di + 0.005)
                    {
                        if (pos.Mode is "t" || (pos.Mode == "h" && pos.Z <= m.U + ring2.Dr))
                        {
                            state = "hit"; Hit("ring", k, Phrase("path.ringSection", R(ring2.DC, 2), R(ring2.Di, 2)), false, PairKey("hook","ring"), "h.b", "ringSection");
                        }
                    }
                    else
                    {
                        var h = new CadVector3(0, m.YF + pos.Y, m.ZC + pos.Z);
                        var nrm = pos.Normal;
                        var ge = RingClear(m, h, nrm, ring2.Di, ring2.Dr, skip: null);
                        if (ge.Gap < -0.005)
                        {
                            state = "hit";
                            // Outside mode v, a collision with plate-like surfaces is grouped
                            // under the single key ringPlate. Other collisions get a per-obstacle
                            // key, and a hook collision uses field h.rb.
                            var plate = pos.Mode != "v" && ge.Key is "plate" or "fillet" or "wall" or "tape" or "frame";
                            Hit(plate ? "ringPlate" : "ring:" + ge.Key, k, Phrase("path.ringHit", pos.Label, ge.Name, R(-ge.Gap, 2)), false, PairKey("ring", ge.Key), plate ? ge.Field : ge.Key == "hook" ? "h.rb" : ge.Field, plate ? "ringPlate" : "ringPath");
                        }
                        else if (pos.Mode != "v")
                        {
                            var g0 = RingClear(m, h, nrm, ring2.Di, ring2.Dr, ["hook"], null);
                            // Only a finite gap from the second RingClear call is recorded as a
                            // candidate closest pass.
                            if (g0.Gap < double.PositiveInfinity) Pass(k, g0.Gap, Phrase("close.ring", g0.Name), g0.Field);
                        }
                        var ge2 = ge.Unknown;
                        if (ge2 is not null && ge2.Gap < -0.005) { state = state == "hit" ? state : "maybe"; Mb("headEnv", k, Phrase("path.ringOver", ge2.Name), ge2.Name, ge2.Field); }
                    }
                }
                else
                {
                    var (real, rd, unk, pen, peName) = ItemHitAt(m, items, pos.Y, pos.Z);
                    var nm = ItemName(m.Item.Kind);
                    // Samples before 58 count as passing the item through; later ones count as
                    // lifting it. The passTight fix is offered only for early collisions with
                    // non-head obstacles.
                    if (real is not null) { state = "hit"; Hit(k < 58 ? "pass" : "lift:" + real.Key, k, Phrase(k >= 58 ? "path.itemLift" : "path.itemHit", nm, real.Name, R(rd, 2)), false, PairKey("item",real.Key), real.Field, k < 58 && real.Key != "head" ? "passTight" : null); }
                    else
                    {
                        if (unk is not null) { state = state == "hit" ? state : "maybe"; Mb("headEnv", k, Phrase("path.itemOver", nm, unk.Name), unk.Name, unk.Field); }
                        // Clearance is recorded only when the item is more than 0.5 above both its
                        // rest height and its minimum centre, so contact while resting is not
                        // reported as a near miss.
                        if (pen < double.PositiveInfinity && pos.Z - m.Rest!.Zc > 0.5 && pos.Z - MinimumCenter(m, m.Item.Shape, pos.Y) > 0.5)
                            Pass(k, pen, Phrase("close.pair", nm, peName), "h.o");
                    }
                }
                if (m.Body is { Known: true } body)
                {
                    var bk = BodyHitKey(m, body, pos.Ay, pos.Az);
                    if (bk is {} kb) { state = "hit"; Hit("body", k, Phrase("path.body", pos.Label, kb.name), false, PairKey("body",kb.key), "it.bt"); }
                }
                // Lift is measured above U, and topMax keeps its largest value across samples for
                // the returned path.
                var lift = ItemTop(m, pos) - m.U;
                if (lift > topMax) topMax = lift;
                if (m.ItemSpace is {} isp && lift > isp + 5e-4)
                {
                    state = "hit"; Hit("itSpace", k, Phrase("path.itSpace", R(lift, 2), R(isp, 2)), false, PairKey("item","space"), "e.it");
                }
            }

            samples.Add(state);
        }

        void Pass(int k, double gap, string margin, string? field = null)
        {
            // The closest pass keeps the smallest gap above 5e-4, taken only from samples 2 to 98
            // so the path's ends are excluded.
            if (gap > 5e-4 && (close is null || gap < close.Gap) && k is >= 2 and <= 101 - 3)
                close = new LightHookPathClose(k, PhaseName(s, PhaseOf(s, k), m.Item?.Kind == "ring"), gap, margin, field ?? "");
        }

        void Mb(string key, int k, string msg, string want, string field)
        {
            maybes.Add(new LightHookPathMaybe(key, k, PhaseName(s, PhaseOf(s, k), m.Item?.Kind == "ring"), msg, want, field));
            mk.Add(key);
        }

        void Hit(string key, int k, string msg, bool minor, string? pair, string field, string? fix = null)
        {
            hits.Add(new LightHookPathHit(key, k, PhaseName(s, PhaseOf(s, k), m.Item?.Kind == "ring"), msg, pair ?? "", field, fix ?? ""));
            hk.Add(key);
        }

        return new LightHookPath(
            101,
            hits,
            maybes,
            close,
            samples,
            double.IsFinite(topMax) ? topMax : null);
    }

    /// <summary>
    /// Runs the path check, stores the path and its top lift on the model, and emits diagnostics.
    /// Contexts are indexed in step with Issues.
    /// </summary>
    private static void CheckPath(LightHookModel m, Collector w, CancellationToken token)
    {
        var path = PathCheck(m, token);
        m.Path = path;
        m.LiftUpPath = path.TopMax;
        var finalKeys = m.FinalKeys.ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < m.Issues.Count; i++)
        {
            var ctx = m.Contexts[i];
            // An issue tied to a path key, other than a path-hit issue itself, takes the progress
            // and phase of the first hit with that key and notes whether any maybe came earlier.
            if (ctx.PathKey is not { } ipk || m.Issues[i].Code == "C-LHK-PATH-HIT") continue;
            var ph = path.Hits.FirstOrDefault(x => x.Key == ipk);
            if (ph is not null)
                m.Contexts[i] = ctx with { Progress = ph.Progress, Phase = ph.Phase, AfterMaybe = path.Maybes.Any(x => x.Progress < ph.Progress) };
        }
        // At most three hits become errors, skipping keys already in FinalKeys. Each one is also
        // recorded as a conflict, and its message variant depends on whether a maybe preceded it.
        foreach (var hit in path.Hits.Where(x => !finalKeys.Contains(x.Key)).Take(3).ToList())
        {
            m.Conflicts.Add(new("path", hit.Key, hit.Part));
            var early = path.Maybes.Any(y => y.Progress < hit.Progress);
            w.Error("C-LHK-PATH-HIT", Phrase(early ? "C-LHK-PATH-HIT" : "C-LHK-PATH-HIT.2", hit.Progress, hit.Phase, hit.Message), hit.Field, new(null, hit.Fix, hit.Key, double.NaN, null, false));
        }
        foreach (var mb in path.Maybes.Take(2))
            w.Warn("N-LHK-PATH-MAYBE", Phrase("N-LHK-PATH-MAYBE", mb.Progress, mb.Phase, mb.Message, mb.With), mb.Field);
        // The closest-pass warning is shown only when the path has no hits at all, including hits
        // skipped above as final.
        if (path.Close is { } cl && path.Hits.Count == 0)
            w.Warn("N-LHK-PATH-CLOSE", Phrase("N-LHK-PATH-CLOSE", cl.Progress, cl.Phase, cl.What, R(cl.Gap, 3), R(0.1, 2)), cl.Field);
    }

    /// <summary>
    /// Returns a copy of the values in which one of each dependent pair is recomputed from the
    /// other.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        void Put(string key, double value)
        {
            // A derived value is written only if it is finite and within the field's range plus or
            // minus Eps; otherwise the old value stays.
            var (min, max) = LightHookTemplateDefinition.FieldRange(key);
            if (double.IsFinite(value) && value >= min - Eps && value <= max + Eps)
                next[key] = new TemplateNumberValue(value);
        }
        try
        {
            var width = N(values, "p.w");
            if (E(values, "s.by") == "edge")
                Put("s.p", width - 2 * N(values, "s.e"));
            else
                Put("s.e", (width - N(values, "s.p")) / 2);
            var thickness = N(values, "c.T");
            if (E(values, "c.by") == "net")
                Put("c.d", N(values, "c.G") - thickness);
            else
                Put("c.G", thickness + N(values, "c.d"));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidCastException) { }
        return next;
    }

    /// <summary>
    /// Applies the new style, re-derives dependent values, and compares the cached evaluations
    /// before and after. Envelope sizes are returned only when they have three components, and at
    /// most two issues of the new state are included.
    /// </summary>
    public static LightHookStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "style");
        var next = SyncDerived(Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) }));
        var a = EvaluateCached(values);
        var b = EvaluateCached(next);
        return new(
            next,
            from,
            to,
            b.IsValid,
            a.EnvelopeSize.Length == 3 ? a.EnvelopeSize : null,
            b.EnvelopeSize.Length == 3 ? b.EnvelopeSize : null,
            [.. b.Issues.Take(2)]);
    }

    /// <summary>
    /// Rounds to ten decimals through an invariant-culture string, so 0.30000000000000004 becomes
    /// 0.3.
    /// </summary>
    private static double Q10(double v) => double.Parse(v.ToString("F10", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A rejected basis change carries no values, only the reason code and its arguments.
    /// </summary>
    private static LightHookBasisChange Reject(string code, params string[] args) => new(false, new Dictionary<string, TemplateParameterValue>(), code, args);

    /// <summary>
    /// An accepted change with nothing to apply.
    /// </summary>
    private static LightHookBasisChange Same() => new(true, new Dictionary<string, TemplateParameterValue>(), "", Array.Empty<string>());
}
