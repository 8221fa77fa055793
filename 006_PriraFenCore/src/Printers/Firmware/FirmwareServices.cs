/*
 * Records and stateless policies for reading the firmware-update status a printer reports and
 * deciding how to react to it. FirmwareStateParser maps a raw state string, or a legacy status,
 * onto FirmwareUpdateState. FirmwareStatusFreshnessPolicy decides whether an observed status
 * belongs to the expected request. FirmwareMonitorPolicy picks the polling delay and says when to
 * confirm the version or drop a session. The submission and remote-activity policies decide
 * whether a new request may start and whether the printer was active recently. All methods are
 * pure functions of their arguments, with no shared state.
 */
using System;
using System.Linq;

namespace PriraFen.Core.Printers.Firmware;

public sealed record FirmwareStatusBaseline(
    long FirmwareUpdatedAt,
    long DownloadUpdatedAt
);

public sealed record FirmwareCommandResult(
    bool Accepted,
    string RequestId,
    FirmwareUpdateState State,
    string ErrorCode,
    string Message
);

public sealed record FirmwareUpdateSnapshot(
    string RequestId,
    FirmwareChannel Channel,
    FirmwareUpdateState State,
    string Stage,
    int Progress,
    string Error,
    string TargetVersion
)
{
    /// <summary>
    /// This is the same three-state set that ShouldRemoveSession treats as finished.
    /// </summary>
    public bool IsTerminal => State is FirmwareUpdateState.Completed
        or FirmwareUpdateState.Failed
        or FirmwareUpdateState.Cancelled;
}

public static class FirmwareMonitorPolicy
{
    public static readonly TimeSpan ConfirmationWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Completed is in this set as well as in the terminal set.
    /// </summary>
    public static bool RequiresVersionConfirmation(FirmwareUpdateState state)
        => state is FirmwareUpdateState.AwaitingReconnect
            or FirmwareUpdateState.AwaitingPrinterConfirmation
            or FirmwareUpdateState.Rebooting
            or FirmwareUpdateState.Completed;

    public static bool ShouldRemoveSession(FirmwareUpdateState state)
        => state is FirmwareUpdateState.Completed
            or FirmwareUpdateState.Failed
            or FirmwareUpdateState.Cancelled;

    public static TimeSpan NextDelay(FirmwareUpdateState state, int consecutiveReconnects)
    {
        if (state is FirmwareUpdateState.AwaitingReconnect)
        {
            // The delay is 2^(reconnects+1) seconds, capped at 30, and negative counts act as
            // zero. For example, 0 reconnects gives 2 s, 3 gives 16 s, and 4 would give 32 s but
            // is capped to 30 s.
            var exponent = Math.Max(0, consecutiveReconnects) + 1;
            return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, exponent), 30));
        }
        if (state is FirmwareUpdateState.AwaitingPrinterConfirmation)
            return TimeSpan.FromSeconds(15);
        if (state is FirmwareUpdateState.Installing or FirmwareUpdateState.Rebooting)
            return TimeSpan.FromSeconds(5);
        // Every other state polls every 2 s, including the terminal states.
        return TimeSpan.FromSeconds(2);
    }
}

public static class FirmwareStatusFreshnessPolicy
{
    public static bool IsCurrent(
        string expectedRequestId,
        string observedRequestId,
        long observedUpdatedAt,
        long baselineUpdatedAt)
    {
        // A non-blank observed id decides the result on its own, by ordinal (case-sensitive)
        // match, and the timestamp is then ignored.
        if (!string.IsNullOrWhiteSpace(observedRequestId))
            return string.Equals(expectedRequestId, observedRequestId, StringComparison.Ordinal);

        // With no id, the stamp must be positive and strictly newer than the baseline. A stamp
        // equal to the baseline counts as stale, and 0 never counts.
        return observedUpdatedAt > 0 && observedUpdatedAt > baselineUpdatedAt;
    }
}

public sealed record FirmwareStateParseResult(
    FirmwareStateParseKind Kind,
    FirmwareUpdateState State,
    string ErrorCode
);

