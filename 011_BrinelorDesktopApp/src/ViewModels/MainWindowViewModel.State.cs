/*
 * Holds the main window's G-code preview state as observable fields. The CommunityToolkit.Mvvm
 * generator turns each field into a public property that raises change notifications when set.
 * Layer and move positions start at 1. Display strings start as a label followed by a dash
 * placeholder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core;
using TorviNia.Geometry;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{

    [ObservableProperty]
    private double _previewClipNormalX = 1;

    /// <summary>
    /// Layer and move positions are held as double rather than int. They start at 1, while the
    /// minimum preview layer defaults to 0.
    /// </summary>
    [ObservableProperty]
    private double _selectedLayerIndex = 1;

    [ObservableProperty]
    private double _minimumPreviewLayerIndex;

    [ObservableProperty]
    private double _selectedPreviewMoveIndex = 1;

    /// <summary>
    /// The dash stands for a total or value that is not yet known, as in "Move 1/-".
    /// </summary>
    [ObservableProperty]
    private string _previewMoveText = "Move 1/-";

    [ObservableProperty]
    private string _previewLayerText = "Layer 1 of - video plan";

    [ObservableProperty]
    private string _previewLayerHeightText = "Layer height -";

    [ObservableProperty]
    private string _previewLayerMotionTimeText = "Layer time -";

    [ObservableProperty]
    private string _previewToolText = "Tool -";

    /// <summary>
    /// Preview coloring starts in Feature mode.
    /// </summary>
    [ObservableProperty]
    private GCodePreviewColorMode _previewColorMode = GCodePreviewColorMode.Feature;

    [ObservableProperty]
    private string _previewSpeedText = "Print speed -";

    [ObservableProperty]
    private string _previewTemperatureText = "Temperature -";

    [ObservableProperty]
    private string _previewFanText = "Fan -";

    [ObservableProperty]
    private string _previewVolumetricFlowText = "Vol. speed -";

    [ObservableProperty]
    private string _previewLineWidthText = "Line width -";

    [ObservableProperty]
    private string _previewAccelerationText = "Acceleration -";

    [ObservableProperty]
    private string _previewJerkText = "Jerk -";

    [ObservableProperty]
    private string _previewPressureAdvanceText = "Pressure advance -";

    [ObservableProperty]
    private string _previewSourceLocationText = "Source: G-code";

    /// <summary>
    /// Unlike the other preview texts, the source command text starts empty, with no label or
    /// placeholder.
    /// </summary>
    [ObservableProperty]
    private string _previewSourceCommandText = string.Empty;

    [ObservableProperty]
    private string _previewRetractionText = "Retraction -";
}
