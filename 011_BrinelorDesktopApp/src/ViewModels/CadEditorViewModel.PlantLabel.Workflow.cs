/*
 * Drives the plant-label editing session inside the CAD editor: finishing, correcting, closing and
 * syncing it with the project session. FinishPlantLabelAsync waits for queued steps, rebuilds if
 * needed, may confirm a migration, applies, and then calls ClosePlantLabel, which tears down all
 * the session state in one place. Monotonic counters such as _pltFinishRequest, which
 * ClosePlantLabel bumps, let awaited work notice that the edit was replaced or closed and stop.
 * The leave and sync methods decide whether moving to other items or documents may close the edit
 * directly, must ask, or must block, based on the edit's IsApplied and CanOutput flags.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The edit and panel are captured first so that every await can be followed by a
    /// ReferenceEquals check; if a close or reopen swapped either one, the method quietly gives up
    /// instead of acting on a new session.
    /// </summary>
    private async Task FinishPlantLabelAsync()
    {
        var edit = _pltEdit;
        var vm = _pltPanel;
        if (edit is null || vm is null) return;
        // Drains the step queue one task at a time, because a completed step may already have
        // queued another, so a single await would not be enough.
        while (_pltStepQueue is Task step && !step.IsCompleted)
        {
            await step;
            if (!ReferenceEquals(edit, _pltEdit) || !ReferenceEquals(vm, _pltPanel)) return;
        }
        // Unresolved draft errors block finishing outright; the first one is located in the panel
        // instead.
        if (edit.DraftErrors.Count > 0) { PlantLabelLocate(edit.DraftErrors.Keys.First()); return; }
        // A finish number and the edit revision are captured so that, after the rebuild, a newer
        // finish call, a close (which also increments this counter) or any further edit can be
        // detected.
        var request = ++_pltFinishRequest;
        var revision = edit.Revision;
        vm.RequestErrorLocation();
        // Error location stays requested only while the rebuild runs, and the finally block
        // cancels it even when the rebuild throws.
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildPlantLabelAsync();
        }
        finally { vm.CancelErrorLocation(); }
        if (request != _pltFinishRequest || !ReferenceEquals(edit, _pltEdit) || edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        // A migration confirmation is needed only when the applied edit's candidate is the one
        // awaiting confirmation; declining, or a swapped edit or lost output state during the
        // dialog, abandons the finish.
        if (edit.IsApplied && _pltAwait is var pending && pending is not null && ReferenceEquals(edit.Candidate, pending.Value.Item1))
        {
            if (!await ConfirmPlantLabelMigrationAsync("edit", pending.Value.Item4, false) || !ReferenceEquals(edit, _pltEdit) || !edit.CanOutput) return;
        }
        if (!edit.IsApplied) ApplyPlantLabel();
        if (edit.CanOutput)
        {
            // The members note and identity state are read before ClosePlantLabel, because closing
            // clears _pltMembersNote and disposes the edit.
            var membersNote = _pltMembersNote;
            var identityPending = edit.Committed is { } finished && PlantLabelNeedsMigration(PlantLabelIdentityOf(finished));
            ClosePlantLabel();
            if (identityPending)
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Identity.UnchangedPending"), false);
            else if (membersNote is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(membersNote()), false);
        }
    }

    /// <summary>
    /// Draft keys may name a sub-field, so they are reduced to their base field; fields the panel
    /// does not show are ignored.
    /// </summary>
    private void PlantLabelLocate(string field)
    {
        field = PlantLabelTemplateDefinition.BaseOf(field);
        var vm = _pltPanel;
        if (vm is null || !vm.Fields.ContainsKey(field)) return;
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshPlantLabelPanel();
    }

    /// <summary>
    /// Applies a correction action to the current values as one step: drafts on the changed fields
    /// are discarded first, then the corrected values are written and recorded with the snapshot
    /// from before the change.
    /// </summary>
    private void CorrectPlantLabel(string action)
    {
        if (action is null || _pltPanel is not { } vm || _pltEdit is not { } edit) return;
        try
        {
            var clickBefore = PlantLabelValues();
            var corrected = PlantLabelCorrect(clickBefore, action);
            // Only the keys whose value actually differs are treated as corrections, so untouched
            // fields keep their drafts.
            var corrections = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // The _pltUpdating flag is held only while drafts are resolved and is reset in finally
            // even if that throws.
            _pltUpdating = true;
            try
            {
                // Several changed keys can share one base field, so the keys are de-duplicated
                // before their drafts are resolved.
                foreach (var key in corrections.Select(PlantLabelTemplateDefinition.BaseOf).
                    Distinct(StringComparer.Ordinal).Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(key);
                    vm.DiscardDraft(key);
                }
            }
            finally { _pltUpdating = false; }
            SetPlantLabelValues(corrected);
            PlantLabelStepChanged("correction", clickBefore);
        }
        catch (Exception access) when (
            access is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(access, false);
        }
    }

    /// <summary>
    /// Parses an action of the form "set:a=1;b=x": each pair replaces an existing value in a copy
    /// of the input, keeping the old value's type. For example, if a holds a number, "set:a=2.5"
    /// gives a number 2.5, read with invariant culture. Empty pairs from ";;" are skipped, and the
    /// value may itself contain '=' because the split stops at the first one.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> PlantLabelCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        const string prefix = "set:";
        // Any prefix other than "set:" is rejected with NotSupportedException.
        if (!action.StartsWith(prefix, StringComparison.Ordinal)) throw new NotSupportedException("未知的修正动作。");
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var pair in action[prefix.Length..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // A pair without '=' or naming a key missing from the values throws FormatException,
            // so a correction can only change existing parameters.
            if (parts.Length != 2 || !result.TryGetValue(parts[0], out var old)) throw new FormatException("修正动作格式无效。");
            // A boolean becomes true only for the exact text "true"; any other text, including
            // "True", gives false.
            result[parts[0]] = old switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                TemplateTextValue => new TemplateTextValue(parts[1]),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // 可选参数被修正时同时打开其开关。
            if (PlantLabelTemplateDefinition.IsOptional(parts[0]))
                result[PlantLabelTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
        }
        return result;
    }

    /// <summary>
    /// Resets every piece of plant-label state. Counter increments, not resets, invalidate
    /// in-flight finish, font and confirmation work that compares against them.
    /// </summary>
    private void ClosePlantLabel()
    {
        // The automatic name is forgotten while _pltEdit is still set, since its instance id is
        // needed.
        if (_pltEdit is { } openingTrial) _session.ForgetAutomaticTemplateName(openingTrial.InstanceId);
        ++_pltFinishRequest;
        _pltFailure = null;
        _pltQueuedSteps.Clear();
        _pltStepQueue = null;
        _pltDeferredDrafts.Clear();
        _pltLastStepStructural = false;
        _pltDelay?.Cancel();
        _pltDelay?.Dispose();
        _pltDelay = null;
        _pltEvalCancel?.Cancel();
        _pltEvalCancel = null;
        _pltEvalKey = null;
        _pltFixCancel?.Cancel();
        _pltFixCancel = null;
        _pltFontRequest++;
        _pltConfirmSerial++;
        _pltConfirming = false;
        // An open confirmation dialog is cancelled so its awaiting code does not resume against a
        // closed session.
        if (_pltConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _pltConfirmTask = null;
        _pltEdit?.Dispose();
        _pltEdit = null;
        // Event handlers are detached before the panel is disposed so that late events cannot
        // reach this view model.
        if (_pltPanel is { } vm)
        {
            vm.FieldChanged -= PlantLabelFieldChanged;
            vm.DraftChanged -= PlantLabelDraftChanged;
            vm.EditEnded -= PlantLabelEditEnded;
            vm.PropertyChanged -= PlantLabelPanelPropertyChanged;
            vm.Fields["tx.f"].FontSelected -= PlantLabelFontSelected;
            vm.Dispose();
        }
        // TemplateSettings is cleared only when it still shows this panel, leaving any other
        // settings view alone.
        if (ReferenceEquals(TemplateSettings, _pltPanel)) TemplateSettings = null;
        _pltPanel = null;
        _pltCandidate = null;
        _pltTicket = null;
        _pltResult = null;
        _pltPriorInput = null;
        _pltMembersNote = null;
        _pltLastModel = null;
        _pltFixes = null;
        _pltDiagnostic = null;
        _pltAwait = null;
        _pltOutlineCache.Clear();
        _pltTextCache.Clear();
        _pltFace = null;
        ResetPlantLabelView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsPlantLabelOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Pushes the edit's output state to the session, panel and bound properties.
    /// </summary>
    private void UpdatePlantLabelEligibility()
    {
        // While the edit cannot output, the output epoch token source is replaced so work tied to
        // the old token is cancelled.
        if (_pltEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The open output preview is treated as affected unless its items pass
                // EnsureSelectedTemplateDraftAllowed; an InvalidOperationException from that
                // check, or an empty item list, marks the preview stale and disables confirmation.
                var sourcesAffected = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        sourcesAffected = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (sourcesAffected)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_pltPanel is { } vm && _pltEdit is { } edit)
        {
            vm.CanApply = edit.CanUseCurrentResult;
            vm.CanDuplicate = edit.CanOutput;
            var finishEdit = vm.CanFinishAfterBuild(edit);
            // Finishing is allowed either when the current result can be applied now or when the
            // panel reports it can finish after a build.
            vm.CanFinish = vm.CanApply || finishEdit;
            vm.FinishLabel = CadTexts[vm.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPlantLabelOpen));
    }

    /// <summary>
    /// Builds the output-block explanation for an item; it returns null when no edit is open, the
    /// edit can output, or the item belongs neither to the instance's outputs nor to _pltItemIds.
    /// </summary>
    private TemplateOutputBlock? PlantLabelOutputBlock(Guid itemId)
    {
        if (_pltEdit is not { } edit || edit.CanOutput || _pltPanel is null) return null;
        var owned = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var ownsOutput = owned is not null && owned.Outputs.Any(o => o.ItemId == itemId);
        if (!ownsOutput && !_pltItemIds.ContainsValue(itemId)) return null;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _pltName;
        string medium;
        bool locatable;
        var draftErrors = edit.DraftErrors.ToArray();
        // Cause priority: no saved result or missing instance, then draft errors, then a failure
        // on an invalid edit, and otherwise a building or not-generated message. Only draft and
        // failure causes can be located, and only when they carry a field id.
        if (edit.Committed is null || owned is null)
        {
            medium = CadTexts["PlantLabel.Host.OutputNoSaved"];
            locatable = false;
        }
        else if (draftErrors.Length > 0)
        {
            medium = TemplateDraftCauses(_pltPanel, draftErrors);
            locatable = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _pltFailure is { } failure)
        {
            medium = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format(
                "Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_pltPanel, failure.Id), TemplateTrimSentence(failure.Message())));
            locatable = failure.Id is not null;
        }
        else
        {
            medium = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
            locatable = false;
        }
        // The same text is passed for both message arguments.
        return TemplateOutputBlockFor(itemId, name, "PlantLabel", edit.Committed?.ResultVersion, medium, medium, locatable);
    }

    /// <summary>
    /// Returns true for any item of this edit even when there is nothing to locate, so the caller
    /// treats the request as handled.
    /// </summary>
    private bool LocatePlantLabelOutputProblem(Guid itemId)
    {
        if (_pltEdit is not { } edit || _pltPanel is null || !_pltItemIds.ContainsValue(itemId)) return false;
        // Draft errors take precedence; the stored failure is used only when the edit is in the
        // Invalid state.
        var target = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _pltFailure?.Id : null);
        if (target is not null) PlantLabelLocate(target);
        return true;
    }

    /// <summary>
    /// Reconciles the open edit after the session document changes; skipped while a commit is in
    /// progress.
    /// </summary>
    private void SynchronizePlantLabelSession()
    {
        if (_pltCommitting || _pltEdit is not { } edit || _pltPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { ClosePlantLabel(); return; }
        if (ReferenceEquals(document, _pltObservedDocument)) return;
        var previous = _pltObservedDocument;
        _pltObservedDocument = document;
        // When the objects, procedural data and items are the same references, only the viewport
        // dimensions need refreshing.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var current = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is re-anchored if its instance disappeared; the returned task is
        // not awaited.
        if (!edit.IsApplied)
        {
            if (current is null) ReanchorPlantLabelPreviewAsync(edit);
            return;
        }
        if (current is null)
        {
            // Whether drafts are pending is read before closing, because closing disposes the
            // edit, and it picks the removal message.
            var dirty = !edit.CanOutput;
            ClosePlantLabel();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(CadTexts[
                dirty ? "PlantLabel.Host.RemovedPending" : "PlantLabel.Host.Removed"]));
            return;
        }
        // Matching fingerprint and result version mean the document still holds this commit, so
        // only the views are refreshed.
        if (current is not null && edit.Committed is { } committed
            && current.InputFingerprint == committed.InputFingerprint
            && current.ResultVersion == committed.ResultVersion)
        {
            UpdatePlantLabelEligibility();
            RefreshPlantLabelPanel();
            RefreshViewportDimensions();
            return;
        }
        // Otherwise the edit reloads from the document's instance, and the message notes dropped
        // drafts when the edit could not output.
        var dropPopups = !edit.CanOutput;
        DropPlantLabelPendingSteps();
        ReloadPlantLabelFrom(current, dropPopups ? "PlantLabel.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returns true when selection may move to the given items now. It returns false when an
    /// unapplied preview blocks the move, or when an applied edit with pending changes needs the
    /// dialog, which then reselects by itself.
    /// </summary>
    private bool TryLeavePlantLabelForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_pltEdit is not { } edit) return true;
        // An empty list does not count as this instance's own items, so it follows the leave
        // rules.
        if (itemIds.Count > 0 && itemIds.All(_pltItemIds.ContainsValue))
        {
            // 选中的都是本实例的输出时不需要放弃确认；单选时聚焦对应部件。
            if (itemIds.Count == 1
                && _pltItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key is { } togglePart)
                FocusPlantLabelRole(togglePart);
            return true;
        }
        if (!edit.IsApplied)
        {
            _pltPanel.SetStatusResource("PlantLabel.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            ClosePlantLabel();
            return true;
        }
        _ = AskLeavePlantLabelAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Only the "discard" answer proceeds. The targets are reselected only if every one still
    /// exists after closing; otherwise the selection is cleared.
    /// </summary>
    private async Task AskLeavePlantLabelAsync(Guid[] targetItems)
    {
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.PlantLabel"],
            CadTexts["PlantLabel.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (answer != "discard") return;
        ClosePlantLabel();
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Asks before leaving for the named target and returns whether the caller may continue.
    /// </summary>
    private async Task<bool> LeavePlantLabelAsync(string target)
    {
        if (_pltEdit is not { } edit || edit.CanOutput || _pltPanel is null) { ClosePlantLabel(); return true; }
        var body = CadTexts.Format("Template.Host.LeaveBody", _pltName, TemplatePendingText(edit),
            TemplateKeptText("Template.Host.Kept.PlantLabel", edit.Committed), target);
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.PlantLabel"], body,
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
        // If the edit changed during the dialog, leaving is allowed only when no edit remains
        // open.
        if (!ReferenceEquals(edit, _pltEdit)) return _pltEdit is null;
        if (answer != "discard") return false;
        ClosePlantLabel();
        return true;
    }

    /// <summary>
    /// Roles outside the members of the current style, or a role already focused, cause no refresh.
    /// </summary>
    public void FocusPlantLabelRole(string role)
    {
        if (_pltPanel is null || !PlantLabelTemplateDefinition.Members(
            PlantLabelParameterResolver.E(PlantLabelValues(), "style")).Contains(role)) return;
        if (_pltFocusRole == role) return;
        _pltFocusRole = role;
        OnPropertyChanged(nameof(PlantLabelFocusRole));
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// The fit tab maps to the "fit" group only in insert mode; otherwise it shares the "stem"
    /// group.
    /// </summary>
    private string PlantLabelTabGroup(string tab) => tab switch
    {
        "text" => "text",
        "fit" => _pltPanel is not null && PlantLabelParameterResolver.IsInsert(PlantLabelValues()) ? "fit" : "stem",
        _ => "overall",
    };

    /// <summary>
    /// Exact names are checked before prefixes, so "i.W" goes to overall while "i.ew" goes to fit;
    /// unknown fields keep the current group.
    /// </summary>
    private static string PlantLabelFieldGroup(string field, string current)
    {
        if (field == "style" || field == "h.tip" || field == "ar.dir" || field == "h.W" || field == "i.W"
            || field == "h.H" || field == "i.H" || field == "h.t" || field == "h.r" || field == "i.T" || field == "h.tr")
            return "overall";
        if (field.StartsWith("tx.", StringComparison.Ordinal)) return "text";
        if (field == "s.L" || field == "s.w" || field == "s.tp" || field == "s.bt" || field == "s.rf" || field == "s.t")
            return "stem";
        if (field.StartsWith("en.", StringComparison.Ordinal) || field.StartsWith("eo.", StringComparison.Ordinal)) return "stem";
        if (field.StartsWith("c.", StringComparison.Ordinal) || field.StartsWith("io.", StringComparison.Ordinal)
            || field == "i.ew" || field == "i.eh") return "fit";
        return current;
    }

    private void PlantLabelPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a SelectedTab change from the current panel, with a tab selected, updates the
        // remembered group.
        if (e.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _pltPanel) || _pltPanel?.SelectedTab is not { } selected) return;
        _pltLastFieldGroup = PlantLabelTabGroup(selected.Id);
        RefreshViewportDimensions();
    }
}
