/*
 * Holds observable state for device-file actions, printer confirmations and the G-code preview;
 * the toolkit generates a change-notifying property for each backing field, so bound views refresh
 * whenever a value changes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _deviceFileDeleteConfirmationHasError;

    /// <summary>
    /// Starts as Info, so feedback has a kind before any action sets one.
    /// </summary>
    [ObservableProperty]
    private PpNoticeKind _deviceFileFeedbackKind = PpNoticeKind.Info;

    [ObservableProperty]
    private double _deviceZOffsetDraft;

    [ObservableProperty]
    private bool _isStopPrinterConfirmationPending;

    [ObservableProperty]
    private bool _showExtrusionGeometry = true;

    /// <summary>
    /// Four kinds start hidden, Adhesion, Infill, Support and Other, because a HashSet keeps each
    /// repeated entry only once.
    /// </summary>
    [ObservableProperty]
    private IReadOnlySet<GCodeFeatureKind> _hiddenPreviewFeatures =
        new HashSet<GCodeFeatureKind>
        {
            GCodeFeatureKind.Adhesion,
            GCodeFeatureKind.Adhesion,
            GCodeFeatureKind.Infill,
            GCodeFeatureKind.Infill,
            GCodeFeatureKind.Support,
            GCodeFeatureKind.Support,
            GCodeFeatureKind.Other,
            GCodeFeatureKind.Other,
            GCodeFeatureKind.Other
        };
}
