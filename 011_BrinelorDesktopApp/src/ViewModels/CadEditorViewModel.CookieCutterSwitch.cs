/*
 * Handles Cookie Cutter field edits, preset choices and library choices, and asks the user to
 * confirm structure and source switches before they stick. A field edit on an applied session
 * becomes a step chained behind the previous one through _ccsStepQueue. The step records its
 * before and after values, holds the session step, and re-checks after every await that the
 * session, panel and queue generation are unchanged. Preset and library changes build a draft,
 * compare it canonically with the current fields, ask, and write it only if the fields did not
 * move while the window was open. AskCookieCutterAsync and EndCookieCutterConfirm bracket each
 * confirmation window by serial. _ccsPriorInput holds the last accepted input, which the next
 * switch plan is judged against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Cookie Cutter の操作解釈<br/>
/// Interpretation of Cookie Cutter operations
/// </summary>
/// <remarks>
/// 欄の変更・構成プリセットの選択・固定ライブラリの選択を確認付きで反映するメソッド群を定義する。
/// Defines the methods that commit field edits, preset choices and fixed-library choices,
/// with confirmation where needed.
/// </remarks>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Incremented once per field step so hold names stay unique, such as "mt#3" and then "mt#4",
    /// and each HoldStep pairs with exactly one ReleaseStep.
    /// </summary>
    private long _ccsHoldSerial;
    /// <summary>
    /// Set when a confirmation window opens and cleared only when the latest confirmation ends.
    /// </summary>
    private bool _ccsConfirming;
    /// <summary>
    /// Dialog task of the latest confirmation; it is cleared together with _ccsConfirming.
    /// </summary>
    private Task<string>? _ccsConfirmTask;
    /// <summary>
    /// Pairs the hash of the field values after a switch whose plan was not Ok with the note made
    /// for that switch.
    /// </summary>
    private (string, Func<string>)? _ccsSwitchDraftNote;
    /// <summary>
    /// Last accepted input. When null, the current fields stand in as the baseline.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _ccsPriorInput;

    /// <summary>
    /// 反映前の入力から値の変更を抜き出す<br/>
    /// Picks the value changes from input before commit
    /// </summary>
    /// <param name="field">変更された内部フィールド名</param>
    /// <param name="before">反映前の値</param>
    /// <param name="values">新しい値</param>
    /// <returns>反映前と新しい値のフィールド別差分</returns>
    /// <remarks>
    /// 任意入力の欄は、その欄と組の番号の欄を差分に含める。
    /// Optional fields include their set id field in the difference.
    /// </remarks>
    private static (Dictionary<string, TemplateParameterValue> Before, Dictionary<string, TemplateParameterValue> New) CookieCutterStepChanges(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Ordinal comparers make field keys match exactly, with case counted.
        var oldValues = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var newValues = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var draftField = CookieCutterTemplateDefinition.BaseOf(field);
        // Picks the keys to compare. A multi field uses every current key. An optional field uses
        // its base field and that field's set id field. Any other field uses only itself.
        var fields = IsCookieCutterMultiField(field)
            ? values.Keys
            : CookieCutterTemplateDefinition.IsOptional(draftField)
                ? new[] { draftField, CookieCutterTemplateDefinition.SetId(draftField) }
                : new[] { field };
        foreach (var key in fields)
        {
            // A key missing from either side gives no entry, so a field that did not exist before
            // the click is never recorded.
            if (!before.TryGetValue(key, out var oldValue) || !values.TryGetValue(key, out var newValue))
                continue;
            // The clicked field is kept even when its value is equal. Other keys are kept only
            // when they changed, so an optional field whose set id stayed the same yields just the
            // field itself.
            if (key == field || !Equals(oldValue, newValue))
            {
                oldValues[key] = oldValue;
                newValues[key] = newValue;
            }
        }
        // The caller queues the step only when this difference is non-empty.
        return (oldValues, newValues);
    }

    /// <summary>
    /// 欄ひとつの値をドラフトへ反映する共通処理<br/>
    /// Commits one field value into the draft in common processing
    /// </summary>
    /// <param name="field">欄名</param>
    /// <param name="clickBefore">操作直前の値で、省略時は変更時点の値</param>
    /// <remarks>
    /// 適用済み版への変更は順番待ちに積む。大分類と出処の切替は確認を経て、断られたら欄を戻す。
    /// Changes to an applied version are queued.<br/>
    /// Structure and source switches ask for confirmation and restore the field when declined.
    /// </remarks>
    private async Task HandleCookieCutterFieldCoreAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        // Does nothing while _ccsUpdating is set or when there is no session or panel. It captures
        // edit and vm so later checks can tell whether they were replaced.
        if (_ccsUpdating
            || _ccsEdit is not { } edit
            || _ccsPanel is not { } vm)
            return;
        var values = CookieCutterValues();
        // Uses the click-time values when the caller gives them, copied with an ordinal comparer;
        // otherwise the values before the click are derived from the current fields.
        var before = clickBefore is null
            ? CookieCutterInputBeforeClick(values)
            : new Dictionary<string, TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
        var draftField = CookieCutterTemplateDefinition.BaseOf(field);
        _ccsLastFieldGroup = CookieCutterFieldGroup(draftField, _ccsLastFieldGroup);
        var structural = IsCookieCutterStructuralField(field);
        // Queues only on an applied session, only for a structural field or when a step is already
        // pending, and only when the value really moved. A non-multi field reselected to the same
        // value is not queued.
        var queued = edit.IsApplied
                     && (structural || CookieCutterStepPending(edit, before))
                     && (IsCookieCutterMultiField(field)
                         || before.TryGetValue(field, out var clickValue)
                         && !Equals(clickValue, values[field]));
        // Captures the old queue tail before it is replaced, so this step waits on the one ahead.
        var earlier = queued ? _ccsStepQueue : null;
        // Asynchronous continuations keep the TrySetResult in finally from running the next queued
        // step inline.
        TaskCompletionSource? done = queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        // Identity marker that lets finally remove only this step's entry from _ccsQueuedSteps.
        var token = new object();
        var hold = $"{field}#{++_ccsHoldSerial}";
        // If the queue generation moves on during an await, this step counts as superseded.
        var generation = _ccsQueueGeneration;
        if (done is not null)
        {
            // Becomes the new queue tail before any await, so a later edit chains behind this one.
            _ccsStepQueue = done.Task;
            var (oldStep, newStep) = CookieCutterStepChanges(field, before, values);
            if (oldStep.Count > 0)
                _ccsQueuedSteps.Add((token, field, oldStep, newStep));
            // Released in finally on every path, including early returns.
            edit.HoldStep(hold);
        }
        // Starts a rebuild from the values before the click only when the step is queued, nothing
        // unfinished is ahead of it, and the session needs a prior commit.
        var priorCommit = queued && earlier is null or { IsCompleted: true } && NeedsCookieCutterPriorCommit(edit, before)
            ? RebuildCookieCutterAsync(before)
            : null;
        // Ensures the earlier step and the prior commit are awaited at most once, whichever call
        // reaches them first.
        bool registered = false;
        try
        {
            // Fields that never confirm wait for the queue here. Switch fields wait later, after
            // the window, so the question opens without waiting on earlier steps.
            if (!CookieCutterSwitchMayConfirm(field)
                && !await ReadyAfterPriorCommitAsync())
                return;
            Func<string>? draftNote = null;
            switch (field)
            {
                // 大分類と固定ライブラリの出処
                case "mt":
                case "o.src":
                {
                    // An unmoved field skips the switch and falls through to the common refresh.
                    if (!ApplyCookieCutterAllowed())
                        break;
                    var prior = CookieCutterPriorInput(edit);
                    var to = ChoiceText(values, field);
                    // The plan compares the last accepted input against the new choice, not the
                    // values before the click.
                    var plan = await CookieCutterSwitchPlanAsync(prior, field, to);
                    // A superseded step shows no window and counts as declined. The check after it
                    // then returns.
                    var confirmed = !CookieCutterStepSuperseded()
                                    && await AskCookieCutterAsync(
                                        CookieCutterArgumentText(plan.Title),
                                        CadTexts.Format("Design.CookieCutter.Switch.Body", _ccsName),
                                        "confirm",
                                        CadTexts.Format("Design.CookieCutter.Switch.Confirm", CookieCutterChoiceName(field, to)),
                                        Array.Empty<(string, string, string?)>(),
                                        plan.Lines.Select((line, i) => CookieCutterSwitchLine(line, i)).ToArray(),
                                        true,
                                        null) == "confirm";
                    if (!await ReadyAfterPriorCommitAsync())
                        return;
                    // A decline restores the field to its value before the click, unless a newer
                    // step already owns the fields.
                    if (!confirmed)
                    {
                        if (!CookieCutterStepSuperseded())
                            await RestoreCookieCutterFieldAsync(field, before);
                        return;
                    }
                    if (CookieCutterStepSuperseded())
                        return;
                    InvalidateCookieCutterImport();
                    var from = ChoiceText(prior, field);
                    // Notes are stored as delegates, so their text is formatted when read. An Ok
                    // plan records a from-to history note. Any other plan keeps a draft note for
                    // later.
                    if (plan.Ok)
                        _ccsNote = () => CadTexts.Format(
                                             "Design.History.Choice",
                                             CookieCutterChoiceName(field, from),
                                             CookieCutterChoiceName(field, to))
                                         + CookieCutterStepAdoptionNote(edit.Committed?.ResultVersion);
                    else
                        draftNote = () => CadTexts.Format("Design.CookieCutter.Host.Returned", _ccsName)
                                          + CookieCutterStepAdoptionNote(edit.Committed?.ResultVersion);
                    break;
                }
                // 使用の切替
                case "m.use":
                case "sp.use":
                case "ob.use":
                case "hd.use":
                case "tr.use":
                    if (ApplyCookieCutterAllowed())
                    {
                        // The use switch lines go into the history note under the field's label.
                        var (_, useLines) = CookieCutterParameterResolver.UseSwitch(
                            field,
                            CookieCutterParameterResolver.Flag(values, field, false));
                        _ccsNote = () => CadTexts.Format("Design.History.Dimension", CookieCutterFieldLabel(field))
                                         + Environment.NewLine
                                         + string.Join(Environment.NewLine, useLines);
                    }
                    break;
            }
            // A final check, because the awaits above may have let the session, panel or queue
            // change.
            if (!await ReadyAfterPriorCommitAsync() || CookieCutterStepSuperseded())
                return;
            // The accepted input becomes the baseline for the next switch.
            _ccsPriorInput = CookieCutterValues();
            vm.RefreshResolution();
            RefreshCookieCutterPanel();
            ScheduleCookieCutterBuild();
            if (draftNote is not null)
            {
                // The note is tied to the hash of the values now in the fields. It is appended to
                // the status only when the resolution is invalid.
                _ccsSwitchDraftNote = (CadTemplateInstance.Hash(CookieCutterValues()), draftNote);
                if (!vm.Resolution.IsValid)
                    vm.AppendLocalizedStatus(draftNote);
            }
        }
        finally
        {
            // Runs on every exit: it drops this step's diff, lets the next queued step proceed and
            // releases the hold.
            _ccsQueuedSteps.RemoveAll(x => x.Item1 == token);
            done?.TrySetResult();
            edit.ReleaseStep(hold);
        }

        // Waits for the earlier step and the prior commit on the first call only. Each call then
        // reports whether the step is still current.
        async Task<bool> ReadyAfterPriorCommitAsync()
        {
            if (!registered)
            {
                registered = true;
                if (earlier is not null) await earlier.ConfigureAwait(true);
                if (priorCommit is not null) await priorCommit.ConfigureAwait(true);
            }
            return !CookieCutterStepSuperseded();
        }

        // The step is stale once the session or panel is replaced or the queue generation moves on.
        bool CookieCutterStepSuperseded()
            => !ReferenceEquals(_ccsEdit, edit) || !ReferenceEquals(_ccsPanel, vm) || _ccsQueueGeneration != generation;

        // The clicked field really moved from its value before the click.
        bool ApplyCookieCutterAllowed()
            => !before.TryGetValue(field, out var old) || !Equals(old, values[field]);

        // The input a switch is judged against: the last accepted input, else the fields now.
        Dictionary<string, TemplateParameterValue> CookieCutterPriorInput(TemplateEditSession<CadPartSetTemplateInstance> session)
            => _ccsPriorInput ?? CookieCutterValues();

        // The index gives each detail line its own key suffix.
        DeskPlateLine CookieCutterSwitchLine(string line, int index)
            => new(CadTexts["Design.CookieCutter.Switch.Line"], CookieCutterArgumentText(line), "Design.CookieCutter.Switch.Line." + index);
    }

    /// <summary>
    /// 欄を反映前の値へ戻す非同期処理<br/>
    /// Returns a field to its value before commit in asynchronous processing
    /// </summary>
    /// <param name="field">戻す欄</param>
    /// <param name="before">戻す対象に使う反映前の値</param>
    private async Task RestoreCookieCutterFieldAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Yields so the restore runs in a later continuation instead of inline in the handler.
        await Task.Yield();
        RestoreCookieCutterField(field, before);
    }

    /// <summary>
    /// 欄を反映前の値へ戻す<br/>
    /// Returns a field to its value before commit
    /// </summary>
    /// <param name="field">戻す欄</param>
    /// <param name="before">戻す対象に使う反映前の値</param>
    private void RestoreCookieCutterField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        // Nothing to restore when there is no session or panel, or the field had no value before.
        if (_ccsEdit is not { } e || _ccsPanel is null || !before.TryGetValue(field, out var value))
            return;
        // Writes back only that one field and leaves the rest as they are.
        SetCookieCutterValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = value,
        });
        // Resolves the draft for the field's base name before taking the new baseline.
        e.ResolveDraft(CookieCutterTemplateDefinition.BaseOf(field));
        _ccsPriorInput = CookieCutterValues();
        if (e.IsApplied)
        {
            // If the restored fields equal the committed parameters, the committed state is kept
            // and no build is scheduled. Otherwise a build is scheduled.
            if (RestoreCommittedIfUnchanged(e, CookieCutterValues(), e.Committed?.Parameters))
            {
                UpdateCookieCutterEligibility();
                RefreshCookieCutterPanel();
                return;
            }
        }
        ScheduleCookieCutterBuild();
    }

    /// <summary>
    /// 確認を待つ状態を明示して確認窓を開く<br/>
    /// Shows the confirmation window with the waiting state explicit
    /// </summary>
    /// <param name="title">見出し</param>
    /// <param name="body">本文</param>
    /// <param name="confirmKey">確定に使うキー</param>
    /// <param name="confirmText">確定の文言</param>
    /// <param name="options">選択肢</param>
    /// <param name="details">明細の行</param>
    /// <param name="confirmEnabled">確定できるか</param>
    /// <param name="cancel">取り消しの文言</param>
    /// <returns>選ばれた結果</returns>
    /// <remarks>
    /// 開く前に遅延中の処理を取り消し、窓が閉じたら確認を終える。
    /// Cancels the pending delay before opening and ends confirmation when the window closes.
    /// </remarks>
    private async Task<string> AskCookieCutterAsync(
        string title,
        string body,
        string confirmKey,
        string confirmText,
        IEnumerable<(string Tag, string Label, string? Note)> options,
        IEnumerable<DeskPlateLine>? details = null,
        bool confirmEnabled = true,
        string? cancel = null)
    {
        // Each window gets a serial, so a newer window makes the end of an older one a no-op.
        var serial = ++_ccsConfirmSerial;
        _ccsConfirming = true;
        // Cancels the pending delay so nothing delayed fires while the window is open.
        _ccsDelay?.Cancel();
        // The dialog takes cancel before confirmEnabled, so the argument order here differs from
        // this method's parameters.
        var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details,
            cancel, confirmEnabled, null);
        _ccsConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            // Runs even when the dialog task throws, so the confirming state never stays set.
            EndCookieCutterConfirm(serial);
        }
    }

    /// <summary>
    /// 確認窓の終了で確認を閉じ保留の再生成を始める<br/>
    /// Ends confirmation on window closure and starts the deferred rebuild
    /// </summary>
    /// <param name="serial">確認の番号</param>
    private void EndCookieCutterConfirm(long serial)
    {
        // Ignores an older window that closes after a newer one opened.
        if (serial != _ccsConfirmSerial)
            return;
        _ccsConfirming = false;
        _ccsConfirmTask = null;
        if (_ccsEdit is not { } edit || _ccsPanel is null)
            return;
        // Rebuilds only when the draft has no errors, no drafts are deferred, the queue is idle,
        // and the state is Draft or Stale. Otherwise it only refreshes the panel.
        if (edit.DraftErrors.Count == 0
            && _ccsDeferredDrafts.Count == 0
            && !CookieCutterQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            if (edit.IsApplied)
            {
                // 適用済みと同じ入力なら再生成を始めない
                if (RestoreCommittedIfUnchanged(edit, CookieCutterValues(), edit.Committed?.Parameters))
                {
                    // Same input as applied: it clears the building flag and reports the committed
                    // result version instead of rebuilding.
                    _ccsPanel.IsBuilding = false;
                    _ccsPanel.SetStatusResource(
                        "Design.CookieCutter.Host.SameInput",
                        edit.Committed.ResultVersion);
                    UpdateCookieCutterEligibility();
                    RefreshCookieCutterPanel();
                    return;
                }
            }
            ScheduleCookieCutterBuild();
            return;
        }
        RefreshCookieCutterPanel();
    }

    /// <summary>
    /// 構成プリセットを確認付きで切り替える<br/>
    /// Switches structure presets after confirmation
    /// </summary>
    /// <param name="presetId">プリセットの番号</param>
    /// <returns>非同期処理</returns>
    public async Task ChangeCookieCutterPresetAsync(string presetId)
    {
        // An unknown preset id is ignored.
        if (_ccsEdit is not { } edit
            || _ccsPanel is not { } vm
            || !CookieCutterTemplateDefinition.PresetIds.Contains(presetId))
            return;
        // A field with input still pending is located instead, and no switch happens.
        var pending = CookieCutterPendingInput(edit);
        if (pending is not null)
        {
            CookieCutterLocate(pending);
            return;
        }
        // The session is checked again after the gate, because the gate awaits.
        if (!await PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.Preset"])
            || edit != _ccsEdit)
            return;
        var before = CookieCutterValues();
        var plan = CookieCutterParameterResolver.PresetSwitch(
            before,
            presetId,
            CookieCutterAssetText,
            IsCookieCutterImportPending,
            CookieCutterSwitchEvaluate);
        // A preset that leaves the fields canonically unchanged reports a status and opens no
        // window.
        if (CookieCutterParameterResolver.Canonical(plan.Draft) == CookieCutterParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Preset.Same"]);
            return;
        }
        // A decline, or a session or panel replaced while the window was open, ends the switch.
        if (await AskCookieCutterAsync(
                CookieCutterArgumentText(plan.Title),
                CadTexts.Format("Design.CookieCutter.Preset.Body", _ccsName),
                "confirm",
                CadTexts.Format(
                    "Design.CookieCutter.Preset.Confirm",
                    CookieCutterPresetName(presetId)),
                Array.Empty<(string, string, string?)>(),
                plan.Lines.Select((line, i) => new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Preset.Line"],
                    CookieCutterArgumentText(line),
                    "Design.CookieCutter.Preset.Line." + i)).ToArray(),
                true,
                null) != "confirm"
            || edit != _ccsEdit
            || vm != _ccsPanel)
            return;
        // Refuses the switch if input became pending or the fields changed while the window was
        // open, because the plan was built from the old values.
        if (CookieCutterPendingInput(edit) is not null
            || CookieCutterParameterResolver.Canonical(CookieCutterValues())
            != CookieCutterParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Preset.Stale"]);
            return;
        }
        InvalidateCookieCutterImport();
        SetCookieCutterValues(plan.Draft);
        vm.RefreshResolution();
        _ccsNote = () => CadTexts.Format(
                             "Design.CookieCutter.Host.PresetChanged",
                             CookieCutterPresetName(presetId));
        // Records the step with the values from before the switch.
        CookieCutterStepChanged("preset", before);
    }

    /// <summary>
    /// 固定ライブラリへ確認付きで置き換える<br/>
    /// Replaces the main part with a fixed library entry after confirmation
    /// </summary>
    /// <param name="key">固定ライブラリの鍵</param>
    /// <param name="structure">合わせて選ぶ大分類（S01・S02）</param>
    /// <returns>非同期処理</returns>
    public async Task ChangeCookieCutterLibraryAsync(string key, string? structure = null)
    {
        // Ignores a key with no library entry and any fixture entry.
        if (_ccsEdit is not { } edit
            || _ccsPanel is not { } vm
            || CookieCutterTemplateDefinition.LibraryEntry(key) is not { IsFixture: false } entry)
            return;
        var pending = CookieCutterPendingInput(edit);
        if (pending is not null)
        {
            CookieCutterLocate(pending);
            return;
        }
        if (!await PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.Library"])
            || edit != _ccsEdit)
            return;
        var before = CookieCutterValues();
        // Copies the current fields with the source set to the library. The structure is set only
        // for S01 or S02.
        var draft = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
        {
            ["o.src"] = new TemplateEnumValue("lib"),
        };
        if (structure is "S01" or "S02")
            draft["mt"] = new TemplateEnumValue(structure);
        var plan = CookieCutterParameterResolver.DimensionSwitch(
            before,
            "o.lib",
            key,
            CookieCutterSwitchEvaluate);
        // Takes the plan's draft, then copies the source and structure choices back over it, so
        // the source stays the library and the structure stays as chosen or as before.
        var chosen = draft;
        draft = new Dictionary<string, TemplateParameterValue>(plan.Draft, StringComparer.Ordinal);
        foreach (var field in new[] { "o.src", "mt" })
            draft[field] = chosen[field];
        // A set entry with readable outer text forces S02 and adopts the set. A null result from
        // adoption keeps the draft unchanged.
        if (entry.IsSet && entry.SetId is { } libraryId
                        && CookieCutterAssetText(entry.OuterFile) is { } outerText)
        {
            var innerText = entry.InnerFile is { } innerFile ? CookieCutterAssetText(innerFile) : null;
            draft["mt"] = new TemplateEnumValue("S02");
            draft = CookieCutterParameterResolver.AdoptSet(draft, libraryId, outerText, innerText) ?? draft;
        }
        if (CookieCutterParameterResolver.Canonical(draft) == CookieCutterParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Library.Same"]);
            return;
        }
        // The preview starts from the plan's lines. A structure change puts its own switch line
        // first.
        var preview = new List<string>(plan.Lines);
        if (CookieCutterParameterResolver.Structure(draft) != CookieCutterParameterResolver.Structure(before))
            preview.Insert(0, CookieCutterParameterResolver.DimensionSwitch(
                before,
                "mt",
                CookieCutterParameterResolver.Structure(draft),
                null).Lines[0]);
        if (await AskCookieCutterAsync(
                CookieCutterArgumentText(plan.Title),
                CadTexts.Format("Design.CookieCutter.Library.Body", _ccsName),
                "confirm",
                CadTexts.Format(
                    "Design.CookieCutter.Library.Confirm",
                    CookieCutterLibraryName(key)),
                Array.Empty<(string, string, string?)>(),
                preview.Select((line, i) => new DeskPlateLine(
                    CadTexts["Design.CookieCutter.Switch.Line"],
                    CookieCutterArgumentText(line),
                    "Design.CookieCutter.Library.Line." + i)).ToArray(),
                true,
                null) != "confirm"
            || edit != _ccsEdit
            || vm != _ccsPanel)
            return;
        // Uses the preset's stale text for the same case: fields that moved while the window was
        // open.
        if (CookieCutterPendingInput(edit) is not null
            || CookieCutterParameterResolver.Canonical(CookieCutterValues())
            != CookieCutterParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Preset.Stale"]);
            return;
        }
        InvalidateCookieCutterImport();
        SetCookieCutterValues(draft);
        vm.RefreshResolution();
        _ccsNote = () => CadTexts.Format(
                             "Design.CookieCutter.Host.LibraryChanged",
                             CookieCutterLibraryName(key));
        CookieCutterStepChanged("library", before);
    }

    /// <summary>
    /// 切り替え案の寸法と誤りを求める<br/>
    /// Evaluates dimensions and errors for a switch plan
    /// </summary>
    /// <remarks>
    /// 評価が入力の誤りで失敗したら、寸法も誤りもない結果を返す。
    /// Returns an empty result when evaluation fails on invalid input.
    /// </remarks>
    private CookieCutterSwitchEvaluation CookieCutterSwitchEvaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            // Evaluates through the cache with the current device. This call cannot be cancelled.
            var result = CookieCutterEvaluator.EvaluateCached(
                CookieCutterInputsSync(values),
                CookieCutterCurrentDevice(),
                CancellationToken.None);
            // Dimensions come only from a drawable result; otherwise they are null.
            var dims = result.Drawable ? (IReadOnlyList<double>?)result.EnvelopeSize : null;
            var errors = new List<string>();
            // Each error is cut to its head text.
            errors.AddRange(result.Errors.Select(x => CookieCutterParameterResolver.Head(x.Message)));
            return new CookieCutterSwitchEvaluation(dims, errors);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return new CookieCutterSwitchEvaluation(null, Array.Empty<string>());
        }
    }

    /// <summary>
    /// 欄を<paramref name="to"/>へ切り替えた場合の切り替え案を求める<br/>
    /// Computes the switch plan for setting a field to <paramref name="to"/>
    /// </summary>
    /// <remarks>
    /// 切り替え前後の入力の文字資料を先に読み込み、案の計算は別スレッドで行う。
    /// Loads the text assets of the inputs before and after the switch first,
    /// then computes the plan on a worker thread.
    /// </remarks>
    private async Task<CookieCutterSwitchPlan> CookieCutterSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior,
        string key,
        string to)
    {
        // Loads the text assets of both the prior input and the drafted input on the calling
        // context before the plan runs on the thread pool.
        await CookieCutterTextAsync(prior, CancellationToken.None);
        var drafted = CookieCutterParameterResolver.Apply(prior, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = new TemplateEnumValue(to),
        });
        await CookieCutterTextAsync(drafted, CancellationToken.None);
        // DimensionSwitch receives the prior input and the target, and builds its own draft from
        // them.
        return await Task.Run(() => CookieCutterParameterResolver.DimensionSwitch(
            prior,
            key,
            to,
            CookieCutterSwitchEvaluate));
    }
}
