/*
 * Builds the repair suggestions offered for one lidded-box validation issue and applies the "set:"
 * action strings those suggestions carry. FixCandidates switches on the issue code and emits
 * tuples of id, displayed levels, a summary and an action, computing replacement values from the
 * current parameters, the evaluated model and the issue context. Correct parses an action into a
 * new ordinal-keyed parameter dictionary. Verify runs Correct, re-evaluates the result and rejects
 * any action that leaves the same issue or raises one from an earlier stage. The thread-gap case
 * also uses Correct and Evaluate to probe values before it suggests them.
 */
using System.Globalization;
using System.Linq;

namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
    /// <summary>
    /// Candidates are returned in the order they are added, and one code may yield several or none.
    /// A code with no matching case, or a guarded case whose pattern fails (for example
    /// C-LID-TAB-WIDE when model.Slide is null), returns an empty list.
    /// </summary>
    public static IReadOnlyList<(string Id, IReadOnlyList<string> Levels, string Summary, string Action)> FixCandidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, TemplateValidationIssue issue, LiddedBoxIssueContext context)
    {
        var list = new List<(string, IReadOnlyList<string>, string, string)>();
        var id = model.Lid;
        var basis = model.Basis;
        var frameR = N(values, "tf");
        var (outerL, outerW, _, outerH) = SolveOuter(values);
        // Add and Set append to the shared list. Set puts the same formatted value in both the
        // level and the action, so a value of 2.5 for key "tw" becomes level "2.5" and action
        // "set:tw=2.5".
        void Add(string candidateId, IReadOnlyList<string> levels, string summary, string action)
            => list.Add((candidateId, levels, summary, action));
        void Set(string candidateId, string key, double value, string summary)
            => Add(candidateId, [Invariant(value)], summary, "set:" + key + "=" + Invariant(value));
        switch (issue.Code)
        {
            case "C-LID-COLLAPSE":
                // Offers every wall step except the current thickness; the 1e-9 tolerance keeps a
                // stored value that equals a step from being offered again.
                foreach (var step in WallSteps.Where(s => Math.Abs(s - N(values, "tw")) > 1e-9))
                    Set("wall", "tw", step, "盒壁厚改为 " + F(step));
                if (model.Shape == "heart")
                    foreach (var ratio in HeartRatios.Where(s => Math.Abs(s - N(values, "HK")) > 1e-9))
                        Set("heart-ratio", "HK", ratio, "心形宽高比改为 " + F(ratio));
                break;
            case "C-LID-TAB-WIDE" when model.Slide is { } fit:
                // The tab width is the floor of twice the safe value, and it is offered only if it
                // reaches the minimum for that parameter: 12 for slotW, 10 otherwise. With Safe =
                // 6.7 the width is 13, which passes for either parameter.
                var tw = Math.Floor(2 * fit.Safe);
                if (tw >= (issue.ParameterId == "slotW" ? 12 : 10))
                    Set("tab-width", issue.ParameterId, tw, Label(issue.ParameterId) + "改为 " + F(tw));
                break;
            case "C-LID-RANGE":
                if (issue.ParameterId == "Hn")
                {
                    // The direction depends on the side of the limit the value fell on: above the
                    // limit it goes through Floor, and at or below it goes through Ceil. For Hn
                    // the frame value and the model intrusion are subtracted from the limit first.
                    var fixedH = context.Value > context.Limit
                        ? Round(Floor(context.Limit - frameR - model.Intrusion, 0.001), 3)
                        : Round(Ceil(context.Limit - frameR - model.Intrusion, 0.001), 3);
                    Set("inner-size", "Hn", fixedH, Label("Hn") + "改为 " + F(fixedH));
                }
                else
                {
                    var wall = N(values, "tw");
                    // For the other inner sizes the limit is reduced by two walls. HLn is computed
                    // here but produces no candidate.
                    var fixedInner = context.Value > context.Limit
                        ? Round(Floor(context.Limit - 2 * wall, 0.001), 3)
                        : Round(Ceil(context.Limit - 2 * wall, 0.001), 3);
                    if (issue.ParameterId != "HLn") Set("inner-size", issue.ParameterId, fixedInner, Label(issue.ParameterId) + "改为 " + F(fixedInner));
                }
                break;
            case "C-LID-CELL-SMALL":
            case "C-LID-CELL-SHALLOW":
                // Unlock suggestions cover at most the first two locked cells. A fewer-cells
                // suggestion is added only when there are more than two cells, so 4 cells yield
                // "set:part.n=3".
                foreach (var item in CellIds(values).Where(cell => B(values, LiddedBoxTemplateDefinition.LockOnId(cell))).Take(2))
                    Add("unlock", [item], "解除 " + item + " 锁定", "set:" + LiddedBoxTemplateDefinition.LockOnId(item) + "=false");
                var cellCount = CellIds(values).Count;
                if (cellCount > 2)
                    Add("fewer-cells", [(cellCount - 1).ToString(CultureInfo.InvariantCulture)], $"格数改为 {cellCount - 1}", $"set:part.n={cellCount - 1}");
                break;
            case "C-LID-CELL-LOCK-SMALL" when context.Region is { } lockRegion:
                // Two alternatives for the locked region: raise its locked width to 12, or unlock
                // it so the remaining cells share the space.
                Set("lock-min", LiddedBoxTemplateDefinition.LockId(lockRegion), 12, lockRegion + " 锁定净宽改为 " + F(12));
                Add("unlock", [lockRegion], "解除 " + lockRegion + " 锁定（其余均分）", "set:" + LiddedBoxTemplateDefinition.LockOnId(lockRegion) + "=false");
                break;
            case "C-LID-CELL-LOCK-ALL" when context.Region is { } allRegion:
                Add("unlock-absorb", [allRegion], "解除 " + allRegion + " 锁定（由它吸收差值）", "set:" + LiddedBoxTemplateDefinition.LockOnId(allRegion) + "=false");
                break;
            case "C-LID-FRONT-ROOM":
                // One action with two edits separated by ';'. It turns off the front text and sets
                // the front decoration kind to none.
                Add("front-off", [], "关闭盒身前侧祝福（内容保留）", $"set:{LiddedBoxTemplateDefinition.TextId("front", "on")}=false;{LiddedBoxTemplateDefinition.DecoId("front", "kind")}=none");
                break;
            case "C-LID-OVERLAP-LONG":
                // The overlap is the outer height minus 2, floored, with a minimum of 4. An outer
                // height of 30.6 gives 28.
                var overlap = Math.Max(4, Math.Floor(outerH - 2));
                Set("overlap", "Lo", overlap, "外套搭接改为 " + F(overlap));
                break;
            case "C-LID-PLUG-DEEP":
                // For outerH = 30 and frameR = 2 the raw value is 26.5, which floors to 26. The
                // Math.Max keeps it at 4 or more.
                var plug = Math.Max(4, Math.Floor(outerH - frameR - 1.5));
                Set("plug-depth", "Li", plug, "内塞插入深改为 " + F(plug));
                break;
            case "C-LID-DIVIDER-LOW":
                // Only lid C02 also gets a plug-depth candidate of 4. The partition-off option is
                // added for every lid.
                if (id == "C02") Set("plug-depth", "Li", 4, "内塞插入深改为 4");
                Add("partition-off", [], "关闭固定分隔（设置休眠保留）", "set:part.on=false");
                break;
            case "C-LID-RAIL-ENGAGE":
                var wallT = N(values, "tw");
                var railOut = N(values, "tro");
                var post = N(values, "tp");
                var side = N(values, "cl");
                // Each rail value is solved from the other two. With tw = 1.2, tro = 1.6 and cl =
                // 0.3, the raw post bound is 1.2 + 1.6 − 0.3 − 1 = 1.5 before Floor is applied. A
                // result is offered only inside its accepted bound (post ≥ 1.2, outward extension
                // ≤ 3, side gap ≥ 0.1), and the default triple is always added last.
                var fixPost = Floor(wallT + railOut - side - 1, 0.05);
                var fixOut = Ceil(1 + post + side - wallT, 0.05);
                var fixSide = Floor(wallT + railOut - post - 1, 0.05);
                if (fixPost >= 1.2) Set("rail-post", "tp", Round(fixPost, 2), "导轨立柱厚改为 " + F(Round(fixPost, 2)));
                if (fixOut <= 3) Set("rail-out", "tro", Round(fixOut, 2), "导轨外扩改为 " + F(Round(fixOut, 2)));
                if (fixSide >= 0.1) Set("rail-side", "cl", Round(fixSide, 2), "侧向间隙改为 " + F(Round(fixSide, 2)));
                Add("rail-default", [], "三项恢复默认（外扩 1.6 · 立柱 1.6 · 侧向 0.30）", "set:tro=1.6;tp=1.6;cl=0.3");
                break;
            case "C-LID-NET-LOW":
                if (id == "C02")
                {
                    // With outerH = 20 and frameR = 2 the shorter plug is 13. Values below 4 are
                    // not offered.
                    var shortPlug = Math.Floor(outerH - frameR - 5);
                    if (shortPlug >= 4) Set("plug-depth", "Li", shortPlug, "内塞插入深改为 " + F(shortPlug));
                }
                if (basis == "outer")
                {
                    // With an outer basis the box height is raised to clear the frame, the
                    // intrusion and 5, and is never set below 20. With any other basis the net
                    // height Hn is set to 10 instead.
                    var netOuter = Math.Max(20, Math.Ceiling(frameR + model.Intrusion + 5));
                    Set("height", "H", netOuter, "盒身口高改为 " + F(netOuter));
                }
                else Set("net-height", "Hn", 10, "闭盖保守净高改为 10");
                break;
            case "C-LID-SHAPE-LID":
                foreach (var alternate in LiddedBoxTemplateDefinition.LidsFor(model.Shape)) Add("lid", [alternate], "盖型改为 " + alternate + " " + LiddedBoxTemplateDefinition.LidName(alternate), "set:lid=" + alternate);
                break;
            case "C-LID-SHAPE-USAGE":
                Add("usage-gift", [], "用途改为礼品盒", "set:usage=gift");
                break;
            case "C-LID-CORNER":
                // The corner radius stays just under half of the shorter outer side. With L = 60
                // and W = 40 the raw value is 19.9. A result below 1 is not offered.
                var corner = Round(Floor(Math.Min(outerL, outerW) / 2 - 0.1, 0.1), 1);
                if (corner >= 1) Set("corner", "r", corner, "外圆角改为 " + F(corner));
                break;
            case "C-LID-DECO-FIT" when context.Target is { } decoPlacement:
                if (decoPlacement == "top")
                {
                    var kind = E(values, LiddedBoxTemplateDefinition.DecoId("top", "kind"));
                    if (kind == "bow")
                    {
                        // Shrinks the bow's long side to three quarters of its current length,
                        // never below 12. A length of 30 gives 22.
                        var toward = Math.Max(12, Math.Floor(N(values, LiddedBoxTemplateDefinition.DecoId("top", "bowL")) * 3.0 / 4));
                        Set("bow-size", LiddedBoxTemplateDefinition.DecoId("top", "bowL"), toward, "蝴蝶结长边改为 " + F(toward));
                    }
                    if (kind == "pattern" && E(values, LiddedBoxTemplateDefinition.DecoId("top", "psz")) == "custom")
                        Add("pattern-auto", [], "图案尺寸改为自动", "set:" + LiddedBoxTemplateDefinition.DecoId("top", "psz") + "=auto");
                    // The grip key comes from the lid id. Lid C04 switches to "ribs" and every
                    // other lid to "flat".
                    if (HasKnob(values)) Add("knob-off", [], "取消圆钮（改平顶）", "set:" + LiddedBoxTemplateDefinition.GripKey(id) + "=" + (id == "C04" ? "ribs" : "flat"));
                    Add("deco-none", [], "盖顶装饰改为“无”（设置保留）", "set:" + LiddedBoxTemplateDefinition.DecoId("top", "kind") + "=none");
                }
                else
                {
                    if (E(values, LiddedBoxTemplateDefinition.DecoId("front", "psz")) == "custom") Add("pattern-auto", [], "盒身前侧图案尺寸改为自动", "set:" + LiddedBoxTemplateDefinition.DecoId("front", "psz") + "=auto");
                    Add("deco-none", [], "盒身前侧装饰改为“无”", "set:" + LiddedBoxTemplateDefinition.DecoId("front", "kind") + "=none");
                }
                break;
            case "C-LID-DECO-SUPPORT" when context.Overhangs is { Count: > 0 } overhangs:
                // Reuses the actions in the third item of SupportIssue and labels each by
                // substring: "border.on" maps to border-off, "nW" to notch-narrow, and anything
                // else to deco-none. The notch summary shows nW − 4 with a floor of 10, so 20
                // shows 16.
                foreach (var action in SupportIssue(values, model, overhangs).Item3)
                {
                    var actionId = action.Contains("border.on", StringComparison.Ordinal) ? "border-off" : action.Contains("nW", StringComparison.Ordinal) ? "notch-narrow" : "deco-none";
                    var summary = actionId == "border-off" ? "关闭边框（设置保留）" : actionId == "notch-narrow" ? "取盖缺口宽改为 " + F(Math.Max(10, N(values, "nW") - 4)) : "盖顶装饰改为“无”（设置保留）";
                    Add(actionId, [], summary, action);
                }
                break;
            case "C-LID-RESIDUAL" when context.Target is { } residualTarget:
                // Top text sits in the lid thickness model.TT, and other text sits in the box
                // wall. The engrave depth is the host thickness minus 1 passed through Floor, with
                // 0.3 as the minimum.
                var hostWall = residualTarget == "top" ? model.TT : N(values, "tw");
                var engrave = Math.Max(0.3, Floor(hostWall - 1, 0.1));
                // When the top has no active text, the raised option edits the top pattern's
                // relief key rather than the text relief key.
                Add("raised", [], "改为凸字", residualTarget == "top" && !TextActive(values, "top") ? "set:" + LiddedBoxTemplateDefinition.DecoId("top", "prelief") + "=raised" : "set:" + LiddedBoxTemplateDefinition.TextId(residualTarget, "relief") + "=raised");
                Set("engrave-depth", LiddedBoxTemplateDefinition.TextId(residualTarget, "dep"), Round(engrave, 1), "凹字深改为 " + F(Round(engrave, 1)));
                break;
            case "C-LID-TEXT-FIT" when context.Target is { } textTarget: list.AddRange(TextFitCandidates(values, textTarget)); break;
            case "C-LID-TEXT-LINES" when context.Target is { } linesTarget: list.AddRange(TextFitCandidates(values, linesTarget)); break;
            case "C-LID-PATH":
                if (B(values, "border.on")) Add("border-off", [], "关闭边框（设置保留）", "set:border.on=false");
                Add("deco-none", [], "盖顶装饰改为“无”（设置保留）", "set:" + LiddedBoxTemplateDefinition.DecoId("top", "kind") + "=none");
                break;
            case "C-LID-THREAD-NECK":
            {
                // movement is how far the value must travel to reach the limit. With an outer
                // basis it is added to the outer height, rounded up. In every case the engagement
                // length Le is reduced by the same amount.
                var movement = context.Limit - context.Value;
                if (basis == "outer")
                {
                    var outer = Math.Ceiling(outerH + movement);
                    Set("height", "H", outer, "盒身口高改为 " + F(outer));
                }
                // Rounds down to a half step. With Le = 10 and movement = 1.3, 8.7 × 2 = 17.4,
                // which floors to 17 and gives 8.5. Results below 4 are not offered.
                var neck = Math.Floor((N(values, "Le") - movement) * 2) / 2;
                if (neck >= 4) Set("thread-engage", "Le", neck, "有效旋合长度改为 " + F(neck));
                break;
            }
            case "C-LID-THREAD-ROOT":
            case "C-LID-THREAD-CREST":
            {
                // middle is half of what the pitch leaves after two thread depths. With P = 2 and
                // thd = 0.8, middle = 0.2.
                var middle = (N(values, "P") - 2 * N(values, "thd")) / 2;
                var radial = N(values, "cr");
                var flank = N(values, "cf");
                if (issue.Code == "C-LID-THREAD-ROOT")
                {
                    // For a root issue, the radial gap is solved from the flank gap and the flank
                    // gap from the radial gap, each against the 0.2 term. With middle = 0.2 and cf
                    // = 0.25 the raw radial value is (0.2 + 0.5 − 0.2) / 2 = 0.25.
                    var fixRadial = Floor((middle + 2 * flank - 0.2) / 2, 0.05);
                    var fixFlank = Ceil((0.2 - middle + 2 * radial) / 2, 0.05);
                    if (fixRadial >= 0.15) Set("thread-radial", "cr", Round(fixRadial, 2), "径向间隙改为 " + F(Round(fixRadial, 2)));
                    if (fixFlank <= 0.5) Set("thread-flank", "cf", Round(fixFlank, 2), "牙侧间隙改为 " + F(Round(fixFlank, 2)));
                }
                else
                {
                    // A crest issue solves the same relation with the two gaps in swapped roles,
                    // using the bounds flank ≥ 0.1 and radial ≤ 0.6.
                    var fixFlank = Floor((middle + 2 * radial - 0.2) / 2, 0.05);
                    var fixRadial = Ceil((0.2 - middle + 2 * flank) / 2, 0.05);
                    if (fixFlank >= 0.1) Set("thread-flank", "cf", Round(fixFlank, 2), "牙侧间隙改为 " + F(Round(fixFlank, 2)));
                    if (fixRadial <= 0.6) Set("thread-radial", "cr", Round(fixRadial, 2), "径向间隙改为 " + F(Round(fixRadial, 2)));
                }
                Add("thread-default", [], "间隙恢复默认（径向 0.35 · 牙侧 0.25）", "set:cr=0.35;cf=0.25");
                break;
            }
            case "C-LID-THREAD-GAP":
            case "C-LID-THREAD-VERIFY":
                // Steps cf up by 0.05 from its current value, rounding each step so it does not
                // drift, and re-evaluates after each step. The first value that clears both the
                // GAP and the VERIFY codes is offered. The 0.500000001 bound still includes 0.5,
                // so cf = 0.25 tries 0.3 through 0.5.
                for (var value = Round(N(values, "cf") + 0.05, 2); value <= 0.500000001; value = Round(value + 0.05, 2))
                {
                    if (Evaluate(Correct(values, "set:cf=" + Invariant(value))).Issues.All(i => i.Code is not ("C-LID-THREAD-GAP" or "C-LID-THREAD-VERIFY")))
                    {
                        Set("thread-flank", "cf", value, "牙侧间隙改为 " + F(value));
                        break;
                    }
                }
                // The same search runs separately for cr, up to 0.6. Both searches read the
                // original values, so each candidate changes only one gap.
                for (var value = Round(N(values, "cr") + 0.05, 2); value <= 0.600000001; value = Round(value + 0.05, 2))
                {
                    if (Evaluate(Correct(values, "set:cr=" + Invariant(value))).Issues.All(i => i.Code is not ("C-LID-THREAD-GAP" or "C-LID-THREAD-VERIFY")))
                    {
                        Set("thread-radial", "cr", value, "径向间隙改为 " + F(value));
                        break;
                    }
                }
                Add("thread-default", [], "间隙恢复默认（径向 0.35 · 牙侧 0.25）", "set:cr=0.35;cf=0.25");
                break;
            case "C-LID-THREAD-FLAT":
                // The depth capacity is half of the pitch minus 0.6. P = 1.5 gives a raw 0.45,
                // which is below 0.6, so no depth candidate is offered.
                var capacity = Round(Floor((N(values, "P") - 0.6) / 2, 0.05), 2);
                // The pitch needed to fit the current depth is capped at 4. With thd = 1 the raw
                // value is 2.6.
                var neededPitch = Math.Min(4, Ceil(N(values, "thd") * 2 + 0.6, 0.1));
                if (capacity >= 0.6) Set("thread-depth", "thd", capacity, "牙深改为 " + F(capacity));
                if (neededPitch <= 4) Set("thread-pitch", "P", Round(neededPitch, 1), "螺距改为 " + F(Round(neededPitch, 1)));
                break;
        }
        return list;
    }

    public static IReadOnlyList<(string Id, IReadOnlyList<string> Levels, string Summary, string Action)> TextFitCandidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string target)
    {
        var list = new List<(string, IReadOnlyList<string>, string, string)>();
        // Offers only options that would change something: custom height switched to auto, manual
        // wrap switched to auto, a non-zero offset reset to zero, and, for the top only, removing
        // the decoration or the knob.
        if (E(values, LiddedBoxTemplateDefinition.TextId(target, "hm")) == "custom") list.Add(("text-auto", [], "字高改为自动", "set:" + LiddedBoxTemplateDefinition.TextId(target, "hm") + "=auto"));
        if (E(values, LiddedBoxTemplateDefinition.TextId(target, "wrap")) == "manual") list.Add(("text-wrap", [], "改为自动换行", "set:" + LiddedBoxTemplateDefinition.TextId(target, "wrap") + "=auto"));
        if (N(values, LiddedBoxTemplateDefinition.TextId(target, "dx")) != 0 || N(values, LiddedBoxTemplateDefinition.TextId(target, "dy")) != 0) list.Add(("text-center", [], "偏移归零", "set:" + LiddedBoxTemplateDefinition.TextId(target, "dx") + "=0;" + LiddedBoxTemplateDefinition.TextId(target, "dy") + "=0"));
        if (target == "top" && E(values, LiddedBoxTemplateDefinition.DecoId("top", "kind")) != "none") list.Add(("deco-none", [], "盖顶装饰改为“无”（设置保留）", "set:" + LiddedBoxTemplateDefinition.DecoId("top", "kind") + "=none"));
        // Reads the lid id from the "lid" enum value, whereas FixCandidates uses model.Lid.
        if (target == "top" && HasKnob(values)) list.Add(("knob-off", [], "取消圆钮（改平顶）", "set:" + LiddedBoxTemplateDefinition.GripKey(E(values, "lid")) + "=" + (E(values, "lid") == "C04" ? "ribs" : "flat")));
        return list;
    }

    /// <summary>
    /// Returns null when the action cannot be applied because Correct throws NotSupportedException
    /// or FormatException. Otherwise it returns the number of issues left after re-evaluation.
    /// </summary>
    private static int? Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string action, TemplateValidationIssue issue, LiddedBoxIssueContext context)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> corrected;
        try { corrected = Correct(values, action); }
        catch (Exception exception) when (exception is NotSupportedException or FormatException) { return null; }
        var model = Evaluate(corrected);
        // A code missing from Stages counts as stage 4. Any remaining issue with a lower stage, or
        // any C-FIELD issue, rejects the action.
        var minimum = Stages.GetValueOrDefault(issue.Code, 4);
        for (var index = 0; index < model.Issues.Count; index++)
        {
            var afterIssue = model.Issues[index];
            // When there are fewer contexts than issues, an empty context stands in, so region and
            // target comparisons see null.
            var afterContext = index < model.Contexts.Count ? model.Contexts[index] : new(null, null, 0, 0, null);
            if (afterIssue.Code == "C-FIELD" || Stages.GetValueOrDefault(afterIssue.Code, 4) < minimum) return null;
            // The same code remaining rejects the action. For lock and text or decoration codes it
            // does so only when the region or target is the same, so fixing one target while
            // another still fails counts as success.
            if (afterIssue.Code == issue.Code && issue.Code switch
            {
                "C-LID-CELL-LOCK-SMALL" => afterContext.Region == context.Region,
                "C-LID-TEXT-FIT" or "C-LID-TEXT-LINES" or "C-LID-DECO-FIT" or "C-LID-RESIDUAL" => afterContext.Target == context.Target,
                _ => true
            }) return null;
        }
        return model.Issues.Count;
    }

    /// <summary>
    /// Never modifies the input dictionary. Edits are applied left to right into a copy, so a key
    /// named twice keeps its last value.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        var corrected = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Everything after "set:" is split on ';' with empty pieces dropped.
        // "set:tro=1.6;tp=1.6;cl=0.3" therefore becomes three edits, and a trailing ';' is
        // harmless.
        foreach (var edit in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = edit.IndexOf('=');
            // The key must be non-empty and already present. Only the first '=' separates the key
            // from the value, so the value text may contain further '=' characters.
            if (separator <= 0) throw new NotSupportedException("修正动作格式无效。");
            var key = edit[..separator];
            if (!corrected.TryGetValue(key, out var current)) throw new NotSupportedException("修正动作引用了未知参数。");
            var raw = edit[(separator + 1)..];
            // The new value keeps the current value's type. A number, an integer or a boolean that
            // cannot be parsed throws FormatException from Parse, and an enum string is stored
            // without further checks.
            corrected[key] = current switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(raw),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        return corrected;
    }

    /// <summary>
    /// Builds a new dictionary with ordinal key comparison that holds the same entries as the
    /// input.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
}
