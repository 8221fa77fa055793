// 把一次评价折算成看板的灯、显示字与说明文案——前缀×色×为什么×怎么办×现成配方。

using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.Bushing;

public static class BushingStatusBuilder
{
    /// <summary>
    /// Looks up the label stored under "bss.st." plus the state; when the text table has no such
    /// key, the raw state string is returned, so an unlabelled state still shows rather than going
    /// blank.
    /// </summary>
    public static string StateName(string value)
    {
        return BushingGeometryText.Has("bss.st." + value)
            ? BushingGeometryText.T("bss.st." + value)
            : value;
    }

    /// <summary>图层正式名:按键取,来自清单(6-4),本套件无覆写。</summary>
    public static string LayerName(string key) => BushingTemplateDefinition.LayerName(key);

    /// <summary>把"J 公差"这种已带编号的正式名拆成 ("J","公差")。
    /// 只切"开头一串的 A-Z + 紧跟一个空格 + 非空"这一形;名里不含该形时原样返回 ——
    /// 这样对带自己编号的图层(F01/F02)也幂等,正式名即便某天改了形状,最坏也是原样现形、不吞字。</summary>
    public static string StripLayerPrefix(string n)
    {
        ArgumentNullException.ThrowIfNull(n);
        int i = 0;
        while (i < n.Length && n[i] is >= 'A' and <= 'Z') i++;
        // The loop counts leading capitals, and the name is cut only when that run is followed by
        // a space. For example, "J 公差" stops at index 1, finds the space and returns "公差". "F01"
        // stops at '0', which is not a space, so it comes back whole. An all-capital name such as
        // "ABC" runs to the end and also comes back whole.
        return i > 0 && i < n.Length && n[i] == ' ' ? n[(i + 1)..] : n;
    }

    /// <summary>J 属性行的显示态字:给配合状态词追加统一词;带夹具时再套一层。
    ///
    /// 与 J 灯共用同一来源 <see cref="BushingParameterResolver.J01StateName"/>,
    /// 两处折出的词才不会各写各的。</summary>
    public static string PropertyJ01(BushingJ01Result j01)
    {
        ArgumentNullException.ThrowIfNull(j01);
        string word = BushingParameterResolver.J01StateName(j01.State);
        // The fixture wrapping goes inside and the "bss.J.prop" wording outside. Fit builds the
        // same fixture-wrapped word, so the property row and the J light agree on the state word.
        return BushingGeometryText.T("bss.J.prop", (j01.Fixture
            ? BushingGeometryText.T("bss.J.withFixture", word)
            : word));
    }

