/*
 * Holds the change hooks that the MVVM toolkit calls after generated observable properties change.
 * They cover the G-code preview, the send dialog, print settings, template pickers, mesh tools,
 * and the device, camera, timelapse and update panels. Most hooks only raise PropertyChanged for
 * computed properties that read the changed value, or refresh command CanExecute, so bindings pick
 * up the new derived state. A few also act on the value. Preview indices are clamped,
 * print-setting changes mark the sliced artifact stale and queue persistence, an unavailable
 * online template source is rejected, and a mesh optimization candidate is dropped when its error
 * limit changes. Hooks that assign their own property rely on the setter calling the hook again
 * with the corrected value.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HarfBuzzSharp;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    partial void OnPreviewLayerDisplayModeIndexChanged(int value)
        {
        // The index is kept within the defined display modes; with three modes, for example, 5
        // becomes 2 and -1 becomes 0.
        int normalized = Math.Clamp(value, 0, PreviewLayerDisplayModes.Count - 1);
        // Writing the corrected value back makes the setter call this hook again with a valid
        // index, and that call does the real work. The early return keeps the work from running
        // twice, once with the stale raw value.
        if (value != normalized)
        {
            PreviewLayerDisplayModeIndex = normalized;
            return;
        }

        // In AllLayers mode the range starts at layer 0. Otherwise it starts at the selected
        // layer, rounded half away from zero and held within 0..PreviewMaximumLayer: 2.5 gives 3
        // and 3.5 gives 4, where default rounding would give 2 for 2.5.
        MinimumPreviewLayerIndex = normalized == (int)PreviewLayerDisplayMode.AllLayers
            ? 0
            : Math.Clamp(Math.Round(SelectedLayerIndex, MidpointRounding.AwayFromZero), 0, PreviewMaximumLayer);
        OnPropertyChanged(nameof(IsCumulativePreviewEnabled));
        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        NotifyPreviewLegend();
        }
    partial void OnSelectedPreviewMoveIndexChanged(double value)
    {
        // Moving through the layer's moves changes both the current-move state and how many
        // segments of the current layer are visible.
        RefreshPreviewMoveState();
        OnPropertyChanged(nameof(PreviewCurrentLayerVisibleCountValue));
    }
    partial void OnIsPreviewPlaybackRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(PreviewPlaybackButtonText));
    }
    partial void OnPreviewPlaybackSpeedIndexChanged(int value)
    {
        OnPropertyChanged(nameof(PreviewPlaybackSegmentsPerSecond));
    }
    partial void OnPreviewColorModeChanged(GCodePreviewColorMode value)
    {
        // Every color-mode flag is computed from PreviewColorMode, so all twelve are raised on any
        // change and the legend is rebuilt. A new color mode needs its flag raised here as well.
        OnPropertyChanged(nameof(IsPreviewFeatureColorMode));
        OnPropertyChanged(nameof(IsPreviewToolColorMode));
        OnPropertyChanged(nameof(IsPreviewSpeedColorMode));
        OnPropertyChanged(nameof(IsPreviewTemperatureColorMode));
        OnPropertyChanged(nameof(IsPreviewFanColorMode));
        OnPropertyChanged(nameof(IsPreviewVolumetricFlowColorMode));
        OnPropertyChanged(nameof(IsPreviewLineWidthColorMode));
        OnPropertyChanged(nameof(IsPreviewLayerHeightColorMode));
        OnPropertyChanged(nameof(IsPreviewLayerTimeColorMode));
        OnPropertyChanged(nameof(IsPreviewAccelerationColorMode));
        OnPropertyChanged(nameof(IsPreviewJerkColorMode));
        OnPropertyChanged(nameof(IsPreviewPressureAdvanceColorMode));
        NotifyPreviewLegend();
    }
    partial void OnPreviewColorModeIndexChanged(int value)
    {
        // The index is clamped to 0..11, the twelve modes raised above, before the cast. An
        // out-of-range index therefore picks the nearest end rather than an undefined enum value;
        // 15, for example, selects mode 11.
        PreviewColorMode = (GCodePreviewColorMode)Math.Clamp(value, 0, 11);
    }
    partial void OnSendDialogPhaseChanged(SendDialogPhase value)
    {
        // The phase decides which dialog section is visible and feeds the title, subtitle, action
        // texts and primary-action availability, so all of these are raised on every phase change.
        OnPropertyChanged(nameof(IsSendComposeVisible));
        OnPropertyChanged(nameof(IsSendProgressVisible));
        OnPropertyChanged(nameof(IsSendSuccessVisible));
        OnPropertyChanged(nameof(IsSendFailureVisible));
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendDialogPresentationTitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        OnPropertyChanged(nameof(SendSecondaryActionText));
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
    }
    partial void OnIsSendTechnicalDetailsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SendTechnicalDetailsToggleText));
    }
    partial void OnIsSendPreflightDetailsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightDetailsToggleText));
    }
    partial void OnHasSendBlockingChecksChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightGuidanceText));
    }
    partial void OnHasSendWarningChecksChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightGuidanceText));
    }
    partial void OnSendDialogTitleChanged(string value)
    {
        OnPropertyChanged(nameof(SendDialogPresentationTitle));
    }
    partial void OnSelectedPrintSubmissionModeChanged(PrintSubmissionMode value)
    {
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        OnPropertyChanged(nameof(IsSendAndStartSelected));
        OnPropertyChanged(nameof(IsSendOnlySelected));
        // Besides refreshing the dialog texts, choosing a mode writes a dispatch status.
        // UploadOnly gets its own message, and every other mode gets the upload-and-start message.
        SetDispatchStatusText(value == PrintSubmissionMode.UploadOnly
            ? "Send.Runtime.Dispatch.UploadOnlySelected"
            : "Send.Runtime.Dispatch.UploadStartSelected");
    }
    partial void OnIsSaveToQueueSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        OnPropertyChanged(nameof(IsSendAndStartSelected));
        OnPropertyChanged(nameof(IsSendOnlySelected));
        OnPropertyChanged(nameof(IsSendDeviceTargetVisible));
        // Only turning queue saving off refreshes the target presentation from LockedPrintTarget;
        // turning it on leaves that presentation as it was.
        if (!value)
        {
            UpdateSendDialogTargetPresentation(LockedPrintTarget);
        }
    }
    partial void OnIsQueueSaveCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPrimaryActionText));
    }
    partial void OnIsQueueJobSendFlowChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSendSubmissionModeSelectorVisible));
        OnPropertyChanged(nameof(IsSaveToQueueOptionVisible));
    }
    partial void OnIsExternalArtifactSendFlowChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSaveToQueueOptionVisible));
    }
    partial void OnSendFailureTechnicalDetailsChanged(string value)
    {
        OnPropertyChanged(nameof(HasSendFailureTechnicalDetails));
    }
    partial void OnCanStartPrintChanged(bool value)
    {
        // Whether a print can start affects both the quick-print presentation and whether the send
        // dialog's primary action can be invoked.
        NotifyQuickPrintPresentation();
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
    }
    partial void OnInfillPercentChanged(double value)
    {
        // Print-setting changes follow one order: record the simplified toggle, mark the sliced
        // artifact stale with a reason naming the setting, then queue persistence of the current
        // parameters.
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Infill);
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.InfillChanged"));
        QueueCurrentParameterPersistence();
    }
    partial void OnSupportEnabledChanged(bool value)
    {
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Support);
        // Support is the only toggle here that also rebuilds the quick-print checks, refreshes
        // their presentation and schedules a print preparation check.
        RebuildQuickPrintChecks();
        NotifyQuickPrintPresentation();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.SupportChanged"));
        QueueCurrentParameterPersistence();
        SchedulePrintPreparationCheck();
    }
    partial void OnBrimEnabledChanged(bool value)
    {
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Brim);
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.AdhesionChanged"));
        QueueCurrentParameterPersistence();
    }
    partial void OnSettingSearchChanged(string value)
    {
        OnPropertyChanged(nameof(HasActiveSettingFilters));
        // While _updatingSettingFilters is set, the filter is not reapplied from this hook, though
        // HasActiveSettingFilters is still raised.
        if (!_updatingSettingFilters)
        {
            ApplySettingFilter();
        }
    }
    partial void OnShowModifiedSettingsOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(HasActiveSettingFilters));
        if (!_updatingSettingFilters)
        {
            ApplySettingFilter();
        }
    }
    partial void OnIsDebugPresentationActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfirmStopPrinter));
        NotifyParameterPresetState();
    }
    partial void OnSelectedTemplateStyleUsageChanged(PpTabItem? value)
    {
        // The style list is rebuilt only while the picker is open; a change with the picker closed
        // leaves TemplateStyleOptions untouched.
        if (IsTemplateStylePickerOpen)
        {
            TemplateStyleOptions = FilterTemplateStyleUsage();
        }
    }
    partial void OnQuickTemplateSearchChanged(string value)
    {
        ApplyQuickTemplateSearch();
    }
    partial void OnIsDesignEditorOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDesignHubVisible));
    }
    partial void OnHasResumableModelingTaskChanged(bool value)
    {
        OnPropertyChanged(nameof(IsModelingTaskNoticeVisible));
    }
    partial void OnSelectedDesignTemplateSourceOptionChanged(PpTabItem? value)
    {
        // The online source is refused when online templates are hidden or the catalog isn't
        // ready. The selection reverts to the first option, which calls this hook again through
        // the setter when it differs. A notice explains why: login required when templates are
        // hidden, not ready otherwise. The early return keeps the rejected filter from being
        // applied.
        if (ResolveDesignTemplateSource() == DesignTemplateSourceFilter.Online &&
            (!IsOnlineTemplatesVisible || !IsOnlineTemplateCatalogReady))
        {
            SelectedDesignTemplateSourceOption = s_designTemplateSourceOptions[0];
            SetDesignCatalogStatus(IsOnlineTemplatesVisible
                ? "Design.Catalog.NotReady"
                : "Design.Catalog.LoginRequired");
            HasDesignCatalogNotice = true;
            return;
        }

        ApplyDesignTemplateFilter();
    }
    partial void OnIsPrinterFilamentOperationBusyChanged(bool value)
    {
        NotifyPrinterFilamentState();
    }
    partial void OnIsPrinterFilamentConfirmationPendingChanged(bool value)
    {
        OnPropertyChanged(nameof(StartPrinterFilamentOperationButtonText));
        OnPropertyChanged(nameof(CanStartPrinterFilamentOperation));
    }
    partial void OnIsPrinterFirmwareOperationBusyChanged(bool value)
    {
        NotifyPrinterFirmwareState();
    }
    partial void OnIsGCodeEditorOpenChanged(bool value)
    {
        NotifyGCodeEditing();
    }
    partial void OnIsGCodeEditApplyingChanged(bool value)
    {
        NotifyGCodeEditing();
    }
    partial void OnIsGCodeExportingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExportGCode));
        OnPropertyChanged(nameof(CanOpenSendDialog));
        OnPropertyChanged(nameof(PreviewReviewStatusText));
    }
    partial void OnGCodeExportProgressPercentChanged(double value)
    {
        OnPropertyChanged(nameof(GCodeExportProgressText));
    }
    partial void OnIsHeightColorChangeEnabledChanged(bool value)
    {
        OnHeightColorChangeEdited(true);
    }
    partial void OnIsNavigationCollapsedChanged(bool value)
    {
        PersistLayoutPreferences();
    }
    partial void OnIsDeviceLiveCameraOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOpenDeviceLiveCamera));
    }
    partial void OnIsDeviceLiveCameraShowingVideoChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceLiveCameraPlaceholderVisible));
    }
    partial void OnDeviceLiveCameraStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsDeviceLiveCameraStatusVisible));
    }
    partial void OnIsMeshOptimizationOpenChanged(bool value)
    {
        NotifyMeshOptimizationStateChanged();
    }
    partial void OnIsMeshOptimizationRunningChanged(bool value)
    {
        NotifyMeshOptimizationStateChanged();
    }
    partial void OnMeshOptimizationMaximumErrorChanged(double value)
    {
        // A change in the error limit during a run, or with no candidate computed, is ignored
        // here.
        if (IsMeshOptimizationRunning || _meshOptimizationCandidate is null)
        {
            return;
        }

        // Dropping the candidate means a result computed under the old limit is no longer kept.
        // Progress returns to 0, and the stage and result texts report that the settings changed.
        _meshOptimizationCandidate = null;
        MeshOptimizationProgress = 0d;
        SetMeshOptimizationStage("Mesh.Optimization.Stage.SettingsChanged");
        SetMeshOptimizationResult("Mesh.Optimization.Result.Unchanged");
        NotifyMeshOptimizationStateChanged();
    }
    partial void OnHasMeshOptimizationErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(MeshOptimizationNoticeState));
    }
    partial void OnIsMeshGuidanceDismissedChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnIsMeshDiagnosisRunningChanged(bool value)
    {
        NotifyMeshDiagnosisDialogStateChanged();
    }
    partial void OnIsMeshDiagnosisCancellingChanged(bool value)
    {
        NotifyMeshDiagnosisDialogStateChanged();
    }
    partial void OnHasMeshDiagnosisResultChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnHasMeshDiagnosisIssuesChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnHasMeshDiagnosisErrorChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnMeshGuidanceStageChanged(string value)
    {
        OnPropertyChanged(nameof(MeshGuidanceAutomationText));
    }
    partial void OnIsMeshRepairConfirmationOpenChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnIsMeshRepairRunningChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    partial void OnIsPrinterConnectingChanged(bool value)
    {
        // Connecting state gates the printer selection command as well as the connect, probe and
        // send actions, so the command's CanExecute is re-queried alongside those properties.
        SelectQuickPrintPrinterCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PrinterConnectActionText));
        OnPropertyChanged(nameof(SendLanConnectActionText));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
    }
    partial void OnIsPrinterParameterBusyChanged(bool value)
    {
        NotifyPrinterParameterState();
    }
    partial void OnIsSlicingOperationRunningChanged(bool value)
    {
        NotifyQuickPrintPresentation();
        OnPropertyChanged(nameof(CanCancelSlicingOperation));
        OnPropertyChanged(nameof(IsSliceStatusNotificationActuallyVisible));
        // The cancel command's availability depends on both running and cancelling, so both hooks
        // refresh its CanExecute.
        CancelSlicingOperationCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsSlicingOperationCancellingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancelSlicingOperation));
        CancelSlicingOperationCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsTimelapseBusyChanged(bool value)
    {
        NotifyTimelapseState();
    }
    partial void OnIsTimelapseDownloadingChanged(bool value)
    {
        NotifyTimelapseState();
    }
    partial void OnTimelapseStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsTimelapseStatusVisible));
    }
    partial void OnSelectedTina2cWifiNetworkChanged(Tina2cWifiNetwork value)
    {
        // A null selection keeps whatever SSID was typed; picking a network overwrites it with
        // that network's SSID.
        if (value is not null)
        {
        Tina2cWifiSsid = value.Ssid;
        }
    }
    partial void OnIsTina2cProvisioningBusyChanged(bool value)
    {
        NotifyTina2cProvisioningState();
    }
    partial void OnIsTina2cProvisioningSucceededChanged(bool value)
    {
        NotifyTina2cProvisioningState();
    }
    partial void OnTina2cCloudSerialChanged(string value)
    {
        NotifyTina2cProvisioningState();
    }
    partial void OnIsDesktopUpdateBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(DesktopUpgradeActionText));
        OnPropertyChanged(nameof(CanUpgradeDesktop));
        // Busy state affects the upgrade, check and manager actions, so all three commands
        // re-query CanExecute along with the texts.
        UpgradeDesktopCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUseDesktopUpdateActions));
        OnPropertyChanged(nameof(DesktopUpdateCheckButtonText));
        CheckForDesktopUpdatesCommand.NotifyCanExecuteChanged();
        OpenDesktopUpdateManagerCommand.NotifyCanExecuteChanged();
    }
    partial void OnHasDesktopUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUpgradeDesktop));
        UpgradeDesktopCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsUsbPrintActiveChanged(bool value)
    {
        // USB print activity feeds many home, device and send properties. Each derived property
        // must be raised here, or its binding keeps showing the old value.
        NotifyHomePrintPresentation();
        OnPropertyChanged(nameof(IsDeviceOperationBusy));
        OnPropertyChanged(nameof(CanRequestUsbStop));
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
        NotifyDeviceControlState();
        NotifyDeviceFileState();
        NotifyManagedPrinterMutationState();
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(IsDeviceRuntimeConnectionPending));
        OnPropertyChanged(nameof(CanRefreshDeviceStatus));
        OnPropertyChanged(nameof(CanChooseExternalGCodeForSend));
        OnPropertyChanged(nameof(CanPrepareUpdateActivation));
    }
    partial void OnHasUsbPrintJobChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceRuntimeConnectionPending));
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        NotifyHomePrintPresentation();
    }
    partial void OnUsbPrintFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(HomeCurrentTaskName));
    }
    partial void OnUsbPrintPercentChanged(double value)
    {
        // One percentage drives both the home task progress and UsbPrintProgress.
        OnPropertyChanged(nameof(HomeCurrentTaskProgress));
        OnPropertyChanged(nameof(UsbPrintProgress));
    }
}
