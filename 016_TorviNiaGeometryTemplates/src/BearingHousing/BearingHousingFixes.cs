/*
 * Builds repair proposals for bearing-housing issues, each a stable action code with a Chinese
 * phrase. For one issue, Candidates derives parameter overrides from the resolved dimension chain.
 * For reports shown in the UI, For then drops duplicate sets and sets with non-finite numbers, and
 * re-runs the whole evaluation on each. Apply overlays a fix's values onto the inputs, and Check
 * compares the evaluation before and after. The check decides whether the issue disappeared and
 * which new errors appeared, and builds the verify text, including any change in product size. The
 * frozen Phrases table supplies every label through T.
 */
using System.Globalization;
using System.Text;

using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>桥座自动修复（阻断计划第 5 节）：稳定动作码 + 中文短语；
/// 每条由计算候选 + 整体重验（同一评估器、同一预计算体）筛出。</summary>
public static class BearingHousingFixes
{
    // ============================================================
    // 动作短语（稳定原文；UI 按码取文，不由组装器拼接）
    // ============================================================

    /// <summary>阻断计划 v1.1.0 §4 冻结表（原样）。</summary>
    public static IReadOnlyList<(string, string)> Phrases { get; } =
    [
        ("bhf.fitMode", "配合方式改为“{0}”（ΔD 保持 {1}）"),
        ("bhf.mode.clear", "间隙候选"),
        ("bhf.mode.zero", "名义接触"),
        ("bhf.mode.press", "过盈候选"),
        ("bhf.dD.clear", "ΔD 改为 0.30（间隙候选）"),
        ("bhf.pressOut.min", "ΔD 改为 {0}（候选支持域下沿）"),
        ("bhf.pressOut.clear", "改为间隙候选 ΔD 0.30"),
        ("bhf.axial.L", "座孔有效长度改为 {0}（gAxial＝0.4）"),
        ("bhf.axial.nose", "盖鼻投影改为 {0}"),
        ("bhf.seatShort", "座孔有效长度改为 {0}（前端容纳余量 0.4）"),
        ("bhf.gFace", "盖面间距 gFace 改为 0（正常面接触）"),
        ("bhf.nose.zero", "盖鼻投影改为 0（不伸入座孔）"),
        ("bhf.nose.d", "盖鼻外径改为 {0}"),
        ("bhf.stop", "{0}改为 {1}（工作面内缘＝允许环带内缘 {2}）"),
        ("bhf.wall", "座孔壁厚改为 {0}（目标）"),
        ("bhf.hc", "中心高改为 {0}"),
        ("bhf.hcLow", "中心高改为 {0}（座孔底高于底脚顶面）"),
        ("bhf.edge.base", "底脚宽改为 {0}"), ("bhf.edge.flW", "法兰宽改为 {0}"), ("bhf.edge.flH", "法兰高改为 {0}"),
        ("bhf.edge.ret", "盖耳半径改为 {0}"), ("bhf.edge.split", "分体耳外缘改为 {0}"),
        ("bhf.web", "底脚孔心 |X| 改为 {0}"), ("bhf.hole.fl", "法兰孔心 |X| 改为 {0}"),
        ("bhf.hole.ret", "盖连接孔心 |X| 改为 {0}"),
        ("bhf.flRc", "法兰圆角改为 {0}（短边一半）"), ("bhf.fillet", "腹板根圆角改为 0.5"),
        ("bhf.foot", "底脚中心 Y 改为 {0}、深 {1}"),
        ("bhf.mntL", "安装螺钉长度改为 {0}"), ("bhf.retL", "盖螺钉长度改为 {0}"),
        ("bhf.retL.flush", "盖螺钉长度改为 {0}（尖端不伸出安装面）"),
        ("bhf.capL", "上盖螺钉长度改为 {0}"),
        ("bhf.chOver", "{0}改为 0"), ("bhf.lip", "关闭入口卡边（弹性卡入本轮不支持）"),
        ("bhf.tool", "底脚孔移到座体后方：Y 偏移改为 −9"),
        ("bhf.split", "合缝间隙改为 0（定位合拢）"),
        ("bhf.shaft", "不采用轴段参考（原值保留；不是通过）"),
        ("bhf.verify.ok", "已按完整组合复核"),
        ("bhf.verify.rest", "已消除此项；仍有 {0} 项需另处理"),
        ("bhf.verify.okEnv", "已按完整组合复核；成品 {0} → {1}"),
        ("bhf.verify.restEnv", "已消除此项；仍有 {0} 项需另处理；成品 {1} → {2}"),
    ];

