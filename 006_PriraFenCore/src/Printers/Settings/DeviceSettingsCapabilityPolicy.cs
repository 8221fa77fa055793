/*
 * Maps a firmware family and device type, or a WPCP v2 manifest, to one capability for each of six
 * device settings. The family path normalizes the device type and matches it with the family; only
 * Tina2025Legacy with a listed type yields any supported setting, and everything else gets Empty.
 * The manifest path supports a setting only when the manifest lists both setting.get and
 * setting.set and the setting's key. Supported entries come from Local, and every unsupported
 * entry is the shared Unsupported instance.
 */
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Wpcp;

namespace PriraFen.Core.Printers.Settings;

public static class DeviceSettingsCapabilityPolicy
{
    /// <summary>
    /// Shared all-false capability with a null last argument, reused for every unsupported slot.
    /// </summary>
    private static readonly DeviceSettingCapability Unsupported = new(
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        null);

    public static DeviceSettingsCapabilities Resolve(
        FirmwareFamily family,
        string? deviceType)
    {
        // For example, "Tina 2S V1.2" normalizes to "TINA2SV12", which selects the quiet-printing
        // branch.
        var normalized = Normalize(deviceType);
        // Tina2025Legacy with an unlisted type falls through to the default arm, and the TINA2C
        // arm returns the same Empty result as the default.
        return family switch
        {
            FirmwareFamily.Tina2025Legacy when normalized is "TINA2S" or "TINA2SV12" =>
                CreateTina2025(supportsQuietPrinting: true),
            FirmwareFamily.Tina2025Legacy when normalized is "TINA2PLUS" or "TINA2SPLUS"
                or "TINA2PLUSV3" =>
                CreateTina2025(supportsQuietPrinting: false),

            // PLUS V1.4 has no public documented controls for these settings.
            // Markers noted in the field are intentionally not a public contract.
            FirmwareFamily.PlusV4 => Empty(),

            // TINA2C dedicated controls are documented, but baseline UART files,
            // official read commands and a print-safe write contract are not yet
            // evidenced in this repository. Do not infer support from TINA2S.
            FirmwareFamily.Tina2C when normalized == "TINA2C" => Empty(),

            _ => Empty()
        };
    }

    public static DeviceSettingsCapabilities ResolveWpcp(WpcpV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A null Commands list makes the comparison false, so the second Contains runs only when
        // Commands is non-null and already holds setting.get.
        var canReadWrite = manifest.Commands?.Contains("setting.get") == true
            && manifest.Commands.Contains("setting.set");

        // Captures canReadWrite and the manifest, so every key is judged against the same command
        // check.
        DeviceSettingCapability Setting(string key)
        {
            if (canReadWrite && manifest.SettingKeys?.Contains(key) == true)
            {
                return Local(persistent: true, writableWhilePrinting: false);
            }

            return Unsupported;
        }

        // Only work_light and quiet_printing are read from the manifest; the other four settings
        // are unsupported whatever the manifest lists.
        return new DeviceSettingsCapabilities(
            WorkLight: Setting("work_light"),
            QuietPrinting: Setting("quiet_printing"),
            RunoutDetection: Unsupported,
            PowerLossRecovery: Unsupported,
            DeviceSound: Unsupported,
            SmartTemperature: Unsupported);
    }

    /// <summary>
    /// Work light is non-persistent and writable while printing; quiet printing is persistent but
    /// locked while printing, and the TINA2PLUS group gets work light only.
    /// </summary>
    private static DeviceSettingsCapabilities CreateTina2025(bool supportsQuietPrinting) =>
        new(
            WorkLight: Local(persistent: false, writableWhilePrinting: true),
            QuietPrinting: supportsQuietPrinting
                ? Local(persistent: true, writableWhilePrinting: false)
                : Unsupported,
            RunoutDetection: Unsupported,
            PowerLossRecovery: Unsupported,
            DeviceSound: Unsupported,
            SmartTemperature: Unsupported);

    /// <summary>
    /// Sets the first three flags true and the fourth false; no caller here passes requiresEeprom
    /// or requiresBoardSensor, so both stay false.
    /// </summary>
    private static DeviceSettingCapability Local(
        bool persistent,
        bool writableWhilePrinting,
        bool requiresEeprom = false,
        bool requiresBoardSensor = false) =>
        new(
            true,
            true,
            true,
            false,
            persistent,
            writableWhilePrinting,
            requiresEeprom,
            requiresBoardSensor,
            null);

    private static DeviceSettingsCapabilities Empty() =>
        new(Unsupported, Unsupported, Unsupported, Unsupported, Unsupported, Unsupported);

    /// <summary>
    /// A null value yields an empty array and so an empty string, which matches no named type.
    /// </summary>
    private static string Normalize(string? value) =>
        new(
            value?.Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray() ?? []);
}
