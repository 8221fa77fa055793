using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Model;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.Core.Cad;
using TorviNia.Core.Cad.Operations;
using TorviNia.Core.Cad.Serialization;
using TorviNia.Geometry;
using TorviNia.Importing;
using TorviNia.HostContracts;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each command method here is a thin entry point; CommunityToolkit.Mvvm generates a public
    /// command property named after the method without its Async suffix, for example
    /// ToggleDesignItemVisibilityCommand, which the view binds to.
    /// </summary>
    [RelayCommand]
    private void ToggleDesignItemVisibility() => ToggleSelectedDesignItemVisibility();

    [RelayCommand]
    private void ToggleDesignItemLock() => ToggleSelectedDesignItemLock();

    [RelayCommand]
    private void SetDesignItemPurpose(string? purpose) => SetSelectedDesignItemPurpose(purpose);

    [RelayCommand]
    private async Task TransferActiveGroupToItemAsync() => await TransferActiveGroupToItemCoreAsync();

    [RelayCommand]
    private void RenameDesignItem() => RenameSelectedDesignItem();

    [RelayCommand]
    private async Task ResizeDesignItemAsync() => await ResizeSelectedDesignItemAsync();

    /// <summary>
    /// A missing or unrecognized axis token falls back to the Y axis, so a bare mirror command
    /// still does something rather than failing.
    /// </summary>
    [RelayCommand]
    private async Task MirrorDesignItemAsync(string? axisToken) => await MirrorSelectedDesignItemAsync(
        AxisValueConverter.ParseAxisToken(axisToken, AxisValueConverter.Y));

    [RelayCommand]
    private async Task PlaceDesignItemsAsync(string? animationToken) => await PlaceCompletedDesignItemsAsync(animationToken);

    [RelayCommand]
    private void RequestSimpleConversion() => RequestIntoSimpleMode();

    [RelayCommand]
    private void CancelModeDowngrade() => CancelIntoSimpleMode();

    [RelayCommand]
    private void ContinueSimpleReadOnly() => ContinueIntoSimpleReadOnly();

    /// <summary>
    /// The generated async command passes its own cancellation token, so cancelling the command
    /// stops the conversion.
    /// </summary>
    [RelayCommand]
    private async Task ConvertToSimpleMeshesAsync(CancellationToken cancellationToken) => await ConvertToSimpleMeshesCoreAsync(cancellationToken);

    [RelayCommand]
    private void EditCadOutputProblemItem() => EditCadOutputItemAfterValidation(CadOutputSelectedProblemItem);

    [RelayCommand]
    private async Task EditTemplateInstanceAsync() => await EditTemplateInstanceIntoSimpleModeAsync();

    [RelayCommand]
    private void DiscardNameplateDraft() => DiscardNameplateDraftIntoSimpleMode();

    [RelayCommand]
    private async Task AutoDropCadFloatingObjectsAsync(CancellationToken cancellationToken) => await AutoDropCadFloatingObjectsCoreAsync(cancellationToken);

    [RelayCommand]
    private async Task RefreshCadOutputPreviewAsync(CancellationToken cancellationToken) => await RefreshCadOutputPreviewCoreAsync(cancellationToken);

    /// <summary>
    /// This command shares its behaviour with ContinueSimpleReadOnly, so changing that path changes
    /// this one too.
    /// </summary>
    [RelayCommand]
    private void SelectSimpleLooseHoles() => ContinueSimpleReadOnly();

    [RelayCommand]
    private void OpenParameterOperation(CadFeatureParameterItem? item) => OpenParameterOperationPanel(item);

    /// <summary>
    /// IncludeCancelCommand also generates a companion cancel command that signals the token passed
    /// to this method, letting the panel offer a cancel button while the operation runs.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ApplyParameterOperationAsync(CancellationToken cancellationToken) => await ApplyParameterOperationPanelAsync(cancellationToken);

    [RelayCommand]
    private void CloseParameterOperation() => CloseParameterOperationPanel();

    [RelayCommand]
    private async Task AddLibraryPatternAsync(string? triggerId) => await AddLibraryPatternCoreAsync(triggerId);

    [RelayCommand]
    private void OpenRecordEditor() => OpenRecordEditorPanel();

    [RelayCommand]
    private async Task ApplyRecordEditAsync() => await ApplyRecordEditCoreAsync();

    [RelayCommand]
    private void CloseRecordEditor() => CloseRecordEditorPanel();

    /// <summary>
    /// The command is enabled only while CanEditCustomReference returns true; when that state
    /// changes, the generated command needs a NotifyCanExecuteChanged call or the button stays
    /// stale.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditCustomReference))]
    private void EditCustomReference() => EditSelectedCustomReference();

    /// <summary>
    /// Syncing alters the formal document, so it shares its enablement rule with the other
    /// document-changing commands.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifyFormalDocument))]
    private void SyncReferenceToSlicingTarget() => SyncCustomReferenceToSlicingTarget();

    [RelayCommand]
    private void UseLegacyPositiveCoordinates() => RequestLegacyPositiveCoordinateMigration();

    [RelayCommand]
    private void UseCenteredCoordinates() => RequestCenteredCoordinateMigration();

    [RelayCommand]
    private void OpenCoordinateMigration() => OpenCoordinateMigrationPanel();

    [RelayCommand]
    private async Task RestoreArchivedInputAsync(CancellationToken cancellationToken) => await RestoreArchivedInputCoreAsync(cancellationToken);

    [RelayCommand]
    private async Task ConfirmCadOutputMigrationAsync() => await ConfirmCadOutputMigrationCoreAsync();

    [RelayCommand]
    private void CloseInsertProgress() => CloseInsertProgressPanel();

    [RelayCommand]
    private async Task NewSystemTextAsync() => await PlaceSystemTextAsync();

    [RelayCommand]
    private async Task EditSystemTextAsync() => await EditSelectedSystemTextAsync();

    /// <summary>
    /// Any accent other than White, not only Black, toggles to White.
    /// </summary>
    [RelayCommand]
    private void ToggleTemplateAccent() => SelectedTemplateAccent = SelectedTemplateAccent == CadTemplateAccentColor.White
        ? CadTemplateAccentColor.Black
        : CadTemplateAccentColor.White;

    /// <summary>
    /// Edges are not required here, so a selection that holds only faces or bodies still loads.
    /// </summary>
    [RelayCommand]
    private async Task LoadTopologySelectionsAsync(CancellationToken cancellationToken) => await LoadTopologySelectionsAsync(requireEdges: false, cancellationToken);

    [RelayCommand]
    private void UseTopologyRules() => UseTopologyRulesCore();

    /// <summary>
    /// A null node can reach this method from the binding, and the CanExecute check decides whether
    /// the toggle is offered at all.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleTreeVisibility))]
    private void ToggleTreeVisibility(CadObjectTreeItem? node) => ToggleTreeVisibilityCore(node);

    [RelayCommand]
    private void ToggleDesignItemExpanded(Guid definitionId) => ToggleDesignItemExpandedCore(definitionId);

    [RelayCommand]
    private void ToggleFeatureTreeInputs(CadFeatureTreeEntry? entry) => ToggleFeatureTreeInputsCore(entry);

    [RelayCommand]
    private void OpenBooleanPanel() => OpenBooleanPanelCore();

    [RelayCommand]
    private void CloseBooleanPanel() => CloseBooleanPanelCore();

    [RelayCommand]
    private void SkipDesignStart() => SkipDesignStartCore();

    [RelayCommand]
    private async Task PlaceDesignContextAsync(string? triggerId) => await PlaceDesignContextCoreAsync(triggerId);

    /// <summary>
    /// An unknown or null kind is ignored without error. Enum.TryParse is case-sensitive here and
    /// also accepts numeric text, so "1" maps to the enum member with that value.
    /// </summary>
    [RelayCommand]
    private void OpenDesignLibrary(string? kindText)
    {
        if (Enum.TryParse<DesignItemLibraryDialogKind>(kindText, out var kind))
        {
            OpenDesignLibraryForCurrentAssemblyStep(kind);
        }
    }

    /// <summary>
    /// Step kind text follows the same parsing rule as the library kind; text that does not parse
    /// starts no step.
    /// </summary>
    [RelayCommand]
    private void BeginDesignAssemblyStep(string? stepKindText)
    {
        if (Enum.TryParse<DesignAssemblyStepKind>(stepKindText, out var kind))
        {
            BeginDesignAssemblyStepCore(kind);
        }
    }

    [RelayCommand]
    private void ToggleViewportDimensions() => IsViewportDimensionToolVisible = !IsViewportDimensionToolVisible;

    [RelayCommand]
    private void FocusSelection() => FocusSelectionCore();

    [RelayCommand]
    private void ViewSelectedFront() => ViewSelectedFrontCore();

    [RelayCommand]
    private void ViewSelectedBack() => ViewSelectedBackCore();

}
