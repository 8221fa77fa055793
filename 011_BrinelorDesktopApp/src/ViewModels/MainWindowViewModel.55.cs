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
    /// CommunityToolkit.Mvvm generates a public property from each field marked this way, raising
    /// change notifications and calling any matching partial On...Changed hook.
    /// </summary>
    [ObservableProperty]
    private bool _isPrinterCalibrationBusy;

    [ObservableProperty]
    private string _printerCalibrationStatusText = CalibrationText("Status.Idle", "Ready.");

    [ObservableProperty]
    private bool _isFilamentSlotPanelExpanded;

    [ObservableProperty]
    private PrinterProfileOption? _selectedPrinter;

    [ObservableProperty]
    private SlicerPresetOption? _selectedMaterial;

    /// <summary>
    /// Starts on the first default slot, so this selection is never null, unlike the remap source
    /// below.
    /// </summary>
    [ObservableProperty]
    private FilamentSlotOption _selectedFilamentSlot = FilamentSlots.Defaults[0];

    [ObservableProperty]
    private FilamentSlotOption? _selectedRemapSourceSlot;

    [ObservableProperty]
    private SlicerPresetOption? _selectedQuality;

    [ObservableProperty]
    private SlicerPresetOption? _selectedOrcaBedType;

    /// <summary>
    /// The preset value and its option form both start at Balanced, so they agree before any
    /// selection is made.
    /// </summary>
    [ObservableProperty]
    private SlicerParameterPreset _selectedParameterPreset = Slicing.SlicerParameterPreset.Balanced;

    /// <summary>
    /// Built from the same Balanced value as the field above so the picker shows the preset in use.
    /// </summary>
    [ObservableProperty]
    private ParameterPresetOption _selectedParameterPresetOption = BuiltInPresetOption(Slicing.SlicerParameterPreset.Balanced);

    [ObservableProperty]
    private ParameterPresetOption? _selectedMainParameterPresetOption;

    [ObservableProperty]
    private string _parameterPresetName = string.Empty;

    [ObservableProperty]
    private bool _dualPrimeTowerEnabled;

    /// <summary>
    /// Tower size, position and switch retraction start from these fixed values until the user
    /// edits them.
    /// </summary>
    [ObservableProperty]
    private double _dualPrimeTowerSize = 35;

    /// <summary>
    /// Defaults to the shared prime volume constant from DualFilamentRemapPreparer.
    /// </summary>
    [ObservableProperty]
    private double _dualPrimeTowerMinimumVolume = Slicing.DualFilamentRemapPreparer.DefaultPrimeVolumeMillimetersCubed;

    [ObservableProperty]
    private double _dualPrimeTowerPositionX = 170;

    [ObservableProperty]
    private double _dualPrimeTowerPositionY = 140;

    [ObservableProperty]
    private bool _dualPrimeTowerWipeEnabled;

    [ObservableProperty]
    private bool _dualPrimeTowerBrimEnabled;

    [ObservableProperty]
    private bool _dualOozeShieldEnabled;

    [ObservableProperty]
    private double _dualSwitchRetractionAmount = 0.8;

    [ObservableProperty]
    private string _dualExtrusionStatus = LoaderText("Loader.StatusTypeModel", "Open a 3MF or STL model.");

    /// <summary>
    /// Page key string, starting on "slice"; the Is...Page flags below are separate generated
    /// properties and are not set from it here.
    /// </summary>
    [ObservableProperty]
    private string _currentPage = "slice";

    [ObservableProperty]
    private DesktopPageViewModel _currentPageViewModel;

    [ObservableProperty]
    private bool _isSlicingPage;

    [ObservableProperty]
    private bool _isDevicePage;

    [ObservableProperty]
    private bool _isQueuePage;

    [ObservableProperty]
    private bool _isHistoryPage;

    [ObservableProperty]
    private bool _isHomePage;

    [ObservableProperty]
    private bool _isLibraryPage;

    [ObservableProperty]
    private bool _isDesignPage;

    [ObservableProperty]
    private bool _isAcademyPage;

    [ObservableProperty]
    private bool _isProfilePage;
}
