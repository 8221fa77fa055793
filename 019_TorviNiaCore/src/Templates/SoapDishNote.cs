namespace TorviNia.Core.Templates;

/// <summary>A note on a soap dish parameter: field, code, message, level and the fix rule it offers.</summary>
public sealed record SoapDishNote(
    string Field,
    string Code,
    string Message,
    string Level = "info",
    string? FixGen = null);
