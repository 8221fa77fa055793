/*
 * Immutable numeric field record: Default, Min, Max and Step are doubles, and the rest is text.
 */
namespace TorviNia.Core.Templates;

public sealed record BushingFieldSpec(
    string Key,
    string Label,
    string Unit,
    double Default,
    double Min,
    double Max,
    string Dynamic,
    double Step,
    string StepWhy,
    string Structures,
    string Basis,
    string Dormant,
    string Error,
    string Fix,
    string Manufacturing,
    string Tab,
    string Group,
    string Source,
    string Note)
{
    /// <summary>
    /// These constants belong to the type rather than to each instance, so every field shares this
    /// text.
    /// </summary>
    public const string RequiredText = "必填（生效时）";
    public const string Storage = "原文保存；休眠时保留；恢复启用时重新校验；显示舍入不回写";
}
