/*
 * Merges local discovery and cloud status into one device record, deriving online state and
 * Chinese status text from its two reachability flags. A snapshot record bundles the device list
 * with the current selection, discovery candidates and last-connection details.
 */
namespace Brinelor.Desktop.Devices;

/// <summary>
/// 一台逻辑设备。
/// </summary>
public sealed record ManagedPrinterDevice(
    string StableId,
    string? SerialNumber,
    string DisplayName,
    string? MachineType,
    string? LocalIpAddress,
    string? CloudDeviceId,
    bool IsLocalReachable,
    bool IsRemoteOnline,
    DateTimeOffset LastSeenAtUtc,
    PrinterConnectionPreference ConnectionPreference = PrinterConnectionPreference.Automatic,
    DiscoveredPrinter? LocalDiscovery = null,
    bool IsRemembered = false,
    PrinterLocalConnectionKind? LocalConnectionKind = null,
    string? LocalEndpoint = null,
    SerialPortCandidate? UsbPort = null)
{
    /// <summary>
    /// Recomputed on every read by passing MachineType, with DisplayName as a second input, to the
    /// registry.
    /// </summary>
    public string SalesModelName =>
        BelrarenPrinterRegistry.ResolveSalesModelName(MachineType, DisplayName);

    public bool IsOnline => IsLocalReachable || IsRemoteOnline;

    /// <summary>
    /// Together with IsOnline and IsOffline, this splits the two flags into local reachable, remote
    /// only, or neither.
    /// </summary>
    public bool IsRemoteOnlyOnline => !IsLocalReachable && IsRemoteOnline;
    public bool IsOffline => !IsLocalReachable && !IsRemoteOnline;
    /// <summary>
    /// Any kind other than Usb, including null, gives the network wording.
    /// </summary>
    public string LocalAvailabilityText => LocalConnectionKind == PrinterLocalConnectionKind.Usb
        ? "已插入 · 未连接"
        : "在线 · 未连接";

    /// <summary>
    /// Branches are checked in order, so when both flags are true the cloud suffix is appended to
    /// the local text rather than replacing it.
    /// </summary>
    public string ConnectionSummary =>
        IsLocalReachable && IsRemoteOnline ? LocalConnectionText + " + 云端在线"
        : IsLocalReachable ? LocalConnectionText
        : IsRemoteOnline ? "云端在线 · 本地离线，不能发送文件"
        : "离线 · 保留设备记录";

    /// <summary>
    /// For network devices LocalIpAddress wins and LocalEndpoint is the fallback; if both are null,
    /// the text ends right after the separator.
    /// </summary>
    private string LocalConnectionText => LocalConnectionKind == PrinterLocalConnectionKind.Usb
        ? "USB · " + LocalEndpoint
        : "局域网 · " + (LocalIpAddress ?? LocalEndpoint);
}

/// <summary>
/// 设备目录快照。
/// </summary>
public sealed record PrinterDeviceCatalogSnapshot(
    IReadOnlyList<ManagedPrinterDevice> Devices,
    string? SelectedStableId,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<PrinterDeviceCandidate>? DiscoveredCandidates = null,
    string? LastConnectedStableId = null,
    PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind? LastConnectedProtocol = null)
{
    /// <summary>
    /// A single shared instance with no devices, no selection and the earliest possible timestamp.
    /// </summary>
    public static PrinterDeviceCatalogSnapshot Empty { get; } =
        new([], null, DateTimeOffset.MinValue);

    /// <summary>
    /// A null candidate list becomes an empty array, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<PrinterDeviceCandidate> Candidates =>
        DiscoveredCandidates ?? Array.Empty<PrinterDeviceCandidate>();
}
