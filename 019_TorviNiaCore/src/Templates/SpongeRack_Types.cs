using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Замечание к параметру шаблона: поле, код, сообщение, уровень и правило fix().
/// </summary>
public sealed record SpongeRackNote(
    string Field,
    string Code,
    string Message,
    string Level = "info",
    string? FixGen = null);

/// <summary>
/// Структурированный контекст проблемы: связанные поля, правило fix(),
/// прогресс устранения.
/// </summary>
public sealed record SpongeRackIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    double Progress = double.NaN);

/// <summary>
/// Рекомендация устранения проблемы (fix): набор изменений параметров.
/// </summary>
public sealed record SpongeRackFix(
    string IssueCode,
    string? Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings)
{
    /// <summary>Строковое описание изменений вида set:ключ=значение;...</summary>
    public string Action =>
        "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
        {
            TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
            TemplateEnumValue e => e.Value,
            TemplateBooleanValue b => b.Value ? "true" : "false",
            _ => c.Value.ToString()!,
        }));

    /// <summary>
    /// True only when more than one parameter is changed, so a single-change fix and an empty
    /// change set both report false.
    /// </summary>
    public bool ChangesSeveral => Changes.Count > 1;
}

/// <summary>
/// Деталь: внешний контур, отверстия и составляющие её тела.
/// </summary>
public sealed class SpongeRackPart
{
    public required string Tag { get; init; }
    public required string Name { get; init; }
    public required char Axis { get; init; }
    public required CadVector2[] Outer { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a part without holes can be iterated with no
    /// null check.
    /// </summary>
    public IReadOnlyList<CadVector2[]> Holes { get; init; } = Array.Empty<CadVector2[]>();
    public double A0 { get; init; }
    public double A1 { get; init; }
    /// <summary>
    /// May be null, unlike Pieces, which is required and always assigned at construction.
    /// </summary>
    public SpongeRackSolid? Convex { get; init; }
    public required IReadOnlyList<SpongeRackSolid> Pieces { get; init; }
    /// <summary>
    /// Defaults to -1, so an index that was never set stays distinct from a real index of zero.
    /// </summary>
    public int Index { get; init; } = -1;
    /// <summary>
    /// Left unset, this is the default char '\0'.
    /// </summary>
    public char Side { get; init; }
}
