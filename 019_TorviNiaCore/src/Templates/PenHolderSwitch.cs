namespace TorviNia.Core.Templates;

/// <summary>Рядок повідомлення про перемикання тримача.</summary>
/// <param name="Code">Код повідомлення.</param>
/// <param name="Args">Аргументи.</param>
public sealed record PenHolderSwitchLine(string Code, IReadOnlyList<string> Args);

/// <summary>Результат перемикання: значення параметрів, рядки повідомлень і чи потрібне підтвердження. Alternative не null — є альтернативний набір значень.</summary>
public sealed record PenHolderSwitch(Dictionary<string, TemplateParameterValue> Values, IReadOnlyList<PenHolderSwitchLine> Lines, bool NeedsConfirmation, Dictionary<string, TemplateParameterValue>? Alternative = null);

/// <summary>Перемикання глибини: значення параметрів, причина та її аргументи.</summary>
public sealed record PenHolderDepthSwitch(Dictionary<string, TemplateParameterValue> Values, string Reason, IReadOnlyList<string> Args);
