/*
 * Hosts the napkin ring template dialog inside the CAD editor. It decides how leaving the dialog
 * works, asking before pending work is thrown away, and maps tabs and fields to toolbox groups. It
 * also resolves parameters quickly for the settings panel, and runs the model evaluation and the
 * fix search in the background. Each background job is tracked by a string key built from the
 * inputs and the device, plus a cancellation source. A job publishes its result only if its key is
 * still the latest, the panel is unchanged and the project owner's project and generation match
 * the ones captured at its start.
 */
using System;
using System.Linq;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Clipper2Lib;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancellation source of the evaluation in flight; it is cancelled and replaced whenever a
    /// query with a new key starts one.
    /// </summary>
    private System.Threading.CancellationTokenSource _nkrEvalCancel;
    /// <summary>
    /// Key of the evaluation in flight, or null when none is pending; a finishing task compares it
    /// with its own key and drops its result on a mismatch.
    /// </summary>
    private string _nkrEvalKey;
    /// <summary>
    /// Last completed fix search paired with the key it was computed for; it is reused only when
    /// the current inputs produce the same key.
    /// </summary>
    private (string Key, System.Collections.Generic.IReadOnlyList<TorviNia.Geometry.Templates.NapkinRing.NapkinRingFix> Fixes)? _nkrFixes;
    /// <summary>
    /// Cancellation source of the fix search; it is set back to null once a search publishes or is
    /// discarded for an owner change.
    /// </summary>
    private System.Threading.CancellationTokenSource _nkrFixCancel;
    /// <summary>
    /// Key of the most recently started fix search, checked by the task before it publishes.
    /// </summary>
    private string _nkrFixKey;

    /// <summary>
    /// Finishing before leaving requires all of these together: an applied edit, a valid panel
    /// resolution, no draft errors, no deferred drafts, a state other than Stale and no pending
    /// output; if any one fails, only discard and continue are offered.
    /// </summary>
    private bool NapkinRingCanFinishThenLeave(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.IsApplied && _nkrPanel?.Resolution?.IsValid == true &&
        edit.DraftErrors.Count == 0 && _nkrDeferredDrafts.Count == 0 && edit.State != TemplateEditState.Stale && !NapkinRingOutputPending;

    /// <summary>
    /// Does nothing unless a build is running.
    /// </summary>
    private void StopNapkinRingBuildForAsk(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (edit.State != TemplateEditState.Building) return;
        // A queued-but-unstarted build must not mutate after the modal dialog appears.
        // Any started async commit reads this invalidation before it overwrites the
        // host, so Continue cannot return into a panel already holding build results.
        edit.Invalidate();
        // Keeps the panel's building flag in line with the build that was just invalidated.
        if (_nkrPanel is not null) _nkrPanel.IsBuilding = false;
    }

    private void SelectAfterNapkinRingLeave(Guid[] targetItems)
    {
        // Selects the targets only if the list is non-empty and every id still exists in the
        // session; if one of two ids was deleted, for example, the whole selection is cleared
        // instead.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }
        // The tree and the preview are refreshed on both branches, and the preview refresh is
        // forced to run immediately.
        RefreshObjectTree();
        SchedulePreviewRefresh(forceImmediate: true);
    }

    /// Leaves the dialog. Lifecycle gates run first; incomplete work asks before
    /// it is discarded, otherwise the current show state is persisted.
    private async System.Threading.Tasks.Task<bool> LeaveNapkinRingAsync(string target)
    {
        // A refused lifecycle gate stops the leave before any prompt is shown.
        if (!await PassNapkinRingLifecycleGateAsync(target)) return false;
        // The prompt path runs only when an edit exists that cannot output yet and the panel is
        // open; otherwise the show state is saved directly.
        if (_nkrEdit is TemplateEditSession<CadPartSetTemplateInstance> edit &&
            !edit.CanOutput && _nkrPanel is not null)
        {
            string body = CadTexts.Format(
                "Template.Host.LeaveBody", _nkrName, TemplatePendingText(edit),
                NapkinRingKeptText(edit.Committed), target);
            List<(string, string, string)> actions =
            [
                ("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")
            ];
            // The finish action is added only when finishing can succeed, so the dialog never
            // offers an action that would fail.
            if (NapkinRingCanFinishThenLeave(edit))
            {
                actions.Add(("finish",
                    NkrF("Design.NapkinRing.Host.FinishAnd", target), "soft"));
            }
            // The build must be stopped before the modal awaits, or it could commit results while
            // the user is still deciding.
            StopNapkinRingBuildForAsk(edit);
            string answer = await AskNapkinRingAsync(
                NkrT("Design.NapkinRing.PendingTitle"), body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                actions);
            // The edit may have been replaced or closed while the dialog was open; the leave then
            // counts as done only if no edit remains.
            if (edit != _nkrEdit)
            {
                return _nkrEdit is null;
            }
            if (answer == "finish")
            {
                // Finishing may fail or leave the edit open, so success is judged by whether the
                // edit was closed.
                await FinishNapkinRingAsync();
                return _nkrEdit is null;
            }
            // Any answer other than discard, including continue, keeps the dialog open.
            if (answer != "discard") return false;
            CloseNapkinRing();
            return true;
        }
        // A failed persist keeps the dialog open, so nothing is closed while saving fails.
        if (_nkrEdit is { } savedEdit && !await PersistNapkinRingShowAsync(savedEdit))
        {
            return false;
        }
        CloseNapkinRing();
        return true;
    }

    /// <summary>
    /// A null committed instance means nothing has been kept yet, so the first-preview text is used
    /// instead of a result version.
    /// </summary>
    private string NapkinRingKeptText(CadPartSetTemplateInstance committed) =>
        committed is null
            ? CadTexts["Template.Host.Kept.FirstPreview"]
            : NkrF("Design.NapkinRing.Kept", committed.ResultVersion);

    // Keeps the last visible toolbox stable across tab focus and never moves
    // Output to a tab the user merely opened.
    private static string NapkinRingTabGroup(string tab) => tab switch
    {
        "art" => "tex",
        "mold" => "root",
        _ => "tool"
    };

    /// <summary>
    /// Rules are checked in order: "out.pose" maps to "out", "nk.sh" to "ref", "t1.s" to "tex",
    /// "q.x" to "root", "r.fo" to "net" and "r.L" to "tool"; the evidence, graphic and similar
    /// fields, and any unmatched id, keep the current group.
    /// </summary>
    private static string NapkinRingFieldGroup(string field, string current) => field switch
    {
        "out.pose" or "out.rot" => "out",
        "evidence" or "graphic" or "content" or "preset" or "import" or "correction" => current,
        _ when field.StartsWith("nk.", System.StringComparison.Ordinal) ||
               field.StartsWith("mv.", System.StringComparison.Ordinal) => "ref",
        _ when field.StartsWith("t1.", System.StringComparison.Ordinal) ||
               field.StartsWith("i.", System.StringComparison.Ordinal) ||
               field is "lay" or "k.w" or "k.h" or "k.d" or "k.pol" or "bd.on" or "bd.w" or "bd.i" => "tex",
        _ when field.StartsWith("q.", System.StringComparison.Ordinal) => "root",
        _ when field is "r.fo" or "r.rf" => "net",
        _ when field.StartsWith("h.", System.StringComparison.Ordinal) ||
               field is "style" or "r.L" or "r.t" => "tool",
        _ => current
    };

    /// <summary>
    /// Reacts only to SelectedTab changes that come from the current panel while a tab is selected;
    /// opening the "mold" tab, for example, sets the last group to "root".
    /// </summary>
    private void NapkinRingPanelPropertyChanged(
        object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) ||
            sender != _nkrPanel || _nkrPanel?.SelectedTab is not { } tab) return;
        _nkrLastFieldGroup = NapkinRingTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Exposes the group last chosen from a tab change.
    /// </summary>
    internal string NapkinRingAutoGroup => _nkrLastFieldGroup;

    // Resolves field state and validation for the settings panel; model issues
    // are added only when a current model is available.
    private TorviNia.Core.Templates.TemplateParameterResolution NapkinRingResolveQuick(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // Works on an ordinal copy, so filling missing sources never changes the caller's
        // dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        NapkinRingTemplateDefinition.FillMissingSources(copy);
        var definition = NapkinRingTemplateDefinition.Definition;
        // Every field starts inactive with its definition bounds; visible keys are switched on
        // further down.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        // On a structural validation failure no field is active.
        var issues = TorviNia.Core.Templates.TemplateParameterValidator
            .Validate(definition, copy).Issues;
        var no = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // A parameter still missing after the fill, an allowlist, unknown or type issue, or a
        // finite issue on a key outside NumberKeys counts as structural; the result then carries
        // the validator issues with no field active.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            issues.Any(i => i.Code is "allowlist" or "unknown" or "type" ||
                (i.Code == "finite" && !NapkinRingTemplateDefinition.NumberKeys.Contains(
                    i.ParameterId))))
        {
            return new TorviNia.Core.Templates.TemplateParameterResolution(copy, fields,
                issues.ToArray(), no);
        }
        // Only visible keys that exist in the definition are activated; other keys are skipped.
        foreach (string key in NapkinRingVisibleKeys(copy))
        {
            if (fields.TryGetValue(key, out TemplateResolvedField field))
            {
                fields[key] = field with { IsActive = true };
            }
        }
        NapkinRingEvaluation model = NapkinRingCurrentModel(copy);
        // Without a current model the resolution carries no issues at all, not even the
        // validator's non-structural ones.
        if (model is null)
        {
            return new TorviNia.Core.Templates.TemplateParameterResolution(copy, fields,
                Array.Empty<TemplateValidationIssue>(), no);
        }
        // With a model, its validation issues replace those of the parameter validator.
        return new TorviNia.Core.Templates.TemplateParameterResolution(copy, fields,
            [.. NapkinRingValidation(model)], no);
    }

    /// <summary>
    /// Yields the visible keys in order: the resolver's active keys, then fixed keys, then keys
    /// that depend on other values.
    /// </summary>
    private static IEnumerable<string> NapkinRingVisibleKeys(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        foreach (string key in NapkinRingParameterResolver.ActiveKeys(values)) yield return key;
        yield return "style";
        yield return "h.sh";
        yield return "r.fo";
        // The plain style hides the decoration, layer, name and image keys; the name details
        // additionally need the name to be enabled.
        if (!NapkinRingParameterResolver.IsPlain(values))
        {
            yield return "k.pol";
            yield return "bd.on";
            yield return "lay";
            yield return "t1.on";
            if (NapkinRingParameterResolver.NameEnabled(values))
            {
                yield return "t1.s";
                yield return "t1.f";
                yield return "t1.am";
            }
            yield return "i.on";
            // The image source shows only when "i.on" is set; a missing flag counts as false.
            if (NapkinRingParameterResolver.Flag(values, "i.on", false)) yield return "i.src";
        }
        yield return "nk.use";
        // Reference detail keys are nested: shape, coverage and "kn" appear only when the
        // reference is on and its source is known.
        if (NapkinRingParameterResolver.RefOn(values, "nk"))
        {
            yield return "nk.show";
            yield return "nk.src";
            if (NapkinRingParameterResolver.SourceKnown(NapkinRingParameterResolver.Source(values, "nk")))
            {
                yield return "nk.sh";
                yield return "nk.cov";
                yield return "nk.kn";
            }
        }
        yield return "mv.zm";
        yield return "tr.use";
        // The keep option appears only when the resolver finds a trace.
        if (NapkinRingParameterResolver.Trace(values) is not null) yield return "tr.keep";
        yield return "out.pose";
        // For each evidence kind, the record text keys with the prefix kind + "." are yielded; the
        // "pr" kind also gets "pr.mat" first.
        foreach (string kind in NapkinRingTemplateDefinition.EvidenceKinds)
        {
            if (kind == "pr") yield return "pr.mat";
            foreach (string key in NapkinRingTemplateDefinition.RecordTextKeys.Where(
                k => k.StartsWith(kind + ".", System.StringComparison.Ordinal)))
            {
                yield return key;
            }
        }
    }

    // Non-forcing query: a cached model returns synchronously; a miss starts one
    // background evaluation per key and returns the last evaluation as pending.
    private (TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation Evaluation,
             bool Pending) NapkinRingResultFor(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        NapkinRingDevice device = NapkinRingCurrentDevice();
        NapkinRingInputs immediate = NapkinRingInputsCached(values);
        // A cache hit refreshes the last evaluation and is reported as not pending.
        if (immediate is not null)
        {
            NapkinRingEvaluation cached = NapkinRingEvaluator.TryCached(immediate, device);
            if (cached is not null)
            {
                _nkrLastEvaluation = cached;
                return (cached, false);
            }
        }
        // When inputs are not available from the cache, the key is built from the parameter input
        // key, a "|text|" marker and the device key instead of the evaluator cache key.
        string key = immediate is null
            ? NapkinRingParameterResolver.InputKey(values) + "|text|" + device.Key
            : NapkinRingEvaluator.CacheKey(immediate, device);
        // Repeated queries with the key already in flight do not restart the work, and nothing
        // starts while no panel is open.
        if (key != _nkrEvalKey)
        {
            var vm = _nkrPanel;
            if (vm is not null)
            {
                _nkrEvalCancel?.Cancel();
                var cancel = _nkrEvalCancel = new System.Threading.CancellationTokenSource();
                _nkrEvalKey = key;
                // The task gets its own copy, so later changes to the caller's values cannot reach
                // it mid-run.
                Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> copy = values.ToDictionary(
                    p => p.Key, p => p.Value, StringComparer.Ordinal);
                _nkrEvaluation = EvaluateNapkinRingInBackgroundAsync(
                    vm, copy, key, device, cancel.Token);
            }
        }
        // Returns the previous evaluation, which is null before any has completed, flagged as
        // pending.
        return (_nkrLastEvaluation, true);
    }

    private async System.Threading.Tasks.Task EvaluateNapkinRingInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        string key, NapkinRingDevice device, System.Threading.CancellationToken token)
    {
        // The owner is captured before any await so it can be compared once evaluation is done.
        var owner = CadProjectOwner;
        try
        {
            NapkinRingTextBundle text = await NapkinRingTextAsync(values, token);
            NapkinRingEvaluation model =
                await NapkinRingEvaluator.EvaluateAsync(
                    NapkinRingInputsFor(values, text), device, token);
            // A cancelled task, a replaced panel or a newer key means this result is stale and is
            // dropped without touching state.
            if (token.IsCancellationRequested || vm != _nkrPanel || _nkrEvalKey != key)
            {
                return;
            }
            // The owner is re-read after evaluation: the document may have changed meanwhile.
            var current = CadProjectOwner;
            // After an owner change the result is discarded and the key cleared, so the next query
            // starts a fresh evaluation.
            if (owner.Project != current.Project || owner.Generation != current.Generation)
            {
                _nkrEvalKey = null;
                RefreshNapkinRingPanel();
                return;
            }
            // Publishing order: store the model, clear the in-flight key, then refresh the
            // resolution, the panel and the viewport so they read the new model.
            _nkrLastEvaluation = model;
            _nkrEvalKey = null;
            vm.RefreshResolution();
            RefreshNapkinRingPanel();
            RefreshViewportDimensions();
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is System.InvalidOperationException or
            System.IO.InvalidDataException or System.ArgumentException)
        {
            // A rejected intermediate keeps the last evaluation and only sets a failure status.
            if (vm != _nkrPanel || _nkrEvalKey != key) return;
            // Clearing the key lets a later query with the same values try again.
            _nkrEvalKey = null;
            vm.SetFailureStatus(exception, false);
        }
    }

    private (IReadOnlyList<NapkinRingFix> Fixes, bool Pending) NapkinRingFixesFor(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        NapkinRingEvaluation model)
    {
        // A model with no errors or warnings needs no fixes, and the result is final rather than
        // pending.
        if (!model.Errors.Any() && !model.Warnings.Any())
        {
            return (Array.Empty<NapkinRingFix>(), false);
        }
        NapkinRingDevice device = NapkinRingCurrentDevice();
        NapkinRingInputs inputs = NapkinRingInputsCached(values);
        // The fallback key here omits the "|text|" marker that the evaluation key uses.
        string key = inputs is null
            ? NapkinRingParameterResolver.InputKey(values) + "|" + device.Key
            : NapkinRingEvaluator.CacheKey(inputs, device);
        if (_nkrFixes is { } result && result.Key == key)
        {
            return (result.Fixes, false);
        }
        // A search starts only with a panel open, and only when none is running or the running one
        // is for another key.
        if (_nkrPanel is { } vm && (_nkrFixCancel is null || _nkrFixKey != key))
        {
            _nkrFixCancel?.Cancel();
            var cancel = _nkrFixCancel = new System.Threading.CancellationTokenSource();
            _nkrFixKey = key;
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> copy = values.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            _nkrFixTask = FindNapkinRingFixesAsync(vm, copy, model, key, device, cancel.Token);
        }
        // Until a search publishes, callers get an empty list flagged pending.
        return (Array.Empty<NapkinRingFix>(), true);
    }

    private async System.Threading.Tasks.Task FindNapkinRingFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        NapkinRingEvaluation model, string key,
        NapkinRingDevice device, System.Threading.CancellationToken token)
    {
        var owner = CadProjectOwner;
        try
        {
            NapkinRingTextBundle text = await NapkinRingTextAsync(values, token);
            NapkinRingInputs inputs = NapkinRingInputsFor(values, text);
            // The search runs on the thread pool with the token, so the UI thread is not blocked.
            IReadOnlyList<NapkinRingFix> fixes = await System.Threading.Tasks.Task.Run<IReadOnlyList<NapkinRingFix>>(() =>
            {
                var found = new List<NapkinRingFix>();
                foreach (NapkinRingIssue issue in model.Errors.Concat(model.Warnings))
                {
                    // The cap is checked only between issues, so one issue can push the list past
                    // four; duplicates by action are skipped. If two issues each yield three
                    // distinct fixes, six are found and Take(4) keeps the first four in order.
                    if (found.Count >= 4) break;
                    foreach (NapkinRingFix candidate in NapkinRingFixes.For(
                        inputs, issue, device, token))
                    {
                        if (!found.Any(x => NapkinRingFixAction(x)
                                == NapkinRingFixAction(candidate)))
                        {
                            found.Add(candidate);
                        }
                    }
                }
                IReadOnlyList<NapkinRingFix> selected = [.. found.Take(4)];
                return selected;
            }, token);
            // Same stale-result rule as the evaluation: cancellation, a replaced panel or a newer
            // key drops the result.
            if (token.IsCancellationRequested || vm != _nkrPanel || _nkrFixKey != key)
            {
                return;
            }
            var current = CadProjectOwner;
            if (owner.Project != current.Project || owner.Generation != current.Generation)
            {
                _nkrFixCancel = null;
                _nkrFixKey = null;
                RefreshNapkinRingPanel();
                return;
            }
            // The stored key lets later queries with identical inputs return these fixes at once.
            _nkrFixes = (key, fixes);
            _nkrFixCancel = null;
            RefreshNapkinRingPanel();
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Uses the host-specific message when its key resolves to non-empty text; otherwise it falls
    /// back to the generic invalid-state detail.
    /// </summary>
    private static string NapkinRingFailureKey =>
        TemplateUiText.Resolve("Design.NapkinRing.Host.MeshFailed", "") is { Length: > 0 }
            ? "Design.NapkinRing.Host.MeshFailed"
            : "Error.Detail.InvalidState";

    private void NkrStatus(TemplateSettingsViewModel vm, string key, params object[] arguments)
    {
        // The arguments are copied because the lambda runs lazily and may run again when text is
        // re-localized.
        var frozen = arguments.ToArray();
        // Keys with the "Design.NapkinRing." prefix are formatted by NkrF; all other keys go
        // through CadTexts.
        vm.SetLocalizedStatus(() => key.StartsWith("Design.NapkinRing.", System.StringComparison.Ordinal)
            ? NkrF(key, frozen)
            : CadTexts.Format(key, frozen));
    }

    /// <summary>
    /// Gives -1 when no edit is open, so it never matches a real revision.
    /// </summary>
    internal long NapkinRingEditRevision => _nkrEdit?.Revision ?? -1L;
}
