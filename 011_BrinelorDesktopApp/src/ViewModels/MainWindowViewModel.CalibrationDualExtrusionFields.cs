/*
 * Keeps the observable state for printer calibration and the dual-extrusion prime tower, with the
 * toolkit's source generator turning these fields into bindable properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Geometry;
using TorviNia.Importing;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Changing the busy flag also raises change notification for
    /// IsSliceStatusNotificationActuallyVisible, so bindings to that computed property refresh too.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsSliceStatusNotificationActuallyVisible))]
    [ObservableProperty]
    private bool _isPrinterCalibrationBusy;

    [ObservableProperty]
    private string _printerCalibrationStatusText = CalibrationText("Status.Idle", "Ready.");

    [ObservableProperty]
    private double _dualPrimeTowerSize = 35;

    /// <summary>
    /// The default is copied from a freshly created settings object rather than a literal, so it
    /// follows that object's default.
    /// </summary>
    [ObservableProperty]
    private double _dualPrimeTowerMinimumVolume = CuraDualExtrusionSettings.CreateX40Default().PrimeTowerMinimumVolume;

    [ObservableProperty]
    private string _dualExtrusionStatus = LoaderText("Loader.StatusTypeModel", "Open a 3MF or STL model.");
}
