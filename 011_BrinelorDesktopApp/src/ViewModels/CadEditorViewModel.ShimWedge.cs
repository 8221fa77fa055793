/*
 * Runs the shim-wedge template editing session inside the CAD editor: tearing it down, recomputing
 * which CAD outputs it allows, explaining blocked outputs, following document changes, and asking
 * before leaving a failed draft. State is shared through the `_shw*` fields, mainly the edit
 * session `_shwEdit` and its settings panel `_shwPanel`. Model evaluation and fix searches run in
 * the background on snapshots of the input. Each one keeps its result only if its token is live,
 * the panel is the same instance and its key is still current. Closing the session clears the
 * panel and keys, so any late background result is dropped.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Order matters here: the automatic template name is forgotten while `_shwEdit` is still set,
    /// and background work is cancelled before the panel is detached. Also, the panel's handlers
    /// are removed before it is disposed.
    /// </summary>
    void CloseShimWedge()
    {
        // True cancel must undo the exact identity consumed by the discarded
        // first creation, including a v1 that was already built and viewed.
        if (_shwEdit is { } discarded)
            _session.ForgetAutomaticTemplateName(discarded.InstanceId);
        _shwFinishRequest++;
        _shwFailure = null;
        _shwQueuedSteps.Clear();
        _shwStepQueue = null;
        _shwDeferredDrafts.Clear();
        _shwLastStepStructural = false;
        // The delay source is cancelled, then disposed, then nulled, so no later call reaches a
        // disposed source.
        _shwDelay?.Cancel();
        _shwDelay?.Dispose();
        _shwDelay = null;
        // Clearing the evaluation key makes any in-flight evaluation fail its key check and
        // discard its model. It also means a reopened session evaluates again even for identical
        // input.
        _shwEvalCancel?.Cancel(); _shwEvalCancel = null; _shwEvalKey = null;
        _shwFixCancel?.Cancel(); _shwFixCancel = null;
        _shwConfirmSerial++;
        _shwConfirming = false;
        // An unconfirmed confirmation dialog dies with its panel.
        if (_shwConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _shwConfirmTask = null;
        _shwEdit?.Dispose();
        _shwEdit = null;
        if (_shwPanel is { } panel)
        {
            // Handlers are detached before disposal so the dying panel cannot call back into this
            // view model.
            panel.FieldChanged -= ShimWedgeFieldChanged;
            panel.DraftChanged -= ShimWedgeDraftChanged;
            panel.EditEnded -= ShimWedgeEditEnded;
            panel.PropertyChanged -= ShimWedgePanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only while it still shows this panel, so another template's
        // settings panel is left in place.
        if (ReferenceEquals(TemplateSettings, _shwPanel))
            TemplateSettings = null;
        // Once `_shwPanel` is null, the ReferenceEquals checks in the background evaluation and
        // fix search fail, so their results are ignored.
        _shwPanel = null;
        _shwCandidate = null;
        _shwTicket = null;
        _shwResult = null;
        _shwPriorInput = null;
        _shwBodyNote = null;
        _shwLastModel = null;
        _shwFixes = null;
        _shwDiagnostic = null;
        _shwAwait = null;
        ResetShimWedgeView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsShimWedgeOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Recomputes the panel's Apply/Duplicate/Finish state and raises change notifications for
    /// every output-related property that depends on the session.
    /// </summary>
    void UpdateShimWedgeEligibility()
    {
        // Any failure withdraws all CAD output until that same draft builds again.
        if (_shwEdit?.CanOutput == false)
        {
            // Cancelling and replacing the nameplate output epoch withdraws any output work tied
            // to the old token.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new();
            if (IsCadOutputPreviewOpen)
            {
                var keep = true;
                // If the selected items still pass EnsureSelectedTemplateDraftAllowed, the open
                // preview stays valid. If it throws InvalidOperationException, or there are no
                // item ids, the preview is marked stale and cannot be confirmed.
                if (_cadOutputItemIds is { Length: > 0 }) try
                {
                    EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds!.ToHashSet());
                    keep = false;
                }
                catch (InvalidOperationException) { }
                if (keep) { MarkCadOutputStale(); CanConfirmCadOutputPreview = false; }
            }
        }
        if (_shwPanel is { } panel && _shwEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            // Finish is offered when the current result can be applied or when the panel allows
            // finishing after a build.
            var closing = panel.CanFinishAfterBuild(edit);
            panel.CanFinish = panel.CanApply || closing;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsShimWedgeOpen));
    }

    /// <summary>
    /// Returns null unless a session with a panel exists, its output is blocked, and the item
    /// belongs to it. An item belongs to it if it is among the committed instance's outputs or is
    /// the opened item. Otherwise the message is chosen by precedence: no committed result, then
    /// typed draft errors, then a recorded failure while Invalid, then a building or not-generated
    /// note.
    /// </summary>
    TemplateOutputBlock? ShimWedgeOutputBlock(Guid itemId)
    {
        if (_shwEdit is not { } edit || edit.CanOutput || _shwPanel is null) return null;
        var committed = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (!(committed is not null && committed.Outputs.Any(o => o.ItemId == itemId) || _shwItemId == itemId)) return null;
        // Falls back to the session's own name when the item is not yet in the session's item
        // list.
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _shwName;
        string snap;
        bool anchor;
        var typed = edit.DraftErrors.ToArray();
        if (edit.Committed is null || committed is null)
        {
            // Initial interaction while the v1 graph is being materialized or
            // while materialization failed: no previous owner, no fake provenance.
            snap = CadTexts["ShimWedge.Host.OutputNoSaved"];
            anchor = false;
        }
        else if (typed.Length != 0)
        {
            snap = TemplateDraftCauses(_shwPanel, typed);
            // The block is anchored only when the first draft error names a field, so the problem
            // can be located from the output list.
            anchor = typed[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _shwFailure is { } failure)
        {
            snap = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_shwPanel, failure.ParameterId), TemplateTrimSentence(failure.Text())));
            anchor = failure.ParameterId is not null;
        }
        else
        {
            snap = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
            anchor = false;
        }
        return TemplateOutputBlockFor(itemId, name, "ShimWedge",
            edit.Committed?.ResultVersion, snap, snap, anchor);
    }

    /// <summary>
    /// Returns true for the opened item even when no field is found. In that case nothing is
    /// focused, but the caller still treats the item as handled. The first draft error key wins;
    /// the failure's parameter is used only in the Invalid state.
    /// </summary>
    bool LocateShimWedgeOutputProblem(Guid itemId)
    {
        if (_shwEdit is not { } edit || _shwPanel is null || itemId != _shwItemId) return false;
        var field = edit.DraftErrors.Keys.FirstOrDefault() ??
            (edit.State == TemplateEditState.Invalid ? _shwFailure?.ParameterId : null);
        if (field is not null) ShimWedgeLocate(field);
        return true;
    }

    void SynchronizeShimWedgeSession()
    {
        // The session must never be dismissed for its own result commits.
        // Its OWN commits only reset its position; anything that changes the
        // draft's base reloads the session from the committed result.
        if (_shwCommitting || _shwEdit is not { } sess || _shwPanel is null) return;
        var now = _session.Document;
        if (now.ProjectId != sess.ProjectId)
        {
            // The session belongs to this project only.  Leaving that project
            // withdraws the working result.
            CloseShimWedge();
            return;
        }
        // The same document instance means nothing changed since the last observation.
        if (ReferenceEquals(now, _shwObservedDocument)) return;
        var oldObserved = _shwObservedDocument;
        _shwObservedDocument = now;
        // If objects, procedural data and items are all the same references, only view-level state
        // changed.
        if (oldObserved is not null && ReferenceEquals(oldObserved.Objects, now.Objects) &&
            ReferenceEquals(oldObserved.Procedural, now.Procedural) && ReferenceEquals(oldObserved.Items, now.Items))
        {
            // View/object operations must not replay the build; the viewport
            // still needs its extents for 3-D dimension placement.
            RefreshViewportDimensions();
            return;
        }
        var mine = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == sess.InstanceId)?.Instance;
        // An unapplied candidate is re-anchored when it is missing from the part sets, and left
        // alone when present. ReanchorShimWedgePreviewAsync is not awaited.
        if (!sess.IsApplied)
        {
            // A candidate that is not yet in the document is re-anchored
            // instead of being treated as removed.
            if (mine is null) ReanchorShimWedgePreviewAsync(sess);
            return;
        }
        if (mine is null)
        {
            // A panel for a template that is no longer in the document must
            // not outlive its data.
            var pending = !sess.CanOutput;
            CloseShimWedge();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                pending ? CadTexts["ShimWedge.Host.RemovedPending"] : CadTexts["ShimWedge.Host.Removed"]));
            return;
        }
        // The session's OWN outputs must never dismiss it: a build or an
        // apply commits its own result through this path, and the session
        // then continues from what it just committed.  Any other change to
        // the base returns it to last saved.
        if (sess.Committed is { } c && mine.InputFingerprint == c.InputFingerprint &&
            mine.ResultVersion == c.ResultVersion)
        {
            // This only re-grounds the panel against the committed result.
            UpdateShimWedgeEligibility();
            RefreshShimWedgePanel();
            RefreshViewportDimensions();
            return;
        }
        // The status text records whether the dropped draft could still output, so the user learns
        // if failed edits were lost.
        var irrecoverable = !sess.CanOutput;
        DropShimWedgePendingSteps();
        ReloadShimWedgeFrom(mine,
            irrecoverable ? "ShimWedge.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// A true return lets the caller proceed with the new selection. For example, reselecting only
    /// the opened item returns true and keeps the draft. An empty selection falls through to the
    /// checks below. A failed applied draft returns false and defers the decision to the dialog.
    /// </summary>
    bool TryLeaveShimWedgeForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_shwEdit is not { } sess) return true;
        // If the opened item is selected again, staying in the same draft
        // remains the primary action.
        if (itemIds.Count > 0 && itemIds.All(id => id == _shwItemId)) return true;
        if (!sess.IsApplied)
        {
            // A preview is confirmed or restored — there is nothing to
            // discard automatically.
            _shwPanel!.SetStatusResource("ShimWedge.Host.PreviewSwitchBlocked");
            return false;
        }
        if (sess.CanOutput)
        {
            // Safe content needs no question.
            CloseShimWedge();
            return true;
        }
        // A failed draft asks first: explicit discard or continue fixing.
        _ = AskLeaveShimWedgeAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Only an explicit "discard" closes the session; any other answer keeps the draft. Afterwards
    /// the targets are selected only if every one still exists in the session's items, otherwise
    /// the selection is cleared.
    /// </summary>
    async Task AskLeaveShimWedgeAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.ShimWedge"],
            CadTexts["ShimWedge.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (choice != "discard") return;
        CloseShimWedge();
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns whether the caller may continue to the target. If nothing blocks output, the session
    /// closes without a question.
    /// </summary>
    async Task<bool> LeaveShimWedgeAsync(string target)
    {
        if (_shwEdit is { CanOutput: false } edit && _shwPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _shwName,
                TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.ShimWedge", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.ShimWedge"], body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // While the dialog was open the session may have been replaced or closed. In that case
            // this call does not act, and it reports success only if no session remains.
            if (!ReferenceEquals(edit, _shwEdit)) return _shwEdit is null;
            if (choice != "discard") return false;
            CloseShimWedge();
            return true;
        }
        CloseShimWedge();
        return true;
    }

    // Each tab reveals the field group nearest the geometry region it edits.
    static string ShimWedgeTabGroup(string tab) => tab switch
    {
        "support" => "contact",
        "groove" => "groove",
        _ => "height"
    };

    /// <summary>
    /// Arm order matters: "f.H", "f.x" and "f.beta" are listed explicitly before the "f." prefix
    /// arm. So "f.H" maps to "height" while "f.y" maps to "contact". Unmatched fields keep the
    /// current group.
    /// </summary>
    static string ShimWedgeFieldGroup(string field, string current) => field switch
    {
        "style" or "k.L" or "k.W" => "overall",
        "k.h" or "e.c" or "f.H" or "f.x" or "k.by" or "k.h0" or "k.h1" or "e.side" or "f.beta" => "height",
        "ins.u" or "o.pose" => "path",
        _ when field.StartsWith("ob.", System.StringComparison.Ordinal) => "path",
        _ when field.StartsWith("g.", System.StringComparison.Ordinal) => "groove",
        _ when field.StartsWith("f.", System.StringComparison.Ordinal) || field.StartsWith("gd.", System.StringComparison.Ordinal) => "contact",
        _ => current
    };

    /// <summary>
    /// Reacts only to SelectedTab changes raised by the current panel; events from stale panels or
    /// other properties are ignored.
    /// </summary>
    void ShimWedgePanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Tab switching relocates the current dimension fields.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) ||
            !ReferenceEquals(sender, _shwPanel) || _shwPanel?.SelectedTab is not { } tabItem) return;
        _shwLastFieldGroup = ShimWedgeTabGroup(tabItem.Id);
        RefreshViewportDimensions();
    }

    (ShimWedgeModel Model, bool Approximate) ShimWedgeModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The exact cache is the only same-thread read; anything else is
        // evaluated in the background and the last model stands in meanwhile.
        if (ShimWedgeParameterResolver.TryCached(values) is { } cached)
        {
            // A cache hit is exact, and it also becomes the fallback model for later misses.
            _shwLastModel = cached;
            return (cached, false);
        }
        var key = ShimWedgeParameterResolver.InputKey(values);
        // A background evaluation starts only when the input key differs from the one already
        // being evaluated, so repeated requests for the same input share one task. Meanwhile the
        // last model is returned, flagged as approximate.
        if (key != _shwEvalKey && _shwPanel is { } panel)
        {
            _shwEvalCancel?.Cancel();
            var cts = _shwEvalCancel = new CancellationTokenSource();
            _shwEvalKey = key;
            // The values are copied with an ordinal comparer so later edits cannot change the
            // background input.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
            _shwEvaluation = EvaluateShimWedgeInBackgroundAsync(panel, snapshot, key, cts.Token);
        }
        return (_shwLastModel, true);
    }

    async Task EvaluateShimWedgeInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            var model = await Task.Run(() => ShimWedgeParameterResolver.EvaluateCached(values, token), token);
            // The result is kept only if the task was not cancelled, the panel is the same
            // instance and no newer key has superseded it. Clearing the key marks no evaluation as
            // in flight.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _shwPanel) || _shwEvalKey != key) return;
            _shwLastModel = model;
            _shwEvalKey = null;
            vm.RefreshResolution();
            RefreshShimWedgePanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    (IReadOnlyList<ShimWedgeFix> Settings, IReadOnlyList<ShimWedgeFix> Geometry, bool Pending)
        ShimWedgeFixesFor(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            ShimWedgeModel model)
    {
        // Models without any fix generator report no fixes and nothing pending.
        if (!model.Contexts.Any(c => c.FixGen is not null))
            return ([], [], false);
        var key = ShimWedgeParameterResolver.InputKey(values);
        if (_shwFixes is { } cached && cached.Key == key) return (cached.Settings, cached.Geometry, false);
        // A search starts when none is in flight or the key changed. A repeated call for the same
        // pending key just reports pending again.
        if (_shwPanel is { } vm && (_shwFixCancel is null || _shwFixKey != key))
        {
            _shwFixCancel?.Cancel();
            var cts = _shwFixCancel = new CancellationTokenSource();
            _shwFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
            _shwFixTask = FindShimWedgeFixesAsync(vm, snapshot, model, key, cts.Token);
        }
        return ([], [], true);
    }

    async Task FindShimWedgeFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        ShimWedgeModel model,
        string key,
        CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run(() =>
            {
                var all = new List<ShimWedgeFix>();
                // Issues are scanned only until four distinct actions are collected. One issue can
                // push the list past four, so Take trims it. For example, three actions from issue
                // 0 and three from issue 1 give six, and four are kept.
                for (var issue = 0; issue < model.Issues.Count && all.Count < 4; issue++)
                    foreach (var fix in TorviNia.Core.Templates.ShimWedgeParameterResolver.Fixes(values, model, issue, token))
                        if (!all.Any(x => x.Action == fix.Action)) all.Add(fix);
                // The geometry list returned here is always empty.
                var geometry = new List<ShimWedgeFix>();
                IReadOnlyList<ShimWedgeFix> cleared = [.. all.Take(4)];
                return (cleared, (IReadOnlyList<ShimWedgeFix>)geometry);
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _shwPanel) || _shwFixKey != key) return;
            // Storing the key with the fixes lets ShimWedgeFixesFor serve them for matching input.
            // Nulling the cancel source lets the next key change start a fresh search.
            _shwFixes = (key, fixes.Item1, fixes.Item2);
            _shwFixCancel = null;
            RefreshShimWedgePanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
