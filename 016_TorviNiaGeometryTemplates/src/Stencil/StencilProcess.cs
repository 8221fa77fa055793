/*
 * Reads a stencil relation result at a normalized arc position and turns each reading into
 * localized text. PhaseAt maps the position to a placement, hold, removal or pen-timeline phase,
 * with a pen point, height and offset. PathAt queries every obstacle row at that phase's Delta and
 * ranks the row states into a single summary state. PathAtText renders a PathAt reading, while
 * ObstacleText, JointText and RestState describe single rows without a phase. PathOrder sets the
 * severity order shared by PathAt and PathAtText, and all wording comes from
 * StencilParameterResolver.Phrase keys.
 */
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>歷程切片、障礙白話與路線白話共用的小判斷。</summary>
public static class StencilProcess
{
    /// <summary>
    /// Slack for floating comparisons, so a position sitting exactly on the lead or trail boundary
    /// is not pushed into Place or Remove, and a near-zero draw fraction falls back to the stroke
    /// start.
    /// </summary>
    private const double Tol = 1e-12;

    /// <summary>絕對弧長到執行相位。</summary>
    public static StencilPhaseAt PhaseAt(StencilRelationResult result, double s)
    {
        ArgumentNullException.ThrowIfNull(result);
        // NaN and infinities become 0, then the value is clamped to [0,1], so 1.3 reads as 1 and
        // -0.2 as 0.
        s = Math.Max(0, Math.Min(1, double.IsFinite(s) ? s : 0));
        var haveStroke = result.Segments.Count > 0;
        // With strokes, the first and last tenth are placing and removing and the middle 80% runs
        // the pen timeline; with no strokes it is 40% place, 20% hold, 40% remove.
        var lead = haveStroke ? 0.1 : 0.4;
        var trail = haveStroke ? 0.9 : 0.6;
        var travel = result.Position.Travel;
        // Place scales the offset down from full Travel at s=0 to zero at lead, so s=0.05 with
        // strokes gives 0.5×Travel and fraction 0.5.
        if (s < lead - Tol)
            return new(StencilPhase.Place,
                StencilParameterResolver.Phrase("phase.place"),
                travel * (1 - s / lead), s / lead);
        // Remove mirrors Place, growing back to full Travel at s=1; s=0.95 with strokes gives
        // (0.95−0.9)/0.1 = 0.5.
        if (s > trail + Tol)
            return new(StencilPhase.Remove,
                StencilParameterResolver.Phrase("phase.remove"),
                travel * (s - trail) / (1 - trail), (s - trail) / (1 - trail));
        // Without strokes the middle span is a hold with zero offset; s=0.5 gives fraction
        // (0.5−0.4)/0.2 = 0.5.
        if (!haveStroke)
            return new(StencilPhase.Hold, StencilParameterResolver.Phrase("phase.hold"), 0, (s - lead) / (trail - lead));
        // Only reached with strokes and s inside [lead, trail]; f is how far s lies through the
        // segment found there.
        StencilTimelineSegment segment = StencilPenTimeline.SegmentAt(result.Segments, s);
        var f = segment.FractionOf(s);
        StencilStrokeResult stroke = result.Strokes[segment.Stroke];
        StencilPhase phase;
        CookieCutterPoint at;
        double height;
        switch (segment.Phase)
        {
            case StencilPathPhase.Down:
                phase = StencilPhase.Down;
                at = stroke.Stroke.First;
                // The descent starts from H0 for the first stroke and HL for later ones, reaching
                // 0 at f=1; f=0.25 on stroke 0 gives 0.75×H0.
                height = (segment.Stroke == 0 ? result.H0 : result.HL) * (1 - f);
                break;
            case StencilPathPhase.Up:
                phase = StencilPhase.Up;
                at = stroke.Stroke.Last;
                // Lifting rises from 0 to HL at the stroke's last point.
                height = result.HL * f;
                break;
            case StencilPathPhase.Draw:
                phase = StencilPhase.Draw;
                // Cuts the path from the stroke's start arc length S0 to S0 + Length×f, and the
                // cut's last point is where the pen tip is.
                IReadOnlyList<CookieCutterPoint> drawn = StencilPenPath.Sub(result.Path.Points, stroke.Stroke.S0, stroke.Stroke.S0 + stroke.Stroke.Length * f);
                // An empty cut or a fraction within Tol of zero places the tip at the stroke's
                // first point.
                at = drawn.Count > 0 && f > Tol ? drawn[^1] : stroke.Stroke.First;
                height = 0;
                break;
            // Every other segment phase is a travel move that interpolates linearly from this
            // stroke's end to the next stroke's start at height HL, so it needs a following
            // stroke.
            default:
                phase = StencilPhase.Move;
                var p = stroke.Stroke.Last;
                var q = result.Strokes[segment.Stroke + 1].Stroke.First;
                at = new(p.X + (q.X - p.X) * f, p.Y + (q.Y - p.Y) * f);
                height = result.HL;
                break;
        }
        // Timeline phases always carry a zero offset; the name nests the phase phrase with the
        // 1-based stroke number.
        return new(phase,
            StencilParameterResolver.Phrase("phase.nth", StencilParameterResolver.Phrase("phase." + PhaseKey(segment.Phase)), segment.Stroke + 1),
            0, f, segment, segment.Stroke, at, height);
    }

