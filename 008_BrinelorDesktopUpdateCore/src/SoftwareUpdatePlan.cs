/*
 * Compares a feed with the active component set to build an update plan. Create pairs every feed
 * component with the active component of the same id, or with null. A pair counts as changed when
 * the component is new or differs in version or release sequence. Restart, download size and
 * downgrade are derived from these pairs.
 */
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public sealed record SoftwareComponentChange(SoftwareComponentRelease Target, ActivatedComponent? Current)
{
    public bool Changed => Current is null || Current.Version != Target.Version || Current.ReleaseSequence != Target.ReleaseSequence;
}

public sealed record SoftwareUpdatePlan(
    string ProductVersion,
    string? InstalledVersion,
    bool HasActivation,
    bool IsDowngrade,
    IReadOnlyList<SoftwareComponentChange> Components)
{
    public bool HasChanges => Components.Any(item => item.Changed);
    public bool RequiresRestart => Components.Any(item => item.Changed && item.Target.ComponentId == "app-core");
    /// <summary>
    /// Sums package sizes over changed components only, so changed packages of 10 and 20 bytes give
    /// 30.
    /// </summary>
    public long MaximumDownloadBytes => Components.Where(item => item.Changed).Sum(item => item.Target.PackageSize);

    public static SoftwareUpdatePlan Create(SoftwareFeed feed, ActivationState? current)
    {
        // Single throws unless the feed has exactly one app-core entry.
        var app = feed.Components.Single(item => item.ComponentId == "app-core");
        var currentApp = current?.Components.GetValueOrDefault("app-core");
        var changes = feed.Components
            .Select(item => new SoftwareComponentChange(item, current?.Components.GetValueOrDefault(item.ComponentId)))
            .ToArray();
        return new(
            FormatVersion(app.Version),
            currentApp is null ? null : FormatVersion(currentApp.Version),
            current is not null,
            changes.Any(item => item.Current is not null && (item.Target.ReleaseSequence < item.Current.ReleaseSequence || ComponentCompatibilitySolver.CompareVersions(item.Target.Version, item.Current.Version) < 0)),
            changes);
    }

    /// <summary>
    /// When the formatter declines, the raw string gets a "V" prefix, so "x" becomes "Vx".
    /// </summary>
    public static string FormatVersion(string version)
        => DesktopVersionDisplayFormatter.TryFormatComponentVersion(version, out var display)
            ? display
            : $"V{version}";
}
