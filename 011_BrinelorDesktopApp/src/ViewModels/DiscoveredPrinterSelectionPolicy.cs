/*
 * Keeps the discovered printer list and the current selection steady across discovery refreshes,
 * and maps a discovered printer to a managed device record. Matching goes through IsSameDevice for
 * selection, stabilizing and resolving a managed device. Select restores the previous selection,
 * then the preferred printer, then the only candidate. Stabilize reuses existing objects for
 * advertisements that have not changed. RetainTransientlyMissing carries absent printers forward
 * using a miss-counter dictionary that the caller owns and must pass again on every refresh.
 */
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Reapplies one visible printer selection without inferring identity from display text.
/// DeviceId wins; IP is used only when one side lacks a DeviceId.
/// </summary>
internal static class DiscoveredPrinterSelectionPolicy
{
    public static DiscoveredPrinter? Select(
        DiscoveredPrinter? previous,
        IReadOnlyList<DiscoveredPrinter> candidates,
        DiscoveredPrinter? preferred = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // When neither printer matches, a list of two or more candidates yields null rather than
        // guessing, and an empty list also yields null.
        return FindMatch(previous, candidates)
            ?? FindMatch(preferred, candidates)
            ?? (candidates.Count == 1 ? candidates[0] : null);
    }

    /// <summary>
    /// Preserves the visible discovery record/address pair for an unchanged
    /// advertisement.
    /// </summary>
    public static IReadOnlyList<DiscoveredPrinter> Stabilize(
        IReadOnlyList<DiscoveredPrinter> current,
        IReadOnlyList<DiscoveredPrinter> candidates)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidates);

        return candidates
            .Select(candidate =>
            {
                // The existing object is kept only when both its record and its remote address are
                // unchanged; any difference replaces it with the new candidate.
                var currentMatch = FindMatch(candidate, current);
                return currentMatch is not null && HasSameVisibleIdentity(currentMatch, candidate)
                    ? currentMatch
                    : candidate;
            })
            .ToArray();
    }

    /// <summary>
    /// Keeps a previously seen candidate visible for a bounded number of
    /// completed refreshes in which it was missing.
    /// </summary>
    public static IReadOnlyList<DiscoveredPrinter> RetainTransientlyMissing(
        IReadOnlyList<DiscoveredPrinter> current,
        IReadOnlyList<DiscoveredPrinter> candidates,
        IDictionary<string, int> missedRefreshCounts,
        int maximumMissedRefreshes = 3)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(missedRefreshCounts);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumMissedRefreshes);

        // The result starts as the new candidates in their given order, and retained absent
        // printers are appended after them.
        var retained = candidates.ToList();
        var currentKeys = candidates.Select(DeviceKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Clearing the counters for every key seen in this refresh means a printer that reappears
        // starts from zero the next time it goes missing.
        foreach (var key in currentKeys)
        {
            missedRefreshCounts.Remove(key);
        }

        foreach (var previous in current)
        {
            var key = DeviceKey(previous);
            if (currentKeys.Contains(key))
            {
                continue;
            }

            // A retained printer is part of current on the next call, so its count keeps growing.
            // Example with a maximum of 3: missing for three refreshes gives counts 1, 2 and 3 and
            // the printer stays; a fourth miss gives 4, which drops it and removes its counter. A
            // maximum of 0 retains nothing.
            var misses = missedRefreshCounts.TryGetValue(key, out var previousMisses)
                ? previousMisses + 1
                : 1;
            if (misses <= maximumMissedRefreshes)
            {
                missedRefreshCounts[key] = misses;
                retained.Add(previous);
            }
            else
            {
                missedRefreshCounts.Remove(key);
            }
        }

        return retained;
    }

    public static ManagedPrinterDevice? ResolveManagedDevice(
        DiscoveredPrinter? selected,
        IReadOnlyList<ManagedPrinterDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        return selected is null
            ? null
            : devices.FirstOrDefault(device => IsSameDevice(selected, device.LocalDiscovery));
    }

    private static DiscoveredPrinter? FindMatch(
        DiscoveredPrinter? target,
        IReadOnlyList<DiscoveredPrinter> candidates)
    {
        return target is null
            ? null
            : candidates.FirstOrDefault(candidate => IsSameDevice(target, candidate));
    }

    public static ManagedPrinterDevice? ResolveLocalProbeTarget(
        DiscoveredPrinter? selected,
        IReadOnlyList<ManagedPrinterDevice> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        if (selected is null)
        {
            return null;
        }

        // Takes the stable id, cloud id, remote-online flag and remembered flag from an already
        // managed match. Without a match, the stable id is the trimmed, upper-cased DeviceId, and
        // the other values fall back to null or false.
        var exactHardwareAlreadyManaged =
            ResolveManagedDevice(selected, devices);

        return new ManagedPrinterDevice(
            exactHardwareAlreadyManaged?.StableId ?? selected.Record.DeviceId.Trim().ToUpperInvariant(),
            selected.Record.DeviceId,
            selected.Record.Name,
            selected.Record.MachineType,
            selected.Record.IpAddress,
            exactHardwareAlreadyManaged?.CloudDeviceId,
            true,
            exactHardwareAlreadyManaged?.IsRemoteOnline ?? false,
            selected.SeenAtUtc,
            PrinterConnectionPreference.Local,
            selected,
            exactHardwareAlreadyManaged?.IsRemembered ?? false,
            PrinterLocalConnectionKind.Lan,
            selected.RemoteAddress,
            null);
    }

    public static ManagedPrinterDevice? ResolveSubmittedTarget(
        string? stableId,
        string? deviceId,
        IReadOnlyList<ManagedPrinterDevice> devices)
    {
        // A stableId match wins; otherwise deviceId is compared with SerialNumber, ignoring case.
        // Either blank input skips that lookup.
        var target = string.IsNullOrWhiteSpace(stableId)
            ? null
            : devices.FirstOrDefault(device =>
                string.Equals(device.StableId, stableId, StringComparison.OrdinalIgnoreCase));
        return target ?? (string.IsNullOrWhiteSpace(deviceId)
            ? null
            : devices.FirstOrDefault(device =>
                string.Equals(device.SerialNumber, deviceId, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool IsSameDevice(DiscoveredPrinter left, DiscoveredPrinter? right)
    {
        if (right is null)
        {
            return false;
        }

        // DeviceIds are compared only when both sides have one, so a printer that has an id still
        // matches one without an id when their IP addresses are equal.
        if (!string.IsNullOrWhiteSpace(left.Record.DeviceId)
            && !string.IsNullOrWhiteSpace(right.Record.DeviceId))
        {
            return string.Equals(left.Record.DeviceId, right.Record.DeviceId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(left.Record.IpAddress, right.Record.IpAddress, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasSameVisibleIdentity(
        DiscoveredPrinter left,
        DiscoveredPrinter right)
    {
        // Both the Record compared with == and the remote address, ignoring case, must match.
        return left.Record == right.Record
               && string.Equals(
                   left.RemoteAddress,
                   right.RemoteAddress,
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string DeviceKey(DiscoveredPrinter device)
    {
        // The prefixes stop an IP-based key from colliding with an id-based key that has the same
        // text.
        return string.IsNullOrWhiteSpace(device.Record.DeviceId)
            ? "ip:" + device.Record.IpAddress
            : "id:" + device.Record.DeviceId;
    }
}
