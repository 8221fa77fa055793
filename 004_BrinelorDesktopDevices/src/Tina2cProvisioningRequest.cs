/*
 * Immutable record of a device ID and Wi-Fi credentials, compared by value.
 */
namespace Brinelor.Desktop.Devices;

public sealed record Tina2cProvisioningRequest(
    string DeviceId,
    string WifiSsid,
    string WifiPassword);
