/*
 * Derives a bag-clip model's inputs from a template parameter dictionary: bag geometry with its
 * fold, seal and zip zones, the clip length from its style-specific part K, and the derived length
 * field that SyncDerived writes back. ResolveCore copies and validates the input, marks the
 * visible fields active, and narrows the bag.t range by unit. It then gets a model from an
 * evaluate delegate, which is EvaluateCached for Resolve and TryCached for ResolveQuick.
 * EvaluateCached and TryCached share a bounded cache keyed by InputKey: CacheIndex and CacheOrder
 * are only touched under CacheGate. The Check methods compare model values with the inputs and
 * report to a Collector, and some of them also write results back onto the model.
 */
using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

public static partial class BagClipParameterResolver {
    // 最終使用順で古いものから捨てる有界キャッシュである。
    // 容量を大きくすると部品番号の連続や高速切替えの再評価を避けやすくするが、
    // 大型部品を何寸法も閲覧した後にプロセスが長く保持するメモリも同じ
    // オーダーで増えるため、見直す際はメモリ計測も依頼する。
    public const int EvaluationCacheCapacity = 32;

    /// <summary>
    /// Tolerance for threshold comparisons such as "&gt; 1 - Eps", so that a value equal to the
    /// limit apart from rounding still passes.
    /// </summary>
    private const double Eps = 0.000000001;
    public const double GrooveWidth = 2.6;

    public const string ListSeparator = "、";

    /// <summary>
    /// Returns BagClipBag.Off as soon as bag.use is false, so none of the other bag or edge keys
    /// are read in that case.
    /// </summary>
    public static BagClipBag BagOf(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        if (!B(values, "bag.use")) return BagClipBag.Off;
        var width = N(values, "bag.w");
        var fold = E(values, "bag.fold");
        // The side-fold width only counts for fold "sides"; with any other fold sf is 0 and flat
        // equals width. Example: width 100 and sf 10 give flat 80.
        var sf = fold == "sides" ? N(values, "bag.sf") : 0;
        var flat = width - 2 * sf;
        var mode = E(values, "bag.by");
        var unit = E(values, "bag.tu");
        double t;
        double? nominal = null;
        int? layers = null;
        // Any mode other than "meas" takes the layered path: thickness is nominal times layer
        // count, so 0.05 with 4 layers gives t = 0.2.
        if (mode == "meas") {
            t = N(values, "bag.T");
        } else {
            nominal = ThicknessMm(values);
            // Math.Round defaults to round-half-to-even, so 2.5 layers becomes 2 and 3.5 becomes
            // 4.
            layers = (int)Math.Round(N(values, "bag.n"));
            t = nominal.Value * layers.Value;
        }
        // With no known bag.h, both h and hAvail stay null, and CheckBag and CheckCover then skip
        // their height checks.
        double? h = Known(values, "bag.h") ? N(values, "bag.h") : null;
        var hf = fold == "over" ? N(values, "bag.hf") : 0;
        var hAvail = h is null ? null : (double?)(h.Value - hf);
        var zones = new List<BagClipZone>();
        if (fold == "sides") {
            // A fold zone gets depth 2t only when mode is exactly "layers"; with measured
            // thickness its depth is left null.
            var depth = mode == "layers" ? 2 * t : (double?)null;
            // The edge zones are clamped to [0, flat]. With flat 80 and sf 10 they are [0,10] and
            // [70,80]; they overlap once sf exceeds flat/2.
            zones.Add(new(0, Math.Min(sf, flat), depth, "fold"));
            zones.Add(new(Math.Max(0, flat - sf), flat, depth, "fold"));
        }
        if (B(values, "edge.seal")) {
            var w = N(values, "edge.sw");
            // The seal thickness is optional, and the seal zones then carry a null depth.
            var st = Known(values, "edge.sT") ? N(values, "edge.sT") : (double?)null;
            zones.Add(new(0, Math.Min(w, flat), st, "seal"));
            zones.Add(new(Math.Max(0, flat - w), flat, st, "seal"));
        }
        // The zip runs from edge.zy to edge.zy + edge.zw, and its thickness is null when edge.zT
        // is unknown.
        var zip = B(values, "edge.zip") ? new BagClipZip(N(values, "edge.zy"), N(values, "edge.zy") + N(values, "edge.zw"), Known(values, "edge.zT") ? N(values, "edge.zT") : null) : null;
        // In "meas" mode the per-layer thickness field is NaN instead of reading bag.t.
        return new(true, width, flat, sf, fold, hf, t, mode, nominal, layers, unit, mode == "meas" ? double.NaN : N(values, "bag.t"), h, hAvail, zones, zip);
    }

