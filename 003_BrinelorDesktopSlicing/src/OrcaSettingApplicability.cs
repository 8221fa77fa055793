/*
 * Decides whether a slicer setting, given by its native key, applies under the current effective
 * values, and supplies a reason text to show when it is greyed out. Evaluate runs a fixed sequence
 * of rules keyed on name prefixes, substrings or exact names, and returns at the first rule that
 * disables the key, so earlier rules take precedence. Every value lookup goes through GetValue,
 * which reduces quoted text or a JSON array to one string. Some rules check HasKey first, so an
 * absent switch leaves children applicable, while others treat an absent parent as off.
 */
using System.Globalization;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// DisabledReason is the user-facing text and is empty for the applicable result.
/// </summary>
public sealed record OrcaSettingApplicability(bool IsApplicable, string DisabledReason)
{
    /// <summary>
    /// Shared result returned when no rule disables the key.
    /// </summary>
    public static OrcaSettingApplicability Applicable { get; } = new(true, string.Empty);
}

/// <summary>
/// 根据当前配置值决定哪些子参数应置灰。
/// </summary>
public static class OrcaSettingApplicabilityEvaluator
{
    /// <summary>
    /// Root switches are excluded from their own child tests, so a switch is not treated as its own
    /// child.
    /// </summary>
    private static readonly HashSet<string> PrimeTowerRootKeys = new(StringComparer.Ordinal)
    {
        "enable_prime_tower"
    };

    private static readonly HashSet<string> SupportRootKeys = new(StringComparer.Ordinal)
    {
        "enable_support"
    };

    private static readonly HashSet<string> RetractionRootKeys = new(StringComparer.Ordinal)
    {
        "enable_retraction"
    };

    public static OrcaSettingApplicability Evaluate(
        string nativeKey,
        IReadOnlyDictionary<string, string> effectiveValues)
    {
        // Both checks throw before any rule runs, and a whitespace-only key is rejected too.
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeKey);
        ArgumentNullException.ThrowIfNull(effectiveValues);

        // This runs before the single-extruder rule, so the two purge keys report the prime tower
        // reason while the tower is off; a missing enable_prime_tower counts as off.
        if (IsPrimeTowerChild(nativeKey) && !IsEnabled(effectiveValues, "enable_prime_tower"))
            return Disabled("启用擦料塔后此参数才生效");

        if (IsSupportChild(nativeKey) && !IsEnabled(effectiveValues, "enable_support"))
            return Disabled("启用支撑后此参数才生效");

        // tree_support_ keys are also support children, so this only matters once support is on; a
        // support_type of "tree(auto)" passes, while "normal(auto)" or a missing value disables
        // them.
        if (nativeKey.StartsWith("tree_support_", StringComparison.Ordinal)
            && !GetValue(effectiveValues, "support_type").StartsWith("tree", StringComparison.OrdinalIgnoreCase))
        {
            return Disabled("支撑类型选择树状支撑后此参数才生效");
        }

        // The ironing_type selector stays editable, and a missing ironing_type compares as empty
        // and matches no candidate, so the children stay applicable.
        if (nativeKey.StartsWith("ironing_", StringComparison.Ordinal)
            && nativeKey != "ironing_type"
            && IsOneOf(effectiveValues, "ironing_type", "no ironing", "no_ironing", "none"))
        {
            return Disabled("启用熨平后此参数才生效");
        }

        // The first-layer fuzzy skin key is exempt along with the selector itself.
        if (nativeKey.StartsWith("fuzzy_skin_", StringComparison.Ordinal)
            && nativeKey is not "fuzzy_skin" and not "fuzzy_skin_first_layer"
            && IsOneOf(effectiveValues, "fuzzy_skin", "disabled_fuzzy", "none", "off"))
        {
            return Disabled("启用绒毛表面后此参数才生效");
        }

        // Brim children are greyed out when the type is a "no brim" value, or when brim_width is
        // present but not positive; brim_width itself only by the type, so it can be raised again.
        if (nativeKey.StartsWith("brim_", StringComparison.Ordinal)
            && nativeKey != "brim_type"
            && (nativeKey == "brim_width"
                ? IsOneOf(effectiveValues, "brim_type", "no_brim", "none")
                : !IsBrimEnabled(effectiveValues)))
        {
            return Disabled("启用边缘后此参数才生效");
        }

        // A raft_layers value of "0", empty or non-numeric disables the other raft_ keys, while
        // "3" enables them.
        if (nativeKey.StartsWith("raft_", StringComparison.Ordinal)
            && nativeKey != "raft_layers"
            && !IsPositive(effectiveValues, "raft_layers"))
        {
            return Disabled("筏层数量大于 0 后此参数才生效");
        }

        if (nativeKey.StartsWith("skirt_", StringComparison.Ordinal)
            && nativeKey != "skirt_loops"
            && !IsPositive(effectiveValues, "skirt_loops"))
        {
            return Disabled("裙边圈数大于 0 后此参数才生效");
        }

        // The HasKey guard keeps overhang keys applicable when enable_overhang_speed is absent,
        // where an empty value would otherwise read as off.
        if (nativeKey.Contains("overhang", StringComparison.Ordinal)
            && nativeKey != "enable_overhang_speed"
            && HasKey(effectiveValues, "enable_overhang_speed")
            && !IsEnabled(effectiveValues, "enable_overhang_speed"))
        {
            return Disabled("启用悬垂速度后此参数才生效");
        }

