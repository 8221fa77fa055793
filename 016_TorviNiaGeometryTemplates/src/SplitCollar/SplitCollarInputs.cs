/*
 * Carries one evaluation's parameter values and optional raw text, with optional rule number,
 * device constants, signature catalogue, storage flag and internal test hooks.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>分体夹环模板求值的输入：参数值与原文，以及可选的规则号、设备常数、
/// 官方签名目录与测试钩子。</summary>
public sealed record SplitCollarInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null)
{
    /// <summary>求值规则号；为 null 时取当前规则。</summary>
    public int? Rule { get; init; }

    public SplitCollarDevice? Device { get; init; }

    /// <summary>官方签名目录；可为 null。</summary>
    public IReadOnlyDictionary<string, string>? OfficialSignatures { get; init; }

    /// <summary>是否保存结果（默认 true）。</summary>
    public bool Store { get; init; } = true;

    /// <summary>测试用求值钩子；为 null 时按常规求值。</summary>
    internal SplitCollarEvaluationHooks? Hooks { get; init; }

    /// <summary>
    /// A null Rule resolves to the current rule at each read, not when the record is built.
    /// </summary>
    public int EffectiveRule => Rule ?? SplitCollarGeometryRules.Current;
    public bool HasTestHooks => Hooks is not null;

    /// <summary>
    /// Unlike the primary constructor, this factory rejects null values before building the record.
    /// Raw may still be null.
    /// </summary>
    public static SplitCollarInputs Of(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new SplitCollarInputs(values, raw);
    }
}
