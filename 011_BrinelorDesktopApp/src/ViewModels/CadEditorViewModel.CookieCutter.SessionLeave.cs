/*
 * Keeps an open cookie-cutter template edit in step with the CAD session's document, and decides
 * whether the user may leave that edit. When the user selects other items or moves elsewhere, the
 * edit may be closed at once, the switch may be blocked, or a lifecycle gate and a discard dialog
 * may decide first. It also maps header region chips and field ids to panel tabs and groups, and
 * resolves parameters quickly for the settings panel. Model evaluation and fix search run in the
 * background under cancellation tokens, keyed by inputs plus device. A result is applied only if
 * the same panel and key are still current when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// While true, SynchronizeCookieCutterSession returns before looking at the document at all.
    /// </summary>
    private bool _ccsCommitting;
    /// <summary>
    /// The document reference the last synchronization handled; receiving the same reference again
    /// means there is nothing new to process.
    /// </summary>
    private TorviNia.Core.Models.CadDocument? _ccsObservedDocument;
    /// <summary>
    /// Cancels the evaluation in flight when a request with a different key starts one.
    /// </summary>
    private CancellationTokenSource? _ccsEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight; it is set to null once that evaluation is applied or fails,
    /// and a finishing evaluation is ignored unless its key still matches.
    /// </summary>
    private string? _ccsEvalKey;
    /// <summary>
    /// Fixes paired with the key they were found for; CookieCutterFixesFor reuses them only on an
    /// exact key match.
    /// </summary>
    private (string Key, IReadOnlyList<CookieCutterFix> Fixes)? _ccsFixes;
    /// <summary>
    /// Last region chip selected; CookieCutterRegion exposes it only while an edit is open, and
    /// focusing a role clears it.
    /// </summary>
    private string? _ccsRegion;

    private void SynchronizeCookieCutterSession()
    {
        // There is nothing to synchronize without an open edit and its panel.
        if (_ccsCommitting || _ccsEdit is not { } edit || _ccsPanel is null)
        {
            return;
        }

        var document = _session.Document;
        // A document from another project means the edit no longer has a host, so it is closed
        // rather than reloaded.
        if (document.ProjectId != edit.ProjectId)
        {
            CloseCookieCutter();
            return;
        }
        if (ReferenceEquals(document, _ccsObservedDocument))
        {
            return;
        }
        var previousDocument = _ccsObservedDocument;
        _ccsObservedDocument = document;
        // When the objects, procedural and items collections are the very same references, only
        // unrelated document state changed, so only dimensions and saved state are refreshed.
        if (previousDocument is not null
            && ReferenceEquals(previousDocument.Objects, document.Objects)
            && ReferenceEquals(previousDocument.Procedural, document.Procedural)
            && ReferenceEquals(previousDocument.Items, document.Items))
        {
            RefreshViewportDimensions();
            RefreshCookieCutterSavedState();
            return;
        }
        // Finds the host instance of the edit by instance id; null means the host has left the
        // session.
        var current = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A preview that is not yet applied has no committed host to compare; it is only
        // re-anchored when its instance is missing.
        if (!edit.IsApplied)
        {
            if (current is null)
            {
                ReanchorCookieCutterPreviewAsync(edit);
            }
            return;
        }
        // An applied edit whose host was removed is closed; the status message differs when the
        // draft could not produce output, because that draft is lost.
        if (current is null)
        {
            var discarded = !edit.CanOutput;
            CloseCookieCutter();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(CadTexts[
                discarded
                    ? "Design.CookieCutter.Host.RemovedPending"
                    : "Design.CookieCutter.Host.Removed"]), false);
            return;
        }
        // The host still matches the committed fingerprint and result version, so the draft is
        // kept and only eligibility and views are refreshed.
        if (edit.Committed is { } committed
            && current.InputFingerprint == committed.InputFingerprint
            && current.ResultVersion == committed.ResultVersion)
        {
            UpdateCookieCutterEligibility();
            RefreshCookieCutterPanel();
            RefreshViewportDimensions();
            return;
        }
        // The host changed outside the edit: CanOutput is read before the pending steps are
        // dropped, and the draft is reloaded from the current instance.
        var drop = !edit.CanOutput;
        DropCookieCutterPendingSteps();
        ReloadCookieCutterFrom(current, drop ? "Design.CookieCutter.Host.SyncedDraftDropped" : "Template.Host.Synced");
        RefreshCookieCutterSavedState();
    }

    /// <summary>
    /// Returns true when the requested selection may go ahead now, and false when it is blocked or
    /// handed to an async path that selects later.
    /// </summary>
    private bool TryLeaveCookieCutterForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_ccsEdit is not { } edit)
        {
            return true;
        }
        // Selecting only items that belong to the edit keeps the session open; an empty collection
        // does not count and falls through to the checks below.
        if (itemIds.Count > 0 && itemIds.All(_ccsItemIds.ContainsValue))
        {
            if (itemIds.Count == 1
                && _ccsItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key is { } role)
            {
                FocusCookieCutterRole(role);
            }
            return true;
        }
        // An unapplied preview cannot be left by selection; the panel shows why.
        if (!edit.IsApplied)
        {
            _ccsPanel!.SetStatusResource("Design.CookieCutter.Host.PreviewSwitchBlocked");
            return false;
        }
        if (CookieCutterLifecyclePending)
        {
            // The gate needs a dialog, so it runs without being awaited and the selection is
            // redone afterwards by AskLeaveCookieCutterForLifecycleAsync.
            _ = AskLeaveCookieCutterForLifecycleAsync(itemIds.ToArray());
            return false;
        }
        // A draft that can produce output is closed without asking.
        if (edit.CanOutput)
        {
            CloseCookieCutter();
            return true;
        }
        _ = AskLeaveCookieCutterAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Closes only if the gate passes and the same edit is still open after the await, since
    /// another edit could have replaced it meanwhile.
    /// </summary>
    private async Task CloseCookieCutterAfterLifecycleGateAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!await PassCookieCutterLifecycleGateAsync(CadTexts["Design.CookieCutter.Target.Close"])
            || !ReferenceEquals(edit, _ccsEdit))
        {
            return;
        }
        RequestCloseActiveTemplate();
    }

    private async Task AskLeaveCookieCutterForLifecycleAsync(Guid[] targetItems)
    {
        // The edit is captured before the await so that a session swapped during the gate can be
        // detected.
        var edit = _ccsEdit;
        if (!await PassCookieCutterLifecycleGateAsync(CadTexts["Design.CookieCutter.Target.Switch"])
            || edit is null
            || !ReferenceEquals(edit, _ccsEdit))
        {
            return;
        }
        // Passing the gate does not make the draft valid; a draft that still cannot output goes on
        // to the discard dialog.
        if (!edit.CanOutput)
        {
            await AskLeaveCookieCutterAsync(targetItems);
            return;
        }
        CloseCookieCutter();
        SelectAfterCookieCutterLeave(targetItems);
    }

    private async Task AskLeaveCookieCutterAsync(Guid[] targetItems)
    {
        // "continue" is the default button; any answer other than "discard", including dismissing
        // the dialog, leaves the edit open.
        if (await DeskPlateDialog.AskAsync(
                CadTexts["Design.CookieCutter.PendingTitle"],
                CadTexts["Design.CookieCutter.Host.SwitchBody"],
                "continue",
                CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
        {
            return;
        }
        CloseCookieCutter();
        SelectAfterCookieCutterLeave(targetItems);
    }

    private void SelectAfterCookieCutterLeave(Guid[] targetItems)
    {
        // Targets are selected only if every id still exists in the session; otherwise, or when
        // the list is empty, the selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true when the edit is closed and the caller may move on to the target; false keeps
    /// the user in the edit.
    /// </summary>
    private async Task<bool> LeaveCookieCutterAsync(string target)
    {
        if (!await PassCookieCutterLifecycleGateAsync(target))
        {
            return false;
        }
        if (_ccsEdit is { CanOutput: false } edit && _ccsPanel is not null)
        {
            var result = await DeskPlateDialog.AskAsync(
                CadTexts["Design.CookieCutter.PendingTitle"],
                CadTexts.Format(
                    "Template.Host.LeaveBody",
                    _ccsName,
                    TemplatePendingText(edit),
                    TemplateKeptText("Design.CookieCutter.Kept", edit.Committed),
                    target),
                "continue",
                CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // The dialog was awaited, so if the edit changed meanwhile the result is success only
            // when no edit is open any more.
            if (!ReferenceEquals(edit, _ccsEdit))
            {
                return _ccsEdit is null;
            }
            if (result != "discard")
            {
                return false;
            }
            CloseCookieCutter();
            return true;
        }
        // With no blocking draft, the edit is closed directly.
        CloseCookieCutter();
        return true;
    }

    public string? CookieCutterRegion => _ccsEdit is not null ? _ccsRegion : null;

    // The region chips of the header (CookieCutterRegions) by their tab and group on the panel.
    private static (string, string)? CookieCutterRegionGroup(string? region) => region switch
    {
        "outer" => ("shape", "src"), "size" => ("shape", "size"),
        "pattern" => ("art", "inner"), "text" => ("art", "text"),
        "cutter" => ("mold", "cutter"), "fit" => ("mold", "stamp"), "path" => ("mold", "proc"),
        _ => null,
    };

    // Opens the region's tab and group (SelectHandStampRegion form).
    public void SelectCookieCutterRegion(string? region)
    {
        // An unknown region, for example "foo", leaves all state unchanged; "fit" maps to tab
        // "mold" and group "stamp".
        if (_ccsEdit is null || _ccsPanel is not { } target || CookieCutterRegionGroup(region) is not (var tabId, var groupId))
            return;
        _ccsRegion = region;
        OnPropertyChanged(nameof(CookieCutterRegion));
        // Visible tabs are preferred; all tabs are searched only when none are visible.
        var tab = (target.VisibleTabs.Count > 0 ? target.VisibleTabs : target.Tabs).FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && !ReferenceEquals(target.SelectedTab, tab))
            target.SelectedTab = tab;
        if (target.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId) is { } group)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } blockId)
                target.RevealBlock(blockId);
            else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
            {
                // Clearing the value first makes a repeat focus on the same field still count as a
                // change.
                target.FocusedFieldId = null;
                target.FocusedFieldId = field.Parameter.Id;
            }
        }
        RefreshCookieCutterPanel();
        RefreshViewportDimensions();
    }

    public void FocusCookieCutterRole(string role)
    {
        if (_ccsPanel is null || !CookieCutterTemplateDefinition.AllRoles.Contains(role))
        {
            return;
        }
        // The change check runs before the assignment; with the same role and no region selected,
        // no notifications are raised.
        var changed = _ccsFocusRole != role || _ccsRegion is not null;
        _ccsFocusRole = role;
        if (!changed)
        {
            return;
        }
        _ccsRegion = null;
        OnPropertyChanged(nameof(CookieCutterFocusRole));
        OnPropertyChanged(nameof(CookieCutterRegion));
        RefreshCookieCutterPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Maps a tab id to its default field group; "art" gives "stamp", "mold" gives "cutter", and
    /// any other tab gives "outline".
    /// </summary>
    private static string CookieCutterTabGroup(string tab) => tab switch
    {
        "art" => "stamp",
        "mold" => "cutter",
        _ => "outline"
    };

    /// <summary>
    /// Explicit ids are matched before prefixes, so "k.c" gives "fit" even though the "k." prefix
    /// would give "stamp"; "mv.zc" gives "material", and ids such as "preset" or unmatched ones
    /// keep the current group.
    /// </summary>
    private static string CookieCutterFieldGroup(string field, string current) => field switch
    {
        "o.L" or "o.W" or "o.H" or "o.rot" or "o.src" or "o.lib"
            or "o.lock" or "mt" => "outline",
        "k.c" or "mv.sx" or "mv.sy" or "mv.ex" or "mv.ey" => "fit",
        "out.cpose" or "out.spose" or "out.rot" => "output",
        "preset" or "import" or "library" or "content" or "correction"
            or "evidence" => current,
        _ when field.StartsWith("o.", StringComparison.Ordinal) => "outline",
        _ when field.StartsWith("c.", StringComparison.Ordinal) => "cutter",
        _ when field.StartsWith("k.", StringComparison.Ordinal)
            || field.StartsWith("i.", StringComparison.Ordinal)
            || field.StartsWith("t.", StringComparison.Ordinal) => "stamp",
        _ when field.StartsWith("m.", StringComparison.Ordinal)
            || field.StartsWith("sp.", StringComparison.Ordinal)
            || field == "mv.zc" || field == "mv.lift" => "material",
        _ => current
    };

    private void CookieCutterPanelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a SelectedTab change on the current panel counts; events from an old panel are
        // ignored.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || sender != _ccsPanel || _ccsPanel?.SelectedTab is not { } tab)
        {
            return;
        }
        _ccsLastFieldGroup = CookieCutterTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private TemplateParameterResolution CookieCutterResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Works on a copy, so filling missing sources never changes the caller's dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        CookieCutterTemplateDefinition.FillMissingSources(copy);
        var template = CookieCutterTemplateDefinition.Definition;
        // Every field starts inactive with the parameter's own minimum and maximum.
        var fields = template.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(template, copy).Issues;
        var references = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        // Missing parameters or structural issues stop resolution with every field inactive; a
        // non-finite value fails only when its key is not one of NumberKeys.
        if (template.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                || (i.Code == "finite" && !CookieCutterTemplateDefinition.NumberKeys.Contains(i.ParameterId))))
        {
            return new TemplateParameterResolution(copy, fields, issues.ToArray(), references);
        }
        // Keys that are not template parameters are skipped, so only real fields are activated.
        foreach (var key in CookieCutterVisibleKeys(copy))
        {
            if (fields.TryGetValue(key, out var field))
            {
                fields[key] = field with { IsActive = true };
            }
        }
        // With a current model, its validation replaces the validator issues; without one, the
        // result has no issues.
        var model = CookieCutterCurrentModel(copy);
        return model is null
            ? new TemplateParameterResolution(copy, fields, [], references)
            : new TemplateParameterResolution(
                copy, fields, [.. CookieCutterValidation(model)], references);
    }

    /// <summary>
    /// Yields lazily: the active keys, each followed by its set id when optional, then fixed keys,
    /// then keys that depend on the S02 and flag checks below.
    /// </summary>
    private static IEnumerable<string> CookieCutterVisibleKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        foreach (var key in CookieCutterParameterResolver.ActiveKeys(values))
        {
            yield return key;
            if (CookieCutterTemplateDefinition.IsOptional(key))
            {
                yield return CookieCutterTemplateDefinition.SetId(key);
            }
        }
        var s02 = CookieCutterParameterResolver.IsS02(values);
        yield return "mt";
        yield return "o.src";
        var shape = CookieCutterParameterResolver.ParamShapeOf(values);
        if (shape is { Rectangle: true, Square: false })
        {
            yield return "o.lock";
        }
        if (s02)
        {
            yield return "i.src";
            yield return "t.s";
            yield return "t.f";
        }
        // For "m", "sp" and "ob" the ".use" key is always visible, and ".src" only when that flag
        // is set; with m.use on, both "m.use" and "m.src" are yielded.
        foreach (var key in new[] { "m", "sp", "ob" })
        {
            yield return $"{key}.use";
            if (CookieCutterParameterResolver.Flag(values, $"{key}.use"))
            {
                yield return $"{key}.src";
            }
        }
        if (s02)
        {
            yield return "m.Bauto";
        }
        yield return "hd.use";
        yield return "tr.use";
        yield return "tr.keep";
        yield return "out.cpose";
        if (s02)
        {
            yield return "out.spose";
        }
        foreach (var kind in CookieCutterTemplateDefinition.EvidenceKinds)
        {
            // Only the "pr" kind adds the two extra keys, ahead of its record text keys.
            if (kind == "pr")
            {
                yield return "pr.who";
                yield return "pr.mat";
            }
            foreach (var key in CookieCutterTemplateDefinition.RecordTextKeys
                .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return key;
            }
        }
    }

    /// <summary>
    /// Always returns a model at once: a cache hit is returned with ModelPending false; otherwise
    /// the last model comes back with ModelPending true while a background evaluation is started or
    /// left running.
    /// </summary>
    private (
        CookieCutterEvaluation Model,
        bool ModelPending) CookieCutterResultFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = CookieCutterCurrentDevice();
        var inputs = CookieCutterInputsCached(values);
        if (inputs is not null)
        {
            var cached = CookieCutterEvaluator.TryCached(inputs, device);
            if (cached is not null)
            {
                _ccsLastModel = cached;
                return (cached, false);
            }
        }
        // Without inputs the key comes from the raw values with "|text"; the device key is always
        // appended, so the same values on another device get a different key.
        var key = (inputs is null
            ? CookieCutterParameterResolver.InputKey(values) + "|text"
            : CookieCutterEvaluator.CacheKey(inputs, device)) + "|" + device.Key;
        // A new key cancels the previous run, and the values are copied so later edits cannot
        // change what the background run evaluates.
        if (key != _ccsEvalKey && _ccsPanel is { } vm)
        {
            _ccsEvalCancel?.Cancel();
            var cts = _ccsEvalCancel = new CancellationTokenSource();
            _ccsEvalKey = key;
            var snapshot = values.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            _ccsEvaluation = EvaluateCookieCutterInBackgroundAsync(vm, snapshot, key, device, cts.Token);
        }
        return (_ccsLastModel, true);
    }

    private async Task EvaluateCookieCutterInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CookieCutterDevice device,
        CancellationToken token)
    {
        try
        {
            // The text is awaited first because the inputs need it; evaluation then runs on the
            // thread pool with the same token.
            var text = await CookieCutterTextAsync(values, token);
            var inputs = CookieCutterInputsFor(values, text);
            var model = await Task.Run(
                () => CookieCutterEvaluator.EvaluateCached(inputs, device, token),
                token);
            // A result that is cancelled, for an old panel, or for a superseded key is dropped.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _ccsPanel) || _ccsEvalKey != key)
            {
                return;
            }
            _ccsLastModel = model;
            // Clearing the key means a later request for the same values is not mistaken for a run
            // still in progress.
            _ccsEvalKey = null;
            vm.RefreshResolution();
            RefreshCookieCutterPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
        {
            if (!ReferenceEquals(vm, _ccsPanel) || _ccsEvalKey != key)
            {
                return;
            }
            _ccsEvalKey = null;
            vm.SetFailureStatus(ex, false);
        }
    }

    private (
        IReadOnlyList<CookieCutterFix> Fixes,
        bool FixPending) CookieCutterFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation model)
    {
        // A model with no errors needs no fixes and nothing is pending.
        if (!model.Errors.Any())
        {
            return ([], false);
        }
        var device = CookieCutterCurrentDevice();
        // Unlike the evaluation key, the fallback here has no "|text" suffix; the device key is
        // appended in both cases.
        var key = (CookieCutterInputsCached(values) is { } inputs
            ? CookieCutterEvaluator.CacheKey(inputs, device)
            : CookieCutterParameterResolver.InputKey(values)) + "|" + device.Key;
        if (_ccsFixes is { } cached && cached.Key == key)
        {
            return (cached.Fixes, false);
        }
        // A new search starts only when none has run yet or its key differs, so a search already
        // running for this key is not restarted.
        if (_ccsPanel is { } vm
            && (_ccsFixCancel is null || _ccsFixKey != key))
        {
            _ccsFixCancel?.Cancel();
            var cts = _ccsFixCancel = new CancellationTokenSource();
            _ccsFixKey = key;
            var snapshot = values.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            _ccsFixTask = FindCookieCutterFixesAsync(
                vm, snapshot, model, key, device, cts.Token);
        }
        // Until the search finishes, callers get no fixes and FixPending true.
        return ([], true);
    }
}
