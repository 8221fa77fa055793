using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Clipper2Lib;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.HostContracts;
using TorviNia.Geometry;
using PriraFen.Core;
using PriraFen.Modeling;
using System.Numerics;
using System.Net.Http;
using System;
using System.IO.Compression;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property (underscore dropped, first
    /// letter capitalised) that raises PropertyChanged only when the new value differs, which is
    /// what refreshes the bound view.
    /// </summary>
    [ObservableProperty]
    private double _modelPositionX;

    [ObservableProperty]
    private double _modelPositionY;

    [ObservableProperty]
    private double _modelPositionZ;

    [ObservableProperty]
    private double _modelRotationX;

    [ObservableProperty]
    private double _modelRotationY;

    [ObservableProperty]
    private double _modelRotationZ;

    /// <summary>
    /// Scale is held as a percentage, so 100 is the unscaled model; 50 halves that axis, and 200
    /// doubles it.
    /// </summary>
    [ObservableProperty]
    private double _modelScaleXPercent = 100;

    [ObservableProperty]
    private double _modelScaleYPercent = 100;

    [ObservableProperty]
    private double _modelScaleZPercent = 100;

    /// <summary>
    /// Size is stored per axis alongside scale, so a model 20 wide at 150 percent would show 30
    /// here.
    /// </summary>
    [ObservableProperty]
    private double _modelSizeX;

    [ObservableProperty]
    private double _modelSizeY;

    [ObservableProperty]
    private double _modelSizeZ;

    /// <summary>
    /// When true, the three scale percentages are meant to move together and keep the model's
    /// proportions.
    /// </summary>
    [ObservableProperty]
    private bool _isModelScaleRatioLocked;

    [ObservableProperty]
    private bool _isWorkspaceAdvancedInspectorOpen;

    [ObservableProperty]
    private string _engineStatus = "C# Avalonia shell ready. Workspace, lanes, task cards, import/export, and the C# slice bridge are live.";

    [ObservableProperty]
    private bool _isSliceStatusNotificationVisible;

    [ObservableProperty]
    private bool _isSliceStatusNotificationMinimized;

    /// <summary>
    /// The preview figures read "--" until a slice has produced real values.
    /// </summary>
    [ObservableProperty]
    private string _previewTotalTimeText = "--";

    [ObservableProperty]
    private string _previewFilamentLengthText = "--";

    [ObservableProperty]
    private string _previewLayerCountText = "--";

    /// <summary>
    /// The window starts at 38 percent and busy, so progress is visible before any slice has run.
    /// </summary>
    [ObservableProperty]
    private double _progressPercent = 38;

    [ObservableProperty]
    private bool _isBusy = true;

    [ObservableProperty]
    private bool _isLanDiscoveryBusy;

    [ObservableProperty]
    private bool _isGalleryBusy;

    [ObservableProperty]
    private DiscoveredPrinter? _selectedDiscoveredPrinter;

    [ObservableProperty]
    private ManagedPrinterDevice? _selectedManagedPrinter;

    [ObservableProperty]
    private PrinterDeviceCandidate? _selectedLocalDeviceCandidate;

    [ObservableProperty]
    private int _managedConnectionPreferenceIndex;

    [ObservableProperty]
    private string _managedPrinterNameDraft = string.Empty;

    [ObservableProperty]
    private bool _isManagedPrinterMutationBusy;

    /// <summary>
    /// Removing a managed printer takes a second step; this flag is true while that confirmation is
    /// pending.
    /// </summary>
    [ObservableProperty]
    private bool _isManagedPrinterRemoveConfirmationPending;

    [ObservableProperty]
    private string _managedPrinterMutationStatus = "Select one printer and choose an action.";

    [ObservableProperty]
    private SerialPortCandidate? _selectedSerialPort;
}
