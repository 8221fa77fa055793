using System.Diagnostics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>The view asks the user where to save the slicing project (true when it was saved).</summary>
    public event Func<Task<bool>>? SlicingProjectSaveRequested;

    /// <summary>The view asks the user whether the unsaved slicing project may be replaced.</summary>
    public event Func<Task<bool>>? SlicingReplacementRequested;

    private Task<bool> RequestSlicingProjectSaveAsync() =>
        SlicingProjectSaveRequested?.Invoke() ?? Task.FromResult(false);

    /// <summary>The slicing project on disk now matches the workspace.</summary>
    private void MarkWorkspaceProjectSaved()
    {
        _hasUnsavedSlicingProjectSettings = false;
        OnPropertyChanged(nameof(HasUnsavedSlicingProject));
        NotifyHomeSlicingProjectPresentation();
    }

    /// <summary>
    /// With auto-save on, unsaved changes of a workspace that already has a project file are
    /// written back to that file before the workspace is replaced or the program closes. A
    /// workspace never saved, or auto-save off, is left as it is.
    /// </summary>
    private async Task EnsureWorkspaceAutoSavedBeforeReplacementAsync(CancellationToken cancellationToken)
    {
        if (!AutoSaveSlicingProjects
            || !HasUnsavedSlicingProject
            || !_workspaceService.HasObjects
            || string.IsNullOrWhiteSpace(_automaticWorkspaceProjectPath))
        {
            return;
        }

        var properties = new Dictionary<string, string>(CreateProjectSlicingState(), StringComparer.Ordinal)
        {
            ["cad.taskName"] = _cadWorkspaceTaskName
        };
        await _workspaceService.SaveProjectAsync(_automaticWorkspaceProjectPath, properties, cancellationToken);
        MarkWorkspaceProjectSaved();
    }

    /// <summary>The close-time auto-save; false when the project could not be written.</summary>
    public async Task<bool> TryAutoSaveSlicingProjectAsync()
    {
        try
        {
            await EnsureWorkspaceAutoSavedBeforeReplacementAsync(CancellationToken.None);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            Trace.TraceWarning("Slicing project auto-save failed: {0}", exception);
            return false;
        }
    }

    /// <summary>
    /// Starts closing: the workspace stops taking new work and running quick-print checks are
    /// cancelled. False when a close preparation is already running.
    /// </summary>
    public bool BeginClosePreparation()
    {
        if (IsClosePreparationRunning)
        {
            return false;
        }

        IsClosePreparationRunning = true;
        CancelQuickPrintChecks();
        return true;
    }

    /// <summary>Closing was cancelled or failed: the workspace is usable again.</summary>
    public void EndClosePreparation()
    {
        IsClosePreparationRunning = false;
        ClosePreparationStage = string.Empty;
    }

    /// <summary>Closing has reached the settings flush.</summary>
    public void ReportCloseSettingsStage() =>
        ClosePreparationStage = Texts["Shell.Close.Stage.Settings"];
}
