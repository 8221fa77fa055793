using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Serials of the step holds taken by the picture-frame and plant-clip final steps (as _hpdHoldSerial).
    private long _pfrHoldSerial, _pclHoldSerial;

    // A prior commit is needed only for an applied edit with no draft errors whose prior values
    // differ from the commit and whose model is valid or not cached (NeedsFlowerFrogPriorCommit form).
    private bool NeedsPlantClipPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count > 0
            || edit.Committed is not { } committed) return false;
        if (PlantClipSameInput(prior, committed)) return false;
        var model = PlantClipEvaluator.TryCached(prior, PlantClipCurrentDevice());
        return model is null || model.IsValid;
    }

    // A raw (not yet valid) input shows the last valid result: the diagnostic view is dropped and
    // the view falls back to the preview instance, the latest result, then the committed one.
    private void ShowPlantClipLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit != _pclEdit) return;
        if (_pclDiagnostic is not null)
        {
            _pclDiagnostic = null;
            if ((PlantClipObservedInstance(_session.PreviewDocument) ?? _pclResult ?? edit.Committed) is { } shown)
                NormalizePlantClipView(shown);
        }
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    // Panel draft events (the HeadphoneStandDraftChanged / FlowerFrogDraftChanged form): a draft on an
    // applied edit with a step pending is deferred to the final step; other raw text cancels the
    // delayed build and shows the last valid result; a cleared draft resolves and rebuilds.
    private void PlantClipDraftChanged(object? sender, (string Field, bool Changed, string? Text) draft)
    {
        if (_pclUpdating || _pclEdit is not { } edit) return;
        if (draft.Changed)
        {
            if (_pclDeferredDrafts.ContainsKey(draft.Field))
                _pclDeferredDrafts[draft.Field] = draft.Text!;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && PlantClipStepPending(edit, PlantClipValues()))
            {
                _pclDeferredDrafts[draft.Field] = draft.Text!;
                _ = RunPlantClipFinalStepAsync(edit, draft.Field);
            }
            else
            {
                edit.ChangeDraft(draft.Field, draft.Text);
                _pclDelay?.Cancel();
                if (_pclPanel is not null) _pclPanel.IsBuilding = false;
                ShowPlantClipLastValidForRawInput(edit);
            }
        }
        else if (!_pclDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, PlantClipValues(), edit.Committed?.Parameters)) _ = RebuildPlantClipAsync();
        }
        UpdatePlantClipEligibility();
        RefreshPlantClipPanel();
        RefreshObjectTree();
    }

    private void PlantClipEditEnded(object? sender, EventArgs args)
    {
        if (_pclEdit is not { } edit) return;
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale) _ = RebuildPlantClipAsync();
        edit.EndEdit();
    }
}
