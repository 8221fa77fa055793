/*
 * Checks a requested target temperature against a printer's capabilities before anything is sent.
 * Support is checked first, then an inclusive range from 0 to the target's maximum.
 */
namespace PriraFen.Core.Printers.Temperature;

public static class TemperatureCommandPolicy
{
    public static TemperatureCommandResult Validate(
        PrinterThermalCapabilities capabilities,
        TemperatureTargetKind target,
        int temperature)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        if (!capabilities.Supports(target))
        {
            return new TemperatureCommandResult(
                TemperatureCommandStatus.Unsupported, target, temperature);
        }

        // With the verified ceiling of 245 for Tool0, 0 and 245 are Confirmed, while -5 and 246
        // are OutOfRange.
        var maximum = capabilities.GetMaximum(target);
        if (temperature < 0 || temperature > maximum)
        {
            return new TemperatureCommandResult(
                TemperatureCommandStatus.OutOfRange, target, temperature);
        }

        // No device reading is involved here, so no observed value is reported.
        return new TemperatureCommandResult(
            TemperatureCommandStatus.Confirmed,
            target,
            temperature);
    }
}
