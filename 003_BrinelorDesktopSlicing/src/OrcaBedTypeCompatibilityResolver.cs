/*
 * Builds the build-plate choices, each with first-layer and other-layer temperatures, for one
 * material from its filament settings and overrides. ResolveForPrinter routes the request.
 * Printers that OrcaFilamentBedTemperature.SupportsSelection rejects get the single row from
 * ResolveDefault. The selectable printer gets Resolve's rows, cut down to two plate ids. Both
 * resolvers index settings by NativeKey and take the heated-bed flag from the caller, or else from
 * an M140/M190 line in machine_start_gcode. Each temperature is read through TryResolveNumber,
 * where an override beats the setting's own value. Bad or incompatible data throws
 * InvalidDataException instead of yielding an empty result.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

public sealed record OrcaCompatibleBedType(
    string Id,
    string DisplayName,
    string DetailText,
    string AccentHex)
{
    /// <summary>
    /// Defaults to true, so only rows that set it explicitly report an unheated plate. The two
    /// temperatures stay null unless a resolver fills them.
    /// </summary>
    public bool IsHeated { get; init; } = true;
    public double? InitialLayerTemperature { get; init; }
    public double? OtherLayerTemperature { get; init; }
}

/// <summary>Resolves one material's Orca-compatible build-plate temperature rows.</summary>
public sealed partial class OrcaBedTypeCompatibilityResolver
{
    /// <summary>
    /// Key names the filament setting for other layers, and Key plus "_initial_layer" names the
    /// first-layer setting. The array order is the order of rows that Resolve returns, and each Id
    /// is distinct.
    /// </summary>
    private static readonly (string Id, string DisplayName, string Key, string Accent)[] Definitions =
    [
        ("Cool Plate", "低温打印板", "cool_plate_temp", "#38BDF8"),
        ("Engineering Plate", "工程打印板", "eng_plate_temp", "#64748B"),
        ("High Temp Plate", "高温打印板", "hot_plate_temp", "#F97316"),
        ("Textured PEI Plate", "纹理 PEI 打印板", "textured_plate_temp", "#D97706"),
        ("Textured Cool Plate", "纹理低温打印板", "textured_cool_plate_temp", "#0EA5E9"),
        ("Supertack Plate", "SuperTack 低温打印板", "supertack_plate_temp", "#14B8A6")
    ];

    public IReadOnlyList<OrcaCompatibleBedType> ResolveForPrinter(
        string printer,
        string materialDisplayName,
        IReadOnlyList<EngineSettingDefinition> printerSettings,
        IReadOnlyDictionary<string, string> printerOverrides,
        IReadOnlyList<EngineSettingDefinition> filamentSettings,
        IReadOnlyDictionary<string, string> filamentOverrides,
        bool? hasHeatedBedCapability = null)
    {
        if (!OrcaFilamentBedTemperature.SupportsSelection(printer))
            return [ResolveDefault(
                materialDisplayName,
                printerSettings,
                printerOverrides,
                filamentSettings,
                filamentOverrides,
                hasHeatedBedCapability)];

        // Resolve can throw before the filter runs. When the bed is unheated it returns only a
        // Cool Plate row, which the filter removes.
        var options = Resolve(
            materialDisplayName,
            printerSettings,
            printerOverrides,
            filamentSettings,
            filamentOverrides,
            hasHeatedBedCapability)
            .Where(option => option.Id is "High Temp Plate" or "Textured PEI Plate")
            .ToArray();
        // The ids are distinct, so a length of 2 means both plates survived the filter. A single
        // missing or non-positive temperature row is enough to throw here.
        if (options.Length != 2)
            throw new InvalidDataException("Plus V4 的 PC / PEI 平台温度配置不完整。");
        return options;
    }

    public OrcaCompatibleBedType ResolveDefault(
        string materialDisplayName,
        IReadOnlyList<EngineSettingDefinition> printerSettings,
        IReadOnlyDictionary<string, string> printerOverrides,
        IReadOnlyList<EngineSettingDefinition> filamentSettings,
        IReadOnlyDictionary<string, string> filamentOverrides,
        bool? hasHeatedBedCapability = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(materialDisplayName);
        ArgumentNullException.ThrowIfNull(printerSettings);
        ArgumentNullException.ThrowIfNull(printerOverrides);
        ArgumentNullException.ThrowIfNull(filamentSettings);
        ArgumentNullException.ThrowIfNull(filamentOverrides);

        // ToDictionary throws ArgumentException if two settings share a NativeKey.
        var printerByKey = printerSettings.ToDictionary(
            setting => setting.NativeKey,
            StringComparer.Ordinal);
        var filamentByKey = filamentSettings.ToDictionary(
            setting => setting.NativeKey,
            StringComparer.Ordinal);
        // An explicit caller flag wins, and null falls back to scanning the printer's start
        // G-code.
        var isHeated = hasHeatedBedCapability ?? HasHeatedBedFromStartGCode(printerByKey, printerOverrides);
        // Both hot_plate keys must parse and be non-negative. An unheated bed also needs both
        // values to be exactly 0. For example, 0/0 passes on either kind of bed, whereas Resolve
        // skips zero rows, and 0/60 on an unheated bed throws.
        if (!TryResolveNumber(
                "hot_plate_temp_initial_layer",
                filamentByKey,
                filamentOverrides,
                out var initialTemperature)
            || !TryResolveNumber(
                "hot_plate_temp",
                filamentByKey,
                filamentOverrides,
                out var otherTemperature)
            || initialTemperature < 0
            || otherTemperature < 0
            || (!isHeated && (initialTemperature != 0 || otherTemperature != 0)))
        {
            throw new InvalidDataException($"料丝 {materialDisplayName} 的默认平台温度无效或不符合机型热床能力。");
        }

        // The id is always High Temp Plate whatever the filament holds. With "0.#", 60 shows as
        // "60" and 62.5 as "62.5".
        return new OrcaCompatibleBedType(
            "High Temp Plate",
            "平台",
            $"首层 {initialTemperature:0.#} °C · 其它层 {otherTemperature:0.#} °C",
            "#F97316")
            {
                IsHeated = isHeated,
                InitialLayerTemperature = initialTemperature,
                OtherLayerTemperature = otherTemperature
            };
    }

    public IReadOnlyList<OrcaCompatibleBedType> Resolve(
        string materialDisplayName,
        IReadOnlyList<EngineSettingDefinition> printerSettings,
        IReadOnlyDictionary<string, string> printerOverrides,
        IReadOnlyList<EngineSettingDefinition> filamentSettings,
        IReadOnlyDictionary<string, string> filamentOverrides,
        bool? hasHeatedBedCapability = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(materialDisplayName);
        ArgumentNullException.ThrowIfNull(printerSettings);
        ArgumentNullException.ThrowIfNull(printerOverrides);
        ArgumentNullException.ThrowIfNull(filamentSettings);
        ArgumentNullException.ThrowIfNull(filamentOverrides);

        IReadOnlyDictionary<string, EngineSettingDefinition> printerByKey = printerSettings
            .ToDictionary(setting => setting.NativeKey, StringComparer.Ordinal);
        IReadOnlyDictionary<string, EngineSettingDefinition> filamentByKey = filamentSettings
            .ToDictionary(setting => setting.NativeKey, StringComparer.Ordinal);
        // In the unheated branch, the filament must declare at least one plate whose first-layer
        // and other-layer values are both exactly 0. The result is then one fixed Cool Plate row,
        // whichever definition matched.
        if (!(hasHeatedBedCapability ?? HasHeatedBedFromStartGCode(printerByKey, printerOverrides)))
        {
            if (!Definitions.Any(definition =>
                    TryResolveNumber(definition.Key + "_initial_layer", filamentByKey, filamentOverrides, out var initial)
                    && TryResolveNumber(definition.Key, filamentByKey, filamentOverrides, out var other)
                    && initial == 0d
                    && other == 0d))
            {
                throw new InvalidDataException($"耗材 {materialDisplayName} 没有声明当前无热床打印机所需的 0 °C 打印板温度。");
            }
            return
            [
                new OrcaCompatibleBedType("Cool Plate", "不加热打印板", "无需加热 · 0 °C", "#38BDF8")
                {
                    IsHeated = false,
                    InitialLayerTemperature = 0,
                    OtherLayerTemperature = 0
                }
            ];
        }

        // In the heated branch, each definition contributes a row only when both of its values
        // parse and are above zero. A plate the filament sets to 0 is therefore left out.
        var options = new List<OrcaCompatibleBedType>();
        foreach (var definition in Definitions)
        {
            var hasInitial = TryResolveNumber(definition.Key + "_initial_layer", filamentByKey, filamentOverrides, out var initial);
            var hasOther = TryResolveNumber(definition.Key, filamentByKey, filamentOverrides, out var other);
            if (!hasInitial || !hasOther || initial <= 0 || other <= 0)
                continue;
            options.Add(new OrcaCompatibleBedType(
                definition.Id,
                definition.DisplayName,
                $"首层 {initial:0.#} °C · 其它层 {other:0.#} °C",
                definition.Accent)
            {
                InitialLayerTemperature = initial,
                OtherLayerTemperature = other
            });
        }
        // An empty list is never returned, because the method throws instead.
        if (options.Count == 0)
            throw new InvalidDataException($"耗材 {materialDisplayName} 没有与当前打印机兼容的 Orca 打印板温度。");
        return options;
    }

    /// <summary>
    /// Matches, case-insensitively and on any line, optional leading whitespace then M140 or M190
    /// at a word boundary. "m190 S60" matches, but "M1400" and a line starting with ";" do not.
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*M1(?:40|90)\b")]
    private static partial Regex BedHeatingCommandRegex();

    private static bool HasHeatedBedFromStartGCode(
        IReadOnlyDictionary<string, EngineSettingDefinition> printerSettings,
        IReadOnlyDictionary<string, string> printerOverrides)
    {
        // An override key that is present wins even when its value is blank. A blank value then
        // counts as no heated bed.
        string? startGCode = printerOverrides.TryGetValue(
            "machine_start_gcode",
            out var overriddenStartGCode)
            ? overriddenStartGCode
            : printerSettings.GetValueOrDefault("machine_start_gcode")?.Value;
        return !string.IsNullOrWhiteSpace(startGCode)
               && BedHeatingCommandRegex().IsMatch(startGCode);
    }

    private static bool TryResolveNumber(
        string nativeKey,
        IReadOnlyDictionary<string, EngineSettingDefinition> settings,
        IReadOnlyDictionary<string, string> overrides,
        out double number)
    {
        // Precedence is the same as for the start G-code. A present override that is not numeric
        // makes the lookup fail rather than falling back to the setting.
        string? raw = overrides.TryGetValue(nativeKey, out var overriden)
            ? overriden
            : settings.GetValueOrDefault(nativeKey)?.Value;
        return TryReadFirstNumber(raw, out number);
    }

    /// <summary>
    /// Accepts a JSON array, whose first element is used, a JSON string, or plain text. For
    /// example, ["55","60"] yields 55 and [60] yields 60. The text [] stays "[]" and fails, and
    /// "abc" fails.
    /// </summary>
    private static bool TryReadFirstNumber(string? value, out double number)
    {
        // On any failure the out value is 0.
        number = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var raw = value.Trim();
        try
        {
            using var document = JsonDocument.Parse(raw);
            var element = document.RootElement;
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
                element = element[0];
            raw = element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : element.GetRawText();
        }
        catch (JsonException)
        {
            // Not JSON; the trimmed text is parsed as it is.
        }

        // Parsing uses the invariant culture with float style, so "1e2" gives 100. The IsFinite
        // check rejects NaN and infinite results.
        return double.TryParse(
                   raw,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out number)
               && double.IsFinite(number);
    }
}