    /// <summary>
    /// Reports only through the collector; with the bag off it adds a single info against bag.w and
    /// stops.
    /// </summary>
    private static void CheckBag(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, Collector w) {
        var bag = m.Bag;
        if (!bag.Use) {
            w.Info("N-BGC-BAG-OFF", Phrase("N-BGC-BAG-OFF"), "bag.w");
            return;
        }
        if (bag.Fold == "sides" && !(bag.W > 1 - Eps))
            w.Error("C-BGC-SIDE-FOLD-BIG", Phrase("C-BGC-SIDE-FOLD-BIG", R(bag.Sf, 2), R(bag.Wflat, 2), R(bag.W, 2)), "bag.sf");
        // The over-fold check runs only when a height is known, and it requires the available
        // height (h - hf) to exceed 1 within Eps.
        if (bag.Fold == "over" && bag.H is { } bh2 && !(bag.Havail > 1 - Eps))
            w.Error("C-BGC-OVER-FOLD-BIG", Phrase("C-BGC-OVER-FOLD-BIG", R(bag.Hf, 2), R(bh2, 2)), "bag.hf");
        if (bag.By == "layers" && bag.N is { } n) {
            // An over fold asks for at least 4 layers and other folds for 2. For example, 3 layers
            // with an over fold produces the hint, which is only an info and not an error.
            var need = bag.Fold == "over" ? 4 : 2;
            if (n < need) w.Info("N-BGC-LAYER-HINT", Phrase(bag.Fold == "over" ? "N-BGC-LAYER-HINT" : "N-BGC-LAYER-HINT.2", n), "bag.n");
        }
        // A side fold with measured thickness gives fold zones of unknown depth, so the user is
        // told about it.
        if (bag.Fold == "sides" && bag.By == "meas")
            w.Info("N-BGC-FOLD-MEAS-UNKNOWN", Phrase("N-BGC-FOLD-MEAS-UNKNOWN"), "bag.T");
    }

    /// <summary>
    /// Returns the radius, the inner radius, the root radius, the half jaw opening, the centre
    /// offset and the tool reach, and Ok is true only when the geometry closes.
    /// </summary>
    public static (double Radius, double Rx, double Rr, double Dj, double Pz, double ToolR, bool Ok) Root(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        var r = N(values, "e.Dl") / 2;
        var tl = N(values, "e.tl");
        var rx = r - tl;
        var rr = N(values, "e.rr");
        var g0 = N(values, "e.g0");
        var toe = N(values, "e.toe");
        // Example trace: Dl 20 gives r 10, tl 2 gives rx 8, rr 1, and g0 4 with toe 2 gives dj 3.
        // The radical is 81 - 16 = 65, so toolR = 10 + √65 ≈ 18.06.
        var dj = g0 / 2 + toe / 2;
        var pz = r;
        var radical = (rx + rr) * (rx + rr) - (dj + rr) * (dj + rr);
        // A non-positive radical yields NaN. That NaN flows into LengthK for the default style,
        // and SyncDerived and CheckFinite later detect it.
        var toolR = radical > 0 ? pz + Math.Sqrt(radical) : double.NaN;
        return (r, rx, rr, dj, pz, toolR, radical > 0 && rx > dj);
    }

    /// <summary>
    /// S01 and S02 sum their own part lengths; every other style uses the tool reach from Root
    /// (Item6) plus e.gl.
    /// </summary>
    public static double LengthK(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        return E(values, "style") switch {
            "S01" => N(values, "r.hl") + N(values, "r.ls") + N(values, "r.ov") + N(values, "r.lt") + N(values, "s.fl"),
            "S02" => N(values, "b.ls") + N(values, "b.le") + 2 * N(values, "l.ld"),
            _ => Root(values).Item6 + N(values, "e.gl"),
        };
    }

    public static BagClipLength LengthOf(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        var k = LengthK(values);
        var by = E(values, "len.by");
        // With "total", Le is derived as Lt - K, for example Lt 100 and K 30 give Le 70. Otherwise
        // Lt = Le + K.
        if (by == "total") {
            var lt = N(values, "len.Lt");
            return new(by, k, lt - k, lt);
        }
        var le = N(values, "len.Le");
        return new(by, k, le, le + k);
    }

