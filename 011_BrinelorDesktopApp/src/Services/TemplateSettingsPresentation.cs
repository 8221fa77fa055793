/*
 * Records lay template parameters out as tabs holding groups of fields, and check that layout
 * against a parametric template definition. Validate checks the tab and group ids, the reference
 * fields, how the regular fields cover the parameters, and whether each editor fits its
 * parameter's kind. Locate maps a parameter id back to the tab and group that show it, scanning in
 * tab and group order.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>声明式分组；同一 Block 可同时服务普通分组与高级块。</summary>
public sealed record TemplateSettingsGroup(
    string Id,
    string Label,
    IReadOnlyList<TemplateSettingsField> Fields,
    bool Collapsed = false,
    string? BlockId = null,
    bool BlockFirst = false);

/// <summary>设置界面的主一级页签；空页签不得被视为完成验证。</summary>
public sealed record TemplateSettingsTab(
    string Id,
    string Label,
    IReadOnlyList<TemplateSettingsGroup> Groups,
    TemplateFieldPresentationRule? VisibleWhen = null);

/// <summary>模板设置的页签式呈现。</summary>
/// <remarks>
/// <see cref="Tabs"/> 中的常规字段必须完整且唯一覆盖
/// <see cref="TorviNia.Core.Templates.ParametricTemplateDefinition.Parameters"/>。
/// </remarks>
public sealed record TemplateSettingsPresentation(
    string AutomationPrefix,
    IReadOnlyList<TemplateSettingsTab> Tabs)
{
    /// <summary>校验页签与分组身份唯一，且字段完整、唯一覆盖模板 Schema。</summary>
    /// <param name="definition">参数身份与模型只读权威定义。</param>
    /// <exception cref="ArgumentException">页签、分组身份、字段覆盖或编辑器类型契约失效。</exception>
    public void Validate(
        TorviNia.Core.Templates.ParametricTemplateDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(AutomationPrefix);
        // Rejects an empty tab list and any tab with a blank id or no groups; duplicates show up
        // as a shorter distinct count, e.g. ids a, b, a give 2 against 3.
        if (Tabs.Count == 0 || Tabs.Any(t => string.IsNullOrWhiteSpace(t.Id) || t.Groups.Count == 0) ||
            Tabs.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != Tabs.Count)
            throw new ArgumentException("页签身份必须唯一且非空。");
        TemplateSettingsGroup[] groups = Tabs.SelectMany(t => t.Groups).ToArray();
        // Group ids must be unique across all tabs, not only within one tab; a group may have no
        // fields only when it carries a BlockId.
        if (groups.Any(g => string.IsNullOrWhiteSpace(g.Id) || (g.Fields.Count == 0 && g.BlockId is null)) ||
            groups.Select(g => g.Id).Distinct(StringComparer.Ordinal).Count() != groups.Length)
            throw new ArgumentException("分组身份必须唯一且非空。");
        // Reference fields are only checked to exist in the schema, so they may repeat a parameter
        // already placed as a regular field.
        if (groups.SelectMany(g => g.Fields).Where(f => f.IsReference).Any(r =>
            definition.Parameters.All(p => p.Id != r.ParameterId)))
            throw new ArgumentException("引用字段必须指向已声明参数。");
        TemplateSettingsField[] fields = groups.SelectMany(g => g.Fields).Where(f => !f.IsReference).ToArray();
        // After the duplicate check, both id lists are sorted ordinally and compared, e.g. fields
        // w, h against parameters h, w, d gives h, w against d, h, w and throws.
        if (fields.Select(f => f.ParameterId).Distinct(StringComparer.Ordinal).Count() != fields.Length ||
            !fields.Select(f => f.ParameterId).Order(StringComparer.Ordinal)
                .SequenceEqual(
                    definition.Parameters.Select(p => p.Id)
                        .Order(StringComparer.Ordinal),
                    StringComparer.Ordinal))
            throw new ArgumentException("字段配置必须完整且唯一地引用参数 Schema。");
        foreach (TemplateSettingsField field in fields)
        {
            // Single finds exactly one match here, since the check above already proved the two id
            // lists equal.
            var parameter = definition.Parameters.Single(p => p.Id == field.ParameterId);
            // && binds tighter than ||, so there are three separate failures: an undefined editor
            // value, GraphicChoice on a non-Enum parameter, or a numeric editor on a non-Number
            // parameter.
            bool mismatch = !Enum.IsDefined(field.Editor) ||
                               field.Editor == TemplateSettingsEditor.GraphicChoice &&
                               parameter.Kind != TorviNia.Core.Templates.TemplateParameterKind.Enum ||
                               field.Editor.IsNumeric() && parameter.Kind != TorviNia.Core.Templates.TemplateParameterKind.Number;
            if (mismatch) throw new ArgumentException("编辑器与共享字段类型不匹配。");
        }
    }

    /// <summary>按参数身份返回所在页签与分组；常规字段优先于引用字段。</summary>
    /// <param name="parameterId">唯一模板参数身份。</param>
    /// <exception cref="KeyNotFoundException">参数未划入任何分组。</exception>
    public (string TabId, string GroupId) Locate(string parameterId)
    {
        // The pass over regular fields runs first, so a regular field wins even when a reference
        // to the same parameter sits in an earlier tab.
        foreach (bool reference in new[] { false, true })
            foreach (TemplateSettingsTab tab in Tabs)
                foreach (TemplateSettingsGroup group in tab.Groups)
                    if (group.Fields.Any(f => f.ParameterId == parameterId && f.IsReference == reference))
                        return (tab.Id, group.Id);
        throw new KeyNotFoundException("字段未注册呈现入口：" + parameterId);
    }
}
