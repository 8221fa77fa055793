/*
 * Runs the toothbrush-rack model evaluation and the fix search off the UI thread, keyed by the
 * resolver's input key for the current parameter values. ToothbrushRackModelFor and
 * ToothbrushRackFixesFor return a ready result when one exists for that key. Otherwise they cancel
 * the previous run, snapshot the values and start a background task, then report the result as
 * pending. A finished task publishes its result and refreshes the panel only if its token, panel
 * and key are still current. The remaining members choose the dimension target, its groups and the
 * banner shown while a rack edit has no usable result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Loops up to eight times because a finishing task can start or replace another one; it
    /// returns once neither task field changed across a wait. The empty ContinueWith means a
    /// faulted or cancelled task does not throw here.
    /// </summary>
    internal async Task WaitToothbrushRackBackgroundAsync()
    {
        for (var i = 0; i < 8; i++)
        {
            var evaluation = _tbrEvaluation;
            var fixes = _tbrFixTask;
            await Task.WhenAll(
                evaluation ?? Task.CompletedTask,
                fixes ?? Task.CompletedTask)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            // Yielding lets continuations that may reassign the task fields run before the fields
            // are compared.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _tbrEvaluation) && ReferenceEquals(fixes, _tbrFixTask))
                return;
        }
    }

    /// <summary>
    /// Last evaluated model, returned as a placeholder while a newer evaluation is pending.
    /// </summary>
    private ToothbrushRackModel? _tbrLastModel;
    /// <summary>
    /// Key of the evaluation in flight; set to null when that evaluation publishes its result.
    /// </summary>
    private string? _tbrEvalKey;
    private CancellationTokenSource? _tbrEvalCancel;
    /// <summary>
    /// Fix results are served only while this stored key equals the current input key.
    /// </summary>
    private (string Key, IReadOnlyList<ToothbrushRackFix> Fixes, IReadOnlyList<ToothbrushRackFix> NoteFixes)? _tbrFixes;
    /// <summary>
    /// Non-null while a fix search is in flight; cleared when that search publishes.
    /// </summary>
    private CancellationTokenSource? _tbrFixCancel;
    private string? _tbrFixKey;

    private (ToothbrushRackModel? Model, bool Pending) ToothbrushRackModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A cache hit is returned at once and is not pending.
        var cached = ToothbrushRackParameterResolver.TryCached(values);
        if (cached is not null)
        {
            _tbrLastModel = cached;
            return (cached, false);
        }
        var key = ToothbrushRackParameterResolver.InputKey(values);
        // Repeated calls with the key already in flight do not restart the evaluation.
        if (key != _tbrEvalKey)
        {
            var panel = _tbrPanel;
            if (panel is not null)
            {
                _tbrEvalCancel?.Cancel();
                var cancel = _tbrEvalCancel = new CancellationTokenSource();
                _tbrEvalKey = key;
                // The copy keeps the background thread from seeing later edits to the live values.
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _tbrEvaluation = EvaluateToothbrushRackInBackgroundAsync(
                    panel,
                    snapshot,
                    key,
                    cancel.Token);
            }
        }
        // Without a cache hit the previous model, possibly null, is returned with Pending true,
        // even if no panel allowed a new evaluation to start.
        return (_tbrLastModel, true);
    }

    (IReadOnlyList<ToothbrushRackFix> Fixes, IReadOnlyList<ToothbrushRackFix> NoteFixes, bool Found) ToothbrushRackFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel model)
    {
        // With no fix generator on any context or note there is nothing to search, so empty lists
        // are returned.
        if (!model.Contexts.Any(c => c.FixGen is not null)
            && !model.Notes.Any(n => n.FixGen is not null))
        {
            return ([], [], false);
        }
        var key = ToothbrushRackParameterResolver.InputKey(values);
        // The third value is true only on the final return, where no result for this key is ready
        // yet.
        if (_tbrFixes is { } cached && cached.Key == key)
            return (cached.Fixes, cached.NoteFixes, false);
        {
            var panel = _tbrPanel;
            // A new search starts when none is in flight or when the key has changed since the
            // last one started.
            if (panel is not null && (_tbrFixCancel is null || _tbrFixKey != key))
            {
                _tbrFixCancel?.Cancel();
                var cancel = _tbrFixCancel = new CancellationTokenSource();
                _tbrFixKey = key;
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _tbrFixTask = FindToothbrushRackFixesAsync(
                    panel,
                    snapshot,
                    model,
                    key,
                    cancel.Token);
            }
        }
        return ([], [], true);
    }

    private async Task FindToothbrushRackFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel model,
        string key,
        CancellationToken token)
    {
        try
        {
            var result = await Task.Run(() =>
            {
                var fixes = new List<ToothbrushRackFix>();
                for (var i = 0; i < model.Issues.Count; i++)
                {
                    foreach (var fix in ToothbrushRackParameterResolver.Fixes(
                        values,
                        model,
                        i,
                        token))
                    {
                        // Duplicates across issues are dropped, keeping the first: two issues that
                        // both yield the same Action, IssueCode and Field give one fix. Note fixes
                        // are not deduplicated.
                        if (!fixes.Any(x => x.Action == fix.Action
                            && x.IssueCode == fix.IssueCode
                            && x.Field == fix.Field))
                        {
                            fixes.Add(fix);
                        }
                    }
                }
                var notes = new List<ToothbrushRackFix>();
                foreach (var note in model.Notes.Where(n => n.FixGen is not null))
                    notes.AddRange(ToothbrushRackParameterResolver.NoteFixes(values, model, note, token));
                return (Fixes: (IReadOnlyList<ToothbrushRackFix>)fixes,
                        NoteFixes: (IReadOnlyList<ToothbrushRackFix>)notes);
            }, token);
            // A stale result is discarded if its token was cancelled, the panel was replaced or a
            // newer key was requested.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _tbrPanel) || _tbrFixKey != key)
                return;
            _tbrFixes = (key, result.Fixes, result.NoteFixes);
            _tbrFixCancel = null;
            RefreshToothbrushRackPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task EvaluateToothbrushRackInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            // Only cancellation of this run's own token is swallowed below; other exceptions fault
            // the returned task.
            var model = await Task.Run(() => ToothbrushRackParameterResolver.EvaluateCached(values, token), token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _tbrPanel) || _tbrEvalKey != key)
                return;
            _tbrLastModel = model;
            // Clearing the key lets a later call with no cache hit start a fresh evaluation, even
            // for the same key.
            _tbrEvalKey = null;
            // Re-resolve now that the model is ready.
            vm.RefreshResolution();
            // The panel, viewport dimensions and preview are refreshed after the model is stored
            // so that each one reads the new model.
            RefreshToothbrushRackPanel();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private Guid? ToothbrushRackDimensionTarget()
    {
        // During a rack edit the target is the focused role's item, then the observed instance's
        // item, then the first known item id.
        if (_tbrEdit is not null)
            return _tbrItemIds.TryGetValue(_tbrFocusRole, out var c)
                ? c
                : ToothbrushRackObservedInstance(_session.PreviewDocument) is { } obs
                    ? TemplateDraftPoseOutput(_session.PreviewDocument, obs).ItemId
                    : _tbrItemIds.Values.Cast<Guid?>().FirstOrDefault();
        // Outside a rack edit there is a target only when no other template edit is open and
        // exactly one design item is selected.
        var sel = _pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null
            && _shwEdit is null && _tcapEdit is null
            && _kplEdit is null && _lhkEdit is null && _bgcEdit is null && _srkEdit is null
            && _sdhEdit is null && _hphEdit is null && _windEdit is null && _clipEdit is null
            && _standEdit is null && _lidEdit is null
            && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null
            && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is { Length: 1 }
            && _selectedDesignItemIds[0] is var id
            ? id
            : (Guid?)null;
        // The selected item counts only if its part set's template id is the toothbrush-rack id.
        return sel is { } itemId
            && _session.FindPartSetByItem(itemId, true)?.Instance.TemplateId
                == "kitchen-bath.toothbrush-rack"
                ? itemId
                : (Guid?)null;
    }

    private static ViewportDimensionGroupOption[] ToothbrushRackDimensionGroups =>
        DimensionGroups("toothbrushrack",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("overall", "ToothbrushRack.Dim.Group.Overall"),
            ("fit", "ToothbrushRack.Dim.Group.Fit"),
            ("layout", "ToothbrushRack.Dim.Group.Layout"),
            ("drain", "ToothbrushRack.Dim.Group.Drain"));

    /// <summary>
    /// Without an edit the auto group is "overall"; the pull view maps to "fit", the clean view to
    /// "drain", and other views fall back to the last field group used.
    /// </summary>
    private string ToothbrushRackAutoGroup => _tbrEdit is null
        ? "overall"
        : _tbrViewMode switch
        {
            "pull" => "fit",
            "clean" => "drain",
            _ => _tbrLastFieldGroup,
        };

    /// <summary>
    /// Conflict outranks building, which outranks a committed result with its version; a plain
    /// preview banner appears only when some result exists, otherwise no banner.
    /// </summary>
    private string? ToothbrushRackDimensionBanner()
    {
        var edit = _tbrEdit;
        if (edit is null) return null;
        if (edit.CanUseCurrentResult) return null;
        if (_tbrDiagnostic is not null)
            return CadTexts["ToothbrushRack.Dim.Banner.Conflict"];
        if (edit.State == TemplateEditState.Building)
            return CadTexts["ToothbrushRack.Dim.Banner.Building"];
        return edit.Committed is { } done
            ? CadTexts.Format("ToothbrushRack.Dim.Banner.Committed", done.ResultVersion)
            : _tbrResult is null ? null : CadTexts["ToothbrushRack.Dim.Banner.Preview"];
    }
}
