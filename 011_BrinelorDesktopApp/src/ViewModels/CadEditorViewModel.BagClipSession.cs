/*
 * Runs the bag-clip template editing session inside the CAD editor. It closes the session and
 * resets its state, recomputes which output and finish actions are allowed, and explains why
 * output is blocked. It also keeps the session in step when the document changes outside it, and
 * decides whether the user may leave. Parameter resolution and fix searches run on worker threads
 * keyed by an input key. Their results are applied only if the same panel and key are still
 * current when they arrive. The leave and sync paths end in CloseBagClip, which cancels background
 * work and bumps counters so late results are dropped.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Avalonia;
using TorviNia.AiClient;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using AvaloniaEdit.Document;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>編集を抜けて状態を戻す。保留中の確認は取り下げる。</summary>
    private void CloseBagClip()
    {
        // The automatic template name is tied to the instance ID, so it is forgotten while the
        // edit still exists; the edit is disposed further down.
        if (_bgcEdit is { } edit)
            _session.ForgetAutomaticTemplateName(edit.InstanceId);
        _bgcFinishRequest++;
        _bgcFailure = null;
        // Queued steps and deferred drafts are cleared so nothing from this session can replay
        // into the next one opened.
        _bgcQueuedSteps.Clear();
        _bgcStepQueue = null;
        _bgcDeferredDrafts.Clear();
        _bgcLastStepStructural = false;
        // The delay source may never have been created, so each call is null-conditional; it is
        // cancelled before disposal so waiters see cancellation rather than a disposed object.
        _bgcDelay?.Cancel();
        _bgcDelay?.Dispose();
        _bgcDelay = null;
        // Cancelling here makes the background evaluation and fix search return early, because
        // each checks its token before touching the panel.
        _bgcEvalCancel?.Cancel();
        _bgcEvalCancel = null;
        _bgcEvalKey = null;
        _bgcFixCancel?.Cancel();
        _bgcFixCancel = null;
        // 保留中の確定を取り下げる。確認で離れる操作を残った処理が適用しないよう世代を進め
        // モーダルを閉じて完了報告を消す。遅れて届いた結果は世代で落ちる。Committed は変えない
        _bgcConfirmSerial++;
        _bgcConfirming = false;
        // The dialog is cancelled only while the confirmation is still running; a finished task
        // needs nothing.
        if (_bgcConfirmTask is { IsCompleted: false })
            DeskPlateDialog.Cancel();
        _bgcConfirmTask = null;
        _bgcEdit?.Dispose();
        _bgcEdit = null;
        // All four handlers are detached before disposal so a late event from the panel cannot
        // reach this view model after the session is gone.
        if (_bgcPanel is { } panel)
        {
            panel.FieldChanged -= BagClipFieldChanged;
            panel.DraftChanged -= BagClipDraftChanged;
            panel.EditEnded -= BagClipEditEnded;
            panel.PropertyChanged -= BagClipPanelPropertyChanged;
            panel.Dispose();
        }
        // TemplateSettings is cleared only when it still shows this panel; a different panel
        // placed there meanwhile is left alone.
        if (ReferenceEquals(TemplateSettings, _bgcPanel)) TemplateSettings = null;
        _bgcPanel = null;
        _bgcCandidate = null;
        _bgcTicket = null;
        _bgcResult = null;
        _bgcPriorInput = null;
        _bgcMembersNote = null;
        _bgcLastModel = null;
        _bgcFixes = null;
        _bgcDiagnostic = null;
        _bgcItemIds = new Dictionary<string, Guid>(StringComparer.Ordinal);
        ResetBagClipView();
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        // Property changes are raised only after every field is reset, so bindings read the closed
        // state.
        OnPropertyChanged(nameof(IsBagClipOpen));
        OnPropertyChanged(nameof(BagClipFocusRole));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    private void UpdateBagClipEligibility()
    {
        // Comparing the nullable result with false is true only when an edit exists and cannot
        // output; with no edit this block is skipped.
        if (_bgcEdit?.CanOutput == false)
        {
            // Replacing the epoch source cancels any nameplate output work started under the old
            // token.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var keepFresh = true;
                // If the open preview has items and EnsureSelectedTemplateDraftAllowed accepts
                // them without throwing, the preview is left as it is. With no items, or when it
                // throws InvalidOperationException, the preview is marked stale and cannot be
                // confirmed.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        keepFresh = false;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (keepFresh)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_bgcPanel is { } panel && _bgcEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var saveable = panel.CanFinishAfterBuild(edit);
            // Finishing is allowed when the current result is usable or when the panel reports it
            // can finish once a build completes.
            panel.CanFinish = panel.CanApply || saveable;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        // These notifications are raised even when no edit is open, so the output and save
        // commands re-evaluate either way.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsBagClipOpen));
    }
    // 出力できない編集中の生成物について、出力を止めている原因を生成物の区画に示す。

    private TemplateOutputBlock? BagClipOutputBlock(Guid itemId)
    {
        // A block is reported only while an edit is open, has a panel and cannot output.
        if (_bgcEdit is not { } edit || edit.CanOutput || _bgcPanel is null) return null;
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // The item must be one of the instance's outputs or appear in the session's item map; any
        // other item gets no block from here.
        if ((instance is null || instance.Outputs.All(o => o.ItemId != itemId)) && !_bgcItemIds.ContainsValue(itemId)) return null;
        var title = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _bgcName;
        string body;
        var locatable = false;
        var errors = edit.DraftErrors.ToArray();
        // Causes are checked in order: no committed result or no instance, then draft errors, then
        // a recorded failure on an invalid edit, then building versus not generated. Only the
        // draft-error and failure cases can be located, and only when they name a field.
        if (edit.Committed is null || instance is null)
            body = CadTexts["BagClip.Host.OutputNoSaved"];
        else if (errors.Length != 0)
        {
            body = TemplateDraftCauses(_bgcPanel, errors);
            locatable = errors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _bgcFailure is (var failField, var failSummary, _))
        {
            body = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_bgcPanel, failField), TemplateTrimSentence(failSummary())));
            locatable = failField is not null;
        }
        else body = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(itemId, title, "BagClip", edit.Committed?.ResultVersion, body, body, locatable);
    }

    /// <summary>生成物の区画を開き、対象の編集欄を開いて出力を止めている行を選ぶ。編集欄を開けないとき false。</summary>
    private bool LocateBagClipOutputProblem(Guid itemId)
    {
        // Returns false when no edit or panel is open or the item is not in the session's map, so
        // the caller can fall back.
        if (_bgcEdit is not { } edit || _bgcPanel is null || !_bgcItemIds.ContainsValue(itemId)) return false;
        var group = _bgcItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
        if (group is not null) FocusBagClipRole(group);
        // The first draft error field wins. The recorded failure field is used only when the edit
        // is Invalid.
        var field = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _bgcFailure?.Item1 : null);
        if (field is not null) BagClipLocate(field);
        return true;
    }
    /// <summary>編集の外で本データが入れ替わったら、開き直すか閉じて取り残さない。結果だけ変わったものは行われた変更として記録され、適用済みなら下書きにも再び反映する。</summary>
    private void SynchronizeBagClipSession()
    {
        // While a commit is in progress, document changes are not treated as outside changes.
        if (_bgcCommitting || _bgcEdit is not { } edit || _bgcPanel is null) return;
        var document = _session.Document;
        // A different project means the edit no longer belongs to the open document, so it is
        // closed rather than reloaded.
        if (document.ProjectId != edit.ProjectId)
        {
            CloseBagClip();
            return;
        }
        // The same document reference as last observed means nothing has changed since the
        // previous sync.
        if (ReferenceEquals(document, _bgcObservedDocument)) return;
        var previousDocument = _bgcObservedDocument;
        _bgcObservedDocument = document;
        if (previousDocument is not null
            && ReferenceEquals(previousDocument.Objects, document.Objects)
            && ReferenceEquals(previousDocument.Procedural, document.Procedural)
            && ReferenceEquals(previousDocument.Items, document.Items))
        {
            // 原点の扱いといった保存対象外の設定だけが過去世代へ戻ったもので、編集内容も
            // 紐づく部品集合も変わっていない。開き直すと未保存の欄と行の選択が消えてしまう
            RefreshViewportDimensions();
            return;
        }
        var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        if (!edit.IsApplied)
        {
            // 未適用の編集は本データへ自由に反映されない。撤回や取り消しで集合だけが変わっても
            // 取り残さず、編集の開き直しと同じやり方でプレビューをつなぎ直す
            if (instance is null)
                ReanchorBagClipPreviewAsync(edit);
            return;
        }
        if (instance is null)
        {
            // Whether output was pending is read before CloseBagClip disposes the edit, so the
            // right removal message is shown.
            var pending = !edit.CanOutput;
            CloseBagClip();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending
                ? CadTexts["BagClip.Host.RemovedPending"]
                : CadTexts["BagClip.Host.Removed"]), false);
            return;
        }
        var committed = edit.Committed;
        // A matching input fingerprint and result version mean the committed result is still the
        // one in the document. Only the panel and view are refreshed, keeping unsaved fields.
        if (committed is not null && instance.InputFingerprint == committed.InputFingerprint && instance.ResultVersion == committed.ResultVersion)
        {
            UpdateBagClipEligibility();
            RefreshBagClipPanel();
            RefreshViewportDimensions();
            return;
        }
        // Whether a draft is being dropped is captured before the pending steps are cleared, to
        // choose the reload message.
        var dropped = !edit.CanOutput;
        DropBagClipPendingSteps();
        ReloadBagClipFrom(instance, dropped ? "BagClip.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }
    /// <summary>編集を離れてよいか。生成物がそろっていれば離れて狙う対象を保つ。未適用は止め、生成物欠損は確認を出して今は離れない。</summary>
    private bool TryLeaveBagClipForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_bgcEdit is not { } edit) return true;
        // The map is inverted from group to item into item to group, so targets can be looked up
        // directly.
        var group = _bgcItemIds.ToDictionary(p => p.Value, p => p.Key);
        // If every target belongs to this session, the edit stays open, and a single target also
        // focuses its group. An empty target list falls through to the checks below.
        if (itemIds.Count > 0 && itemIds.All(group.ContainsKey))
        {
            if (itemIds.Count == 1) FocusBagClipRole(group[itemIds.First()]);
            return true;
        }
        // An unapplied edit blocks switching outright; the reason is shown in the panel status.
        if (!edit.IsApplied)
        {
            _bgcPanel!.SetStatusResource("BagClip.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseBagClip();
            return true;
        }
        // The question is asked without awaiting, so the caller is told not to leave now; leaving
        // happens later only if the user chooses discard.
        _ = AskLeaveBagClipAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveBagClipAsync(Guid[] targetItems)
    {
        if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.BagClip"], CadTexts["BagClip.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
            return;
        CloseBagClip();
        // Targets are selected only if every one still exists after closing; otherwise the
        // selection is cleared.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>編集を抜ける前に、できていない変更を捨てるか確かめる。捨てるなら結果と出力は消える。離れてよければ true。</summary>
    private async Task<bool> LeaveBagClipAsync(string target)
    {
        // The confirmation is asked only when the edit cannot output; otherwise the edit closes at
        // once.
        if (_bgcEdit is { } edit && !edit.CanOutput && _bgcPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _bgcName,
                TemplatePendingText(edit), TemplateKeptText("Template.Host.Kept.BagClip", edit.Committed), target);
            var decision = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.BagClip"], body,
                "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // 確認が返るあいだに確定や破棄で編集が変わっていたら、この確認の判断では離さない
            if (!ReferenceEquals(edit, _bgcEdit)) return _bgcEdit is null;
            if (decision != "discard") return false;
        }
        CloseBagClip();
        return true;
    }

    /// <summary>
    /// The "fit" and "check" tabs map to the fit group; every other tab maps to bag.
    /// </summary>
    private static string BagClipTabGroup(string tab) => tab is "fit" or "check" ? "fit" : "bag";

    /// <summary>欄の名前から寸法の表示グループを決める。どれにも当たらなければ現在のグループを保つ。</summary>
    private static string BagClipFieldGroup(string field, string current)
        => field switch
        {
            "style" or "len.by" or "len.Le" or "len.Lt" or "env.s" => "overall",
            "r.d" or "s.k" or "l.h" or "r.ds" or "s.ws" or "l.cg" or "l.hb" or "b.cb" or "e.g0" or "e.go" or "e.toe" => "fit",
            _ when field.StartsWith("bag.", StringComparison.Ordinal) || field.StartsWith("edge.", StringComparison.Ordinal) => "bag",
            _ when field.Length > 2 && field[1] == '.' && field[0] is 'b' or 'l' or 'r' or 's' or 'e' => "struct",
            _ => current,
        };

    private void BagClipPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only SelectedTab changes from the current panel count; they record the group used to
        // pick viewport dimensions.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _bgcPanel)) return;
        if (_bgcPanel?.SelectedTab is not { } tab) return;
        _bgcLastFieldGroup = BagClipTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private (BagClipModel Model, bool Updating) BagClipModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A cached model is returned at once and is not flagged as updating.
        var ready = BagClipParameterResolver.TryCached(values);
        if (ready is not null)
        {
            _bgcLastModel = ready;
            return (ready, false);
        }
        var key = BagClipParameterResolver.InputKey(values);
        // A new background evaluation starts only when the key differs from the one already
        // pending. Repeated calls with the same input while it runs do not restart it.
        if (key != _bgcEvalKey && _bgcPanel is { } vm)
        {
            _bgcEvalCancel?.Cancel();
            var evalCancel = new CancellationTokenSource();
            _bgcEvalCancel = evalCancel;
            _bgcEvalKey = key;
            // The entries are copied into a new dictionary so the worker does not read the
            // caller's dictionary while it changes.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _bgcEvaluation = EvaluateBagClipInBackgroundAsync(vm, snapshot, key, evalCancel.Token);
        }
        // Until the new result arrives, the previous model is returned, flagged as updating.
        return (_bgcLastModel, true);
    }

    /// <summary>欄の解決を作業スレッドで行う。最新の要求のまま着いたら結果を取り込み、欄と表示を更新する。</summary>
    private async Task EvaluateBagClipInBackgroundAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, string key, CancellationToken token)
    {
        try
        {
            var ready = await Task.Run(() => BagClipParameterResolver.EvaluateCached(values, token), token);
            // The result is dropped if it was cancelled, if the panel was replaced, or if a newer
            // key was requested meanwhile.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bgcPanel) || _bgcEvalKey != key) return;
            _bgcLastModel = ready;
            // Clearing the key marks that no evaluation is pending.
            _bgcEvalKey = null;
            vm.RefreshResolution();
            RefreshBagClipPanel();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>直し候補を返す。作業スレッドで探しているあいだは空の候補と更新中を返す。</summary>
    private (IReadOnlyList<BagClipFix> Fixes, bool Updating) BagClipFixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel model)
    {
        // Without any context that can generate fixes, there is nothing to search and the result
        // is final.
        if (!model.Contexts.Any(c => c.FixGen is not null)) return (Array.Empty<BagClipFix>(), false);
        var key = BagClipParameterResolver.InputKey(values);
        if (_bgcFixes is (var cached, var fixes) && cached == key) return (fixes, false);
        // A search starts when none is running or when the input key has changed. _bgcFixCancel is
        // set to null on completion to mean idle.
        if (_bgcPanel is { } vm && (_bgcFixCancel is null || _bgcFixKey != key))
        {
            _bgcFixCancel?.Cancel();
            var fixCancel = new CancellationTokenSource();
            _bgcFixCancel = fixCancel;
            _bgcFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _bgcFixTask = FindBagClipFixesAsync(vm, snapshot, model, key, fixCancel.Token);
        }
        return (Array.Empty<BagClipFix>(), true);
    }

    private async Task FindBagClipFixesAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, BagClipModel model, string key, CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run<IReadOnlyList<BagClipFix>>(delegate
            {
                var found = new List<BagClipFix>();
                for (var issue = 0; issue < model.Issues.Count; issue++)
                    foreach (var fix in BagClipParameterResolver.Fixes(values, model, issue, token))
                        if (!found.Any(x => x.Action == fix.Action && x.IssueCode == fix.IssueCode && x.Field == fix.Field))
                            found.Add(fix);
                return found;
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _bgcPanel) || _bgcFixKey != key) return;
            _bgcFixes = (key, fixes);
            _bgcFixCancel = null;
            RefreshBagClipPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task WaitBagClipBackgroundAsync()
    {
        // Waits up to eight passes. A pass ends the wait when neither task was replaced while
        // awaiting. Otherwise it loops, because completing one task can start another.
        for (var pass = 0; pass < 8; pass++)
        {
            var evaluation = _bgcEvaluation;
            var fixes = _bgcFixTask;
            // The continuation swallows faults and cancellation so waiting never throws for a
            // failed background task.
            await Task.WhenAll(evaluation, fixes).ContinueWith(static _ => { }, TaskScheduler.Default);
            // Yielding lets the completed tasks' continuations run, and possibly start new tasks,
            // before the references are compared.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _bgcEvaluation) && ReferenceEquals(fixes, _bgcFixTask)) return;
        }
    }

    /// <summary>
    /// The property builds a new array on every read, with "auto" listed first.
    /// </summary>
    private static ViewportDimensionGroupOption[] BagClipDimensionGroups => DimensionGroups("bagclip",
    [
        ("auto", "Template.Dim.Group.AutoShort"),
        ("overall", "BagClip.Dim.Group.Overall"),
        ("bag", "BagClip.Dim.Group.Bag"),
        ("fit", "BagClip.Dim.Group.Fit"),
        ("struct", "BagClip.Dim.Group.Struct"),
    ]);
}
