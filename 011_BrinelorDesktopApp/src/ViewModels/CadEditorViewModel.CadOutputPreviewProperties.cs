using CommunityToolkit.Mvvm.Input;
using PriraFen.Modeling;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool CanConfirmCustomReference => IsCustomReferenceDialogOpen && CustomReferenceWidth > 0 && CustomReferenceDepth > 0 && CustomReferenceHeight > 0;
    /// <summary>
    /// Exact comparison skips the commit when the same value is assigned again; any different
    /// value, including NaN, triggers it.
    /// </summary>
    public double CustomReferenceWidth { get => _customReferenceWidth; set { if (_customReferenceWidth != value) { _customReferenceWidth = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }
    public double CustomReferenceDepth { get => _customReferenceDepth; set { if (_customReferenceDepth != value) { _customReferenceDepth = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }
    public double CustomReferenceHeight { get => _customReferenceHeight; set { if (_customReferenceHeight != value) { _customReferenceHeight = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }

    public bool CanExportMobileProject => !_session.IsReadOnly && CanUseDocumentOutput;
    public string DesignOutputRequestSummary => _designOutputRequestSummary;
    public string CadOutputPreviewTitle => _cadOutputPreviewTitleMessage.Format(CadTexts);
    public string CadOutputPreviewMessage => _cadOutputPreviewMessage.Format(CadTexts);
    public string CadOutputPreviewConfirmText => _cadOutputPreviewConfirmMessage.Format(CadTexts);
    public string CadOutputPreviewErrorText => _cadOutputPreviewErrorMessage.Format(CadTexts);

    public string CadOutputTaskName
    {
        get => _cadOutputTaskName;
        set
        {
            // Only a real change updates the name error and the confirm state.
            if (_cadOutputTaskName != value)
            {
                SetProperty(ref _cadOutputTaskName, value);
                OnPropertyChanged(nameof(CadOutputTaskNameError));
                OnPropertyChanged(nameof(CanConfirmNamedCadOutputPreview));
            }
        }
    }
    public bool IsCadOutputProjectUnsaved => IsCadSliceOutput && _session.ProjectPath is null;
    // The confirmation takes the multi-item branch whenever item ids are prepared (CadOutput.cs).
    public bool IsMultiItemOutput => _cadOutputItemIds is not null;

    /// <summary>The blocked summary set by the output checks (SetCadOutputBlockedSummary), in the current language.</summary>
    public string CadOutputBlockedSummary => _cadOutputBlockedSummaryMessage.Format(CadTexts);

    public bool HasCadOutputBlockedSummary => string.IsNullOrWhiteSpace(CadOutputBlockedSummary) is false;

    public string CadOutputPlatformText => $"{PreviewPrinterDisplayName} · {_previewBuildVolume.Width:0.###} × {_previewBuildVolume.Depth:0.###} × {_previewBuildVolume.Height:0.###} mm";
    public IReadOnlyList<CadOutputItemChoice> CadOutputItemChoices => _cadOutputChoices;

    /// <summary>
    /// The listed mode whose key is the selected key, falling back to "single"; the choice is held
    /// by key because CadOutputColorModes builds new objects on every read (CadEditorViewModel.LooseHolesSliceSlots.cs).
    /// </summary>
    public CadOutputColorMode? SelectedCadOutputColorMode
    {
        get => CadOutputColorModes.FirstOrDefault(mode => mode.Key == _selectedCadOutputColorKey)
            ?? CadOutputColorModes.FirstOrDefault(mode => mode.Key == "single");
        set
        {
            if (value is null || value.Key == _selectedCadOutputColorKey)
                return;
            _selectedCadOutputColorKey = value.Key;
            NotifyCadOutputColorChoice();
        }
    }
    public bool HasCadOutputColorSummary => string.IsNullOrWhiteSpace(CadOutputColorSummary) is false;
}

public partial class CadEditorViewModel
{
    /// <summary>
    /// A width, depth or height of zero or less makes the custom size invalid, so every dimension
    /// edit re-evaluates whether the custom reference can be confirmed.
    /// </summary>
    private void CommitCustomReferenceDimensions()
    {
        // The sizes are applied by ConfirmCustomReference (CadEditorViewModel.ReferenceWorkspace.cs); an edit only re-evaluates it.
        OnPropertyChanged(nameof(CanConfirmCustomReference));
    }
}
