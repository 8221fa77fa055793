using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    #region Properties


    /// <summary>
    /// [ObservableProperty] on a partial property makes the toolkit's source generator emit the
    /// backing field and a setter that raises PropertyChanging and PropertyChanged only when the
    /// value actually differs.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDeviceQueueTabSelected { get; set; }


    [ObservableProperty]
    public partial bool IsDeviceQueueCurrentDeviceOnly { get; set; }

    [ObservableProperty]
    public partial bool HasShownSlicingFirstUseDemo { get; set; }



    [ObservableProperty]
    public partial string DesktopLoginEmail { get; set; }


    [ObservableProperty]
    public partial string DesktopLoginPassword { get; set; }
    [ObservableProperty]
    public partial string DesktopLoginMessage { get; set; }
    [ObservableProperty]
    public partial bool IsDesktopAccountBusy { get; set; }

    [ObservableProperty]
    public partial bool IsModeSelectionVisible { get; set; }

    [ObservableProperty]
    public partial bool IsLoginDialogOpen { get; set; }
    [ObservableProperty]
    public partial string ManualPrinterIpAddress { get; set; }
    [ObservableProperty]
    public partial LocalPrintJobRecord SelectedQueueJob { get; set; }

    [ObservableProperty]
    public partial LocalPrintJobRecord SelectedHistoryJob { get; set; }
    /// <summary>
    /// The mode, scope and prepare/preview flags are separate booleans; nothing here makes any pair
    /// mutually exclusive.
    /// </summary>
    [ObservableProperty]
    public partial bool IsProfessionalMode { get; set; }

    [ObservableProperty]
    public partial bool IsSimpleMode { get; set; }

    [ObservableProperty]
    public partial bool IsGlobalSettingsScope { get; set; }

    [ObservableProperty]
    public partial bool IsObjectSettingsScope { get; set; }

    [ObservableProperty]
    public partial bool IsModifierSettingsScope { get; set; }

    [ObservableProperty]
    public partial bool IsPrepareMode { get; set; }

    [ObservableProperty]
    public partial bool IsPreviewMode { get; set; }


    /// <summary>
    /// ModelPath, ModelName and WorkspaceProjectPath all notify SliceWorkspaceTitle and
    /// LocalizedModelName, so any one of them changing refreshes both derived names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    public partial string ModelPath { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    public partial string ModelName { get; set; }

    /// <summary>
    /// Nullable, unlike ModelPath and ModelName, so a workspace can exist with no project path.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    public partial string? WorkspaceProjectPath { get; set; }


    /// <summary>
    /// Each change re-raises PropertyChanged for the title, model name, and every WorkspaceDisplay*
    /// and violation/overlap message, so these derived strings are re-read from the new snapshot on
    /// every assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SliceWorkspaceTitle))]
    [NotifyPropertyChangedFor(nameof(LocalizedModelName))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplaySummary))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplaySelection))]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayBuildVolume))]
    [NotifyPropertyChangedFor(nameof(WorkspaceBuildVolumeViolationMessage))]
    [NotifyPropertyChangedFor(nameof(WorkspaceObjectOverlapMessage))]
    public partial ModelWorkspaceSnapshot WorkspaceSnapshot { get; set; }


    [ObservableProperty]
    public partial ModelWorkspaceObject SelectedWorkspaceObject { get; set; }


    [ObservableProperty]
    public partial WorkspacePlateSummary SelectedWorkspacePlate { get; set; }


    [ObservableProperty]
    public partial WorkspaceModifierSnapshot SelectedWorkspaceModifier { get; set; }


    /// <summary>
    /// Start and end of the height range in millimetres; they are stored independently, so nothing
    /// here keeps the start at or below the end.
    /// </summary>
    [ObservableProperty]
    public partial double HeightRangeStartMm { get; set; }

    [ObservableProperty]
    public partial double HeightRangeEndMm { get; set; }
    #endregion
}
