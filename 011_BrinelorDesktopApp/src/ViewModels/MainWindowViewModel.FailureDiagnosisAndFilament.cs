/*
 * Handles several parts of the main window: the default CAD editor mode choice, saving template
 * preferences, the failure diagnosis panel with its links to academy guides, and printer filament
 * and firmware maintenance. Editor mode options are built once from the CAD editor's options, and
 * choosing one saves it through the application settings save queue. A failure symptom id maps to
 * a prefix for localized resource keys and to an article id prefix used to find an academy guide.
 * The filament and firmware commands check a computed Can* property, set a busy flag, call the
 * printer manager and report a DesktopDisplayMessage status. Their finally blocks clear the busy
 * flag and raise change notifications so the Can* properties are read again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Firmware;
using PriraFen.Core.Printers.Legacy.Belraren;
using TorviNia.HostContracts;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Built on first read and cached in _defaultCadEditorModeOptions, so every later read returns
    /// the same PpTabItem instances.
    /// </summary>
    public IReadOnlyList<PpTabItem> DefaultCadEditorModeOptions =>
        _defaultCadEditorModeOptions ??= CreateDefaultEditorModeOptions();

    /// <summary>
    /// Keeps only the Simple and Professional options, in source order. PersistCadEditorMode
    /// indexes this array with (int)mode, so the array order must match the numeric values of those
    /// two enum members.
    /// </summary>
    private IReadOnlyList<PpTabItem> CreateDefaultEditorModeOptions() =>
        CadEditor.EditorModeOptions
            .Where(static source => source.Value is "Simple" or "Professional")
            .Select(source =>
            {
                // The mode name is stored as the item's Value, and the DefaultCadEditorModeOption
                // setter parses it back into the preference enum.
                var item = new PpTabItem(source.Label, null, true, $"Settings.Design.EditorMode.{source.Value}", source.Value);
                // Any property change on the source option copies its current Label onto the tab
                // item, so the tab text follows relabelling.
                source.PropertyChanged += (_, _) =>
                {
                    item.UpdateDisplayLabel(source.Label);
                };
                return item;
            })
            .ToArray();

    public PpTabItem? DefaultCadEditorModeOption
    {
        get => _defaultCadEditorModeOption;
        set
        {
            // A null value, or choosing the item that is already selected, is ignored so the same
            // mode is not queued for saving again.
            if (value is null || ReferenceEquals(value, _defaultCadEditorModeOption))
            {
                return;
            }

            // A Value that does not parse as a preference falls back to Simple. The setter leaves
            // the backing field alone, and PersistCadEditorMode assigns it and raises the change.
            PersistCadEditorMode(Enum.TryParse<DesktopCadEditorModePreference>(value.Value as string, out var preference)
                ? preference
                : DesktopCadEditorModePreference.Simple);
        }
    }

    /// <summary>
    /// Each persistence handler queues a save on the shared settings queue and hands the returned
    /// task to ObserveImmediateApplicationSettingsPersistenceAsync instead of awaiting it.
    /// </summary>
    private void PersistRecentTemplateFonts(object? sender, IReadOnlyList<DesktopTemplateFontPreference> fonts) =>
        ObserveImmediateApplicationSettingsPersistenceAsync(_applicationSettingsSaveQueue.QueueRecentTemplateFontsAsync(fonts));

    /// <summary>
    /// ToArray copies each favorites collection, so the queued save holds a snapshot even if the
    /// collections change later.
    /// </summary>
    private void PersistTemplateFavorites(object? sender, TemplateFavorites favorites) =>
        ObserveImmediateApplicationSettingsPersistenceAsync(_applicationSettingsSaveQueue.QueueTemplateFavoritesAsync(
            favorites.FavoriteFonts.ToArray(),
            favorites.RecentPatterns.ToArray(),
            favorites.FavoritePatterns.ToArray()));

    private void PersistTemplateAccent(object? sender, string color) =>
        ObserveImmediateApplicationSettingsPersistenceAsync(_applicationSettingsSaveQueue.QueueTemplateAccentAsync(color));

    private void PersistCadEditorMode(DesktopCadEditorModePreference mode)
    {
        // Any other mode value is dropped here, which also keeps the array index below within the
        // two options.
        if (mode is not (DesktopCadEditorModePreference.Simple or DesktopCadEditorModePreference.Professional))
        {
            return;
        }

        // Writes the field directly rather than through the property setter, because the setter
        // would call this method again.
        _defaultCadEditorModeOption = DefaultCadEditorModeOptions[(int)mode];
        OnPropertyChanged(nameof(DefaultCadEditorModeOption));
        ObserveImmediateApplicationSettingsPersistenceAsync(_applicationSettingsSaveQueue.QueueEditorModeAsync(mode));
    }

    /// <summary>
    /// False for "overhang" and for no selection, because those have no guide prefix even though
    /// overhang has diagnosis texts.
    /// </summary>
    public bool HasFailureDiagnosisTutorial => FailureDiagnosisGuidePrefix is not null;

    /// <summary>
    /// "warp" and "adhesion" lead to the same first-layer guide prefix.
    /// </summary>
    private string? FailureDiagnosisGuidePrefix => _selectedFailureDiagnosisId switch
    {
        "warp" or "adhesion" => "kb-first-layer-master-",
        "stringing" => "kb-stringing-surface-quality-",
        "shift" => "kb-layer-shift-dimension-",
        "clog" => "kb-extrusion-clog-master-",
        _ => null
    };

    /// <summary>
    /// A missing printer, material or process is replaced by its own localized placeholder before
    /// formatting.
    /// </summary>
    public string FailureDiagnosisContext => Texts.Format(
        "FailureDiagnosis.Context",
        SelectedPrinter?.DisplayName ?? Texts["FailureDiagnosis.Context.NoPrinter"],
        SelectedMaterial?.DisplayName ?? Texts["FailureDiagnosis.Context.NoMaterial"],
        SelectedQuality?.DisplayName ?? Texts["FailureDiagnosis.Context.NoProcess"]);

    [RelayCommand]
    private void CloseFailureDiagnosis()
    {
        // The suggestion is hidden as well, so the panel shows no earlier suggestion until a
        // symptom is picked again.
        IsFailureDiagnosisOpen = false;
        IsFailureDiagnosisSuggestionVisible = false;
    }

    /// <summary>
    /// Accepts six symptom ids. Null or unknown ids give null, and SelectFailureSymptom treats that
    /// as a no-op.
    /// </summary>
    private static string? FailureDiagnosisResourcePrefix(string? symptomId) => symptomId switch
    {
        "warp" => "FailureDiagnosis.Warp",
        "stringing" => "FailureDiagnosis.Stringing",
        "shift" => "FailureDiagnosis.LayerShift",
        "clog" => "FailureDiagnosis.Clog",
        "adhesion" => "FailureDiagnosis.Adhesion",
        "overhang" => "FailureDiagnosis.Overhang",
        _ => null
    };

    private void ApplyLocalizedFailureDiagnosis(string prefix)
    {
        // Keys are built by appending a suffix to the prefix, for example "FailureDiagnosis.Warp"
        // plus ".Title" gives "FailureDiagnosis.Warp.Title".
        FailureDiagnosisTitle = Texts[$"{prefix}.Title"];
        FailureDiagnosisSubtitle = Texts[$"{prefix}.Subtitle"];
        FailureDiagnosisCauses = Texts[$"{prefix}.Causes"];
        FailureDiagnosisSuggestion = Texts[$"{prefix}.Suggestion"];
        FailureDiagnosisSearchTerm = Texts[$"{prefix}.Search"];
    }

    private void RefreshFailureDiagnosisTextPresentation()
    {
        OnPropertyChanged(nameof(FailureDiagnosisContext));
        // With no symptom selected, only the context text is re-announced.
        if (_selectedFailureDiagnosisId is { } selected && FailureDiagnosisResourcePrefix(selected) is { } prefix)
        {
            ApplyLocalizedFailureDiagnosis(prefix);
        }
    }

    [RelayCommand]
    private void SelectFailureSymptom(string? symptomId)
    {
        var prefix = FailureDiagnosisResourcePrefix(symptomId);
        if (prefix is null)
        {
            return;
        }

        // The id is stored before the notifications because both HasFailureDiagnosisTutorial and
        // the command's CanExecute read it.
        _selectedFailureDiagnosisId = symptomId;
        OnPropertyChanged(nameof(HasFailureDiagnosisTutorial));
        OpenFailureDiagnosisTutorialCommand.NotifyCanExecuteChanged();
        ApplyLocalizedFailureDiagnosis(prefix);
        IsFailureDiagnosisSuggestionVisible = true;
    }

    /// <summary>
    /// CanExecute is bound to HasFailureDiagnosisTutorial, and the check inside repeats it for
    /// callers that invoke the method directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFailureDiagnosisTutorial))]
    private async Task OpenFailureDiagnosisTutorialAsync(CancellationToken cancellationToken)
    {
        if (!HasFailureDiagnosisTutorial)
        {
            return;
        }

        // The panel closes first, and the guide is chosen only after navigation to the academy
        // page has finished.
        IsFailureDiagnosisOpen = false;
        await NavigateAsync("academy", cancellationToken);
        OpenAcademyGuide(FailureDiagnosisGuidePrefix);
    }

    private void OpenAcademyGuide(string? prefix)
    {
        // Clears the academy search and closes its catalog and article views, so the selected
        // guide is not hidden by earlier state.
        AcademySearch = string.Empty;
        IsAcademyCatalogOpen = false;
        IsAcademyArticleOpen = false;
        SelectedAcademyArticle = null;
        // Takes the first article whose Id starts with the prefix using an ordinal comparison. For
        // "clog" that is the first Id starting with "kb-extrusion-clog-master-".
        var item = prefix is null ? null : AcademyArticles.FirstOrDefault(article => article.Id.StartsWith(prefix, StringComparison.Ordinal));
        if (item is not null)
        {
            SelectAcademyArticle(item);
        }
        else
        {
            // A null prefix or no matching article leaves the academy showing a localized
            // unavailable message.
            AcademyStatus = Texts["Academy.GuideUnavailable"];
        }
    }

    public bool IsPrinterFilamentManagementVisible => _printerManagerCapabilities.CanManageFilament;

    /// <summary>
    /// Starting needs the device to be in an idle control state and not locked by a fault, in
    /// addition to the shared busy and debug checks.
    /// </summary>
    public bool CanStartPrinterFilamentOperation =>
        !IsBusy
        && !IsDebugPresentationActive
        && !IsPrinterFilamentOperationBusy
        && _printerManagerCapabilities.CanManageFilament
        && !IsDeviceControlLockedByFault
        && IsIdleControlState(_lastDeviceRuntimeState);

    /// <summary>
    /// While a start confirmation is pending, the same button shows confirm wording, which makes
    /// starting a two-step action.
    /// </summary>
    public string StartPrinterFilamentOperationButtonText =>
        Texts[IsPrinterFilamentConfirmationPending ? "Device.Filament.Runtime.Action.ConfirmStart" : "Device.Filament.Runtime.Action.Start"];

    public string PrinterFilamentTitleText => Texts["Device.FilamentMaintenance"];

    public string PrinterFilamentTypeText => Texts["Device.FilamentType"];

    /// <summary>
    /// Refresh needs any nonzero operation id, while stop needs a positive id and a locked print
    /// target using the WpcpV2 protocol.
    /// </summary>
    public bool CanRefreshPrinterFilamentOperation =>
        !IsBusy && !IsDebugPresentationActive && !IsPrinterFilamentOperationBusy && _activePrinterFilamentOperationId != 0;

    public bool CanStopPrinterFilamentOperation =>
        !IsBusy
        && !IsDebugPresentationActive
        && !IsPrinterFilamentOperationBusy
        && _activePrinterFilamentOperationId > 0
        && LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.WpcpV2;

    [RelayCommand]
    private async Task RefreshPrinterFilamentOperationAsync(CancellationToken cancellationToken)
    {
        if (!CanRefreshPrinterFilamentOperation)
        {
            return;
        }

        IsPrinterFilamentOperationBusy = true;
        try
        {
            // Reads the state of the operation tracked by _activePrinterFilamentOperationId. A
            // null snapshot reports an empty result, and the finally block still runs after that
            // return.
            var snapshot = await _printerManager.ReadFilamentOperationAsync(_activePrinterFilamentOperationId, cancellationToken);
            if (snapshot is null)
            {
                SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.RefreshEmpty"));
                return;
            }

            var phaseText = PrinterFilamentPresentation.Phase(snapshot.Phase);
            if (string.IsNullOrWhiteSpace(snapshot.Error))
            {
                SetPrinterFilamentStatus(phaseText);
            }
            else
            {
                // The raw device error goes only to the trace log. The user sees the phase text
                // wrapped in the device-error message.
                System.Diagnostics.Trace.TraceWarning($"Printer filament device error: {snapshot.Error}");
                SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.State.DeviceError", phaseText));
            }

            // The id is cleared only for an inactive operation in the Completed phase. Other
            // finished phases keep the id, so refresh stays available.
            if (snapshot is not null
                && !snapshot.IsActive
                && snapshot.Phase is FilamentOperationPhase.Completed)
            {
                _activePrinterFilamentOperationId = 0;
            }
        }
        catch (OperationCanceledException)
        {
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.RefreshCancelled"));
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError($"Printer filament refresh failed: {exception}");
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.RefreshFailed", PrinterFilamentPresentation.Failure(exception)));
        }
        finally
        {
            // Runs on success, early return, cancellation and failure, so the busy flag never
            // stays set after a refresh.
            IsPrinterFilamentOperationBusy = false;
            NotifyPrinterFilamentState();
        }
    }

    [RelayCommand]
    private async Task StopPrinterFilamentOperationAsync(CancellationToken cancellationToken)
    {
        if (!CanStopPrinterFilamentOperation)
        {
            return;
        }

        IsPrinterFilamentOperationBusy = true;
        SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.Stopping"));
        try
        {
            // A false result means the printer rejected the stop. The operation id is kept, so a
            // later refresh can read its final state.
            var accepted = await _printerManager.StopFilamentOperationAsync(cancellationToken);
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource(accepted
                ? "Device.Filament.Runtime.StopAccepted"
                : "Device.Filament.Runtime.StopRejected"));
        }
        catch (OperationCanceledException)
        {
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.StopCancelled"));
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError($"Printer filament stop failed: {exception}");
            SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.StopFailed", PrinterFilamentPresentation.Failure(exception)));
        }
        finally
        {
            IsPrinterFilamentOperationBusy = false;
            NotifyPrinterFilamentState();
        }
    }

    private async Task ExpirePrinterFilamentConfirmationAsync(DateTimeOffset expectedExpiry)
    {
        // The wait has no cancellation token, so it always runs its full ten seconds before the
        // check.
        await Task.Delay(TimeSpan.FromSeconds(10));
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Clears the pending confirmation only if it is still pending, its expiry is the one
            // this timer was started for, and that time has passed. A confirmation restarted with
            // a new expiry therefore makes this older timer do nothing.
            if (IsPrinterFilamentConfirmationPending
                && _printerFilamentConfirmationExpiresAt == expectedExpiry
                && DateTimeOffset.UtcNow >= expectedExpiry)
            {
                IsPrinterFilamentConfirmationPending = false;
                SetPrinterFilamentStatus(DesktopDisplayMessage.Resource("Device.Filament.Runtime.ConfirmationExpired"));
            }
        });
    }

    private void ResetPrinterFilamentState()
    {
        // Forgets the tracked operation and any pending confirmation, then sets the status from
        // whether the printer manager can manage filament.
        _activePrinterFilamentOperationId = 0;
        _printerFilamentConfirmationExpiresAt = default;
        IsPrinterFilamentConfirmationPending = false;
        SetPrinterFilamentStatus(DesktopDisplayMessage.Resource(_printerManagerCapabilities.CanManageFilament
            ? "Device.Filament.Runtime.Ready"
            : "Device.Filament.Runtime.Unsupported"));
        NotifyPrinterFilamentState();
    }

    private void SetPrinterFilamentStatus(DesktopDisplayMessage message)
    {
        // The unformatted message is kept so RefreshPrinterFilamentTextPresentation can format it
        // again with the current Texts.
        _printerFilamentStatusMessage = message;
        PrinterFilamentStatusText = message.Format(Texts);
    }

    private void RefreshPrinterFilamentTextPresentation()
    {
        foreach (var option in PrinterFilamentActions)
        {
            // Each action's label and description come from its enum value and are formatted with
            // the current Texts.
            var (label, description) = PrinterFilamentPresentation.OperationText(option.Value);
            option.RefreshText(label.Format(Texts), description.Format(Texts));
        }

        // Chooses the first action and material when none is selected, which requires both lists
        // to be non-empty.
        SelectedPrinterFilamentAction ??= PrinterFilamentActions[0];
        SelectedPrinterFilamentMaterial ??= PrinterFilamentMaterials[0];
        PrinterFilamentStatusText = _printerFilamentStatusMessage.Format(Texts);
        OnPropertyChanged(nameof(StartPrinterFilamentOperationButtonText));
        OnPropertyChanged(nameof(PrinterFilamentTitleText));
        OnPropertyChanged(nameof(PrinterFilamentTypeText));
    }

    /// <summary>
    /// These properties are computed on read and have no change notifications of their own, so
    /// every state change must raise them here.
    /// </summary>
    private void NotifyPrinterFilamentState()
    {
        OnPropertyChanged(nameof(IsPrinterFilamentManagementVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentCardVisible));
        OnPropertyChanged(nameof(IsDeviceFilamentScreenHintVisible));
        OnPropertyChanged(nameof(CanStartPrinterFilamentOperation));
        OnPropertyChanged(nameof(CanRefreshPrinterFilamentOperation));
        OnPropertyChanged(nameof(CanStopPrinterFilamentOperation));
        OnPropertyChanged(nameof(StartPrinterFilamentOperationButtonText));
    }

    /// <summary>
    /// Firmware visibility and checks depend only on the capability flag and the busy state, with
    /// no device runtime condition.
    /// </summary>
    public bool IsPrinterFirmwareManagementVisible => _printerManagerCapabilities.CanCheckFirmwareUpdates;

    public bool CanCheckPrinterFirmwareUpdates =>
        !IsBusy
        && !IsDebugPresentationActive
        && !IsPrinterFirmwareOperationBusy
        && _printerManagerCapabilities.CanCheckFirmwareUpdates;

    /// <summary>
    /// Both channel checks go through CanUpdatePrinterFirmware with their own FirmwareChannel.
    /// </summary>
    public bool CanUpdatePrinterMotorFirmware => CanUpdatePrinterFirmware(FirmwareChannel.Motor);

    public bool CanUpdatePrinterWifiFirmware => CanUpdatePrinterFirmware(FirmwareChannel.Wifi);

    /// <summary>
    /// Cancelling is offered exactly while a firmware operation is busy.
    /// </summary>
    public bool CanCancelPrinterFirmwareOperation => IsPrinterFirmwareOperationBusy;

    /// <summary>
    /// Joins the motor, Wi-Fi and catalog status texts, giving text of the form "A · B · C".
    /// </summary>
    public string PrinterFirmwareAutomationText =>
        string.Join(" · ", PrinterMotorFirmwareText, PrinterWifiFirmwareText, PrinterFirmwareCatalogStatusText);

    /// <summary>
    /// The time comparison runs each time the text is read, so the confirm wording only lasts while
    /// the channel matches the pending one and the expiry has not passed.
    /// </summary>
    public string PrinterMotorFirmwareButtonText =>
        _pendingPrinterFirmwareChannel == FirmwareChannel.Motor && DateTimeOffset.UtcNow <= _printerFirmwareConfirmationExpiresAt
            ? Texts["Device.ConfirmFirmwareUpdate"]
            : Texts["Device.UpdateMotorFirmware"];

    public string PrinterWifiFirmwareButtonText =>
        _pendingPrinterFirmwareChannel == FirmwareChannel.Wifi && DateTimeOffset.UtcNow <= _printerFirmwareConfirmationExpiresAt
            ? Texts["Device.ConfirmFirmwareUpdate"]
            : Texts["Device.UpdateWifiFirmware"];

    [RelayCommand]
    private async Task CheckPrinterFirmwareUpdatesAsync(CancellationToken cancellationToken)
    {
        // Any failed check, including a busy operation, reports the Unsupported status and starts
        // no check.
        if (!CanCheckPrinterFirmwareUpdates)
        {
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Unsupported"));
            return;
        }

        IsPrinterFirmwareOperationBusy = true;
        SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Checking"));
        try
        {
            var context = await _printerManager.CheckFirmwareUpdatesAsync(cancellationToken);
            // A null context marks the inventory as missing and both channels as unreadable.
            if (context is null)
            {
                SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.InventoryMissing"));
                SetPrinterFirmwareChannelStatus(FirmwareChannel.Motor, DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unreadable"));
                SetPrinterFirmwareChannelStatus(FirmwareChannel.Wifi, DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unreadable"));
                return;
            }

            ApplyPrinterFirmwareContext(context);
            // The motor channel is asked first. The Wi-Fi channel is asked only when motor returns
            // no active request, so at most one request is kept.
            _activePrinterFirmwareRequest = await _printerManager.GetActiveFirmwareRequestAsync(context, FirmwareChannel.Motor, cancellationToken)
                ?? await _printerManager.GetActiveFirmwareRequestAsync(context, FirmwareChannel.Wifi, cancellationToken);
            // A restored firmware session replaces the catalog summary with a message naming that
            // session's channel.
            SetPrinterFirmwareCatalogStatus(_activePrinterFirmwareRequest is null
                ? PrinterFirmwarePresentation.CatalogStatus(context)
                : DesktopDisplayMessage.Resource("Device.Firmware.Runtime.SessionRestored", PrinterFirmwarePresentation.Channel(_activePrinterFirmwareRequest.Channel)));
        }
        catch (OperationCanceledException)
        {
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.CheckCancelled"));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            System.Diagnostics.Trace.TraceError($"Printer firmware check failed: {exception}");
            SetPrinterFirmwareCatalogStatus(PrinterFirmwarePresentation.Failure(exception));
        }
        finally
        {
            IsPrinterFirmwareOperationBusy = false;
            NotifyPrinterFirmwareState();
        }
    }
}
