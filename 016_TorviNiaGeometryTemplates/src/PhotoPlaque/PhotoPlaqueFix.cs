using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Исправление ошибки photo-plaque: вариант поправки параметров и результат проверки после неё.
/// </summary>
/// <param name="Label">Заголовок варианта для панели.</param>
/// <param name="Set">Значения параметров схемы после поправки.</param>
/// <param name="Verify">Команда проверки варианта.</param>
/// <param name="Rest">Остаток флагов после поправки; 0 — ошибка снята.</param>
/// <param name="NewWarnings">Активные справочные коды после поправки.</param>
/// <param name="NewWarningTexts">Тексты этих предупреждений (просмотр).</param>
public sealed record PhotoPlaqueFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set,
    string Verify,
    int Rest,
    IReadOnlyList<string> NewWarnings,
    IReadOnlyList<string> NewWarningTexts);
