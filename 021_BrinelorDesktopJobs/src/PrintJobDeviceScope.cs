using System;

namespace Brinelor.Desktop.Jobs;

/// <summary>Intent-level device endpoint matching that does not filter by capability map.</summary>
public static class PrintJobDeviceScope
{
    /// <summary>Match the current device stable id against a persisted job endpoint.</summary>
    /// <param name="record">Local print job ledger record.</param>
    /// <param name="deviceStableId">Current normalized device stable id.</param>
    /// <param name="deviceDisplayName">Current fallback display name.</param>
    /// <returns>True when the job targets this device for status, print, or remove.</returns>
    public static bool Matches(LocalPrintJobRecord record, string deviceStableId, string deviceDisplayName)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A blank current id matches nothing, even if the display names agree.
        if (string.IsNullOrWhiteSpace(deviceStableId))
            return false;

        // A saved stable id decides the match alone; the display name is consulted only when the
        // record has no stable id, so a renamed device still matches its own jobs.
        if (!string.IsNullOrWhiteSpace(record.TargetStableId))
            return string.Equals(record.TargetStableId, deviceStableId, StringComparison.OrdinalIgnoreCase);

        // Both names must be non-blank, so two unnamed devices never match.
        return !string.IsNullOrWhiteSpace(record.TargetName) &&
               !string.IsNullOrWhiteSpace(deviceDisplayName) &&
               string.Equals(record.TargetName, deviceDisplayName, StringComparison.OrdinalIgnoreCase);
    }
}
