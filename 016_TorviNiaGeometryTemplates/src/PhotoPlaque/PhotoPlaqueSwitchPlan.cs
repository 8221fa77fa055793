using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Готовый план переключения открытого редактора photo-plaque на другой шаблон.
/// </summary>
/// <param name="Title">Первая строка вывода панели.</param>
/// <param name="Confirm">Строка подтверждения.</param>
/// <param name="Lines">Все строки вывода панели.</param>
/// <param name="Draft">Готовый словарь параметров целевого редактора.</param>
/// <param name="Ok">Переключение валидно и может быть исполнено.</param>
public sealed record PhotoPlaqueSwitchPlan(
    string Title,
    string Confirm,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    bool Ok);
