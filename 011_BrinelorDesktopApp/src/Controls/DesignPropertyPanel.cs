using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Property list for design objects.
/// </summary>
public sealed class DesignPropertyPanel : ContentControl
{
    /// <summary>
    /// Exposes the panel to accessibility tools as a plain control.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new ControlAutomationPeer(this);
}
