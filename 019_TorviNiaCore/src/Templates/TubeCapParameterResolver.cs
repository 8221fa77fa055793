/*
 * Turns tube-cap template inputs into a field-by-field resolution and a TubeCapModel. ResolveCore
 * copies and completes the inputs, validates them, and returns early on structural problems.
 * Otherwise it marks visible fields active and gets a model from a delegate: full cached
 * evaluation for Resolve, cache lookup only for ResolveQuick. It can then gather fixes and copy
 * model issues onto related fields. Evaluate validates, range-checks numeric fields, then runs
 * ordered build and check steps that may stop early. Results are kept in an LRU cache under
 * CacheGate, keyed by InputKey's canonical string.
 */
using System.Globalization;
using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
    /// <summary>
    /// EvaluateCached drops the least recently used tail entries until at most this many remain.
    /// </summary>
    public const int EvaluationCacheCapacity = 32;
    /// <summary>
    /// Tolerance for range checks, so a value that overshoots a bound by about 1e-10 still counts
    /// as in range.
    /// </summary>
    private const double Eps = 1e-9;
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string EvidenceTextPrefix = "#txt:";
    public const int MaximumFixes = 3;
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";
    public const string TrialPrintDirection = "top-down";

    public static string InputKey(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var key = new System.Text.StringBuilder(values.Count * 16);
        foreach (var (id, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            key.Append(id).Append('=');
            switch (value)
            {
                case TemplateNumberValue n:
                    key.Append('n').Append(n.Value.ToString("R",
                        CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue i:
                    key.Append('i').Append(i.Value.ToString(
                        CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue e:
                    key.Append('e').Append(e.Value);
                    break;
                case TemplateBooleanValue b:
                    key.Append(b.Value ? "b1" : "b0");
                    break;
                case TemplateTextValue t:
                    // The length prefix keeps text that contains '=' or the separator from
                    // colliding with another entry, e.g. "ab" becomes "t2:ab".
                    key.Append('t').Append(t.Value.Length).Append(':')
                        .Append(t.Value);
                    break;
                default:
                    // A null or unrecognised value gives '?' plus its type name; for null, Append
                    // adds nothing after '?'.
                    key.Append('?').Append(value?.GetType().Name);
                    break;
            }
            key.Append('\u001F');
        }
        return key.ToString();
    }

    /// <summary>
    /// Returns null on a miss. It takes the same lock as EvaluateCached, so the index and the order
    /// list change together.
    /// </summary>
    public static TubeCapModel? TryCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var found))
                return null;
            // 命中后移到 LRU 前端。
            CacheOrder.Remove(found);
            CacheOrder.AddFirst(found);
            return found.Value.Model;
        }
    }

    /// <summary>
    /// Sets an evaluation delay and returns a scope whose disposal restores the earlier value, so
    /// nested scopes unwind in reverse order.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new SlowEvaluationScope(
            () => SlowEvaluation.Value = before);
    }

    /// <summary>
    /// Checks the cache, optionally waits the test delay, evaluates outside the lock, then stores
    /// the result as the most recent entry.
    /// </summary>
    public static TubeCapModel EvaluateCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        if (TryCached(values) is { } cached)
            return cached;
        if (SlowEvaluation.Value is { } delay)
            token.WaitHandle.WaitOne(delay);
        // 缓存前先消费取消：过期任务不能把旧候选提前展示。
        var computed = Evaluate(values, token);
        token.ThrowIfCancellationRequested();
        // The key is rebuilt because the lock was released during Evaluate, and another caller may
        // have stored the same key meanwhile.
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (CacheIndex.TryGetValue(key, out var already))
                // 并发写者可以先胜出；缓存只记忆、不改变返回值契约。
                return already.Value.Model;
            CacheIndex[key] = CacheOrder.AddFirst((key, computed));
            // Inserting a 33rd entry evicts the tail node, the one longest unused, from both the
            // list and the index.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var moderate = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(moderate.Value.Key);
            }
        }
        return computed;
    }

    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes = false,
        CancellationToken token = default) =>
        ResolveCore(values, withFixes,
            copy => EvaluateCached(copy, token), token);

    /// <summary>
    /// Never evaluates. On a cache miss the model is null, so the resolution has only activated
    /// fields, with no model issues and no fixes.
    /// </summary>
    public static TemplateParameterResolution ResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ResolveCore(values, false, TryCached, CancellationToken.None);

    /// <summary>
    /// The evaluate delegate decides whether a model is computed or only looked up. Everything else
    /// is shared by Resolve and ResolveQuick.
    /// </summary>
    private static TemplateParameterResolution ResolveCore(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>,
            TubeCapModel?> evaluate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = TubeCapTemplateDefinition.Definition;
        // Works on an ordinal-keyed copy, so FillMissingSources can add entries without touching
        // the caller's dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value,
            StringComparer.Ordinal);
        TubeCapTemplateDefinition.FillMissingSources(copy);
        // Every defined field starts inactive, with the definition's range. Only keys from
        // VisibleKeys are switched on later.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var validation = TemplateParameterValidator.Validate(definition, copy);
        // Missing parameters or type, finite, allowlist or unknown problems stop here: fields stay
        // inactive and only the validation issues are returned. Other codes, such as length, carry
        // on to evaluation.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            validation.Issues.Any(i => i.Code is "type" or "finite" or
                "allowlist" or "unknown"))
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
                validation.Issues.ToArray(),
                new ReadOnlyDictionary<string, string>(
                    new Dictionary<string, string>()));
        foreach (var key in VisibleKeys(copy))
            if (fields.TryGetValue(key, out var field))
                fields[key] = field with { IsActive = true };
        // 语义反馈与最终 Evaluate 共用 LRU 缓存，避免同一
        // 输入连续触发两次完整几何评估。
        var model = evaluate(copy);
        // 生成记录语义需要先知道所有修正是否可执行；缺省为不修正。
        var fixesByIssue = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the first fix per model issue is kept, and TryAdd keeps the earliest action for a
        // field when several issues suggest fixes for it.
        if (model is not null && withFixes)
            for (var index = 0; index < model.Issues.Count; index++)
            {
                var fixes = Fixes(copy, model, index, token);
                if (fixes is not null && fixes.Count > 0)
                    fixesByIssue.TryAdd(fixes[0].Field, fixes[0].Action);
            }
        // Without a model the result carries no issues at all, not even non-blocking validation
        // issues.
        if (model is null)
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
                Array.Empty<TemplateValidationIssue>(),
                new ReadOnlyDictionary<string, string>(fixesByIssue));
        var issues = new List<TemplateValidationIssue>(model.Issues);
        // 附录 G(3.4) 的起算、落座和深度诊断由多个主/隐藏字段共有；
        // 参数位置以它们为语义根，但必须继续点亮所有用户入口。
        for (var index = 0; index < model.Issues.Count &&
            index < model.Contexts.Count; index++)
            foreach (var also in model.Contexts[index].Also ?? [])
                if (fields.ContainsKey(also) && !issues.Any(i =>
                    i.ParameterId == also && i.Code == model.Issues[index].Code))
                    issues.Add(model.Issues[index] with { ParameterId = also });
        return new TemplateParameterResolution(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            issues,
            new ReadOnlyDictionary<string, string>(fixesByIssue));
    }

    /// <summary>
    /// Lists the fields shown for the current choices. Unlike ActiveKeys, the tube, source and
    /// trial fields show even when t.use is off.
    /// </summary>
    public static IReadOnlySet<string> VisibleKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = E(values,"style");
        var visible = new HashSet<string>(StringComparer.Ordinal)
        {
            "style","fit.by","k.L","k.w","k.tb","ld.on","k.er"
        };
        // A free fit shows the style's own free keys; any other fit basis shows only k.c.
        if (E(values,"fit.by") == "free") visible.UnionWith(TubeCapTemplateDefinition.FreeKeys(style));
        else visible.Add("k.c");
        // Plate fields apply only to non-cap styles. When the plate basis is "ext", pl.e replaces
        // the fixed plate keys.
        if (!TubeCapTemplateDefinition.IsCap(style))
        {
            visible.UnionWith(["pl.by","pl.ch"]);
            if (E(values,"pl.by") == "ext") visible.Add("pl.e");
            else visible.UnionWith(TubeCapTemplateDefinition.FixedPlateKeys(style));
        }
        if (B(values,"ld.on")) visible.UnionWith(["ld.a","ld.r"]);
        visible.UnionWith(["t.use","t.src","t.sec","t.end","t.ls",
            "t.lsEnd","k.ax"]);
        visible.UnionWith(TubeCapTemplateDefinition.TubeKeys(style));
        visible.UnionWith(["tr.n","tr.L","tr.t","ft.res","ft.mat","ft.dir",
            "ft.obs","ev.mat","ev.dir","ev.tube","ev.use","ev.cyc","ev.obs","ev.lim"]);
        return visible;
    }

    /// <summary>
    /// Typed accessors: a missing id throws KeyNotFoundException, and a value of another type
    /// throws InvalidCastException.
    /// </summary>
    public static string E(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,string id)=>((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// N also accepts integer values, widened to double, so integer and number fields can be read
    /// the same way.
    /// </summary>
    public static double N(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,string id)=>values[id] switch{TemplateNumberValue n=>n.Value,TemplateIntegerValue i=>i.Value,_=>throw new System.InvalidCastException(id)};
    public static bool B(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,string id)=>((TemplateBooleanValue)values[id]).Value;
    public static string T(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,string id)=>((TemplateTextValue)values[id]).Value;

    /// <summary>
    /// 可选字段仅在对应开关勾选时参与校验与计算。
    /// </summary>
    public static bool Known(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,string key)
    {
        // An optional key counts only when its switch holds Boolean true. A missing or non-Boolean
        // switch makes the key unknown, so range checks skip it.
        if(TubeCapTemplateDefinition.IsOptional(key))return values.GetValueOrDefault(TubeCapTemplateDefinition.SetId(key))is TemplateBooleanValue{Value:true};
        return true;
    }

    /// <summary>
    /// Rounds half away from zero and drops trailing zeros: R(12.50) gives "12.5" and R(1.5, 0)
    /// gives "2". Non-finite values give "—".
    /// </summary>
    public static string R(double value,int digits=2)
    {
        if(!double.IsFinite(value))return "—";
        var s=digits==0?System.Math.Round(value,0,System.MidpointRounding.AwayFromZero).ToString("0",CultureInfo.InvariantCulture):System.Math.Round(value,digits,System.MidpointRounding.AwayFromZero).ToString("0."+new string('#',digits),CultureInfo.InvariantCulture);
        // A small negative value such as -0.001 rounds to negative zero and formats as "-0", which
        // is shown as "0".
        return s=="-0"?"0":s;
    }

    public static string Label(string id)=>TubeCapTemplateDefinition.FieldLabel(id);
    private static string Labels(System.Collections.Generic.IEnumerable<string> ids)=>string.Join(ListSeparator,ids.Select(Label));

    /// <summary>返回当前样式下会影响写出几何的参数，给调用方做前置诊断。</summary>
    public static System.Collections.Generic.IReadOnlyList<string> ActiveKeys(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var a=new System.Collections.Generic.List<string>();
        var style=E(values,"style");
        if(E(values,"fit.by")=="free")a.AddRange(TubeCapTemplateDefinition.FreeKeys(style));else a.Add("k.c");
        a.AddRange(["k.L","k.w","k.tb","k.er"]);
        if(!TubeCapTemplateDefinition.IsCap(style)){if(E(values,"pl.by")=="ext")a.Add("pl.e");else a.AddRange(TubeCapTemplateDefinition.FixedPlateKeys(style));a.Add("pl.ch");}
        if(B(values,"ld.on"))a.AddRange(["ld.a","ld.r"]);
        if(B(values,"t.use")){a.AddRange(TubeCapTemplateDefinition.TubeKeys(style));a.AddRange(["t.ls","k.ax"]);}
        a.AddRange(["tr.L","tr.t"]);
        return a;
    }

    /// <summary>
    /// Every key must hold a number or an integer, because N throws otherwise. A non-finite value
    /// gets the nan phrase. A value beyond min-Eps or max+Eps gets the range phrase with bounds to
    /// three digits: with a 0–10 range, 10.001 fails but 10 + 1e-10 passes.
    /// </summary>
    private static System.Collections.Generic.List<(string Key,string Reason)> FieldErrors(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,System.Collections.Generic.IEnumerable<string> keys)
    {
        var issues=new System.Collections.Generic.List<(string,string)>();
        foreach(var key in keys)
        {
            if(!Known(values,key))continue;
            var v=N(values,key);var (min,max)=TubeCapTemplateDefinition.FieldRange(key);
            if(!double.IsFinite(v))issues.Add((key,Phrase("field.nan")));
            else if(v<min-Eps||v>max+Eps)issues.Add((key,Phrase("field.range",R(min,3),R(max,3),TubeCapTemplateDefinition.FieldUnit(key))));
        }
        return issues;
    }

    public static TubeCapModel Evaluate(System.Collections.Generic.IReadOnlyDictionary<string,TemplateParameterValue> values,CancellationToken token=default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Fills missing sources on a copy when t.src is absent, which mirrors what ResolveCore
        // does before calling this.
        if(!values.ContainsKey("t.src")){var fills=values.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);TubeCapTemplateDefinition.FillMissingSources(fills);values=fills;}
        var schema=TemplateParameterValidator.Validate(TubeCapTemplateDefinition.Definition,values).Issues;
        var unknown=schema.Where(i=>i.Code=="unknown").ToArray();
        var missing=TubeCapTemplateDefinition.Definition.Parameters.FirstOrDefault(p=>!values.ContainsKey(p.Id));
        var malformed=schema.FirstOrDefault(i=>i.Code is "type" or "allowlist" or "required" or "finite");
        // A malformed input gives a model with a single issue and no geometry. Unknown keys
        // outrank missing or malformed ones, and the style falls back to "S01" when it is missing
        // or not a known style.
        if(unknown.Length!=0||missing is not null||malformed is not null)
        {
            var incomplete=new TubeCapModel{Style=values.GetValueOrDefault("style") is TemplateEnumValue s&&TubeCapTemplateDefinition.Styles.Contains(s.Value)?s.Value:"S01"};
            if(unknown.Length!=0)incomplete.Issues.Add(new TemplateValidationIssue(unknown[0].ParameterId,"C-TCAP-TPL-UNKNOWN",Phrase("C-TCAP-TPL-UNKNOWN",unknown.Length,unknown[0].ParameterId)));
            else incomplete.Issues.Add(new TemplateValidationIssue(missing?.Id??malformed!.ParameterId,"C-TCAP-INCOMPLETE",Phrase("C-TCAP-INCOMPLETE")));
            incomplete.Contexts.Add(new TubeCapIssueContext(null,null,null,"shape","main"));
            return incomplete;
        }
        var style=E(values,"style");
        var m=new TubeCapModel{Style=style};
        var c=new Collector(m);
        var active=ActiveKeys(values);
        foreach(var issue in FieldErrors(values,active))
            c.Error("C-FIELD","「"+Label(issue.Key)+"」"+issue.Reason,issue.Key,new TubeCapIssueContext(null,null,null,TabOf(issue.Key),GroupOf(issue.Key)));
        var activeSet=active.ToHashSet(StringComparer.Ordinal);
        // Bad values in inactive numeric fields are recorded in Dormant and raised only as info,
        // so they never block evaluation.
        foreach(var h in FieldErrors(values,TubeCapTemplateDefinition.NumberKeys.Where(k=>!activeSet.Contains(k))))
        {
            m.Dormant.Add(new(h.Key,"C-FIELD","「"+Label(h.Key)+"」"+h.Reason));
            c.Info("N-TCAP-DORMANT-FIELD",Phrase("N-TCAP-DORMANT-FIELD",Label(h.Key),h.Reason),h.Key,TabOf(h.Key));
        }
        foreach(var issue in schema.Where(i=>i.Code=="length"))
        {
            // A field without its own MaxLength is reported against a limit of 500.
            var max=TubeCapTemplateDefinition.Definition.Parameters.First(p=>p.Id==issue.ParameterId).MaxLength??500;
            c.Error("C-FIELD","「"+Label(issue.ParameterId)+"」"+Phrase("field.length",max),issue.ParameterId,new TubeCapIssueContext(null,null,null,"trial","ev"));
        }
        // Any error so far stops evaluation before geometry is built.
        if(c.Any)return m;
        token.ThrowIfCancellationRequested();
        // The steps must run in this order, since each reads what the previous ones wrote to m. A
        // false result from BuildFit or BuildStructure returns the model with HasGeometry still
        // false.
        ReadInputs(values,m);
        BuildTube(values,m,c);
        if(!BuildFit(values,m,c))return m;
        CheckFit(values,m,c);
        if(!BuildStructure(values,m,c))return m;
        m.HasGeometry=true;
        CheckJoin(values,m,c);
        CheckSeat(values,m,c);
        CheckDepth(values,m,c);
        BuildEnvelope(m,c);
        // HasGeometry is cleared again if the envelope fails the finiteness check. Drawable
        // becomes true only once Finish has run.
        if(!CheckFinite(m,c)){m.HasGeometry=false;return m;}
        token.ThrowIfCancellationRequested();
        CheckPath(m,c);
        CheckRecords(values,m,c);
        Finish(values,m,c);
        m.Drawable=true;
        return m;
    }

    /// <summary>参数所在的 tab：筒身与轴向参数在 fit，试印与评估在 trial，其余在 shape。</summary>
    internal static string TabOf(string key)
    {
        key = TubeCapTemplateDefinition.BaseOf(key);
        if(key.StartsWith("t.",StringComparison.Ordinal) || key=="k.ax")return "fit";
        if(key.StartsWith("tr.",StringComparison.Ordinal) || key.StartsWith("ft.",StringComparison.Ordinal) || key.StartsWith("ev.",StringComparison.Ordinal))return "trial";
        return "shape";
    }
    // 参数位置分组：错误在哪个 tab 落哪个组。
    internal static string GroupOf(string key)
    {
        key = TubeCapTemplateDefinition.BaseOf(key);
        if(key=="ld.a"||key=="ld.r"||key=="k.er"||key=="pl.ch"||key=="ld.on")return "detail";
        // These tests must come before the generic "t." test, or t.ls, t.sec, t.end and t.lsEnd
        // would land in the tube group.
        if(key=="t.ls"||key=="k.ax"||key=="t.lsEnd"||key=="t.sec"||key=="t.end")return "depth";
        if(key.StartsWith("t.",StringComparison.Ordinal))return "tube";
        if(key.StartsWith("tr.",StringComparison.Ordinal))return "trial";
        if(key.StartsWith("ft.",StringComparison.Ordinal))return "ft";
        if(key.StartsWith("ev.",StringComparison.Ordinal))return "ev";
        return "main";
    }

    /// <summary>
    /// Lead amounts are zero while ld.on is off, and the plate chamfer is zero for cap models. k.ax
    /// is read whatever t.use is.
    /// </summary>
    private static void ReadInputs(IReadOnlyDictionary<string,TemplateParameterValue> values,TubeCapModel m)
    {
        m.L=N(values,"k.L");m.W=N(values,"k.w");m.Tb=N(values,"k.tb");m.Er=N(values,"k.er");m.Ax=N(values,"k.ax");
        var lead=B(values,"ld.on");m.Lead=(lead,lead?N(values,"ld.a"):0,lead?N(values,"ld.r"):0);
        m.FitBasis=E(values,"fit.by");m.PlateBasis=E(values,"pl.by");m.TubeEnd=E(values,"t.end");m.Ch=m.Cap?0:N(values,"pl.ch");
    }

    /// <summary>释放端配合曲线：返回 u 处的偏置轮廓。</summary>
    public static TubeCapProfile? LeadProfile(TubeCapModel m, double u)
    {
        ArgumentNullException.ThrowIfNull(m);
        var f=m.Fit;if(f is null)return null;
        if(!m.Lead.On||u>=m.Lead.A-1e-12)return f;
        var e=m.Lead.R*(1-Math.Max(0,u)/m.Lead.A);return f.Offset(m.Cap?e:-e);
    }
}