    /// <summary>
    /// Layers are filled in a fixed order. The summary layers come first, from the issues. Path
    /// then writes P, or G/P/S are pushed to unknown when nothing is drawable. D, J, R and ck
    /// follow. Path and the not-drawable branch must run after the loop, because they read and
    /// overwrite what the loop set.
    /// </summary>
    public static BushingStatus Build(BushingEvaluation e, BushingDeviceVolume? device = null)
    {
        ArgumentNullException.ThrowIfNull(e);
        var st = new BushingStatus();

        // Filters on the exact Layer string and is re-evaluated against e.Issues on every call.
        IEnumerable<BushingIssue> By(string layer) => e.Issues.Where(i => i.Layer == layer);

        // ——— 三可评层:随图层走,看图层级等级 ———
        foreach (string ly in BushingStatus.SummaryLayers)
        {
            var issues = By(ly).ToList();
            var errs = issues.Where(i => i.IsError).ToList();
            var unk = issues.Where(i => i.Unknown).ToList();
            var warns = issues.Where(i => i.IsWarning).ToList();
            // The Count guard matters because All is true for an empty list. Without it, a layer
            // with no issues would count as fully not-evaluated.
            bool off = issues.Count > 0 && issues.All(i => i.NotEvaluated);

            // Errors outrank unknowns, which outrank warnings, so a layer with one error and two
            // warnings reads "bad". With no issues at all, F and P read "off" while every other
            // summary layer reads "ok".
            string state = errs.Count > 0 ? "bad"
                         : unk.Count > 0 ? "unknown"
                         : warns.Count > 0 ? "partial"
                         : off || (issues.Count == 0 && (ly == "F" || ly == "P")) ? "off" : "ok";
            // 没有单独的"为什么"行可填;把前几条头件并进显示字
            string Heads(IEnumerable<BushingIssue> list, int n) =>
                string.Join(BushingGeometryText.T("bss.clause.sep"), list.Select(i => i.PrototypeHead).Take(n));
            // Up to three error heads are shown, but only two unknown or warning heads, joined by
            // the clause separator. An "ok" layer gets an empty string, and an "off" layer gets
            // the P or F off text.
            string? why = errs.Count > 0 ? Heads(errs, 3)
                        : unk.Count > 0 ? Heads(unk, 2)
                        : warns.Count > 0 ? Heads(warns, 2)
                        : (state == "off"
                          ? BushingGeometryText.T(ly == "P" ? "bss.P.off" : "bss.F.off")
                          : "");

            st.Set(ly, state, why);
        }

        // ——— 图画得出来才查 P 路径;画不出则 G/P/S 停在未知 ———
        if (e.Drawable) Path(st, e);
        if (!e.Drawable)
        {
            // A G already marked "bad" keeps its verdict. Otherwise G becomes unknown and its why
            // is replaced by the not-built text.
            if (st.Of("G") != "bad") st.Set("G", "unknown", BushingGeometryText.T("bss.notBuilt"));
            foreach (string ly in new[] { "P", "S" })
                if (st.Of(ly) != "bad")
                    st.Set(ly, "unknown", st.WhyOf(ly) + (st.WhyOf(ly).Length > 0 ? BushingGeometryText.T("bss.clause.sep") : "")
                                          + BushingGeometryText.T("bss.notBuiltChecks"));
        }
        else
        {
            if (st.Of("G") == "ok")
            {
                // same is true only when ReadbackVerdict is non-null and its AllOk is true; a null
                // verdict falls to the detail word.
                bool same = e.ReadbackVerdict is { AllOk: true };
                st.SetWord("G", BushingGeometryText.T(same ? "bss.G.word.same" : "bss.G.word.detail"));
            }
            if (st.Of("S") == "ok")
            {
                var size = e.EnvelopeSize;
                if (size is not null)
                    st.SetWord("S", BushingGeometryText.T("bss.S.word", string.Join("×", size.Select(x => BushingGeometryText.Fmt(x, 4)))));
            }
        }

        // ——— D 设备目标 + J 配合 + R 证据 ———
        Target(st, e, device);
        Fit(st, e.J01);
        Evidence(st, e.Records);
        return st;
    }

    // ——— P 路径灯:整条运动是否越界、哪一段只查了一部分、哪一段查不出(不静默放过)———
    private static void Path(BushingStatus st, BushingEvaluation e)
    {
        IReadOnlyList<BushingPathRow> rows = e.Path;
        // The checks run in a fixed order and the first match returns: not checked, structural P
        // errors, unresolved, partial, P warnings, and finally ok.
        var summary = BushingTimeline.Summarize(rows);

        string sep = BushingGeometryText.T("bss.clause.sep");
        // 哪一段只查了一部分:从哪一刻起查过
        string ranges() => string.Join(sep,
            summary.PartialSteps.Select(p => BushingGeometryText.T("bss.P.range", p.Row.Name, mom(p.CheckedStart))));

        // 没有路径结论 → 灯灭
        if (summary.Outcome == BushingPathOutcome.NotChecked)
        {
            st.Set("P", "off", BushingGeometryText.T("bss.P.none"), null, BushingGeometryText.T("bss.P.none.short"));
            return;
        }

        // 结构性的错误:原样现形
        var diag = e.Issues.Where(i => i.Layer == "P" && i.IsError).ToList();
        // Structural errors are tested before the Unresolved and Partial outcomes, so an error
        // wins even on a partial path. The partial ranges are still appended after at most three
        // error heads.
        if (diag.Count > 0)
        {
            string head = string.Join(sep, diag.Select(i => i.PrototypeHead).Take(3))
                        + (summary.PartialSteps.Count > 0 ? sep + ranges() : "");
            st.Set("P", "bad", head, null, BushingGeometryText.T("bss.P.bad.short"));
            return;
        }

        // 有段查不出:不说"安全",列出查不了的工序
        if (summary.Outcome == BushingPathOutcome.Unresolved)
        {
            string unres = string.Join(sep,
                summary.UnresolvedSteps.Select(r => BushingGeometryText.T("bss.P.unres.item", r.Name,
                    string.Join(BushingGeometryText.T("bss.list.sep"), r.Who.GetValueOrDefault(BushingPathClass.Unres) ?? Array.Empty<string>()))));
            st.Set("P", "unknown", BushingGeometryText.T("bss.P.unres", unres), null, BushingGeometryText.T("bss.P.unres.short"));
            return;
        }

        // 查过的范围内不越,但有段没查全 → 如实停在 Partial
        if (summary.Outcome == BushingPathOutcome.Partial)
        {
            st.Set("P", "partial", BushingGeometryText.T("bss.P.partial", ranges()), null, BushingGeometryText.T("bss.P.partial.short"));
            return;
        }

        // 有 P 层警告 → Partial,点名前几条
        var warnsH = e.Issues.Where(i => i.Layer == "P" && i.IsWarning).ToList();
        if (warnsH.Count > 0)
        {
            // The tag list is de-duplicated for the headline, while the body names at most three
            // warnings with their heads and tags.
            string hh = string.Join(BushingGeometryText.T("bss.list.sep"), warnsH.Select(i => i.Tag).Distinct());
            string bodyh = string.Join(sep, warnsH.Select(i => BushingGeometryText.T("bss.P.warn.item", i.PrototypeHead, i.Tag)).Take(3));
            st.Set("P", "partial", BushingGeometryText.T("bss.P.warn", hh, bodyh), null, BushingGeometryText.T("bss.P.warn.short", hh));
            return;
        }
        // 不越 → ok;有工序是触碰的要点名
        string body = BushingGeometryText.T("bss.P.ok", string.Join(sep, rows.Select(r =>
            BushingGeometryText.T("bss.P.ok.item", r.Name, BushingPath.ClassName(r.Worst), BushingPath.ClassName(r.At(1.0).Class)))));
        // Distinct leaves at most two phrases, the touch phrase and the separated phrase, however
        // many rows there are.
        string tail = string.Join(BushingGeometryText.T("bss.list.sep"), rows.Select(r => r.Worst == BushingPathClass.Touch
            ? BushingGeometryText.T("bss.P.ok.touch") : BushingGeometryText.T("bss.P.ok.sep")).Distinct());
        st.Set("P", "ok", "", body, BushingGeometryText.T("bss.P.ok.short", tail));
    }