    /// <summary>弧長位置順著實際執行把障礙狀態全部念完。</summary>
    public static StencilPathAt PathAt(StencilRelationResult result, double s)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Invalid input skips all queries: no phase, Unknown summary, Clear raw state, no rows,
        // and the trailing flag set.
        if (result.InputInvalid)
            return new(s, null, StencilContactState.Unknown, StencilContactState.Clear,
                Array.Empty<StencilRowAt>(), result.PaperOff, Array.Empty<string>(), true);
        // Every box relation below is queried at this one Delta, so all rows describe the same
        // moment.
        StencilPhaseAt phase = PhaseAt(result, s);
        var delta = phase.Delta;
        var rows = new List<StencilRowAt>(result.Rows.Count);
        StencilContactState here;
        string[] away;
        foreach (StencilProcessRow row in result.Rows)
        {
            if (row.IsUnknown)
                rows.Add(new(row.Name, row.Kind, StencilContactState.Unknown, Array.Empty<string>(), row.Why));
            else if (row.IsPen)
            {
                StencilPenClass cls;
                StencilPenPose? pose = null;
                // Phases built without a point (place, hold, remove) leave the pen idle rather
                // than unknown.
                if (phase.At is not { } at)
                {
                    rows.Add(new(row.Name, row.Kind, StencilContactState.Idle, Array.Empty<string>()));
                    continue;
                }
                // A pose is computed only when the pen path is usable and an index exists, with a
                // missing height treated as 0; otherwise the class is Unknown.
                if (result.PenPathOk && result.Index is not null)
                    pose = StencilPenPose.At(result.Profile, result.Index, at, phase.Z ?? 0);
                cls = pose?.Class ?? StencilPenClass.Unknown;
                rows.Add(new(row.Name, row.Kind, StateOf(cls), Array.Empty<string>(), null, cls, pose));
            }
            else
            {
                StencilBoxRelation relation = row.Relation!;
                // Each later test runs only if every earlier one failed, so the first true state
                // in the order Hit, Possible, Touch, PossibleTouch wins.
                var hit = relation.Hit.Any(delta);
                var poss = !hit && relation.Poss.Any(delta);
                var touch = !hit && !poss && relation.Touch.Any(delta);
                var ptouch = !hit && !poss && !touch && relation.PTouch.Any(delta);
                StencilContactState state = hit ? StencilContactState.Hit : poss ? StencilContactState.Possible :
                    touch ? StencilContactState.Touch : ptouch ? StencilContactState.PossibleTouch : StencilContactState.Clear;
                // Parts are listed only for a non-clear state, using the relation kind that
                // matches that state.
                rows.Add(new(row.Name, row.Kind, state, state == StencilContactState.Clear ? Array.Empty<string>() : relation.PartsAt(KindOf(state), delta)));
            }
        }
        // Unknown and Idle rows carry no contact reading, so they are left out of the ranking.
        var known = rows.Where(x => x.State is not (StencilContactState.Unknown or StencilContactState.Idle)).ToList();
        var anyUnknown = rows.Any(x => x.State == StencilContactState.Unknown);
        // Takes the most severe state in PathOrder that any known row has, or Clear if none has
        // one.
        StencilContactState raw = PathOrder.FirstOrDefault(k => known.Any(x => x.State == k), StencilContactState.Clear);
        // Hit and Possible outrank unknown rows; otherwise any Unknown row makes the summary
        // Unknown, and no known rows at all gives Off. One Touch row plus one Unknown row yields
        // here=Unknown and raw=Touch.
        here = raw is StencilContactState.Possible or StencilContactState.Hit ? raw :
            anyUnknown ? StencilContactState.Unknown : known.Count == 0 ? StencilContactState.Off : raw;
        // Lists rows that collide somewhere on the path but not at this Delta, plus pen rows whose
        // worst class is Penetrating but whose current state is not Hit.
        away = result.Rows.Where(r => !r.IsUnknown && ((r.Hit.Count > 0 && !r.Hit.Any(delta)) ||
            (r.IsPen && r.Worst == StencilPenClass.Penetrating && rows.FirstOrDefault(x => x.Name == r.Name)?.State != StencilContactState.Hit)))
            .Select(r => r.Name).ToArray();
        return new(s, phase, here, raw, rows, result.PaperOff, away, false);
    }

    /// <summary>路線文字。</summary>
    public static string PathAtText(StencilPathAt at)
    {
        ArgumentNullException.ThrowIfNull(at);
        if (at.InputInvalid)
            return StencilParameterResolver.Phrase("path.input");
        var cover = StencilParameterResolver.Phrase("obj.paper");
        // With no rows, the text only says whether the paper is off or there is nothing to check
        // against.
        if (at.Rows.Count == 0)
            return StencilParameterResolver.Phrase("path.none", at.PaperOff
                ? StencilParameterResolver.Phrase("path.offNames", cover) : StencilParameterResolver.Phrase("path.noRefs"));
        var known = at.Known;
        var unknown = at.Unknown;
        var pen = at.Row(StencilRowKind.Pen);
        var now = "";
        // Only pen rows built with a class get a reading; idle pen rows have none and fall to the
        // idle phrase.
        if (pen?.Class is { } cls)
        {
            StencilPenPose? pose = pen.Pose;
            var face = pose?.FaceRelation;
            var z = StencilParameterResolver.G(at.Phase?.Z);
            var clearance = pose?.Clearance is { } c && double.IsFinite(c)
                ? StencilParameterResolver.Phrase(face is null ? "pen.clearance" : "pen.clearanceIn", StencilParameterResolver.G(c))
                : "";
            string detail;
            if (face is not null)
            {
                // The face kinds "over" and "edge" get their own phrases, and any other kind is
                // read as clear with a gap.
                var faceText = face.Kind == "over" ? StencilParameterResolver.Phrase("pen.faceOver", face.Name, StencilParameterResolver.G(face.Cover))
                    : face.Kind == "edge" ? StencilParameterResolver.Phrase("pen.faceEdge", face.Name)
                    : StencilParameterResolver.Phrase("pen.faceClear", face.Name, StencilParameterResolver.G(face.Gap));
                // A clear face puts clearance first; otherwise the face comes first. Empty pieces
                // are dropped before joining with "；".
                detail = StencilParameterResolver.Phrase("pen.reading",
                    string.Join("；", (face.Kind == "clear" ? new[] { clearance, faceText } : new[] { faceText, clearance }).Where(x => x.Length > 0)), z);
            }
            else if (clearance.Length > 0) detail = StencilParameterResolver.Phrase("pen.reading", clearance, z);
            else detail = at.Phase?.Z is null ? "" : StencilParameterResolver.Phrase("pen.tipOnly", z);
            now = StencilParameterResolver.Phrase("pen.now", StencilParameterResolver.PenClassName(StencilPenClasses.Key(cls)), detail);
        }
        else if (pen?.State == StencilContactState.Idle)
            now = StencilParameterResolver.Phrase("pen.idle");
        // Levels keep PathOrder, so the head always names the most severe state present and later
        // levels are appended as extras.
        var levels = StencilProcess.PathOrder.Where(k => at.By(k).Count > 0).ToList();
        // With no ranked level, the head lists the unknown names (or "—") when nothing is known,
        // and otherwise lists the rows checked clear.
        var head = levels.Count > 0 ? StencilParameterResolver.Phrase("path.head", StateName(levels[0]), dnr(at.By(levels[0]))) :
            known.Count == 0 ? StencilParameterResolver.Phrase("path.unkOnly", unknown.Count > 0 ? string.Join("、", unknown.Select(x => x.Name)) : "—") :
            StencilParameterResolver.Phrase("path.clearChecked", dnr(at.Rows.Where(x => x.State == StencilContactState.Clear)));
        // The pen sentence follows the extra levels, and the unknown, paper-off and away notes are
        // appended after it.
        var rest = string.Concat(levels.Skip(1).Select(k => StencilParameterResolver.Phrase("path.also", StateName(k), dnr(at.By(k))))) + now;
        if (unknown.Count > 0 && known.Count > 0)
            rest += StencilParameterResolver.Phrase("path.alsoUnk", string.Join("、", unknown.Select(x => x.Name)));
        if (at.PaperOff) rest += StencilParameterResolver.Phrase("path.paperOff");
        if (at.Away.Count > 0) rest += StencilParameterResolver.Phrase("path.away", string.Join("、", at.Away));
        return StencilParameterResolver.Phrase("path.now", at.Phase?.Name ?? "", head, rest);
    }

    /// <summary>單一障礙目前狀態白話。</summary>
    public static string ObstacleText(StencilProcessRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsUnknown) return StencilParameterResolver.Phrase("obrel.unk", row.Why);
        StencilBoxRelation r = row.Relation!;
        // Part list for a relation kind, or empty text when that kind has no parts.
        string Pa(StencilRelationKind k) => r.PartsAny(k) is { Count: > 0 } p ? StencilParameterResolver.Phrase("obrel.parts", string.Join("、", p)) : "";
        if (r is null) return StencilParameterResolver.Phrase("obrel.clear");
        // Hit takes precedence, preferring joint parts over plain hit parts and appending the
        // evidence basis and any possible intervals.
        if (r.Hit.Count > 0) return StencilParameterResolver.Phrase("obrel.hit",
            r.Joint.Count > 0 ? StencilParameterResolver.Phrase("obrel.parts", string.Join("、", r.Joint)) : Pa(StencilRelationKind.Hit), Intervals(r.Hit),
            r.Evidence.Count > 0 ? StencilParameterResolver.Phrase("obrel.basis", JointText(r)) : "", r.Poss.Count > 0 ? StencilParameterResolver.Phrase("obrel.alsoPoss", Intervals(r.Poss)) : "");
        // The remaining kinds are checked in the order Poss, PTouch, Touch, and the first one with
        // intervals decides the text.
        if (r.Poss.Count > 0) return StencilParameterResolver.Phrase("obrel.poss", Pa(StencilRelationKind.Poss), Intervals(r.Poss));
        if (r.PTouch.Count > 0) return StencilParameterResolver.Phrase("obrel.ptouch", Pa(StencilRelationKind.PTouch), Intervals(r.PTouch));
        if (r.Touch.Count > 0) return StencilParameterResolver.Phrase("obrel.touch", Pa(StencilRelationKind.Touch), Intervals(r.Touch));
        return StencilParameterResolver.Phrase("obrel.clear");
    }

    /// <summary>疊合白話。</summary>
    public static string JointText(StencilBoxRelation relation)
    {
        ArgumentNullException.ThrowIfNull(relation);
        // One phrase per evidence entry, each giving its layers, material, center and occupied z
        // ranges and its interval, joined with "；".
        return string.Join("；", relation.Evidence.Select(e => StencilParameterResolver.Phrase("joint.text",
            StencilParameterResolver.JointLayers(e.Layers),
            StencilParameterResolver.G(e.MaterialZ0), StencilParameterResolver.G(e.MaterialZ1),
            StencilParameterResolver.G(e.CenterZ0), StencilParameterResolver.G(e.CenterZ1),
            StencilParameterResolver.G(e.OccupyZ0), StencilParameterResolver.G(e.OccupyZ1),
            Interval(e.Interval))));
    }

    /// <summary>待機時這個障礙是什麼狀態。</summary>
    public static StencilContactState RestState(StencilProcessRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Queries the row at offset 0 and ranks the result with the same precedence PathAt uses
        // for box rows.
        var hit = row.Hit.Any(0);
        var poss = row.Poss.Any(0);
        var touch = row.Touch.Any(0);
        var ptouch = row.PTouch.Any(0);
        return hit ? StencilContactState.Hit : poss ? StencilContactState.Possible :
            touch ? StencilContactState.Touch : ptouch ? StencilContactState.PossibleTouch : StencilContactState.Clear;
    }

    /// <summary>待機狀態的白話。</summary>
    public static string RestName(StencilContactState state) => state switch
    {
        StencilContactState.Hit => StencilParameterResolver.Phrase("ob.rest.hit"), StencilContactState.Possible => StencilParameterResolver.Phrase("ob.rest.poss"),
        StencilContactState.Touch => StencilParameterResolver.Phrase("ob.rest.touch"), StencilContactState.PossibleTouch => StencilParameterResolver.Phrase("ob.rest.ptouch"),
        _ => StencilParameterResolver.Phrase("ob.rest.clear"),
    };

    /// <summary>狀態名稱。</summary>
    public static string StateName(StencilContactState state) => StencilParameterResolver.PathStateName(state switch
    {
        StencilContactState.Hit => "hit", StencilContactState.Possible => "poss", StencilContactState.Touch => "touch",
        StencilContactState.PossibleTouch => "ptouch", StencilContactState.Unknown => "unk", StencilContactState.Off => "off",
        StencilContactState.Idle => "idle", _ => "clear",
    });

    /// <summary>筆穿透釐清即為硬碰撞。</summary>
    public static StencilContactState StateOf(StencilPenClass cls) => cls switch
    {
        StencilPenClass.Penetrating => StencilContactState.Hit, StencilPenClass.Unconfirmed => StencilContactState.Possible,
        StencilPenClass.Unknown => StencilContactState.Unknown, StencilPenClass.PossibleTouch => StencilContactState.PossibleTouch,
        StencilPenClass.Touch => StencilContactState.Touch, _ => StencilContactState.Clear,
    };

    /// <summary>區段文字。</summary>
    public static string Interval(CookieCutterInterval i) => StencilParameterResolver.IntervalText(i.Lo, i.Hi, i.LoClosed, i.HiClosed);
    /// <summary>區段串文字。</summary>
    public static string Intervals(IEnumerable<CookieCutterInterval> list)
    {
        // Each interval keeps its open or closed ends through IntervalText, and results are joined
        // with "、".
        ArgumentNullException.ThrowIfNull(list);
        return string.Join("、", list.Select(Interval));
    }


    /// <summary>讓相位和固定路線狀態順序彼此一致。</summary>
    public static IReadOnlyList<StencilContactState> PathOrder { get; } =
        [StencilContactState.Hit, StencilContactState.Possible, StencilContactState.PossibleTouch, StencilContactState.Touch];

    /// <summary>
    /// Any phase other than Down, Draw or Up is named as a move, matching PhaseAt's default branch.
    /// </summary>
    private static string PhaseKey(StencilPathPhase p) => p switch
    {
        StencilPathPhase.Down => "down", StencilPathPhase.Draw => "draw", StencilPathPhase.Up => "up", _ => "move",
    };

    /// <summary>
    /// Only called for non-Clear states, so every remaining state maps to PTouch.
    /// </summary>
    private static StencilRelationKind KindOf(StencilContactState st) => st switch
    {
        StencilContactState.Hit => StencilRelationKind.Hit, StencilContactState.Possible => StencilRelationKind.Poss,
        StencilContactState.Touch => StencilRelationKind.Touch, _ => StencilRelationKind.PTouch,
    };

    /// <summary>
    /// Shows a row's parts next to its name only when it has any.
    /// </summary>
    private static string Named(StencilRowAt x) => x.Parts.Count > 0
        ? StencilParameterResolver.Phrase("path.who", x.Name, string.Join("、", x.Parts))
        : x.Name;

    /// <summary>
    /// Joins the named rows with "、"; an empty sequence gives an empty string.
    /// </summary>
    internal static string dnr(IEnumerable<StencilRowAt> l) => string.Join("、", l.Select(Named));
}
