namespace TorviNia.Core.Templates;

/// <summary>One radius repair: its label and the parameter values it sets.</summary>
public sealed record BookmarkRadiusFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes);
