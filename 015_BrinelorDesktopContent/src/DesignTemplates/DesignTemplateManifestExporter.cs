/*
 * Turns a list of parametric template definitions into an indented JSON manifest string. Export
 * copies each definition, and each of its parameters, into file-local records whose
 * JsonPropertyName attributes fix every key. It wraps them in a catalog record with schema version
 * 1 and a constant provider id. The whole graph is serialized in one call with the shared options.
 * Enum-valued fields are written as their ToString names and parameter defaults via
 * ToInvariantString, so the text does not vary with culture.
 */
using System.Text.Json;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// 模板清单导出器。
/// <para>将参数化模板的定义按目录键排序后聚合为 JSON。</para>
/// <para>省略 <c>LegacyIds</c> 时写为空数组（而非缺省）。</para>
/// </summary>
public static class DesignTemplateManifestExporter
{
    /// <summary>
    /// Built once and reused by every Export call. WhenWritingNull drops any property whose runtime
    /// value is null, so a parameter without a unit has no "unit" key at all rather than "unit":
    /// null. Every record property carries an explicit JsonPropertyName, which takes precedence
    /// over the camelCase policy. The policy also does not rename dictionary keys, so
    /// SelectionGroups keys are written as given.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>导出清单 JSON。</summary>
    public static string Export(IReadOnlyList<ParametricTemplateDefinition> definitions)
    {
        // A null list throws before any work is done. An empty list yields templateCount 0 and an
        // empty templates array.
        ArgumentNullException.ThrowIfNull(definitions);
        // templateCount comes from definitions.Count, not from the projected sequence. The
        // OrderBy/Select chain is lazy and only runs while JsonSerializer enumerates it, so an
        // exception from a definition, such as a null Parameters, surfaces inside Serialize.
        // Ordinal ordering compares UTF-16 code units regardless of culture: "template.Z" sorts
        // before "template.a". OrderBy is stable, so definitions sharing a CatalogKey keep their
        // input order.
        var catalog = new TemplateCatalogManifest(
            1,
            "BuiltInLocalTemplateProvider",
            definitions.Count,
            definitions
                .OrderBy(definition => definition.CatalogKey, StringComparer.Ordinal)
                .Select(definition => new TemplateDefinitionManifest(
                    definition.ProviderId,
                    definition.Id,
                    definition.LegacyIds ?? [],
                    definition.Version,
                    definition.GeneratorId,
                    definition.GeneratorVersion,
                    definition.ParameterSchemaVersion,
                    definition.DisplayNameKey,
                    definition.DescriptionKey,
                    definition.CategoryIds,
                    definition.LifecycleState.ToString(),
                    definition.ResultKind.ToString(),
                    definition.Source.ToString(),
                    definition.License,
                    definition.AccentToken,
                    definition.IconKey,
                    definition.Tags,
                    definition.Parameters.Select(parameter => new TemplateParameterManifest(
                        parameter.Id,
                        parameter.Kind.ToString(),
                        parameter.LabelKey,
                        parameter.HelpKey,
                        parameter.DefaultValue.ToInvariantString(),
                        parameter.Unit,
                        parameter.Minimum,
                        parameter.Maximum,
                        parameter.Step,
                        parameter.DecimalPlaces,
                        parameter.AllowedValues,
                        parameter.MaxLength,
                        parameter.IsRequired,
                        parameter.IsAdvanced,
                        parameter.AffectsTopology,
                        parameter.VisibleWhenParameterId,
                        parameter.VisibleWhenValue,
                        parameter.ValidationRuleIds,
                        parameter.SelectionGroups)))));

        // The appended Environment.NewLine makes the output end with a line break: "\r\n" on
        // Windows and "\n" elsewhere, so the exported text differs by platform.
        return JsonSerializer.Serialize(catalog, SerializerOptions) + Environment.NewLine;
    }
}

