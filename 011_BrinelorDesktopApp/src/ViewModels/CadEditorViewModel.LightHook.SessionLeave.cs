using System.ComponentModel;
using Avalonia.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The host-side LightHook surface: its edit session, settings panel,
/// corrections, background evaluation and output blocking.
/// </summary>
public sealed partial class CadEditorViewModel
{
    private (
        string? Field,
        Func<string> Message,
        IReadOnlyList<string> Reasons)? _lhkFailure;
    private CancellationTokenSource? _lhkEvalCancel;
    private string? _lhkEvalKey;
    private LightHookModel? _lhkLastModel;
    private (
        string Key,
        IReadOnlyList<LightHookFix> Fixes,
        IReadOnlyList<LightHookFix> Exceptional)? _lhkFixes;
    private CancellationTokenSource? _lhkFixCancel;

    /// <summary>
    /// Finishes LightHook's panel edit. When the current settings can build,
    /// the proposal is applied if it was not yet, the edit closes, and the
    /// body closes quietly. Otherwise the panel points at the problem and the
    /// body stays open so fields can be corrected.
    /// </summary>
    private async Task FinishLightHookAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _lhkEdit;
        if (edit is null) return;
        TemplateSettingsViewModel? vm = _lhkPanel;
        if (vm is null) return;

        // Evaluation steps already queued must settle first; each await may let the edit or panel
        // be replaced or closed, and then this finish belongs to a session that no longer exists.
        while (_lhkStepQueue is { IsCompleted: false } queued)
        {
            await queued;
            if (!ReferenceEquals(edit, _lhkEdit) ||
                !ReferenceEquals(vm, _lhkPanel)) return;
        }

        // A field still holding unparsed draft text blocks finishing; only the first such field is
        // revealed, and the body stays open.
        if (edit.DraftErrors.Count > 0)
        {
            LightHookLocate(edit.DraftErrors.Keys.First());
            return;
        }

