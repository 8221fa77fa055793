/*
 * Turns a printer type and user print settings into a ResolvedPrintProfile of numeric parameters
 * for print estimation. ResolveAsync validates the settings and maps the printer type to an engine
 * and directory through the alias table. Cura printers then merge JSON definition overrides, while
 * Prusa printers read flat INI files under a mode folder. When a requested quality, mode or
 * material file is absent, the code substitutes a fallback and records a message in the caller's
 * warnings collection. Missing required files or values throw PrintEstimateException, and every
 * file is read through IPrintEstimateProfileSource, where a null result means the file is absent.
 */
using System.Globalization;
using System.Text.Json;

namespace PriraFen.Core.Printing.Estimation;

internal static class PrintProfileResolver
{
    /// <summary>
    /// Every asset path starts here and continues as Engine/Directory, with a mode folder for
    /// Prusa, e.g. print_estimator/profiles/CuraEngine/TP18/basic.def.json.
    /// </summary>
    private const string AssetRoot = "print_estimator/profiles";

    /// <summary>
    /// Aliases are compared after Identifier normalisation, and the first alias of each entry is
    /// what the unsupported-printer error lists. Prusa entries need PrinterFiles, which maps mode
    /// names to a printer INI; DefaultMode must be one of those keys because the printer file is
    /// later looked up by the chosen mode.
    /// </summary>
    private static readonly IReadOnlyList<ProfileLocation> Locations =
    [
        new("CuraEngine", "TP18", ["TINA2S", "TP18"]),
        new("PrusaSlicer", "TP20", ["TINA2PLUS", "TINA2SPLUS", "TINA2PLUSV4", "TP20", "TP31"], "silent",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["high-speed"] = "TINA2Plus.ini", ["silent"] = "TINA2Plus-JY.ini", ["ultra-speed"] = "TINA2Plus.ini" }),
        new("PrusaSlicer", "TP22", ["TINA2C", "TP22"], "Default",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Default"] = "TINA2C.ini" }),
        new("PrusaSlicer", "TP10", ["STARRYPLUS", "TP10"], "high-speed",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["high-speed"] = "StarryPlus.ini" }),
        new("PrusaSlicer", "TP21", ["STARRYPRO", "TP21"], "high-speed",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["high-speed"] = "StarryPlus.ini" }),
        new("CuraEngine", "TP8", ["X40", "TP8"]),
        new("CuraEngine", "WEEDOME40", ["ME40", "WEEDOME40"])
    ];

    /// <summary>
    /// Validation runs before any file is read, so invalid settings never touch the source. Only
    /// the exact engine string "CuraEngine" takes the Cura path; every other entry is treated as
    /// Prusa.
    /// </summary>
    public static async Task<ResolvedPrintProfile> ResolveAsync(PrintEstimateSettings settings, IPrintEstimateProfileSource source, ICollection<string> warnings, CancellationToken cancellationToken)
    {
        ValidateSettings(settings);
        var location = ResolveLocation(settings.PrinterType);
        return location.Engine == "CuraEngine"
            ? await ResolveCuraAsync(settings, location, source, warnings, cancellationToken).ConfigureAwait(false)
            : await ResolvePrusaAsync(settings, location, source, warnings, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ResolvedPrintProfile> ResolveCuraAsync(PrintEstimateSettings settings, ProfileLocation location, IPrintEstimateProfileSource source, ICollection<string> warnings, CancellationToken cancellationToken)
    {
        var machineRoot = $"{AssetRoot}/{location.Engine}/{location.Directory}";
        // basic.def.json is mandatory; RequireTextAsync throws with the full path if it is absent.
        var basicText = await RequireTextAsync(source, machineRoot + "/basic.def.json", cancellationToken).ConfigureAwait(false);
        // Stripping an optional s_ prefix lets "s_Fast" and "fast" both resolve to
        // s_fast.def.json; qualityKey records the quality actually loaded for the profile id and
        // error context.
        var quality = RemovePrefix(settings.PrintProfile, "s_").ToLowerInvariant(); var qualityKey = quality;
        var speedText = await source.TryReadTextAsync(machineRoot + $"/s_{quality}.def.json", cancellationToken).ConfigureAwait(false);
        // An unknown quality falls back to s_normal.def.json with a warning; if that file is also
        // missing, the request fails.
        if (speedText is null)
        {
            qualityKey = "normal";
            speedText = await source.TryReadTextAsync(machineRoot + "/s_normal.def.json", cancellationToken).ConfigureAwait(false)
                ?? throw new PrintEstimateException($"Cura 机型 {location.Directory} 不支持 printProfile={settings.PrintProfile}。");
            warnings.Add($"printProfile={settings.PrintProfile} 不存在，按 normal 估算。");
        }
        // The material is only lower-cased, so "PLA" reads m_pla.def.json, and an unknown material
        // falls back to PLA with a warning.
        var material = settings.Material.ToLowerInvariant();
        var materialText = await source.TryReadTextAsync(machineRoot + $"/m_{material}.def.json", cancellationToken).ConfigureAwait(false);
        if (materialText is null)
        {
            materialText = await source.TryReadTextAsync(machineRoot + "/m_pla.def.json", cancellationToken).ConfigureAwait(false)
                ?? throw new PrintEstimateException($"Cura 机型 {location.Directory} 不支持 material={settings.Material}。");
            warnings.Add($"material={settings.Material} 不存在，按 pla 估算。");
        }

        var values = ParseCuraDefaults(basicText);
        // Merge overwrites keys, so material values take precedence over speed values, which take
        // precedence over basic values.
        Merge(values, ParseCuraDefaults(speedText)); Merge(values, ParseCuraDefaults(materialText));
        var context = $"Cura {location.Directory}/{qualityKey}";
        var layer = Positive(values, "layer_height", context);
        var line = Positive(values, "line_width", context);
        // The wall count is truncated toward zero and then raised to at least 1, so 2.7 becomes 2
        // and 0.5 becomes 1.
        var walls = Math.Max(1, (int)Positive(values, "wall_line_count", context));
        var outerWall = Positive(values, "speed_wall_0", context);
        var innerWall = Positive(values, "speed_wall_x", context);
        var topBottomLines = Positive(values, "top_bottom_thickness", context) / layer;
        // Rounding to four decimals before the ceiling stops tiny floating-point excess from
        // adding a layer; a genuine fraction still rounds up, e.g. 1.0 / 0.3 gives 3.3333, then 4.
        var solidLines = Math.Ceiling(Math.Round(topBottomLines, 4));
        // A positive PrintSpeed replaces speed_infill. support_infill_rate is a percentage, so the
        // default of 15 becomes 0.15; the remaining literals are fixed per engine and differ from
        // the Prusa values.
        return new ResolvedPrintProfile(
            $"cura:{location.Directory}/{qualityKey}", settings.PrinterType, qualityKey, settings.PrintMode, layer, line, walls, solidLines, WeightedWallSpeed(walls, outerWall, innerWall),
            settings.PrintSpeed is > 0f ? settings.PrintSpeed.Value : Positive(values, "speed_infill", context), Positive(values, "speed_topbottom", context),
            Positive(values, "speed_support_infill", context), Positive(values, "speed_travel", context), Positive(values, "speed_print_layer_0", context),
            NonNegative(values, "support_infill_rate", context, 15) / 100, .45, .18, 1.3, 1.24, 1,
            NonNegative(values, "infill_sparse_density", context, 10), NonNegative(values, "default_material_print_temperature", context, 200),
            NonNegative(values, "material_bed_temperature", context, 0),
            .28, .55, 28);
    }

    private static async Task<ResolvedPrintProfile> ResolvePrusaAsync(PrintEstimateSettings settings, ProfileLocation location, IPrintEstimateProfileSource source, ICollection<string> warnings, CancellationToken cancellationToken)
    {
        // A Prusa entry without a mode map cannot choose a mode folder or printer file, so it
        // fails immediately.
        if (location.PrinterFiles is null || location.PrinterFiles.Count == 0)
            throw new PrintEstimateException("Prusa 机型 " + location.Directory + " 缺少模式映射。");
        // The chosen mode keeps the key's own casing so that folder names and the PrinterFiles
        // lookup match. For example, TP20 with printMode "turbo" gets "silent"; a different case
        // alone, such as "SILENT", matches without a warning.
        var mode = location.PrinterFiles.Keys.FirstOrDefault(key => string.Equals(key, settings.PrintMode, StringComparison.OrdinalIgnoreCase)) ?? location.DefaultMode ?? location.PrinterFiles.Keys.First();
        if (!string.Equals(mode, settings.PrintMode, StringComparison.OrdinalIgnoreCase)) warnings.Add($"printMode={settings.PrintMode} 不存在，按正式配置模式 {mode} 估算。");
        var modeRoot = $"{AssetRoot}/{location.Engine}/{location.Directory}/{mode}";
        var quality = RemovePrefix(settings.PrintProfile, "s_").ToLowerInvariant(); var qualityKey = quality;
        // Quality handling mirrors the Cura path, but files live under print/ in the mode folder
        // without an s_ prefix.
        var printText = await source.TryReadTextAsync(modeRoot + $"/print/{quality}.ini", cancellationToken).ConfigureAwait(false);
        if (printText is null)
        {
            qualityKey = "normal";
            printText = await source.TryReadTextAsync(modeRoot + "/print/normal.ini", cancellationToken).ConfigureAwait(false)
                ?? throw new PrintEstimateException($"Prusa 机型 {location.Directory}/{mode} 不支持 printProfile={settings.PrintProfile}。");
            warnings.Add($"printProfile={settings.PrintProfile} 不存在，按 normal 估算。");
        }
        // Material fallback order: the requested file, then pla.ini, then high_speed_pla.ini only
        // for TP20 in ultra-speed mode, and otherwise an error. One warning names the material
        // actually used.
        var requestedMaterial = settings.Material.ToLowerInvariant(); var material = requestedMaterial;
        var filamentText = await source.TryReadTextAsync(modeRoot + $"/filament/{requestedMaterial}.ini", cancellationToken).ConfigureAwait(false);
        if (filamentText is null) { material = "pla"; filamentText = await source.TryReadTextAsync(modeRoot + "/filament/pla.ini", cancellationToken).ConfigureAwait(false); }
        if (filamentText is null && location.Directory == "TP20" && mode == "ultra-speed") { material = "high_speed_pla"; filamentText = await source.TryReadTextAsync(modeRoot + "/filament/high_speed_pla.ini", cancellationToken).ConfigureAwait(false); }
        if (filamentText is null) throw new PrintEstimateException($"Prusa 模式没有可用材料配置：{location.Directory}/{mode}。");
        if (!string.Equals(material, requestedMaterial, StringComparison.OrdinalIgnoreCase)) warnings.Add($"material={settings.Material} 不存在，按 {material} 估算。");
        // The printer INI for the mode must exist, or RequireTextAsync throws.
        var printerText = await RequireTextAsync(source, modeRoot + "/printer/" + location.PrinterFiles[mode], cancellationToken).ConfigureAwait(false);
        var print = ParseFlatIni(printText); var filament = ParseFlatIni(filamentText); ParseFlatIni(printerText);
        var context = $"Prusa {location.Directory}/{mode}/{qualityKey}";
        var layer = Positive(print, "layer_height", context);
        // perimeters is truncated and clamped to at least 1, the same way as the Cura wall count.
        var walls = Math.Max(1, (int)Positive(print, "perimeters", context));
        var outerWall = Positive(print, "external_perimeter_speed", context);
        var innerWall = Positive(print, "perimeter_speed", context);
        var topLayers = NonNegative(print, "top_solid_layers", context);
        var bottomLayers = NonNegative(print, "bottom_solid_layers", context);
        var topSpeed = Positive(print, "top_solid_infill_speed", context);
        var bottomSpeed = Positive(print, "solid_infill_speed", context);
        var line = Positive(print, "extrusion_width", context);
        var infill = settings.PrintSpeed is > 0f ? settings.PrintSpeed.Value : Positive(print, "infill_speed", context);
        var spacing = NonNegative(print, "support_material_spacing", context, 2.5);
        var supportLine = Positive(print, "support_material_extrusion_width", context);
        // Solid lines are the mean of the top and bottom layer counts (4 and 3 give 3.5). Support
        // density is line width over line width plus spacing, e.g. 0.4 / (0.4 + 2.5) ≈ 0.138.
        return new ResolvedPrintProfile(
            $"prusa:{location.Directory}/{mode}/{qualityKey}", settings.PrinterType, qualityKey, mode, layer, line, walls, (topLayers + bottomLayers) / 2, WeightedWallSpeed(walls, outerWall, innerWall),
            infill, EquivalentSolidSpeed(topLayers, bottomLayers, topSpeed, bottomSpeed), Positive(print, "support_material_speed", context),
            Positive(print, "travel_speed", context), Positive(print, "first_layer_speed", context), supportLine / (supportLine + spacing), .45, .2, 1.6, 1.3, 1,
            NonNegative(print, "fill_density", context, 10), NonNegative(filament, "temperature", context, 200), NonNegative(filament, "bed_temperature", context, 0),
            .32, .6, 30);
    }

    /// <summary>
    /// A null PrintSpeed passes, because the relational pattern does not match null. NaN or
    /// infinite nozzle sizes are rejected. Support, adhesion and structure names must match
    /// exactly, including case.
    /// </summary>
    private static void ValidateSettings(PrintEstimateSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.PrinterType)) throw new PrintEstimateException("printerType 不能为空。");
        if (!float.IsFinite(settings.NozzleSize) || settings.NozzleSize <= 0) throw new PrintEstimateException("nozzleSize 必须大于 0。");
        if (settings.InfillDensity is < 0 or > 100) throw new PrintEstimateException("infillDensity 必须在 0 到 100 之间。");
        if (settings.PrintSpeed is <= 0) throw new PrintEstimateException("printSpeed 必须大于 0。");
        if (settings.Duplicate <= 0) throw new PrintEstimateException("duplicate 必须大于 0。");
        if (settings.SupportType is not ("none" or "buildplate" or "everywhere")) throw new PrintEstimateException("不支持的 supportType：" + settings.SupportType + "。");
        if (settings.AdhesionType is not ("none" or "raft" or "brim" or "skirt")) throw new PrintEstimateException("不支持的 adhesionType：" + settings.AdhesionType + "。");
        if (settings.SupportStructure is not ("normal" or "tree")) throw new PrintEstimateException("不支持的 supportStructure：" + settings.SupportStructure + "。");
    }

    private static ProfileLocation ResolveLocation(string printerType)
    {
        // Identifier drops non-alphanumerics and lower-cases, so "Tina 2S", "tina-2s" and "TINA2S"
        // all match the same entry.
        var requested = Identifier(printerType);
        var match = Locations.FirstOrDefault(candidate => candidate.Aliases.Any(@alias => Identifier(@alias) == requested));
        if (match is not null) return match;
        var supported = string.Join(", ", Locations.Select(item => item.Aliases[0]));
        throw new PrintEstimateException($"正式 Profiles 暂不支持 printerType={printerType}；支持：{supported}。");
    }

    /// <summary>
    /// Only the overrides object is read. Each entry that is an object with a default_value is kept
    /// as that value's text, so a JSON number keeps its raw digits and a JSON string keeps its
    /// contents. Entries without default_value are skipped. Malformed JSON is rethrown as
    /// PrintEstimateException, and a missing overrides object throws directly.
    /// </summary>
    private static Dictionary<string, JsonValue> ParseCuraDefaults(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("overrides", out var overrides) || overrides.ValueKind != JsonValueKind.Object)
                throw new PrintEstimateException("Cura 配置缺少 overrides。");
            var values = new Dictionary<string, JsonValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in overrides.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("default_value", out var value))
                    values[property.Name] = new JsonValue(value.ToString());
            return values;
        }
        catch (JsonException exception) { throw new PrintEstimateException("Cura 配置 JSON 无效。", exception); }
    }

    /// <summary>
    /// Line endings are normalised to \n first. Blank lines and lines starting with # or ; are
    /// skipped. Lines with no '=' or a leading '=', such as section headers, are ignored. Keys are
    /// case-insensitive, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseFlatIni(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            var equals = line.IndexOf('=');
            if (equals > 0) result[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return result;
    }

    /// <summary>
    /// A missing key becomes null. The Positive overloads then throw, while NonNegative returns
    /// defaultValue, which is 0 when omitted. These JSON overloads unwrap JsonValue, and the string
    /// overloads below serve INI dictionaries.
    /// </summary>
    private static double Positive(IReadOnlyDictionary<string, JsonValue> values, string key, string context) => ParseNumber(values.TryGetValue(key, out var value) ? value.Value : null, key, context, allowZero: false);
    private static double NonNegative(IReadOnlyDictionary<string, JsonValue> values, string key, string context, double defaultValue = 0) => ParseNumber(values.TryGetValue(key, out var value) ? value.Value : null, key, context, allowZero: true, defaultValue);
    private static double Positive(IReadOnlyDictionary<string, string> values, string key, string context) => ParseNumber(values.TryGetValue(key, out var value) ? value : null, key, context, allowZero: false);
    private static double NonNegative(IReadOnlyDictionary<string, string> values, string key, string context, double defaultValue = 0) => ParseNumber(values.TryGetValue(key, out var value) ? value : null, key, context, allowZero: true, defaultValue);

    /// <summary>
    /// Blank text returns the default or throws. One trailing % is stripped, so "20%" parses as 20.
    /// Parsing uses the invariant culture, so "0.2" works regardless of locale. Non-numeric, NaN
    /// and infinite values raise the same error as an out-of-range value.
    /// </summary>
    private static double ParseNumber(string? value, string key, string context, bool allowZero, double? defaultValue = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue ?? throw new PrintEstimateException(context + " 的 " + key + " 缺失或不是数字。");
        if (!double.TryParse(value.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number) || (allowZero ? number < 0 : number <= 0))
            throw new PrintEstimateException(allowZero ? context + " 的 " + key + " 不能小于 0。" : context + " 的 " + key + " 必须大于 0。");
        return number;
    }

    /// <summary>
    /// Averages one outer wall with the remaining inner walls; 3 walls at 25 outer and 50 inner
    /// give (25 + 2 × 50) / 3 ≈ 41.67.
    /// </summary>
    private static double WeightedWallSpeed(int wallCount, double outerSpeed, double innerSpeed) => (outerSpeed + Math.Max(0, wallCount - 1) * innerSpeed) / Math.Max(1, wallCount);
    /// <summary>
    /// Returns total layers divided by total time, a harmonic mean weighted by layer count. Four
    /// top layers at 20 and three bottom layers at 40 take 0.2 + 0.075 = 0.275, giving 7 / 0.275 ≈
    /// 25.45. With no layers, it returns the slower speed.
    /// </summary>
    private static double EquivalentSolidSpeed(double topLayers, double bottomLayers, double topSpeed, double bottomSpeed)
    {
        var layers = topLayers + bottomLayers; var time = topLayers / topSpeed + bottomLayers / bottomSpeed;
        return layers <= 0 || time <= 0 ? Math.Min(topSpeed, bottomSpeed) : layers / time;
    }

    /// <summary>
    /// Turns an absent file into an exception that names the missing path.
    /// </summary>
    private static async Task<string> RequireTextAsync(IPrintEstimateProfileSource source, string path, CancellationToken cancellationToken)
        => await source.TryReadTextAsync(path, cancellationToken).ConfigureAwait(false)
            ?? throw new PrintEstimateException("找不到估算配置：" + path + "。");

    /// <summary>
    /// Overwrites existing keys, so the order of Merge calls decides which file wins.
    /// </summary>
    private static void Merge(IDictionary<string, JsonValue> destination, IReadOnlyDictionary<string, JsonValue> source)
    {
        foreach (var (key, value) in source)
            destination[key] = value;
    }

    private static string Identifier(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Only one leading prefix is removed, case-insensitively, so "S_Fine" becomes "Fine" and
    /// "s_s_x" becomes "s_x".
    /// </summary>
    private static string RemovePrefix(string value, string prefix) => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? value[prefix.Length..] : value;
    /// <summary>
    /// One row of the alias table; DefaultMode and PrinterFiles are left null for Cura entries.
    /// </summary>
    private sealed record ProfileLocation(
        string Engine,
        string Directory,
        IReadOnlyList<string> Aliases,
        string? DefaultMode = null,
        IReadOnlyDictionary<string, string>? PrinterFiles = null);

    /// <summary>
    /// Wraps the text of a Cura default_value so JSON-sourced values go through the same
    /// ParseNumber path as INI strings.
    /// </summary>
    private readonly record struct JsonValue(string Value);
}
