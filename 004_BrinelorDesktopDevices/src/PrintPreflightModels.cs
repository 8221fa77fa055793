using System.Linq;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Whether the print starts after the upload or the file is only stored.
/// </summary>
public enum PrintSubmissionMode
{
    SafeVerified,

    UploadAndStart,

    UploadOnly,
}

public static class PrintSubmissionModePolicy
{
    public static bool Supports(
        PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind protocol,
        PrintSubmissionMode mode)
    {
        // Only UploadAndStart and UploadOnly are ever supported, and USB allows UploadAndStart but
        // not UploadOnly; SafeVerified and any other mode return false for every protocol.
        return mode switch
        {
            PrintSubmissionMode.UploadAndStart =>
                protocol is PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.WpcpV2
                    or PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.LegacyRepRapUsb
                    or PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.LegacyEspUdpTcp
                    or PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.LegacyOctoLikeHttp,
            PrintSubmissionMode.UploadOnly =>
                protocol is PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.WpcpV2
                    or PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.LegacyEspUdpTcp
                    or PriraFen.Core.Printers.Legacy.Belraren.BelrarenProtocolKind.LegacyOctoLikeHttp,
            _ => false,
        };
    }
}

/// <summary>A deterministic preflight result suitable for dispatch logs and UI review.</summary>
public sealed record PrintPreflightCheck(
    string Id,
    bool Passed,
    PrintPreflightSeverity Severity,
    string Message)
{
    /// <summary>
    /// Set only by init, so a check built from the positional constructor alone has no travel
    /// violation.
    /// </summary>
    public GCodeTravelViolation? TravelViolation { get; init; }

    /// <summary>Stable Chinese label for print risk UI. Technical detail remains in Message.</summary>
    public string DisplayTitle => Id switch
    {
        "artifact.ready" => "切片文件状态",
        "artifact.exists" => "本地文件",
        "artifact.hash" => "文件完整性",
        "protocol.locked" => "设备连接",
        "identity.confirmed" => "设备身份",
        "profile.machine" => "打印机型号",
        "wpcp.manifest" => "设备文件能力",
        "wpcp.job_start" => "启动打印能力",
        "wpcp.authorization" => "设备访问权限",
        "plusv4.motion_file" => "文件打印模式",
        "plusv4.motion_capability" => "打印模式固件兼容性",
        "legacy.approved" => "设备协议兼容性",
        "usb.port" => "USB 串口",
        "usb.pause" => "USB 暂停换色",
        "gcode.travel" => "打印机行程",
        "cloud.local_upload" => "远程文件发送",
        _ => "发送前检查",
    };

    /// <summary>
    /// Shows the same mark for failed Blocking and failed Warning checks; Severity is the only
    /// thing that tells them apart.
    /// </summary>
    public string DisplayMark => Passed ? "✓" : "!";
}

/// <summary>Full ordered result. A dispatcher must refuse work when any blocking check failed.</summary>
public sealed record PrintPreflightResult(
    IReadOnlyList<PrintPreflightCheck> Checks)
{
    /// <summary>
    /// A failed Warning never blocks; an empty Checks list yields true, so a result with no checks
    /// allows a start.
    /// </summary>
    public bool CanStart => Checks.All(check =>
        check.Passed || check.Severity != PrintPreflightSeverity.Blocking);
}

/// <summary>Bounded dispatch state exposed to the UI and recorder.</summary>
public sealed record PrintDispatchProgress(
    PrintDispatchStage Stage,
    double Percent,
    string Message);

/// <summary>
/// Durable printer-filesystem receipt for a cloud G-code artifact. Upload completion is
/// deliberately separate from start acceptance so the UI can correctly report the state when a
/// firmware copies the file asynchronously after the close response.
/// </summary>
public sealed record PrintUploadReceipt(
    string RemoteName,
    PrintUploadConfirmationKind Confirmation,
    bool StartedDuringUpload)
{
    /// <summary>
    /// Any confirmation other than None counts as delivered, even when the remote file was not
    /// verified.
    /// </summary>
    public bool IsDeliveryConfirmed => Confirmation is not PrintUploadConfirmationKind.None;
    /// <summary>
    /// Stricter than IsDeliveryConfirmed: true only for RemoteFileVerified.
    /// </summary>
    public bool RemoteVerified => Confirmation is
        PrintUploadConfirmationKind.RemoteFileVerified;
}

public sealed record PrintUploadRecoveryProbe(
    PrintUploadRecoveryState State,
    string RemoteName,
    long ExpectedBytes,
    long? RemoteBytes,
    bool CanDelete,
    bool CanStartExisting,
    bool UploadMayStartPrint)
{
    /// <summary>
    /// Reads the local file length, so the path must point to an existing file or FileInfo.Length
    /// throws; RemoteBytes is null and every recovery action is false.
    /// </summary>
    public static PrintUploadRecoveryProbe Unsupported(string gcodePath) =>
        new(
            PrintUploadRecoveryState.Unsupported,
            System.IO.Path.GetFileName(gcodePath),
            new System.IO.FileInfo(gcodePath).Length,
            null,
            CanDelete: false,
            CanStartExisting: false,
            UploadMayStartPrint: false);
}

public sealed class PrintUploadRecoveryException(
    string message,
    PrintUploadRecoveryProbe probe,
    Exception? innerException = null)
    : System.IO.IOException(message, innerException)
{
    /// <summary>
    /// Carries the probe so a caller catching the IOException can decide whether to delete, start
    /// the existing file or re-upload.
    /// </summary>
    public PrintUploadRecoveryProbe Probe { get; } = probe;
}
