/*
 * Handles three things: restoring and saving layout preferences, receiving CAD slice transfers
 * into the workspace, and driving the LAN live camera card, plus refreshing localized text when
 * the display language changes. A CAD receive records the object ids already on the plate, loads
 * the request, works out which objects the load added, pairs them with accent faces and reports
 * one status message. The camera path is split across threads and tied together by a generation
 * counter. The decoder thread copies each frame into a pending buffer under a lock and posts at
 * most one render. The UI thread then uploads that frame into a pair of alternating bitmaps.
 * Stopping bumps the generation, so frames and status events that arrive late from an old session
 * are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices.Camera;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
    {
        /// <summary>
        /// Applies saved layout values while the suppression flag is set, so
        /// PersistLayoutPreferences returns early and does not queue a save of the values just
        /// read. The previous flag value is put back rather than cleared, so a call made inside
        /// another suppressed region leaves suppression on.
        /// </summary>
        private void RestoreLayoutPreferences(DesktopApplicationSettings settings)
        {
            var previous = _suppressImmediateApplicationSettingsPersistence;
            _suppressImmediateApplicationSettingsPersistence = true;
            try
            {
                IsNavigationCollapsed = settings.IsNavigationCollapsed;
                // The stored width is normalized before use rather than applied exactly as saved.
                SlicingPreparePanelWidthDip = DesktopLayoutPreferences.NormalizePanelWidth(settings.SlicingPreparePanelWidthDip);
            }
            finally
            {
                // The finally block restores the flag even if a property setter throws, so later
                // persistence is not left switched off.
                _suppressImmediateApplicationSettingsPersistence = previous;
            }
        }

        private async Task LoadCadRequestIntoWorkspaceAsync(
            CadSliceTransferRequest request,
            CancellationToken cancellationToken)
        {
            // An already-cancelled token stops here, before the workspace is changed at all.
            cancellationToken.ThrowIfCancellationRequested();
            // The workspace switches to the slice page (LoadCad*IntoWorkspaceAsync navigates there)
            // and receives the items.
            await ReceiveCadItemsAsync(request, cancellationToken);
        }

        /// <summary>
        /// Builds a one-line diagnostic of the form "type=X; key=value; ..." for a failed CAD
        /// handoff. It prefers budget details captured at the moment of failure, and otherwise
        /// appends a current reading of the shared budget labelled snapshot=later.
        /// </summary>
        internal static string DescribeCadHandoffFailure(Exception error)
        {
            // Byte counts are shown in whole MB using integer division, so the value is truncated,
            // not rounded: 3,670,016 bytes gives 3670016/1024/1024 = 3, not 3.5. A null count
            // prints "-".
            static string Mb(long? bytes) => bytes is { } value
                ? (value / 1024 / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "-";
            // The outer exception is checked first and then each InnerException in turn. The loop
            // stops at the first ResourceBudgetException, so a budget failure wrapped several
            // levels deep still adds its reason, stage and size fields.
            ResourceBudgetException? cause = error as ResourceBudgetException;
            for (Exception? next = error.InnerException; cause is null && next is not null; next = next.InnerException)
                cause = next as ResourceBudgetException;
            var type = "type=" + error.GetType().Name;
            if (cause is not null)
            {
                type += $"; reason={cause.Reason}; stage={cause.Stage}; " +
                    $"requiredMB={Mb(cause.RequiredBytes)}; availableMB={Mb(cause.AvailableBytes)}";
            }
            // A diagnostic captured with the exception ends the method here, so the later
            // shared-budget read below is skipped for it.
            if (cause?.Diagnostic is { } capturedDiagnostic)
            {
                // This snapshot was taken in the failing stage. Never
                // replace it with a later process-wide query: a concurrent
                // lease may then explain a rejection that had already been
                // made, which is dangerous during incident analysis.
                return type +
                    $"; phase={capturedDiagnostic.Phase}; pressure={capturedDiagnostic.Pressure}; " +
                    $"condition={capturedDiagnostic.RejectionCondition}; " +
                    $"physicalAvailableMB={Mb(capturedDiagnostic.AvailablePhysicalBytes)}; " +
                    $"reclaimableMB={Mb(capturedDiagnostic.ReclaimablePhysicalBytes)}; " +
                    $"groupUsedMB={Mb(capturedDiagnostic.GroupUsedBytes)}; " +
                    $"reservedMB={Mb(capturedDiagnostic.ReservedBytes)}; " +
                    $"interactiveReservedMB={Mb(capturedDiagnostic.InteractiveReservedBytes)}; " +
                    $"commitAvailableMB={Mb(capturedDiagnostic.AvailableCommitBytes)}; " +
                    $"processLimitAvailableMB={Mb(capturedDiagnostic.ProcessLimitAvailableBytes)}";
            }
            // This runs for every error without a captured diagnostic, including errors with no
            // budget cause at all. If reading the budget throws a budget or out-of-memory error,
            // the text ends in snapshot=unavailable and is still returned. Any other exception
            // type propagates to the caller.
            try
            {
                var budget = ResourceBudget.Shared;
                var snapshot = budget.ReadSnapshot();
                type += $"; snapshot=later; pressure={snapshot.MemoryPressure}; " +
                        $"physicalAvailableMB={Mb(snapshot.AvailablePhysicalBytes)}; " +
                        $"groupUsedMB={Mb(snapshot.GroupUsedBytes)}; installedMB={Mb(snapshot.InstalledBytes)}; " +
                        $"reservedMB={Mb(budget.ReservedBytes)}";
            }
            catch (Exception diagnostic) when (diagnostic is ResourceBudgetException or OutOfMemoryException)
            {
                type += "; snapshot=unavailable";
            }
            return type;
        }

        /// <summary>
        /// Decides append or replace first, then loads the request. It identifies the received
        /// objects by comparing a display snapshot taken before the load with one taken after.
        /// Accents are matched to those objects and painted, and a single status message is
        /// reported.
        /// </summary>
        private async Task ReceiveCadItemsAsync(
            CadSliceTransferRequest request,
            CancellationToken cancellationToken)
        {
            // Appending is only honoured under an explicit request onto a real, non-empty plate.
            var append = CadSliceReceive.ShouldAppend(request, _workspaceService, _isBundledDemoWorkspace);
            // These are the ids on the plate before the load. They are used only in append mode,
            // to leave pre-existing objects out of the received set.
            var existing = _workspaceService.CreateDisplaySnapshot().Objects
                .Select(static item => item.Id)
                .ToHashSet();
            // An itemized request loads its item list. Otherwise the single export file is loaded,
            // passing its source STL hash and display name.
            if (request.IsItemized)
            {
                await LoadCadItemsIntoWorkspaceAsync(request.Items, cancellationToken, append);
            }
            else
            {
                await LoadCadExportIntoWorkspaceAsync(
                    request.ExportPath, cancellationToken, request.Source?.StlSha256, append, request.EffectiveDisplayName);
            }
            // The slicing task takes the name typed in the CAD output dialog.
            RememberCadWorkspaceTaskName(request.EffectiveDisplayName);

            // The received objects are the ones the load added (a replacing load leaves only them),
            // in load order (item order for an itemized request); each carries the accent drawing
            // of its item.
            var received = _workspaceService.CreateDisplaySnapshot().Objects
                .Where(item => !append || !existing.Contains(item.Id))
                .Select(static item => item.Id)
                .ToArray();
            // Each entry pairs a received object id with the accent faces to paint on it. Entries
            // are added only where an accent exists.
            var accents = new List<(Guid SourceId, CadSliceAccentFaces Accents)>();
            if (request.IsItemized)
            {
                // Pairing is by position: received[i] goes with Items[i]. Math.Min keeps the
                // indexes in range when the counts differ. For example, with 3 items but only 2
                // received objects, only indexes 0 and 1 are checked, and the third item's accent
                // is dropped.
                for (var index = 0; index < Math.Min(received.Length, request.Items.Count); index++)
                {
                    if (request.Items[index].Accent is { } itemAccent)
                    {
                        accents.Add((received[index], itemAccent));
                    }
                }
            }
            else if (request.Accent is { } accent && received.Length == 1)
            {
                accents.Add((received[0], accent));
            }

            var resultAccent = ApplyReceivedCadAccents(accents);
            // No arrangement result exists on this path, so the overflow argument is null. The
            // status names the display name for itemized requests and the bare file name of the
            // export path otherwise.
            ReportCadReceive(null, resultAccent, DesktopDisplayMessage.Resource(
                "Workspace.Status.CadImported",
                request.IsItemized ? request.EffectiveDisplayName : Path.GetFileName(request.ExportPath)));
        }

        /// <summary>
        /// Painting is delegated with the fixed accent slot count. The workspace snapshot is
        /// refreshed only when at least one object was actually painted, so a receive with nothing
        /// painted skips the refresh.
        /// </summary>
        private CadAccentReceiveResult ApplyReceivedCadAccents(
            IReadOnlyList<(
                Guid SourceId,
                CadSliceAccentFaces Accents)> accents)
        {
            var accentResult = CadSliceReceive.ApplyAccents(
                _workspaceService, accents, CadAccentSlotCount);
            if (accentResult.PaintedObjects > 0)
            {
                RefreshWorkspaceSnapshot();
            }

            return accentResult;
        }

        /// <summary>
        /// Combines the arrangement overflow, the accent outcome, a fallback message and an
        /// optional pause failure into one status line and error flag. It passes the localized
        /// item-name separator text to the builder.
        /// </summary>
        private void ReportCadReceive(
            WorkspacePartialArrangementResult overflow,
            CadAccentReceiveResult accent,
            DesktopDisplayMessage? fallback,
            DesktopDisplayMessage? pauseFailure = null)
        {
            var (message, isError) = CadSliceReceive.ReceiveStatus(
                overflow, Texts["Cad.Output.Item.NameSeparator"],
                accent, fallback, pauseFailure);
            SetStatusMessage(message, isError);
        }

        /// <summary>
        /// Places only the given received ids. The workspace snapshot is then refreshed
        /// unconditionally, and the result is returned for use as the overflow argument of
        /// ReportCadReceive.
        /// </summary>
        private WorkspacePartialArrangementResult PlaceAppendedCadObjects(
            IReadOnlyCollection<Guid> received)
        {
            var result = CadSliceReceive.PlaceAppended(_workspaceService, received);
            RefreshWorkspaceSnapshot();
            return result;
        }

        /// <summary>
        /// Arranges the whole workspace rather than just the received ids, then refreshes the
        /// snapshot unconditionally.
        /// </summary>
        private WorkspacePartialArrangementResult ArrangeReceivedCadObjects()
        {
            var result = CadSliceReceive.Arrange(_workspaceService);
            RefreshWorkspaceSnapshot();
            return result;
        }

        /// <summary>
        /// Does nothing until immediate persistence is allowed, and also does nothing while
        /// RestoreLayoutPreferences has suppression set. Otherwise it queues both layout values
        /// together.
        /// </summary>
        private void PersistLayoutPreferences()
        {
            if (!_canPersistImmediateApplicationSettings
                || _suppressImmediateApplicationSettingsPersistence)
            {
                return;
            }

            // The save is fire-and-forget from the caller's side, but its task goes to an observer
            // so that handled failures are logged and shown.
            _ = ObserveLayoutPersistenceAsync(
                _applicationSettingsSaveQueue.QueueLayoutAsync(
                    IsNavigationCollapsed,
                    SlicingPreparePanelWidthDip));
        }

        private async Task ObserveLayoutPersistenceAsync(Task save)
        {
            // ConfigureAwait(false) means the catch block may run off the UI thread. That is why
            // the status update below is marshalled back through the UI dispatcher.
            try { await save.ConfigureAwait(false); }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException)
            {
                // Only IO, access, argument and invalid-operation failures are handled here. Any
                // other exception faults the task this method returns, and that task is discarded
                // by PersistLayoutPreferences.
                Trace.TraceError("Layout preferences: {0}", exception);
                await Dispatcher.UIThread.InvokeAsync(() =>
                    SetLocalizedStatus("Layout.SaveFailed", true));
            }
        }

        /// <summary>
        /// When non-null, this replaces the default options for every camera session opened
        /// afterwards. Because it is static, it applies to every view model instance.
        /// </summary>
        internal static LanCameraLiveOptions? LiveCameraOptionsOverride { get; set; }

        /// <summary>True when the printer manager reports live camera support</summary>
        public bool IsDeviceLiveCameraAvailable => _printerManagerCapabilities.CanViewLiveCamera;

        /// <summary>
        /// The camera card shows only on the device status page and only for a capable
        /// device — firmware without a usable camera never sees a dead panel.
        /// </summary>
        public bool IsDeviceLiveCameraCardVisible => IsDeviceStatusSectionVisible && IsDeviceLiveCameraAvailable;

        /// <summary>True when the camera can be opened now</summary>
        public bool CanOpenDeviceLiveCamera => !IsDeviceLiveCameraOpen && !IsDebugPresentationActive
                                               && _printerManagerCapabilities.CanViewLiveCamera;

        /// <summary>True while the status line has text worth showing over the picture</summary>
        public bool IsDeviceLiveCameraStatusVisible => DeviceLiveCameraStatusText.Length > 0;

        /// <summary>True before the first decoded frame replaces the camera placeholder</summary>
        public bool IsDeviceLiveCameraPlaceholderVisible => !IsDeviceLiveCameraShowingVideo;

        [RelayCommand]
        private async Task OpenDeviceLiveCameraAsync()
        {
            // If opening is not possible, the firmware warning is shown only when the capability
            // itself is missing. A camera that is already open, or an active debug presentation,
            // returns without changing the status.
            if (!CanOpenDeviceLiveCamera)
            {
                if (!_printerManagerCapabilities.CanViewLiveCamera)
                    SetLiveCameraStatus(PpNoticeKind.Warning, DesktopDisplayMessage.Resource("Device.LiveCamera.FirmwareRequired"));
                return;
            }

            LanCameraLiveEndpoint endpoint;
            try
            {
                // Both endpoint failure types lead to the same firmware-required warning. No
                // session or generation change happens in that case.
                endpoint = _printerManager.CreateLiveCameraEndpoint();
            }
            catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
            {
                Trace.TraceWarning("Live camera unavailable: {0}", exception.Message);
                SetLiveCameraStatus(PpNoticeKind.Warning, DesktopDisplayMessage.Resource("Device.LiveCamera.FirmwareRequired"));
                return;
            }

            // The new generation is captured by both the frame callback and the status handler.
            // Once Stop bumps the counter again, everything this session emits is ignored.
            var generation = ++_liveCameraGeneration;
            var session = new LanCameraLiveSession(
                endpoint,
                new CameraFrameSink((width, height, stride, bgra) =>
                    OnLiveCameraFrame(generation, width, height, stride, bgra)),
                ResolveLiveCameraOptions(),
                null,
                note => Trace.TraceInformation("Live camera: {0}", note));
            // Status events can arrive on any thread, so they are posted to the UI thread before
            // they touch view state.
            session.StatusChanged += status => Dispatcher.UIThread.Post(
                () => ApplyLiveCameraStatus(generation, status));
            // The session is stored before StartAsync is awaited. This lets a close or an Ended
            // status that arrives during start find and dispose it.
            _liveCameraSession = session;
            IsDeviceLiveCameraOpen = true;
            IsDeviceLiveCameraShowingVideo = false;
            SetLiveCameraStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("Device.LiveCamera.Connecting"));
            await session.StartAsync();
        }

        /// <summary>
        /// An explicit close passes the Closed message, so the status line reads as closed rather
        /// than blank.
        /// </summary>
        [RelayCommand]
        private Task CloseDeviceLiveCameraAsync()
            => StopDeviceLiveCameraAsync(DesktopDisplayMessage.Resource("Device.LiveCamera.Closed"));

        /// <summary>
        /// Tears the session down: the generation bump retires in-flight frames and status events
        /// before the session is disposed.
        /// </summary>
        private Task StopDeviceLiveCameraAsync(DesktopDisplayMessage? message)
        {
            // The counter is bumped first, so frame callbacks and posted renders or statuses from
            // the old session fail their generation checks from here on.
            _liveCameraGeneration++;
            var session = _liveCameraSession;
            _liveCameraSession = null;
            IsDeviceLiveCameraOpen = false;
            IsDeviceLiveCameraShowingVideo = false;
            DeviceLiveCameraFrame = null;
            // The pending buffer is emptied under the same lock the decoder writes under. A render
            // already queued then fails its size check against the zero-length array.
            lock (_liveCameraFrameGate)
            {
                _liveCameraPendingPixels = Array.Empty<byte>();
            }
            // Both bitmaps are disposed through the dispatcher at Background priority rather than
            // inline, after DeviceLiveCameraFrame has already been set to null.
            RetireLiveCameraBitmap(_liveCameraFrontBuffer);
            RetireLiveCameraBitmap(_liveCameraBackBuffer);
            _liveCameraFrontBuffer = null;
            _liveCameraBackBuffer = null;
            // A null message leaves the status text empty. This is how ResetDeviceLiveCamera
            // clears the line.
            SetLiveCameraStatus(PpNoticeKind.Info, message);
            // With no session there is nothing to dispose, so a completed task is returned.
            return session is null ? Task.CompletedTask : DisposeLiveCameraSessionAsync(session);
        }

        /// <summary>
        /// Disposed and invalid-operation errors during shutdown are only traced. Other exceptions
        /// propagate to whoever awaits the returned task.
        /// </summary>
        private static async Task DisposeLiveCameraSessionAsync(LanCameraLiveSession session)
        {
            try { await session.DisposeAsync(); }
            catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException)
            {
                Trace.TraceWarning("Live camera shutdown: {0}", exception.Message);
            }
        }

        private static LanCameraLiveOptions ResolveLiveCameraOptions()
            => LiveCameraOptionsOverride ?? new LanCameraLiveOptions();

        /// <summary>
        /// Decoder callback, runs on a background reader thread. Copies the BGRA frame into the
        /// pending pixel buffer and posts a single UI render at most, so a burst of decoded frames
        /// collapses into one bitmap present instead of queueing a present per frame.
        /// </summary>
        private void OnLiveCameraFrame(
            long generation, int width, int height, int stride, ReadOnlySpan<byte> bgra)
        {
            // Stale frames are rejected before any copying. Volatile.Read is used because the
            // counter is written on the UI thread and read here on the decoder thread.
            if (generation != Volatile.Read(ref _liveCameraGeneration)) return;
            // The pending buffer is tightly packed at width*4 bytes per row, while the source
            // stride may include padding. With width 1280 and stride 5184, 5120 bytes are copied
            // per row and the 64 padding bytes are skipped.
            var rowBytes = width * 4;
            lock (_liveCameraFrameGate)
            {
                // The buffer is reallocated only when the frame size changes, so a steady stream
                // reuses one array. Holding the lock means the UI render never reads a half-copied
                // frame.
                if (_liveCameraPendingPixels.Length != rowBytes * height)
                    _liveCameraPendingPixels = new byte[rowBytes * height];
                for (var row = 0; row < height; row++)
                {
                    bgra.Slice(row * stride, rowBytes)
                        .CopyTo(_liveCameraPendingPixels.AsSpan(row * rowBytes, rowBytes));
                }
                _liveCameraPendingWidth = width;
                _liveCameraPendingHeight = height;
            }

            // Exchange sets the flag to 1, and only the caller that saw 0 posts a render. If three
            // frames arrive before the UI runs, only one render is posted, and it draws the newest
            // pixels.
            if (Interlocked.Exchange(ref _liveCameraRenderPending, 1) == 0)
            {
                Dispatcher.UIThread.Post(
                    () => RenderLiveCameraFrame(generation),
                    DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// UI-thread render of the most recent decoded frame. Uploads the pending pixels into a
        /// back/front double buffer and republishes DeviceLiveCameraFrame so the Image repaints.
        /// The new bitmap keeps the same size while streaming, so the back buffer is reused across
        /// frames; only a size change (or the first frame) allocates a replacement.
        /// </summary>
        private void RenderLiveCameraFrame(long generation)
        {
            // The flag is cleared before the pixels are read. A frame that arrives after this
            // point therefore posts a fresh render instead of being left undrawn.
            Volatile.Write(ref _liveCameraRenderPending, 0);
            // A render queued before Stop, or for an older session, exits here without touching
            // the bitmaps.
            if (generation != _liveCameraGeneration || !IsDeviceLiveCameraOpen) return;

            lock (_liveCameraFrameGate)
            {
                var width = _liveCameraPendingWidth;
                var height = _liveCameraPendingHeight;
                var pixels = _liveCameraPendingPixels;
                // Zero sizes, or a buffer whose length does not match width*height*4 (such as the
                // empty array left by Stop), skip the frame.
                if (width <= 0 || height <= 0 || pixels.Length != width * height * 4) return;

                var size = new PixelSize(width, height);
                var bitmap = _liveCameraBackBuffer;
                // A new bitmap is allocated only when there is no back buffer or its pixel size
                // differs from the frame. The old back buffer is retired through the dispatcher.
                if (bitmap is null || bitmap.PixelSize != size)
                {
                    RetireLiveCameraBitmap(_liveCameraBackBuffer);
                    bitmap = new WriteableBitmap(
                        size,
                        new Vector(96, 96),
                        Avalonia.Platform.PixelFormat.Bgra8888,
                        Avalonia.Platform.AlphaFormat.Opaque);
                }

                // Rows are copied one at a time because the locked bitmap's RowBytes may be larger
                // than width*4. The destination offset uses frame.RowBytes, while the source
                // offset uses the packed rowBytes.
                using (var frame = bitmap.Lock())
                {
                    var rowBytes = width * 4;
                    for (var row = 0; row < height; row++)
                    {
                        Marshal.Copy(
                            pixels,
                            row * rowBytes,
                            frame.Address + row * frame.RowBytes,
                            rowBytes);
                    }
                }

                // The displayed bitmap becomes the next back buffer, and the freshly written one
                // is published. On the first frame both buffers start null, so the first two
                // frames allocate, and from the third frame the two bitmaps alternate.
                _liveCameraBackBuffer = _liveCameraFrontBuffer;
                _liveCameraFrontBuffer = bitmap;
                DeviceLiveCameraFrame = bitmap;
            }
        }

        private static void RetireLiveCameraBitmap(WriteableBitmap? bitmap)
        {
            // A null bitmap is ignored, so callers can pass either buffer without checking it
            // first.
            if (bitmap is null) return;
            Dispatcher.UIThread.Post(bitmap.Dispose, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reflects session lifecycle on the view state. Connecting/Live keep the stream card open,
        /// Stalled shows a warning, and Ended closes the card with a localized
        /// message picked from the firmware's transport failure code.
        /// </summary>
        private void ApplyLiveCameraStatus(long generation, LanCameraLiveStatus status)
        {
            if (generation != _liveCameraGeneration) return; // stale event from a past session
            switch (status.State)
            {
                case LanCameraLiveState.Connecting:
                    SetLiveCameraStatus(PpNoticeKind.Info,
                        DesktopDisplayMessage.Resource("Device.LiveCamera.Connecting"));
                    break;
                case LanCameraLiveState.Live:
                    // Live is the only state in this code that sets ShowingVideo to true, which
                    // hides the placeholder. The status text includes the reported size and frame
                    // rate.
                    IsDeviceLiveCameraShowingVideo = true;
                    SetLiveCameraStatus(PpNoticeKind.Info,
                        DesktopDisplayMessage.Resource("Device.LiveCamera.Live",
                            status.Width, status.Height, status.FramesPerSecond));
                    break;
                case LanCameraLiveState.Stalled:
                    SetLiveCameraStatus(PpNoticeKind.Warning,
                        DesktopDisplayMessage.Resource("Device.LiveCamera.Stalled"));
                    break;
                case LanCameraLiveState.Ended:
                    // The failure code picks the message and its severity. For example,
                    // "camera.busy" gives a Warning with the Busy text, and a null code gives Info
                    // with the Closed text.
                    var (kind, messageKey) = ResolveLiveCameraEndMessage(status.FailureCode);
                    _ = StopDeviceLiveCameraAsync(DesktopDisplayMessage.Resource(messageKey));
                    // StopDeviceLiveCameraAsync rewrites the status line; the failure outcome wins.
                    DeviceLiveCameraStatusKind = kind;
                    break;
            }
        }

        /// <summary>
        /// Firmware transport failure code -> the localized ending
        /// shown on the read-only camera card. A null code is a clean peer stop.
        /// </summary>
        internal static (PpNoticeKind Kind, string MessageKey) ResolveLiveCameraEndMessage(string? failureCode)
        {
            // A null code means a clean stop by the peer. Known codes map to specific texts, and
            // any other string, including codes not listed here, becomes a Danger ConnectionFailed
            // ending.
            return failureCode switch
            {
                null => (PpNoticeKind.Info, "Device.LiveCamera.Closed"),
                "camera.busy" => (PpNoticeKind.Warning, "Device.LiveCamera.Busy"),
                "camera.unavailable" => (PpNoticeKind.Warning, "Device.LiveCamera.Unavailable"),
                "camera.unsupported_platform" => (PpNoticeKind.Warning, "Device.LiveCamera.UnsupportedPlatform"),
                "camera.signaling_failed" => (PpNoticeKind.Danger, "Device.LiveCamera.SignalingFailed"),
                "camera.sdp_rejected" => (PpNoticeKind.Danger, "Device.LiveCamera.Incompatible"),
                "camera.no_video" => (PpNoticeKind.Danger, "Device.LiveCamera.NoVideo"),
                "camera.video_timeout" => (PpNoticeKind.Danger, "Device.LiveCamera.VideoTimeout"),
                "camera.session_ended" => (PpNoticeKind.Warning, "Device.LiveCamera.SessionEnded"),
                _ => (PpNoticeKind.Danger, "Device.LiveCamera.ConnectionFailed"),
            };
        }

        /// <summary>
        /// The message object is stored, not only its text, so RefreshLiveCameraLanguage can format
        /// it again in a new language.
        /// </summary>
        private void SetLiveCameraStatus(PpNoticeKind kind, DesktopDisplayMessage? message)
        {
            _liveCameraStatusMessage = message;
            DeviceLiveCameraStatusKind = kind;
            DeviceLiveCameraStatusText = message?.Format(Texts) ?? string.Empty;
        }

        private void RefreshLiveCameraLanguage()
        {
            // Formats the stored message again with the current texts. A null message gives an
            // empty line.
            DeviceLiveCameraStatusText = _liveCameraStatusMessage?.Format(Texts) ?? string.Empty;
        }

        /// <summary>
        /// Stops without a message, which clears the status line, and then raises change
        /// notifications for the capability-derived properties.
        /// </summary>
        private void ResetDeviceLiveCamera()
        {
            _ = StopDeviceLiveCameraAsync(message: null);
            NotifyLiveCameraState();
        }

        /// <summary>Closes a streaming camera when the card is hidden by a navigation or device switch</summary>
        private void StopDeviceLiveCameraWhenHidden()
        {
            // The camera is closed only if it is open and the card is no longer visible. The
            // visibility notification is raised in every case.
            if (IsDeviceLiveCameraOpen && !IsDeviceLiveCameraCardVisible)
                _ = StopDeviceLiveCameraAsync(DesktopDisplayMessage.Resource("Device.LiveCamera.Closed"));
            OnPropertyChanged(nameof(IsDeviceLiveCameraCardVisible));
        }

        private void NotifyLiveCameraState()
        {
            OnPropertyChanged(nameof(IsDeviceLiveCameraAvailable));
            OnPropertyChanged(nameof(IsDeviceLiveCameraCardVisible));
            OnPropertyChanged(nameof(CanOpenDeviceLiveCamera));
        }

        public Brinelor.Desktop.App.Services.DesktopLanguageSettingsController LanguageSettings { get; }

        public IDesktopLocalizationService Texts => LanguageSettings.Texts;

        public string LanguageCode => Texts.LanguageCode;

        public string DeviceRuntimeFileText => Texts.Format(
            "Device.CurrentFile",
            HomeCurrentTaskName);

        public string FailureDiagnosisSymptomTitle => Texts.Format(
            "Diagnosis.SymptomTitle",
            FailureDiagnosisTitle);

        public string AddDeviceDiscoveryStatusText => Texts.Format(
            _addDeviceDiscoveryStatusKey,
            _addDeviceDiscoveryStatusArguments);

        /// <summary>
        /// The key and arguments are stored instead of formatted text. AddDeviceDiscoveryStatusText
        /// formats them on each read, and the language handler raises it again, so the status
        /// follows language changes.
        /// </summary>
        private void SetAddDeviceDiscoveryStatus(string key, params object[] arguments)
        {
            _addDeviceDiscoveryStatusKey = key;
            _addDeviceDiscoveryStatusArguments = arguments;
            OnPropertyChanged(nameof(AddDeviceDiscoveryStatusText));
        }

        private void SubscribeToLanguageChanges()
        {
            // Every property change on the texts reaches the handler, which filters for
            // LanguageCode.
            Texts.PropertyChanged += OnWorkspaceLanguageChanged;
        }

        /// <summary>
        /// Single handler for displayed-language changes. It invalidates language-bound
        /// content once and then refreshes every localized presentation.
        /// </summary>
        private void OnWorkspaceLanguageChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Changes to any other localization property are ignored, so the heavy reset below
            // runs only on an actual language switch.
            if (args.PropertyName != nameof(IDesktopLocalizationService.LanguageCode))
            {
                return;
            }

            // Language-bound content is invalidated before any view state is rebuilt.
            _contentLanguageSession.Invalidate();
            // The current gallery category id is remembered only if none is already held. A second
            // language change before it is used does not overwrite the first one.
            _languageGalleryCategoryId ??= SelectedGalleryCategory?.Id;
            InvalidateGalleryAccountState();
            ClearProfileModels();
            // The attempt flag is cleared atomically, so the design catalog refresh can be tried
            // again for the new language.
            Interlocked.Exchange(ref _designCatalogRefreshAttempted, 0);

            // The template and library filters are re-applied with the online catalog marked not
            // ready.
            IsOnlineTemplateCatalogReady = false;
            ApplyDesignTemplateFilter();
            ApplyLibraryFilter();

            // All academy content is dropped, and the status lines show the loading text in the
            // new language until content is loaded again.
            _loadedAcademyLanguage = null;
            _academySourceArticles = [];
            AcademyArticles.Clear();
            AcademySections.Clear();
            AcademyBeginnerCourses.Clear();
            AcademyDeviceVideos.Clear();
            AcademyManuals.Clear();
            AcademyStemLevels.Clear();
            AcademyAreaResources.Clear();
            IsAcademyCatalogOpen = false;
            AcademyAreaTitle = string.Empty;
            AcademyAreaDescription = string.Empty;
            AcademyOnlineStatus = Texts["Academy.Loading"];
            AcademyStatus = Texts["Academy.Loading"];
            FeaturedAcademyArticle = null;
            SelectedAcademyArticle = null;
            IsAcademyArticleOpen = false;

            // These are computed text properties with no backing state, so only change
            // notifications are needed for them to re-read the texts.
            OnPropertyChanged(nameof(LanguageCode));
            OnPropertyChanged(nameof(DesktopProductTitle));
            OnPropertyChanged(nameof(DesktopProductDisplayName));
            OnPropertyChanged(nameof(CadSliceSourceStatusText));
            OnPropertyChanged(nameof(SimpleRaftStatusText));
            OnPropertyChanged(nameof(AppModeDisplayText));
            OnPropertyChanged(nameof(ShellDeviceStatusText));
            OnPropertyChanged(nameof(DeviceRuntimeFileText));
            RefreshLocalizedApplicationOptions();
            RefreshApplicationSettingsTextPresentation();
            OnPropertyChanged(nameof(DesktopAccountDisplayName));
            OnPropertyChanged(nameof(DesktopAccountRegionSummary));
            RefreshDesktopAccountTextPresentation();
            OnPropertyChanged(nameof(FailureDiagnosisSymptomTitle));
            RefreshSlicerRuntimeStatusPresentation();
            RefreshDesktopDiagnostics();
            OnPropertyChanged(nameof(HomeHeroSubtitle));
            OnPropertyChanged(nameof(HomeQuickPrintActionText));
            OnPropertyChanged(nameof(HomeRecentScopeText));
            OnPropertyChanged(nameof(HomeContinueProjectInitial));
            OnPropertyChanged(nameof(HomeContinueSlicingProjectInitial));
            OnPropertyChanged(nameof(HomeContinueProjectMetadata));
            OnPropertyChanged(nameof(HomeContinueSlicingProjectMetadata));
            OnPropertyChanged(nameof(HomeRecentFailureMetadata));
            OnPropertyChanged(nameof(DesktopLocalSummary));
            RefreshPrinterProfileTextPresentation();
            RefreshQuickPrintTextPresentation();
            RefreshPrintPreparationTextPresentation();
            RefreshPrinterFirmwareTextPresentation();
            RefreshPrinterCalibrationTextPresentation();
            RefreshPrinterFilamentTextPresentation();
            RefreshParameterPresetTextPresentation();
            RefreshDeviceTextPresentation();
            RefreshJobTextPresentation();
            RefreshSlicingTextPresentation();
            RefreshWorkspaceLoadingTextPresentation();
            RefreshCloudCacheTextPresentation();
            RefreshFailureDiagnosisTextPresentation();
            RefreshTina2cProvisioningTextPresentation();
            RefreshMeshOptimizationTextPresentation();
            RefreshRuntimeTextPresentation();
            RefreshSendTextPresentation();
            OnPropertyChanged(nameof(GCodeExportStage));
            RefreshDesktopUpdateTextPresentation();
            RefreshStatusTextPresentation();
            RefreshDesignTemplateTextPresentation();
            // The CAD editor, each setting category and each setting reformat their own labels
            // from the new texts.
            CadEditor.RefreshLocalizedText(Texts);

            foreach (var option in SettingCategories)
            {
                option.RefreshLocalizedText(Texts);
            }

            foreach (var setting in Settings)
            {
                setting.RefreshLocalizedText(Texts);
            }

            // Reformats the stored discovery key and arguments in the new language.
            OnPropertyChanged(nameof(AddDeviceDiscoveryStatusText));
        }

        private void RefreshLocalizedApplicationOptions()
        {
            RefreshLocalizedDeviceOptions();
            RefreshWorkspaceChoiceTextPresentation();
            // Each theme option's key is built from its Value with the Settings.Theme. prefix, so
            // the option values must match resource key suffixes.
            foreach (var option in ThemeOptions)
            {
                option.RefreshName(Texts["Settings.Theme." + option.Value]);
            }

            foreach (var option in StartupPageOptions)
            {
                // Startup page labels reuse the navigation resource keys, again keyed by option
                // Value.
                option.RefreshName(Texts["Navigation." + option.Value]);
            }

            foreach (var option in AccountRegionOptions)
            {
                // China maps to the China text, and every other region shows the Global text.
                option.RefreshName(Texts[option.Value == DesktopAccountRegion.China
                    ? "Settings.Region.China" : "Settings.Region.Global"]);
            }

            foreach (var option in _addDeviceOptions)
            {
                // The tab text is chosen by automation id. Any id other than the LAN or USB tabs
                // gets the Wi-Fi tab text.
                option.RefreshDisplayName(Texts[option.AutomationId switch
                {
                    "AddDeviceLanTab" => "AddDevice.TabLan",
                    "AddDeviceUsbTab" => "AddDevice.TabUsb",
                    _ => "AddDevice.TabWifi"
                }]);
            }
        }
    }
}
