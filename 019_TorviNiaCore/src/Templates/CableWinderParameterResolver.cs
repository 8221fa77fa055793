/*
 * Turns a dictionary of template parameter values into field resolutions, fix suggestions and
 * switch previews for the cable winder template, built on an Evaluate routine that produces a
 * CableWinderModel. Models are kept in a small least-recently-used cache keyed by a canonical
 * string of the inputs. Resolve, Fixes and the preview methods share that cache through
 * EvaluateCached. ResolveCore marks which fields are active for the current style and end, then
 * attaches the model's issues and, on request, the actions produced by Fixes. Fixes builds
 * candidates for each issue and checks each one by re-evaluating a changed copy through Verify or
 * SeekValue; it emits "set:" action strings that Correct parses back into values. Phrases and
 * Fragments hold the display text used to word messages.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class CableWinderParameterResolver
{
    /// <summary>
    /// Upper bound on cached models; when an insert pushes the count past 24, the least recently
    /// used entries are dropped from the tail.
    /// </summary>
    public const int EvaluationCacheCapacity = 24;
    /// <summary>
    /// Length tolerance in mm for LengthSwitch: a remaining length down to -0.0005 still counts as
    /// non-negative, and a total up to 50000.0005 still counts as within the limit.
    /// </summary>
    private const double Tol = 0.0005;
    public const string ListSeparator = "、";

    // ---- 筛评估缓存（确定性纯函数绝不改变领域结果；缓存仅复用不可变结果，失败不缓存）----
    private static readonly object CacheGate = new();
    /// <summary>
    /// Recency list with the most recently used entry at the head; CacheIndex maps each key to its
    /// node so a hit can move to the front in constant time. The shown code touches both
    /// collections only while holding CacheGate.
    /// </summary>
    private static readonly LinkedList<(string Key, CableWinderModel Model)> CacheOrder = new();
    private static readonly Dictionary<string, LinkedListNode<(string Key, CableWinderModel Model)>> CacheIndex =
        new(StringComparer.Ordinal);
    private static readonly string[] StoreKeys = { "st.w", "st.l", "st.h" };

    /// <summary>键＝有序「编号＝类型:值」拼接，不含 token。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Entries are sorted by ordinal key, so two dictionaries with the same contents give the
        // same key whatever their insertion order.
        var sb = new StringBuilder(values.Count * 16);
        foreach (var (k, v) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Example: d as number 2.5 and style as enum S01 give "d=n2.5", a unit separator,
            // "style=eS01", and another unit separator.
            sb.Append(k).Append('=');
            switch (v)
            {
                // Each value carries a one-letter type tag, so integer 2 ("i2") and number 2
                // ("n2") give different keys; the "R" format keeps every double distinct in the
                // text.
                case TemplateNumberValue n: sb.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue i: sb.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue e: sb.Append('e').Append(e.Value); break;
                case TemplateBooleanValue b: sb.Append(b.Value ? "b1" : "b0"); break;
                // Text is length-prefixed, so a text containing '=' or the separator character
                // cannot imitate the encoding of another parameter.
                case TemplateTextValue t: sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value); break;
                default: sb.Append('?').Append(v?.GetType().Name); break;
            }
            sb.Append('\u001F'); // 参数间隔离，确保字段名/值的改变产生不同键
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the cached model for these inputs, or null on a miss, without evaluating. A hit
    /// moves its node to the head of the recency list, which is why this read takes the lock.
    /// </summary>
    public static CableWinderModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node)) return null;
            CacheOrder.Remove(node); CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    /// <summary>
    /// Cache-aware Evaluate. Evaluation runs outside the lock so concurrent callers do not block
    /// one another, and the key is computed again afterwards. An exception or a cancellation leaves
    /// before insertion, so only successful models enter the cache.
    /// </summary>
    public static CableWinderModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        var cached = TryCached(values);
        if (cached is not null) return cached;
        var m = Evaluate(values, token);   // 异常路径直接抛出，绝不缓存
        // A model that finishes after cancellation is neither cached nor returned.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (CacheIndex.TryGetValue(key, out var node)) return node.Value.Model; // 并发竞争：保留先到者
            // New entries go to the head. The loop then evicts from the tail until at most 24
            // remain, removing each key from CacheIndex together with its node so the two
            // collections stay in step.
            CacheIndex[key] = CacheOrder.AddFirst((key, m));
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!; CacheOrder.RemoveLast(); CacheIndex.Remove(last.Value.Key);
            }
        }
        return m;
    }

    // ---- 取数助手 ----
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// N accepts both number and integer values and widens integers to double; any other kind
    /// throws InvalidCastException carrying the id.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch
        {
            TemplateNumberValue n => n.Value,
            TemplateIntegerValue i => i.Value,
            _ => throw new InvalidCastException(id)
        };

    /// <summary>
    /// B and E cast directly, so a value of the wrong kind throws InvalidCastException.
    /// </summary>
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// T is lenient: a missing id or a non-text value yields an empty string instead of throwing.
    /// </summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values.GetValueOrDefault(id) is TemplateTextValue t ? t.Value : "";

    /// <summary>
    /// Formats numbers for messages. Values exact to two decimals print with at most two; otherwise
    /// up to six decimals are kept so a small difference stays visible. For example, 1.5 gives
    /// "1.5", 1.2345 gives "1.2345" and 2.0 gives "2".
    /// </summary>
    public static string F(double value)
    {
        var rounded = Math.Round(value, 2);
        var text = Math.Abs(value - rounded) > 1e-9
            ? value.ToString("0.######", CultureInfo.InvariantCulture)
            : rounded.ToString("0.##", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text; // 切断时先约成 0 的数不得显示带负号的 -0
    }

    /// <summary>面向用户数字：按位数远离零四舍五入，非有限值显示「—」。</summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        // Midpoints round away from zero, so 0.125 with two digits gives "0.13" and 2.5 with zero
        // digits gives "3". The '#' pattern drops trailing zeros.
        var rounded = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // A small negative that rounds to zero would print "-0"; it is shown as "0" instead.
        return rounded == "-0" ? "0" : rounded;
    }

    /// <summary>
    /// Round-trip invariant text, used in action strings so that double.Parse in Correct reads back
    /// exactly the same double.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Display label for a parameter id; falls back to the id itself when the definition has no
    /// such parameter.
    /// </summary>
    public static string Label(string id) => CableWinderTemplateDefinition.Definition.Parameters
        .FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>按真实款式取位置字段键（键名不等于字段名后缀）。</summary>
    public static string PosKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => CableWinderTemplateDefinition.PositionKey(E(values, "style"), key);

    /// <summary>
    /// Chooses which entry-width field applies at an end: "wn" for the narrow type, "wg" for every
    /// other type.
    /// </summary>
    public static string EntryKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string end)
        => E(values, end + ".type") == "narrow" ? "wn" : "wg";

    // ---- 适用性与自动重算 ----

    /// <summary>诊断码所属图层：make／clip／struct，其余为 wind。</summary>
    public static string Layer(string code)
        => code switch
        {
            _ when code is "N-WIND-EDGE-SHARP" or "N-WIND-DEF90" => "make",
            _ when code.StartsWith("C-WIND-CLIP", StringComparison.Ordinal) || code is "C-WIND-LAYERS-CLIP-B" or "C-WIND-BEND-CLIP"
                => "clip",
            _ when code.StartsWith("N-WIND-NARROW", StringComparison.Ordinal)
                   || code is "N-WIND-GUIDE-NOTE" or "N-WIND-CONN-RIGID" or "N-WIND-COVER-A" or "N-WIND-SIDE-INSERT" or "N-WIND-TAIL-SHORT"
                => "clip",
            _ when code.StartsWith("C-WIND-S", StringComparison.Ordinal) || code is "C-WIND-TURNS" or "C-WIND-LAYERS"
                => "struct",
            _ => "wind"
        };

    /// <summary>
    /// Returns the set of number fields in effect: the shared ones, the length field chosen by
    /// lexp, optional groups gated by their switches, the style's own non-position numbers, and,
    /// for each enabled end, its clip fields and style-dependent position fields.
    /// </summary>
    public static IReadOnlySet<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = E(values, "style");
        // Exactly one of Lw or Lt is active, chosen by lexp.
        var keys = new HashSet<string>(StringComparer.Ordinal) { "d", "LA", "LB", E(values, "lexp") == "wind" ? "Lw" : "Lt", "g", "me", "mx" };
        foreach (var j in new[] { "jA", "jB" })
            if (B(values, j + ".on")) keys.UnionWith(new[] { j + ".w", j + ".h", j + ".l", j + ".bd", j + ".bl" });
        if (E(values, "bsrc") != "none") keys.Add("Rb");
        if (B(values, "st.on")) keys.UnionWith(new[] { "st.w", "st.l", "st.h" });
        // Style-specific ids share the StyleKey prefix plus a dot. Ids containing ".p" are
        // position fields and are added per end below instead.
        var prefix = CableWinderTemplateDefinition.StyleKey(style) + ".";
        foreach (var p in CableWinderTemplateDefinition.Definition.Parameters)
            if (p.Id.StartsWith(prefix, StringComparison.Ordinal) && p.Kind == TemplateParameterKind.Number
                && !p.Id.Contains(".p", StringComparison.Ordinal)) keys.Add(p.Id);   // 仅数字字段
        var anyWall = false;
        foreach (var end in CableWinderTemplateDefinition.Ends) if (B(values, end + ".on"))
        {
            if (E(values, end + ".type") != "narrow") anyWall = true;                        // 非窄口需要装入余量
            keys.UnionWith(new[] { end + ".dl", end + "." + EntryKey(values, end), end + ".re", end + ".rce" });
            // Non-flat styles position a clip by angle, and end B also gets the "pB.c" field; flat
            // styles use the ".s" and ".c" pair.
            if (!CableWinderTemplateDefinition.IsFlat(style))
            { keys.Add(prefix + "p" + end + ".ang"); if (end == "B") keys.Add(prefix + "pB.c"); }
            else
            {
                keys.UnionWith(new[] { prefix + "p" + end + ".s", prefix + "p" + end + ".c" });
                // site 是拒绝，不是自由参数：不进入 active，否则误判「参数非法」
            }
        }
        // ci becomes active as soon as any enabled end is not narrow.
        if (anyWall) keys.Add("ci");
        return keys;
    }

    /// <summary>
    /// Canonical fingerprint of generated geometry. It hashes the style, thickness, outline loop,
    /// flange loops with their shape numbers, and each clip's end and rce with SHA-256 into
    /// lowercase hex. Numbers are rounded to millionths first, so float noise below that does not
    /// change the hash.
    /// </summary>
    static string GeometryKey(string style, CableWinderShape shape,
        IReadOnlyList<CableWinderVertex>? loop,
        Dictionary<string, IReadOnlyList<CableWinderVertex>>? flanges,
        IReadOnlyList<CableWinderClip> clips)
    {
        var sb = new StringBuilder();
        sb.Append("F11|").Append(1).Append('|').Append(style).Append('|').Append(K(shape.T));
        if (loop is not null) Loop(loop);
        // Both "bot" and "top" entries must exist in flanges; they are appended in this fixed
        // order so the key does not depend on dictionary order.
        if (flanges is not null) { sb.Append("|s4:").Append(K(shape.FlangeR)).Append(',').Append(K(shape.DrumR)).Append(',').Append(K(shape.Win)).Append(',').Append(K(shape.Tf)).Append(',').Append(K(shape.FlangeRound)); foreach (var f in new[] { "bot", "top" }) { sb.Append('|').Append(f); Loop(flanges[f]); } }
        foreach (var c in clips) sb.Append("|c:").Append(c.End).Append(',').Append(K(c.Rce));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));

        // Each vertex contributes x, y, radius and limit. The limit is capped at 1e6 before
        // quantising, so a very large or infinite limit gives one stable token.
        void Loop(IReadOnlyList<CableWinderVertex> l)
        { foreach (var v in l) sb.Append('|').Append(K(v.P.X)).Append(',').Append(K(v.P.Y)).Append(',').Append(K(v.R)).Append(',').Append(K(Math.Min(v.Lim, 1e6))); }

        // Scales to millionths and rounds to an integer string; for example, 1.2345678 becomes
        // "1234568". Positive infinity is written as "inf", and a rounded -0 becomes "0".
        static string K(double x)
        {
            if (double.IsPositiveInfinity(x)) return "inf";
            var i = Math.Round(x * 1_000_000).ToString("0", CultureInfo.InvariantCulture);
            return i == "-0" ? "0" : i;
        }
    }

    /// <summary>
    /// Full resolution: cache misses are evaluated and cached through EvaluateCached, and fixes are
    /// computed when withFixes is set.
    /// </summary>
    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string currentEnd = "A",
        bool withFixes = false,
        CancellationToken token = default)
        => ResolveCore(values, currentEnd, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>只计算 demand 与类型的轻量生效集合（缓存命中即用，miss 不求值）。</summary>
    public static TemplateParameterResolution ResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string currentEnd = "A")
        => ResolveCore(values, currentEnd, false, TryCached, CancellationToken.None);

    /// <summary>
    /// Shared body of Resolve and ResolveQuick. The evaluate delegate decides whether a cache miss
    /// triggers evaluation (Resolve) or yields null (ResolveQuick).
    /// </summary>
    static TemplateParameterResolution ResolveCore(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string currentEnd,
        bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, CableWinderModel?> evaluate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var def = CableWinderTemplateDefinition.Definition;
        // Works on an ordinal copy, so lookups and the returned dictionary do not depend on the
        // caller's comparer or on later changes to the caller's dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every defined field starts inactive with its defined minimum and maximum; the ON calls
        // below only ever switch fields on.
        var fields = def.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(def, copy).Issues;
        // A missing parameter or a type, finite, allowlist or unknown issue would let the E, N and
        // B casts below fail. In that case the method returns the raw validation issues with every
        // field inactive and no notes.
        if (def.Parameters.Any(p => !copy.ContainsKey(p.Id)) || issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), issues.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        var style = E(copy, "style");
        var sk = CableWinderTemplateDefinition.StyleKey(style);
        // Any currentEnd other than "B" is treated as "A".
        var cur = currentEnd == "B" ? "B" : "A";
        // ON marks each listed id active when enabled is true; ids not in the definition are
        // ignored.
        void ON(bool enabled, params string[] ids)
        {
            foreach (var k in ids) if (enabled && fields.TryGetValue(k, out var f)) fields[k] = f with { IsActive = true };
        }
        ON(true, "style", "lexp", "unit", "fit", "bsrc", "d", "LA", "LB", "g", "me", "mx", "jA.on", "jB.on", "st.on");
        ON(E(copy, "lexp") == "wind", "Lw"); ON(E(copy, "lexp") != "wind", "Lt");
        foreach (var j in new[] { "jA", "jB" }) ON(B(copy, j + ".on"), j + ".w", j + ".h", j + ".l", j + ".bd", j + ".bl");
        ON(E(copy, "bsrc") != "none", "Rb");
        ON(B(copy, "st.on"), "st.w", "st.l", "st.h");
        // Every non-position field of the current style becomes active, whatever its kind;
        // ActiveKeys, by contrast, keeps numbers only.
        foreach (var p in def.Parameters)
            if (p.Id.StartsWith(sk + ".", StringComparison.Ordinal) && !p.Id.Contains(".p", StringComparison.Ordinal)) ON(true, p.Id);
        ON(true, cur + ".on");
        // Only the current end's clip fields are switched on, and only while that end is enabled;
        // the other end's fields stay inactive in this resolution.
        if (B(copy, cur + ".on"))
        {
            ON(true, cur + ".type", cur + ".dl", cur + "." + EntryKey(copy, cur), cur + ".re", cur + ".rce", sk + ".p" + cur + ".site");
            if (CableWinderTemplateDefinition.IsFlat(style)) ON(true, sk + ".p" + cur + ".s", sk + ".p" + cur + ".c");
            else { ON(true, sk + ".p" + cur + ".ang"); ON(cur == "B", "s4.pB.c"); }
            // Here ci is active only when the current end's type is "guide".
            ON(E(copy, cur + ".type") == "guide", "ci");
        }
        // 两端 dl 的下限统一取 0
        foreach (var end in CableWinderTemplateDefinition.Ends)
        { var f = fields[end + ".dl"]; fields[end + ".dl"] = f with { Minimum = 0 }; }
        // This runs after the field flags are set, so the quick path still returns the active set
        // on a cache miss.
        var model = evaluate(copy);
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (model is null)
        {
            // 轻量路径（values-only）只返回生效集合与类型结果；骨架未就绪，不宣称任何几何判定
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), Array.Empty<TemplateValidationIssue>(),
                new ReadOnlyDictionary<string, string>(notes));
        }
        // When several fixes target the same field, TryAdd keeps the first, which follows issue
        // order and then candidate order from Fixes.
        if (withFixes)
            foreach (var f in Fixes(copy, model, token))
                notes.TryAdd(f.Field, f.Action); // 键＝受影响字段；条目是动作键，只由 Correct 解释

        // Issues and Contexts are paired by index because Collector adds them together; issues
        // beyond the contexts' count get no extra attachments.
        var issuesOut = new List<TemplateValidationIssue>(model.Issues);
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
                if (fields.ContainsKey(also) && !issuesOut.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                    issuesOut.Add(model.Issues[index] with { ParameterId = also }); // 同一诊断也挂到关联字段上

        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields), issuesOut.ToArray(),
            new ReadOnlyDictionary<string, string>(notes));
    }

    /// <summary>
    /// Identity used to compare issues before and after a change: code plus end. The same code at A
    /// and at B counts as two issues, and a null end gives a tag ending in "|".
    /// </summary>
    static string Tag(TemplateValidationIssue issue, CableWinderIssueContext context) => issue.Code + "|" + context.End;

    // ---- 修正候选（等号集／阈值搜索）----

    /// <summary>按诊断码列出可调参数的候选；未列出的诊断不生成候选。</summary>
    static List<Candidate> Candidates(IReadOnlyDictionary<string, TemplateParameterValue> values,
        TemplateValidationIssue issue, CableWinderIssueContext context)
    {
        // Candidates are appended in a fixed order, and Fixes keeps the first three that pass, so
        // the order here sets the preference.
        var list = new List<Candidate>();
        var style = E(values, "style");
        var sk = CableWinderTemplateDefinition.StyleKey(style);
        var code = issue.Code;
        var end = context.End;
        var d = N(values, "d");
        // fxd adds a seek candidate with no fixed set: the key resolved through PositionKey, a
        // direction of +1 or -1, and a step size. Its code doubles as its label.
        void fxd(string key, int dir, double step, string code) => list.Add(new(code, code, null, CableWinderTemplateDefinition.PositionKey(style, key), dir, step));
        // fxe adds a fixed candidate whose whole set of field values is checked in a single
        // evaluation.
        void fxe(string code, string label, params (string, double)[] set) => list.Add(new(code, label, set.ToDictionary(p => p.Item1, p => p.Item2, StringComparer.Ordinal)));
        // Rounds up to the next 0.1. The 1e-9 keeps an exact tenth such as 4.0 at 4.0 instead of
        // float noise bumping it to 4.1; 4.23 becomes 4.3.
        double Up(double v) => Math.Ceiling(v * 10 - 1e-9) / 10; // 向上取到 0.1
        if (code == "C-WIND-LAYERS-CLIP-B")
        { fxd("pB.c", -1, .1, "pB.c-"); fxd("s4.Df", 1, 1, "s4.Df+"); }
        if (code is "C-WIND-CAPACITY" or "C-WIND-LAYERS" or "C-WIND-TURNS")
        {
            if (style == "S01") { fxd("s1.We", 1, 1, "s1.We+"); fxd("s1.L", 1, 1, "s1.L+"); fxd("s1.T", 1, .5, "s1.T+"); }
            if (style == "S02") { fxd("s2.nd", 1, .5, "s2.nd+"); fxd("s2.L", 1, 1, "s2.L+"); fxd("s2.nw", 1, 1, "s2.nw+"); }
            if (style == "S03") { fxd("s3.nd", 1, .5, "s3.nd+"); fxd("s3.L", 1, 1, "s3.L+"); fxd("s3.nw", 1, 1, "s3.nw+"); }
            if (style == "S04") { fxd("s4.Df", 1, 1, "s4.Df+"); fxd("s4.Win", 1, 1, "s4.Win+"); fxd("s4.Dd", -1, 1, "s4.Dd-"); }
        }
        if (code == "C-WIND-BEND-WIND")
        {
            // q is the required bend radius minus half the cable diameter, rounded up to 0.1; Rb =
            // 5 and d = 2 give 4.0.
            var q = Up(N(values, "Rb") - d / 2);
            // S03 换组转弯处改调坡道长度，不调翻面圆角
            var switchTurn = context.Where == "turn" && style == "S03";
            if (switchTurn) fxd("s3.lr", 1, .5, "s3.lr+");
            // Thickness and waist width are raised to at least 2q, since the S1-RW rule below
            // limits the rounding to half the smaller of the two.
            if (style == "S01") fxe("s1.rw-bend", "", ("s1.rw", q), ("s1.T", Math.Max(N(values, "s1.T"), 2 * q)), ("s1.Ww", Math.Max(N(values, "s1.Ww"), 2 * q)));
            if (style == "S02") fxe("s2.rf-bend", "", ("s2.rf", q), ("s2.t", Math.Max(N(values, "s2.t"), 2 * q)));
            if (style == "S03" && !switchTurn) fxe("s3.rt-bend", "", ("s3.rt", q), ("s3.T", Math.Max(N(values, "s3.T"), 2 * q)));
            // For S04 the drum diameter Dd is set to ceil(2q). The second option moves Df by the
            // same amount, keeping Df minus Dd unchanged: q = 4.3, Dd = 6 and Df = 20 give Dd = 9
            // and Df = 23.
            if (style == "S04")
            { var df = Math.Ceiling(2 * q); fxe("s4.Dd-bend", "", ("s4.Dd", df)); fxe("s4.Dd-Df-bend", "", ("s4.Dd", df), ("s4.Df", N(values, "s4.Df") + df - N(values, "s4.Dd"))); }
        }
        // 卡位腔口转折半径不足：调腔口圆润，板厚不够时一并加厚
        if (code == "C-WIND-BEND-CLIP" && end is not null)
        {
            var q = Up(N(values, "Rb") - d / 2);
            // Thickness field of the plate that carries the clip: s4.tf for S04, s2.t for S02,
            // otherwise the style prefix plus ".T".
            var thick = style == "S04" ? "s4.tf" : style == "S02" ? "s2.t" : sk + ".T";
            var cur = N(values, thick);
            // When 2q exceeds the current thickness, one candidate raises rce to q and the
            // thickness to 2q together; otherwise only rce changes.
            if (2 * q > cur) fxe("rce-bend-thick", "", (end + ".rce", q), (thick, 2 * q));
            else fxe("rce-bend", "", (end + ".rce", q));
        }
        // The string list after "code is" forms one pattern, so these candidates need a non-null
        // end and one of the listed clip codes.
        if (end is not null && code is "C-WIND-CLIP-WALL" or "C-WIND-CLIP-LIP" or "C-WIND-CLIP-LEAD" or "C-WIND-CLIP-COVER" or "C-WIND-CLIP-EDGE" or "C-WIND-CLIP-OVERLAP")
        {
            if (CableWinderTemplateDefinition.IsFlat(style))
            {
                // On flat styles the .c offset is tried in both directions, except for the edge
                // code.
                if (code != "C-WIND-CLIP-EDGE") { fxd("p" + end + ".c", 1, .1, "p.c+"); fxd("p" + end + ".c", -1, .1, "p.c-"); }
                var p = CableWinderTemplateDefinition.PositionKey(style, "p" + end + ".s");
                var dir = N(values, p) > 0 ? -1 : 1;   // 先朝 0 的方向推，再试另一侧
                fxd("p" + end + ".s", dir, .5, dir > 0 ? "p.s+" : "p.s-"); fxd("p" + end + ".s", -dir, .5, dir > 0 ? "p.s-" : "p.s+");
            }
            else
            { if (end == "B") { fxd("pB.c", -1, .1, "p.c-"); fxd("pB.c", 1, .1, "p.c+"); } fxd("p" + end + ".ang", 1, 5, "p.ang+"); fxd("p" + end + ".ang", -1, 5, "p.ang-"); if (code == "C-WIND-CLIP-LIP") fxd(end + ".re", -1, .1, "re-"); }
        }
        // Raises the guide entry width to d plus ci, rounded up to 0.001: d = 2.5 and ci = 0.3
        // give 2.8.
        if (end is not null && code == "C-WIND-CLIP-GUIDE")
            fxe("wg-guide", "", (end + ".wg", Math.Ceiling((d + N(values, "ci")) * 1000 - 1e-9) / 1000));
        // Sets dl so that the cavity, d plus dl, equals the current entry width: entry 3.2 with d
        // = 3 gives dl = 0.2.
        if (end is not null && code == "C-WIND-CLIP-ENTRY-WIDER")
            fxe("dl-entry", "", (end + ".dl", Math.Round(N(values, end + "." + EntryKey(values, end)) - d, 3)));
        if (end is not null && code == "C-WIND-CLIP-NEGATIVE") fxe("dl-zero", "", (end + ".dl", 0));
        if (end is not null && code == "C-WIND-CLIP-RCE")
        { var thk = style == "S04" ? N(values, "s4.tf") : N(values, sk + (style == "S02" ? ".t" : ".T")); fxe("rce-half", "", (end + ".rce", Math.Round(thk / 2, 3))); }
        // Each "-half" candidate sets a rounding to exactly half of its governing thickness,
        // rounded to three decimals.
        if (code == "C-WIND-S2-RF") fxe("s2.rf-half", "", ("s2.rf", Math.Round(N(values, "s2.t") / 2, 3)));
        if (code == "C-WIND-S3-RT") fxe("s3.rt-half", "", ("s3.rt", Math.Round(N(values, "s3.T") / 2, 3)));
        if (code == "C-WIND-S4-RR") fxe("s4.rr-half", "", ("s4.rr", Math.Round(N(values, "s4.tf") / 2, 3)));
        if (code == "C-WIND-S1-RW") fxe("s1.rw-half", "", ("s1.rw", Math.Round(Math.Min(N(values, "s1.T"), N(values, "s1.Ww")) / 2, 3)));
        if (code == "C-WIND-S3-RAMP") { fxd("s3.lr", -1, .5, "s3.lr-"); fxd("s3.L", 1, 1, "s3.L+"); }

        return list;
    }

    /// <summary>
    /// Set holds the fixed values of an fxe candidate; when Set is null, the candidate is a seek
    /// along SeekKey by Dir times Step.
    /// </summary>
    private sealed record Candidate(string Code, string Label, IReadOnlyDictionary<string, double>? Set, string? SeekKey = null, int Dir = 0, double Step = 0);

    /// <summary>候选验证：在同一输入副本上只改等号集的数值，重新评估并比较。</summary>
    static (bool Remains, bool NoNew, int Count) Verify(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, double> set, string key0,
        IReadOnlySet<string> before, CancellationToken token)
    {
        // Overwrites each listed key with a number value on a fresh copy and calls Evaluate
        // directly, so trial inputs never enter the cache.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var (key, value) in set) copy[key] = new TemplateNumberValue(value);
        var model = Evaluate(copy, token);
        var done = false; var new_ = false;
        for (var k = 0; k < model.Issues.Count; k++)
        {
            var t = Tag(model.Issues[k], k < model.Contexts.Count ? model.Contexts[k] : new CableWinderIssueContext(null, null, null, 0, 0, null));
            // Remains means the target tag is still present; any tag that is absent from the
            // original set counts as new.
            if (t == key0) done = true; else if (!before.Contains(t)) new_ = true;
        }
        // NoNew is true only when the target is gone and no new tag appeared. Count is the total
        // number of issues left, later shown with the fix.
        return (done, !done && !new_, model.Issues.Count);
    }

    /// <summary>
    /// Finds the smallest step count n in direction dir that removes the target issue and adds no
    /// new one. It returns v0 + dir·step·n together with the issue count at that value.
    /// </summary>
    static (double Value, int Count)? SeekValue(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, int dir, double step, string key0,
        IReadOnlySet<string> before, CancellationToken token)
    {
        var def = CableWinderTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == key);
        // Only number-valued fields present in the definition can be sought; integer or missing
        // fields give null.
        if (def is null || values.GetValueOrDefault(key) is not TemplateNumberValue start) return null;
        var v0 = start.Value;
        var hi0 = def.Maximum ?? double.MaxValue; var lo0 = def.Minimum ?? double.MinValue;
        // cap is the room left to the defined bound, or to the double range when there is no
        // bound. Example: v0 = 2, step 0.5, dir +1 and maximum 10 give cap 8 and maxSteps 16.
        var cap = dir > 0 ? hi0 - v0 : v0 - lo0;
        var maxSteps = (int)Math.Floor(cap / step + 1e-9);
        if (maxSteps < 1) return null;                                   // 已在或越过现行范围边界，也无处可退
        double V(int n) => Math.Round(v0 + dir * step * n, 3);           // 三位收口：避免二分尾巴成丑数
        // 假定单调：先倍增找包围，再二分
        (bool Done, bool Clear, int Count) Eval(int n)
        {
            token.ThrowIfCancellationRequested();
            return Verify(values, new Dictionary<string, double> { [key] = V(n) }, key0, before, token);
        }
        // Doubling phase: tries n = 1, 2, 4, 8 and so on, capped at maxSteps, until the issue
        // disappears. lo is the last n where it remained and hi the first where it did not. If it
        // never disappears by maxSteps, this direction has no fix.
        var lo = 0; var hi = -1;
        for (var step2 = 1; ; step2 *= 2)
        {
            var n = Math.Min(step2, maxSteps);
            if (n <= lo) return null; // 过界
            if (!Eval(n).Done) { hi = n; break; }
            lo = n;
            if (n == maxSteps) return null;
        }
        // Bisection leaves hi as the smallest n where the issue is gone, assuming it stays gone
        // for larger n. In the example, if it first clears at n = 5, doubling stops at hi = 8 with
        // lo = 4, and bisection tries 6 and then 5.
        while (hi - lo > 1) { var mid = (lo + hi) / 2; if (Eval(mid).Done) lo = mid; else hi = mid; }
        // 按 1 个单位（角度 5°）量化找首个「解消且无新增」的取值，至多试 48 次
        var preferred = Math.Max(1, (int)Math.Round((def.Unit == "°" ? 5 : 1) / step));
        var nearLo = hi - 1; var pick = -1; var pickCount = 0;
        // Scans upward from hi in steps of preferred, never past maxSteps and at most 48 tries,
        // for the first value that also adds no new issue; nearLo tracks the last value that did
        // not qualify.
        for (int n = hi, tries = 0; n <= maxSteps && tries < 48; n = Math.Min(maxSteps, n + preferred), tries++)
        {
            var e = Eval(n);
            if (e.Clear) { pick = n; pickCount = e.Count; break; }
            nearLo = n;
            if (n == maxSteps) break;
        }
        if (pick < 0) return null;                                        // 沿本方向到边界都没有零新增的量化值
        // Bisects back between nearLo and pick to the smallest qualifying n, so the result can
        // fall between whole units.
        while (pick - nearLo > 1)
        {
            var mid = (pick + nearLo) / 2; var e = Eval(mid);
            if (e.Clear) { pick = mid; pickCount = e.Count; } else nearLo = mid;
        }
        return (V(pick), pickCount);
    }

    /// <summary>按问题出现次序，对每个（诊断码, 端）给出 0～3 条安全候选。</summary>
    public static IReadOnlyList<CableWinderFix> Fixes(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? evaluated = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Reuses the model passed in by ResolveCore when there is one; otherwise evaluates through
        // the cache.
        var before_model = evaluated ?? EvaluateCached(values, token);
        var fixes = new List<CableWinderFix>();
        // A valid model, or one without geometry, gets no fixes.
        if (before_model.IsValid || !before_model.HasGeometry) return fixes;
        // Tags of all issues before any change; Verify uses this baseline to tell new issues from
        // existing ones.
        var before = new HashSet<string>(StringComparer.Ordinal);
        for (var k = 0; k < before_model.Issues.Count; k++)
            before.Add(Tag(before_model.Issues[k], k < before_model.Contexts.Count ? before_model.Contexts[k] : new CableWinderIssueContext(null, null, null, 0, 0, null)));
        var done_issue = new HashSet<string>(StringComparer.Ordinal);
        for (var j = 0; j < before_model.Issues.Count; j++)
        {
            token.ThrowIfCancellationRequested();
            var issue = before_model.Issues[j];
            var context = j < before_model.Contexts.Count ? before_model.Contexts[j] : new CableWinderIssueContext(null, null, null, 0, 0, null);
            var key0 = Tag(issue, context);
            // 同一 (编号, 端) 的两条越线只给一份候选；去重必须先于枚举，否则筛评估是它的 N 倍
            if (!done_issue.Add(key0)) continue;
            var candidates = Candidates(values, issue, context);
            if (candidates.Count == 0) continue;   // 无安全方向：不提供候选
            // One slot per candidate, so parallel results can be read back in candidate order; a
            // slot left at default means the candidate failed.
            var outcome = new (IReadOnlyDictionary<string, double>? Set, int Count)[candidates.Count];
            // Candidates are evaluated in parallel; each iteration writes only its own slot, and
            // the token cancels the loop.
            System.Threading.Tasks.Parallel.For(0, candidates.Count,
                new System.Threading.Tasks.ParallelOptions { CancellationToken = token }, k =>
            {
                var c = candidates[k];
                if (c.Set is not null)
                {
                    var v = Verify(values, c.Set, key0, before, token);
                    // A fixed set is kept only if it clears the issue without adding any new ones;
                    // otherwise the slot stays empty.
                    outcome[k] = v.NoNew ? (c.Set, v.Count) : default;
                }
                else
                if (SeekValue(values, c.SeekKey!, c.Dir, c.Step, key0, before, token) is { } found)
                    outcome[k] = (new Dictionary<string, double>(StringComparer.Ordinal) { [c.SeekKey!] = found.Value }, found.Count);
            });
            // 按候选次序取前三条合格者
            var kept = 0;
            var accepted = new List<IReadOnlyDictionary<string, double>>();
            for (var k = 0; k < candidates.Count && kept < 3; k++)
            {
                var set = outcome[k].Set;
                if (set is null) continue;
                // Sets count as equal when they have the same number of keys and every key has the
                // exact same double value.
                if (accepted.Any(u => u.Count == set.Count
                    && u.All(p => set.TryGetValue(p.Key, out var v) && v == p.Value))) continue; // 同字段同值不重复
                accepted.Add(set);
                var c = candidates[k];
                var from = new List<string>();
                // For seek candidates, the shown values are the old and new value of the single
                // field; for fixed sets, they are only the new values.
                if (c.SeekKey is not null) { from.Add(F(N(values, c.SeekKey))); from.Add(F(set[c.SeekKey])); }
                else foreach (var (_, v) in set) from.Add(F(v));
                // The action is "set:" followed by key=value pairs joined by ';' in round-trip
                // text, for example "set:A.dl=0.2".
                var action = "set:" + string.Join(";", set.Select(p => p.Key + "=" + Invariant(p.Value)));
                // Each fix records the issue's code and field, the candidate code, the shown
                // values, a readable "label → value" summary joined by the list mark, the action,
                // and the issue count after the change.
                fixes.Add(new(issue.Code, issue.ParameterId, c.Code, from,
                    string.Join("、", set.Select(p => Label(p.Key) + " → " + F(p.Value))), action, outcome[k].Count));
                kept++;
            }
        }
        return fixes;
    }

    /// <summary>
    /// Applies an action produced by Fixes to a copy of the values. In "set:A.dl=0.2;A.rce=0.8"
    /// each key must already exist, and the new value keeps the old value's kind: numbers parse
    /// with invariant culture, enums take the raw text, and booleans go through bool.Parse.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        var result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Empty parts, such as one after a trailing ';', are skipped; a part with nothing before
        // '=' is rejected.
        foreach (var part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            if (index <= 0) throw new NotSupportedException("修正动作格式无效。");
            var key = part[..index];
            if (!result.TryGetValue(key, out var old)) throw new NotSupportedException("修正动作引用了未知参数。");
            var raw = part[(index + 1)..];
            // Integer and text fields cannot be set this way, and bad number or boolean text
            // throws from Parse; since result is local, a half-applied copy is never returned.
            result[key] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(raw),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不支持该参数类型。")
            };
        }
        return result;
    }

    // ---- 切换与对调预览 ----
    static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>不应用任何改动：预览切换到 <paramref name="to"/> 款式后的裸件外形、容量、圈数与卡位座。</summary>
    public static CableWinderStyleSwitch StyleSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var from = E(values, "style");
        // The draft differs from the input only in style, so the preview shows what the same other
        // values give under the target style.
        var draft = Copy(values); draft["style"] = new TemplateEnumValue(to);
        // Capacity is reported only when the lane checks produced no issues and a path exists.
        double? Cap(CableWinderModel m) => m.Lanes is { Issues.Count: 0 } && m.Path is { } p ? p.Capacity : null;
        int? Turns(CableWinderModel m) => m.Path?.Used?.TurnsInt;
        var before = EvaluateCached(values, token);        // 同一输入指纹命中缓存，切回/预览不重评
        var after = EvaluateCached(draft, token);
        var sk = CableWinderTemplateDefinition.StyleKey(to);
        (string Site, double? Ang) Site(string end)
        {
            // Reads the target style's site enum for this end from the draft; this throws if that
            // field is missing or is not an enum.
            var site = E(draft, sk + ".p" + end + ".site");
            // 仅 S04 有角度字段
            double? ang = to == "S04" ? N(draft, sk + ".p" + end + ".ang") : null;
            return (site, ang);
        }
        return new()
        {
            From = from, To = to, Draft = draft,
            BareFrom = before.Envelope, BareTo = after.Envelope,
            CapacityFrom = Cap(before), CapacityTo = Cap(after),
            TurnsFrom = Turns(before), TurnsTo = Turns(after),
            SiteA = Site("A"), SiteB = Site("B"),
            Errors = after.Issues,
        };
    }

    /// <summary>
    /// Previews a change of lexp without applying it, converting between total length Lt and wound
    /// length Lw by way of the two kept end lengths LA and LB.
    /// </summary>
    public static CableWinderLengthSwitch LengthSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // 当前生效的长度字段有误时只报告，不换算
        var own = E(values, "lexp") == "wind" ? "Lw" : "Lt";
        // Only problems on LA, LB or the currently active length field block the switch.
        var bad = TemplateParameterValidator.Validate(CableWinderTemplateDefinition.Definition, values)
            .Issues.Where(i => i.ParameterId is "LA" or "LB" || i.ParameterId == own).ToArray();
        var a = N(values, "LA"); var b = N(values, "LB");
        if (bad.Length > 0) return new() { To = to, Blocked = true, Reason = "invalid", Invalid = bad, Lengths = (N(values, "Lt"), a, b, N(values, "Lw")) };
        var draft = Copy(values); draft["lexp"] = new TemplateEnumValue(to);
        if (to == "wind")
        {
            // Example: Lt = 1000, LA = 150 and LB = 200 give Lw = 650; if LA + LB were 1200, the
            // result would be -200 and blocked as negative.
            var lt = N(values, "Lt"); var w = lt - a - b;
            // 待绕为负保留真符号，只做禁用
            if (w < -Tol) return new() { To = to, Blocked = true, Reason = "negative", Lengths = (lt, a, b, w) };
            // Rounded to six decimals to drop float noise left by the subtraction.
            var value = Math.Round(w, 6);
            draft["Lw"] = new TemplateNumberValue(value);
            return new() { To = to, Value = value, Lengths = (lt, a, b, value), Draft = draft };
        }
        else
        {
            var lw = N(values, "Lw"); var total = lw + a + b;
            // The total may not exceed 50000 plus the tolerance; a blocked result reports the
            // unrounded total.
            if (total > 50_000 + Tol) return new() { To = to, Blocked = true, Reason = "max", Lengths = (total, a, b, lw) };
            var value = Math.Round(total, 6);
            draft["Lt"] = new TemplateNumberValue(value);
            return new() { To = to, Value = value, Lengths = (value, a, b, lw), Draft = draft };
        }
    }

    /// <summary>预览把 <paramref name="end"/> 端卡位切换为 <paramref name="to"/> 类型后的入口、余量与诊断。</summary>
    public static CableWinderClipTypeSwitch ClipTypeSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string end, string to, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var draft = Copy(values);
        draft[end + ".type"] = new TemplateEnumValue(to);
        // depth is the cavity size, the cable diameter d plus the end's dl.
        var d = N(values, "d"); var dl = N(values, end + ".dl"); var depth = d + dl;
        // 当前入口宽度与换型后入口宽度分开报告
        var wEntry = N(values, end + "." + EntryKey(values, end));
        // Width field that the new type would use, read from the draft, which matches the input
        // except for the type.
        var wTo = N(draft, end + "." + (to == "narrow" ? "wn" : "wg"));
        // Goes through the cache, so repeated previews of the same draft reuse one model.
        var model = EvaluateCached(draft, token);
        // Keeps only issues whose context names this end; issues past the contexts' count are
        // dropped.
        var err = model.Issues
            .Where((issue, i) => i < model.Contexts.Count && model.Contexts[i].End == end).ToArray();
        // Need is how far the narrower of the new entry and the cavity falls short of d, floored
        // at 0: d = 3, dl = 0.5 and a new width of 2.4 give 0.6.
        return new()
        {
            End = end, To = to, Id = T(values, end + ".id"), WidthFrom = wEntry, WidthTo = wTo,
            D = depth, Diameter = d, Delta = dl, Need = Math.Max(0, d - Math.Min(wTo, depth)), Errors = err, Draft = draft,
        };
    }

    /// <summary>A/B 对调：只复制卡位结构字段 type／dl／wg／wn／re／rce，其余字段不复制。</summary>
    public static Dictionary<string, TemplateParameterValue> CopySection(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var draft = Copy(values);
        // Copies in one direction only: the target end's six fields are overwritten from the
        // source end, which stays as it was; a missing source field throws.
        foreach (var f in new[] { "type", "dl", "wg", "wn", "re", "rce" })
            draft[to + "." + f] = values[from + "." + f];
        return draft;
    }

    /// <summary>
    /// Message templates keyed by code, with positional placeholders filled by Phrase. Keys with a
    /// ".2" to ".4" suffix are alternative wordings of the base code.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["N-WIND-DORMANT-FIELD"] = "「{0}」{1}（休眠，不阻止当前生成）",
        ["C-WIND-CLIP-ID"] = "{0} 端卡位编号缺失或重复。",
        ["C-WIND-LEN-NEGATIVE"] = "两端保留 L_A＋L_B＝{0} 大于总柔性线长 {1}：待绕线长为负（{2}）——不取绝对值、不截成 0、不交换首尾。",
        ["C-WIND-LEN-MAX"] = "总柔性线长＝待绕 {0}＋两端保留 {1}＝{2} mm，超出资源边界 {3} mm。",
        ["C-WIND-S1-EAR"] = "腰宽 {0} 不小于耳宽 {1}：挡耳没有高出腰部，挡不住线束。",
        ["C-WIND-S1-WAIST"] = "两耳之间的腰长只有 {0} mm：放不下绕线（总长 {1} − 2×耳长 {2}）。",
        ["C-WIND-S1-RW"] = "腰部绕线棱圆角 {0} 超过厚度/2 与腰宽/2 中较小者 {1}。",
        ["C-WIND-S1-RR"] = "耳根圆角 {0} 超出耳长或挡耳高出量。",
        ["C-WIND-S1-RC"] = "耳外角圆角 {0} 过大（须小于耳长与半耳宽）。",
        ["C-WIND-S1-EAR-LOW"] = "挡耳每侧只高出腰部 {0} mm（＜ {1}）：耳根过窄。",
        ["C-WIND-S2-PRONG"] = "槽宽 {0} 使槽两侧挡齿只剩 {1} mm（需 ≥ {2}，且容得下槽口角与外角圆角）。",
        ["C-WIND-S2-NOTCH"] = "两端槽深 {0} 使槽底之间只剩 {1} mm：卡片中段过短。",
        ["C-WIND-S2-RF"] = "翻面圆角 {0} 超过卡片厚 {1} 的一半：翻面半径受厚度限制（最大 {2}）。",
        ["C-WIND-S2-RXY"] = "外角圆角 {0} 过大，与槽口角相交。",
        ["C-WIND-S2-RN"] = "槽口角圆角 {0} 不小于槽深（卡片）。",
        ["C-WIND-S3-PRONG"] = "臂端槽宽 {0} 使槽两侧只剩 {1} mm（需 ≥ {2}）。",
        ["C-WIND-S3-ARM"] = "臂端槽深 {0} 与臂宽 {1} 使臂身过短（槽底距中心 {2}）。",
        ["C-WIND-S3-RT"] = "臂端翻面圆角 {0} 超过厚度/2（最大 {1}）。",
        ["C-WIND-S3-RN"] = "槽口角圆角 {0} 不小于槽深（十字）。",
        ["C-WIND-S3-RAMP"] = "交叉换层坡道（中心交叉区外 {0} 起，长 {1}）伸到 {2}，超出臂面可用直段（到 {3}，再外是翻面圆角）。",
        ["C-WIND-S3-LANES"] = "臂端槽宽只容 1 道：十字款每组需要至少 2 道（起绕道与出组道）。",
        ["C-WIND-S4-DRUM"] = "鼓芯直径 {0} 不小于挡边外径 {1}：没有挡边。",
        ["C-WIND-S4-RR"] = "挡边外缘圆润 {0} 超过挡边厚/2（最大 {1}）。",
        ["C-WIND-TURNS"] = "腰部可排线宽度 {0} mm 放不下 1 圈（d {1}＋余量）。",
        ["C-WIND-TURNS.2"] = "槽宽内放不下 1 圈。",
        ["C-WIND-TURNS.3"] = "臂端槽宽内放不下 1 圈。",
        ["C-WIND-TURNS.4"] = "挡边内侧净宽 {0} 放不下 1 圈（d {1}＋首末圈余量）。",
        ["C-WIND-LAYERS"] = "挡耳每侧只高出腰部 {0} mm：扣外层余量 {1} 后放不下 1 层（d {2}）。",
        ["C-WIND-LAYERS.2"] = "槽深 {0} 扣外层余量 {1} 后放不下 1 层（d {2}）。",
        ["C-WIND-LAYERS.3"] = "臂端槽深 {0} 扣外层余量后放不下 1 层。",
        ["C-WIND-LAYERS.4"] = "挡边外径与鼓芯之间放不下 1 层（扣外层余量 {0}）。",
        ["C-WIND-LAYERS-CLIP-B"] = "B 卡位离鼓芯太近（离轴 {0}）：首层线束就会盖住收尾卡位。",
        // 容量上限的具体约束
        ["lim.s1.layer"] = "挡耳在宽度方向高出腰部 {0} − 外层余量 {1}（层距 d）",
        ["lim.s1.turns"] = "两耳内侧之间（扣耳根圆角 {0} 与首末圈余量 {1}）",
        ["lim.s2.layer"] = "端部槽深 {0} − 外层余量 {1}（层距 d，在槽底向外加层）",
        ["lim.s2.turns"] = "端部槽宽 {0}（扣首末圈余量 {1}）",
        ["lim.s3.layer"] = "臂端槽深 {0} − 外层余量 {1}（每组层数；两组交替）",
        ["lim.s3.turns"] = "臂端槽宽 {0}（扣首末圈余量 {1}）",
        ["lim.s3.ramp"] = "中心交叉坡道（长 {0}）随组层抬高变陡：第 {1} 组层与下方同组层坡道中心距只剩 {2} ＜ d，组层上限 {3}",
        ["lim.s4.layer"] = "挡边外径 {0} 与鼓芯 {1} 之间的径向高度（扣外层余量 {2}，层距 d）",
        ["lim.s4.layerB"] = "B 卡位离轴 {0}：最外层线中心须在 B 腔口转折以内（离轴 − 转折半径 {1}，层距 d）；挡边本身可容 {2} 层",
        ["lim.s4.turns"] = "挡边内侧净宽 {0}（扣首末圈余量 {1}）",
        ["C-WIND-CLIP-NEGATIVE"] = "{0} 端卡位容纳腔净径 {1} 小于线径 {2}：直径总余量 δ＝{3}，正余量设计不成立（不截成 0）。",
        ["C-WIND-CLIP-ENTRY-WIDER"] = "{0} 端卡位最窄入口 {1} 大于容纳腔净径 {2}：入口不是最窄处，腔不再围住线。",
        ["C-WIND-CLIP-GUIDE"] = "{0} 端卡位定位导槽最窄入口 {1} − 线径 {2} ＝ {3}，小于装入余量 {4}：不能无强制变形侧向放入。",
        ["C-WIND-CLIP-RCE"] = "{0} 端卡位腔口面边圆润 {1} 超过所在板厚 {2} 的一半。",
        ["C-WIND-CLIP-SITE"] = "{0} 端卡位所选卡位座不属于当前款式。",
        ["C-WIND-CLIP-EDGE"] = "{0} 端卡位入口（半宽 {1}）越出「{2}」这条边（可用 {3} mm，偏移 {4}）。",
        ["C-WIND-CLIP-LIP"] = "{0} 端卡位入口通道太短：入口圆润 {1} 与容纳腔相交（通道直段 {2} mm）——最窄处将不是 w。",
        ["C-WIND-CLIP-WALL"] = "{0} 端卡位与「{1}」之间只剩 {2} mm 实体（＜ {3}，本轮候选下限）。",
        ["C-WIND-CLIP-WALL.2"] = "{0} 端卡位与「{1}」之间只剩 {2} mm 实体（＜ {3}，本轮候选下限）：已切穿或相交。",
        ["C-WIND-CLIP-OUT"] = "{0} 端卡位腔心不在器具实体内。",
        ["C-WIND-CLIP-OVERLAP"] = "A、B 两个卡位开在同一条边上，入口之间只剩 {0} mm。",
        ["C-WIND-CLIP-OVERLAP.2"] = "A、B 卡位在同一挡边上相距太近（外缘弧长间距 {0} mm）。",
        ["C-WIND-CLIP-LEAD"] = "A 端卡位离首圈起点太近：引入段放不下腔口转折与转弯（需 ≥ {0}）。",
        ["C-WIND-CLIP-COVER"] = "B 端卡位（腔或侧向入口通道）被绕组线覆盖：绕到最后时已被线束盖住，收尾卡不进去。",
        ["C-WIND-RESOURCE"] = "绕组位置数 {0} 超出资源边界（{1}）：不生成；请核对线径与器具尺寸。",
        ["C-WIND-LEAD-SHORT"] = "待绕线长 {0} mm 不够从 A 卡位引入、再引出到 B 卡位（至少需 {1} mm）。",
        ["C-WIND-LEADOUT-ROUTE"] = "B 引出段无可行路线（{0}）。",
        ["C-WIND-LEAD-GAP"] = "目标线长落在收尾路线切换处，按当前绕法不能恰好对应（差 {0} mm）。",
        ["C-WIND-CAPACITY"] = "容量不足：按当前绕法（同一条连续路径估算）最多容纳待绕 {0} mm，目标 {1} mm，差 {2} mm（限制：{3} 层 × 每层 {4} 圈——层：{5}；圈：{6}）。不缩线径、不压扁、不重叠绕组、不隐藏余线。",
        ["C-WIND-CAPACITY.2"] = "容量不足：按当前绕法（同一条连续路径估算）最多容纳待绕 {0} mm，目标 {1} mm，差 {2} mm（限制：{3} 组层（每组 {4} 整圈＋出组段）——层：{5}；圈：{6}）。不缩线径、不压扁、不重叠绕组、不隐藏余线。",
        ["C-WIND-PATH-CLASH"] = "完整中心线有 {0} 处非相邻线段中心距 ＜ d：最近 {1} mm（{2} × {3}，约在 {4}）——同一空间不能放下两段线。",
        ["C-WIND-BEND-WIND"] = "弯曲不满足：{0} 线中心线半径 {1} mm ＜ 要求 {2}（{3}；按真实路径逐部位量取）。",
        ["C-WIND-BEND-PATH"] = "弯曲不满足：{0} 线中心线半径 {1} mm ＜ 要求 {2}：按要求半径转弯会进入已绕或将绕的线束，当前卡位位置下只能用更小半径（按真实路径量取）。",
        ["C-WIND-BEND-CLIP"] = "弯曲不满足：{0} 端卡位腔口转折线中心线半径 {1} mm ＜ 要求 {2}（转折半径＝腔口面边圆润＋d/2，受板厚限制，最多 {3}）。",
        ["C-WIND-STORE-OVER"] = "绕好后外形 {0} 放不进给定收纳空间 {1}（允许旋转放入）。",
        ["N-WIND-ZERO-WIND"] = "待绕线长为 0：不需要绕线（不生成绕组、不填充容量）；两端卡位仍按设置检查。",
        ["N-WIND-FIT-OFF-SHORT"] = "已明确不采用目标线长做适配：按当前绕法最多容纳 {0} mm，目标 {1} mm 未纳入（器具本身可生成）。",
        ["N-WIND-FIT-OFF"] = "已明确不采用目标线长做适配：容量与绕后外形只作参考，不阻止应用。",
        ["N-WIND-BEND-UNKNOWN"] = "未提供弯曲要求：当前完整路径最小线中心线弯曲半径 {0} mm（{1}），弯曲状态未验证（不按线径倍数推定为安全）。",
        ["N-WIND-NARROW-UNVERIFIED"] = "{0} 端受控窄口候选：入口 {1} ＜ 线径 {2}，刚性需让开 {3} mm（腔内余量 δ {4} 不能抵消入口障碍）；放入依赖夹体张开或护套压缩（假定变形，待验证）；夹持与反复取放未实测。",
        ["N-WIND-GUIDE-NOTE"] = "{0} 端定位导槽：从侧面放入、只作理线与定位；不承诺夹紧或倒置不脱。",
        ["N-WIND-CONN-RIGID"] = "{0} 端保留 {1} mm 短于卡位到入口边的出线长度（约 {2}）：按示意出线方向，{0} 端接头/硬护套（刚性包络 {3}）在落位时会压到器具；实际可把自由端引向别处，或加长保留。",
        ["N-WIND-EDGE-SHARP"] = "{0}未倒圆（＜ {1} mm 候选下限）：线会压在尖角上；打印后需去毛刺并检查接触边。",
        ["N-WIND-SIDE-INSERT"] = "端头卡位均为从侧面压入的开口式：不需要接头穿孔；接头与硬护套随自由端留在卡位外，不进入槽内、不计入柔性线长。",
        ["N-WIND-ROUND-ONLY"] = "本轮只覆盖近似均匀圆截面的一根软线；扁线、排线、分叉线、串联控制盒、大护套或多根扎束未建模。",
        ["N-WIND-COVER-A"] = "A 端卡位会被绕组盖住：先卡 A 再绕；取出 A 前需先退绕。",
        ["N-WIND-COVER-A.2"] = "A 起绕卡位紧贴鼓芯：先卡 A 再绕；首层会压住 A 的出口，取出 A 前需先退绕。",
        ["N-WIND-TAIL-SHORT"] = "{0} 端保留 {1} mm 短于出卡位转弯 {2} mm：按实际长度只画部分转弯，不自动延长。",
        ["N-WIND-DEF90"] = "裸件 {0} 在默认推荐 ≤ {1} 内。",
        ["N-WIND-DEF90.2"] = "裸件 {0} 超出默认推荐 {1}：仍可生成、保存与普通导出；能否打印按设备另判。",
    };

    /// <summary>界面使用的部位、线段与来源显示名。</summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } = BuildFragments();

    /// <summary>键＝部位引用，值＝显示名。</summary>
    static Dictionary<string, string> BuildFragments()
    {
        // Fixed display names keyed by part reference; the code below adds the per-arm entries and
        // the definition's site names.
        var fragments = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // S01 挡耳形
            ["f.s1.earLB"] = "左耳下侧",
            ["f.s1.earLIn"] = "左耳内侧面",
            ["f.s1.rootL"] = "左耳根圆角",
            ["f.s1.waistLow"] = "腰部下棱（绕线棱）",
            ["f.s1.rootR"] = "右耳根圆角",
            ["f.s1.earRIn"] = "右耳内侧面",
            ["f.s1.earRB"] = "右耳下侧",
            ["f.s1.cornerR"] = "右耳外角",
            ["f.s1.endR"] = "右耳端面",
            ["f.s1.earRT"] = "右耳上侧",
            ["f.s1.waistUp"] = "腰部上棱（绕线棱）",
            ["f.s1.earLT"] = "左耳上侧",
            ["f.s1.cornerL"] = "左耳外角",
            ["f.s1.endL"] = "左耳端面",
            // S02/S03 槽面
            ["f.s2.lower"] = "下边",
            ["f.s2.corner"] = "外角",
            ["f.s2.endR"] = "右端面",
            ["f.s2.mouthR"] = "右槽口角",
            ["f.s2.wallR"] = "右槽侧壁",
            ["f.s2.bottomR"] = "右槽底（翻面边）",
            ["f.s2.upper"] = "上边",
            ["f.s2.endL"] = "左端面",
            ["f.s2.mouthL"] = "左槽口角",
            ["f.s2.wallL"] = "左槽侧壁",
            ["f.s2.bottomL"] = "左槽底（翻面边）",
            ["f.s3.root"] = "臂根圆角",
            // S04 挡边
            ["f.s4.rim"] = "挡边外缘",
            // 卡位腔与入口
            ["f.clipA"] = "A 端卡位",
            ["f.clipB"] = "B 端卡位",
            ["f.neck"] = "入口两侧颈部",
            // 绕线部位、弯曲位置、线段与来源显示名
            ["w.s1"] = "腰部绕线棱（首层）",
            ["w.s2"] = "槽底翻面（首层，沿卡片厚度方向）",
            ["w.s3"] = "臂端翻面（首层）",
            ["w.s4"] = "鼓芯（首层线中心半径）",
            ["b.turn.s1"] = "绕组圈（腰部绕线棱（首层））",
            ["b.turn.s2"] = "绕组圈（槽底翻面（首层，沿卡片厚度方向））",
            ["b.turn.s3"] = "绕组圈（臂端翻面（首层）、中心交叉坡道）",
            ["b.turn.s4"] = "绕组圈（鼓芯（首层线中心半径））",
            ["b.step"] = "换道区 S 形过渡（平移一道 p）",
            ["b.climb"] = "层末换层爬升（径向抬高 d）",
            ["b.leadIn"] = "A 引入段（贴面转弯）",
            ["b.leadOut"] = "B 引出段（越线抬高/转弯/下降）",
            ["b.switch"] = "十字换组段",
            ["b.clipA"] = "A 卡位腔口转折",
            ["b.clipB"] = "B 卡位腔口转折",
            ["seg.clipA"] = "A 卡位段",
            ["seg.leadIn"] = "A 引入段",
            ["seg.turn"] = "绕组",
            ["seg.switch"] = "换组段",
            ["seg.leadOut"] = "B 引出段",
            ["seg.clipB"] = "B 卡位段",
            ["route.cover"] = "收尾必须越过的线束一直延伸到 B 卡位：B 被绕组覆盖",
            ["route.route"] = "B 卡位离离开点太近，放不下转弯与腔口转折",
            ["route.face"] = "没有可离开的面",
            ["src.user"] = "用户给定",
            ["src.doc"] = "已有资料",
            ["edge.s1"] = "腰部绕线棱",
            ["edge.s2"] = "槽底翻面边",
            ["edge.s3"] = "臂端翻面边",
            ["edge.s4"] = "挡边外缘",
            ["edge.A.re"] = "A 卡位入口",
            ["edge.A.rce"] = "A 卡位腔口面边",
            ["edge.B.re"] = "B 卡位入口",
            ["edge.B.rce"] = "B 卡位腔口面边",
        };
        // Adds six names for each of the four arm directions, 24 entries in all, each prefixed
        // with its direction word.
        foreach (var (id, word) in new[] { ("xp", "+X"), ("yp", "+Y"), ("xn", "−X"), ("yn", "−Y") })
        {
            fragments["f.s3." + id + ".side"] = word + " 臂侧边";
            fragments["f.s3." + id + ".corner"] = word + " 臂端外角";
            fragments["f.s3." + id + ".end"] = word + " 臂端面";
            fragments["f.s3." + id + ".mouth"] = word + " 臂槽口角";
            fragments["f.s3." + id + ".wall"] = word + " 臂槽侧壁";
            fragments["f.s3." + id + ".bottom"] = word + " 臂槽底（翻面边）";
        }
        // 卡位座名取自模板定义
        foreach (var (code, name) in CableWinderTemplateDefinition.SiteNames) fragments["site." + code] = name;
        return fragments;
    }

    /// <summary>
    /// Unknown keys come back unchanged, so a missing display name shows its raw key.
    /// </summary>
    public static string Fragment(string key) => Fragments.TryGetValue(key, out var f) ? f : key;

    /// <summary>按键取句骨架，用不变区域格式填入槽位。</summary>
    public static string Phrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    /// <summary>
    /// Gathers diagnostics during evaluation: errors go to Issues with their context at the same
    /// index in Contexts, and everything else becomes a note carrying the context's end.
    /// </summary>
    private sealed class Collector
    {
        public List<TemplateValidationIssue> Issues { get; } = new();
        public List<CableWinderIssueContext> Contexts { get; } = new();
        public List<CableWinderNote> Notes { get; } = new();
        public List<TemplateValidationIssue> Dormant { get; } = new();

        /// <summary>
        /// Only the level "error" counts as an issue; any other level string, including an
        /// unrecognised one, becomes a note.
        /// </summary>
        public void Add(string level, string code, string message, string field, CableWinderIssueContext context)
        {
            if (level == "error")
            {
                Issues.Add(new TemplateValidationIssue(field, code, message));
                Contexts.Add(context);
                return;
            }
            Notes.Add(new CableWinderNote(field, code, message, level, context.End));
        }

        /// <summary>
        /// Searches error codes only; notes are not checked.
        /// </summary>
        public bool Has(string code) => Issues.Any(i => i.Code == code);
    }
}
