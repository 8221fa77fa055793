/*
 * Carries a generation error tied to a parameter field, with a code, an optional correction and
 * further issues. Combine merges several such exceptions into one led by the first.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Numerics;

namespace TorviNia.Geometry.Templates.DeskPlate;

public sealed class DeskPlateGenerationException(string @field, string code, string message, string? correction = null) : InvalidOperationException(message)
{
    public string Field { get; } = @field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
    public IReadOnlyList<TemplateGenerationIssue> Others { get; init; } = [];

    /// <summary>
    /// The array is rebuilt on each access, and this exception's own issue always comes first.
    /// </summary>
    public IReadOnlyList<TemplateGenerationIssue> Issues =>
        new[] { new TemplateGenerationIssue(Field, Code, Message, Correction) }
            .Concat(Others).ToArray();

    /// <summary>
    /// An empty list throws, and a single error is returned unchanged. Otherwise the first error's
    /// fields are copied, followed by its Others, then every later error's Issues in order, so
    /// nested issues are kept.
    /// </summary>
    public static DeskPlateGenerationException Combine(
        IReadOnlyList<DeskPlateGenerationException> errors)
    {
        if (errors.Count == 0)
        {
            throw new ArgumentException("至少需要一条错误。", nameof(errors));
        }
        if (errors.Count == 1)
        {
            return errors[0];
        }
        var first = errors[0];
        return new DeskPlateGenerationException(first.Field, first.Code, first.Message, first.Correction)
        {
            Others = first.Others.Concat(errors.Skip(1)
                .SelectMany(e => e.Issues)).ToArray(),
        };
    }
}