    /// <summary>閲覧専用になる導出値のキー。編集から切り離す必要がある呼び出し元の判定に使う。</summary>
    public static IReadOnlyList<string> DerivedKeys => BagClipTemplateDefinition.DerivedKeys;

    /// <summary>
    /// 長さ K と全長から導出値を書き戻す。K が求まらない入力では複製をそのまま返す。
    /// 呼び出し側の辞書は複製されるため変更しない。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SyncDerived(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        // The copy uses ordinal keys and is always returned, whether or not it was updated.
        ArgumentNullException.ThrowIfNull(values);
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // If any of the four keys that LengthK or the write-back needs is absent, the copy is
        // returned untouched.
        if (!copy.ContainsKey("len.by") || !copy.ContainsKey("len.Le") || !copy.ContainsKey("len.Lt") || !copy.ContainsKey("style")) return copy;
        double k;
        // Only these two exception types are swallowed; any other exception reaches the caller.
        try { k = LengthK(copy); } catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException) { return copy; }
        // A NaN or infinite K, such as from a Root without a real solution, is not written back.
        if (!double.IsFinite(k)) return copy;
        // Uses the same relation as LengthOf, so the stored Le and Lt agree with what LengthOf
        // computes.
        if (E(copy, "len.by") == "total") copy["len.Le"] = new TemplateNumberValue(N(copy, "len.Lt") - k);
        else copy["len.Lt"] = new TemplateNumberValue(N(copy, "len.Le") + k);
        return copy;
    }

    /// <summary>
    /// Builds a cache key that does not depend on the order in which the dictionary enumerates its
    /// entries.
    /// </summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new System.Text.StringBuilder(values.Count * 16);
        foreach (var (k, v) in values.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            sb.Append(k).Append('=');
            switch (v) {
                case TemplateNumberValue n:
                    // The type tags keep number 1 and integer 1 distinct, and "R" formatting keeps
                    // every double bit-distinct in text.
                    sb.Append('n').Append(n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue i:
                    sb.Append('i').Append(i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue en:
                    sb.Append('e').Append(en.Value);
                    break;
                case TemplateBooleanValue b:
                    sb.Append(b.Value ? "b1" : "b0");
                    break;
                case TemplateTextValue t:
                    // Text values are prefixed with their length, so text containing '=' or the
                    // separator cannot be mistaken for further entries.
                    sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value);
                    break;
                default:
                    // Unhandled value types contribute only their type name, so two such values of
                    // the same type produce the same key text.
                    sb.Append('?').Append(v?.GetType().Name);
                    break;
            }
            sb.Append('\u001f');
        }
        return sb.ToString();
    }

    /// <summary>キャッシュヒット時に最終使用順を更新する。</summary>
    public static BagClipModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        // The key is built outside the lock; only the index lookup and reordering hold CacheGate.
        var key = InputKey(values);
        lock (CacheGate) {
            if (!CacheIndex.TryGetValue(key, out var node)) return null;
            // The front of CacheOrder is the most recently used entry, so a hit is moved there to
            // protect it from eviction.
            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    /// <summary>入力ごとの有界キャッシュを介して評価する。</summary>
    public static BagClipModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default) {
        var cached = TryCached(values);
        if (cached is not null) return cached;
        // Evaluation runs outside the lock, so two threads with the same input may both evaluate
        // it.
        var model = Evaluate(values, token);
        // A cancelled call throws here, so a result is never cached after cancellation.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate) {
            // If another thread stored this key in the meantime, its model is returned and the new
            // one is discarded, so callers share one instance.
            if (CacheIndex.TryGetValue(key, out var withinGateNode)) return withinGateNode.Value.Model;
            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // Evicts from the back until 32 entries remain; the 33rd distinct input removes the
            // least recently used one.
            while (CacheOrder.Count > EvaluationCacheCapacity) {
                var expired = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(expired.Value.Key);
            }
        }
        return model;
    }

    /// <summary>
    /// The evaluate delegate receives ResolveCore's ordinal copy, not the caller's dictionary.
    /// </summary>
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes = false, CancellationToken token = default)
        => ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>
    /// キャッシュ済みの評価だけを使い、改善案の試行評価を行わない表示経路。
    /// 未評価なら検査結果と改善案なしで返す。
    /// </summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ResolveCore(values, false, TryCached, CancellationToken.None);

    /// <summary>現在の入力条件で実際に効く項目だけを表示する（操作中に見る項目を減らす）。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        // These fields are always visible, even when bag.use is false.
        var keys = new HashSet<string>(StringComparer.Ordinal) { "style", "bag.use", "bag.w", "bag.h", "bag.fold", "bag.by", "edge.seal", "edge.zip", "len.by", "env.s" };
        var fold = E(values, "bag.fold");
        if (fold == "sides") keys.Add("bag.sf");
        if (fold == "over") keys.Add("bag.hf");
        if (E(values, "bag.by") == "meas") keys.Add("bag.T");
        else keys.UnionWith(["bag.tu", "bag.t", "bag.n"]);
        if (B(values, "edge.seal")) keys.UnionWith(["edge.sw", "edge.sT"]);
        if (B(values, "edge.zip")) keys.UnionWith(["edge.zy", "edge.zw", "edge.zT"]);
        keys.Add(E(values, "len.by") == "total" ? "len.Lt" : "len.Le");
        // Keys that ActiveKeys returns under the bag., edge. or len. prefixes are ignored, so the
        // rules above alone decide those groups.
        foreach (var key in ActiveKeys(values))
            if (!key.StartsWith("bag.", StringComparison.Ordinal) && !key.StartsWith("edge.", StringComparison.Ordinal) && !key.StartsWith("len.", StringComparison.Ordinal)) keys.Add(key);
        // Style S03 also shows its ev.* fields.
        if (E(values, "style") == "S03") keys.UnionWith(["ev.st", "ev.mat", "ev.dir", "ev.bag", "ev.act", "ev.obs", "ev.lim"]);
        return keys;
    }

    private static TemplateParameterResolution ResolveCore(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes, Func<IReadOnlyDictionary<string, TemplateParameterValue>, BagClipModel?> evaluate, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(values);
        var def = BagClipTemplateDefinition.Definition;
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every field starts inactive with the range from its definition; only the visible fields
        // are switched on below.
        var resolved = def.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var raw = TemplateParameterValidator.Validate(def, copy).Issues;
        // A missing parameter or a type, finite, allowlist or unknown issue returns early with the
        // raw issues only: no field is marked active and no evaluation runs.
        if (def.Parameters.Any(p => !copy.ContainsKey(p.Id)) || raw.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown")) {
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), raw.ToArray(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }
        foreach (var id in VisibleKeys(copy))
            if (resolved.TryGetValue(id, out var f)) resolved[id] = f with { IsActive = true };
        // The allowed range of bag.t depends on the thickness unit chosen in bag.tu.
        var (tmin, tmax) = BagClipTemplateDefinition.FieldRange("bag.t", E(copy, "bag.tu"));
        resolved["bag.t"] = resolved["bag.t"] with { Minimum = tmin, Maximum = tmax };
        var model = evaluate(copy);
        // A null model means a ResolveQuick cache miss, which returns the active fields with no
        // issues and no fixes.
        if (model is null) return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), [], new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        var fixes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each issue contributes only its first suggestion, and TryAdd keeps the first fix found
        // for a field when several issues point at it.
        if (withFixes) for (var i = 0; i < model.Issues.Count; i++) {
            var f = Fixes(copy, model, i, token);
            if (f is { Count: > 0 }) fixes.TryAdd(f[0].Field, f[0].Action);
        }
        var visible = new List<TemplateValidationIssue>(model.Issues);
        // Contexts are matched to Issues by index. Each issue is copied onto its related "Also"
        // fields that exist in the definition, unless that field already has an issue with the
        // same code.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++) {
            foreach (var also in model.Contexts[index].Also ?? []) if (resolved.ContainsKey(also) && !visible.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code)) visible.Add(model.Issues[index] with { ParameterId = also });
        }
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), visible, new ReadOnlyDictionary<string, string>(fixes));
    }

    private static void CheckCover(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, Collector w) {
        var bag = m.Bag;
        // A NaN width also fails !(W > 0), so the cover check is skipped.
        if (!bag.Use || !(bag.W > 0)) return;
        var len = m.Length;
        // The bag is centred on the segment midpoint. A segment of (10, 90) with W 40 gives the
        // span (30, 70).
        var c = (m.Segment.Item1 + m.Segment.Item2) / 2;
        m.BagSpan = (c - bag.W / 2, c + bag.W / 2);
        // leff is the length left over after the bag; Cover stores W, Leff, the margin per side
        // (leff/2) and the shortfall (-leff).
        var leff = m.Leff - bag.W;
        m.Cover = (bag.W, m.Leff, leff / 2, -leff);
        var path = len.By == "total" ? "len.Lt" : "len.Le";
        // Only a shortfall beyond 0.0005 is an error. Leff 44 with W 40 leaves 2 per side and
        // passes, while Leff 43 leaves 1.5 and triggers the tight warning.
        if (leff < -0.0005) {
            m.Conflicts.Add(new("cover", null, null));
            var sides = bag.Fold == "sides";
            var message = len.By == "total"
                ? Phrase(sides ? "C-BGC-COVER-SHORT" : "C-BGC-COVER-SHORT.2", R(bag.W, 2), R(m.Leff, 2), R(-leff, 2), R(len.Lt, 2), R(len.K, 2))
                : Phrase(sides ? "C-BGC-COVER-SHORT.3" : "C-BGC-COVER-SHORT.4", R(bag.W, 2), R(m.Leff, 2), R(-leff, 2));
            // The error is attached to whichever of Lt or Le the user edits in the current length
            // mode, with bag.w given in the extra context.
            w.Error("C-BGC-COVER-SHORT", message, path, new(["bag.w"], "coverShort"));
        } else if (leff / 2 < 2 - Eps)
            w.Warn("N-BGC-COVER-TIGHT", Phrase("N-BGC-COVER-TIGHT", R(leff / 2, 2), R(2, 2)), path);
        var Hneed = m.HneedValue;
        // The height check needs both a known available height and a finite required height.
        if (bag.Havail is { } ha && double.IsFinite(Hneed)) {
            var free = Hneed - ha;
            m.Hfree = (Hneed, ha, free);
            // For example, Hneed 30 with 25 available leaves 5 that cannot be met, which is
            // reported against bag.h.
            if (free > 0.0005) {
                m.Conflicts.Add(new("hfree", null, null));
                var usage = BagClipTemplateDefinition.StyleUsage(m.Style);
                w.Error("C-BGC-HFREE-SHORT", Phrase(bag.Fold == "over" ? "C-BGC-HFREE-SHORT" : "C-BGC-HFREE-SHORT.2", R(ha, 1), Phrase("why." + usage), R(Hneed, 1), Phrase(m.Style == "S01" ? "region.wrap" : "region.clamp"), R(free, 1)), "bag.h", new(null, "hfreeShort"));
            }
        }
        // With an over fold, a clamp deeper than the fold height only warns.
        if (bag.Fold == "over" && double.IsFinite(m.ClampDepth) && m.ClampDepth > bag.Hf + Eps)
            w.Warn("N-BGC-OVER-DEPTH", Phrase("N-BGC-OVER-DEPTH", R(m.ClampDepth, 1), R(bag.Hf, 2)), "bag.hf");
    }

    private static void CheckSpace(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, Collector w) {
        // The check is skipped when the model has no Space or its need is not finite.
        if (m.Space is not { Need: var need } space || !double.IsFinite(need)) return;
        var available = Known(values, "env.s") ? N(values, "env.s") : (double?)null;
        // The available space is recorded on the model even when it is unknown (null) or enough.
        m.Space = space with { Available = available };
        if (available is { } a && a < need - 0.0005) {
            m.Conflicts.Add(new("space", null, null));
            w.Error("C-BGC-SPACE-SHORT", Phrase("C-BGC-SPACE-SHORT", Phrase("dir." + space.Direction), R(need, 1), R(a, 1), R(need - a, 1)), "env.s");
        }
    }

    private static bool CheckFinite(BagClipModel m, Collector w) {
        // Each known style checks its own key dimensions; any other style falls through to the jaw
        // set.
        double[] numbers = m.Style switch {
            "S01" => [m.Leff, m.Ds, m.SleeveLength, m.Ro],
            "S02" => [m.Leff, m.SliderLength, m.BaseLength, m.ArmBottom],
            _ => [m.Leff, m.JawStart, m.JawEnd, m.BodyLength],
        };
        // Besides the key numbers, every vertex coordinate of every piece of every part must be
        // finite.
        if (numbers.All(double.IsFinite) && m.Parts.All(p => p.Pieces.All(s => s.Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z))))) return true;
        // Non-finite results are reported once, against len.Le, and the method returns false.
        w.Error("C-BGC-CALC-NAN", Phrase("C-BGC-CALC-NAN"), "len.Le");
        return false;
    }
}
