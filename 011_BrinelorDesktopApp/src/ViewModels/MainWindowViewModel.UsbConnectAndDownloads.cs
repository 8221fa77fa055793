/*
 * Connects a USB printer by probing its identity, downloads a device timelapse video to a local
 * file, and loads and caches gallery pages, all reporting results through view-model state rather
 * than return values. The connect flow probes the port, checks the identity, builds a locked print
 * target, remembers the device and re-selects it from the refreshed catalog, and only then marks
 * the connection confirmed. Connects and downloads each store their own cancellation source in a
 * shared field and clear it afterwards only if no newer operation has replaced it. Timelapse UI
 * updates are applied only while `_timelapseGeneration` still matches the value captured at the
 * start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Legacy.Belraren;
using PpNoticeKind = Brinelor.Desktop.App.Controls.PpNoticeKind;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Returns early without probing when a USB print is running or another operation holds
    /// `IsBusy`. Expected failures and cancellation end as a protocol status and are not rethrown.
    /// </summary>
    public async Task ConnectUsbPrinterAsync(
        SerialPortCandidate port,
        CancellationToken cancellationToken,
        string? expectedSerialNumber = null,
        string? expectedMachineType = null)
    {
        if (IsUsbPrintActive)
        {
            ShowUsbPrintDetails();
            return;
        }

        if (IsBusy)
        {
            SetProtocolStatus("Device.Protocol.Busy");
            return;
        }

        var portName = port.PortName;
        var serialNumber = UsbPrinterSerialNumberDraft;
        // The linked source stops the probe when either the caller's token is cancelled or another
        // member cancels it through `_printerConnectionCancellation`.
        using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            _printerConnectionCancellation = connectionCancellation;
            _connectingPrinterStableId = expectedSerialNumber?.ToUpperInvariant();
            // Rebinding the parameter makes every later await, including the status refresh after
            // the `finally` block, observe the linked token.
            cancellationToken = connectionCancellation.Token;
            if (!IsAutomaticPrinterConnecting)
            {
                _startupPrinterSelectionOverridden = true;
            }
            IsBusy = true;
            // Clearing the target and confirmation first ensures a probe that fails part-way
            // cannot leave an earlier target looking confirmed.
            LockedPrintTarget = null;
            IsPrinterConnectionConfirmed = false;
            SetProtocolStatus("Device.Protocol.ReadingUsb", portName);
            // The baud rates depend on the expected machine type, and the probe reports which rate
            // actually answered.
            var baudRates = BelrarenPrinterRegistry.GetUsbBaudRates(expectedMachineType);
            var probe = await _usbIdentityProbe.ProbeFirstMatchingAsync(
                portName,
                baudRates,
                expectedMachineType,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Runs only when a remembered serial is supplied. Both sides are trimmed and compared
            // ignoring case, so an expected " ab12 " matches a probed "AB12".
            if (!string.IsNullOrWhiteSpace(expectedSerialNumber) &&
                !string.Equals(
                    probe.Identity.SerialNumber?.Trim(),
                    expectedSerialNumber.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                // This exception is caught below, so a mismatch ends with the failed status and a
                // cleared target.
                throw new InvalidDataException(
                    "USB printer identity differs from the remembered device.");
            }

            // The target records the baud rate that answered the probe and the probed firmware
            // identity and management version.
            LockedPrintTarget = new PrintDispatchTarget(
                port.DisplayName,
                expectedMachineType,
                BelrarenProtocolResolver.ResolveUsb(portName),
                true,
                null,
                null,
                null,
                probe.BaudRate,
                5060,
                5050)
            {
                UsbFirmwareIdentity = probe.Identity.SerialNumber,
                UsbManagementVersion = probe.Identity.UsbManagementVersion
            };
            // The first non-blank candidate wins, in the order probe, draft, port. For example,
            // probe null, draft "  " and port "X1 " resolve to "X1". With no candidate the result
            // is empty and the device is not remembered.
            var resolvedSerialNumber = new[]
            {
                probe.Identity.SerialNumber,
                serialNumber,
                port.SerialNumber
            }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(resolvedSerialNumber))
            {
                await _printerManager.RememberUsbDeviceAsync(
                    resolvedSerialNumber,
                    expectedMachineType,
                    expectedMachineType,
                    port,
                    cancellationToken);

                // The catalog is reapplied before the lookup so that `ManagedPrinters` already
                // contains the device that was just remembered.
                ApplyManagedPrinterCatalog(_printerManager.DeviceCatalog.Snapshot);
                var managedPrinter = ManagedPrinters.FirstOrDefault(printer =>
                    string.Equals(printer.SerialNumber, resolvedSerialNumber, StringComparison.OrdinalIgnoreCase));
                if (managedPrinter is not null)
                {
                    ApplyConnectedPrinterSelection(managedPrinter);
                    await RememberSuccessfulPrinterConnectionAsync(
                        managedPrinter,
                        BelrarenProtocolKind.LegacyRepRapUsb,
                        cancellationToken);
                }
            }

            // Confirmation is set only after every await above has succeeded.
            IsPrinterConnectionConfirmed = true;
            NotifyManagedPrinterMutationState();
            SetSendTargetSummaryText(
                "Send.Runtime.Target.UsbConfirmed",
                portName,
                expectedMachineType,
                probe.BaudRate);
            IsSendConnectionChooserVisible = false;
            if (string.IsNullOrWhiteSpace(resolvedSerialNumber))
            {
                SetProtocolStatus("Device.Protocol.UsbLockedNoSerial", portName);
            }
            else
            {
                SetProtocolStatus("Device.Protocol.UsbLockedSerial", portName, resolvedSerialNumber);
            }

            await RefreshSendPreflightAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reports a status only and does not clear `LockedPrintTarget`.
            SetProtocolStatus("Device.Protocol.UsbCancelled");
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidDataException or InvalidOperationException or TimeoutException)
        {
            // Only these exception types are handled here. Any other type propagates after the
            // `finally` block has reset `IsBusy`.
            LockedPrintTarget = null;
            SetSendTargetSummaryText("Send.Runtime.Target.UsbUnconfirmed");
            Trace.TraceError("USB identity probe failed: {0}", exception);
            SetProtocolStatus("Device.Protocol.UsbFailed");
        }
        finally
        {
            // The field is cleared only if no newer connection has replaced it, so a late finish
            // cannot erase another attempt's cancellation source.
            if (ReferenceEquals(_printerConnectionCancellation, connectionCancellation))
            {
                _printerConnectionCancellation = null;
                _connectingPrinterStableId = null;
            }

            IsBusy = false;
        }

        // Runs after `IsBusy` has been released, and only for a confirmed target whose selection
        // resolved to the legacy USB protocol.
        if (IsPrinterConnectionConfirmed &&
            LockedPrintTarget?.Selection.Protocol == BelrarenProtocolKind.LegacyRepRapUsb)
        {
            await RefreshDeviceStatusAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns silently when timelapse operations are disallowed or the item is no longer in
    /// `TimelapseVideos`.
    /// </summary>
    public async Task DownloadTimelapseVideoAsync(
        TimelapseVideoItemViewModel item,
        string localPath)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        if (!CanOperateTimelapseVideos || !TimelapseVideos.Contains(item))
        {
            return;
        }

        var fullPath = Path.GetFullPath(localPath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("Download path must include a directory.", nameof(localPath));
        // Downloads go to a sibling file, for example "a.mp4" becomes "a.mp4.<32 hex
        // digits>.part", so the final `File.Move` stays in the same directory.
        var temporaryPath = Path.Combine(
            directory,
            $"{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.part");
        // If the timelapse list changes generation during the download, status and progress
        // updates from this call are skipped.
        var generation = _timelapseGeneration;
        using var downloadCancellation = new CancellationTokenSource();
        _timelapseDownloadCancellation = downloadCancellation;
        IsTimelapseDownloading = true;
        UpdateTimelapseDownloadProgress(item, 0, 0);
        SetTimelapseStatus(PpNoticeKind.Info, null);

        var downloaded = false;
        var needsCatalogReload = false;
        try
        {
            var progress = new Progress<DeviceTransferProgress>(value =>
                UpdateTimelapseDownloadProgress(item, value.BytesSent, value.TotalBytes));

            // `CreateNew` refuses an existing file, and the random name avoids clashes. The block
            // closes the stream before the move.
            await using (var researchStream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true))
            {
                await _printerManager.DownloadTimelapseVideoAsync(
                    item.Name,
                    researchStream,
                    progress,
                    downloadCancellation.Token);
            }

            // An existing file at the destination is overwritten.
            File.Move(temporaryPath, fullPath, true);
            // Setting this flag keeps the `finally` block from deleting the temporary file, which
            // has already been moved.
            downloaded = true;
            if (generation == _timelapseGeneration)
            {
                SetTimelapseStatus(PpNoticeKind.Info,
                    DesktopDisplayMessage.Resource("Device.Timelapse.Downloaded", item.Name, fullPath));
            }
        }
        catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested)
        {
            if (generation == _timelapseGeneration)
            {
                SetTimelapseStatus(PpNoticeKind.Info,
                    DesktopDisplayMessage.Resource("Device.Timelapse.DownloadCancelled", item.Name));
            }
        }
        catch (WpcpRequestException exception) when (exception.ErrorCode == "FILE_NOT_FOUND")
        {
            Trace.TraceWarning("延时录像已不存在：{0}", item.Name);
            if (generation == _timelapseGeneration)
            {
                SetTimelapseStatus(PpNoticeKind.Info,
                    DesktopDisplayMessage.Resource("Device.Timelapse.AlreadyDeleted", item.Name));
                needsCatalogReload = true;
            }
        }
        catch (Exception exception) when (IsTimelapseFailure(exception) || exception is OperationCanceledException)
        {
            Trace.TraceError("延时录像下载失败：{0}", exception);
            if (generation == _timelapseGeneration)
            {
                SetTimelapseStatus(PpNoticeKind.Danger,
                    DesktopDisplayMessage.Resource("Device.Timelapse.DownloadFailed", item.Name));
            }
        }
        finally
        {
            // Any failure or cancellation leaves the partial file behind, so it is removed here.
            if (!downloaded)
            {
                TryDeleteTimelapseTemporaryFile(temporaryPath);
            }

            if (ReferenceEquals(_timelapseDownloadCancellation, downloadCancellation))
            {
                _timelapseDownloadCancellation = null;
            }

            if (generation == _timelapseGeneration)
            {
                IsTimelapseDownloading = false;
                _timelapseDownloadMessage = null;
                TimelapseDownloadText = string.Empty;
                TimelapseDownloadPercent = 0;
            }
        }

        // The reload runs after the download state has been reset, and it uses no token, so it is
        // not tied to the finished download's cancellation.
        if (needsCatalogReload && generation == _timelapseGeneration)
        {
            IsTimelapseBusy = true;
            await ReloadTimelapseVideosAsync(generation, CancellationToken.None);
        }
    }

    /// <summary>
    /// Fetches one page for the selected category in the captured language, caches it, and then
    /// applies it to the view.
    /// </summary>
    private async Task LoadGalleryPageAsync(
        int pageIndex,
        bool replace,
        CancellationToken cancellationToken)
    {
        // The capture fixes the language for the whole call and supplies a token that this method
        // uses from here on.
        using var languageRequest = _contentLanguageSession.Capture(LanguageCode, cancellationToken);
        var language = languageRequest.LanguageCode;
        cancellationToken = languageRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();

        DesktopGalleryPage page;
        if (SelectedGalleryCategory?.Category.Kind == DesktopGalleryCategoryKind.Collection)
        {
            page = await _galleryService.BrowseCollectionAsync(
                pageIndex,
                GalleryPageSize,
                cancellationToken,
                language);
        }
        else
        {
            // The search text is always passed. A category id is passed only for server
            // categories, and any other category browses without one.
            page = await _galleryService.BrowseAsync(
                pageIndex,
                GalleryPageSize,
                LibrarySearch,
                SelectedGalleryCategory?.Category.Kind == DesktopGalleryCategoryKind.Server
                    ? SelectedGalleryCategory.Id
                    : null,
                cancellationToken,
                language);
        }

        // Collection pages go to a per-user cache only when an authenticated identity is
        // available. Otherwise they are saved through the general gallery query.
        if (SelectedGalleryCategory?.Category.Kind == DesktopGalleryCategoryKind.Collection &&
            TryGetAuthenticatedCacheIdentity(out var region, out var userId))
        {
            await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveCollectionPageAsync(region, userId, pageIndex, GalleryPageSize, page, cancellationToken, language));
        }
        else
        {
            var query = CreateGalleryCacheQuery(pageIndex, language);
            await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveGalleryPageAsync(query, page, cancellationToken));
        }

        await ApplyGalleryPageAsync(page, pageIndex, replace, true, cancellationToken);
    }
}
