using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Overlay layer over a 3D viewport that holds the active camera's heading and attitude (degrees);
/// its children fill it, and a camera change redraws them so projected overlays follow the view.
/// </summary>
public class PpViewportProjectionPanel : Panel
{
    public static readonly StyledProperty<float> CameraHeadingProperty =
        AvaloniaProperty.Register<PpViewportProjectionPanel, float>(nameof(CameraHeading));

    public static readonly StyledProperty<float> CameraAttitudeProperty =
        AvaloniaProperty.Register<PpViewportProjectionPanel, float>(nameof(CameraAttitude));

    static PpViewportProjectionPanel()
    {
        AffectsArrange<PpViewportProjectionPanel>(CameraHeadingProperty, CameraAttitudeProperty);
        CameraHeadingProperty.Changed.AddClassHandler<PpViewportProjectionPanel>((panel, _) => panel.RedrawChildren());
        CameraAttitudeProperty.Changed.AddClassHandler<PpViewportProjectionPanel>((panel, _) => panel.RedrawChildren());
    }

    public float CameraHeading { get => GetValue(CameraHeadingProperty); set => SetValue(CameraHeadingProperty, value); }
    public float CameraAttitude { get => GetValue(CameraAttitudeProperty); set => SetValue(CameraAttitudeProperty, value); }

    private void RedrawChildren()
    {
        foreach (var child in Children) child.InvalidateVisual();
    }
}
