using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The source generator writes the bodies of these partial properties; each setter raises a
    /// change notice only when the value differs.
    /// </summary>
    [ObservableProperty]
    public partial bool IsDebugPresentationActive { get; set; }

    [ObservableProperty]
    public partial string DebugPresentationName { get; set; }

    [ObservableProperty]
    public partial bool IsTemplateStylePickerOpen { get; set; }

    /// <summary>
    /// TemplateStylePickerTitle is computed from the family, so setting the family also refreshes
    /// the title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemplateStylePickerTitle))]
    public partial DesignTemplateDefinition? TemplateStyleFamily { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<DesignTemplateDefinition> TemplateStyleOptions { get; set; }

    /// <summary>
    /// The notice for HasTemplateStyleUsageFilter fires only when a new list is assigned. Changing
    /// the contents of the existing list raises nothing, so replace the list rather than change it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTemplateStyleUsageFilter))]
    public partial IReadOnlyList<PpTabItem> TemplateStyleUsageOptions { get; set; }

    [ObservableProperty]
    public partial PpTabItem? SelectedTemplateStyleUsage { get; set; }

    /// <summary>
    /// Changing the search text also raises change notices for the three properties it feeds. A new
    /// property computed from the search must be added here too, or the screen keeps showing its
    /// old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickTemplateSearchActive))]
    [NotifyPropertyChangedFor(nameof(IsQuickTemplateBrowsing))]
    [NotifyPropertyChangedFor(nameof(HasNoQuickTemplateSearchResults))]
    public partial string QuickTemplateSearch { get; set; }
    [ObservableProperty]
    public partial bool IsDesignEditorOpen { get; set; }

    [ObservableProperty]
    public partial bool IsModelingTaskActive { get; set; }

    [ObservableProperty]
    public partial bool HasResumableModelingTask { get; set; }

    /// <summary>
    /// IsModelingTaskNoticeVisible depends on this flag and is refreshed with it. Any other input
    /// to that property needs its own notice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModelingTaskNoticeVisible))]
    public partial bool IsModelingTaskNoticeDismissed { get; set; }

    /// <summary>
    /// Both source flags are re-announced together, so the two choices stay consistent on screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalTemplateSourceSelected))]
    [NotifyPropertyChangedFor(nameof(IsOnlineTemplateSourceSelected))]
    public partial PpTabItem SelectedDesignTemplateSourceOption { get; set; }

    [ObservableProperty]
    public partial bool HasDesignCatalogNotice { get; set; }

    [ObservableProperty]
    public partial bool IsFailureDiagnosisOpen { get; set; }

    [ObservableProperty]
    public partial bool IsFailureDiagnosisSuggestionVisible { get; set; }

    /// <summary>
    /// FailureDiagnosisSymptomTitle is computed from this title and is refreshed with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailureDiagnosisSymptomTitle))]
    public partial string FailureDiagnosisTitle { get; set; }

    [ObservableProperty]
    public partial string FailureDiagnosisSubtitle { get; set; }

    [ObservableProperty]
    public partial string FailureDiagnosisCauses { get; set; }

    [ObservableProperty]
    public partial string FailureDiagnosisSuggestion { get; set; }

    [ObservableProperty]
    public partial string FailureDiagnosisSearchTerm { get; set; }

    [ObservableProperty]
    public partial PrinterFilamentActionOption SelectedPrinterFilamentAction { get; set; }

    [ObservableProperty]
    public partial PrinterFilamentMaterialOption SelectedPrinterFilamentMaterial { get; set; }

    [ObservableProperty]
    public partial bool IsPrinterFilamentOperationBusy { get; set; }

    [ObservableProperty]
    public partial bool IsPrinterFilamentConfirmationPending { get; set; }

    [ObservableProperty]
    public partial string PrinterFilamentStatusText { get; set; }

    [ObservableProperty]
    public partial bool IsPrinterFirmwareOperationBusy { get; set; }

    [ObservableProperty]
    public partial string PrinterFirmwareCatalogStatusText { get; set; }
}
