// ReSharper disable once CheckNamespace
namespace PriraFen.Core.Printers.Firmware;

/// <summary>Resolves firmware inventory into the vendor's update-protocol family.</summary>
public static class FirmwareFamilyResolver
{
    /// <summary>Resolves the firmware family from authenticated printer inventory.</summary>
    /// <param name="inventory">Authenticated firmware inventory.</param>
    /// <returns>The resolved firmware family.</returns>
    public static FirmwareFamily Resolve(FirmwareInventory inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        // Normalize keeps only letters and digits and upper-cases them, so a reported "Plus_v4"
        // becomes "PLUSV4" and matches here.
        var reportedFamily = Normalize(inventory.ReportedFamily);
        // A reported family that matches none of these names falls through to the hardware rules
        // instead of returning Unknown.
        if (!string.IsNullOrEmpty(reportedFamily))
        {
            if (reportedFamily is "PLUSV4" or "TINAPLUSV4")
                return FirmwareFamily.PlusV4;
            if (reportedFamily == "TINA2C")
                return FirmwareFamily.Tina2C;
            if (reportedFamily is "TINA2025"
                or "TINA2025LEGACY"
                or "TINA2S"
                or "LEGACY")
            {
                return FirmwareFamily.Tina2025Legacy;
            }
        }

        // Null values normalize to an empty string, so the Contains checks below simply fail
        // instead of throwing.
        var device = Normalize(inventory.Device);
        var motor = Normalize(inventory.MotorHardware);
        var wifi = Normalize(inventory.WifiHardware);

        // Device-name checks run before the hardware markers, so a TINA2S device with a V4 motor
        // still resolves to Tina2025Legacy.
        if (device.Contains("TINA2C", StringComparison.Ordinal))
            return FirmwareFamily.Tina2C;

        if (device.Contains("TINA2S", StringComparison.Ordinal))
            return FirmwareFamily.Tina2025Legacy;

        if (motor.Contains("V4", StringComparison.Ordinal)
            || wifi.Contains("V4", StringComparison.Ordinal))
        {
            return FirmwareFamily.PlusV4;
        }

        // This is reached only when neither the motor nor the Wi-Fi hardware contains V4.
        if (motor.Contains("V2", StringComparison.Ordinal))
            return FirmwareFamily.Tina2C;

        // For example, device "TINA2Plus" with motor "25WDV1" normalizes to "TINA2PLUS" and
        // "25WDV1" and resolves to Tina2025Legacy.
        if (device.Contains("TINA2PLUS", StringComparison.Ordinal)
            && motor.Contains("V1", StringComparison.Ordinal))
        {
            return FirmwareFamily.Tina2025Legacy;
        }

        return FirmwareFamily.Unknown;
    }

    private static string Normalize(string? value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
}
