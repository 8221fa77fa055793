// Left out of the build (listed in /work/notes/011_remove.txt): lines of MainWindowViewModel.CutArrayPaintFields.cs written against
// an object editor mode and a mesh hole-fill repair panel (ObjectEditorMode, MeshRepairPanelState, hole-fill choice
// state) that no part has and no view shows. Kept unchanged; the rest of each method stays in .CutArrayPaintFields.cs.
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /* OnIsWorkspaceArrayEditorOpenChanged, first line of the `if (value)` block:
            SelectedObjectEditorMode = ObjectEditorMode.Transform;
    */

    /// <summary>
    /// Each repair option change goes through the hole fill choice toggle, which keeps the panel
    /// consistent with all three repair settings.
    /// </summary>
    partial void OnRepairFillPlanarHolesChanged(bool value) => ToggleMeshHoleFillChoiceState();

    /* OnMeshRepairAnalysisTextChanged, before OnPropertyChanged(nameof(MeshGuidanceAutomationText)):
        MeshRepairAnalysisBrief = MeshRepairPanelState.ResolveBrief(value);
        PublishMeshHoleRepairPanelState();
    */
}

// Also kept here (CadTemplateInsertMode members no part has; 023's modes are NewItem, NewPart, AddToCurrent,
// ReplaceCurrent, ReplaceItem, SelectedParts):
/* MainWindowViewModel.CadDesignStart.cs StartTemplateCadDesignAsync, creatingNewDesign pattern:
            CadTemplateInsertMode.AddToEmpty or CadTemplateInsertMode.ReplaceCurrent;
   MainWindowViewModel.OnlineTemplateWizard.cs CompleteOnlineTemplateWizardAsync, before StartTemplateCadDesignAsync:
        CadEditor.SelectTemplateInsertMode(CadTemplateInsertMode.ConfiguredOnly);
*/

// MainWindowViewModel.WorkspaceCutChangeHandlers.cs OnSelectedCutConnectorTypeChoiceChanged, first form (cut connector model of another
// version: Male style, Dovetail type, CircleTrapezoid shape; 002 has Plug/Dowel/Snap, Prism/Frustum,
// Triangle/Square/Hexagon/Circle and accepts Dowel only as Prism, Snap only as Prism + Circle):
/*
        // Switching to a non-snap connector type forces the Male style. Dovetail connectors also
        // get the CircleTrapezoid shape. This is skipped while the editor loads an existing
        // connector, so its stored style and shape survive.
        if (!_updatingCutConnectorEditor && value.Value != WorkspaceCutConnectorType.Snap)
        {
            SelectedCutConnectorStyleChoice = CutConnectorStyleChoices.First(choice => choice.Value == WorkspaceCutConnectorStyle.Male);
            if (value.Value == WorkspaceCutConnectorType.Dovetail)
            {
                SelectedCutConnectorShapeChoice = CutConnectorShapeChoices.First(choice => choice.Value == WorkspaceCutConnectorShape.CircleTrapezoid);
            }
        }
*/
