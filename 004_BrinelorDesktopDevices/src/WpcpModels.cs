using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Describes what a printer reports about itself; optional fields default to "absent" so older or
/// smaller reports still bind. Nullable booleans keep "not reported" distinct from false.
/// DeclaredSettings is fixed at construction, so a record copied with a new Settings list by a
/// with-expression keeps the old set.
/// </summary>
public sealed record WpcpManifest(
    int Major,
    int Minor,
    string Model,
    string LocalAccessMode,
    IReadOnlySet<string> Commands,
    bool FilesSupported,
    string WifiFirmware = "",
    string CoreFirmware = "",
    IReadOnlySet<string>? Settings = null,
    bool HeatedBedSupported = false,
    int? BedTargetMaximumCelsius = null,
    int? BedDefaultCelsius = null,
    int ManifestRevision = 0,
    bool TimelapseSupported = false,
    string FirmwareFamily = "",
    bool? FirmwareUpdateSupported = null,
    bool? PrivateAccessSupported = null,
    bool CameraLiveSupported = false,
    bool FileM569ControlSupported = false)
{
    /// <summary>
    /// KC SG2002 firmware family identifier.
    /// </summary>
    public const string KcSg2002FirmwareFamily = "kc-sg2002";

    /// <summary>
    /// Whether this manifest identifies a KC SG2002 firmware device.
    /// </summary>
    public bool IsKcSg2002 => string.Equals(FirmwareFamily, KcSg2002FirmwareFamily, StringComparison.Ordinal);

    /// <summary>
    /// Firmware settings advertised by the device.  An absent list means none
    /// are advertised.
    /// </summary>
    public IReadOnlySet<string> DeclaredSettings { get; } =
        Settings ?? new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Whether the firmware advertises the setting list, read and write commands.
    /// </summary>
    public bool SupportsSettingList =>
        Commands.Contains("setting.list") &&
        Commands.Contains("setting.get") &&
        Commands.Contains("setting.set");
}

/// <summary>
/// Every field may be null, since the printer may omit state, progress or error code.
/// </summary>
public sealed record WpcpActivity(string? State, double? ProgressPercent, string? ErrorCode);
