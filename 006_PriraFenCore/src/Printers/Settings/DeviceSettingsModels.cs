/*
 * Immutable records describe six device settings in three ways: what the device can do with each
 * setting, what was last observed, and whether a setting is shown and enabled. The capability
 * flags cover support, reading, writing and persistence, and can add prerequisites. The state
 * holds a nullable value for each setting, two readiness flags and a timestamp. The capabilities
 * and state records each look up a setting by DeviceSettingKind with the same switch.
 */
namespace PriraFen.Core.Printers.Settings;

/// <summary>
/// The trailing prerequisite parameters are optional: the two flags default to false and the
/// firmware version defaults to null.
/// </summary>
public sealed record DeviceSettingCapability(
    bool Supported,
    bool Readable,
    bool WritableLocally,
    bool WritableRemotely,
    bool Persistent,
    bool WritableWhilePrinting,
    bool RequiresEepromReady = false,
    bool RequiresBoardTemperatureSensor = false,
    string? MinimumFirmwareVersion = null);

public sealed record DeviceSettingsCapabilities(
    DeviceSettingCapability WorkLight,
    DeviceSettingCapability QuietPrinting,
    DeviceSettingCapability RunoutDetection,
    DeviceSettingCapability PowerLossRecovery,
    DeviceSettingCapability DeviceSound,
    DeviceSettingCapability SmartTemperature)
{
    /// <summary>
    /// True if at least one of the six settings reports Supported, and false only when none of them
    /// do.
    /// </summary>
    public bool HasAnySupportedSetting =>
        WorkLight.Supported || QuietPrinting.Supported || RunoutDetection.Supported ||
        PowerLossRecovery.Supported || DeviceSound.Supported || SmartTemperature.Supported;

    public DeviceSettingCapability Get(DeviceSettingKind kind) => kind switch
    {
        DeviceSettingKind.WorkLight => WorkLight,
        DeviceSettingKind.QuietPrinting => QuietPrinting,
        DeviceSettingKind.RunoutDetection => RunoutDetection,
        DeviceSettingKind.PowerLossRecovery => PowerLossRecovery,
        DeviceSettingKind.DeviceSound => DeviceSound,
        DeviceSettingKind.SmartTemperature => SmartTemperature,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}

public sealed record DeviceSettingsState(
    bool? WorkLightOn,
    bool? QuietPrintingEnabled,
    bool? RunoutDetectionEnabled,
    bool? PowerLossRecoveryEnabled,
    bool? DeviceSoundEnabled,
    bool? SmartTemperatureEnabled,
    bool EepromReady,
    bool BoardTemperatureSensorReady,
    DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Returns the nullable value for the given kind. Any kind outside the six mapped cases throws
    /// ArgumentOutOfRangeException, as the capabilities lookup does.
    /// </summary>
    public bool? Get(DeviceSettingKind kind) => kind switch
    {
        DeviceSettingKind.WorkLight => WorkLightOn,
        DeviceSettingKind.QuietPrinting => QuietPrintingEnabled,
        DeviceSettingKind.RunoutDetection => RunoutDetectionEnabled,
        DeviceSettingKind.PowerLossRecovery => PowerLossRecoveryEnabled,
        DeviceSettingKind.DeviceSound => DeviceSoundEnabled,
        DeviceSettingKind.SmartTemperature => SmartTemperatureEnabled,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}

/// <summary>
/// Holds visibility, enablement and a reason value side by side; nothing in this record ties Reason
/// to either flag.
/// </summary>
public sealed record DeviceSettingAvailability(
    bool Visible,
    bool Enabled,
    DeviceSettingUnavailableReason Reason);
