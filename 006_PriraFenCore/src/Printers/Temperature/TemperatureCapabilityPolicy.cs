/*
 * Builds thermal capabilities from a normalized model name, or from numbers saved in an older
 * profile. Every recognized model gets the same verified envelope of one nozzle, a 245 nozzle
 * ceiling and an 80 bed ceiling when a bed exists. Unrecognized names get an Unknown record whose
 * Supports is false for every target.
 */
namespace PriraFen.Core.Printers.Temperature;

public static class TemperatureCapabilityPolicy
{
    public const int VerifiedNozzleMaximum = 245;
    public const int VerifiedBedMaximum = 80;
    /// <summary>
    /// Used as the step by every record this class builds, including Unknown and legacy profiles.
    /// </summary>
    public const int DefaultStep = 5;

    public static PrinterThermalCapabilities Resolve(string? modelName)
    {
        // For example, "tina2-plus v3" normalizes to "TINA2PLUSV3".
        var normalized = Normalize(modelName);
        return normalized switch
        {
            // A 2026-03-10 online TINA2S V1.2 reports SINGLE_NOZZLE and
            // VERSION_TINA_T1_A_NKP. The configured Marlin limit accepts 245 °C
            // while M303 observes 300 °C, so the app envelope is deliberately
            // narrower than the controller safety limit.
            "TINA2S" or "TINA2SV12" => Verified(supportsBed: true),
            "TINA2PLUS" or "TINA2SPLUS" or "TINA2PLUSV3" => Verified(supportsBed: true),
            "TINA2C" => Verified(supportsBed: false),
            _ => Unknown()
        };
    }

    /// <summary>
    /// Negative inputs throw, but zero is accepted: a maxBedTarget of 0 turns off
    /// SupportsHeatedBed, and a nozzleCount of 0 leaves no tool supported.
    /// </summary>
    public static PrinterThermalCapabilities ResolveLegacyProfile(
        int nozzleCount,
        int maxNozzleTarget,
        int maxBedTarget)
    {
        if (nozzleCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nozzleCount));
        }
        if (maxNozzleTarget < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxNozzleTarget));
        }
        if (maxBedTarget < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBedTarget));
        }

        // Preserve a profile explicitly saved by an older build. It has no live
        // M303/capability confirmation and therefore remains a Legacy source.
        return new PrinterThermalCapabilities(
            IsKnownModel: true,
            NozzleCount: nozzleCount,
            SupportsHeatedBed: maxBedTarget > 0,
            MaxNozzleTarget: maxNozzleTarget,
            MaxBedTarget: maxBedTarget,
            TemperatureStep: DefaultStep,
            SupportsAdjustmentWhilePrinting: true,
            TemperatureCapabilitySource.LegacyProfile);
    }

    /// <summary>
    /// TINA2C passes false, so its bed ceiling is 0 and Supports(Bed) is false.
    /// </summary>
    private static PrinterThermalCapabilities Verified(bool supportsBed) =>
        new(
            IsKnownModel: true,
            NozzleCount: 1,
            SupportsHeatedBed: supportsBed,
            MaxNozzleTarget: VerifiedNozzleMaximum,
            MaxBedTarget: supportsBed ? VerifiedBedMaximum : 0,
            TemperatureStep: DefaultStep,
            SupportsAdjustmentWhilePrinting: true,
            TemperatureCapabilitySource.VerifiedFirmware);

    /// <summary>
    /// Zero nozzles and zero ceilings make TemperatureCommandPolicy report Unsupported for every
    /// target on an unknown model.
    /// </summary>
    private static PrinterThermalCapabilities Unknown() =>
        new(
            IsKnownModel: false,
            NozzleCount: 0,
            SupportsHeatedBed: false,
            MaxNozzleTarget: 0,
            MaxBedTarget: 0,
            TemperatureStep: DefaultStep,
            SupportsAdjustmentWhilePrinting: false,
            TemperatureCapabilitySource.Unknown);

    private static string Normalize(string? value)
    {
        // Null, empty and whitespace input all become the empty string and fall to Unknown.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }
}
