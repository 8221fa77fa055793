/*
 * Drives two panels of the main window view model: the printer parameter card, which reads, edits
 * and writes device settings, and the print preparation checks that judge the current workspace.
 * Parameter writes and rereads capture _printerParameterGeneration before awaiting the printer
 * manager and act on the reply only if no reset has bumped the counter since, so late replies for
 * an older table are dropped. Status text is kept as a structured DesktopDisplayMessage and
 * rendered through Texts, so a language switch can render it again. Print preparation checks are
 * debounced: SchedulePrintPreparationCheck reuses a completed validation for an unchanged
 * workspace identity, skips an identity already scheduled, cancels the running check and starts
 * RunScheduledPrintPreparationCheckAsync, while gizmo interaction suspends checking and marks the
 * panel as adjusting.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Clipper2Lib;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SkiaSharp;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Telrabex.SharpEngine.AvaloniaUI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;
using System.Web;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Writes one edited parameter, shows the outcome, and rereads the whole table when the
    /// firmware confirmed or rejected the value.
    /// </summary>
    [RelayCommand]
    private async Task ApplyPrinterParameterAsync(PrinterParameterItemViewModel? item, CancellationToken cancellationToken)
    {
        // An item no longer in any group belongs to a table that has since been rebuilt or
        // cleared, so writing it is ignored.
        if (item is null || !item.CanApply || PrinterParameterGroups.All(group => !group.Items.Contains(item)))
            return;
        if (IsDebugPresentationActive)
        {
            SetPrinterParameterStatus(
                PpNoticeKind.Info,
                DesktopDisplayMessage.Resource("Device.Management.DebugWriteBlocked"));
            return;
        }

        // A null write value means the item has nothing valid to send.
        var value = item.CreateWriteValue();
        if (value is null) return;

        // The generation, label and formatted value are captured before awaiting so that the
        // status messages and the staleness checks refer to this write even if the table changes
        // meanwhile.
        var generation = _printerParameterGeneration;
        var label = item.Label;
        var valueText = item.FormatValue(value);
        IsPrinterParameterBusy = true;
        SetPrinterParameterStatus(
            PpNoticeKind.Info,
            DesktopDisplayMessage.Resource("Device.Parameters.Writing", label, valueText));
        try
        {
            var result = await _printerManager.WritePrinterParameterAsync(value, cancellationToken);
            // A reset during the await bumped the generation; the reply then belongs to a
            // discarded table and is ignored, including the readback.
            if (generation != _printerParameterGeneration) return;

            var readBack = result.Readback;
            if (readBack is not null)
                item.ApplyReadback(readBack);
            // 回读确认必须与成功结果一致，固件未确认退出或拒绝时不能显示成功。
            var (kind, message) = PrinterParameterPresentation.DescribeWrite(result, label, valueText);
            SetPrinterParameterStatus(kind, message);
            // Only Confirmed and Rejected trigger a reread; any other outcome leaves the table
            // values as they are.
            if (result.Outcome is PrinterParameterWriteOutcome.Confirmed
                or PrinterParameterWriteOutcome.Rejected)
                await ReloadPrinterParameterValuesAsync(generation, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled write reports a notice only while its table is still current.
            if (generation == _printerParameterGeneration)
                SetPrinterParameterStatus(
                    PpNoticeKind.Info,
                    DesktopDisplayMessage.Resource("Device.Parameters.Cancelled"));
        }
        catch (Exception exception) when (IsPrinterParameterFailure(exception))
        {
            // Failures matching IsPrinterParameterFailure are traced; any other exception type
            // leaves the method.
            Trace.TraceError("打印机参数写入失败：{0}", exception);
            if (generation == _printerParameterGeneration)
                SetPrinterParameterStatus(
                    PpNoticeKind.Danger,
                    DesktopDisplayMessage.Resource("Device.Parameters.WriteFailed", label));
        }
        finally
        {
            // The busy flag is cleared only for the current generation, because
            // ResetPrinterParameters already cleared it and a newer operation may own it.
            if (generation == _printerParameterGeneration)
                IsPrinterParameterBusy = false;
        }
    }

    /// <summary>
    /// Rereads all parameters after a write, passing keepDirtyDrafts so unsaved edits on other rows
    /// survive; a failed reread is only traced, leaving the write status in place.
    /// </summary>
    private async Task ReloadPrinterParameterValuesAsync(long generation, CancellationToken cancellationToken)
    {
        try
        {
            var list = await _printerManager.ReadPrinterParametersAsync(cancellationToken);
            if (generation == _printerParameterGeneration)
                ApplyPrinterParameterList(list, keepDirtyDrafts: true);
        }
        catch (Exception exception) when (IsPrinterParameterFailure(exception))
        {
            Trace.TraceWarning("打印机参数写入后重读失败：{0}", exception.Message);
        }
    }

    /// <summary>
    /// 只有描述集合变化时才清空分组；普通诊断刷新只更新现有项。
    /// </summary>
    private void ApplyPrinterParameterList(
        IReadOnlyList<WpcpSettingDescriptor> list,
        bool keepDirtyDrafts)
    {
        // The z_offset descriptor is left out of this table only when
        // _printerManagerCapabilities.CanManageZOffset is true.
        var descriptors = list
            .Where(item => item.Key != "z_offset" ||
                           !_printerManagerCapabilities.CanManageZOffset)
            .ToArray();
        var existing = PrinterParameterGroups.SelectMany(group => group.Items).ToArray();
        // The existing rows are updated in place only if the keys match in the same order
        // (ordinal) and each pair shares Type and Group; for example, the same three keys with one
        // moved to another group forces a full rebuild.
        if (existing.Select(item => item.Key).SequenceEqual(
                descriptors.Select(item => item.Key),
                StringComparer.Ordinal)
            && existing.Zip(descriptors).All(pair =>
                pair.First.Descriptor.Type == pair.Second.Type &&
                string.Equals(
                    pair.First.Descriptor.Group,
                    pair.Second.Group,
                    StringComparison.Ordinal)))
        {
            // Equal key sequences mean both arrays have the same length, so Zip pairs every row
            // with its new descriptor.
            foreach (var (item, descriptor) in existing.Zip(descriptors))
                item.ApplyDescriptor(descriptor, keepDirtyDrafts);
            RefreshPrinterParameterEditability();
            return;
        }

        // Groups are keyed by the trimmed group name with ordinal comparison, so " Motion" and
        // "Motion" merge into one group; LINQ GroupBy keeps groups in order of first appearance.
        PrinterParameterGroups.Clear();
        foreach (var source in descriptors.GroupBy(
                     item => item.Group.Trim(),
                     StringComparer.Ordinal))
        {
            // Each new row gets the current language code and a note resolved for its key.
            var items = source.Select(descriptor => new PrinterParameterItemViewModel(
                descriptor,
                Texts.LanguageCode)
            {
                Note = PrinterParameterPresentation.ResolveNote(descriptor.Key, Texts)
            }).ToArray();
            // The group title falls back on the first descriptor's GroupEnglish text.
            PrinterParameterGroups.Add(new PrinterParameterGroupViewModel(
                source.Key,
                PrinterParameterPresentation.ResolveGroupTitle(
                    source.Key,
                    Texts,
                    source.First().GroupEnglish),
                items));
        }
        // Newly built rows receive the current edit state and runtime state.
        RefreshPrinterParameterEditability();
    }

    /// <summary>
    /// 清空设备参数表，不能把读取前的空集合误认为已成功同步。
    /// </summary>
    private void ResetPrinterParameters()
    {
        // Bumping the generation makes every in-flight write or reread drop its reply.
        _printerParameterGeneration++;
        // Clearing the loaded flag lets LoadPrinterParametersWhenVisible fetch the table again, so
        // the empty collection is not taken as a synced result.
        _printerParametersLoaded = false;
        PrinterParameterGroups.Clear();
        IsPrinterParameterBusy = false;
        SetPrinterParameterStatus(
            PpNoticeKind.Info,
            DesktopDisplayMessage.Resource("Device.Parameters.Hint"));
        NotifyPrinterParameterState();
        LoadPrinterParametersWhenVisible();
    }

    /// <summary>
    /// WPcp 卡片可见后补读。
    /// </summary>
    private void LoadPrinterParametersWhenVisible()
    {
        // Loads only when the card is shown, nothing has been loaded yet and a refresh is
        // currently allowed.
        if (IsPrinterParameterCardVisible &&
            !_printerParametersLoaded &&
            CanRefreshPrinterParameters)
        {
            RefreshPrinterParametersCommand.Execute(null);
        }
    }

    private void RefreshPrinterParameterEditability()
    {
        // Editing requires no global busy state, no debug presentation, no parameter write in
        // progress, no fault lock, and the manager capability.
        var canEdit = !IsBusy &&
                      !IsDebugPresentationActive &&
                      !IsPrinterParameterBusy &&
                      !IsDeviceControlLockedByFault &&
                      _printerManagerCapabilities.CanEditPrinterParameters;
        foreach (var item in PrinterParameterGroups.SelectMany(group => group.Items))
            item.UpdateEditability(canEdit, _lastDeviceRuntimeState ?? PriraFen.Core.Printers.Legacy.Belraren.BelrarenPrinterState.Unknown);
        // The printing hint depends on the same inputs, so its binding is refreshed here too.
        OnPropertyChanged(nameof(IsPrinterParameterPrintingHintVisible));
    }

    /// <summary>
    /// 只刷新可读文本属性，保留输入展开分组、用户筛选和每行滚动位置。
    /// </summary>
    private void RefreshPrinterParameterLanguage()
    {
        foreach (var group in PrinterParameterGroups)
        {
            // FirstOrDefault covers an empty group, which then has no English fallback title.
            group.Title = PrinterParameterPresentation.ResolveGroupTitle(
                group.Group,
                Texts,
                group.Items.FirstOrDefault()?.Descriptor.GroupEnglish);
            foreach (var item in group.Items)
            {
                item.RefreshLanguage(Texts.LanguageCode);
                item.Note = PrinterParameterPresentation.ResolveNote(item.Key, Texts);
            }
        }
        // 状态保存结构化消息，切语言时由当前 catalog 统一渲染。
        PrinterParameterStatusText = _printerParameterStatusMessage.Format(Texts);
    }

    private void NotifyPrinterParameterState()
    {
        // Both visibility and refresh availability are raised before editability is recomputed.
        OnPropertyChanged(nameof(IsPrinterParameterCardVisible));
        OnPropertyChanged(nameof(CanRefreshPrinterParameters));
        RefreshPrinterParameterEditability();
    }

    private void SetPrinterParameterStatus(PpNoticeKind kind, DesktopDisplayMessage message)
    {
        // The message itself is kept so RefreshPrinterParameterLanguage can render it again in
        // another language.
        _printerParameterStatusMessage = message;
        PrinterParameterStatusKind = kind;
        PrinterParameterStatusText = message.Format(Texts);
    }

    /// <summary>
    /// Lists the expected transport, data and argument failures; OperationCanceledException is not
    /// among them, so it reaches the dedicated cancel handlers.
    /// </summary>
    private static bool IsPrinterParameterFailure(Exception exception) =>
        exception is HttpRequestException or IOException or InvalidDataException or
            InvalidOperationException or NotSupportedException or
            System.Text.Json.JsonException or ArgumentException;
    /// <summary>
    /// Builds a display snapshot and overlays the cached validation results only when that
    /// validation was made for the current workspace identity; otherwise the plain snapshot is
    /// returned.
    /// </summary>
    private ModelWorkspaceSnapshot GetCurrentDisplaySnapshot()
    {
        var snapshot = _workspaceService.CreateDisplaySnapshot();
        var validation = _lastWorkspaceValidation;
        return validation is not null &&
               validation.Identity.Equals(_workspaceService.GetValidationIdentity())
            ? snapshot with
            {
                Validation = validation.Snapshot.Validation,
                ObjectOverlaps = validation.Snapshot.ObjectOverlaps,
                BuildVolumeViolations = validation.Snapshot.BuildVolumeViolations,
                CheckStatus = validation.Snapshot.CheckStatus
            }
            : snapshot;
    }

    public bool IsPrintPreparationChecking
    {
        get => _isPrintPreparationChecking;
        private set
        {
            // Presentation properties are refreshed only when the value actually changes.
            if (SetProperty(ref _isPrintPreparationChecking, value))
                NotifyPrintPreparationPresentation();
        }
    }

    public bool IsPrintPreparationAdjusting
    {
        get => _isPrintPreparationAdjusting;
        private set
        {
            if (SetProperty(ref _isPrintPreparationAdjusting, value))
                NotifyPrintPreparationPresentation();
        }
    }

    /// <summary>
    /// The card shows during the debug presentation, or when automatic checks are enabled and the
    /// workspace has at least one object.
    /// </summary>
    public bool IsPrintPreparationCardVisible =>
        _isDebugPrintPreparationPresentationActive ||
        (AutomaticPrintPreparationChecksEnabled && WorkspaceSnapshot?.Objects is { Count: > 0 });

    /// <summary>
    /// Status precedence is adjusting, checking, blocking issues, then Unknown or failed workspace
    /// states rendered as Workspace.Check.{status}, then advisories, then ready; a running check
    /// with advisories still reads as checking.
    /// </summary>
    public string PrintPreparationStatus => IsPrintPreparationAdjusting
        ? Texts["Slice.Readiness.Status.Adjusting"]
        : IsPrintPreparationChecking
            ? Texts["Slice.Readiness.Status.Checking"]
            : HasPrintPreparationBlockingIssues
                ? Texts["Slice.Readiness.Status.Action"]
                : _workspaceCheckStatus is WorkspaceCheckStatus.Unknown
                    or WorkspaceCheckStatus.Failed
                    or WorkspaceCheckStatus.ExportFailed
                    or WorkspaceCheckStatus.CheckFailed
                    ? Texts[$"Workspace.Check.{_workspaceCheckStatus}"]
                    : HasPrintPreparationAdvisories
                        ? Texts["Slice.Readiness.Status.Advice"]
                        : Texts["Slice.Readiness.Status.Ready"];

    /// <summary>
    /// Failed states and blocking issues map to Danger before Unknown maps to Info, so a blocking
    /// issue under Unknown status is shown as Danger.
    /// </summary>
    public PpSemanticTone PrintPreparationTone => IsPrintPreparationChecking || IsPrintPreparationAdjusting
        ? PpSemanticTone.Brand
        : HasPrintPreparationBlockingIssues ||
          _workspaceCheckStatus is WorkspaceCheckStatus.Failed
              or WorkspaceCheckStatus.ExportFailed
              or WorkspaceCheckStatus.CheckFailed
          ? PpSemanticTone.Danger
          : _workspaceCheckStatus is WorkspaceCheckStatus.Unknown
              ? PpSemanticTone.Info
              : HasPrintPreparationAdvisories
                  ? PpSemanticTone.Warning
                  : PpSemanticTone.Success;

    /// <summary>
    /// A check blocks only when it has failed and is neither advisory nor still checking or
    /// pending.
    /// </summary>
    public bool HasPrintPreparationBlockingIssues =>
        PrintPreparationChecks.Any(item =>
            !item.IsPassed && !item.IsAdvisory && !item.IsChecking && !item.IsPending);

    /// <summary>
    /// Continuing is offered only when idle, with objects present, and when the workspace check is
    /// Unknown or ended in ExportFailed or CheckFailed.
    /// </summary>
    public bool CanContinuePrintPreparation =>
        !IsPrintPreparationChecking && !IsPrintPreparationAdjusting &&
        WorkspaceSnapshot?.Objects is { Count: > 0 } &&
        _workspaceCheckStatus is WorkspaceCheckStatus.Unknown or WorkspaceCheckStatus.ExportFailed
            or WorkspaceCheckStatus.CheckFailed;

    /// <summary>
    /// Forces a full check on request; a user cancel returns the status to Unknown with the
    /// geometry shown as pending, while any other failure marks CheckFailed.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ContinuePrintPreparationAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshPrintPreparationChecksAsync(force: true, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _workspaceCheckStatus = WorkspaceCheckStatus.Unknown;
            if (WorkspaceSnapshot is { } pending)
                ApplyPrintPreparationChecks(pending, _printPreparationGeometry, geometryPending: true);
        }
        catch (Exception exception)
        {
            Trace.TraceError($"Print preparation continuation failed: {exception.GetType().Name}");
            SetLocalizedStatus("Slice.Readiness.CheckFailed", isFailure: true);
            _workspaceCheckStatus = WorkspaceCheckStatus.CheckFailed;
            if (WorkspaceSnapshot is { } failed)
                ApplyPrintPreparationChecks(failed, _printPreparationGeometry, geometryPending: false);
        }
    }

    /// <summary>
    /// Any advisory row counts, whether or not it also passed.
    /// </summary>
    public bool HasPrintPreparationAdvisories => PrintPreparationChecks.Any(item => item.IsAdvisory);

    /// <summary>
    /// Joins every check's title and message into one string with a middle-dot separator.
    /// </summary>
    public string PrintPreparationAutomationText => string.Join(" · ",
        PrintPreparationChecks.Select(item => Texts.Format(
            "Slice.Readiness.AutomationItem",
            item.Title,
            item.Message)));

    [RelayCommand]
    private void EnableRecommendedSupport()
    {
        // Orca printers also receive the recommended support overrides, which are persisted and
        // reflected in the summary, filter and preset state.
        if (SelectedPrinter is null) return;
        if (SelectedPrinter.Engine == SlicerEngineKind.Orca)
        {
            ApplyOrcaAutomaticSupportOverrides();
            UpdateOverrideSummary();
            RefreshSettingFilterAfterEdit();
            NotifyParameterPresetState();
        }

        // Enabling support makes existing slice output stale and reschedules the readiness check.
        SupportEnabled = true;
        MarkArtifactStale(DesktopDisplayMessage.Resource("Slice.Readiness.Support.Artifact"), true);
        SetLocalizedStatus(
            SelectedPrinter.Engine == SlicerEngineKind.Orca
                ? "Slice.Readiness.Support.EnabledOrca"
                : "Slice.Readiness.Support.Enabled");
        SchedulePrintPreparationCheck();
    }

    private void ApplyOrcaAutomaticSupportOverrides()
    {
        // Recommended values overwrite any existing overrides with the same keys before
        // persistence is queued.
        foreach (var (key, value) in Brinelor.Desktop.Slicing.SimplifiedSlicerOverrideMapper.CreateRecommendedSupport(
                     SlicerEngineKind.Orca))
            _settingOverrides[key] = value;
        QueueCurrentParameterPersistence();
    }

    /// <summary>
    /// For engines other than Orca an enabled support flag is enough; Orca also requires
    /// support_type "tree(auto)" (case-insensitive) and supports not limited to the build plate.
    /// </summary>
    private bool HasRecommendedFloatingObjectSupport()
    {
        if (!SupportEnabled) return false;
        if (SelectedPrinter?.Engine != SlicerEngineKind.Orca) return true;
        return string.Equals(GetEffectiveSettingValue("support_type"), "tree(auto)", StringComparison.OrdinalIgnoreCase) &&
               !GetEffectiveBoolean("support_on_build_plate_only", fallback: false);
    }

    private void SchedulePrintPreparationCheck()
    {
        // No checks are scheduled while a workspace loads or closing preparation runs.
        if (IsWorkspaceLoading || IsClosePreparationRunning)
            return;
        var identity = _workspaceService.GetValidationIdentity();
        // A completed validation for the same identity is reused directly without a new check.
        if (_lastWorkspaceValidation is { IsComplete: true } completed && completed.Identity.Equals(identity))
        {
            _workspaceCheckStatus = completed.Snapshot.CheckStatus;
            if (WorkspaceSnapshot is { } cached)
                ApplyPrintPreparationChecks(cached, completed.Geometry, geometryPending: false);
            return;
        }
        // The same identity already scheduled is not scheduled twice.
        if (identity.Equals(_scheduledValidationIdentity))
            return;
        _scheduledValidationIdentity = identity;
        _workspaceCheckStatus = WorkspaceCheckStatus.Unknown;
        _printPreparationGeometry = null;
        // Any earlier check is cancelled and its geometry cleared before a new one can start.
        _printPreparationCheckCancellation?.Cancel();
        _printPreparationCheckCancellation = null;
        if (!AutomaticPrintPreparationChecksEnabled)
        {
            ClearPrintPreparationState();
            return;
        }

        if (WorkspaceSnapshot is not { Objects.Count: > 0 } inspected)
        {
            ClearPrintPreparationState();
            return;
        }

        // While a gizmo transform is in progress the checks show as pending and no check runs
        // until the interaction ends.
        if (_gizmoStartTransform is not null)
        {
            IsPrintPreparationAdjusting = true;
            ApplyPrintPreparationChecks(inspected, analysis: null, geometryPending: true);
            return;
        }

        IsPrintPreparationAdjusting = false;
        var cancellation = new CancellationTokenSource();
        _printPreparationCheckCancellation = cancellation;
        // Runs unawaited; its token source is stored so a later schedule or interaction can cancel
        // it.
        _ = RunScheduledPrintPreparationCheckAsync(cancellation);
    }

    /// <summary>
    /// Cancels the running check and forgets the scheduled identity, so the next
    /// SchedulePrintPreparationCheck starts afresh.
    /// </summary>
    private void SuspendPrintPreparationCheckForInteraction()
    {
        _printPreparationCheckCancellation?.Cancel();
        _printPreparationCheckCancellation = null;
        _scheduledValidationIdentity = null;
        _workspaceCheckStatus = WorkspaceCheckStatus.Unknown;
        IsPrintPreparationAdjusting = true;
    }

    private async Task RunScheduledPrintPreparationCheckAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // The delay debounces rapid edits; a cancel during it prevents the check from
            // starting.
            await Task.Delay(PrintPreparationDebounceMilliseconds, cancellation.Token);
            await RefreshPrintPreparationChecksAsync(force: false, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            Trace.TraceError($"Automatic print preparation check failed: {exception.GetType().Name}");
            // Failure is reported only if this check was not cancelled, marking both the status
            // and the snapshot as CheckFailed.
            if (!cancellation.IsCancellationRequested && WorkspaceSnapshot is { } inspected)
            {
                _workspaceCheckStatus = WorkspaceCheckStatus.CheckFailed;
                WorkspaceSnapshot = inspected with { CheckStatus = _workspaceCheckStatus };
                ApplyPrintPreparationChecks(WorkspaceSnapshot, _printPreparationGeometry, geometryPending: false);
                SetLocalizedStatus("Slice.Readiness.CheckFailed", isFailure: true);
            }
        }
        finally
        {
            // The field is cleared only if no newer check replaced it; this token source is
            // disposed either way.
            if (ReferenceEquals(_printPreparationCheckCancellation, cancellation))
                _printPreparationCheckCancellation = null;
            cancellation.Dispose();
        }
    }
}
