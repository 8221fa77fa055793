/*
 * Manages the pen holder template editor inside the CAD editor view model, covering reverting a
 * draft to its committed result, finishing, duplicating, applying corrections, locating errors and
 * closing. The methods share the _pen* fields of the partial class: the edit session (_penEdit),
 * the settings panel (_penPanel), the step queue, deferred drafts and pending font requests.
 * ReloadPenHolderFrom resyncs the session and panel to a given instance, and FinishPenHolderAsync
 * drains queued steps and font requests, rebuilds if needed, then applies and closes.
 * ClosePenHolder tears all of it down. Async paths re-check that the same edit and panel are still
 * open after each await, so results for a closed or replaced editor are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;


public sealed partial class CadEditorViewModel : ObservableObject
{
    #region 筆立て編集状態
    /// <summary>
    /// Item id of the first output of the last reloaded result; PenHolderOutputBlock also matches
    /// this id when the session's part set no longer lists the item.
    /// </summary>
    private Guid _penItemId;
    private CadPartSetTemplateInstance? _penResult;
    private CadDocument? _penCandidate;
    private TemplateBuildTicket? _penTicket;
    private long _penQueueGeneration;
    private bool _penConfirming;
    private long _penConfirmSerial;
    /// <summary>
    /// Finish counter: FinishPenHolderAsync captures it and ClosePenHolder increments it, so a
    /// finish that awaited a rebuild stops if a newer finish or a close happened meanwhile.
    /// </summary>
    private long _penFinishRequest;
    private string? _penBlocked;

    #endregion

    /// <summary>
    /// Forgets queued steps and deferred drafts, and asks the panel to discard the draft of each
    /// deferred field so the panel matches the emptied queue.
    /// </summary>
    private void DropPenHolderPendingSteps()
    {
        _penQueueGeneration++;
        _penQueuedSteps.Clear();
        _penStepQueue = null;
        _penLastStepStructural = false;
        // Keys are copied before Clear so the panel can still be told which fields to discard
        // afterwards.
        var discarded = _penDeferredDrafts.Keys.ToArray();
        _penDeferredDrafts.Clear();
        if (discarded.Length == 0 || _penPanel is not { } panel)
        {
            return;
        }

        // The updating flag is raised while the panel is changed from code and is reset in
        // finally, so a throwing DiscardDraft cannot leave it set.
        _penUpdating = true;
        try
        {
            foreach (var field in discarded)
            {
                panel.DiscardDraft(field);
            }
        }
        finally
        {
            _penUpdating = false;
        }
    }

    /// <summary>生成済みの編集結果へ戻し、全候補とパネルの下書きを破棄する。</summary>
    public void RevertPenHolderToCommitted()
    {
        // Does nothing unless a committed result exists and the panel is open.
        if (_penEdit is not { Committed: { } committed } || _penPanel is null)
        {
            return;
        }

        // Pending steps are dropped first so none of them run against the values being reloaded.
        DropPenHolderPendingSteps();
        ReloadPenHolderFrom(committed, "Template.Host.DraftDiscarded");
    }

    private void DiscardPenHolderDraft()
    {
        // With a committed result the draft falls back to it; without one there is nothing to
        // return to, so the editor closes.
        if (_penEdit is { Committed: not null })
        {
            RevertPenHolderToCommitted();
        }
        else
        {
            ClosePenHolder();
        }
    }

    /// <summary>
    /// Makes the given instance the session's current and committed result and resets the panel to
    /// it. Label font slots whose text differs between the old values and the instance, or that had
    /// a pending font request, are collected before the values are replaced, because the comparison
    /// needs the old values. Those slots get their faces cleared and are reloaded in the
    /// background.
    /// </summary>
    private void ReloadPenHolderFrom(
        CadPartSetTemplateInstance instance,
        string statusResourceKey)
    {
        if (_penEdit is not { } edit || _penPanel is not { } panel)
        {
            return;
        }

        // The pending delay is cancelled before invalidating so it cannot fire against values that
        // are being replaced.
        _penDelay?.Cancel();
        edit.Invalidate();
        var before = PenHolderValues();
        var changedTarget = PenHolderTemplateDefinition
            .LabelTargets
            .Select(target => PenHolderTemplateDefinition.LabelId(target, "font"))
            .Where(slot => PenHolderParameterResolver.T(before, slot)
                != PenHolderParameterResolver.T(instance.Parameters, slot)
                || _penFontRequests.ContainsKey(slot))
            .ToArray();
        _penFontRequests.Clear();

        SetPenHolderValues(instance.Parameters);
        // When a reference kind is stored for this instance id, it overrides the refKind carried
        // in the instance parameters.
        if (_penReferences.TryGetValue(instance.InstanceId, out var reference))
        {
            SetPenHolderValues(new Dictionary<string, TemplateParameterValue>
            {
                ["refKind"] = new TemplateEnumValue(reference),
            });
        }

        _penUpdating = true;
        try
        {
            // Keys are snapshotted before the loop, and each resolved slot is also cleared in the
            // panel.
            foreach (var slot in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(slot);
                panel.NotifyDraft(slot, false, null, null);
            }
        }
        finally
        {
            _penUpdating = false;
        }

        // Beginning a build for the instance's own fingerprint and accepting the instance against
        // that ticket makes the session treat it as the current result; ConfirmCommitted then
        // records it as committed.
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(
            ticket,
            instance,
            true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _penResult = instance;
        _penResultVersion = instance.ResultVersion;
        _penSavedOutlines = instance.TextOutlines;
        _penSavedPatterns = instance.Patterns;
        // The instance must have at least one output; an empty list throws here.
        _penItemId = instance.Outputs[0].ItemId;
        _penCandidate = null;
        _penTicket = null;
        _penBlocked = null;
        _penFailure = null;
        // The snapshot is taken after the values are set, so it holds the reloaded parameters.
        _penBefore = PenHolderValues();
        // The region and target are restored only if a context was stored for this exact instance
        // id and result version; otherwise the current ones stay.
        if (_penContexts.TryGetValue(
                (instance.InstanceId, instance.ResultVersion),
                out var context))
        {
            (_penRegion, _penTarget) = context;
        }

        KeepPenHolderContext(_penBefore);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        if (changedTarget.Length != 0)
        {
            foreach (var slot in changedTarget)
            {
                _penFaces[slot] = null;
            }

            RefreshPenHolderFontFields(panel);
            // Started without awaiting; until it finishes, the changed slots show no face.
            _ = RestorePenHolderFontsAsync(edit, instance, changedTarget);
        }

        UpdatePenHolderEligibility();
        RefreshPenHolderPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Resolves the fonts one slot after another. After each await the slot is skipped if the
    /// editor was closed or replaced, if a new font request is pending for it, or if its text no
    /// longer matches the instance. A late lookup therefore never overwrites a newer choice.
    /// </summary>
    private async Task RestorePenHolderFontsAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        CadPartSetTemplateInstance instance,
        IReadOnlyList<string> slots)
    {
        foreach (var slot in slots)
        {
            var face = await ResolvePenHolderFontAsync(
                instance,
                instance.Parameters,
                TargetOf(slot),
                CancellationToken.None);
            if (!ReferenceEquals(edit, _penEdit)
                || _penPanel is not { } panel
                || _penFontRequests.ContainsKey(slot)
                || PenHolderParameterResolver.T(PenHolderValues(), slot)
                    != PenHolderParameterResolver.T(instance.Parameters, slot))
            {
                continue;
            }

            _penFaces[slot] = face;
            RefreshPenHolderFontFields(panel);
            UpdatePenHolderEligibility();
        }
    }

    /// <summary>
    /// Returns null unless the open edit belongs to this instance and cannot output.
    /// </summary>
    private string? PenHolderReadinessReason(Guid instanceId)
    {
        if (_penEdit is not { } edit
            || edit.InstanceId != instanceId
            || edit.CanOutput)
        {
            return null;
        }

        return CadTexts.Format(
            "Template.Host.NotReadyReason",
            _penName);
    }

    /// <summary>
    /// Returns true to let undo or redo proceed. It asks only when the edit is applied but cannot
    /// output and a committed result exists. Any answer other than the two discard choices cancels
    /// the history step, as does the editor being replaced while the dialog was open.
    /// </summary>
    private async Task<bool> ConfirmPenHolderDraftBeforeHistoryAsync(bool undo)
    {
        if (_penEdit is not { IsApplied: true, CanOutput: false } edit
            || edit.Committed is not { } committed
            || _penPanel is null)
        {
            return true;
        }

        var choice = await AskTemplateHistoryDraftAsync(
            "Template.Host.PendingTitle.PenHolder",
            _penName,
            committed.ResultVersion,
            undo);
        if ((choice != "discard-undo" && choice != "discard-redo")
            || !ReferenceEquals(edit, _penEdit))
        {
            return false;
        }

        RevertPenHolderToCommitted();
        return true;
    }

    private async Task DuplicatePenHolderAsync()
    {
        // Duplicating needs an output-ready state and a committed result, because the committed
        // instance is what gets copied.
        if (_penEdit is not { CanOutput: true } || _penEdit.Committed is not { } committed)
        {
            return;
        }

        try
        {
            // The copy gets the next free name from the default pen holder name and is opened for
            // editing in place of the current one.
            var copy = await _session.CopyPartSetAsync(
                committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.PenHolder"]));
            await EditPenHolderAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "PenHolder.Host.Copied",
                copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _penPanel?.SetFailureStatus(ex);
        }
    }

    private async Task FinishPenHolderAsync()
    {
        if (_penEdit is not { } edit || _penPanel is not { } vm)
        {
            return;
        }

        // Loops because a new queue can be set while the previous one is awaited.
        while (_penStepQueue is { IsCompleted: false } queue)
        {
            await queue;
            if (!ReferenceEquals(edit, _penEdit) || !ReferenceEquals(vm, _penPanel))
            {
                return;
            }
        }

        if (_penFontRequests.Count > 0)
        {
            // Waits on the second element of every pending font request before the draft errors
            // are checked.
            await Task.WhenAll(_penFontRequests.Values.Select(p => p.Item2));
            if (!ReferenceEquals(edit, _penEdit) || !ReferenceEquals(vm, _penPanel))
            {
                return;
            }
        }

        // With draft errors the finish stops and jumps to the first one; nothing is built or
        // applied.
        if (edit.DraftErrors.Count > 0)
        {
            PenHolderLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Request number and revision are captured so the result of the rebuild can be checked for
        // staleness.
        var request = ++_penFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildPenHolderAsync();
            }
        }
        finally
        {
            // Error location is requested only for the duration of the rebuild and is cancelled in
            // finally even if the rebuild throws.
            vm.CancelErrorLocation();
        }

        // Gives up if another finish or a close ran, the editor was replaced, or the user edited
        // during the rebuild.
        if (request != _penFinishRequest
            || !ReferenceEquals(edit, _penEdit)
            || edit.Revision != revision)
        {
            return;
        }

        // The rebuild may have left no usable result, in which case the editor stays open.
        if (!edit.CanUseCurrentResult)
        {
            return;
        }

        if (!edit.IsApplied)
        {
            ApplyPenHolder();
        }

        // Closes only when the applied result can output; otherwise the panel stays open to show
        // why.
        if (edit.CanOutput)
        {
            ClosePenHolder();
        }
    }

    /// <summary>
    /// Label fields ("lab." prefix) are in context when their target is the current target. Other
    /// fields are in context when their third dot-separated part is the current region, and any
    /// field without exactly three parts always is. For example, with region "c" the field "a.b.c"
    /// is in context, "a.b.d" is not, and "a.b" is.
    /// </summary>
    private bool PenHolderInContext(string field)
    {
        if (field.StartsWith("lab.", StringComparison.Ordinal))
        {
            return TargetOf(field) == _penTarget;
        }

        var parts = field.Split('.');
        return parts.Length != 3
            || parts[2] == _penRegion;
    }

    /// <summary>
    /// Switches the current target or region to the one that holds the field, so the panel can show
    /// it, then moves the panel to the error. The switch happens only when that target or cell
    /// exists in the current values; unknown fields are ignored.
    /// </summary>
    private void PenHolderLocate(string field)
    {
        if (_penPanel is not { } panel)
        {
            return;
        }

        if (!panel.Fields.ContainsKey(field))
        {
            return;
        }

        var values = PenHolderValues();
        if (field.StartsWith("lab.", StringComparison.Ordinal)
            && PenHolderParameterResolver.Targets(values).Any(t => t.Item1 == TargetOf(field)))
        {
            _penTarget = TargetOf(field);
        }
        else
        {
            var parts = field.Split('.');
            if (parts.Length == 3
                && PenHolderParameterResolver.CellIds(values, null).Contains(parts[2]))
            {
                _penRegion = parts[2];
            }
        }

        panel.RefreshResolution();
        panel.LocateError(field);
        RefreshPenHolderPanel();
    }

    private async Task CoverPenHolderFontAsync(TemplateSettingsViewModel vm)
    {
        // The label target comes from the failure key when a label field failed, otherwise from
        // the current target, otherwise from the first label target; the text lookup below uses
        // the same choice.
        var slot = PenHolderTemplateDefinition.LabelId(
            _penFailure?.Key?.StartsWith("lab.", StringComparison.Ordinal) == true
                ? TargetOf(_penFailure.Value.Key!)
                : _penTarget ?? PenHolderTemplateDefinition.LabelTargets[0],
            "font");
        // Searches for a font covering that label's text, passing the current face of the slot.
        var face = await FindCoveringFontAsync(
            PenHolderParameterResolver.T(
                PenHolderValues(),
                PenHolderTemplateDefinition.LabelId(
                    _penFailure?.Key?.StartsWith("lab.", StringComparison.Ordinal) == true
                        ? TargetOf(_penFailure.Value.Key!)
                        : _penTarget ?? PenHolderTemplateDefinition.LabelTargets[0],
                    "text")),
            _penFaces.GetValueOrDefault(slot));
        // The result is dropped if the panel was replaced while searching.
        if (!ReferenceEquals(vm, _penPanel))
        {
            return;
        }

        if (face is null)
        {
            vm.SetStatusResource("Template.Font.NoCoveringFont");
        }
        else
        {
            // Setting the selected font goes through the field, like a user selection.
            vm.Fields[slot].SelectedFont = face;
        }
    }

    private void CorrectPenHolder(string? action)
    {
        if (action is null
            || _penPanel is not { } vm
            || _penEdit is not { } edit)
        {
            return;
        }

        // The font cover action is handled asynchronously and does not go through the resolver.
        if (action == FontCoverCorrection)
        {
            _ = CoverPenHolderFontAsync(vm);
            return;
        }

        try
        {
            var values = PenHolderParameterResolver.Correct(
                PenHolderValues(),
                action);
            // The field ids are read from the action after its first four characters, as
            // ';'-separated "id=value" pairs. For example, "a.lkOn.b=1;c=2" yields a.lkOn.b and c,
            // and the next step adds a.lk.b.
            var changed = action[4..]
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a[..a.IndexOf('=')])
                .ToArray();
            var resetSlots = changed
                .Concat(
                    changed
                        .Where(id => id.Contains(".lkOn.", StringComparison.Ordinal))
                        .Select(id => id.Replace(".lkOn.", ".lk.", StringComparison.Ordinal)))
                .ToArray();
            _penUpdating = true;
            try
            {
                // Drafts of the corrected slots are resolved before the values are written so
                // stale draft errors do not remain on fields the correction replaced.
                foreach (var slot in resetSlots.Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(slot);
                    vm.NotifyDraft(slot, false, null, null);
                }
            }
            finally
            {
                _penUpdating = false;
            }

            SetPenHolderValues(values);
            PenHolderFieldChanged(this, "correction");
        }
        catch (Exception ex) when (ex is NotSupportedException
            or FormatException or InvalidOperationException)
        {
            vm.SetFailureStatus(ex);
        }
    }

    /// <summary>
    /// Tears down the editor in order. Pending finishes and confirmations are invalidated through
    /// their counters, queues and the delay are dropped, a running confirmation dialog is
    /// cancelled, and the edit session is disposed. The panel's event handlers, including the font
    /// handler on each label target, are detached before the panel is disposed. TemplateSettings is
    /// cleared only if it still shows this panel.
    /// </summary>
    private void ClosePenHolder()
    {
        if (_penEdit is { } closing)
        {
            _session.ForgetAutomaticTemplateName(closing.InstanceId);
        }

        _penFinishRequest++;
        _penFailure = null;
        _penQueuedSteps.Clear();
        _penStepQueue = null;
        _penDeferredDrafts.Clear();
        _penLastStepStructural = false;
        _penFontRequests.Clear();
        _penDelay?.Cancel();
        _penDelay?.Dispose();
        _penDelay = null;
        _penConfirmSerial++;
        _penConfirming = false;
        if (_penConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }

        _penConfirmTask = null;
        _penEdit?.Dispose();
        _penEdit = null;
        if (_penPanel is { } panel)
        {
            panel.FieldChanged -= PenHolderFieldChanged;
            panel.DraftChanged -= PenHolderDraftChanged;
            panel.EditEnded -= PenHolderEditEnded;
            panel.PropertyChanged -= PenHolderPanelPropertyChanged;
            foreach (var target in PenHolderTemplateDefinition.LabelTargets)
            {
                panel.Fields[PenHolderTemplateDefinition.LabelId(
                    target,
                    "font")].FontSelected -= PenHolderFontSelected;
            }

            panel.Dispose();
        }

        if (ReferenceEquals(TemplateSettings, _penPanel))
        {
            TemplateSettings = null;
        }

        _penPanel = null;
        _penCandidate = null;
        _penTicket = null;
        _penResult = null;
        _penBefore = null;
        _penSoloCell = false;
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsPenHolderOpen));
        OnPropertyChanged(nameof(IsPenHolderSoloCell));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
    }

    private void UpdatePenHolderEligibility()
    {
        // When the edit cannot output, the nameplate output token source is replaced, cancelling
        // work tied to the old one.
        if (_penEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            // 開いている確認は選んだ対象を直接描いており、編集の結果が無くても
            // そのまま見られる。対象でない図形へ届く事態だけ下書きの確認と同じに扱う。
            if (IsCadOutputPreviewOpen)
            {
                // The preview stays confirmable only when there are item ids and the draft check
                // passes; with no items, or when the check throws, it is marked stale.
                var eligible = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        eligible = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                if (eligible)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }

        if (_penPanel is { } panel && _penEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var canFinishAfterBuild = panel.CanFinishAfterBuild(edit);
            // Finish is offered either when the current result can be applied now or when the
            // panel reports it could finish after a build.
            panel.CanFinish = panel.CanApply
                || canFinishAfterBuild;
            panel.FinishLabel = CadTexts[panel.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
        }

        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPenHolderOpen));
    }

    /// <summary>
    /// Returns null unless the open edit cannot output and the item is one of its outputs. An item
    /// is matched through the session's part set or through _penItemId. The detail is picked in
    /// this order: no committed result, draft errors, a recorded failure on an invalid state, and
    /// otherwise building or not generated. Jumping is possible only when the cause has a field
    /// key.
    /// </summary>
    private TemplateOutputBlock? PenHolderOutputBlock(Guid itemId)
    {
        if (_penEdit is not { CanOutput: false } edit
            || _penPanel is null)
        {
            return null;
        }

        var instance = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if ((instance?.Outputs.Any(output => output.ItemId == itemId) != true)
            && itemId != _penItemId)
        {
            return null;
        }

        var item = _session.Items.FirstOrDefault(i => i.Id == itemId);
        // Falls back to the editor name when the item is not in the session.
        var step = item?.Name ?? _penName;
        string detail;
        var canJump = false;
        var draftErrors = edit.DraftErrors.ToArray();
        if (edit.Committed is null || instance is null)
        {
            detail = CadTexts["PenHolder.Host.OutputNoSaved"];
        }
        else if (draftErrors.Length != 0)
        {
            detail = TemplateDraftCauses(_penPanel, draftErrors);
            canJump = draftErrors[0].Key is not null;
        }
        else if (edit.State is TemplateEditState.Invalid
            && _penFailure is { } failure)
        {
            detail = CadTexts.Format(
                "Template.Host.OutputBlock.FailureFull",
                CadTexts.Format(
                    "Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_penPanel, failure.Key),
                    TemplateTrimSentence(failure.Detail())));
            canJump = failure.Key is not null;
        }
        else
        {
            detail = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }

        return TemplateOutputBlockFor(
            itemId,
            step,
            "PenHolder",
            edit.Committed?.ResultVersion,
            detail,
            detail,
            canJump);
    }

    /// <summary>
    /// Each of these name helpers looks up a UI text for the choice and falls back to the
    /// definition's name; for generic choices the fallback is the raw value.
    /// </summary>
    private static string PenHolderStructureName(string structure)
    {
        return TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey("Design.PenHolder", "struct", structure),
            PenHolderTemplateDefinition.StructureName(structure));
    }

    private static string PenHolderShapeName(string shape)
    {
        return TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey("Design.PenHolder", "shape", shape),
            PenHolderTemplateDefinition.ShapeName(shape));
    }

    private static string PenHolderBasisName(string basis)
    {
        return TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey("Design.PenHolder", "basis", basis),
            PenHolderTemplateDefinition.BasisName(basis));
    }

    private static string PenHolderChoiceName(string field, string value)
    {
        return TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey("Design.PenHolder", field, value),
            value);
    }

    /// <summary>
    /// The target must contain a '-'. The first part "S03" selects front-row wording, and the
    /// second part picks the area, where unrecognised values become a cell name. For example,
    /// "S03-all" gives the front-row "all" text, and "X-5" formats the cell text with "5".
    /// </summary>
    private static string PenHolderTargetName(string target)
    {
        var parts = target.Split('-');
        var frontRow = parts[0] == "S03";
        var area = parts[1] switch
        {
            "front" => UiTexts["PenHolder.Target.Front"],
            "T1" => UiTexts["PenHolder.Target.Tray"],
            "all" => UiTexts[frontRow
                ? "PenHolder.Target.FrontRowAll"
                : "PenHolder.Target.All"],
            _ => UiTexts.Format(
                frontRow
                    ? "PenHolder.Target.FrontRowCell"
                    : "PenHolder.Target.Cell",
                parts[1]),
        };
        return area;
    }
}
