/*
 * Holds observable state for mesh diagnosis and repair, printer parameter notices, profile model
 * selection, close preparation, slicing progress and timelapse download and deletion.
 * CommunityToolkit turns each field marked ObservableProperty into a generated public property
 * that raises change notifications. Most text fields start from localized strings resolved when
 * the view model is constructed; the initializers only set these starting values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _hasMeshDiagnosisError;

    /// <summary>
    /// Starts as the localized diagnosis error text, formatted with 0 as its argument.
    /// </summary>
    [ObservableProperty]
    private string _meshDiagnosisErrorText = ControlLanguageSubscription.ResolveTexts().Format("Mesh.Diagnosis.Error", 0);

    [ObservableProperty]
    private string _meshGuidanceStage = ControlLanguageSubscription.ResolveTexts()["Mesh.Guidance.Stage.Waiting"];

    [ObservableProperty]
    private bool _isMeshRepairConfirmationOpen;

    [ObservableProperty]
    private string _meshRepairErrorText = ControlLanguageSubscription.ResolveTexts()["Mesh.Repair.Error"];

    [ObservableProperty]
    private string _meshRepairStage = ControlLanguageSubscription.ResolveTexts()["Mesh.Repair.Stage.Ready"];

    [ObservableProperty]
    private string _printerParameterStatusText = ControlLanguageSubscription.ResolveTexts()["Device.Parameters.Hint"];

    /// <summary>
    /// Starts as Info, paired with the hint text above as the initial parameter notice.
    /// </summary>
    [ObservableProperty]
    private PpNoticeKind _printerParameterStatusKind = PpNoticeKind.Info;

    /// <summary>
    /// Setting this also raises a change notification for IsProfileModelDetailMode, so bindings
    /// that depend on it are refreshed too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProfileModelDetailMode))]
    private DesktopGalleryCardViewModel? _selectedProfileModel;

    [ObservableProperty]
    private string _debugQuickPrintAuditResult = string.Empty;

    [ObservableProperty]
    private string _closePreparationStage = string.Empty;

    [ObservableProperty]
    private bool _isSlicingOperationCancelling;

    [ObservableProperty]
    private string _slicingOperationTitle = SlicingOperationPresentation.Title(false).Format(ControlLanguageSubscription.ResolveTexts());

    [ObservableProperty]
    private string _slicingOperationItemName = string.Empty;

    [ObservableProperty]
    private string _slicingOperationSummaryText = SlicingOperationPresentation.Summary(false).Format(ControlLanguageSubscription.ResolveTexts());

    /// <summary>
    /// Starts at the Preparing stage, formatted through the same presentation helper as the title
    /// and summary.
    /// </summary>
    [ObservableProperty]
    private string _slicingOperationStageText = SlicingOperationPresentation.Stage(SliceStage.Preparing).Format(ControlLanguageSubscription.ResolveTexts());

    /// <summary>
    /// Starts from TimeSpan.Zero, so the elapsed text begins at no elapsed time.
    /// </summary>
    [ObservableProperty]
    private string _slicingOperationElapsedText = SlicingOperationPresentation.Elapsed(TimeSpan.Zero).Format(ControlLanguageSubscription.ResolveTexts());

    /// <summary>
    /// Uses the double default of 0 until assigned.
    /// </summary>
    [ObservableProperty]
    private double _timelapseDownloadPercent;

    [ObservableProperty]
    private string _timelapseDownloadText = string.Empty;

    [ObservableProperty]
    private string _timelapseStatusText = ControlLanguageSubscription.ResolveTexts()["Device.Timelapse.Hint"];

    [ObservableProperty]
    private bool _isTimelapseDeleteConfirmationOpen;

    [ObservableProperty]
    private string _timelapseDeleteConfirmationText = string.Empty;
}
