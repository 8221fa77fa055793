/*
 * Result of an update check: channel, release sequence, nullable availability, changed component
 * ids, version and downgrade flag.
 */
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Services
{
    public sealed record DesktopUpdateCheckResult(string Channel,
        long ReleaseSequence,
        bool? IsUpdateAvailable,
        IReadOnlyList<string> ChangedComponentIds,
        string? ProductVersion = null,
        bool IsDowngrade = false);
}
