using System.Globalization;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl
{
    /// <summary>
    /// Automation value of the viewport: the control-pixel position "x,y" of the gizmo centre (the
    /// selection's rotation pivot, where the centre anchor sits); null while no anchor is shown.
    /// </summary>
    internal string? GetAutomationGizmoCoordinates()
    {
        if (_gizmoCenterAnchor is not { IsVisible: true } anchor)
        {
            return null;
        }

        var x = Canvas.GetLeft(anchor) + anchor.Width / 2;
        var y = Canvas.GetTop(anchor) + anchor.Height / 2;
        return string.Create(CultureInfo.InvariantCulture, $"{x:0.##},{y:0.##}");
    }
}
