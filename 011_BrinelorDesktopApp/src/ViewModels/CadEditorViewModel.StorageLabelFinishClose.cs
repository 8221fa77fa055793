/*
 * Drives the end of a storage label edit: finishing, quick corrections, closing, output
 * eligibility, sync with document changes, and leaving the card for other items. The edit session
 * (_labelEdit) and settings panel (_labelPanel) are shared by every method and exist together, so
 * most methods return early when either is missing. Async flows take a counter value before
 * awaiting and compare it afterwards; CloseStorageLabel bumps those counters so stale
 * continuations give up. SynchronizeStorageLabelSession reacts to each new document snapshot by
 * refreshing, reloading or closing the card. StorageLabelOutputBlock and its helpers explain why
 * an output item cannot be used while a draft differs from the committed label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Correction action that looks for an installed font covering the label text.</summary>
    internal const string FontCoverCorrection = "font:cover";
    /// <summary>
    /// _labelCommitting makes SynchronizeStorageLabelSession ignore document changes while set;
    /// _labelConfirming is reset whenever the card closes.
    /// </summary>
    private bool _labelCommitting, _labelConfirming;
    /// <summary>
    /// A confirmation dialog still running when the card closes is cancelled by CloseStorageLabel
    /// instead of being awaited.
    /// </summary>
    private Task<string?>? _labelConfirmTask;
    /// <summary>
    /// Token for finish requests: each FinishStorageLabelAsync call takes a new value and
    /// CloseStorageLabel also increments it, so a finish resuming after its await aborts if another
    /// finish or a close happened meanwhile.
    /// </summary>
    private long _labelFinishRequest;
    /// <summary>
    /// Field and lazily built message of the last failure, read by StorageLabelIssueDetail and
    /// LocateStorageLabelOutputProblem only when the edit state is Invalid; cleared on close.
    /// </summary>
    private (string? Field, Func<string> Message)? _labelFailure;

    private async Task FinishStorageLabelAsync()
    {
        if (_labelEdit is not { } edit || _labelPanel is not { } vm)
            return;
        // Any unresolved draft error blocks finishing; the panel jumps to the first erroneous
        // field and nothing is applied.
        if (edit.DraftErrors.Count != 0)
        {
            vm.LocateError(edit.DraftErrors.Keys.First());
            return;
        }
        if (HasPendingPatternDraft)
        {
            // Finish on an open drawing editor must not look like a save of the part.
            if (await DeskPlateDialog.AskAsync(CadTexts["Template.PatternDraft.Title"],
                    CadTexts["StorageLabel.Host.PatternFinishBody"], "continue",
                    CadTexts["Template.PatternDraft.Continue"],
                    [("discard", CadTexts["Template.PatternDraft.DiscardFinish"], "danger")]) != "discard" || !ReferenceEquals(edit, _labelEdit))
                return;
            // Only the discard choice reaches here, and only if the same edit is still open after
            // the dialog; the drawing editor is closed before the label is applied.
            ClosePatternEditor(_labelImportEditor);
            RefreshPatternEditorBlock();
        }
        // Example: two quick clicks take requests 1 and 2; when the first resumes after the
        // rebuild it sees 2 and stops, so only the second applies.
        var request = ++_labelFinishRequest;
        var revision = edit.Revision;
        // "Apply and finish" must wait for the rebuild (the button is disabled during it), or nothing happens.
        vm.RequestErrorLocation();
        // The finally block ends error location even if the rebuild throws or is abandoned.
        try { if (!edit.CanUseCurrentResult) await RebuildStorageLabelAsync(); }
        finally { vm.CancelErrorLocation(); }
        // Aborts if a newer finish or a close ran, the edit was replaced, the draft changed during
        // the rebuild, or the rebuilt result is still unusable.
        if (request != _labelFinishRequest || !ReferenceEquals(edit, _labelEdit) || edit.Revision != revision
            || !edit.CanUseCurrentResult) return;
        // Apply runs only once; the card closes only when the applied result may be output.
        if (!edit.IsApplied) ApplyStorageLabel();
        if (edit.CanOutput) CloseStorageLabel();
        // otherwise the preview stays; double-finish cannot apply twice or discard partially.
    }

    private async Task CoverStorageLabelFontAsync(TemplateSettingsViewModel vm)
    {
        // The text to cover is every content slot's text joined without separators, so one font
        // must cover all characters used by the label.
        var values = StorageLabelValues();
        var text = string.Concat(TorviNia.Core.Templates.StorageLabelParameterResolver.ContentTextSlots(values)
            .Select(slot => TorviNia.Core.Templates.StorageLabelParameterResolver.T(values, slot)));
        var face = await FindCoveringFontAsync(text, _labelMainFace);
        // The panel may have been closed or replaced while the sweep ran.
        if (!ReferenceEquals(vm, _labelPanel))
            return;
        // No covering font only sets a status; the current main font selection is left unchanged.
        if (face is null)
            vm.SetStatusResource("Template.Font.NoCoveringFont");
        else
            vm.Fields["fontMain"].SelectedFont = face;
    }

    /// <summary>
    /// Null actions and a closed panel are ignored.
    /// </summary>
    private void CorrectStorageLabel(string? action)
    {
        if (action is null || _labelPanel is null)
            return;
        if (action == FontCoverCorrection)
            _ = CoverStorageLabelFontAsync(_labelPanel);
        else try
        {
            // Other actions rewrite the parameter values; the three caught exception types become
            // a status on the panel instead of escaping.
            var values = TorviNia.Core.Templates.StorageLabelParameterResolver.Correct(StorageLabelValues(), action);
            SetStorageLabelValues(values);
            // Reuses the normal field-change path so the correction rebuilds and revalidates like
            // a user edit.
            StorageLabelFieldChanged(this, "correction");
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException)
        {
            _labelPanel.SetFailureStatus(ex, false);
        }
    }

    private void CloseStorageLabel()
    {
        // The automatic template name for this instance is forgotten before the edit is disposed,
        // while its InstanceId is still readable.
        if (_labelEdit is { } closedEdit)
            _session.ForgetAutomaticTemplateName(closedEdit.InstanceId);
        // Counters are bumped first so any pending finish, delay or confirmation sees the close
        // and does nothing.
        _labelFinishRequest++;
        _labelFailure = null;
        _labelDelay?.Cancel();
        _labelDelay?.Dispose();
        _labelDelay = null;
        _labelConfirmSerial++;
        _labelConfirming = false;
        // Closing the label must not wait on a pending confirmation: cancel the dialog here too.
        if (_labelConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _labelConfirmTask = null;
        _labelEdit?.Dispose();
        _labelEdit = null;
        ResetPatternEditorState(_labelImportEditor);
        if (_labelPanel is { } panel)
        {
            // Handlers are detached before the panel is disposed so no panel event can call back
            // into a closed card.
            panel.FieldChanged -= StorageLabelFieldChanged;
            panel.DraftChanged -= StorageLabelDraftChanged;
            panel.EditEnded -= StorageLabelEditEnded;
            panel.Fields["fontMain"].FontSelected -= StorageLabelMainFontSelected;
            panel.Fields["fontSub"].FaceSelected -= StorageLabelSubFaceSelected;
            panel.Dispose();
        }
        // TemplateSettings is cleared only when it shows this label panel; another template's
        // panel stays put.
        if (ReferenceEquals(TemplateSettings, _labelPanel)) TemplateSettings = null!;
        _labelPanel = null;
        _labelCandidate = null;
        _labelTicket = null;
        _labelResult = null;
        _labelItemIds.Clear();
        // Output eligibility and any template proposal belong to the label, so both are dropped
        // with it.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        IsInsertProgressVisible = false;
        OnPropertyChanged(nameof(IsStorageLabelOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        // The nameplate item card must follow the label draft state.
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
    }

    private void UpdateStorageLabelEligibility()
    {
        // A draft that cannot be output cancels the nameplate output epoch and replaces it with a
        // fresh token, so output work started under the old epoch is cancelled.
        if (_labelEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new();
            if (IsCadOutputPreviewOpen)
            {
                var stale = true;
                // An empty or missing item list counts as stale; otherwise
                // EnsureSelectedTemplateDraftAllowed throwing InvalidOperationException means the
                // open preview no longer matches what may be output.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        stale = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_labelPanel is { } panel && _labelEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            // "Apply and finish" also covers a drawing-editor draft that the apply would close: otherwise
            // nothing on screen admits the tool has anything left.
            var patternFinish = panel.CanFinishAfterBuild(edit);
            // Finish stays enabled when the result can be applied or when a drawing-editor draft
            // remains that finishing would close.
            panel.CanFinish = panel.CanApply || patternFinish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsStorageLabelOpen));
    }

    private TemplateOutputBlock? StorageLabelOutputBlock(Guid itemId)
    {
        // Null means not blocked: there is no open card or the draft is outputtable.
        if (_labelEdit is not { } edit || edit.CanOutput || _labelPanel is null)
            return null;
        var state = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Items that neither belong to the instance outputs nor were produced by this card are not
        // this label's concern.
        if (!(state is not null && state.Outputs.Any(o => o.ItemId == itemId) || _labelItemIds.ContainsValue(itemId)))
            return null;
        var itemName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _labelName;
        var committed = edit.Committed;
        // Checks run in order: no saved result or inputs changed since commit, item missing from
        // the result, role set changed, then per-role differences.
        if (committed is null || state is null || state.InputFingerprint != committed.InputFingerprint)
        {
            var review = CadTexts["StorageLabel.Host.OutputNoSaved"];
            return Block(review, review, false);
        }
        if (state.Outputs.FirstOrDefault(o => o.ItemId == itemId) is not { } output)
        {
            var reason = CadTexts["Template.Host.OutputBlock.NotInResult"];
            return Block(reason, reason, false);
        }
        var committedValues = committed.Parameters;
        var values = StorageLabelValues();
        if (!StorageLabelParameterResolver.Roles(values).SequenceEqual(StorageLabelParameterResolver.Roles(committedValues)))
        {
            var note = CadTexts.Format("StorageLabel.Host.OutputRoles",
                string.Join(" + ", StorageLabelParameterResolver.Roles(committedValues).Select(StorageLabelRole)),
                string.Join(" + ", StorageLabelParameterResolver.Roles(values).Select(StorageLabelRole)));
            var detail = StorageLabelIssueDetail(edit, null).Tooltip;
            return Block(note, note + detail, false);
        }
        var roleInputs = StorageLabelParameterResolver.RoleInputs(output.Role).ToHashSet(StringComparer.Ordinal);
        // An item stays usable when no draft error touches its role's inputs and the role's member
        // fingerprint, with later defaults filled in, matches the committed one.
        if (!edit.DraftErrors.Keys.Any(roleInputs.Contains)
            && StorageLabelParameterResolver.MemberFingerprint(StorageLabelTemplateDefinition.WithLaterDefaults(values), output.Role)
            == StorageLabelParameterResolver.MemberFingerprint(StorageLabelTemplateDefinition.WithLaterDefaults(committedValues), output.Role))
            return null;
        var (summary, tooltip, canFix) = StorageLabelIssueDetail(edit, roleInputs);
        return Block(summary, tooltip, canFix);

        // Every block is tagged with the committed result version, or null when nothing is
        // committed.
        TemplateOutputBlock Block(string blockSummary, string blockTooltip, bool blockCanFix) =>
            TemplateOutputBlockFor(itemId, itemName, "StorageLabel", edit.Committed?.ResultVersion, blockSummary, blockTooltip, false);
    }

    // The card's summary names a real cause: the blocked fields when the edit has any, otherwise the last
    // failure's actual reason, otherwise a neutral placeholder.
    private (string Summary, string Tooltip, bool CanFix) StorageLabelIssueDetail(
        TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlySet<string>? inputs)
    {
        // A null inputs set keeps all draft errors; otherwise only errors on the given fields
        // count.
        var draftErrors = edit.DraftErrors.Where(e => inputs is null || inputs.Contains(e.Key)).ToArray();
        if (draftErrors.Length != 0)
        {
            var causes = TemplateDraftCauses(_labelPanel, draftErrors);
            return (causes, causes, draftErrors[0].Key is not null);
        }
        // The stored failure is shown only while the edit is Invalid, so an old failure is not
        // blamed after a successful rebuild.
        if (edit.State == TemplateEditState.Invalid && _labelFailure is var (field, message))
        {
            var cause = CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                TemplateFieldPlace(_labelPanel, field), TemplateTrimSentence(message()));
            return (cause, CadTexts.Format("Template.Host.OutputBlock.FailureFull", cause), field is not null);
        }
        // Without errors or failure, the summary only says whether a build is running.
        return edit.State != TemplateEditState.Building
            ? (CadTexts["Template.Host.OutputBlock.NotGeneratedShort"], CadTexts["Template.Host.OutputBlock.NotGenerated"], false)
            : (CadTexts["Template.Host.OutputBlock.BuildingShort"], CadTexts["Template.Host.OutputBlock.Building"], false);
    }

    /// <summary>Moves the template card to the role of this output and to the field that blocks it. Uses the blocked
    /// field first, then the failed parameter; returns false when the item is no output of the draft or the draft
    /// session is gone.</summary>
    private bool LocateStorageLabelOutputProblem(Guid itemId)
    {
        if (_labelEdit is not { } edit || _labelPanel is not { } panel)
            return false;
        // The card moves to the role first, so it still moves when the failed parameter owns no field.
        var role = (_labelResult?.Outputs ?? []).FirstOrDefault(o => o.ItemId == itemId)?.Role
            ?? _labelItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
        if (role is null)
            return false;
        FocusStorageLabelRole(role, true);
        var roleInputs = StorageLabelParameterResolver.RoleInputs(role).ToHashSet(StringComparer.Ordinal);
        // A draft error on the role's inputs wins; otherwise the failed field, which is located
        // only if the panel owns it.
        var target = edit.DraftErrors.Keys.FirstOrDefault(roleInputs.Contains)
            ?? (edit.State == TemplateEditState.Invalid ? _labelFailure?.Field : null);
        if (target is not null && panel.Fields.ContainsKey(target))
            panel.LocateError(target);
        return true;
    }

    private void SynchronizeStorageLabelSession()
    {
        // Skipped while committing, as the document changes then come from this card.
        if (_labelCommitting || _labelEdit is not { } edit || _labelPanel is null)
            return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            CloseStorageLabel();
            return;
        }
        // The same document instance means nothing changed since the last sync.
        if (ReferenceEquals(document, _labelObservedDocument))
            return;
        var previousDocument = _labelObservedDocument;
        _labelObservedDocument = document;
        // When objects, procedural data and items are the same references, only viewport
        // dimensions need refreshing.
        if (previousDocument is not null
            && ReferenceEquals(previousDocument.Objects, document.Objects)
            && ReferenceEquals(previousDocument.Procedural, document.Procedural)
            && ReferenceEquals(previousDocument.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var state = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview whose instance vanished is reanchored in the background; otherwise
        // the preview keeps its state.
        if (!edit.IsApplied)
        {
            if (state is null)
                _ = ReanchorStorageLabelPreviewAsync(edit);
            return;
        }
        if (state is null)
        {
            // Read before closing, because closing disposes the edit.
            var pendingChanges = !edit.CanOutput;
            CloseStorageLabel();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pendingChanges ? CadTexts["StorageLabel.Host.RemovedPending"] : CadTexts["StorageLabel.Host.Removed"]));
            return;
        }
        var committed = edit.Committed;
        // The instance still matches the commit: only views are refreshed. Otherwise the card
        // reloads from the instance, noting whether an unoutputtable draft was dropped.
        if (committed is not null && state.InputFingerprint == committed.InputFingerprint
            && state.ResultVersion == committed.ResultVersion)
        {
            UpdateStorageLabelEligibility();
            RefreshStorageLabelPanel();
            RefreshViewportDimensions();
        }
        else
        {
            var discardedDraft = !edit.CanOutput;
            ReloadStorageLabelFrom(state,
                discardedDraft ? "StorageLabel.Host.SyncedDraftDropped" : "Template.Host.Synced");
        }
    }

    /// <summary>Outputs of the applied label and a note naming the roles the draft would remove or add.</summary>
    private (HashSet<Guid> ItemIds, string Text)? StorageLabelCandidateTreeNote()
    {
        if (_labelEdit is not { IsApplied: true, Committed: { } committed } edit || _labelPanel is null)
            return null;
        // No note while the current draft result is usable as is.
        if (edit.CanUseCurrentResult)
            return null;
        var committedRoles = StorageLabelParameterResolver.Roles(committed.Parameters);
        var pendingRoles = StorageLabelParameterResolver.Roles(StorageLabelValues());
        if (committedRoles.SequenceEqual(pendingRoles))
            return null;
        // Example: committed roles A and B, draft roles B and C give removed A and added C; empty
        // parts are skipped before joining with " · ".
        var removed = committedRoles.Except(pendingRoles).Select(StorageLabelRole).ToArray();
        var added = pendingRoles.Except(committedRoles).Select(StorageLabelRole).ToArray();
        var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
        var note = string.Join(" · ", new[]
        {
            removed.Length == 0 ? "" : CadTexts.Format("StorageLabel.Host.TreeRemove", string.Join(separator, removed)),
            added.Length == 0 ? "" : CadTexts.Format("StorageLabel.Host.TreeAdd", string.Join(separator, added))
        }.Where(x => x.Length > 0)) + CadTexts["StorageLabel.Host.TreeCandidate"];
        return (committed.Outputs.Select(o => o.ItemId).ToHashSet(), note);
    }

    private bool TryLeaveStorageLabelForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_labelEdit is not { } edit)
            return true;
        // True lets the caller switch selection; false means the card handled or blocked it.
        var owned = _labelResult?.Outputs.ToDictionary(o => o.ItemId, o => o.Role) ?? [];
        // An empty collection is never treated as owned, so it falls through to the leave checks.
        if (itemIds.Count > 0 && itemIds.All(owned.ContainsKey))
        {
            // Outputs of this card itself (group select, a member standing in for the group): navigate instead of
            // declining, or the parts just vanish from the tree.
            var role = owned[itemIds.First()];
            if (role != _labelFocusRole)
                FocusStorageLabelRole(role, true);
            return true;
        }
        if (!edit.IsApplied)
        {
            _labelPanel!.SetStatusResource("StorageLabel.Host.PreviewSwitchBlocked");
            return false;
        }
        // An applied, outputtable label with no drawing draft closes silently.
        if (edit.CanOutput && !HasPendingPatternDraft)
        {
            CloseStorageLabel();
            return true;
        }
        // The question runs in the background; the switch is declined now and
        // AskLeaveStorageLabelAsync performs it after a discard.
        _ = AskLeaveStorageLabelAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveStorageLabelAsync(Guid[] targetItems)
    {
        if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.StorageLabel"],
                CadTexts.Format("StorageLabel.Host.SwitchBody", _labelEdit is { } pending ? TemplatePendingText(pending) : CadTexts["Template.Host.Pending.DraftShort"]),
                "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
            return;
        CloseStorageLabel();
        // The targets are reselected only if all still exist after the close; otherwise selection
        // is cleared.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private static ViewportDimensionGroupOption[] StorageLabelDimensionGroups =>
        DimensionGroups("storagelabel",
            ("auto", "Template.Dim.Group.Auto"), ("main", "Template.Dim.Group.Outline"),
            ("fit", "Template.Dim.Group.Fit"), ("thickness", "Template.Dim.Group.ThicknessOnly"));

    /// <summary>
    /// Progress is shown as a whole number in the current culture.
    /// </summary>
    public string InsertProgressText => CadTexts.Format("StorageLabel.Dim.InsertProgress", InsertProgress.ToString("0", CultureInfo.CurrentCulture));

    /// <summary>
    /// Showing requires CanObserveParts; hiding always succeeds.
    /// </summary>
    private void ToggleInsertProgress() => IsInsertProgressVisible = !IsInsertProgressVisible && CanObserveParts;
}
