/*
 * Drives the feature-tree commands (open a node, toggle it, detach a group input) and the flower
 * frog parameter form of the CAD editor. Panel change events go through a fire-and-forget handler
 * into HandleFlowerFrogFieldCoreAsync, which compares the new form values with a baseline: either
 * the snapshot taken at the click or the prior input with queued targets applied. Structural
 * clicks on an applied edit are chained through _ffgStepQueue, so each one waits for the step
 * before it and for any prior rebuild. Style and layout switches may also ask for confirmation.
 * Programmatic loads set _ffgUpdating so the change handlers ignore them, and _ffgQueueGeneration
 * marks when a step has gone stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Document;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cancelled whenever a confirmation dialog opens in AskFlowerFrogAsync.
    /// </summary>
    private CancellationTokenSource? _ffgDelay;
    /// <summary>
    /// Task of the most recently queued step; the next queued step captures it and awaits it before
    /// doing any work, so steps finish in click order.
    /// </summary>
    private Task? _ffgStepQueue;
    /// <summary>
    /// When set, a step counts as pending if the prior input still needs committing (see
    /// FlowerFrogStepPending).
    /// </summary>
    private bool _ffgLastStepStructural;
    /// <summary>
    /// Incremented per handled change so each hold name is unique, e.g. the third change to "sh"
    /// holds "sh#3".
    /// </summary>
    private long _ffgHoldSerial;
    /// <summary>
    /// True only while SetFlowerFrogValues writes to the panel; both change handlers return early
    /// while it is set.
    /// </summary>
    private bool _ffgUpdating;
    private bool _ffgConfirming;
    /// <summary>
    /// Each dialog takes a fresh serial, which is handed to EndFlowerFrogConfirm when that dialog
    /// ends.
    /// </summary>
    private long _ffgConfirmSerial;
    private Task<string>? _ffgConfirmTask;
    private Func<string>? _ffgNote;
    /// <summary>
    /// Pairs a values hash with the note for a limited switch, so the note stays tied to those
    /// exact form values.
    /// </summary>
    private (string Hash, Func<string> Note)? _ffgSwitchDraftNote;
    /// <summary>
    /// Form values recorded after the last fully handled change; it is the committed baseline when
    /// no click snapshot is given.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? _ffgPriorInput;
    private long _ffgGeneration;
    private CadVector3 _ffgOrigin;
    private CancellationTokenSource? _ffgEvalCancel, _ffgFixCancel;
    private string? _ffgEvalKey, _ffgFixKey;
    private TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogModel? _ffgLastModel;
    private (string Key, IReadOnlyList<TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogFix> Fixes)? _ffgFixes;

    [RelayCommand]
    private void OpenFeatureTreeNode(string nodeId)
    {
        if (CanOpenTreeFeatureEditor && CadGroupedBooleanProjection.TryGetGroupId(nodeId, out var groupId))
        {
            if (_session.Document.Groups.Any(group => group.Id == groupId)) SelectGroup(groupId);
            return;
        }

        // `!= true` also rejects a document with no procedural program, where the null-conditional
        // chain yields null.
        if (!CanOpenFeatureEditor || _session.Document.Procedural?.Program.Nodes.Any(node => node.Id == nodeId) != true)
            return;
        if (!IsFeatureEditorOpen) OpenFeatureEditor();
        // Checked again because opening the editor may not succeed.
        if (IsFeatureEditorOpen) SelectedFeature = Features.FirstOrDefault(item => item.Node.Id == nodeId);
    }

    [RelayCommand]
    private async Task ToggleFeatureTreeNodeAsync(string nodeId, CancellationToken cancellationToken)
    {
        if (CanOpenTreeFeatureEditor && CadGroupedBooleanProjection.TryGetGroupId(nodeId, out var groupId))
        {
            var group = _session.Document.Groups.FirstOrDefault(item => item.Id == groupId);
            if (group is null) return;
            await PreviewOperationAsync(new CadOperation
            {
                Id = "groupBoolean", Kind = CadOperationKind.SetGroupBooleanEnabled, GroupId = group.Id,
                GroupBooleanEnabled = group.IsBooleanDisabled
            }, group.MemberObjectIds, cancellationToken);
            return;
        }

        if (!CanOpenFeatureEditor) return;
        // Reuses the open path to select the node; it is flipped only if the selection really
        // landed on that node.
        OpenFeatureTreeNode(nodeId);
        if (IsFeatureEditorOpen && SelectedFeature?.Node.Id == nodeId)
            SelectedFeature.Enabled = !SelectedFeature.Enabled;
    }

    [RelayCommand]
    private async Task RemoveGroupFeatureInputAsync(CadFeatureInputTreeEntry input, CancellationToken cancellationToken)
    {
        if (!IsProfessionalEditor || !CanOpenTreeFeatureEditor || !input.CanRemoveGroupInput
            || !CadGroupedBooleanProjection.TryGetGroupId(input.NodeId, out var groupId)) return;
        var group = _session.Document.Groups.FirstOrDefault(item => item.Id == groupId);
        if (group is null) return;
        var topGroup = group;
        // Walks up ParentGroupId links to the top group so the preview covers the whole nested
        // set; Single throws if a parent id is missing from the document.
        while (topGroup.ParentGroupId is { } parentId)
            topGroup = _session.Document.Groups.Single(item => item.Id == parentId);
        await PreviewOperationAsync(new CadOperation
        {
            Id = "detachGroupInput", Kind = CadOperationKind.DetachGroupInput,
            GroupId = group.Id, GroupInputId = input.ObjectId
        }, topGroup.MemberObjectIds, cancellationToken);
    }
    public bool IsFlowerFrogOpen => _ffgEdit is not null;
    public Guid? FlowerFrogInstanceId => _ffgEdit?.InstanceId;
    internal IReadOnlyDictionary<string, Guid> FlowerFrogItemIds => _ffgItemIds!;
    public string? FlowerFrogFocusRole => _ffgFocusRole;

    public Task StartFlowerFrogAsync(string preset, CancellationToken token = default) =>
        StartFlowerFrogCoreAsync(FlowerFrogTemplateDefinition.CreatePreset(FlowerFrogTemplateDefinition.PresetIds.Contains(preset) ? preset : "F24-A"), null, null, token);
    public Task EditFlowerFrogAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default) =>
        StartFlowerFrogCoreAsync(null, instance, role, token);

    /// <summary>
    /// Snapshot of every panel field as a contract value, keyed ordinally.
    /// </summary>
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> FlowerFrogValues() => _ffgPanel!.Fields.ToDictionary(
        pair => pair.Key,
        pair => pair.Value.Parameter.ToContractValue(),
        StringComparer.Ordinal);

    private Dictionary<string, string> FlowerFrogRawInputs()
    {
        // Collects raw text only for fields that have a draft error and still hold draft text;
        // empty when no edit or panel is open.
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_ffgEdit is null || _ffgPanel is null)
            return raw;

        foreach (var key in _ffgEdit.DraftErrors.Keys)
            if (_ffgPanel.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text)
                raw[key] = text;
        return raw;
    }

    /// Loads exact values and marks the whole form programmatic once.
    private void SetFlowerFrogValues(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // Each case writes only when the value differs; keys the panel lacks and value kinds not
        // matched are skipped. The finally clears the flag even if a setter throws, and resolution
        // is refreshed once after the whole batch.
        _ffgUpdating = true;
        try
        {
            foreach (var (key, value) in values)
                if (_ffgPanel!.Fields.TryGetValue(key, out var field))
                    switch (value)
                    {
                        case TorviNia.Core.Templates.TemplateNumberValue number when field.Parameter.NumericValue != number.Value: field.Parameter.NumericValue = number.Value; break;
                        case TorviNia.Core.Templates.TemplateIntegerValue integer when field.Parameter.NumericValue != integer.Value: field.Parameter.NumericValue = integer.Value; break;
                        case TorviNia.Core.Templates.TemplateTextValue text when field.Parameter.TextValue != text.Value: field.Parameter.TextValue = text.Value; break;
                        case TorviNia.Core.Templates.TemplateEnumValue choice when field.Parameter.SelectedOption != choice.Value: field.Parameter.SelectedOption = choice.Value; break;
                        case TorviNia.Core.Templates.TemplateBooleanValue boolean when field.Parameter.BooleanValue != boolean.Value: field.Parameter.BooleanValue = boolean.Value; break;
                    }
        }
        finally
        {
            _ffgUpdating = false;
        }
        _ffgPanel!.RefreshResolution();
    }

    private void FlowerFrogFieldChanged(object? sender, string field)
    {
        if (_ffgUpdating || _ffgEdit is null || _ffgPanel is null) return;
        // Result discarded; failures are reported through the panel by the wrapper.
        _ = HandleFlowerFrogFieldChangedAsync(field);
    }

    private void FlowerFrogStepChanged(string field, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        if (_ffgUpdating || _ffgEdit is null || _ffgPanel is null) return;
        // Same as a field change, but carries the values captured before the click.
        _ = HandleFlowerFrogFieldChangedAsync(field, before);
    }

    private async Task HandleFlowerFrogFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleFlowerFrogFieldCoreAsync(field, clickBefore);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or
            ArgumentException or NotSupportedException)
        {
            // Only these exception kinds become a panel failure status; any other exception faults
            // the discarded task.
            _ffgPanel?.SetFailureStatus(exception, false);
        }
    }

    /// Which controls may ask before a switch: the style and the layout.
    private static bool FlowerFrogSwitchMayConfirm(string field) => field is "sh" or "lay";

    internal static bool IsFlowerFrogStructuralField(string field) => field is "sh" or "lay"
        or "u.c" or "g.on" or "c.on" or "v.sh" or "s.nn" or "v.use" or "v.src" or "s.use" or "s.src" or "s.hole"
        or "ob.use" or "o.pose"
        or "evidence" or "correction" or "suggest";

    private static bool IsFlowerFrogMultiField(string field) => field is "correction" or "evidence" or "suggest";

    /// The committed form captured while no structural click is pending is the
    /// last baseline; after a queued switch, different per-key targets can only
    /// come from an earlier queued step.
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> FlowerFrogInputBeforeClick(
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // With nothing queued, the committed dictionary itself is returned, not a copy. Otherwise
        // a copy gets each queued step's accepted values in queue order, later steps winning:
        // prior sh=A with a queued step accepting sh=B gives a baseline of sh=B.
        var committed = _ffgPriorInput ?? values;
        if (_ffgQueuedSteps.Count == 0) return committed;
        var working = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(committed, StringComparer.Ordinal);
        foreach (var step in _ffgQueuedSteps)
            foreach (var (key, value) in step.Item4) working[key] = value;
        return working;
    }

    /// A queued step (or one still in flight) decides what a structural click is
    /// measured against.
    private bool FlowerFrogQueueBusy => _ffgQueuedSteps.Count > 0
        || _ffgStepQueue is { IsCompleted: false };

    private bool FlowerFrogStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        => FlowerFrogQueueBusy
            || (_ffgLastStepStructural && NeedsFlowerFrogPriorCommit(edit, before));

    /// Keys are grouped for measuring only. Every changed member is applied
    /// separately, so an optional parent and its present flag may both need
    /// restoration independently.
    private static (Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Rebuild,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Accepted) FlowerFrogStepChanges(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // Rebuild holds the before values and Accepted the new ones for the same keys; a key
        // missing from either dictionary is skipped.
        var rebuild = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var accepted = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
        var baseKey = TorviNia.Core.Templates.FlowerFrogTemplateDefinition.BaseOf(field);
        // correction / evidence / suggest hold the whole input as one set,
        // never split per key.
        IEnumerable<string> keys = IsFlowerFrogMultiField(field) ? values.Keys
            : TorviNia.Core.Templates.FlowerFrogTemplateDefinition.IsOptional(baseKey)
                ? new[] { baseKey, TorviNia.Core.Templates.FlowerFrogTemplateDefinition.SetId(baseKey) }
                : new[] { field };
        // The clicked field is kept even when unchanged; other keys are kept only when their value
        // differs.
        foreach (var key in keys)
            if (before.TryGetValue(key, out var prior) && values.TryGetValue(key, out var current))
                if (key == field || !Equals(prior, current))
                {
                    rebuild[key] = prior;
                    accepted[key] = current;
                }
        return (rebuild, accepted);
    }

    private async Task HandleFlowerFrogFieldCoreAsync(string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
    {
        // Captured locals let the step detect later whether the edit or panel was replaced.
        if (_ffgUpdating || _ffgEdit is not { } edit || _ffgPanel is not { } vm) return;

        var values = FlowerFrogValues();
        // The captured click snapshot survives awaits; without one, the prior
        // input with the queued targets applied is the baseline.
        var before = clickBefore is null ? FlowerFrogInputBeforeClick(values)
            : new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = FlowerFrogTemplateDefinition.BaseOf(field);
        _ffgLastFieldGroup = FlowerFrogFieldGroup(draftField, _ffgLastFieldGroup);
        var structural = IsFlowerFrogStructuralField(field);
        // Queued only on an applied edit, for a structural field or while other work is pending,
        // and only if the value really changed; multi fields always count. Re-picking the current
        // style gives prior == current, so it is not queued.
        var queued = edit.IsApplied && (structural || FlowerFrogStepPending(edit, before))
            && (IsFlowerFrogMultiField(field)
                || (before.TryGetValue(field, out var prior) && !Equals(prior, values[field])));
        // The previous tail is read before _ffgStepQueue is replaced, so this step waits on it.
        // RunContinuationsAsynchronously keeps the next step's continuation from running inline
        // inside TrySetResult in the finally.
        var earlier = queued ? _ffgStepQueue : null;
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity token used to remove exactly this step's queue entry.
        var token = new object();
        var hold = $"{field}#{++_ffgHoldSerial}";
        // A later change to the generation marks this step as stale.
        var generation = _ffgQueueGeneration;
        if (done is not null)
        {
            _ffgStepQueue = done.Task;
            // A no-op pick is not queued work.
            var (rebuild, accepted) = FlowerFrogStepChanges(field, before, values);
            // Only steps with real changes are recorded for baseline overlay; a no-op step still
            // occupies the chain and holds the edit.
            if (rebuild.Count > 0) _ffgQueuedSteps.Add((token, field, rebuild, accepted));
            edit.HoldStep(hold);
        }
        // Pending work may still be uncommitted; rebuild the prior input first.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsFlowerFrogPriorCommit(edit, before)
            ? RebuildFlowerFrogAsync(before)
            : null;
        // Makes the awaits in PromoteFlowerFrogPreviewAsync happen once, though it can be called
        // up to three times.
        var registered = false;
        try
        {
            if (FlowerFrogSwitchMayConfirm(field) && !await PromoteFlowerFrogPreviewAsync()) return;
            Func<string>? draftNote = null;
            switch (field)
            {
                // Only on an applied edit; otherwise the click falls through as a plain edit.
                case "sh" or "lay" when ConfirmFlowerFrogSwitch():
                    var oldValues = FlowerFrogSwitchBaseline();
                    var from = TorviNia.Core.Templates.FlowerFrogParameterResolver.Style(oldValues);
                    var to = TorviNia.Core.Templates.FlowerFrogParameterResolver.Style(values);
                    var plan = await FlowerFrogSwitchPlanAsync(oldValues, to);
                    // When the step is already stale, no dialog is shown and confirmed stays
                    // false; otherwise only the "confirm" answer counts.
                    var confirmed = !ConfirmFlowerFrogSwitchContext()
                        && await AskFlowerFrogAsync(FlowerFrogArgumentText(plan.Title), CadTexts.Format("FlowerFrog.StyleChange.Body", _ffgName!), "confirm",
                            CadTexts.Format("FlowerFrog.StyleChange.Confirm", FlowerFrogStyleName(to)), [], [.. plan.Lines.Select(FlowerFrogPlateLine)]) == "confirm";
                    // Re-checks staleness after the dialog, since other steps may have run while
                    // it was open.
                    if (!await PromoteFlowerFrogPreviewAsync()) return;
                    if (!confirmed)
                    {
                        // On decline, the field goes back to its value before the click, unless
                        // the step went stale.
                        if (!ConfirmFlowerFrogSwitchContext()) await RestoreFlowerFrogFieldAsync(field, before);
                        return;
                    }
                    if (ConfirmFlowerFrogSwitchContext()) return;
                    // A plan that succeeds only sets a status note; otherwise the limited note is
                    // stored as a draft note after the build is scheduled.
                    if (plan.Ok)
                    {
                        _ffgNote = () => CadTexts.Format("FlowerFrog.StyleChange.Status", FlowerFrogStyleName(from) + " / " + FlowerFrogStyleName(to));
                        break;
                    }
                    draftNote = () => CadTexts.Format("FlowerFrog.StyleChange.Limited", FlowerFrogStyleName(from));
                    break;
                // Silent switch: only a status note.
                case "u.c" or "v.use" or "s.use" or "ob.use" or "g.on" or "c.on" when ConfirmFlowerFrogSwitch():
                    // Status lines are computed now from this click's values; the note reads them
                    // later.
                    var lines = FlowerFrogParameterResolver.UseSwitchLines(field, FlowerFrogParameterResolver.B(values, field));
                    _ffgNote = () => string.Join("\n", lines.Select(FlowerFrogArgumentText));
                    break;
                case "s.hole" when ConfirmFlowerFrogSwitch():
                    var holeKey = FlowerFrogParameterResolver.T(values, "s.hole");
                    // Hole detail is resolved now from the current values.
                    var hole = FlowerFrogHoles.ByKey(FlowerFrogHoles.Build(values), holeKey);
                    _ffgNote = () => CadTexts.Format("FlowerFrog.SlotHoleSwitch.Status", CadTexts["FlowerFrog.Hole." + holeKey] + CadTexts.Format("FlowerFrog.Hole.Detail", hole.D, FlowerFrogHolePitch(values, hole)));
                    break;
            }
            // Final staleness gate; a stale step changes nothing further.
            if (!await PromoteFlowerFrogPreviewAsync() || ConfirmFlowerFrogSwitchContext()) return;
            // New baseline is recorded before the build is scheduled.
            _ffgPriorInput = FlowerFrogValues();
            vm.RefreshResolution();
            RefreshFlowerFrogPanel();
            ScheduleFlowerFrogBuild();
            if (draftNote is not null)
            {
                _ffgSwitchDraftNote = (TorviNia.Core.Templates.CadTemplateInstance.Hash(FlowerFrogValues()), draftNote);
                // Shown immediately only when the resolution is already invalid.
                if (!vm.Resolution.IsValid) vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every exit, including stale and declined steps: it drops this step's entry,
            // completes the chain so the next step proceeds, and releases the hold.
            _ffgQueuedSteps.RemoveAll(step => step.Item1 == token);
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Switches only ask on an applied edit; before that the click is a plain edit.
        bool ConfirmFlowerFrogSwitch() => edit.IsApplied;

        // A switch is measured against the input as it stood before this click.
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> FlowerFrogSwitchBaseline() => before;

        // True once the edit or panel was replaced or the queue was reset under this step.
        bool ConfirmFlowerFrogSwitchContext() => !ReferenceEquals(edit, _ffgEdit) || !ReferenceEquals(vm, _ffgPanel)
            || generation != _ffgQueueGeneration;

        // The earlier queued step and the prior rebuild are awaited once; false when the step
        // went stale meanwhile.
        async Task<bool> PromoteFlowerFrogPreviewAsync()
        {
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !ConfirmFlowerFrogSwitchContext();
        }

        // The index gives each plan line a distinct automation id.
        DeskPlateLine FlowerFrogPlateLine(string line, int index) => new(
            CadTexts["FlowerFrog.StyleChange.Line"], FlowerFrogArgumentText(line), "Design.FlowerFrog.StyleChange." + index);
    }

    private async Task RestoreFlowerFrogFieldAsync(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        // Yields so the restore runs after the caller continues rather than inline.
        await Task.Yield();
        RestoreFlowerFrogField(field, before);
    }

    private void RestoreFlowerFrogField(
        string field,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
    {
        // No-op when the editor is closed or the snapshot lacks the field.
        if (_ffgEdit is not { } edit || _ffgPanel is null || !before.TryGetValue(field, out var value)) return;

        // Written through SetFlowerFrogValues, so the restore does not re-trigger the change
        // handler.
        SetFlowerFrogValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { [field] = value });
        edit.ResolveDraft(FlowerFrogTemplateDefinition.BaseOf(field));
        _ffgPriorInput = FlowerFrogValues();
        // If the restored values match the committed parameters, RestoreCommittedIfUnchanged
        // handles it and only eligibility and the panel refresh; otherwise a rebuild is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, FlowerFrogValues(), edit.Committed?.Parameters))
        { UpdateFlowerFrogEligibility(); RefreshFlowerFrogPanel(); return; }
        ScheduleFlowerFrogBuild();
    }

    private async Task<string?> AskFlowerFrogAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Id, string Label, string Accessible)> options, IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true, string? cancel = null)
    {
        // The serial goes to EndFlowerFrogConfirm in the finally, even when the dialog throws or
        // is cancelled.
        var serial = ++_ffgConfirmSerial;
        _ffgConfirming = true;
        _ffgDelay?.Cancel();
        var dialog = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel: cancel, confirmEnabled: confirmEnabled);
        _ffgConfirmTask = dialog;
        try { return await dialog; }
        finally { EndFlowerFrogConfirm(serial); }
    }
}
