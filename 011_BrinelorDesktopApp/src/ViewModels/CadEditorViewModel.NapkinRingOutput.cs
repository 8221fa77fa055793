/*
 * Decides whether a napkin-ring member may be output while its template edit cannot output, and if
 * not, builds a block whose warning explains why. A companion method points the user at the first
 * field at fault. Both read the shared edit, panel, item-id map and failure state, and do nothing
 * unless an edit and a panel are open.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Blocks output of the napkin-ring members while an edit that cannot output is open
    /// (PatternCoasterOutputBlock form); items of the stored instance or of the edit's role map.
    /// </summary>
    private TemplateOutputBlock? NapkinRingOutputBlock(Guid itemId)
    {
        var edit = _nkrEdit;
        if (edit is null || edit.CanOutput || _nkrPanel is null) return null;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An item counts as a member if the stored instance lists it as an output or if the edit's
        // role map holds it. Any other item is not blocked.
        if ((instance is null || !instance.Outputs.Any(o => o.ItemId == itemId)) && !_nkrItemIds.ContainsValue(itemId))
            return null;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _nkrName;
        string warning; bool indict = false;
        var draft = edit.DraftErrors.ToArray();
        // The first matching case sets the warning: no saved result, then draft errors, then a
        // recorded failure in the Invalid state, then a building or not-generated message.
        if (edit.Committed is null || instance is null) warning = NkrT("Design.NapkinRing.Host.OutputNoSaved");
        else if (draft.Length > 0)
        {
            warning = TemplateDraftCauses(_nkrPanel, draft);
            // A field is indicted only when the first draft error carries a key.
            indict = draft[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _nkrFailure is (var field, var reason, _))
        {
            warning = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format(
                "Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_nkrPanel, field), TemplateTrimSentence(reason())));
            indict = field is not null;
        }
        else warning = CadTexts[edit.State == TemplateEditState.Building
            ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, name, "NapkinRing", edit.Committed?.ResultVersion, warning, warning, indict);
    }

    private bool LocateNapkinRingOutputProblem(Guid itemId)
    {
        var edit = _nkrEdit;
        if (edit is null || _nkrPanel is null || !_nkrItemIds.ContainsValue(itemId)) return false;
        // The first draft-error key wins, and the recorded failure key is used only in the Invalid
        // state. True is returned for any member item, even when no field is found to locate.
        var id = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _nkrFailure?.Key : null);
        if (id != null) NapkinRingLocate(id);
        return true;
    }
}
