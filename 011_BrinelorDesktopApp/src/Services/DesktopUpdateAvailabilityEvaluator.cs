/*
 * Compares an update feed with the installed activation state to report whether an update is
 * available, which components differ, the planned product version and whether it is a downgrade.
 */
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Services;

internal static class DesktopUpdateAvailabilityEvaluator
{
    internal static DesktopUpdateCheckResult Evaluate(SoftwareFeed feed, ActivationState? current)
    {
        ArgumentNullException.ThrowIfNull(feed);
        var plan = SoftwareUpdatePlan.Create(feed, current);
        // With no activation record, availability is reported as null (unknown) and no components
        // are listed.
        if (current is null)
        {
            return new DesktopUpdateCheckResult(feed.Channel, feed.ReleaseSequence, null, [], plan.ProductVersion, false);
        }
        // A component counts as changed when it is not installed, its version differs under
        // ordinal comparison, or its release sequence differs; for example, an installed 1.2 at
        // sequence 5 against a feed entry of 1.2 at sequence 6 is changed.
        var changed = feed.Components
            .Where(component => !current.Components.TryGetValue(component.ComponentId, out var installed)
                || !string.Equals(installed.Version, component.Version, StringComparison.Ordinal)
                || installed.ReleaseSequence != component.ReleaseSequence)
            .Select(component => component.ComponentId)
            .ToArray();
        // The downgrade flag is passed through only when at least one component changed.
        return changed.Length == 0
            ? new DesktopUpdateCheckResult(feed.Channel, feed.ReleaseSequence, false, [], plan.ProductVersion, false)
            : new DesktopUpdateCheckResult(feed.Channel, feed.ReleaseSequence, true, changed, plan.ProductVersion, plan.IsDowngrade);
    }
}
