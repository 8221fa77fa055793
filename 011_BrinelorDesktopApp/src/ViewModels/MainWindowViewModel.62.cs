using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Account;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.ViewModels;
using Brinelor.Desktop.Content.Workspace;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Protocol;
using Brinelor.Desktop.CloudStorage;
using Brinelor.Desktop.CloudStorage.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Jobs.Queue;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Printers.Models;
using Brinelor.Desktop.Printers.Ui;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Settings;
using Brinelor.Desktop.Slicing.Ui;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Core.Model;
using Brinelor.Desktop.Update.Ui;
using Brinelor.Desktop.App.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad.Editor3d;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace.Models;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.Input;
using System.Buffers;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.AiClient.Models;
using TorviNia.AiClient.Utilities;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Ai.Contracts;
using TorviNia.Ai.Contracts.Analysis;
using TorviNia.Core;
using TorviNia.Importing;
using AICommand = TorviNia.Ai.Contracts.AiApplicationCommand;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The source generator supplies the body of each partial property below and raises
    /// PropertyChanging and PropertyChanged around every real change. It also emits partial
    /// OnXxxChanging and OnXxxChanged hooks where side effects can be attached.
    /// </summary>
    [ObservableProperty]
    public partial string UsbPrinterSerialNumberDraft { get; set; } = string.Empty;

    /// <summary>
    /// Null means no peripheral is chosen.
    /// </summary>
    [ObservableProperty]
    public partial BlePeripheralCandidate? SelectedBlePeripheral { get; set; }

    /// <summary>
    /// The initial text comes from the localized resources at construction and is not refreshed by
    /// this property.
    /// </summary>
    [ObservableProperty]
    public partial string BleScanStatus { get; set; } = Texts.StatusBleScanReady;

    [ObservableProperty]
    public partial string DeviceDiscoveryDiagnosticsText { get; set; } = string.Empty;

    /// <summary>
    /// Null means no target is locked.
    /// </summary>
    [ObservableProperty]
    public partial PrintDispatchTarget? LockedPrintTarget { get; set; }

    [ObservableProperty]
    public partial string ProtocolStatus { get; set; } = Texts.StatusWaiting;

    [ObservableProperty]
    public partial bool IsWpcpLocalAccessVisible { get; set; }

    [ObservableProperty]
    public partial bool IsWpcpPrivateMode { get; set; }

    [ObservableProperty]
    public partial bool IsWpcpLocalAccessBusy { get; set; }

    [ObservableProperty]
    public partial string WpcpLocalAccessStatusText { get; set; } = Texts.WpcpLocalAccessDisabled;

    [ObservableProperty]
    public partial string DeviceRuntimeStatusText { get; set; } = Texts.StatusDeviceRuntimeReady;

    [ObservableProperty]
    public partial string DeviceRuntimeFileName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DeviceHotendText { get; set; } = Texts.StatusWaiting;

    [ObservableProperty]
    public partial string DeviceBedText { get; set; } = Texts.StatusWaiting;

    [ObservableProperty]
    public partial string DeviceRemainingText { get; set; } = Texts.StatusWaiting;

    /// <summary>
    /// Holds whatever number is assigned, and the setter does not clamp it to a range.
    /// </summary>
    [ObservableProperty]
    public partial double DeviceRuntimeProgressPercent { get; set; }

    [ObservableProperty]
    public partial bool IsDeviceRuntimeAvailable { get; set; }

    [ObservableProperty]
    public partial bool IsPrinterConnectionConfirmed { get; set; }

    [ObservableProperty]
    public partial bool IsAutomaticPrinterConnecting { get; set; }

    [ObservableProperty]
    public partial string DeviceControlStatusText { get; set; } = Texts.StatusDeviceIdle;

    /// <summary>
    /// Starts at 210 °C. The generated setter raises change notifications only when the value
    /// actually changes, so assigning the same number again does not notify bindings.
    /// </summary>
    [ObservableProperty]
    public partial int DeviceHotendTargetCelsius { get; set; } = 210;

    /// <summary>
    /// Starts at 60 °C. Like the hotend target, this is an int, so fractional degrees are never
    /// stored here.
    /// </summary>
    [ObservableProperty]
    public partial int DeviceBedTargetCelsius { get; set; } = 60;

    /// <summary>
    /// Starts at 10 mm. This is a double, unlike the integer temperature targets, so fractional
    /// step sizes can be held.
    /// </summary>
    [ObservableProperty]
    public partial double DeviceJogStepMillimeters { get; set; } = 10;

    /// <summary>
    /// Null means no file is chosen.
    /// </summary>
    [ObservableProperty]
    public partial DeviceFileListItem? SelectedDeviceFile { get; set; }

    [ObservableProperty]
    public partial bool IsDeviceFileOperationBusy { get; set; }

    /// <summary>
    /// This flag, the busy flag and the progress flag below are independent booleans. The setters
    /// do not keep them consistent with one another.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDeviceFileDeleteConfirmationOpen { get; set; }

    [ObservableProperty]
    public partial string DeviceFileDeleteConfirmationSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsDeviceFileDeleteDialogBusy { get; set; }

    [ObservableProperty]
    public partial bool IsDeviceFileDeleteProgressVisible { get; set; }

    /// <summary>
    /// The setter does not clamp this to a range, so it holds whatever number is assigned.
    /// </summary>
    [ObservableProperty]
    public partial double DeviceFileDeleteProgressPercent { get; set; }

    [ObservableProperty]
    public partial string DeviceFileDeleteProgressText { get; set; } = string.Empty;
}
