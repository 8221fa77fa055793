/*
 * Filters one engine settings table for display and supplies the category mapping it relies on.
 * Apply first narrows the settings to the per-mesh scope when requested. It builds category
 * summaries and header counts from that scope, then narrows the visible rows by category, modified
 * state and search tokens. A setting counts as modified when its key is either overridden or
 * invalid. Classify assigns display category names from key fragments in priority order, and
 * ResolveStableId turns those names into ids of the form CategoryOrder ranks.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>Filter inputs derived from the engine table and the current configuration scope.</summary>
public sealed record EngineSettingFilterCriteria(
    string SearchText,
    string Category,
    bool ModifiedOnly,
    bool PerMeshOnly);

/// <summary>A source-category occurrence under the current non-category filters.</summary>
public sealed record EngineSettingCategorySummary(
    string Name,
    int Count,
    int ModifiedCount);

/// <summary>Filtered rows, category totals, and header counts for one engine/kind table.</summary>
public sealed record EngineSettingFilterResult(
    IReadOnlyList<EngineSettingDefinition> Settings,
    IReadOnlyList<EngineSettingCategorySummary> Categories,
    int ScopeCount,
    int ModifiedCount,
    int InvalidCount);

/// <summary>Pure presentation filtering for parameter name, path, metadata, scope state, and source category.</summary>
public static class EngineSettingFilter
{
    /// <summary>
    /// Sort order for category summaries; ids not in this list rank after every listed one and are
    /// then ordered ordinally by name.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "process.quality", "process.strength", "process.speed", "process.support", "process.material", "process.multi-material",
        "process.printer", "process.other",
        "printer.basic-information", "printer.machine-gcode", "printer.extruder", "printer.motion",
        "filament.basic", "filament.cooling", "filament.advanced", "filament.overrides", "printer.notes"
    ];

    public static EngineSettingFilterResult Apply(
        IReadOnlyList<EngineSettingDefinition> settings,
        IReadOnlySet<string> overriddenKeys,
        IReadOnlySet<string> invalidKeys,
        EngineSettingFilterCriteria criteria,
        Func<EngineSettingDefinition, string>? additionalSearchText = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(overriddenKeys);
        ArgumentNullException.ThrowIfNull(invalidKeys);
        ArgumentNullException.ThrowIfNull(criteria);
        // A null search is treated as empty, and trimming happens before the length check, so
        // surrounding whitespace does not count toward the 100-character limit.
        string search = (criteria.SearchText ?? string.Empty).Trim();
        if (search.Length > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(criteria), "参数搜索词不能超过 100 个字符。");
        }

        // Tokens are ANDed: "wall speed" gives two tokens, and each must match some field, not
        // necessarily the same one. An empty search yields no tokens, so the All test passes for
        // every row.
        string[] tokens = search.Split([' ', '\t', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        EngineSettingDefinition[] scopeSettings = settings
            .Where(setting => !criteria.PerMeshOnly || setting.SettablePerMesh)
            .ToArray();
        // Summaries come from the scope before the category, modified and search filters. This
        // keeps the category list and its counts stable while the user picks a category or types.
        // ModifiedCount counts a setting once even if it is both overridden and invalid.
        EngineSettingCategorySummary[] categories = scopeSettings
            .GroupBy(setting => setting.StableCategoryId, StringComparer.Ordinal)
            .Select(group => new EngineSettingCategorySummary(
                group.Key,
                group.Count(),
                group.Count(setting => overriddenKeys.Contains(setting.NativeKey) || invalidKeys.Contains(setting.NativeKey))))
            .OrderBy(summary => CategoryRank(summary.Name))
            .ThenBy(summary => summary.Name, StringComparer.Ordinal)
            .ToArray();

        // An empty or whitespace Category means no category filter; otherwise the selection must
        // equal StableCategoryId ordinally.
        EngineSettingDefinition[] visible = scopeSettings
            .Where(setting => string.IsNullOrWhiteSpace(criteria.Category) ||
                              string.Equals(setting.StableCategoryId, criteria.Category, StringComparison.Ordinal))
            .Where(setting => !criteria.ModifiedOnly || overriddenKeys.Contains(setting.NativeKey) || invalidKeys.Contains(setting.NativeKey))
            .Where(setting => tokens.All(token => Matches(setting, token) || (additionalSearchText?.Invoke(setting).Contains(token, StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToArray();

        // The header counts cover the whole scope, not only the visible rows, so they do not
        // change with category or search.
        return new EngineSettingFilterResult(
            visible,
            categories,
            scopeSettings.Length,
            scopeSettings.Count(setting => overriddenKeys.Contains(setting.NativeKey) || invalidKeys.Contains(setting.NativeKey)),
            scopeSettings.Count(setting => invalidKeys.Contains(setting.NativeKey)));
    }

    /// <summary>
    /// A case-insensitive substring test that succeeds when any of the seven displayed fields
    /// contains the token.
    /// </summary>
    private static bool Matches(EngineSettingDefinition setting, string token)
    {
        return setting.NativeKey.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Label.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Description.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Category.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Source.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Value.Contains(token, StringComparison.OrdinalIgnoreCase) ||
               setting.Unit.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    private static int CategoryRank(string category)
    {
        int index = Array.IndexOf(CategoryOrder, category);
        // Unlisted categories get rank CategoryOrder.Length, which places them after all known
        // ones.
        return index >= 0 ? index : CategoryOrder.Length;
    }
}

/// <summary>Classifies native settings into the fixed product navigation categories.</summary>
public static class EngineSettingCategoryClassifier
{
    /// <summary>Maps a displayed source category to its stable catalogue identity for persistence across localization changes.</summary>
    public static string ResolveStableId(string category) => category switch
    {
        "质量" => "process.quality",
        "强度" => "process.strength",
        "速度" => "process.speed",
        "支撑" or "支撑与附着" => "process.support",
        "多材料" => "process.multi-material",
        "材料" => "process.material",
        "打印机" => "process.printer",
        "其他" => "process.other",
        "基础信息" => "printer.basic-information",
        "打印机G-code" => "printer.machine-gcode",
        "挤出机" => "printer.extruder",
        "移动能力" => "printer.motion",
        "耗材丝" => "filament.basic",
        "冷却" => "filament.cooling",
        "高级" => "filament.advanced",
        "参数覆盖" => "filament.overrides",
        "注释" => "printer.notes",
        _ => $"category:{category}"
    };

    /// <summary>Classifies by stable key semantics; unknown keys remain in 其他.</summary>
    public static string Classify(string key)
    {
        // Null, empty or whitespace-only keys throw instead of falling through to 其他.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // The checks run in priority order and the first match wins. For example, "support_speed"
        // lands in 支撑与附着 rather than 速度, and "machine_extruder_count" lands in 多材料 because
        // "extruder" is tested before "machine".
        if (ContainsAny(key, "support", "raft", "brim", "skirt", "adhesion"))
        {
            return "支撑与附着";
        }

        if (ContainsAny(key, "speed", "acceleration", "jerk"))
        {
            return "速度";
        }

        if (ContainsAny(key, "multi", "dual", "extruder", "toolchange", "wipe_tower"))
        {
            return "多材料";
        }

        if (ContainsAny(key, "material", "filament", "temperature", "flow"))
        {
            return "材料";
        }

        if (ContainsAny(key, "machine", "printer", "gcode"))
        {
            return "打印机";
        }

        // This runs before the quality check, so "wall_line_width" becomes 强度 even though it also
        // contains "width".
        if (ContainsAny(key, "wall", "perimeter", "infill", "top", "bottom", "shell"))
        {
            return "强度";
        }

        if (ContainsAny(key, "layer", "width", "quality", "resolution", "seam", "ironing"))
        {
            return "质量";
        }

        return "其他";
    }

    /// <summary>
    /// Fragments match as case-insensitive substrings anywhere in the key, so "top" also matches
    /// keys such as "stop".
    /// </summary>
    private static bool ContainsAny(string key, params string[] fragments) =>
        fragments.Any(fragment => key.Contains(fragment, StringComparison.OrdinalIgnoreCase));
}
