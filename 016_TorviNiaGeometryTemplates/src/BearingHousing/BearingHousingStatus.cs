/*
 * Builds and renders a per-layer status for a bearing housing evaluation. For each layer key it
 * keeps a state code, a reason and an optional display phrase in three separate ordinal
 * dictionaries. Build first grades G, F, P and S from the evaluation's issues and downgrades them
 * when no solid was built. It then fills M from the output device, J from the J03 result, and R
 * and ck from evidence records. The rendering methods read those codes back and turn them into
 * text through the phrase table, so wording never changes a code.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>軸承集成座結構化狀態（值／語義碼／理由之分離）。值與文字分離
/// ——改文字絕不改值；鍵、狀態碼固定，可以等號與測試。</summary>
public sealed class BearingHousingStatus
{
    public static BearingHousingStatus Empty { get; } = new();
    /// <summary>
    /// Build fills every key listed here: G, F, P and S from issues, M in Target, J in Fit, and R
    /// and ck in Evidence.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = new[] { "G", "F", "P", "S", "M", "J", "R", "ck" };
    public static IReadOnlyList<string> SummaryLayers { get; } = new[] { "G", "F", "P", "S" };
    public static IReadOnlyList<string> ProjectLayers { get; } = new[] { "G", "F", "P", "S", "J" };

    private readonly Dictionary<string, string> _value = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _word = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _why = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Value => _value;
    public IReadOnlyDictionary<string, string> Why => _why;
    /// <summary>
    /// A missing key reads as an empty string, so callers can compare against codes such as "bad"
    /// without checking first; WordOf, by contrast, can return null.
    /// </summary>
    public string Of(string key) => _value.GetValueOrDefault(key) ?? "";

    public string WordOf(string key) => _word.GetValueOrDefault(key);

    /// <returns>理由；缺省為空字串。</returns>
    public string WhyOf(string key) => _why.GetValueOrDefault(key) ?? "";

    /// <summary>顯示名：專用字句優先，否則由值取狀態名。</summary>
    public string StWord(string key)
    {
        // A non-empty phrase wins; otherwise the code is mapped through StateName, so "ok" becomes
        // the bhs.st.ok text and an unlisted code like "xyz" is shown unchanged.
        if (_word.GetValueOrDefault(key) is { Length: > 0 } w) return w;
        return BearingHousingStatusBuilder.StateName(Of(key));
    }

    /// <summary>狀態標籤字串：顯示名；無專用字句而有理由時接「：」+ why。給檢查面板資訊列用。</summary>
    public string StText(string key)
    {
        string w = StWord(key);
        // The reason is appended only when no phrase is set, because the phrase text stands in for
        // the plain state name.
        return w + (WhyOf(key).Length > 0 && WordOf(key) is not { Length: > 0 } ? "：" + WhyOf(key) : "");
    }

    /// <summary>檢查面板一段：語義狀態碼顯示名為主；有理由時以固定模板接上理由。</summary>
    public string PanelText(string key)
        => PanelText(key, BearingHousingStatusBuilder.T, s => s);

    public string PanelText(string key, Func<string, object[], string> phrase, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(text);
        string w = WhyOf(key);
        bool hasWord = WordOf(key) is { Length: > 0 };
        string stateName = text(StWord(key));
        if (w.Length == 0) return stateName;
        // When a key has both a phrase and a reason, G shows its phrase alone while other keys put
        // the reason in parentheses; without a phrase, the reason follows the state name through
        // bhs.panel.why.
        if (hasWord) return key == "G" ? stateName : phrase("bhs.panel.paren", new object[] { stateName, text(w) });
        return phrase("bhs.panel.why", new object[] { stateName, text(w) });
    }

    /// <summary>聚合狀態列——由值現場組成，改文字絕不改結構；略過無值與「na」之鍵。
    /// 預設鍵集 keys=null 取 SummaryLayers。</summary>
    public string Line(IEnumerable<string>? keys = null)
        => Line(keys, BearingHousingStatusBuilder.T, s => s);

    public string Line(IEnumerable<string>? keys, Func<string, object[], string> phrase, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(text);
        // The separator and the item layout both come from phrase, so a different table changes
        // only the wording; items keep the order of the given keys, not the order they were set.
        string sep = phrase("bhs.line.sep", Array.Empty<object>());
        // A null key set falls back to SummaryLayers, the four layers that Build grades from
        // issues.
        IEnumerable<string> use = keys ?? SummaryLayers;
        // Keys with no value, an empty value or "na" are dropped; for example, with G=ok and F
        // unset the result is a single item made of the stripped G layer name and the ok state
        // name.
        return string.Join(sep,
            use.Where(k => _value.TryGetValue(k, out var v) && v.Length > 0 && v != "na")
               .Select(k => phrase("bhs.line.item", new object[]
               {
                   BearingHousingStatusBuilder.StripLayerPrefix(text(BearingHousingStatusBuilder.LayerName(k))),
                   text(BearingHousingStatusBuilder.StateName(_value[k])),
               })));
    }

    /// <summary>TemplatePanel 工程狀態摘要（鍵集 = 「G · F · P · S · J」順序）。</summary>
    public string ProjectLine => Line(ProjectLayers);

    internal void Set(string key, string value, string? why = null, string? word = null)
    {
        // Set overwrites all three entries, so an earlier phrase is cleared to null unless it is
        // passed again; SetWord therefore has to come after the last Set for that key.
        _value[key] = value;
        _why[key] = why ?? "";
        _word[key] = word;
    }

    internal void SetWhy(string key, string why) => _why[key] = why;

    internal void SetWord(string key, string word) => _word[key] = word;
}

/// <summary>軸承集成座狀態建構——唯一，不另算一份</summary>
public static class BearingHousingStatusBuilder
{
    /// <summary>簡中字句表：狀態名、層名、詞組與理由模板。數字照抬值，只改說明文字、不改結構。</summary>
    public static IReadOnlyList<(string Key, string Value)> Phrases { get; } = new (string, string)[]
    {
        ("bhs.st.ok", "成立"),
        ("bhs.st.partial", "部分（有未确认或提示）"),
        ("bhs.st.bad", "不成立"),
        ("bhs.st.unknown", "未确认"),
        ("bhs.st.off", "未核对"),
        ("bhs.st.na", "不适用"),
        ("bhs.st.unverified", "待实物验证"),
        ("bhs.st.record", "有记录"),
        ("bhs.st.out", "放不下"),
        ("bhs.st.pend", "处理中"),
        ("bhs.st.none", "无记录"),
        ("bhs.layer.ck", "软件检查记录"),
        ("bhs.G.word", "成立：{0} 各自闭合、连通"),
        ("bhs.notBuilt", "实体未生成"),
        ("bhs.notBuiltChecks", "实体未生成，相关检查未完成"),
        ("bhs.S.word", "成品 {0} mm ≤ 100"),
        ("bhs.M.word", "{0}：{1}"),
        ("bhs.M.fits", "各打印件按本次姿态放得下"),
        ("bhs.M.out", "有打印件放不下（不改设计尺寸）"),
        ("bhs.M.why", "设备资格与产品上限分开；支撑、裙边、筏层等工艺余量待切片"),
        ("bhs.M.project", "目标制造只在输出时按本次目标设备与姿态判定（工程状态不给目标制造结论）"),
        ("bhs.J.withFixture", "{0}（测试夹具）"),
        ("bhs.J.svc", "{0} · 真实 J03 未接入"),
        ("bhs.J.prop", "J03（工程配置条件）{0}"),
        ("bhs.R.record", "有记录：{0}"),
        ("bhs.R.stale", "记录不适用：{0}"),
        ("bhs.R.why", "压装、转动、保持、承载与寿命都不由几何推导；软件检查不计为实物"),
        ("bhs.R.pr", "实际打印"),
        ("bhs.R.as", "实际装配／试配"),
        ("bhs.R.us", "使用／转动／保持"),
        ("bhs.ck.none", "无软件检查记录"),
        ("bhs.panel.why", "{0}：{1}"),
        ("bhs.panel.paren", "{0}（{1}）"),
        ("bhs.line.item", "{0} {1}"),
        ("bhs.line.sep", " · "),
    };

    /// <summary>格式化一律 InvariantCulture；缺 key 即拋出。</summary>
    public static string T(string key, params object[] args)
    {
        // First throws InvalidOperationException when the key is absent; with no arguments the
        // template is returned raw, so braces in it are not read as placeholders.
        var tpl = Phrases.First(p => p.Key == key).Value;
        return args.Length == 0 ? tpl : string.Format(System.Globalization.CultureInfo.InvariantCulture, tpl, args);
    }

    /// <summary>
    /// Codes that have a bhs.st. entry get its display name; any other value passes through as is.
    /// </summary>
    public static string StateName(string value)
        => Phrases.Any(p => p.Key == "bhs.st." + value)
            ? T("bhs.st." + value)
            : value; // 外部值保留（不編造）

    /// <summary>
    /// Only ck has its layer name in this table; every other layer name comes from the template
    /// definition.
    /// </summary>
    public static string LayerName(string key)
        => key == "ck"
            ? T("bhs.layer.ck")
            : BearingHousingTemplateDefinition.LayerName(key);

    /// <summary>去編號前綴（給 line/why 用）。</summary>
    public static string ShortLayerName(string key) => StripLayerPrefix(LayerName(key));

    public static string StripLayerPrefix(string n)
    {
        ArgumentNullException.ThrowIfNull(n);
        int q = 0;
        while (q < n.Length && n[q] is >= 'A' and <= 'Z') q++;
        return q > 0 && q < n.Length && n[q] == ' ' ? n[(q + 1)..] : n;
    }

    /// <summary>J03 工程配置條件字詞（有測試夾具時加註）。</summary>
    public static string PropertyJ03(BearingHousingJ03Result j03)
    {
        ArgumentNullException.ThrowIfNull(j03);
        string st = BearingHousingParameterResolver.J03StateName(j03.State);
        return T("bhs.J.prop", j03.Fixture ? T("bhs.J.withFixture", st) : st);
    }

    public static BearingHousingStatus Build(
        BearingHousingEvaluation e, BearingHousingOutputDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(e);
        var st = new BearingHousingStatus();
        foreach (var l in BearingHousingStatus.SummaryLayers)
        {
            var errs = By(l).Where(i => i.IsError).ToList();
            var unk = By(l).Where(i => i.Unknown).ToList();
            var wrn = By(l).Where(i => i.IsWarning).ToList();
            // The grade follows a priority order: any error gives bad with up to three headings as
            // the reason; otherwise unknown issues give unknown, and otherwise warnings give
            // partial, each with up to two headings; with no issues the layer is ok and has an
            // empty reason.
            string value = errs.Count > 0 ? "bad" : unk.Count > 0 ? "unknown" : wrn.Count > 0 ? "partial" : "ok";
            string why = errs.Count > 0 ? Heads(errs, 3)
                : unk.Count > 0 ? Heads(unk, 2)
                : wrn.Count > 0 ? Heads(wrn, 2) : "";
            st.Set(l, value, why);
        }

        // Without a built solid, a bad grade is kept as the worst outcome; otherwise G becomes
        // unknown, and P and S become unknown with the not-built note added after any existing
        // reason using "；". F keeps its issue-based grade.
        if (!e.Drawable)
        {
            if (st.Of("G") != "bad") st.Set("G", "unknown", T("bhs.notBuilt"));
            foreach (var l in new[] { "P", "S" })
            {
                if (st.Of(l) != "bad")
                    st.Set(l, "unknown", st.WhyOf(l) is { Length: > 0 } w ? w + "；" + T("bhs.notBuiltChecks") : T("bhs.notBuiltChecks"));
            }
        }
        else
        {
            // Phrases are added only to layers that are still ok, and only after their Set calls
            // so they are not cleared; G lists member role names joined with "＋", and S lists the
            // product size values joined with "×".
            if (st.Of("G") == "ok")
                st.SetWord("G", T("bhs.G.word", string.Join("＋", e.Members.Select(e.RoleName))));
            if (st.Of("S") == "ok" && e.Product is { } cp)
                st.SetWord("S", T("bhs.S.word", string.Join("×", cp.Size.Select(v => BearingHousingChecks.Fmt(v, 2)))));
        }

        // These three steps write only M, J, R and ck, so their order does not affect the layers
        // graded above.
        Target(st, e, device);
        Fit(st, e.J03);
        Evidence(st, e.Records);
        return st;

        IEnumerable<BearingHousingIssue> By(string layer) => e.Issues.Where(i => i.Layer == layer);
        // Heads takes the PrototypeHead of the first q issues in the order they appear in
        // e.Issues.
        string Heads(IEnumerable<BearingHousingIssue> list, int q) => string.Join("；", list.Select(i => i.PrototypeHead).Take(q));
    }

    private static void Target(BearingHousingStatus st, BearingHousingEvaluation e, BearingHousingOutputDevice? device)
    {
        // Without a solid the fit cannot be judged; without a device M is marked off with the
        // project note rather than given a verdict.
        if (!e.Drawable) { st.Set("M", "unknown", T("bhs.notBuilt")); return; }
        if (device is null) { st.Set("M", "off", T("bhs.M.project")); return; }
        // A fit needs one envelope per member and every pose size accepted by the device; for
        // example, three members with only two envelopes counts as out even if both envelopes fit.
        bool fits = e.MemberEnvelopes.Count == e.Members.Count && e.MemberEnvelopes.All(m => device.Fits(m.PoseSize));
        st.Set("M", fits ? "ok" : "out",
            T("bhs.M.why"),
            T("bhs.M.word", device.Name, fits ? T("bhs.M.fits") : T("bhs.M.out")));
    }

    private static void Fit(BearingHousingStatus st, BearingHousingJ03Result j)
    {
        // A match that relies on a test fixture is only partial, and any state not listed here
        // maps to bad.
        string value = j.State switch
        {
            BearingHousingJ03State.Match => j.Fixture ? "partial" : "ok",
            BearingHousingJ03State.None => "off",
            BearingHousingJ03State.Unfit => "unverified",
            BearingHousingJ03State.Service or BearingHousingJ03State.Missing => "unknown",
            _ => "bad",
        };
        string st_ = BearingHousingParameterResolver.J03StateName(j.State);
        string w = j.Fixture ? T("bhs.J.withFixture", st_) : st_;
        // The display phrase is built in layers: the state name, then the fixture note around it,
        // then the service-unconnected template around both.
        string word = j.ServiceUnconnected ? T("bhs.J.svc", w) : w;
        st.Set("J", value, j.Why ?? "", word);
    }

    private static void Evidence(BearingHousingStatus st, IReadOnlyDictionary<string, BearingHousingEvidence> records)
    {
        // Only the pr, as and us records count toward R; ck is handled separately below.
        var kinds = new[] { "pr", "as", "us" }.Where(records.ContainsKey).ToList();
        var withRecord = kinds.Where(k => records[k].State == "record").ToList();
        var staleOnly = kinds.Where(k => records[k].State is "stale" or "incomplete").ToList();
        string names(IEnumerable<string> ks) => string.Join("、", ks.Select(k => T("bhs.R." + k)));
        // A current record on any kind outranks stale or incomplete ones, which in turn outrank
        // none; pr=record with as=stale gives record naming only pr, while as=stale alone gives
        // partial.
        string value = withRecord.Count > 0 ? "record" : staleOnly.Count > 0 ? "partial" : "unverified";
        string word = withRecord.Count > 0 ? T("bhs.R.record", names(withRecord))
            : staleOnly.Count > 0 ? T("bhs.R.stale", names(staleOnly))
            : T("bhs.st.unverified");
        st.Set("R", value, T("bhs.R.why"), word);
        var ck = records.GetValueOrDefault("ck");
        // A missing ck record and one still unverified both read as none; record maps to record,
        // and any other state maps to partial with its label from RecordLabel.
        string cv = ck is null || ck.State == "unverified" ? "none" : ck.State == "record" ? "record" : "partial";
        string cw = ck is not null && ck.State != "unverified" ? BearingHousingParameterResolver.RecordLabel(ck, false) : T("bhs.ck.none");
        st.Set("ck", cv, null, cw);
    }
}
