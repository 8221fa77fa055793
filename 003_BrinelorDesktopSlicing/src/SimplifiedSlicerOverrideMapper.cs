/*
 * Translates the simplified print options (infill percentage, support, brim) into setting
 * overrides keyed by the names each slicer engine expects, and tells which keys those options own.
 * Cura takes "true"/"false" and plain numbers, while Orca takes "1"/"0" and a percent suffix; any
 * other engine value throws.
 */
using System.Globalization;

namespace Brinelor.Desktop.Slicing;

public static class SimplifiedSlicerOverrideMapper
{
    /// <summary>
    /// Gives a preset support set. Its Orca keys support_type and support_on_build_plate_only are
    /// not counted by IsSimplifiedKey.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CreateRecommendedSupport(
        SlicerEngineKind engine)
    {
        return engine switch
        {
            SlicerEngineKind.Cura => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["support_enable"] = "true"
            },
            SlicerEngineKind.Orca => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["enable_support"] = "1",
                ["support_type"] = "tree(auto)",
                ["support_on_build_plate_only"] = "0"
            },
            _ => throw new ArgumentOutOfRangeException(nameof(engine), engine, "不支持的切片引擎。")
        };
    }

    public static IReadOnlyDictionary<string, string> Create(
        SlicerEngineKind engine,
        double infillPercent,
        bool supportEnabled,
        bool brimEnabled)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(infillPercent, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(infillPercent, 100);
        // Invariant formatting keeps a dot as the decimal separator whatever the user's locale, so
        // 15.5 yields "15.5" for Cura and "15.5%" for Orca.
        var number = infillPercent.ToString(CultureInfo.InvariantCulture);
        // The bounds 0 and 100 are both accepted. Orca's brim is switched by two keys: width 5
        // plus auto_brim when on, and width 0 plus no_brim when off.
        return engine switch
        {
            SlicerEngineKind.Cura => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["infill_sparse_density"] = number,
                ["support_enable"] = supportEnabled ? "true" : "false",
                ["adhesion_type"] = brimEnabled ? "brim" : "none"
            },
            SlicerEngineKind.Orca => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sparse_infill_density"] = number + "%",
                ["enable_support"] = supportEnabled ? "1" : "0",
                ["brim_width"] = brimEnabled ? "5" : "0",
                ["brim_type"] = brimEnabled ? "auto_brim" : "no_brim"
            },
            _ => throw new ArgumentOutOfRangeException(nameof(engine), engine, "不支持的切片引擎。")
        };
    }

    /// <summary>
    /// Uses ordinal equality over exactly the keys Create writes for each engine, so editing one
    /// list without the other makes the two disagree.
    /// </summary>
    public static bool IsSimplifiedKey(SlicerEngineKind engine, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return engine switch
        {
            SlicerEngineKind.Cura => key == "infill_sparse_density" ||
                key == "support_enable" || key == "adhesion_type",
            SlicerEngineKind.Orca => key == "sparse_infill_density" ||
                key == "enable_support" || key == "brim_width" || key == "brim_type",
            _ => throw new ArgumentOutOfRangeException(nameof(engine), engine, "不支持的切片引擎。")
        };
    }
}