    /// <summary>按键取冻结短语原文。</summary>
    public static string T(string key, params object[] args)
    {
        // First throws if the key is absent, so every key passed here must exist in Phrases.
        var pattern = Phrases.First(p => p.Item1 == key).Item2;
        // With no arguments the pattern is returned untouched, so its placeholders stay literal;
        // with arguments it is formatted invariantly, so decimals always use a dot.
        return args.Length == 0 ? pattern : string.Format(CultureInfo.InvariantCulture, pattern, args);
    }

    /// <summary>按问题给出经去重、有限值过滤与整体重验的修复项（最多三条）。</summary>
    public static IReadOnlyList<BearingHousingFix> For(BearingHousingInputs inputs, BearingHousingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        // If there are no candidates the method returns early, which skips the baseline
        // evaluation.
        var candidates = Candidates(inputs, issue);
        if (candidates.Count == 0)
            return Array.Empty<BearingHousingFix>();
        var before = BearingHousingEvaluator.Evaluate(inputs);
        // The baseline error signature is Code|Field; a null field concatenates as empty, so an
        // error without a field becomes "code|". Check uses this set to tell which errors are new.
        var knownCodes = new HashSet<string>(before.Errors.Select(i => i.Code + "|" + i.Field), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<BearingHousingFix>();
        foreach (var fix in candidates)
        {
            // Deduplicates on the key=value text from SetKey, so two phrasings that write
            // identical values keep only the first.
            if (!seen.Add(SetKey(fix)))
                continue;
            // R3 returns NaN for non-finite input, and such sets are discarded here before any
            // evaluation is spent on them.
            if (fix.Set.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value)))
                continue;
            var check = Check(before, knownCodes, inputs, issue, fix);
            // Only fixes that pass the check are kept, stamped with the new errors and the verify
            // sentence from that check.
            if (check.Valid)
                result.Add(fix with { Rest = check.Rest, Verify = check.Text });
        }
        // The cap is applied after filtering, so up to three verified fixes come back in candidate
        // order.
        return result.Take(3).ToList();
    }

    // ============================================================
    // 候选（阻断计划 v1.1.0 §4.1，逐码逐条）
    // ============================================================

    /// <summary>按问题码列候选动作码（计划 v1.1.0 §4.1）。</summary>
    public static IReadOnlyList<BearingHousingFix> Candidates(BearingHousingInputs inputs, BearingHousingIssue issue)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);

        var fixes = new List<BearingHousingFix>();
        var spec = BearingHousingParameterResolver.Resolve(inputs.Values, inputs.Raw);
        var chain = spec.Chain;
        var flange = chain.Structure == BearingHousingStructure.S02;
        var split = chain.Structure == BearingHousingStructure.S03;
        var nutH = chain.Hardware.NutH;

        // Nom appends a fix built by Make; the label is formatted first and the pairs become typed
        // parameter values.
        void Nom(string label, params (string key, object value)[] set) => fixes.Add(Make(label, set));
        static string F(double l, int digits = 3) => BearingHousingChecks.Fmt(l, digits);
        // J prints the plain round-trip form, unlike F, which goes through Fmt with a digit count.
        static string J(double v) => v.ToString(CultureInfo.InvariantCulture);

        switch (issue.Code)
        {
            case "fitMode":
                // A tolerance of 1e-7 splits the three modes: ΔD 0.30 gives "clear", 0.00000005
                // gives "zero", and −0.05 gives "press". The phrase then names the current mode
                // and ΔD.
                var mode = chain.DeltaD > 1e-7 ? "clear" : Math.Abs(chain.DeltaD) <= 1e-7 ? "zero" : "press";
                Nom(T("bhf.fitMode", T("bhf.mode." + mode), F(chain.DeltaD)), ("fit.mode", mode));
                if (spec.FitMode == "clear")
                    Nom(T("bhf.dD.clear"), ("fit.dD", 0.30));
                break;
            case "pressOut":
                Nom(T("bhf.pressOut.min", J(-0.10)), ("fit.dD", -0.10));
                Nom(T("bhf.pressOut.clear"), ("fit.mode", "clear"), ("fit.dD", 0.30));
                break;
            case "axialConflict":
                if (!split && chain.RetainerOn)
                {
                    // This length leaves 0.4 of axial room after subtracting the face gap and
                    // adding the nose projection. For example, B 9, gFace 0.2 and nose 1 give 9 +
                    // 0.4 − 0.2 + 1 = 10.2.
                    Nom(T("bhf.axial.L", F(chain.B + 0.4 - chain.RetGFace + chain.RetNose)),
                        ("seat.L", R3(chain.B + 0.4 - chain.RetGFace + chain.RetNose)));
                    if (chain.RetNose > 1e-9)
                    {
                        // The alternative keeps L and shrinks the nose instead. With L 10, gFace
                        // 0.2 and B 9 the nose becomes 10 + 0.2 − 9 − 0.4 = 0.8, clamped at 0.
                        var nose = Math.Max(0, chain.L + chain.RetGFace - chain.B - 0.4);
                        Nom(T("bhf.axial.nose", F(nose)), ("ret.pN", R3(nose)));
                    }
                }
                else
                    Nom(T("bhf.axial.L", F(chain.B + 0.4)), ("seat.L", R3(chain.B + 0.4)));
                break;
            case "seatShort":
                Nom(T("bhf.seatShort", F(chain.B + 0.4)), ("seat.L", R3(chain.B + 0.4)));
                break;
            case "faceOverlap":
            case "gFaceUndef":
                Nom(T("bhf.gFace"), ("ret.gF", 0d));
                break;
            case "noseHit":
                Nom(T("bhf.nose.zero"), ("ret.pN", 0d));
                Nom(T("bhf.nose.d", F(chain.Ds - 0.6, 2)), ("ret.dN", R3(chain.Ds - 0.6)));
                break;
            case "overlapLow":
            case "noStop":
            case "contactForbidden":
                // Stop issues need a field to pick the face and chamfer; without one no candidate
                // is offered.
                if (issue.Field is null)
                    break;
                // Only the rear shoulder "sh.dO" uses the bearing's rear face. The front shoulder
                // and the retainer both use the front face, each with its own chamfer.
                var face = issue.Field == "sh.dO" ? chain.Bearing.Rear : chain.Bearing.Front;
                var chamfer = issue.Field == "sh.dO" ? chain.ShoulderChamfer
                    : issue.Field == "fs.dO" ? chain.FrontShoulderChamfer
                    : chain.RetChamfer;
                if (!face.SourceKnown)
                    break;
                // The stop must reach the face's inner radius less its chamfer. For example, Ri 12
                // and chamfer 0.5 give an outer diameter of 2 × 11.5 = 23.
                var requiredOuter = R3(2 * (face.Ri - chamfer));
                // The fix is proposed only when that diameter exceeds the bore's inner diameter by
                // more than 1e-6.
                if (requiredOuter > chain.InnerD + 1e-6)
                    Nom(T("bhf.stop", BearingHousingTemplateDefinition.FieldLabel(issue.Field), F(requiredOuter),
                        F(face.Ri)), (issue.Field, requiredOuter));
                break;
            case "wallThin":
                if (issue.Field == "seat.w")
                    Nom(T("bhf.wall", J(4.0)), ("seat.w", 4.0));
                else
                {
                    // Centre height rises to bore radius plus 3 plus 1, rounded up. For example,
                    // Rs 15.2 gives ceil(19.2) = 20.
                    var hc = Math.Ceiling(chain.Rs + 3 + 1);
                    Nom(T("bhf.hc", F(hc, 0)), ("base.Hc", hc));
                }
                break;
            case "hcLow":
                // The seat bottom must sit at least 1 above the foot top. For example, Rs 15 and
                // BaseT 8 give Hc 24.
                var hc2 = Math.Ceiling(chain.Rs + chain.BaseT + 1);
                Nom(T("bhf.hcLow", F(hc2, 0)), ("base.Hc", hc2));
                break;
            case "edgeThin":
                switch (issue.Field)
                {
                    case not null when issue.Field.StartsWith("mnt.", StringComparison.Ordinal):
                        // Base width covers the hole centre, hole radius and 3 of edge on each
                        // side. With px 30 and hole 6.6 this is 72.6, shown with one decimal but
                        // stored rounded up to 73.
                        var bw = 2 * (chain.MountPx + chain.MountHoleD / 2 + 3);
                        Nom(T("bhf.edge.base", F(bw, 1)), ("base.W", Math.Ceiling(bw)));
                        break;
                    case not null when issue.Field.StartsWith("fl.", StringComparison.Ordinal):
                        var fw = Math.Ceiling(2 * (chain.FlangePx + chain.MountHoleD / 2 + 3));
                        Nom(T("bhf.edge.flW", J(fw)), ("fl.W", fw));
                        if (!chain.FlangeTwoHoles)
                        {
                            // The height candidate is offered only for the four-hole flange; the
                            // two-hole flange gets the width change alone.
                            var fh = Math.Ceiling(2 * (chain.FlangePz + chain.MountHoleD / 2 + 3));
                            Nom(T("bhf.edge.flH", J(fh)), ("fl.H", fh));
                        }
                        break;
                    case "ret.r":
                        var r = chain.RetHoleD / 2 + 3 + 0.2;
                        Nom(T("bhf.edge.ret", F(r, 2)), ("ret.r", R3(r)));
                        break;
                    case not null when issue.Field.StartsWith("sp.", StringComparison.Ordinal):
                        // The split ear's outer edge must clear the hole centre plus hole radius,
                        // 3 of edge and 0.2 of margin; the stored value is rounded up.
                        var xh = chain.SplitXh + chain.SplitHoleD / 2 + 3 + 0.2;
                        Nom(T("bhf.edge.split", F(xh, 2)), ("sp.xo", Math.Ceiling(xh)));
                        break;
                }
                break;
            case "holeUnderWeb":
                // The foot hole moves outside the web half-width, root fillet, hole radius and 3
                // of wall, then rounds up.
                var px = Math.Ceiling(chain.BaseWeb / 2 + chain.BaseRootFillet + chain.MountHoleD / 2 + 3);
                Nom(T("bhf.web", J(px)), ("mnt.px", px));
                break;
            case "holeWall":
            case "holeBreak":
                switch (issue.Field)
                {
                    case not null when issue.Field.StartsWith("fl.", StringComparison.Ordinal):
                        var need = chain.Rs + chain.MountHoleD / 2 + 3;
                        var pxf = chain.FlangeTwoHoles
                            ? need
                            : Math.Sqrt(Math.Max(0, need * need - chain.FlangePz * chain.FlangePz));
                        Nom(T("bhf.hole.fl", J(Math.Ceiling(pxf))), ("fl.px", Math.Ceiling(pxf)));
                        break;
                    case "ret.x":
                        // The retainer bolt centre clears the bore radius plus the chamfer, the
                        // hole radius and 3 of wall.
                        var xr = Math.Ceiling(chain.Rs + chain.ChamferR + chain.RetHoleD / 2 + 3);
                        Nom(T("bhf.hole.ret", J(xr)), ("ret.x", xr));
                        break;
                }
                break;
            case "flRcOver":
                // The corner radius is limited to half the shorter side. For example, W 40 and H
                // 30 give 15.
                var rcHalf = Math.Min(chain.FlangeW, chain.FlangeH) / 2;
                Nom(T("bhf.flRc", F(rcHalf, 2)), ("fl.rc", R3(rcHalf)));
                break;
            case "filletOver":
                Nom(T("bhf.fillet"), ("base.rf", 0.5));
                break;
            case "footShort":
                var yc = (chain.Y0 + chain.Y1) / 2;
                // The foot is centred on the Y0–Y1 span and made at least that span plus 2 deep,
                // never shallower than now.
                var bdh = Math.Ceiling(Math.Max(chain.BaseD, chain.Y1 - chain.Y0 + 2));
                Nom(T("bhf.foot", F(yc, 2), J(bdh)), ("base.yc", R3(yc)), ("base.D", bdh));
                break;
            case "mntShort":
                // The screw length is plate thickness (flange or foot) minus counterbore depth
                // plus 6, rounded up.
                var mnl = Math.Ceiling((flange ? chain.FlangeT : chain.BaseT) - chain.MountCbH + 6);
                Nom(T("bhf.mntL", J(mnl)), ("mnt.L", mnl));
                break;
            case "retShort":
            case "retEngage":
            case "retOut":
                if (chain.Structure == BearingHousingStructure.S01)
                {
                    // For S01 the screw reaches from RetY1 to a nut below Y0, with 0.5 of spare
                    // thread, rounded up.
                    var rl = Math.Ceiling(chain.RetY1 - (chain.Y0 - nutH - 0.5));
                    Nom(T("bhf.retL", J(rl)), ("ret.L", rl));
                }
                else
                {
                    // Floor keeps the length at or below RetY1 − Y0, matching the phrase about the
                    // tip not passing the mounting face.
                    var rlf = Math.Floor(chain.RetY1 - chain.Y0);
                    Nom(T("bhf.retL.flush", J(rlf)), ("ret.L", rlf));
                }
                break;
            case "capLong":
            case "capShort":
                // Hc cancels out, leaving gap + 2·ear + nutH + 0.5. For example, gap 0, ear 8 and
                // nutH 4 give 20.5, rounded up to 21.
                var capl = Math.Ceiling(chain.Hc + chain.SplitGap + chain.SplitEarH - (chain.Hc - chain.SplitEarH - nutH - 0.5));
                Nom(T("bhf.capL", J(capl)), ("sp.L", capl));
                break;
            case "nutRoom":
                // The centre height leaves room for foot, ear, nut and 1 of margin.
                var hc3 = Math.Ceiling(chain.BaseT + chain.SplitEarH + nutH + 1);
                Nom(T("bhf.hc", J(hc3)), ("base.Hc", hc3));
                break;
            case "chOver":
                if (issue.Field is null)
                    break;
                Nom(T("bhf.chOver", BearingHousingTemplateDefinition.FieldLabel(issue.Field)), (issue.Field, 0.0));
                break;
            case "pathHit":
                if (chain.LipOn)
                    Nom(T("bhf.lip"), ("seat.lip.on", false));
                break;
            case "toolHit":
                if (chain.Structure == BearingHousingStructure.S01 && chain.RetainerOn)
                    Nom(T("bhf.tool"), ("mnt.py", -9.0));
                break;
            case "splitOverlap":
                Nom(T("bhf.split"), ("sp.g", 0.0));
                break;
            case "shaftHit":
                Nom(T("bhf.shaft"), ("env.shaft.use", false));
                break;
        }
        // Any fix whose value set is empty is dropped before returning.
        return fixes.Where(x => x.Set.Count > 0).ToList();
    }

    // ============================================================
    // 应用与重验（阻断计划 v1.1.0 §4.2）
    // ============================================================

    /// <summary>以候选参数值覆盖当前值，并丢弃被覆盖键的原始文本；其余项保持当前。</summary>
    public static BearingHousingInputs Apply(BearingHousingInputs inputs, BearingHousingFix fix)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(fix);
        // The inputs are copied rather than mutated, so the caller's dictionary stays as it was.
        var values = new Dictionary<string, TemplateParameterValue>(inputs.Values, StringComparer.Ordinal);
        foreach (var (key, value) in fix.Set)
            values[key] = value;
        Dictionary<string, string>? raw = null;
        // Raw text for overwritten keys is removed so it cannot override the new values. An empty
        // or null Raw comes back as null.
        if (inputs.Raw is not null && inputs.Raw.Count > 0)
            raw = inputs.Raw.Where(p => !fix.Set.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return inputs with { Values = values, Raw = raw };
    }

    /// <summary>重验（阻断计划 v1.1.0 §4.2）：同一评估器 + 同一预计算体。</summary>
    public static BearingHousingFixCheck Verify(BearingHousingInputs inputs, BearingHousingIssue issue, BearingHousingFix fix)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(fix);
        var before = BearingHousingEvaluator.Evaluate(inputs);
        // Recomputes the baseline, which For instead computes once and shares across all
        // candidates.
        var knownCodes = new HashSet<string>(before.Errors.Select(i => i.Code + "|" + i.Field), StringComparer.Ordinal);
        return Check(before, knownCodes, inputs, issue, fix);
    }

    static BearingHousingFixCheck Check(
        BearingHousingEvaluation before,
        HashSet<string> known,
        BearingHousingInputs inputs,
        BearingHousingIssue issue,
        BearingHousingFix fix)
    {
        // The full combination is re-evaluated, not just the changed fields, so side effects on
        // other checks show up in the result.
        var after = BearingHousingEvaluator.Evaluate(Apply(inputs, fix));
        var errors = after.Errors.ToList();
        // 是否消除按（码∧字段∧目标）判定
        static bool SameIssue(BearingHousingIssue i, BearingHousingIssue issue) =>
            i.Code == issue.Code && (i.Field ?? "") == (issue.Field ?? "") && (i.Target ?? "") == (issue.Target ?? "");
        // The issue counts as resolved when no issue of the same level matches on code, field and
        // target; null and empty compare equal.
        var resolved = !after.Issues.Any(i => i.Level == issue.Level && SameIssue(i, issue));
        // Rest keeps only errors whose Code|Field signature was absent before the fix.
        var rest = errors.Where(i => !known.Contains(i.Code + "|" + i.Field)).ToList();
        // The count in the text covers every error remaining after the fix, not just the new ones.
        var restCount = errors.Count.ToString(CultureInfo.InvariantCulture);
        string text;
        // Size text is added only when both products exist and some axis differs by more than
        // 1e-9.
        if (before.Product is null || after.Product is null || Enumerable.Range(0, 3).All(a => Math.Abs(before.Product.Size[a] - after.Product.Size[a]) <= 1e-9))
            text = errors.Count > 0 ? T("bhf.verify.rest", restCount) : T("bhf.verify.ok");
        else
            text = errors.Count > 0
                ? T("bhf.verify.restEnv", restCount, Size(before.Product.Size), Size(after.Product.Size))
                : T("bhf.verify.okEnv", Size(before.Product.Size), Size(after.Product.Size));
        return new BearingHousingFixCheck(resolved, rest, errors.Count, text, after);
    }

    /// <summary>
    /// Formats the three product dimensions to two digits, joined with "×".
    /// </summary>
    static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => BearingHousingChecks.Fmt(v, 2)));
    /// <summary>
    /// Rounds to three digits by formatting through Fmt and parsing back. Non-finite input returns
    /// NaN, which For later rejects.
    /// </summary>
    static double R3(double v) => double.IsFinite(v) ? double.Parse(BearingHousingChecks.Fmt(v, 3), CultureInfo.InvariantCulture) : double.NaN;

    /// <summary>
    /// The key follows the order in Keys, so the same assignments listed in a different order give
    /// a different key.
    /// </summary>
    static string SetKey(BearingHousingFix fix)
    {
        var sb = new StringBuilder();
        foreach (var key in fix.Keys)
            sb.Append(key).Append('=').Append(Text(fix.Set[key])).Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// The "e:" and "t:" prefixes keep an enum and a text value with the same string from colliding
    /// in SetKey.
    /// </summary>
    static string Text(TemplateParameterValue v) => v switch
    {
        TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
        TemplateBooleanValue b => b.Value ? "true" : "false",
        TemplateEnumValue e => "e:" + e.Value,
        TemplateTextValue t => "t:" + t.Value,
        _ => v.ToString() ?? ""
    };

    static BearingHousingFix Make(string label, params (string key, object value)[] set)
    {
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var (key, value) in set)
            values[key] = Value(key, value);
        // Keys records the caller's order for SetKey. A repeated key keeps its last value in the
        // dictionary but is listed twice.
        var fix = new BearingHousingFix(label, values) { Keys = set.Select(s => s.key).ToList() };
        return fix;
    }

    static TemplateParameterValue Value(string key, object value)
    {
        if (BearingHousingTemplateDefinition.IsNumber(key))
            return new TemplateNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        // A key not found in the definition falls through to a text value. The enum and boolean
        // casts throw if the caller passes the wrong type.
        var kind = BearingHousingTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == key)?.Kind;
        return kind switch
        {
            TemplateParameterKind.Enum => new TemplateEnumValue((string)value),
            TemplateParameterKind.Boolean => new TemplateBooleanValue((bool)value),
            _ => new TemplateTextValue(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
        };
    }
}
