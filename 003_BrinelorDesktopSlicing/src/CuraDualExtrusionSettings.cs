/*
 * Holds the dual-extrusion print settings as an immutable record with a preset for the X40, and
 * turns them into a map of Cura setting keys to string values. Compile checks the plate size
 * first, because the tower limits are derived from it and from the tower size. It then checks each
 * numeric setting against its bounds and emits the same nine keys that NativeKeys lists. The keys
 * are in ordinal order, numbers use the invariant culture with at most three decimals, and
 * booleans are lowercase, so equal settings always give the same output.
 */
using System.Globalization;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Print-time dual-extrusion settings.  By default WipeInactiveNozzle and
/// PrimeTowerBrimEnabled are enabled and the ooze shield is disabled.
/// </summary>
public sealed record CuraDualExtrusionSettings(
    bool PrimeTowerEnabled,
    double PrimeTowerSize,
    double PrimeTowerMinimumVolume,
    double PrimeTowerPositionX,
    double PrimeTowerPositionY,
    bool WipeInactiveNozzle,
    bool PrimeTowerBrimEnabled,
    bool OozeShieldEnabled,
    double SwitchRetractionAmount)
{
    /// <summary>Default dual-extrusion settings for the X40.</summary>
    public static CuraDualExtrusionSettings CreateX40Default() =>
        new(
            PrimeTowerEnabled: false,
            PrimeTowerSize: 15,
            PrimeTowerMinimumVolume: 10,
            PrimeTowerPositionX: 50,
            PrimeTowerPositionY: 250,
            WipeInactiveNozzle: true,
            PrimeTowerBrimEnabled: true,
            OozeShieldEnabled: false,
            SwitchRetractionAmount: 0);
}

/// <summary>Compiles settings into deterministic Cura per-setting override strings.</summary>
public sealed class CuraDualExtrusionSettingsCompiler
{
    /// <summary>
    /// Lists the nine keys that Compile writes; every key here appears in Compile's result, and
    /// Compile writes no other.
    /// </summary>
    public static IReadOnlySet<string> NativeKeys { get; } =
        new HashSet<string>([
            "prime_tower_enable",
            "prime_tower_size",
            "prime_tower_min_volume",
            "prime_tower_position_x",
            "prime_tower_position_y",
            "prime_tower_wipe_enabled",
            "prime_tower_brim_enable",
            "ooze_shield_enabled",
            "switch_extruder_retraction_amount"], StringComparer.Ordinal);

    /// <summary>
    /// Throws ArgumentNullException or ArgumentOutOfRangeException on the first failed check, so a
    /// caller gets either every value or none.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Compile(
        CuraDualExtrusionSettings settings,
        double buildWidth,
        double buildDepth)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ValidateFinite(buildWidth, nameof(buildWidth));
        ValidateFinite(buildDepth, nameof(buildDepth));
        // NaN and infinities were already rejected above, so this comparison only has to catch
        // zero and negative sizes.
        if (buildWidth <= 0 || buildDepth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(buildWidth), "构建平台尺寸必须大于 0。");
        }

        // The upper bound is the smaller of 42 and half the shorter plate side, e.g. a 60×80 plate
        // gives min(42, 30) = 30, so sizes 5–30 pass. A plate side under 10 makes the bound fall
        // below 5, and ValidateRange then rejects every size.
        ValidateRange(settings.PrimeTowerSize, 5, Math.Min(42, Math.Min(buildWidth, buildDepth) / 2), "Prime Tower 尺寸");
        ValidateRange(settings.PrimeTowerMinimumVolume, 0, 100, "Prime Tower 每层最小体积");
        // X may range from the tower size up to the full plate width; with size 15 and width 300,
        // X must lie in 15–300.
        ValidateRange(settings.PrimeTowerPositionX, settings.PrimeTowerSize, buildWidth, "Prime Tower X 位置");
        // Y may range from 0 up to depth minus tower size, so the X40 default Y of 250 with size
        // 15 needs a depth of at least 265.
        ValidateRange(settings.PrimeTowerPositionY, 0, buildDepth - settings.PrimeTowerSize, "Prime Tower Y 位置");
        ValidateRange(settings.SwitchRetractionAmount, 0, 100, "喷头切换回抽距离");

        // The ordinal SortedDictionary fixes the key order no matter in what order the entries are
        // added, which keeps the output deterministic.
        return new SortedDictionary<string, string?>(StringComparer.Ordinal)
        {
            ["ooze_shield_enabled"] = Format(settings.OozeShieldEnabled),
            ["prime_tower_brim_enable"] = Format(settings.PrimeTowerBrimEnabled),
            ["prime_tower_enable"] = Format(settings.PrimeTowerEnabled),
            ["prime_tower_min_volume"] = Format(settings.PrimeTowerMinimumVolume),
            ["prime_tower_position_x"] = Format(settings.PrimeTowerPositionX),
            ["prime_tower_position_y"] = Format(settings.PrimeTowerPositionY),
            ["prime_tower_size"] = Format(settings.PrimeTowerSize),
            ["prime_tower_wipe_enabled"] = Format(settings.WipeInactiveNozzle),
            ["switch_extruder_retraction_amount"] = Format(settings.SwitchRetractionAmount),
        };
    }

    private static void ValidateRange(double value, double minimum, double maximum, string label)
    {
        // The finiteness check must run first, because any comparison with NaN is false and NaN
        // would otherwise pass the range test.
        ValidateFinite(value, label);
        // An inverted range (maximum below minimum) fails whatever the value, so an impossible
        // limit is reported rather than silently accepted.
        if (maximum < minimum || value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value),
                $"{label}必须位于 {minimum:0.###}–{maximum:0.###}。当前值：{value:0.###}");
        }
    }

    private static void ValidateFinite(double value, string label)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), label + "必须是有限数值。");
        }
    }

    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros, e.g. 12.34567 gives "12.346" and
    /// 15 gives "15"; the invariant culture keeps '.' as the decimal point.
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Format(bool value) => value ? "true" : "false";
}
