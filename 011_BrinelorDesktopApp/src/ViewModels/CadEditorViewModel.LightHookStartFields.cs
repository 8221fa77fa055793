/*
 * Handles edits to the LightHook parameter panel and adjusts workspace snapshots for lidded-box
 * editing. Panel events enter through LightHookFieldChanged or LightHookStepChanged, which start a
 * wrapper without awaiting it. The core handler compares current values with the recorded prior
 * input and decides whether the step must wait behind earlier ones, using the _lhkStepQueue task
 * chain and the _lhkQueuedSteps list. Switch fields may ask for confirmation or reject the change.
 * Resulting and derived updates are written back to the panel under the _lhkUpdating guard before
 * a build is scheduled.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private Guid _lhkItemId;
    /// <summary>
    /// Tail of the step chain: each queued step replaces it with its own task, and the next queued
    /// step awaits that task before running.
    /// </summary>
    private Task? _lhkStepQueue;
    private bool _lhkLastStepStructural;
    /// <summary>
    /// Incremented on every handled change so hold names stay unique, for example "style#3".
    /// </summary>
    private long _lhkHoldSerial;
    /// <summary>
    /// True while SetLightHookValues writes to the panel, so the change events those writes raise
    /// are ignored.
    /// </summary>
    private bool _lhkUpdating;
    private Func<string>? _lhkNote;
    /// <summary>
    /// Panel values recorded after the last completed step; they serve as the before-state for the
    /// next change.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _lhkPriorInput;

    private ModelWorkspaceSnapshot ApplyLiddedBoxObservation(
        TorviNia.Core.Models.CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        // Without an open lid edit the snapshot is returned untouched.
        if (_lidEdit is null) return snapshot;
        var transforms = LiddedBoxObservationTransforms(document);
        // Transforms are applied only when there are any, and the result is marked as not being an
        // interaction preview.
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with
            {
                IsInteractionPreview = false,
            };
        if (!_lidTranslucent) return snapshot;
        // Collects the ids of document objects whose ItemId belongs to the lidded box.
        var members = _lidItemIds.Values.ToHashSet();
        var objects = document.Objects.Where(o => o.ItemId is { } i && members.Contains(i))
            .Select(o => o.Id).ToHashSet();
        if (objects.Count == 0) return snapshot;
        // Preview triangles refer to objects by their position in snapshot.Objects rather than by
        // id, so member ids are mapped to indices here.
        var indices = snapshot.Objects.Select((o, i) => (o.Id, Index: i))
            .Where(p => objects.Contains(p.Id)).Select(p => p.Index).ToHashSet();
        // Members get opacity 0.4, and a fallback base color is used only where a mesh or triangle
        // has none.
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)],
        };
    }

    /// <summary>Đang mở phiên chỉnh LightHook.</summary>
    public bool IsLightHookOpen => _lhkEdit is not null;
    /// <summary>Instance đang mở để chỉnh sửa.</summary>
    public Guid? LightHookInstanceId => _lhkEdit?.InstanceId;

    internal Guid LightHookItemId => _lhkItemId;

    /// <summary>Mở phiên LightHook mới từ preset (mặc định F17-A).</summary>
    public Task StartLightHookAsync(string preset, CancellationToken token = default)
    {
        // An unknown preset id falls back to F17-A.
        var id = LightHookTemplateDefinition.PresetIds.Contains(preset) ? preset : "F17-A";
        // A new session passes a preset and no instance; EditLightHookAsync passes the instance
        // and no preset.
        return StartLightHookCoreAsync(LightHookTemplateDefinition.CreatePreset(id), null, token);
    }

    public Task EditLightHookAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartLightHookCoreAsync(null, instance, token);

    private Dictionary<string, TemplateParameterValue> LightHookValues()
        => _lhkPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private void SetLightHookValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _lhkUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                // Keys that the panel does not have are skipped without error.
                if (!_lhkPanel!.Fields.TryGetValue(key, out var field)) continue;
                var p = field.Parameter;
                switch (value)
                {
                    // Each case writes only when the value differs from the parameter's current
                    // value.
                    case TemplateNumberValue n: if (p.NumericValue != n.Value) p.NumericValue = n.Value; break;
                    case TemplateIntegerValue i: if (p.NumericValue != i.Value) p.NumericValue = i.Value; break;
                    case TemplateTextValue t: if (p.TextValue != t.Value) p.TextValue = t.Value; break;
                    case TemplateEnumValue e: if (p.SelectedOption != e.Value) p.SelectedOption = e.Value; break;
                    case TemplateBooleanValue b: if (p.BooleanValue != b.Value) p.BooleanValue = b.Value; break;
                }
            }
        }
        finally { _lhkUpdating = false; }
        // Resolution is refreshed once, after the guard is cleared.
        _lhkPanel!.RefreshResolution();
    }

    private void LightHookFieldChanged(object? sender, string field)
    {
        // Drops events raised by the code's own writes and events that arrive after the session or
        // panel has closed.
        if (_lhkUpdating || _lhkEdit is null || _lhkPanel is null) return;
        _ = HandleLightHookFieldChangedAsync(field);
    }

    private void LightHookStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_lhkUpdating || _lhkEdit is null || _lhkPanel is null) return;
        // The before-state captured at the click is passed on, so it is used instead of being
        // rebuilt.
        _ = HandleLightHookFieldChangedAsync(field, before);
    }

    private async Task HandleLightHookFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // ConfigureAwait(true) resumes on the captured context, which the panel access below
        // relies on.
        try { await HandleLightHookFieldCoreAsync(field, clickBefore).ConfigureAwait(true); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types are shown on the panel; any other exception faults
            // the discarded task.
            var hold = _lhkPanel;
            if (hold is not null) hold.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// These fields do not wait for their turn before running, so their dialog or switch check can
    /// start while earlier steps are still pending.
    /// </summary>
    private static bool LightHookSwitchMayConfirm(string field)
        => field is "style" or "s.by" or "c.by";

    internal static bool IsLightHookStructuralField(string field)
        => field is "style" or "it.use" or "tp.use" or "it.k" or "s.by" or "c.by" or "evidence" or "correction";

    private static bool IsLightHookMultiField(string field)
        => field is "correction" or "s.by" or "c.by" or "style" or "evidence";

    private async Task HandleLightHookFieldCoreAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        if (_lhkUpdating || _lhkEdit is null || _lhkPanel is null) return;
        var edit = _lhkEdit;
        var vm = _lhkPanel;
        var values = LightHookValues();
        var before = clickBefore is null
            ? LightHookInputBeforeClick(values)
            : new(clickBefore, StringComparer.Ordinal);
        var draftField = TorviNia.Core.Templates.LightHookTemplateDefinition.BaseOf(field);
        var structural = IsLightHookStructuralField(field);
        _lhkLastFieldGroup = LightHookFieldGroup(draftField, _lhkLastFieldGroup);
        // A change is queued when the session is applied, the field is structural or another step
        // is pending, and the field is a multi field or its value actually changed.
        bool queued = edit.IsApplied && (structural || LightHookStepPending(edit, before))
            && (IsLightHookMultiField(field)
                || before.TryGetValue(field, out var prev) && !Equals(prev, values[field]));
        // The previous tail is captured before this call replaces it.
        var earlier = queued ? _lhkStepQueue : null;
        // RunContinuationsAsynchronously keeps the next step from running inline when this one
        // completes in the finally block.
        TaskCompletionSource? done = queued ? new(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // The identity of this object marks this call's entries in _lhkQueuedSteps, so the finally
        // block removes only those.
        var token = new object();
        var hold = $"{field}#{++_lhkHoldSerial}";
        // If _lhkQueueGeneration changes later, this step counts as superseded.
        var generation = _lhkQueueGeneration;
        if (done is not null)
        {
            _lhkStepQueue = done.Task;
            var frame = LightHookStepChanges(field, before, values);
            var oldValues = frame.Old;
            var newValues = frame.New;
            // A step is recorded only when it has differences; LightHookInputBeforeClick overlays
            // its New values for later steps.
            if (oldValues.Count > 0) _lhkQueuedSteps.Add((token, field, oldValues, newValues));
            // Paired with ReleaseStep in the finally block, which runs on every exit path.
            edit.HoldStep(hold);
        }
        // A prior rebuild starts at once, but only when no earlier step is still running; the
        // first turn wait awaits it.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsLightHookPriorCommit(edit, before) ? RebuildLightHookAsync(before) : null;
        bool registered = false;
        try
        {
            // An early return here still runs the finally block, which completes the step and
            // releases the hold.
            if (!LightHookSwitchMayConfirm(field) && !await WaitLightHookTurnAsync().ConfigureAwait(true))
                return;
            // Collects only values that differ from the current panel values, as filtered by
            // MergeUpdates.
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                case "style":
                {
                    // An unchanged value skips to the shared tail without computing a switch.
                    if (!FieldChanged()) break;
                    var to = LightHookParameterResolver.E(values, "style");
                    var prior = PriorValues();
                    // The switch is computed on a worker thread from the values with this field
                    // reverted to its old value.
                    var change = await Task.Run(() => LightHookParameterResolver.StyleSwitch(prior, to))
                        .ConfigureAwait(true);
                    // The dialog is skipped when already superseded, and the switch counts as
                    // confirmed only when the answer is "confirm".
                    var confirmed = !IsSuperseded() && await AskLightHookAsync(
                        CadTexts.Format("LightHook.StyleChange.Title",
                            LightHookChoiceName("style", change.From), LightHookChoiceName("style", to)),
                        CadTexts.Format("LightHook.StyleChange.Body", _lhkName),
                        "confirm",
                        CadTexts.Format("LightHook.StyleChange.Confirm", LightHookChoiceName("style", to)),
                        [], LightHookStyleDetails(change), true, null).ConfigureAwait(true) == "confirm";
                    // Waits after the dialog so the merge happens in queue order.
                    if (!await WaitLightHookTurnAsync().ConfigureAwait(true)) return;
                    if (!confirmed)
                    {
                        // A declined switch puts the old value back in the panel.
                        if (!IsSuperseded()) await RestoreLightHookFieldAsync(field, before).ConfigureAwait(true);
                        return;
                    }
                    if (IsSuperseded()) return;
                    MergeUpdates(change.Draft);
                    _lhkNote = () => CadTexts.Format("LightHook.StyleChange.Body",
                        _lhkName);
                    break;
                }
                case "s.by" or "c.by":
                {
                    if (!FieldChanged()) break;
                    var basis = LightHookParameterResolver.E(values, field);
                    var prior = PriorValues();
                    var change = field == "s.by"
                        ? LightHookParameterResolver.HoleBasisSwitch(prior, basis)
                        : LightHookParameterResolver.SlotBasisSwitch(prior, basis);
                    // A rejected basis switch is shown with only a "keep" choice, and the field is
                    // then restored.
                    if (!change.Ok)
                    {
                        if (!IsSuperseded())
                            await AskLightHookAsync(CadTexts["LightHook.Basis.RejectTitle"], LightHookBasisText(change),
                                "keep", CadTexts["LightHook.Basis.Keep"], [], null, true, null).ConfigureAwait(true);
                        if (!await WaitLightHookTurnAsync().ConfigureAwait(true)) return;
                        if (!IsSuperseded()) await RestoreLightHookFieldAsync(field, before).ConfigureAwait(true);
                        return;
                    }
                    if (!await WaitLightHookTurnAsync().ConfigureAwait(true)) return;
                    if (IsSuperseded()) return;
                    MergeUpdates(change.Changes);
                    _lhkNote = () => LightHookBasisText(change);
                    break;
                }
                case "it.use" or "tp.use":
                {
                    if (!FieldChanged()) break;
                    var on = LightHookParameterResolver.B(values, field);
                    // The note key depends on which field changed and on its new on or off state.
                    var key = field == "it.use"
                        ? on ? "LightHook.Host.ItemUseOn" : "LightHook.Host.ItemUseOff"
                        : on ? "LightHook.Host.TapeUseOn" : "LightHook.Host.TapeUseOff";
                    _lhkNote = () => CadTexts[key];
                    break;
                }
                case "it.k":
                {
                    if (!FieldChanged()) break;
                    var kind = LightHookParameterResolver.E(values, "it.k");
                    _lhkNote = () => LightHookChoiceName("it.k", kind);
                    break;
                }
            }
            // Because the turn is already registered, this call only checks for supersession.
            if (!await WaitLightHookTurnAsync().ConfigureAwait(true) || IsSuperseded()) return;
            var merged = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach (var (k, v) in updates) merged[k] = v;
            // Derived values are recomputed over the current values overlaid with the updates, and
            // any that differ are added to the updates.
            MergeUpdates(LightHookParameterResolver.SyncDerived(merged));
            // The write-back runs under the _lhkUpdating guard, so it does not raise another
            // handled change.
            if (updates.Count > 0) SetLightHookValues(updates);
            // Recorded after the write-back, so the next change compares against the values the
            // panel now shows.
            _lhkPriorInput = LightHookValues();
            if (field == "style") FillLightHookStyleChoices(vm);
            vm.RefreshResolution();
            RefreshLightHookPanel();
            ScheduleLightHookBuild();

            void MergeUpdates(IReadOnlyDictionary<string, TemplateParameterValue> changes)
            {
                foreach (var (key, value) in changes)
                    if (!values.TryGetValue(key, out var current) || !Equals(current, value))
                        updates[key] = value;
            }
        }
        finally
        {
            _lhkQueuedSteps.RemoveAll(step => ReferenceEquals(step.Item1, token));
            // Completed on every exit, including early returns and exceptions, so the next queued
            // step is never left waiting.
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        async Task<bool> WaitLightHookTurnAsync()
        {
            // Earlier work is awaited only on the first call; later calls only check for
            // supersession.
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !IsSuperseded();
        }

        bool IsSuperseded()
            => !ReferenceEquals(_lhkEdit, edit) || !ReferenceEquals(_lhkPanel, vm)
                || _lhkQueueGeneration != generation;

        // Also true when the before-state has no entry for the field.
        bool FieldChanged()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);

        // Copies the current values with only this field set back to its before value.
        Dictionary<string, TemplateParameterValue> PriorValues()
        {
            var prior = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            if (before.TryGetValue(field, out var old)) prior[field] = old;
            return prior;
        }
    }

    private Dictionary<string, TemplateParameterValue> LightHookInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // With no recorded prior input, the current values serve as the base.
        var prior = _lhkPriorInput ?? values;
        if (_lhkQueuedSteps.Count == 0) return prior;
        var result = new Dictionary<string, TemplateParameterValue>(prior, StringComparer.Ordinal);
        // Each queued step's New values are overlaid in order, so a change made while a step for
        // "it.k" is pending already sees that step's new "it.k" value.
        foreach (var step in _lhkQueuedSteps)
            foreach (var (key, value) in step.Item4) result[key] = value;
        return result;
    }

    /// <summary>
    /// Busy while any step is recorded or the tail task has not finished.
    /// </summary>
    private bool LightHookQueueBusy
        => _lhkQueuedSteps.Count > 0 || _lhkStepQueue is not null && !_lhkStepQueue.IsCompleted;

    private bool LightHookStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => LightHookQueueBusy || _lhkLastStepStructural && NeedsLightHookPriorCommit(edit, before);

    private static (Dictionary<string, TemplateParameterValue> Old,
        Dictionary<string, TemplateParameterValue> New) LightHookStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var oldValues = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var newValues = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var baseField = LightHookTemplateDefinition.BaseOf(field);
        // Multi fields compare every key. For other fields, an optional base key is compared with
        // its SetId companion and a plain field with itself, and the derived keys except the field
        // are added in either case.
        var keys = IsLightHookMultiField(field)
            ? values.Keys
            : (LightHookTemplateDefinition.OptionalKeys.Contains(baseField)
                ? new[] { baseField, LightHookTemplateDefinition.SetId(baseField) }
                : new[] { field }).Concat(LightHookTemplateDefinition.DerivedKeys.Where(k => k != field));
        foreach (var key in keys)
            if (before.TryGetValue(key, out var old) && values.TryGetValue(key, out var @new)
                && (key == field || !Equals(old, @new)))
            {
                oldValues[key] = old;
                newValues[key] = @new;
            }
        return (oldValues, newValues);
    }
}
