namespace Brinelor.Desktop.Devices;

/// <summary>
/// Represents a BLE peripheral observed before any connection or identity proof.
/// </summary>
public sealed record BlePeripheralCandidate(
    string DeviceId,
    string Name,
    bool IsPotentialBrinelor,
    bool CanProvision,
    string IdentityStatus)
{
    /// <summary>
    /// Gets the safe display label shown by the provisioning wizard.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "未命名 BLE 设备" : Name;
}

/// <summary>
/// Classifies BLE names without treating a matching name as printer ownership proof.
/// </summary>
public static class BlePeripheralClassifier
{
    /// <summary>
    /// Creates a crash-safe candidate value from attacker-controlled broadcast fields.
    /// </summary>
    public static BlePeripheralCandidate Classify(string deviceId, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The null or whitespace check runs on the raw id, so an id of only control characters
        // passes and normalizes to empty.
        var safeDeviceId = Normalize(deviceId, maximumLength: 200);
        var safeName = Normalize(name ?? string.Empty, maximumLength: 120);

        // Only the cleaned name is tested, so leading whitespace or control characters cannot hide
        // the prefix.
        var isPotentialBrinelor = safeName.StartsWith(
            "BLUFI_",
            StringComparison.OrdinalIgnoreCase);

        // CanProvision is always false here; a matching name alone never makes a device a setup
        // target.
        return new BlePeripheralCandidate(
            safeDeviceId,
            safeName,
            isPotentialBrinelor,
            CanProvision: false,
            IdentityStatus: isPotentialBrinelor
                ? "名称符合现有 BLUFI_ 规则；服务 UUID、序列号和所有权尚未验证"
                : "普通 BLE 广播；不作为打印机配网目标");
    }

    private static string Normalize(string value, int maximumLength)
    {
        // Control characters are dropped before the length cap, so the cap counts only kept
        // characters. Trim runs last, so the result can be shorter than the cap and an
        // all-whitespace name becomes empty.
        return new string(value
            .Where(character => !char.IsControl(character))
            .Take(maximumLength)
            .ToArray())
            .Trim();
    }
}

/// <summary>
/// One BLE scan: whether the platform supports scanning, whether an adapter was available, the
/// classified candidates and a reason text.
/// </summary>
public sealed record BleScanResult(
    bool IsSupported,
    bool IsAdapterAvailable,
    IReadOnlyList<BlePeripheralCandidate> Candidates,
    string Message);
