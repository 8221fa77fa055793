/*
 * Manages the photo plaque template edit inside the CAD editor view model. It tears down the edit
 * session and its settings panel, and blocks document and manufacturing output while a draft,
 * import or crop is pending. It also keeps the edit in step with document replacements and decides
 * whether the user may move to other items. Many paths end in ClosePhotoPlaque: sync, leave
 * requests and dialogs. The async leave paths compare a captured edit with _plqEdit after each
 * await, so a session that was closed or replaced in the meantime is left alone.
 */
using Avalonia.Media.Imaging;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Resets every piece of plaque state and notifies bindings. The finish and confirm counters
    /// are incremented rather than reset, so a value captured before the close no longer matches
    /// the current one.
    /// </summary>
    private void ClosePhotoPlaque()
    {
        // Runs first, while _plqEdit still holds the instance id; the edit is disposed and nulled
        // further down.
        if (_plqEdit is { } edit) _session.ForgetAutomaticTemplateName(edit.InstanceId);
        _plqFinishRequest++;
        _plqFailure = null;
        _plqQueuedSteps.Clear(); _plqStepQueue = null; _plqDeferredDrafts.Clear();
        _plqLastStepStructural = false;
        _plqDelay?.Cancel(); _plqDelay?.Dispose(); _plqDelay = null;
        _plqEvalCancel?.Cancel(); _plqEvalCancel = null; _plqEvalKey = null;
        _plqFixCancel?.Cancel(); _plqFixCancel = null;
        InvalidatePhotoPlaqueImport();
        _plqConfirmSerial++;
        _plqConfirming = false;
        // The dialog is cancelled only while the confirm task is still running, so no confirmation
        // stays open for a session that is gone.
        if (_plqConfirmTask is { IsCompleted: false }) DeskPlateDialog.Cancel();
        _plqConfirmTask = null;
        _plqEdit?.Dispose(); _plqEdit = null;
        if (_plqPanel is { } panel)
        {
            // Handlers are detached before Dispose so the panel no longer calls back into this
            // view model.
            panel.FieldChanged -= PhotoPlaqueFieldChanged;
            panel.DraftChanged -= PhotoPlaqueDraftChanged;
            panel.EditEnded -= PhotoPlaqueEditEnded;
            panel.PropertyChanged -= PhotoPlaquePanelPropertyChanged;
            panel.Dispose();
        }
        // Must run before _plqPanel is nulled; TemplateSettings is cleared only when it still
        // shows this panel, so another template's panel stays.
        if (TemplateSettings == _plqPanel) TemplateSettings = null;
        _plqPanel = null; _plqCandidate = null; _plqTicket = null; _plqResult = null;
        _plqPriorInput = null; _plqMembersNote = null; _plqLastModel = null;
        _plqFixes = null; _plqDiagnostic = null; _plqAwait = null; _plqImportWait = null; _plqWaitNote = null;
        ClearPhotoPlaqueResources();
        ResetPhotoPlaqueView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsPhotoPlaqueOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }
    private void UpdatePhotoPlaqueEligibility()
    {
        // Output is blocked when the edit cannot output, or, with an edit open, while an import is
        // pending or a crop is in progress. Replacing the epoch source cancels whatever holds the
        // old token.
        if (_plqEdit?.CanOutput == false || _plqEdit is not null && (PhotoPlaqueImportPending || _plqCrop is not null))
        {
            _nameplateOutputEpoch.Cancel(); _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new System.Threading.CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // With item ids listed, a call to EnsureSelectedTemplateDraftAllowed that returns
                // normally leaves the preview as is. An InvalidOperationException, or an empty id
                // list, marks the preview stale and unconfirmable.
                var preserve = true;
                if (_cadOutputItemIds is { Length: > 0 })
                    try { EnsureSelectedTemplateDraftAllowed(new HashSet<Guid>(_cadOutputItemIds)); preserve = false; }
                    catch (InvalidOperationException) { }
                if (preserve) { MarkCadOutputStale(); CanConfirmCadOutputPreview = false; }
            }
        }
        if (_plqPanel is { } panel && _plqEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput && !PhotoPlaqueOutputPending;
            // Finish is offered when the current result can be applied, or when the panel reports
            // it can finish after a build.
            var finish = panel.CanFinishAfterBuild(edit);
            panel.CanFinish = panel.CanApply || finish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        // These notifications are raised even when no panel is open, so bindings see the blocked
        // or unblocked state.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsPhotoPlaqueOpen));
    }
    /// <summary>
    /// Returns null when nothing blocks: no edit or panel, or the edit can output with no output
    /// pending. It also returns null for items that are neither owner outputs nor plaque items. The
    /// cause is chosen in priority order: import, crop, no committed result or owner, draft errors,
    /// invalid with failure, then building or not generated.
    /// </summary>
    private TemplateOutputBlock PhotoPlaqueOutputBlock(Guid itemId)
    {
        var edit = _plqEdit;
        if (edit is null || _plqPanel is null || edit.CanOutput && !PhotoPlaqueOutputPending) return null;
        var owner = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if ((owner is null || !owner.Outputs.Any(o => o.ItemId == itemId)) && !_plqItemIds.ContainsValue(itemId)) return null;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _plqName;
        string cause; bool whole = false;
        var errors = edit.DraftErrors.ToArray();
        if (PhotoPlaqueImportPending) cause = CadTexts["PhotoPlaque.Host.OutputImportPending"];
        else if (_plqCrop is not null) cause = CadTexts["PhotoPlaque.Host.OutputCropPending"];
        else if (edit.Committed is null || owner is null) cause = CadTexts["PhotoPlaque.Host.OutputNoSaved"];
        else if (errors.Length > 0)
        {
            cause = TemplateDraftCauses(_plqPanel, errors);
            // The block covers the whole item when the first draft error carries a non-null key.
            whole = errors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _plqFailure is var f && f is not null)
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_plqPanel, f.Value.Id), TemplateTrimSentence(f.Value.The())));
        else cause = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        // The same cause text is passed for both message slots.
        return TemplateOutputBlockFor(itemId, name, "PhotoPlaque", edit.Committed?.ResultVersion, cause, cause, whole);
    }
    /// <summary>
    /// Returns true for any plaque item even when no key is found to locate. The key is the first
    /// draft error, or the failure id only while the state is Invalid.
    /// </summary>
    private bool LocatePhotoPlaqueOutputProblem(Guid itemId)
    {
        var edit = _plqEdit;
        if (edit is null || _plqPanel is null || !_plqItemIds.ContainsValue(itemId)) return false;
        var key = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _plqFailure?.Id : null);
        if (key is not null) PhotoPlaqueLocate(key);
        return true;
    }
    private void SynchronizePhotoPlaqueSession()
    {
        // Skipped during a commit so the commit's own document change does not trigger a reload.
        if (_plqCommitting || _plqEdit is not { } edit || _plqPanel is null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { ClosePhotoPlaque(); return; }
        if (ReferenceEquals(document, _plqObservedDocument)) return;
        var previous = _plqObservedDocument;
        _plqObservedDocument = document;
        // A new document that shares its Objects, Procedural and Items references only needs
        // viewport dimensions refreshed.
        if (previous is not null && ReferenceEquals(previous.Objects, document.Objects) && ReferenceEquals(previous.Procedural, document.Procedural) && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var owner = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is never reloaded; it is only re-anchored when its owner instance
        // has vanished.
        if (!edit.IsApplied) { if (owner is null) ReanchorPhotoPlaquePreviewAsync(edit); return; }
        if (owner is null)
        {
            // Captured before ClosePhotoPlaque disposes the edit, to choose the status message.
            var pending = !edit.CanOutput;
            ClosePhotoPlaque();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending ? CadTexts["PhotoPlaque.Host.RemovedPending"] : CadTexts["PhotoPlaque.Host.Removed"]), false);
            return;
        }
        var applied = edit.Committed;
        // The owner still matches the committed fingerprint and version, so the draft is kept and
        // only the display is refreshed.
        if (applied is not null && owner.InputFingerprint == applied.InputFingerprint && owner.ResultVersion == applied.ResultVersion)
        {
            UpdatePhotoPlaqueEligibility(); RefreshPhotoPlaquePanel(); RefreshViewportDimensions(); return;
        }
        var wasPending = !edit.CanOutput;
        // Pending steps are dropped before reloading so they are not replayed onto the reloaded
        // owner.
        DropPhotoPlaquePendingSteps();
        ReloadPhotoPlaqueFrom(owner, wasPending ? "PhotoPlaque.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }
    /// <summary>
    /// Returns true when the caller may switch now. If every requested item belongs to the plaque,
    /// the editor stays open, and a single item focuses its role. Otherwise the order is: an
    /// unapplied preview blocks, an import or crop asks asynchronously, an outputtable edit closes,
    /// and anything else asks.
    /// </summary>
    private bool TryLeavePhotoPlaqueForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_plqEdit is not { } edit) return true;
        if (itemIds.Count > 0 && itemIds.All(_plqItemIds.ContainsValue))
        {
            if (itemIds.Count == 1 && _plqItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key is { } role) FocusPhotoPlaqueRole(role);
            return true;
        }
        if (!edit.IsApplied) { _plqPanel.SetStatusResource("PhotoPlaque.Host.PreviewSwitchBlocked"); return false; }
        // The task is not awaited, so false is returned at once; the dialog later closes the
        // editor and selects the targets if the user agrees.
        if (PhotoPlaqueImportPending || _plqCrop is not null) { AskLeavePhotoPlaqueForImportAsync(itemIds.ToArray()); return false; }
        if (edit.CanOutput) { ClosePhotoPlaque(); return true; }
        AskLeavePhotoPlaqueAsync(itemIds.ToArray());
        return false;
    }
    private async Task ClosePhotoPlaqueAfterImportGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Closes only if the gate passes and the same edit is still current after the await.
        if (!await PassPhotoPlaqueImportGateAsync(CadTexts["PhotoPlaque.Host.Target.Close"]) || !ReferenceEquals(edit, _plqEdit)) return;
        RequestCloseActiveTemplate();
    }
    private async Task AskLeavePhotoPlaqueForImportAsync(Guid[] targetItems)
    {
        var edit = _plqEdit;
        if (!await PassPhotoPlaqueImportGateAsync(CadTexts["PhotoPlaque.Host.Target.Switch"]) || edit is null || !ReferenceEquals(edit, _plqEdit)) return;
        // A draft still pending after the import gate goes on to the discard confirmation.
        if (!edit.CanOutput) { await AskLeavePhotoPlaqueAsync(targetItems); return; }
        ClosePhotoPlaque();
        SelectAfterPhotoPlaqueLeave(targetItems);
    }
    private async Task AskLeavePhotoPlaqueAsync(Guid[] targetItems)
    {
        var answer = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PhotoPlaque"], CadTexts["PhotoPlaque.Host.SwitchBody"], "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Only an explicit discard leaves; continue or a dismissed dialog keeps editing.
        if (answer != "discard") return;
        ClosePhotoPlaque();
        SelectAfterPhotoPlaqueLeave(targetItems);
    }
    private void SelectAfterPhotoPlaqueLeave(Guid[] targetItems)
    {
        // Targets are re-selected only when every one still exists; an empty array or any missing
        // item clears the selection.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree(); SchedulePreviewRefresh(true);
    }
    /// <summary>
    /// Returns true when the caller may proceed to target; with no pending draft the editor simply
    /// closes.
    /// </summary>
    private async Task<bool> LeavePhotoPlaqueAsync(string target)
    {
        if (!await PassPhotoPlaqueImportGateAsync(target)) return false;
        var edit = _plqEdit;
        if (edit is not null && !edit.CanOutput && _plqPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _plqName, TemplatePendingText(edit), TemplateKeptText("Template.Host.Kept.PhotoPlaque", edit.Committed), target);
            var answer = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.PhotoPlaque"], body, "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // If the session changed during the dialog, the caller may proceed only when no plaque
            // edit is open any more.
            if (!ReferenceEquals(edit, _plqEdit)) return _plqEdit is null;
            if (answer != "discard") return false;
            ClosePhotoPlaque();
            return true;
        }
        ClosePhotoPlaque();
        return true;
    }
    #region Panel focus and template evaluation
    public void FocusPhotoPlaqueRole(string role)
    {
        // Unknown roles are ignored. Notifications fire only when the role changed or a region had
        // been selected, and any region is cleared.
        if (_plqPanel is null || !PhotoPlaqueTemplateDefinition.AllRoles.Contains(role)) return;
        var changed = _plqFocusRole != role || _plqRegion is not null;
        _plqFocusRole = role;
        if (!changed) return;
        _plqRegion = null;
        OnPropertyChanged(nameof(PhotoPlaqueFocusRole));
        OnPropertyChanged(nameof(PhotoPlaqueRegion));
        RefreshPhotoPlaquePanel(); RefreshViewportDimensions();
    }
    /// <summary>
    /// Maps a panel tab id to a field group; any other id falls back to overall.
    /// </summary>
    private static string PhotoPlaqueTabGroup(string tab) => tab switch { "img" => "panel", "map" => "map", "mnt" => "mount", _ => "overall" };
    /// <summary>
    /// Exact ids are checked before prefixes, so im.inv maps to map while other im. fields map to
    /// image. crop, import and preset keep the current group.
    /// </summary>
    private static string PhotoPlaqueFieldGroup(string field, string current) => field switch
    {
        "s.Wi" or "s.Hi" or "s.bs" or "s.bt" or "s.bb" or "s.ch" => "panel",
        "mode" or "r.tmOn" or "l.tmOn" or "im.inv" => "map",
        "mt" or "mv.auto" or "mv.lift" => "mount",
        "out.rot" or "out.pose" => "overall",
        "crop" or "import" or "preset" => current,
        _ when field.StartsWith("im.", StringComparison.Ordinal) || field.StartsWith("smp.", StringComparison.Ordinal) => "image",
        _ when field.StartsWith("r.", StringComparison.Ordinal) || field.StartsWith("l.", StringComparison.Ordinal) => "map",
        _ when field.StartsWith("b.", StringComparison.Ordinal) || field.StartsWith("u.", StringComparison.Ordinal) => "mount",
        _ when field.StartsWith("q.", StringComparison.Ordinal) || field.StartsWith("dk.", StringComparison.Ordinal) => "support",
        _ => current
    };
    private void PhotoPlaquePanelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        // Reacts only to SelectedTab changes from the current panel that have a selection.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || sender != _plqPanel || _plqPanel?.SelectedTab is not { } selected) return;
        _plqLastFieldGroup = PhotoPlaqueTabGroup(selected.Id);
        RefreshViewportDimensions();
    }
    /// <summary>
    /// Works on an ordinal copy with filled-in sources, so the caller's dictionary is untouched.
    /// Every field starts inactive with the parameter's minimum and maximum.
    /// </summary>
    private TemplateParameterResolution PhotoPlaqueResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        PhotoPlaqueTemplateDefinition.FillMissingSources(copy);
        var d = PhotoPlaqueTemplateDefinition.Definition;
        var fields = d.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var shared = TemplateParameterValidator.Validate(d, copy).Issues;
        // No sources are reported by this quick resolution.
        var sources = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // Returns the validator issues unchanged when a parameter is still missing, or when an
        // allowlist, unknown or type issue appears. It does the same for a finite issue on a
        // parameter outside NumberKeys.
        if (d.Parameters.Any(p => !copy.ContainsKey(p.Id)) || shared.Any(i => i.Code is "allowlist" or "unknown" or "type" || i.Code == "finite" && !PhotoPlaqueTemplateDefinition.NumberKeys.Contains(i.ParameterId))) return new(copy, fields, shared.ToArray(), sources);
        foreach (var key in PhotoPlaqueParameterResolver.VisibleKeys(copy)) if (fields.TryGetValue(key, out var f)) fields[key] = f with { IsActive = true };
        var model = PhotoPlaqueCurrentModel(copy);
        // Past the early return, only the model's validation issues are reported; a null model
        // yields none.
        return model is null ? new(copy, fields, [], sources) : new(copy, fields, [.. PhotoPlaqueValidation(model)], sources);
    }
    #endregion
}
