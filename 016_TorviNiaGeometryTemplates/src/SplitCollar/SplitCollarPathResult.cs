using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 路径检查结果主体（口径文档 §五·步骤 8）。只输出证据，绝不输出判定结论。
/// 孔身检查用全程 S 状体积（`docs/SPEC.md` §SplitCollar 路径检查），与槽道无关。
/// </summary>
/// <param name="Plan">装入计划（口径文档 §二·C-PATH-0～5）。</param>
/// <param name="Rows">S1-i～S1-vii 行，固定顺序遍历，不因失败提前终止。
/// 每行已标注 Affects（路径完整度分母）——渲染层直接读，不再写一份 id 名单。</param>
/// <param name="Coverage">全程目标覆盖（四状态）。</param>
/// <param name="Static">静态交叠项结构结果（与 DSP 静态体积剔除同源）。</param>
/// <param name="Signals">S7 信号，四类：外轮廓碰撞 / 相交 / 拆分 / 无效。</param>
/// <param name="Execution">积分执行元数据。</param>
public sealed record SplitCollarPathResult(
    SplitCollarPathPlan Plan,
    IReadOnlyList<SplitCollarPathRow> Rows,
    SplitCollarPathCoverage Coverage,
    IReadOnlyList<SplitCollarPathStaticMismatch> Static,
    IReadOnlyList<SplitCollarPathSignal> Signals,
    SplitCollarPathExecution Execution);

/// <summary>
/// 积分执行元数据。OffSteps 第二项带"式"，IncompleteSteps 第二项带"目标"——前者语义是"该步未启用"，后者是"没选目标"。
/// </summary>
/// <param name="State">执行状态。</param>
/// <param name="Steps">可执行步数（分母）。</param>
/// <param name="Run">实际通过采样积分显影的步数（分子）。</param>
/// <param name="OffSteps">未启用的步骤（步骤 id → 备注）。</param>
/// <param name="IncompleteSteps">目标不完整的步骤（步骤 id → 阻断原因）。</param>
/// <param name="UnresolvedSteps">有未解析 PathCode 的步骤 id 列表。</param>
/// <param name="StepsText">"已检查全程"后括注的已检查范围文本。</param>
/// <param name="Method">对外口径：方法版本 + 步骤总数 = S1～S7 分层数，与积分采样数解耦。</param>
public sealed record SplitCollarPathExecution(
    SplitCollarPathState State,
    int Steps,
    int Run,
    IReadOnlyList<(string Id, string Reason)> OffSteps,
    IReadOnlyList<(string Id, string Reason)> IncompleteSteps,
    IReadOnlyList<string> UnresolvedSteps,
    string StepsText,
    string Method)
{
    /// <summary>从未执行路径检查的默认执行状态。</summary>
    public static SplitCollarPathExecution None { get; } = new(
        SplitCollarPathState.NotChecked, 0, 0,
        Array.Empty<(string, string)>(), Array.Empty<(string, string)>(),
        Array.Empty<string>(), string.Empty, string.Empty);

    /// <summary>路径检查状态文本（口径文档 §二·C-PATH-2/3/5）。不含"穿透"之外的措辞。</summary>
    public SplitCollarPathStatus Status(IReadOnlyList<string> errorHeads, IReadOnlyList<string> warnItems)
    {
        ArgumentNullException.ThrowIfNull(errorHeads);
        ArgumentNullException.ThrowIfNull(warnItems);

        // Only NotChecked and Off return before the error list is read, so errors are never shown
        // for a check that did not run.
        if (State == SplitCollarPathState.NotChecked)
            return new SplitCollarPathStatus("unchecked", "未检查",
                "没有装入路径结果（实体未生成或检查未执行）", string.Empty);
        if (State == SplitCollarPathState.Off)
            return new SplitCollarPathStatus("off", "未启用", "没有可执行的装入步骤", string.Empty);
        // Errors are checked before the Unresolved and Partial states, so any error head turns the
        // result into "bad", whatever the state. Only the first three heads reach the reason text.
        if (errorHeads.Count > 0)
            return new SplitCollarPathStatus("bad", "失败（途中穿透或必要步骤缺失）",
                string.Join("；", errorHeads.Take(3)), string.Empty);
        if (State == SplitCollarPathState.Unresolved)
            // 状态徽章呈"步骤1：有关系未解析——未确认"；判定原因正文与 §二·C-VERDICT-3/5 同文。
            return new SplitCollarPathStatus("unknown", "未确认（有未解析关系）",
                string.Join("、", UnresolvedSteps) + "：有关系未解析——未确认", string.Empty);
        if (State == SplitCollarPathState.Partial)
        {
            // Off steps come before incomplete steps in both the reason text and the badge, so the
            // ids keep that order.
            var all = OffSteps.Concat(IncompleteSteps).ToList();
            var reason = "部分覆盖：" + string.Join("；", all.Select(p => $"{p.Id}（{p.Reason}）")) + "；已检查全程：" + StepsText;
            // 状态徽章只含步骤 id（口径 §二·C-PATH-2：未启用（S3）/ 目标不完整（S4））——判定原因正文 reason 另含阻断原因。
            var shortForm = "部分覆盖（" + string.Join("、", all.Select(p => p.Id)) + (OffSteps.Count > 0 ? " 未启用" : " 目标不完整") + "）";
            return new SplitCollarPathStatus("partial", shortForm, reason, string.Empty);
        }
        // Warnings are read only after every other state has passed. They reuse the "partial" code
        // but keep the full-path label, and the reason text takes at most three items.
        if (warnItems.Count > 0)
            return new SplitCollarPathStatus("partial", "已检查全程（有提示）",
                "已检查全程，但有提示：" + string.Join("；", warnItems.Take(3)), string.Empty);
        // The ok case leaves the reason empty and puts the checked range and Method in the last
        // field instead.
        return new SplitCollarPathStatus("ok", "已检查全程",
            string.Empty, "已检查全程：" + StepsText + "（方法：" + Method + "）");
    }
}
