namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Describes how Template Settings shows one JSON parameter. The table is data so new CAD
/// parameters or projects can declare their UI behavior without editors hard-coding names.
/// </summary>
public sealed record TemplateSettingsField(
    string ParameterId,
    TemplateSettingsEditor Editor = TemplateSettingsEditor.Default,
    int ChoiceColumns = 4,
    IReadOnlyDictionary<string, string>? ChoiceLabels = null,
    bool CompactChoices = false,
    TemplateFieldPresentationRule? PresentationRule = null,
    bool IsReference = false,
    bool IsHidden = false,
    int DisplayDecimals = -1,
    int RangeDecimals = 2,
    TemplateFieldMirror? Mirror = null,
    string? OptionalFlag = null,
    TemplateFieldUnitRule? UnitRule = null);

/// <summary>
/// Shows the given unit for a parameter when another parameter has a given value.
/// </summary>
public sealed record TemplateFieldUnitRule(
    string SourceParameter,
    string EqualsValue,
    string Unit);

/// <summary>Display-only mirrored value derived from the owning input. The JSON parameter remains authoritative.</summary>
public sealed record TemplateFieldMirror(
    string SourceParameter,
    string EqualsValue,
    double Pivot,
    string LabelKey)
{
    /// <summary>
    /// Optional; when null the mirrored value is computed from the pivot alone. Its role beyond
    /// that depends on the code that renders the mirror, since this record only carries the name of
    /// another parameter. The mirror applies only while SourceParameter equals EqualsValue, and
    /// never writes back to the JSON parameter.
    /// </summary>
    public string? OffsetParameter { get; init; }
}

/// <summary>
/// Hides or relabels a parameter when another parameter has a given value.
/// </summary>
public sealed record TemplateFieldPresentationRule(
    string SourceParameter,
    string EqualsValue,
    string? LabelKey = null,
    bool Hide = false);

/// <summary>Which editor Template Settings uses for a parameter.</summary>
public enum TemplateSettingsEditor
{
    Default,
    Font,
    FontFace,
    GraphicChoice,
    MultilineText,
    Secret
}

/// <summary>Editor kinds as Template Settings' schema check reads them.</summary>
public static class TemplateSettingsEditorExtensions
{
    /// <summary>
    /// Whether the editor edits a number. None does: numeric parameters use
    /// <see cref="TemplateSettingsEditor.Default"/>, which serves every parameter kind.
    /// </summary>
    public static bool IsNumeric(this TemplateSettingsEditor editor) => false;
}
