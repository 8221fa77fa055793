/*
 * Runs the file and device-management commands for the locked printer through the shared
 * _printerManager. It reads runtime status; lists, pages, uploads, starts and deletes files stored
 * on the printer; and reads or writes settings, endstops, firmware update status, logs and camera
 * state. Each command that awaits sets IsDeviceFileOperationBusy or IsDeviceManagementBusy first
 * and clears it in finally, reporting results as localized status keys and feedback notices.
 * Paging state in _nextDeviceFilePage and _hasMoreDeviceFiles is reset to the page 0 result by
 * refresh, upload and delete, and advanced by load-more. Deletion takes two steps: one command
 * opens a confirmation dialog after checking that the printer is online and idle, and a second
 * command checks again before deleting.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;
using PriraFen.Modeling;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Throws InvalidOperationException when no print target is locked. Each caller in this class
    /// includes that type in its catch filter, so a missing target ends as a reported read failure.
    /// The fresh snapshot is applied to the target before it is returned, so the caller and the
    /// displayed runtime state agree.
    /// </summary>
    private async Task<Brinelor.Desktop.Devices.PrinterRuntimeSnapshot> ReadCurrentDeviceRuntimeForFileActionAsync(
        CancellationToken cancellationToken)
    {
        var target = LockedPrintTarget ?? throw new InvalidOperationException("尚未锁定可用的打印机连接。");
        var snapshot = await _printerManager.ReadStatusAsync(cancellationToken);
        ApplyDeviceRuntimeSnapshot(target, snapshot);
        return snapshot;
    }

    private void ShowDeviceFileFeedback(PpNoticeKind kind, string message)
    {
        // Clearing the stored resource message marks this notice as literal text, with no key or
        // arguments behind it.
        _deviceFileFeedbackMessage = null;
        DeviceFileFeedbackKind = kind;
        DeviceFileFeedbackText = message;
        IsDeviceFileFeedbackVisible = true;
    }

    private void ShowLocalizedDeviceFileFeedback(PpNoticeKind kind, string key, params object[] arguments)
    {
        // The resource message is stored next to the formatted text, so the key and arguments stay
        // attached to the visible notice.
        _deviceFileFeedbackMessage = DesktopDisplayMessage.Resource(key, arguments);
        DeviceFileFeedbackKind = kind;
        DeviceFileFeedbackText = _deviceFileFeedbackMessage.Format(Texts);
        IsDeviceFileFeedbackVisible = true;
    }

    [RelayCommand]
    private void DismissDeviceFileFeedback()
    {
        // Hides the notice and clears both the stored message and the text, so no stale wording
        // can reappear.
        IsDeviceFileFeedbackVisible = false;
        _deviceFileFeedbackMessage = null;
        DeviceFileFeedbackText = string.Empty;
    }

    [RelayCommand]
    private async Task RefreshDeviceFilesAsync(CancellationToken cancellationToken)
    {
        // When refresh is not allowed, only the status line changes; the busy flag and the
        // feedback notice are left as they are.
        if (!CanRefreshDeviceFiles)
        {
            SetDeviceFileStatus("Device.File.Unsupported");
            return;
        }

        IsDeviceFileOperationBusy = true;
        SetDeviceFileStatus("Device.File.Reading");
        ShowLocalizedDeviceFileFeedback(PpNoticeKind.Info, "Device.File.Refreshing");
        try
        {
            string? runtimeWarning = null;
            // A failed status read is downgraded to a warning so the file list is still fetched.
            // Cancellation is not in this filter, so it reaches the outer cancel handler.
            try
            {
                await ReadCurrentDeviceRuntimeForFileActionAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or HttpRequestException or JsonException or InvalidDataException or
                InvalidOperationException or SocketException or TimeoutException)
            {
                Trace.TraceWarning("设备文件刷新时无法确认实时状态：{0}", exception);
                runtimeWarning = "Device.File.RuntimeWarning";
            }

            // Page 0 replaces the whole list, and the next index becomes 1 so that loading more
            // continues with the second page.
            var firstPage = await _printerManager.ListFilesAsync(0, cancellationToken);
            ReplaceDeviceFiles(firstPage.Entries, null);
            _nextDeviceFilePage = 1;
            _hasMoreDeviceFiles = firstPage.HasMore;
            NotifyDeviceFileState();
            // Four status keys cover two choices, whether more pages exist and whether the status
            // read warned. For example, a warning with HasMore gives Device.File.CountMoreWarning
            // with the item count.
            SetDeviceFileStatus(runtimeWarning is null
                ? firstPage.HasMore ? "Device.File.CountMore" : "Device.File.CountAll"
                : firstPage.HasMore ? "Device.File.CountMoreWarning" : "Device.File.CountAllWarning",
                DeviceFiles.Count);
            // The notice is a Warning only when the status read failed, and in that case one key
            // is used whatever the paging state.
            ShowLocalizedDeviceFileFeedback(
                runtimeWarning is null ? PpNoticeKind.Info : PpNoticeKind.Warning,
                runtimeWarning is null
                    ? firstPage.HasMore ? "Device.File.RefreshMore" : "Device.File.RefreshAll"
                    : "Device.File.RefreshWarning",
                DeviceFiles.Count);
        }
        catch (OperationCanceledException)
        {
            SetDeviceFileStatus("Device.File.ReadCancelled");
            ShowLocalizedDeviceFileFeedback(PpNoticeKind.Warning, "Device.File.RefreshCancelled");
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or JsonException or InvalidDataException or
            InvalidOperationException or SocketException or TimeoutException)
        {
            Trace.TraceError("设备文件读取失败：{0}", exception);
            SetDeviceFileStatus("Device.File.ReadFailed");
            ShowLocalizedDeviceFileFeedback(PpNoticeKind.Danger, "Device.File.RefreshFailed");
        }
        finally
        {
            // Runs on success, cancellation and handled failure alike, so the busy flag never
            // stays set after a caught error.
            IsDeviceFileOperationBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreDeviceFilesAsync(CancellationToken cancellationToken)
    {
        // Returns silently without touching the status when no further page can be loaded.
        if (!CanLoadMoreDeviceFiles)
        {
            return;
        }

        IsDeviceFileOperationBusy = true;
        // The stored index is zero-based and the status shows a one-based page number; for
        // example, index 1 is shown as page 2.
        SetDeviceFileStatus("Device.File.ReadingPage", _nextDeviceFilePage + 1);
        try
        {
            var page = await _printerManager.ListFilesAsync(_nextDeviceFilePage, cancellationToken);
            AppendDeviceFiles(page.Entries);
            // The next index is taken from the PageIndex that the device returned, not from
            // incrementing the local counter.
            _nextDeviceFilePage = page.PageIndex + 1;
            _hasMoreDeviceFiles = page.HasMore;
            SetDeviceFileStatus(page.HasMore ? "Device.File.CountMore" : "Device.File.CountAll", DeviceFiles.Count);
        }
        catch (OperationCanceledException)
        {
            SetDeviceFileStatus("Device.File.MoreCancelled");
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidDataException or
            InvalidOperationException or TimeoutException)
        {
            Trace.TraceError("设备后续文件读取失败：{0}", exception);
            SetDeviceFileStatus("Device.File.MoreFailed");
        }
        finally
        {
            IsDeviceFileOperationBusy = false;
            // Runs in finally, so listeners are notified of the paging and busy state after
            // failure and cancellation as well.
            NotifyDeviceFileState();
        }
    }

    [RelayCommand]
    private void ToggleSelectAllDeviceFiles()
    {
        // When AreAllDeviceFilesSelected is true, every selectable item is cleared; otherwise
        // every selectable item is selected. Items with CanSelect false keep their current state.
        var nextValue = !AreAllDeviceFilesSelected;
        foreach (var item in DeviceFiles.Where(static item => item.CanSelect))
        {
            item.IsSelected = nextValue;
        }
    }

    [RelayCommand]
    private async Task UploadDeviceFileAsync(string? path, CancellationToken cancellationToken)
    {
        // A denied command and an empty path only set the status; neither sets the busy flag.
        if (!CanUploadDeviceFile)
        {
            SetDeviceFileStatus("Device.File.UploadDenied");
            return;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            SetDeviceFileStatus("Device.File.ChooseUpload");
            return;
        }

        IsDeviceFileOperationBusy = true;
        var localName = Path.GetFileName(path);
        // Any earlier notice is dismissed, since upload reports its progress and result only
        // through the status line.
        DismissDeviceFileFeedback();
        SetDeviceFileStatus("Device.File.Uploading", localName);
        try
        {
            // The success status key is chosen from the local path before the transfer starts.
            var uploadedStatusKey = await DeviceFileUploadedStatusKeyAsync(path, cancellationToken);
            var progress = new Progress<DeviceTransferProgress>(value =>
            {
                // Percent is BytesSent * 100 / TotalBytes, rounded and clamped to 0–100. For
                // example, 512 of 2048 bytes gives 25, and a non-positive total gives 0 instead of
                // dividing by zero. Progress<T> posts its callback to the synchronization context
                // captured when it is created.
                var percent = value.TotalBytes <= 0
                    ? 0
                    : (int)Math.Clamp(Math.Round(value.BytesSent * 100D / value.TotalBytes), 0D, 100D);
                SetDeviceFileStatus("Device.File.UploadProgress", localName, percent);
            });
            var receipt = await _printerManager.UploadFileAsync(path, progress, cancellationToken);
            // After the upload, the list is reloaded from page 0 and paging is reset as in a
            // refresh. The remote name from the receipt is passed along with the entries.
            var page = await _printerManager.ListFilesAsync(0, cancellationToken);
            ReplaceDeviceFiles(page.Entries, [receipt.RemoteName]);
            _nextDeviceFilePage = 1;
            _hasMoreDeviceFiles = page.HasMore;
            SetDeviceFileStatus(uploadedStatusKey, receipt.RemoteName);
        }
        catch (OperationCanceledException)
        {
            SetDeviceFileStatus("Device.File.UploadCancelled");
        }
        catch (GCodeTravelException exception)
        {
            // A travel-check failure is traced as a warning, and the status carries the violation
            // text built by SendRuntimePresentation.TravelMessage.
            Trace.TraceWarning("设备文件上传前检查未通过：{0}", exception.Message);
            SetDeviceFileStatus("Device.File.UploadFailedReason",
                SendRuntimePresentation.TravelMessage("Device.File.UploadOutOfTravel", exception.Violation));
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidDataException or
            InvalidOperationException or NotSupportedException or TimeoutException)
        {
            Trace.TraceError("设备文件上传失败：{0}", exception);
            // The exception is translated to a failure code. When that code has no send-failure
            // reason key, a generic failure status is shown; otherwise the reason resource is
            // passed as the status argument.
            var translated = PrintDispatchFailureTranslator.Translate(exception);
            var reason = LocalJobPresentation.SendFailureReasonKey(translated.Code);
            if (reason is null)
            {
                SetDeviceFileStatus("Device.File.UploadFailed");
                // Returning inside the catch still runs finally, so the busy flag is cleared.
                return;
            }

            SetDeviceFileStatus("Device.File.UploadFailedReason", DesktopDisplayMessage.Resource(reason));
        }
        finally
        {
            IsDeviceFileOperationBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartDeviceFileAsync(DeviceFileListItem? item, CancellationToken cancellationToken)
    {
        // A disallowed command, a null item and a non-printable item all report StartDenied. This
        // check comes before the debug check, so the denial takes precedence.
        if (!CanStartDeviceFile || item is null || !item.IsPrintable)
        {
            SetDeviceFileStatus("Device.File.StartDenied");
            return;
        }

        if (IsDebugPresentationActive)
        {
            SetDeviceFileStatus("Device.File.DebugStartBlocked");
            return;
        }

        IsDeviceFileOperationBusy = true;
        SetDeviceFileStatus("Device.File.Starting", item.Name);
        try
        {
            // Starts a file already stored on the printer, identified by its device Path. Nothing
            // is uploaded here.
            await _printerManager.StartStoredFileAsync(item.Path, cancellationToken);
            SetDeviceFileStatus("Device.File.StartAccepted", item.Name);
        }
        catch (OperationCanceledException)
        {
            SetDeviceFileStatus("Device.File.StartCancelled");
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidDataException or
            InvalidOperationException or TimeoutException)
        {
            Trace.TraceError("设备文件启动失败：{0}", exception);
            SetDeviceFileStatus("Device.File.StartFailed");
        }
        finally
        {
            IsDeviceFileOperationBusy = false;
        }
    }

    [RelayCommand]
    private Task StartSelectedDeviceFileAsync(CancellationToken cancellationToken)
    {
        // SelectedDeviceFile may be null, and StartDeviceFileAsync then reports StartDenied.
        return StartDeviceFileAsync(SelectedDeviceFile, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedDeviceFiles))]
    private async Task DeleteSelectedDeviceFilesAsync(CancellationToken cancellationToken)
    {
        // All selected items are counted here, while the confirm step deletes only items that are
        // also CanDelete. The summary count can therefore be larger than the number of files sent
        // for deletion.
        var selectedItems = DeviceFiles.Where(static item => item.IsSelected).ToArray();
        if (!CanDeleteSelectedDeviceFiles || selectedItems.Length == 0)
        {
            SetDeviceFileStatus("DeviceFile.DeleteStatus.SelectFiles");
            return;
        }

        // A single item names the file; several items show only the count, so three selected files
        // use the Many summary with 3.
        DeviceFileDeleteConfirmationSummary = selectedItems.Length == 1
            ? Texts.Format("DeviceFile.DeleteSummary.One", selectedItems[0].Name)
            : Texts.Format("DeviceFile.DeleteSummary.Many", selectedItems.Length);
        // Every dialog field is reset before the dialog opens, so nothing from an earlier attempt
        // shows. The dialog stays busy and not ready until the status check ends.
        DeviceFileDeleteConfirmationHasError = false;
        IsDeviceFileDeleteConfirmationReady = false;
        DeviceFileDeleteConfirmationErrorText = string.Empty;
        IsDeviceFileDeleteProgressVisible = false;
        DeviceFileDeleteProgressPercent = 0;
        DeviceFileDeleteProgressText = Texts["DeviceFile.DeleteStatus.Checking"];
        IsDeviceFileDeleteConfirmationOpen = true;
        IsDeviceFileDeleteDialogBusy = true;
        IsDeviceFileOperationBusy = true;
        SetDeviceFileStatus("DeviceFile.DeleteStatus.Checking");
        try
        {
            var snapshot = await ReadCurrentDeviceRuntimeForFileActionAsync(cancellationToken);
            // When the printer is online but not idle, the state name is shown. Undefined enum
            // values use the Printer.State.Unknown text, so the lookup key is always built from a
            // defined name or Unknown.
            if (!snapshot.IsOnline || !IsIdleControlState(snapshot.State))
            {
                if (snapshot.IsOnline)
                {
                    SetDeviceFileStatus("DeviceFile.DeleteStatus.Busy",
                        Texts[$"Printer.State.{(Enum.IsDefined(snapshot.State) ? snapshot.State.ToString() : "Unknown")}"]);
                }
                else
                {
                    SetDeviceFileStatus("DeviceFile.DeleteStatus.Offline");
                }

                // The status text just set is reused as the dialog error and the warning notice,
                // so all three show the same wording.
                var message = DeviceFileStatusText;
                DeviceFileDeleteConfirmationHasError = true;
                DeviceFileDeleteConfirmationErrorText = message;
                ShowDeviceFileFeedback(PpNoticeKind.Warning, message);
                return;
            }

            SetDeviceFileStatus("DeviceFile.DeleteStatus.Ready");
            // Ready becomes true only on this path, where the printer is online and idle; deletion
            // itself waits for the confirm command.
            IsDeviceFileDeleteConfirmationReady = true;
            return;
        }
        catch (OperationCanceledException)
        {
            SetDeviceFileStatus("DeviceFile.DeleteStatus.CheckCancelled");
            DeviceFileDeleteConfirmationHasError = true;
            DeviceFileDeleteConfirmationErrorText = DeviceFileStatusText;
            ShowDeviceFileFeedback(PpNoticeKind.Warning, DeviceFileDeleteConfirmationErrorText);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or JsonException or InvalidDataException or
            SocketException or InvalidOperationException or TimeoutException)
        {
            Trace.TraceError("设备文件删除前状态检查失败：{0}", exception);
            SetDeviceFileStatus("Device.File.ReadFailed");
            DeviceFileDeleteConfirmationHasError = true;
            DeviceFileDeleteConfirmationErrorText = DeviceFileStatusText;
            ShowDeviceFileFeedback(PpNoticeKind.Danger, DeviceFileStatusText);
        }
        finally
        {
            // Busy flags are cleared on every path, but the dialog stays open so that any error
            // remains visible in it.
            IsDeviceFileOperationBusy = false;
            IsDeviceFileDeleteDialogBusy = false;
        }
    }

    [RelayCommand]
    private void CloseDeviceFileDeleteConfirmation()
    {
        // Restores every dialog field to its closed default. It also runs after a confirm that
        // ends in success or cancellation.
        IsDeviceFileDeleteConfirmationOpen = false;
        DeviceFileDeleteConfirmationSummary = string.Empty;
        IsDeviceFileDeleteDialogBusy = false;
        IsDeviceFileDeleteProgressVisible = false;
        DeviceFileDeleteProgressPercent = 0;
        DeviceFileDeleteProgressText = string.Empty;
        DeviceFileDeleteConfirmationHasError = false;
        IsDeviceFileDeleteConfirmationReady = false;
        DeviceFileDeleteConfirmationErrorText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmDeleteSelectedDeviceFiles))]
    private async Task ConfirmDeleteSelectedDeviceFilesAsync(CancellationToken cancellationToken)
    {
        // Only items that are both selected and deletable are sent, identified by their device
        // paths.
        var paths = DeviceFiles
            .Where(static item => item.IsSelected && item.CanDelete)
            .Select(static item => item.Path)
            .ToArray();
        if (!CanDeleteSelectedDeviceFiles || paths.Length == 0)
        {
            SetDeviceFileStatus("DeviceFile.DeleteStatus.SelectFiles");
            return;
        }

        IsDeviceFileDeleteDialogBusy = true;
        IsDeviceFileDeleteConfirmationReady = false;
        DeviceFileDeleteConfirmationHasError = false;
        DeviceFileDeleteConfirmationErrorText = string.Empty;
        IsDeviceFileDeleteProgressVisible = true;
        DeviceFileDeleteProgressPercent = 0;
        DeviceFileDeleteProgressText = Texts["DeviceFile.DeleteStatus.Deleting"];
        IsDeviceFileOperationBusy = true;
        SetDeviceFileStatus("DeviceFile.DeleteStatus.Deleting");
        try
        {
            // Status is read again before deleting, so the printer must still be online and idle
            // at confirm time, not only when the dialog opened.
            var snapshot = await ReadCurrentDeviceRuntimeForFileActionAsync(cancellationToken);
            if (!snapshot.IsOnline || !IsIdleControlState(snapshot.State))
            {
                if (LockedPrintTarget is not null && snapshot.IsOnline)
                {
                    ApplyDeviceRuntimeSnapshot(LockedPrintTarget, snapshot);
                }

                // On refusal, the dialog stays open with the error and the method returns before
                // any file is deleted; finally still clears the busy flags and hides progress.
                var message = snapshot.IsOnline
                    ? Texts.Format("DeviceFile.DeleteStatus.Busy", Texts[$"Printer.State.{(Enum.IsDefined(snapshot.State) ? snapshot.State.ToString() : "Unknown")}"])
                    : Texts["DeviceFile.DeleteStatus.Offline"];
                SetDeviceFileStatus(message);
                DeviceFileDeleteConfirmationHasError = true;
                DeviceFileDeleteConfirmationErrorText = message;
                ShowDeviceFileFeedback(PpNoticeKind.Warning, message);
                return;
            }

            var progress = new Progress<DeviceDeleteProgress>(value =>
            {
                // Percent is Completed * 100 / Total clamped to 0–100; for example, 2 of 5 gives
                // 40. A zero total shows 0 and switches the status to the DeletingZero key with no
                // arguments.
                DeviceFileDeleteProgressPercent = value.Total == 0
                    ? 0
                    : Math.Clamp(value.Completed * 100.0 / value.Total, 0, 100);
                DeviceFileDeleteProgressText = Texts.Format("DeviceFile.DeleteStatus.DeletingProgress", value.Completed,
                    value.Total);
                SetDeviceFileStatus(value.Total == 0
                    ? "DeviceFile.DeleteStatus.DeletingZero"
                    : "DeviceFile.DeleteStatus.DeletingProgress", value.Total == 0 ? Array.Empty<object>() : new object[] { value.Completed, value.Total });
            });
            var result = await _printerManager.DeleteFilesAsync(paths, progress, cancellationToken);
            // The list is reloaded from page 0 and paging is reset, so removed files disappear and
            // load-more starts again at index 1.
            var page = await _printerManager.ListFilesAsync(0, cancellationToken);
            ReplaceDeviceFiles(page.Entries, null);
            _nextDeviceFilePage = 1;
            _hasMoreDeviceFiles = page.HasMore;
            DeviceFileDeleteProgressPercent = 100;
            // One of four keys is chosen by whether any files were skipped and whether exactly one
            // was deleted. For example, 3 deleted and 1 skipped uses Skipped.Many.
            DeviceFileDeleteProgressText = Texts.Format(result.SkippedCount == 0
                    ? (result.DeletedCount == 1 ? "DeviceFile.DeleteProgress.Completed.One" : "DeviceFile.DeleteProgress.Completed.Many")
                    : (result.DeletedCount == 1 ? "DeviceFile.DeleteProgress.Skipped.One" : "DeviceFile.DeleteProgress.Skipped.Many"),
                result.DeletedCount, result.SkippedCount);
            // When every file was skipped, the method returns before the close call, leaving the
            // dialog open with its completion text.
            if (result.SkippedCount > 0 && result.DeletedCount == 0)
            {
                SetDeviceFileStatus("DeviceFile.DeleteStatus.NoneDeleted");
                return;
            }

            // Partial success uses the Skipped keys with a Warning notice; full success uses
            // Completed keys with a Success notice.
            SetDeviceFileStatus(result.SkippedCount > 0 ? "Device.File.DeleteResult.Skipped" : "Device.File.DeleteResult.Completed", result.DeletedCount, result.SkippedCount);
            var deleteFeedbackKey = result.SkippedCount > 0
                ? result.DeletedCount == 1
                    ? "Device.File.DeleteKind.Skipped.One"
                    : "Device.File.DeleteKind.Skipped.Many"
                : result.DeletedCount == 1
                    ? "Device.File.DeleteKind.Completed.One"
                    : "Device.File.DeleteKind.Completed.Many";
            ShowLocalizedDeviceFileFeedback(
                result.SkippedCount > 0 ? PpNoticeKind.Warning : PpNoticeKind.Success,
                deleteFeedbackKey,
                result.DeletedCount,
                result.SkippedCount);
        }
        catch (OperationCanceledException)
        {
            // This handler does not return, so execution continues to the close call and the
            // dialog closes.
            SetDeviceFileStatus("Device.File.DeleteCancelled");
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or JsonException or InvalidDataException or
            InvalidOperationException or SocketException or TimeoutException)
        {
            Trace.TraceError("设备文件删除失败：{0}", exception);
            SetDeviceFileStatus("DeviceFile.DeleteStatus.Failed");
            DeviceFileDeleteConfirmationHasError = true;
            DeviceFileDeleteConfirmationErrorText = DeviceFileStatusText;
            ShowDeviceFileFeedback(PpNoticeKind.Danger, DeviceFileStatusText);
            // Returns so that the dialog stays open and shows the failure.
            return;
        }
        finally
        {
            IsDeviceFileOperationBusy = false;
            IsDeviceFileDeleteDialogBusy = false;
            IsDeviceFileDeleteProgressVisible = false;
        }
        // Reached after full or partial success and after cancellation; the refused, failed and
        // all-skipped paths return before this line.
        CloseDeviceFileDeleteConfirmation();
    }

    [RelayCommand]
    private Task DeleteSelectedDeviceFileAsync(CancellationToken cancellationToken)
    {
        // Runs the same confirmation flow as the multi-file command, using the current selection.
        return DeleteSelectedDeviceFilesAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshDeviceManagementAsync(CancellationToken cancellationToken)
    {
        if (!CanRefreshDeviceManagement)
        {
            SetDeviceManagementStatus("Device.Management.Unsupported");
            return;
        }

        IsDeviceManagementBusy = true;
        SetDeviceManagementStatus("Device.Management.Reading");
        try
        {
            // Each section is read only when its capability allows, in the order settings,
            // endstops, firmware, camera. An exception stops the later reads, and the catch
            // reports a single failure status.
            if (_printerManagerCapabilities.CanReadDeviceSettings)
            {
                var settings = await _printerManager.ReadDeviceSettingsAsync(cancellationToken);
                _lastDeviceSettingsSnapshot = settings;
                // Settings the device did not report default to false, and the Z offset defaults
                // to 0, in the drafts. The stored snapshot keeps the nulls, which the apply
                // command uses to decide which fields to send.
                DeviceWorkLightDraft = settings.Settings.WorkLightOn ?? false;
                DeviceQuietPrintingDraft = settings.Settings.QuietPrintingEnabled ?? false;
                DeviceRunoutDetectionDraft = settings.Settings.RunoutDetectionEnabled ?? false;
                DeviceZOffsetDraft = settings.ZOffsetMillimeters ?? 0;
            }

            if (_printerManagerCapabilities.CanReadEndstops)
            {
                var sensors = await _printerManager.ReadEndstopsAsync(cancellationToken);
                _lastDeviceEndstopSnapshot = sensors;
                DeviceEndstopSummary = BuildEndstopSummary(sensors);
            }

            if (_printerManagerCapabilities.CanReadFirmwareUpdateStatus)
            {
                var firmware = await _printerManager.ReadFirmwareUpdateStatusAsync(cancellationToken);
                SetDeviceFirmwareUpdateStatus(DesktopDisplayMessage.Raw(BuildFirmwareUpdateStatus(firmware)));
            }

            // A camera descriptor shows its stream URI. Without a descriptor, a snapshot status is
            // read only when capture is supported; otherwise the capability is reported as
            // unavailable.
            var camera = _printerManager.GetCameraDescriptor();
            if (camera is not null)
            {
                SetDeviceCameraStatus(DesktopDisplayMessage.Raw(camera.StreamUri.AbsoluteUri));
            }
            else if (_printerManagerCapabilities.CanCaptureCamera)
            {
                var status = await _printerManager.ReadCameraSnapshotStatusAsync(cancellationToken);
                // An empty or whitespace status shows Pending; any other status is shown as the
                // last status.
                SetDeviceCameraStatus(string.IsNullOrWhiteSpace(status)
                    ? DesktopDisplayMessage.Resource("Device.Camera.Pending")
                    : DesktopDisplayMessage.Resource("Device.Camera.LastStatus", status));
            }
            else
            {
                SetDeviceCameraStatus(DesktopDisplayMessage.Resource("Device.Camera.CapabilityUnavailable"));
            }

            SetDeviceManagementStatus("Device.Management.Refreshed");
        }
        catch (OperationCanceledException)
        {
            SetDeviceManagementStatus("Device.Management.ReadCancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            Trace.TraceError("高级管理信息读取失败：{0}", exception);
            SetDeviceManagementStatus("Device.Management.ReadFailed");
        }
        finally
        {
            IsDeviceManagementBusy = false;
            // Runs in finally, so the management state is republished after failure and
            // cancellation as well.
            NotifyDeviceManagementState();
        }
    }

    [RelayCommand]
    private async Task ApplyDeviceManagementSettingsAsync(CancellationToken cancellationToken)
    {
        if (!CanApplyDeviceManagementSettings)
        {
            SetDeviceManagementStatus("Device.Management.SettingUnsupported");
            return;
        }

        // The Z offset must be finite and within plus or minus 20 inclusive. For example, 20
        // passes, while 20.01, infinity and NaN are rejected before any request is built.
        if (!double.IsFinite(DeviceZOffsetDraft) || Math.Abs(DeviceZOffsetDraft) > 20)
        {
            SetDeviceManagementStatus("Device.Management.ZOffsetRange");
            return;
        }

        // Settings must have been read first, because the stored snapshot decides which fields the
        // request carries.
        var snapshot = _lastDeviceSettingsSnapshot;
        if (snapshot is null)
        {
            SetDeviceManagementStatus("Device.Management.SettingsRequired");
            return;
        }

        // A field is sent only if the device reported it; a null in the snapshot stays null in the
        // request, whatever the draft holds. Each save gets a new operation id.
        var request = new PrinterDeviceSettingsWriteRequest
        {
            WorkLightOn = snapshot.Settings.WorkLightOn is null ? null : DeviceWorkLightDraft,
            QuietPrintingEnabled = snapshot.Settings.QuietPrintingEnabled is null ? null : DeviceQuietPrintingDraft,
            RunoutDetectionEnabled = snapshot.Settings.RunoutDetectionEnabled is null ? null : DeviceRunoutDetectionDraft,
            ZOffsetMillimeters = snapshot.ZOffsetMillimeters is null ? null : (double)(decimal)DeviceZOffsetDraft,
            OperationId = DesktopOperationId.New("device-settings")
        };

        IsDeviceManagementBusy = true;
        SetDeviceManagementStatus("Device.Management.Saving");
        try
        {
            var updated = await _printerManager.UpdateDeviceSettingsAsync(request, cancellationToken);
            // The returned snapshot replaces the stored one, so the next apply uses the fields the
            // device now reports.
            _lastDeviceSettingsSnapshot = updated;
            // When no restart is needed, an empty message is passed as the note argument.
            SetDeviceManagementStatus("Device.Management.Applied", updated.ConfigurationRestartRequired ? DesktopDisplayMessage.Resource("Device.Management.RestartNote") : DesktopDisplayMessage.Empty);
        }
        catch (OperationCanceledException)
        {
            SetDeviceManagementStatus("Device.Management.SaveCancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            Trace.TraceError("高级管理设置保存失败：{0}", exception);
            // InvalidOperationException is reported as a rejection; the other caught types are
            // reported as a save failure.
            SetDeviceManagementStatus(exception is InvalidOperationException
                ? "Device.Management.SaveRejected"
                : "Device.Management.SaveFailed");
        }
        finally
        {
            IsDeviceManagementBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshDeviceLogsAsync(string? kind, CancellationToken cancellationToken)
    {
        if (!CanRefreshDeviceLogs)
        {
            SetDeviceManagementStatus("Device.Management.LogUnsupported");
            return;
        }

        // The kind is trimmed and lower-cased, so " Boot " matches boot. Any other value,
        // including null, throws ArgumentException before the busy flag is set, and this method
        // does not catch it.
        var logKind = kind?.Trim().ToLowerInvariant() switch
        {
            "boot" => PrinterDeviceLogKind.Boot,
            "print" => PrinterDeviceLogKind.Print,
            "error" => PrinterDeviceLogKind.Error,
            _ => throw new ArgumentException("日志分类无效。", nameof(kind))
        };

        IsDeviceManagementBusy = true;
        SetDeviceManagementStatus("Device.Management.LogReading");
        try
        {
            var entries = await _printerManager.ReadDeviceLogsAsync(logKind, cancellationToken);
            // The list is cleared only after the read succeeds, so a failed or cancelled read
            // keeps the previous entries.
            DeviceLogs.Clear();
            foreach (var entry in entries)
            {
                DeviceLogs.Add(entry);
            }

            // Selects the first entry, or null when the device returned no entries.
            SelectedDeviceLog = DeviceLogs.FirstOrDefault();
            SetDeviceManagementStatus("Device.Management.LogCount", DeviceLogs.Count, LogKindDisplayName(logKind));
        }
        catch (OperationCanceledException)
        {
            SetDeviceManagementStatus("Device.Management.LogCancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            Trace.TraceError("设备日志读取失败：{0}", exception);
            SetDeviceManagementStatus("Device.Management.LogFailed");
        }
        finally
        {
            IsDeviceManagementBusy = false;
        }
    }

    private string BuildEndstopSummary(PrinterEndstopSnapshot state)
    {
        // Arguments follow the order X min, X max, Y min, Y max, Z min, Z max, runout 0, runout 1.
        // The axis endstops use Triggered or NotTriggered, and the runout sensors use Triggered or
        // Normal.
        return Texts.Format("Device.Runtime.EndstopSummary",
            Texts[state.XMinimum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.XMaximum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.YMinimum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.YMaximum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.ZMinimum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.ZMaximum ? "Device.Sensor.Triggered" : "Device.Sensor.NotTriggered"],
            Texts[state.Runout0 ? "Device.Sensor.Triggered" : "Device.Sensor.Normal"],
            Texts[state.Runout1 ? "Device.Sensor.Triggered" : "Device.Sensor.Normal"]);
    }

    private static string BuildFirmwareUpdateStatus(PrinterFirmwareUpdateSnapshot state)
    {
        // With a progress value, the text is the state, then the progress clamped to 0–100 and
        // rounded to a whole percent, so 150 shows as 100%. An error, if present, is appended
        // after a further separator. Without progress, only the state and the optional error
        // appear.
        return state.ProgressPercent is { } progress
            ? $"{state.State} · {Math.Clamp(progress, 0, 100):0}%" +
                (string.IsNullOrWhiteSpace(state.Error) ? string.Empty : " · " + state.Error)
            : state.State + (string.IsNullOrWhiteSpace(state.Error) ? string.Empty : " · " + state.Error);
    }

    private string LogKindDisplayName(PrinterDeviceLogKind kind)
    {
        // Unrecognized kinds give an empty name instead of throwing.
        return kind switch
        {
            PrinterDeviceLogKind.Boot => Texts["Device.Log.Boot"],
            PrinterDeviceLogKind.Print => Texts["Device.Log.Print"],
            PrinterDeviceLogKind.Error => Texts["Device.Log.Error"],
            _ => string.Empty
        };
    }

    [RelayCommand]
    private async Task CaptureDeviceCameraAsync(CancellationToken cancellationToken)
    {
        // The capability check runs before the debug check, so an unsupported device reports
        // RemoteUnsupported even in debug presentation.
        if (!CanCaptureDeviceCamera)
        {
            SetDeviceCameraStatus(DesktopDisplayMessage.Resource("Device.Camera.RemoteUnsupported"));
            return;
        }
        if (IsDebugPresentationActive)
        {
            SetDeviceCameraStatus(DesktopDisplayMessage.Resource("Device.Camera.DebugBlocked"));
            return;
        }

        IsDeviceManagementBusy = true;
        try
        {
            // Asks the printer to take a snapshot; the returned boolean selects the Accepted or
            // Rejected message.
            var accepted = await _printerManager.CaptureCameraSnapshotAsync(cancellationToken);
            SetDeviceCameraStatus(DesktopDisplayMessage.Resource(accepted ? "Device.Camera.Accepted" : "Device.Camera.Rejected"));
        }
        catch (OperationCanceledException)
        {
            SetDeviceCameraStatus(DesktopDisplayMessage.Resource("Device.Camera.Cancelled"));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException or NotSupportedException)
        {
            Trace.TraceError("Remote camera capture failed: {0}", exception);
            SetDeviceCameraStatus(DesktopDisplayMessage.Resource("Device.Camera.Failed"));
        }
        finally
        {
            IsDeviceManagementBusy = false;
        }
    }
}
