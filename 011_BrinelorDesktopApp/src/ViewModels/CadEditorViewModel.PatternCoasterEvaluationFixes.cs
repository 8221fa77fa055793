/*
 * Runs the pattern-coaster evaluation and the repair-fix search as cancellable background tasks
 * for the CAD editor, and supplies its dimension groups, dimension target and banner text. Each
 * background task carries a key. It stores its result only if the settings panel is unchanged and
 * the matching key field still holds that key, so stale runs drop out silently. Fix results are
 * cached per key combining the input key and device key. WaitPatternCoasterBackgroundAsync polls
 * the shared task fields until neither is replaced during a wait.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;
using SkiaSharp;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Key of the evaluation in flight. It is cleared on success or handled failure, so a later
    /// finish carrying an older key is ignored.
    /// </summary>
    private string? _pcoEvalKey;
    private PatternCoasterModel? _pcoLastModel;
    /// <summary>
    /// Last completed fix search with the key it was computed for, reused while the key is
    /// unchanged.
    /// </summary>
    private (string Key, IReadOnlyList<PatternCoasterFix> Fixes)? _pcoFixes;
    /// <summary>
    /// Non-null while a fix search is pending. It is cleared when that search stores its result,
    /// which lets a new key start a fresh search.
    /// </summary>
    private CancellationTokenSource? _pcoFixCancel;
    private string? _pcoFixKey;

    private async Task EvaluatePatternCoasterInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        PatternCoasterDevice device,
        CancellationToken token)
    {
        try
        {
            var inputs = await PatternCoasterInputsAsync(values, token);
            var model = await Task.Run(
                () => PatternCoasterEvaluator.EvaluateCached(inputs, device, token), token);
            // Drop the result if the panel was replaced or another evaluation started with a
            // different key.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pcoPanel) || _pcoEvalKey != key) return;
            _pcoLastModel = model;
            _pcoEvalKey = null;
            vm.RefreshResolution();
            RefreshPatternCoasterPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) when (e is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            // Only these three exception kinds become a failure status; any other exception
            // propagates out of the task.
            if (!ReferenceEquals(vm, _pcoPanel) || _pcoEvalKey != key) return;
            _pcoEvalKey = null;
            vm.SetFailureStatus(e, false);
        }
    }

    /// <summary>Only a real error gets repair buttons. The action search runs cancellable in the
    /// background, and at most four actions are offered.</summary>
    private (IReadOnlyList<PatternCoasterFix> Fixes, bool Pending) PatternCoasterFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterModel model)
    {
        // Warnings alone never start a search: without errors the answer is empty and not pending.
        if (!model.Errors.Any())
            return (Array.Empty<PatternCoasterFix>(), false);
        var device = PatternCoasterCurrentDevice();
        // Uses the evaluator cache key when the inputs are already cached, else the resolver's key
        // from the raw values. The device key is appended either way.
        var inputKey = PatternCoasterInputsCached(values) is { } cachedInputs
            ? PatternCoasterEvaluator.CacheKey(cachedInputs, device)
            : PatternCoasterParameterResolver.InputKey(values);
        var key = $"{inputKey}|{device.Key}";
        // A completed search for this exact key answers at once.
        if (_pcoFixes is { } current && current.Key == key) return (current.Fixes, false);
        // Starts a search only when a panel exists and nothing is pending for this key. For
        // example, a pending search for key A is cancelled when key B arrives.
        if (_pcoPanel is { } vm && (_pcoFixCancel is null || _pcoFixKey != key))
        {
            _pcoFixCancel?.Cancel();
            var cts = new CancellationTokenSource();
            _pcoFixCancel = cts;
            _pcoFixKey = key;
            // Ordinal copy, so later changes to the caller's dictionary cannot reach the
            // background search.
            var valueCopy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _pcoFixTask = FindPatternCoasterFixesAsync(vm, valueCopy, model, key, device, cts.Token);
        }
        // Pending stays true with no fixes until the search stores its result and refreshes the
        // panel, which calls back here and hits the cache.
        return (Array.Empty<PatternCoasterFix>(), true);
    }

    private async Task FindPatternCoasterFixesAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, PatternCoasterModel model, string key,
        PatternCoasterDevice device, CancellationToken token)
    {
        try
        {
            var inputs = await PatternCoasterInputsAsync(values, token);
            var fixes = await Task.Run(() =>
            {
                var result = new List<PatternCoasterFix>();
                // Errors come first; warnings only fill the slots the errors leave free.
                foreach (var issue in model.Errors
                             .Concat(model.Notes.Where(n => n.Level == "warn"))
                             .DistinctBy(issue => (issue.Proto, issue.Field, issue.Level)))
                {
                    // Checked per issue, so one issue can push the count past four. For example,
                    // three fixes plus two new ones make five, and Take(4) trims that back.
                    if (result.Count >= 4) break;
                    // A fix is skipped if another collected fix has the same action.
                    foreach (var fix in PatternCoasterFixes.For(
                                 inputs.Values, issue, inputs.SvgSource, device, token))
                        if (!result.Any(x => PatternCoasterFixAction(x)
                                == PatternCoasterFixAction(fix))) result.Add(fix);
                }
                var global = new List<PatternCoasterFix>();
                global.AddRange(result.Take(4));
                return (IReadOnlyList<PatternCoasterFix>)global.AsReadOnly();
            }, token);
            // Same staleness guard as the evaluation, using the fix key.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pcoPanel) || _pcoFixKey != key) return;
            _pcoFixes = (key, fixes);
            // Clearing the token source marks the search as done.
            _pcoFixCancel = null;
            RefreshPatternCoasterPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>Waits for the pattern-coaster chain to settle: the evaluation and then the
    /// repair-fix search. Either can restart, so both are waited in a short loop until no new
    /// task appears and both tasks are done.</summary>
    internal async Task WaitPatternCoasterBackgroundAsync()
    {
        // At most eight rounds; if the tasks keep being replaced, it returns without further
        // waiting.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _pcoEvaluation;
            var fixes = _pcoFixTask;
            // A cancelled settle task must not abort the wait: the chain restarts (new task),
            // and the loop simply waits for whatever is current.
            await Task.WhenAll(new Task?[] { evaluation, fixes }.OfType<Task>())
                .ContinueWith(_ => { }, TaskScheduler.Default);
            // A continuation resumed by an awaited task can run ahead of the assignment of a chained task.
            await Task.Yield();
            // Settled only when neither task field changed while waiting.
            if (ReferenceEquals(evaluation, _pcoEvaluation) && ReferenceEquals(fixes, _pcoFixTask)) return;
        }
    }
    /// <summary>
    /// Group id paired with its localization key; "auto" uses the shared template text.
    /// </summary>
    private static ViewportDimensionGroupOption[] PatternCoasterDimensionGroups => DimensionGroups(
        "pattern-coaster",
        ("auto", "Template.Dim.Group.AutoShort"),
        ("body", "PatternCoaster.Dim.Group.Body"),
        ("groove", "PatternCoaster.Dim.Group.Groove"),
        ("pattern", "PatternCoaster.Dim.Group.Pattern"),
        ("cup", "PatternCoaster.Dim.Group.Cup"),
        ("support", "PatternCoaster.Dim.Group.Support"),
        ("overall", "PatternCoaster.Dim.Group.Overall"));

    /// <summary>
    /// In a pattern-coaster edit, this returns the "body" item or else any mapped item. Otherwise,
    /// with no other template editor open, it returns the single selected item if its part set uses
    /// the pattern-coaster template.
    /// </summary>
    private Guid? PatternCoasterDimensionTarget()
    {
        if (_pcoEdit is not null)
        {
            if (!_pcoItemIds.TryGetValue("body", out var bodyItemId))
                return _pcoItemIds.Values.Cast<Guid?>().FirstOrDefault();
            return bodyItemId;
        }
        if (_hpdEdit is null && _ffgEdit is null && _pfrEdit is null && _pclEdit is null
            && _plnEdit is null && _pltEdit is null && _shwEdit is null && _tcapEdit is null
            && _kplEdit is null && _lhkEdit is null && _bgcEdit is null && _tbrEdit is null
            && _srkEdit is null && _sdhEdit is null && _hphEdit is null && _windEdit is null
            && _clipEdit is null && _standEdit is null && _lidEdit is null && _penEdit is null
            && _trayEdit is null && _boxEdit is null && _doorEdit is null && _labelEdit is null
            && _deskEdit is null && _nameplateEdit is null)
        {
            var ids = _selectedDesignItemIds;
            // No selection or more than one selected item gives no target.
            if (ids is null || ids.Length != 1) return null;
            var id = ids[0];
            var partSet = _session.FindPartSetByItem(id, true);
            return partSet?.Instance.TemplateId == "decor.pattern-coaster" ? id : null;
        }
        // Another template's editor is open.
        return null;
    }

    /// <summary>
    /// Inside an edit, auto follows the last edited field's group; outside it shows the overall
    /// dimensions.
    /// </summary>
    private string? PatternCoasterAutoGroup => _pcoEdit is not null ? _pcoLastFieldGroup : "overall";

    private string? PatternCoasterDimensionBanner()
    {
        var session = _pcoEdit;
        if (session is null) return null;
        // Checked in priority order: awaiting, usable result, conflict, committed or preview, then
        // building.
        if (_pcoAwait is not null) return CadTexts["PatternCoaster.Dim.Banner.Await"];
        if (session.CanUseCurrentResult) return null;
        if (_pcoDiagnostic is not null) return CadTexts["PatternCoaster.Dim.Banner.Conflict"];
        if (session.State != TemplateEditState.Building)
        {
            if (session.Committed is { } committedGeometry)
                return CadTexts.Format("PatternCoaster.Dim.Banner.Committed",
                    committedGeometry.ResultVersion);
            // Outside Building without a committed geometry, the preview banner appears only when
            // a result exists.
            return _pcoResult is null ? null : CadTexts["PatternCoaster.Dim.Banner.Preview"];
        }
        return CadTexts["PatternCoaster.Dim.Banner.Building"];
    }

    /// <summary>
    /// Reuses the plant-label wrapper with a width of 40.
    /// </summary>
    private static string PatternCoasterWrapLabel(string text) => PlantLabelWrapLabel(text, 40);
}
