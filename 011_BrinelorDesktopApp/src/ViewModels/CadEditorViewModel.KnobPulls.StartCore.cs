/*
 * Opens the knob-pull template editor, either by creating a fresh preview part set or by reopening
 * a saved instance, then resets step tracking, builds the settings panel and refreshes the
 * preview. A new edit starts from the creation revision and preset values, and its commit and
 * discard events keep the session's part set in step. An existing edit is rebuilt from the catalog
 * revision it was made with, and its parameters are migrated when the revisions differ.
 * Cancellation and the listed exception types end in a knob-pull error message; other exceptions
 * propagate.
 */
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private async Task StartKnobPullCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing, CancellationToken token)
    {
        // Nothing starts while the document can't be modified, while geometry work is running or
        // while a knob-pull edit is already open.
        if (!CanModifyFormalDocument || IsDesignItemGeometryBusy || _kplEdit is not null) return;
        try
        {
            DesignItemGeometryError = string.Empty;
            PreviewRefreshError = string.Empty;
            EvidenceImportError = string.Empty;
            var definition = KnobPullTemplateDefinition.Definition;
            TemplateEditSession<CadPartSetTemplateInstance> edit;
            if (existing is null)
            {
                definition = await _measurementEvidenceLifecycle.ActivateCreationRevisionAsync(
                    definition, recordInProject: false, token);
            }
            if (existing is null)
            {
                edit = new CadCreateTemplateEditSession(
                    definition, KnobPullContext(), CadDocument.PartSetCreationPartId);
                // Without caller values, the "F18-A" preset fills the form; each value is set on
                // the edit session before the preview is created.
                initial ??= KnobPullTemplateDefinition.CreatePreset("F18-A");
                foreach (var (k, v) in initial) await edit.SetValueAsync(k, v, token);
                var (item, set) = await _session.CreateKnobPullPreviewAsync(
                    _session.EnsureActiveGroup(), "新拉手", edit, token);
                _kplItemId = item.Id;
                // The part set made for the preview is overwritten on commit and removed on
                // discard.
                edit.Committed += (_, _) => _session.OverwritePartSet(set);
                edit.Discarded += (_, _) => _session.RemovePartSets([set.Id]);
            }
            else
            {
                // First throws InvalidOperationException when the catalog has no matching
                // revision, and the catch turns that into an error message.
                var definitionRevision = _cadTemplateCatalog.Definitions.Snapshot.First(
                    d => d.TemplateId == existing.Target.TemplateId
                        && d.DefinitionRevision == existing.DefinitionRevision);
                var context = KnobPullContext(existing.PartSetId);
                // A changed unit revision stops the reopen, because the parameters were stored
                // against the original units.
                if (existing.Target.UnitDefinitionRevision
                    != context.TemplateUnits.DefinitionRevision)
                    throw new InvalidDataException("拉手の寸法基準が作成時と異なります。");
                // Evidence for model-measured parameters from the previous run is deleted when
                // nothing else refers to it.
                foreach (var previous in MeasurementTemplateParameterMerge.ModelMeasuredParameters(
                             existing.DefinitionRevision, existing.Parameters))
                    await _measurementEvidenceLifecycle.DeleteExactEvidenceIfUnreferencedAsync(
                        existing.DefinitionRevision, (CadPartSetTemplateInstance)previous,
                        existing, token);
                definition = existing.Target.DefinitionRevision == definition.DefinitionRevision
                    ? definition
                    : definitionRevision;
                // Parameters are reused as stored when the found revision matches the target's
                // revision; otherwise the catalog migrates them.
                var migrated = definitionRevision.DefinitionRevision
                    == existing.Target.DefinitionRevision
                    ? existing.Parameters
                    : await _cadTemplateCatalog.MigrateParametersAsync(
                        existing.Target.DefinitionRevision,
                        existing.DefinitionRevision,
                        existing.Parameters, existing.Target.UnitDefinitionRevision, token);
                edit = await TemplateEditSession<CadPartSetTemplateInstance>.CreateAsync(
                    definitionRevision, existing.Target.UnitDefinitionRevision,
                    new CadPartSetTemplateInstance(
                        existing.PartSetId, definitionRevision, definitionRevision.DefinitionRevision,
                        existing.Target.UnitDefinitionRevision, migrated),
                    context, _session.AssignEditableIdentities, token);
                _kplItemId = existing.OwnerItemId;
            }
            // History, queued steps and last-step tracking are reset so that state from an earlier
            // session does not carry into this one.
            _kplEdit = edit;
            _kplBaseline = edit.Value.Parameters;
            _kplHistory.Clear(); _kplQueuedSteps.Clear();
            _kplPriorInput = _kplLastGenuineInput = _kplPriorOutput = _kplLastClick = null;
            _kplLastStepIntent = KnobPullStepIntent.Recalculate;
            _kplLastStepWasAdmin = _kplLastStepSwitched = false;
            var panel = CreateTemplateSettings();
            panel.IsFormSubmissionBlocked = false;
            panel.DisplayError = null;
            panel.SubmitChanges = null;
            panel.Initialize(KnobPullTemplateDefinition.Definition, KnobPullValues(),
                KnobPullValues(), new Dictionary<string, string>(), showActions: false);
            panel.FieldChanged += KnobPullFieldChanged;
            panel.StepChanged = KnobPullStepChanged;
            // The rename runs only while the item still exists in the session.
            _kplEdit.Committed += (_, _) => {
                if (_kplItemId is { } kplId
                    && _session.Items.Any(x => x.Id == kplId))
                    _session.RenameItem(kplId, DesignItemName);
            };
            // The panel is stored only after its handlers are attached; the notifications that
            // follow tell bindings that the editor is open.
            _kplPanel = panel;
            OnPropertyChanged(nameof(IsKnobPullOpen));
            OnPropertyChanged(nameof(KnobPullInstanceId));
            OnPropertyChanged(nameof(KnobPullTemplatePanel));
            OnPropertyChanged(nameof(IsTemplateEditOpen));
            OnPropertyChanged(nameof(IsContextTemplateOpen));
            RefreshEvidenceImportRecords();
            await RefreshKnobPullPreviewAsync();
        }
        catch (OperationCanceledException)
        {
            SetKnobPullError(CadText("Cad.Status.ImportCanceled"));
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or ArgumentException
            or NotSupportedException or ObjectDisposedException)
        {
            SetKnobPullError(DesktopErrorPresentation.Format(exception, CadTexts));
        }
    }
}
