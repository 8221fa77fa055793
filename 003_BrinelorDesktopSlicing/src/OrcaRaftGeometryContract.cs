/*
 * Checks that a process using raft geometry or raft model parameters runs on an Orca engine that
 * advertises the matching feature, and supplies numeric ranges for those keys. Two tables hold
 * fallback values, and a parameter counts as set only when its value differs from its fallback.
 * Validate checks these tables only when the process has a non-zero raft_layers.
 */
using System.Globalization;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Orca 冷热（上下）双倍共用衬垫参数在 v2.3.1-dev 起可手动覆盖。
/// 旧版继续使用官方兼容固定档位。
/// </summary>
internal static class OrcaRaftGeometryContract
{
    /// <summary>
    /// Tags looked up in the runtime's feature list: Feature gates the Defaults keys and
    /// ModelFeature gates the ModelDefaults keys.
    /// </summary>
    internal const string Feature = "raft-geometry-v1";
    internal const string ModelFeature = "raft-model-v2";
    /// <summary>未覆盖时回退 2.3 行为，仅引擎依赖的 key 与 0 回退值。</summary>
    private static readonly IReadOnlyDictionary<string, double> ModelDefaults =
        new Dictionary<string, double>
        {
            ["raft_first_layer_height"] = 0,
            ["raft_first_layer_width"] = 0,
            ["raft_contact_layer_height"] = 0,
            ["raft_contact_flow_height"] = 0,
            ["raft_model_first_layer_height"] = 0,
            ["raft_model_first_layer_width"] = 0,
            ["raft_model_second_layer_overlap"] = 0,
            ["raft_first_layer_angle"] = -1,
            ["raft_first_layer_speed"] = 0,
            ["raft_base_speed"] = 0,
            ["raft_interface_speed"] = 0,
            ["raft_model_first_layer_speed"] = 0,
            ["raft_model_first_layer_infill_speed"] = 0,
            ["raft_model_first_layer_acceleration"] = 0,
        };

    /// <summary>
    /// Angle fallback -1 and all others 0; a present key equal to its fallback does not count as
    /// set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> Defaults =
        new Dictionary<string, double>
        {
            ["raft_base_layer_height"] = 0,
            ["raft_interface_layer_height"] = 0,
            ["raft_base_line_width"] = 0,
            ["raft_interface_line_width"] = 0,
            ["raft_first_layer_line_spacing"] = 0,
            ["raft_base_line_spacing"] = 0,
            ["raft_interface_line_spacing"] = 0,
            ["raft_angle"] = -1,
            ["raft_rectangular_flow"] = 0,
        };

    /// <summary>
    /// Returns null for keys in neither table; the patterns are tried in order.
    /// </summary>
    internal static (string Type, string? Min, string? Max)? NumericContract(string key)
    {
        if (!Defaults.ContainsKey(key) && !ModelDefaults.ContainsKey(key))
        {
            return null;
        }
        // raft_model_first_layer_infill_speed falls under the _speed rule with range 0 to 1000,
        // while raft_base_layer_height takes the default range 0 to 10.
        return key switch
        {
            "raft_rectangular_flow" => ("bool-int", null, null),
            "raft_angle" or "raft_first_layer_angle" => ("number", "-1", "360"),
            "raft_model_first_layer_acceleration" => ("number", "0", "20000"),
            _ when key.EndsWith("_speed", StringComparison.Ordinal) => ("number", "0", "1000"),
            _ => ("number", "0", "10"),
        };
    }

    public static void Validate(JsonElement process, SlicerRuntimeDescriptor runtime)
    {
        // A missing or zero raft_layers skips all checks; a non-numeric raft_layers throws.
        if (!process.TryGetProperty("raft_layers", out var raft) || ParseNumber(raft) == 0)
        {
            return;
        }
        var changed = false;
        foreach (var (key, fallback) in ModelDefaults)
        {
            // Any model key differing from its fallback throws at once unless Features contains
            // ModelFeature, and null Features count as lacking it. ParseNumber runs for every
            // present key, so non-numeric values throw even on a supporting engine.
            if (process.TryGetProperty(key, out var value) && ParseNumber(value) != fallback &&
                runtime.Features?.Contains(
                    ModelFeature,
                    StringComparer.Ordinal) != true)
            {
                throw new InvalidDataException(
                    "当前 Orca 引擎不支持新版共用衬垫及模型底部参数，请更新切片引擎。");
            }
        }
        foreach (var (key, fallback) in Defaults)
        {
            if (process.TryGetProperty(key, out var value))
            {
                // Geometry keys only accumulate a flag, so there is a single check after the loop.
                changed |= ParseNumber(value) != fallback;
            }
        }
        if (changed && runtime.Features?.Contains(Feature, StringComparer.Ordinal) != true)
        {
            throw new InvalidDataException("当前 Orca 引擎不支持此工艺的独立衬垫参数，请选择带衬垫几何扩展的引擎。");
        }
    }

    private static double ParseNumber(JsonElement value)
    {
        // JsonElement.ToString gives a number's raw text or a string's contents, so 0.2 and "0.2"
        // both parse; NaN, infinity or other text throws.
        if (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || !double.IsFinite(result))
        {
            throw new InvalidDataException("衬垫参数必须为有限数值。");
        }
        return result;
    }
}
