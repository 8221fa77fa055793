/*
 * Finds suggested fixes for plant clip model problems on a background task and caches them under a
 * key built from the parameter input key and the current device key. A matching cached result is
 * returned at once; otherwise a cancellable search starts and the caller is told the result is
 * pending. When a search finishes and is still current, it stores its fixes and refreshes the
 * panel. The rest of the file waits for plant clip background work to settle and supplies the
 * dimension groups, banner text and dimension target.
 */
using System.Text.Json.Nodes;

using Brinelor.Desktop.Cad;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantClip;


namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Holds the last completed fix list together with the key it was computed for. A lookup reuses
    /// it only while the key matches exactly.
    /// </summary>
    private (string Key, IReadOnlyList<TorviNia.Geometry.Templates.PlantClip.PlantClipFix> Fixes)? _pclFixes;
    private CancellationTokenSource? _pclFixCancel;
    private string? _pclFixKey;

    /// <summary>
    /// Pending is true when fixes are still being computed or cannot be started yet, so callers can
    /// show a waiting state instead of an empty list.
    /// </summary>
    private (IReadOnlyList<TorviNia.Geometry.Templates.PlantClip.PlantClipFix> Fixes, bool Pending) PlantClipFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.PlantClip.PlantClipModel model)
    {
        // With no errors, no search runs, even when warn-level notes exist.
        if (!model.Errors.Any()) return ([], false);
        var device = PlantClipCurrentDevice();
        var key = PlantClipParameterResolver.InputKey(values) + "|" + device.Key;
        if (_pclFixes is { } cached && cached.Key == key) return (cached.Fixes, false);
        // Without a panel, the method reports pending and starts nothing; a later call can start
        // the search.
        if (_pclPanel is not { } panel) return ([], true);
        // A search already running for the same key is left alone. A key change cancels the old
        // search, so only the newest inputs can produce a stored result.
        if (_pclFixCancel is null || _pclFixKey != key)
        {
            _pclFixCancel?.Cancel();
            var cancel = _pclFixCancel = new CancellationTokenSource();
            _pclFixKey = key;
            // The copy gives the background task its own dictionary, separate from the caller's
            // one, which may be changed.
            var snapshot = values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            _pclFixTask = FindPlantClipFixesAsync(panel, snapshot, model, key, device, cancel.Token);
        }
        return ([], true);
    }

    private async global::System.Threading.Tasks.Task FindPlantClipFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        TorviNia.Geometry.Templates.PlantClip.PlantClipModel model,
        string key,
        TorviNia.Geometry.Templates.PlantClip.PlantClipDevice device,
        CancellationToken token)
    {
        try
        {
            var fixes = await global::System.Threading.Tasks.Task.Run(() =>
            {
                var found = new List<TorviNia.Geometry.Templates.PlantClip.PlantClipFix>();
                // Errors come first, so their fixes fill the four slots before warnings get any.
                var issues = model.Errors.Concat(model.Notes.Where(note => note.Level == "warn"));
                foreach (var issue in issues)
                {
                    // At most four fixes are kept, and fixes are deduplicated by Action. For
                    // example, if one issue yields six distinct actions, all six are collected,
                    // then only the first four are kept.
                    if (found.Count >= 4) break;
                    foreach (var fix in TorviNia.Geometry.Templates.PlantClip.PlantClipFixes.For(values, model, issue, device, null, token))
                    {
                        if (!found.Any(existing => existing.Action == fix.Action)) found.Add(fix);
                    }
                }
                var limited = new List<TorviNia.Geometry.Templates.PlantClip.PlantClipFix>();
                limited.AddRange(found.Take(4));
                return (IReadOnlyList<TorviNia.Geometry.Templates.PlantClip.PlantClipFix>)limited;
            }, token);
            // Results are dropped if the search was cancelled, the panel was replaced, or a newer
            // key was requested in the meantime.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pclPanel) || _pclFixKey != key) return;
            _pclFixes = (key, fixes);
            _pclFixCancel = null;
            RefreshPlantClipPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    internal async global::System.Threading.Tasks.Task WaitPlantClipBackgroundAsync()
    {
        // Waits for the evaluation, fix and style tasks. It repeats, up to eight passes, while any
        // of those task fields was replaced during the wait. The empty continuation makes faults
        // and cancellations end the wait without throwing.
        for (int pass = 0; pass < 8; pass++)
        {
            var evaluation = _pclEvaluation;
            var fixes = _pclFixTask;
            var styles = _pclStyleWarm;
            await global::System.Threading.Tasks.Task.WhenAll(evaluation, fixes, styles)
                .ContinueWith(_ => { }, global::System.Threading.Tasks.TaskScheduler.Default);
            await global::System.Threading.Tasks.Task.Yield();
            if (ReferenceEquals(evaluation, _pclEvaluation) && ReferenceEquals(fixes, _pclFixTask) && ReferenceEquals(styles, _pclStyleWarm)) break;
        }
    }

    private static ViewportDimensionGroupOption[] PlantClipDimensionGroups => DimensionGroups(
        "plant-clip",
        ("auto", "Template.Dim.Group.AutoShort"),
        ("plant", "PlantClip.Dim.Group.Plant"),
        ("stake", "PlantClip.Dim.Group.Stake"),
        ("body", "PlantClip.Dim.Group.Body"),
        ("strap", "PlantClip.Dim.Group.Strap"),
        ("overall", "PlantClip.Dim.Group.Overall"));

    /// <summary>
    /// While editing, dimensions group by the last edited field's group; otherwise the overall
    /// group is used.
    /// </summary>
    private string? PlantClipAutoGroup => _pclEdit is not null ? _pclLastFieldGroup : "overall";

    /// <summary>
    /// Checks run in priority order: awaiting, usable result, conflict, building, preview, and
    /// finally the committed version.
    /// </summary>
    private string? PlantClipDimensionBanner()
    {
        if (_pclEdit is not { } edit) return null;
        if (_pclAwait is not null) return CadTexts["PlantClip.Dim.Banner.Await"];
        if (edit.CanUseCurrentResult) return null;
        if (_pclDiagnostic is not null) return CadTexts["PlantClip.Dim.Banner.Conflict"];
        if (edit.State == TemplateEditState.Building) return CadTexts["PlantClip.Dim.Banner.Building"];
        if (edit.Committed is not { } committed)
            return _pclResult is null ? null : CadTexts["PlantClip.Dim.Banner.Preview"];
        return CadTexts.Format("PlantClip.Dim.Banner.Committed", committed.ResultVersion);
    }

    private Guid? PlantClipDimensionTarget()
    {
        if (_pclEdit is not null)
        {
            // Prefers the body item and falls back to any recorded item id.
            return _pclItemIds.TryGetValue("body", out var body) ? body : _pclItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }
        // Outside a plant clip edit, a target is given only when no other template editor is
        // active and exactly one design item is selected.
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _plnEdit is null && _pltEdit is null && _shwEdit is null
            && _tcapEdit is null && _kplEdit is null && _lhkEdit is null && _bgcEdit is null
            && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null
            && _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null
            && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null
            && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is { Length: 1 } ids)
        {
            var part = _session.FindPartSetByItem(ids[0], true);
            return part?.Instance.TemplateId == "garden.plant-clip" ? ids[0] : null;
        }
        return null;
    }

    private static string PlantClipWrapLabel(string text) => PlantLabelWrapLabel(text, 40);
}
