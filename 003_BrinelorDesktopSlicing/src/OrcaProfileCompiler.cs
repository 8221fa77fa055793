/*
 * Turns named printer, process and filament profiles from a machine directory into a
 * self-contained set of profiles for one slicing job. Compile resolves each name to a file, loads
 * it as strict JSON, checks that each filament and process profile is compatible with the printer,
 * and expands the filament into 1 to 8 slot profiles. It then layers values in a fixed order:
 * combination overrides, filled-in defaults, job overrides, bed and raft values, and job
 * constraints. Finally it writes printer.json, process.json and filament-N.json to the output
 * directory and returns their paths with job-setting snapshots.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

public sealed class OrcaProfileCompiler
{
    /// <summary>
    /// Equals 4 × 1024 × 1024 = 4,194,304 bytes; LoadProfile rejects any file larger than this, and
    /// also any empty file.
    /// </summary>
    private const long MaximumProfileBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Checked after parsing, and only against top-level properties; nested array elements do not
    /// count.
    /// </summary>
    private const int MaximumPropertyCount = 4096;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    /// <summary>
    /// Keys a process override may add even when the loaded process profile lacks them;
    /// ApplyOverrides consults this only when allowProcessJobSettings is true.
    /// </summary>
    private static readonly HashSet<string> ProcessJobSettingKeys = new(StringComparer.Ordinal)
    {
        "curr_bed_type",
    };

    /// <summary>
    /// Every input check and merge step runs before the output directory is created, so a rejected
    /// input writes no files. The order of steps matters because later steps overwrite or read keys
    /// set by earlier ones.
    /// </summary>
    public OrcaProfileCompilation Compile(
        string machineDirectory,
        string processProfile,
        string filamentProfile,
        string printerProfile,
        string outputDirectory,
        IReadOnlyDictionary<string, string>? processOverrides = null,
        IReadOnlyDictionary<string, string>? printerOverrides = null,
        IReadOnlyDictionary<string, string>? filamentOverrides = null,
        IReadOnlyList<string>? filamentProfiles = null,
        IReadOnlyList<string>? filamentColors = null,
        IEnumerable<IReadOnlyDictionary<string, string>>? objectOverrides = null)
    {
        PrinterReleasePolicy.EnsureAvailableInCurrentBuild(printerProfile);
        // The returned root has no trailing separator, which RequireProfile relies on when it
        // builds its containment prefix.
        var root = RequireDirectory(machineDirectory);
        var printerPath = RequireProfile(root, "printer", printerProfile);
        var processPath = RequireProfile(root, "process", processProfile);
        var filamentPath = RequireProfile(root, "filament", filamentProfile);

        // Printer files must declare type "machine" (or no type), not "printer".
        var printer = LoadProfile(printerPath, "machine");
        var process = LoadProfile(processPath, "process");
        var filament = LoadProfile(filamentPath, "filament");
        var printerName = RequireString(printer, "name", printerPath);
        PrinterReleasePolicy.EnsureAvailableInCurrentBuild(printerName);
        EnsureCompatibleWithPrinter(process, printerName, processPath);
        EnsureCompatibleWithPrinter(filament, printerName, filamentPath);
        // Null when the process declares no constraints for this printer; each later
        // constraint-specific step is then skipped.
        var jobConstraints = OrcaProcessJobConstraints.Read(process, printerName)
            ?.ForSelection(filament["name"]?.ToString(), processOverrides, objectOverrides);
        if (jobConstraints is not null)
        {
            OrcaProcessJobConstraints.ApplyFilamentDefaults(process, filament["name"]?.ToString());
        }

        // The resolvers below append slot paths to this list, so one path can appear twice;
        // duplicates are removed case-insensitively in the result.
        List<string> sourceFiles = [printerPath, processPath, filamentPath];
        // A non-empty explicit list takes precedence over slots declared by the selected filament.
        // The selected filament is still loaded and used for constraints, standby delta and
        // product overrides.
        var filaments = filamentProfiles is { Count: > 0 }
            ? ResolveExplicitFilaments(root, filamentProfiles, printerName, sourceFiles)
            : ResolveFilaments(root, filament, filamentPath, printerName, sourceFiles);
        ApplyProductProcessOverrides(process, filament, filamentPath);
        // The delta moves from the selected filament into the process. A one-element array is
        // unwrapped, so [5] becomes 5. A value of 5 or "5" passes, while [5, 3] or "abc" is
        // rejected.
        if (filament["standby_temperature_delta"] is { } standbyDelta)
        {
            if (standbyDelta is JsonArray { Count: 1 } singleton) standbyDelta = singleton[0];
            if (standbyDelta is not JsonValue ||
                !int.TryParse(standbyDelta.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                throw new InvalidDataException("待机温差必须是整数或单元素整数数组。");
            }
            // DeepClone is required because a JsonNode can have only one parent, and this node is
            // still attached to the filament or its array.
            process["standby_temperature_delta"] = standbyDelta.DeepClone();
        }
        // The delta is stripped from every slot, including the selected filament when it is the
        // only slot, so it survives only in process.json.
        foreach (var (_, selected) in filaments)
        {
            selected.Remove("standby_temperature_delta");
        }
        foreach (var defaultSetting in OrcaProcessSettingDefaults.GetForPrinter(printerName))
        {
            // TryAdd keeps any value the process already has, so defaults only fill missing keys.
            process.TryAdd(defaultSetting.Key, CreateProcessDefaultNode(defaultSetting.Key, defaultSetting.Value));
        }
        // Filament overrides target only slot one, so they are refused as soon as more than one
        // slot is resolved.
        if (filaments.Count > 1 && filamentOverrides is { Count: > 0 })
        {
            throw new InvalidOperationException("双材料组合不接受单槽位 Filament 覆盖；请先选择独立材料 Profile。");
        }

        // Normalizing strips the slot and process-override keys, so it must follow
        // ResolveFilaments and ApplyProductProcessOverrides, which read them.
        NormalizeOfficialProfile(printer, "machine");
        NormalizeOfficialProfile(process, "process");
        foreach (var (_, selected) in filaments)
        {
            NormalizeOfficialProfile(selected, "filament");
        }

        // Only the process may gain curr_bed_type here; in every other case a job override must
        // name a key the profile already has.
        ApplyOverrides(process, processOverrides, "Process", allowProcessJobSettings: true);
        ApplyOverrides(printer, printerOverrides, "Printer");
        // Runs after printer overrides. When constraints exist, this result is replaced by the
        // fuller snapshot built below.
        var effectivePrinterJobSettings = jobConstraints?.ApplyTo(printer, printerOverrides)
            ?? new Dictionary<string, string>();
        foreach (var bedGcodeKey in new[] { "machine_start_gcode", "machine_end_gcode" })
        {
            // Only string-valued start and end G-code is normalized; a missing value or a value of
            // any other JSON kind is left as it is.
            if (printer[bedGcodeKey] is JsonValue { } gcodeValue && gcodeValue.TryGetValue<string>(out var gcodeText))
            {
                printer[bedGcodeKey] = GCodeTemplateCompatibility.Normalize(gcodeText);
            }
        }
        ApplyOverrides(filaments[0].Profile, filamentOverrides, "Filament");
        // Colours are applied before the X40 completion, so a duplicated slot inherits the same
        // colour through its DeepClone.
        ApplyFilamentColors(filaments, filamentColors);
        // Captured before the X40 completion, so one selected filament reports 1 slot even though
        // two filament files are written.
        var materialSlotCount = filaments.Count;
        filaments = CompleteX40NativeSlots(printer, process, filaments);

        // Official plates deliberately omit defaults that ordinary Orca presented only as built-in
        // choices. Generate the effective value, still honouring explicit job overrides.
        process["curr_bed_type"] = OrcaFilamentBedTemperature.ResolveBedType(
            printerName,
            processOverrides?.GetValueOrDefault("curr_bed_type"));
        foreach (var raftDefault in OrcaRaftDefaults.Resolve(
            printerName,
            process["curr_bed_type"].ToString(),
            key => process[key]?.ToString()))
        {
            if (processOverrides?.ContainsKey(raftDefault.Key) is not true)
            {
                process[raftDefault.Key] = raftDefault.Value;
            }
        }

        // Null when there are no constraints; it runs after the bed type and raft values are
        // final.
        var requiredMotionBlock = jobConstraints?.ApplyProcessAndStart(printer, process);
        var effectiveProcessJobSettings = new Dictionary<string, string>();
        if (jobConstraints is not null)
        {
            // Values are stored as JSON text, so a string setting is kept with its quotes, for
            // example "\"1\"" rather than "1".
            effectivePrinterJobSettings = OrcaProcessJobConstraints.PrinterKeys
                .Concat(["machine_start_gcode", "silent_mode"])
                .ToDictionary(
                    key => key,
                    key => printer[key]!.ToJsonString(),
                    StringComparer.Ordinal);
            // Captures, for example, outer_wall_speed and default_acceleration, but not
            // speed_limit.
            effectiveProcessJobSettings = process
                .Where(property => property.Key.EndsWith("_speed", StringComparison.Ordinal) ||
                                   property.Key.EndsWith("_acceleration", StringComparison.Ordinal) ||
                                   property.Key == "max_print_speed")
                .ToDictionary(property => property.Key, property => property.Value!.ToJsonString(), StringComparer.Ordinal);
        }

        var destination = Path.GetFullPath(outputDirectory);
        // Creating an existing directory is a no-op; the files written into it are then
        // overwritten.
        Directory.CreateDirectory(destination);
        var printerOutput = WriteProfile(destination, "printer.json", printer);
        var processOutput = WriteProfile(destination, "process.json", process);
        // Slots are numbered from 1 in slot order: filament-1.json, filament-2.json and so on.
        var filamentOutputs = filaments
            .Select((item, index) => WriteProfile(destination, $"filament-{index + 1}.json", item.Profile))
            .ToArray();
        // A key present in several written profiles counts once; for example, name counts once
        // across all files.
        var explicitKeyCount = printer.Select(item => item.Key)
            .Concat(process.Select(item => item.Key))
            .Concat(filaments.SelectMany(item => item.Profile.Select(property => property.Key)))
            .Distinct(StringComparer.Ordinal)
            .Count();

        return new OrcaProfileCompilation(
            printerOutput,
            processOutput,
            filamentOutputs,
            explicitKeyCount,
            sourceFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            MaterialSlotCount = materialSlotCount,
            EffectivePrinterJobSettings = effectivePrinterJobSettings,
            EffectiveProcessJobSettings = effectiveProcessJobSettings,
            RequiredMotionBlock = requiredMotionBlock,
            JobConstraints = jobConstraints,
        };
    }

    /// <summary>
    /// Only a printer named "X40" with single_extruder_multi_material equal to 0 (as a number or
    /// the string "0") and two nozzle diameters is changed. Zero or two slots pass unchanged, and
    /// more than two throw. A single slot is duplicated as an independent clone that keeps the same
    /// source path.
    /// </summary>
    private static IReadOnlyList<(string Path, JsonObject Profile)> CompleteX40NativeSlots(
        JsonObject printer,
        JsonObject process,
        IReadOnlyList<(string Path, JsonObject Profile)> filaments)
    {
        if (printer["name"]?.ToString() != "X40" ||
            printer["single_extruder_multi_material"]?.ToString() != "0" ||
            printer["nozzle_diameter"] is not JsonArray { Count: 2 })
        {
            return filaments;
        }
        if (filaments.Count > 2) throw new InvalidDataException("X40 双喷头作业最多支持两个耗材槽位。");
        if (filaments.Count != 1) return filaments;
        foreach (var key in new[]
        {
            "support_filament", "support_interface_filament", "wall_filament",
            "sparse_infill_filament", "solid_infill_filament",
        })
        {
            // Each filament-role key, where present, must parse to 0 or 1; for example,
            // wall_filament = 2 is rejected because it refers to a slot the job never chose.
            if (process[key] is { } value &&
                (!int.TryParse(value.ToString(), out var slot) || slot < 0 || slot > 1))
            {
                throw new InvalidDataException("X40 单耗材作业不能引用未选择的第二槽：" + key + "。");
            }
        }
        return [filaments[0], (filaments[0].Path, (JsonObject)filaments[0].Profile.DeepClone())];
    }

    /// <summary>
    /// Reads one profile strictly: no trailing commas, no comments, at most 64 levels of nesting,
    /// and an object at the root. Parse failures are rethrown as InvalidDataException with the path
    /// attached.
    /// </summary>
    private static JsonObject LoadProfile(string path, string expectedType)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Orca Profile 不存在。", path);
        if (file.Length <= 0 || file.Length > MaximumProfileBytes)
            throw new InvalidDataException("Orca Profile 为空或超过 4 MB：" + path);

        JsonObject profile;
        try
        {
            var text = File.ReadAllText(path);
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            };
            profile = JsonNode.Parse(text, documentOptions: options) as JsonObject ??
                throw new InvalidDataException("Orca Profile 根节点必须是对象：" + path);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Orca Profile JSON 无效：" + path, exception);
        }
        if (profile.Count > MaximumPropertyCount)
            throw new InvalidDataException($"Orca Profile 参数数量超过 {MaximumPropertyCount}：{path}");

        // A missing or blank type is accepted, because NormalizeOfficialProfile sets it later;
        // only a different non-blank type fails.
        var declaredType = profile["type"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(declaredType) &&
            !string.Equals(declaredType, expectedType, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Orca Profile 类型不匹配：期望 {expectedType}，实际 {declaredType}，文件 {path}");
        }
        // A non-empty inherits value is refused, because no parent lookup happens and the profile
        // must carry every setting itself.
        var parent = profile["inherits"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(parent))
            throw new InvalidDataException("正式 Orca Profile 必须自包含，仍存在父项 " + parent + "：" + path);
        RequireString(profile, "name", path);
        return profile;
    }

    /// <summary>
    /// Marks the profile as a system profile with no parent and drops the product-specific keys.
    /// Removing a key that is absent does nothing.
    /// </summary>
    private static void NormalizeOfficialProfile(JsonObject profile, string type)
    {
        profile["type"] = type;
        profile["from"] = "system";
        profile["inherits"] = string.Empty;
        profile.Remove("brinelor_hidden");
        profile.Remove("brinelor_material_label");
        profile.Remove("brinelor_filament_slots");
        profile.Remove("brinelor_process_overrides");
        profile.Remove("brinelor_job_constraints");
    }

    /// <summary>
    /// For example, ("wipe_tower_x", "170") becomes ["170"], while any other key gives the plain
    /// string "170". Values stay strings in both cases.
    /// </summary>
    private static JsonNode CreateProcessDefaultNode(string key, string value)
    {
        return key is "wipe_tower_x" or "wipe_tower_y" or "flush_multiplier"
            ? new JsonArray(value)
            : JsonValue.Create(value)!;
    }

    /// <summary>
    /// Without a slots array, the selected filament is the only slot. Otherwise the combination
    /// profile itself is not returned; each of its 2 to 8 named slots is loaded as a separate
    /// profile. A blank or null slot, a slot naming the combination's own file, or a slot that is
    /// itself a combination is rejected. Repeated names are allowed and load as separate objects.
    /// </summary>
    private static IReadOnlyList<(string Path, JsonObject Profile)> ResolveFilaments(
        string root,
        JsonObject selectedFilament,
        string selectedPath,
        string printerName,
        ICollection<string> sourceFiles)
    {
        if (selectedFilament["brinelor_filament_slots"] is not JsonArray slots)
        {
            return [(selectedPath, selectedFilament)];
        }

        var count = slots.Count;
        if (count is < 2 or > 8)
        {
            throw new InvalidDataException("双材料组合必须声明 2～8 个槽位：" + selectedPath);
        }

        var resolved = new List<(string Path, JsonObject Profile)>();
        foreach (var slot in slots)
        {
            var name = slot?.GetValue<string>()?.Trim() ?? string.Empty;
            if (name.Length == 0) throw new InvalidDataException("双材料组合包含空槽位：" + selectedPath);
            var path = RequireProfile(root, "filament", name);
            if (string.Equals(path, selectedPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("双材料组合不能递归引用自身：" + selectedPath);
            }

            var profile = LoadProfile(path, "filament");
            if (profile["brinelor_filament_slots"] is not null)
            {
                throw new InvalidDataException("双材料槽位只能引用独立 Filament Profile：" + path);
            }
            EnsureCompatibleWithPrinter(profile, printerName, path);
            sourceFiles.Add(path);
            resolved.Add((path, profile));
        }
        return resolved;
    }

    /// <summary>
    /// Accepts 1 to 8 names. Each name is trimmed and loaded in list order, and a repeated name
    /// yields separate copies. Names pointing at combination profiles are rejected, and each
    /// profile is checked, or marked, as compatible with the printer.
    /// </summary>
    private static IReadOnlyList<(string Path, JsonObject Profile)> ResolveExplicitFilaments(
        string root,
        IReadOnlyList<string> filamentProfiles,
        string printerName,
        ICollection<string> sourceFiles)
    {
        var count = filamentProfiles.Count;
        if (count is < 1 or > 8)
        {
            throw new InvalidDataException("Orca 多材料作业必须声明 1～8 个耗材槽位。");
        }

        var resolved = new List<(string Path, JsonObject Profile)>();
        foreach (var rawName in filamentProfiles)
        {
            var name = rawName.Trim();
            if (name.Length == 0) throw new InvalidDataException("Orca 多材料作业包含空耗材 Profile 名称。");
            var path = RequireProfile(root, "filament", name);
            var profile = LoadProfile(path, "filament");
            if (profile["brinelor_filament_slots"] is not null)
            {
                throw new InvalidDataException("显式耗材槽位只能引用独立 Filament Profile：" + path);
            }
            EnsureCompatibleWithPrinter(profile, printerName, path);
            sourceFiles.Add(path);
            resolved.Add((path, profile));
        }
        return resolved;
    }

    private static void ApplyFilamentColors(
        IReadOnlyList<(string Path, JsonObject Profile)> filaments,
        IReadOnlyList<string>? filamentColors)
    {
        if (filamentColors is null)
        {
            return;
        }
        // The count is compared with the resolved slots before any X40 duplication.
        if (filamentColors.Count != filaments.Count)
        {
            throw new InvalidDataException("耗材颜色数量必须与 Orca 耗材槽位数量一致。");
        }

        for (var index = 0; index < filaments.Count; index++)
        {
            var color = filamentColors[index].Trim();
            if (!Regex.IsMatch(color, @"^#[0-9A-Fa-f]{6}$"))
            {
                throw new InvalidDataException($"耗材 {index + 1} 的颜色必须是 #RRGGBB：{color}");
            }

            // For example, " #ff8800 " is trimmed, matched and stored as ["#FF8800"].
            filaments[index].Profile["filament_colour"] = new JsonArray(color.ToUpperInvariant());
        }
    }

    private static void EnsureCompatibleWithPrinter(JsonObject profile, string printerName, string sourcePath)
    {
        // A missing key or a JSON null reads as null here; either way the profile is marked as
        // compatible with this printer only, and that list is written out.
        if (profile["compatible_printers"] is null)
        {
            profile["compatible_printers"] = new JsonArray(printerName);
            return;
        }

        if (profile["compatible_printers"] is not JsonArray compatiblePrinters ||
            compatiblePrinters.Count == 0 ||
            compatiblePrinters.Any(item => item is not JsonValue))
        {
            throw new InvalidDataException("Orca Profile compatible_printers 无效：" + sourcePath);
        }
        // The printer name must match exactly and case-sensitively; "x40" does not match "X40".
        if (!compatiblePrinters.Any(item => string.Equals(item?.GetValue<string>(), printerName, StringComparison.Ordinal)))
            throw new InvalidDataException($"Orca Profile 与打印机不兼容：{sourcePath} 不支持 {printerName}。");
    }

    /// <summary>
    /// Copies scalar process settings carried by a combination filament. Each key must already
    /// exist in the process, and each value is cloned because the node still belongs to the
    /// filament.
    /// </summary>
    private static void ApplyProductProcessOverrides(
        JsonObject process,
        JsonObject selectedFilament,
        string sourcePath)
    {
        if (selectedFilament["brinelor_process_overrides"] is not JsonObject overrides) return;
        foreach (var (key, node) in overrides)
        {
            ValidateSettingKey(key);
            if (!process.ContainsKey(key))
                throw new InvalidDataException("材料组合引用未知 Process 参数 " + key + "：" + sourcePath);
            if (node is not JsonValue)
                throw new InvalidDataException("材料组合 Process 参数必须是标量 " + key + "：" + sourcePath);
            process[key] = node.DeepClone();
        }
    }

    /// <summary>
    /// Applies job overrides in dictionary order. Each key must pass ValidateSettingKey and usually
    /// already exist; each raw string is converted to match the JSON kind of the value it replaces.
    /// </summary>
    private static void ApplyOverrides(
        JsonObject profile,
        IReadOnlyDictionary<string, string>? overrides,
        string profileType,
        bool allowProcessJobSettings = false)
    {
        if (overrides is null) return;
        foreach (var (key, rawValue) in overrides)
        {
            ValidateSettingKey(key);
            if (!profile.ContainsKey(key) &&
                !(allowProcessJobSettings && ProcessJobSettingKeys.Contains(key)))
            {
                throw new InvalidDataException("作业覆盖不是当前 " + profileType + " 参数：" + key);
            }
            // When the key is absent, the original value is null, so ParseOverrideValue treats it
            // as a string.
            profile[key] = ParseOverrideValue(rawValue, profile[key]);
        }
    }

    /// <summary>
    /// The input may be at most 65,536 characters after trimming. An absent or null original value
    /// is treated as a string.
    /// </summary>
    private static JsonNode ParseOverrideValue(string value, JsonNode? originalValue)
    {
        ArgumentNullException.ThrowIfNull(value);
        var normalized = value.Trim();
        if (normalized.Length > 64 * 1024 || normalized.Contains('\0'))
        {
            throw new InvalidDataException("Orca 参数覆盖为空、过大或包含 NUL。");
        }

        var originalKind = originalValue?.GetValueKind() ?? JsonValueKind.String;
        // One-element array with bare input: the scalar is wrapped in the same shape. For example,
        // ["0.4"] with "0.6" gives ["0.6"], and [0.4] with "0.6" gives [0.6].
        if (originalKind == JsonValueKind.Array &&
            originalValue is JsonArray { Count: 1 } &&
            !(normalized.StartsWith('[') && normalized.EndsWith(']')))
        {
            return new JsonArray(ParseScalarOverrideValue(value, ((JsonArray)originalValue)[0]));
        }

        // Arrays and objects round-trip the normal JSON Edit control. Preserve their type so values
        // such as nozzle_diameter/filament_diameter are not silently demoted to one-element arrays.
        if (originalKind is JsonValueKind.Array or JsonValueKind.Object ||
            normalized.StartsWith('[') && normalized.EndsWith(']') ||
            normalized.StartsWith('{') && normalized.EndsWith('}'))
        {
            try
            {
                var parsed = JsonNode.Parse(normalized) ??
                    throw new InvalidDataException("Orca 结构化参数覆盖为空。");
                // A structured original must keep its kind: [0.4, 0.4] with "0.6" fails to parse,
                // and with "{}" it fails the kind check. A string original given "[1,2]" becomes
                // an array.
                if (originalKind is JsonValueKind.Array or JsonValueKind.Object &&
                    parsed.GetValueKind() != originalKind)
                {
                    throw new InvalidDataException("Orca 结构化参数必须保持原始 JSON 类型。");
                }
                return parsed;
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Orca 结构化参数覆盖不是有效 JSON。", exception);
            }
        }

        return ParseScalarOverrideValue(value, originalValue);
    }

    private static JsonNode ParseScalarOverrideValue(string value, JsonNode? originalValue)
    {
        var normalized = value.Trim();
        var scalarKind = originalValue?.GetValueKind() ?? JsonValueKind.String;
        // The input must parse as a JSON number: "0.2" passes, "abc" fails to parse, and "\"1\""
        // parses as a string and is rejected.
        if (scalarKind == JsonValueKind.Number)
        {
            try
            {
                var parsedNumber = JsonNode.Parse(normalized) ?? throw new InvalidDataException("Orca 数值参数为空。");
                if (parsedNumber.GetValueKind() != JsonValueKind.Number)
                    throw new InvalidDataException("Orca 数值参数必须保持 JSON number 类型。");
                return parsedNumber;
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Orca 数值参数不是有效 JSON number。", exception);
            }
        }
        if (scalarKind is JsonValueKind.True or JsonValueKind.False)
        {
            // bool.TryParse ignores case, so "True" and "false" are both accepted.
            if (bool.TryParse(normalized, out var boolean))
            {
                return JsonValue.Create(boolean)!;
            }
            throw new InvalidDataException("Orca 布尔参数只接受 true 或 false。");
        }

        // Any other original kind, such as a string or null, stores the untrimmed input as a JSON
        // string.
        return JsonValue.Create(value) ?? JsonValue.Create(string.Empty)!;
    }

    /// <summary>
    /// The combined path must stay below the directory: the prefix check adds one separator, so a
    /// sibling folder whose name merely starts with the directory's name does not match.
    /// FileMode.Create truncates an existing file, and FileShare.None keeps it exclusive while
    /// writing.
    /// </summary>
    private static string WriteProfile(string directory, string fileName, JsonObject profile)
    {
        var path = Path.GetFullPath(Path.Combine(directory, fileName));
        if (!path.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Orca 作业 Profile 输出路径越界。");
        }
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = SerializerOptions.Encoder,
            Indented = true,
        });
        profile.WriteTo(writer, SerializerOptions);
        writer.Flush();
        return path;
    }

    /// <summary>
    /// Appends .json unless present, so "PLA Basic" becomes "PLA Basic.json" while "PLA.JSON"
    /// stays. Both the category folder and the file must resolve beneath their parent and exist.
    /// </summary>
    private static string RequireProfile(string root, string category, string name)
    {
        var leaf = ValidateLeafName(name, nameof(name));
        var fileName = leaf.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? leaf : leaf + ".json";
        var categoryRoot = Path.GetFullPath(Path.Combine(root, category));
        if (!categoryRoot.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(categoryRoot))
        {
            throw new DirectoryNotFoundException(categoryRoot);
        }
        var path = Path.GetFullPath(Path.Combine(categoryRoot, fileName));
        if (!path.StartsWith(categoryRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            throw new FileNotFoundException("Orca Profile 不存在。", path);
        }
        return path;
    }

    /// <summary>
    /// Trailing separators are trimmed so callers can append exactly one when they build a prefix.
    /// </summary>
    private static string RequireDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var full = Path.GetFullPath(directory);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Rejects ".", "..", blank names, invalid file-name characters, and anything with a directory
    /// part; "sub/PLA" fails because its file name "PLA" differs from the input.
    /// </summary>
    private static string ValidateLeafName(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value is "." or ".." || !string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal) ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Profile 名必须是单个安全路径段。", parameterName);
        }
        return value;
    }

    /// <summary>
    /// A missing value is treated as empty and fails; the trimmed value must be 1 to 256
    /// characters, and that trimmed value is returned.
    /// </summary>
    private static string RequireString(JsonObject profile, string propertyName, string path)
    {
        var value = profile[propertyName]?.GetValue<string>()?.Trim() ?? string.Empty;
        if (value.Length is < 1 or > 256)
            throw new InvalidDataException("Orca Profile 缺少有效 " + propertyName + "：" + path);
        return value;
    }

    /// <summary>
    /// Keys must be non-blank, at most 128 characters, and only ASCII letters, digits or
    /// underscores; "outer_wall_speed" passes and "outer-wall" fails.
    /// </summary>
    private static void ValidateSettingKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 128 ||
            key.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
        {
            throw new InvalidDataException("无效 Orca 参数键：" + key);
        }
    }
}
