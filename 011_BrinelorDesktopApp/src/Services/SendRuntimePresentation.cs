/*
 * Turns send preflight checks and dispatch progress into localized display text. FormatCheck maps
 * a check id to a title key, then builds its message from pass state, severity and, for a few ids,
 * extra details such as machine names, protocol or a travel violation. TravelMessage and
 * CreateProgressMessage return resource-keyed messages that can be formatted later against a
 * localization service.
 */
using System.Globalization;

namespace Brinelor.Desktop.App.Services;

internal static class SendRuntimePresentation
{
    /// <summary>
    /// Longest G-code line text shown in a travel message before it is cut and an ellipsis added.
    /// </summary>
    private const int TravelLineLength = 32;

    internal static Brinelor.Desktop.App.ViewModels.SendPreflightCheckPresentation FormatCheck(
        Brinelor.Desktop.Devices.PrintPreflightCheck check,
        Brinelor.Desktop.Localization.IDesktopLocalizationService texts,
        string? artifactMachine = null,
        string? targetMachine = null,
        string? protocol = null)
    {
        // Unknown ids fall through to the generic title key, so every check gets a title.
        var key = ResolveCheckTitleKey(check.Id);
        var title = texts[key];

        string msg;
        if (check is not null)
        {
            switch (check.Id)
            {
                // A failing machine check names both the artifact's machine and the target
                // machine, with a dash for blank values.
                case "profile.machine":
                    msg = !check.Passed
                        ? texts.Format("Send.Runtime.Check.MachineMismatch", DisplayOrDash(artifactMachine), DisplayOrDash(targetMachine))
                        : texts.Format("Send.Runtime.Check.Passed", title);
                    break;
                // A passing protocol check shows the locked protocol rather than the plain passed
                // text; on failure, Warning severity gives the warning text and any other severity
                // the blocked text.
                case "protocol.locked":
                    msg = check.Passed
                        ? texts.Format("Send.Runtime.Check.ProtocolLocked", DisplayOrDash(protocol))
                        : check.Severity == Brinelor.Desktop.Devices.PrintPreflightSeverity.Warning
                            ? texts.Format("Send.Runtime.Check.Warning", title)
                            : texts.Format("Send.Runtime.Check.Blocked", title);
                    break;
                // This case and the two plusv4 cases below use a fixed failure text that does not
                // include the title.
                case "usb.pause":
                    msg = !check.Passed
                        ? texts["Send.Runtime.Check.UsbPauseUnsupported"]
                        : texts.Format("Send.Runtime.Check.Passed", title);
                    break;
                case "plusv4.motion_capability":
                    msg = !check.Passed
                        ? texts["Send.Runtime.Check.FileMotionFirmwareRequired"]
                        : texts.Format("Send.Runtime.Check.Passed", title);
                    break;
                case "plusv4.motion_file":
                    msg = !check.Passed
                        ? texts["Send.Runtime.Check.FileMotionInvalid"]
                        : texts.Format("Send.Runtime.Check.Passed", title);
                    break;
                // A failed travel check with violation details gets the detailed message; without
                // details it falls back to severity-based text like the default case.
                case "gcode.travel":
                    if (check.Passed)
                        msg = texts.Format("Send.Runtime.Check.Passed", title);
                    else if (check.TravelViolation is { } violation)
                        msg = TravelMessage("Send.Runtime.Check.TravelExceeded", violation).Format(texts);
                    else
                        msg = check.Severity == Brinelor.Desktop.Devices.PrintPreflightSeverity.Warning
                            ? texts.Format("Send.Runtime.Check.Warning", title)
                            : texts.Format("Send.Runtime.Check.Blocked", title);
                    break;
                // Other ids get passed, warning or blocked text with the title, chosen by pass
                // state and then severity.
                default:
                    msg = check.Passed
                        ? texts.Format("Send.Runtime.Check.Passed", title)
                        : check.Severity == Brinelor.Desktop.Devices.PrintPreflightSeverity.Warning
                            ? texts.Format("Send.Runtime.Check.Warning", title)
                            : texts.Format("Send.Runtime.Check.Blocked", title);
                    break;
            }
        }
        else
        {
            msg = texts.Format("Send.Runtime.Check.Blocked", title);
        }

        // The result keeps the raw id, pass state and severity next to the localized title and
        // message.
        return new Brinelor.Desktop.App.ViewModels.SendPreflightCheckPresentation(
            check.Id,
            check.Passed,
            check.Severity,
            title,
            msg);
    }

