/*
 * Tube cap panel edits are turned into steps that can queue behind unfinished rebuilds, pass
 * through a confirmation dialog for family, basis and use switches, and are then written back
 * before a rebuild is scheduled. Steps chain through _tcapStepQueue: each step captures the task
 * of the step before it and awaits it. _tcapQueuedSteps holds each step's before and after values
 * so a later step can work out the input it started from. _tcapUpdating marks writes made by this
 * code so the panel's change events do not re-enter the handler. _tcapPriorInput is the baseline
 * of the last settled input, and the captured queue generation lets a waiting step drop its work
 * once IsTubeCapEditStale reports the edit has moved on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// TubeCapValues and SetTubeCapValues dereference this panel directly, so their callers check
    /// that it is set first.
    /// </summary>
    private TemplateSettingsViewModel? _tcapPanel;
    /// <summary>
    /// Opening a confirmation dialog cancels this source, so a timer-driven result cannot land
    /// while the user is still answering.
    /// </summary>
    private CancellationTokenSource? _tcapDelay;
    /// <summary>
    /// Holds the task of the newest queued step; each new queued step captures it as the task to
    /// await and then replaces it with its own completion task.
    /// </summary>
    private Task? _tcapStepQueue;
    /// <summary>
    /// Set when a step registers; while true, the next change counts as pending if
    /// NeedsTubeCapPriorCommit still reports a commit is needed.
    /// </summary>
    private bool _tcapLastStepStructural;
    /// <summary>
    /// Only increments, so each hold key "field#n" is unique even when one field changes
    /// repeatedly.
    /// </summary>
    private long _tcapHoldSerial;
    /// <summary>
    /// Each step captures this at its start and passes it to IsTubeCapEditStale after every await.
    /// </summary>
    private long _tcapQueueGeneration;
    /// <summary>
    /// True only while SetTubeCapValues writes fields, so the change events raised by those writes
    /// are ignored by both entry points and the core handler.
    /// </summary>
    private bool _tcapUpdating;
    private bool _tcapConfirming;
    /// <summary>
    /// Incremented for each dialog; the value taken when the dialog opens is handed to
    /// EndTubeCapConfirm when it closes.
    /// </summary>
    private long _tcapConfirmSerial;
    private Task<string>? _tcapConfirmTask;
    /// <summary>
    /// A deferred note set after a confirmed switch, so its status text is formatted only when
    /// read.
    /// </summary>
    private Func<string>? _tcapNote;
    /// <summary>
    /// Live values as of the last settled change or restore; the next step's before values are
    /// computed from this baseline.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _tcapPriorInput;

    /// <summary>取出画布回写的当前值</summary>
    private Dictionary<string, TemplateParameterValue> TubeCapValues()
    {
        // Returns a new ordinal-keyed dictionary on each call, so a caller can keep it as a
        // snapshot while fields go on changing.
        return _tcapPanel.Fields.ToDictionary(
            p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    }

    /// <summary>抓取画布框里未确状态。字段读取产出新值，这些原文仍可显示和保存。</summary>
    private Dictionary<string, string> TubeCapRawInputs()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without an edit or a panel the result is empty, not null.
        if (_tcapEdit is not { } edit || _tcapPanel is not { } vm) return raw;
        // Only fields that have a draft error and non-null raw text are captured; all other fields
        // are left to their parsed values.
        foreach (var key in edit.DraftErrors.Keys)
        {
            if (vm.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text) raw[key] = text;
        }
        return raw;
    }

    /// <summary>渲染值:只覆盖引擎回写的数值</summary>
    private void SetTubeCapValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Writing a field raises its change event, which TubeCapFieldChanged ignores while this
        // flag is set.
        _tcapUpdating = true;
        try
        {
            foreach (var (name, value) in values)
            {
                if (!_tcapPanel.Fields.TryGetValue(name, out var field)) continue;
                var vfield = field.Parameter;
                // Only values that differ are written, so unchanged fields raise no event; integer
                // values go into NumericValue, and value kinds not matched here are ignored.
                switch (value)
                {
                    case TemplateNumberValue n when vfield.NumericValue != n.Value: vfield.NumericValue = n.Value; break;
                    case TemplateIntegerValue i when vfield.NumericValue != i.Value: vfield.NumericValue = i.Value; break;
                    case TemplateTextValue t when vfield.TextValue != t.Value: vfield.TextValue = t.Value; break;
                    case TemplateEnumValue en when vfield.SelectedOption != en.Value: vfield.SelectedOption = en.Value; break;
                    case TemplateBooleanValue b when vfield.BooleanValue != b.Value: vfield.BooleanValue = b.Value; break;
                }
            }
        }
        finally { _tcapUpdating = false; }
        // Runs after the flag is cleared, once per call, even when no field changed.
        _tcapPanel.RefreshResolution();
    }

    /// <summary>用户改动参数后交给异步处理</summary>
    private void TubeCapFieldChanged(object? sender, string field)
    {
        // Drops changes raised by this code's own writes, and any change that arrives before an
        // edit and a panel exist.
        if (_tcapUpdating || _tcapEdit is null || _tcapPanel is null) return;
        // The task is discarded; HandleTubeCapFieldChangedAsync reports the filtered exception
        // kinds, and other kinds are not caught there.
        _ = HandleTubeCapFieldChangedAsync(field);
    }

    /// <summary>缩放条只敲一步:带上敲之前那格的原值,给队里这一步当回退</summary>
    private void TubeCapStepChanged(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // The before map holds the cell's value from before the click and replaces the computed
        // baseline for this step.
        if (_tcapUpdating || _tcapEdit is null || _tcapPanel is null) return;
        _ = HandleTubeCapFieldChangedAsync(field, before);
    }

    private async Task HandleTubeCapFieldChangedAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Only the four filtered exception kinds become a failure status on the panel, and only if
        // a panel exists.
        try { await HandleTubeCapFieldCoreAsync(field, clickBefore); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _tcapPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// These fields may open a dialog, so the core handler waits on earlier steps only after the
    /// switch has been computed and answered.
    /// </summary>
    private static bool TubeCapSwitchMayConfirm(string field)
    {
        return field == "style" || field == "fit.by" || field == "pl.by" || field == "t.use";
    }

    /// <summary>会改模板图样的字段</summary>
    internal static bool IsTubeCapStructuralField(string field)
    {
        // Once the edit is applied, a structural field always takes the queued path and ends the
        // edit when its step registers.
        return field switch
        {
            "style" or "pl.by" or "ld.on" or "t.use" or "t.src" or "t.sec" or "t.end"
                or "fit.by" or "t.lsEnd" or "tr.n" or "evidence" or "correction"
                or "applyTrial" => true,
            _ => false
        };
    }

    /// <summary>这些字段一次会带动多个参数</summary>
    private static bool IsTubeCapMultiField(string field)
    {
        // For these fields the step diff scans every live key, and the queue check skips comparing
        // the field's own before and after values.
        return field switch
        {
            "correction" or "applyTrial" or "fit.by" or "pl.by" or "t.use" or "style" or "evidence" => true,
            _ => false
        };
    }

    private Dictionary<string, TemplateParameterValue> TubeCapInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // Uses the live values when no baseline has been taken yet.
        var fallback = _tcapPriorInput ?? values;
        // With no queued steps the baseline is returned as is, without a copy.
        if (_tcapQueuedSteps.Count == 0) return fallback;
        // Later steps overwrite earlier ones: from a baseline a=1 and queued after values a=2 then
        // a=3, the result is a=3.
        var input = new Dictionary<string, TemplateParameterValue>(fallback, StringComparer.Ordinal);
        // 叠上队中待定各步的 after 值
        foreach (var step in _tcapQueuedSteps) foreach (var (k, v) in step.Item4) input[k] = v;
        return input;
    }

    /// <summary>队里还排着没落实的重建</summary>
    private bool TubeCapQueueBusy =>
        _tcapQueuedSteps.Count > 0 || _tcapStepQueue is { IsCompleted: false };

    /// <summary>队里还有未落实的步,或上一步是结构改动且仍需先提交</summary>
    private bool TubeCapStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // True while a step is queued or running, or while the last step was structural and its
        // before values still need a commit.
        return TubeCapQueueBusy
            || (_tcapLastStepStructural && NeedsTubeCapPriorCommit(edit, before));
    }

    /// <summary>这一跳的差集:改动的几个参数的 before/after;before 里没有的参数跳过</summary>
    private static (Dictionary<string, TemplateParameterValue> Before,
        Dictionary<string, TemplateParameterValue> After)
        TubeCapStepChanges(string field, IReadOnlyDictionary<string, TemplateParameterValue> before,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A name is added to both maps or to neither; an empty result means no queue entry is
        // made.
        var b = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var a = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // 可选参数连同它的组标识一起记
        var names = IsTubeCapMultiField(field)
            ? (IEnumerable<string>)values.Keys
            : (TubeCapTemplateDefinition.IsOptional(TubeCapTemplateDefinition.BaseOf(field))
                ? new[] { TubeCapTemplateDefinition.BaseOf(field),
                    TubeCapTemplateDefinition.SetId(TubeCapTemplateDefinition.BaseOf(field)) }
                : new[] { field });
        // Names missing from either map are skipped. For a single field x with before x=5 and live
        // x=5, x is still recorded as 5→5. For the multi field style, a key k at 1→1 is skipped
        // and 1→2 is recorded.
        foreach (var name in names)
        {
            if (before.TryGetValue(name, out var oldValue) && values.TryGetValue(name, out var newValue)
                && (name == field || !Equals(oldValue, newValue)))
            {
                b[name] = oldValue;
                a[name] = newValue;
            }
        }
        return (b, a);
    }

    private async Task HandleTubeCapFieldCoreAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // The pattern matches copy the edit and panel into locals that every later await and local
        // function uses.
        if (_tcapUpdating || _tcapEdit is not { } edit || _tcapPanel is not { } vm) return;

        // These live values are the after side of this step; WaitTubeCapEarlierAsync reassigns
        // them once earlier steps have run.
        var values = TubeCapValues();
        // 这趟动参数之前的值
        var before = clickBefore is null
            ? TubeCapInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        // Draft bookkeeping and group tracking use the base name, while the switch and queue logic
        // use the field name as raised.
        var draftField = TubeCapTemplateDefinition.BaseOf(field);
        _tcapLastFieldGroup = TubeCapFieldGroup(draftField, _tcapLastFieldGroup);
        var structural = IsTubeCapStructuralField(field);
        // 队里还压着没落实的步，或用户刚动了结构字段：要排队
        var queued = edit.IsApplied
            && (structural || TubeCapStepPending(edit, before))
            && (!IsTubeCapMultiField(field) ? before.TryGetValue(field, out var preChange) && !Equals(preChange, values[field]) : true);
        // Captured before _tcapStepQueue is replaced below, so the step waits on its predecessor
        // and not on itself.
        var earlier = queued ? _tcapStepQueue : null;
        // Continuations run asynchronously, so completing this in finally cannot run the next step
        // inline inside this step's cleanup.
        var stepDone = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity of this step's queue entry; the entry is found and removed by reference.
        var token = new object();
        var hold = $"{field}#{++_tcapHoldSerial}";
        var generation = _tcapQueueGeneration;
        if (stepDone is not null)
        {
            // From here on, later changes queue behind this step.
            _tcapStepQueue = stepDone.Task;
            // 差集只取实际敲动的几个参数
            var (stepBefore, stepAfter) = TubeCapStepChanges(field, before, values);
            // An empty diff adds no entry, so later steps have nothing of this step to fold.
            if (stepBefore.Count > 0) _tcapQueuedSteps.Add((token, field, stepBefore, stepAfter));
            // The hold is released when the step registers and again in finally, which covers
            // returns before registration.
            edit.HoldStep(hold);
        }
        // 前面没有排着的步时，先把上一步提交
        var priorCommit = queued && (earlier is null || earlier.IsCompleted)
            && NeedsTubeCapPriorCommit(edit, before)
            ? RebuildTubeCapAsync(before) : null;
        // Set once WaitTubeCapEarlierAsync has run to the end; after that, calls to it return true
        // at once.
        var registered = false;

        try
        {
            // 不弹确认框的字段先等前面排着的步
            if (!TubeCapSwitchMayConfirm(field)
                && !await WaitTubeCapEarlierAsync(earlier)) return;

            // Collects only values that differ from the live ones; it stays empty when no switch
            // case applies.
            var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            switch (field)
            {
                // 切形体族:先在后台算出改族结果,再确认
                case "style":
                    {
                        // A switch whose value did not really change falls through to the common
                        // write-back with nothing added.
                        if (!TubeCapSwitchApplies(field, before, values)) break;
                        var to = TubeCapParameterResolver.E(values, "style");
                        var prior = TubeCapValues();
                        // The family change is computed on the thread pool from a snapshot, so
                        // panel edits made meanwhile do not affect it.
                        var change = await Task.Run(() =>
                            TubeCapParameterResolver.StyleChange(prior, to));
                        // When busy, no dialog opens and ok is false; the answer counts only if
                        // the dialog returns the "confirm" key.
                        bool ok = !_tcapBusy && await AskTubeCapAsync(
                            CadTexts.Format("TubeCap.StyleChange.Title",
                                TubeCapChoiceName("style", change.From), TubeCapChoiceName("style", to)),
                            CadTexts.Format("TubeCap.StyleChange.Body", _tcapName),
                            "confirm", CadTexts.Format("TubeCap.StyleChange.Confirm", TubeCapChoiceName("style", to)),
                            [], TubeCapStyleDetails(change)) == "confirm";
                        // Waiting after the dialog lets earlier steps finish while the user
                        // answers; values then refresh before the draft is compared.
                        if (!await WaitTubeCapEarlierAsync(earlier)) return;
                        if (!ok)
                        {
                            // A declined change restores the old family unless busy; in either
                            // case the new family is not written.
                            if (!_tcapBusy)
                                await RestoreTubeCapFieldAsync(field, before);
                            return;
                        }
                        if (_tcapBusy) return;
                        // Only draft entries that differ from the refreshed live values are added
                        // to updates.
                        ApplyTubeCapValues(change.Draft, ref updates);
                        // The issue heads are joined now; the note only chooses between the done
                        // text and the draft text.
                        var firstIssues = string.Join(CadTexts["TubeCap.Arg.ClauseSeparator"],
                            change.FirstIssues.Select(i => TubeCapIssueHead(i.Code, i.Message)));
                        _tcapNote = () => change.FirstIssues.Count == 0
                            ? CadTexts.Format("TubeCap.StyleChange.Done", TubeCapChoiceName("style", to))
                            : CadTexts.Format("TubeCap.StyleChange.DoneDraft", TubeCapChoiceName("style", to),
                                firstIssues);
                        break;
                    }
                // 板位参照切换
                case "fit.by" or "pl.by":
                    {
                        if (!TubeCapSwitchApplies(field, before, values)) break;
                        // Both basis switches are computed synchronously from a fresh snapshot and
                        // the field's new enum value.
                        var change = field is "fit.by"
                            ? TubeCapParameterResolver.FitBasisSwitch(
                                TubeCapValues(), TubeCapParameterResolver.E(values, field))
                            : TubeCapParameterResolver.PlateBasisSwitch(
                                TubeCapValues(), TubeCapParameterResolver.E(values, field));
                        // A rejected switch shows its message and restores the field; nothing is
                        // applied.
                        if (!change.Ok)
                        {
                            await RejectTubeCapSwitchAsync(change);
                            return;
                        }
                        // Only a switch that changes geometry asks for confirmation; otherwise the
                        // step just waits on earlier steps.
                        if (change.ChangesGeometry)
                        {
                            // 会改几何时先确认
                            bool ok = !_tcapBusy && await AskTubeCapAsync(CadTexts["TubeCap.Basis.GeometryTitle"],
                                TubeCapBasisText(change), "confirm", CadTexts["TubeCap.Basis.GeometryConfirm"], []) == "confirm";
                            if (!await WaitTubeCapEarlierAsync(earlier)) return;
                            if (!ok)
                            {
                                if (!_tcapBusy)
                                    await RestoreTubeCapFieldAsync(field, before);
                                return;
                            }
                        }
                        else if (!await WaitTubeCapEarlierAsync(earlier)) return;
                        if (_tcapBusy) return;
                        ApplyTubeCapValues(change.Changes, ref updates);
                        // An empty Code gives an empty note.
                        _tcapNote = () => change.Code.Length == 0 ? "" : TubeCapBasisText(change);
                        break;
                    }
                // 使用方式切换
                case "t.use":
                    {
                        if (!TubeCapSwitchApplies(field, before, values)) break;
                        // The switch reads the field as a boolean.
                        var change = TubeCapParameterResolver.TubeUseSwitch(
                            TubeCapValues(), TubeCapParameterResolver.B(values, field));
                        if (!change.Ok)
                        {
                            await RejectTubeCapSwitchAsync(change);
                            return;
                        }
                        // Only a conversion asks for confirmation.
                        if (change.Converts)
                        {
                            // 要转换时先确认
                            bool ok = !_tcapBusy && await AskTubeCapAsync(CadTexts["TubeCap.Use.TubeTitle"],
                                TubeCapBasisText(change), "confirm", CadTexts["TubeCap.Use.ConvertConfirm"], []) == "confirm";
                            if (!await WaitTubeCapEarlierAsync(earlier)) return;
                            if (!ok)
                            {
                                if (!_tcapBusy)
                                    await RestoreTubeCapFieldAsync(field, before);
                                return;
                            }
                        }
                        else if (!await WaitTubeCapEarlierAsync(earlier)) return;
                        // Busy is checked again after each wait, because it can change during an
                        // await.
                        if (_tcapBusy) return;
                        ApplyTubeCapValues(change.Changes, ref updates);
                        _tcapNote = () => change.Code.Length == 0 ? "" : TubeCapBasisText(change);
                        break;
                    }
            }

            // For fields that already registered this returns at once; for switches that broke out
            // early, this is their first wait.
            if (!await WaitTubeCapEarlierAsync(earlier)) return;
            if (_tcapBusy) return;

            // 回写→基线→面板→重建
            if (updates.Count > 0) SetTubeCapValues(updates);
            // Taken after the write-back, so the next step's before values include the switch's
            // dependent changes.
            _tcapPriorInput = TubeCapValues();
            // 切形体族后重填选项
            if (field == "style") FillTubeCapStyleChoices(vm);
            vm.RefreshResolution();
            RefreshTubeCapPanel();
            // The build is scheduled last, after the panel shows the final values.
            ScheduleTubeCapBuild();
        }
        finally
        {
            // Removes this step's diff on every exit (completion, early return or exception), so
            // later steps stop folding it.
            _tcapQueuedSteps.RemoveAll(s => ReferenceEquals(s.Token, token));
            // Lets the next queued step's wait go on, whatever path this step took.
            stepDone?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Registers this step at most once. A queued step first waits for the prior commit and
        // the earlier step, folds the queued values from the newest down to its own entry over
        // the live ones and rebuilds when needed; then the draft is resolved, a structural step
        // ends the edit and the hold is released. False once the edit moved on while waiting.
        async Task<bool> WaitTubeCapEarlierAsync(Task? earlierStep)
        {
            // Makes repeat calls from the switch cases and the common path return at once after
            // the first.
            if (registered) return true;
            if (queued)
            {
                if (priorCommit is not null)
                {
                    var prior = priorCommit;
                    // Cleared before the await, so the commit is awaited only once.
                    priorCommit = null;
                    await prior;
                    if (IsTubeCapEditStale(edit, vm, generation)) return false;
                }
                // Awaited only while still running; a finished step needs no wait.
                if (earlierStep is not null && !earlierStep.IsCompleted)
                {
                    await earlierStep;
                    if (IsTubeCapEditStale(edit, vm, generation)) return false;
                }
                // Starts from live values, which now include the earlier steps' results.
                var merged = TubeCapValues();
                int index = _tcapQueuedSteps.FindIndex(s => ReferenceEquals(s.Token, token));
                // Folding from newest to oldest lets this step's own before win: with this step x
                // 1→2, a later step x 2→3 and live x=3, the fold gives x=2 and then x=1.
                for (int i = _tcapQueuedSteps.Count - 1; i >= Math.Max(index, 0); i--)
                    foreach (var (key, value) in _tcapQueuedSteps[i].Item3)
                        merged[key] = value;
                // When the entry was removed or never added, the field's before value is used for
                // it.
                if (index < 0 && !IsTubeCapMultiField(field) && before.TryGetValue(field, out var committed))
                    merged[field] = committed;
                // A multi field with no entry skips this rebuild.
                if ((index >= 0 || !IsTubeCapMultiField(field)) && NeedsTubeCapPriorCommit(edit, merged))
                {
                    await RebuildTubeCapAsync(merged);
                    if (IsTubeCapEditStale(edit, vm, generation)) return false;
                }
                // Refreshed so ApplyTubeCapValues and the common path compare against the values
                // after the rebuild.
                values = TubeCapValues();
            }
            registered = true;
            // Clears the base field's draft and resolves it; a structural step then ends the edit.
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            if (structural) edit.EndEdit();
            _tcapLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }

        // True only when the field has both a before and a live value and they differ.
        static bool TubeCapSwitchApplies(string name, IReadOnlyDictionary<string, TemplateParameterValue> was,
            IReadOnlyDictionary<string, TemplateParameterValue> now)
            => was.TryGetValue(name, out var from) && now.TryGetValue(name, out var to) && !Equals(from, to);

        // Adds only keys that are new or whose value differs from the live one.
        void ApplyTubeCapValues(IReadOnlyDictionary<string, TemplateParameterValue> next, ref Dictionary<string, TemplateParameterValue> pending)
        {
            // Compares against the captured values variable, which WaitTubeCapEarlierAsync may
            // have refreshed.
            foreach (var (key, value) in next)
                if (!values.TryGetValue(key, out var current) || !Equals(current, value))
                    pending[key] = value;
        }

        // A rejected switch never goes through: the message shows while the edit is current, and
        // the field is restored once this step has registered and the edit is still current.
        async Task RejectTubeCapSwitchAsync(TubeCapBasisChange change)
        {
            // The answer to the message is ignored; it only informs.
            if (!IsTubeCapEditStale(edit, vm, generation))
                await AskTubeCapAsync(CadTexts["TubeCap.Basis.RejectTitle"], TubeCapBasisText(change),
                    "keep", CadTexts["TubeCap.Basis.Keep"], []);
            if (!await WaitTubeCapEarlierAsync(earlier)) return;
            if (!IsTubeCapEditStale(edit, vm, generation))
                await RestoreTubeCapFieldAsync(field, before);
        }
    }

    /// <summary>
    /// Rows are yielded lazily, so their texts are built when the dialog enumerates them. The
    /// section, mount, size and pending rows appear only when their condition holds.
    /// </summary>
    private IEnumerable<DeskPlateLine> TubeCapStyleDetails(TubeCapStyleChange change)
    {
        yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Members"],
            CadTexts.Format("TubeCap.StyleChange.MembersValue",
                TubeCapChoiceName("style", change.From), TubeCapChoiceName("style", change.To)),
            "Design.TubeCap.StyleChange.Members");
        yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Kept"],
            CadTexts["TubeCap.StyleChange.KeptValue"], "Design.TubeCap.StyleChange.Kept");
        if (change.SectionChanges)
            yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Section"],
                CadTexts[TubeCapTemplateDefinition.IsSquare(change.To)
                    ? "TubeCap.StyleChange.SectionToSquare" : "TubeCap.StyleChange.SectionToRound"],
                "Design.TubeCap.StyleChange.Section");
        if (change.MountChanges)
            yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Mount"],
                CadTexts[TubeCapTemplateDefinition.IsCap(change.To)
                    ? "TubeCap.StyleChange.MountToCap" : "TubeCap.StyleChange.MountToPlug"],
                "Design.TubeCap.StyleChange.Mount");
        yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Dormant"],
            CadTexts["TubeCap.StyleChange.DormantValue"], "Design.TubeCap.StyleChange.Dormant");
        if (change.EnvelopeBefore is { } before && change.EnvelopeAfter is { } after)
            yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Size"],
                CadTexts.Format("TubeCap.StyleChange.SizeValue", TcT3(before), TcT3(after)),
                "Design.TubeCap.StyleChange.Size");
        yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Trials"],
            CadTexts["TubeCap.StyleChange.TrialsValue"], "Design.TubeCap.StyleChange.Trials");
        yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Result"],
            change.ResultValid ? CadTexts["TubeCap.StyleChange.ResultValid"]
                : CadTexts.Format("TubeCap.StyleChange.ResultDraft",
                    string.Join(CadTexts["TubeCap.Arg.ClauseSeparator"],
                        change.FirstIssues.Select(i => TubeCapIssueHead(i.Code, i.Message)))),
            "Design.TubeCap.StyleChange.Result");
        if (change.DormantPending.Count > 0)
            yield return new DeskPlateLine(CadTexts["TubeCap.StyleChange.Pending"],
                string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                    change.DormantPending.Select(TubeCapFieldLabel).Distinct()),
                "Design.TubeCap.StyleChange.Pending");
    }

    private string TubeCapBasisText(TubeCapBasisChange change)
    {
        // An empty code gives empty text, which the notes treat as "no note".
        if (change.Code.Length == 0) return "";
        var parts = new List<string> { TubeCapIssueText(change.Code, change.Message) };
        // A null Extra counts as having no extra entries.
        foreach (var (code, ids) in change.Extra ?? Array.Empty<(string, IReadOnlyList<string>)>())
            parts.Add(TubeCapIssueText(System.Text.RegularExpressions.Regex.Replace(code, @"\.\d+$", ""),
                TubeCapParameterResolver.Phrase(code, ids.ToArray<object>())));
        return string.Join(CadTexts["TubeCap.Arg.ClauseSeparator"], parts);
    }

    /// <summary>把字段写回切换前的值</summary>
    private async Task RestoreTubeCapFieldAsync(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        await Task.Yield(); // 让阻塞该更新完成的字段提交畅通
        RestoreTubeCapField(field, before);
    }

    private void RestoreTubeCapField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Does nothing without an edit, a panel, or a before value for the field.
        if (_tcapEdit is not { } edit || _tcapPanel is null || !before.TryGetValue(field, out var old)) return;
        // The write goes through SetTubeCapValues, so it raises no new step.
        SetTubeCapValues(new Dictionary<string, TemplateParameterValue> { [field] = old });
        edit.ResolveDraft(TubeCapTemplateDefinition.BaseOf(field));
        // The restored value becomes the new baseline.
        _tcapPriorInput = TubeCapValues();
        if (field == "style")
        {
            // 形体族变了,重填选项
            if (_tcapPanel is { } panel) FillTubeCapStyleChoices(panel);
        }
        // If RestoreCommittedIfUnchanged reports that the restored values match the committed
        // parameters, the panel refreshes without a rebuild; otherwise a build is scheduled.
        if (edit.IsApplied
            && RestoreCommittedIfUnchanged(edit, TubeCapValues(), edit.Committed?.Parameters))
        {
            UpdateTubeCapEligibility();
            RefreshTubeCapPanel();
            return;
        }
        ScheduleTubeCapBuild();
    }

    private async Task<string?> AskTubeCapAsync(string title, string body, string confirmKey, string confirmText,
        IEnumerable<(string Text, string Key, string Value)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // The serial taken here identifies this dialog when EndTubeCapConfirm runs.
        var serial = ++_tcapConfirmSerial;
        _tcapConfirming = true;
        // 确认框是交互的一部分；点确认，不能让防抖时基算出的结果顶撞用户刚说"好"
        _tcapDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
        _tcapConfirmTask = ask;
        // Returns the key of the chosen action, which callers compare with their confirm key;
        // finally ends the confirmation with this dialog's serial even if the dialog throws.
        try { return await ask; }
        finally { EndTubeCapConfirm(serial); }
    }
}
