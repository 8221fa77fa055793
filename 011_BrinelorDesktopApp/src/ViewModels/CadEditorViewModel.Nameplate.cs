/*
 * Drives the nameplate template editor inside the CAD editor. Panel field, draft, font and border
 * events write values back into the settings panel under a guard flag, then restart a 400 ms
 * debounce that rebuilds the nameplate. Apply commits the built candidate into the session
 * document and selects its design item. Finish and close check draft errors, pattern drafts and a
 * captured save intent across every await before committing or closing. The edit session, the
 * settings panel and the fields below are shared by all of these handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private DesktopTemplateFontFace? _nameplateFace;
    private TemplateVectorRegion? _nameplatePattern;
    private CadDocument? _nameplateCandidate;
    private TemplateBuildTicket? _nameplateTicket;
    private System.Threading.CancellationTokenSource? _nameplateDelay;
    /// <summary>
    /// True only while SetNameplateValues writes into the panel, so the field, draft and font
    /// handlers ignore the change events that those writes raise.
    /// </summary>
    private bool _nameplateUpdating;
    private bool _nameplateCommitting;
    /// <summary>
    /// Incremented by each FinishNameplateAsync call; after its rebuild, a finish whose number is
    /// no longer the latest gives up.
    /// </summary>
    private long _nameplateFinishRequest;
    /// <summary>
    /// Set to the session document after every commit attempt, including one that throws.
    /// </summary>
    private CadDocument? _nameplateObservedDocument;
    /// <summary>
    /// True only while ApplyNameplate selects the item it just committed.
    /// </summary>
    private bool _nameplateSelectingOwnItem;

    public bool IsTemplateSettingsOpen => TemplateSettings is not null;
    /// <summary>
    /// True when the active template edit cannot output, or still holds an unsaved pattern draft,
    /// or a photo plaque step is running, or any other open template edit has output pending.
    /// </summary>
    public bool HasPendingTemplateChanges => ActiveTemplateEdit is { CanOutput: false } || ActiveTemplateEdit is not null && HasPendingPatternDraft || IsPhotoPlaqueImporting || IsPhotoPlaqueAdoptPending || IsPhotoPlaqueCropping || _ccsEdit is not null && CookieCutterOutputPending || _hstEdit is not null && HandStampOutputPending || _stcEdit is not null && StencilOutputPending || _emtEdit is not null && EmbossToolOutputPending || _nkrEdit is not null && NapkinRingOutputPending || _bmkEdit is not null && BookmarkOutputPending;

    public TemplateSaveIntent? CaptureTemplateSaveIntent()
    {
        var edit = ActiveTemplateEdit;
        // Returns null when no template edit is active; otherwise a snapshot of project, instance,
        // project generation and revision.
        return edit is null ? null : new(edit.ProjectId, edit.InstanceId, edit.ProjectGeneration, edit.Revision);
    }

    public void ValidateTemplateSaveIntent(TemplateSaveIntent intent)
    {
        // A capture taken now is compared to the earlier one, so a change such as a newer revision
        // or a different active edit makes the save throw with a localized message.
        if (intent != CaptureTemplateSaveIntent())
            throw new InvalidOperationException(ControlLanguageSubscription.ResolveTexts()["Nameplate.Ui.SaveChanged"]);
    }

    private CancellationTokenSource CaptureNameplateOutputEpoch(CancellationToken caller) =>
        CancellationTokenSource.CreateLinkedTokenSource(caller, _nameplateOutputEpoch!.Token);

    public CadTemplateInstance? SelectedTemplateInstance
    {
        get
        {
            var state = _session.Document.Procedural;
            // Matches the template object id built from program id, node id and "template_" + node
            // id, either selected directly or owned by the single selected design item; returns
            // null without procedural state.
            return state?.Program.Nodes.FirstOrDefault(node => node.Template is not null && (_session.Document.SelectedObjectIds.Contains(CadProceduralGraph.ObjectId(state.Program.Id, node.Id, "template_" + node.Id)) || IsSingleDesignItemSelected && _session.Document.Objects.Any(item => item.ItemId == SelectedDesignItemId && item.Id == CadProceduralGraph.ObjectId(state.Program.Id, node.Id, "template_" + node.Id))))?.Template;
        }
    }

    public bool CanEditTemplateInstance => SelectedTemplateInstance is { } template && !IsTemplateSettingsOpen && _session.CanEditTemplateInstance(template.InstanceId);

    [RelayCommand]
    private Task EditTemplateInstanceAsync() => SelectedTemplateInstance is { } template ? StartNameplateAsync(template) : Task.CompletedTask;

    private static TemplateParameterResolution ResolveNameplatePanel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var resolution = NameplateParameterResolver.Resolve(values);
        // Drops only the "required" issue on fontIdentity, so a missing font does not mark the
        // panel invalid; when that issue is absent, the resolution is returned unchanged.
        return !resolution.Issues.Any(issue => issue.ParameterId == "fontIdentity" && issue.Code == "required")
            ? resolution
            : resolution with { Issues = resolution.Issues.Where(issue => issue.ParameterId != "fontIdentity" || issue.Code != "required").ToArray() };
    }

    private Dictionary<string, TemplateParameterValue> NameplateValues() => TemplateSettings!.Fields.ToDictionary(pair => pair.Key, pair => pair.Value.Parameter.ToContractValue());

    private void SetNameplateValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _nameplateUpdating = true;
        try
        {
            foreach (var (key, value) in values)
            {
                // A key missing from the panel throws; value kinds not matched below are skipped.
                var parameter = TemplateSettings!.Fields[key].Parameter;
                switch (value)
                {
                    case TemplateNumberValue number: parameter.NumericValue = number.Value; break;
                    case TemplateTextValue text: parameter.TextValue = text.Value; break;
                    case TemplateEnumValue enumeration: parameter.SelectedOption = enumeration.Value; break;
                    case TemplateBooleanValue boolean: parameter.BooleanValue = boolean.Value; break;
                }
            }
        }
        finally { _nameplateUpdating = false; }
        // Runs once per batch, after the guard is cleared.
        TemplateSettings!.RefreshResolution();
    }

    private void NameplateFieldChanged(object? sender, string field)
    {
        if (_nameplateUpdating || _nameplateEdit is null) return;
        _nameplateLastFieldGroup = NameplateFieldGroup(field);
        // Clears this field's draft text and error before the panel values are read.
        _nameplateEdit.ChangeDraft(field, (string?)null);
        _nameplateEdit.ResolveDraft(field);
        var values = NameplateValues();
        if (field == "border")
        {
            // SelectBorder may change dependent values, so they are written back and later checks
            // see the adjusted set.
            values = NameplateParameterResolver.SelectBorder(values, ((TemplateEnumValue)values["border"]).Value).Values.ToDictionary(p => p.Key, p => p.Value);
            SetNameplateValues(values);
        }
        if (field == "shape")
            ApplyNameplateShapeSize(values);
        else if (field == "width" && ((TemplateEnumValue)values["shape"]).Value == "circle")
        {
            // A circle keeps height equal to width, e.g. width 80 sets height 80.
            values["height"] = values["width"];
            SetNameplateValues(values);
        }
        if (field == "pattern")
        {
            string patternId = ((TemplateEnumValue)values["pattern"]).Value;
            // "none" and the import pattern ids leave no library pattern loaded; any other id is
            // loaded from the library.
            _nameplatePattern = patternId == "none" ? null : DoorSignTemplateDefinition.ImportPatternIds.Contains(patternId) ? null : NameplatePatternLibrary.Load(patternId);
        }
        if (field == "pattern" || field.StartsWith("import", StringComparison.Ordinal)) RefreshNameplatePatternBlocks();
        ScheduleNameplateBuild();
    }

    private void NameplateDraftChanged(object? sender, (string Field, bool Valid, string Text) draft)
    {
        if (_nameplateUpdating || _nameplateEdit is null) return;
        if (draft.Valid)
        {
            _nameplateEdit.ChangeDraft(draft.Field, draft.Text);
            // A valid draft cancels the pending debounced build and clears the building flag.
            _nameplateDelay?.Cancel();
            if (TemplateSettings is { } active) active.IsBuilding = false;
        }
        else if (_nameplateEdit.DraftErrors.ContainsKey(draft.Field))
        {
            _nameplateEdit.ResolveDraft(draft.Field);
            // When the panel again matches the committed parameters with later defaults applied,
            // the committed state is restored; otherwise a build is scheduled.
            var committedDefaults = _nameplateEdit.Committed is { } committedInstance ? NameplateTemplateDefinition.WithLaterDefaults(committedInstance.Parameters) : null;
            if (!RestoreCommittedIfUnchanged(_nameplateEdit, NameplateValues(), committedDefaults)) ScheduleNameplateBuild();
        }
        UpdateNameplateEligibility();
    }

    private void NameplateEditEnded(object? sender, EventArgs args)
    {
        if (_nameplateEdit is not { } session) return;
        // Starts a rebuild without awaiting it, only when no draft errors remain and the state is
        // Draft or Stale.
        if (session.DraftErrors.Count == 0 && session.State is TemplateEditState.Draft or TemplateEditState.Stale) _ = RebuildNameplateAsync();
        session.EndEdit();
    }

    private void NameplateGraphicSelected(object? sender, (string Field, string Value) selection)
    {
        if (selection.Field != "border" || TemplateSettings is null) return;
        var values = NameplateValues();
        var raised = selection.Value != "none";
        // Nothing happens when the raise flag already agrees with the pick; raised means any
        // border other than "none".
        if (((TemplateBooleanValue)values["raise"]).Value == raised) return;
        SetNameplateValues(NameplateParameterResolver.SelectBorder(values, selection.Value).Values);
        NameplateFieldChanged(sender, "border");
    }

    private void NameplateFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_nameplateUpdating) return;
        _nameplateFace = face;
        RememberTemplateFont(face);
        if (TemplateSettings is { } active)
            _ = RefreshFontPreviewAsync(active.Fields["fontIdentity"], face, ((TemplateTextValue)NameplateValues()["text"]).Value);
        NameplateFieldChanged(sender, "fontIdentity");
    }

    private async Task CoverNameplateFontAsync(TemplateSettingsViewModel vm)
    {
        var family = await FindCoveringFontAsync(((TemplateTextValue)NameplateValues()["text"]).Value, _nameplateFace, default);
        // The panel may have been replaced during the search; a stale result is dropped.
        if (!ReferenceEquals(vm, TemplateSettings)) return;
        if (family is null) vm.SetStatusResource("Template.Font.NoCoveringFont"); else vm.Fields["fontIdentity"].SelectedFont = family;
    }

    private void ResetNameplatePosition()
    {
        if (TemplateSettings is null || _nameplateEdit is null) return;
        var values = NameplateValues().ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Zeroes the text and pattern offsets, then one field-change call schedules a single
        // rebuild.
        foreach (var id in new[] { "textX", "textY", "patternX", "patternY" })
            values[id] = new TemplateNumberValue(0);
        SetNameplateValues(values);
        NameplateFieldChanged(this, "textX");
    }

    private void CorrectNameplate(string? action)
    {
        if (action is null || TemplateSettings is null) return;
        // Font coverage runs asynchronously; every other action is applied through the resolver.
        if (action == FontCoverCorrection) { _ = CoverNameplateFontAsync(TemplateSettings); return; }
        SetNameplateValues(NameplateParameterResolver.Correct(NameplateValues(), action).Values);
        NameplateFieldChanged(this, "correction");
    }

    private void ScheduleNameplateBuild()
    {
        _nameplateDelay?.Cancel();
        // Each change restarts the 400 ms window, e.g. edits 100 ms apart lead to one rebuild 400
        // ms after the last edit.
        _nameplateDelay?.Dispose();
        _nameplateDelay = new();
        TemplateSettings?.RefreshResolution();
        // Shows Waiting for a valid resolution and Invalid otherwise, before the build starts.
        if (TemplateSettings is { } active) active.SetStatusResource(active.Resolution.IsValid ? "Nameplate.Ui.Waiting" : "Nameplate.Ui.Invalid");
        UpdateNameplateEligibility();
        _ = DelayedNameplateBuildAsync(_nameplateDelay.Token);
    }

    private async Task DelayedNameplateBuildAsync(CancellationToken token)
    {
        try { await System.Threading.Tasks.Task.Delay(400, token); await RebuildNameplateAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private void ApplyNameplate()
    {
        if (_nameplateCandidate is null || _nameplateTicket is null || _nameplateEdit is null) return;
        // The edit session supplies the current build result, which is committed with the stored
        // candidate and ticket.
        var result = _nameplateEdit.RequireCurrentResult(false);
        CommitNameplate(result, _nameplateCandidate, _nameplateTicket);
        TemplateSettings!.IsApplied = true;
        _nameplateEdit.EndEdit(); UpdateNameplateEligibility();
        // The guard flag marks this selection as coming from the apply, and the finally block
        // always clears it.
        if (NameplateItemId(result.InstanceId) is { } itemId) { _nameplateSelectingOwnItem = true; try { SelectDesignItems([itemId]); } finally { _nameplateSelectingOwnItem = false; } }
    }

    private Guid? NameplateItemId(Guid instanceId)
    {
        var document = _session.Document;
        var state = document.Procedural;
        if (state is null) return null;
        var node = state.Program.Nodes.FirstOrDefault(node => node.Template?.InstanceId == instanceId);
        if (node is null) return null;
        var objectId = CadProceduralGraph.ObjectId(state.Program.Id, node.Id, "template_" + node.Id);
        // Returns null when there is no procedural state, no node with this instance, or no object
        // for that node.
        return document.Objects.FirstOrDefault(item => item.Id == objectId)?.ItemId;
    }

    private void CommitNameplate(CadTemplateInstance result, CadDocument document, TemplateBuildTicket ticket)
    {
        _nameplateCommitting = true;
        // The predicate lets the session check at commit time that the edit can still use its
        // current result.
        try { _session.CommitTemplateInstance(result, document, ticket.EditIdentity, () => _nameplateEdit?.CanUseCurrentResult == true); _nameplateEdit!.ConfirmCommitted(result); }
        finally { _nameplateObservedDocument = _session.Document; _nameplateCommitting = false; }
    }

    private async Task DuplicateNameplateAsync()
    {
        if (_nameplateEdit is null) return;
        var result = _nameplateEdit.RequireCurrentResult(true);
        // The copy gets a new instance id and a new edit identity, so the original instance is
        // left as it is and the editor then reopens on the copy.
        var copy = result with { InstanceId = Guid.NewGuid() };
        var document = await _session.PrepareTemplateInstanceAsync(copy, default, null);
        _nameplateCommitting = true;
        try { _session.CommitTemplateInstance(copy, document, Guid.NewGuid(), () => _nameplateEdit?.CanOutput == true); }
        finally { _nameplateCommitting = false; }
        await StartNameplateAsync(copy);
    }

    private void RequestCloseNameplate()
    {
        // Asks about an unsaved pattern draft first; an edit that cannot output keeps the panel
        // open and offers to discard the draft.
        if (_nameplateEdit is { CanOutput: true } && HasPendingPatternDraft) { AskClosePatternDraftAsync(_nameplateEdit, CloseNameplate); return; }
        if (_nameplateEdit?.CanOutput == true) { CloseNameplate(); return; }
        var vm = TemplateSettings; if (vm is not null) { vm.SetStatusResource("Nameplate.Ui.CloseDraft"); vm.ShowDiscardDraft = true; }
    }

    private async Task FinishNameplateAsync()
    {
        if (_nameplateEdit is not { } edit || TemplateSettings is not { } vm) return;
        // The first draft error is located and the finish stops.
        if (edit.DraftErrors.Count > 0) { vm.LocateError(edit.DraftErrors.Keys.First()); return; }
        if (HasPendingPatternDraft)
        {
            // Stops when the user declines or the edit session changed while the dialog was open.
            if (!await AskDiscardPatternDraftAsync("Template.PatternDraft.FinishBody", "Template.PatternDraft.DiscardFinish") || !ReferenceEquals(edit, _nameplateEdit)) return;
            ClosePatternEditor(_doorImportEditor); RefreshPatternEditorBlock();
        }
        vm.RequestErrorLocation();
        var intent = CaptureTemplateSaveIntent(); var request = ++_nameplateFinishRequest;
        try { if (!edit.CanUseCurrentResult) await RebuildNameplateAsync(); }
        finally { vm.CancelErrorLocation(); }
        // After the await, gives up if a newer finish started, the save intent changed or the edit
        // session was replaced.
        if (request != _nameplateFinishRequest || intent != CaptureTemplateSaveIntent() || !ReferenceEquals(_nameplateEdit, edit)) return;
        if (!edit.CanUseCurrentResult) return;
        if (!edit.IsApplied) ApplyNameplate();
        // Applies only a result not yet applied, then closes only when the edit can output.
        if (edit.CanOutput) CloseNameplate();
    }
}
