/*
 * Fills InheritedValue and InheritedSource on filament settings that are nullable or allow "nil".
 * The four ironing keys copy from their process key. Any other filament_X key copies from the
 * printer key X. An override for that key beats the setting's own value. Each match is copied with
 * a record `with` expression, and the result keeps the input's count and order.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>Resolves filament-owned Orca values that are nil until the slicer inherits them.</summary>
public static class OrcaFilamentInheritanceResolver
{
    /// <summary>Filament keys that are resolved from the process category.</summary>
    private static readonly IReadOnlyDictionary<string, string> ProcessFallbackKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["filament_ironing_flow"] = "ironing_flow",
            ["filament_ironing_inset"] = "ironing_inset",
            ["filament_ironing_spacing"] = "ironing_spacing",
            ["filament_ironing_speed"] = "ironing_speed"
        };

    /// <summary>
    /// Both override maps may be null, in which case only setting values are used.
    /// </summary>
    public static IReadOnlyList<EngineSettingDefinition> Resolve(
        IReadOnlyList<EngineSettingDefinition> filamentSettings,
        IReadOnlyList<EngineSettingDefinition> printerSettings,
        IReadOnlyList<EngineSettingDefinition> processSettings,
        IReadOnlyDictionary<string, string>? printerOverrides = null,
        IReadOnlyDictionary<string, string>? processOverrides = null)
    {
        ArgumentNullException.ThrowIfNull(filamentSettings);
        ArgumentNullException.ThrowIfNull(printerSettings);
        ArgumentNullException.ThrowIfNull(processSettings);

        // Duplicate NativeKeys make ToDictionary throw.
        IReadOnlyDictionary<string, EngineSettingDefinition> printerByKey = printerSettings
            .ToDictionary(setting => setting.NativeKey, StringComparer.Ordinal);
        IReadOnlyDictionary<string, EngineSettingDefinition> processByKey = processSettings
            .ToDictionary(setting => setting.NativeKey, StringComparer.Ordinal);
        return filamentSettings
            .Select(setting => ResolveSetting(setting, printerByKey, processByKey, printerOverrides, processOverrides))
            .ToArray();
    }

    private static EngineSettingDefinition ResolveSetting(
        EngineSettingDefinition setting,
        IReadOnlyDictionary<string, EngineSettingDefinition> printerSettings,
        IReadOnlyDictionary<string, EngineSettingDefinition> processSettings,
        IReadOnlyDictionary<string, string>? printerOverrides,
        IReadOnlyDictionary<string, string>? processOverrides)
    {
        // Only nullable settings or those allowing "nil" can inherit; everything
        // else stays untouched.
        bool isNullableForm = setting.ValueType is "nullable-number" or "nullable-bool";
        // ValueType is compared as exact text, and the "nil" check is ordinal and case-sensitive.
        // A null AllowedValues counts as not allowing nil.
        if (!(isNullableForm
              || (setting.AllowedValues?.Contains("nil", StringComparer.Ordinal) == true)))
            return setting;

        // Process-category fallback for the ironing settings.
        if (ProcessFallbackKeys.TryGetValue(setting.NativeKey, out var processKey)
            && processSettings.TryGetValue(processKey, out var processSetting))
        {
            // A null override map or a missing key yields null, so the process setting's own Value
            // is used.
            var processInherited = processOverrides?.GetValueOrDefault(processKey)
                                   ?? processSetting.Value;
            return setting with { InheritedValue = processInherited, InheritedSource = "工艺" };
        }

        // filament_X inherits the printer key X; the value is passed on as it is.
        if (!setting.NativeKey.StartsWith("filament_", StringComparison.Ordinal))
            return setting;
        // For example, filament_retraction_length maps to retraction_length.
        var printerKey = setting.NativeKey["filament_".Length..];
        if (!printerSettings.TryGetValue(printerKey, out var printerSetting))
            return setting;

        // The value is copied as raw text and may itself be null, with no parsing or validation.
        var printerInherited = printerOverrides?.GetValueOrDefault(printerKey)
                               ?? printerSetting.Value;
        return setting with { InheritedValue = printerInherited, InheritedSource = "打印机" };
    }
}
