/*
 * Describes one template parameter: its id, kind, label and help keys and default value, plus
 * optional unit, numeric range and step, allowed values, length limit, a visibility condition on
 * another parameter's value, validation rule ids and selection groups.
 */
namespace TorviNia.Core.Templates;

public sealed record TemplateParameterDescriptor(
    string Id,
    TemplateParameterKind Kind,
    string LabelKey,
    string HelpKey,
    TemplateParameterValue DefaultValue,
    string? Unit = null,
    double? Minimum = null,
    double? Maximum = null,
    double? Step = null,
    int DecimalPlaces = 1,
    IReadOnlyList<string>? AllowedValues = null,
    int? MaxLength = null,
    bool IsRequired = false,
    bool IsAdvanced = false,
    bool AffectsTopology = true,
    string? VisibleWhenParameterId = null,
    string? VisibleWhenValue = null,
    IReadOnlyList<string>? ValidationRuleIds = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? SelectionGroups = null,
    bool ValidateWhenHidden = false,
    bool CountUnicodeScalars = false)
{
    /// <summary>
    /// The suffix is the Id itself, unchanged.
    /// </summary>
    public string AutomationIdSuffix => Id;
}
