/*
 * Builds the Orca project-settings JSON for one printer profile. If a baseline file named after
 * the printer exists under the profile root's project-settings folder, that file is the starting
 * point. Otherwise the compiled printer, process and filament profiles are merged into one object,
 * with filament values laid out as parallel per-slot arrays. Prime-tower defaults are added next,
 * then caller overrides that only replace existing keys, then compiled job settings. Last come
 * bed, raft and plate-temperature values read back from the process and filament files. Every
 * profile file goes through LoadObject, which limits its size and requires a strict JSON object.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 生成与当前无通用 Orca 安装位置相容的项目设置 JSON 快照。
/// </summary>
internal static class OrcaProjectSettingsComposer
{
    /// <summary>
    /// Upper limit of 4 MiB (4,194,304 bytes) for any file LoadObject reads; empty files are
    /// rejected as well.
    /// </summary>
    private const long MaximumTemplateBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Identity and inheritance fields of a profile, skipped whenever printer, process or filament
    /// contents are copied into the snapshot so that only real settings merge.
    /// </summary>
    private static readonly HashSet<string> ProfileMetadataKeys = new(StringComparer.Ordinal)
    {
        "name",
        "type",
        "from",
        "inherits",
        "instantiation",
        "setting_id",
        "version",
        "compatible_printers",
        "compatible_printers_condition"
    };
    // Orca 将耗材槽扩展项作为布尔 0/1 标记读取。相应的 Profile 可继承
    // fdm_filament_common，但 OrcaSlicer 3.0.0 的模板本身并不保存该默认值。
    private static readonly IReadOnlyDictionary<string, string> FilamentSlotArrayDefaults =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["enable_overhang_bridge_fan"] = "1"
        };

    /// <summary>
    /// Relaxed escaping leaves non-ASCII text such as profile names unescaped in the output, and
    /// indentation keeps the written JSON readable.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };

    /// <summary>
    /// 优先读取与打印机 Profile 同名的项目设置基线，否则由已解析的 Profile 链组合；
    /// 随后叠加覆盖值、作业参数、热床与衬垫设置，输出 Orca 项目设置 JSON。
    /// </summary>
    public static string? TryCompose(
        string profileRoot,
        string printerProfile,
        OrcaProfileCompilation compilation,
        IReadOnlyDictionary<string, string>? processOverrides,
        IReadOnlyDictionary<string, string>? printerOverrides,
        IReadOnlyDictionary<string, string>? filamentOverrides)
    {
        // A blank printer profile leaves no baseline name to look up, so the caller gets null
        // instead of a snapshot.
        if (string.IsNullOrWhiteSpace(printerProfile))
        {
            return null;
        }

        var root = Path.GetFullPath(profileRoot);
        // Path.GetFileName drops any directory part of the printer profile, so "a/b" looks for
        // project-settings/b.json.
        var baselinePath = Path.GetFullPath(Path.Combine(
            root,
            "project-settings",
            Path.GetFileName(printerProfile) + ".json"));
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // The comparison uses the root plus a trailing separator, so a sibling folder whose name
        // merely starts with the root's name is rejected; case is ignored.
        if (!baselinePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Orca project settings 基线路径越界。");
        }

        // A baseline file is used as it stands; the compiled profiles are then not merged in, and
        // only the later steps change it.
        var snapshot = File.Exists(baselinePath)
            ? LoadObject(baselinePath)
            : ComposeResolvedProfiles(compilation);
        // Runs before the overrides so that caller values for tower position or flush settings
        // replace the defaults added here, because ApplyOverrides only touches keys that already
        // exist.
        EnsurePrimeTowerSettings(snapshot, compilation.FilamentPaths.Count);
        // Order is printer, filament, process, so for a key given in more than one map the process
        // value wins.
        ApplyOverrides(snapshot, printerOverrides);
        ApplyOverrides(snapshot, filamentOverrides);
        ApplyOverrides(snapshot, processOverrides);
        // Job settings are raw JSON text and are set even when the key is new; malformed text
        // throws JsonException. Process job settings come last and win on shared keys.
        foreach (var (key, value) in compilation.EffectivePrinterJobSettings)
        {
            snapshot[key] = JsonNode.Parse(value);
        }
        foreach (var (key, value) in compilation.EffectiveProcessJobSettings)
        {
            snapshot[key] = JsonNode.Parse(value);
        }

        var process = LoadObject(compilation.ProcessPath);
        // The bed type always comes from the process file, with "High Temp Plate" when it has
        // none, whatever the overrides set before.
        snapshot["curr_bed_type"] = process["curr_bed_type"]?.DeepClone()
            ?? JsonValue.Create("High Temp Plate");
        // Raft values present in the process file replace whatever overrides or job settings put
        // under these keys; absent ones leave the snapshot as it is.
        foreach (var key in new[] { "raft_layers", "raft_contact_distance" })
        {
            if (process[key] is { } raftValue)
            {
                snapshot[key] = raftValue.DeepClone();
            }
        }

        var filaments = compilation.FilamentPaths.Select(LoadObject).ToArray();
        var plateTemperatureKeys = new[]
        {
            "hot_plate_temp_initial_layer",
            "hot_plate_temp",
            "textured_plate_temp",
            "textured_plate_temp_initial_layer"
        };
        for (var index = 0; index < plateTemperatureKeys.Length; index++)
        {
            var key = plateTemperatureKeys[index];
            // A plate temperature is written only when every filament defines it; otherwise the
            // existing value stays. With no filaments All is true and the key becomes an empty
            // array.
            if (filaments.All(filament => filament[key] is not null))
            {
                // Each filament contributes one slot, its first array element or its scalar, so
                // filaments holding [60] and 65 give [60, 65] in filament order.
                snapshot[key] = new JsonArray(filaments
                    .Select(filament =>
                        (filament[key] is JsonArray slots ? slots[0] : filament[key])?.DeepClone())
                    .ToArray());
            }
        }
        return snapshot.ToJsonString(SerializerOptions);
    }

    private static void EnsurePrimeTowerSettings(JsonObject snapshot, int filamentCount)
    {
        // Only two or more filaments on a single extruder need a prime tower; the flag is read as
        // a scalar or as its first slot and must equal "1".
        if (filamentCount < 2 ||
            !string.Equals(ReadScalar(snapshot["single_extruder_multi_material"]), "1", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Given the guard above the side is 2 to 8, so 10 filaments still get an 8×8 matrix of 64
        // entries.
        var wipeLength = Math.Clamp(filamentCount, 1, 8);
        // TryAdd keeps any tower position or multiplier the snapshot already has.
        snapshot.TryAdd("wipe_tower_x", new JsonArray("105"));
        snapshot.TryAdd("wipe_tower_y", new JsonArray("105"));
        snapshot.TryAdd("flush_multiplier", new JsonArray("0.3"));
        // An existing matrix is kept only with exactly side² entries, e.g. 9 for three filaments.
        if (snapshot.ContainsKey("flush_volumes_matrix") &&
            snapshot["flush_volumes_matrix"] is JsonArray existingMatrix &&
            existingMatrix.Count == wipeLength * wipeLength)
        {
            return;
        }

        // Rebuilt row-major as strings, zero on the diagonal and 280 elsewhere; two filaments give
        // "0","280","280","0".
        var matrix = new JsonArray();
        for (var from = 0; from < wipeLength; from++)
        {
            for (var to = 0; to < wipeLength; to++)
            {
                matrix.Add(from == to ? "0" : "280");
            }
        }
        snapshot["flush_volumes_matrix"] = matrix;
    }

    /// <summary>
    /// 读取 Orca 槽级配置值，允许列表成员保留 JSON 字符串类型。
    /// </summary>
    /// <param name="node">JSON 节点。</param>
    private static string ReadScalar(JsonNode? node)
    {
        // Only the first slot of a non-empty array is read; an empty array falls through and
        // yields its JSON text "[]".
        if (node is JsonArray array && array.Count > 0)
        {
            node = array[0];
        }
        // Strings come back without quotes and other values as JSON text, so 1, "1" and ["1"] all
        // read as "1"; a missing node reads as empty.
        return node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : node?.ToJsonString().Trim('"') ?? string.Empty;
    }
    /// <summary>
    /// 将已解析的官方 Profile 链组合为 Orca ProjectSettings 的完整对象。
    /// </summary>
    private static JsonObject ComposeResolvedProfiles(OrcaProfileCompilation compilation)
    {
        ArgumentNullException.ThrowIfNull(compilation);
        // At least one filament is required, because the filament identity array checked below
        // needs one entry per filament.
        if (compilation.FilamentPaths.Count == 0)
        {
            throw new InvalidDataException("Orca project settings 至少需要一个耗材 Profile。");
        }

        var printer = LoadObject(compilation.PrinterPath);
        var process = LoadObject(compilation.ProcessPath);
        var filaments = compilation.FilamentPaths.Select(LoadObject).ToArray();
        var snapshot = new JsonObject();
        // Printer first, then process, so a shared key takes the process value; nodes are
        // deep-cloned because a JsonNode can belong to only one parent.
        foreach (var profile in new[] { printer, process })
        {
            foreach (var (key, value) in profile)
            {
                if (!ProfileMetadataKeys.Contains(key))
                {
                    snapshot[key] = value?.DeepClone();
                }
            }
        }
        // Filament keys overwrite printer or process keys of the same name.
        MergeFilamentProfiles(snapshot, filaments);
        snapshot["name"] = "project_settings";
        // Re-copies each identity from its own profile and throws when it is missing, so no
        // snapshot is returned without printer and print identities.
        CopyRequiredIdentity(printer, snapshot, "printer_settings_id");
        CopyRequiredIdentity(process, snapshot, "print_settings_id");
        // The merge must yield one identity per filament, e.g. two filaments with ["A"] and ["B"]
        // give ["A","B"]; scalar identities end up as a scalar and fail here.
        if (snapshot["filament_settings_id"] is not JsonArray identities || identities.Count != filaments.Length)
        {
            throw new InvalidDataException("Orca project settings 的 Filament 槽位标识数量不匹配。");
        }
        return snapshot;
    }

    /// <summary>
    /// Filament 是槽级配置：同一键的标量或槽位数组会分别合并为一个相互平行的数组，
    /// 第二种耗材不会覆盖第一种耗材的同名参数。
    /// </summary>
    private static void MergeFilamentProfiles(JsonObject snapshot, IReadOnlyList<JsonObject> filaments)
    {
        // Keys are collected across all filaments in first-seen order, compared ordinally, with
        // metadata left out.
        var keys = filaments
            .SelectMany(profile => profile.Select(property => property.Key))
            .Where(key => !ProfileMetadataKeys.Contains(key))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            var values = filaments.Select(profile => profile[key]).ToArray();
            JsonArray? merged = null;
            // The default-filling merge is tried only when not every value is an array, so merged
            // is non-null only on that path.
            if (values.All(value => value is JsonArray) ||
                TryMergeKnownOptionalSlotArray(key, values, out merged))
            {
                var mergedArray = merged ?? [];
                if (merged is null)
                {
                    // Slots are concatenated in filament order with no per-filament length check:
                    // [a] and [b,c] give [a,b,c].
                    foreach (var array in values.Cast<JsonArray>())
                    {
                        foreach (var item in array)
                        {
                            mergedArray.Add(item?.DeepClone());
                        }
                    }
                }
                snapshot[key] = mergedArray;
                continue;
            }
            // Unless handled above, a key missing from some filament or mixing arrays with scalars
            // is rejected.
            if (values.Any(value => value is JsonArray) || values.Any(value => value is null))
            {
                throw new InvalidDataException($"Orca Filament Profile 的槽位参数结构不一致：{key}");
            }
            // When all values are scalars, the first filament's value is kept and differing values
            // from later filaments are dropped.
            snapshot[key] = values[0]!.DeepClone();
        }
    }

    /// <summary>
    /// Orca 3.0.0 模板省略了建议默认配置继承的单槽参数。
    /// 补齐这些已知默认值后，Core 才能将布尔项识别为单参数槽。
    /// </summary>
    /// <param name="key">参数名。</param>
    /// <param name="values">各 Filament Profile 的参数值。</param>
    /// <param name="merged">已补齐的合并值。</param>
    private static bool TryMergeKnownOptionalSlotArray(
        string key,
        IReadOnlyList<JsonNode?> values,
        out JsonArray? merged)
    {
        merged = null;
        // Only keys listed in FilamentSlotArrayDefaults qualify, and every value that is present
        // must be an array.
        if (!FilamentSlotArrayDefaults.TryGetValue(key, out var missingDefault) ||
            values.Any(value => value is not null && value is not JsonArray))
        {
            return false;
        }

        var array = new JsonArray();
        foreach (var value in values)
        {
            // A filament lacking the key gets the default as a JSON string, so ["0"] plus a
            // missing entry gives ["0","1"].
            if (value is null)
            {
                array.Add(missingDefault);
                continue;
            }

            var slots = (JsonArray)value;
            // Each present value must hold exactly one slot so that the result keeps one entry per
            // filament.
            if (slots.Count != 1)
            {
                throw new InvalidDataException($"Orca Filament Profile 的单槽参数数量不正确：{key}");
            }
            array.Add(slots[0]?.DeepClone());
        }
        merged = array;
        return true;
    }

    private static void CopyRequiredIdentity(
        JsonObject source,
        JsonObject destination,
        string key)
    {
        // A property holding JSON null counts as missing.
        if (!source.TryGetPropertyValue(key, out var value) || value is null)
        {
            throw new InvalidDataException($"Orca Profile 缺少项目设置标识：{key}");
        }
        destination[key] = value.DeepClone();
    }

    private static void ApplyOverrides(
        JsonObject snapshot,
        IReadOnlyDictionary<string, string>? overrides)
    {
        // Null overrides apply nothing.
        foreach (var (key, rawValue) in overrides ?? new Dictionary<string, string>())
        {
            // Keys absent from the snapshot are ignored, so overrides cannot introduce new
            // settings.
            if (!snapshot.TryGetPropertyValue(key, out var existing))
            {
                continue;
            }
            snapshot[key] = CreateOverrideNode(existing, rawValue);
        }
    }

    /// <summary>
    /// 保留当前项目设置字段的 Orca 标量或数组类型；槽级参数必须逐项提供。
    /// </summary>
    /// <param name="existing">既有配置节点。</param>
    /// <param name="value">覆盖值字符串。</param>
    private static JsonNode? CreateOverrideNode(JsonNode? existing, string value)
    {
        var text = value.Trim();
        // A one-slot array with unbracketed text stays a one-slot array: existing ["0.4"] with
        // "0.6" gives ["0.6"], and [0.4] gives [0.6]. The bracket test uses the trimmed text, but
        // the slot is built from the raw value.
        if (existing is JsonArray { Count: 1 } && !(text.StartsWith('[') && text.EndsWith(']')))
        {
            return new JsonArray(CreateScalarOverrideNode(existing[0], value));
        }
        // A string scalar stays a string; the text is stored as is, without parsing.
        if (existing is JsonValue currentValue && currentValue.TryGetValue<string>(out _))
        {
            return JsonValue.Create(value)!;
        }
        // Anything else is parsed as JSON, so a multi-slot array needs a full array literal;
        // invalid text throws JsonException and the literal null gives null.
        return JsonNode.Parse(value)?.DeepClone();
    }

    /// <summary>
    /// 保留 Orca 单槽配置当前的标量类型：字符串值保持为 JSON 字符串，
    /// 数值、布尔和 variant 指针保持原有可解析类型。
    /// </summary>
    /// <param name="existing">既有单槽值。</param>
    /// <param name="value">用户参数原文。</param>
    private static JsonNode? CreateScalarOverrideNode(JsonNode? existing, string value)
    {
        // Non-string slots are parsed so that numbers and booleans keep their JSON type.
        if (existing is JsonValue currentValue && currentValue.TryGetValue<string>(out _))
        {
            return JsonValue.Create(value)!;
        }
        return JsonNode.Parse(value)?.DeepClone();
    }

    private static JsonObject LoadObject(string path)
    {
        var info = new FileInfo(path);
        // Missing, empty or oversized files throw InvalidDataException naming the path.
        if (!info.Exists || info.Length <= 0 || info.Length > MaximumTemplateBytes)
        {
            throw new InvalidDataException($"Orca project settings 输入大小无效：{path}");
        }
        var options = new JsonNodeOptions { PropertyNameCaseInsensitive = false };
        // Parsing is strict: no comments, no trailing commas, at most 64 levels, and
        // case-sensitive property names.
        var documentOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64
        };
        // Malformed JSON throws JsonException from the parser; a valid root that is not an object
        // throws InvalidDataException.
        return JsonNode.Parse(File.ReadAllText(path), options, documentOptions) as JsonObject
            ?? throw new InvalidDataException($"Orca project settings 必须是 JSON 对象：{path}");
    }
}
