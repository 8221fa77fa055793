namespace Brinelor.Desktop.App.Services;

/// <summary>What the settings page shows about the slicer runtime (DesktopDiagnosticsPresentation).</summary>
public enum SlicerRuntimePresentationState
{
    Discovering,
    SelectionRequired,
    Ready,
    Unavailable
}
