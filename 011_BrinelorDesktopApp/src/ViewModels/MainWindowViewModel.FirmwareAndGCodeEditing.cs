/*
 * Runs three groups of main-window behaviour: a two-step printer firmware update, swapping in
 * placeholder gallery and modifier content for screenshots, and applying or undoing hand-edited
 * G-code along with bed temperature summaries. A firmware update needs two presses on the same
 * channel within ten seconds; the second press submits through the printer manager and streams
 * monitor snapshots into status text. Firmware status is stored as DesktopDisplayMessage values,
 * so it can be reformatted against Texts later. The G-code edit and restore paths share the
 * _sliceOperationActive guard with slicing. They re-check the editor source after each await and
 * only then commit the new preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Firmware;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    #region Printer firmware workflow
    [RelayCommand]
    private async Task UpdatePrinterFirmwareAsync(string channel, CancellationToken cancellationToken)
    {
        // Any value other than "wifi" in any letter case, null included, selects the motor
        // channel.
        var selectedChannel = string.Equals(channel, "wifi", StringComparison.OrdinalIgnoreCase)
            ? FirmwareChannel.Wifi
            : FirmwareChannel.Motor;
        // The prerequisites are checked again on every press, so an update that became unavailable
        // while a confirmation was armed is refused on the second press.
        if (!CanUpdatePrinterFirmware(selectedChannel) || _printerFirmwareContext is null)
        {
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.UpdatePrerequisite"));
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // A first press, a press on the other channel, or a press after the window has closed only
        // arms a confirmation. For example, motor at 0 s arms until 10 s. Motor again at 4 s
        // proceeds. Wifi at 4 s re-arms for wifi and drops the motor window.
        if (_pendingPrinterFirmwareChannel != selectedChannel || now > _printerFirmwareConfirmationExpiresAt)
        {
            _pendingPrinterFirmwareChannel = selectedChannel;
            _printerFirmwareConfirmationExpiresAt = now.AddSeconds(10);
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Confirm", PrinterFirmwarePresentation.Channel(selectedChannel)));
            NotifyPrinterFirmwareState();
            // Not awaited; the exact stamp is passed so that this timer cannot clear a later
            // confirmation that replaced it.
            _ = ExpirePrinterFirmwareConfirmationAsync(selectedChannel, _printerFirmwareConfirmationExpiresAt);
            return;
        }
        // The confirmation is used up before the debug check, so an attempt blocked in debug
        // presentation needs a fresh pair of presses.
        _pendingPrinterFirmwareChannel = null;
        NotifyPrinterFirmwareState();
        if (IsDebugPresentationActive)
        {
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.DebugBlocked"));
            return;
        }

        IsPrinterFirmwareOperationBusy = true;
        _printerFirmwareOperationCancellation?.Dispose();
        // Linking means both the command's own token and a Cancel on the stored source (from
        // ResetPrinterFirmwareState) stop the submit and the monitor loop.
        _printerFirmwareOperationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var operationToken = _printerFirmwareOperationCancellation.Token;
        try
        {
            var (request, submitResult) = await _printerManager!.SubmitFirmwareUpdateAsync(_printerFirmwareContext, selectedChannel, operationToken);
            // A submit that is not accepted, or that comes back without a request, ends the
            // command here; the finally block still clears the busy flag.
            if (!submitResult.Accepted || request is null)
            {
                SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.SubmitRejected", PrinterFirmwarePresentation.Error(submitResult.ErrorCode)));
                return;
            }
            _activePrinterFirmwareRequest = request;
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.UpdateAccepted", PrinterFirmwarePresentation.Channel(selectedChannel)));
            await foreach (var snapshot in _printerManager.MonitorFirmwareUpdateAsync(request, operationToken))
            {
                SetPrinterFirmwareCatalogStatus(PrinterFirmwarePresentation.Monitor(snapshot));
                // Each snapshot only updates the status text until the printer-confirmation state
                // arrives. At that point the request is dropped, the catalog is checked again, and
                // monitoring stops. If the stream ends without that state, the last snapshot's
                // text stays.
                if (snapshot.State == FirmwareUpdateState.AwaitingPrinterConfirmation)
                {
                    _activePrinterFirmwareRequest = null;
                    var refreshed = await _printerManager.CheckFirmwareUpdatesAsync(operationToken);
                    if (refreshed is not null)
                        ApplyPrinterFirmwareContext(refreshed);
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Both the caller's cancellation and a reset end up here, so the user sees that
            // waiting stopped rather than an error.
            SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.WaitStopped"));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException or TimeoutException)
        {
            // Only these exception types are turned into a status message; any other type leaves
            // the command after the finally block runs.
            Trace.TraceError($"Printer firmware monitor failed: {exception}");
            SetPrinterFirmwareCatalogStatus(PrinterFirmwarePresentation.Failure(exception));
        }
        finally
        {
            // The source is cleared so that a later ResetPrinterFirmwareState does not cancel a
            // disposed source. The flag and notifications re-enable the buttons.
            _printerFirmwareOperationCancellation?.Dispose();
            _printerFirmwareOperationCancellation = null;
            IsPrinterFirmwareOperationBusy = false;
            NotifyPrinterFirmwareState();
        }
    }

    /// <summary>
    /// Runs off the UI thread after the first await and moves the clearing step onto the UI thread,
    /// where the pending fields are otherwise changed.
    /// </summary>
    private async Task ExpirePrinterFirmwareConfirmationAsync(
        FirmwareChannel expectedChannel,
        DateTimeOffset expectedExpiration)
    {
        await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // The timer's clock is coarser than the wall clock the stamp comes from, so the delay can end a few
        // milliseconds before the stamp; it waits on until the stamp has passed.
        while (DateTimeOffset.UtcNow < expectedExpiration) await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // All three conditions must hold, so a confirmation that was used, re-armed for either
            // channel, or given a newer stamp is left untouched.
            if (_pendingPrinterFirmwareChannel == expectedChannel &&
                _printerFirmwareConfirmationExpiresAt == expectedExpiration &&
                DateTimeOffset.UtcNow >= expectedExpiration)
            {
                _pendingPrinterFirmwareChannel = null;
                SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource("Device.Firmware.Runtime.ConfirmationExpired"));
                NotifyPrinterFirmwareState();
            }
        });
    }

    /// <summary>
    /// Every condition must be true. With no context, release and capability are null, the "==
    /// true" comparisons fail, and the result is false.
    /// </summary>
    private bool CanUpdatePrinterFirmware(FirmwareChannel channel)
    {
        var release = _printerFirmwareContext?.GetRelease(channel);
        var capability = _printerFirmwareContext?.GetCapability(channel);
        return !IsBusy && !IsPrinterFirmwareOperationBusy && IsIdleControlState(_lastDeviceRuntimeState) &&
            release?.UpdateAvailable == true && capability?.Supported == true &&
            capability.Transport != FirmwareUpdateTransport.None;
    }

    /// <summary>
    /// Cancelling the stored source makes any running update command report that waiting stopped
    /// and then clean up in its own finally block.
    /// </summary>
    private void ResetPrinterFirmwareState()
    {
        _printerFirmwareOperationCancellation?.Cancel();
        _printerFirmwareContext = null;
        _activePrinterFirmwareRequest = null;
        _pendingPrinterFirmwareChannel = null;
        SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage.Resource(
            _printerManagerCapabilities.CanCheckFirmwareUpdates ? "Device.Firmware.Runtime.Ready" : "Device.Firmware.Runtime.Unsupported"));
        SetPrinterFirmwareChannelStatus(FirmwareChannel.Motor,
            DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unchecked"));
        SetPrinterFirmwareChannelStatus(FirmwareChannel.Wifi,
            DesktopDisplayMessage.Resource("Device.Firmware.Runtime.Channel.Unchecked"));
        NotifyPrinterFirmwareState();
    }

    /// <summary>
    /// Both channel summaries and the catalog status are rebuilt from the new context, so no text
    /// from the previous check remains.
    /// </summary>
    private void ApplyPrinterFirmwareContext(PrinterFirmwareCheckContext context)
    {
        _printerFirmwareContext = context;
        SetPrinterFirmwareChannelStatus(FirmwareChannel.Motor, PrinterFirmwarePresentation.ChannelSummary(context, FirmwareChannel.Motor));
        SetPrinterFirmwareChannelStatus(FirmwareChannel.Wifi, PrinterFirmwarePresentation.ChannelSummary(context, FirmwareChannel.Wifi));
        SetPrinterFirmwareCatalogStatus(PrinterFirmwarePresentation.CatalogStatus(context));
        NotifyPrinterFirmwareState();
    }

    /// <summary>
    /// The message, not just its text, is kept so RefreshPrinterFirmwareTextPresentation can format
    /// it again later against Texts.
    /// </summary>
    private void SetPrinterFirmwareCatalogStatus(DesktopDisplayMessage message)
    {
        _printerFirmwareCatalogStatusMessage = message;
        PrinterFirmwareCatalogStatusText = message.Format(Texts);
        OnPropertyChanged(nameof(PrinterFirmwareAutomationText));
    }

    private void SetPrinterFirmwareChannelStatus(FirmwareChannel channel, DesktopDisplayMessage message)
    {
        // Any channel other than Motor is written to the wifi slot.
        if (channel == FirmwareChannel.Motor)
        {
            _printerMotorFirmwareMessage = message;
            PrinterMotorFirmwareText = message.Format(Texts);
        }
        else
        {
            _printerWifiFirmwareMessage = message;
            PrinterWifiFirmwareText = message.Format(Texts);
        }
        OnPropertyChanged(nameof(PrinterFirmwareAutomationText));
    }

    /// <summary>
    /// Re-formats the three stored messages with the current Texts without asking the printer
    /// again; the button texts are raised too because they are derived separately.
    /// </summary>
    private void RefreshPrinterFirmwareTextPresentation()
    {
        PrinterFirmwareCatalogStatusText = _printerFirmwareCatalogStatusMessage.Format(Texts);
        PrinterMotorFirmwareText = _printerMotorFirmwareMessage.Format(Texts);
        PrinterWifiFirmwareText = _printerWifiFirmwareMessage.Format(Texts);
        OnPropertyChanged(nameof(PrinterFirmwareAutomationText));
        OnPropertyChanged(nameof(PrinterMotorFirmwareButtonText));
        OnPropertyChanged(nameof(PrinterWifiFirmwareButtonText));
    }

    /// <summary>
    /// Called after every change to firmware state so that the derived visibility, availability and
    /// button-text bindings re-read their values.
    /// </summary>
    private void NotifyPrinterFirmwareState()
    {
        OnPropertyChanged(nameof(IsPrinterFirmwareManagementVisible));
        OnPropertyChanged(nameof(IsDeviceFirmwareCardVisible));
        OnPropertyChanged(nameof(CanCheckPrinterFirmwareUpdates));
        OnPropertyChanged(nameof(CanUpdatePrinterMotorFirmware));
        OnPropertyChanged(nameof(CanUpdatePrinterWifiFirmware));
        OnPropertyChanged(nameof(CanCancelPrinterFirmwareOperation));
        OnPropertyChanged(nameof(PrinterMotorFirmwareButtonText));
        OnPropertyChanged(nameof(PrinterWifiFirmwareButtonText));
    }
    #endregion

    #region Screenshot-only presentation
    private void ShowFourthAuditGallery(bool detail)
    {
        // Store and restore the live collection contents in place. Replacing the
        // collection instance would leave the already-bound ItemsControl pointing
        // at the stale audit model and retain the fourth-screen thumbnail.
        _fourthGalleryItems = GalleryItems.ToArray();
        // The current selection and mode flags are saved next to the items so
        // RestoreFourthAuditPresentation can put the gallery back exactly as it was.
        _fourthSelectedGalleryItem = SelectedGalleryModel;
        _fourthGalleryDetailMode = IsGalleryModelDetailMode;
        _fourthGalleryThemeMode = IsGalleryThemeMode;
        _fourthGalleryBusy = IsGalleryBusy;
        // The live cards are only removed, not disposed, because the saved array still holds them
        // for the restore.
        GalleryItems.Clear();
        GalleryItems.Add(new DesktopGalleryCardViewModel(new DesktopGalleryItem(
            "audit-fourth", 123, "Audit model", "Alder", null, 123,
            7, false, Array.Empty<int>(), Array.Empty<DesktopGalleryMesh>(), "")));
        SelectedGalleryModel = GalleryItems[0];
        IsGalleryThemeMode = false;
        IsGalleryBusy = false;
        IsGalleryModelDetailMode = detail;
        ApplyNavigationState("library");
    }

    private void ShowFourthAuditModifier()
    {
        // Editor and mode flags are saved before anything changes so they can be put back later.
        _fourthArrayEditorOpen = IsWorkspaceArrayEditorOpen;
        _fourthPrepareMode = IsPrepareMode;
        _fourthPreviewMode = IsPreviewMode;
        _fourthModifiers = WorkspaceModifiers.ToArray();
        WorkspaceModifiers.Clear();
        WorkspaceModifiers.Add(new WorkspaceModifierSnapshot(
            Guid.NewGuid(), Guid.NewGuid(), "Audit modifier", WorkspaceMeshRole.ParameterModifier, new ModelBounds(7, 8, 9, 17, 28, 39),
            new Dictionary<string, string> { ["fill_density"] = "20%", ["wall_loops"] = "3" }));
        // The mode flags are set after ApplyNavigationState, so these values are the ones left in
        // place whatever that navigation sets.
        ApplyNavigationState("slice");
        IsPrepareMode = true;
        IsPreviewMode = false;
        IsWorkspaceArrayEditorOpen = true;
    }

    private void RestoreFourthAuditPresentation()
    {
        // Each half runs only when its snapshot exists and then clears it, so a second restore, or
        // one with no prior show, changes nothing.
        var galleryItems = _fourthGalleryItems;
        if (galleryItems is not null)
        {
            // The placeholder card is disposed; the saved cards re-added below are not, since they
            // are the live ones again.
            foreach (var item in GalleryItems)
                item.Dispose();
            GalleryItems.Clear();
            foreach (var item in galleryItems)
                GalleryItems.Add(item);
            SelectedGalleryModel = _fourthSelectedGalleryItem;
            IsGalleryModelDetailMode = _fourthGalleryDetailMode;
            IsGalleryThemeMode = _fourthGalleryThemeMode;
            IsGalleryBusy = _fourthGalleryBusy;
            _fourthGalleryItems = null;
            _fourthSelectedGalleryItem = null;
        }
        var modifiers = _fourthModifiers;
        if (modifiers is not null)
        {
            WorkspaceModifiers.Clear();
            foreach (var item in modifiers)
                WorkspaceModifiers.Add(item);
            IsWorkspaceArrayEditorOpen = _fourthArrayEditorOpen;
            IsPrepareMode = _fourthPrepareMode;
            IsPreviewMode = _fourthPreviewMode;
            _fourthModifiers = null;
        }
    }
    #endregion

    /// <summary>
    /// False while the editor is open, so a second editor cannot be started on the same result.
    /// </summary>
    public bool CanEditGCode => CanExportGCode && !IsBusy && !IsGCodeEditorOpen;

    public SliceResult? EditableGCodeResult => _lastSliceResult;

    /// <summary>
    /// Before any edit, _originalGCodeSliceResult is null and the current result counts as the
    /// original.
    /// </summary>
    public SliceResult? OriginalGCodeResult => _originalGCodeSliceResult ?? _lastSliceResult;

    public string PreviewBedTemperatureSummary
    {
        get
        {
            // Only layers with a known minimum bed temperature, or marked as unspecified, count;
            // with no preview document the list is empty.
            var bedLayers = PreviewDocument?.Layers
                .Where(layer => layer.MinimumBedTemperatureCelsius is not null || layer.HasUnspecifiedBedTemperature)
                .ToArray() ?? Array.Empty<GCodePreviewLayer>();
            if (bedLayers.Length == 0)
                return Texts["GCode.Bed.Unspecified"];
            // The heated-bed flag is nullable; only an explicit false with no layer above 0 °C
            // reports an unheated bed, and an unknown value falls through.
            if (_previewHasHeatedBed == false &&
                !bedLayers.Any(layer => layer.MaximumBedTemperatureCelsius > 0d))
            {
                return Texts["GCode.Bed.Unheated"];
            }
            // The first such layer is shown apart from the rest. For example, 60 °C first and
            // 55–60 °C after gives the Summary text with both ranges.
            var first = FormatBedTemperature(bedLayers.Take(1));
            return bedLayers.Length == 1
                ? Texts.Format("GCode.Bed.FirstOnly", first)
                : Texts.Format("GCode.Bed.Summary", first, FormatBedTemperature(bedLayers.Skip(1)));
        }
    }

    public string PreviewBedTemperatureText => CurrentPreviewLayer is null
        ? "—"
        : FormatBedTemperature([CurrentPreviewLayer]);

    private string FormatBedTemperature(IEnumerable<GCodePreviewLayer> layers)
    {
        var values = layers.ToArray();
        // The nullable Min and Max skip null values and return null when every value is null or
        // the input is empty.
        var minimum = values.Min(layer => layer.MinimumBedTemperatureCelsius);
        var maximum = values.Max(layer => layer.MaximumBedTemperatureCelsius);
        // On a known unheated bed, a maximum that is missing or exactly zero reads as unheated
        // instead of a temperature.
        if (_previewHasHeatedBed == false && maximum is null or 0)
            return Texts["GCode.Bed.Unheated"];
        if (minimum is null)
            return Texts["GCode.Bed.Unspecified"];
        // Equal bounds print one value; 60 and 62.5 print "60–62.5 °C". Any unspecified layer in
        // the set wraps the text in the Partial message.
        var text = minimum == maximum
            ? $"{minimum:0.#} °C"
            : $"{minimum:0.#}–{maximum:0.#} °C";
        return values.Any(layer => layer.HasUnspecifiedBedTemperature)
            ? Texts.Format("GCode.Bed.Partial", text)
            : text;
    }

    private void NotifyGCodeEditing()
    {
        OnPropertyChanged(nameof(CanEditGCode));
        OnPropertyChanged(nameof(CanExportGCode));
        OnPropertyChanged(nameof(CanOpenSendDialog));
        OnPropertyChanged(nameof(CanStartSlice));
    }

    public async Task ApplyEditedGCodeAsync(SliceResult expected, string text, CancellationToken cancellationToken = default)
    {
        // The guard is taken before the try block, so a refused call throws without running the
        // finally block that would release a flag held by another operation.
        if (Interlocked.CompareExchange(ref _sliceOperationActive, 1, 0) != 0)
            throw new InvalidOperationException(Texts["GCode.Editor.Busy"]);
        IsGCodeEditApplying = true;
        // Saved so that a failure after the candidate is presented returns the window to its
        // earlier prepare or preview mode.
        var wasPrepare = IsPrepareMode;
        var wasPreview = IsPreviewMode;
        try
        {
            EnsureEditorSource(expected);
            // The input stamp is captured before any await and compared afterwards, so inputs
            // changed during the edit abort the commit.
            var stamp = _readyArtifactInputStamp;
            var effectiveOverrides = CreateCurrentSlicingOverrides(SelectedPrinter);
            // The candidate is disposed on both success and failure once this scope ends.
            using var candidate = await _gCodeEditing.PrepareAsync(
                expected,
                text,
                CreatePreviewParserOptions(effectiveOverrides),
                SelectedPrinter?.HasHeatedBed,
                cancellationToken);
            await PresentGCodeCandidateAsync(candidate.Preview, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the awaits, because the last slice result or artifact state may
            // have changed meanwhile.
            EnsureEditorSource(expected);
            if (!SliceInputsMatchCurrent(stamp, true))
                throw new InvalidOperationException(Texts["GCode.Editor.SourceChanged"]);
            // "??=" keeps the first unedited result across repeated edits, so a restore goes back
            // to the sliced output and not to an earlier edit.
            _originalGCodeSliceResult ??= expected;
            _lastSliceResult = candidate.Result;
            CommitEditedPreview(candidate.Commit(), candidate.Result);
        }
        catch
        {
            // Any failure, cancellation included, restores the frame and the modes and then
            // rethrows to the caller.
            RestoreGCodeFrame?.Invoke();
            IsPrepareMode = wasPrepare;
            IsPreviewMode = wasPreview;
            throw;
        }
        finally
        {
            // The shared guard is released on every path so slicing and later edits can run again.
            Volatile.Write(ref _sliceOperationActive, 0);
            IsGCodeEditApplying = false;
        }
    }

    public async Task RestoreOriginalGCodeAsync(SliceResult expected, CancellationToken cancellationToken = default)
    {
        // Throws before the guard is taken, so nothing needs releasing.
        var original = OriginalGCodeResult ?? throw new InvalidOperationException(Texts["GCode.Editor.SourceChanged"]);
        if (Interlocked.CompareExchange(ref _sliceOperationActive, 1, 0) != 0)
            throw new InvalidOperationException(Texts["GCode.Editor.Busy"]);
        IsGCodeEditApplying = true;
        try
        {
            EnsureEditorSource(expected);
            await _gCodeEditing.VerifySourceAsync(original, cancellationToken);
            using var candidate = await GCodePreviewLoadCandidate.CreateAsync(
                _previewParser,
                original.OutputPath,
                CreatePreviewParserOptions(CreateCurrentSlicingOverrides(SelectedPrinter)),
                null,
                cancellationToken);
            await PresentGCodeCandidateAsync(candidate, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            EnsureEditorSource(expected);
            // _originalGCodeSliceResult is left set, so OriginalGCodeResult keeps pointing at the
            // same original after the restore.
            _lastSliceResult = original;
            CommitEditedPreview(candidate.Commit(), original);
        }
        catch
        {
            // Only the frame is restored here; the prepare and preview modes are not saved on this
            // path.
            RestoreGCodeFrame?.Invoke();
            throw;
        }
        finally
        {
            Volatile.Write(ref _sliceOperationActive, 0);
            IsGCodeEditApplying = false;
        }
    }

    private void EnsureEditorSource(SliceResult expected)
    {
        // The check uses reference identity, so an equal-valued but different result instance
        // still counts as a changed source.
        if (!ReferenceEquals(_lastSliceResult, expected) || IsArtifactStale || !ReadyArtifactMatchesCurrentInputs())
            throw new InvalidOperationException(Texts["GCode.Editor.SourceChanged"]);
    }

    private void CommitEditedPreview(GCodePreviewDocument document, SliceResult result)
    {
        PreviewDocument = document;
        IsArtifactReady = true;
        IsArtifactStale = false;
        // A committed change always needs a fresh review, whether it is an edit or a restore.
        IsPreviewReviewed = false;
        RefreshPreviewResultStatistics(result.Summary, document);
        // Manually edited artifacts get their own status and summary messages so the result
        // summary does not present the slicer's estimates as valid.
        SetLocalizedArtifactStatus(result.ArtifactManifest.IsManuallyEdited ? "GCode.Editor.Applied" : "Notification.ArtifactReady", result.ArtifactManifest.ArtifactId);
        SetLocalizedResultSummary(result.ArtifactManifest.IsManuallyEdited ? "GCode.Editor.EstimatesInvalid" : "Slice.Status.Ready");
        OnPropertyChanged(nameof(PreviewMaximumLayer));
        OnPropertyChanged(nameof(PreviewBounds));
        // The change notification for PreviewMaximumLayer is raised first, so selecting that top
        // layer uses the new document's range.
        SelectedLayerIndex = PreviewMaximumLayer;
        SelectPreviewLayer(SelectedLayerIndex);
        // The quick-print wizard's artifact is invalidated because the G-code it had has just been
        // replaced.
        _quickPrintWizard.InvalidateArtifact();
        NotifyQuickPrintPresentation();
        NotifyGCodeEditing();
        ActivatePreview();
    }

    /// <summary>
    /// Reuses the current output file's name when a result exists, and otherwise builds a ".gcode"
    /// name from the effective task name.
    /// </summary>
    public string SuggestedGCodeExportFileName => _lastSliceResult is { } result
        ? Path.GetFileName(result.OutputPath)
        : DesktopMultiItemOutput.SafeFileName(SliceOutputPathFactory.GetEffectiveTaskName(ModelName), ".gcode");

    public string SuggestedWorkspaceProjectFileName => DesktopMultiItemOutput.SafeFileName(
        SliceOutputPathFactory.GetEffectiveTaskName(ModelName), ".3mf");

    public string GCodeExportStage => FormatDisplayMessage(_gCodeExportStageMessage);

    /// <summary>
    /// The "0" format rounds to a whole number, so 42.6 shows as "43%".
    /// </summary>
    public string GCodeExportProgressText => $"{GCodeExportProgressPercent:0}%";
}
