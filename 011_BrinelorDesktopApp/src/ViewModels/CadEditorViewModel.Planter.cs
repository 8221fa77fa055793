using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

// Host wiring of the planter plate to the document session.
public sealed partial class CadEditorViewModel
{
    // Host synchronization must not interrupt a commit in progress.
    private bool _plnCommitting;
    private CadDocument? _plnObservedDocument;
    private CancellationTokenSource? _plnEvalCancel;
    private string? _plnEvalKey;
    private PlanterModel? _plnLastModel;
    private (string Key, IReadOnlyList<PlanterFix> Fixes)? _plnFixes;
    private string? _plnFixKey;
    private TemplateOutputBlock? PlanterOutputBlock(Guid itemId)
    {
        var edit = _plnEdit;
        // A block is shown only while a draft stands, that is while the plate cannot output.
        if (edit is null || edit.CanOutput || _plnPanel is null)
        {
            return null;
        }
        var location = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        if (location?.Instance is not { } instance
            || !(instance.Outputs.Any(o => o.ItemId == itemId)
                || _plnItemIds!.ContainsValue(itemId)))
        {
            return null;
        }
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _plnName!;
        string cause;
        var locatable = false;
        var checks = edit.DraftErrors.ToArray();
        // Causes are chosen in order: no saved step, then draft errors, then the recorded failure,
        // then the build state.
        if (edit.Committed is null || instance is null)
        {
            cause = CadTexts["Planter.Host.OutputNoSaved"];
        }
        else if (checks.Length > 0)
        {
            cause = TemplateDraftCauses(_plnPanel, checks);
            // The first draft error decides whether the problem can be located.
            locatable = checks[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _plnFailure is { } failure)
        {
            cause = CadTexts.Format(
                "Template.Host.OutputBlock.FailureFull",
                CadTexts.Format(
                    "Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_plnPanel, failure.Action),
                    TemplateTrimSentence(failure.Reason())));
            locatable = failure.Action is not null;
        }
        else
        {
            cause = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }
        return TemplateOutputBlockFor(
            itemId, name, "Planter", edit.Committed?.ResultVersion, cause, cause, locatable);
    }
    private bool LocatePlanterOutputProblem(Guid itemId)
    {
        var edit = _plnEdit;
        if (edit is null || _plnPanel is null || !_plnItemIds!.ContainsValue(itemId))
        {
            return false;
        }
        // Draft errors are located before a recorded failure, and the failure only while the state
        // is Failed.
        var field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _plnFailure?.Action : null);
        if (field is not null)
        {
            PlanterLocate(field);
        }
        // True whenever the item belongs to the plate, even when no field is found to locate.
        return true;
    }
    private void SynchronizePlanterSession()
    {
        if (_plnCommitting || _plnEdit is not { } edit || _plnPanel is null)
        {
            return;
        }
        var document = _session.Document;
        // A document from another project means the plate no longer belongs here, whatever its
        // draft state.
        if (document.ProjectId != edit.ProjectId)
        {
            ClosePlanter();
            return;
        }
        // The same document instance was already handled, so repeated notifications for it do
        // nothing.
        if (ReferenceEquals(document, _plnObservedDocument))
        {
            return;
        }
        var previous = _plnObservedDocument;
        _plnObservedDocument = document;
        // A transaction that leaves the three parts phases untouched
        // reached the host purely as viewport state (selection, hover,
        // arrange); the open plate stays untouched.
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A plate whose step has not landed yet waits for that commit;
        // a missing instance re-anchors its preview.
        if (!edit.IsApplied)
        {
            if (instance is null)
            {
                ReanchorPlanterPreviewAsync(edit);
            }
            return;
        }
        if (instance is null)
        {
            // Another same-project writer removed the worked-on item's
            // only template contract (for example delete). A draft leaves
            // no model to revert and declines keeping a stale run the engine
            // still holds.
            var hadDraft = !edit.CanOutput;
            ClosePlanter();
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(CadTexts[hadDraft
                    ? "Planter.Host.RemovedPending"
                    : "Planter.Host.Removed"]));
            return;
        }
        // An instance that still matches the committed step only refreshes
        // the panel; any other change reloads the plate from it.
        var committed = edit.Committed;
        // Both the input fingerprint and the result version must match; a new result for the same
        // inputs still counts as a foreign change and reloads.
        if (committed is not null
            && instance.InputFingerprint == committed.InputFingerprint
            && instance.ResultVersion == committed.ResultVersion)
        {
            // Foreign selection drops the focused role when the member
            // disappeared; the toolbar must follow or its arrows stay
            // enabled until the next plate action.
            UpdatePlanterEligibility();
            RefreshPlanterPanel();
            RefreshViewportDimensions();
            return;
        }
        // A working draft is part of editing, not a pending completion;
        // replacing it must not ask to keep or discard a run.
        var draftOnly = !edit.CanOutput;
        DropPlanterPendingSteps();
        ReloadPlanterFrom(instance, draftOnly
            ? "Planter.Host.SyncedDraftDropped"
            : "Template.Host.Synced");
    }
    // Tree and viewport selection follows the open plate: its members and
    // its steps may be selected without decision; leaving the plate for
    // anything else first asks keep or discard like the component modal.
    private bool TryLeavePlanterForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _plnEdit;
        if (edit is null)
        {
            return true;
        }
        // An empty selection never counts as staying inside the plate, so clearing the selection
        // goes through the leave checks.
        if (itemIds.Count > 0 && itemIds.All(_plnItemIds!.ContainsValue))
        {
            // Only a single selected member maps to one role to focus; several members keep the
            // current focus.
            if (itemIds.Count == 1
                && _plnItemIds!.FirstOrDefault(p => p.Value == itemIds.First()).Key is { } role)
            {
                FocusPlanterRole(role);
            }
            return true;
        }
        // While a step has not landed, no switch is allowed at all, not even one without a draft.
        if (!edit.IsApplied)
        {
            _plnPanel!.SetStatusResource("Planter.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            ClosePlanter();
            return true;
        }
        // The question runs asynchronously, so the selection change is refused now; the dialog
        // reselects the targets itself if discard is chosen.
        _ = AskLeavePlanterAsync(itemIds.ToArray());
        return false;
    }
    private async Task AskLeavePlanterAsync(Guid[] targetItems)
    {
        if (await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.Planter"],
            CadTexts["Planter.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            new[] { (Id: "discard", Label: CadTexts["Template.Host.DiscardSwitch"], Style: "danger") }) != "discard")
        {
            return;
        }
        ClosePlanter();
        // Targets deleted while the dialog was open are not reselected; the selection is cleared
        // instead.
        if (targetItems.Length > 0 && targetItems.All(
            id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }
        else
        {
            ClearDesignItemSelection();
        }
        RefreshObjectTree();
        SchedulePreviewRefresh();
    }
    private async Task<bool> LeavePlanterAsync(string target)
    {
        // With no draft there is nothing to lose, so leaving closes without asking.
        if (_plnEdit is not { } edit || edit.CanOutput || _plnPanel is null)
        {
            ClosePlanter();
            return true;
        }
        var body = CadTexts.Format(
            "Template.Host.LeaveBody",
            _plnName!,
            TemplatePendingText(edit),
            TemplateKeptText("Template.Host.Kept.Planter", edit.Committed),
            target);
        var answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.Planter"],
            body,
            "continue",
            CadTexts["Template.Host.ContinueFix"],
            new[] { (Id: "discard", Label: CadTexts.Format("Template.Host.DiscardAnd", target), Style: "danger") });
        // The dialog awaits the user; if the plate was closed or replaced meanwhile, leaving has
        // already happened exactly when no plate remains open.
        if (!ReferenceEquals(edit, _plnEdit))
        {
            return _plnEdit is null;
        }
        if (answer != "discard")
        {
            return false;
        }
        ClosePlanter();
        return true;
    }
    // Labeled U/V arrows: a role focus only, no document write.
    public void FocusPlanterRole(string role)
    {
        if (_plnPanel is null
            || !PlanterTemplateDefinition.Members(
                PlanterParameterResolver.E(PlanterValues(), "style")).Contains(role)
            || _plnFocusRole == role)
        {
            return;
        }
        _plnFocusRole = role;
        OnPropertyChanged(nameof(PlanterFocusRole));
        RefreshPlanterPanel();
        RefreshViewportDimensions();
    }
    // The dimension group that belongs to the selected tab.
    private static string? PlanterTabGroup(string tab) => tab == "drain"
        ? "fit"
        : "overall";
    /// <summary>
    /// Prefixes map fields to dimension groups; an unknown field keeps the current group.
    /// </summary>
    private static string? PlanterFieldGroup(string field, string current) => field switch
    {
        "style" => "overall",
        _ when field.StartsWith("p.", StringComparison.Ordinal) => "cavity",
        _ when field.StartsWith("f.", StringComparison.Ordinal)
            || field.StartsWith("d.", StringComparison.Ordinal) => "holes",
        _ when field.StartsWith("t.", StringComparison.Ordinal)
            || field.StartsWith("w.", StringComparison.Ordinal)
            || field.StartsWith("r.", StringComparison.Ordinal) => "fit",
        _ => current
    };
    private void PlanterPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || !ReferenceEquals(sender, _plnPanel)
            || _plnPanel?.SelectedTab is not { } tab)
        {
            return;
        }
        _plnLastFieldGroup = PlanterTabGroup(tab.Id);
        RefreshViewportDimensions();
    }
    // The quick resolution: the core validation guards the structure of the
    // values; only a well-formed set gets the model's issues layered over
    // the visible fields.
    private TemplateParameterResolution PlanterResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A private ordinal copy is filled and validated, so the caller's values are never
        // modified.
        var copy = values.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal);
        PlanterTemplateDefinition.FillMissingSources(copy);
        var resolution = TemplateParameterValidator.Validate(
            PlanterTemplateDefinition.Definition,
            copy);
        var fields = PlanterTemplateDefinition.Definition.Parameters.ToDictionary(
            p => p.Id,
            p => new TemplateResolvedField(false, p.Minimum, p.Maximum),
            StringComparer.Ordinal);
        var notes = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
        // A missing key or a malformed value leaves nothing to evaluate.
        if (PlanterTemplateDefinition.Definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || resolution.Issues.Any(i => i.Code is "allowlist" or "unknown"
                || i.Code == "type"
                    && !(PlanterTemplateDefinition.IsInteger(i.ParameterId)
                        && copy[i.ParameterId] is TemplateNumberValue)
                || i.Code == "finite"
                    && !PlanterTemplateDefinition.NumberKeys.Contains(i.ParameterId)))
        {
            return new TemplateParameterResolution(copy, fields, resolution.Issues.ToArray(), notes);
        }
        // Only the keys visible for the current recipe are active.
        foreach (var key in PlanterParameterResolver.VisibleKeys(copy))
        {
            if (fields.TryGetValue(key, out var visible))
            {
                fields[key] = visible with { IsActive = true };
            }
        }
        var model = PlanterCurrentModel(copy);
        // No model yet means evaluation is pending; no issues are reported rather than stale ones.
        if (model is null)
        {
            return new TemplateParameterResolution(copy, fields, Array.Empty<TemplateValidationIssue>(), notes);
        }
        var issues = new List<TemplateValidationIssue>(model.Issues);
        // Each issue is re-exposed on the fields its context also names,
        // once per field and code.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
        {
            foreach (var also in model.Contexts[index].Also ?? [])
            {
                if (fields.ContainsKey(also)
                    && !issues.Any(i => i.ParameterId == also
                        && i.Code == model.Issues[index].Code))
                {
                    issues.Add(model.Issues[index] with { ParameterId = also });
                }
            }
        }
        return new TemplateParameterResolution(copy, fields, issues, notes);
    }
    // The single-flight expensive step: a cached model returns at once;
    // otherwise the last model returns as pending while a background
    // evaluation runs for the current inputs and device.
    private (PlanterModel? Model, bool Pending) PlanterModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = PlanterCurrentDevice();
        var model = PlanterEvaluator.TryCached(values, device);
        if (model is not null)
        {
            _plnLastModel = model;
            return (model, false);
        }
        // The key combines inputs and device, e.g. the same values on another device start a new
        // evaluation.
        var key = PlanterParameterResolver.InputKey(values) + "|" + device.Key;
        // A request for the key already running starts nothing, so repeated resolutions while
        // evaluating share one background run.
        if (key != _plnEvalKey && _plnPanel is { } vm)
        {
            // Cancel the superseded evaluation so an expensive spec does not
            // keep its background thread now that nothing can reuse it.
            _plnEvalCancel?.Cancel();
            var cancel = _plnEvalCancel = new CancellationTokenSource();
            _plnEvalKey = key;
            // The snapshot isolates the background thread from later edits to the caller's
            // dictionary.
            var snapshot = values.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal);
            _plnEvaluation = EvaluatePlanterInBackgroundAsync(
                vm, snapshot, key, device, cancel.Token);
        }
        // Until the new model arrives, the previous one (possibly null) stands in, flagged as
        // pending.
        return (_plnLastModel, true);
    }
    private async Task EvaluatePlanterInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        PlanterDevice device,
        CancellationToken token)
    {
        try
        {
            var model = await Task.Run(
                () => PlanterEvaluator.EvaluateCached(values, device, token),
                token);
            // The panel may have been replaced or a newer input key started while this ran; only
            // the evaluation that still owns the panel and key may publish its model.
            if (token.IsCancellationRequested
                || !ReferenceEquals(vm, _plnPanel)
                || _plnEvalKey != key)
            {
                return;
            }
            _plnLastModel = model;
            // Clearing the key lets the next request for these same inputs hit the cache instead
            // of starting another evaluation.
            _plnEvalKey = null;
            vm.RefreshResolution();
            RefreshPlanterPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // A failure from a superseded run is dropped so it cannot overwrite the status of the
            // current inputs.
            if (!ReferenceEquals(vm, _plnPanel) || _plnEvalKey != key)
            {
                return;
            }
            _plnEvalKey = null;
            vm.SetFailureStatus(exception, false);
        }
    }
    private (IReadOnlyList<PlanterFix> Fixes, bool Pending) PlanterFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterModel model)
    {
        // A model without issues needs no search and returns an empty, settled list.
        if (model.Issues.Count == 0)
        {
            return (Array.Empty<PlanterFix>(), false);
        }
        // The fixes depend on the device too, so a device switch must not
        // keep the other device's fixes.
        var device = PlanterCurrentDevice();
        var key = PlanterParameterResolver.InputKey(values) + "|" + device.Key;
        if (_plnFixes is { } cached && cached.Key == key)
        {
            return (cached.Fixes, false);
        }
        // A search is started only when none exists yet or the key differs, so the same key never
        // searches twice at once.
        if (_plnPanel is { } vm && (_plnFixCancel is null || _plnFixKey != key))
        {
            // As with evaluation: cancel the superseded fix search.
            _plnFixCancel?.Cancel();
            var cancel = _plnFixCancel = new CancellationTokenSource();
            _plnFixKey = key;
            var snapshot = values.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal);
            _plnFixTask = FindPlanterFixesAsync(
                vm, snapshot, model, key, device, cancel.Token);
        }
        // Fixes for a new key are reported empty and pending until the search stores them.
        return (Array.Empty<PlanterFix>(), true);
    }
}
