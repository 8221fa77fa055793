/*
 * Defines the exception raised when storage-label generation fails, and the records that describe
 * a generated label face and its holes. The exception carries one primary issue (field, code,
 * message, correction) plus further issues in Others. Combine folds several exceptions into one,
 * so that Issues returns the primary issue first and then every other issue, in input order.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// 收纳盒标签生成快速失败的高层异常。
///
/// - 错误不应只靠字符串 Message 传递，应暴露结构化归因（Field/Code/Correction），便于 GUI/MCP/SVG 联动。
/// - 其它规则应 <b>同时</b> 收集，通过 <see cref="Issues"/>
///   一次性返回给用户/MCP，而不是"先报 WIDTH 错，修完再碰 CLIP 错"。
/// </summary>
public sealed class StorageLabelGenerationException(string field, string code, string message, string? correction = null)
    : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;

    /// <summary>本次校验收集到的其它（非主）规则归因，与 Field/Code/Message/Correction 互补。</summary>
    public IReadOnlyList<TemplateGenerationIssue> Others { get; init; } = [];

    /// <summary>全部规则的结构化归因（主规则 + 其它规则），供 GUI 高亮多个字段/综合错误列表与 MCP 结构化错误返回。</summary>
    public IReadOnlyList<TemplateGenerationIssue> Issues
    {
        get
        {
            // The primary issue is rebuilt from the base Message on each access, so it always sits
            // at index 0.
            var issues = new TemplateGenerationIssue(Field, Code, Message, Correction);
            var others = Others;
            var result = new TemplateGenerationIssue[1 + others.Count];
            result[0] = issues;
            var i = 1;
            foreach (var o in others) result[i++] = o;
            return Array.AsReadOnly(result);
        }
    }

    /// <summary>将多个错误聚合为一个：以第一条为主，其余作为 Others，便于一次性返回全部归因。</summary>
    public static StorageLabelGenerationException Combine(IReadOnlyList<StorageLabelGenerationException> errors)
    {
        // An empty list is rejected because no error could serve as the primary.
        if (errors.Count == 0) throw new ArgumentException("至少需要一条错误。", nameof(errors));
        var primary = errors[0];
        // A single error is returned as the same instance, not a copy.
        if (errors.Count == 1) return primary;

        var others = new List<TemplateGenerationIssue>();
        others.AddRange(primary.Others);
        // Each later error adds its whole Issues list, its own primary and its Others, so nested
        // errors are flattened. For example, if the primary has 1 other and the two later errors
        // have 0 and 2 others, the result has 1 + 1 + 3 = 5 others.
        others.AddRange(errors.Skip(1).SelectMany(e => e.Issues));
        var combined = new StorageLabelGenerationException(primary.Field, primary.Code, primary.Message, primary.Correction)
        {
            Others = [.. others]
        };
        return combined;
    }
}

public sealed record StorageLabelHole(double U, double V, double Radius, double Margin);

public sealed record StorageLabelFace
{
    public required Vector2[][] Outline { get; init; }
    public required Vector2[][] Solid { get; init; }
    public required IReadOnlyList<StorageLabelHole> Holes { get; init; }
    public required Vector2[][] Safe { get; init; }
    public required Vector2[][] BorderOuter { get; init; }
    public required Vector2[][] BorderBands { get; init; }
    /// <summary>
    /// Visible is the only optional geometry and may be null.
    /// </summary>
    public Vector2[][]? Visible { get; init; }
    public required string AreaName { get; init; }
}
