/*
 * Keeps an open headphone-stand template edit in step with the CAD design session and runs its
 * costly evaluation and fix search off the UI thread. SynchronizeHeadphoneStandSession reacts to
 * each new session document in one of several ways: it closes on a project change, refreshes only
 * dimensions when the collections are shared, re-anchors a preview, closes when the host instance
 * is gone, or reloads from the session instance when it differs from the commit. The leave methods
 * decide whether a selection change or navigation may drop pending work, asking through a dialog
 * when it would. Model and fix lookups return cached results at once; otherwise they start a
 * cancellable worker keyed by the resolver's input key, and a result is published only if its key
 * and panel are still current. The remaining helpers map tabs and fields to dimension groups and
 * pick the item and banner the viewport dimensions use.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Controller-style CAD editor. CadDesignSession owns document state.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// While set, SynchronizeHeadphoneStandSession ignores every document change.
    /// </summary>
    private bool _hphCommitting;
    /// <summary>
    /// Last session document handled, compared by reference so the same document is not processed
    /// twice.
    /// </summary>
    private CadDocument? _hphObservedDocument;
    /// <summary>
    /// Token and input key of the evaluation in flight; the key is cleared once its result is
    /// published.
    /// </summary>
    private CancellationTokenSource? _hphEvalCancel;
    private string? _hphEvalKey;
    private HeadphoneStandModel? _hphLastModel;
    /// <summary>
    /// Fixes paired with the input key they were computed for, so they are reused only for
    /// identical inputs.
    /// </summary>
    private (string Key, IReadOnlyList<HeadphoneStandFix> Fixes)? _hphFixes;
    /// <summary>
    /// Fix-search token, set to null once a search publishes; _hphFixKey names the inputs of the
    /// latest search.
    /// </summary>
    private CancellationTokenSource? _hphFixCancel;
    private string? _hphFixKey;

    private void SynchronizeHeadphoneStandSession()
    {
        if (_hphCommitting || _hphEdit is not { } edit || _hphPanel == null) return;
        var doc = _session.Document;
        if (doc.ProjectId != edit.ProjectId)
        {
            CloseHeadphoneStand();
            return;
        }
        // An identical document reference means nothing changed since the last call.
        if (ReferenceEquals(doc, _hphObservedDocument)) return;
        var previousDocument = _hphObservedDocument;
        _hphObservedDocument = doc;
        // A new document that shares the object, procedural and item collections by reference has
        // none of the changes handled below, so only the dimensions are refreshed.
        if (previousDocument is not null &&
            ReferenceEquals(previousDocument.Objects, doc.Objects) &&
            ReferenceEquals(previousDocument.Procedural, doc.Procedural) &&
            ReferenceEquals(previousDocument.Items, doc.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var located = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        var current = located?.Instance;
        // An unapplied preview is re-anchored only when its host instance has disappeared;
        // otherwise it is left alone.
        if (!edit.IsApplied)
        {
            if (current is null) ReanchorHeadphoneStandPreviewAsync(edit);
            return;
        }
        if (current is null)
        {
            // Read before CloseHeadphoneStand so the status can say whether uncommitted work was
            // lost.
            var hadUncommittedWork = !edit.CanOutput;
            CloseHeadphoneStand();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(hadUncommittedWork
                ? CadTexts["HeadphoneStand.Host.RemovedPending"]
                : CadTexts["HeadphoneStand.Host.Removed"]), false);
            return;
        }
        var committed = edit.Committed;
        // Matching fingerprint and result version mean the instance is still the committed one, so
        // the edit is kept and only derived views refresh.
        if (committed is not null && current.InputFingerprint == committed.InputFingerprint && current.ResultVersion == committed.ResultVersion)
        {
            UpdateHeadphoneStandEligibility();
            RefreshHeadphoneStandPanel();
            RefreshViewportDimensions();
            return;
        }
        // The instance was changed elsewhere: pending steps are dropped, the edit reloads from it,
        // and the status key tells whether draft work was discarded.
        var hadDraftWork = !edit.CanOutput;
        DropHeadphoneStandPendingSteps();
        ReloadHeadphoneStandFrom(current, hadDraftWork
            ? "HeadphoneStand.Host.SyncedDraftDropped"
            : "Template.Host.Synced");
    }

    private bool TryLeaveHeadphoneStandForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_hphEdit is not { } edit) return true;
        // Inverts the role-to-item map into item-to-role for the lookup below.
        var roles = _hphItemIds.ToDictionary(p => p.Value, p => p.Key);
        // A non-empty selection made only of this stand's items stays in the edit and focuses the
        // role of the first item.
        if (itemIds.Count > 0 && itemIds.All(roles.ContainsKey))
        {
            FocusHeadphoneStandRole(roles[itemIds.First()]);
            return true;
        }
        if (!edit.IsApplied)
        {
            // A preview that is not applied blocks the switch outright.
            _hphPanel!.SetStatusResource("HeadphoneStand.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseHeadphoneStand();
            return true;
        }
        // Pending work: the switch is refused now, and the dialog performs it later only if the
        // user chooses to discard.
        _ = AskLeaveHeadphoneStandAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveHeadphoneStandAsync(Guid[] targetItems)
    {
        var discard = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.HeadphoneStand"],
            CadTexts["HeadphoneStand.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Any answer other than "discard", including dismissing the dialog, keeps the edit open.
        if (discard != "discard") return;
        CloseHeadphoneStand();
        // The requested items are selected only if each one still exists in the session; otherwise
        // the selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree(); SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when the caller may continue to the target, after closing the edit or
    /// discarding its pending work.
    /// </summary>
    private async Task<bool> LeaveHeadphoneStandAsync(string target)
    {
        if (_hphEdit is { CanOutput: false } edit && _hphPanel is not null)
        {
            var message = CadTexts.Format("Template.Host.LeaveBody", _hphName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.HeadphoneStand", edit.Committed), target);
            var discard = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.HeadphoneStand"], message,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // The edit may change while the dialog is open: if it was closed meanwhile, leaving is
            // allowed; if another edit replaced it, it is not.
            if (!ReferenceEquals(edit, _hphEdit)) return _hphEdit is null;
            if (discard != "discard") return false;
            CloseHeadphoneStand(); return true;
        }
        CloseHeadphoneStand(); return true;
    }

    /// <summary>
    /// Maps a settings tab id to a dimension group; any tab other than "style" or "mount" maps to
    /// "support".
    /// </summary>
    private static string HeadphoneStandTabGroup(string tab) => tab switch
    {
        "style" => "overall",
        "mount" => "mount",
        _ => "support"
    };

    /// <summary>
    /// Arm order matters: "d.feet" and "d.p…" reach "mount" before the general "d." arm, and "w.hb"
    /// reaches "mount" before "w." would give "overall". An unmatched field keeps the current
    /// group.
    /// </summary>
    private static string? HeadphoneStandFieldGroup(string field, string current) => field switch
    {
        "form" or "posture" => "support",
        "style" => "overall",
        _ when field.StartsWith("k.", StringComparison.Ordinal) ||
               field is "w.hb" or "w.eB" or "w.eT" or "w.z1" or "w.sH" or "w.dh" or "w.dk"
                 or "w.hk" or "w.tool" => "mount",
        _ when field.StartsWith("sd.", StringComparison.Ordinal) ||
               field.StartsWith("hb.", StringComparison.Ordinal) => "support",
        _ when field.StartsWith("hp.", StringComparison.Ordinal) ||
               field.StartsWith("acc.", StringComparison.Ordinal) ||
               field is "req.s" or "req.e" => "space",
        _ when field.StartsWith("d.p", StringComparison.Ordinal) ||
               field == "d.feet" => "mount",
        _ when field.StartsWith("d.", StringComparison.Ordinal) ||
               field.StartsWith("c.", StringComparison.Ordinal) ||
               field.StartsWith("w.", StringComparison.Ordinal) => "overall",
        _ => current
    };

    private void HeadphoneStandPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a tab change on the current panel moves the auto dimension group to follow that
        // tab.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) ||
            !ReferenceEquals(sender, _hphPanel) ||
            _hphPanel?.SelectedTab is not { } tab) return;
        _hphLastFieldGroup = HeadphoneStandTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private (HeadphoneStandModel? Model, bool Evaluating) HeadphoneStandModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Fast path: a hit needs no copy and no worker. Only misses take the dictionary snapshot below.
        if (HeadphoneStandParameterResolver.TryCached(values) is { } cached)
        {
            _hphLastModel = cached;
            return (cached, false);
        }
        // A new worker starts only for a key different from the one in flight, so repeated calls
        // with the same inputs share one evaluation.
        var key = HeadphoneStandParameterResolver.InputKey(values);
        if (key != _hphEvalKey && _hphPanel is { } panel)
        {
            _hphEvalCancel?.Cancel();
            var cts = _hphEvalCancel = new CancellationTokenSource();
            _hphEvalKey = key;
            // The worker reads its own copy of the values, keyed ordinally.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _hphEvaluation = EvaluateHeadphoneStandInBackgroundAsync(panel, snapshot, key, cts.Token);
        }
        // Keep the boundary result; the old dimension remains usable while its replacement is evaluated on
        // a worker, then the host refreshes controls and viewport dimensions from the committed cache entry.
        return (_hphLastModel, true);
    }

    private async Task EvaluateHeadphoneStandInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            var model = await Task.Run(
                () => HeadphoneStandParameterResolver.EvaluateCached(values, token),
                token);
            // Stale results are dropped: the token was cancelled, the panel was replaced, or a
            // newer key was requested.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _hphPanel) || _hphEvalKey != key) return;
            _hphLastModel = model;
            // Clearing the key lets a later miss with the same inputs start a fresh evaluation.
            _hphEvalKey = null;
            vm.RefreshResolution();
            RefreshHeadphoneStandPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private (IReadOnlyList<HeadphoneStandFix> Fixes, bool Searching) HeadphoneStandFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HeadphoneStandModel model)
    {
        // Valid models and models without geometry have no fixes to search for.
        if (model.IsValid || !model.HasGeometry)
            return ([], false);
        var key = HeadphoneStandParameterResolver.InputKey(values);
        if (_hphFixes is { } stored && stored.Key == key)
            return (stored.Fixes, false);
        // A search starts when none is in flight (token null) or when the inputs differ from the
        // running one. A finished search with the same key was already returned above.
        if (_hphPanel is { } panel && (_hphFixCancel is null || _hphFixKey != key))
        {
            _hphFixCancel?.Cancel();
            var cts = _hphFixCancel = new CancellationTokenSource();
            _hphFixKey = key;
            var snap = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _hphFixTask = FindHeadphoneStandFixesAsync(panel, snap, model, key, cts.Token);
        }
        return ([], true);
    }

    private async Task FindHeadphoneStandFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        HeadphoneStandModel model,
        string key,
        CancellationToken token)
    {
        try
        {
            // At most three fixes are kept. Issues are scanned in order until three are found, so
            // later issues are not searched, and one issue yielding five fixes is trimmed to
            // three.
            const int visible = 3;
            var all = await Task.Run(() =>
            {
                var found = new List<HeadphoneStandFix>();
                for (var i = 0; i < model.Issues.Count && found.Count < visible; i++)
                    found.AddRange(HeadphoneStandParameterResolver.Fixes(values, model, i, token));
                var selected = new List<HeadphoneStandFix> { };
                selected.AddRange(found.Take(visible));
                return (IReadOnlyList<HeadphoneStandFix>)selected;
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _hphPanel) || _hphFixKey != key)
                return;
            // Publishing the fixes with their key lets the next call with the same inputs return
            // them without searching.
            _hphFixes = (key, all);
            _hphFixCancel = null;
            RefreshHeadphoneStandPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task WaitHeadphoneStandBackgroundAsync()
    {
        // Waits for both background tasks. Because completing them can start new tasks, the wait
        // repeats, up to eight rounds, until neither field has changed.
        for (var i = 0; i < 8; i++)
        {
            var evaluation = _hphEvaluation;
            var fixes = _hphFixTask;
            // The empty continuation makes the wait complete even if a task faulted or was
            // cancelled.
            await Task.WhenAll(evaluation ?? Task.CompletedTask, fixes ?? Task.CompletedTask)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            // Yielding lets the continuations of the finished tasks run, including any that
            // replace the task fields.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _hphEvaluation) && ReferenceEquals(fixes, _hphFixTask)) return;
        }
    }

    private static ViewportDimensionGroupOption[] HeadphoneStandDimensionGroups => DimensionGroups(
        "headphonestand",
        ("auto", "Template.Dim.Group.AutoShort"),
        ("overall", "HeadphoneStand.Dim.Group.Overall"),
        ("support", "HeadphoneStand.Dim.Group.Support"),
        ("space", "HeadphoneStand.Dim.Group.Space"),
        ("mount", "HeadphoneStand.Dim.Group.Mount"));

    private Guid? HeadphoneStandDimensionTarget()
    {
        // Inside an edit, the item of the focused role is used, then the "body" item, otherwise
        // none.
        if (_hphEdit is not null)
            return _hphItemIds.TryGetValue(_hphFocusRole, out var id)
                ? id
                : _hphItemIds.TryGetValue("body", out var body) ? body
                : null;
        // With no template edit open, a single selected item that belongs to a headphone-stand
        // instance is dimensioned.
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null &&
            _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null &&
            _shwEdit is null && _tcapEdit is null && _kplEdit is null && _lhkEdit is null &&
            _bgcEdit is null && _tbrEdit is null && _srkEdit is null && _sdhEdit is null &&
            _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null &&
            _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null &&
            _labelEdit is null && _deskEdit is null && _nameplateEdit is null && _selectedDesignItemIds is [var sel] &&
            _session.FindPartSetByItem(sel, true)?.Instance.TemplateId == "stands-holders.headphone-stand")
            return sel;
        return null;
    }

    private string HeadphoneStandAutoGroup => _hphEdit is null ? "overall" : _hphLastFieldGroup;

    /// <summary>
    /// A banner appears only while the current result cannot be used: it says building, names the
    /// committed result version, or marks a preview, in that order.
    /// </summary>
    private string? HeadphoneStandDimensionBanner()
    {
        var edit = _hphEdit;
        if (edit is null || edit.CanUseCurrentResult) return null;
        if (edit.State == TemplateEditState.Building) return CadTexts["HeadphoneStand.Dim.Banner.Building"];
        if (edit.Committed is { } committed)
            return CadTexts.Format("HeadphoneStand.Dim.Banner.Committed", committed.ResultVersion);
        return _hphResult is null ? null : CadTexts["HeadphoneStand.Dim.Banner.Preview"];
    }
}
