using System.Security.Cryptography;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Runs the checks a print must pass before any byte goes to the printer: the sliced artifact, the
/// locked target and its protocol, the machine model and the G-code's travel. The checks come back
/// in a fixed order; a failed Blocking check stops the dispatch.
/// </summary>
public sealed class PrintPreflightService
{
    private static readonly string[] LayerPauseCommands = ["M600", "M601", "M0", "M1", "M25"];

    public async Task<PrintPreflightResult> CheckAsync(
        PrintArtifactReference artifact,
        PrintDispatchTarget target,
        CancellationToken cancellationToken = default,
        PrintPreflightPolicy policy = PrintPreflightPolicy.Strict)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(target);
        var checks = new List<PrintPreflightCheck>();
        var protocol = target.Selection.Protocol;

        checks.Add(Check("artifact.ready", artifact.IsReady, "切片文件尚未就绪。"));
        var path = artifact.GCodePath;
        var exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        checks.Add(Check("artifact.exists", exists, "找不到要发送的 G-code 文件。"));
        // An external G-code file chosen by the user has no slicing hash to compare against.
        if (policy == PrintPreflightPolicy.Strict || !string.IsNullOrWhiteSpace(artifact.GCodeSha256))
        {
            var hashMatches = exists
                && !string.IsNullOrWhiteSpace(artifact.GCodeSha256)
                && string.Equals(await ComputeSha256Async(path!, cancellationToken).ConfigureAwait(false), artifact.GCodeSha256, StringComparison.OrdinalIgnoreCase);
            checks.Add(Check("artifact.hash", hashMatches, "G-code 文件在切片后被改动或无法校验。"));
        }

        checks.Add(Check("protocol.locked", target.Selection.IsLocked, "打印机连接协议尚未锁定。"));
        checks.Add(Check("identity.confirmed", target.IdentityConfirmed, "打印机身份尚未确认。"));
        var machineMatches = MachineMatches(artifact.MachineType, target.MachineType);
        checks.Add(new PrintPreflightCheck(
            "profile.machine",
            machineMatches,
            policy == PrintPreflightPolicy.Strict ? PrintPreflightSeverity.Blocking : PrintPreflightSeverity.Warning,
            machineMatches ? string.Empty : $"切片机型 {artifact.MachineType ?? "未知"} 与打印机 {target.MachineType ?? "未知"} 不一致。"));

        switch (protocol)
        {
            case BelrarenProtocolKind.WpcpV2:
                var manifest = target.Manifest;
                checks.Add(Check("wpcp.manifest", manifest is { FilesSupported: true }, "打印机未声明文件传输能力。"));
                checks.Add(Check("wpcp.job_start", manifest is not null && manifest.Commands.Contains("job.start"), "打印机未声明启动打印能力。"));
                checks.Add(Check(
                    "wpcp.authorization",
                    manifest is null || !string.Equals(manifest.LocalAccessMode, "private", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(target.AccessCode),
                    "打印机处于私有访问模式，需要访问码。"));
                if (!string.IsNullOrWhiteSpace(artifact.RequiredMotionBlock))
                    checks.Add(Check("plusv4.motion_capability", manifest is { FileM569ControlSupported: true }, "打印机固件不支持该文件的打印模式，请先升级固件。"));
                break;
            case BelrarenProtocolKind.LegacyEspUdpTcp or BelrarenProtocolKind.LegacyOctoLikeHttp:
                checks.Add(Check("legacy.approved", target.LegacyProtocolVerified, "旧协议尚未通过验证。"));
                break;
            case BelrarenProtocolKind.LegacyRepRapUsb:
                checks.Add(Check("usb.port", !string.IsNullOrWhiteSpace(target.Selection.Endpoint), "未选择 USB 串口。"));
                var pause = exists && await ContainsLayerPauseAsync(path!, cancellationToken).ConfigureAwait(false);
                checks.Add(new PrintPreflightCheck(
                    "usb.pause",
                    !pause,
                    PrintPreflightSeverity.Warning,
                    pause ? "文件含暂停换色指令，USB 打印时需要在打印机上继续。" : string.Empty));
                break;
            case BelrarenProtocolKind.CloudIot:
                checks.Add(Check("cloud.local_upload", false, "账号远程连接不能发送电脑本地的 G-code，请使用局域网或 USB。"));
                break;
        }

        if (exists && PrinterTravelEnvelope.ForMachineType(target.MachineType) is { } envelope)
        {
            var violation = await GCodeTravelInspector.FindFirstViolationAsync(path!, envelope, cancellationToken).ConfigureAwait(false);
            checks.Add(new PrintPreflightCheck(
                "gcode.travel",
                violation is null,
                PrintPreflightSeverity.Blocking,
                violation is null ? string.Empty : new GCodeTravelException(violation).Message)
            {
                TravelViolation = violation
            });
        }

        return new PrintPreflightResult(checks);
    }

    /// <summary>
    /// True when a G-code line (comments stripped) starts with a pause or filament-change command.
    /// </summary>
    public static async Task<bool> ContainsLayerPauseAsync(string gcodePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gcodePath);
        using var reader = new StreamReader(gcodePath);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            var semicolon = line.IndexOf(';');
            var code = (semicolon >= 0 ? line[..semicolon] : line).Trim();
            if (code.Length == 0) continue;
            var word = code.Split(' ', 2)[0].ToUpperInvariant();
            if (LayerPauseCommands.Contains(word, StringComparer.Ordinal)) return true;
        }
        return false;
    }

    private static PrintPreflightCheck Check(string id, bool passed, string failure)
        => new(id, passed, PrintPreflightSeverity.Blocking, passed ? string.Empty : failure);

    private static bool MachineMatches(string? sliced, string? printer)
    {
        if (string.IsNullOrWhiteSpace(sliced) || string.IsNullOrWhiteSpace(printer)) return false;
        return string.Equals(
            BelrarenPrinterRegistry.ResolveCanonicalMachineType(sliced),
            BelrarenPrinterRegistry.ResolveCanonicalMachineType(printer),
            StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