        // There is no HasKey guard here, so a missing reduce_crossing_wall reads as off and
        // disables the detour distance.
        if (nativeKey == "max_travel_detour_distance"
            && !IsEnabled(effectiveValues, "reduce_crossing_wall"))
        {
            return Disabled("启用减少跨越外墙后此参数才生效");
        }

        if (nativeKey.Contains("pressure_advance", StringComparison.Ordinal)
            && nativeKey != "enable_pressure_advance"
            && HasKey(effectiveValues, "enable_pressure_advance")
            && !IsEnabled(effectiveValues, "enable_pressure_advance"))
        {
            return Disabled("启用压力提前后此参数才生效");
        }

        // Retraction children include wipe_ keys but not wipe_tower_ ones, which belong to the
        // prime tower rule.
        if (IsRetractionChild(nativeKey)
            && HasKey(effectiveValues, "enable_retraction")
            && !IsEnabled(effectiveValues, "enable_retraction"))
        {
            return Disabled("启用回抽后此参数才生效");
        }

        // Every key beginning with "z_hop", except the z_hop_types selector, is greyed out when the
        // type reads as none or "0".
        if (nativeKey.StartsWith("z_hop", StringComparison.Ordinal)
            && nativeKey != "z_hop_types"
            && IsOneOf(effectiveValues, "z_hop_types", "None", "none", "0"))
            return Disabled("选择 Z 抬升方式后此参数才生效");

        // These keys reach this rule only when the earlier prime tower rule did not fire, that is,
        // while the tower is enabled.
        if ((nativeKey == "purge_in_prime_tower" || nativeKey == "filament_minimal_purge_on_wipe_tower")
            && HasKey(effectiveValues, "single_extruder_multi_material")
            && !IsEnabled(effectiveValues, "single_extruder_multi_material"))
            return Disabled("启用单喷头多材料后此参数才生效");

        return OrcaSettingApplicability.Applicable;
    }

    private static bool IsPrimeTowerChild(string key)
        => !PrimeTowerRootKeys.Contains(key) &&
           (key.StartsWith("prime_tower_", StringComparison.Ordinal) ||
            key.StartsWith("wipe_tower_", StringComparison.Ordinal) ||
            key is "flush_multiplier" or "flush_volumes_matrix" or "flush_volumes_vector" or
                "purge_in_prime_tower" or "filament_minimal_purge_on_wipe_tower");

    private static bool IsSupportChild(string key)
        => !SupportRootKeys.Contains(key) &&
           (key.StartsWith("support_", StringComparison.Ordinal) ||
            key.StartsWith("tree_support_", StringComparison.Ordinal));

    /// <summary>
    /// enable_retraction contains "retract", so the root set is what keeps the switch itself
    /// applicable.
    /// </summary>
    private static bool IsRetractionChild(string key)
        => !RetractionRootKeys.Contains(key) &&
           (key.Contains("retract", StringComparison.Ordinal) ||
            (key.StartsWith("wipe_", StringComparison.Ordinal) &&
             !key.StartsWith("wipe_tower_", StringComparison.Ordinal)));

    /// <summary>
    /// A missing brim_width counts as enabled, and "0" disables; a brim_type of "no_brim" disables
    /// regardless of width.
    /// </summary>
    private static bool IsBrimEnabled(IReadOnlyDictionary<string, string> values)
        => !IsOneOf(values, "brim_type", "no_brim", "none") &&
           (!HasKey(values, "brim_width") || IsPositive(values, "brim_width"));

    private static OrcaSettingApplicability Disabled(string reason)
        => new(false, reason);

    private static bool HasKey(IReadOnlyDictionary<string, string> values, string key)
        => values.ContainsKey(key);

    /// <summary>
    /// The match is exact and case-sensitive beyond the listed spellings, so "Yes" or "ON" read as
    /// off, as does a missing key.
    /// </summary>
    private static bool IsEnabled(IReadOnlyDictionary<string, string> values, string key)
    {
        var value = GetValue(values, key);
        return value is "1" or "true" or "True" or "TRUE" or "yes" or "on";
    }

    /// <summary>
    /// A trailing percent sign is dropped, so "15%" parses as 15; parsing uses the invariant
    /// culture, so the decimal separator must be a point.
    /// </summary>
    private static bool IsPositive(IReadOnlyDictionary<string, string> values, string key)
    {
        var text = GetValue(values, key).TrimEnd('%');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
               number > 0;
    }

    /// <summary>
    /// The comparison is case-insensitive and runs on the normalised value, so "NONE" matches
    /// "none".
    /// </summary>
    private static bool IsOneOf(
        IReadOnlyDictionary<string, string> values,
        string key,
        params string[] candidates)
    {
        var value = GetValue(values, key);
        return candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing key yields empty, and plain text is trimmed and stripped of quotes. For bracketed
    /// text the first JSON element is returned, e.g. ["1","0"] gives "1" and [0.4,0.6] gives "0.4",
    /// while an empty array or invalid JSON returns the bracketed text unchanged.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var raw))
            return string.Empty;

        var value = raw.Trim();
        if (!value.StartsWith('[') || !value.EndsWith(']'))
            return value.Trim('"');

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(value);
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array &&
                document.RootElement.GetArrayLength() > 0)
            {
                var first = document.RootElement[0];
                return first.ValueKind == System.Text.Json.JsonValueKind.String
                    ? first.GetString() ?? string.Empty
                    : first.GetRawText();
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return value;
    }
}