    /// <summary>
    /// Resource arguments are line number, line text, axis, position, minimum and maximum, numbers
    /// in invariant culture with up to three decimals, e.g. 250.12345 becomes "250.123". A
    /// 40-character line is cut to its first 32 characters plus "…". A null violation throws.
    /// </summary>
    internal static DesktopDisplayMessage TravelMessage(string key, Brinelor.Desktop.Devices.GCodeTravelViolation violation)
    {
        ArgumentNullException.ThrowIfNull(violation);
        var line = violation.Line.Length > TravelLineLength ? violation.Line[..TravelLineLength] + "…" : violation.Line;
        return DesktopDisplayMessage.Resource(
            key,
            violation.LineNumber.ToString(CultureInfo.InvariantCulture),
            line,
            violation.Axis.ToString(),
            violation.Position.ToString("0.###", CultureInfo.InvariantCulture),
            violation.Minimum.ToString("0.###", CultureInfo.InvariantCulture),
            violation.Maximum.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Formats the progress message at once with the given texts.
    /// </summary>
    internal static string FormatProgress(Brinelor.Desktop.Devices.PrintDispatchProgress progress, Brinelor.Desktop.Localization.IDesktopLocalizationService texts)
        => CreateProgressMessage(progress).Format(texts);

    /// <summary>
    /// Upload percent is clamped to 0–100, so 130 shows as 100 and -5 as 0; a stage not listed here
    /// shows the preflight text.
    /// </summary>
    internal static DesktopDisplayMessage CreateProgressMessage(Brinelor.Desktop.Devices.PrintDispatchProgress progress) => progress.Stage switch
    {
        Brinelor.Desktop.Devices.PrintDispatchStage.Preflight => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Preflight"),
        Brinelor.Desktop.Devices.PrintDispatchStage.CheckingDevice => DesktopDisplayMessage.Resource("Send.Runtime.Progress.CheckingDevice"),
        Brinelor.Desktop.Devices.PrintDispatchStage.Uploading => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Uploading", Math.Clamp(progress.Percent, 0, 100)),
        Brinelor.Desktop.Devices.PrintDispatchStage.Verifying => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Verifying"),
        Brinelor.Desktop.Devices.PrintDispatchStage.Starting => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Starting"),
        Brinelor.Desktop.Devices.PrintDispatchStage.Confirming => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Confirming"),
        Brinelor.Desktop.Devices.PrintDispatchStage.Completed => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Completed"),
        Brinelor.Desktop.Devices.PrintDispatchStage.Failed => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Failed"),
        _ => DesktopDisplayMessage.Resource("Send.Runtime.Progress.Preflight")
    };

    /// <summary>
    /// Several ids share a title: plusv4.motion_capability and legacy.approved both map to
    /// Compatibility, and paired aliases such as artifact.hash and file.hash map to one key.
    /// </summary>
    private static string ResolveCheckTitleKey(string id) => id switch
    {
        "artifact.ready" or "slice.ready" => "Send.Runtime.Check.Title.ArtifactReady",
        "file.exists" or "artifact.exists" => "Send.Runtime.Check.Title.FileExists",
        "artifact.hash" or "file.hash" => "Send.Runtime.Check.Title.FileHash",
        "protocol.locked" => "Send.Runtime.Check.Title.Protocol",
        "identity.confirmed" => "Send.Runtime.Check.Title.Identity",
        "profile.machine" => "Send.Runtime.Check.Title.Machine",
        "wpcp.manifest" => "Send.Runtime.Check.Title.FileCapability",
        "wpcp.job_start" => "Send.Runtime.Check.Title.StartCapability",
        "wpcp.authorization" => "Send.Runtime.Check.Title.Access",
        "plusv4.motion_capability" => "Send.Runtime.Check.Title.Compatibility",
        "plusv4.motion_file" => "Send.Runtime.Check.Title.FileMotion",
        "legacy.approved" => "Send.Runtime.Check.Title.Compatibility",
        "usb.port" => "Send.Runtime.Check.Title.UsbPort",
        "usb.pause" => "Send.Runtime.Check.Title.UsbPause",
        "gcode.travel" => "Send.Runtime.Check.Title.Travel",
        "cloud.local_upload" => "Send.Runtime.Check.Title.LocalUpload",
        _ => "Send.Runtime.Check.Title.Generic"
    };

    /// <summary>
    /// Null, empty or whitespace-only values show as an em dash.
    /// </summary>
    private static string DisplayOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;
}
