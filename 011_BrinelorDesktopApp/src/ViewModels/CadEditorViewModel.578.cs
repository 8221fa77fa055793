using CommunityToolkit.Mvvm.Input;
using PriraFen.Modeling;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool CanConfirmCustomReference => _pendingReferencePlaneAction.Kind == CadReferencePlaneKind.Custom && CustomReferenceWidth > 0 && CustomReferenceDepth > 0 && CustomReferenceHeight > 0;
    /// <summary>
    /// Exact comparison skips the commit when the same value is assigned again; any different
    /// value, including NaN, triggers it.
    /// </summary>
    public double CustomReferenceWidth { get => _customReferenceWidth; set { if (_customReferenceWidth != value) { _customReferenceWidth = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }
    public double CustomReferenceDepth { get => _customReferenceDepth; set { if (_customReferenceDepth != value) { _customReferenceDepth = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }
    public double CustomReferenceHeight { get => _customReferenceHeight; set { if (_customReferenceHeight != value) { _customReferenceHeight = value; OnPropertyChanged(); CommitCustomReferenceDimensions(); } } }

    /// <summary>
    /// Export needs both a preview without error and no pending legacy primitive recovery entries;
    /// the recovery check enumerates only until the first entry.
    /// </summary>
    public bool CanExportMobileProject => !HasMobileProjectPreviewError && !_cadController.EnumerateLegacyPrimitiveRecovery().Any();
    public string DesignOutputRequestSummary => CadOutputControlState.CreateMetadata(2, 0, "示例任务", CadOutputDestinationKind.LocalPreview, CadStlMode.Combined, gapWidthMm: 120);
    public string CadOutputPreviewTitle { get; private set; } = string.Empty;
    public string CadOutputPreviewMessage { get; private set; } = string.Empty;
    public string CadOutputPreviewConfirmText { get; private set; } = string.Empty;
    public string CadOutputPreviewErrorText { get => _cadOutputPreviewErrorText; private set => SetProperty(ref _cadOutputPreviewErrorText, value); }

    public string CadOutputTaskName
    {
        get => _cadOutputTaskName;
        set
        {
            // Only a real change cancels the pending preview refresh and starts a new one, so
            // setting the same name again does not restart slicing.
            if (_cadOutputTaskName != value)
            {
                SetProperty(ref _cadOutputTaskName, value);
                OnPropertyChanged(nameof(CadOutputTaskNameError));
                OnPropertyChanged(nameof(CanConfirmNamedCadOutputPreview));
                CancelCadOutputPreviewRefresh();
                RefreshCadSliceOutputPreview();
            }
        }
    }
    public bool IsCadOutputProjectUnsaved => IsCadSliceOutput && CanSelectCadOutputDestination(CadOutputDestinationKind.NamedProject) is false;
    public bool IsMultiItemOutput => (IsCadSliceOutput && _cadController.IsMultiItemCadOutputConfigurationAvailable) || IsMultiItemStlExport;

    /// <summary>
    /// Reading this summary also sets CadOutputProblemItemId to the first diagnostic that names a
    /// target item, or null when none does, so HasCadOutputBlockedSummary and the migration text
    /// refresh it as a side effect.
    /// </summary>
    public string CadOutputBlockedSummary
    {
        get
        {
            // Multi-item output is validated from the generated candidates, and stays blocked with
            // the candidate preview hint until those are ready; single-item output is validated by
            // the controller.
            var outcome = IsMultiItemOutput ? (OutputCandidates.IsGeneratedReady ? OutputCandidates.ValidateOutput() : CadOutputOutcome.Blocked(Text.AiCandidatePreviewHint)) : _cadController.ValidateCadOutput();
            if (outcome.IsSuccess) return string.Empty;
            CadOutputProblemItemId = outcome.Diagnostics.FirstOrDefault(static i => i.TargetItem.HasValue)?.TargetItem?.Value;
            // At most two diagnostics are joined, with no separator; an outcome that fails with no
            // diagnostics shows the fallback text.
            return outcome.Diagnostics.Count == 0 ? Text.CadOutputBlockedFallback : string.Concat(outcome.Diagnostics.Take(2));
        }
    }

    public bool HasCadOutputBlockedSummary => string.IsNullOrWhiteSpace(CadOutputBlockedSummary) is false;
    /// <summary>
    /// An unsaved project takes priority over blocked items, so only one migration action is
    /// offered at a time.
    /// </summary>
    public string CadOutputMigrationActionText => IsCadOutputProjectUnsaved ? Text.CadOutputUseDesignFirst : HasCadOutputBlockedSummary ? Text.CadOutputFixItems : string.Empty;

    public string CadOutputPlatformText
    {
        get
        {
            // PoloPromo platforms show only their size limits, formatted as width, depth and
            // height in that order, and never the separate STL hint.
            if (CurrentCadMachinePlatform.IsPoloPromo)
            {
                return string.Format(
                    Text.PoloPromoOutputHint,
                    CurrentCadMachinePlatform.MaxWidthMm,
                    CurrentCadMachinePlatform.MaxDepthMm,
                    CurrentCadMachinePlatform.MaxHeightMm);
            }

            var stlHint = ShowSeparateStlDirectoryHint ? Text.SetAContainsSeparateStlFilesAndWillExportSeparately : string.Empty;
            // With no STL hint the platform text is empty, not just the slice label.
            return string.IsNullOrWhiteSpace(stlHint) ? string.Empty : string.Concat(Text.SliceOutput, "  ", stlHint);
        }
    }
    public IReadOnlyList<CadOutputItemChoice> CadOutputItemChoices => [];

    /// <summary>
    /// Resolves the controller's current duplicate display mode to a listed choice; if none
    /// matches, falls back to the Disabled choice, and returns null when neither is listed.
    /// </summary>
    public CadOutputColorMode? SelectedCadOutputColorMode
    {
        get
        {
            var physicalDisplayMode = _cadController.VisiblePhysicalComponentDuplicateDisplayMode;
            return CadOutputColorModes.FirstOrDefault(
                mode => mode.BackingValue == physicalDisplayMode.SelectionValue)
                ?? CadOutputColorModes.FirstOrDefault(
                    mode => mode.BackingValue == CadOutputPhysicalComponentDuplicateDisplayMode.Disabled.SelectionValue);
        }
        set
        {
            // While an alignment-mode chain is pending the assignment is ignored, but
            // OnPropertyChanged still fires so a bound selector snaps back to the value the getter
            // reports.
            if (_isAlignmentModeChainPending)
            {
                OnPropertyChanged();
                return;
            }
            if (value is null)
                return;

            if (value.BackingValue == CadOutputPhysicalComponentDuplicateDisplayMode.Disabled.SelectionValue)
            {
                // Disabled is refused while physical component duplicates exist; raising the
                // change notification makes the view drop the user's pick and show the current
                // mode again.
                if (PhysicalComponentDuplicates.HasDuplicates)
                {
                    OnPropertyChanged();
                    return;
                }
                SetCurrentPhysicalOutputDisplayMode(CadOutputPhysicalComponentDuplicateDisplayMode.Disabled);
                OnPropertyChanged();
                return;
            }

            // A backing value that fails to parse falls back to Thumbnail instead of leaving the
            // mode unchanged.
            var mode = CadOutputPhysicalComponentDuplicateDisplayMode.TryParse(
                value.BackingValue,
                out var parsedMode)
                ? parsedMode
                : CadOutputPhysicalComponentDuplicateDisplayMode.Thumbnail;
            SetCurrentPhysicalOutputDisplayMode(mode);
            OnPropertyChanged();
        }
    }
    public bool HasCadOutputColorSummary => string.IsNullOrWhiteSpace(CadOutputColorSummary) is false;
}

public partial class CadEditorViewModel
{
    /// <summary>
    /// Any dimension edit while a non-custom plane is selected reapplies that plane. In custom mode
    /// an invalid size resets the pending action to a bare custom action for the same item; a
    /// width, depth or height of zero or less makes the size invalid.
    /// </summary>
    private void CommitCustomReferenceDimensions()
    {
        if (SelectedReferencePlaneKind != CadReferencePlaneKind.Custom)
            ApplySelectedReferencePlane();
        else if (CanConfirmCustomReference is false)
            _pendingReferencePlaneAction = new PendingReferencePlaneAction(_pendingReferencePlaneAction.ItemId, CadReferencePlaneKind.Custom);
        OnPropertyChanged(nameof(CanConfirmCustomReference));
    }
}

public sealed partial class CadOutputItemChoice
{
    public string Label
    {
        get => field;
        init => field = value;
    }
    public bool CanSelect
    {
        get => field;
        init => field = value;
    }
    public string AutomationId
    {
        get => field;
        init => field = value;
    }
    public string Detail
    {
        get => field;
        init => field = value;
    }
    public bool HasDetail => string.IsNullOrWhiteSpace(Detail) is false;
    public string DetailAutomationId
    {
        get => field;
        init => field = value;
    }
}