    // ——— D 设备目标(外廓是否装得进设备;唯一由图导出的值 —— 5-6)———
    private static void Target(BushingStatus st, BushingEvaluation e, BushingDeviceVolume? device)
    {
        // D judges PoseSize, while the S word shows EnvelopeSize. A missing drawing and a missing
        // device both give unknown, but with different texts.
        if (!e.Drawable || e.PoseSize is null) { st.Set("D", "unknown", BushingGeometryText.T("bss.notBuilt")); return; }
        if (device is null) { st.Set("D", "unknown", BushingGeometryText.T("bss.D.none")); return; }
        bool fits = device.Fits(e.PoseSize);
        st.Set("D", fits ? "ok" : "out",
            why: BushingGeometryText.T("bss.D.why"),
            word: BushingGeometryText.T(fits ? "bss.D.fits" : "bss.D.out", device.Name));
    }

    // ——— J 配合灯 ———
    private static void Fit(BushingStatus st, BushingJ01Result j)
    {
        // A matched fit with a fixture is only "partial"; Size and Process mismatches are "bad";
        // any state not listed, including future ones, falls to "unknown".
        string color = j.State switch
        {
            HoleShaftFitState.Match => j.Fixture ? "partial" : "ok",
            HoleShaftFitState.None => "off",
            HoleShaftFitState.Size or HoleShaftFitState.Process => "bad",
            _ => "unknown"
        };
        // 配合词:带夹具时套一层,服务未连接时再套一层
        string word = BushingParameterResolver.J01StateName(j.State);
        string state = j.Fixture ? BushingGeometryText.T("bss.J.withFixture", word) : word;
        // The service-unconnected wrapping goes outermost, around the fixture-wrapped word.
        string body = j.ServiceUnconnected ? BushingGeometryText.T("bss.J.svc", state) : state;
        st.Set("J", color, why: j.Why ?? "", word: body);
    }

