/*
 * Lists the serial port names the system reports, with case-insensitive duplicates removed and
 * sorted case-insensitively, and pairs each with a display name and an optional serial number. On
 * Windows those extras come from a walk of the registry's USB and FTDIBUS device trees, keyed by
 * the PortName each device instance records. A port with no registry match, and every port on
 * other systems, uses its own name as the display name and has no serial number. Registry access,
 * I/O or security failures end the walk and keep whatever was already gathered.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Brinelor.Desktop.Devices;

public static class SerialPortDiscovery
{
    public static IReadOnlyList<SerialPortCandidate> GetAvailablePorts()
    {
        // Off Windows an empty case-insensitive map is used, so every lookup below misses and
        // takes the plain-name branch.
        var metadata = OperatingSystem.IsWindows()
            ? ReadWindowsUsbMetadata()
            : new Dictionary<string, (string DisplayName, string? StableSerialNumber)>(
                StringComparer.OrdinalIgnoreCase);

        // Names that differ only in case, such as "com3" and "COM3", collapse to one entry, and
        // the metadata lookup also ignores case.
        return global::System.IO.Ports.SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => metadata.TryGetValue(name, out var value)
                ? new SerialPortCandidate(name, value.DisplayName, value.StableSerialNumber)
                : new SerialPortCandidate(name, name))
            .ToArray();
    }

    /// <summary>
    /// Walks Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;\Device Parameters and keeps only
    /// instances that record a non-blank PortName.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Dictionary<string, (string DisplayName, string? StableSerialNumber)>
        ReadWindowsUsbMetadata()
    {
        var result = new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var enumRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");

            if (enumRoot == null)
            {
                return result;
            }

            // A port name found under both buses is overwritten by the later pass, so an FTDIBUS
            // entry replaces a USB one.
            foreach (var busName in new[] { "USB", "FTDIBUS" })
            {
                using var busRoot = enumRoot.OpenSubKey(busName);

                if (busRoot == null)
                {
                    continue;
                }

                foreach (var vidPidName in busRoot.GetSubKeyNames())
                {
                    using var vidPidKey = busRoot.OpenSubKey(vidPidName);

                    if (vidPidKey == null)
                    {
                        continue;
                    }

                    foreach (var instanceName in vidPidKey.GetSubKeyNames())
                    {
                        using var instanceKey = vidPidKey.OpenSubKey(instanceName);
                        // The instance key may be null, so each access here and below is
                        // null-conditional and a missing key counts as no port name.
                        using var parameters = instanceKey?.OpenSubKey("Device Parameters");

                        var portName = parameters?.GetValue("PortName") as string;

                        if (string.IsNullOrWhiteSpace(portName))
                        {
                            continue;
                        }

                        // The first of FriendlyName, DeviceDesc or the port name itself that is a
                        // string is used.
                        var friendlyName =
                            instanceKey?.GetValue("FriendlyName") as string ??
                            instanceKey?.GetValue("DeviceDesc") as string ??
                            portName;

                        // For example, port "COM3" with friendly name "USB Serial" gives "COM3 ·
                        // USB Serial".
                        var displayName = $"{portName} · {friendlyName}";

                        // The instance key name counts as a serial number only when it passes the
                        // shape check below; otherwise it is null.
                        var stableSerialNumber = IsStableUsbSerial(instanceName)
                            ? instanceName.Trim()
                            : null;

                        result[portName] = (displayName, stableSerialNumber);
                    }
                }
            }
        }
        catch (Exception ex) when
            (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Only these three exception types are caught and return the partial map; any other
            // exception propagates to the caller.
            return result;
        }

        return result;
    }

    /// <summary>
    /// Accepts 5 to 96 characters of ASCII letters, digits, '-' and '_' with no '&amp;'; for
    /// example "A1B2C3" passes and "6&amp;1a2b&amp;0&amp;1" fails on its '&amp;'.
    /// </summary>
    private static bool IsStableUsbSerial(string value)
    {
        if (value.Length is < 5 or > 96 ||
            value.Contains('&', StringComparison.Ordinal))
        {
            return false;
        }

        return value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '_');
    }
}
