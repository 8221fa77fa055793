/*
 * Turns a setting's static capability and the current connection and device state into a
 * visibility flag, an enabled flag and one reason. The checks run in a fixed order and the first
 * failing check wins, so a setting failing several checks reports only the earliest reason. Only
 * an unsupported setting is hidden; every other failure keeps it visible but disabled.
 */
namespace PriraFen.Core.Printers.Settings;

public static class DeviceSettingAvailabilityPolicy
{
    public static DeviceSettingAvailability Resolve(
        DeviceSettingCapability capability,
        bool isLocalConnection,
        bool firmwareExposesSetting,
        bool isPrinting,
        bool eepromReady,
        bool boardTemperatureSensorReady,
        bool snapshotReadSucceeded = true)
    {
        if (!capability.Supported)
        {
            return new DeviceSettingAvailability(
                Visible: false,
                Enabled: false,
                DeviceSettingUnavailableReason.Unsupported);
        }

        // On a remote connection the reason depends on whether a local connection would help:
        // WritableLocally true gives LocalConnectionRequired, false gives
        // RemoteControlUnsupported.
        if (!isLocalConnection && !capability.WritableRemotely)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                capability.WritableLocally
                    ? DeviceSettingUnavailableReason.LocalConnectionRequired
                    : DeviceSettingUnavailableReason.RemoteControlUnsupported);
        }

        // A local connection to a setting that is not locally writable reuses the
        // RemoteControlUnsupported reason.
        if (isLocalConnection && !capability.WritableLocally)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.RemoteControlUnsupported);
        }

        // The parameter defaults to true, so callers that omit it skip this check; because it runs
        // before the firmware check, a failed read reports TemporarilyUnavailable even when
        // firmware also lacks the setting.
        if (!snapshotReadSucceeded)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.TemporarilyUnavailable);
        }

        if (!firmwareExposesSetting)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.FirmwareUpgradeRequired);
        }

        // For example, a setting with WritableWhilePrinting false is PrintingLocked during a print
        // even if the EEPROM and sensor are ready.
        if (isPrinting && !capability.WritableWhilePrinting)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.PrintingLocked);
        }

        if (capability.RequiresEepromReady && !eepromReady)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.EepromUnavailable);
        }

        if (capability.RequiresBoardTemperatureSensor && !boardTemperatureSensorReady)
        {
            return new DeviceSettingAvailability(
                Visible: true,
                Enabled: false,
                DeviceSettingUnavailableReason.BoardTemperatureSensorUnavailable);
        }

        // Reached only when every earlier check passed.
        return new DeviceSettingAvailability(
            Visible: true,
            Enabled: true,
            DeviceSettingUnavailableReason.None);
    }
}