/// <summary>
/// Root object of the manifest. Its JSON keys come only from the attributes, so renaming a C#
/// parameter here does not change the output.
/// </summary>
file sealed record TemplateCatalogManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("providerId")]
    string ProviderId,
    [property: System.Text.Json.Serialization.JsonPropertyName("templateCount")]
    int TemplateCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("templates")]
    IEnumerable<TemplateDefinitionManifest> Templates);

/// <summary>
/// Filled positionally by Export, so adding or reordering a field means changing the matching
/// argument in the constructor call there. Non-nullable reference properties are still omitted from
/// the JSON if they are null at runtime, because of WhenWritingNull.
/// </summary>
file sealed record TemplateDefinitionManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("providerId")]
    string ProviderId,
    [property: System.Text.Json.Serialization.JsonPropertyName("id")]
    string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("legacyIds")]
    IReadOnlyList<string> LegacyIds,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")]
    int Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("generatorId")]
    string GeneratorId,
    [property: System.Text.Json.Serialization.JsonPropertyName("generatorVersion")]
    int GeneratorVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("parameterSchemaVersion")]
    int ParameterSchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("displayNameKey")]
    string DisplayNameKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("descriptionKey")]
    string DescriptionKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("categoryIds")]
    IReadOnlyList<string> CategoryIds,
    [property: System.Text.Json.Serialization.JsonPropertyName("lifecycleState")]
    string LifecycleState,
    [property: System.Text.Json.Serialization.JsonPropertyName("resultKind")]
    string ResultKind,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")]
    string Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("license")]
    string License,
    [property: System.Text.Json.Serialization.JsonPropertyName("accentToken")]
    string AccentToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("iconKey")]
    string IconKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("tags")]
    IReadOnlyList<string> Tags,
    [property: System.Text.Json.Serialization.JsonPropertyName("parameters")]
    IEnumerable<TemplateParameterManifest> Parameters);

/// <summary>
/// DecimalPlaces and the three flags are value types, so they are always written, including 0 and
/// false. Minimum, Maximum, Step and MaxLength are nullable and disappear from the JSON when unset.
/// </summary>
file sealed record TemplateParameterManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")]
    string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")]
    string Kind,
    [property: System.Text.Json.Serialization.JsonPropertyName("labelKey")]
    string LabelKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("helpKey")]
    string HelpKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("defaultValue")]
    string DefaultValue,
    [property: System.Text.Json.Serialization.JsonPropertyName("unit")]
    string? Unit,
    [property: System.Text.Json.Serialization.JsonPropertyName("minimum")]
    double? Minimum,
    [property: System.Text.Json.Serialization.JsonPropertyName("maximum")]
    double? Maximum,
    [property: System.Text.Json.Serialization.JsonPropertyName("step")]
    double? Step,
    [property: System.Text.Json.Serialization.JsonPropertyName("decimalPlaces")]
    int DecimalPlaces,
    [property: System.Text.Json.Serialization.JsonPropertyName("allowedValues")]
    IReadOnlyList<string>? AllowedValues,
    [property: System.Text.Json.Serialization.JsonPropertyName("maxLength")]
    int? MaxLength,
    [property: System.Text.Json.Serialization.JsonPropertyName("isRequired")]
    bool IsRequired,
    [property: System.Text.Json.Serialization.JsonPropertyName("isAdvanced")]
    bool IsAdvanced,
    [property: System.Text.Json.Serialization.JsonPropertyName("affectsTopology")]
    bool AffectsTopology,
    [property: System.Text.Json.Serialization.JsonPropertyName("visibleWhenParameterId")]
    string? VisibleWhenParameterId,
    [property: System.Text.Json.Serialization.JsonPropertyName("visibleWhenValue")]
    string? VisibleWhenValue,
    [property: System.Text.Json.Serialization.JsonPropertyName("validationRuleIds")]
    IReadOnlyList<string> ValidationRuleIds,
    [property: System.Text.Json.Serialization.JsonPropertyName("selectionGroups")]
    IReadOnlyDictionary<string, IReadOnlyList<string>> SelectionGroups);
