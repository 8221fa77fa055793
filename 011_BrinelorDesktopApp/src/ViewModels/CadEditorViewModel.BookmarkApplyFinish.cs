/*
 * Finishes a bookmark part-set edit: it prepares a preview candidate document against the
 * session's current document, applies and commits it, and then closes, reverts or reloads the
 * editor. PrepareBookmarkCandidateAsync builds every candidate. After each await, its callers
 * re-check that the edit session, the result and the source document are still current before they
 * store _bmkCandidate and _bmkCandidateSource and show the preview. Applying runs through the
 * lifecycle gate, a candidate refresh, then ApplyBookmark and CommitBookmark, which records the
 * members note that FinishBookmarkAsync later shows. Reverting drops queued steps and re-seeds the
 * edit session from the committed instance through ReloadBookmarkFrom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Preview document built from the current result; ApplyBookmark will not commit while it is
    /// null.
    /// </summary>
    private CadDocument? _bmkCandidate;
    /// <summary>
    /// Session document the candidate was prepared against, compared by reference to decide whether
    /// the candidate must be rebuilt.
    /// </summary>
    private CadDocument? _bmkCandidateSource;
    private TemplateBuildTicket? _bmkTicket;
    /// <summary>
    /// Pending delay source; ReloadBookmarkFrom cancels it before re-seeding the session.
    /// </summary>
    private System.Threading.CancellationTokenSource? _bmkDelay;
    /// <summary>
    /// Task of the queued step work; FinishBookmarkAsync drains it, and DropBookmarkPendingSteps
    /// forgets it without awaiting or cancelling it.
    /// </summary>
    private System.Threading.Tasks.Task? _bmkStepQueue;
    /// <summary>
    /// True only while CommitBookmark is inside its session commit; the finally block resets it
    /// even when the commit throws.
    /// </summary>
    private bool _bmkCommitting;
    private CadDocument? _bmkObservedDocument;
    private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? _bmkPriorInput;
    /// <summary>
    /// Deferred, localized description of what the last commit changed, read by FinishBookmarkAsync
    /// after closing.
    /// </summary>
    private Func<string>? _bmkMembersNote;

    /// <summary>
    /// Returns the candidate together with the document it was built from. When the session
    /// document is replaced during preparation, it retries, making up to four calls in all. For
    /// example, if the document changes during attempts 0, 1 and 2, attempt 3 returns its candidate
    /// even if the document changed again, so callers must still compare Source with the current
    /// document.
    /// </summary>
    private async System.Threading.Tasks.Task<(CadDocument Source, CadDocument Candidate)> PrepareBookmarkCandidateAsync(CadPartSetTemplateInstance result, System.Threading.CancellationToken token)
    {
        int attempt = 0;
        while (true)
        {
            CadDocument source = this._session.Document;
            try
            {
                CadDocument task = await this._session.PreparePartSetAsync(result, token, true);
                // Accepts the candidate when no document swap happened during the await, or when
                // the retry budget is spent.
                if ((this._session.Document == source) || (attempt >= 3))
                {
                    return (source, task);
                }
            }
            catch (InvalidOperationException) when (this._session.Document != source && attempt < 3 && !token.IsCancellationRequested)
            {
            }

            // Reached only after a document swap. The catch filter lets the
            // InvalidOperationException propagate when the document did not change, when three
            // retries are used up, or when cancellation was requested.
            attempt++;
        }
    }

    /// <summary>
    /// Does nothing when no edit is open or the edit is already applied; otherwise it re-anchors
    /// the existing preview.
    /// </summary>
    internal System.Threading.Tasks.Task RebuildBookmarkPreviewAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        if ((edit == null) || edit.IsApplied)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return this.ReanchorBookmarkPreviewAsync(edit);
    }

    /// <summary>
    /// Rebuilds the preview against the current document, but only when a candidate already exists
    /// and the edit can still use its current result. Preparation runs without cancellation, so
    /// staleness is judged afterwards instead.
    /// </summary>
    private async System.Threading.Tasks.Task ReanchorBookmarkPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        CadPartSetTemplateInstance? result = this._bmkResult;
        if ((result == null) || (this._bmkCandidate == null) || !edit.CanUseCurrentResult)
        {
            return;
        }

        try
        {
            (CadDocument Source, CadDocument Candidate) prepared = await this.PrepareBookmarkCandidateAsync(result, System.Threading.CancellationToken.None);
            CadDocument source = prepared.Source;
            CadDocument candidate = prepared.Candidate;
            // Drops the new candidate if, during the await, the edit was replaced or applied, the
            // document moved on, or a different result was produced.
            if ((edit != this._bmkEdit) || edit.IsApplied || (source != this._session.Document) || (result != this._bmkResult))
            {
                return;
            }

            this._bmkCandidate = candidate;
            this._bmkCandidateSource = source;
            this._session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException)
        {
            // Failures are reported only to the panel of the edit that requested them, so a closed
            // or replaced editor shows nothing.
            if (edit == this._bmkEdit)
            {
                this._bmkPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    /// <summary>
    /// Returns true when the stored candidate can be applied as is, or was successfully rebuilt. It
    /// returns false when the edit was replaced, has no usable result, or went stale while
    /// preparing. It waits for any batch commit first, so the check sees the document that commit
    /// leaves.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RefreshBookmarkPreviewCandidateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (this.BookmarkBatchCommitting)
        {
            await this.BookmarkBatchCommitDone;
        }

        if (!ReferenceEquals(edit, this._bmkEdit))
        {
            return false;
        }

        // Reference comparison: a distinct document object triggers preparation even if its
        // content is equal. An applied edit needs no candidate.
        if (edit.IsApplied || ReferenceEquals(this._bmkCandidateSource, this._session.Document))
        {
            return true;
        }

        CadPartSetTemplateInstance? result = this._bmkResult;
        if (result == null || !edit.CanUseCurrentResult)
        {
            return false;
        }

        try
        {
            (CadDocument Source, CadDocument Candidate) prepared = await this.PrepareBookmarkCandidateAsync(result, System.Threading.CancellationToken.None);
            CadDocument source = prepared.Source;
            CadDocument candidate = prepared.Candidate;
            // Unlike the re-anchor path, this also re-checks CanUseCurrentResult, because the
            // caller applies the candidate right after a true result.
            if ((!ReferenceEquals(edit, this._bmkEdit)) ||
                edit.IsApplied ||
                (!ReferenceEquals(source, this._session.Document)) ||
                (!ReferenceEquals(result, this._bmkResult)) ||
                !edit.CanUseCurrentResult)
            {
                return false;
            }

            this._bmkCandidate = candidate;
            this._bmkCandidateSource = source;
            this._session.ShowPartSetPreview(result, candidate);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException)
        {
            if (ReferenceEquals(edit, this._bmkEdit))
            {
                this._bmkPanel?.SetFailureStatus(ex, true);
            }

            return false;
        }
    }

    /// <summary>
    /// Re-establishes the bookmark state after a batch replaced the document. An unapplied edit
    /// gets its preview back; an applied edit that waits on a migration has that wait rebased onto
    /// a candidate built from the new document.
    /// </summary>
    private async System.Threading.Tasks.Task RestoreBookmarkSessionAfterBatchAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit == null || edit != this._bmkEdit)
        {
            return;
        }

        try
        {
            if (!edit.IsApplied)
            {
                if (edit.CanUseCurrentResult)
                {
                    await this.RebuildBookmarkPreviewAsync();
                    return;
                }

                // The re-anchor path refuses when the result is not usable, so this branch
                // prepares directly from the last result. That also works when no candidate exists
                // yet.
                CadPartSetTemplateInstance? last = this._bmkResult;
                if (last == null || this._bmkPanel == null)
                {
                    return;
                }

                (CadDocument Source, CadDocument Candidate) prepared1 = await this.PrepareBookmarkCandidateAsync(last, System.Threading.CancellationToken.None);
                CadDocument source = prepared1.Source;
                CadDocument candidate = prepared1.Candidate;
                if (edit != this._bmkEdit || edit.IsApplied || source != this._session.Document || (last != this._bmkResult))
                {
                    return;
                }

                this._bmkCandidate = candidate;
                this._bmkCandidateSource = source;
                this._session.ShowPartSetPreview(last, candidate);
                return;
            }

            // Applied edit with a pending migration: its committed instance is prepared again
            // against the new document.
            if (this._bmkAwait is { } wait)
            {
                (CadDocument Source, CadDocument Candidate) prepared0 = await this.PrepareBookmarkCandidateAsync(wait.Committed, System.Threading.CancellationToken.None);
                CadDocument source = prepared0.Source;
                CadDocument candidate = prepared0.Candidate;
                if ((edit != this._bmkEdit) || !ReferenceEquals(source, this._session.Document))
                {
                    return;
                }

                // Re-reads _bmkAwait after the await and updates Base only if it still refers to
                // the same committed instance, so a newer wait is not overwritten. Because
                // _bmkAwait is a nullable struct, the modified copy must be assigned back.
                var refreshedWait = this._bmkAwait;
                if (refreshedWait != null && ReferenceEquals(refreshedWait.Value.Committed, wait.Committed))
                {
                    var migratedWait = wait;
                    migratedWait.Base = candidate;
                    this._bmkAwait = migratedWait;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException)
        {
            if (edit == this._bmkEdit)
            {
                this._bmkPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    /// <summary>
    /// The edit is captured before waiting for a batch commit, so a batch that replaces the editor
    /// makes the identity check below abort the apply.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyBookmarkAfterLifecycleAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        if (this.BookmarkBatchCommitting)
        {
            await this.BookmarkBatchCommitDone;
        }

        if (edit == null || !await this.PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Apply")) || !ReferenceEquals(edit, this._bmkEdit) || !edit.CanUseCurrentResult)
        {
            return;
        }

        // A false result means the candidate could not be brought up to the current document, so
        // nothing is committed.
        if (!await this.RefreshBookmarkPreviewCandidateAsync(edit))
        {
            return;
        }

        this.ApplyBookmark();
    }

    /// <summary>
    /// Commits the current candidate with no previous result. As a result, CommitBookmark keeps the
    /// ticket's edit identity and records no members note. It returns silently if the candidate,
    /// ticket or edit is missing.
    /// </summary>
    private void ApplyBookmark()
    {
        if (this._bmkCandidate == null || this._bmkTicket == null || this._bmkEdit == null)
        {
            return;
        }

        CadPartSetTemplateInstance result = this._bmkEdit.RequireCurrentResult(false);
        this.CommitBookmark(result, this._bmkCandidate, this._bmkTicket, null);
        this._bmkPanel!.IsApplied = true;
        // Ends the edit only after the commit and the panel state succeeded, then selects the item
        // of the first output.
        this._bmkEdit.EndEdit();
        this.SelectDesignItems(new[] { result.Outputs[0].ItemId });
        this.UpdateBookmarkEligibility();
        this.RefreshBookmarkPanel();
        this.RefreshViewportDimensions();
    }

    /// <summary>
    /// Commits a result to the session. A fresh Guid replaces the ticket's edit identity when any
    /// switch field, the generator version or the "id.log" parameter differs from the previous
    /// result. For example, equal parameters with GeneratorVersion 2 before and 3 after yield a new
    /// Guid. The callback reports, whenever the session calls it, whether the edit can still use
    /// its current result.
    /// </summary>
    private void CommitBookmark(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        this._bmkCommitting = true;
        try
        {
            // Static Equals handles null, and a key missing on both sides reads as the same
            // default, so it counts as unchanged.
            bool switched = previous != null && BookmarkSwitchFields.Any(k => !Equals(previous.Parameters.GetValueOrDefault(k), result.Parameters.GetValueOrDefault(k)));
            bool rebuiltOrMigrated = previous != null && (previous.GeneratorVersion != result.GeneratorVersion || !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            this._session.CommitPartSet(result, document, switched || rebuiltOrMigrated ? Guid.NewGuid() : ticket.EditIdentity, () => this._bmkEdit?.CanUseCurrentResult == true);
            this._bmkEdit!.ConfirmCommitted(result);
            this._bmkResultVersion = result.ResultVersion;
            // The same noun the build just described by (Host.Member.*), captured in the moment of
            // the commit; null when there was no previous result to describe a change against.
            this._bmkMembersNote = previous == null ? null : BookmarkMembersNote(previous, result);
        }
        finally
        {
            // The observed document is recorded even when the commit throws, so later comparisons
            // start from whatever document the session now holds.
            this._bmkObservedDocument = this._session.Document;
            this._bmkCommitting = false;
        }

        // Placed after the try block, so it is skipped when the commit throws.
        this.RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Describes per output role what changed between two results, as a delegate so the text is
    /// localized when shown. Geometry fingerprints are compared when both sides have one; otherwise
    /// mesh fingerprints are. A null revision counts as 1. For example, before null and after 2
    /// with equal geometry yields IdentityOnly with revision 2. Roles present only in the earlier
    /// result are not mentioned.
    /// </summary>
    internal static Func<string> BookmarkMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        List<Func<string>> parts = new List<Func<string>>();
        foreach (CadPartSetTemplateOutput member in after.Outputs)
        {
            CadPartSetTemplateOutput original = before.Output(member.Role);
            string role = BookmarkRoleName(member.Role);
            int revision = member.Revision ?? 1;
            if (original == null)
            {
                // role and revision are declared inside the loop, so each closure keeps its own
                // values.
                parts.Add(() => BmkF("Design.Bookmark.Host.Member.Added", role, revision));
            }
            else if (!(original.GeometryFingerprint != null && member.GeometryFingerprint != null ? original.GeometryFingerprint == member.GeometryFingerprint : original.MeshFingerprint == member.MeshFingerprint))
            {
                parts.Add(() => BmkF("Design.Bookmark.Host.Member.Changed", role, revision));
            }
            else if (revision > (original.Revision ?? 1))
            {
                parts.Add(() => BmkF("Design.Bookmark.Host.Member.IdentityOnly", role, revision));
            }
        }

        // Captured now so the fallback text reports this result's version even if the delegate
        // runs later.
        int version = after.ResultVersion;
        return delegate
        {
            // Clauses are joined with the localized separator; with no clauses, the unchanged
            // message with the result version is used.
            return parts.Count != 0
                ? string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"), parts.Select(part => part()))
                : BmkF("Design.Bookmark.Host.Member.Same", version);
        };
    }

    /// <summary>
    /// Forgets all queued step work: it bumps the queue generation, clears the queue and the
    /// structural flag, and discards every deferred draft from the panel.
    /// </summary>
    private void DropBookmarkPendingSteps()
    {
        this._bmkQueueGeneration++;
        this._bmkQueuedSteps.Clear();
        this._bmkStepQueue = null;
        this._bmkLastStepStructural = false;
        // The keys are copied before Clear so the panel can still be told which drafts to discard;
        // _bmkUpdating is raised around those calls and reset in finally.
        string[] drafts = this._bmkDeferredDrafts.Keys.ToArray();
        this._bmkDeferredDrafts.Clear();
        if (drafts.Length > 0 && this._bmkPanel is { } panel)
        {
            this._bmkUpdating = true;
            try
            {
                foreach (string key in drafts)
                {
                    panel.DiscardDraft(key);
                }
            }
            finally
            {
                this._bmkUpdating = false;
            }
        }
    }

    /// <summary>
    /// Runs only with an edit that has a committed instance and an open panel. It drops queued
    /// steps and the 2D session before reloading, so none of them act on the reloaded state.
    /// </summary>
    public void RevertBookmarkToCommitted()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        if (!(edit == null || edit.Committed is not { } committed || this._bmkPanel == null))
        {
            this.DropBookmarkPendingSteps();
            this.EndBookmark2DSession();
            this.ReloadBookmarkFrom(committed, "Template.Host.DraftDiscarded");
            this.RefreshObjectTree();
            this.RefreshBookmarkSavedState();
        }
    }

    /// <summary>
    /// With nothing committed there is no state to revert to, so the editor is closed instead.
    /// </summary>
    private void DiscardBookmarkDraft()
    {
        if (this._bmkEdit is { Committed: not null })
        {
            this.RevertBookmarkToCommitted();
        }
        else
        {
            this.CloseBookmark();
        }
    }

    /// <summary>
    /// Resets the editor to a given instance as both the current and the committed result. It
    /// cancels pending delays, invalidates the session, optionally the import, reloads resources
    /// and values, resolves all draft errors, and clears every candidate, ticket, failure and await
    /// field.
    /// </summary>
    private void ReloadBookmarkFrom(CadPartSetTemplateInstance instance, string statusResourceKey, bool keepImport = false)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        TemplateSettingsViewModel? vm = this._bmkPanel;
        if (edit == null || vm == null)
        {
            return;
        }

        this._bmkDelay?.Cancel();
        edit.Invalidate();
        if (!keepImport)
        {
            this.InvalidateBookmarkImport();
        }

        this.LoadBookmarkResources(instance, true);
        // Show-key values currently in the panel are snapshotted, so they survive the reload
        // instead of taking the instance's values.
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> preservedShowValues = TorviNia.Core.Templates.BookmarkTemplateDefinition.ShowKeys.Where(vm.Fields.ContainsKey)
            .ToDictionary(k => k, k => vm.Fields[k].Parameter.ToContractValue(), StringComparer.Ordinal);
        this.SetBookmarkValues(instance.Parameters);
        if (preservedShowValues.Count > 0)
        {
            // Applied after the instance parameters so the preserved show values overwrite them.
            this.SetBookmarkValues(preservedShowValues);
        }

        this._bmkUpdating = true;
        try
        {
            // Iterates over a snapshot of the keys, so resolving drafts may change DraftErrors
            // during the loop.
            foreach (string key in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(key);
                vm.DiscardDraft(key);
            }
        }
        finally
        {
            this._bmkUpdating = false;
        }

        // Re-seeds the session with the instance's own input fingerprint, accepts the instance as
        // the build result, and confirms it as committed, which leaves the edit applied.
        TemplateBuildTicket ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
        edit.TryAccept(ticket, instance, true, new TorviNia.Core.Templates.TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        this._bmkResult = instance;
        this._bmkResultVersion = instance.ResultVersion;
        this._bmkItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        this._bmkCandidate = null;
        this._bmkCandidateSource = null;
        this._bmkTicket = null;
        this._bmkBlocked = null;
        this._bmkFailure = null;
        this._bmkDiagnostic = null;
        this._bmkAwait = null;
        // Snapshot of the reloaded values, kept as the prior input.
        this._bmkPriorInput = this.BookmarkValues();
        this.NormalizeBookmarkView();
        vm.IsApplied = true;
        vm.IsBuilding = false;
        vm.ShowDiscardDraft = false;
        this.BmkStatus(vm, statusResourceKey, instance.ResultVersion);
        vm.RefreshResolution();
        vm.ClearGenerationIssues();
        this.UpdateBookmarkEligibility();
        this.RefreshBookmarkPanel();
        this.RefreshViewportDimensions();
    }

    /// <summary>
    /// Gives the reason why the given instance is not ready, or null when it is ready or belongs to
    /// another edit. A pending import is reported first, then 2D content, then the session's own
    /// output readiness.
    /// </summary>
    private string? BookmarkReadinessReason(Guid instanceId)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        if (edit == null || edit.InstanceId != instanceId)
        {
            return null;
        }

        if (this.IsBookmarkImportPending)
        {
            return BmkF("Design.Bookmark.Host.ImportPendingReason", this._bmkName);
        }

        if (this.Bookmark2DHasContent)
        {
            return BmkF("Design.Bookmark.Host.Edit2DPendingReason", this._bmkName);
        }

        return edit.CanOutput ? null : this.CadTexts.Format("Template.Host.NotReadyReason", this._bmkName);
    }

    /// <summary>
    /// Returns true to let undo or redo proceed. Only an applied edit that cannot output asks
    /// first. Choosing either discard id reverts to the committed instance and proceeds; any other
    /// answer, or a replaced edit, cancels the history step.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmBookmarkDraftBeforeHistoryAsync(bool undo)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        if (edit is not { IsApplied: true, CanOutput: false } || edit.Committed is not { } committed || this._bmkPanel == null)
        {
            return true;
        }

        // 既存の ask チャネルを再利用し、現在値の構築キャンセルと「取り消して操作」を同一決定で行う。
        this.StopBookmarkBuildForAsk(edit);
        string result = await this.AskBookmarkAsync(
            BmkT("Design.Bookmark.PendingTitle"),
            this.CadTexts.Format(undo ? "Template.Host.HistoryBody.Undo" : "Template.Host.HistoryBody.Redo", this._bmkName, committed.ResultVersion),
            "continue",
            this.CadTexts["Template.Host.ContinueFix"],
            new[] { (undo ? "discard-undo" : "discard-redo", this.CadTexts[undo ? "Template.Host.HistoryDiscard.Undo" : "Template.Host.HistoryDiscard.Redo"], "danger") });
        // Both discard ids are accepted whatever the undo flag is; the check only separates
        // discard from the other answers.
        if ((result != "discard-undo" && result != "discard-redo") || !ReferenceEquals(edit, this._bmkEdit))
        {
            return false;
        }

        this.RevertBookmarkToCommitted();
        return true;
    }

    /// <summary>
    /// Finish pipeline: it waits for batch commits and queued steps, passes the lifecycle gate,
    /// stops at draft errors, and rebuilds if needed. It then rejects a stale or superseded
    /// request, confirms any migration, applies if unapplied, persists show values, and closes with
    /// a status message.
    /// </summary>
    private async System.Threading.Tasks.Task FinishBookmarkAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = this._bmkEdit;
        TemplateSettingsViewModel? vm = this._bmkPanel;
        if (edit == null || vm == null)
        {
            return;
        }

        // The final commit can be asynchronous. Reject concurrent Finish calls deterministically
        // instead of letting one call close the editor while another observes a stale revision.
        if (this.BookmarkBatchCommitting)
        {
            await this.BookmarkBatchCommitDone;
            if (!ReferenceEquals(edit, this._bmkEdit) || vm != this._bmkPanel)
            {
                return;
            }
        }

        // Re-reads the queue after each await, because finishing one step can leave a newer queue
        // task in the field.
        while (this._bmkStepQueue is { } pending && !pending.IsCompleted)
        {
            await pending;
            if (!ReferenceEquals(edit, this._bmkEdit) || vm != this._bmkPanel)
            {
                return;
            }
        }

        string finishTarget = edit.IsApplied ? BmkT("Design.Bookmark.Target.Finish") : this.CadTexts["Template.Settings.ApplyEnd"];
        if (!await this.PassBookmarkLifecycleGateAsync(finishTarget) || !ReferenceEquals(edit, this._bmkEdit) || !ReferenceEquals(vm, this._bmkPanel))
        {
            return;
        }

        // The first draft error is located in the panel and the finish stops there.
        if (edit.DraftErrors.Count > 0)
        {
            this.BookmarkLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Each call increments the request counter, so a later Finish makes an earlier one abort
        // after its rebuild.
        long request = ++this._bmkFinishRequest;
        long revision = edit.Revision;
        string input = TorviNia.Core.Templates.BookmarkParameterResolver.Canonical(this.BookmarkValues(), this.BookmarkRawInputs());
        // Error-location requests are active only during the rebuild; the finally block cancels
        // them even when the rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await this.RebuildBookmarkAsync();
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }

        if (request != this._bmkFinishRequest || !ReferenceEquals(edit, this._bmkEdit))
        {
            return;
        }

        // Aborts only when the revision moved and the canonical input differs. Editing a field and
        // restoring its value changes the revision but not the input, so the finish continues.
        if (edit.Revision != revision && TorviNia.Core.Templates.BookmarkParameterResolver.Canonical(this.BookmarkValues(), this.BookmarkRawInputs()) != input)
        {
            return;
        }

        if (!edit.CanUseCurrentResult)
        {
            return;
        }

        if (this.Bookmark2DHasContent)
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Host.Edit2DChangedDuringFinish"));
            return;
        }

        // When the pending migration wait refers to the edit's candidate, the user must confirm
        // the migration, and the edit must still be current and able to output.
        if (edit.IsApplied && this._bmkAwait is { } wait && ReferenceEquals(edit.Candidate, wait.Committed) &&
            (!await this.ConfirmBookmarkMigrationAsync("edit", wait.Values) || !ReferenceEquals(edit, this._bmkEdit) || !edit.CanOutput))
        {
            return;
        }

        if (!edit.IsApplied)
        {
            if (!await this.RefreshBookmarkPreviewCandidateAsync(edit))
            {
                return;
            }

            this.ApplyBookmark();
        }

        // If the edit cannot output, the method ends here and the editor stays open.
        if (edit.CanOutput)
        {
            if (!await this.PersistBookmarkShowAsync(edit) || !ReferenceEquals(edit, this._bmkEdit))
            {
                return;
            }

            // Both are read before CloseBookmark runs, so the status uses this session's note and
            // committed result.
            Func<string>? note = this._bmkMembersNote;
            CadPartSetTemplateInstance? final = edit.Committed;
            bool pendingNoop = final != null && BookmarkNeedsMigration(this.BookmarkIdentityOf(final));
            this.CloseBookmark();
            // A pending identity migration takes precedence over the members note.
            if (pendingNoop)
            {
                this.SetCadDisplayStatus(DesktopDisplayMessage.Raw(BmkT("Design.Bookmark.Identity.UnchangedPending")));
            }
            else if (note != null)
            {
                this.SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
            }
        }
    }

    /// <summary>
    /// Ignores unknown fields; the resolution is refreshed before locating, so the error is located
    /// against current values.
    /// </summary>
    private void BookmarkLocate(string field)
    {
        TemplateSettingsViewModel? vm = this._bmkPanel;
        if (vm == null || !vm.Fields.ContainsKey(field))
        {
            return;
        }

        vm.RefreshResolution();
        vm.LocateError(field);
        this.RefreshBookmarkPanel();
    }

    /// <summary>
    /// Locating only proceeds when the 2D gate passes.
    /// </summary>
    internal async System.Threading.Tasks.Task CorrectBookmarkLocateAsync(string field)
    {
        if (!await this.PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.Locate")))
        {
            return;
        }

        this.BookmarkLocate(field);
    }

    private async System.Threading.Tasks.Task CorrectBookmarkIssueAsync(TorviNia.Geometry.Templates.Bookmark.BookmarkIssue issue)
    {
        if (!await this.PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.Locate")))
        {
            return;
        }

        this.LocateBookmarkIssue(issue);
    }

    /// <summary>
    /// Locates an issue by its batch row first when one exists and is found. Otherwise it uses its
    /// field, if that field is known and visible, and else it reveals the panel group named by the
    /// issue's place.
    /// </summary>
    internal void LocateBookmarkIssue(TorviNia.Geometry.Templates.Bookmark.BookmarkIssue issue)
    {
        TemplateSettingsViewModel? vm = this._bmkPanel;
        if (vm == null)
        {
            return;
        }

        string? row = issue.RowId;
        if (row is { Length: > 0 } && this.LocateBookmarkBatchRow(row))
        {
            return;
        }

        (string Root, string Sub) place = issue.Place;
        string root = place.Item1;
        // A sub place of "rec" is revealed under the "ck" group; any other value is used
        // unchanged.
        string sub = place.Item2 == "rec" ? "ck" : place.Item2;

        string? field = issue.Field;
        if (field is not { Length: > 0 } || !vm.Fields.ContainsKey(field) || !vm.Fields[field].IsVisible)
        {
            this.RefreshBookmarkPanel();
            this.RevealBookmarkGroup(root, sub);
            return;
        }

        this.BookmarkLocate(field);
    }
}
