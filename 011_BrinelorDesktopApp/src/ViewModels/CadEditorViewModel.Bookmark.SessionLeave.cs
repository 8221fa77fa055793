/*
 * Manages an open bookmark template edit held in the _bmk* fields. It applies correction actions
 * to parameter values, recomputes what the panel and output commands may do, explains why an
 * item's output is blocked, and reconciles the edit when the session document changes. Leaving for
 * other items goes through TryLeaveBookmarkForItems or LeaveBookmarkAsync. These close at once
 * when the edit can output, and otherwise ask whether to discard, finish or continue fixing. Every
 * async path captures the edit before awaiting and acts only if ReferenceEquals shows the same
 * edit is still open afterwards. Discarding or a clean leave ends in CloseBookmark, which resets
 * the shared state and re-announces the dependent properties.
 */
using System.ComponentModel;
using System.Globalization;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using PriraFen.Modeling;
using TorviNia.Importing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Snapshots the current values, computes corrected ones, and drops the draft of every changed
    /// key that has a draft error before writing the new values. A null action, or no open panel or
    /// edit, returns without effect.
    /// </summary>
    private void CorrectBookmark(string action)
    {
        if (action is null || _bmkPanel is not { } panel || _bmkEdit is not { } edit)
        {
            return;
        }

        try
        {
            var clickBefore = BookmarkValues();
            var corrected = BookmarkCorrect(clickBefore, action);
            // BookmarkCorrect copies every snapshot key, so each key is compared with its own
            // earlier value, and only keys whose value differs by Equals count as changed.
            var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
            // The flag is cleared in finally, so it does not stay set if ResolveDraft or
            // DiscardDraft throws.
            _bmkUpdating = true;
            try
            {
                foreach (var key in changed.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(key);
                    panel.DiscardDraft(key);
                }
            }
            finally
            {
                _bmkUpdating = false;
            }

            // The values are written first, and then a correction step is recorded with the
            // pre-correction snapshot as its before state.
            SetBookmarkValues(corrected);
            BookmarkStepChanged("correction", before: clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            // Only the four listed exception types become a panel failure status, which covers an
            // unknown prefix, a bad pair, an unknown key and an unparsable number. Any other
            // exception still propagates.
            panel.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Parses an action of the form set:key=value;key=value into a copy of values, leaving the
    /// input untouched. Each value is parsed by the type of the existing value for that key, so a
    /// correction cannot change a parameter's type. For example, with x a number 1.0 and flag a
    /// boolean, 'set:x=2.5;flag=true' gives x=2.5 and flag=true, and all other keys are copied
    /// unchanged.
    /// </summary>
    internal static Dictionary<string, TemplateParameterValue> BookmarkCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        if (!action.StartsWith("set:", StringComparison.Ordinal))
        {
            throw new NotSupportedException("未知的修正动作。");
        }

        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Slicing from index 4 strips 'set:'. Empty segments, such as after a trailing ';', are
        // skipped. A repeated key is applied again, and the last value wins.
        foreach (var pair in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting with a count of 2 keeps any further '=' in the value, so 'a=b=c' gives key
            // a and value 'b=c'.
            var kv = pair.Split('=', 2);
            // 键理应都已知；未知就拒绝，绝不凭空造一个参数。
            if (kv.Length != 2 || !result.TryGetValue(kv[0], out var original))
            {
                throw new FormatException("修正动作格式无效。");
            }

            // Numbers and integers use the invariant culture, so '2.5' parses the same in every
            // locale. A boolean is true only for the exact lowercase text 'true'; anything else is
            // false. Text is URI-unescaped, so '%3B' can carry a ';' that would otherwise split
            // pairs. Enum text is taken as is.
            result[kv[0]] = original switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(kv[1]),
                TemplateBooleanValue => new TemplateBooleanValue(kv[1] == "true"),
                TemplateTextValue => new TemplateTextValue(Uri.UnescapeDataString(kv[1])),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
        }

        return result;
    }

    /// <summary>
    /// Teardown runs in a fixed order. It increments the finish-request and confirm-serial
    /// counters, then cancels the delayed commit, evaluation and fix tokens. It ends import and 2D
    /// work, disposes the edit, unsubscribes and disposes the panel, clears the remaining fields,
    /// resets session output state, and re-announces the dependent properties.
    /// </summary>
    private void CloseBookmark()
    {
        // The remembered automatic template name is forgotten first, while the edit and its
        // InstanceId still exist.
        if (_bmkEdit is { InstanceId: var editedInstance })
        {
            _session.ForgetAutomaticTemplateName(editedInstance);
        }

        _bmkFinishRequest++;
        _bmkFailure = null;
        _bmkQueuedSteps.Clear();
        _bmkStepQueue = null;
        _bmkDeferredDrafts.Clear();
        _bmkLastStepStructural = false;
        // Only the delayed-commit source is disposed here; the evaluation and fix sources are
        // cancelled, and only their references are dropped.
        if (_bmkDelay is { } cancelCommit)
        {
            cancelCommit.Cancel();
            cancelCommit.Dispose();
        }

        _bmkDelay = null;
        if (_bmkEvalCancel is { } evalCancel)
        {
            evalCancel.Cancel();
        }

        _bmkEvalCancel = null;
        _bmkEvalKey = null;
        if (_bmkFixCancel is { } fixCancel)
        {
            fixCancel.Cancel();
        }

        _bmkFixCancel = null;
        InvalidateBookmarkImport();
        EndBookmark2DSession();
        _bmkConfirmSerial++;
        _bmkConfirming = false;
        // An unfinished confirmation dialog is cancelled so it does not outlive the session it
        // belongs to.
        if (_bmkConfirmTask is { IsCompleted: false })
        {
            DeskPlateDialog.Cancel();
        }

        _bmkConfirmTask = null;
        _bmkEdit?.Dispose();
        _bmkEdit = null;
        // The four handlers are detached before Dispose, so the closed panel's events no longer
        // reach this view model.
        if (_bmkPanel is { } closedPanel)
        {
            closedPanel.FieldChanged -= BookmarkFieldChanged;
            closedPanel.DraftChanged -= BookmarkDraftChanged;
            closedPanel.EditEnded -= BookmarkEditEnded;
            closedPanel.PropertyChanged -= BookmarkPanelPropertyChanged;
            closedPanel.Dispose();
        }

        // TemplateSettings is cleared only while it still points at this session's panel; a
        // different settings object shown there is left alone.
        if (ReferenceEquals(TemplateSettings, _bmkPanel))
        {
            TemplateSettings = null;
        }

        _bmkPanel = null;
        _bmkCandidate = null;
        _bmkCandidateSource = null;
        _bmkTicket = null;
        _bmkResult = null;
        _bmkPriorInput = null;
        _bmkMembersNote = null;
        _bmkLastEvaluation = null;
        _bmkFixes = null;
        _bmkDiagnostic = null;
        _bmkAwait = null;
        _bmkRegion = null;
        ClearBookmarkResources();
        ResetBookmarkView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsBookmarkOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
        NotifyBookmarkBatchBadge();
    }

    /// <summary>
    /// Recomputes which output and panel commands are allowed, then re-announces the dependent
    /// properties. When output is blocked, the nameplate output epoch is replaced with a fresh
    /// token source, which cancels work tied to the old one.
    /// </summary>
    private void UpdateBookmarkEligibility()
    {
        // && binds tighter than ||, so the test reads: the edit cannot output, or an edit exists
        // and output is pending. With no edit, neither part holds.
        if (_bmkEdit is { CanOutput: false } || _bmkEdit is not null && BookmarkOutputPending)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // survives is cleared only when EnsureSelectedTemplateDraftAllowed accepts the
                // preview's items without throwing. An empty or null item list, or a thrown
                // InvalidOperationException, leaves it true, and the preview is then marked stale
                // and made unconfirmable.
                var survives = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        survives = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                if (survives)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }

        if (_bmkPanel is { } panel && _bmkEdit is { } editState)
        {
            // Apply needs a usable current result and no batch commit in progress. Finish is
            // allowed whenever Apply is, or when the panel reports a finish can follow a build.
            // The label switches once the panel is applied.
            panel.CanApply = editState.CanUseCurrentResult && !BookmarkBatchCommitting;
            panel.CanDuplicate = editState.CanOutput && !BookmarkOutputPending;
            var finish = panel.CanFinishAfterBuild(editState);
            panel.CanFinish = panel.CanApply || finish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }

        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsBookmarkOpen));
        OnPropertyChanged(nameof(IsBookmarkSaved));
        NotifyBookmarkBatchBadge();
    }

    /// <summary>
    /// An item belongs to the session if it is an output of the part set instance with the edited
    /// InstanceId, or if it is among the values of _bmkItemIds. With no open edit, nothing belongs.
    /// </summary>
    private bool IsBookmarkSessionMember(Guid itemId)
    {
        if (_bmkEdit is not { } edit)
        {
            return false;
        }

        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        return instance is not null && instance.Outputs.Any(o => o.ItemId == itemId) || _bmkItemIds.ContainsValue(itemId);
    }

    /// <summary>
    /// Returns null when there is nothing to explain: no edit or panel, an edit that can output
    /// with nothing pending, or an item outside the session. Otherwise causes are checked in
    /// priority order: pending import, 2D content, no committed result or instance, field draft
    /// errors, an invalid state with a recorded failure, and finally building versus not generated.
    /// </summary>
    private TemplateOutputBlock? BookmarkOutputBlock(Guid itemId)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is null || edit.CanOutput && !BookmarkOutputPending || !IsBookmarkSessionMember(itemId))
        {
            return null;
        }

        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // Falls back to _bmkName when the item is no longer among the session's items.
        var displayName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _bmkName;
        string? cause;
        var structural = false;
        var corrections = edit.DraftErrors.ToArray();
        if (IsBookmarkImportPending)
        {
            cause = BmkT("Design.Bookmark.Host.OutputImportPending");
        }
        else if (Bookmark2DHasContent)
        {
            cause = BmkT("Design.Bookmark.Host.OutputEdit2DPending");
        }
        else if (edit.Committed is null || instance is null)
        {
            cause = BmkT("Design.Bookmark.Host.OutputNoSaved");
        }
        else if (corrections.Length != 0)
        {
            cause = TemplateDraftCauses(_bmkPanel, corrections);
            // Draft errors always count as structural; a recorded failure counts as structural
            // only when it names a field key.
            structural = true;
        }
        else if (edit.State == TemplateEditState.Invalid && _bmkFailure is { } failure)
        {
            cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_bmkPanel, failure.Key), TemplateTrimSentence(failure.Arg())));
            structural = failure.Key is not null;
        }
        else
        {
            cause = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }

        return TemplateOutputBlockFor(itemId, displayName, "Bookmark",
            edit.Committed?.ResultVersion, cause, cause, structural);
    }

    /// <summary>
    /// Membership here uses only _bmkItemIds, not the committed instance's outputs. For any member,
    /// true is returned even when no field is found to jump to.
    /// </summary>
    private bool LocateBookmarkOutputProblem(Guid itemId)
    {
        if (_bmkEdit is not { } edit || _bmkPanel is null || !_bmkItemIds.ContainsValue(itemId))
        {
            return false;
        }

        // The field is the first draft error key, else the failure key of an invalid edit, else
        // the field of the first error from the last evaluation.
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid && _bmkFailure is { } f ? f.Key : null)
            ?? (_bmkLastEvaluation?.Errors.FirstOrDefault() is { } issue ? BookmarkIssueField(issue) : null);
        if (field is not null)
        {
            CorrectBookmarkLocateAsync(field);
        }

        return true;
    }

    /// <summary>
    /// Reconciles the open edit with the session document, and is skipped entirely while a commit
    /// is in progress. A document from another project closes the session, and the very same
    /// document object is a no-op.
    /// </summary>
    private void SynchronizeBookmarkSession()
    {
        if (_bmkCommitting || _bmkEdit is not { } edit || _bmkPanel is null)
        {
            return;
        }

        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            CloseBookmark();
            return;
        }

        if (ReferenceEquals(document, _bmkObservedDocument))
        {
            return;
        }

        var priorDocument = _bmkObservedDocument;
        _bmkObservedDocument = document;
        // When priorDocument is null the left side is null, so the first observed document falls
        // through to the full check unless its Objects is also null. Matching Objects, Procedural
        // and Items only refresh dimensions and saved state.
        if (priorDocument?.Objects == document.Objects
            && priorDocument.Procedural == document.Procedural
            && priorDocument.Items == document.Items)
        {
            RefreshViewportDimensions();
            RefreshBookmarkSavedState();
            return;
        }

        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // For an edit never applied, only a vanished instance matters, and it triggers a restore
        // after the batch.
        if (!edit.IsApplied)
        {
            if (committed is null)
            {
                RestoreBookmarkSessionAfterBatchAsync(edit);
            }

            return;
        }

        if (committed is null)
        {
            // Captured before CloseBookmark disposes the edit, so the status can still say whether
            // the edit was dirty when its instance disappeared.
            var dirty = !edit.CanOutput;
            CloseBookmark();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                BmkT(dirty
                    ? "Design.Bookmark.Host.RemovedPending"
                    : "Design.Bookmark.Host.Removed")), false);
            return;
        }

        // The same input fingerprint and result version as the edit's own commit means the
        // document change does not concern this edit's result, so only eligibility, panel and
        // dimensions are refreshed.
        if (edit.Committed is not null
            && committed.InputFingerprint == edit.Committed.InputFingerprint
            && committed.ResultVersion == edit.Committed.ResultVersion)
        {
            UpdateBookmarkEligibility();
            RefreshBookmarkPanel();
            RefreshViewportDimensions();
            return;
        }

        // Any other change to the instance drops queued steps and reloads from the document. The
        // message depends on whether the edit was dirty beforehand.
        var dirtyBeforeReload = !edit.CanOutput;
        DropBookmarkPendingSteps();
        ReloadBookmarkFrom(committed,
            dirtyBeforeReload ? "Design.Bookmark.Host.SyncedDraftDropped" : "Template.Host.Synced", false);
        RefreshBookmarkSavedState();
    }

    /// <summary>
    /// Returns true when selection may move to itemIds now. It returns false when leaving is
    /// blocked, or when it has been handed to an async path that selects the targets itself after
    /// closing. The ids are copied with ToArray for those paths.
    /// </summary>
    private bool TryLeaveBookmarkForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_bmkEdit is not { } edit)
        {
            return true;
        }

        // All is true on an empty collection, hence the Count check: an empty selection counts as
        // leaving, while selecting only session items keeps the edit open.
        if (itemIds.Count > 0 && itemIds.All(_bmkItemIds.ContainsValue))
        {
            return true;
        }

        if (!edit.IsApplied)
        {
            BmkStatus(_bmkPanel, "Design.Bookmark.Host.PreviewSwitchBlocked");
            return false;
        }

        if (BookmarkLifecyclePending)
        {
            AskLeaveBookmarkForLifecycleAsync(itemIds.ToArray());
            return false;
        }

        // An outputtable edit whose shown state differs is persisted before leaving; an
        // outputtable edit that matches closes at once, and a dirty edit asks.
        if (edit.CanOutput && BookmarkShowDiffers(edit))
        {
            PersistThenLeaveBookmarkAsync(edit, itemIds.ToArray());
            return false;
        }

        if (edit.CanOutput)
        {
            CloseBookmark();
            return true;
        }

        AskLeaveBookmarkAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Requests the close only if the gate passes and the same edit is still open after the await.
    /// </summary>
    private async Task CloseBookmarkAfterLifecycleGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!await PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Close")) || !ReferenceEquals(edit, _bmkEdit))
        {
            return;
        }

        RequestCloseActiveTemplate();
    }

    private async Task AskLeaveBookmarkForLifecycleAsync(Guid[] targetItems)
    {
        // Captured before the await, so the check below can tell that the session was closed or
        // replaced while the gate was open.
        var edit = _bmkEdit;
        if (!await PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Switch")) || edit is null || !ReferenceEquals(edit, _bmkEdit))
        {
            return;
        }

        if (edit.CanOutput)
        {
            CloseBookmark();
            SelectAfterBookmarkLeave(targetItems);
            return;
        }

        await AskLeaveBookmarkAsync(targetItems);
    }

    /// <summary>
    /// A finish button is added only when BookmarkCanFinishThenLeave holds, and a running build is
    /// invalidated before the dialog opens. Finish selects the targets only if finishing actually
    /// closed the edit. 'continue' or any unknown token keeps the session open.
    /// </summary>
    private async Task AskLeaveBookmarkAsync(Guid[] targetItems)
    {
        if (_bmkEdit is not { } edit)
        {
            return;
        }

        var target = BmkT("Design.Bookmark.Target.Switch");
        var buttons = new List<(string Token, string Text, string Kind)> { ("discard", CadTexts["Template.Host.DiscardSwitch"], "danger") };
        if (BookmarkCanFinishThenLeave(edit))
        {
            buttons.Add(("finish", BmkF("Design.Bookmark.Host.FinishAnd", target), "soft"));
        }

        StopBookmarkBuildForAsk(edit);
        var choice = await AskBookmarkAsync(
            BmkT("Design.Bookmark.PendingTitle"),
            BmkT("Design.Bookmark.Host.SwitchBody"),
            "continue", CadTexts["Template.Host.ContinueFix"], buttons, null, true);
        if (!ReferenceEquals(edit, _bmkEdit))
        {
            return;
        }

        if (choice == "finish")
        {
            await FinishBookmarkAsync();
            if (_bmkEdit is null)
            {
                SelectAfterBookmarkLeave(targetItems);
            }

            return;
        }

        if (choice != "discard")
        {
            return;
        }

        CloseBookmark();
        SelectAfterBookmarkLeave(targetItems);
    }

    /// <summary>
    /// Any single failing condition hides the finish choice: the edit is unapplied, the panel
    /// resolution is invalid, field or deferred drafts exist, the state is invalid, or output is
    /// pending.
    /// </summary>
    private bool BookmarkCanFinishThenLeave(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        return edit.IsApplied
            && _bmkPanel is { } p
            && p.Resolution is { IsValid: true }
            && edit.DraftErrors.Count == 0
            && _bmkDeferredDrafts.Count == 0
            && edit.State != TemplateEditState.Invalid
            && !BookmarkOutputPending;
    }

    /// <summary>
    /// Only a building edit is touched; it is invalidated and the panel's building flag is cleared,
    /// and every other state is left as is.
    /// </summary>
    private void StopBookmarkBuildForAsk(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building)
        {
            return;
        }

        edit.Invalidate();
        if (_bmkPanel is { } panel)
        {
            panel.IsBuilding = false;
        }
    }

    /// <summary>
    /// Targets are selected only if every id still exists in the session's items; otherwise,
    /// including an empty array, the selection is cleared. The tree and preview refresh either way.
    /// </summary>
    private void SelectAfterBookmarkLeave(Guid[] targetItems)
    {
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }

        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when no session remains and the caller may go on to target. After the lifecycle
    /// gate, a dirty edit with a panel gets a prompt naming its pending changes and what is kept.
    /// Otherwise the shown state is persisted, and false is returned if that fails. With no edit at
    /// all, it closes and returns true.
    /// </summary>
    private async Task<bool> LeaveBookmarkAsync(string target)
    {
        if (!await PassBookmarkLifecycleGateAsync(target))
        {
            return false;
        }

        var edit = _bmkEdit;
        if (edit is not null && !edit.CanOutput && _bmkPanel is not null)
        {
            var prompt = CadTexts.Format("Template.Host.LeaveBody",
                _bmkName, TemplatePendingText(edit), BookmarkKeptText(edit.Committed), target);
            var buttons = new List<(string Token, string Text, string Kind)> { ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger") };
            if (BookmarkCanFinishThenLeave(edit))
            {
                buttons.Add(("finish", BmkF("Design.Bookmark.Host.FinishAnd", target), "soft"));
            }

            StopBookmarkBuildForAsk(edit);
            var leaveChoice = await AskBookmarkAsync(
                BmkT("Design.Bookmark.PendingTitle"), prompt, "continue", CadTexts["Template.Host.ContinueFix"], buttons, null, true);
            if (!ReferenceEquals(edit, _bmkEdit))
            {
                // If the session changed during the prompt, leaving counts as done only when no
                // session is open.
                return _bmkEdit is null;
            }

            if (leaveChoice == "finish")
            {
                await FinishBookmarkAsync();
                // Success is judged by whether the edit is gone afterwards, not by the finish call
                // itself.
                return _bmkEdit is null;
            }

            if (leaveChoice != "discard")
            {
                return false;
            }

            CloseBookmark();
            return true;
        }

        var showEdit = _bmkEdit;
        if (showEdit is not null && !await PersistBookmarkShowAsync(showEdit))
        {
            return false;
        }

        CloseBookmark();
        return true;
    }

    /// <summary>
    /// Shows the committed result version, or the first-preview text when nothing has been
    /// committed.
    /// </summary>
    private string BookmarkKeptText(CadPartSetTemplateInstance? committed) => committed is not null
        ? BmkF("Design.Bookmark.Kept", committed.ResultVersion)
        : CadTexts["Template.Host.Kept.FirstPreview"];

    /// <summary>
    /// For example, 'art' maps to tex, 'mold' to thin, and any other tab id to tool.
    /// </summary>
    private static string BookmarkTabGroup(string tab) => tab switch
    {
        "art" => "tex",
        "mold" => "thin",
        _ => "tool"
    };

    /// <summary>
    /// Arms are tried in order, so exact names and narrower prefixes win over broad ones. 'b.tz'
    /// matches the tex arm before the 'b.' prefix could send it to tool, and 'b.ts' goes to thin.
    /// Step names such as 'correction', and unmatched fields, keep the current group.
    /// </summary>
    private static string BookmarkFieldGroup(string field, string current) => field switch
    {
        "out.pose" or "out.rot" => "out",
        "evidence" or "graphic" or "content" or "preset" or "import" or "correction" => current,
        _ when field.StartsWith("pg.", StringComparison.Ordinal) || field.StartsWith("mv.", StringComparison.Ordinal) => "ref",
        _ when field.StartsWith("u.", StringComparison.Ordinal) => "slot",
        _ when field.StartsWith("t1.", StringComparison.Ordinal) || field.StartsWith("i.", StringComparison.Ordinal)
            || field.StartsWith("k.", StringComparison.Ordinal) || field.StartsWith("bd.", StringComparison.Ordinal)
            || field == "lay" || field == "b.tz" || field == "q.m" => "tex",
        "b.ts" or "q.th" or "q.lam" or "q.ov" => "thin",
        _ when field.StartsWith("b.", StringComparison.Ordinal) || field.StartsWith("q.", StringComparison.Ordinal)
            || field.StartsWith("s.", StringComparison.Ordinal) || field.StartsWith("hl.", StringComparison.Ordinal)
            || field == "style" => "tool",
        _ => current
    };

    private void BookmarkPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Ignores other properties, events from a panel that is no longer current, and a cleared
        // tab.
        if (args.PropertyName != "SelectedTab" || !ReferenceEquals(sender, _bmkPanel) || _bmkPanel?.SelectedTab is not { } tab)
        {
            return;
        }

        _bmkLastFieldGroup = BookmarkTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    internal string BookmarkAutoGroup => _bmkLastFieldGroup;
}