    // ——— R 证据三件档 ———
    private static void Evidence(BushingStatus st, IReadOnlyDictionary<string, BushingEvidence> records)
    {
        // Only pr, as and us are considered, in that order, and only those present in the
        // dictionary.
        var keys = new[] { "pr", "as", "us" }.Where(records.ContainsKey).ToList();
        var recorded = keys.Where(k => records[k].State == "record").ToList();
        var stale = keys.Where(k => records[k].State is "stale" or "incomplete").ToList();

        string Names(IEnumerable<string> ks) => string.Join(BushingGeometryText.T("bss.list.sep"), ks.Select(k => BushingGeometryText.T("bss.R." + k)));

        // Any recorded key makes R "record" and names only the recorded keys, even when others are
        // stale. "partial" requires no recorded key and at least one stale or incomplete key.
        string state = recorded.Count > 0 ? "record" : stale.Count > 0 ? "partial" : "unverified";
        string body = recorded.Count > 0 ? BushingGeometryText.T("bss.R.record", Names(recorded))
            : stale.Count > 0 ? BushingGeometryText.T("bss.R.stale", Names(stale))
            : BushingGeometryText.T("bss.st.unverified");
        st.Set("R", state, BushingGeometryText.T("bss.R.why"), body);

        // 口令页:已登记/未登记,不校对口令本身
        var ck = records.GetValueOrDefault("ck");
        // A missing ck entry or an "unverified" state gives "none", "record" gives "record", and
        // any other state gives "partial".
        string ckState = ck is null || ck.State == "unverified" ? "none" : ck.State == "record" ? "record" : "partial";
        string ckBody = ck is not null && ck.State != "unverified"
            ? BushingTemplateDefinition.RecordStateName("ck", ck.State) : BushingGeometryText.T("bss.ck.none");
        st.Set("ck", ckState, word: ckBody);
    }

    // ——— 安装包的固定结果句:把整块设计的状态读一遍,落到一句终局话;灯与弹窗同源(同一 e.Status)———
    public static string InstallResult(BushingEvaluation e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Any of these three conditions short-circuits to the no-geometry sentence before the
        // issues are read.
        if (!e.IsE02 || !e.RuleKnown || e.InternalError is not null)
            return BushingGeometryText.T("bss.install.noGeo");

        var chain = e.Chain; var issues = e.Issues;
        static string Tags(IEnumerable<BushingIssue> list) => string.Join(BushingGeometryText.T("bss.list.sep"), list.Select(i => i.Tag).Distinct());
        // 只有 F/P 两层进设计结论
        var fail = issues.Where(i => mok(i) && i.IsError).ToList();
        // Excluding errors from unk, and unknowns from warns, keeps an issue from being named in a
        // lower tier than the first tier it qualifies for.
        var unk = issues.Where(i => mok(i) && i.Unknown && !i.IsError).ToList();
        var warns = issues.Where(i => mok(i) && i.IsWarning && !i.Unknown).ToList();

        if (chain.InstallPlan)
        {
            if (fail.Count > 0) return BushingGeometryText.T("bss.install.fail", Tags(fail));
            if (unk.Count > 0) return BushingGeometryText.T("bss.install.unk", Tags(unk));
            // The pass sentence reads the F and P words from e.Status, so that status must already
            // be built for this evaluation.
            return warns.Count == 0
                ? BushingGeometryText.T("bss.install.pass", e.Status.StWord("F"), e.Status.StWord("P"))
                : BushingGeometryText.T("bss.install.pass.notes", e.Status.StWord("F"), e.Status.StWord("P"), Tags(warns));
        }
        if (!chain.Shaft.On && !chain.Mount.On)
            return BushingGeometryText.T("bss.install.noRef");

        // 停下来的(未知或未评价,范围停止除外)与有错/有警告的分开点名
        var stops = issues.Where(mok).Where(i => i.Unknown || i.NotEvaluated)
            .Where(i => i.Code != "stopScope")
            .ToList();
        var noted = fail.Concat(warns).ToList();
        string stopHead = string.Join(BushingGeometryText.T("bss.clause.sep"), stops.Select(i => i.PrototypeHead));
        bool hasStop = stops.Count > 0, hasNoted = noted.Count > 0;
        // The lines are chosen in this order: stops and noted issues together, stops only, noted
        // issues only, or the plain design line when neither exists.
        string selfLine = hasStop && hasNoted
            ? BushingGeometryText.T("bss.install.design.both", stopHead, Tags(noted))
            : hasStop
                ? BushingGeometryText.T("bss.install.design.na", stopHead)
                : hasNoted
                    ? BushingGeometryText.T("bss.install.design.diag", Tags(noted))
                    : BushingGeometryText.T("bss.install.design");
        return selfLine;
    }

    // 设计结论只看 F/P 两层
    internal static bool mok(BushingIssue i) => i.Layer is "F" or "P";

    // 路径时刻(0..1)折成百分数显示
    internal static string mom(double q) => BushingGeometryText.Fmt(q * 100, 0);
}
