/*
 * Defines the one printer allowed to choose a bed type, the two plate ids it may use, and the
 * temperature keys left visible. Every other printer always resolves to the internal plate id.
 * IsHiddenSetting hides the bed-type keys and per-plate temperature keys. It keeps the generic
 * hot_plate keys, plus the textured keys when the selectable printer is given.
 */
using System.IO;

namespace Brinelor.Desktop.Slicing;

public static class OrcaFilamentBedTemperature
{
    public const string PlusV4Printer = "NANJIN Plus V4 0.4 nozzle";
    public const string PeiBedTypeId = "Textured PEI Plate";
    public const string InternalBedTypeId = "High Temp Plate";
    public const string OtherLayersKey = "hot_plate_temp";
    public const string InitialLayerKey = "hot_plate_temp_initial_layer";

    /// <summary>
    /// This is exact ordinal equality, so null or any other spelling returns false.
    /// </summary>
    public static bool SupportsSelection(string? printer) => printer == PlusV4Printer;

    public static string ResolveBedType(string printer, string? selected)
    {
        if (!SupportsSelection(printer)) return InternalBedTypeId;
        // A null or empty selection falls back to the internal id.
        if (string.IsNullOrEmpty(selected)) return InternalBedTypeId;
        if (selected == InternalBedTypeId || selected == PeiBedTypeId)
            return selected;

        // For the selectable printer, any id other than the two known ones throws.
        throw new InvalidDataException("Plus V4 仅支持 PC 或 PEI 打印平台。");
    }

    /// <summary>Orca-compatible bed controls hidden from the raw native inspector.</summary>
    public static bool IsHiddenSetting(string key, string? printer = null) =>
        key == "curr_bed_type"
        || key == "default_bed_type"
        || ((key.EndsWith("_plate_temp", StringComparison.Ordinal)
             || key.EndsWith("_plate_temp_initial_layer", StringComparison.Ordinal))
            && key != OtherLayersKey
            && key != InitialLayerKey
            && !(SupportsSelection(printer)
                 && key is "textured_plate_temp" or "textured_plate_temp_initial_layer"));
}
