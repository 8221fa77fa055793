/*
 * Backs several view areas of the main window: academy overview summaries, account and settings
 * status text, the link between a CAD design and workspace objects for slicing, the printer
 * calibration session, and workspace copy and paste. Status texts are kept as unformatted
 * DesktopDisplayMessage values and rendered through Texts, so the Refresh…TextPresentation methods
 * can re-render them after a language change. Calibration commands share one runner that sets the
 * busy flag, shows a pending message, applies the returned session state and then re-raises every
 * derived Can… property. The CAD slice source is stored by workspace object IDs and re-resolved
 * against the current workspace when it is saved, restored or queried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update;
using SkiaSharp;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    public bool HasAcademyBeginnerCourses => AcademyBeginnerCourses.Count > 0;

    public bool HasAcademyStemLevels => AcademyStemLevels.Count > 0;

    public bool HasAcademyManuals => AcademyManuals.Count > 0;

    /// <summary>
    /// False while an online academy load is busy, so the empty state is not shown during loading
    /// even though all four collections are still empty.
    /// </summary>
    public bool IsAcademyOverviewEmpty => !IsAcademyOnlineBusy
        && AcademyBeginnerCourses.Count == 0
        && AcademyDeviceVideos.Count == 0
        && AcademyStemLevels.Count == 0
        && AcademyManuals.Count == 0;

    public string AcademyBeginnerPathSummary => Texts.Format("Academy.BeginnerPathSummary", AcademyBeginnerCourses.Count);

    public string AcademyDevicePathSummary => Texts.Format(
        "Academy.DevicePathSummary",
        ResolveAcademyMachineName(SelectedPrinter?.DisplayName),
        AcademyDeviceVideos.Count);

    /// <summary>
    /// Passes the level count and the total course count across all levels; for example, two levels
    /// with 3 and 5 courses give 2 and 8.
    /// </summary>
    public string AcademyStemPathSummary => Texts.Format(
        "Academy.StemPathSummary",
        AcademyStemLevels.Count,
        AcademyStemLevels.Sum(level => level.Courses.Count));

    public string AcademyManualPathSummary => Texts.Format("Academy.ManualPathSummary", AcademyManuals.Count);

    /// <summary>
    /// This property and the one below both require the course list to be visible and split on the
    /// selected area, so "manual" shows the manual list and any other area shows the video grid.
    /// </summary>
    public bool IsAcademyManualListVisible => IsAcademyCourseListVisible && _academySelectedArea == "manual";

    public bool IsAcademyVideoGridVisible => IsAcademyCourseListVisible && _academySelectedArea != "manual";

    [RelayCommand]
    private void OpenAcademyBeginnerCourses()
    {
        SelectAcademyArea("beginner");
    }

    /// <summary>
    /// Subscribes the same handler to all four source collections so previews and summaries follow
    /// any change; each call adds the handler again, so this is meant to run once.
    /// </summary>
    private void InitializeAcademyOverview()
    {
        AcademyBeginnerCourses.CollectionChanged += OnAcademyOverviewSourceChanged;
        AcademyDeviceVideos.CollectionChanged += OnAcademyOverviewSourceChanged;
        AcademyStemLevels.CollectionChanged += OnAcademyOverviewSourceChanged;
        AcademyManuals.CollectionChanged += OnAcademyOverviewSourceChanged;
    }

    /// <summary>
    /// Changes raised while _updatingAcademySnapshot is set do not refresh here, which avoids one
    /// refresh per item during a bulk update.
    /// </summary>
    private void OnAcademyOverviewSourceChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        if (!_updatingAcademySnapshot)
        {
            RefreshAcademyOverview();
        }
    }

    private void RefreshAcademyOverview()
    {
        // The preview holds at most the first four beginner courses; six courses give four and two
        // give two. The collection is replaced only when its contents differ, so unchanged data
        // raises no reset.
        var beginnerPreview = AcademyBeginnerCourses.Take(4).ToArray();
        if (!AcademyBeginnerPreview.SequenceEqual(beginnerPreview))
        {
            ReplaceCollection(AcademyBeginnerPreview, beginnerPreview);
        }

        // These are computed properties with no setters, so their change notifications have to be
        // raised here explicitly.
        OnPropertyChanged(nameof(HasAcademyBeginnerCourses));
        OnPropertyChanged(nameof(HasAcademyStemLevels));
        OnPropertyChanged(nameof(HasAcademyManuals));
        OnPropertyChanged(nameof(IsAcademyOverviewEmpty));
        OnPropertyChanged(nameof(AcademyBeginnerPathSummary));
        OnPropertyChanged(nameof(AcademyDevicePathSummary));
        OnPropertyChanged(nameof(AcademyStemPathSummary));
        OnPropertyChanged(nameof(AcademyManualPathSummary));
    }

    /// <summary>
    /// Keeps the unformatted message so RefreshDesktopAccountTextPresentation can re-render it in
    /// another language; a null message gives empty text, and DesktopLoginNoticeKind is only
    /// notified when the kind actually changes.
    /// </summary>
    private void SetDesktopLoginMessage(
        DesktopDisplayMessage message,
        PpLoginNoticeKind noticeKind = PpLoginNoticeKind.Info)
    {
        _desktopLoginDisplayMessage = message;
        var noticeKindChanged = _desktopLoginMessageNoticeKind != noticeKind;
        _desktopLoginMessageNoticeKind = noticeKind;
        DesktopLoginMessage = message?.Format(Texts) ?? string.Empty;
        if (noticeKindChanged)
        {
            OnPropertyChanged(nameof(DesktopLoginNoticeKind));
        }
    }

    /// <summary>
    /// The presentation helper chooses both the message and its notice kind from the result, using
    /// the current region display name.
    /// </summary>
    private void SetDesktopAccountOperationResult(DesktopAccountOperationResult result)
    {
        var presentation = DesktopAccountResultPresentation.Create(result, CurrentAccountRegionDisplayName);
        SetDesktopLoginMessage(presentation.Message, presentation.NoticeKind);
    }

    /// <summary>
    /// Re-formats the stored login message with the current Texts and re-raises the other account
    /// texts that depend on the language.
    /// </summary>
    private void RefreshDesktopAccountTextPresentation()
    {
        DesktopLoginMessage = _desktopLoginDisplayMessage?.Format(Texts) ?? string.Empty;
        OnPropertyChanged(nameof(DesktopLoginUserMessage));
        OnPropertyChanged(nameof(DesktopLoginNoticeKind));
        OnPropertyChanged(nameof(DesktopAccountStatus));
        OnPropertyChanged(nameof(DesktopAccountExpiryText));
    }

    /// <summary>
    /// Same store-then-format pattern as the login message, so
    /// RefreshApplicationSettingsTextPresentation can re-render it later.
    /// </summary>
    private void SetApplicationSettingsStatus(DesktopDisplayMessage message)
    {
        _applicationSettingsStatusMessage = message;
        ApplicationSettingsStatus = message.Format(Texts);
    }

    private void RefreshApplicationSettingsTextPresentation()
    {
        ApplicationSettingsStatus = _applicationSettingsStatusMessage.Format(Texts);
    }

    /// <summary>
    /// Region is China only for DesktopAccountRegion.China and Global otherwise; theme maps Dark
    /// and System, and any other value to Light. The runtime version falls back to an em dash when
    /// no runtime is selected, and nested resource messages are formatted together with the outer
    /// one.
    /// </summary>
    private DesktopDisplayMessage CreateApplicationSettingsSavedMessage()
    {
        var region = DesktopDisplayMessage.Resource(SelectedAccountRegionOption.Value == Accounts.DesktopAccountRegion.China
            ? "Settings.Region.China"
            : "Settings.Region.Global");
        var theme = DesktopDisplayMessage.Resource(SelectedThemeOption.Value switch
        {
            DesktopThemePreference.Dark => "Settings.Theme.Dark",
            DesktopThemePreference.System => "Settings.Theme.System",
            _ => "Settings.Theme.Light"
        });
        return DesktopDisplayMessage.Resource(
            "Settings.Application.Status.Saved",
            region,
            theme,
            DesktopDisplayMessage.Raw(SelectedUiScaleOption.Name),
            DesktopDisplayMessage.Raw(SelectedOrcaRuntime?.Version ?? "—"));
    }

    /// <summary>
    /// True only when at least one bound object ID still exists in the workspace; each read
    /// rebuilds the full workspace object ID list.
    /// </summary>
    public bool HasCadSliceSource
    {
        get
        {
            var source = _cadSliceSource;
            return source is not null
                && source.BoundWorkspaceObjectIds.Intersect(CurrentWorkspaceObjectIds()).Any();
        }
    }

    /// <summary>
    /// Order matters: no usable source gives empty text, then a profile mismatch (compared
    /// case-insensitively, skipped when the target profile is blank) wins over the design check.
    /// Otherwise the CadEditor check maps Current and Changed, and any other state shows Pending.
    /// </summary>
    public string CadSliceSourceStatusText
    {
        get
        {
            var source = _cadSliceSource;
            if (source is null || !HasCadSliceSource)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(source.TargetProfileId)
                && !string.Equals(
                    source.TargetProfileId,
                    SelectedPrinter?.ProfileDirectoryName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return Texts["Slice.CadSource.ProfileChanged"];
            }

            return CadEditor.CheckCadSliceSource(source) switch
            {
                CadSliceSourceState.Current => Texts["Slice.CadSource.Current"],
                CadSliceSourceState.Changed => Texts["Slice.CadSource.Changed"],
                _ => Texts["Slice.CadSource.Pending"]
            };
        }
    }

    /// <summary>
    /// Both dependent properties are notified because each reads _cadSliceSource.
    /// </summary>
    private void SetCadSliceSource(CadSliceSource? source)
    {
        _cadSliceSource = source;
        OnPropertyChanged(nameof(HasCadSliceSource));
        OnPropertyChanged(nameof(CadSliceSourceStatusText));
    }

    /// <summary>
    /// The notification is posted to the UI thread, so it is raised there regardless of which
    /// thread fired the event.
    /// </summary>
    private void CadEditorOnDesignSourceChanged(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(CadSliceSourceStatusText));
        });
    }

    /// <summary>
    /// Writes the serialized, re-resolved source into the properties; with no source, or one that
    /// no longer matches any workspace object, any existing entry for the key is left unchanged.
    /// </summary>
    private void SaveCadSliceSource(IDictionary<string, string> properties)
    {
        var source = _cadSliceSource;
        if (source is null)
        {
            return;
        }
        var resolved = ResolveCadSliceSourceForWorkspace(source, CurrentWorkspaceObjectIds());
        if (resolved is not null)
        {
            properties[CadSourcePropertyKey] = CadSliceSourceSerializer.Serialize(resolved);
        }
    }

    /// <summary>
    /// Takes a workspace snapshot, then each plate's snapshot, and flattens all object IDs across
    /// plates in order.
    /// </summary>
    private Guid[] CurrentWorkspaceObjectIds()
    {
        return _workspaceService.CreateSnapshot().Plates
            .SelectMany(plate => _workspaceService.CreatePlateSnapshot(plate.Id).Objects)
            .Select(item => item.Id)
            .ToArray();
    }

    /// <summary>
    /// With a list of bound IDs, each ID is kept in its position if it is non-empty and present,
    /// otherwise replaced by Guid.Empty; for example, bound [A, B] with workspace [B, C] gives
    /// [Empty, B], and the single-ID field is cleared. If no ID survives the result is null. A
    /// single bound ID is kept only if present. With no binding, the source binds to the only
    /// object when exactly one exists, else null.
    /// </summary>
    internal static CadSliceSource? ResolveCadSliceSourceForWorkspace(
        CadSliceSource source,
        IReadOnlyList<Guid> workspaceObjectIds)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(workspaceObjectIds);
        if (source.WorkspaceObjectIds is { } boundIds)
        {
            var validIds = boundIds
                .Select(id => id != Guid.Empty && workspaceObjectIds.Contains(id) ? id : Guid.Empty)
                .ToArray();
            if (!validIds.Any(id => id != Guid.Empty))
            {
                return null;
            }
            return source with { WorkspaceObjectId = null, WorkspaceObjectIds = validIds };
        }
        if (source.WorkspaceObjectId is { } boundId)
        {
            return boundId != Guid.Empty && workspaceObjectIds.Contains(boundId)
                ? source
                : null;
        }
        return workspaceObjectIds.Count == 1 && workspaceObjectIds[0] != Guid.Empty
            ? source with { WorkspaceObjectId = workspaceObjectIds[0] }
            : null;
    }

    /// <summary>
    /// A missing key clears the source. JSON and invalid-data errors from deserialization also
    /// clear it instead of failing the load, while any other exception propagates.
    /// </summary>
    private void RestoreCadSliceSource(IReadOnlyDictionary<string, string> properties)
    {
        if (!properties.TryGetValue(CadSourcePropertyKey, out var value))
        {
            SetCadSliceSource(null);
            return;
        }
        try
        {
            var source = CadSliceSourceSerializer.Deserialize(value);
            SetCadSliceSource(ResolveCadSliceSourceForWorkspace(source, CurrentWorkspaceObjectIds()));
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            SetCadSliceSource(null);
        }
    }

    public bool IsPrinterCalibrationVisible => _printerManagerCapabilities.CanCalibrate;

    /// <summary>
    /// Start requires the printer to support calibration, no other app or calibration work in
    /// progress, no debug presentation, and an idle device state.
    /// </summary>
    public bool CanStartPrinterCalibration => !IsBusy
        && !IsDebugPresentationActive
        && !IsPrinterCalibrationBusy
        && _printerManagerCapabilities.CanCalibrate
        && IsIdleControlState(_lastDeviceRuntimeState);

    /// <summary>
    /// The other calibration actions only need an existing session and no busy work.
    /// </summary>
    public bool CanRefreshPrinterCalibration => !IsBusy
        && !IsPrinterCalibrationBusy
        && _printerCalibrationState is not null;

    /// <summary>
    /// Inspection confirmation applies only to the legacy G-code protocol while the session is in
    /// PreparingInspection.
    /// </summary>
    public bool CanConfirmPrinterCalibrationInspection => CanRefreshPrinterCalibration
        && _printerCalibrationState is
        {
            Capability.Protocol: PriraFen.Core.Printers.Calibration.CalibrationProtocol.LegacyGCode,
            Phase: PriraFen.Core.Printers.Calibration.CalibrationPagePhase.PreparingInspection,
        };

    /// <summary>
    /// Adjustment opens only once inspection is ready and the printer supports a manual Z offset.
    /// </summary>
    public bool CanOpenPrinterCalibrationAdjustment => CanRefreshPrinterCalibration
        && _printerCalibrationState is
        {
            Phase: PriraFen.Core.Printers.Calibration.CalibrationPagePhase.InspectionReady,
        }
        && _printerCalibrationState.Capability.SupportsManualZOffset;

    /// <summary>
    /// Moving and saving are both limited to the AdjustingOffset phase.
    /// </summary>
    public bool CanMovePrinterCalibration => CanRefreshPrinterCalibration
        && _printerCalibrationState?.Phase == PriraFen.Core.Printers.Calibration.CalibrationPagePhase.AdjustingOffset;

    public bool CanSavePrinterCalibration => CanMovePrinterCalibration;

    /// <summary>
    /// Shows the confirm label while the confirmation window from the first start press is still
    /// open.
    /// </summary>
    public string StartPrinterCalibrationButtonText =>
        DateTimeOffset.UtcNow <= _printerCalibrationConfirmationExpiresAt
            ? Texts["Device.Calibration.Runtime.Action.ConfirmStart"]
            : Texts["Device.Calibration.Runtime.Action.Start"];

    /// <summary>
    /// Starting takes two presses. Because the default expiry is DateTimeOffset.MinValue, the first
    /// press always opens a 15-second window and asks for confirmation. For example, a press at t=0
    /// sets expiry at t=15; a second press at t=10 clears the window and begins calibration, while
    /// a press at t=20 opens a new window.
    /// </summary>
    [RelayCommand]
    private async Task StartPrinterCalibrationAsync(CancellationToken cancellationToken)
    {
        if (!CanStartPrinterCalibration)
        {
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.StartUnavailable"));
            return;
        }

        if (DateTimeOffset.UtcNow > _printerCalibrationConfirmationExpiresAt)
        {
            _printerCalibrationConfirmationExpiresAt = DateTimeOffset.UtcNow.AddSeconds(15);
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.ConfirmStart"));
            OnPropertyChanged(nameof(StartPrinterCalibrationButtonText));
            return;
        }

        _printerCalibrationConfirmationExpiresAt = default;
        OnPropertyChanged(nameof(StartPrinterCalibrationButtonText));
        await RunPrinterCalibrationActionAsync(
            token => _printerManager.BeginCalibrationAsync(token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Preparing"),
            cancellationToken);
    }

    [RelayCommand]
    private Task RefreshPrinterCalibrationAsync(CancellationToken cancellationToken)
        => RunPrinterCalibrationActionAsync(
            token => _printerManager.RefreshCalibrationAsync(token),
            DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Refreshing"),
            cancellationToken);

    /// <summary>
    /// Does nothing without a session. The session state is cleared only when the printer accepts
    /// the exit; after a rejection, cancellation or error it stays, so refresh and exit remain
    /// available.
    /// </summary>
    [RelayCommand]
    private async Task ExitPrinterCalibrationAsync(CancellationToken cancellationToken)
    {
        if (_printerCalibrationState is null)
        {
            return;
        }
        IsPrinterCalibrationBusy = true;
        SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.Exiting"));
        try
        {
            var result = await _printerManager.ExitCalibrationAsync(cancellationToken);
            SetPrinterCalibrationStatus(result.Accepted
                ? DesktopDisplayMessage.Resource("Device.Calibration.Runtime.ExitCompleted")
                : DesktopDisplayMessage.Resource(
                    "Device.Calibration.Runtime.ExitFailed",
                    PrinterCalibrationPresentation.Error(result.Error)));
            if (result.Accepted)
            {
                _printerCalibrationState = null;
            }
        }
        catch (OperationCanceledException)
        {
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.ExitCancelled"));
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Printer calibration exit failed: {ex}");
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource(
                "Device.Calibration.Runtime.ExitFailed",
                PrinterCalibrationPresentation.Failure(ex)));
        }
        finally
        {
            IsPrinterCalibrationBusy = false;
            NotifyPrinterCalibrationState();
        }
    }

    /// <summary>
    /// Shared runner for calibration actions that return a session state. Cancellation and errors
    /// become status messages instead of propagating, and errors are also traced. The finally block
    /// always clears the busy flag and re-raises the Can… properties, which depend on it.
    /// </summary>
    private async Task RunPrinterCalibrationActionAsync(
        Func<CancellationToken, Task<PriraFen.Core.Printers.Calibration.CalibrationSessionState>> action,
        DesktopDisplayMessage pendingMessage,
        CancellationToken cancellationToken)
    {
        IsPrinterCalibrationBusy = true;
        SetPrinterCalibrationStatus(pendingMessage);
        try
        {
            var state = await action(cancellationToken);
            ApplyPrinterCalibrationState(state);
        }
        catch (OperationCanceledException)
        {
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource("Device.Calibration.Runtime.OperationCancelled"));
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Printer calibration action failed: {ex}");
            SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource(
                "Device.Calibration.Runtime.OperationFailed",
                PrinterCalibrationPresentation.Failure(ex)));
        }
        finally
        {
            IsPrinterCalibrationBusy = false;
            NotifyPrinterCalibrationState();
        }
    }

    /// <summary>
    /// Status priority: a session error shows the phase with the error, otherwise a draft offset
    /// shows the phase with the offset, otherwise only the phase is shown.
    /// </summary>
    private void ApplyPrinterCalibrationState(PriraFen.Core.Printers.Calibration.CalibrationSessionState state)
    {
        _printerCalibrationState = state;
        var phaseMessage = PrinterCalibrationPresentation.Phase(state.Phase);
        SetPrinterCalibrationStatus(state.Error != PriraFen.Core.Printers.Calibration.CalibrationError.None
            ? DesktopDisplayMessage.Resource(
                "Device.Calibration.Runtime.State.Failed",
                phaseMessage,
                PrinterCalibrationPresentation.Error(state.Error))
            : state.DraftOffset is decimal offset
                ? DesktopDisplayMessage.Resource("Device.Calibration.Runtime.State.WithOffset", phaseMessage, offset)
                : phaseMessage);
        NotifyPrinterCalibrationState();
    }

    /// <summary>
    /// Clears the session and any pending start confirmation; the status says Ready or Unsupported
    /// depending on whether the printer can calibrate.
    /// </summary>
    private void ResetPrinterCalibrationState()
    {
        _printerCalibrationState = null;
        _printerCalibrationConfirmationExpiresAt = default;
        SetPrinterCalibrationStatus(DesktopDisplayMessage.Resource(
            _printerManagerCapabilities.CanCalibrate
                ? "Device.Calibration.Runtime.Ready"
                : "Device.Calibration.Runtime.Unsupported"));
        OnPropertyChanged(nameof(StartPrinterCalibrationButtonText));
        NotifyPrinterCalibrationState();
    }

    /// <summary>
    /// Stores the unformatted message so RefreshPrinterCalibrationTextPresentation can re-render it
    /// after a language change.
    /// </summary>
    private void SetPrinterCalibrationStatus(DesktopDisplayMessage message)
    {
        _printerCalibrationStatusMessage = message;
        PrinterCalibrationStatusText = message.Format(Texts);
    }

    private void RefreshPrinterCalibrationTextPresentation()
    {
        PrinterCalibrationStatusText = _printerCalibrationStatusMessage.Format(Texts);
        OnPropertyChanged(nameof(StartPrinterCalibrationButtonText));
    }

    /// <summary>
    /// Raises every calibration-derived property, since each reads the busy flag, the capabilities
    /// or the session state, none of which notify these properties themselves.
    /// </summary>
    private void NotifyPrinterCalibrationState()
    {
        OnPropertyChanged(nameof(IsPrinterCalibrationVisible));
        OnPropertyChanged(nameof(IsDeviceCalibrationCardVisible));
        OnPropertyChanged(nameof(CanStartPrinterCalibration));
        OnPropertyChanged(nameof(CanRefreshPrinterCalibration));
        OnPropertyChanged(nameof(CanConfirmPrinterCalibrationInspection));
        OnPropertyChanged(nameof(CanOpenPrinterCalibrationAdjustment));
        OnPropertyChanged(nameof(CanMovePrinterCalibration));
        OnPropertyChanged(nameof(CanSavePrinterCalibration));
    }

    /// <summary>
    /// Object shortcuts work only in prepare mode, when not busy, and while no gizmo start snapshot
    /// is held.
    /// </summary>
    public bool CanUseWorkspaceObjectShortcuts => IsPrepareMode && !IsBusy && _gizmoStartSnapshot is null;

    /// <summary>
    /// Copy is blocked while an earlier copy task is still running.
    /// </summary>
    public bool CanCopyWorkspaceSelection =>
        CanUseWorkspaceObjectShortcuts
        && CanDeleteWorkspaceObjects
        && _workspaceCopyTask is not { IsCompleted: false };

    /// <summary>
    /// Paste is allowed while a copy is still pending, because paste waits for that copy first.
    /// </summary>
    public bool CanPasteWorkspaceSelection =>
        CanUseWorkspaceObjectShortcuts
        && (_workspaceService.HasCopiedObjects || _workspaceCopyTask is { IsCompleted: false });

    /// <summary>
    /// The copy task is stored so a paste can await it. Notifying before and after the await keeps
    /// CanExecute in step with the pending task. Cancellation is rethrown, and other errors go to
    /// the status bar.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyWorkspaceSelection))]
    private async Task CopyWorkspaceSelectionAsync(CancellationToken cancellationToken)
    {
        if (!CanCopyWorkspaceSelection)
        {
            return;
        }

        _workspaceCopyTask = _workspaceService.CopySelectionAsync(cancellationToken);
        NotifyWorkspaceClipboardState();
        try
        {
            await _workspaceCopyTask;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetLocalizedStatus(
                "Notification.Failure.ModelOperation",
                true,
                DesktopErrorPresentation.CreateMessage(ex));
        }
        finally
        {
            NotifyWorkspaceClipboardState();
        }
    }

    /// <summary>
    /// After waiting for a pending copy, the conditions are checked again because the mode, busy
    /// state or clipboard may have changed meanwhile. If that copy failed, awaiting it rethrows its
    /// error, which is reported below as a model operation failure.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPasteWorkspaceSelection))]
    private async Task PasteWorkspaceSelectionAsync(CancellationToken cancellationToken)
    {
        if (!CanPasteWorkspaceSelection)
        {
            return;
        }

        var ownsBusyState = false;
        try
        {
            if (_workspaceCopyTask is { } copyTask)
            {
                // WaitAsync cancels only this wait; the copy task itself keeps running if the
                // paste is cancelled.
                await copyTask.WaitAsync(cancellationToken);
            }
            if (!CanUseWorkspaceObjectShortcuts || !_workspaceService.HasCopiedObjects)
            {
                return;
            }

            // Records that this call set IsBusy, so the finally block never clears a busy state
            // owned by another operation.
            ownsBusyState = true;
            IsBusy = true;
            await _workspaceService.PasteSelectionAsync(cancellationToken);
            // A paste changes the scene, so the demo flag and any measurement are cleared and
            // existing slice output is marked stale.
            _isBundledDemoWorkspace = false;
            WorkspaceMeasurement = null;
            RefreshWorkspaceSnapshot();
            var message = DesktopDisplayMessage.Resource("Workspace.Operation.Duplicated");
            MarkArtifactStale(message, true);
            SetStatusMessage(message, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetLocalizedStatus(
                "Notification.Failure.ModelOperation",
                true,
                DesktopErrorPresentation.CreateMessage(ex));
        }
        finally
        {
            if (ownsBusyState)
            {
                IsBusy = false;
            }

            NotifyWorkspaceClipboardState();
        }
    }

    /// <summary>
    /// Raises both properties and both commands' CanExecuteChanged so bound buttons and shortcuts
    /// re-query their availability.
    /// </summary>
    private void NotifyWorkspaceClipboardState()
    {
        OnPropertyChanged(nameof(CanCopyWorkspaceSelection));
        OnPropertyChanged(nameof(CanPasteWorkspaceSelection));
        CopyWorkspaceSelectionCommand.NotifyCanExecuteChanged();
        PasteWorkspaceSelectionCommand.NotifyCanExecuteChanged();
    }
}
