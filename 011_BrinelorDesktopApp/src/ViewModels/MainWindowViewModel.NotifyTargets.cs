namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// True for a template that runs through the online provider; false with no template selected.
    /// </summary>
    public bool IsSelectedDesignTemplateOnlineProvider => SelectedDesignTemplate?.IsOnlineTemplate == true;

    /// <summary>
    /// The selected template's contract version, or 0 with no template selected.
    /// </summary>
    public int SelectedDesignTemplateVersion => SelectedDesignTemplate?.Version ?? 0;

    /// <summary>
    /// Where the selected template comes from (local, online or user template), or an empty string
    /// with no template selected.
    /// </summary>
    public string SelectedDesignTemplateProvenance => SelectedDesignTemplate?.SourceText ?? string.Empty;

    /// <summary>
    /// The counterpart of IsPrintPreparationCardVisible: with objects on the plate and automatic
    /// checks switched off, the notice that the checks are disabled takes the card's place.
    /// </summary>
    public bool IsPrintPreparationChecksDisabledMessageVisible =>
        !AutomaticPrintPreparationChecksEnabled && WorkspaceSnapshot?.Objects is { Count: > 0 };
}
