/*
 * Resolves the knob-pull template's parameter values into a resolution: which fields are active,
 * the issues found, and optional fix suggestions. InputKey turns a value set into an
 * order-independent, type-tagged string. That string keys a cache of evaluated models held in
 * CacheIndex and CacheOrder under CacheGate and capped at EvaluationCacheCapacity. EvaluateCached
 * fills the cache on a miss, while TryCached only looks it up. Resolve and ResolveQuick both run
 * through ResolveCore, which copies and validates the input, marks visible keys active, obtains a
 * model, and spreads each model issue to its related fields. CheckFit compares pocket, nut, screw,
 * thread and board dimensions, adding conflicts and final keys to the model and reporting issues
 * through the collector.
 */
using System.Globalization;
using System.Text;
using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

/// <summary>
/// v1.2 §6.5.2 全域参数收敛器：以唯一输入集重算模型、派生只读与问题，建议只输出候选。
/// </summary>
public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// EvaluateCached trims the cache back to this many entries after each insertion, dropping from
    /// the tail; TryCached moves every hit to the front, so the tail holds the least recently used
    /// models.
    /// </summary>
    public const int EvaluationCacheCapacity = 32;

    private const double Eps = 1e-9;
    /// <summary>§6.5.2.3/§6.5.11 冻结证据动词：展示改由专属组件承担，诊断载荷使用占位。</summary>
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string EvidenceTextPrefix = "#txt:";
    public const int MaximumFixes = 3;
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>仅按当前 values 引用/相等身份建立稳定键；不读取 settings.json、文件或版本库。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // 16 characters per entry is only an initial capacity estimate; the builder still grows
        // for longer entries.
        var builder = new StringBuilder(values.Count * 16);
        // Sorting keys ordinally makes the key independent of enumeration order, so two
        // dictionaries with equal entries produce the same string.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            builder.Append(key).Append('=');
            switch (value)
            {
                // The leading letter tags the value type, so a number 1 ("n1") and an integer 1
                // ("i1") give different keys; "R" with the invariant culture keeps distinct
                // doubles distinct and unaffected by locale separators.
                case TemplateNumberValue number:
                    builder.Append('n').Append(number.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue integer:
                    builder.Append('i').Append(integer.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue enumValue:
                    builder.Append('e').Append(enumValue.Value);
                    break;
                case TemplateBooleanValue boolean:
                    builder.Append(boolean.Value ? "b1" : "b0");
                    break;
                case TemplateTextValue text:
                    // The length prefix keeps text containing '=' or the separator from colliding
                    // with other entries; for example, "ab" is written as "t2:ab".
                    builder.Append('t').Append(text.Value.Length).Append(':').Append(text.Value);
                    break;
                default:
                    // For any other type only the runtime type name is recorded, so its contents
                    // do not affect the key; a null value appends just '?'.
                    builder.Append('?').Append(value?.GetType().Name);
                    break;
            }
            builder.Append('\u001f');
        }

        return builder.ToString();
    }

    /// <summary>
    /// A hit is moved to the front of CacheOrder to mark it most recently used; a miss returns null
    /// and never evaluates. The lock guards the shared static cache.
    /// </summary>
    public static KnobPullModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node)) return null;
            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    public static KnobPullModel EvaluateCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        var cached = TryCached(values);
        if (cached != null) return cached;
        // Evaluation runs outside the lock so it does not block other callers; two threads that
        // miss on the same input may therefore both evaluate it.
        var model = Evaluate(values, token);
        // If cancellation arrives during evaluation, this throws before the model is stored, so
        // nothing computed under a cancelled token enters the cache.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            // Another thread may have stored the same key during evaluation; returning its entry
            // gives every caller with that key the same model instance.
            if (CacheIndex.TryGetValue(key, out var existing)) return existing.Value.Model;
            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // For example, with 32 entries cached, adding a 33rd removes the tail node from both
            // the list and the index.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Key);
            }
        }

        return model;
    }

    /// <summary>
    /// 以本轮唯一输入集解析模型、activeness、action、issue 和只读上下文；任何
    /// 分支都确定性终止，不读写外部状态。
    /// </summary>
    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes = false,
        CancellationToken token = default)
    {
        // On a cache miss this evaluates fully, so it can be slow and can throw when the token is
        // cancelled.
        return ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);
    }

    /// <summary>仅 evaluation cache 命中时收敛；用于界面先完成参数/几何的微秒级主路径。</summary>
    public static TemplateParameterResolution ResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Passing TryCached means a miss yields a null model; the resolution then carries
        // activeness but no issues and no suggestions.
        return ResolveCore(values, false, TryCached, CancellationToken.None);
    }

    private static TemplateParameterResolution ResolveCore(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, KnobPullModel?> evaluate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = KnobPullTemplateDefinition.Definition;
        // Working on an ordinal copy lets FillMissingSources add entries without touching the
        // caller's dictionary, and the cache key is built from the filled copy.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        KnobPullTemplateDefinition.FillMissingSources(copy);
        // Every defined parameter starts inactive with its own bounds; only keys from VisibleKeys
        // are switched on later.
        var active = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var valueValidation = TemplateParameterValidator.Validate(definition, copy);
        var issues = valueValidation.Issues;
        // A missing parameter or a type, finite, allowlist or unknown issue returns at once with
        // every field inactive, so the model is never evaluated on such input. Other validation
        // codes do not stop resolution, and past this point the returned issues come from the
        // model instead.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(active),
                issues.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        // v1.2 §6.5.2.4 可见集是 activeness 的唯一权威；弹窗/右栏只消费投影，不另写可见条件。
        foreach (var key in VisibleKeys(copy))
            if (active.TryGetValue(key, out var field)) active[key] = field with { IsActive = true };
        var model = evaluate(copy);
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null model comes from a ResolveQuick miss; in that case the result has an empty issue
        // list.
        if (model == null)
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(active),
                Array.Empty<TemplateValidationIssue>(),
                new ReadOnlyDictionary<string, string>(suggestions));

        // Only the first fix per issue is kept, and TryAdd lets the earliest issue that targets a
        // field decide that field's suggestion.
        if (withFixes)
            for (int index = 0; index < model.Issues.Count; index++)
            {
                var fixes = Fixes(copy, model, index, token);
                if (fixes is { Count: > 0 }) suggestions.TryAdd(fixes[0].Field, fixes[0].Action);
            }

        var expanded = new List<TemplateValidationIssue>(model.Issues);
        // Each issue is copied onto every defined parameter listed in the Also of the context at
        // the same index, unless that parameter already has an issue with the same code. For
        // example, C-KNP-CHAN-TIGHT on n.dc with Also h.d adds a copy on h.d.
        for (int index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
                if (active.ContainsKey(also) && !expanded.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                    expanded.Add(model.Issues[index] with { ParameterId = also });

        return new TemplateParameterResolution(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(active),
            expanded,
            new ReadOnlyDictionary<string, string>(suggestions));
    }

    /// <summary>v1.2 §6.5.2.4 condition AST 投影：模板隐藏即不激活，可重建，不改值或删除 issue。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // "style" is always visible. S03 selects the u.* set, while any other style selects the
        // k.* set, where S01 adds k.D and the rest add k.Dm, k.Dv, k.n and f.at. For example,
        // style S01 with n.by "size" includes k.D, n.W and n.H but not n.gf.
        string style = E(values, "style");
        var set = new HashSet<string>(StringComparer.Ordinal) { "style" };
        if (style == "S03")
        {
            set.UnionWith(["u.by", "u.fx", "u.fz", "u.yu", "u.bz", "u.bt", "u.ri", "u.fr", "h.same", "b.P0", "e.xl", "e.xr"]);
            // u.P is visible only while u.by is "free".
            if (E(values, "u.by") == "free") set.Add("u.P");
        }
        else
        {
            set.UnionWith(["k.dir", "k.th", "k.dn", "k.hb", "k.re", "k.rf", "e.xo"]);
            set.UnionWith(style == "S01" ? ["k.D"] : ["k.Dm", "k.Dv", "k.n", "f.at"]);
        }
        set.UnionWith(["n.by", "n.dw", "n.s", "n.dc", "n.b"]);
        set.UnionWith(E(values, "n.by") == "size" ? ["n.W", "n.H"] : ["n.gf", "n.ga"]);
        set.UnionWith(["h.use", "h.src", "h.ss", "h.ns", "h.pk", "h.d", "h.L", "h.Dk", "h.k",
            "h.u1", "h.u2", "h.sf", "h.m", "h.e", "h.nb", "h.v1", "h.wu"]);
        // §6.8.5 瓦楞尺寸轴只在显式 WU 激活时可见。
        if (B(values, "h.wu")) set.UnionWith(["h.w", "h.wo", "h.wi"]);
        set.UnionWith(["b.use", "b.src", "b.T", "b.Dh"]);
        set.UnionWith(["t.d1", "t.l1", "t.d2", "t.l2", "e.Sb", "e.do", "e.thru", "f.use", "f.t", "f.w", "f.d"]);
        set.UnionWith(["ev.st", "ev.mat", "ev.dir", "ev.mnt", "ev.sub", "ev.load", "ev.cyc", "ev.obs", "ev.lim"]);
        return set;
    }

    /// <summary>
    /// Any source other than user, meas or unrec, including unrecognised text, maps to the demo
    /// key.
    /// </summary>
    public static string SourceKey(string source) => source switch
    {
        "user" => "src.user",
        "meas" => "src.meas",
        "unrec" => "src.unrec",
        _ => "src.demo",
    };

    private static void CheckFit(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        var p = m.Pocket;
        // This flag picks which parameter a fit issue is attached to: n.W or n.H when sized by
        // size, n.gf otherwise.
        bool size = E(values, "n.by") == "size";
        // The checks inside run only when hardware is in use and both nut and screw are present;
        // in every other case a single N-KNP-HW-OFF info is reported.
        if (m.HardwareUse && m.Nut is KnobPullNut nut && m.Screw is KnobPullScrew screw)
        {
            // The channel must exceed the screw diameter by more than 5e-4. For example, Dc 3.0
            // with D 3.0 is an error, while 3.001 passes.
            if (p.Dc <= screw.D + 5e-4)
            {
                m.Conflicts.Add(new KnobPullConflict("chan", null, null, null));
                w.Error("C-KNP-CHAN-TIGHT", Phrase("C-KNP-CHAN-TIGHT", R(p.Dc), R(screw.D), R(p.Dc - screw.D)), "n.dc",
                    new KnobPullIssueContext(new[] { "h.d" }, "chanTight", "chan"));
                m.FinalKeys.Add("chan");
            }

            foreach (var pos in m.Positions)
            {
                var pm = pos.Metrics;
                // When m.Knob is true the position text is empty, so phrases omit the position
                // name.
                string where = m.Knob ? "" : pos.Name;
                // Fits != true treats null like false. A failed fit blames the width and cites Wp
                // against Sf; otherwise a pocket height more than 5e-4 below the nut M blames the
                // height.
                if (pm.Fits != true || p.Hp < nut.M - 5e-4)
                {
                    m.Conflicts.Add(new KnobPullConflict("pocket", pos.Id, null, null));
                    string clauseKey = pm.Fits != true ? "C-KNP-NUT-FIT.3" : "C-KNP-NUT-FIT.4";
                    string detail = pm.Fits != true
                        ? PosPhrase(where, "C-KNP-NUT-FIT", clauseKey, R(p.Wp), R(nut.Sf))
                        : PosPhrase(where, "C-KNP-NUT-FIT.2", clauseKey, R(p.Hp), R(nut.M));
                    w.Error("C-KNP-NUT-FIT", detail, size ? (pm.Fits != true ? "n.W" : "n.H") : "n.gf",
                        new KnobPullIssueContext(new[] { "h.sf", "h.m" }, "nutFit", "nut:" + pos.Id, pos.Id));
                    m.FinalKeys.Add("nut:" + pos.Id);
                }
                else if (p.We < nut.Sf - 5e-3)
                {
                    m.Conflicts.Add(new KnobPullConflict("slot", pos.Id, null, null));
                    w.Error("C-KNP-NUT-PATH", PosPhrase(where, "C-KNP-NUT-PATH", "C-KNP-NUT-PATH.2", R(p.We), R(nut.Sf), R(nut.Sf - p.We)),
                        "n.dw", new KnobPullIssueContext(new[] { "h.sf" }, "nutPath", "nut:" + pos.Id, pos.Id));
                    m.FinalKeys.Add("nut:" + pos.Id);
                }
                else if (p.We - nut.Sf < 0.1 - 1e-9)
                    w.Warn("N-KNP-NUT-SNUG", PosPhrase(where, "N-KNP-NUT-SNUG", "N-KNP-NUT-SNUG.2", R(p.We - nut.Sf, 3), R(0.1)), "n.dw", null, pos.Id);

                // The rotation checks are independent of the fit chain above. An angle of 30 or
                // more, within 1e-6, is an error; an angle above 12 is only a warning.
                if (pm.Fits == true && pm.Rotation is double ang)
                {
                    if (ang >= 30 - 1e-6)
                    {
                        m.Conflicts.Add(new KnobPullConflict("slot", pos.Id, null, null));
                        string clause = p.We > p.Wp ? PosPhrase(where, "C-KNP-ROT-FREE", "C-KNP-ROT-FREE.3", R(p.We))
                            : PosPhrase(where, "C-KNP-ROT-FREE.2", "C-KNP-ROT-FREE.4");
                        w.Error("C-KNP-ROT-FREE", clause, size ? "n.W" : "n.gf",
                            new KnobPullIssueContext(new[] { "n.dw" }, "rotFree", null, pos.Id));
                    }
                    else if (ang > 12 + 1e-9)
                        w.Warn("N-KNP-ROT-LOOSE", PosPhrase(where, "N-KNP-ROT-LOOSE", "N-KNP-ROT-LOOSE.2", R(ang, 1), R(12)), "n.dw", null, pos.Id);
                }

                // A bearing High of about zero is a seat error, and a Low of about zero warns
                // about the range. Otherwise Low/Nominal under half warns with a percentage; for
                // example, Low 1.2 and Nominal 3.0 gives 40%, and a range is shown unless Exact.
                if (pm.Bearing is { } brg)
                {
                    if (brg.High <= 1e-6)
                    {
                        m.Conflicts.Add(new KnobPullConflict("pocket", pos.Id, null, null));
                        m.FinalKeys.Add("seat:" + pos.Id);
                        w.Error("C-KNP-NUT-SEAT", PosPhrase(where, "C-KNP-NUT-SEAT", "C-KNP-NUT-SEAT.2", R(p.Dc), R(nut.EEffective)), "n.dc",
                            new KnobPullIssueContext(new[] { "h.sf" }, "nutSeat", "seat:" + pos.Id, pos.Id));
                    }
                    else if (brg.Low <= 1e-6)
                        w.Warn("N-KNP-BEAR-RANGE", PosPhrase(where, "N-KNP-BEAR-RANGE", "N-KNP-BEAR-RANGE.2", R(brg.High, 1)), "h.nb", null, pos.Id);
                    else if (brg.Low / brg.Nominal < 0.5 - 1e-9)
                        w.Warn("N-KNP-BEAR-LOW", PosPhrase(where, "N-KNP-BEAR-LOW", "N-KNP-BEAR-LOW.2", brg.Exact ? R(brg.Low, 1) : R(brg.Low, 1) + "–" + R(brg.High, 1), R(brg.Nominal, 1), R(100 * brg.Low / brg.Nominal, 0)), "n.dc", null, pos.Id);
                }
            }

            // Item3 is three-valued: false is an error citing Item1 and Item2, null is an info,
            // and true reports nothing.
            if (m.Spec.Item3 == false)
            {
                m.Conflicts.Add(new KnobPullConflict("thread", null, null, null));
                w.Error("C-KNP-THREAD-SPEC", Phrase("C-KNP-THREAD-SPEC", m.Spec.Item1, m.Spec.Item2), "h.ss");
            }
            else if (m.Spec.Item3 == null)
                w.Info("N-KNP-SPEC-UNKNOWN", Phrase("N-KNP-SPEC-UNKNOWN"), "h.ss");

            if (m.BoardUse && m.Board is KnobPullBoard board)
                foreach (var pos in m.Positions)
                {
                    var hole = pos.Hole;
                    if (hole == null) continue;
                    string where = m.Knob ? "" : pos.Name;
                    double offset = Math.Abs(pos.Dx);
                    // This is the clearance left between the screw edge and the hole edge when the
                    // screw sits Dx off centre. For example, R 2.0, Dx 0.5 and D 3.0 give 2.0 −
                    // (0.5 + 1.5) = 0, which is a mismatch error. It is stored on the position
                    // even for centred holes.
                    double radius = hole.R - (offset + screw.D / 2.0);
                    pos.HoleClearance = radius;
                    // For a centred screw the board hole diameter is compared with the screw
                    // diameter directly instead of using the radius.
                    if (offset <= 5e-4)
                    {
                        if (board.Dh <= screw.D + 5e-4)
                        {
                            m.Conflicts.Add(new KnobPullConflict("board", pos.Id, null, null));
                            m.FinalKeys.Add("bhole:" + pos.Id);
                            w.Error("C-KNP-BOARD-HOLE-TIGHT", PosPhrase(where, "C-KNP-BOARD-HOLE-TIGHT", "C-KNP-BOARD-HOLE-TIGHT.2", R(board.Dh), R(screw.D), Phrase(SourceKey(m.BoardSource))), "b.Dh",
                                new KnobPullIssueContext(new[] { "h.d" }, null, "bhole:" + pos.Id, pos.Id));
                        }
                    }
                    else if (radius <= 5e-4)
                    {
                        m.Conflicts.Add(new KnobPullConflict("hole", pos.Id, null, null));
                        m.FinalKeys.Add("bhole:" + pos.Id);
                        w.Error("C-KNP-HOLE-MISMATCH", Phrase("C-KNP-HOLE-MISMATCH", pos.Name, R(offset), R(screw.D), R(board.Dh), R(radius)), "u.P",
                            new KnobPullIssueContext(new[] { "b.P0" }, "holeMismatch", "bhole:" + pos.Id, pos.Id));
                    }
                    else
                        w.Warn("N-KNP-HOLE-OFFSET", Phrase("N-KNP-HOLE-OFFSET", pos.Name, R(offset), R(radius)), "u.P", null, pos.Id);
                }
        }
        else w.Info("N-KNP-HW-OFF", Phrase("N-KNP-HW-OFF"), "h.d");

        // Without hardware there is no screw diameter, so off-centre holes get the
        // N-KNP-HOLE-OFFSET.2 wording with the offset alone and no clearance.
        if (!m.HardwareUse && m.BoardUse)
            foreach (var pos in m.Positions)
                if (pos.Hole != null && Math.Abs(pos.Dx) > 5e-4)
                    w.Warn("N-KNP-HOLE-OFFSET", Phrase("N-KNP-HOLE-OFFSET.2", pos.Name, R(Math.Abs(pos.Dx))), "u.P", null, pos.Id);
        // This info is reported whenever the board is off, whatever the hardware setting.
        if (!m.BoardUse) w.Info("N-KNP-BOARD-OFF", Phrase("N-KNP-BOARD-OFF"), "b.T");
    }
}
