/*
 * Resolves sponge-rack template inputs into a resolution: a copy of the values, per-field active
 * flags and limits, validation issues and optional fix suggestions. InputKey turns the values into
 * a canonical string that keys a bounded most-recently-used cache of evaluated SpongeRackModel
 * geometry, guarded by CacheGate. TryCached reads that cache and moves hits to the front, and
 * EvaluateCached fills it. Resolve and ResolveQuick both run ResolveCore and differ only in
 * whether geometry is evaluated or just looked up. CheckSponge derives the sponge's fit, free
 * travel, bar support and a swept insertion path on the model, and records its findings on the
 * model and through the collector it is given.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Sponge-rack parameter resolution (differential, cached, inverse diagnostics).</summary>
public static partial class SpongeRackParameterResolver
{
    /// <summary>Bounded memo of evaluated geometry.</summary>
    public const int EvaluationCacheCapacity = 32;

    /// <summary>
    /// Tolerance added to boundary comparisons, so values equal to a limit within 1e-9 do not raise
    /// warnings or errors.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Dividing an angle in radians by this factor gives degrees, as Lean does.
    /// </summary>
    private const double Rad = Math.PI / 180;

    public const int MaximumFixes = 3;

    /// <summary>Canonical attached list separator.</summary>
    public const string ListSeparator = "、";

    /// <summary>Cache key from a template's canonical values; each value kind is tagged separately.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var key = new StringBuilder(values.Count * 16);
        // Ordinal sorting makes dictionaries with equal entries give the same key whatever their
        // insertion order.
        foreach (var (id, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            key.Append(id).Append('=');
            switch (value)
            {
                case TemplateNumberValue number:
                    // The round-trip "R" format keeps distinct doubles distinct in the key, and
                    // the kind tag keeps, for example, number 1 and integer 1 apart.
                    key.Append('n').Append(number.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue integer:
                    key.Append('i').Append(integer.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue enumeration:
                    key.Append('e').Append(enumeration.Value);
                    break;
                case TemplateBooleanValue boolean:
                    key.Append(boolean.Value ? "b1" : "b0");
                    break;
                case TemplateTextValue text:
                    // The length prefix stops text that contains separator characters from forging
                    // another entry; for example "ab" becomes "t2:ab".
                    key.Append('t').Append(text.Value.Length).Append(':').Append(text.Value);
                    break;
                default:
                    // Any other kind adds only '?' and its runtime type name; a null value adds
                    // just '?'.
                    key.Append('?').Append(value?.GetType().Name);
                    break;
            }
            // U+001F closes each entry.
            key.Append('\u001F');
        }
        return key.ToString();
    }

    /// <summary>Cached geometry for equal values (move-to-front), or null.</summary>
    public static SpongeRackModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        // The lookup and the reordering happen under CacheGate, so concurrent callers cannot
        // interleave on the linked list.
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node))
            {
                return null;
            }
            // Moving a hit to the front keeps the list in recency order, so eviction from the tail
            // drops the least recently used entry.
            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    /// <summary>Evaluates geometry, using and then updating the cache; cancellation skips storing.</summary>
    public static SpongeRackModel EvaluateCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        if (TryCached(values) is { } cached)
        {
            return cached;
        }
        // Evaluation runs outside the lock, so a slow evaluation does not block cache reads.
        var model = Evaluate(values, token);
        // Checking cancellation here means a run cancelled during evaluation throws and never
        // stores a model.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            // A concurrent evaluation may have won the race; keep one entry.
            if (CacheIndex.TryGetValue(key, out var existing))
            {
                // The model just computed is discarded, so every caller for this key receives the
                // stored instance.
                return existing.Value.Model;
            }
            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // Entries are trimmed from the tail until at most 32 remain; the 33rd distinct key
            // evicts the least recently used one.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Key);
            }
        }
        return model;
    }

    /// <summary>Differential resolution: field pruning, cached evaluation, inverse diagnostics.</summary>
    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes = false,
        CancellationToken token = default)
    {
        // Cancellation propagates.
        return ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);
    }

    /// <summary>Resolution answered from cache alone; without issues when geometry is not cached.</summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // TryCached returns null on a miss, which ResolveCore treats as "no issues yet" rather
        // than evaluating.
        return ResolveCore(values, withFixes: false, evaluate: TryCached, CancellationToken.None);
    }

    /// <summary>Visible parameter ids for the inputs.</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Starts from ActiveKeys and adds six ids that are visible in every style.
        var visible = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal)
        {
            "style",
            "s.or",
            "s.st",
            "s.use",
            "dimBy",
            "b.win"
        };
        var style = E(values, "style");
        if (style == "S01")
        {
            visible.UnionWith(["dr.by", "env.mode"]);
            // A true dr.keep stays visible even when dr.hs is 0.05 or less, so a set flag cannot
            // be hidden.
            if (N(values, "dr.hs") > 0.05 || B(values, "dr.keep"))
            {
                visible.Add("dr.keep");
            }
        }
        else
        {
            // dst.mode is shown for every style other than S01.
            visible.Add("dst.mode");
        }
        if (style == "S02")
        {
            visible.UnionWith(["k.shape", "k.gm", "k.ob"]);
            if (B(values, "k.ob"))
            {
                // k.os appears only when k.ob is true.
                visible.Add("k.os");
            }
        }
        if (style == "S03")
        {
            visible.Add("w.hb");
        }
        return visible;
    }

    private static TemplateParameterResolution ResolveCore(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SpongeRackModel?> evaluate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);

        var definition = SpongeRackTemplateDefinition.Definition;
        // An ordinal copy lets evaluation and validation see one fixed snapshot and leaves the
        // caller's dictionary untouched.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every defined parameter starts inactive, with the definition's Minimum and Maximum.
        var resolvedFields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var structural = TemplateParameterValidator.Validate(definition, copy).Issues;
        // A missing parameter, or an issue coded type, finite, allowlist or unknown, returns only
        // the structural issues, with no evaluation, every field inactive and no suggestions.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || structural.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(resolvedFields),
                structural.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }
        // Ids that VisibleKeys yields but the definition lacks are skipped.
        foreach (var id in VisibleKeys(copy))
        {
            if (resolvedFields.TryGetValue(id, out var field))
            {
                resolvedFields[id] = field with { IsActive = true };
            }
        }

        // On the normal path the result's issues come from the model alone.
        var model = evaluate(copy);
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        if (model == null)
        {
            // Geometry not cached: no issues yet.
            return new(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(resolvedFields),
                Array.Empty<TemplateValidationIssue>(),
                new ReadOnlyDictionary<string, string>(suggestions));
        }
        if (withFixes)
        {
            // Each model issue is offered to Fixes; only its first hint is kept, and TryAdd lets
            // the earliest issue that names a field own that field's suggestion.
            for (var index = 0; index < model.Issues.Count; index++)
            {
                var hints = Fixes(copy, model, index, token);
                if (hints is { Count: > 0 })
                {
                    suggestions.TryAdd(hints[0].Field, hints[0].Action);
                }
            }
        }

        var issues = new List<TemplateValidationIssue>(model.Issues);
        // Contexts[index] pairs with Issues[index]; the loop stops at the shorter of the two
        // lists.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
        {
            foreach (var also in model.Contexts[index].Also ?? [])
            {
                // An issue whose context lists other fields, such as s.W and s.L, is copied onto
                // each one that is a defined parameter and does not already carry an issue with
                // that code.
                if (resolvedFields.ContainsKey(also) && !issues.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                {
                    issues.Add(model.Issues[index] with { ParameterId = also });
                }
            }
        }
        return new(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(resolvedFields),
            issues,
            new ReadOnlyDictionary<string, string>(suggestions));
    }

    /// <summary>Solids of all parts with their part name and tag.</summary>
    private static List<(SpongeRackSolid Body, string Name, string Tag)> BodyPieces(SpongeRackModel m) =>
        [.. m.Parts.SelectMany(p => p.Pieces.Select(s => (s, p.Name, p.Tag)))];

    /// <summary>
    /// Fills the sponge-related fields of m, passes issues to w and adds conflicts to m; an unused
    /// or oversized-radius sponge returns early, after only the path height and offsets are set.
    /// </summary>
    private static void CheckSponge(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SpongeRackModel m,
        SpongeRackParameterResolver.Collector w,
        SpongeRackParameterResolver.Ctx c,
        CancellationToken token)
    {
        var style = m.Style;
        var (x, t, e) = SpongePose(values);

        double V(string key) => N(values, key);

        var sr = V("s.r");
        // The corner radius can be at most half the smaller of x and e; with x=60 and e=30 the
        // limit is 15, so s.r=15.5 is reported.
        var radiusMaximum = Math.Min(x, e) / 2;
        var sponge = B(values, "s.use");
        var corner = sponge && sr > radiusMaximum + Eps;
        // The sponge counts as on only when it is used and its radius fits.
        var on = sponge && !corner;
        m.SpongeX = x;
        m.SpongeY = t;
        m.SpongeZ = e;
        m.SpongeRadiusMaximum = radiusMaximum;
        m.SpongeUsed = sponge;
        m.SpongeOn = on;
        m.SpongeRadius = on ? sr : null;

        if (corner)
        {
            w.Error("C-SPR-SPONGE-CORNER", Phrase("C-SPR-SPONGE-CORNER", R(sr, 2), R(radiusMaximum, 2), R(V("s.L"), 2), R(V("s.W"), 2)),
                "s.r",
                new(["s.W", "s.L"], "spongeCorner"));
        }

        var lip = m.Lip;
        // The entry depth is c.Yn less the lip, and it is compared with the thickness t below.
        var length = c.Yn - lip;
        m.EntryDepth = length;
        if (c.Ws > 6 + 1e-9)
        {
            w.Warn("N-SPR-SLOT-WIDE", Phrase("N-SPR-SLOT-WIDE", R(c.Ws, 2), R(6D, 2)), "g.ws");
        }

        var screwHeads = new List<(SpongeRackSolid, string)>();
        // Screw heads exist only for S03 with known w.dk and w.hk and set holes: one 16-sided
        // prism per side, w.dk across, running from c.Hd - w.hk to c.Hd.
        if (style == "S03" && Known(values, "w.dk") && Known(values, "w.hk"))
        {
            var holes = m.Holes;
            if (holes != null)
            {
                for (var side = 0; side < 2; side++)
                {
                    screwHeads.Add((
                        SpongeRackSolid.Prism(SpongeRackSolidKind.Yp, SpongeRackPolygons.Circle(holes.Xs[side], holes.Z, V("w.dk") / 2, 16), c.Hd - V("w.hk"), c.Hd),
                        Fragment(side == 0 ? "part.screwL" : "part.screwR")));
                }
            }
        }
        m.ScrewHeads = screwHeads;

        // Only S01 lengthens the path by its spout.
        var spout = style == "S01" ? c.Cl + c.Tw + m.SpoutLength : 0;
        var height = c.ZR + 5 - c.ZFt;
        // Without an active sponge the path has no y offset, and the fit, support and collision
        // checks are skipped; the info message appears only when the sponge is unused, not when
        // the radius is too large.
        if (!on)
        {
            m.Path = new(height, 0, -(c.Hd + 6 + spout));
            if (!sponge)
            {
                w.Info("N-SPR-SPONGE-OFF", Phrase("N-SPR-SPONGE-OFF"), "s.L");
            }
            return;
        }

        var inner = m.Inner;
        // The sponge is tall when there is a lip and its top, c.ZFt + e, reaches within 1.6 of
        // m.ZLip; it then rests lip/2 forward and may not go behind yLo.
        var tall = lip > Eps && c.ZFt + e > m.ZLip - 1.6 + Eps;
        var yLo = -c.Yn / 2 + (tall ? lip : 0);
        var yRest = tall ? lip / 2 : 0;
        m.SpongeTall = tall;
        m.SpongeRestY = yRest;

        // Margin is the smallest signed distance from the probe points of a sponge centred at (cx,
        // cy) to m.Inner and, when tall, to yLo; a negative value means overlap.
        double MarginAt(double cx, double cy)
        {
            var h = double.PositiveInfinity;
            foreach (var p in m.SpongeProbe(cx, cy))
            {
                h = Math.Min(h, SpongeRackPolygons.SignedDistance(p, inner));
            }
            return Math.Min(h, tall ? cy - (t / 2) - yLo : double.PositiveInfinity);
        }

        var marg = MarginAt(0, yRest);
        m.SpongeMargin = marg;

        // Bisects 40 times over [0, max(c.Xn, c.Yn)] for the largest shift along one axis that
        // keeps the margin at or above -Eps; it returns 0 when the rest position already overlaps.
        double FreeAlong(bool alongX)
        {
            if (marg < 0)
            {
                return 0;
            }
            var (lo, hi) = (0D, Math.Max(c.Xn, c.Yn));
            for (var i = 0; i < 40; i++)
            {
                var h = (lo + hi) / 2;
                if (MarginAt(alongX ? h : 0, yRest + (alongX ? 0 : h)) >= -Eps)
                {
                    lo = h;
                }
                else
                {
                    hi = h;
                }
            }
            return lo;
        }

        // The flat bottom spans cx ± (x/2 - sr); for x=40, sr=5 and cx=0 that is -15..15, and a
        // span under 1 wide counts as unsupported.
        SpongeRackSupport SupportAt(double cx)
        {
            var lo = cx - (x / 2) + sr;
            var hi = cx + (x / 2) - sr;
            if (hi - lo < 1)
            {
                return new(cx, 0, false);
            }
            // Each bar overlapping the span contributes the midpoint of its overlap as a contact
            // point.
            var under = m.Bars
                .Where(bar => bar.Item2 >= lo && bar.Item1 <= hi)
                .Select(bar => (Math.Max(bar.Item1, lo) + Math.Min(bar.Item2, hi)) / 2)
                .ToList();
            // Support needs at least two contacts and at least one contact more than 1 beyond cx
            // on each side.
            var ok = under.Count >= 2 && under.Min() < cx - 1 && under.Max() > cx + 1;
            return new(cx, under.Count, ok);
        }

        var fx = FreeAlong(true);
        var fy = FreeAlong(false);
        m.SpongeFree = (fx, fy);

        // When the sponge is tall and thicker than the entry depth, the size, tightness and fall
        // checks are skipped.
        var fixed_ = t > c.Yn - lip + Eps && tall;
        if (marg < -Eps && !fixed_)
        {
            w.Error("C-SPR-SPONGE-BIG", Phrase("C-SPR-SPONGE-BIG", R(x, 1), R(t, 1), R(c.Xn, 2), R(c.Yn, 2), R(-marg, 2)),
                "W",
                new(["D", "s.L", "s.T"], "spongeBig"));
        }
        else if (!fixed_ && Math.Min(fx, fy) < 0.5 - Eps)
        {
            w.Warn("N-SPR-FIT-TIGHT", Phrase("N-SPR-FIT-TIGHT", R(fx, 2), R(fy, 2), R(0.5, 2)), "D");
        }

        // A thickness between the entry depth and c.Yn fits the rack but not past the lip.
        if (t > length + Eps && t <= c.Yn + Eps)
        {
            m.Conflicts.Add(new("lip", null));
            w.Error("C-SPR-ENTRY-NARROW", Phrase("C-SPR-ENTRY-NARROW", R(length, 2), R(c.Yn, 2), R(lip, 2), R(t, 2)), "b.lip",
                new(["D", "s.T"], "entryNarrow"));
        }

        SpongeRackSupport? bestSupport = null;
        // Samples 21 offsets evenly from -fx to fx in steps of fx/10 and keeps the worst one: an
        // unsupported pose beats a supported one, and among equals the pose with fewer contacts
        // wins.
        for (var i = 0; i < 21; i++)
        {
            var cx = -fx + (2 * fx * i / 20);
            var r = SupportAt(cx);
            if (bestSupport == null || (!r.Ok && bestSupport.Ok) || (r.Ok == bestSupport.Ok && r.Count < bestSupport.Count))
            {
                bestSupport = r;
            }
        }
        m.Support = bestSupport;
        if (marg >= -Eps && !fixed_ && bestSupport is { Ok: false })
        {
            w.Error("C-SPR-SPONGE-FALL", Phrase("C-SPR-SPONGE-FALL", R(bestSupport.Offset, 1), bestSupport.Count.ToString(CultureInfo.InvariantCulture)), "g.ws",
                new(["g.bw", "s.r"], "spongeFall"));
        }

        if (style == "S01")
        {
            // For S01, FootMargin is the least of the clearance to c.YF0, the clearance to c.Hd
            // and the clearance to c.Hw.
            m.FootMargin = Math.Min(Math.Min(yRest - (t / 2) - c.YF0, c.Hd - (yRest + (t / 2))), c.Hw - (x / 2));
        }
        // Lean in degrees; with c.Yn - t = 10 and min(c.HF, e) = 10 it is 45.
        m.Lean = Math.Atan2(Math.Max(0, c.Yn - t), Math.Min(c.HF, e)) / Rad;
        // Warns when c.HF is below 30% of the sponge height e; the hard-coded 30 is passed to the
        // message.
        if (c.HF < (0.3 * e) - Eps)
        {
            w.Warn("N-SPR-RAIL-LOW", Phrase("N-SPR-RAIL-LOW", R(c.HF, 2), R(e, 2), Math.Round(30D).ToString(CultureInfo.InvariantCulture)), "hF");
        }
        var state = E(values, "s.st");
        // The message variant depends on s.st: wet selects .2, unk selects .3, and any other value
        // selects the base text.
        w.Info("N-SPR-MEASURE-NOTE", Phrase(state == "wet" ? "N-SPR-MEASURE-NOTE.2" : state == "unk" ? "N-SPR-MEASURE-NOTE.3" : "N-SPR-MEASURE-NOTE"), "s.T");

        // The path's y offsets are shifted by the rest position, so the sweep starts where the
        // sponge actually sits.
        m.Path = new(height, (lip / 2) - yRest, -(c.Hd + (t / 2) + 6 + spout) - yRest);

        var sponge0 = Box(-x / 2, x / 2, yRest - (t / 2), yRest + (t / 2), c.ZFt, c.ZFt + e);
        m.Sponge0 = sponge0;
        SpongeRackPathHit? pathHit = null;
        var pathChecked = 0;
        // The sweep runs only if neither the oversize error nor the narrow-entry error was
        // reported; otherwise pathChecked stays 0.
        if (!w.Has("C-SPR-SPONGE-BIG") && !w.Has("C-SPR-ENTRY-NARROW"))
        {
            // Screw heads join the part solids as reference bodies tagged "screw".
            var bodies = BodyPieces(m).Select(p => (p.Body, p.Name, p.Tag, Reference: false))
                .Concat(screwHeads.Select(h => (Body: h.Item1, Name: h.Item2, Tag: "screw", Reference: true))).ToList();
            // The sweep stops at the first progress where any body is penetrated by more than
            // 0.01, keeping the first such body in list order.
            foreach (var progress in SpongeRackModel.PathProgresses)
            {
                token.ThrowIfCancellationRequested();
                pathChecked++;
                var moved = sponge0.Move(m.PathPose(progress).Move);
                foreach (var body in bodies)
                {
                    var hit = SpongeRackSolid.Hit(moved, body.Body);
                    if (hit > 0.01)
                    {
                        pathHit = new(progress, body.Name, body.Tag, hit, body.Reference);
                        break;
                    }
                }
                if (pathHit != null)
                {
                    break;
                }
            }
        }
        m.PathCheck = new(pathHit, pathChecked);
        if (pathHit != null)
        {
            // A screw hit records a "screw" conflict with no obstacle; any other hit records the
            // part's tag and name.
            m.Conflicts.Add(pathHit.Reference
                ? new("screw", null)
                : new(pathHit.Tag, pathHit.Obstacle));
            // Screw hits point the error at w.zh with w.s and D as related fields; all other hits
            // point at hF with b.lip.
            w.Error("C-SPR-PATH-HIT", Phrase(
                "C-SPR-PATH-HIT",
                R(pathHit.Progress, 0),
                PathLabel(m, pathHit.Progress),
                pathHit.Obstacle,
                R(pathHit.Penetration, 2)),
                pathHit.Reference ? "w.zh" : "hF",
                pathHit.Reference ? new(["w.s", "D"], "pathHit", pathHit.Progress) : new(["b.lip"], "pathHit", pathHit.Progress));
        }
    }
}
