/*
 * Supplies the main window's home page: the state, text and commands for continuing the latest
 * design or slicing project, the current print, the latest failed job and a merged recent-model
 * list, plus the change handling for height color change stops. Most home properties are computed
 * again on every read from recent CAD designs, recent slicing projects, history jobs, USB print
 * state and device runtime state, so the Notify* methods only raise property-changed events for
 * bindings to re-read them. Commands delegate to navigation, project and model loading, and send
 * the listed exception types to HomeProjectOpenErrorRequested when it has a subscriber. Height
 * color change edits either mark the slicing artifact stale or mark project settings unsaved.
 * RestoreHeightColorChange sets _restoringHeightColorChange around its rebuild, and while that
 * flag is set edits only refresh the preview properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;
using HeightColorChangeSettings = Brinelor.Desktop.App.Services.HeightColorChangeSettings;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Preview properties are refreshed for every edit, including edits made during a restore. A
    /// geometry edit on a workspace that has objects marks the artifact stale and returns. A
    /// non-geometry edit on a non-demo workspace with objects instead marks the slicing project
    /// settings unsaved. A geometry edit with no objects refreshes the preview properties and does
    /// nothing else.
    /// </summary>
    private void OnHeightColorChangeEdited(bool geometryChanged = true)
    {
        if (geometryChanged && !_restoringHeightColorChange)
        {
            // NotifyPreviewPauses clears this flag, so it only records edits made since the last
            // pause refresh.
            _heightColorChangeEditedSinceSlice = true;
        }

        OnPropertyChanged(nameof(PreviewPauseLayers));
        OnPropertyChanged(nameof(PreviewLayerColors));
        OnPropertyChanged(nameof(HeightColorChangeConflictText));
        OnPropertyChanged(nameof(HeightColorChangeRaftNote));
        // Returning here keeps a restored state from marking the artifact stale or the project
        // unsaved.
        if (_restoringHeightColorChange)
        {
            return;
        }

        if (geometryChanged && _workspaceService.HasObjects)
        {
            MarkArtifactStale(
                DesktopDisplayMessage.Resource("Artifact.Stale.HeightColorChange"),
                true);
            return;
        }
        if (_workspaceService.HasObjects && !_isBundledDemoWorkspace)
        {
            _hasUnsavedSlicingProjectSettings = true;
            OnPropertyChanged(nameof(HasUnsavedSlicingProject));
        }
    }

    /// <summary>
    /// Also refreshes the suggestion properties, so one call covers every availability-dependent
    /// binding.
    /// </summary>
    private void NotifyHeightColorChangeAvailability()
    {
        OnPropertyChanged(nameof(IsHeightColorChangeAvailable));
        OnPropertyChanged(nameof(IsHeightColorChangeInProfessionalView));
        OnPropertyChanged(nameof(CanEditHeightColorChange));
        OnPropertyChanged(nameof(HeightColorChangeUnavailableText));
        OnPropertyChanged(nameof(HeightColorChangeConflictText));
        OnPropertyChanged(nameof(HeightColorChangeRaftNote));
        NotifyHeightColorChangeSuggestion();
    }

    private void NotifyHeightColorChangeSuggestion()
    {
        OnPropertyChanged(nameof(HeightColorChangeSuggestionText));
        OnPropertyChanged(nameof(CanUseSuggestedHeightColorChange));
    }

    /// <summary>
    /// Resets the edit flag that OnHeightColorChangeEdited sets, then asks bindings to re-read the
    /// pause layers, layer colors and summary.
    /// </summary>
    private void NotifyPreviewPauses()
    {
        _heightColorChangeEditedSinceSlice = false;
        OnPropertyChanged(nameof(PreviewPauseLayers));
        OnPropertyChanged(nameof(PreviewLayerColors));
        OnPropertyChanged(nameof(PreviewPauseSummary));
    }

    /// <summary>
    /// Writes the current enabled flag and stop heights into the caller's property map.
    /// RestoreHeightColorChange reads the same map back.
    /// </summary>
    private void SaveHeightColorChange(IDictionary<string, string> properties)
    {
        HeightColorChangeSettings.Save(CurrentHeightColorChangeState, properties);
    }

    /// <summary>
    /// The state is parsed before the flag is set and before any stop is removed, so if Restore
    /// throws, the existing stops are left as they were.
    /// </summary>
    private void RestoreHeightColorChange(IReadOnlyDictionary<string, string> properties)
    {
        var state = HeightColorChangeSettings.Restore(properties);
        // The finally block clears the flag even if rebuilding throws, so later edits are not
        // silently ignored.
        _restoringHeightColorChange = true;
        try
        {
            // Handlers are detached before Clear so that removed stops no longer call back into
            // this view model.
            foreach (var stop in HeightColorChangeStops)
            {
                stop.PropertyChanged -= OnHeightColorChangeStopChanged;
            }

            HeightColorChangeStops.Clear();
            // Enabled is assigned inside the guarded block, so any change handling it triggers
            // runs while the restoring flag is set.
            IsHeightColorChangeEnabled = state.Enabled;
            foreach (var height in state.Heights)
            {
                // Each restored height gets a new stop, and its handler is attached before it is
                // added to the collection.
                var stop = new HeightColorChangeStop(height);
                stop.PropertyChanged += OnHeightColorChangeStopChanged;
                HeightColorChangeStops.Add(stop);
            }
        }
        finally
        {
            _restoringHeightColorChange = false;
        }

        // These notifications run after the flag is cleared, so bindings see the fully rebuilt
        // stop list.
        OnPropertyChanged(nameof(PreviewLayerColors));
        OnPropertyChanged(nameof(HeightColorChangeConflictText));
        OnPropertyChanged(nameof(HeightColorChangeRaftNote));
    }

    /// <summary>
    /// These events return tasks so the view model can await the handlers. With several
    /// subscribers, the multicast delegate returns only the last handler's result.
    /// </summary>
    public event Func<Exception, Task>? HomeProjectOpenErrorRequested;
    public event Func<Task<bool>>? HomeDesignReplacementRequested;
    public event Func<Task>? HomeLocalFileRequested;

    [RelayCommand]
    private Task OpenHomeLocalFileAsync()
    {
        // With no subscriber this returns an already-completed task and does nothing.
        return HomeLocalFileRequested?.Invoke() ?? Task.CompletedTask;
    }

    public string HomeSlicingTitle => Texts[HasUnsavedSlicingProject ? "Home.CurrentSlicing" : "Home.LastSlice"];
    public string HomeSlicingOpenText => Texts[HasUnsavedSlicingProject ? "Home.ReturnSlicing" : "Home.ContinueSlicing"];
    public bool HomeSlicingCanSave => HasUnsavedSlicingProject;

    [RelayCommand]
    private Task ContinueHomeSlicingAsync(CancellationToken cancellationToken)
    {
        // Unsaved work is only navigated to, not reloaded. Otherwise null lets
        // OpenHomeLatestSlicingProjectAsync fall back to HomeLatestSlicingProject.
        return HasUnsavedSlicingProject
            ? NavigateAsync("slice", cancellationToken)
            : OpenHomeLatestSlicingProjectAsync(null, cancellationToken);
    }

    [RelayCommand]
    private async Task SaveHomeSlicingAsync()
    {
        // Cancellation is ignored. Other exceptions are handed to the error handler only when one
        // is subscribed; with no subscriber the filter is false and the exception propagates.
        try
        {
            await RequestSlicingProjectSaveAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (HomeProjectOpenErrorRequested is { } handler)
        {
            await handler(exception);
        }
    }

    public string HomeHeroSubtitle => IsQuickPrintActive
        ? Texts.Format("Home.HeroStep", QuickPrintStepNumber, QuickPrintPageTitle)
        : Texts["Home.HeroHint"];

    public bool HasHomeRecentModels => HomeRecentModels.Count > 0;
    public bool HasNoHomeRecentModels => !HasHomeRecentModels;

    public string HomeRecentScopeText => IsAccountMode
        ? Texts["Home.RecentLocalCloud"]
        : Texts["Home.RecentLocal"];

    /// <summary>
    /// An existing USB print job takes precedence over device runtime state.
    /// </summary>
    public PpCurrentPrintState HomeCurrentPrintState
    {
        get
        {
            if (HasUsbPrintJob)
            {
                return IsUsbPrintActive ? PpCurrentPrintState.Printing : PpCurrentPrintState.Idle;
            }

            // When the device reports neither state, Offline is shown only if a print target is
            // locked and runtime data is unavailable; otherwise Idle is shown.
            return _lastDeviceRuntimeState switch
            {
                BelrarenPrinterState.Printing => PpCurrentPrintState.Printing,
                BelrarenPrinterState.Idle => PpCurrentPrintState.Paused,
                _ when LockedPrintTarget is not null && !IsDeviceRuntimeAvailable => PpCurrentPrintState.Offline,
                _ => PpCurrentPrintState.Idle
            };
        }
    }

    /// <summary>
    /// A dash stands in for a missing or whitespace-only device file name.
    /// </summary>
    public string HomeCurrentTaskName => HasUsbPrintJob
        ? UsbPrintFileName + " · " + UsbPrintStatus
        : string.IsNullOrWhiteSpace(DeviceRuntimeFileName) ? "—" : DeviceRuntimeFileName;

    public string HomeCurrentTaskRemaining => HasUsbPrintJob
        ? Texts["UsbPrint.Progress"]
        : DeviceRemainingText;

    public double HomeCurrentTaskProgress => HasUsbPrintJob ? UsbPrintPercent : DeviceRuntimeProgressPercent;

    public RecentCadDesignProject? HomeLatestProject => RecentCadDesigns.FirstOrDefault();

    /// <summary>
    /// Empty means there is no recent design. Missing means the design has a path that no longer
    /// exists on disk, and a null path counts as Available. File.Exists is checked on every read.
    /// </summary>
    public PpContinueProjectState HomeContinueProjectState =>
        HomeLatestProject is not { } project ? PpContinueProjectState.Empty :
        project.Path is { } path && !File.Exists(path) ? PpContinueProjectState.Missing :
        PpContinueProjectState.Available;

    public string HomeContinueProjectName => HomeLatestProject?.FileName ?? string.Empty;
    public byte[]? HomeContinueProjectPreviewPng => HomeLatestProject?.PreviewPng;
    /// <summary>
    /// Takes the first character of the project name, falling back to the first character of the
    /// Design navigation label.
    /// </summary>
    public string HomeContinueProjectInitial => HomeLatestProject is { Name.Length: > 0 } project
        ? project.Name.Substring(0, 1)
        : Texts["Navigation.Design"].Substring(0, 1);
    public string HomeContinueProjectMetadata => HomeLatestProject is not { } project
        ? string.Empty
        : ContentDisplayText.Format(project, "ProjectSummary", Texts);

    public RecentSlicingProject? HomeLatestSlicingProject => RecentSlicingProjects.FirstOrDefault();

    /// <summary>
    /// Unsaved slicing work counts as available whatever the recent list holds.
    /// </summary>
    public PpContinueProjectState HomeContinueSlicingProjectState
    {
        get
        {
            if (HasUnsavedSlicingProject)
            {
                return PpContinueProjectState.Available;
            }

            return HomeLatestSlicingProject is not { } project ? PpContinueProjectState.Empty :
                project.Path is { } path && !File.Exists(path) ? PpContinueProjectState.Missing :
                PpContinueProjectState.Available;
        }
    }

    public string HomeContinueSlicingProjectName => HasUnsavedSlicingProject
        ? ModelName
        : HomeLatestSlicingProject?.FileName ?? string.Empty;
    /// <summary>
    /// For example, a project named "Bracket" gives "B". With no name, the first character of the
    /// Slice navigation label is used.
    /// </summary>
    public string HomeContinueSlicingProjectInitial =>
        HomeContinueSlicingProjectName.Length > 0
            ? HomeContinueSlicingProjectName[..1]
            : Texts["Navigation.Slice"][..1];
    public string HomeContinueSlicingProjectMetadata => HasUnsavedSlicingProject
        ? Texts["Home.Unsaved"]
        : HomeLatestSlicingProject is not { } project
            ? string.Empty
            : Texts.Format(
                "Home.LastUsed",
                ContentDisplayText.Format(project, "ProjectSummary", Texts));
    /// <summary>
    /// Picks the failed job with the newest UpdatedAtUtc. The query runs again on each read,
    /// including each of the dependent properties below.
    /// </summary>
    public LocalPrintJobRecord? HomeRecentFailure => HistoryJobs
        .Where(job => job.State == LocalPrintJobState.Failed)
        .OrderByDescending(job => job.UpdatedAtUtc)
        .FirstOrDefault();

    public bool HasHomeRecentFailure => HomeRecentFailure is not null;
    public string HomeRecentFailureName => HomeRecentFailure?.ModelName ?? string.Empty;
    public string HomeRecentFailureInitial => HomeRecentFailure is { ModelName.Length: > 0 } failure
        ? failure.ModelName[..1]
        : "!";
    /// <summary>
    /// Shows the update time converted to local time as month-day and hour:minute, followed by the
    /// localized failed label.
    /// </summary>
    public string HomeRecentFailureMetadata => HomeRecentFailure is not { } failure
        ? string.Empty
        : $"{failure.UpdatedAtUtc.ToLocalTime():MM-dd HH:mm} · {Texts["Jobs.State.Failed"]}";

    /// <summary>
    /// A null project opens the empty design page. When a replacement handler is subscribed, a
    /// declined prompt cancels the open. Without a handler, confirmReplacement stays false and is
    /// passed on as-is.
    /// </summary>
    [RelayCommand]
    private async Task OpenHomeRecentProjectAsync(RecentCadDesignProject? project, CancellationToken cancellationToken)
    {
        if (project is null)
        {
            await NavigateAsync("design", cancellationToken);
            return;
        }

        try
        {
            var confirmReplacement = false;
            if (HomeDesignReplacementRequested is not null)
            {
                confirmReplacement = await HomeDesignReplacementRequested();
            }

            if (HomeDesignReplacementRequested is not null && !confirmReplacement)
            {
                return;
            }

            await OpenRecentCadDesignAsync(project, confirmReplacement, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or InvalidOperationException
                or UnauthorizedAccessException or ArgumentException)
        {
            // The listed file and data errors are rethrown when nobody is subscribed to show them.
            if (HomeProjectOpenErrorRequested is not { } handler)
            {
                throw;
            }

            await handler(error);
            return;
        }

        // Navigation happens only after a successful open. The cancel and error paths return
        // before reaching it.
        await NavigateAsync("design", cancellationToken);
    }

    /// <summary>
    /// The first non-null source wins, checked in this order: CAD project, slicing project, loaded
    /// model file, library item. A null model or an empty model does nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenHomeRecentModelAsync(HomeRecentModelViewModel? model, CancellationToken cancellationToken)
    {
        if (model?.CadProject is { } cadProject)
        {
            await OpenHomeRecentProjectAsync(cadProject, cancellationToken);
            return;
        }

        if (model?.SlicingProject is { } slicingProject)
        {
            await OpenHomeLatestSlicingProjectAsync(slicingProject, cancellationToken);
            return;
        }

        if (model?.RecentModel is { } recentModel)
        {
            // The loading screen is prepared before the file operation starts.
            // TryRunUserFileOperationAsync wraps the load with the open-model message.
            await PrepareSlicingWorkspaceLoadAsync(
                DesktopDisplayMessage.Resource("Workspace.Loading.Title.RecentModel"),
                DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareFile", recentModel.FileName),
                cancellationToken);
            await TryRunUserFileOperationAsync(
                () => LoadModelsAsync([recentModel.Path], cancellationToken),
                DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenModel"));
            return;
        }

        if (model?.LibraryItem is { } libraryItem)
        {
            await TryRunUserFileOperationAsync(
                () => OpenLocalLibraryItemAsync(libraryItem, cancellationToken),
                DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenModel"));
        }
    }

    [RelayCommand]
    private Task OpenHomeLatestProjectAsync(CancellationToken cancellationToken)
    {
        return OpenHomeRecentProjectAsync(HomeLatestProject, cancellationToken);
    }

    /// <summary>
    /// Works like OpenHomeRecentProjectAsync, but then sends the design to slicing. The project is
    /// read once so every step uses the same entry even if the recent list changes meanwhile.
    /// </summary>
    [RelayCommand]
    private async Task PrepareHomeLatestProjectAsync(CancellationToken cancellationToken)
    {
        var project = HomeLatestProject;
        if (project is null)
        {
            await NavigateAsync("design", cancellationToken);
            return;
        }

        try
        {
            var confirmReplacement = false;
            if (HomeDesignReplacementRequested is not null)
            {
                confirmReplacement = await HomeDesignReplacementRequested();
            }

            if (HomeDesignReplacementRequested is not null && !confirmReplacement)
            {
                return;
            }

            await OpenRecentCadDesignAsync(project, confirmReplacement, cancellationToken);
            await NavigateAsync("design", cancellationToken);
            // Navigation and the send-to-slice command are inside the try block, so their listed
            // exceptions also reach the error handler.
            await CadEditor.SendCadToSliceCommand.ExecuteAsync(null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or InvalidOperationException
                or UnauthorizedAccessException or ArgumentException)
        {
            if (HomeProjectOpenErrorRequested is not { } handler)
            {
                throw;
            }

            await handler(error);
        }
    }

    [RelayCommand]
    private async Task OpenHomeLatestSlicingProjectAsync(RecentSlicingProject? project, CancellationToken cancellationToken)
    {
        // A null argument means the latest saved slicing project. If there is none, the slice page
        // is opened empty.
        project ??= HomeLatestSlicingProject;
        if (project is null)
        {
            await NavigateAsync("slice", cancellationToken);
            return;
        }

        await PrepareSlicingWorkspaceLoadAsync(
            DesktopDisplayMessage.Resource("Workspace.Loading.Title.RecentProject"),
            DesktopDisplayMessage.Resource("Workspace.Loading.Stage.PrepareFile", project.FileName),
            cancellationToken);
        await TryRunUserFileOperationAsync(
            () => LoadWorkspaceProjectAsync(project.Path, cancellationToken),
            DesktopDisplayMessage.Resource("QuickPrint.Runtime.OpenProject"));
    }

    /// <summary>
    /// HomeRecentFailure is recomputed on each access. The selected job is set before the diagnosis
    /// command runs.
    /// </summary>
    [RelayCommand]
    private void DiagnoseHomeRecentFailure()
    {
        if (HomeRecentFailure is null)
        {
            return;
        }

        SelectedHistoryJob = HomeRecentFailure;
        OpenFailureDiagnosisCommand.Execute(null);
    }

    /// <summary>
    /// Selects the failed job, reports it in the status line and opens the slice page. It does not
    /// start a print itself.
    /// </summary>
    [RelayCommand]
    private async Task RetryHomeRecentFailureAsync(CancellationToken cancellationToken)
    {
        if (HomeRecentFailure is null)
        {
            return;
        }

        SelectedHistoryJob = HomeRecentFailure;
        SetLocalizedStatus("Home.Status.FailedTaskSelected", false, HomeRecentFailure.ModelName);
        await NavigateAsync("slice", cancellationToken);
    }

    /// <summary>
    /// The recent list mixes CAD designs with other sources, so a design change also rebuilds it.
    /// </summary>
    private void NotifyHomeProjectPresentation()
    {
        OnPropertyChanged(nameof(HomeLatestProject));
        OnPropertyChanged(nameof(HomeContinueProjectState));
        OnPropertyChanged(nameof(HomeContinueProjectName));
        OnPropertyChanged(nameof(HomeContinueProjectPreviewPng));
        OnPropertyChanged(nameof(HomeContinueProjectInitial));
        OnPropertyChanged(nameof(HomeContinueProjectMetadata));
        RebuildHomeRecentModels();
    }

    private void NotifyHomeFailurePresentation()
    {
        OnPropertyChanged(nameof(HomeRecentFailure));
        OnPropertyChanged(nameof(HasHomeRecentFailure));
        OnPropertyChanged(nameof(HomeRecentFailureName));
        OnPropertyChanged(nameof(HomeRecentFailureInitial));
        OnPropertyChanged(nameof(HomeRecentFailureMetadata));
        // The home failure commands are asked to re-evaluate whether they can execute once the
        // failure changes.
        DiagnoseHomeRecentFailureCommand.NotifyCanExecuteChanged();
        RetryHomeRecentFailureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// HomeSlicingTitle, HomeSlicingOpenText and HomeSlicingCanSave depend on
    /// HasUnsavedSlicingProject, so they are refreshed together with the slicing-project
    /// properties.
    /// </summary>
    private void NotifyHomeSlicingProjectPresentation()
    {
        OnPropertyChanged(nameof(HomeSlicingTitle));
        OnPropertyChanged(nameof(HomeSlicingOpenText));
        OnPropertyChanged(nameof(HomeSlicingCanSave));
        OnPropertyChanged(nameof(HomeLatestSlicingProject));
        OnPropertyChanged(nameof(HomeContinueSlicingProjectState));
        OnPropertyChanged(nameof(HomeContinueSlicingProjectName));
        OnPropertyChanged(nameof(HomeContinueSlicingProjectInitial));
        OnPropertyChanged(nameof(HomeContinueSlicingProjectMetadata));
        RebuildHomeRecentModels();
    }

    private void NotifyHomePrintPresentation()
    {
        OnPropertyChanged(nameof(HomeCurrentPrintState));
        OnPropertyChanged(nameof(HomeCurrentTaskName));
        OnPropertyChanged(nameof(HomeCurrentTaskRemaining));
        OnPropertyChanged(nameof(HomeCurrentTaskProgress));
    }

    /// <summary>
    /// All four sources are merged and sorted newest first. GroupBy keeps each path's first entry,
    /// which is the newest, and compares paths ignoring case, so "A.stl" and "a.stl" collapse into
    /// one. An entry without any path is keyed by AutomationId.
    /// </summary>
    private void RebuildHomeRecentModels()
    {
        var files = RecentLoadedModels.Select(HomeRecentModelViewModel.FromRecentModel);
        var library = LibraryItems.Select(HomeRecentModelViewModel.FromLibraryItem);
        var cadProjects = RecentCadDesigns.Select(HomeRecentModelViewModel.FromCadProject);
        var slicingProjects = RecentSlicingProjects.Select(HomeRecentModelViewModel.FromSlicingProject);
        var opened = cadProjects
            .Concat(slicingProjects)
            .Concat(files)
            .Concat(library)
            .OrderByDescending(model => model.LastUsedUtc)
            .GroupBy(model => model.CadProject?.Path
                              ?? model.SlicingProject?.Path
                              ?? model.RecentModel?.Path
                              ?? model.LibraryItem?.FullPath
                              ?? model.AutomationId,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // The latest CAD design and the latest slicing project are put in front, so they survive
        // the cap of eight even when older than other items. For example, with ten newer model
        // files the result holds the design, the slicing project and the six newest files.
        var selected = new List<HomeRecentModelViewModel>();
        selected.AddRange(RecentCadDesigns.Take(1).Select(HomeRecentModelViewModel.FromCadProject));
        selected.AddRange(RecentSlicingProjects.Take(1).Select(HomeRecentModelViewModel.FromSlicingProject));
        // GroupBy keeps first-seen order, so the entries chosen above win over their duplicates in
        // opened. Take(8) applies before the final sort by LastUsedUtc, which can move the pinned
        // items to the end.
        var recent = selected.ToArray()
            .Concat(opened)
            .GroupBy(model => model.CadProject?.Path
                              ?? model.SlicingProject?.Path
                              ?? model.RecentModel?.Path
                              ?? model.LibraryItem?.FullPath
                              ?? model.AutomationId,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(8)
            .OrderByDescending(model => model.LastUsedUtc)
            .ToArray();

        // The collection is cleared and then refilled item by item, which raises a change
        // notification for each step.
        HomeRecentModels.Clear();
        foreach (var model in recent)
        {
            HomeRecentModels.Add(model);
        }

        OnPropertyChanged(nameof(HasHomeRecentModels));
        OnPropertyChanged(nameof(HasNoHomeRecentModels));
    }

    /// <summary>
    /// These counts are formatted on read. RefreshJobTextPresentation must be called after the
    /// queue or history changes.
    /// </summary>
    public string LocalQueueCountText => Texts.Format("Jobs.ActiveCount", QueueJobs.Count);
    public string LocalHistoryCountText => Texts.Format("Jobs.HistoryCount", HistoryJobs.Count);

    private void RefreshJobTextPresentation()
    {
        OnPropertyChanged(nameof(LocalQueueCountText));
        OnPropertyChanged(nameof(LocalHistoryCountText));
    }

    public void CommitSlicingPanelWidth(double width)
    {
        // The width is normalized before it is stored, so the persisted preference is always the
        // normalized value.
        SlicingPreparePanelWidthDip = DesktopLayoutPreferences.NormalizePanelWidth(width);
        PersistLayoutPreferences();
    }
}
