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
using Countly;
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
using Brinelor.Desktop.App.Capabilities;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Storage;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnPreviewLayerDisplayModeIndexChanged(int value)
        {
        int normalized = Math.Clamp(value, 0, PreviewLayerDisplayModes.Count - 1);
        if (value != normalized)
        {
            PreviewLayerDisplayModeIndex = normalized;
            return;
        }

        MinimumPreviewLayerIndex = normalized == (int)PreviewLayerDisplayMode.AllLayers
            ? 0
            : Math.Clamp(Math.Round(SelectedLayerIndex, MidpointRounding.AwayFromZero), 0, PreviewMaximumLayer);
        OnPropertyChanged(nameof(IsCumulativePreviewEnabled));
        OnPropertyChanged(nameof(PreviewVisibleLayerRangeText));
        NotifyPreviewLegend();
        }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSelectedPreviewMoveIndexChanged(double value)
    {
        RefreshPreviewMoveState();
        OnPropertyChanged(nameof(PreviewCurrentLayerVisibleCountValue));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPreviewPlaybackRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(PreviewPlaybackButtonText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnPreviewPlaybackSpeedIndexChanged(int value)
    {
        OnPropertyChanged(nameof(PreviewPlaybackSegmentsPerSecond));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnPreviewColorModeChanged(GCodePreviewColorMode value)
    {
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
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnPreviewColorModeIndexChanged(int value)
    {
        PreviewColorMode = (GCodePreviewColorMode)Math.Clamp(value, 0, 11);
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSendDialogPhaseChanged(SendDialogPhase value)
    {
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
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsSendTechnicalDetailsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SendTechnicalDetailsToggleText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsSendPreflightDetailsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightDetailsToggleText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasSendBlockingChecksChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightGuidanceText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasSendWarningChecksChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPreflightGuidanceText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSendDialogTitleChanged(string value)
    {
        OnPropertyChanged(nameof(SendDialogPresentationTitle));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSelectedPrintSubmissionModeChanged(PrintSubmissionMode value)
    {
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        OnPropertyChanged(nameof(IsSendAndStartSelected));
        OnPropertyChanged(nameof(IsSendOnlySelected));
        SetDispatchStatusText(value == PrintSubmissionMode.UploadOnly
            ? "Send.Runtime.Dispatch.UploadOnlySelected"
            : "Send.Runtime.Dispatch.UploadStartSelected");
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsSaveToQueueSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SendDialogSubtitle));
        OnPropertyChanged(nameof(SendPrimaryActionText));
        OnPropertyChanged(nameof(IsSendAndStartSelected));
        OnPropertyChanged(nameof(IsSendOnlySelected));
        OnPropertyChanged(nameof(IsSendDeviceTargetVisible));
        if (!value)
        {
            UpdateSendDialogTargetPresentation(LockedPrintTarget);
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsQueueSaveCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(SendPrimaryActionText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsQueueJobSendFlowChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSendSubmissionModeSelectorVisible));
        OnPropertyChanged(nameof(IsSaveToQueueOptionVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsExternalArtifactSendFlowChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSaveToQueueOptionVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSendFailureTechnicalDetailsChanged(string value)
    {
        OnPropertyChanged(nameof(HasSendFailureTechnicalDetails));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnCanStartPrintChanged(bool value)
    {
        NotifyQuickPrintPresentation();
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnInfillPercentChanged(double value)
    {
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Infill);
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.InfillChanged"));
        QueueCurrentParameterPersistence();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSupportEnabledChanged(bool value)
    {
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Support);
        RebuildQuickPrintChecks();
        NotifyQuickPrintPresentation();
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.SupportChanged"));
        QueueCurrentParameterPersistence();
        SchedulePrintPreparationCheck();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnBrimEnabledChanged(bool value)
    {
        WriteSimplifiedToggleAfterChange(SimplifiedToggle.Brim);
        MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.AdhesionChanged"));
        QueueCurrentParameterPersistence();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSettingSearchChanged(string value)
    {
        OnPropertyChanged(nameof(HasActiveSettingFilters));
        if (!_updatingSettingFilters)
        {
            ApplySettingFilter();
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnShowModifiedSettingsOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(HasActiveSettingFilters));
        if (!_updatingSettingFilters)
        {
            ApplySettingFilter();
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsDebugPresentationActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfirmStopPrinter));
        NotifyParameterPresetState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSelectedTemplateStyleUsageChanged(PpTabItem? value)
    {
        if (IsTemplateStylePickerOpen)
        {
            TemplateStyleOptions = FilterTemplateStyleUsage();
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnQuickTemplateSearchChanged(string value)
    {
        ApplyQuickTemplateSearch();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsDesignEditorOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDesignHubVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasResumableModelingTaskChanged(bool value)
    {
        OnPropertyChanged(nameof(IsModelingTaskNoticeVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSelectedDesignTemplateSourceOptionChanged(PpTabItem? value)
    {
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
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPrinterFilamentOperationBusyChanged(bool value)
    {
        NotifyPrinterFilamentState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPrinterFilamentConfirmationPendingChanged(bool value)
    {
        OnPropertyChanged(nameof(StartPrinterFilamentOperationButtonText));
        OnPropertyChanged(nameof(CanStartPrinterFilamentOperation));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPrinterFirmwareOperationBusyChanged(bool value)
    {
        NotifyPrinterFirmwareState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsGCodeEditorOpenChanged(bool value)
    {
        NotifyGCodeEditing();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsGCodeEditApplyingChanged(bool value)
    {
        NotifyGCodeEditing();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsGCodeExportingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExportGCode));
        OnPropertyChanged(nameof(CanOpenSendDialog));
        OnPropertyChanged(nameof(PreviewReviewStatusText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnGCodeExportProgressPercentChanged(double value)
    {
        OnPropertyChanged(nameof(GCodeExportProgressText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsHeightColorChangeEnabledChanged(bool value)
    {
        OnHeightColorChangeEdited(refreshCustomGCode: true);
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsNavigationCollapsedChanged(bool value)
    {
        PersistLayoutPreferences();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsDeviceLiveCameraOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(CanOpenDeviceLiveCamera));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsDeviceLiveCameraShowingVideoChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceLiveCameraPlaceholderVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnDeviceLiveCameraStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsDeviceLiveCameraStatusVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshOptimizationOpenChanged(bool value)
    {
        NotifyMeshOptimizationStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshOptimizationRunningChanged(bool value)
    {
        NotifyMeshOptimizationStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnMeshOptimizationMaximumErrorChanged(double value)
    {
        if (IsMeshOptimizationRunning || _meshOptimizationCandidate is null)
        {
            return;
        }

        _meshOptimizationCandidate = null;
        MeshOptimizationProgress = 0d;
        SetMeshOptimizationStage("Mesh.Optimization.Stage.SettingsChanged");
        SetMeshOptimizationResult("Mesh.Optimization.Result.Unchanged");
        NotifyMeshOptimizationStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasMeshOptimizationErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(MeshOptimizationNoticeState));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshGuidanceDismissedChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshDiagnosisRunningChanged(bool value)
    {
        NotifyMeshDiagnosisDialogStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshDiagnosisCancellingChanged(bool value)
    {
        NotifyMeshDiagnosisDialogStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasMeshDiagnosisResultChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasMeshDiagnosisIssuesChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasMeshDiagnosisErrorChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnMeshGuidanceStageChanged(string value)
    {
        OnPropertyChanged(nameof(MeshGuidanceAutomationText));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshRepairConfirmationOpenChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsMeshRepairRunningChanged(bool value)
    {
        NotifyMeshGuidanceStateChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPrinterConnectingChanged(bool value)
    {
        SelectQuickPrintPrinterCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PrinterConnectActionText));
        OnPropertyChanged(nameof(SendLanConnectActionText));
        OnPropertyChanged(nameof(CanProbeSelectedDevice));
        OnPropertyChanged(nameof(CanProbeSelectedLanDevice));
        OnPropertyChanged(nameof(CanInvokeSendPrimaryAction));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsPrinterParameterBusyChanged(bool value)
    {
        NotifyPrinterParameterState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsSlicingOperationRunningChanged(bool value)
    {
        NotifyQuickPrintPresentation();
        OnPropertyChanged(nameof(CanCancelSlicingOperation));
        OnPropertyChanged(nameof(IsSliceStatusNotificationActuallyVisible));
        CancelSlicingOperationCommand.NotifyCanExecuteChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsSlicingOperationCancellingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancelSlicingOperation));
        CancelSlicingOperationCommand.NotifyCanExecuteChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsTimelapseBusyChanged(bool value)
    {
        NotifyTimelapseState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsTimelapseDownloadingChanged(bool value)
    {
        NotifyTimelapseState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTimelapseStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsTimelapseStatusVisible));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnSelectedTina2cWifiNetworkChanged(Tina2cWifiNetwork value)
    {
        if (value is not null)
        {
        Tina2cWifiSsid = value.Ssid;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTina2cWifiSsidChanged(string value)
    {
        NotifyTina2cProvisioningState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsTina2cProvisioningBusyChanged(bool value)
    {
        NotifyTina2cProvisioningState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsTina2cProvisioningSucceededChanged(bool value)
    {
        NotifyTina2cProvisioningState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTina2cCloudSerialChanged(string value)
    {
        NotifyTina2cProvisioningState();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsDesktopUpdateBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(DesktopUpgradeActionText));
        OnPropertyChanged(nameof(CanUpgradeDesktop));
        UpgradeDesktopCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUseDesktopUpdateActions));
        OnPropertyChanged(nameof(DesktopUpdateCheckButtonText));
        CheckForDesktopUpdatesCommand.NotifyCanExecuteChanged();
        OpenDesktopUpdateManagerCommand.NotifyCanExecuteChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasDesktopUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUpgradeDesktop));
        UpgradeDesktopCommand.NotifyCanExecuteChanged();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnIsUsbPrintActiveChanged(bool value)
    {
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
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnHasUsbPrintJobChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDeviceRuntimeConnectionPending));
        OnPropertyChanged(nameof(ShellDeviceStatusText));
        NotifyHomePrintPresentation();
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnUsbPrintFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(HomeCurrentTaskName));
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnUsbPrintPercentChanged(double value)
    {
        OnPropertyChanged(nameof(HomeCurrentTaskProgress));
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand OpenAcademyBeginnerCoursesCommand => openAcademyBeginnerCoursesCommand ??= new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(OpenAcademyBeginnerCourses));

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand StartPrinterCalibrationCommand => startPrinterCalibrationCommand ??= new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>(StartPrinterCalibrationAsync));

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RefreshPrinterCalibrationCommand => refreshPrinterCalibrationCommand ??= new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>(RefreshPrinterCalibrationAsync));
}
