/*
 * Picks the increment for a numeric engine setting. Integer and percentage values step by 1, a
 * fixed set of jerk, anchor, wipe and retraction keys step by tenths, and every other value steps
 * by its unit's leading part, defaulting to hundredths.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Value steps for engine number parameters, chosen by key and unit.</summary>
internal static class EngineNumericStepPolicy
{
    private static readonly HashSet<string> Tenths = new(StringComparer.Ordinal)
    {
        "default_jerk", "outer_wall_jerk", "inner_wall_jerk", "infill_jerk", "top_surface_jerk",
        "initial_layer_jerk", "travel_jerk", "initial_layer_travel_jerk",
        "machine_max_jerk_x", "machine_max_jerk_y", "machine_max_jerk_z", "machine_max_jerk_e",
        "infill_anchor", "infill_anchor_max", "max_travel_detour_distance", "small_perimeter_threshold",
        "wipe_distance", "filament_wipe_distance", "retraction_length",
        "filament_retraction_length", "retraction_minimum_travel", "filament_retraction_minimum_travel"
    };

    internal static double Resolve(string key, string valueType, string unit, bool percent)
    {
        // The percent checks run before the key lookup, so a listed key that arrives with unit "%"
        // still steps by 1.
        if (percent || valueType is "int" or "integer" or "percent" || unit == "%") return 1;
        if (Tenths.Contains(key)) return 0.1;
        // Splitting on " / %" keeps the text before it, so "mm/s / %" becomes "mm/s" and gives 1.
        // A unit such as "mm" matches no case and gives 0.01.
        return unit.Split(" / %", StringSplitOptions.None)[0] switch
        {
            "mm/s" or "mm/s²" or "mm/s^2" or "°C" or "ms" or "°" => 1,
            "mm³/s" or "mm^3/s" or "s" or "min" or "mm³" => 0.1,
            _ => 0.01
        };
    }
}
