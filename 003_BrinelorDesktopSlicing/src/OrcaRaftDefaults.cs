/*
 * Derives raft values for Orca from existing settings. ContactDistance turns a layer height into a
 * gap. Resolve combines that gap with the printer's bed type to produce raft_layers and
 * raft_contact_distance overrides, reading settings through a lookup callback. ApplyToObjects runs
 * Resolve again for each object that has its own layer height, so that each such object gets its
 * own gap.
 */
using System.Globalization;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 用旧引擎已有的 Filament、热床与支撑 Z 距离派生仅适用于 Orca 支撑底面间隙的共用衬垫默认值。
/// </summary>
public static class OrcaRaftDefaults
{
    /// <summary>
    /// Orca 支撑顶面间隙；层与材料无关，由层高确定。
    /// </summary>
    public static string ContactDistance(string layerHeight)
    {
        // The layer height must parse in invariant culture as a finite positive number; anything
        // else throws.
        if (!double.TryParse(layerHeight, NumberStyles.Float, CultureInfo.InvariantCulture, out var height) ||
            !double.IsFinite(height) || height <= 0)
        {
            throw new InvalidDataException("衬垫自适应间隙需要有效的正层高。");
        }
        // The gap is 0.26 plus any excess over 0.2, so 0.12 and 0.2 give "0.26" and 0.28 gives
        // "0.34", printed with up to five decimals and no trailing zeros.
        return (0.26 + Math.Max(0, height - 0.2)).ToString(
            "0.#####",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 按热床类型派生衬垫层数；接触间隙在显式无间隙时为 0，否则由层高推导。
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resolve(
        string? printer,
        string? bed,
        Func<string, string?> setting)
    {
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without a raft_layers setting nothing is derived and the result is empty.
        if (setting("raft_layers") is null)
        {
            return overrides;
        }
        if (OrcaFilamentBedTemperature.SupportsSelection(printer))
        {
            // A resolved Textured PEI Plate gets 0 raft layers and any other bed gets 4.
            overrides["raft_layers"] = OrcaFilamentBedTemperature.ResolveBedType(printer, bed) == "Textured PEI Plate"
                ? "0"
                : "4";
        }
        if (setting("raft_contact_distance") is not null)
        {
            // An explicit zero in either raft_contact_distance or support_top_z_distance forces
            // "0"; values that fail to parse count as non-zero.
            var hasExplicitNoSupportGap =
                double.TryParse(
                    setting("raft_contact_distance"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var contactDistance) && contactDistance == 0 ||
                double.TryParse(
                    setting("support_top_z_distance"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var supportTopGap) && supportTopGap == 0;
            // A missing layer height is passed as an empty string, which makes ContactDistance
            // throw.
            overrides["raft_contact_distance"] = hasExplicitNoSupportGap
                ? "0"
                : ContactDistance(setting("layer_height") ?? string.Empty);
        }
        return overrides;
    }

    /// <summary>
    /// 每个对象可有不同局部层高，因此间隙必须按该对象自己的有效层高解析；
    /// 显式间隙仍以对象或全局设置为最高优先级。
    /// </summary>
    public static IReadOnlyList<SliceObjectInput> ApplyToObjects(
        IReadOnlyList<SliceObjectInput> objects,
        IReadOnlyDictionary<string, string>? globalOverrides,
        Func<string, string?> compiledSetting)
    {
        // A global gap override covers every object, so the input list is returned unchanged.
        if (globalOverrides?.ContainsKey("raft_contact_distance") == true)
        {
            return objects;
        }
        return objects.Select(input =>
        {
            // Only objects with their own layer_height and no gap of their own are recomputed.
            if (input.Overrides is not { } overrides ||
                !overrides.TryGetValue("layer_height", out var height) ||
                overrides.ContainsKey("raft_contact_distance"))
            {
                return input;
            }
            // Lookup order is the object's layer height, then the object's overrides, then
            // compiled settings; printer and bed are null here.
            if (!Resolve(null, null, key => key switch
            {
                "layer_height" => height,
                _ => overrides.GetValueOrDefault(key) ?? compiledSetting(key)
            }).TryGetValue("raft_contact_distance", out var contactDistance))
            {
                return input;
            }
            // Produces a new record with a copied dictionary, leaving the caller's overrides
            // untouched.
            return input with
            {
                Overrides = new Dictionary<string, string>(
                    overrides,
                    StringComparer.Ordinal)
                {
                    ["raft_contact_distance"] = contactDistance
                }
            };
        }).ToArray();
    }
}
