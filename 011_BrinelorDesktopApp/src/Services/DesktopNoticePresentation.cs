using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Services;

/// <summary>The state a workbench notice shows for a slice result.</summary>
internal static class DesktopNoticePresentation
{
    /// <summary>
    /// In the order of the notice title: a stale artifact first, then work in progress, then a
    /// failure, then a ready artifact; otherwise plain information.
    /// </summary>
    internal static PpWorkbenchNoticeState ResolveState(bool isStale, bool isBusy, bool hasFailed, bool isReady) =>
        isStale ? PpWorkbenchNoticeState.Stale :
        isBusy ? PpWorkbenchNoticeState.Running :
        hasFailed ? PpWorkbenchNoticeState.Failed :
        isReady ? PpWorkbenchNoticeState.Completed :
        PpWorkbenchNoticeState.Information;
}
