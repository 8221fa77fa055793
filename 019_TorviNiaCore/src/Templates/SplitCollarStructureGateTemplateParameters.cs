namespace TorviNia.Core.Templates;

/// <summary>
/// 结构检查 issue：代码、消息、可选字段、是否为硬约束与所属层。
/// </summary>
public sealed record SplitCollarStructureIssue(
    string Code,
    string Message,
    string? Field = null,
    bool Hard = true,
    string? Layer = null)
{
    /// <summary>门禁失败（structBad 或 scopeConflict）。</summary>
    public bool Gate => Code is "structBad" or "scopeConflict";
}

/// <summary>
/// 单字段范围判决：range / stepMismatch / malformed。
/// </summary>
public sealed record SplitCollarFieldError(
    string Key,
    string Layer,
    string Reason,
    string Message,
    string? Raw)
{
    public const string Code = "range";

    /// <summary>字段依赖（由模板定义判定）。</summary>
    public string Dependency => SplitCollarTemplateDefinition.FieldDependency(Key);

    /// <summary>
    /// 依赖为 geo 的字段出错时停止几何链；其余依赖的范围错误不停链。
    /// </summary>
    public bool StopsGeometry => Dependency == "geo";
}
