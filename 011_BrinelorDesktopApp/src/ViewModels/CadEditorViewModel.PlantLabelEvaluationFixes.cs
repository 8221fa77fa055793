using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private CancellationTokenSource? _pltEvalCancel;
    private string? _pltEvalKey;
    private PlantLabelModel? _pltLastModel;
    private (string Key, IReadOnlyList<PlantLabelFix> Fixes)? _pltFixes;
    private CancellationTokenSource? _pltFixCancel;
    private string? _pltFixKey;

    /// <summary>Cheap defaults-first resolve while the evaluator is off-thread.</summary>
    private TemplateParameterResolution PlantLabelResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The copy is ordinal-keyed and filled with default sources so the caller's values are
        // never modified.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        PlantLabelTemplateDefinition.FillMissingSources(copy);
        var definition = PlantLabelTemplateDefinition.Definition;
        // Template-bounds ranges for every field, so the compare doesn't show "too small"
        // before the evaluator has run.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(definition, copy).Issues;
        var knownIssues = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Missing or malformed inputs (type/finite/allowlist/unknown): the validator's
        // findings are returned as they are.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new TemplateParameterResolution(copy, fields, issues.ToArray(), knownIssues);
        }

        // The fields the rule set shows are active.
        foreach (var id in PlantLabelParameterResolver.VisibleKeys(copy))
        {
            if (fields.TryGetValue(id, out var field))
            {
                fields[id] = field with { IsActive = true };
            }
        }
        var text = PlantLabelTextCached(copy);
        // Only a cache hit is used; a cold cache leaves no evaluator findings, only the active
        // fields.
        var model = text is null ? null : PlantLabelEvaluator.TryCached(copy, text);
        if (model is null)
        {
            return new TemplateParameterResolution(copy, fields, Array.Empty<TemplateValidationIssue>(), knownIssues);
        }

        // A finding may name further fields in its context; repeat it on each of them
        // unless that field already carries a finding with the same code.
        var shown = new List<TemplateValidationIssue>(model.Issues);
        // Issues and contexts are paired by index; a longer list's surplus entries are ignored.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
        {
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
            {
                // For example, an issue with code "x" on field A whose context also names B and C
                // adds copies on B and C, unless B or C already has an "x" finding or is not a
                // template field.
                if (fields.ContainsKey(also)
                    && !shown.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                {
                    shown.Add(model.Issues[index] with { ParameterId = also });
                }
            }
        }
        return new TemplateParameterResolution(copy, fields, shown, knownIssues);
    }

    /// <summary>
    /// Resolves the parameters through the evaluator's cache. New inputs are evaluated
    /// off the UI thread; until that result lands, the last model is returned with
    /// <c>Propose</c> set.
    /// </summary>
    private (PlantLabelModel Model, bool Propose) PlantLabelModelFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var text = PlantLabelTextCached(values);
        if (text is not null)
        {
            var model = PlantLabelEvaluator.TryCached(values, text);
            if (model is not null)
            {
                _pltLastModel = model;
                return (model, false);
            }
        }
        var key = PlantLabelParameterResolver.InputKey(values);
        // The same key means an evaluation for these inputs is already running, so a second one is
        // not started; with no panel open nothing is started at all.
        if (key != _pltEvalKey)
        {
            if (_pltPanel is { } panel)
            {
                _pltEvalCancel?.Cancel();
                var cts = _pltEvalCancel = new CancellationTokenSource();
                _pltEvalKey = key;
                // The inputs are copied so later edits to the caller's dictionary cannot change
                // what the background evaluation sees.
                var captured = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _pltEvaluation = EvaluatePlantLabelInBackgroundAsync(panel, captured, key, cts.Token);
            }
        }
        // Until the first evaluation lands, this can be null despite the forgiving operator;
        // callers get the previous model with Propose set, never a blocking evaluation.
        return (_pltLastModel!, true);
    }

    private async Task EvaluatePlantLabelInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            var text = await PlantLabelTextInputAsync(values, token);
            var model = await Task.Run(
                () => PlantLabelEvaluator.EvaluateCached(values, text, token),
                token).ConfigureAwait(true);
            // A newer request may have replaced this one while it ran: a changed key, a different
            // panel or a cancelled token means the result is stale and is dropped without touching
            // state.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pltPanel) || _pltEvalKey != key)
            {
                return;
            }
            _pltLastModel = model;
            // Clearing the key lets the next change of inputs, even back to the same key, start a
            // fresh evaluation instead of waiting on one that has finished.
            _pltEvalKey = null;
            vm.RefreshResolution();
            RefreshPlantLabelPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private (IReadOnlyList<PlantLabelFix> Fixes, bool Propose) PlantLabelFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantLabelModel model)
    {
        if (model.Issues.Count == 0)
        {
            return (Array.Empty<PlantLabelFix>(), false);
        }
        var key = PlantLabelParameterResolver.InputKey(values);
        if (_pltFixes is { Key: var cached } && cached == key)
        {
            return (_pltFixes.Value.Fixes, false);
        }
        // A search is started only when none is pending or the pending one is for other inputs; a
        // finished search clears the token source, so the cached result above answers instead.
        if (_pltPanel is { } panel && (_pltFixCancel is null || _pltFixKey != key))
        {
            _pltFixCancel?.Cancel();
            var cts = _pltFixCancel = new CancellationTokenSource();
            _pltFixKey = key;
            var captured = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _pltFixTask = FindPlantLabelFixesAsync(panel, captured, model, key, cts.Token);
        }
        return (Array.Empty<PlantLabelFix>(), true);
    }

    private async Task FindPlantLabelFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        PlantLabelModel model,
        string key,
        CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run(() =>
            {
                var found = new List<PlantLabelFix>();
                // At most four distinct fixes are gathered: issues are visited in order and the
                // search stops taking new issues once four are found, though one issue may add
                // several past that point before the final cut.
                for (var index = 0; index < model.Issues.Count && found.Count < 4; index++)
                {
                    // The text input is awaited synchronously here because this already runs on a
                    // pool thread.
                    foreach (var fix in PlantLabelFixes.For(values, model, index, v => PlantLabelTextInputAsync(v, token).GetAwaiter().GetResult(), token))
                    {
                        // Fixes are deduplicated by action, so two issues proposing the same
                        // action show one fix.
                        if (!found.Any(x => x.Action == fix.Action))
                        {
                            found.Add(fix);
                        }
                    }
                }
                var selected = new List<PlantLabelFix>();
                selected.AddRange(found.Take(4));
                return (IReadOnlyList<PlantLabelFix>)selected.AsReadOnly();
            }, token).ConfigureAwait(true);
            // Like the evaluation, a result for superseded inputs or another panel is discarded.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _pltPanel) || _pltFixKey != key)
            {
                return;
            }
            _pltFixes = (key, fixes);
            // Clearing the token source marks the search as finished for the pending check.
            _pltFixCancel = null;
            RefreshPlantLabelPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Test hook: waits for the pending background work — evaluation, fix search, style
    /// warm-up and font task — until all of it has been idle at once, for at most eight passes.
    /// </summary>
    internal async Task WaitPlantLabelBackgroundAsync()
    {
        for (var pass = 0; pass < 8; pass++)
        {
            var evaluation = _pltEvaluation;
            var fixes = _pltFixTask;
            var styles = _pltStyleWarm;
            var font = _pltFontTask;
            await Task.WhenAll(evaluation, fixes, styles, font)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            // One yield: the background work posts its completion updates to the UI
            // thread, and the caller's state read must see them applied.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _pltEvaluation)
                && ReferenceEquals(fixes, _pltFixTask)
                && ReferenceEquals(styles, _pltStyleWarm)
                && ReferenceEquals(font, _pltFontTask))
            {
                return;
            }
        }
    }

    /// <summary>The dimension groups offered for plant labels.</summary>
    private static ViewportDimensionGroupOption[] PlantLabelDimensionGroups => DimensionGroups("plantlabel",
        ("auto", "Template.Dim.Group.AutoShort"),
        ("overall", "PlantLabel.Dim.Group.Overall"),
        ("text", "PlantLabel.Dim.Group.Text"),
        ("stem", "PlantLabel.Dim.Group.Stem"),
        ("fit", "PlantLabel.Dim.Group.Fit"));

    /// <summary>
    /// The label whose dimension footprint belongs on screen: the one being edited, or — with
    /// no edit session open — the single selected part when it is a label; several labels show
    /// nothing, matching the other templates.
    /// </summary>
    private Guid? PlantLabelDimensionTarget()
    {
        // While editing, the body item is preferred; otherwise the first tracked item, or null
        // when none are tracked.
        if (_pltEdit != null)
        {
            return _pltItemIds.TryGetValue("body", out var body)
                ? body
                : _pltItemIds.Values.Cast<Guid?>().FirstOrDefault();
        }

        // Any other template's edit session suppresses the label's dimensions, and only exactly
        // one selected item whose part set is a plant label qualifies.
        if (_shwEdit is null && _tcapEdit is null && _kplEdit is null && _lhkEdit is null
            && _bgcEdit is null && _tbrEdit is null && _srkEdit is null && _sdhEdit is null
            && _hphEdit is null && _windEdit is null && _clipEdit is null && _standEdit is null
            && _lidEdit is null && _penEdit is null && _trayEdit is null && _boxEdit is null
            && _doorEdit is null && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is [var single]
            && _session.FindPartSetByItem(single, true)?.Instance.TemplateId == "garden.plant-label")
        {
            return single;
        }

        return null;
    }

    /// <summary>
    /// Outside an edit the automatic group falls back to the overall dimensions.
    /// </summary>
    private string? PlantLabelAutoGroup => _pltEdit is not null ? _pltLastFieldGroup : "overall";

    /// <summary>
    /// The banner over the label's dimensions while the open edit session does not show its
    /// current result: awaiting, in conflict, building, or showing a preview or committed result.
    /// </summary>
    private string? PlantLabelDimensionBanner()
    {
        var session = _pltEdit;
        if (session is null)
        {
            return null;
        }
        // Awaiting takes precedence over everything, even a usable current result.
        if (_pltAwait is not null)
        {
            return CadTexts["PlantLabel.Dim.Banner.Await"];
        }

        if (session.CanUseCurrentResult)
        {
            return null;
        }
        // A pending diagnostic reports a conflict before the build state is considered.
        if (_pltDiagnostic is not null)
        {
            return CadTexts["PlantLabel.Dim.Banner.Conflict"];
        }
        if (session.State != TemplateEditState.Building)
        {
            var committed = session.Committed;
            // With nothing committed, the preview banner shows only when a preview result exists;
            // otherwise no banner.
            return committed is null
                ? _pltResult is null ? null : CadTexts["PlantLabel.Dim.Banner.Preview"]
                : CadTexts.Format("PlantLabel.Dim.Banner.Committed", committed.ResultVersion);
        }
        return CadTexts["PlantLabel.Dim.Banner.Building"];
    }

    /// <summary>
    /// Breaks the text into rows of at most <paramref name="maxChars"/> characters, cutting
    /// elements that are longer than a row.
    /// </summary>
    internal static string PlantLabelWrapLabel(string text, int maxChars = 40)
    {
        // Text that already fits is returned unchanged, line breaks included.
        if (text.Length <= maxChars)
        {
            return text;
        }
        var rows = new List<string>();
        var row = new StringBuilder();
        foreach (var element in SpacedSpans(text))
        {
            // An element that would overflow the current row closes it first; an empty row always
            // accepts the element, however long.
            if (row.Length > 0 && row.Length + element.Length > maxChars)
            {
                rows.Add(row.ToString().TrimEnd());
                row.Clear();
            }
            // Leading whitespace is dropped only where the element starts a row or is cut; pieces
            // longer than a row are split into full-width rows, e.g. 95 characters at 40 give two
            // rows of 40 and 15 carried on.
            var rest = element.TrimStart();
            while (rest.Length > maxChars)
            {
                rows.Add(rest[..maxChars]);
                rest = rest[maxChars..];
            }
            // A row that already holds text keeps the element's leading whitespace as the
            // separator; a fresh row starts trimmed.
            row.Append(row.Length == 0 ? rest : element);
        }
        if (row.Length > 0)
        {
            rows.Add(row.ToString().TrimEnd());
        }
        return string.Join('\n', rows);
    }
}
