/*
 * Immutable records for a suggested issue, a read-only field-state summary and slot geometry
 * parameters. Issue records derive NativeCode from Code on each read.
 */
namespace TorviNia.Core.Templates;

/// <summary>Ch10.3 草稿外"优先添加"建议（候选上界上的确定性建议）。</summary>
public sealed record BookmarkBasicIssue(
    string Code, string Level, string Message, string Field, string Tab, string Group)
{
    /// <summary>
    /// Recomputed on every access, so a with-expression that changes Code also changes this value.
    /// </summary>
    public string NativeCode => BookmarkTemplateDefinition.NativeCode(Code);
    public BookmarkRadiusError Radius { get; init; }
}

/// <summary>Ch9.5.6/7 的只读摘要。</summary>
public sealed record BookmarkFieldState(
    string Key, bool Active, string Dependency, double Value, string Raw, string? Error)
{
    /// <summary>非激活但残留错误（只警告，不建议修字段，M-6·2）。</summary>
    public bool DormantError => !Active && Error != null;
}

/// <summary>模孔/上折返/底参数（Ch10.4.2）。</summary>
public sealed record BookmarkSlipSpec(
    double W,
    string End,
    bool RoundEnd,
    double? Rc,
    bool HoleOn,
    double? HoleD,
    double? HoleY,
    double? TopZone);
