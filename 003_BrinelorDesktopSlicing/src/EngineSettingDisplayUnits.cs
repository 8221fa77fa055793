namespace Brinelor.Desktop.Slicing;

/// <summary>Completes engine table units from key semantics only when those semantics are recognized.</summary>
public static class EngineSettingDisplayUnits
{
    /// <summary>Preserves engine-declared units and recognizes documented scalar units for known Cura span, position, timing, and motion keys.</summary>
    public static string CompleteCura(string key, string declaredUnit)
    {
        // A whitespace-only declared unit counts as missing, so it can be replaced by a
        // key-derived unit.
        if (!string.IsNullOrWhiteSpace(declaredUnit))
        {
            return declaredUnit;
        }

        // Keys are matched exactly and case-sensitively. An unlisted key keeps its declared unit,
        // or gets an empty string when that unit is null, so callers never receive null.
        return key switch
        {
            "gantry_height" or "machine_depth" or "machine_height" or "machine_width" or
            "machine_filament_park_distance" or "machine_heat_zone_length" or "machine_nozzle_head_distance" or
            "machine_nozzle_tip_outer_diameter" or "material_end_of_filament_purge_length" or
            "material_flush_purge_length" or "mesh_position_x" or "mesh_position_y" or "mesh_position_z" => "mm",
            "machine_extruder_end_code_duration" or "machine_extruder_start_code_duration" => "s",
            "machine_steps_per_mm_e" or "machine_steps_per_mm_x" or "machine_steps_per_mm_y" or "machine_steps_per_mm_z" => "steps/mm",
            "infill_angles" or "roofing_angles" or "support_interface_angles" or "skin_angles" or
            "support_bottom_angles" or "support_infill_angles" or "support_roof_angles" => "°",
            _ => declaredUnit ?? string.Empty
        };
    }

    /// <summary>Preserves engine-declared units. Recognizes HRC hardness and mm³ volume for key semantics the engine omitted.</summary>
    public static string CompleteOrca(string key, string declaredUnit)
    {
        // Same rule as CompleteCura: any non-blank engine unit wins over the key-derived one.
        if (!string.IsNullOrWhiteSpace(declaredUnit))
        {
            return declaredUnit;
        }

        // Only these two exact keys get a unit. Every other key falls back to the declared unit or
        // to an empty string.
        return key switch
        {
            "required_nozzle_HRC" => "HRC",
            "wiping_volumes_extruders" => "mm³",
            _ => declaredUnit ?? string.Empty
        };
    }
}
