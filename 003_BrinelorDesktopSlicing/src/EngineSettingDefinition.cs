/*
 * A record describing one engine setting: its key, value, constraints, choice tokens and inherited
 * value. Its computed properties turn those fields into display strings: a stable category id that
 * falls back to a classifier lookup, a unit with a dash placeholder for numeric types, a metadata
 * summary joined with " · ", and an inheritance caption. DisplayUnit feeds both of the last two.
 */
using System.Diagnostics;
using Brinelor.Desktop.Resources;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Profile settings-space values exchanged with the vendored Orca Slicer: the
/// Orca key, value type, constraints, choice tokens, per-mesh flag and the
/// inherited profile value.
/// </summary>
public sealed record EngineSettingDefinition(
    string NativeKey,
    string Value,
    string Category,
    string Source,
    string ValueType = "native",
    string Unit = "",
    string Label = "",
    string Description = "",
    string? MinimumValue = null,
    string? MaximumValue = null,
    IReadOnlyList<string>? AllowedValues = null,
    bool SettablePerMesh = false,
    OrcaSettingDomain Domain = OrcaSettingDomain.Process,
    bool ShowInSimplified = false,
    IReadOnlyDictionary<string, string>? AllowedValueLabels = null,
    string? InheritedValue = null,
    string InheritedSource = "",
    string CategoryId = "")
{
    /// <summary>Stable, language-neutral key. Resolved from the category when unset.</summary>
    public string StableCategoryId => string.IsNullOrWhiteSpace(CategoryId)
        ? EngineSettingCategoryClassifier.ResolveStableId(Category)
        : CategoryId;

    /// <summary>Display-only catalog.</summary>
    public string DisplayCatalog { get; init; } = string.Empty;

    public string DisplayUnit
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Unit))
            {
                return Unit;
            }

            // Numeric value types with no unit get a dash so the unit is never blank; other types
            // get an empty string. For example, ValueType "percent" with Unit "" gives "—".
            return ValueType is "int" or "number" or "number-string" or "percent" or "float-or-percent" or "nullable-number"
                    ? "—"
                    : string.Empty;
        }
    }

    public string MetadataSummary
    {
        get
        {
            // Start with the type, then collect optional constraint parts.
            var parts = new List<string> { ValueType };
            // This uses DisplayUnit rather than Unit, so numeric types show the dash placeholder.
            if (DisplayUnit.Length > 0) parts.Add(DisplayUnit);
            // Either bound alone is enough to add a range, and a missing side is shown as an
            // infinity sign. With Minimum "0" and no Maximum, the range reads "0 ～ +∞".
            if (MinimumValue is not null || MaximumValue is not null)
                parts.Add($"范围 {MinimumValue ?? "-∞"} ～ {MaximumValue ?? "+∞"}");
            // The pattern also skips a null list.
            if (AllowedValues is { Count: > 0 }) parts.Add("可选 " + string.Join(" / ", AllowedValues));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Plain-language description of the inherited value.</summary>
    public string InheritanceText
    {
        get
        {
            // A blank inherited value gives the bare label with no parentheses.
            if (string.IsNullOrWhiteSpace(InheritedValue))
            {
                return "继承";
            }

            // For nullable-bool, "1" or "true" maps to one label and any other value maps to the
            // other. Other types use the label dictionary, falling back to the raw value.
            var shown = ValueType == "nullable-bool"
                ? InheritedValue is "1" or "true" ? "开启" : "关闭"
                : AllowedValueLabels?.GetValueOrDefault(InheritedValue) ?? InheritedValue;
            // The unit is appended only for nullable-number and only when it is a real unit, not
            // the dash placeholder.
            var unit = ValueType == "nullable-number" && DisplayUnit is { Length: > 0 } and not "—"
                ? " " + DisplayUnit
                : string.Empty;
            var sourceLabel = string.IsNullOrWhiteSpace(InheritedSource) ? string.Empty : $"{InheritedSource}：";
            return $"继承（{sourceLabel}{shown}{unit}）";
        }
    }
}
