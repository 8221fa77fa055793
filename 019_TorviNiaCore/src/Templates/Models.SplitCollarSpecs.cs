/*
 * Two immutable records describe split-collar fastener specs. The state record derives Differs
 * only when Diff is non-null and non-empty, and ThreadMissing when Thread is null or whitespace.
 * The field record carries per-field metadata along with shared text constants.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>当前法兰规格状态：规格、启用差异、配对、Demo、螺纹齿隙、法兰名。</summary>
public sealed record SplitCollarSpecState(SplitCollarFastenerSpec Spec, IReadOnlyList<string> Diff, bool Known, bool PairOk, bool Demo, string Thread, string Name)
{
    /// <summary>存在分项差异（Diff 为空 = 未改）。</summary>
    public bool Differs => Diff != null && Diff.Count > 0;
    /// <summary>螺纹齿隙缺失。</summary>
    public bool ThreadMissing => string.IsNullOrWhiteSpace(Thread);
}

/// <summary>分瓣卡箍紧固规格的字段描述：键、标签、单位、默认值与范围、步长及说明、界面分页与分组。</summary>
public sealed record SplitCollarFieldSpec(
    string Key, string Label, string Unit, double Default, double Min, double Max, string Dynamic,
    double Step, double? StepSpec, string StepWhy,
    string Structures, string Basis, string Dormant, string Error, string Fix, string Manufacturing,
    string Tab, string Group, string Source, string Note)
{
    /// <summary>
    /// This is a type-level constant, not a positional property, so it takes no part in record
    /// equality or deconstruction.
    /// </summary>
    public const string RequiredText = "必填（生效时；缺失不按 0 或上一实例补齐）";
    /// <summary>
    /// Like RequiredText, this storage-policy text is shared by every field spec rather than stored
    /// per instance.
    /// </summary>
    public const string Storage = "原文保存；休眠时保留；恢复启用时重新校验；显示舍入不回写";
}