        // Claim the freshest parameter state before awaiting, so expensive staged
        // assembly cannot be reentered or publish after the editor closes.
        long request = ++_lhkFinishRequest;
        long revision = edit.Revision;
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult) await RebuildLightHookAsync();
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        // Any later finish call, a close (which also bumps the request counter) or a parameter
        // change during the rebuild makes this result stale, so it is dropped without applying.
        if (request != _lhkFinishRequest ||
            !ReferenceEquals(edit, _lhkEdit) ||
            edit.Revision != revision) return;
        if (!edit.CanUseCurrentResult) return;
        if (!edit.IsApplied) ApplyLightHook();
        // The note is read before closing because CloseLightHook clears it; it is shown only after
        // the edit has gone.
        if (edit.CanOutput) { Func<string>? note = _lhkBodyNote; CloseLightHook(); if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note())); }
    }

    /// <summary>
    /// Reveals a field that needs attention in the settings panel.
    /// </summary>
    private void LightHookLocate(string field)
    {
        // Indexed or suffixed keys are mapped to their base field, since panel rows exist only for
        // base names.
        field = LightHookTemplateDefinition.BaseOf(field);
        TemplateSettingsViewModel? vm = _lhkPanel;
        if (vm is null || !vm.Fields.ContainsKey(field)) return; // computed context field: no panel row
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshLightHookPanel();
    }

    /// <summary>
    /// Applies a model-supplied correction. The actions come from this same
    /// model family's exceptional-condition table, so consulting the model
    /// is the intent; a correction that still fails the guard surfaces in
    /// the ordinary way afterwards.
    /// </summary>
    private void CorrectLightHook(string? action)
    {
        if (action is null ||
            _lhkPanel is not { } vm ||
            _lhkEdit is not { } edit) return;
        try
        {
            // The values at the moment of the click are kept so that the step can be reported
            // against them and so that only the keys the correction really changed count as reset.
            Dictionary<string, TemplateParameterValue> clickBefore =
                LightHookValues();
            Dictionary<string, TemplateParameterValue> corrected =
                LightHookCorrect(clickBefore, action);
            string[] resetKeys = corrected.Keys
                .Where(k => !Equals(
                    clickBefore.GetValueOrDefault(k), corrected[k]))
                .ToArray();
            // The flag marks these draft discards as host-driven, so the panel's change events do
            // not record them as separate user steps.
            _lhkUpdating = true;
            try
            {
                // Only groups that both changed and still hold a draft error are resolved;
                // otherwise stale draft text would override the corrected value.
                foreach (string group in resetKeys
                    .Select(LightHookTemplateDefinition.BaseOf)
                    .Distinct().Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(group);
                    vm.DiscardDraft(group);
                }
            }
            finally { _lhkUpdating = false; }
            // One combined edit.
            SetLightHookValues(corrected);
            LightHookStepChanged("correction", clickBefore);
        }
        catch (Exception exception) when (exception is
            NotSupportedException or FormatException or
            InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(exception);
        }
    }

    internal static Dictionary<string, TemplateParameterValue> LightHookCorrect(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string action)
    {
        // Only the "set:" form is understood, for example "set:a=1.5;b=true". Anything else is
        // refused here, and the caller shows it as a failure status.
        if (!action.StartsWith("set:", StringComparison.Ordinal))
            throw new NotSupportedException("未知的修正动作。");
        Dictionary<string, TemplateParameterValue> corrected =
            new(values, StringComparer.Ordinal);
        foreach (string assignment in
            action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split allows at most two parts, so a value may itself contain '='. An unknown
            // key is refused instead of being added.
            string[] parts = assignment.Split('=', 2);
            if (parts.Length != 2 ||
                !corrected.TryGetValue(parts[0], out TemplateParameterValue? previous))
                throw new FormatException("修正动作格式无效。");
            // The new value takes the type of the existing parameter. Numbers are parsed with
            // invariant culture, so "1.5" means the same in every locale. A boolean is true only
            // for the exact text "true".
            corrected[parts[0]] = previous switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(
                    parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(
                    parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(parts[1]),
                TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                _ => throw new FormatException("修正动作参数类型无效。"),
            };
            // Setting an optional parameter also switches on its companion flag; otherwise the
            // assigned value would have no effect.
            if (LightHookTemplateDefinition.OptionalKeys.Contains(parts[0]))
                corrected[LightHookTemplateDefinition.SetId(parts[0])] =
                    new TemplateBooleanValue(true);
        }
        return corrected;
    }

    private void CloseLightHook()
    {
        // The automatic name is dropped before the edit is disposed, while its instance id can
        // still be read.
        if (_lhkEdit is { } editToForget) _session.ForgetAutomaticTemplateName(editToForget.InstanceId);
        // Increasing the counter makes any finish that is still awaiting see a mismatch and return
        // without applying.
        _lhkFinishRequest++;
        _lhkFailure = null;
        _lhkQueuedSteps.Clear();
        _lhkStepQueue = null;
        _lhkDeferredDrafts.Clear();
        _lhkLastStepStructural = false;
        _lhkDelay?.Cancel();
        _lhkDelay?.Dispose();
        _lhkDelay = null;
        _lhkEvalCancel?.Cancel();
        _lhkEvalCancel = null;
        _lhkEvalKey = null;
        _lhkFixCancel?.Cancel();
        _lhkFixCancel = null;
        // Increasing the serial invalidates any confirmation that is in flight. An open dialog is
        // cancelled, so its answer cannot act on a closed edit.
        _lhkConfirmSerial++;
        _lhkConfirming = false;
        Task<string>? confirm = _lhkConfirmTask;
        if (confirm is not null && !confirm.IsCompleted) DeskPlateDialog.Cancel();
        _lhkConfirmTask = null;
        _lhkEdit?.Dispose();
        _lhkEdit = null;
        TemplateSettingsViewModel? priorPanel;
        priorPanel = _lhkPanel;
        if (priorPanel is not null)
        {
            // Handlers are detached before disposal, so a late event from the old panel cannot
            // reach the host.
            priorPanel.FieldChanged -= LightHookFieldChanged;
            priorPanel.DraftChanged -= LightHookDraftChanged;
            priorPanel.EditEnded -= LightHookEditEnded;
            priorPanel.PropertyChanged -= LightHookPanelPropertyChanged;
            priorPanel.Dispose();
        }
        // The shared settings slot is cleared only if it still shows this panel, so another
        // template's panel is left alone.
        if (ReferenceEquals(TemplateSettings, _lhkPanel))
            TemplateSettings = null;
        _lhkPanel = null;
        _lhkCandidate = null;
        _lhkTicket = null;
        _lhkResult = null;
        _lhkPriorInput = null;
        _lhkBodyNote = null;
        _lhkLastModel = null;
        _lhkFixes = null;
        _lhkDiagnostic = null;
        ResetLightHookView();
        // From here output eligibility no longer consults LightHook, and its
        // pending proposal is discarded.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsLightHookOpen));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// Re-evaluates whether LightHook's finished picture may be sent, and
    /// keeps the editor's completion control in step: with nothing applied
    /// it reads “应用并结束编辑”, because it is the only way out of the
    /// body. An uncompleted edit is also taken out of the CAD nameplate's
    /// output, and an open output preview whose scope no longer passes is
    /// marked stale.
    /// </summary>
    private void UpdateLightHookEligibility()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _lhkEdit;
        // An edit that cannot output invalidates the nameplate output epoch. Any output started
        // under the old selection is cancelled, and later work gets a fresh token.
        if (edit?.CanOutput == false)
        {
            // The selection that produced this nameplate no longer matches the
            // pending edit, even while the body panel and scene stay open.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
        }
        if (edit?.CanOutput == false && IsCadOutputPreviewOpen)
        {
            bool scopeStillMatches = _cadOutputItemIds.Length > 0;
            if (scopeStillMatches)
            {
                try
                {
                    // The preview stays valid only if its items still pass the draft guard; a
                    // refusal from the guard marks it stale. An empty scope counts as no longer
                    // matching.
                    EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                }
                catch (InvalidOperationException)
                {
                    scopeStillMatches = false;
                }
            }
            if (!scopeStillMatches)
            {
                MarkCadOutputStale();
                CanConfirmCadOutputPreview = false;
            }
        }
        if (_lhkPanel is { } vm && _lhkEdit is { } e)
        {
            vm.CanApply = e.CanUseCurrentResult;
            vm.CanDuplicate = e.CanOutput;
            bool buildOnly = vm.CanFinishAfterBuild(e);
            // Finishing is offered when the current result is usable, or when a rebuild is
            // expected to produce one.
            vm.CanFinish = vm.CanApply || buildOnly;
            vm.FinishLabel = CadTexts[vm.IsApplied
                ? "Template.Settings.CompleteEdit"
                : "Template.Settings.ApplyEnd"];
            vm.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsLightHookOpen));
    }

    private TemplateOutputBlock? LightHookOutputBlock(Guid itemId)
    {
        // Blocks appear only while an edit that cannot output is open, and only for items of the
        // stored instance or for the edited item itself.
        if (_lhkEdit is not { CanOutput: false } edit || _lhkPanel is null) return null;
        CadPartSetTemplateInstance? storedInstance =
            _session.PartSets.FirstOrDefault(candidate =>
                candidate.Instance.InstanceId == edit.InstanceId)?.Instance;
        if ((storedInstance is null ||
             !storedInstance.Outputs.Any(output => output.ItemId == itemId)) &&
            _lhkItemId != itemId) return null;
        string? label = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _lhkName;
        string causes;
        bool locatable = false;
        KeyValuePair<string, string>[] draftErrors = edit.DraftErrors.ToArray();
        // The order of causes is: nothing committed, then draft errors, then a recorded failure,
        // then building or not yet generated. Only draft and failure causes can point at a field.
        if (edit.Committed is null || storedInstance is null)
            causes = CadTexts["LightHook.Host.OutputNoSaved"];
        else if (draftErrors.Length > 0)
        {
            causes = TemplateDraftCauses(_lhkPanel, draftErrors);
            locatable = draftErrors[0].Key is not null;
        }
        else if (edit.State == TemplateEditState.Invalid && _lhkFailure is { } failure)
        {
            causes = CadTexts.Format(
                "Template.Host.OutputBlock.FailureFull",
                CadTexts.Format(
                    "Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_lhkPanel, failure.Field),
                    TemplateTrimSentence(failure.Message())));
            locatable = failure.Field is not null;
        }
        else
            causes = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        return TemplateOutputBlockFor(
            itemId, label, "LightHook", edit.Committed?.ResultVersion, causes, causes,
            locatable);
    }

    private bool LocateLightHookOutputProblem(Guid itemId)
    {
        if (_lhkEdit is not { } edit || _lhkPanel is null || itemId != _lhkItemId)
            return false;
        string? field = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _lhkFailure?.Field : null);
        if (field is not null) LightHookLocate(field);
        return true;
    }

    /// <summary>
    /// Keeps an open LightHook settings panel faithful to the project body.
    /// A move, a hide, a mount, creation or deletion of anything changes the
    /// build world in ways the activation guard cannot foresee, so the panel
    /// is refreshed rather than trusting its cached whole-document sample.
    /// When the body leaves the project, the edit is ended with that said
    /// plainly.
    /// </summary>
    private void SynchronizeLightHookSession()
    {
        // Changes made by this host's own commit are ignored, so committing cannot reload or close
        // its own edit.
        if (_lhkCommitting ||
            _lhkEdit is not { } edit ||
            _lhkPanel is null) return;
        CadDocument document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            // The body belongs to one project. A document of another
            // identity means the workspace was replaced wholesale, for
            // example by a new project.
            CloseLightHook();
            return;
        }
        // The same document instance means nothing has changed. Reference equality on the object,
        // procedural and item collections below means only non-structural state moved.
        if (ReferenceEquals(document, _lhkObservedDocument)) return;
        CadDocument? prior = _lhkObservedDocument;
        _lhkObservedDocument = document;
        if (prior is not null &&
            ReferenceEquals(prior.Objects, document.Objects) &&
            ReferenceEquals(prior.Procedural, document.Procedural) &&
            ReferenceEquals(prior.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }

        CadPartSetTemplateInstance? instance =
            _session.PartSets.FirstOrDefault(candidate =>
                candidate.Instance.InstanceId == edit.InstanceId)?.Instance;
        // While the edit is not applied, document changes are not reconciled. A vanished instance
        // only reanchors the preview, whose task is not awaited.
        if (!edit.IsApplied)
        {
            if (instance is null) ReanchorLightHookPreviewAsync(edit);
            return;
        }
        if (instance is null)
        {
            // This is read before closing, because CloseLightHook disposes the edit.
            bool removedDraft = !edit.CanOutput;
            CloseLightHook();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(removedDraft
                ? CadTexts["LightHook.Host.RemovedPending"]
                : CadTexts["LightHook.Host.Removed"])); return;
        }
        CadPartSetTemplateInstance? committed = edit.Committed;
        // An equal fingerprint and version mean the project copy still equals what this edit
        // committed, so the panel is kept.
        if (committed is not null &&
            instance.InputFingerprint == committed.InputFingerprint &&
            instance.ResultVersion == committed.ResultVersion)
        {
            // Only the whole-document evaluation sample has moved: the
            // inherited panel values, the proposal and the project copy are
            // all still exact, so the unchanged panel is refreshed rather
            // than closed and reloaded from it.
            UpdateLightHookEligibility();
            RefreshLightHookPanel();
            RefreshViewportDimensions(); return;
        }
        bool droppedDraft = !edit.CanOutput;
        DropLightHookPendingSteps();
        ReloadLightHookFrom(instance, droppedDraft
            ? "LightHook.Host.SyncedDraftDropped"
            : "Template.Host.Synced");
    }

    /// <summary>
    /// Keeps the editor usable while LightHook's settings body is open.
    /// Targets inside the edited part stay editable; an applied edit that
    /// can output is closed on the way out; one with a pending correction
    /// asks first.
    /// </summary>
    private bool TryLeaveLightHookForItems(IReadOnlyCollection<Guid> itemIds)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _lhkEdit;
        if (edit is null) return true;
        // The check requires a non-empty set; an empty selection means leaving, not staying.
        if (itemIds.Count > 0 && itemIds.All(id => id == _lhkItemId))
            return true; // another child of the edited part is editable as usual
        if (!edit.IsApplied)
        {
            // A preview still owns its body and viewport position, so
            // picking something else is refused.
            _lhkPanel!.SetStatusResource("LightHook.Host.PreviewSwitchBlocked"); return false;
        }
        if (edit.CanOutput)
        {
            CloseLightHook();
            return true;
        }
        // The dialog runs without being awaited, and false is returned at once; the switch happens
        // only if the user chooses discard.
        AskLeaveLightHookAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveLightHookAsync(Guid[] targetItems)
    {
        string? answer = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.LightHook"],
            CadTexts["LightHook.Host.SwitchBody"],
            "continue",
            CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        if (answer != "discard") return;
        CloseLightHook();
        // The chosen items may have been deleted while the dialog was open, so they are selected
        // only if all still exist.
        if (targetItems.Length > 0 && targetItems.All(id =>
                _session.Items.Any(item => item.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Asks whether an edit with an unsaved correction may leave, naming
    /// where the picture currently comes from. The caller proceeds only
    /// when this returns true.
    /// </summary>
    private async Task<bool> LeaveLightHookAsync(string target)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _lhkEdit;
        if (edit is not null && !edit.CanOutput && _lhkPanel is not null)
        {
            string body = CadTexts.Format(
                "Template.Host.LeaveBody",
                _lhkName,
                TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.LightHook", edit.Committed),
                target);
            string? answer = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.LightHook"],
                body, "continue",
                CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // If the edit changed during the dialog, leaving is allowed only when nothing is open
            // any more; the answer refers to an edit that no longer exists.
            if (!ReferenceEquals(edit, _lhkEdit)) return _lhkEdit is null;
            if (answer != "discard") return false;
            CloseLightHook();
            return true;
        }
        CloseLightHook();
        return true;
    }

    private static string LightHookTabGroup(string tab) => tab == "hook" ? "struct" : "item";

    private static string LightHookFieldGroup(string field, string current)
    {
        // Field keys map to panel groups by prefix. The explicit names are checked before the
        // broader "h." and "c." prefixes that would otherwise claim them. Unknown keys keep the
        // current group.
        if (field.StartsWith("it.", StringComparison.Ordinal) ||
            field is "e.it" or "h.o") return "item";
        if (field.StartsWith("h.", StringComparison.Ordinal) ||
            field is "c.w" or "c.tb" or "c.tf" or "c.ta" or "c.ra" or "c.ri" or "c.hz")
            return "struct";
        if (field.StartsWith("p.", StringComparison.Ordinal) || field == "style") return "overall";
        if (field.StartsWith("tp.", StringComparison.Ordinal) ||
            field.StartsWith("s.", StringComparison.Ordinal) ||
            field.StartsWith("c.", StringComparison.Ordinal) ||
            field.StartsWith("e.", StringComparison.Ordinal)) return "mount";
        return current;
    }

    private void LightHookPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) ||
            !ReferenceEquals(sender, _lhkPanel) ||
            _lhkPanel?.SelectedTab is not { } tab) return;
        _lhkLastFieldGroup = LightHookTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private (LightHookModel? Model, bool Evaluating) LightHookModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A cached model returns at once. Otherwise the last model is returned marked as
        // evaluating, and one background evaluation is started per distinct input key.
        LightHookModel? cached = LightHookParameterResolver.TryCached(values);
        if (cached is not null)
        {
            _lhkLastModel = cached;
            return (cached, false);
        }
        string key = LightHookParameterResolver.InputKey(values);
        if (key != _lhkEvalKey && _lhkPanel is { } vm)
        {
            _lhkEvalCancel?.Cancel();
            CancellationTokenSource cancellation = _lhkEvalCancel =
                new CancellationTokenSource();
            _lhkEvalKey = key;
            // The values are copied because the background thread must not see later edits of the
            // caller's dictionary.
            Dictionary<string, TemplateParameterValue> copy =
                values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _lhkEvaluation = EvaluateLightHookInBackgroundAsync(
                vm, copy, key, cancellation.Token);
        }
        return (_lhkLastModel, true);
    }

    private async Task EvaluateLightHookInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            LightHookModel? model = await Task.Run(
                () => LightHookParameterResolver.EvaluateCached(values, token), token);
            // The result is discarded if it was cancelled, if the panel was replaced or if a newer
            // key started; only the newest input may publish.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _lhkPanel) ||
                _lhkEvalKey != key) return;
            _lhkLastModel = model;
            // The key is cleared so that the same input asked for again goes through the resolver
            // cache, not through this pending marker.
            _lhkEvalKey = null;
            vm.RefreshResolution();
            RefreshLightHookPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
