/*
 * Handles edits to device-stand template fields in the CAD editor. Each field change may be queued
 * behind earlier pending steps, and may open a confirmation dialog for a structure, orientation,
 * usage or sizing switch. It then writes the resolved parameter values and schedules a rebuild. A
 * queue tail task, per-step hold names and token-tagged queued-step records tie each step to
 * cleanup in a finally block. A dialog serial lets only the latest dialog's close decide between
 * restoring the committed result and building again, and the remaining helpers build localized
 * dialog lines and map fields and tabs to a field group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Incremented for every queued step so each hold name is unique, e.g. two quick "ang" edits
    /// hold "ang#1" and "ang#2" and release them independently.
    /// </summary>
    private long _standHoldSerial;
    /// <summary>
    /// While set, field changes are ignored outright, before any queue bookkeeping or hold is
    /// taken.
    /// </summary>
    private bool _standUpdating;
    /// <summary>
    /// True from the moment a stand dialog opens until the latest one closes.
    /// </summary>
    private bool _standConfirming;
    /// <summary>
    /// Identifies the most recent dialog; a closing dialog whose serial no longer matches leaves
    /// the confirm state alone.
    /// </summary>
    private long _standConfirmSerial;
    /// <summary>
    /// Task of the dialog currently open, cleared together with the confirming flag.
    /// </summary>
    private Task<string> _standConfirmTask;
    /// <summary>
    /// Deferred status text, kept as a function so it reads the current localization when it is
    /// shown.
    /// </summary>
    private Func<string> _standNote;

    /// <summary>
    /// Returns before the try block when no edit or panel exists, so no hold is taken and no queue
    /// entry needs cleanup in that case.
    /// </summary>
    private async Task HandleDeviceStandFieldCoreAsync(string field)
    {
        if (_standUpdating || _standEdit is not { } edit || _standPanel is not { } vm)
            return;
        var values = DeviceStandValues();
        // The value each field had before this click; every restore path writes from this
        // snapshot, and the queue test compares against it.
        var before = DeviceStandInputBeforeClick(values);
        // Fields not listed in the group map keep the previous group, so "correction" leaves the
        // last group unchanged.
        _standLastFieldGroup = DeviceStandFieldGroup(field, _standLastFieldGroup);
        var structural = IsDeviceStandStructuralField(field);
        // A step is queued only on an applied edit, only when it is structural or a step is
        // already pending, and only when the value really changed ("correction" always counts as
        // changed); unchanged values run without waiting.
        var queued = edit.IsApplied
            && (structural || DeviceStandStepPending(edit, before))
            && (field == "correction" || before.TryGetValue(field, out var queuedBefore)
                && !Equals(queuedBefore, values[field]));
        // The previous queue tail is captured before this step replaces it, which makes steps
        // complete in click order.
        var earlier = queued ? _standStepQueue : null;
        // Continuations run asynchronously so completing this step in finally does not run the
        // next step inline on this stack.
        var done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Unique identity used to remove exactly this step's record from the queued-steps list
        // later.
        var token = new object();
        var hold = field + "#" + ++_standHoldSerial;
        // Captured so the queue wait can tell whether the queue was reset while this step was
        // waiting.
        var generation = _standQueueGeneration;
        if (done is not null)
        {
            _standStepQueue = done.Task;
            // Records old and new value for the field; fields absent from the before snapshot are
            // held but not recorded.
            if (before.TryGetValue(field, out var queuedOld))
                _standQueuedSteps.Add((token, field, queuedOld, values[field]));
            // Holds the edit under this step's name until the finally block releases it.
            edit.HoldStep(hold);
        }
        // A prior commit of the before values starts only when nothing earlier is still running,
        // so it never overlaps an unfinished step.
        var priorCommit = queued && (earlier is null || earlier.IsCompleted) && NeedsDeviceStandPriorCommit(edit, before)
            ? RebuildDeviceStandAsync(before) : null;
        // A started rebuild counts as the earlier step, so every queue wait below also waits for it.
        earlier = priorCommit ?? earlier;
        var registered = false;
        try
        {
        // Fields that may open a dialog skip this wait so the question can appear while earlier
        // steps run; each of them waits after its answer instead. A false result (queue reset or
        // stale edit) abandons the step.
        if (!DeviceStandSwitchMayConfirm(field) && !await WaitStandQueueAsync(earlier, edit, generation))
            return;
        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        bool confirmed;
        switch (field)
        {
            // The switch cases run only for an applied edit; otherwise these fields fall to
            // default, which changes nothing for them.
            case "struct"
                when edit.IsApplied:
                {
                    var oldStructure = DeviceStandParameterResolver.E(before, "struct");
                    var newStructure = DeviceStandParameterResolver.E(values, "struct");
                    // The switch is computed from fresh values, not the captured ones, because
                    // earlier steps may have changed them meanwhile.
                    var change = DeviceStandParameterResolver.SwitchStructure(DeviceStandValues(), newStructure);
                    confirmed = await ConfirmDeviceStandStructureAsync(change, oldStructure, newStructure);
                    // Waiting after the answer still keeps click order; a declined switch restores
                    // the old value unless the edit became stale during the dialog.
                    if (!await WaitStandQueueAsync(earlier, edit, generation)) return;
                    if (!confirmed)
                    {
                        if (!IsStandEditStale(edit)) await RestoreDeviceStandFieldAsync(field, before);
                        return;
                    }
                    if (IsStandEditStale(edit)) return;
                    ApplyDeviceStandValues(change.Values, updates);
                    _standNote = () => CadTexts["DeviceStand.Host.StepApplying"];
                    break;
                }
            case "orient"
                when edit.IsApplied:
                {
                    var oldOrientation = DeviceStandParameterResolver.E(before, "orient");
                    var newOrientation = DeviceStandParameterResolver.E(values, "orient");
                    var change = DeviceStandParameterResolver.SwitchOrientation(DeviceStandValues(), newOrientation);
                    var options = change.Options;
                    var choice = await AskDeviceStandAsync(CadTexts["DeviceStand.OrientChange.Title"],
                        CadTexts.Format("DeviceStand.OrientChange.Body", _standName,
                            DeviceStandChoiceName("orient", oldOrientation),
                            DeviceStandChoiceName("orient", newOrientation)),
                        options[0].Code, DeviceStandOptionText(options[0]),
                        options.Skip(1).Select(option => (option.Code, CadTexts[$"DeviceStand.Orient.{option.Code}"],
                            CadTexts[$"DeviceStand.Orient.{option.Code}.Gloss"])),
                        DeviceStandSwitchDetails("Orient", change));
                    if (!await WaitStandQueueAsync(earlier, edit, generation)) return;
                    // A closed dialog or an unknown code matches no option, so it is treated like
                    // a decline and the old orientation is restored.
                    var selected = options.FirstOrDefault(option => option.Code == choice);
                    if (selected is null)
                    {
                        if (!IsStandEditStale(edit)) await RestoreDeviceStandFieldAsync(field, before);
                        return;
                    }
                    if (IsStandEditStale(edit)) return;
                    ApplyDeviceStandValues(selected.Values, updates);
                    _standNote = () => CadTexts["DeviceStand.Host.OptionApplying"];
                    break;
                }
            case "usage"
                when edit.IsApplied:
                {
                    var oldUsage = DeviceStandParameterResolver.E(before, "usage");
                    var newUsage = DeviceStandParameterResolver.E(values, "usage");
                    var change = DeviceStandParameterResolver.SwitchUsage(DeviceStandValues(), newUsage);
                    var options = change.Options;
                    // With exactly one option the dialog is skipped and that option applies
                    // directly.
                    var choice = options.Count == 1 ? options[0].Code : await AskDeviceStandAsync(
                        CadTexts["DeviceStand.UsageChange.Title"],
                        CadTexts.Format("DeviceStand.UsageChange.Body", _standName,
                            DeviceStandChoiceName("usage", oldUsage),
                            DeviceStandChoiceName("usage", newUsage)),
                        options[0].Code, DeviceStandOptionText(options[0]),
                        options.Skip(1).Select(option => (option.Code, CadTexts[$"DeviceStand.Usage.{option.Code}"],
                            CadTexts[$"DeviceStand.Usage.{option.Code}.Gloss"])),
                        DeviceStandSwitchDetails("Usage", change));
                    if (!await WaitStandQueueAsync(earlier, edit, generation)) return;
                    var selected = options.FirstOrDefault(option => option.Code == choice);
                    if (selected is null)
                    {
                        if (!IsStandEditStale(edit)) await RestoreDeviceStandFieldAsync(field, before);
                        return;
                    }
                    if (IsStandEditStale(edit)) return;
                    ApplyDeviceStandValues(selected.Values, updates);
                    _standNote = () => CadTexts["DeviceStand.Host.OptionApplying"];
                    break;
                }
            case "sizing"
                when edit.IsApplied:
                {
                    var oldSizing = DeviceStandParameterResolver.E(before, "sizing");
                    var newSizing = DeviceStandParameterResolver.E(values, "sizing");
                    var change = DeviceStandParameterResolver.SwitchSizing(DeviceStandValues(), newSizing);
                    // The dialog opens only when the switch would overwrite fields: a null or
                    // empty Overwrite list confirms without asking.
                    var confirm = !(change.Overwrite?.Count > 0) || await AskDeviceStandAsync(
                        CadTexts["DeviceStand.SizingChange.Title"],
                        CadTexts.Format("DeviceStand.SizingChange.Body", _standName,
                            DeviceStandChoiceName("sizing", oldSizing),
                            DeviceStandChoiceName("sizing", newSizing),
                            string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                                change.Overwrite.Select(DeviceStandFieldLabel))),
                        "confirm", CadTexts["DeviceStand.SizingChange.Confirm"], [],
                        details: DeviceStandSwitchDetails("Sizing", change)) == "confirm";
                    if (!await WaitStandQueueAsync(earlier, edit, generation)) return;
                    confirmed = confirm;
                    if (!confirmed)
                    {
                        if (!IsStandEditStale(edit)) await RestoreDeviceStandFieldAsync(field, before);
                        return;
                    }
                    if (IsStandEditStale(edit)) return;
                    ApplyDeviceStandValues(change.Values, updates);
                    _standNote = () => CadTexts["DeviceStand.Host.InputApplying"];
                    break;
                }
            // The mode switch is evaluated against a model of the current values; if that model is
            // invalid, the last result or committed parameters stand in.
            case "DbMode" or "liftMode" when edit.IsApplied:
            {
                var value = DeviceStandParameterResolver.E(values, field);
                var target = field == "DbMode" ? "Db" : "lift";
                // Prefers the latest build result over the committed one.
                var result = _standResult ?? edit.Committed;
                var current = DeviceStandValues();
                var model = DeviceStandParameterResolver.Evaluate(current);
                if (!model.IsValid && result is not null)
                    model = DeviceStandParameterResolver.Evaluate(result.Parameters);
                var next = DeviceStandParameterResolver.SwitchMode(current, target, value, model);
                // A null switch means no mode change is possible, and the field is reverted with a
                // status message instead of building.
                if (next is null)
                {
                    await RefuseDeviceStandStepAsync(vm, field, before,
                        () => CadTexts["DeviceStand.Host.NoModeChange"]);
                    return;
                }
                ApplyDeviceStandValues(next, updates);
                // Only a switch to "manual" leaves a note.
                if (value == "manual")
                    _standNote = () => CadTexts["DeviceStand.Host.EditsPad"];
                break;
            }
            default:
            {
                // Editing a sizing field by hand on an applied edit marks it manual so later
                // sizing switches treat it as user input.
                if (DeviceStandTemplateDefinition.SizingKeys.Contains(field) && edit.IsApplied)
                {
                    ApplyDeviceStandValues(DeviceStandParameterResolver.MarkManual(values, field), updates);
                }
                break;
            }
        }
        // This wait covers the paths that did not wait yet; it also stops the step when the edit
        // went stale after a dialog.
        if (!await WaitStandQueueAsync(earlier, edit, generation) || IsStandEditStale(edit))
            return;
        if (updates.Count > 0)
            SetDeviceStandValues(updates);
        // The snapshot is taken after the updates so the next click's before values include them.
        _standPriorInput = DeviceStandValues();
        vm.RefreshResolution();
        ScheduleDeviceStandBuild();
        }
        finally
        {
            // The finally block runs on every return inside try, including declines and queue
            // aborts, so the record, the queue tail and the hold are always cleaned up.
            _standQueuedSteps.RemoveAll(item => ReferenceEquals(item.Token, token));
            // Completing the task releases the next queued step waiting on it.
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }
    }

    /// <summary>
    /// Reverts a refused field and shows the reason both in the panel status and as the stand note.
    /// </summary>
    private async Task RefuseDeviceStandStepAsync(TemplateSettingsViewModel vm, string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before, Func<string> reason)
    {
        // Yielding moves the revert out of the current field-change call so the written value is
        // not immediately overridden.
        await Task.Yield();
        // Drops the revert if another panel replaced this one during the yield.
        if (!ReferenceEquals(vm, _standPanel))
            return;
        RestoreDeviceStandField(field, before);
        vm.SetLocalizedStatus(reason);
        _standNote = reason;
    }

    /// <summary>
    /// Same deferral as the refusal path, without a status message.
    /// </summary>
    private async Task RestoreDeviceStandFieldAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield();
        RestoreDeviceStandField(field, before);
    }

    /// <summary>
    /// A field missing from the before snapshot is left as it is.
    /// </summary>
    private void RestoreDeviceStandField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_standEdit is not { } edit || _standPanel is null
            || !before.TryGetValue(field, out var value))
            return;
        SetDeviceStandValues(new Dictionary<string, TemplateParameterValue> { [field] = value });
        // Clears any draft state for the field after its old value is written back.
        edit.ResolveDraft(field);
        _standPriorInput = DeviceStandValues();
        // When the restored values equal the committed parameters, the committed result is reused
        // and no rebuild is scheduled.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit,
            DeviceStandValues(), edit.Committed?.Parameters))
        {
            UpdateDeviceStandEligibility();
            RefreshDeviceStandPanel();
            return;
        }
        ScheduleDeviceStandBuild();
    }

    /// <summary>
    /// Opening a dialog sets the confirming state and cancels the pending delay; the finally block
    /// clears that state even when the dialog throws.
    /// </summary>
    private async Task<string> AskDeviceStandAsync(string title, string body, string confirmKey,
        string confirmText, IEnumerable<(string Name, string Heading, string Text)> options,
        IEnumerable<DeskPlateLine> details = null, bool confirmEnabled = true)
    {
        // Nested or overlapping dialogs each get their own serial, e.g. serial 3 closing after 4
        // opened changes nothing.
        var serial = ++_standConfirmSerial;
        _standConfirming = true;
        _standDelay?.Cancel();
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options,
            details, confirmEnabled: confirmEnabled);
        _standConfirmTask = task;
        try { return await task; }
        finally { EndDeviceStandConfirm(serial); }
    }

    private void EndDeviceStandConfirm(long serial)
    {
        if (serial != _standConfirmSerial) return;
        _standConfirming = false;
        _standConfirmTask = null;
        if (_standEdit is not { } edit || _standPanel is not { } vm)
            return;
        // Only a settled edit is re-evaluated: no draft errors, no deferred drafts, an idle queue,
        // and a Draft or Stale state; otherwise whatever is running decides the next build.
        var stable = edit.DraftErrors.Count == 0 && _standDeferredDrafts.Count == 0
            && !DeviceStandQueueBusy && edit.State is
                TemplateEditState.Draft or TemplateEditState.Stale;
        if (!stable)
            return;
        // Values matching the committed parameters report the same committed version and stop the
        // building indicator instead of rebuilding.
        if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, DeviceStandValues(),
            edit.Committed?.Parameters))
        {
            vm.IsBuilding = false;
            vm.SetStatusResource("DeviceStand.Host.SameInput", edit.Committed.ResultVersion);
            UpdateDeviceStandEligibility();
            RefreshDeviceStandPanel();
            return;
        }
        ScheduleDeviceStandBuild();
    }

    /// <summary>
    /// Asks to switch structure and returns true only when the dialog returns "confirm".
    /// </summary>
    private async Task<bool> ConfirmDeviceStandStructureAsync(DeviceStandSwitch change,
        string from, string to)
    {
        var toRoles = DeviceStandTemplateDefinition.Members(to);
        var result = _standResult ?? _standEdit?.Committed;
        var document = _session.Document;
        // A switch is marked unsafe when a committed output whose role is in the target structure
        // still exists in the document and is selected or active; only then is the confirm button
        // disabled.
        var unsafePartMove = _standEdit?.IsApplied == true && result is not null
            && result.Outputs.Where(output => toRoles.Contains(output.Role))
                .Any(output => document.Items?.Any(item => item.Id == output.ItemId) == true
                    && (_selectedDesignItemIds.Contains(output.ItemId)
                        || document.ActiveItemId == output.ItemId));
        var details = DeviceStandSwitchDetails("Struct", change);
        // The numbering line is added whenever the member lists differ in count or order.
        if (DeviceStandTemplateDefinition.Members(from).Count != toRoles.Count
            || !DeviceStandTemplateDefinition.Members(from).SequenceEqual(toRoles))
        {
            details.Add(new DeskPlateLine(CadTexts["DeviceStand.Host.Change.numbering"],
                CadTexts["DeviceStand.Host.Switch.Numbering"],
                "Design.DeviceStand.StructChange.Numbering"));
        }
        details.Add(new DeskPlateLine(CadTexts["DeskPlate.Switch.Affected"],
            CadTexts[unsafePartMove ? "DeskPlate.Switch.AffectedUnsafe" : "DeskPlate.Switch.AffectedSafe"],
            "Design.DeviceStand.StructChange.Affected"));
        var body = CadTexts.Format(unsafePartMove ? "DeviceStand.StructChange.BodyUnsafe" : "DeviceStand.StructChange.Body",
            _standName, DeviceStandStructureName(from), DeviceStandStructureName(to));
        return await AskDeviceStandAsync(CadTexts["DeviceStand.StructChange.Title"], body,
            "confirm", CadTexts["DeviceStand.StructChange.Confirm"], [], details: details,
            confirmEnabled: !unsafePartMove) == "confirm";
    }

    /// <summary>
    /// The index in each automation id keeps ids distinct when two lines share a code.
    /// </summary>
    private List<DeskPlateLine> DeviceStandSwitchDetails(string kind, DeviceStandSwitch change)
        => change.Lines.Select((line, index) => new DeskPlateLine(
            CadTexts["DeviceStand.Host.Change." + line.Code], DeviceStandSwitchLineText(line),
            $"Design.DeviceStand.{kind}Change.{index}.{line.Code}")).ToList();

    /// <summary>
    /// Option codes without their own text fall back to the generic confirm text.
    /// </summary>
    private string DeviceStandOptionText(DeviceStandSwitchOption option) => option.Code switch
    {
        "port-follow" => CadTexts.Format("DeviceStand.Host.Option.PortFollow", DeviceStandChoiceName("chg.edge", option.Args[0])),
        "port-reassign" => CadTexts.Format("DeviceStand.Host.Option.PortReassign", DeviceStandChoiceName("chg.edge", option.Args[0])),
        "usage-only" => CadTexts["DeviceStand.Host.Option.UsageOnly"],
        "usage-preset" => CadTexts["DeviceStand.Host.Option.UsagePreset"],
        _ => CadTexts["DeviceStand.Host.Option.Confirm"]
    };
    /// <summary>
    /// Unknown line codes are shown as the raw code so an unmapped line still appears.
    /// </summary>
    private string DeviceStandSwitchLineText(DeviceStandSwitchLine line)
    {
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        var none = CadTexts["Template.None"];
        // Role lists arrive pipe-joined; an empty string shows the "none" text, and empty entries
        // such as in "a||b" are dropped before the names are joined.
        string Roles(string joined) => joined.Length == 0 ? none
            : string.Join(separator, joined.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(DeviceStandRoleName));
        var args = line.Args;
        return line.Code switch
        {
            "struct" => CadTexts.Format("DeviceStand.Host.Switch.Struct",
                DeviceStandStructureName(args[0]), DeviceStandStructureName(args[1]),
                Roles(args[2]), Roles(args[3])),
            "struct-members" => CadTexts.Format("DeviceStand.Host.Switch.Members", Roles(args[0]), Roles(args[1])),
            "struct-s02-on" => CadTexts.Format("DeviceStand.Host.Switch.S02On", args[0], args[1], args[2]),
            "struct-s02-off" => CadTexts.Format("DeviceStand.Host.Switch.S02Off", args[0]),
            "struct-s03-on" => CadTexts.Format("DeviceStand.Host.Switch.S03On", args[0], args[1], args[2]),
            "struct-s03-off" => CadTexts["DeviceStand.Host.Switch.S03Off"],
            "struct-back" => CadTexts["DeviceStand.Host.Switch.Back"],
            "orient-size" => CadTexts.Format("DeviceStand.Host.Switch.OrientSize",
                args[0], args[1], args[2], args[3], args[4], args[5], args[6]),
            "orient-landscape" => CadTexts["DeviceStand.Host.Switch.Landscape"],
            "orient-port" => CadTexts.Format("DeviceStand.Host.Switch.Port",
                DeviceStandChoiceName("chg.edge", args[0]), DeviceStandChoiceName("chg.edge", args[1]),
                DeviceStandChoiceName("chg.edge", args[2])),
            "orient-port-side" => CadTexts.Format("DeviceStand.Host.Switch.PortSide",
                DeviceStandChoiceName("chg.edge", args[0]), DeviceStandChoiceName("chg.edge", args[1]),
                DeviceStandChoiceName("chg.edge", args[2])),
            "orient-screen" => CadTexts["DeviceStand.Host.Switch.Screen"],
            "usage-phone" => CadTexts["DeviceStand.Host.Switch.UsagePhone"],
            "usage-tablet" => CadTexts.Format("DeviceStand.Host.Switch.UsageTablet", args[0], args[1], args[2]),
            "usage-preset-struct" => CadTexts.Format("DeviceStand.Host.Switch.UsagePresetStruct",
                DeviceStandStructureName(args[0]), DeviceStandStructureName(args[1]),
                Roles(args[2]), Roles(args[3])),
            "sizing-field" => CadTexts.Format("DeviceStand.Host.Switch.SizingField",
                DeviceStandFieldLabel(args[0]), args[1], args[2]),
            "sizing-same" => CadTexts["DeviceStand.Host.Switch.SizingSame"],
            _ => line.Code
        };
    }

    /// <summary>
    /// Uses the label from the open panel when the field is present there, otherwise the localized
    /// field key, falling back to the resolver's label.
    /// </summary>
    private string DeviceStandFieldLabel(string id)
        => _standPanel?.Fields.TryGetValue(id, out var field) == true ? field.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(DeviceStandSettingsPresentation.Definition.AutomationPrefix, id),
                DeviceStandParameterResolver.Label(id));

    /// <summary>
    /// Maps a settings tab to a field group: "stand" to structure, "charging" to charging, any
    /// other tab to fit.
    /// </summary>
    private static string DeviceStandTabGroup(string tab) => tab switch
    {
        "stand" => "structure",
        "charging" => "charging",
        _ => "fit"
    };

    /// <summary>
    /// Arms are tested top to bottom, so "liftMode" is charging and "DbMode" is structure; a field
    /// matching no arm keeps the current group.
    /// </summary>
    private static string DeviceStandFieldGroup(string field, string current) => field switch
    {
        "dW" or "dH" or "dT" or "dR" or "ang" or "gap" or "angMode" or "orient" or "usage" => "fit",
        _ when field.StartsWith("scr.", StringComparison.Ordinal) || field.StartsWith("cam.", StringComparison.Ordinal) => "fit",
        _ when field.StartsWith("chg.", StringComparison.Ordinal) || field is "lift" or "liftMode" => "charging",
        "Ws" or "Ls" or "ts" or "cc" or "Db" or "tb" or "rb" or "wb" or "mr" or "tr" or "mf" or "tl" or "hl"
            or "ra" or "tx" or "dx" or "tp" or "dj" or "wt" or "ct" or "bh" or "ws2" or "DbMode" or "struct"
            or "sizing" or "tlip" or "Lins" or "eEnd" => "structure",
        _ when field.StartsWith("pad.", StringComparison.Ordinal) => "structure",
        _ => current
    };

    /// <summary>
    /// Reacts only to a tab change on the current panel with a selected tab, then updates the
    /// viewport dimensions for the new group.
    /// </summary>
    private void DeviceStandPanelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || !ReferenceEquals(sender, _standPanel)
            || _standPanel?.SelectedTab is not { } tab) return;
        _standLastFieldGroup = DeviceStandTabGroup(tab.Id);
        RefreshViewportDimensions();
    }
}
