/*
 * Caps slicing process settings and printer motion limits to one set of machine limits, and builds
 * a start G-code block that sets those limits. Read builds an instance from constraint metadata
 * stored in a process JSON object, and ForSelection may swap it for a fixed high-speed set. The
 * instance then clamps per-object overrides, printer limit arrays and process speeds and
 * accelerations. ApplyProcessAndStart indexes the extruding and travel acceleration arrays that
 * ApplyTo creates when they are absent, so calling ApplyTo first on the same printer object keeps
 * those reads valid. A second static class supplies default process settings, with three extra
 * entries for some printer profiles.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brinelor.Desktop.Shared;

namespace Brinelor.Desktop.Slicing;

public sealed class OrcaProcessJobConstraints
{
    /// <summary>
    /// Process JSON key holding the six-field constraint object that Read validates.
    /// </summary>
    internal const string MetadataKey = "brinelor_job_constraints";
    /// <summary>
    /// On the checked printer, a process with this name but no metadata makes Read throw instead of
    /// falling back to normal limits.
    /// </summary>
    internal const string ProcessName = "0.15mm 250 Speed @TINA2PlusV4";
    /// <summary>
    /// The six printer limit keys that ResolveValue accepts and ApplyTo rewrites, in this order.
    /// </summary>
    internal static readonly string[] PrinterKeys =
    [
        "machine_max_speed_x",
        "machine_max_speed_y",
        "machine_max_acceleration_x",
        "machine_max_acceleration_y",
        "machine_max_acceleration_extruding",
        "machine_max_acceleration_travel",
    ];

    /// <summary>
    /// Only Read and ForSelection create instances, so every instance comes from validated metadata
    /// or from fixed limits.
    /// </summary>
    private OrcaProcessJobConstraints(
        bool highSpeed,
        double speed,
        double xAcceleration,
        double yAcceleration,
        double printAcceleration,
        double travelAcceleration)
    {
        IsHighSpeed = highSpeed;
        MaximumXySpeed = speed;
        MaximumXAcceleration = xAcceleration;
        MaximumYAcceleration = yAcceleration;
        MaximumPrintAcceleration = printAcceleration;
        MaximumTravelAcceleration = travelAcceleration;
    }

    public bool IsHighSpeed { get; }
    public double MaximumPrintAcceleration { get; }
    public double MaximumTravelAcceleration { get; }
    public double MaximumXySpeed { get; }
    public double MaximumXAcceleration { get; }
    public double MaximumYAcceleration { get; }

    /// <summary>
    /// High speed is requested by the named filament profile or by any process or object override
    /// whose speed key exceeds 150. An instance that is already high speed, or one where nothing
    /// was requested, is returned unchanged. Otherwise a new instance uses 250 for speed, 5000 for
    /// X, 600 for Y, and 1200 for print and travel acceleration. Example: with normal limits, the
    /// process override outer_wall_speed "180" gives 180 &gt; 150, so the high-speed instance is
    /// returned.
    /// </summary>
    public OrcaProcessJobConstraints ForSelection(
        string filamentProfile,
        IReadOnlyDictionary<string, string>? processOverrides = null,
        IEnumerable<IReadOnlyDictionary<string, string>>? objectOverrides = null)
    {
        var requested = filamentProfile == "Official High Speed PLA @TINA2PlusV4"
            || HasSpeedAboveNormalLimit(processOverrides)
            || (objectOverrides?.Any(HasSpeedAboveNormalLimit) ?? false);
        return IsHighSpeed || !requested
            ? this
            : new OrcaProcessJobConstraints(true, 250, 5000, 600, 1200, 1200);
    }

    /// <summary>
    /// Any other filament leaves the process untouched. For the named one, three speed keys are
    /// overwritten with "250" whatever they held before.
    /// </summary>
    internal static void ApplyFilamentDefaults(JsonObject process, string filamentProfile)
    {
        if (filamentProfile != "Official High Speed PLA @TINA2PlusV4")
        {
            return;
        }

        foreach (var key in new[] { "inner_wall_speed", "sparse_infill_speed", "internal_solid_infill_speed" })
        {
            process[key] = "250";
        }
    }

    internal IReadOnlyList<SliceObjectInput> ApplyToObjects(
        IReadOnlyList<SliceObjectInput> inputs,
        JsonElement process)
    {
        // Both accelerations are expected to be numeric strings: GetString throws on other JSON
        // kinds and double.Parse throws on non-numeric text. These values, not this instance's
        // maxima, cap object accelerations.
        var print = double.Parse(
            process.GetProperty("default_acceleration").GetString()!,
            CultureInfo.InvariantCulture);
        var travel = double.Parse(
            process.GetProperty("travel_acceleration").GetString()!,
            CultureInfo.InvariantCulture);

        return inputs.Select(input =>
        {
            // Null or empty overrides return the same object, so no copy is made.
            if (input.Overrides is not { Count: > 0 })
            {
                return input;
            }

            // Writes go to this ordinal copy, so the loop below never modifies the dictionary it
            // is enumerating.
            var overrides = new Dictionary<string, string>(
                input.Overrides,
                StringComparer.Ordinal);
            foreach (var (key, raw) in input.Overrides)
            {
                // Speed keys other than travel_speed_z are capped at MaximumXySpeed. Acceleration
                // keys other than retract_acceleration are capped at the process travel value when
                // their name contains "travel", and at the print value otherwise. Every other key
                // gets infinity and is never clamped. Example: travel_acceleration "2000" with a
                // process travel of "600" becomes "600".
                var limit = key.EndsWith("_speed", StringComparison.Ordinal)
                    && key != "travel_speed_z"
                    ? MaximumXySpeed
                    : key.EndsWith("_acceleration", StringComparison.Ordinal)
                        && key != "retract_acceleration"
                        ? key.Contains("travel", StringComparison.Ordinal)
                            ? travel
                            : print
                        : double.PositiveInfinity;
                // Text that does not parse, such as "50%", and values at or below the limit keep
                // their original string.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    && double.IsFinite(value)
                    && value > limit)
                {
                    overrides[key] = limit.ToString("G", CultureInfo.InvariantCulture);
                }
            }
            // The record with-expression returns a new input that carries the copied overrides.
            return input with { Overrides = overrides };
        }).ToArray();
    }

    /// <summary>
    /// Without metadata, any printer other than the checked one gets null. The checked printer gets
    /// normal limits of 150 and 600, unless the process carries the reserved name.
    /// </summary>
    internal static OrcaProcessJobConstraints Read(JsonObject process, string printer)
    {
        if (!process.ContainsKey(MetadataKey))
        {
            if (printer == "NANJIN Plus V4 0.4 nozzle"
                && process["name"]?.ToString() == ProcessName)
            {
                throw new InvalidDataException("V4 250 工艺缺少机器计算约束。");
            }

            return printer == "NANJIN Plus V4 0.4 nozzle"
                ? new OrcaProcessJobConstraints(false, 150, 600, 600, 600, 600)
                : null!;
        }

        // Metadata is accepted only for the checked printer, when compatible_printers lists
        // exactly that printer, and when the object has exactly the six known keys with task_mode
        // set to normal or high_speed. Anything else throws.
        if (printer != "NANJIN Plus V4 0.4 nozzle"
            || process["compatible_printers"] is not JsonArray { Count: 1 } compatible
            || compatible[0]?.ToString() != printer
            || process[MetadataKey] is not JsonObject metadata
            || metadata.Count != 6
            || metadata.Any(pair => pair.Key is not "task_mode"
                and not "xy_max_speed_mm_s"
                and not "x_max_acceleration_mm_s2"
                and not "y_max_acceleration_mm_s2"
                and not "print_max_acceleration_mm_s2"
                and not "travel_max_acceleration_mm_s2")
            || metadata["task_mode"]?.ToString() is not "normal" and not "high_speed")
        {
            throw new InvalidDataException("工艺作业机器约束的机型、身份或字段无效。");
        }

        var highSpeed = metadata["task_mode"]!.ToString() == "high_speed";
        // Each value must be at or below the ceiling for its mode. For example,
        // x_max_acceleration_mm_s2 may reach 5000 in high_speed mode but only 600 in normal mode.
        // Y is capped at 600 in both modes.
        return new OrcaProcessJobConstraints(
            highSpeed,
            ReadNumber(metadata["xy_max_speed_mm_s"], highSpeed ? 250 : 150),
            ReadNumber(metadata["x_max_acceleration_mm_s2"], highSpeed ? 5000 : 600),
            ReadNumber(metadata["y_max_acceleration_mm_s2"], 600),
            ReadNumber(metadata["print_max_acceleration_mm_s2"], highSpeed ? 1200 : 600),
            ReadNumber(metadata["travel_max_acceleration_mm_s2"], highSpeed ? 1200 : 600));
    }

    /// <summary>
    /// Returns the instance maximum for a printer key. With an override, it returns the override
    /// clamped to that maximum. Keys outside PrinterKeys throw ArgumentException.
    /// </summary>
    public double ResolveValue(string nativeKey, string? explicitOverride = null)
    {
        if (!PrinterKeys.Contains(nativeKey, StringComparer.Ordinal))
        {
            throw new ArgumentException("不是工艺允许的机器参数。", nameof(nativeKey));
        }

        // The default arm serves both machine_max_speed_x and machine_max_speed_y.
        var maximum = nativeKey switch
        {
            "machine_max_acceleration_x" => MaximumXAcceleration,
            "machine_max_acceleration_y" => MaximumYAcceleration,
            "machine_max_acceleration_extruding" => MaximumPrintAcceleration,
            "machine_max_acceleration_travel" => MaximumTravelAcceleration,
            _ => MaximumXySpeed,
        };
        if (explicitOverride is null)
        {
            return maximum;
        }

        double value;
        try
        {
            // The override is JSON. An array contributes its first element, and an empty array
            // becomes null, which fails the check below and throws.
            var parsed = JsonNode.Parse(explicitOverride);
            if (parsed is JsonArray values)
            {
                parsed = values.Count > 0 ? values[0] : null;
            }

            if (parsed is not JsonValue
                || !double.TryParse(
                    parsed.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value)
                || !double.IsFinite(value)
                || value <= 0)
            {
                throw new InvalidDataException("机器作业覆盖必须包含有效的正数。");
            }

            // Example: "[\"300\"]" in high-speed mode parses to 300, and Math.Min with 250 returns
            // 250. Zero, negative and non-finite values throw before this point.
            value = Math.Min(value, maximum);
        }
        catch (JsonException error)
        {
            // Only JSON syntax errors are wrapped here. The InvalidDataException thrown inside the
            // try passes through unchanged.
            throw new InvalidDataException("机器作业覆盖不是有效 JSON。", error);
        }
        return value;
    }

    /// <summary>
    /// Rewrites the first element of each printer limit array and returns each key mapped to its
    /// updated array JSON. The explicit override values are never read: a matching key only makes
    /// the printer's current array the input, so its first element is kept when below the maximum.
    /// A key with no override is set to the maximum.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ApplyTo(
        JsonObject printer,
        IReadOnlyDictionary<string, string>? explicitOverrides)
    {
        // Generic limit output must be switched off ("0") on the printer. ApplyProcessAndStart
        // writes the limits into a start block instead.
        if (printer["emit_machine_limits_to_gcode"]?.ToString() != "0")
        {
            throw new InvalidDataException("V4任务通过专属模式块设置限值，不能启用通用机器限制输出。");
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in PrinterKeys)
        {
            if (printer[key] is not JsonArray values || values.Count <= 0)
            {
                // Only the extruding and travel arrays may be missing. They are created as a
                // one-element array holding the maximum, and every other missing or empty key
                // throws.
                if (key is not ("machine_max_acceleration_extruding"
                    or "machine_max_acceleration_travel"))
                {
                    throw new InvalidDataException("机器参数必须包含普通模式数组：" + key);
                }

                values = [ResolveValue(key).ToString("G", CultureInfo.InvariantCulture)];
                printer[key] = values;
            }

            var value = ResolveValue(
                key,
                explicitOverrides is not null && explicitOverrides.ContainsKey(key)
                    ? values.ToJsonString() : null);
            values[0] = value.ToString("G", CultureInfo.InvariantCulture);
            // Add throws on a duplicate key, but PrinterKeys holds six distinct names.
            result.Add(key, values.ToJsonString());
        }
        return result;
    }

    /// <summary>
    /// Clamps process accelerations to the printer's extruding and travel limits and process speeds
    /// to MaximumXySpeed. It then prepends a motion-limit G-code block to the printer's start code
    /// and returns the block.
    /// </summary>
    internal string ApplyProcessAndStart(
        JsonObject printer,
        JsonObject process)
    {
        // A missing key gives the fallback, and zero also means the fallback. A positive value is
        // capped at the fallback. Non-numeric or negative values throw.
        double Number(JsonObject source, string key, double fallback)
        {
            var node = source[key];
            if (node is null)
            {
                return fallback;
            }

            if (node is not JsonValue
                || !double.TryParse(
                    node.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                || !double.IsFinite(parsed)
                || parsed < 0)
            {
                throw new InvalidDataException("任务工艺参数无效：" + key);
            }

            // Example: default_acceleration "3000" with an extruding limit of "1200" returns 1200.
            // A value of "0" also returns 1200.
            return parsed > 0 ? Math.Min(parsed, fallback) : fallback;
        }

        var printAcceleration = Number(
            process,
            "default_acceleration",
            double.Parse(printer["machine_max_acceleration_extruding"]![0]!.ToString(), CultureInfo.InvariantCulture));
        var travelAcceleration = Number(
            process,
            "travel_acceleration",
            double.Parse(printer["machine_max_acceleration_travel"]![0]!.ToString(), CultureInfo.InvariantCulture));
        // Keys are copied with ToArray first, because Clamp assigns into process while the loop
        // runs.
        foreach (var key in process.Select(p => p.Key).ToArray())
        {
            if (key.EndsWith("_speed", StringComparison.Ordinal) && key != "travel_speed_z")
            {
                Clamp(process, key, MaximumXySpeed);
            }
            if (key.EndsWith("_acceleration", StringComparison.Ordinal) && key != "retract_acceleration")
            {
                Clamp(process, key, key.Contains("travel", StringComparison.Ordinal)
                    ? travelAcceleration : printAcceleration);
            }
        }
        // These overwrite whatever the loop wrote to the two keys with the values resolved by
        // Number above.
        process["default_acceleration"] = printAcceleration.ToString("G", CultureInfo.InvariantCulture);
        process["travel_acceleration"] = travelAcceleration.ToString("G", CultureInfo.InvariantCulture);
        // The loop has already capped max_print_speed, since it ends in _speed. Number now also
        // turns a missing key or zero into MaximumXySpeed.
        process["max_print_speed"] = Number(
            process,
            "max_print_speed",
            MaximumXySpeed).ToString("G", CultureInfo.InvariantCulture);
        printer["silent_mode"] = "0";
        printer["machine_max_acceleration_extruding"]![0] = printAcceleration.ToString("G", CultureInfo.InvariantCulture);
        printer["machine_max_acceleration_travel"]![0] = travelAcceleration.ToString("G", CultureInfo.InvariantCulture);
        // M400 waits for buffered moves before the limits change. M569 uses S0 in high-speed mode
        // and S1 otherwise. M201 and M203 take X and Y values from the printer arrays, and M204
        // takes the resolved print and travel accelerations.
        var block =
            "M400\n" +
            $"M569 S{(IsHighSpeed ? 0 : 1)} X Y\n" +
            $"M201 X{Value("machine_max_acceleration_x")} Y{Value("machine_max_acceleration_y")}\n" +
            $"M203 X{Value("machine_max_speed_x")} Y{Value("machine_max_speed_y")}\n" +
            $"M204 P{printAcceleration.ToString("G", CultureInfo.InvariantCulture)} T{travelAcceleration.ToString("G", CultureInfo.InvariantCulture)}";
        // Declared after its use in the block; C# allows this for local functions. It reads the
        // first array element, which ApplyTo has already rewritten.
        string Value(string key) => printer[key]![0]!.ToString();
        var retained = printer["machine_start_gcode"]?.ToString() ?? string.Empty;
        // Start and end code are scanned together. Any M569 with S, M201 or M203 with X or Y, or
        // M204 with P, S or T would override the block, so it throws.
        foreach (var line in (retained + "\n" + printer["machine_end_gcode"]?.ToString()).Split('\n'))
        {
            var command = PlusV4MotionGCode.Parse(line, true);
            if (command is not null
                && ((command.Code == "M569" && command.Words.ContainsKey('S'))
                    || (command.Code is "M201" or "M203" && command.Words.Keys.Any(k => k is 'X' or 'Y'))
                    || (command.Code == "M204" && command.Words.Keys.Any(k => k is 'P' or 'S' or 'T'))))
            {
                throw new InvalidDataException("自定义开始/结束代码与PlusV4任务模式冲突：" + command.Canonical);
            }
        }
        // The requirement comment and the block come before the retained start code, so the
        // block's settings take effect first.
        printer["machine_start_gcode"] =
            "; Requires PlusV4 firmware feature: file_m569_control; offline target not verified\n" +
            block + "\n" + retained;
        return block;
    }

    /// <summary>
    /// Lowers a value only when it parses as a finite number above the maximum. Text such as "50%"
    /// and missing keys stay unchanged.
    /// </summary>
    private static void Clamp(JsonObject process, string key, double maximum)
    {
        if (process[key] is JsonValue value
            && double.TryParse(
                value.ToString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)
            && double.IsFinite(parsed)
            && parsed > maximum)
        {
            process[key] = maximum.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The node must be a JSON number, so the string "600" throws. The value must be finite,
    /// positive and at most the given maximum.
    /// </summary>
    private static double ReadNumber(JsonNode? value, double maximum)
    {
        if (value is not JsonValue json
            || json.GetValueKind() != JsonValueKind.Number
            || !json.TryGetValue<double>(out var number)
            || !double.IsFinite(number)
            || number <= 0
            || number > maximum)
        {
            throw new InvalidDataException("工艺机器约束必须是批准范围内的有限正数。");
        }
        return number;
    }

    /// <summary>
    /// True when any speed key other than travel_speed_z holds a finite number above 150. A null
    /// dictionary gives false.
    /// </summary>
    internal static bool HasSpeedAboveNormalLimit(IReadOnlyDictionary<string, string>? values)
        => values is not null && values.Any(pair =>
            pair.Key.EndsWith("_speed", StringComparison.Ordinal)
            && pair.Key != "travel_speed_z"
            && double.TryParse(
                pair.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var speed)
            && double.IsFinite(speed)
            && speed > 150);
}

/// <summary>
/// Holds read-only default process settings, built once as frozen ordinal dictionaries.
/// </summary>
public static class OrcaProcessSettingDefaults
{
    public static IReadOnlyDictionary<string, string> All => Values;

    /// <summary>
    /// Profiles whose name does not contain either checked substring (compared case-insensitively)
    /// get the base table itself. Matching profiles get a new merged dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetForPrinter(string printerProfile)
    {
        if (!printerProfile.Contains("TINA3", StringComparison.OrdinalIgnoreCase)
            && !printerProfile.Contains("NANJIN Plus V4", StringComparison.OrdinalIgnoreCase))
        {
            return Values;
        }

        // The two tables share no keys, so ToDictionary succeeds. Adding a key to both tables
        // would make it throw.
        return Values
            .Concat(Tina3ProPrimeTowerValues)
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal);
    }

    private static readonly IReadOnlyDictionary<string, string> Values =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wall_generator"] = "classic",
            ["infill_anchor_max"] = "20",
            ["infill_anchor"] = "400%",
            ["internal_solid_infill_pattern"] = "monotonic",
            ["solid_infill_direction"] = "45",
            ["solid_infill_rotate_template"] = "",
            ["gap_fill_target"] = "topbottom",
            ["filter_out_gap_fill"] = "0",
            ["align_infill_direction_to_model"] = "0",
            ["extra_solid_infills"] = "",
            ["bridge_angle"] = "0",
            ["internal_bridge_angle"] = "0",
            ["minimum_sparse_infill_area"] = "15",
            ["detect_narrow_internal_solid_infill"] = "1",
            ["ensure_vertical_shell_thickness"] = "ensure_all",
            ["small_perimeter_speed"] = "50%",
            ["small_perimeter_threshold"] = "0",
            ["enable_overhang_speed"] = "1",
            ["bridge_speed"] = "20",
            ["internal_bridge_speed"] = "50",
            ["mmu_segmented_region_max_width"] = "0",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Three extra entries merged in only for the profiles matched in GetForPrinter.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Tina3ProPrimeTowerValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wipe_tower_x"] = "105",
            ["wipe_tower_y"] = "105",
            ["flush_multiplier"] = "0.3",
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
