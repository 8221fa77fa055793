/*
 * Works out repair options for one tube-cap diagnostic, decides and versions a cap's identity,
 * keeps the migration log stored in the "id.log" text value, and plans the insertion path
 * animation. Fixes looks up the diagnostic's context and hands it to Verify, which re-evaluates
 * every candidate edit and keeps only edits that clear it without adding issues. IdentityDecide,
 * VersionPlan, Canonical, MigrationToken, MigrationLog and AppendMigration are standalone helpers
 * for identity and migration. BuildPathPlan produces the depth plan that PathPose, PathBreaks,
 * PathSamples and ActionProgress read, using the model's PathPlan when present and rebuilding it
 * otherwise.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// 「修管帽」模板的求参：把一个诊断修成「能做且不新增诊断」的写法。
//
// **必须用统一的门，不能另写一套**。一个诊断该不该算「修好」**只有一个门**：编辑后重跑求值，
// 看诊断集合里本条是否消失、且不新增。自己再写一套「这列表还有没有 E091」会把 E144 之类的
// 误判成没修好——真实的多步修只有用重跑才找得到。
//
// 候选按生成序，能修干净的排前，只取前 3 条（join 取 4 条）。
public static partial class TubeCapParameterResolver
{
    /// <summary>
    /// Returns an empty list when the index is outside either Issues or Contexts, or when the
    /// context has no FixGen. Otherwise the result is Verify's ranked list.
    /// </summary>
    public static IReadOnlyList<TubeCapFix> Fixes(
        IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel model, int issueIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        if (issueIndex < 0 || issueIndex >= model.Issues.Count || issueIndex >= model.Contexts.Count)
        {
            return Array.Empty<TubeCapFix>();
        }

        var issue = model.Issues[issueIndex];
        var context = model.Contexts[issueIndex];
        if (context.FixGen is not { } gen)
        {
            return Array.Empty<TubeCapFix>();
        }

        return Verify(values, model, issue.Code, issue.ParameterId, gen, context.PathKey, token);
    }

    /// <summary>
    /// 候选列表 → 跑求值 → 过复核，拉成 <see cref="TubeCapFix"/> 列表。
    /// 空 = 这条诊断在保守候选内修不好。
    /// </summary>
    private static List<TubeCapFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel model, string code, string field,
        string gen, string pathKey, CancellationToken token)
    {
        // Issues are compared as (code, parameter) pairs, so an edit that re-raises a pair already
        // in the model does not count as introducing anything.
        var before = new HashSet<(string, string)>(model.Issues.Select(i => (i.Code, i.ParameterId)));
        var warnBefore = new HashSet<string>(model.Notes.Where(n => n.Level == "warn").Select(n => n.Code), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var passing = new List<(TubeCapFix, int)>();
        int seq = 0;
        // seq counts passing candidates in generation order and is the tie-break after the
        // clean-first sort.
        foreach ((string value, string[] vars, var candidate) in Candidates(values, model, gen, field))
        {
            token.ThrowIfCancellationRequested();

            // 非有限值挡在求值**之前**：带 NaN / 无穷的候选不求值。
            if (candidate.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value)))
            {
                continue;
            }

            // 去重：候选可能在吸附归一化后碰撞，按「最终值集合」去掉重复求值。
            // 顺带保证每条记录的 RemainingCount 都是按该次跑出来的。
            string dedupe = string.Join(';',
                candidate.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value?.ToString()));
            if (!seen.Add(dedupe))
            {
                continue;
            }

            var draft = Apply(values, candidate);
            var result = EvaluateCached(draft, token);

            // A match counts only when the code and parameter are equal and, when pathKey is set,
            // the context at the same index has the same path key. The same code on another path
            // does not block the pass.
            bool modelPass = !result.Issues.Select((i, k) => (i, k)).Any(x => x.i.Code == code && x.i.ParameterId == field && (pathKey == null || (x.k < result.Contexts.Count && result.Contexts[x.k].PathKey == pathKey)));
            // Any issue pair not present before rejects the candidate outright, unlike new
            // warnings.
            var introduces = result.Issues.Where(i => !before.Contains((i.Code, i.ParameterId))).ToList();
            if (!modelPass || introduces.Count > 0)
            {
                continue;
            }
            // 新增警告不算废修，只记进修法里；introduces 只看 Issues，看不见警告
            var introducedWarns = result.Notes
                .Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();

            passing.Add((new TubeCapFix(
                code,
                field, value, vars, Phrase(value, vars.Cast<object>().ToArray()), candidate, result.Issues.Count,
                introducedWarns), seq++));
        }

        // Candidates with RemainingCount 0 sort first and keep their generation order within each
        // group. The "join" generator keeps four results, every other generator three.
        return passing.OrderBy(x => x.Item1.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Item2).Take(gen == "join" ? 4 : 3).Select(x => x.Item1).ToList();
    }

    /// <summary>
    /// 身份判定——**在诊断之前**。
    /// 规则未知 → unknown；结构无效 → invalid；按存档规则重建的结果与存档不一致 → unknown；
    /// 一致时，规则旧于当前 → pending（老帽，可修），否则 normal。
    /// </summary>
    public static TubeCapIdentityState IdentityDecide(int rule, bool structureValid, string? saved,
        Func<int, string?> rebuild)
    {
        // rebuild is called with a rule number and may return null. A null from rebuild is treated
        // below as a mismatch.
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule reports id.why.missing when rule is zero or negative, otherwise
        // id.why.unknownRule. It rebuilds only under the current rule, and only when the structure
        // is valid.
        if (!TubeCapGeometryRules.IsKnown(rule))
        {
            return new TubeCapIdentityState("unknown", rule,
                rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                !structureValid, saved, null, structureValid ? rebuild(TubeCapGeometryRules.Current) : null);
        }

        if (!structureValid)
        {
            return new TubeCapIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        }

        string? recomputed = rebuild(rule);
        // Reuses the first rebuild when the saved rule is already current, so rebuild runs at most
        // twice.
        string? current = rule == TubeCapGeometryRules.Current ? recomputed : rebuild(TubeCapGeometryRules.Current);
        // A null saved or recomputed value always yields "unknown". For example, with Current = 3,
        // rule 2 and a matching rebuild(2), the state is "pending".
        if (recomputed == null || saved == null || recomputed != saved)
        {
            return new TubeCapIdentityState("unknown", rule, "id.why.mismatch", false, saved, recomputed, current);
        }
        return rule == TubeCapGeometryRules.Current
            ? new TubeCapIdentityState("normal", rule, "", false, saved, recomputed, current)
            : new TubeCapIdentityState("pending", rule, "id.why.pending", false, saved, recomputed, current);
    }

    /// <summary>
    /// 版本号计划：参数变更或确认迁移 → 实例号 +1；几何变更或确认迁移 → 本体号 +1。
    /// </summary>
    public static TubeCapVersionPlan VersionPlan(int instance, int body, bool parametersChanged, bool geometryChanged, bool migrationConfirmed)
        => new(instance, (parametersChanged || migrationConfirmed) ? instance + 1 : instance, body, (geometryChanged || migrationConfirmed) ? body + 1 : body,
            migrationConfirmed && !geometryChanged);

    /// <summary>
    /// 记录的规范序列化（一种写法，再算就是同一种）：按键 Ordinal 升序，跳过 id.log，
    /// 每项写成 key=值 并以 \x1f 收尾。
    /// </summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder();
        // Ordinal ordering makes the output independent of dictionary insertion order. Example:
        // {b=1.5 number, a=true} gives "a=1\x1fb=1.5\x1f".
        foreach ((string key, TemplateParameterValue value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Leaving out id.log means that appending a log entry does not change the
            // serialization, and so does not change the token built from it.
            if (key == "id.log")
            {
                continue;
            }

            sb.Append(key).Append('=');
            string text = value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?"
            };
            sb.Append(text).Append('\x1f');
        }
        return sb.ToString();
    }

    /// <summary>
    /// 迁移校验码：「做了什么（confirm，或 edit+规范序列化）」与 saved、规则、实例号、本体号以 | 连起来
    /// 取 SHA-256，小写十六进制截前 32 位。**不读诊断集合作输入**。
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        string saved, int rule, int instance, int body)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft == null ? "confirm" : "edit|" + Canonical(draft)) + "|" + saved + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" +
            instance.ToString(CultureInfo.InvariantCulture) + "|" + body.ToString(CultureInfo.InvariantCulture)))).Substring(0, 32);

    /// <summary>
    /// id.log 读回：没有记录 → ([], true)；坏 JSON / 错槽型 / 非有限值 → ([], false)
    /// </summary>
    public static (IReadOnlyList<TubeCapMigration>, bool) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key, a non-text value and an empty string all count as "no log" and report
        // valid.
        string json = values.TryGetValue("id.log", out var value) && value is TemplateTextValue text ? text.Value : "";
        if (json.Length == 0)
        {
            return (Array.Empty<TubeCapMigration>(), true);
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (Array.Empty<TubeCapMigration>(), false);
            }

            var records = new List<TubeCapMigration>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // A single malformed entry invalidates the whole log rather than being skipped.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    return (Array.Empty<TubeCapMigration>(), false);
                }

                string? at = Text("at"), how = Text("how"), g0 = Text("g0"), g1 = Text("g1");
                // r0 is the only optional field: a missing key, JSON null or an unusable number
                // leaves ruleFrom null without rejecting the entry.
                int? ruleFrom = Int("r0");
                if (at == null || how == null || Int("r1") is not { } ruleTo || g0 == null || g1 == null || Bool("same") is not { } same
                    || Int("v0") is not { } v0 || Int("v1") is not { } v1 || Int("b0") is not { } b0 || Int("b1") is not { } b1)
                {
                    return (Array.Empty<TubeCapMigration>(), false);
                }

                records.Add(new TubeCapMigration(at, how, ruleFrom, ruleTo, g0, g1, same, v0, v1, b0, b1));

                // These local functions capture the current element. Each returns null on a
                // missing key or a wrong JSON kind, and that null is what rejects the entry above.
                string? Text(string key) => element.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                // Accepts only whole, finite numbers within int range. For example 3 and 3.0 pass,
                // while 3.5 or 1e12 make the entry invalid.
                int? Int(string key) => element.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number
                    && item.TryGetDouble(out double number) && double.IsFinite(number) && Math.Truncate(number) == number
                    && number >= int.MinValue && number <= int.MaxValue ? (int)number : null;
                bool? Bool(string key) => element.TryGetProperty(key, out var item) && item.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? item.GetBoolean() : null;
            }

            return (records, true);
        }
        catch (JsonException)
        {
            return (Array.Empty<TubeCapMigration>(), false);
        }
    }

    /// <summary>
    /// 末尾追加一条记录，最多留 8 条；序列化超过 4000 字符时从最旧的丢起，至少留一条。
    /// </summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // An unreadable existing log comes back empty, so in that case the result holds only the
        // new record. At most the last eight records are kept.
        var records = MigrationLog(values).Item1.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var stream = new MemoryStream();
            // The writer is disposed before the stream is read, so its buffered output is flushed
            // into the stream first.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var item in records)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", item.At);
                    writer.WriteString("how", item.How);
                    if (item.RuleFrom is { } from) { writer.WriteNumber("r0", from); } else { writer.WriteNull("r0"); }
                    writer.WriteNumber("r1", item.RuleTo);
                    writer.WriteString("g0", item.GeometryFrom);
                    writer.WriteString("g1", item.GeometryTo);
                    writer.WriteBoolean("same", item.SameSignature);
                    writer.WriteNumber("v0", item.InstanceFrom);
                    writer.WriteNumber("v1", item.InstanceTo);
                    writer.WriteNumber("b0", item.BodyFrom);
                    writer.WriteNumber("b1", item.BodyTo);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            string json = Encoding.UTF8.GetString(stream.ToArray());
            // The limit counts UTF-16 characters of the JSON. A single record is returned even if
            // it is longer than 4000.
            if (json.Length <= 4000 || records.Count <= 1)
            {
                return json;
            }
            // Drops the oldest record and re-serializes until the result fits.
            records.RemoveAt(0);
        }
    }

    /// <summary>
    /// 由当前参数现算路径计划：起点 -8，终点为插入深度（短插时取 straight），
    /// 并记下导入段长度、干涉点与各事件位置。
    /// </summary>
    public static TubeCapPathPlan BuildPathPlan(TubeCapModel m)
    {
        // F is below zero exactly when the fit clearance at lead position u is under -0.005. A
        // null clearance is treated as positive.
        double F(double u)
        {
            var c = FitClearance(m, LeadProfile(m, u));
            return c == null ? 1.0 : c.Value + 0.005;
        }
        ArgumentNullException.ThrowIfNull(m);
        double qStart = -8.0;
        // A short reach with a Straight value stops the path at that depth. Otherwise the path
        // runs to the full length L.
        double qEnd = m.Depth is { Reach: "short", Straight: { } st } ? st : m.L;
        double lead = m.Lead.Item1 ? m.Lead.Item2 : 0.0;

        double? qHit = null;
        // A hit point is sought only when the model's overall clearance is below -0.005.
        if (m.Clearance is { Value: < -0.005 })
        {
            if (!m.Lead.Item1 || F(0.0) < 0.0)
            {
                qHit = 0.0;
            }
            else
            {
                // Bisection keeps F(lo) ≥ 0 and moves hi toward the first interfering position.
                // After 50 halvings the bracket is lead/2^50 wide. If F(lead) is still
                // non-negative, hi stays at lead.
                double lo = 0.0, hi = lead;
                for (int k = 0; k < 50; k++)
                {
                    double mid = (lo + hi) / 2.0;
                    if (F(mid) >= 0.0) { lo = mid; } else { hi = mid; }
                }
                qHit = hi;
            }
        }

        // Example: L = 20, full reach, lead 3, no hit gives sorted events [-8, 0, 3, 20]. Rounding
        // to 9 digits lets near-equal positions merge in Distinct.
        var events = new List<double> { qStart, 0.0, qEnd };
        if (lead > 0.0 && lead < qEnd) { events.Add(lead); }
        if (qHit is { } h && h <= qEnd) { events.Add(h); }
        if (m.Depth?.Straight is { } cut && cut > 0 && cut <= qEnd + Eps) { events.Add(cut); }
        var plan = new TubeCapPathPlan { QStart = qStart, QEnd = qEnd, Lead = lead, QHit = qHit, Stopped = m.Depth?.Reach == "short",
            Events = [.. events.Select(x => Math.Round(x, 9)).Distinct().Order()] };
        return plan;
    }

    /// <summary>
    /// Progress 46..54 is the seated hold. Before it, phases follow inbound depth against 0 and the
    /// lead. After it, the outbound phases mirror that split.
    /// </summary>
    private static string PathPhase(TubeCapModel m, TubeCapPathPlan plan, double t, double q)
        => t >= 46 - Eps && t <= 54 + Eps ? Phrase(plan.Stopped ? "phase.short" : (m.Cap ? "phase.seatedCap" : "phase.seatedPlug"))
            : t < 46 ? Phrase(q < -Eps ? "phase.align" : q < plan.Lead - Eps ? "phase.lead" : "phase.mid")
            : Phrase(q > plan.Lead + Eps ? "phase.out1" : q > Eps ? "phase.out2" : "phase.out3");

    /// <summary>路径进度 → 插入深度、阶段与读数</summary>
    public static TubeCapPathPose PathPose(TubeCapModel m, double progress)
    {
        ArgumentNullException.ThrowIfNull(m);
        var plan = m.PathPlan ?? BuildPathPlan(m);
        double t = Math.Clamp(progress, 0.0, 100.0);
        // Depth rises linearly over 0..46, holds at QEnd through 54, then falls back over 54..100.
        // Example: QStart -8, QEnd 20, t = 23 gives q = -8 + 28·23/46 = 6, and t = 77 gives 6
        // again.
        double q = t <= 46
            ? plan.QStart + (plan.QEnd - plan.QStart) * t / 46
            : t <= 54 ? plan.QEnd
            : plan.QEnd - (plan.QEnd - plan.QStart) * (t - 54) / 46;
        var lines = new List<string> { Phrase("read.depth", R(Math.Max(0, q), 2)) };
        if (q < 0) { lines.Add(Phrase("read.outside", R(-q, 2))); }
        double rest = m.L - q;
        // BuildPathPlan sets Stopped only when Depth.Reach is "short", which is why Depth is taken
        // as non-null here.
        if (plan.Stopped && t >= 46 - Eps && t <= 54 + Eps)
        {
            lines.Add(Phrase("read.short", R(m.Depth!.ShortBy, 2)));
        }
        else if (rest > 1e-6) { lines.Add(Phrase("read.remain", R(rest, 2))); }
        return new TubeCapPathPose(t, q, PathPhase(m, plan, t, q), lines, rest);
    }

    /// <summary>拐点进度</summary>
    public static IReadOnlyList<double> PathBreaks(TubeCapModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var plan = m.PathPlan ?? BuildPathPlan(m);
        // The fixed points 0, 46, 54 and 100 are always present. The SortedSet merges events whose
        // rounded progress values are equal.
        var breaks = new SortedSet<double> { 0, 46, 54, 100 };
        foreach (double e in plan.Events)
        {
            breaks.Add(Math.Round(plan.ProgressIn(e), 6));
            breaks.Add(Math.Round(plan.ProgressOut(e), 6));
        }
        // Values that ProgressIn or ProgressOut put outside 0..100 are dropped.
        return breaks.Where(x => x is >= 0 and <= 100).ToList();
    }

    /// <summary>采样点：0..100 的整数进度，加上拐点及其两侧各 0.01</summary>
    public static IReadOnlyList<double> PathSamples(TubeCapModel m)
    {
        var samples = new SortedSet<double>();
        // A null model is caught inside PathBreaks. Example: a break at 12.5 adds 12.49, 12.5 and
        // 12.51 to the 101 whole-number steps.
        for (int p = 0; p <= 100; p++) { samples.Add(p); }
        foreach (double x in PathBreaks(m))
        {
            samples.Add(x);
            foreach (double nx in new[] { x - 0.01, x + 0.01 })
            {
                if (nx >= 0 && nx <= 100) { samples.Add(Math.Round(nx, 6)); }
            }
        }
        return samples.ToArray();
    }

    /// <summary>跳步的进度（align/lead/mid/seat，其它取 76）</summary>
    public static double ActionProgress(TubeCapModel m, string action)
    {
        ArgumentNullException.ThrowIfNull(m);
        var plan = m.PathPlan ?? BuildPathPlan(m);
        // "lead" targets half the lead depth, or depth 0 when there is no lead. "mid" targets the
        // midpoint between the lead and the end depth. "seat" is the middle of the 46..54 hold.
        return action switch
        {
            "align" => 2,
            "lead" => Math.Round(plan.ProgressIn(plan.Lead > 0 ? plan.Lead / 2 : 0), 2),
            "mid" => Math.Round(plan.ProgressIn((plan.Lead + plan.QEnd) / 2), 2),
            "seat" => 50,
            _ => 76
        };
    }
}
