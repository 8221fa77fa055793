/*
 * Connects the flower-frog template editor to the CAD editor view model. Field edits, vase
 * suggestions and evidence-record actions produce parameter values for the template edit session,
 * and a 400 ms debounce then starts RebuildFlowerFrogAsync. Raw field drafts take one of three
 * paths: the session receives them, they wait in _ffgDeferredDrafts while an applied step is
 * pending, or they are resolved. Every path then refreshes eligibility, the panel and the object
 * tree. After each await, the code checks that the same edit session, panel or document is still
 * current before it touches state. Committing sets a guard flag, records the observed document and
 * keeps a lazily localized note of member changes.
 */
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Text.Json;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.AiClient;
using PriraFen.Modeling.Contracts;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Candidate document prepared from the current result; ApplyFlowerFrog does nothing unless
    /// this and _ffgTicket are both set.
    /// </summary>
    private CadDocument? _ffgCandidate;
    private TemplateBuildTicket? _ffgTicket;
    /// <summary>
    /// True only while CommitFlowerFrog runs; the finally block resets it even when the commit
    /// throws.
    /// </summary>
    private bool _ffgCommitting;
    /// <summary>
    /// Session document captured after every commit attempt, whether it succeeded or failed.
    /// </summary>
    private CadDocument? _ffgObservedDocument;
    /// <summary>
    /// Deferred text describing member changes of the last commit; null after a first commit that
    /// had no previous instance.
    /// </summary>
    private Func<string>? _ffgMembersNote;


    private void EndFlowerFrogConfirm(long serial)
    {
        // A newer confirmation has started, so a stale completion must not clear the flags it now
        // owns.
        if (serial != _ffgConfirmSerial) return;
        _ffgConfirming = false;
        _ffgConfirmTask = null;
        if (_ffgEdit is not { } edit || _ffgPanel is not { } panel) return;
        // The first else pairs with the inner if. A clean, idle, dirty edit either restores the
        // committed instance when its values are unchanged, or schedules a build; any blocker only
        // refreshes the panel.
        if (edit.DraftErrors.Count == 0
            && _ffgDeferredDrafts.Count == 0
            && !FlowerFrogQueueBusy
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, FlowerFrogValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false;
                panel.SetStatusResource("FlowerFrog.Host.SameInput"
                    , edit.Committed!.ResultVersion);
                UpdateFlowerFrogEligibility();
                RefreshFlowerFrogPanel();
            }
            else ScheduleFlowerFrogBuild();
        else RefreshFlowerFrogPanel();
    }
    private async Task<FlowerFrogStyleSwitch> FlowerFrogSwitchPlanAsync(
        Dictionary<string, TemplateParameterValue> prior, string to)
    {
        // The device is read on the calling thread before the switch plan is computed on the
        // thread pool.
        var device = FlowerFrogCurrentDevice();
        return await Task.Run(() =>
            FlowerFrogFixes.StyleSwitch(prior, to, device));
    }
    private string FlowerFrogLinkInfo()
    {
        string Short(string role)
        {
            // Only fingerprints of 16 or more characters are shortened to their first 16; shorter
            // or missing ones give an empty string.
            var fp = _ffgEdit?.Committed?.Output(role)?.GeometryFingerprint;
            return fp is { Length: >= 16 } ? fp[..16] : "";
        }

        // The tag is built from the first 8 hex digits of the instance id, the body item id and
        // fingerprint when a body item is known, and an invariant-culture UTC timestamp.
        return $"inst={_ffgEdit?.InstanceId.ToString("N")[..8]}"
            + (_ffgItemIds.TryGetValue("body", out var body)
                ? $";body={body.ToString("N")[..8]};bodyfp={Short("body")}"
                : "")
            + $";at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}";
    }
    public void SetFlowerFrogTargetHole(string key)
    {
        // Leaves the value alone when there is no panel, no edit, no "s.hole" field, or the field
        // already holds this key.
        if (_ffgPanel is null || _ffgEdit is null
            || !_ffgPanel.Fields.TryGetValue("s.hole", out var field)
            || field.Parameter.TextValue == key)
        {
            return;
        }

        field.Parameter.TextValue = key;
    }
    public async Task SuggestFlowerFrogFromVaseAsync()
    {
        if (_ffgEdit is not { } edit || _ffgPanel is not { } vm) return;
        // Unfinished input is located for the user instead of suggesting from values they have not
        // settled.
        if (FlowerFrogPendingInput(edit) is { } pending)
        {
            FlowerFrogLocate(pending);
            return;
        }
        var before = FlowerFrogValues();
        var device = FlowerFrogCurrentDevice();
        FlowerFrogSuggestion plan;
        try
        { plan = await Task.Run(() =>
            FlowerFrogFixes.Suggest(before, device)); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { vm.SetFailureStatus(ex, false); return; }
        // The session or panel may have been replaced during the background work.
        if (edit != _ffgEdit || vm != _ffgPanel) return;
        // Values may have changed while the suggestion was computed, so the plan is checked
        // against the current facts before it is offered.
        if (!FlowerFrogFixes.SuggestionFitsCurrentFacts(plan, FlowerFrogValues(), device))
        { vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Suggest.Stale"]); return; }
        var lines = plan.Lines.Select((line, i) => new DeskPlateLine("suggest", "I" + i, line)).ToArray();
        // The dialog is shown even for an impossible plan, with the Cannot body. Only a "confirm"
        // answer on an Ok plan continues.
        if (await AskFlowerFrogAsync(CadTexts["FlowerFrog.Suggest.Title"],
                CadTexts[plan.Ok ? "FlowerFrog.Suggest.Body" : "FlowerFrog.Suggest.Cannot"], "confirm",
            CadTexts["FlowerFrog.Suggest.Confirm"], [], lines, plan.Ok) != "confirm" || !plan.Ok)
            return;
        // The same identity and freshness checks repeat after the dialog, because the user could
        // edit values while it was open.
        if (edit != _ffgEdit || vm != _ffgPanel) return;
        if (!FlowerFrogFixes.SuggestionFitsCurrentFacts(plan, FlowerFrogValues(), device))
        { vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Suggest.Stale"]); return; }
        SetFlowerFrogValues(plan.Changes);
        _ffgNote = () => CadTexts["FlowerFrog.Suggest.Noted"];
        // The values taken before the change are passed so the step can be compared against them.
        FlowerFrogStepChanged("suggest", before);
    }

    private string? FlowerFrogPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        => edit.DraftErrors.Keys.FirstOrDefault() ?? _ffgDeferredDrafts.Keys.FirstOrDefault();
    private IReadOnlyDictionary<string, string>? FlowerFrogOfficialGeometry()
    {
        var committed = _ffgEdit?.Committed;
        // Only a committed instance whose identity needs migration supplies role-to-fingerprint
        // pairs; outputs without a fingerprint are skipped.
        return committed is not null && FlowerFrogNeedsMigration(FlowerFrogIdentityOf(committed))
            ? committed.Outputs
                .Where(o => o.GeometryFingerprint is not null)
                .ToDictionary(o => o.Role, o => o.GeometryFingerprint!, StringComparer.Ordinal)
            : null;
    }
    private FlowerFrogModel? FlowerFrogCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => FlowerFrogEvaluator.TryCached(values, FlowerFrogCurrentDevice());

    public void LinkFlowerFrogRecord(string kind)
    {
        if (_ffgEdit is not { } edit || _ffgPanel is not { } vm
            || !FlowerFrogTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        // Evidence is not recorded while any field holds an invalid draft, because the values
        // would not match the visible input.
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Host.EvidenceDraft"]);
            return;
        }
        var before = FlowerFrogValues();
        var model = FlowerFrogCurrentModel(before);
        // The resolver returns null when nothing can be linked; a null model short-circuits to the
        // same no-geometry status.
        var after = model is null ? null : FlowerFrogParameterResolver.RecordLink(before,
            model.Facts, kind, FlowerFrogLinkInfo(), official: FlowerFrogOfficialGeometry(),
            summary: model.CheckSummary);
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Host.EvidenceNoGeometry"]);
            return;
        }
        SetFlowerFrogValues(after);
        vm.RefreshResolution();
        _ffgNote = () => CadTexts["FlowerFrog.Host.Linked." + kind];
        FlowerFrogStepChanged("evidence", before);
    }
    public void RelinkFlowerFrogRecord(string kind)
    {
        if (_ffgEdit is not { } edit || _ffgPanel is not { } vm
            || !FlowerFrogTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Host.EvidenceDraft"]);
            return;
        }
        var before = FlowerFrogValues();
        var model = FlowerFrogCurrentModel(before);
        // Same flow as linking, but a null result means there was no earlier link to renew.
        var after = model is null ? null : FlowerFrogParameterResolver.RecordRelink(before,
            model.Facts, kind, FlowerFrogLinkInfo(), official: FlowerFrogOfficialGeometry(),
            summary: model.CheckSummary);
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["FlowerFrog.Host.EvidenceRelinkNone"]);
            return;
        }
        SetFlowerFrogValues(after);
        vm.RefreshResolution();
        _ffgNote = () => CadTexts["FlowerFrog.Host.EvidenceRelinked"];
        FlowerFrogStepChanged("evidence", before);
    }
    public void UnlinkFlowerFrogRecord(string kind)
    {
        if (_ffgEdit is null || _ffgPanel is not { } vm
            || !FlowerFrogTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var before = FlowerFrogValues();
        // Already-unlinked kinds return early so no empty evidence step is recorded. Unlike
        // linking, draft errors do not block this.
        if (FlowerFrogParameterResolver.E(before, kind + ".st") == "none") return;
        SetFlowerFrogValues(FlowerFrogParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _ffgNote = () => CadTexts["FlowerFrog.Host.EvidenceUnlinked"];
        FlowerFrogStepChanged("evidence", before);
    }
    private void FlowerFrogDraftChanged(object? sender, (string Field, bool Draft, string Raw) draft)
    {
        if (_ffgUpdating) return;
        if (_ffgEdit is not { } edit) return;
        if (draft.Draft)
        {
            // A field that is already deferred only has its latest raw text replaced.
            if (_ffgDeferredDrafts.ContainsKey(draft.Field))
                _ffgDeferredDrafts[draft.Field] = draft.Raw;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && FlowerFrogStepPending(edit, FlowerFrogValues()))
            {
                _ffgDeferredDrafts[draft.Field] = draft.Raw;
                _ = DeferFlowerFrogDraftAsync(edit, draft.Field);
            }
            else
            {
                // An invalid draft cancels any pending debounced build and clears the building
                // indicator, so the preview falls back to the last valid state.
                edit.ChangeDraft(draft.Field, draft.Raw);
                _ffgDelay?.Cancel();
                if (_ffgPanel is { } invalidPanel) invalidPanel.IsBuilding = false;
                ShowFlowerFrogLastValidForRawInput(edit);
            }
        }
        else if (!_ffgDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, FlowerFrogValues(), edit.Committed?.Parameters))
                ScheduleFlowerFrogBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdateFlowerFrogEligibility();
        RefreshFlowerFrogPanel();
        RefreshObjectTree();
    }

    private void ShowFlowerFrogLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Guards against a session replaced between the draft event and this call.
        if (edit != _ffgEdit) return;
        DropFlowerFrogDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }
    private void DropFlowerFrogDiagnosticForRawInput()
    {
        if (_ffgDiagnostic is null || _ffgEdit is null) return;
        _ffgDiagnostic = null;
        // The view is re-normalized from the instance observed in the preview, otherwise the
        // latest result, otherwise the committed instance.
        NormalizeFlowerFrogView(FlowerFrogObservedInstance(_session.PreviewDocument)
            ?? _ffgResult ?? _ffgEdit.Committed);
    }
    private void FlowerFrogEditEnded(object? sender, EventArgs args)
    {
        if (_ffgEdit is not { } edit) return;
        // A clean but dirty edit starts its rebuild before EndEdit runs, without waiting for it.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildFlowerFrogAsync();
        edit.EndEdit();
    }

    private void ScheduleFlowerFrogBuild()
    {
        // Each call cancels and replaces the previous token, so only the last edit within the
        // delay window triggers a rebuild.
        _ffgDelay?.Cancel();
        _ffgDelay?.Dispose();
        _ffgDelay = new CancellationTokenSource();
        _ffgPanel?.RefreshResolution();
        // Status shows waiting when the resolution is valid; otherwise it reports that the
        // conflict is kept.
        _ffgPanel?.SetStatusResource(_ffgPanel.Resolution.IsValid
            ? "Template.Host.Waiting.FlowerFrog" : "Template.Host.ConflictKept");
        UpdateFlowerFrogEligibility();
        RefreshFlowerFrogPanel();
        _ = DelayedFlowerFrogBuildAsync(_ffgDelay.Token);
    }

    private async Task DelayedFlowerFrogBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildFlowerFrogAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    private bool NeedsFlowerFrogPriorCommit(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // A prior commit is needed only for an applied, clean session whose committed inputs
        // differ from prior and whose model is either unavailable or valid.
        if (!edit.IsApplied || edit.DraftErrors.Count > 0
            || edit.Committed is not { } committed) return false;
        if (FlowerFrogSameInput(prior, committed)) return false;
        var model = FlowerFrogCurrentModel(prior);
        return model is null || model.IsValid;
    }
    private static bool FlowerFrogSameInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count
        && values.All(p => committed.Parameters.TryGetValue(p.Key, out var old)
            && Equals(p.Value, old));

    private async Task<(CadDocument Source, CadDocument Candidate)>
        PrepareFlowerFrogCandidateAsync(CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Retries when the session document changed during preparation. From attempt 3 on, the
        // candidate is returned even if the source no longer matches.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token);
                if (source == _session.Document || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException) when (source != _session.Document && attempt < 3 && !token.IsCancellationRequested) { }
        }
    }
    private async Task ReanchorFlowerFrogPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Only an unapplied session with a usable current result and an existing candidate gets
        // re-anchored.
        if (_ffgResult is not { } result || _ffgCandidate is null || !edit.CanUseCurrentResult)
            return;
        try
        {
            var (source, candidate) = await PrepareFlowerFrogCandidateAsync(result, CancellationToken.None);
            // The new candidate is discarded if the session was applied, replaced, or the document
            // or result moved on during preparation.
            if (edit != _ffgEdit || edit.IsApplied || source != _session.Document
                || result != _ffgResult) return;
            _ffgCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (edit == _ffgEdit && _ffgPanel is { } vm) vm.SetFailureStatus(ex, true);
        }
    }

    private void ApplyFlowerFrog()
    {
        if (_ffgCandidate is null || _ffgTicket is null || _ffgEdit is null) return;
        var result = _ffgEdit.RequireCurrentResult(false);
        CommitFlowerFrog(result, _ffgCandidate, _ffgTicket, null);
        _ffgPanel!.IsApplied = true;
        _ffgEdit.EndEdit();
        // Selects the output for the focus role, falling back to the first output.
        SelectDesignItems([result.Output(_ffgFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdateFlowerFrogEligibility();
        RefreshFlowerFrogPanel();
        RefreshViewportDimensions();
    }

    private void CommitFlowerFrog(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous)
    {
        _ffgCommitting = true;
        try
        {
            // A style change, a generator version change or a differing "id.log" value gets a
            // fresh edit identity; otherwise the ticket's identity is reused.
            var style = previous is not null && FlowerFrogParameterResolver.Style(previous.Parameters)
                != FlowerFrogParameterResolver.Style(result.Parameters);
            var switchedLog = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion
                || !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                    result.Parameters.GetValueOrDefault("id.log")));
            _session.CommitPartSet(result, document, style || switchedLog ? Guid.NewGuid() : ticket.EditIdentity,
                stillEligible: () => _ffgEdit?.CanUseCurrentResult == true);
            _ffgEdit!.ConfirmCommitted(result);
            _ffgResultVersion = result.ResultVersion;
            _ffgMembersNote = previous is null ? null : FlowerFrogMembersNote(previous, result);
        }
        finally { _ffgObservedDocument = _session.Document; _ffgCommitting = false; }
        RefreshDeskPlateItemCard();
    }


    /// <summary>
    /// Outputs count as changed when both sides have geometry fingerprints that differ, or
    /// otherwise when mesh fingerprints differ. A raised revision alone counts as identity-only,
    /// and roles missing afterwards count as retired.
    /// </summary>
    internal static Func<string> FlowerFrogMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        var style = FlowerFrogParameterResolver.Style(after.Parameters);
        var beforeStyle = FlowerFrogParameterResolver.Style(before.Parameters);
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            var role = FlowerFrogRoleName(output.Role, style);
            // Missing revisions count as 1 on both sides, so a revision of 2 against a missing old
            // revision reports identity-only.
            var revision = output.Revision ?? 1;
            if (old is null) parts.Add(() => UiTexts.Format("FlowerFrog.Host.Member.Added", role, revision));
            else if (old.GeometryFingerprint is { } oldFingerprint
                && output.GeometryFingerprint is { } fingerprint
                    ? oldFingerprint != fingerprint
                    : old.MeshFingerprint != output.MeshFingerprint)
                parts.Add(() => UiTexts.Format("FlowerFrog.Host.Member.Changed", role, revision));
            else if (revision > old.Revision.GetValueOrDefault(1))
                parts.Add(() => UiTexts.Format("FlowerFrog.Host.Member.IdentityOnly", role, revision));
        }
        foreach (var output in before.Outputs.Where(o => after.Output(o.Role) is null))
        { var role = FlowerFrogRoleName(output.Role, beforeStyle); parts.Add(() => UiTexts.Format("FlowerFrog.Host.Member.Retired", role)); }
        var version = after.ResultVersion;
        // Clauses are formatted only when the note is read, so they follow the current UI
        // language. An empty list reports the result version as unchanged.
        return () => parts.Count > 0
            ? string.Join(UiTexts["FlowerFrog.Arg.ClauseSeparator"], parts.Select(p => p()))
            : UiTexts.Format("FlowerFrog.Host.Member.Same", version);
    }
}
