namespace TorviNia.Core.Templates;

/// <summary>
/// 版本迁移记录：来源、说明、规则与实例的改写，以及逐成员搬运表。
/// </summary>
/// <param name="At">来源阶段。</param>
/// <param name="How">换算说明。</param>
/// <param name="RuleFrom">改写来源规则（可空）。</param>
/// <param name="RuleTo">改写去向规则。</param>
/// <param name="InstanceFrom">改写来源实例。</param>
/// <param name="InstanceTo">改写去向实例。</param>
/// <param name="Members">逐成员搬运表。</param>
public sealed record NapkinRingMigration(
    string At,
    string How,
    int? RuleFrom, int RuleTo,
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (string Æ, string Value, bool Set, int Lo, int Hi)> Members);

/// <summary>
/// 单环 SVG 的导出选项。
/// </summary>
/// <param name="MillimetersPerUnit">每单位对应的毫米数（可空）</param>
/// <param name="FitShortSide">短边适配长度（毫米，可空）</param>
public sealed record NapkinRingSvgOptions(double? MillimetersPerUnit = null, double? FitShortSide = null);
