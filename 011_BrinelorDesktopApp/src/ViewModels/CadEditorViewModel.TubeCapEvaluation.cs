/*
 * Runs the Tube End Cap evaluation and fix search on background tasks and shows their results only
 * if the panel and input key still match when they finish. It also picks which design item the
 * viewport dimensions belong to, chooses the dimension banner text and wraps long labels. Each
 * background job records its input key in a field before it starts, and its continuation compares
 * that field with the key it captured. A finished evaluation stores the model, clears its key and
 * then refreshes the resolution, panel and viewport. A finished fix search caches its lists under
 * its key and refreshes the panel.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Model from the most recent evaluation that was not stale when it finished.
    /// </summary>
    private TorviNia.Core.Templates.TubeCapModel? _tcapLastModel;
    /// <summary>
    /// Key of the evaluation in flight, cleared once its model is stored; an evaluation whose key
    /// no longer matches is discarded.
    /// </summary>
    private string? _tcapEvalKey;
    private CancellationTokenSource? _tcapEvalCancel;
    // Fixes del comprobador, tambien fuera del hilo de UI. Arrancan al
    // reevaluarse el diagnostico y se sirven con vista actualizada cuando
    // acaban.
    private (string Key, IReadOnlyList<TubeCapFix> Auto, IReadOnlyList<TubeCapFix> Manual)? _tcapFixes;
    /// <summary>
    /// Non-null while a fix search is running, so a repeated request with the same key does not
    /// restart it.
    /// </summary>
    private CancellationTokenSource? _tcapFixCancel;
    private string? _tcapFixKey;

    private async Task EvaluateTubeCapInBackgroundAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, string key,
        CancellationToken token)
    {
        try
        {
            var model = await Task.Run(
                () => TubeCapParameterResolver.EvaluateCached(values, token), token);
            // A result is dropped if its token was cancelled, the panel was replaced, or a newer
            // evaluation changed the key.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _tcapPanel)
                || _tcapEvalKey != key)
                return;
            _tcapLastModel = model;
            // The key is cleared before the refresh calls run, so they see no evaluation in
            // flight.
            _tcapEvalKey = null;
            vm.RefreshResolution();
            RefreshTubeCapPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
    private (IReadOnlyList<TubeCapFix> Auto, IReadOnlyList<TubeCapFix> Manual,
        bool Pending) TubeCapFixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values,
        TubeCapModel model)
    {
        // With no context that has a fix generator there is nothing to search for, so the result
        // is empty and not pending.
        if (!model.Contexts.Any(c => c.FixGen is not null))
            return (Array.Empty<TubeCapFix>(), Array.Empty<TubeCapFix>(), false);
        var key = TubeCapParameterResolver.InputKey(values);
        if (_tcapFixes is { } cached && cached.Key == key)
            return (cached.Auto, cached.Manual, false);
        var vm = _tcapPanel;
        // A new search starts only when no search is in flight or the in-flight one has a
        // different key; the older search is cancelled first.
        if (vm is not null && (_tcapFixCancel is null || _tcapFixKey != key))
        {
            _tcapFixCancel?.Cancel();
            var cts = _tcapFixCancel = new CancellationTokenSource();
            _tcapFixKey = key;
            // The entries are copied into a new dictionary so later changes to the caller's
            // dictionary don't reach the background search.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _tcapFixTask = FindTubeCapFixesAsync(vm, snapshot, model, key, cts.Token);
        }
        // Callers get empty lists marked pending until the search stores its result under this
        // key.
        return (Array.Empty<TubeCapFix>(), Array.Empty<TubeCapFix>(), true);
    }

    private async Task FindTubeCapFixesAsync(TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values, TubeCapModel model,
        string key, CancellationToken token)
    {
        try
        {
            var (auto, manual) = await Task.Run(() =>
            {
                var fixes = new List<TubeCapFix>();
                // Issues are scanned in order until three distinct actions are collected. One
                // issue can push the count past three: if issue 0 gives 2 actions and issue 1
                // gives 2 more, the count reaches 4, the loop stops, and only the first 3 are
                // kept.
                for (var i = 0; i < model.Issues.Count && fixes.Count < 3; i++)
                {
                    foreach (var fix in TubeCapParameterResolver.Fixes(values, model, i, token))
                    {
                        if (fixes.All(x => x.Action != fix.Action))
                            fixes.Add(fix);
                    }
                }

                // The manual list is always left empty here.
                var manualList = new List<TubeCapFix>();
                IReadOnlyList<TubeCapFix> autoList = [.. fixes.Take(3)];
                return (autoList, (IReadOnlyList<TubeCapFix>)manualList);
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _tcapPanel)
                || _tcapFixKey != key)
                return;
            _tcapFixes = (key, auto, manual);
            _tcapFixCancel = null;
            RefreshTubeCapPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Test-only: await the most recently started background managed-backend
    /// task for the Tube End Cap fast path (evaluation, fix search, or the
    /// asynchronous style warm-up), including ones that restart after each
    /// other, so a headless test can observe the post-background state.
    /// </summary>
    internal async Task WaitTubeCapBackgroundAsync()
    {
        // Runs at most 8 rounds. It returns as soon as none of the three task fields was replaced
        // while it waited.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _tcapEvaluation;
            var fixes = _tcapFixTask;
            var styles = _tcapStyleWarm;
            // The continuation swallows faults and cancellations, so a failed task does not end
            // the wait early.
            await Task.WhenAll(evaluation, fixes, styles)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _tcapEvaluation)
                && ReferenceEquals(fixes, _tcapFixTask)
                && ReferenceEquals(styles, _tcapStyleWarm))
                return;
        }
    }
    /// <summary>
    /// Each group id is paired with the localization key of its label.
    /// </summary>
    private static ViewportDimensionGroupOption[] TubeCapDimensionGroups => DimensionGroups("tubecap",
        ("auto", "Template.Dim.Group.AutoShort"), ("overall", "TubeCap.Dim.Group.Overall"),
        ("fit", "TubeCap.Dim.Group.Fit"), ("axial", "TubeCap.Dim.Group.Axial"),
        ("seat", "TubeCap.Dim.Group.Seat"), ("trial", "TubeCap.Dim.Group.Trial"));

    private Guid? TubeCapDimensionTarget()
    {
        if (_tcapEdit is not null)
            return _tcapItemId;
        // Outside a tube cap edit, a target is returned only when no other template editor is open
        // and exactly one design item is selected.
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null
            && _shwEdit is null && _kplEdit is null && _lhkEdit is null && _bgcEdit is null
            && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null
            && _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null
            && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null
            && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is { Length: 1 } selected)
        {
            // The selected item qualifies only if its part set's template id is the tube cap
            // template.
            return _session.FindPartSetByItem(selected[0], true)?.Instance.TemplateId
                == "home-hardware.tube-end-cap"
                ? selected[0]
                : null;
        }

        return null;
    }

    private string? TubeCapAutoGroup => _tcapEdit is null ? "overall" : _tcapLastFieldGroup;

    /// <summary>
    /// Checks run in priority order: await, usable result (no banner), conflict, then preview,
    /// committed or building state.
    /// </summary>
    private string? TubeCapDimensionBanner()
    {
        var session = _tcapEdit;
        if (session is null)
            return null;
        if (_tcapAwait is not null)
            return CadTexts["TubeCap.Dim.Banner.Await"];
        if (session.CanUseCurrentResult)
            return null;
        if (_tcapDiagnostic is not null)
            return CadTexts["TubeCap.Dim.Banner.Conflict"];
        if (session.State != TemplateEditState.Building)
        {
            var committed = session.Committed;
            return committed is null
                ? _tcapResult is null ? null : CadTexts["TubeCap.Dim.Banner.Preview"]
                : CadTexts.Format("TubeCap.Dim.Banner.Committed", committed.ResultVersion);
        }

        return CadTexts["TubeCap.Dim.Banner.Building"];
    }

    /// <summary>
    /// Parte la etiqueta en lineas de como mucho <paramref name="maxChars"/>
    /// caracteres: una palabra que no cabe junto a la anterior arranca linea
    /// nueva y una palabra mas larga que el limite se trocea.
    /// </summary>
    internal static string TubeCapWrapLabel(string text, int maxChars = 40)
    {
        // Text within the limit is returned unchanged.
        if (text.Length <= maxChars)
            return text;
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in SpacedSpans(text))
        {
            // Breaks the line before a word that would push it past the limit.
            if (current.Length > 0 && current.Length + word.Length > maxChars)
            {
                lines.Add(current.ToString().TrimEnd());
                current.Clear();
            }

            // A piece that starts a line has its leading whitespace trimmed.
            var piece = word.TrimStart();
            // An overlong piece is cut into full-width lines. With the default 40, a 95-character
            // word gives two 40-character lines, and its last 15 characters start the next line.
            while (piece.Length > maxChars)
            {
                lines.Add(piece[..maxChars]);
                piece = piece[maxChars..];
            }

            // Later words on the same line keep their leading spacing.
            current.Append(current.Length == 0 ? piece : word);
        }

        if (current.Length > 0)
            lines.Add(current.ToString().TrimEnd());
        return string.Join('\n', lines);
    }
}
