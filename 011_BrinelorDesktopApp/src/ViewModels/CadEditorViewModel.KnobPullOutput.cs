/*
 * Builds the output-panel block that explains why the open knob-pull edit has no output for an
 * item, and jumps to the field behind that problem. Both methods read the same edit, panel, item
 * id and failure fields, so the block's locatable flag and the locate action point at the same
 * field.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private TemplateOutputBlock? KnobPullOutputBlock(Guid itemId)
    {
        // There is no block when no edit is open, when there is no panel, or when the edit can
        // already output.
        if (_kplEdit is not { CanOutput: false } edit || _kplPanel is null) return null;
        CadPartSetTemplateInstance? storedInstance =
            _session.PartSets.FirstOrDefault(candidate =>
                candidate.Instance.InstanceId == edit.InstanceId)?.Instance;
        // The item must be among the saved instance's outputs or be the edit's own item; otherwise
        // this method gives no block.
        if ((storedInstance is null ||
             !storedInstance.Outputs.Any(output => output.ItemId == itemId)) &&
            _kplItemId != itemId) return null;
        string? label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _kplName;
        string causes;
        bool locatable = false;
        KeyValuePair<string, string>[] draftErrors = edit.DraftErrors.ToArray();
        // Causes are checked in priority order: nothing saved, then draft errors, then a failure
        // on an invalid edit, then building or not generated.
        if (edit.Committed is null || storedInstance is null)
            causes = CadTexts["KnobPull.Host.OutputNoSaved"];
        else if (draftErrors.Length > 0)
        {
            causes = TemplateDraftCauses(_kplPanel, draftErrors);
            locatable = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _kplFailure is { } failure)
        {
            causes = CadTexts.Format(
                "Template.Host.OutputBlock.FailureFull",
                CadTexts.Format(
                    "Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_kplPanel, failure.Field),
                    TemplateTrimSentence(failure.WhySource())));
            locatable = failure.Field is not null;
        }
        else
            causes = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(
            itemId, label, "KnobPull", edit.Committed?.ResultVersion, causes, causes,
            locatable);
    }

    private bool LocateKnobPullOutputProblem(Guid itemId)
    {
        // Returns true whenever the item is the edit's own, even when no field is found, so the
        // request counts as handled.
        if (_kplEdit is not { } edit || _kplPanel is null || itemId != _kplItemId)
            return false;
        string? field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _kplFailure?.Field : null);
        if (field is not null) KnobPullLocate(field);
        return true;
    }
}
