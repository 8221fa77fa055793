/*
 * Manages the sponge-rack template editor inside the CAD editor view model: output-block messages,
 * keeping the edit session in step with document changes, leave and switch prompts, and the
 * dimension groups and banner shown in the viewport. Parameter edits go through SpongeRackModelFor
 * and SpongeRackFixesFor. Each returns at once, with a cached result or with the last model and a
 * pending flag. On a cache miss it starts one background task per input key and cancels the older
 * one. When a task finishes it stores its result only if the panel and key still match, then
 * refreshes the panel and dimensions.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Holds the last build failure as field key, a reason text built only when read, and a list.
    /// It is read only while the edit state is Invalid.
    /// </summary>
    private System.Nullable<ValueTuple<string, System.Func<string>, System.Collections.Generic.IReadOnlyList<string>>> _srkFailure;

    private System.Threading.CancellationTokenSource _srkEvalCancel;

    /// <summary>
    /// Suggested fixes paired with the input key they were computed for, so a later call with the
    /// same key reuses them.
    /// </summary>
    private System.Nullable<ValueTuple<string, System.Collections.Generic.IReadOnlyList<SpongeRackFix>>> _srkFixes;

    /// <summary>
    /// When set, the dimension banner shows the conflict text instead of the committed or preview
    /// text.
    /// </summary>
    private (SpongeRackModel Model, CadMeshData Mesh)? _srkDiagnostic;

    /// <summary>
    /// Non-null while a fix search is running. It is cleared on success so that an equal key counts
    /// as finished.
    /// </summary>
    private System.Threading.CancellationTokenSource _srkFixCancel;

    private string _srkFixKey;

    // ---- 해면틀 호스트에 고유한 행동 ----
    private TemplateOutputBlock SpongeRackOutputBlock(Guid itemId)
    {
        // A block is shown only while the edit has unsaved draft changes (CanOutput false). The
        // item must be one of the edited instance's outputs or the edited item itself; otherwise
        // null.
        if (_srkEdit is not { CanOutput: false } edit
            || _srkPanel is null
            || !(_session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance.Outputs.Any(o => o.ItemId == itemId) == true
                || _srkItemId == itemId))
            return null;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _srkName;
        string latest;
        bool fix = false;
        var pending = edit.DraftErrors.ToArray();
        // Messages are picked in priority order: no saved instance, then draft errors, then a
        // recorded failure, then building or not generated. The fix flag is set only when a field
        // key exists to jump to.
        if (edit.Committed is null || _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance is null)
            latest = CadTexts["SpongeRack.Host.OutputNoSaved"];
        else if (pending.Length > 0)
        {
            latest = TemplateDraftCauses(_srkPanel, pending);
            fix = pending[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _srkFailure is (var fieldKey, var reason, _))
        {
            latest = CadTexts.Format("Template.Host.OutputBlock.FailureFull", TemplateFieldPlace(_srkPanel, fieldKey), TemplateTrimSentence(reason()));
            fix = fieldKey is not null;
        }
        else
            latest = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        // The same text is passed for both message arguments.
        return TemplateOutputBlockFor(itemId, name, "SpongeRack", edit.Committed?.ResultVersion, latest, latest, fix);
    }

    private bool LocateSpongeRackOutputProblem(Guid itemId)
    {
        // Returns true for the edited item even when no field is found, so the caller treats the
        // request as handled.
        if (_srkEdit is not { } edit || _srkPanel is null || itemId != _srkItemId) return false;
        // Draft errors take priority over a stored failure. For example, with draft key "s.w" and
        // failure key "D", the panel moves to "s.w".
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid && _srkFailure is (var fieldKey, _, _) ? fieldKey : null);
        if (field is not null) SpongeRackLocate(field);
        return true;
    }

    /// <summary>문서가 바뀌면 편집 중인 해면틀 세션을 새 문서 상태에 맞춘다.</summary>
    private void SynchronizeSpongeRackSession()
    {
        // Skipped during a commit, because the commit itself replaces the document.
        if (_srkCommitting || _srkEdit is not { } edit || _srkPanel is null) return;
        var doc = _session.Document;
        if (doc.ProjectId != edit.ProjectId) { CloseSpongeRack(); return; }   // 다른 문서 소속의 스냅샷.
        // An identical document reference means nothing changed since the last sync.
        if (ReferenceEquals(doc, _srkObservedDocument)) return;
        var previous = _srkObservedDocument;
        _srkObservedDocument = doc;
        // When objects, procedural data and items are all the same references, only an edited
        // definition changed, so the session is kept.
        if (previous is not null && ReferenceEquals(previous.Objects, doc.Objects)
            && ReferenceEquals(previous.Procedural, doc.Procedural)
            && ReferenceEquals(previous.Items, doc.Items))
        {
            RefreshViewportDimensions();   // 편집 중인 정의 하나만 바뀐 문서 전환도 선택 외곽 치수는 갱신한다.
            return;
        }
        var located = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // In preview (not yet applied), changes from other edits are ignored, and only a vanished
        // instance triggers a re-anchor, which is called without awaiting.
        if (!edit.IsApplied)
        {
            // 미리보기 단계에서는 본체가 사라졌을 때만 다시 붙인다.
            if (located is null) ReanchorSpongeRackPreviewAsync(edit);
            return;
        }
        if (located is null)
        {
            var draft = !edit.CanOutput;
            CloseSpongeRack();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(draft ? CadTexts["SpongeRack.Host.RemovedPending"] : CadTexts["SpongeRack.Host.Removed"]), false);
            return;
        }
        // When the instance still has the committed fingerprint and result version, the document
        // change did not touch this rack, so the draft is kept and only views are refreshed.
        if (edit.Committed is { } committed
            && located.InputFingerprint == committed.InputFingerprint
            && located.ResultVersion == committed.ResultVersion) { UpdateSpongeRackEligibility(); RefreshSpongeRackPanel(); RefreshViewportDimensions(); return; }
        // Otherwise the instance changed from outside. Pending steps are dropped, and the status
        // says whether a draft was lost.
        var hadDraft = !edit.CanOutput;
        DropSpongeRackPendingSteps();
        ReloadSpongeRackFrom(located, hadDraft ? "SpongeRack.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    private bool TryLeaveSpongeRackForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_srkEdit is null) return true;
        // Selecting only the item already being edited does not leave the editor. An empty
        // selection does not count as this case.
        if (itemIds.Count > 0 && itemIds.All(id => id == _srkItemId)) return true;
        if (!_srkEdit.IsApplied)
        {
            _srkPanel.SetStatusResource("SpongeRack.Host.PreviewSwitchBlocked");
            return false;
        }
        // With no unsaved draft, leaving is silent. With a draft, the dialog runs on its own and
        // false blocks the switch for now. The dialog performs the switch later if the user
        // discards.
        if (_srkEdit.CanOutput) { CloseSpongeRack(); return true; }
        _ = AskLeaveSpongeRackAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveSpongeRackAsync(Guid[] targetItems)
    {
        // Any answer except "discard", including closing the dialog, keeps the editor open.
        if (await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.SpongeRack"], CadTexts["SpongeRack.Host.SwitchBody"],
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard") return;
        CloseSpongeRack();
        // Targets are selected only if every one still exists in the session, since items may have
        // been removed while the dialog was open.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private async Task<bool> LeaveSpongeRackAsync(string target)
    {
        if (_srkEdit is { CanOutput: false } && _srkPanel is not null)
        {
            var previous = _srkEdit;
            var body = CadTexts.Format("Template.Host.LeaveBody",
                _srkName, TemplatePendingText(previous),
                TemplateKeptText("Template.Host.Kept.SpongeRack", previous.Committed), target);
            var decision = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.SpongeRack"], body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // The session may change while the dialog is awaited. If it was closed in the
            // meantime, leaving counts as done; if it was replaced, leaving is refused.
            if (!ReferenceEquals(previous, _srkEdit)) return _srkEdit is null;
            if (decision != "discard") return false;
            CloseSpongeRack();
            return true;
        }
        CloseSpongeRack();
        return true;
    }

    /// <summary>
    /// Unknown tab ids fall back to "sponge".
    /// </summary>
    private static string SpongeRackTabGroup(string tab) => tab switch { "drain" => "drain", "mount" => "mount", _ => "sponge" };

    /// <summary>
    /// Groups are matched by prefix first. For example, "dr.len" gives drain, "hF" gives drain and
    /// "k.x" gives mount; an unmatched key such as "zz" keeps the current group.
    /// </summary>
    private static string SpongeRackFieldGroup(string field, string current) => field switch
    {
        _ when field.StartsWith("s.", System.StringComparison.Ordinal) => "sponge",
        _ when field.StartsWith("g.", System.StringComparison.Ordinal) || field.StartsWith("dr.", System.StringComparison.Ordinal)
            || field.StartsWith("a.", System.StringComparison.Ordinal) || field.StartsWith("b.", System.StringComparison.Ordinal)
            || field.StartsWith("dst.", System.StringComparison.Ordinal) || field is "hF" or "hB" or "tb" => "drain",
        _ when field.StartsWith("env.", System.StringComparison.Ordinal) || field.StartsWith("k.", System.StringComparison.Ordinal)
            || field.StartsWith("w.", System.StringComparison.Ordinal) => "mount",
        "style" or "dimBy" or "dL" or "dT" or "tw" or "tf" or "D" or "H" or "W" or "r" => "overall",
        _ => current
    };

    // ---- 붙이는 치수와 바라보는 곳 ----

    private void SpongeRackPanelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Reacts only to tab changes raised by the current panel, so events from an old panel are
        // ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || sender != _srkPanel
            || _srkPanel?.SelectedTab is not { } tab) return;
        _srkLastFieldGroup = SpongeRackTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private (SpongeRackModel Model, bool Pending) SpongeRackModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (SpongeRackParameterResolver.TryCached(values) is { } cached)
        {
            _srkLastModel = cached;
            return (cached, false);
        }
        var key = SpongeRackParameterResolver.InputKey(values);
        // A request for the same key already being evaluated starts nothing new. The caller keeps
        // getting the last model with Pending true.
        if (key != _srkEvalKey)
        {
            var panel = _srkPanel;
            if (panel is not null)
            {
                _srkEvalCancel?.Cancel();
                var cancel = _srkEvalCancel = new CancellationTokenSource();
                _srkEvalKey = key;
                // The values are copied so the background task does not see later edits to the
                // panel's dictionary.
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
                _srkEvaluation = EvaluateSpongeRackInBackgroundAsync(panel, snapshot, key, cancel.Token);
            }
        }
        return (_srkLastModel, true);
    }

    private async Task EvaluateSpongeRackInBackgroundAsync(
        TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, string key, CancellationToken token)
    {
        try
        {
            var model = await Task.Run(() => SpongeRackParameterResolver.EvaluateCached(values, token), token);
            // A result is discarded if it was cancelled, the panel was replaced or a newer key was
            // requested. Clearing the key lets a later miss on the same input start again.
            if (token.IsCancellationRequested || vm != _srkPanel || _srkEvalKey != key) return;
            _srkLastModel = model; _srkEvalKey = null;
            vm.RefreshResolution();
            RefreshSpongeRackPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private (IReadOnlyList<SpongeRackFix> Fixes, bool Pending) SpongeRackFixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel model)
    {
        // Models with no fix generator report no fixes and nothing pending.
        if (!model.Contexts.Any(c => c.FixGen is not null)) return ([], false);
        var key = SpongeRackParameterResolver.InputKey(values);
        if (_srkFixes is (var fixedKey, var fixes) && fixedKey == key) return (fixes, false);
        var panel = _srkPanel;
        // A new search starts when none is running or the running one is for another key.
        if (panel is not null && (_srkFixCancel is null || _srkFixKey != key))
        {
            _srkFixCancel?.Cancel();
            var cancel = _srkFixCancel = new CancellationTokenSource();
            _srkFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
            _srkFixTask = FindSpongeRackFixesAsync(panel, snapshot, model, key, cancel.Token);
        }
        return ([], true);
    }

    private async Task FindSpongeRackFixesAsync(
        TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, SpongeRackModel model, string key, CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run<IReadOnlyList<SpongeRackFix>>(() =>
            {
                var builder = new System.Collections.Generic.List<SpongeRackFix>();
                // Causes are scanned in order until at least three fixes exist. For example, cause
                // 0 gives 2 and cause 1 gives 4, so the loop stops at 6 and the first three kept
                // are two from cause 0 and one from cause 1.
                for (var cause = 0; cause < model.Issues.Count && builder.Count < 3; cause++)
                    builder.AddRange(SpongeRackParameterResolver.Fixes(values, model, cause, token));
                var combined = new System.Collections.Generic.List<SpongeRackFix>();
                combined.AddRange(builder.Take(3));   // 추천은 앞의 세 개까지만 둔다.
                return combined;
            }, token);
            if (token.IsCancellationRequested || vm != _srkPanel || _srkFixKey != key) return;
            _srkFixes = (key, fixes);
            _srkFixCancel = null;
            RefreshSpongeRackPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task WaitSpongeRackBackgroundAsync()
    {
        // Waits on whichever tasks are current. The continuation absorbs faults and cancellation.
        // If a refresh started new tasks during the wait, it tries again, up to 8 rounds.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _srkEvaluation;
            var fixes = _srkFixTask;
            await Task.WhenAll(evaluation, fixes).ContinueWith(_ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _srkEvaluation) && ReferenceEquals(fixes, _srkFixTask)) break;
        }
    }

    private static ViewportDimensionGroupOption[] SpongeRackDimensionGroups => DimensionGroups("spongerack",
        ("auto", "Template.Dim.Group.AutoShort"), ("overall", "SpongeRack.Dim.Group.Overall"), ("sponge", "SpongeRack.Dim.Group.Sponge"),
        ("drain", "SpongeRack.Dim.Group.Drain"), ("mount", "SpongeRack.Dim.Group.Mount"));

    private System.Guid? SpongeRackDimensionTarget()
    {
        if (_srkEdit is not null) return _srkItemId;
        // Returns null while any other template editor is open, or when the selection is not
        // exactly one item.
        if (_pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null || _ffgEdit is not null
            || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null
            || _kplEdit is not null || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _sdhEdit is not null
            || _hphEdit is not null || _windEdit is not null || _clipEdit is not null || _standEdit is not null || _lidEdit is not null
            || _penEdit is not null || _trayEdit is not null || _boxEdit is not null || _doorEdit is not null || _labelEdit is not null
            || _deskEdit is not null || _nameplateEdit is not null
            || _selectedDesignItemIds is not { Length: 1 } ids) return null;
        var target = ids[0];
        // The selected item is used only if its part set comes from the sponge-rack template.
        return _session.FindPartSetByItem(target, true)?.Instance.TemplateId == "kitchen-bath.sponge-rack" ? target : null;
    }

    /// <summary>
    /// Outside editing, the auto group is "overall". The path and install view modes force their
    /// own groups; other modes follow the last tab or field touched.
    /// </summary>
    private string SpongeRackAutoGroup => _srkEdit is null ? "overall"
        : _srkViewMode switch { "path" => "sponge", "install" => "mount", _ => _srkLastFieldGroup };

    /// <summary>현재 결과를 쓸 수 없을 때 치수 위에 띄울 안내를 고른다.</summary>
    private string SpongeRackDimensionBanner()
    {
        // No banner while the current result is usable.
        if (_srkEdit is not { } edit || edit.CanUseCurrentResult) return null;
        if (_srkDiagnostic is not null) return CadTexts["SpongeRack.Dim.Banner.Conflict"];
        // When not building, the committed version is reported if one exists. Otherwise the
        // preview text appears only if a result exists, or no banner.
        if (edit.State != TemplateEditState.Building) return edit.Committed is { } committed
            ? CadTexts.Format("SpongeRack.Dim.Banner.Committed", committed.ResultVersion)
            : _srkResult is null ? null : CadTexts["SpongeRack.Dim.Banner.Preview"];
        return CadTexts["SpongeRack.Dim.Banner.Building"];
    }
}
