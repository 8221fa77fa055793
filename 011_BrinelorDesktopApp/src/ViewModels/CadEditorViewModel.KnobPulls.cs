using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool IsKnobPullOpen => _kplEdit is not null;
    public Guid? KnobPullInstanceId => _kplEdit?.InstanceId;
    internal Guid KnobPullItemId => _kplItemId;

    /// <summary>
    /// An unknown preset id falls back to "F18-A" instead of failing.
    /// </summary>
    public Task StartKnobPullAsync(string preset, CancellationToken token = default)
        => StartKnobPullCoreAsync(KnobPullTemplateDefinition.CreatePreset(
            KnobPullTemplateDefinition.PresetIds.Contains(preset) ? preset : "F18-A"), null, token);
    public Task EditKnobPullAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartKnobPullCoreAsync(null, instance, token);

    private async Task StartKnobPullCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing, CancellationToken token)
    {
        // Only one knob-pull edit can be open; a second start while one is active is ignored.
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
                // Only new parts activate a creation revision; existing instances keep the
                // definition revision they were stored with.
                definition = await _measurementEvidenceLifecycle.ActivateCreationRevisionAsync(
                    definition, recordInProject: false, token);
            }
            if (existing is null)
            {
                edit = new CadCreateTemplateEditSession(
                    definition, KnobPullContext(), CadDocument.PartSetCreationPartId);
                initial ??= KnobPullTemplateDefinition.CreatePreset("F18-A");
                foreach (var (k, v) in initial) await edit.SetValueAsync(k, v, token);
                var (item, set) = await _session.CreateKnobPullPreviewAsync(
                    _session.EnsureActiveGroup(), "新拉手", edit, token);
                _kplItemId = item.Id;
                // The preview part set is written into the document only on commit and removed on
                // discard, so cancelling leaves no part behind.
                edit.Committed += (_, _) => _session.OverwritePartSet(set);
                edit.Discarded += (_, _) => _session.RemovePartSets([set.Id]);
            }
            else
            {
                // First throws if the catalog no longer holds the exact revision the instance was
                // created with.
                var definitionRevision = _cadTemplateCatalog.Definitions.Snapshot.First(
                    d => d.TemplateId == existing.Target.TemplateId
                        && d.DefinitionRevision == existing.DefinitionRevision);
                var context = KnobPullContext(existing.PartSetId);
                // Parameters were stored in the unit basis used at creation, so editing is refused
                // if that basis has changed since.
                if (existing.Target.UnitDefinitionRevision
                    != context.TemplateUnits.DefinitionRevision)
                    throw new InvalidDataException("拉手の寸法基準が作成時と異なります。");
                foreach (var previous in MeasurementTemplateParameterMerge.ModelMeasuredParameters(
                             existing.DefinitionRevision, existing.Parameters))
                    await _measurementEvidenceLifecycle.DeleteExactEvidenceIfUnreferencedAsync(
                        existing.DefinitionRevision, (CadPartSetTemplateInstance)previous,
                        existing, token);
                definition = existing.Target.DefinitionRevision == definition.DefinitionRevision
                    ? definition
                    : definitionRevision;
                // Parameters are migrated only when the stored target revision differs from the
                // catalog revision being edited.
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
            _kplEdit = edit;
            // The baseline holds the parameters at open time, for later comparison with edits.
            _kplBaseline = edit.Value.Parameters;
            _kplHistory.Clear(); _kplQueuedSteps.Clear();
            // All per-edit step history is reset so that nothing from a previous knob-pull session
            // leaks into this one.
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
            // Renames the owning item on commit only if it still exists, because the item may have
            // been removed while the panel was open.
            _kplEdit.Committed += (_, _) => {
                if (_kplItemId is { } kplId
                    && _session.Items.Any(x => x.Id == kplId))
                    _session.RenameItem(kplId, DesignItemName);
            };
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

    private Dictionary<string, TemplateParameterValue> KnobPullValues() =>
        _kplPanel.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    private Dictionary<string, string> KnobPullRawInputs()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_kplEdit is null || _kplPanel is null) return result;
        // Only fields that currently have draft errors carry their raw text, so invalid user input
        // survives the refresh.
        foreach (var field in _kplEdit.DraftErrors.Keys)
            if (_kplPanel.Fields.TryGetValue(field, out var source)
                && source.RawDraftText is { } raw)
                result[field] = raw;
        return result;
    }
    private void SetKnobPullValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // This flag suppresses FieldChanged handlers while values are pushed programmatically,
        // which prevents feedback loops; the finally block clears it even when a setter throws.
        _kplUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                if (!_kplPanel.Fields.TryGetValue(key, out var field)) continue;
                var p = field.Parameter;
                switch (value)
                {
                    // Each assignment is skipped when the value is unchanged, which avoids
                    // needless change notifications.
                    case TemplateNumberValue n when p.NumericValue != n.Value:
                        p.NumericValue = n.Value; break;
                    case TemplateIntegerValue i when p.NumericValue != i.Value:
                        p.NumericValue = i.Value; break;
                    case TemplateTextValue t when p.TextValue != t.Value:
                        p.TextValue = t.Value; break;
                    case TemplateEnumValue e when p.SelectedOption != e.Value:
                        p.SelectedOption = e.Value; break;
                    case TemplateBooleanValue b when p.BooleanValue != b.Value:
                        p.BooleanValue = b.Value; break;
                }
            }
        }
        finally { _kplUpdating = false; }
        _kplPanel.RefreshResolution();
    }

    private void KnobPullFieldChanged(object? sender, string field)
    {
        if (_kplUpdating || _kplEdit is null || _kplPanel is null) return;
        // Fire-and-forget is used here; failures are reported through the panel inside
        // HandleKnobPullFieldChangedAsync.
        _ = HandleKnobPullFieldChangedAsync(field);
    }

    private void KnobPullStepChanged(
        string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_kplUpdating || _kplEdit is null || _kplPanel is null) return;
        _ = HandleKnobPullFieldChangedAsync(field, before);
    }

    private async Task HandleKnobPullFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleKnobPullFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _kplPanel?.SetFailureStatus(exception, false);
        }
    }

    private static bool KnobPullSwitchMayConfirm(string field) => field is "style"
        or "u.by" or "n.by" or "h.use" or "b.use";
    internal static bool IsKnobPullStructuralField(string field) => field is
        "style" or "k.dir" or "h.use" or "h.src" or "b.use" or "b.src"
        or "f.use" or "u.by" or "n.by" or "h.wu" or "h.pk" or "f.at"
        or "h.same" or "e.thru" or "evidence" or "correction";

    private static bool IsKnobPullMultiField(string field) => field is
        "correction" or "u.by" or "n.by" or "h.use" or "b.use" or "style" or "evidence";

    private Dictionary<string, TemplateParameterValue> KnobPullInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Falls back to the current values when no earlier input was recorded.
        var before = _kplPriorInput ?? values;
        if (_kplQueuedSteps.Count == 0) return before;
        var result = new Dictionary<string, TemplateParameterValue>(
            before, StringComparer.Ordinal);
        // A held spinner can finish several pending steps together; all their
        // pre-change parameter states precede the safety prompt for this click.
        foreach (var step in _kplQueuedSteps)
            foreach (var (key, value) in step.Before) result[key] = value;
        return result;
    }

    private bool KnobPullQueueBusy =>
        _kplQueuedSteps.Count > 0 || _kplStepQueue is { IsCompleted: false };

    /// <summary>
    /// A step counts as pending while queued steps exist or the queue task is still running, or
    /// after a structural step that still needs a prior commit.
    /// </summary>
    private bool KnobPullStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        KnobPullQueueBusy
        || (_kplLastStepStructural && NeedsKnobPullPriorCommit(edit, before));
}
