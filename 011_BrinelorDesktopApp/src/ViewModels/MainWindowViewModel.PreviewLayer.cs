using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The preview layer modes, in the order of PreviewLayerDisplayModes.</summary>
public enum PreviewLayerDisplayMode
{
    CurrentLayer,
    AllLayers
}

public sealed partial class MainWindowViewModel
{
    /// <summary>The current preview layer changed: every per-layer figure of the preview panel follows it.</summary>
    private void NotifyCurrentPreviewLayerQuantities()
    {
        OnPropertyChanged(nameof(PreviewMaximumMove));
        OnPropertyChanged(nameof(PreviewCurrentLayerIndexValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerZValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerSegmentCountValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerMoveBreakdownValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerPathLengthValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerRetractionCountValue));
        OnPropertyChanged(nameof(PreviewCurrentLayerVisibleCountValue));
    }

    /// <summary>
    /// A passing geometry analysis for the quick-print audit (a closed 20 mm cube on a 220 mm
    /// plate); the label keeps two fixtures apart by their build-volume message.
    /// </summary>
    private static QuickPrintGeometryAnalysis CreateQuickPrintGeometryFixture(string label) =>
        new(
            new BuildVolume(220, 220, 250),
            true,
            label,
            new WorkspaceMeshTopology(8, 12, 0, 0, 0, 1, 8000),
            0,
            0,
            0,
            0);
}
