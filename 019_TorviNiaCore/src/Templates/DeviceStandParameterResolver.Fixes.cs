/*
 * Resolves the device-stand template's parameters and proposes fixes for its engineering issues.
 * Resolve copies and validates the values, marks which fields are active, evaluates the stand
 * model, then gathers the fixes that need no confirmation and spreads each issue onto its related
 * fields. Fixes takes each model issue, asks FixCandidates for actions chosen by the issue
 * context's FixGen, and test-runs most of them through Verify, which applies them with Correct and
 * evaluates again. MemberSignatures hashes each member's geometry. SetupJoint builds tongue and
 * slot geometry into w.J, which BuildBlock reads to cut the base block into pieces.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// A null or empty side gives "part.tag", otherwise "part.tag.side", for example
    /// PartKey("block", "L") gives "part.block.L".
    /// </summary>
    public static string PartKey(string tag, string? side) => string.IsNullOrEmpty(side) ? "part." + tag : "part." + tag + "." + side;

    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = DeviceStandTemplateDefinition.Definition;
        // The ordinal copy is what the result wraps, so later changes to the caller's dictionary
        // do not reach it.
        Dictionary<string, TemplateParameterValue> copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every defined parameter starts inactive and carries its definition's minimum and
        // maximum; the MarkActive calls below switch fields on.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        TemplateValidationResult own = TemplateParameterValidator.Validate(definition, copy);
        // If any defined parameter is missing, or the validator reports a type, finite, allowlist
        // or unknown issue, the model is not evaluated. The result then holds only the validator's
        // issues, every field stays inactive and there are no fixes.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) || own.Issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), own.Issues.ToArray(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }
        // These keys are active whenever the input passes the check above. The next calls add keys
        // that depend on the values, such as pad.use only when pad.on is true.
        MarkActive(fields, true, ["usage", "orient", "struct", "sizing", "angMode", "DbMode", "liftMode", "scr.on", "cam.on", "pad.on", "chg.on"]);
        MarkActive(fields, true, [.. ActiveKeys(copy)]);
        MarkActive(fields, B(copy, "pad.on"), ["pad.use"]);
        MarkActive(fields, B(copy, "chg.on"), ["chg.edge", "chg.exit", "chg.bootOn"]);
        // The model is evaluated once here and handed to Fixes, so Fixes does not evaluate it
        // again.
        DeviceStandModel model = Evaluate(copy);
        Dictionary<string, string> fixes = new(StringComparer.Ordinal);
        // Only fixes that need no confirmation are kept. TryAdd keeps the first action for each
        // field, so a candidate from an earlier issue wins over later ones on the same field.
        foreach (DeviceStandFix f in Fixes(copy, model).Where(f => !f.NeedsConfirm)) fixes.TryAdd(f.Field, f.Action);
        // 问题附带的其他字段也挂上同一问题，界面上对应的行一并标出
        var extra = new List<TemplateValidationIssue>(model.Issues);
        // Contexts line up with Issues by index, and the loop stops at the shorter list. A copy of
        // the issue is added for each Also field that exists and does not already have an issue
        // with that code.
        for (int i = 0; i < model.Issues.Count && i < model.Contexts.Count; i++)
        {
            foreach (string also in model.Contexts[i].Also ?? [])
                if (fields.ContainsKey(also) && !extra.Any(e => e.ParameterId == also && e.Code == model.Issues[i].Code))
                    extra.Add(model.Issues[i] with { ParameterId = also });
        }
        // The issue list returned here is the model's issues plus those copies.
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(fields), extra, new ReadOnlyDictionary<string, string>(fixes));
    }

    /// <summary>
    /// The small offset keeps a product that lands just under a whole tenth, such as 22.99999999,
    /// flooring to 2.3 rather than 2.2. Ceil1 mirrors this when rounding up.
    /// </summary>
    private static double Floor1(double value) => Math.Floor(value * 10d + 1e-7d) / 10d;
    private static double Ceil1(double value) => Math.Ceiling(value * 10d - 1e-7d) / 10d;

    // ---- 工程校验的修复候选 ----

    public static IReadOnlyList<DeviceStandFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, DeviceStandModel? evaluated = null)
    {
        // Resolve passes in its evaluated model; other callers get a fresh evaluation.
        DeviceStandModel model = evaluated ?? Evaluate(values);
        var list = new List<DeviceStandFix>();
        // A valid model has no issues to fix, so the list comes back empty.
        if (model.IsValid) return list;
        for (int i = 0; i < model.Issues.Count; i++)
        {
            TemplateValidationIssue issue = model.Issues[i];
            // With no matching context, FixGen is null, the switch in FixCandidates matches
            // nothing and the issue gets no candidates.
            DeviceStandIssueContext context = i < model.Contexts.Count ? model.Contexts[i] : new(null, 0, 0, null);
            // If an issue repeats the code and field of one already handled, it is skipped, so the
            // same candidates are not listed twice.
            if (list.Any(f => f.IssueCode == issue.Code && f.Field == issue.ParameterId)) continue;
            int shown = 0;
            foreach (var (id, fields, label, fixAction) in FixCandidates(values, model, issue, context))
            {
                // At most three accepted candidates per issue; candidates rejected by Verify do
                // not count toward the three.
                if (shown >= 3) break;
                // 改变结构的候选不预演验证，以 -1 标记
                if (fixAction.Contains("set:struct=", StringComparison.Ordinal) || fixAction.Contains(";struct=", StringComparison.Ordinal))
                {
                    // A candidate that sets struct is listed without a test run, with -1 in place
                    // of the remaining-issue count.
                    list.Add(new(issue.Code, issue.ParameterId, id, fields, label, fixAction, -1));
                    shown++;
                    continue;
                }
                // Null means the corrected values failed the test run, so the candidate is
                // dropped.
                int? verified = Verify(values, fixAction, issue);
                if (verified is null) continue;
                list.Add(new(issue.Code, issue.ParameterId, id, fields, label, fixAction, verified.Value));
                shown++;
            }
        }
        return list;
    }

    /// <summary>
    /// Each tuple holds a candidate id, the formatted numbers to show, a user-facing label and a
    /// "set:id=value" action that Correct can apply.
    /// </summary>
    public static IReadOnlyList<(string Id, IReadOnlyList<string> Fields, string Label, string Action)> FixCandidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeviceStandModel model, TemplateValidationIssue issue, DeviceStandIssueContext context)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(context);
        var actions = new List<(string, IReadOnlyList<string>, string, string)>();
        // Set shows the value formatted by F but writes it into the action with Invariant. Choice
        // is for enum switches and shows no numbers.
        void Set(string code, string id, double value, string label) => actions.Add((code, [F(value)], label, "set:" + id + "=" + Invariant(value)));
        void Choice(string code, string id, string value, string label)
            => actions.Add((code, Array.Empty<string>(), label, "set:" + id + "=" + value));
        string structure = E(values, "struct");
        bool manual = E(values, "DbMode") == "manual";
        // FixGen picks the generator. An unknown or null FixGen gives an empty list.
        switch (context.FixGen)
        {
            case "baseShort":
                Choice("db-auto", "DbMode", "auto", "底座深改为自动（" + R(model.DepthAuto, 2) + "）");
                // The manual depth is the auto depth rounded up to a whole number, for example
                // 37.2 gives 38.
                Set("db-set", "Db", Math.Ceiling(model.DepthAuto), "手动底深改为 " + F(Math.Ceiling(model.DepthAuto)));
                break;
            case "stab":
                if (manual) Choice("db-auto", "DbMode", "auto", "底座深改为自动");
                // mr is raised by 8 and capped at 60, so 40 becomes 48 and 55 becomes 60.
                Set("mr-set", "mr", Math.Min(60, N(values, "mr") + 8d), "重心后余量改为 " + F(Math.Min(60, N(values, "mr") + 8d)));
                if (B(values, "pad.on")) Set("padm-set", "pad.m", 5d, "脚垫槽中心距边改为 5");
                break;
            case "sideOut":
                // The limit is (pose X − ws2 − 4) floored to a tenth, for example X 70 and ws2 12
                // give 54.0. It is offered only when it is at least 20.
                double sideLimit = Math.Floor(((model.Pose?.X ?? 0d) - N(values, "ws2") - 4d) * 10d) / 10d;
                if (sideLimit >= 20d) Set("cc-set", "cc", sideLimit, "左右支承中心距改为 " + F(sideLimit));
                break;
            case "backShort":
                Set("ls-set", "Ls", 20d, "承托长度改为 " + F(20d));
                break;
            case "lipScreen":
                // The anchor less 0.5, floored to a tenth: an anchor of 6.37 gives 5.8. It is
                // offered only when it is at least 3.
                double lipLimit = Math.Floor((context.Anchor - 0.5d) * 10d) / 10d;
                if (lipLimit >= 3d) Set("hl-set", "hl", lipLimit, "前挡高改为 " + F(lipLimit));
                break;
            case "camHit":
                // Ls is set so it ends 1 below the anchor, floored to a tenth and offered only
                // when it is at least 20. Switching to S02 is offered unless that is already the
                // structure.
                double lockLimit = Math.Floor((context.Anchor - 1d) * 10d) / 10d;
                if (lockLimit >= 20d) Set("ls-below", "Ls", lockLimit, "承托长度改为 " + F(lockLimit) + "（停在凸起下方）");
                if (structure != "S02") Choice("struct-s02", "struct", "S02", "改用双侧支撑（中央让出背面）");
                break;
            case "chgDesk":
                Choice("lift-auto", "liftMode", "auto", "额外抬高改为自动");
                // context.Limit rounded up to a tenth, for example 3.21 gives 3.3.
                Set("lift-set", "lift", Math.Ceiling(context.Limit * 10d) / 10d, "手动额外抬高改为 " + F(Math.Ceiling(context.Limit * 10d) / 10d));
                break;
            case "chgHit":
                DeviceStandCharging? c = model.Charging;
                if (c is not null)
                {
                    // needed is the full width the charging channel takes: twice (|port X| + half
                    // the channel base + clearance). Port X 5, base 10 and clearance 1 give 22.
                    // With S02 and ws2 12, cc becomes ceil((22 + 12 + 0.2) × 10) / 10 = 34.2.
                    double needed = 2d * (Math.Abs(c.Port.X) + c.ChannelBase / 2d + c.Clearance);
                    if (structure == "S02") { double ccUp = Math.Ceiling((needed + N(values, "ws2") + 0.2d) * 10d) / 10d; Set("cc-set", "cc", ccUp, "左右支承中心距改为 " + F(ccUp)); }
                    if (structure == "S03") { double ctUp = Math.Ceiling((needed + N(values, "wt") + N(values, "dx") + 0.2d) * 10d) / 10d; Set("ct-set", "ct", ctUp, "插舌中心距改为 " + F(ctUp)); }
                    if (c.Thickness > N(values, "dT") + Epsilon) Set("chgt-set", "chg.t", N(values, "dT"), "接头截面厚改为 " + F(N(values, "dT")) + "（不超过带壳厚）");
                }
                Choice("exit-front", "chg.exit", "front", "出线方向改为向前");
                Choice("lift-auto", "liftMode", "auto", "额外抬高改为自动");
                break;
            case "conn":
                Choice("exit-front", "chg.exit", "front", "出线方向改为向前");
                Set("chc-set", "chg.chc", 0.5d, "通道每侧余量改为 0.5");
                break;
            case "tongue":
                double ws = N(values, "Ws"), wt = N(values, "wt");
                // ct is clamped to at most Ws − wt − dx − 4.2, which keeps SetupJoint's outer slot
                // edge 0.2 inside its Ws/2 − 2 limit, and to at least wt + 6. Max is applied last,
                // so the lower bound wins if the two bounds cross. Ws 60, wt 8, dx 0.4 and ct 50
                // give 47.4.
                double limited = Math.Max(wt + 6d, Math.Min(ws - wt - N(values, "dx") - 4.2d, N(values, "ct")));
                Set("ct-set", "ct", Math.Floor(limited * 10d) / 10d, "插舌中心距改为 " + F(Math.Floor(limited * 10d) / 10d));
                break;
            case "jointPath":
                // dj rises by 0.2 and is capped at 0.8.
                Set("dj-set", "dj", Math.Min(0.8d, N(values, "dj") + 0.2d), "装配总间隙改为 " + F(Math.Min(0.8d, N(values, "dj") + 0.2d)));
                break;
            case "strutFlat":
                Set("ra-set", "ra", 100d, "后撑上端位置改为 100%");
                if (manual) Choice("db-auto", "DbMode", "auto", "底座深改为自动");
                break;
            case "padOut":
                // The fitting diameter is floored to a half step, so 7.8 gives 7.5, and 7.0 is
                // offered as well. Neither is offered below 6.
                double fit = Math.Floor(context.FitDiameter * 2d) / 2d;
                const double minDiameter = 6d;
                double pixel = N(values, "pad.d");
                if (fit >= minDiameter)
                {
                    Set("padd-set", "pad.d", fit, "脚垫槽径改为 " + F(fit));
                    if (fit - 0.5d >= minDiameter) Set("padd-set", "pad.d", fit - 0.5d, "脚垫槽径改为 " + F(fit - 0.5d));
                }
                // S02 widens ws2 to pad.d + 2, rounded up and capped at 40. Other structures move
                // pad.m to pad.d / 2 + 1, so pad.d 8 gives 5.0, and only when this differs from
                // the current value and is at most 20.
                if (structure == "S02")
                {
                    double supportNeeded = Math.Ceiling((pixel + 2d) * 10d) / 10d;
                    if (supportNeeded <= 40d) Set("ws2-set", "ws2", supportNeeded, "单侧支承宽改为 " + F(supportNeeded));
                }
                else
                {
                    double inset = Math.Ceiling((pixel / 2d + 1d) * 10d) / 10d;
                    if (Math.Abs(inset - N(values, "pad.m")) > Epsilon && inset <= 20d) Set("padm-set", "pad.m", inset, "脚垫槽中心距边改为 " + F(inset));
                }
                break;
            case "padCut":
                // There are two alternatives, each keeping the pocket 1 shallower than the plate.
                // With tb 3 and pad.s 2.5, pad.s becomes 2.0 or tb becomes 3.5.
                Set("pads-set", "pad.s", Math.Floor((N(values, "tb") - 1d) * 10d) / 10d, "脚垫槽深改为 " + F(Math.Floor((N(values, "tb") - 1d) * 10d) / 10d));
                Set("tb-set", "tb", Math.Ceiling((N(values, "pad.s") + 1d) * 10d) / 10d, "底板厚改为 " + F(Math.Ceiling((N(values, "pad.s") + 1d) * 10d) / 10d));
                break;
            case "chgBack":
                Choice("exit-front", "chg.exit", "front", "出线方向改为向前");
                break;
        }
        return actions;
    }

    // 预演修正：仍有同一问题或新出现字段/屏幕尺寸问题则返回 null，否则返回剩余问题数
    private static int? Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string action, TemplateValidationIssue issue)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> corrected;
        // Bad formats, unknown ids and failed parses in the action make the candidate fail instead
        // of throwing.
        try { corrected = Correct(values, action); }
        catch (Exception ex) when (ex is NotSupportedException or FormatException) { return null; }
        DeviceStandModel next = Evaluate(corrected);
        // 原问题本身是屏幕尺寸问题时，不因屏幕尺寸问题否决
        if (next.Issues.Any(i => i.Code is "C-FIELD" or "C-STAND-SCREEN-WIDTH" or "C-STAND-SCREEN-HEIGHT"
            && issue.Code is not ("C-STAND-SCREEN-WIDTH" or "C-STAND-SCREEN-HEIGHT"))) return null;
        // The original code remaining on any parameter rejects the candidate. Otherwise the
        // remaining issue count becomes the candidate's number in the fix list.
        if (next.Issues.Any(i => i.Code == issue.Code)) return null;
        return next.Issues.Count;
    }

    /// <summary>
    /// An action is "set:" followed by id=value pairs separated by ';'. Empty pairs are skipped,
    /// pairs apply in order so a later one for the same id wins, and the result is a new
    /// dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentException.ThrowIfNullOrWhiteSpace(action);
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        Dictionary<string, TemplateParameterValue> copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (string part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int marker = part.IndexOf('=');
            // A marker of 0 or less means there is no '=' or the id is empty.
            if (marker <= 0) throw new NotSupportedException("修正动作格式无效。");
            string id = part[..marker];
            if (!copy.TryGetValue(id, out TemplateParameterValue? old)) throw new NotSupportedException("修正动作引用了未知参数。");
            string display = part[(marker + 1)..];
            // The new value is parsed as the parameter's current type using invariant culture, so
            // "set:Db=38" keeps Db a number. A bad number or bool throws FormatException.
            copy[id] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(display, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(display, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(display),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(display)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        return copy;
    }

    // 按构件汇总各件的几何记录，排序后取 SHA-256 作为该构件的签名
    public static IReadOnlyDictionary<string, string> MemberSignatures(DeviceStandModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A model without geometry gives no signatures.
        if (!model.HasGeometry) return result;
        foreach (string member in model.Members)
        {
            var records = new List<string>();
            foreach (DeviceStandPart part in model.MemberParts(member))
            {
                // Plate parts that have a rect record its extents; Xp solids record their outline;
                // all other parts record their outline plus any pockets.
                if (member == "plate" && part.Rect is { } rect) records.Add(part.Tag + ":"
                    + MilliText(part.A0) + "," + MilliText(part.A1) + ":" + MilliText(rect.N0) + "," + MilliText(rect.N1)
                    + "," + MilliText(rect.S0) + "," + MilliText(rect.S1));
                else if (part.Kind == DeviceStandSolidKind.Xp) records.Add(part.Tag + ":"
                    + MilliText(part.A0) + "," + MilliText(part.A1) + ":" + string.Join(";", part.Local.Select(v => MilliText(v.X) + "," + MilliText(v.Y))));
                else records.Add(part.Tag + ":" + MilliText(part.A0) + "," + MilliText(part.A1) + ":"
                    + string.Join(";", part.Local.Select(v => MilliText(v.X) + "," + MilliText(v.Y)))
                    + (part.Pockets.Count > 0 ? "|槽:" + string.Join(";", part.Pockets.Select(k => MilliText(k.X) + "," + MilliText(k.Y) + "," + MilliText(k.R) + "," + MilliText(k.S))) : ""));
            }
            // Sorting makes the hash independent of the order in which parts are listed.
            records.Sort(StringComparer.Ordinal);
            // Lowercase hex of the SHA-256 of the UTF-8 records joined by '|'.
            result[member] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", records))));
        }
        return result;
    }

    // ---------- 插接与底块分区 ----------

    private static void SetupJoint(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        var j = new JointWork
        {
            Tp = N(v, "tp"), Dj = N(v, "dj"), Lins = N(v, "Lins"), EEnd = N(v, "eEnd"),
            Wt = N(v, "wt"), Ct = N(v, "ct"), Dx = N(v, "dx"), Wb = N(v, "wb"), Bh = N(v, "bh"),
        };
        // The tilt is added to w.A below to give the slot direction.
        j.DAlpha = SolveSlotTilt(j.Lins, j.Tp, j.Dj);
        // 舌与槽：左右各一组
        j.Tongues.Add(new(-j.Ct / 2 - j.Wt / 2, -j.Ct / 2 + j.Wt / 2));
        j.Tongues.Add(new(+j.Ct / 2 - j.Wt / 2, +j.Ct / 2 + j.Wt / 2));
        j.Slots.Add(new(-j.Ct / 2 - j.Wt / 2 - j.Dx / 2, -j.Ct / 2 + j.Wt / 2 + j.Dx / 2));
        j.Slots.Add(new(+j.Ct / 2 - j.Wt / 2 - j.Dx / 2, +j.Ct / 2 + j.Wt / 2 + j.Dx / 2));
        // ct − wt is the gap between the inner tongue edges (22 in the example). It must be at
        // least 4; the threshold allows for rounding.
        if (j.Ct - j.Wt < 3.999999999d)
            w.Issue("ct", "C-STAND-TONGUE-OVERLAP", Phrase("C-STAND-TONGUE-OVERLAP", R(j.Ct - j.Wt, 2), F(j.Ct), F(j.Wt), F(4d)), new(null, j.Ct - j.Wt, 4d, "tongue"));
        double outer = j.Ct / 2 + j.Wt / 2 + j.Dx / 2;
        // The outer slot edge must stay at least 2 inside half of Ws.
        if (outer > N(v, "Ws") / 2 - 2 + Epsilon) w.Issue("ct", "C-STAND-TONGUE-OUT", Phrase("C-STAND-TONGUE-OUT", R(outer, 2), F(N(v, "Ws") / 2), F(2d)), new(null, outer, N(v, "Ws") / 2 - 2, "tongue"));

        double a = w.A + j.DAlpha;
        j.D2 = new(Math.Cos(a), Math.Sin(a));
        // N2 is D2 turned a quarter turn to the left. SBottom is the slot bottom's offset along
        // D2, −(Lins + eEnd).
        j.N2 = new(-j.D2.Y, j.D2.X);
        j.SBottom = -j.Lins - j.EEnd;

        // BuildBlock reads w.J, so SetupJoint must run first.
        w.J = j;
    }

    private static void BuildBlock(Work w, double blockYF)
    {
        JointWork j = w.J;
        CadVector2 q = w.P(-j.Tp, -w.Tl);
        j.PivotLocal = q;
        CadVector2 d = j.D2, n = j.N2;
        // kd and kn are the pivot's positions along the slot direction and along its normal; the
        // clipping lines pass through them.
        double kd = q.X * d.X + q.Y * d.Y, kn = q.X * n.X + q.Y * n.Y;
        // 从足够大的方块开始，用插槽方向和背板厚度两条半平面裁出底块
        CadVector2[] rect = [new(blockYF, w.Tb), new(blockYF + 400, w.Tb), new(blockYF + 400, w.Tb + 400), new(blockYF, w.Tb + 400)];
        rect = DeviceStandConvex.ClipHalfPlane(rect, d.X, d.Y, kd);
        rect = DeviceStandConvex.ClipHalfPlane(rect, -n.X, -n.Y, -kn + j.Wb);
        // 轮廓向下投到底板面后取凸包，使底块一直落到底板上
        var capSrc = new List<CadVector2>(rect);
        capSrc.AddRange(rect.Select(q2 => new CadVector2(q2.X, w.Tb)));
        rect = DeviceStandConvex.Hull([.. capSrc]);
        // sFront is the slot's width across the normal: the tongue thickness plus the joint gap.
        double sFront = j.Tp + j.Dj;
        // Span edges are the two block ends and every slot edge. In the example, with Half 30,
        // they are −30, −19.2, −10.8, 10.8, 19.2, 30, and the second and fourth spans lie inside
        // slots.
        var bnd = new List<double> { -w.Half };
        foreach (DeviceStandSegment seg in j.Slots) { bnd.Add(seg.X0); bnd.Add(seg.X1); }
        bnd.Add(w.Half);
        bnd.Sort();
        for (int i = 0; i < bnd.Count - 1; i++)
        {
            double x0 = bnd[i], x1 = bnd[i + 1];
            if (x1 - x0 < 1e-6) continue;
            // A span outside every slot becomes one whole block piece.
            if (!j.Slots.Any(sx => x0 >= sx.X0 - Epsilon && x1 <= sx.X1 + Epsilon))
            {
                w.Xp("base", "block", "part.block", rect, x0, x1); continue;
            }
            // Inside a slot, the block is split along the normal into a back wall on the pivot's
            // side and a front wall beyond sFront. The floor lies between them, cut along the slot
            // direction at SBottom.
            CadVector2[] back = DeviceStandConvex.ClipHalfPlane(rect, n.X, n.Y, kn);
            CadVector2[] front = DeviceStandConvex.ClipHalfPlane(rect, -n.X, -n.Y, -kn - sFront);
            CadVector2[] bottom = DeviceStandConvex.ClipHalfPlane(rect, -n.X, -n.Y, -kn);
            bottom = DeviceStandConvex.ClipHalfPlane(bottom, n.X, n.Y, kn + sFront);
            bottom = DeviceStandConvex.ClipHalfPlane(bottom, d.X, d.Y, kd + j.SBottom);
            w.Xp("base", "slotWall", "part.slotBack", back, x0, x1);
            w.Xp("base", "slotWall", "part.slotFront", front, x0, x1);
            w.Xp("base", "slotBottom", "part.slotBottom", bottom, x0, x1);
        }
    }
}
