/*
 * Hosts the flower-frog template edit inside the CAD editor view model. It decides whether the
 * selection may leave an open edit, maps fields and settings tabs to viewport dimension groups,
 * and evaluates the model and suggested fixes off the UI thread. Model and fix lookups first try a
 * cache keyed by the parameter input key joined with the device key. On a miss they start a
 * cancellable background task and return a stale or empty result marked pending. The task
 * refreshes the panel when done, but drops its result if the panel was replaced or the key
 * superseded meanwhile.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Returns true when the selection may change to itemIds. A false result means the switch is
    /// refused, either outright or while a confirmation dialog is still open.
    /// </summary>
    private bool TryLeaveFlowerFrogForItems(
        IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _ffgEdit;
        if (edit is null) return true;
        // Selecting only items that belong to the current edit keeps the edit open. An empty
        // itemIds falls through to the leave checks below, because All would be vacuously true.
        if (itemIds.Count > 0
            && itemIds.All(id => _ffgItemIds.ContainsValue(id)))
        {
            // With exactly one item, the role whose mapped id matches is focused. FirstOrDefault
            // over the map yields a null key when nothing matches.
            if (itemIds.Count == 1)
            {
                var role = _ffgItemIds.FirstOrDefault(
                    p => p.Value == itemIds.First()).Key;
                if (role is not null) FocusFlowerFrogRole(role);
            }
            return true;
        }
        // While the edit is not applied, leaving is refused with a status message and no dialog.
        if (!edit.IsApplied)
        {
            _ffgPanel.SetStatusResource(
                "FlowerFrog.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseFlowerFrog();
            return true;
        }
        // The dialog runs without being awaited, so this call still reports false. If the user
        // chooses discard, AskLeaveFlowerFrogAsync applies the selection itself.
        _ = AskLeaveFlowerFrogAsync([.. itemIds]);
        return false;
    }

    /// <summary>
    /// Only the "discard" choice acts. Any other answer, including dismissing the dialog, leaves
    /// the edit open and the selection unchanged.
    /// </summary>
    private async Task AskLeaveFlowerFrogAsync(Guid[] targetItems)
    {
        var discard = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.FlowerFrog"],
            CadTexts["FlowerFrog.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (discard != "discard") return;
        CloseFlowerFrog();
        // Target items are selected only if every one of them still exists in the session after
        // closing. Otherwise the selection is cleared rather than left partial.
        if (targetItems.Length > 0
            && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when the edit is gone and the caller may move on to target. It asks first only
    /// when the edit has unsaved pending changes and a panel is open.
    /// </summary>
    private async Task<bool> LeaveFlowerFrogAsync(string target)
    {
        var edit = _ffgEdit;
        if (edit is not null && !edit.CanOutput && _ffgPanel is not null)
        {
            var ask = CadTexts.Format("Template.Host.LeaveBody",
                _ffgName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.FlowerFrog",
                    edit.Committed),
                target);
            var choice = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.FlowerFrog"], ask,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format(
                    "Template.Host.DiscardAnd", target), "danger")]);
            // The edit may have been closed or replaced while the dialog was open. In that case
            // the answer is ignored, and the result reports whether no edit remains.
            if (!ReferenceEquals(edit, _ffgEdit)) return _ffgEdit is null;
            if (choice != "discard") return false;
            CloseFlowerFrog();
            return true;
        }
        CloseFlowerFrog();
        return true;
    }

    public void FocusFlowerFrogRole(string role)
    {
        // Only the "body" role is accepted here, and the call does nothing when no panel is open.
        if (_ffgPanel is null || role != "body") return;
        // The change test runs before the assignment. A focused region counts as a change even
        // when the role is already "body", so re-focusing clears that region.
        var changed = _ffgFocusRole != role || _ffgRegion is not null;
        _ffgFocusRole = role;
        if (!changed) return;
        _ffgRegion = null;
        OnPropertyChanged(nameof(FlowerFrogFocusRole));
        OnPropertyChanged(nameof(FlowerFrogRegion));
        RefreshFlowerFrogPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Maps a settings tab id to a dimension group. For example "mount" maps to "ref", and any
    /// unknown tab maps to "overall".
    /// </summary>
    private static string FlowerFrogTabGroup(string tab) => tab switch
    {
        "shape" => "shape", "mount" => "ref", _ => "overall",
    };

    /// <summary>
    /// Maps a parameter field id to a dimension group by exact id or prefix. For example "g.x" maps
    /// to "ring" and "zo.x" maps to "holes". An unmatched field keeps the current group.
    /// </summary>
    private static string FlowerFrogFieldGroup(
        string field, string current) =>
        field switch
        {
            "sh" or "lay" or "p.D" or "p.t" or "p.R" => "shape",
            _ when field.StartsWith("g.", StringComparison.Ordinal) => "ring",
            _ when field == "u.c"
                || field.StartsWith("u.", StringComparison.Ordinal)
                || field.StartsWith("q.", StringComparison.Ordinal)
                || field.StartsWith("c.", StringComparison.Ordinal)
                || field.StartsWith("zc.", StringComparison.Ordinal)
                || field.StartsWith("zo.", StringComparison.Ordinal)
                || field.StartsWith("zz.", StringComparison.Ordinal)
                || field.StartsWith("zl.", StringComparison.Ordinal)
                || field.StartsWith("zr.", StringComparison.Ordinal) => "holes",
            _ when field.StartsWith("v.", StringComparison.Ordinal)
                || field.StartsWith("s.", StringComparison.Ordinal)
                || field.StartsWith("ob.", StringComparison.Ordinal) => "ref",
            _ => current,
        };

    private void FlowerFrogPanelPropertyChanged(
        object? sender, PropertyChangedEventArgs args)
    {
        // Reacts only to SelectedTab changes raised by the panel that is current now. This ignores
        // events from a panel that has already been replaced.
        if (args.PropertyName != nameof(
                TemplateSettingsViewModel.SelectedTab)
            || !ReferenceEquals(sender, _ffgPanel)
            || _ffgPanel?.SelectedTab is not { } tab) return;
        _ffgLastFieldGroup = FlowerFrogTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private TemplateParameterResolution FlowerFrogResolveQuick(
        IReadOnlyDictionary<string,
            TemplateParameterValue> values)
    {
        // The copy uses ordinal keys, so filling in missing sources never changes the caller's
        // dictionary.
        var copy = values.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        FlowerFrogTemplateDefinition.FillMissingSources(copy);
        var definition = FlowerFrogTemplateDefinition.Definition;
        // Every field starts inactive, carrying its minimum and maximum. Fields are switched
        // active later only if the input is structurally valid.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(
                false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var valid = TemplateParameterValidator
            .Validate(definition, copy).Issues;
        var empty = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // The model is not built when any parameter is missing, or when validation reports
        // allowlist, unknown or type issues. It is also skipped for a finite issue on a key
        // outside NumberKeys. Then only the validation issues are returned, and every field stays
        // inactive.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || valid.Any(i => i.Code is "allowlist"
                or "unknown" or "type"
                || (i.Code == "finite"
                    && !FlowerFrogTemplateDefinition.NumberKeys
                        .Contains(i.ParameterId))))
            return new TemplateParameterResolution(
                copy, fields, [.. valid], empty);
        foreach (var key in FlowerFrogParameterResolver
                     .VisibleKeys(copy))
            if (fields.TryGetValue(key, out var field))
                fields[key] = field with { IsActive = true };
        var model = FlowerFrogCurrentModel(copy);
        // A null model means evaluation is still pending, so no issues are reported yet.
        if (model is null)
            return new TemplateParameterResolution(
                copy, fields, [], empty);
        return new TemplateParameterResolution(
            copy, fields, [.. model.Issues], empty);
    }

    /// <summary>
    /// Pending is false only on a cache hit. Otherwise the last model seen is returned (possibly
    /// from other inputs, or null), and a background evaluation is started unless one is already
    /// running for the same key.
    /// </summary>
    private (FlowerFrogModel? Model, bool Pending) FlowerFrogModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = FlowerFrogCurrentDevice();
        var model = FlowerFrogEvaluator.TryCached(values, device);
        if (model is not null)
        {
            _ffgLastModel = model;
            return (model, false);
        }
        var key = FlowerFrogParameterResolver.InputKey(values)
            + "|" + device.Key;
        // An in-flight run for the same key is left alone. A new key cancels the previous run
        // before starting another.
        if (key != _ffgEvalKey)
        {
            var vm = _ffgPanel;
            if (vm is not null)
            {
                _ffgEvalCancel?.Cancel();
                _ffgEvalCancel = new CancellationTokenSource();
                _ffgEvalKey = key;
                // The background task gets its own copy, so later edits to values cannot race with
                // the evaluation.
                var copy = values.ToDictionary(
                    p => p.Key, p => p.Value, StringComparer.Ordinal);
                _ffgEvaluation = EvaluateFlowerFrogInBackgroundAsync(
                    vm, copy, key, device, _ffgEvalCancel.Token);
            }
        }
        return (_ffgLastModel, true);
    }

    private async Task EvaluateFlowerFrogInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key, FlowerFrogDevice device, CancellationToken token)
    {
        try
        {
            var result = await Task.Run(
                () => FlowerFrogEvaluator.EvaluateCached(
                    values, device, token: token), token);
            // The result is discarded if the run was cancelled, the panel was replaced, or a newer
            // key has taken over.
            if (token.IsCancellationRequested
                || !ReferenceEquals(vm, _ffgPanel)
                || _ffgEvalKey != key) return;
            _ffgLastModel = result;
            // Clearing the key lets a later cache miss for these same inputs start a fresh run.
            _ffgEvalKey = null;
            vm.RefreshResolution();
            RefreshFlowerFrogPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException or ArgumentException)
        {
            if (!ReferenceEquals(vm, _ffgPanel)
                || _ffgEvalKey != key) return;
            _ffgEvalKey = null;
            vm.SetFailureStatus(ex);
        }
    }

    private (IReadOnlyList<FlowerFrogFix> Fixes, bool Pending)
        FlowerFrogFixesFor(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            FlowerFrogModel model)
    {
        // Fixes are searched only when the model has errors. Warnings alone never start a search.
        if (!model.Errors.Any())
        {
            return ([], false);
        }
        var device = FlowerFrogCurrentDevice();
        var key = FlowerFrogParameterResolver.InputKey(values)
            + "|" + device.Key;
        // A cached fix list is reused only when it was computed for this exact input and device
        // key.
        if (_ffgFixes is { } cached && cached.Key == key)
            return (cached.Fixes, false);
        var vm = _ffgPanel;
        if (vm is not null)
        {
            // A null _ffgFixCancel means no search is running. A new search starts then, or when
            // the key has changed, which cancels the running one.
            if (_ffgFixCancel is null || _ffgFixKey != key)
            {
                _ffgFixCancel?.Cancel();
                _ffgFixCancel = new CancellationTokenSource();
                _ffgFixKey = key;
                var copy = values.ToDictionary(
                    p => p.Key, p => p.Value, StringComparer.Ordinal);
                _ffgFixTask = FindFlowerFrogFixesAsync(
                    vm, copy, model, key, device, _ffgFixCancel.Token);
            }
        }
        return ([], true);
    }

    private async Task FindFlowerFrogFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        FlowerFrogModel model, string key,
        FlowerFrogDevice device, CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run(() =>
            {
                var found = new List<FlowerFrogFix>();
                // Errors are visited before warning notes. A fix is skipped when another fix
                // already offers the same Action.
                foreach (var issue in model.Errors
                    .Concat(model.Notes.Where(n => n.Level == "warn")))
                {
                    // The limit is checked only between issues, so one issue can push the list
                    // past four. Take(4) trims it back.
                    if (found.Count >= 4) break;
                    foreach (var fix in FlowerFrogFixes.For(
                                 values, model, issue, device,
                                 token: token))
                        if (!found.Any(x => x.Action == fix.Action))
                            found.Add(fix);
                }
                var shown = new List<FlowerFrogFix>();
                shown.AddRange(found.Take(4));
                return (IReadOnlyList<FlowerFrogFix>)shown;
            }, token);
            if (token.IsCancellationRequested
                || !ReferenceEquals(vm, _ffgPanel)
                || _ffgFixKey != key) return;
            // Storing the result and nulling _ffgFixCancel marks the search as finished.
            // FlowerFrogFixesFor then serves this key from the cache.
            _ffgFixes = (key, fixes);
            _ffgFixCancel = null;
            RefreshFlowerFrogPanel();
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Waits until no new evaluation or fix task replaces the ones awaited, giving up after eight
    /// passes.
    /// </summary>
    internal async Task WaitFlowerFrogBackgroundAsync()
    {
        for (var pass = 0; pass < 8; pass++)
        {
            var evaluation = _ffgEvaluation;
            var fixes = _ffgFixTask;
            // The ContinueWith turns faults and cancellations into normal completion, so waiting
            // never throws.
            await Task.WhenAll(
                evaluation, fixes
            ).ContinueWith(static _ => { }, TaskScheduler.Default);
            // Yielding lets the continuations of the finished tasks run before the fields are
            // compared again. Those continuations may start newer tasks.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _ffgEvaluation)
                && ReferenceEquals(fixes, _ffgFixTask)) return;
        }
    }

    private static ViewportDimensionGroupOption[] FlowerFrogDimensionGroups =>
        DimensionGroups("flower-frog",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("shape", "FlowerFrog.Dim.Group.Shape"),
            ("holes", "FlowerFrog.Dim.Group.Holes"),
            ("ring", "FlowerFrog.Dim.Group.Ring"),
            ("ref", "FlowerFrog.Dim.Group.Ref"),
            ("overall", "FlowerFrog.Dim.Group.Overall"));

    /// <summary>
    /// During an edit this returns the body item, or else the first mapped item, or null when none
    /// is mapped.
    /// </summary>
    private Guid? FlowerFrogDimensionTarget()
    {
        if (_ffgEdit is not null)
            return _ffgItemIds.TryGetValue(
                "body", out var id)
                ? id : _ffgItemIds.Values.Cast<Guid?>().FirstOrDefault();
        // Outside an edit, the target is the single selected item, and only if no other template
        // edit is open. It must also belong to a part set whose template id is
        // "garden.flower-frog".
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null
            && _pfrEdit is null && _pclEdit is null && _plnEdit is null
            && _pltEdit is null && _shwEdit is null && _tcapEdit is null
            && _kplEdit is null && _lhkEdit is null && _bgcEdit is null
            && _tbrEdit is null && _srkEdit is null && _sdhEdit is null
            && _hphEdit is null && _windEdit is null
            && _clipEdit is null && _standEdit is null
            && _lidEdit is null && _penEdit is null && _trayEdit is null
            && _boxEdit is null && _doorEdit is null && _labelEdit is null
            && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is [{ } single])
            return _session.FindPartSetByItem(single, true)
                ?.Instance.TemplateId
                == "garden.flower-frog"
                ? single : null;
        return null;
    }

    /// <summary>
    /// During an edit the auto group follows the last group set from the selected tab. Otherwise it
    /// is "overall".
    /// </summary>
    private string FlowerFrogAutoGroup =>
        _ffgEdit is not null ? _ffgLastFieldGroup : "overall";
}
