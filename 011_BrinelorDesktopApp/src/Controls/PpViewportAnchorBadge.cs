using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Keyboard-reachable tertiary anchor that requests a camera choice.</summary>
public sealed class PpViewportAnchorBadge : ContentControl
{
    /// <summary>
    /// A plain control peer so automation tools can reach the badge.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ControlAutomationPeer(this);
}
