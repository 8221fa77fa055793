/*
 * Turns percentage-valued slicer settings into absolute numbers. ReferenceKey names the setting a
 * percentage is relative to, and ResolveReference resolves that reference through Resolve. Resolve
 * follows percentage chains recursively and carries a visited set to stop cycles. When a line
 * width is left unset, Resolve falls back to line_width and then to nozzle_diameter times 1.125.
 * Scalar accepts a plain number or a JSON array whose elements are all equal.
 */
using System.Globalization;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 按参考键将百分比参数换算为数值。
/// </summary>
public static class OrcaUnitConversion
{
    /// <summary>返回参数换算所用的参考键。</summary>
    public static string? ReferenceKey(string key)
        => key switch
        {
            "inner_wall_line_width" or "outer_wall_line_width" or "line_width" or
                "bridge_line_width" or
                "initial_layer_line_width" or "sparse_infill_line_width" or
                "skin_infill_line_width" or "top_surface_line_width" or
                "internal_solid_infill_line_width" or "support_line_width" or
                "skeleton_infill_line_width" or "spiral_mode_max_xy_smoothing" or
                "seam_gap" or "infill_combination_max_layer_height" => "nozzle_diameter",
            "small_perimeter_speed" or "overhang_1_4_speed" or
                "overhang_2_4_speed" or "overhang_3_4_speed" or
                "overhang_4_4_speed" => "outer_wall_speed",
            "internal_bridge_speed" => "bridge_speed",
            "bridge_acceleration" => "outer_wall_acceleration",
            "sparse_infill_acceleration" or "internal_solid_infill_acceleration" => "default_acceleration",
            "initial_layer_travel_acceleration" => "travel_acceleration",
            "initial_layer_travel_jerk" => "travel_jerk",
            "initial_layer_travel_speed" or "wipe_speed" => "travel_speed",
            "min_width_top_surface" => "inner_wall_line_width",
            "overhang_reverse_threshold" => "line_width",
            "infill_anchor" or "infill_anchor_max" => "sparse_infill_line_width",
            "seam_slope_start_height" => "layer_height",
            _ => null
        };

    /// <summary>将参数的参考键解析为数值。</summary>
    public static decimal? ResolveReference(
        string key,
        IReadOnlyDictionary<string, string> values)
    {
        // An OverflowException from decimal multiplication anywhere in the chain is turned into
        // null.
        try
        {
            var reference = ReferenceKey(key);
            return reference is null
                ? null
                : Resolve(reference, values, new HashSet<string>());
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static decimal? Resolve(
        string key,
        IReadOnlyDictionary<string, string> values,
        HashSet<string> visited)
    {
        // The visited set is never cleared, so a key already seen in this resolution, or a missing
        // key, yields null.
        if (!visited.Add(key) ||
            !values.TryGetValue(key, out var raw))
            return null;

        var isPercent = raw.TrimEnd().EndsWith('%');
        var scalar = Scalar(raw.Trim().TrimEnd('%'));
        // A negative or unparseable value yields null.
        if (scalar is null or < 0)
            return null;

        // Example: sparse_infill_line_width "110%" refers to nozzle_diameter "0.4", giving 0.4 ×
        // 110 / 100 = 0.44; a zero, missing or unresolvable base yields null.
        if (isPercent)
        {
            var reference = ReferenceKey(key);
            var base_value = reference is null
                ? null
                : Resolve(reference, values, visited);
            return base_value is > 0
                ? base_value.Value * scalar.Value / 100m
                : null;
        }

        // A zero plain value has a fallback only for the three line-width keys below, and every
        // other key yields null.
        if (scalar > 0)
            return scalar;

        if (key is "inner_wall_line_width" or "sparse_infill_line_width" or "line_width")
        {
            // 未设置的线宽先回退到总线宽。
            if (key != "line_width" && values.TryGetValue("line_width", out var auto) &&
                Scalar(auto.TrimEnd('%')) is > 0)
            {
                return Resolve("line_width", values, visited);
            }

            // With a 0.4 nozzle this gives 0.45, and a missing diameter stays null through the
            // lifted multiplication.
            var diameter = Resolve("nozzle_diameter", values, visited);
            return diameter * 1.125m;
        }
        return null;
    }

    /// <summary>
    /// The text is tried as a plain number first, then as a JSON array where every element must
    /// parse to the same number. For example, "[0.4,0.4]" gives 0.4, while "[0.4,0.6]", "[]" or
    /// non-array JSON give null.
    /// </summary>
    private static decimal? Scalar(string text)
    {
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number;

        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array ||
                document.RootElement.GetArrayLength() == 0)
                return null;

            decimal? first = null;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (!decimal.TryParse(
                        item.ToString(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out number))
                    return null;
                if (first.HasValue && first.Value != number)
                    return null;
                first = number;
            }
            return first;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