public static class FirmwareStateParser
{
    public static FirmwareStateParseResult Parse(string? state, string? legacyStatus)
    {
        // A non-blank state wins; otherwise the trimmed legacyStatus is used, and a null
        // legacyStatus becomes empty.
        var raw = !string.IsNullOrWhiteSpace(state) ? state.Trim() : legacyStatus?.Trim() ?? string.Empty;
        // Blank, "idle" and "none" mean there is no update in progress, so they return NoState and
        // NotChecked rather than an error.
        if (string.IsNullOrWhiteSpace(raw) ||
            string.Equals(raw, "idle", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(raw, "none", StringComparison.OrdinalIgnoreCase))
        {
            return new FirmwareStateParseResult(FirmwareStateParseKind.NoState, FirmwareUpdateState.NotChecked, string.Empty);
        }

        // Lowercasing first makes both the exact and the prefix matches case-insensitive.
        var canonical = raw.ToLowerInvariant();
        // Exact matches are tried first. Only when none hits does the code fall back to prefixes,
        // and only for some codes: "update_downloading_50" becomes Downloading, while
        // "rebooting_x" matches nothing.
        var mapped = canonical switch
        {
            "validating" => FirmwareUpdateState.Validating,
            "accepted" => FirmwareUpdateState.Accepted,
            "download" or "downloading" or "update_downloading" => FirmwareUpdateState.Downloading,
            "verifying" or "ota_cehck_crc" or "ota_check_crc" => FirmwareUpdateState.Verifying,
            "installing" or "wifi_updating" or "preparing_core" or "preparing_wifi" or "motor_updating" or "update" => FirmwareUpdateState.Installing,
            "rebooting" => FirmwareUpdateState.Rebooting,
            "awaiting_version" => FirmwareUpdateState.AwaitingReconnect,
            "download_ok" => FirmwareUpdateState.AwaitingPrinterConfirmation,
            "complete" or "completed" or "success" => FirmwareUpdateState.Completed,
            "download_fail" or "check_no_idle" or "data_crc_error" or
            "check_sd_error" or "failed" or "error" or "update_check_no_sd_permission" => FirmwareUpdateState.Failed,
            _ => default(FirmwareUpdateState?)
        } ?? (
            canonical.StartsWith("update_downloading", StringComparison.Ordinal) ? FirmwareUpdateState.Downloading
            : canonical.StartsWith("download_ok", StringComparison.Ordinal) ? FirmwareUpdateState.AwaitingPrinterConfirmation
            : canonical.StartsWith("motor_updating", StringComparison.Ordinal) ||
              canonical.StartsWith("wifi_updating", StringComparison.Ordinal) ? FirmwareUpdateState.Installing
            : canonical.StartsWith("download_fail", StringComparison.Ordinal) ||
              canonical.StartsWith("data_crc_error", StringComparison.Ordinal) ||
              canonical.StartsWith("check_sd_error", StringComparison.Ordinal) ||
              canonical.StartsWith("check_no_idle", StringComparison.Ordinal) ||
              canonical.StartsWith("update_check_no_sd_permission", StringComparison.Ordinal) ? FirmwareUpdateState.Failed
            : default(FirmwareUpdateState?));

        // An unrecognized value is reported as Invalid but still carries Failed and an error code,
        // so a caller that reads only State treats it as a failure.
        return mapped is null
            ? new FirmwareStateParseResult(FirmwareStateParseKind.Invalid, FirmwareUpdateState.Failed, "unknown_firmware_state")
            : new FirmwareStateParseResult(FirmwareStateParseKind.Recognized, mapped.Value, string.Empty);
    }
}

public static class FirmwareSubmissionPolicy
{
    public static FirmwareSubmissionDecision Decide(
        FirmwareUpdateRequest? activeRequest,
        string deviceId,
        FirmwareChannel channel)
    {
        // A missing active request, or one for a different device (ordinal id match), never blocks
        // a new one.
        if (activeRequest is null || !string.Equals(activeRequest.DeviceId, deviceId, StringComparison.Ordinal))
            return FirmwareSubmissionDecision.CreateNew;
        // On the same device, a matching channel resumes the existing request, and any other
        // channel is refused.
        return activeRequest.Channel == channel
            ? FirmwareSubmissionDecision.ResumeActive
            : FirmwareSubmissionDecision.BlockedByOtherChannel;
    }
}

public static class FirmwareRemoteActivityPolicy
{
    private static readonly TimeSpan ActiveWindow = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan FutureClockSkewTolerance = TimeSpan.FromMinutes(5);

    public static bool IsRecentlyActive(DateTimeOffset? lastActivityUtc, DateTimeOffset nowUtc)
    {
        if (!lastActivityUtc.HasValue) return false;
        var age = nowUtc - lastActivityUtc.Value;
        // Ages from −5 minutes up to +120 s, both inclusive, count as active. Activity 3 minutes
        // in the future gives an age of −3 min, which is active; activity 130 s ago is not.
        return age >= TimeSpan.Zero - FutureClockSkewTolerance && age <= ActiveWindow;
    }
}
