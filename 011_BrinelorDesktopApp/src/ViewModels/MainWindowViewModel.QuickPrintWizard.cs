/*
 * Drives the quick print wizard on the main window view model: read-only properties derive step
 * flags, titles, summaries and enable states from the `_quickPrintWizard` step and related
 * view-model state. Control moves through printer selection (probe and identity gate), model
 * import (local files, recent items or the bundled sample), checks, manual slicing, and sending
 * through the main print flow. `_quickPrintSuspended` lets an edited result be resumed with fresh
 * checks. `_quickPrintUseBundledSample` chooses the sample model after a printer is picked. Most
 * properties are computed getters, so each state change is followed by
 * `NotifyQuickPrintPresentation` to refresh the bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Media.Imaging;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// 快速打印向导当前是否处于选择打印机步骤。
    /// </summary>
    public bool IsQuickPrintPickPrinterStep => _quickPrintWizard.Step == QuickPrintWizardStep.PickPrinter;

    /// <summary>
    /// 快速打印向导当前是否处于导入模型步骤。
    /// </summary>
    public bool IsQuickPrintPickModelStep => _quickPrintWizard.Step == QuickPrintWizardStep.PickModel;

    /// <summary>
    /// 快速打印向导当前是否处于确认模型步骤。
    /// </summary>
    public bool IsQuickPrintConfirmStep => _quickPrintWizard.Step == QuickPrintWizardStep.Confirm;

    /// <summary>
    /// 快速打印向导当前是否处于发送任务步骤。
    /// </summary>
    public bool IsQuickPrintSendStep => _quickPrintWizard.Step == QuickPrintWizardStep.Send;

    /// <summary>
    /// 快速打印向导当前是否已完成结果提交阶段。
    /// </summary>
    public bool IsQuickPrintDoneStep => _quickPrintWizard.Step == QuickPrintWizardStep.Done;

    /// <summary>
    /// 快速打印模型检查是否正在运行。
    /// </summary>
    public bool IsQuickPrintChecking
    {
        get => _isQuickPrintChecking;
        // `SetProperty` raises change only for this property and only when the value differs;
        // computed properties that read it, such as the subtitle and `CanQuickPrintSlice`, are not
        // re-raised by this call.
        private set => SetProperty(ref _isQuickPrintChecking, value);
    }

    /// <summary>
    /// 快速打印切片或发送尚未完成。
    /// </summary>
    public bool IsQuickPrintSubmitting => _quickPrintWizard.IsSubmitting;

    /// <summary>
    /// 当前右侧向导内容的四步序号。
    /// </summary>
    public int QuickPrintStepNumber => _quickPrintWizard.Step switch
    {
        QuickPrintWizardStep.PickModel => 2,
        QuickPrintWizardStep.Confirm => 3,
        QuickPrintWizardStep.Send or QuickPrintWizardStep.Done => 4,
        _ => 1,
    };

    /// <summary>
    /// 快速打印向导的页签标题。
    /// </summary>
    public string QuickPrintPageTitle => _quickPrintWizard.Step switch
    {
        QuickPrintWizardStep.PickPrinter => Texts["QuickPrint.Title.Printer"],
        QuickPrintWizardStep.PickModel => Texts["QuickPrint.Title.Model"],
        QuickPrintWizardStep.Confirm => Texts["QuickPrint.Title.Confirm"],
        QuickPrintWizardStep.Send => Texts["QuickPrint.Title.Send"],
        QuickPrintWizardStep.Done => Texts["QuickPrint.JobSubmitted"],
        _ => Texts["Home.QuickPrint"],
    };

    /// <summary>
    /// 快速打印向导的当前步骤说明。
    /// </summary>
    public string QuickPrintPageSubtitle => _quickPrintWizard.Step switch
    {
        QuickPrintWizardStep.PickPrinter when IsBusy => Texts["QuickPrint.Searching"],
        QuickPrintWizardStep.PickPrinter => Texts["QuickPrint.DiscoveryHint"],
        QuickPrintWizardStep.PickModel => Texts.Format("QuickPrint.ModelSubtitle", SelectedPrinter?.DisplayName ?? Texts["Common.NotSelected"]),
        QuickPrintWizardStep.Confirm when IsQuickPrintChecking => Texts.Format("QuickPrint.CheckingModel", QuickPrintModelDisplayName),
        QuickPrintWizardStep.Confirm => Texts.Format("QuickPrint.ModelChecked", QuickPrintModelDisplayName),
        QuickPrintWizardStep.Send => Texts["QuickPrint.SendHint"],
        QuickPrintWizardStep.Done => Texts["QuickPrint.SubmissionHint"],
        _ => string.Empty,
    };

    /// <summary>
    /// The choice depends on whether `ModelPath` is blank, not on `ModelName`, so a blank path
    /// shows the placeholder even if a model name is still set.
    /// </summary>
    private string QuickPrintModelDisplayName => string.IsNullOrWhiteSpace(ModelPath) ? Texts["Slice.NoModelLoaded"] : ModelName;

    /// <summary>
    /// 首页主入口的动态标签，避免已有的快速打印会话被误认为无法恢复。
    /// </summary>
    public string HomeQuickPrintActionText => IsQuickPrintActive || _quickPrintSuspended
        ? Texts["Home.ReturnQuickPrint"]
        : Texts["Home.StartQuickPrint"];

    /// <summary>
    /// 忙碌的发现或切片不能被静默取消。
    /// </summary>
    public bool CanExitQuickPrint => _quickPrintWizard.CanExit && !IsBusy;

    /// <summary>
    /// 当前没有可让用户选择的打印机。
    /// </summary>
    public bool HasNoQuickPrintPrinters => QuickPrintPrinters.Count == 0 && !IsBusy;

    /// <summary>
    /// 调试模拟只提供最近项目的展示数据，避免审计截图触碰真实工作区文件。
    /// </summary>
    public IReadOnlyList<HomeRecentModelViewModel> QuickPrintRecentModels
    {
        get
        {
            // All three conditions must hold, including an exact match on the presentation name;
            // then a single fixed sample project with epoch timestamps is shown instead of real
            // workspace entries.
            if (IsDebugTestFeatureEnabled && IsDebugPresentationActive && DebugPresentationName == "localization-audit-recent")
            {
                return
                [
                    HomeRecentModelViewModel.FromSlicingProject(new RecentSlicingProject(
                        "C:/DebugEvidence/audit-project.3mf",
                        "audit-project",
                        3,
                        DateTimeOffset.UnixEpoch,
                        DateTimeOffset.UnixEpoch,
                        2048)),
                ];
            }
            // Keeps only cards backed by a slicing project, library item or recent model, which
            // are the cases `SelectQuickPrintRecentModelAsync` can open. The first three are kept,
            // in `HomeRecentModels` order.
            return HomeRecentModels
                .Where(item => item.SlicingProject is not null || item.LibraryItem is not null || item.RecentModel is not null)
                .Take(3)
                .ToArray();
        }
    }

    /// <summary>
    /// 已保存或云端缓存的模型可通过重复本地校验进入向导。
    /// </summary>
    public bool HasQuickPrintRecentModels => QuickPrintRecentModels.Count > 0;

    /// <summary>
    /// 可直接下载主 STL 的云端模型，最多四个。
    /// </summary>
    public IReadOnlyList<DesktopGalleryCardViewModel> QuickPrintGalleryModels =>
        GalleryItems
            .Where(item => item.CanDownloadPrimaryStl)
            .Take(4)
            .ToArray();

    /// <summary>
    /// 云端模型依赖已经登录账户加载的权限和版本详情。
    /// </summary>
    public bool HasQuickPrintGalleryModels => IsAccountMode && QuickPrintGalleryModels.Count > 0;

    /// <summary>
    /// 切片只有在真实检查通过且没有另一个预览任务之后才允许。
    /// </summary>
    public bool CanQuickPrintSlice => IsQuickPrintConfirmStep
        && !IsDebugPresentationActive
        && !IsQuickPrintChecking
        && !IsBusy
        && _quickPrintGeometry is { FitsBuildVolume: true, IsMeshComplete: true }
        && EvaluateCurrentSliceReadiness().CanSlice;

    /// <summary>
    /// 只有当前切片制品和固件目标均通过复核后，最终的文件发送操作才会启用。
    /// </summary>
    public bool CanQuickPrintSend => IsQuickPrintSendStep
        && !IsDebugPresentationActive
        && _quickPrintWizard.IsReviewedArtifact(CurrentReadyArtifactId)
        && CanStartPrint
        && !IsBusy;

    /// <summary>
    /// 发送进行期间切换发送按钮的文案。
    /// </summary>
    public string QuickPrintSendButtonText => IsQuickPrintSubmitting
        ? Texts["QuickPrint.Sending"]
        : Texts["QuickPrint.SendAndPrint"];

    /// <summary>
    /// With a profile selected, the name of the candidate picked in the wizard wins; the profile
    /// display name is used when no wizard candidate is stored.
    /// </summary>
    public string QuickPrintPrinterSummary => SelectedPrinter is null
        ? Texts["Common.NoPrinterSelected"]
        : _selectedQuickPrintPrinter?.Name ?? SelectedPrinter.DisplayName;

    /// <summary>
    /// Each of the three parts has its own placeholder, so a missing material still yields a full
    /// "material · quality · support" line.
    /// </summary>
    public string QuickPrintProfileSummary =>
        (SelectedMaterial?.DisplayName ?? Texts["Common.NoMaterialSelected"]) + " · "
        + (SelectedQuality is null ? Texts["Common.NoQualitySelected"] : QuickPrintQualityLabel(SelectedQuality)) + " · "
        + QuickPrintSupportText;

    /// <summary>
    /// Reuses the preview texts, so it reflects whatever preview was loaded last.
    /// </summary>
    public string QuickPrintSliceSummary =>
        $"{PreviewLayerCountText} · {PreviewTotalTimeText} · {PreviewFilamentLengthText}";

    /// <summary>
    /// 在切片仍然是耗时或受控操作时，预览标题仅保留轻量级层数摘要。
    /// </summary>
    public string QuickPrintSlicePreviewTitle => Texts.Format("QuickPrint.PreviewTitle", PreviewLayerCountText);

    public string QuickPrintPreflightSummary
    {
        get
        {
            // Example: 5 checks with 4 passed gives blocked = 1 and the "blocked (4, 1)" text. An
            // empty list shows pending rather than passed, because zero blocked would otherwise
            // read as success.
            var passed = SendPreflightChecks.Count(check => check.Passed);
            var blocked = SendPreflightChecks.Count - passed;
            return SendPreflightChecks.Count == 0
                ? Texts["QuickPrint.PreflightPending"]
                : blocked == 0 ? Texts.Format("QuickPrint.PreflightPassed", passed) : Texts.Format("QuickPrint.PreflightBlocked", passed, blocked);
        }
    }

    /// <summary>
    /// `BuildStepText` turns the number into a check mark once the wizard has moved past this step.
    /// </summary>
    public string QuickPrintStep1Text => BuildStepText(1, Texts["QuickPrint.Step.Printer"]);

    public string QuickPrintStep2Text => BuildStepText(2, Texts["QuickPrint.Step.Model"]);

    public string QuickPrintStep3Text => BuildStepText(3, Texts["QuickPrint.Step.Slice"]);

    public string QuickPrintStep4Text => BuildStepText(4, Texts["QuickPrint.Step.Send"]);

    /// <summary>
    /// 已完成的快速打印步骤保持正向操作语义。
    /// </summary>
    public PpSemanticTone QuickPrintStep1Tone => BuildStepTone(1);
    public PpSemanticTone QuickPrintStep2Tone => BuildStepTone(2);
    public PpSemanticTone QuickPrintStep3Tone => BuildStepTone(3);
    public PpSemanticTone QuickPrintStep4Tone => BuildStepTone(4);

    /// <summary>
    /// The artifact counts as ready only while `CanExportGCode` is true. Otherwise it is null,
    /// which fails `CanQuickPrintSend` and makes `SliceQuickPrintAsync` report that no artifact
    /// exists.
    /// </summary>
    private string? CurrentReadyArtifactId => CanExportGCode ? _lastSliceResult?.ArtifactManifest?.ArtifactId : null;

    /// <summary>
    /// 命令应由首页主入口调用；返回路径会有意跳过重新加载
    /// 与当前面板相同的匿名商店数据。
    /// </summary>
    /// <param name="cancellationToken">支持应用程序关闭。</param>
    [RelayCommand]
    private async Task StartOrContinueQuickPrintAsync(CancellationToken cancellationToken)
    {
        // An active session is not restarted; bindings are only re-raised so the current step
        // shows again without new discovery.
        if (IsQuickPrintActive)
        {
            NotifyQuickPrintPresentation();
            return;
        }

        // This flag is set by `EditQuickPrintResultAsync`. The flag is cleared first, the reviewed
        // artifact is dropped because the model or settings may have changed on the slice page,
        // and checks run again before slicing can be re-enabled.
        if (_quickPrintSuspended)
        {
            _quickPrintSuspended = false;
            // 从“结果”页返回时，重新运行导入的模型可以为同一个参数使用重新创建
            // 且 hash 匹配的切片产物，而不是依赖旧的预览文件。
            _quickPrintWizard.InvalidateArtifact();
            NotifyQuickPrintPresentation();
            await RunQuickPrintChecksAsync(cancellationToken);
            return;
        }

        // Fresh start: the sample choice is reset before discovery. The gallery is fetched only in
        // account mode and only when empty, so later starts reuse items already loaded.
        _quickPrintUseBundledSample = false;
        _quickPrintWizard.Start();
        NotifyQuickPrintPresentation();
        await RefreshQuickPrintPrintersAsync(cancellationToken);
        if (IsAccountMode && GalleryItems.Count == 0)
        {
            await RefreshGalleryAsync(cancellationToken);
            NotifyQuickPrintPresentation();
        }
    }

    /// <summary>
    /// 选择一台打印机，并在进入模型导入前探测并确认该设备。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectQuickPrintPrinter))]
    private async Task SelectQuickPrintPrinterAsync(QuickPrintPrinterCandidate? candidate, CancellationToken cancellationToken)
    {
        // The guard is repeated in the body so a direct call that bypasses the command's
        // `CanExecute` still stops here.
        if (!CanSelectQuickPrintPrinter(candidate))
        {
            return;
        }

        // A candidate with no matched local profile cannot be used, since there is nothing to
        // slice with.
        if (candidate is null || candidate.Profile is null)
        {
            return;
        }

        _selectedQuickPrintPrinter = candidate;
        SelectedPrinter = candidate.Profile;
        // Takes the quality whose id matches the profile's default; if the list has no such entry,
        // the current quality is kept.
        SelectedQuality = Qualities.FirstOrDefault(option => option.Id == candidate.Profile.Quality)
            ?? SelectedQuality;
        SelectedDiscoveredPrinter = candidate.Device;
        // The locked target and confirmation are cleared before probing, so the gate below sees
        // only the result of this probe.
        LockedPrintTarget = null;
        IsPrinterConnectionConfirmed = false;
        // The candidate shows a connecting state during the probe; `finally` clears it even if the
        // probe throws or is cancelled.
        candidate.IsConnecting = true;
        try
        {
            await ProbeSelectedDeviceAsync(cancellationToken);
        }
        finally
        {
            candidate.IsConnecting = false;
        }

        // The user may cancel, leave the step or click another candidate while the probe runs. The
        // reference and device-id checks (case-insensitive) drop a stale result from an earlier
        // click.
        if (cancellationToken.IsCancellationRequested
            || !IsQuickPrintPickPrinterStep
            || !ReferenceEquals(_selectedQuickPrintPrinter, candidate)
            || !string.Equals(SelectedDiscoveredPrinter?.Record.DeviceId, candidate.Device.Record.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The wizard advances only when the probe produced a locked target with confirmed identity
        // for this same device id; otherwise a gate message is shown and the wizard stays on the
        // printer step.
        if (LockedPrintTarget?.IdentityConfirmed is not true
            || !string.Equals(LockedPrintTarget.Selection.DeviceId, candidate.Device.Record.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            SetLocalizedStatus("QuickPrint.Runtime.PrinterGate", true);
            NotifyQuickPrintPresentation();
            return;
        }

        // Moves the wizard to the model step; the sample load below depends on that, because
        // `LoadQuickPrintModelsAsync` returns early on any other step.
        _quickPrintWizard.PrinterSelected();
        NotifyQuickPrintPresentation();

        if (_quickPrintUseBundledSample)
        {
            // The sample is resolved under the app base directory. If the file is missing, a
            // status is shown and the user stays on the model step to import a file themselves.
            var samplePath = Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl");
            if (!File.Exists(samplePath))
            {
                SetLocalizedStatus("QuickPrint.Runtime.SampleMissing", true);
                return;
            }

            await LoadQuickPrintModelsAsync([samplePath], cancellationToken);
        }
    }

    /// <summary>
    /// 将本地 STL 导入或打开无质量损失项目3MF文件，随后进行检查。
    /// 用户仍需直接点击切片按钮，以保留手动切片策略。
    /// </summary>
    public async Task LoadQuickPrintModelsAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        // A null list throws. An empty list, the wrong step or a busy state returns without any
        // message.
        ArgumentNullException.ThrowIfNull(paths);
        if (!IsQuickPrintPickModelStep || IsBusy || IsGalleryBusy || paths.Count == 0)
        {
            return;
        }

        // The revision is captured before loading so completion can tell whether the load actually
        // changed the workspace.
        var previousRevision = _workspaceService.Revision;
        var normalized = paths.Select(Path.GetFullPath).ToArray();
        // Only a single .3mf path opens as a project. Several paths, or a mix, go to the STL
        // branch, where any non-STL extension throws; for example ["a.stl", "b.3mf"] is rejected
        // as a whole.
        if (normalized.Length == 1 && Path.GetExtension(normalized[0]).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
        {
            await LoadWorkspaceProjectAsync(normalized[0], cancellationToken);
        }
        else
        {
            if (normalized.Any(path => !Path.GetExtension(path).Equals(".stl", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(Texts["QuickPrint.Runtime.UnsupportedLocalFormat"]);
            }
            await LoadModelsAsync(normalized, cancellationToken);
        }

        // 选择之后由已检查的制品变化指示出来。如果用户在进程期间离开了向导，
        // 导入也不得继续运行它自己那份过期的启动快照。
        await CompleteQuickPrintModelSelectionAsync(previousRevision, cancellationToken);
    }

    /// <summary>
    /// 使用应用程序已经保存或缓存的完整制品打开内容。
    /// 调整/大纲页上重新显示的文件路径可能已经被移动或删除。
    /// </summary>
    /// <param name="model">调用方绑定的卡片。</param>
    /// <param name="cancellationToken">支持中止。</param>
    [RelayCommand]
    private async Task SelectQuickPrintRecentModelAsync(HomeRecentModelViewModel? model, CancellationToken cancellationToken)
    {
        if (!IsQuickPrintPickModelStep || IsBusy || IsGalleryBusy || model is null)
        {
            return;
        }

        // Captured for the same revision comparison as in `LoadQuickPrintModelsAsync`.
        var previousRevision = _workspaceService.Revision;
        // Sources are tried in a fixed order: slicing project, then recent model path, then
        // library item. A failed file operation returns without advancing the wizard.
        if (model.SlicingProject is { } project)
        {
            if (!await TryRunUserFileOperationAsync(() => LoadWorkspaceProjectAsync(project.Path, cancellationToken), DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenProject")))
            {
                return;
            }
        }
        else if (model.RecentModel is { } recentModel)
        {
            if (!await TryRunUserFileOperationAsync(() => LoadModelsAsync([recentModel.Path], cancellationToken), DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenModel")))
            {
                return;
            }
        }
        else if (model.LibraryItem is { } item)
        {
            if (!await TryRunUserFileOperationAsync(() => LoadModelsAsync([item.FullPath], cancellationToken), DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenModel")))
            {
                return;
            }
        }
        else
        {
            // A card with none of the three sources cannot be opened directly here.
            SetLocalizedStatus("QuickPrint.Runtime.RecentNeedsExport", true);
            return;
        }

        await CompleteQuickPrintModelSelectionAsync(previousRevision, cancellationToken);
    }

    private async Task CompleteQuickPrintModelSelectionAsync(long previousRevision, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the wizard is touched, so a cancelled load never advances
        // the step.
        cancellationToken.ThrowIfCancellationRequested();
        // An unchanged revision means the load did not change the workspace, and an empty object
        // list has nothing to check; in both cases the wizard stays on the model step.
        if (_workspaceService.Revision == previousRevision || (WorkspaceSnapshot?.Objects.Count ?? 0) == 0)
        {
            return;
        }
        // The wizard may decline the transition; checks then do not run.
        if (!_quickPrintWizard.ModelSelected())
        {
            return;
        }

        // The support preference restarts for each newly selected model before checks decide what
        // it should be.
        _quickPrintSupportPreference.BeginModel();
        NotifyQuickPrintPresentation();
        await RunQuickPrintChecksAsync(cancellationToken);
    }

    /// <summary>
    /// 运行通用的带进度条的且可取消的切片后台任务。
    /// 结果只有在预览载入且快速打印拥有一个非空的、与参数绑定的
    /// 制品之后，才由向导承认。
    /// </summary>
    [RelayCommand]
    private async Task SliceQuickPrintAsync(CancellationToken cancellationToken)
    {
        if (!CanQuickPrintSlice)
        {
            // Shows the specific readiness reason instead of silently ignoring the click.
            SetStatusMessage(EvaluateCurrentSliceReadiness().BlockingStatus, true);
            return;
        }

        // The previous result reference is kept so that a slice that produces no new result
        // (failure or cancellation) can be detected below.
        var previousResult = _lastSliceResult;
        // Marks the slice as hosted by the wizard for the duration of `SliceAsync`; `finally`
        // clears it even when slicing throws.
        _quickPrintSlicingHost = true;
        try
        {
            await SliceAsync(cancellationToken);
        }
        finally
        {
            _quickPrintSlicingHost = false;
            NotifyQuickPrintPresentation();
        }

        // The same result object means no new slice, so the wizard stays on the confirm step.
        if (ReferenceEquals(previousResult, _lastSliceResult))
        {
            return;
        }

        var artifactId = CurrentReadyArtifactId;
        // Advancing needs a ready artifact id, a loaded preview and the wizard's acceptance of
        // that id; missing any of them reports that no artifact exists.
        if (artifactId is null || PreviewDocument is null || !_quickPrintWizard.SliceCompleted(artifactId))
        {
            SetLocalizedStatus("QuickPrint.Slice.NoArtifact", true);
            NotifyQuickPrintPresentation();
            return;
        }

        // The wizard's own preview counts as reviewed. Preflight is refreshed so the send step
        // opens with current checks, which `QuickPrintPreflightSummary` reports.
        IsPreviewReviewed = true;
        SetSendArtifactStatusText("Send.Runtime.Artifact.Ready");
        await RefreshSendPreflightAsync(cancellationToken);
        NotifyQuickPrintPresentation();
    }

    /// <summary>
    /// 通过主打印流程发送已复核的切片产物。
    /// </summary>
    [RelayCommand]
    private Task SendQuickPrintAsync(CancellationToken cancellationToken) =>
        CanQuickPrintSend ? StartPrintAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Blocked while a submission is running. Setting the suspended flag makes the next
    /// `StartOrContinueQuickPrintAsync` invalidate the artifact and re-check. Navigation to the
    /// slice page happens before the preview is activated.
    /// </summary>
    [RelayCommand]
    private async Task EditQuickPrintResultAsync(CancellationToken cancellationToken)
    {
        if (IsQuickPrintSubmitting)
        {
            return;
        }

        _quickPrintSuspended = true;
        NotifyQuickPrintPresentation();
        await NavigateAsync("slice", cancellationToken);
        ActivatePreview();
    }

    /// <summary>
    /// 将提交的任务交给设备页面，让用户直接跳转到该任务。
    /// </summary>
    [RelayCommand]
    private async Task ViewQuickPrintDeviceAsync(CancellationToken cancellationToken)
    {
        if (IsQuickPrintSubmitting)
        {
            return;
        }

        // The managed printer is resolved from the submitted job's stable target id and device id.
        // The matching history job is selected, and the wizard is finished before leaving for the
        // device page.
        SelectedManagedPrinter = DiscoveredPrinterSelectionPolicy.ResolveSubmittedTarget(
            _quickPrintSubmittedJob?.TargetStableId,
            _quickPrintSubmittedDeviceId,
            ManagedPrinters);
        SelectedHistoryJob = HistoryJobs.FirstOrDefault(job => job.JobId == _quickPrintSubmittedJobId);
        SelectedDeviceSection = "status";
        _quickPrintWizard.Finish();
        NotifyQuickPrintPresentation();
        await NavigateAsync("device", cancellationToken);
    }

    [RelayCommand]
    private async Task FinishQuickPrintAsync(CancellationToken cancellationToken)
    {
        // Finishing happens before navigation, so the home entry reads "start" rather than
        // "return" when the page appears.
        _quickPrintWizard.Finish();
        NotifyQuickPrintPresentation();
        await NavigateAsync("home", cancellationToken);
    }

    /// <summary>
    /// 重置向导状态，但不会有意移动当前页面。
    /// 活动检查首先被取消，以保证重新进入向导时获得一个干净的首次显示状态。
    /// </summary>
    [RelayCommand]
    private void ExitQuickPrint()
    {
        // Exit is refused while busy, so discovery or slicing is not abandoned silently.
        if (!CanExitQuickPrint)
        {
            return;
        }
        // If the wizard refuses the exit, the suspended and sample flags and running checks are
        // left untouched.
        if (_quickPrintWizard.Exit())
        {
            _quickPrintSuspended = false;
            _quickPrintUseBundledSample = false;
            CancelQuickPrintChecks();
            NotifyQuickPrintPresentation();
        }
    }

    /// <summary>
    /// The list is rebuilt from scratch, sorted by device name case-insensitively. A candidate
    /// whose machine type matches no profile gets a null profile and cannot be selected.
    /// </summary>
    private void RebuildQuickPrintPrinterCandidates()
    {
        QuickPrintPrinters.Clear();
        foreach (var printer in DiscoveredPrinters.OrderBy(item => item.Record.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The key is normalized here and again inside `FindQuickPrintProfile`; normalizing
            // twice gives the same result, so this is harmless.
            var machineKey = NormalizeMachineKey(printer.ResolvedMachineType);
            var profile = FindQuickPrintProfile(Printers, machineKey);
            var candidate = new QuickPrintPrinterCandidate(printer, profile, string.Empty);
            candidate.RefreshPresentation(Texts);
            QuickPrintPrinters.Add(candidate);
        }
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly; for example "Mini-2 Pro" becomes
    /// "MINI2PRO".
    /// </summary>
    private static string NormalizeMachineKey(string value)
    {
        var characters = value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray();
        return new string(characters);
    }

    /// <summary>
    /// 将发现的机器类型与本地配置文件匹配：先按规范化名称精确匹配，
    /// 再按规范化名称的包含关系匹配。
    /// </summary>
    internal static PrinterProfileOption? FindQuickPrintProfile(IEnumerable<PrinterProfileOption> profiles, string machineType)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // A machine type with no letters or digits gives an empty key and no match, rather than
        // matching every profile through containment.
        var machineKey = NormalizeMachineKey(machineType);
        if (string.IsNullOrEmpty(machineKey))
        {
            return null;
        }

        // Materialized because the profiles are enumerated twice, once per matching pass.
        var materialized = profiles.ToArray();
        // First pass: exact key match on either the profile directory name or the display name.
        return materialized.FirstOrDefault(item =>
                NormalizeMachineKey(item.ProfileDirectoryName) == machineKey
                || NormalizeMachineKey(item.DisplayName) == machineKey)
            ?? materialized.FirstOrDefault(item =>
            {
                // Second pass: containment in either direction on display names only, with empty
                // keys skipped because an empty string is contained in every key. For example,
                // "MINI2" and "STUDIOMINI2" match; with several partial matches, the earliest
                // profile wins.
                var displayKey = NormalizeMachineKey(item.DisplayName);
                return displayKey.Length != 0
                    && (machineKey.Contains(displayKey, StringComparison.Ordinal)
                     || displayKey.Contains(machineKey, StringComparison.Ordinal));
            });
    }

    private string BuildStepText(int step, string title)
    {
        // `&&` binds tighter than `||`. On Confirm (step 3), steps 1–2 show ✓ and step 3 shows its
        // number. Send and Done both map to 4, but only Done also checks step 4.
        return step < QuickPrintStepNumber || IsQuickPrintDoneStep && step == 4
            ? $"✓ {title}"
            : $"{step} {title}";
    }

    private void RefreshQuickPrintTextPresentation()
    {
        // Candidate texts and checks are rebuilt with the current `Texts` before change
        // notifications go out, so bindings read the new strings.
        foreach (var printer in QuickPrintPrinters)
        {
            printer.RefreshPresentation(Texts);
        }
        RebuildQuickPrintChecks();

        // These are computed getters with no notification of their own, so each one is raised by
        // name; a new text property must be added here to refresh.
        string[] properties =
        {
            nameof(QuickPrintSupportText), nameof(QuickPrintMaterialText), nameof(QuickPrintBlockingReason),
            nameof(QuickPrintPageTitle), nameof(QuickPrintPageSubtitle), nameof(QuickPrintSendButtonText),
            nameof(QuickPrintPrinterSummary), nameof(QuickPrintProfileSummary),
            nameof(QuickPrintSlicePreviewTitle), nameof(QuickPrintPreflightSummary), nameof(QuickPrintStep1Text),
            nameof(QuickPrintStep2Text), nameof(QuickPrintStep3Text), nameof(QuickPrintStep4Text)
        };
        foreach (var property in properties)
        {
            OnPropertyChanged(property);
        }
    }
}
