// ViewportVisibilityProgramme, written from its one caller (ViewModel_Changed on FocusedFieldId) and the
// callers that set FocusedFieldId: LocateError and the viewport's field picks (CadEditorViewModel, set
// null then the id so a repeated pick notifies again).
namespace Brinelor.Desktop.App.Views.Components;

public partial class TemplateSettingsPanel
{
    static class ViewportVisibilityProgramme
    {
        /// <summary>
        /// A located field brings the body back to its main range (the top, where the selected
        /// tab's groups start, with the field's group expanded); the cleared half of the
        /// null-then-id pair moves nothing.
        /// </summary>
        public static bool ShouldReturnToMainRange(string? focusedFieldId) => focusedFieldId is not null;
    }
}
