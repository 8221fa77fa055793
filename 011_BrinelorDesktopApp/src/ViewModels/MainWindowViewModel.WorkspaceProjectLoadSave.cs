/*
 * Loads and saves workspace projects, resolves the local Orca slicer runtime, reacts to status and
 * printer-manager events, runs the managed-printer rename and removal commands, and exposes the
 * text and flags that describe the active workspace tool. A load prepares a candidate through the
 * workspace service, presents it, then restores project properties from the same key/value map
 * that a save writes through CreateProjectSlicingState plus "cad.taskName". Printer-manager
 * callbacks post their work to Dispatcher.UIThread before touching bound state. Printer removal
 * takes two calls: the first arms a confirmation that a ten-second timer may expire, and a later
 * confirmed call performs the removal.
 */
#pragma warning disable IDE0005
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using PriraFen.Core;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.App.Services;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Steps before PresentWorkspaceCandidateAsync can be undone: a failure or cancellation there
    /// restores the previous snapshot and rethrows. Once the candidate is presented, `committed` is
    /// true, and later errors are rethrown without any rollback because the new workspace is
    /// already shown.
    /// </summary>
    public async Task LoadWorkspaceProjectAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The returned generation is handed back to EndWorkspaceLoading in the inner finally,
        // which pairs the start and end of this load's loading indicator.
        long loadingGeneration = BeginWorkspaceLoading(
            DesktopDisplayMessage.Resource("Workspace.Loading.Title.Project"),
            DesktopDisplayMessage.Resource("Workspace.Loading.Stage.ReadFile", Path.GetFileName(path)));
        // Combines the caller's token with a load-specific source. The outer finally disposes it
        // on every path.
        var loadCancellation = CreateWorkspaceLoadCancellation(cancellationToken);
        try
        {
        // Replaces the parameter so every later await, and the cancellation filter below, observe
        // the combined token rather than only the caller's.
        cancellationToken = loadCancellation.Token;
        // Captured before any change so both catch blocks can put the old snapshot back if the
        // load fails before commit.
        ModelWorkspaceSnapshot previousSnapshot = WorkspaceSnapshot;
        var committed = false;
        IsBusy = true;
        SetLocalizedStatus("Workspace.Status.Load3mf");
        try
        {
            string fullPath = Path.GetFullPath(path);
            // Awaiting an empty callback at Render priority yields to the UI thread until queued
            // work at that priority or higher has run. This gives the loading indicator a chance
            // to appear before the heavier steps start.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
            // The current workspace is auto-saved before anything replaces it. A failure here
            // throws before any state changes, so the catch restores the unchanged snapshot.
            await EnsureWorkspaceAutoSavedBeforeReplacementAsync(cancellationToken);
            // Preparation reads the project into a candidate without altering what is shown.
            // Cancellation here still counts as pre-commit.
            WorkspaceLoadCandidate candidate = await _workspaceService.PrepareProjectAsync(fullPath, cancellationToken);
            ShowPrepare();
            await PresentWorkspaceCandidateAsync(candidate, cancellationToken);
            // From this point on, exceptions no longer restore the previous snapshot.
            committed = true;
            IReadOnlyDictionary<string, string> properties = candidate.Properties;
            SetWorkspaceLoadingStage(DesktopDisplayMessage.Resource("Workspace.Loading.Stage.RestoreProject"));
            _isBundledDemoWorkspace = false;
            WorkspaceMeasurement = null;
            WorkspaceProjectPath = fullPath;
            _automaticWorkspaceProjectPath = fullPath;
            ModelPath = fullPath;
            ModelName = Path.GetFileName(fullPath);
            // The stored task name is used only when present and non-blank, and it is passed
            // through SafeFileStem. A missing key or a value such as "  " leaves the field null.
            _cadWorkspaceTaskName = properties.TryGetValue("cad.taskName", out string? savedTaskName) && !string.IsNullOrWhiteSpace(savedTaskName)
                ? DesktopMultiItemOutput.SafeFileStem(savedTaskName)
                : null;
            // Slicing state and the CAD slice source are read from the property map that
            // SaveWorkspaceProjectAsync writes.
            RestoreProjectSlicingState(properties);
            RestoreCadSliceSource(properties);
            // Refreshed only after the path, names and restored state are set, so the snapshot
            // reflects the loaded project.
            RefreshWorkspaceSnapshot();
            await TryRecordRecentSlicingProjectAsync(fullPath, cancellationToken);
            // A freshly loaded project has no sliced output matching it yet, so any existing
            // artifact is marked stale.
            MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.ThreeMfLoaded"), true);
            // Called after all restore steps, so the project counts as saved in the state it was
            // loaded in.
            MarkWorkspaceProjectSaved();
            SetLocalizedStatus("Workspace.Project.Loaded", false, WorkspaceDisplaySummary);
            AppendHighDensityMeshNotice();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && !committed)
        {
            // Only cancellation seen on the combined token before commit lands here. It restores
            // the snapshot, reports the cancellation and rethrows so the caller sees it. Any other
            // OperationCanceledException falls to the general catch.
            WorkspaceSnapshot = previousSnapshot;
            SetLocalizedStatus("Workspace.Loading.Cancelled");
            throw;
        }
        catch
        {
            // Before commit, the previous snapshot is restored and a failure status is shown.
            // After commit, the loaded workspace stays and the error simply propagates.
            if (!committed)
            {
                WorkspaceSnapshot = previousSnapshot;
                SetLocalizedStatus("Notification.OperationFailed", true, DesktopDisplayMessage.Resource("Workspace.Loading.Title.Project"));
            }
            throw;
        }
        finally
        {
            // Runs on every path, including rethrows, so the busy flag and this load's loading
            // indicator are always cleared.
            IsBusy = false;
            EndWorkspaceLoading(loadingGeneration);
        }
        }
        finally
        {
            loadCancellation?.Dispose();
        }
    }


    /// <summary>
    /// Task name rule: when the chosen file name equals, by ordinal comparison, the name built from
    /// the current task name plus ".3mf", that task name is kept. Any other file name, including
    /// one that differs only in case, takes a task name derived from the new path. There is no
    /// catch, so a failed write propagates after finally resets IsBusy.
    /// </summary>
    public async Task SaveWorkspaceProjectAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        IsBusy = true;
        SetLocalizedStatus("Workspace.Status.Save3mf");
        // Captured before any field changes so history entries can later be rewritten from this
        // identity to the post-save one.
        WorkspaceTaskIdentity identityBeforeSave = CaptureWorkspaceTaskIdentity();
        try
        {
            string fullPath = Path.GetFullPath(path);
            string previousTaskName = SliceOutputPathFactory.GetEffectiveTaskName(ModelName);
            string expectedCurrentFileName = DesktopMultiItemOutput.SafeFileName(previousTaskName, ".3mf");
            string savedTaskName = string.Equals(Path.GetFileName(fullPath), expectedCurrentFileName, StringComparison.Ordinal)
                ? previousTaskName
                : SliceOutputPathFactory.GetEffectiveTaskName(fullPath);
            // The copy uses an ordinal comparer. The initializer runs after the copy, so
            // "cad.taskName" overwrites any entry of that key coming from the slicing state.
            var properties = new Dictionary<string, string>(CreateProjectSlicingState(), StringComparer.Ordinal)
            {
                ["cad.taskName"] = savedTaskName
            };
            // Written before any in-memory field is updated, so if the write throws, the view
            // model keeps its previous project path and task name.
            await _workspaceService.SaveProjectAsync(fullPath, properties, cancellationToken);
            _cadWorkspaceTaskName = savedTaskName;
            // Only a changed task name marks the existing artifact stale. Saving under the same
            // task name leaves it as it was.
            if (!string.Equals(previousTaskName, savedTaskName, StringComparison.Ordinal))
            {
                MarkArtifactStale(DesktopDisplayMessage.Resource("Artifact.Stale.TaskNameChanged"), true);
            }
            WorkspaceProjectPath = fullPath;
            _automaticWorkspaceProjectPath = fullPath;
            RefreshWorkspaceSnapshot();
            // Must come after the path, task name and snapshot are updated so that the second
            // capture reflects the saved project.
            _workspaceService.RewriteHistoryTaskIdentity(identityBeforeSave, CaptureWorkspaceTaskIdentity());
            await TryRecordRecentSlicingProjectAsync(fullPath, cancellationToken);
            RefreshLocalLibrary();
            MarkWorkspaceProjectSaved();
            SetLocalizedStatus("Workspace.Status.Saved3mf", false, Path.GetFileName(fullPath));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Chooses the Orca runtime named in settings and builds an installation for it. With no
    /// candidate registry, a failure clears the current installation and shows Unavailable. With a
    /// candidate, a failure only returns false, leaving the current registry, catalog and
    /// installation untouched. On success, whichever registry was used becomes the current one.
    /// </summary>
    private bool LoadSlicerRuntimeOptions(DesktopApplicationSettings settings, SlicerRuntimeRegistry? candidateRegistry = null)
    {
        SlicerRuntimeRegistry registry = candidateRegistry ?? _runtimeRegistry;
        if (!registry.TryLoad(out SlicerRuntimeCatalogSnapshot catalog))
        {
            if (candidateRegistry is null)
            {
                _installation = null;
                RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState.Unavailable);
            }
            return false;
        }

        // The Cura runtime id is passed as null, so only the Orca runtime is requested. A runtime
        // id that does not resolve, a failed creation, or a null installation all count as
        // failure.
        SlicerRuntimeDescriptor? selectedOrca = catalog.Resolve(SlicerEngineKind.Orca, settings.OrcaRuntimeId);
        if (selectedOrca is null || !registry.TryCreateInstallation(curaRuntimeId: null, selectedOrca.RuntimeId, out LocalSlicerInstallation? installation) || installation is null)
        {
            if (candidateRegistry is null)
            {
                _installation = null;
                RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState.Unavailable);
            }
            return false;
        }

        ApplyLoadedSlicerRuntimeOptions(registry, catalog, installation, selectedOrca);
        return true;
    }

    /// <summary>
    /// Adopts the registry, catalog and installation together, then rebuilds the option list from
    /// the catalog's Orca runtimes before setting the selection.
    /// </summary>
    private void ApplyLoadedSlicerRuntimeOptions(
        SlicerRuntimeRegistry registry,
        SlicerRuntimeCatalogSnapshot catalog,
        LocalSlicerInstallation installation,
        SlicerRuntimeDescriptor? selectedOrca)
    {
        _runtimeRegistry = registry;
        _runtimeCatalog = catalog;
        _installation = installation;
        OrcaRuntimeOptions.Clear();
        foreach (SlicerRuntimeDescriptor runtime in catalog.GetRuntimes(SlicerEngineKind.Orca))
        {
            OrcaRuntimeOptions.Add(runtime);
        }
        // The flag is raised only around this assignment and is reset in finally, even if the
        // setter throws.
        _updatingRuntimeSelection = true;
        try
        {
            SelectedOrcaRuntime = selectedOrca;
        }
        finally
        {
            _updatingRuntimeSelection = false;
        }
        RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState.Ready);
        RefreshDesktopDiagnostics();
    }

    /// <summary>
    /// When no state is given, it is derived as follows. If an installation and a selection both
    /// exist, the state is Ready. Otherwise it is Discovering when options exist but none is
    /// selected, and Unavailable in all other cases. For example, an installation with no selection
    /// and an empty option list gives Unavailable.
    /// </summary>
    private void RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState? state = null)
    {
        SlicerRuntimePresentationState presentationState = state ?? (_installation is null || SelectedOrcaRuntime is null
            ? OrcaRuntimeOptions.Count > 0 && SelectedOrcaRuntime is null
                ? SlicerRuntimePresentationState.Discovering
                : SlicerRuntimePresentationState.Unavailable
            : SlicerRuntimePresentationState.Ready);
        EngineStatus = DesktopDiagnosticsPresentation.FormatSlicerRuntimeStatus(presentationState, SelectedOrcaRuntime?.Version, Texts);
    }

    private void RefreshSlicerInstallation()
    {
        if (SelectedOrcaRuntime is null)
        {
            _installation = null;
            RefreshSlicerRuntimeStatusPresentation();
            return;
        }

        // The out argument writes straight into _installation, so the field takes whatever value
        // TryCreateInstallation returns, even on failure.
        if (!_runtimeRegistry.TryCreateInstallation(curaRuntimeId: null, SelectedOrcaRuntime.RuntimeId, out _installation))
        {
            RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState.Unavailable);
            return;
        }

        RefreshSlicerRuntimeStatusPresentation(SlicerRuntimePresentationState.Ready);
        RefreshDesktopDiagnostics();
    }

    /// <summary>
    /// The two dependent properties are re-raised on every change. The notification is shown only
    /// for non-blank text whose message key is not the ready message, and it receives whether work
    /// is running or the artifact is stale.
    /// </summary>
    private void OnStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(SliceStatusNotificationTitle));
        OnPropertyChanged(nameof(SliceNoticeState));
        if (!string.IsNullOrWhiteSpace(value) && _statusMessage.Key != "Notification.Ready")
        {
            ShowSliceStatusNotification(IsBusy || IsArtifactStale);
        }
    }

    private void OnResultSummaryChanged(string value)
    {
        // Blank summaries and the pending-result placeholder do not raise a notification.
        if (!string.IsNullOrWhiteSpace(value) && _resultMessage.Key != "Notification.ResultPending")
        {
            ShowSliceStatusNotification(false);
        }
    }

    private void OnArtifactStatusChanged(string value)
    {
        OnPropertyChanged(nameof(SliceStatusNotificationTitle));
        OnPropertyChanged(nameof(SliceNoticeState));
        // The notification appears only while the artifact is ready or stale. Other artifact
        // states just refresh the dependent properties.
        if (IsArtifactReady || IsArtifactStale)
        {
            ShowSliceStatusNotification(true);
        }
    }


    /// <summary>
    /// Null sessions are dropped before posting. On the UI thread, updates are ignored during debug
    /// presentation and for any target other than the locked one. A session carrying runtime data
    /// is applied, and an error alongside it only produces a warning. An error without runtime data
    /// marks the device unavailable and the connection unconfirmed.
    /// </summary>
    private void OnPrinterManagerSessionChanged(object? sender, PrinterSessionSnapshot? session)
    {
        if (session is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (IsDebugPresentationActive)
            {
                return;
            }

            // The static Equals compares null-safely, so a null locked target matches no session
            // target.
            if (!Equals(LockedPrintTarget, session.Target))
            {
                return;
            }

            if (session.Runtime is not null)
            {
                ApplyDeviceRuntimeSnapshot(session.Target, session.Runtime);
                if (!string.IsNullOrWhiteSpace(session.LastError))
                {
                    Trace.TraceWarning("设备状态刷新暂时中断：{0}", session.LastError);
                    SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.RefreshInterrupted"));
                }

                return;
            }

            if (!string.IsNullOrWhiteSpace(session.LastError))
            {
                IsDeviceRuntimeAvailable = false;
                IsPrinterConnectionConfirmed = false;
                Trace.TraceError("设备状态刷新失败：{0}", session.LastError);
                SetDeviceRuntimeStatus(DesktopDisplayMessage.Resource("Device.Runtime.RefreshFailed"));
            }
        });
    }

    private void OnPrinterDeviceCatalogChanged(object? sender, PrinterDeviceCatalogSnapshot snapshot)
    {
        // The catalog is applied on the UI thread because it updates bound state.
        Dispatcher.UIThread.Post(() => ApplyManagedPrinterCatalog(snapshot));
    }

    /// <summary>
    /// Cancellation is swallowed silently. I/O, access and invalid-data errors are logged and
    /// reported, and any other exception propagates. Because of ConfigureAwait(false), the failure
    /// status is marshalled back through the dispatcher.
    /// </summary>
    private async Task PersistManagedPrinterSelectionAsync(string? stableId)
    {
        try
        {
            await _printerManager.SelectDeviceAsync(stableId).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Trace.TraceError("Printer selection persistence failed: {0}", exception);
            await Dispatcher.UIThread.InvokeAsync(() => SetLocalizedStatus("Device.SelectionSaveFailed", true));
        }
    }

    /// <summary>
    /// The guard re-checks CanRenameManagedPrinter, so a stale command invocation or a missing
    /// selection reports an invalid name instead of renaming. The draft name is trimmed before it
    /// is sent.
    /// </summary>
    [RelayCommand]
    private async Task RenameManagedPrinterAsync(CancellationToken cancellationToken)
    {
        ManagedPrinterDevice? device = SelectedManagedPrinter;
        if (!CanRenameManagedPrinter || device is null)
        {
            SetManagedPrinterMutationStatus("Device.Managed.NameInvalid");
            return;
        }

        IsManagedPrinterMutationBusy = true;
        SetManagedPrinterMutationStatus(
            device.CloudDeviceId is null ? "Device.Managed.RenameLocal" : "Device.Managed.RenameCloud");
        try
        {
            bool complete = await _printerManager.RenameDeviceAsync(device.StableId, ManagedPrinterNameDraft.Trim(), cancellationToken);
            // A false result means the rename was not confirmed, and it is reported differently
            // from a thrown failure.
            SetManagedPrinterMutationStatus(complete ? "Device.Managed.Renamed" : "Device.Managed.RenameUnconfirmed");
        }
        catch (OperationCanceledException)
        {
            SetManagedPrinterMutationStatus("Device.Managed.RenameCancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException)
        {
            Trace.TraceError("Printer rename failed: {0}", exception);
            SetManagedPrinterMutationStatus("Device.Managed.RenameFailed");
        }
        finally
        {
            IsManagedPrinterMutationBusy = false;
        }
    }

    /// <summary>
    /// The first call, which TryConfirm does not accept, arms a pending prompt and starts the
    /// expiry timer. Only a call that TryConfirm accepts for the current context and time proceeds
    /// to removal. The context combines device ids with account state, so it changes when either
    /// changes.
    /// </summary>
    [RelayCommand]
    private async Task RemoveManagedPrinterAsync(CancellationToken cancellationToken)
    {
        ManagedPrinterDevice? device = SelectedManagedPrinter;
        if (!CanRemoveManagedPrinter || device is null)
        {
            SetManagedPrinterMutationStatus("Device.Managed.NotAccountDevice");
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!_managedPrinterRemovalConfirmation.TryConfirm(CreateManagedPrinterRemovalContext(device), now))
        {
            IsManagedPrinterRemoveConfirmationPending = true;
            SetManagedPrinterMutationStatus(device.CloudDeviceId is null ? "Device.Managed.RemoveLocalConfirm" : "Device.Managed.RemoveAccountConfirm", device.DisplayName);
            // The timer task is deliberately not awaited. The null-forgiving read relies on
            // TryConfirm having set an expiry when it declined.
            _ = ExpireManagedPrinterRemoveConfirmationAsync(_managedPrinterRemovalConfirmation.ExpiresAt!.Value);
            return;
        }

        IsManagedPrinterRemoveConfirmationPending = false;
        IsManagedPrinterMutationBusy = true;
        try
        {
            bool complete = await _printerManager.RemoveDeviceAsync(device.StableId, cancellationToken);
            SetManagedPrinterMutationStatus(complete ? "Device.Managed.Removed" : "Device.Managed.RemoveUnconfirmed");
        }
        catch (PrinterRemovalUnconfirmedException)
        {
            // Caught before the general filter so that a submitted-but-unconfirmed removal gets
            // its own status instead of a failure.
            SetManagedPrinterMutationStatus("Device.Managed.RemoveSubmittedUnconfirmed");
        }
        catch (OperationCanceledException)
        {
            SetManagedPrinterMutationStatus("Device.Managed.RemoveCancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException)
        {
            Trace.TraceError("Printer removal failed: {0}", exception);
            SetManagedPrinterMutationStatus("Device.Managed.RemoveFailed");
        }
        finally
        {
            IsManagedPrinterMutationBusy = false;
        }
    }

    /// <summary>
    /// The delay runs off the UI thread, and the expiry check is posted back. Expire receives the
    /// expiration this timer was started for plus the current time, and the prompt is cleared only
    /// when it returns true.
    /// </summary>
    private async Task ExpireManagedPrinterRemoveConfirmationAsync(DateTimeOffset expectedExpiration)
    {
        await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        Dispatcher.UIThread.Post(() =>
        {
            if (_managedPrinterRemovalConfirmation.Expire(expectedExpiration, DateTimeOffset.UtcNow))
            {
                IsManagedPrinterRemoveConfirmationPending = false;
                SetManagedPrinterMutationStatus("Device.Managed.RemoveExpired");
            }
        });
    }

    /// <summary>
    /// Ids are upper-cased with the invariant culture, so casing differences alone do not change
    /// the context. A null device yields null device fields, while the account fields are still
    /// filled.
    /// </summary>
    private ManagedPrinterRemovalContext CreateManagedPrinterRemovalContext(ManagedPrinterDevice? device)
    {
        DesktopAccountSnapshot account = _accountSession.Snapshot;
        return new(
            device?.StableId?.ToUpperInvariant(),
            device?.CloudDeviceId?.ToUpperInvariant(),
            device?.SerialNumber?.ToUpperInvariant(),
            IsAccountMode,
            account.IsAuthenticated,
            account.Account,
            account.UserId,
            account.Region?.ToString());
    }

    private void SynchronizeManagedPrinterRemovalContext(ManagedPrinterDevice? device)
    {
        // When Synchronize reports that the context changed, the pending prompt and its status
        // message are cleared.
        if (_managedPrinterRemovalConfirmation.Synchronize(CreateManagedPrinterRemovalContext(device)))
        {
            IsManagedPrinterRemoveConfirmationPending = false;
            ClearManagedPrinterMutationStatus();
        }
    }

    private void RefreshPreviewClipPlane()
    {
        OnPropertyChanged(nameof(PreviewClipPlane));
        OnPropertyChanged(nameof(PreviewClipPlaneStatus));
    }

    /// <summary>
    /// Ignored during a USB print. Otherwise the lock is dropped and printing disabled when the
    /// selection is null, nothing is locked, or the device ids differ. The comparison ignores case,
    /// so a lock on "ab12" survives selecting "AB12".
    /// </summary>
    private void InvalidateLockedPrintTargetForSelection(DiscoveredPrinter? value)
    {
        if (IsUsbPrintActive)
        {
            return;
        }

        if (value is null ||
            LockedPrintTarget is null ||
            !string.Equals(LockedPrintTarget.Selection.DeviceId, value.Record.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            LockedPrintTarget = null;
            SetSendTargetSummaryText("Send.Runtime.Target.CandidateChanged");
            CanStartPrint = false;
        }
    }
    /// <summary>
    /// In Move mode, axis values above Z up to and including Uniform select the plane text. Uniform
    /// is shown as "XY" and the other plane values by their enum name, while X, Y and Z use the
    /// localized axis text. Unlisted modes fall back to the enum name.
    /// </summary>
    public string WorkspaceToolModeText => WorkspaceGizmoMode switch
    {
        WorkspaceGizmoMode.Select => Texts["Workspace.Tool.Select"],
        WorkspaceGizmoMode.Move => WorkspaceTransformAxis is > WorkspaceTransformAxis.Z and <= WorkspaceTransformAxis.Uniform
            ? Texts.Format("Workspace.Tool.MovePlane", WorkspaceTransformAxis == WorkspaceTransformAxis.Uniform ? "XY" : WorkspaceTransformAxis.ToString())
            : Texts.Format("Workspace.Tool.MoveAxis", LocalizedWorkspaceAxis),
        WorkspaceGizmoMode.Rotate => Texts.Format("Workspace.Tool.RotateAxis", LocalizedWorkspaceAxis),
        WorkspaceGizmoMode.Scale => WorkspaceTransformAxis == WorkspaceTransformAxis.Uniform ? Texts["Workspace.Tool.ScaleUniform"] : Texts.Format("Workspace.Tool.ScaleAxis", LocalizedWorkspaceAxis),
        WorkspaceGizmoMode.SupportEnforcerPaint => Texts["Slice.Paint.Tool.Enforcer"],
        WorkspaceGizmoMode.SupportBlockerPaint => Texts["Slice.Paint.Tool.Blocker"],
        WorkspaceGizmoMode.MaterialPaint => Texts.Format("Slice.Paint.Tool.Material", SelectedMaterialSlotNumber),
        WorkspaceGizmoMode.SeamPaint => Texts["Slice.Paint.Tool.Seam"],
        WorkspaceGizmoMode.ErasePaint => Texts["Slice.Paint.Tool.Eraser"],
        WorkspaceGizmoMode.Measure => Texts["Workspace.Tool.Measure"],
        WorkspaceGizmoMode.LayOnFace => Texts["Workspace.Tool.LayOnFace"],
        _ => WorkspaceGizmoMode.ToString()
    };

    /// <summary>
    /// Any value other than X, Y or Z shows the uniform label.
    /// </summary>
    private string LocalizedWorkspaceAxis => WorkspaceTransformAxis switch
    {
        WorkspaceTransformAxis.X => Texts["Workspace.Axis.X"],
        WorkspaceTransformAxis.Y => Texts["Workspace.Axis.Y"],
        WorkspaceTransformAxis.Z => Texts["Workspace.Axis.Z"],
        _ => Texts["Workspace.Tool.ScaleUniform"]
    };
    public bool IsSelectGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.Select;
    public bool IsMacPlatform => OperatingSystem.IsMacOS();
    public bool IsWorkspaceBasicToolGuideVisible => WorkspaceGizmoMode is WorkspaceGizmoMode.Select or WorkspaceGizmoMode.Move or WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale;

    public bool IsMoveGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.Move;
    public bool IsRotateGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.Rotate;
    public bool IsScaleGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.Scale;
    public bool IsLayOnFaceGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.LayOnFace;
    public bool IsSurfacePaintGizmoActive => WorkspaceGizmoMode is WorkspaceGizmoMode.SupportEnforcerPaint or WorkspaceGizmoMode.SupportBlockerPaint or WorkspaceGizmoMode.MaterialPaint or WorkspaceGizmoMode.ErasePaint;
    public bool IsSupportPaintGizmoActive => WorkspaceGizmoMode is WorkspaceGizmoMode.SupportEnforcerPaint or WorkspaceGizmoMode.SupportBlockerPaint;
    public bool IsMaterialPaintGizmoActive => WorkspaceGizmoMode == WorkspaceGizmoMode.MaterialPaint;
    /// <summary>
    /// Formats with up to one decimal, for example 2.5 → "2.5 mm" and 3 → "3 mm".
    /// </summary>
    public string SurfaceBrushRadiusText => $"{SurfaceBrushRadius:0.#} mm";
    public string SurfaceHeightRangeText => $"{SurfaceHeightRange:0.##} mm";
    public bool IsHeightRangeSelectionMode => FaceSelectionMode == WorkspaceFaceSelectionMode.HeightRange;
    /// <summary>
    /// One decimal at most, for example 12.34 → "12.3%".
    /// </summary>
    public string MaterialPaintSectionViewText => $"{MaterialPaintSectionViewPercent:0.#}%";
    /// <summary>
    /// Slot 1 uses the base-material wording without a slot number. Other slots include their
    /// number, and both append the orientation and section-view hint.
    /// </summary>
    public string SurfacePaintInstruction => WorkspaceGizmoMode switch
    {
        WorkspaceGizmoMode.SupportEnforcerPaint => Texts["Slice.Paint.Instruction.Enforcer"],
        WorkspaceGizmoMode.SupportBlockerPaint => Texts["Slice.Paint.Instruction.Blocker"],
        WorkspaceGizmoMode.MaterialPaint => SelectedMaterialSlotNumber == 1
            ? Texts.Format("Slice.Paint.Instruction.MaterialBase", MaterialPaintOrientationInstruction)
            : Texts.Format("Slice.Paint.Instruction.MaterialSlot", SelectedMaterialSlotNumber, MaterialPaintOrientationInstruction),
        WorkspaceGizmoMode.ErasePaint => Texts["Slice.Paint.Instruction.Eraser"],
        _ => ""
    };
    private string MaterialPaintOrientationInstruction
    {
        get
        {
            // Exactly one of the two face filters must be set to add an orientation hint. Both
            // set, or neither, gives an empty string.
            string orientation = MaterialPaintVerticalFacesOnly && !MaterialPaintHorizontalFacesOnly
                ? Texts["Slice.Paint.Instruction.VerticalOnly"]
                : !MaterialPaintVerticalFacesOnly && MaterialPaintHorizontalFacesOnly
                    ? Texts["Slice.Paint.Instruction.HorizontalOnly"]
                    : "";
            // The section-view hint is added only for a percentage above zero and uses the same
            // formatting as MaterialPaintSectionViewText.
            string sectionView = MaterialPaintSectionViewPercent > 0d
                ? Texts.Format("Slice.Paint.Instruction.SectionView", MaterialPaintSectionViewText)
                : "";
            return orientation + sectionView;
        }
    }
    public bool HasWorkspaceMeasurement => WorkspaceMeasurement is not null;
}
