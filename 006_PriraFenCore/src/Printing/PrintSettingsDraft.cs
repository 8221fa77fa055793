/*
 * Holds a snapshot of print settings plus static rules for editing it. These rules map a profile
 * preset to a speed keyword, restore or rebase advanced settings onto a baseline, gate the bed
 * temperature and duplicate-count controls, and snap numeric input to a range and step.
 */
namespace PriraFen.Core.Printing;

public sealed record PrintSettingsDraft(
    string MaterialType,
    PrintProfilePreset Profile,
    string SpeedType,
    string PrinterMode,
    string SupportType,
    string SupportStructureType,
    string AdhesionType,
    int NozzleTemperature,
    int BedTemperature,
    int InfillDensity,
    bool UseFuzzySkin);

public static class PrintSettingsDraftPolicy
{
    /// <summary>
    /// Custom shares the Standard keyword, and an undefined enum value throws.
    /// </summary>
    public static string GetSpeedType(PrintProfilePreset preset) => preset switch
    {
        PrintProfilePreset.Standard => "normal",
        PrintProfilePreset.Fast => "quick",
        PrintProfilePreset.Quality => "slow",
        PrintProfilePreset.Turbo => "very_quick",
        PrintProfilePreset.UltraQuality => "very_slow",
        PrintProfilePreset.Custom => "normal",
        _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null)
    };

    public static PrintSettingsDraft RestoreAdvanced(PrintSettingsDraft baseline) => baseline;

    /// <summary>
    /// Keeps every baseline field except bed temperature and printer mode, which come from the
    /// current draft.
    /// </summary>
    public static PrintSettingsDraft RebaseAdvancedForPrinter(
        PrintSettingsDraft baseline,
        PrintSettingsDraft current) => baseline with
        {
            BedTemperature = current.BedTemperature,
            PrinterMode = current.PrinterMode
        };

    public static bool ShouldShowBedTemperature(bool bedEnabled, int bedMaximum) =>
        bedEnabled && bedMaximum > 0;

    public static bool CanDecreaseDuplicateCount(bool printerReady, int duplicateCount) =>
        printerReady && duplicateCount > 1;

    /// <summary>
    /// A maximum below 1 is treated as 1, so a count of 1 then cannot increase.
    /// </summary>
    public static bool CanIncreaseDuplicateCount(
        bool printerReady,
        int duplicateCount,
        int maximumDuplicateCount) => printerReady &&
            duplicateCount < Math.Max(1, maximumDuplicateCount);

    public static double NormalizeNumericValue(
        double input,
        double minimum,
        double maximum,
        double increment)
    {
        // An inverted range collapses to the minimum, so Math.Clamp never gets a maximum below its
        // minimum.
        var upperBound = Math.Max(minimum, maximum);
        var clamped = Math.Clamp(input, minimum, upperBound);
        if (increment <= 0)
        {
            return clamped;
        }

        // Steps are counted from the minimum; e.g. input 7.3, range 0–10 and step 0.5 give 14.6,
        // which rounds to 15, so the result is 7.5.
        var steps = Math.Round(
            (clamped - minimum) / increment,
            MidpointRounding.AwayFromZero);
        // Clamping again pulls a step rounded past the top back in; e.g. input 10, maximum 10 and
        // step 4 round to 3 steps, giving 12, which clamps to 10.
        return Math.Clamp(minimum + steps * increment, minimum, upperBound);
    }
}
