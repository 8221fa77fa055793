/*
 * Ends, duplicates and tidies up a tube-cap template editing session, and keeps it in step with
 * the document. The session lives in the shared _tcap* fields. The async paths copy the current
 * edit and panel into locals and give up after an await if either has been replaced. CloseTubeCap
 * is the teardown that finishing, leaving and document sync all call. It advances
 * _tcapFinishRequest, cancels pending work and resets every field, so a continuation that resumes
 * later sees a different session. Eligibility, output blocks and leave prompts all derive from the
 * edit's CanOutput, IsApplied, DraftErrors and State.
 */
using System.ComponentModel;
using System.IO;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Runs only when the current edit can output and has a committed result. It copies that part
    /// set under the next automatic name, switches editing to the copy and then reports it.
    /// </summary>
    private async Task DuplicateTubeCapAsync()
    {
        // Both conditions are required: CanOutput must be true and Committed must be non-null.
        if (_tcapEdit is not { CanOutput: true, Committed: { } source })
            return;
        try
        {
            var copy = await _session.CopyPartSetAsync(source.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.TubeCap"]));
            // Editing switches to the copy before the status names it, so the status reports the
            // copy's suite name.
            await EditTubeCapAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("TubeCap.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are shown on the panel; the panel may be null here,
            // so the call is null-conditional.
            _tcapPanel?.SetFailureStatus(ex);
        }
    }

    private async Task FinishTubeCapAsync()
    {
        // The edit and panel are copied into locals so that each await can be followed by a check
        // that they are still the current session.
        var edit = _tcapEdit;
        var vm = _tcapPanel;
        if (edit is null || vm is null)
            return;
        // The field is read again after each await, so a queue started while waiting is also
        // awaited. The method stops if the session was replaced in the meantime.
        while (_tcapStepQueue is { IsCompleted: false } pending)
        {
            await pending;
            if (edit != _tcapEdit || vm != _tcapPanel)
                return;
        }
        // Draft errors block finishing; the first one is located for the user instead.
        if (edit.DraftErrors.Count != 0)
        {
            TubeCapLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // _tcapFinishRequest is raised by each finish and by CloseTubeCap, so a later finish or a
        // close makes this request stale. The revision detects edits made during the rebuild.
        var request = ++_tcapFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            // 仍有效的结果可直接复用；失效时才补一次完整重建。
            if (!edit.CanUseCurrentResult)
                await RebuildTubeCapAsync();
        }
        finally
        {
            // Runs in finally, so error location is cancelled even if the rebuild throws.
            vm.CancelErrorLocation();
        }
        // If another finish started, the session changed or the edit was revised during the
        // rebuild, this request is abandoned without a message.
        if (request != _tcapFinishRequest || edit != _tcapEdit || edit.Revision != revision)
            return;
        // The rebuild can still leave an unusable result; the session then stays open.
        if (!edit.CanUseCurrentResult)
            return;
        // 已应用的会话重算出的是新候选；若要替换则须先同意迁移，不能直接改写旧部件。
        if (edit.IsApplied
            && _tcapAwait is { } awaiting && ReferenceEquals(edit.Candidate, awaiting.Instance)
            && (!await MigrateTubeCapAsync(awaiting.Values, false, "edit")
                || edit != _tcapEdit || !edit.CanOutput))
            return;
        // A preview that was never applied is applied now, before the output check.
        if (!edit.IsApplied)
            ApplyTubeCap();
        // The session is closed only if output is allowed after applying; otherwise it stays open.
        if (edit.CanOutput)
        {
            // The note and the migration flag are read before CloseTubeCap, because closing clears
            // _tcapBodyNote and disposes the edit.
            var pendingNote = _tcapBodyNote;
            var needsMigration = edit.Committed is { } head && TubeCapNeedsMigration(TubeCapIdentityOf(head));
            CloseTubeCap();
            // A pending identity migration message takes precedence over the body note.
            if (needsMigration)
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("TubeCap.Identity.UnchangedPending"));
            else if (pendingNote is not null)
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(pendingNote()));
        }
    }

    /// <summary>
    /// Reduces the field to its base name and does nothing if the panel has no such field. The
    /// resolution is refreshed before the panel locates the error.
    /// </summary>
    private void TubeCapLocate(string field)
    {
        field = TubeCapTemplateDefinition.BaseOf(field);
        if (_tcapPanel is not { } vm || !vm.Fields.ContainsKey(field))
            return;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshTubeCapPanel();
    }

    /// <summary>
    /// Turns a correction action into new values and records the change as a "correction" step
    /// against the values from before the click. For example, with k.L=10 and the action
    /// "set:k.L=12", written is [k.L], and a draft error on k.L is resolved and its draft
    /// discarded.
    /// </summary>
    private void CorrectTubeCap(string? action)
    {
        if (action is null || _tcapPanel is null || _tcapEdit is not { } edit)
            return;
        try
        {
            var clickBefore = TubeCapValues();
            var corrected = TubeCapCorrect(clickBefore, action);
            // These are the keys whose value actually changes. A key missing before yields null
            // from GetValueOrDefault, so it counts as changed.
            var written = corrected.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k]))
                .ToArray();
            // The flag is set only while drafts are discarded and is reset in finally even if this
            // throws.
            _tcapUpdating = true;
            try
            {
                // Several written keys can share one base field, so they are made distinct; only
                // fields that currently have draft errors are resolved.
                foreach (var field in written.Select(TubeCapTemplateDefinition.BaseOf).Distinct()
                             .Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(field);
                    _tcapPanel.DiscardDraft(field);
                }
            }
            finally
            {
                _tcapUpdating = false;
            }
            SetTubeCapValues(corrected);
            TubeCapStepChanged("correction", clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException
                                     or InvalidOperationException or ArgumentException)
        {
            _tcapPanel.SetFailureStatus(ex);
        }
    }

    /// <summary>应用一个经卡片 <c>correct</c> 声明给出的修正动作。</summary>
    /// <remarks>
    /// 只认这里列出的动作。未知动作必须拒绝而不是吞掉，
    /// 否则新增一种动作时这里会静默什么也不做。
    /// </remarks>
    internal static Dictionary<string, TemplateParameterValue> TubeCapCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        // "set:" is the only accepted prefix, compared ordinally.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        // The values are copied with ordinal keys, so the caller's dictionary is never modified.
        var corrected = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // "set:a=1;b=true" yields the pairs "a=1" and "b=true"; empty segments such as a trailing
        // ';' are skipped.
        foreach (var pair in action["set:".Length..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The pair is split at the first '=' only, so the value part may itself contain '='.
            var halves = pair.Split('=', 2);
            // Only existing keys can be set; an unknown key or a pair without '=' is a
            // FormatException.
            if (halves.Length != 2 || !corrected.TryGetValue(halves[0], out var old))
                throw new FormatException("修正动作格式无效。");
            // The new value takes the type of the old one. Numbers parse with the invariant
            // culture, so "1.5" reads the same in every locale. A boolean is true only for the
            // exact text "true".
            corrected[halves[0]] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(halves[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(halves[1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(halves[1]),
                TemplateBooleanValue => new TemplateBooleanValue(halves[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。")
            };
            // Setting an optional field also writes true under its SetId key.
            if (TubeCapTemplateDefinition.IsOptional(halves[0]))
                corrected[TubeCapTemplateDefinition.SetId(halves[0])] = new TemplateBooleanValue(true);
        }
        return corrected;
    }

    /// <summary>
    /// Tears the session down in order: pending work is invalidated and cancelled, the edit and
    /// panel are disposed, the fields are cleared, and the session and UI are updated last.
    /// </summary>
    private void CloseTubeCap()
    {
        if (_tcapEdit is { } ending)
            _session.ForgetAutomaticTemplateName(ending.InstanceId);
        // Raising the counter makes any FinishTubeCapAsync in flight fail its request check and
        // return.
        _tcapFinishRequest++;
        _tcapFailure = null;
        _tcapQueuedSteps.Clear();
        _tcapStepQueue = null;
        _tcapDeferredDrafts.Clear();
        _tcapLastStepStructural = false;
        _tcapDelay?.Cancel();
        _tcapDelay?.Dispose();
        _tcapDelay = null;
        _tcapEvalCancel?.Cancel();
        _tcapEvalCancel = null;
        _tcapEvalKey = null;
        _tcapFixCancel?.Cancel();
        _tcapFixCancel = null;
        _tcapConfirmSerial++;
        _tcapConfirming = false;
        // The shared dialog is cancelled only while a confirmation task is still running.
        if (_tcapConfirmTask is { } confirming && !confirming.IsCompleted)
            DeskPlateDialog.Cancel();
        _tcapConfirmTask = null;
        _tcapEdit?.Dispose();
        _tcapEdit = null;
        if (_tcapPanel is { } panel)
        {
            // Handlers are detached before Dispose, so panel events no longer reach this view
            // model.
            panel.FieldChanged -= TubeCapFieldChanged;
            panel.DraftChanged -= TubeCapDraftChanged;
            panel.EditEnded -= TubeCapEditEnded;
            panel.PropertyChanged -= TubeCapPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only while it still shows this panel.
        if (ReferenceEquals(TemplateSettings, _tcapPanel))
            TemplateSettings = null;
        _tcapPanel = null;
        _tcapCandidate = null;
        _tcapTicket = null;
        _tcapResult = null;
        _tcapPriorInput = null;
        _tcapBodyNote = null;
        _tcapLastModel = null;
        _tcapFixes = null;
        _tcapDiagnostic = null;
        _tcapAwait = null;
        ResetTubeCapView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsTubeCapOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes output state and panel buttons. The first block runs only when an edit exists and
    /// cannot output; with no edit, `?.` gives null and it is skipped.
    /// </summary>
    private void UpdateTubeCapEligibility()
    {
        if (_tcapEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            // Cancelling and replacing the epoch cancels work tied to the old token.
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // An open output preview stays valid only if its recorded items still pass
                // EnsureSelectedTemplateDraftAllowed; an empty or missing list marks it stale.
                var markStale = true;
                if (_cadOutputItemIds is { Length: > 0 } recordedOutputItemIds)
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(recordedOutputItemIds.ToHashSet());
                        markStale = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (markStale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_tcapPanel is { } panel && _tcapEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var finish = panel.CanFinishAfterBuild(edit);
            // Finish is enabled when the current result is usable or when finishing after a build
            // is possible.
            panel.CanFinish = panel.CanApply || finish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsTubeCapOpen));
    }

    /// <summary>
    /// Returns null unless an open edit cannot output and the item is one of the edited part set's
    /// outputs or is the tube cap item. Causes are checked in order: no saved result, draft errors,
    /// an invalid state with a failure, then building or not generated.
    /// </summary>
    private TemplateOutputBlock? TubeCapOutputBlock(Guid itemId)
    {
        if (_tcapEdit is not { CanOutput: false } edit || _tcapPanel is null)
            return null;
        var selected = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (selected?.Outputs.Any(o => o.ItemId == itemId) != true && _tcapItemId != itemId)
            return null;
        // If the item is missing from the session, the tube cap name is used as the design name.
        var design = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _tcapName;
        bool locatable = false;
        string reason;
        var errors = edit.DraftErrors.ToArray();
        if (edit.Committed is null || selected is null)
            reason = CadTexts["TubeCap.Host.OutputNoSaved"];
        else if (errors.Length > 0)
        {
            reason = TemplateDraftCauses(_tcapPanel, errors);
            // The block is locatable when the first draft error has a field key.
            locatable = errors[0].Key != null;
        }
        else if (edit.State == TemplateEditState.Invalid && _tcapFailure is { } failure)
        {
            reason = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_tcapPanel, failure.Field), TemplateTrimSentence(failure.Message())));
            locatable = failure.Field != null;
        }
        else
            reason = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, design, "TubeCap",
            edit.Committed?.ResultVersion, reason, reason, locatable);
    }

    /// <summary>
    /// Returns true for the tube cap item even when no field can be located. The first draft error
    /// wins; otherwise the failure field is used, but only in the Invalid state.
    /// </summary>
    private bool LocateTubeCapOutputProblem(Guid itemId)
    {
        if (_tcapEdit is not { } edit || _tcapPanel is null || itemId != _tcapItemId)
            return false;
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _tcapFailure?.Field : null);
        if (field != null)
            TubeCapLocate(field);
        return true;
    }

    /// <summary>
    /// Reconciles the session with the current document. Nothing happens during a commit. A
    /// different project closes the session, and an unchanged document reference is ignored.
    /// </summary>
    private void SynchronizeTubeCapSession()
    {
        if (_tcapCommitting || _tcapEdit is not { } observed || _tcapPanel is null)
            return;
        var document = _session.Document;
        if (document.ProjectId != observed.ProjectId)
        {
            CloseTubeCap();
            return;
        }
        if (ReferenceEquals(document, _tcapObservedDocument))
            return;
        var previous = _tcapObservedDocument;
        // The observed document is stored before branching, so a repeat call with the same
        // document returns early.
        _tcapObservedDocument = document;
        // If the object, procedural and item collections are the same references, only the
        // viewport dimensions are refreshed.
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var selected = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == observed.InstanceId)?.Instance;
        if (!observed.IsApplied)
        {
            // An unapplied preview whose part set is gone is re-anchored; the task is not awaited.
            if (selected is null)
                ReanchorTubeCapPreviewAsync(observed);
            return;
        }
        if (selected is null)
        {
            // Read before CloseTubeCap, which disposes the edit, to choose the removal message.
            var keptPendingDraft = !observed.CanOutput;
            CloseTubeCap();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(keptPendingDraft
                ? CadTexts["TubeCap.Host.RemovedPending"]
                : CadTexts["TubeCap.Host.Removed"]));
            return;
        }
        // The document still holds exactly the committed result, so only the views are refreshed.
        if (observed.Committed is { } committed && selected.InputFingerprint == committed.InputFingerprint
            && selected.ResultVersion == committed.ResultVersion)
        {
            UpdateTubeCapEligibility();
            RefreshTubeCapPanel();
            RefreshViewportDimensions();
            return;
        }
        // Otherwise the document holds a different result: pending steps are dropped and the
        // session reloads. The message says whether an unoutputtable draft was lost.
        var drop = !observed.CanOutput;
        DropTubeCapPendingSteps();
        ReloadTubeCapFrom(selected, drop ? "TubeCap.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returning true lets the selection change. Selecting only the tube cap's own item keeps the
    /// session open; an empty set does not count.
    /// </summary>
    private bool TryLeaveTubeCapForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_tcapEdit is not { } edit)
            return true;
        if (itemIds.Count > 0 && itemIds.All(id => id == _tcapItemId))
            return true;
        // An unapplied preview blocks switching outright.
        if (!edit.IsApplied)
        {
            _tcapPanel!.SetStatusResource("TubeCap.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseTubeCap();
            return true;
        }
        // The prompt runs on its own and returns false now; on discard, the prompt itself closes
        // the session and applies the selection.
        _ = AskLeaveTubeCapAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Any answer other than "discard" keeps the session. After closing, the targets are selected
    /// only if all still exist; otherwise the selection is cleared.
    /// </summary>
    private async Task AskLeaveTubeCapAsync(Guid[] targetItems)
    {
        if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.TubeCap"],
                CadTexts["TubeCap.Host.SwitchBody"], "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
            return;
        CloseTubeCap();
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>转去别处前，若还有未能输出的改动就先问一声。</summary>
    private async Task<bool> LeaveTubeCapAsync(string target)
    {
        // Only an edit that cannot output triggers the prompt; otherwise the session closes at
        // once and leaving is allowed.
        if (_tcapEdit is { CanOutput: false } edit && _tcapPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _tcapName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.TubeCap", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.TubeCap"], body, "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // If the session changed while the dialog was open, leaving is allowed only when no
            // session remains.
            if (edit != _tcapEdit)
                return _tcapEdit is null;
            if (choice != "discard")
                return false;
            CloseTubeCap();
            return true;
        }
        CloseTubeCap();
        return true;
    }

    /// <summary>
    /// The "fit" tab maps to group "seat" and "trial" maps to "trial"; every other tab id maps to
    /// "fit".
    /// </summary>
    private static string TubeCapTabGroup(string tab) => tab switch
    {
        "fit" => "seat",
        "trial" => "trial",
        _ => "fit",
    };

    /// <summary>一个字段挂在哪个页签组下；认不出的字段留在当前组。</summary>
    private static string TubeCapFieldGroup(string field, string current) => field switch
    {
        "style" => "overall",
        "t.sec" or "k.L" or "t.ls" or "k.ax" or "k.tb" or "t.lsEnd" => "axial",
        "pl.by" or "pl.ch" or "t.end" or "k.er" => "seat",
        _ when field.StartsWith("pl.", StringComparison.Ordinal) => "seat",
        _ when field.StartsWith("tr.", StringComparison.Ordinal)
               || field.StartsWith("ft.", StringComparison.Ordinal)
               || field.StartsWith("ev.", StringComparison.Ordinal) => "trial",
        _ when field.StartsWith("k.", StringComparison.Ordinal)
               || field.StartsWith("fc.", StringComparison.Ordinal)
               || field.StartsWith("fp.", StringComparison.Ordinal)
               || field.StartsWith("ld.", StringComparison.Ordinal)
               || field.StartsWith("t.", StringComparison.Ordinal)
               || field == "fit.by" => "fit",
        _ => current,
    };

    /// <summary>
    /// Reacts only to SelectedTab changes from the current panel. It remembers the tab's group and
    /// refreshes the viewport dimensions.
    /// </summary>
    private void TubeCapPanelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || sender != _tcapPanel)
            return;
        if (_tcapPanel?.SelectedTab is not { } tab)
            return;
        _tcapLastFieldGroup = TubeCapTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// A cached model is returned at once and remembered as the latest. Otherwise one background
    /// evaluation per input key is started; calls with the same key do not restart it.
    /// </summary>
    private (TubeCapModel? Model, bool Pending) TubeCapModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (TubeCapParameterResolver.TryCached(values) is { } cached)
        {
            _tcapLastModel = cached;
            return (cached, false);
        }
        var key = TubeCapParameterResolver.InputKey(values);
        if (key != _tcapEvalKey && _tcapPanel is { } vm)
        {
            // The previous evaluation is cancelled before a new one starts, so only the latest key
            // keeps running.
            _tcapEvalCancel?.Cancel();
            var cts = _tcapEvalCancel = new CancellationTokenSource();
            _tcapEvalKey = key;
            // The background work gets its own copy of the values, so later changes to the
            // caller's dictionary do not affect it.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _tcapEvaluation = EvaluateTubeCapInBackgroundAsync(vm, snapshot, key, cts.Token);
        }
        // 后台解析未完成时退回最近一次解析结果。
        return (_tcapLastModel, true);
    }
}
