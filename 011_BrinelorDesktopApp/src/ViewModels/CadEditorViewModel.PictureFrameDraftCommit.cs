/*
 * Handles the picture-frame template edit as raw field input, evidence links, photo suggestions, a
 * delayed rebuild, candidate preparation and commit. State is shared through _pfrEdit (the edit
 * session) and _pfrPanel (its panel view model), and every step after an await checks both by
 * reference so work for a replaced edit or panel is dropped. Pending field text either goes to the
 * session as a draft or waits in _pfrDeferredDrafts; accepted text leads to
 * SchedulePictureFrameBuild, which debounces RebuildPictureFrameAsync. ApplyPictureFrame then
 * hands the prepared candidate to CommitPictureFrame, which picks an edit identity and builds a
 * per-member change note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Ends one confirmation round; when nothing is left pending it either returns to the committed
    /// result or schedules a build, and otherwise only refreshes the panel.
    /// </summary>
    private void EndPictureFrameConfirm(long serial)
    {
        // A confirmation that finishes after a newer one has started returns here, so only the
        // round holding the current _pfrConfirmSerial clears the confirming flag and task.
        if (serial != _pfrConfirmSerial) return;
        _pfrConfirming = false;
        _pfrConfirmTask = null;
        var edit = _pfrEdit; var panel = _pfrPanel; if (edit is null || panel is null) return;
        // La demande intermediaire a ete coalescée: une seule evaluation ulterieure
        // doit representer l'etat retenu final.
        var final = edit.DraftErrors.Count == 0 && _pfrDeferredDrafts.Count == 0 && !PictureFrameQueueBusy &&
            edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (final)
        {
            // An applied edit whose current values match the committed parameters gets no build,
            // and its status shows the committed result version instead.
            if (edit.IsApplied && RestoreCommittedIfUnchanged(edit, PictureFrameValues(), edit.Committed?.Parameters))
            {
                panel.IsBuilding = false; panel.SetStatusResource("PictureFrame.Host.SameInput", edit.Committed!.ResultVersion);
                UpdatePictureFrameEligibility(); RefreshPictureFramePanel(); return;
            }
            SchedulePictureFrameBuild(); return;
        }
        RefreshPictureFramePanel();
    }

    /// <summary>
    /// The device is read on the calling thread before Task.Run, so the background switch plan
    /// works on that captured value.
    /// </summary>
    Task<PictureFrameStyleSwitch> PictureFrameSwitchPlanAsync(Dictionary<string, TemplateParameterValue> prior, string to)
    {
        var device = PictureFrameCurrentDevice();
        return Task.Run(() => PictureFrameFixes.Switch(prior, to, device));
    }

    /// <summary>
    /// Builds the link descriptor: "inst=" plus the first 8 hex digits of the instance id, then one
    /// ";role=id;rolefp=fingerprint" group per role in AllRoles order that has an item id, then
    /// ";at=" with the UTC time in invariant format. With no edit open the null-conditional chain
    /// yields null, so "inst=" stays empty.
    /// </summary>
    private string PictureFrameLinkInfo() =>
        $"inst={_pfrEdit?.InstanceId.ToString("N")[..8]}" +
        string.Concat(PictureFrameTemplateDefinition.AllRoles.Where(_pfrItemIds.ContainsKey).Select(r =>
            $";{r}={_pfrItemIds[r].ToString("N")[..8]};{r}fp={PictureFrameItemFingerprint(r)}")) +
        $";at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Stops and locates the first blocked field while any typed input is pending, because a
    /// suggestion built on those values would overwrite it.
    /// </summary>
    public async Task SuggestPictureFrameFromPhotoAsync()
    {
        var edit = _pfrEdit; if (edit is null || _pfrPanel is not { } vm) return;
        if (PictureFramePendingInput(edit) is { } blocked) { PictureFrameLocate(blocked); return; }
        var before = PictureFrameValues();
        var device = PictureFrameCurrentDevice();
        PictureFrameSuggestion plan;
        // The suggestion runs with no cancellation; only InvalidOperationException and
        // ArgumentException become a failure status, and any other exception propagates.
        try { plan = await Task.Run(() => PictureFrameFixes.Suggest(before, device, default(CancellationToken))); }
        catch (Exception exc) when (exc is InvalidOperationException or ArgumentException) { vm.SetFailureStatus(exc, false); return; }
        // A different edit or panel opened while the suggestion ran, so its plan is discarded
        // without a status.
        if (!ReferenceEquals(edit, _pfrEdit) || !ReferenceEquals(vm, _pfrPanel)) return;
        if (!PictureFrameInputStable(edit)) { vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.InputChanged"]); return; }
        var lines = plan.Lines.Select((line, _) =>
            new DeskPlateLine(line, string.Empty, string.Empty)).ToArray();
        // The dialog is shown even when plan.Ok is false, using the Cannot body text, so the user
        // sees why nothing can be applied.
        var answer = await AskPictureFrameAsync(CadTexts["PictureFrame.Suggest.Title"], CadTexts[plan.Ok ? "PictureFrame.Suggest.Body" : "PictureFrame.Suggest.Cannot"], "confirm", CadTexts["PictureFrame.Suggest.Confirm"], [], lines, plan.Ok);
        // A confirm answer still applies nothing unless the plan is Ok and the same edit and panel
        // are open.
        if (answer != "confirm" || !plan.Ok || !ReferenceEquals(edit, _pfrEdit) || !ReferenceEquals(vm, _pfrPanel)) return;
        // Input is checked again because the user can type while the dialog is open.
        if (!PictureFrameInputStable(edit)) { vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.UnchangedApply"]); return; }
        SetPictureFrameValues(plan.Changes);
        _pfrNote = () => CadTexts["PictureFrame.Host.HintSuggested"];
        // The pre-suggestion snapshot is passed so the step change compares against the values
        // before SetPictureFrameValues.
        PictureFrameStepChanged("suggest", before);
    }

    /// <summary>
    /// Draft errors take precedence over deferred drafts; null means neither holds an entry.
    /// </summary>
    private string? PictureFramePendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.DraftErrors.Keys.FirstOrDefault() ?? _pfrDeferredDrafts.Keys.FirstOrDefault();

    // The edit is still the open one and no typed input is pending (checked again after an await).
    private bool PictureFrameInputStable(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        ReferenceEquals(edit, _pfrEdit) && PictureFramePendingInput(edit) is null;

    // The committed output's geometry fingerprint for a role, cut to 16 digits (PhotoPlaqueItemFingerprint form).
    private string PictureFrameItemFingerprint(string role)
    {
        var f = _pfrEdit?.Committed?.Output(role)?.GeometryFingerprint;
        // A missing output, a null fingerprint or one shorter than 16 characters all give an empty
        // string.
        return f is { Length: >= 16 } ? f[..16] : "";
    }

    /// <summary>
    /// Returns null unless a committed instance exists and needs migration; otherwise it maps each
    /// output role to its non-null geometry fingerprint with ordinal keys, so roles must be unique
    /// or ToDictionary throws.
    /// </summary>
    private IReadOnlyDictionary<string, string>? PictureFrameOfficialGeometry() =>
        _pfrEdit?.Committed is not { } committed || !PictureFrameNeedsMigration(PictureFrameIdentityOf(committed))
            ? null
            : (from o in committed.Outputs where o.GeometryFingerprint is not null select (o.Role, o.GeometryFingerprint!)).ToDictionary(x => x.Role, x => x.Item2, StringComparer.Ordinal);

    /// <summary>
    /// May return null; the callers treat null as having no model to check against.
    /// </summary>
    private PictureFrameModel? PictureFrameCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        PictureFrameEvaluator.TryCached(values, PictureFrameCurrentDevice());

    /// <summary>
    /// Ignores kinds outside EvidenceKinds and refuses while draft errors exist, since the link
    /// records facts from the evaluated model of the current values.
    /// </summary>
    public void LinkPictureFrameRecord(string kind)
    {
        if (_pfrEdit is not { } edit || _pfrPanel is not { } vm ||
            !PictureFrameTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.EvidenceDraft"]);
            return;
        }
        var values = PictureFrameValues();
        var model = PictureFrameCurrentModel(values);
        var next = model is null ? null : PictureFrameParameterResolver.RecordLink(values, model.Facts, kind, PictureFrameLinkInfo(),
            summary: model.CheckSummary, official: PictureFrameOfficialGeometry());
        // A null result covers both a missing cached model and a resolver refusal, and both show
        // the same no-geometry status.
        if (next is null) { vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.EvidenceNoGeometry"]); return; }
        SetPictureFrameValues(next);
        vm.RefreshResolution();
        // The note key is built from the kind, so every kind in EvidenceKinds needs a matching
        // "PictureFrame.Host.Linked." text.
        _pfrNote = () => CadTexts["PictureFrame.Host.Linked."+kind];
        PictureFrameStepChanged("evidence", values);
    }

    /// <summary>
    /// Same flow as LinkPictureFrameRecord, except that it calls RecordRelink and shows its own
    /// statuses.
    /// </summary>
    public void RelinkPictureFrameRecord(string kind)
    {
        if (_pfrEdit is not { } edit || _pfrPanel is not { } vm ||
            !PictureFrameTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.EvidenceDraft"]);
            return;
        }
        var values = PictureFrameValues();
        var model = PictureFrameCurrentModel(values);
        var next = model is null ? null : PictureFrameParameterResolver.RecordRelink(values, model.Facts, kind, PictureFrameLinkInfo(),
            summary: model.CheckSummary, official: PictureFrameOfficialGeometry());
        if (next is null) { vm.SetLocalizedStatus(() => CadTexts["PictureFrame.Host.EvidenceRelinkNone"]); return; }
        SetPictureFrameValues(next);
        vm.RefreshResolution();
        _pfrNote = () => CadTexts["PictureFrame.Host.EvidenceRelinked"];
        PictureFrameStepChanged("evidence", values);
    }

    /// <summary>
    /// Unlike link and relink, this does not check for draft errors.
    /// </summary>
    public void UnlinkPictureFrameRecord(string kind)
    {
        if (_pfrEdit is null || _pfrPanel is not { } vm ||
            !PictureFrameTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var values = PictureFrameValues();
        // Reads the kind's state field, named kind + ".st"; a kind already at "none" makes no
        // change and no step.
        if (PictureFrameParameterResolver.E(values, kind + ".st") == "none") return;
        SetPictureFrameValues(PictureFrameParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _pfrNote = () => CadTexts["PictureFrame.Host.EvidenceUnlinked"];
        PictureFrameStepChanged("evidence", values);
    }

    /// <summary>
    /// Events raised while _pfrUpdating is set are ignored. Pending text either updates an existing
    /// deferral, starts a new one, or becomes a session draft; accepted text clears a deferral or
    /// resolves a draft error.
    /// </summary>
    private void PictureFrameDraftChanged(object? sender, (string Field, bool Pending, string Value) draft)
    {
        if (_pfrUpdating || _pfrEdit is not { } edit) return;
        if (draft.Pending)
        {
            if (_pfrDeferredDrafts.ContainsKey(draft.Field))
            {
                // The field is already deferred, so only the stored text is replaced and the
                // running deferral carries the latest value.
                _pfrDeferredDrafts[draft.Field] = draft.Value;
            }
            else if (edit.IsApplied && edit.DraftErrors.ContainsKey(draft.Field) == false &&
                PictureFrameStepPending(edit, PictureFrameValues()))
            {
                // Un changement d'etape est en instance: appliquer cette saisie
                // brute entre ici et le changement l'effacerait. On la differe donc,
                // le temps de le voir passer pour la porter, sur l'instance neuve,
                // par-dessus le basculement. Le champ lui-meme, deja ecrit, garde son
                // texte.
                _pfrDeferredDrafts[draft.Field] = draft.Value;
                // Not awaited; the deferral finishes on its own.
                DeferPictureFrameDraftAsync(edit, draft.Field);
            }
            else
            {
                // Recording the draft cancels any delayed build so no build runs on the older
                // values, and it clears the building indicator.
                edit.ChangeDraft(draft.Field, draft.Value);
                _pfrDelay?.Cancel();
                if (_pfrPanel is not null) _pfrPanel.IsBuilding = false;
                ShowPictureFrameLastValidForRawInput(edit);
            }
        }
        else if (_pfrDeferredDrafts.Remove(draft.Field))
        {
            // jamais entrée au bac: rien à remplacer ni à rejouer
        }
        else if (edit.DraftErrors.ContainsKey(draft.Field))
        {
            // After the draft is resolved, the build is skipped when the values return to the
            // committed ones.
            edit.ResolveDraft(draft.Field);
            if (!RestoreCommittedIfUnchanged(edit, PictureFrameValues(), edit.Committed?.Parameters)) SchedulePictureFrameBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        // These refreshes run after every branch, including the one that only removes a deferral.
        UpdatePictureFrameEligibility();
        RefreshPictureFramePanel();
        RefreshObjectTree();
    }

    private void ShowPictureFrameLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _pfrEdit)) return;
        DropPictureFrameDiagnosticForRawInput();
        // Une saisie tronquee ou non acceptee retombe sur la sortie committed.
        // Sans rafraichir l'instantane local, le quadrillage et l'elevation gardent
        // la precedente.
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Runs only while a diagnostic is shown, resetting the view to the first available of the
    /// preview document's instance, the last result, or the committed instance.
    /// </summary>
    private void DropPictureFrameDiagnosticForRawInput()
    {
        if (_pfrDiagnostic is null || _pfrEdit is not { } edit) return;
        _pfrDiagnostic = null;
        NormalizePictureFrameView(PictureFrameObservedInstance(_session.PreviewDocument) ?? _pfrResult ?? edit.Committed);
    }

    private void PictureFrameEditEnded(object? sender, EventArgs args)
    {
        if (_pfrEdit is not { } edit) return;
        // The rebuild is started without waiting, and EndEdit runs at once after it.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
            _ = RebuildPictureFrameAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Each call cancels and disposes the previous source, so of calls at 0, 150 and 300 ms only
    /// the last one rebuilds, at about 700 ms.
    /// </summary>
    private void SchedulePictureFrameBuild()
    {
        _pfrDelay?.Cancel(); _pfrDelay?.Dispose(); _pfrDelay = new CancellationTokenSource();
        _pfrPanel?.RefreshResolution();
        if (_pfrPanel is not null)
            _pfrPanel.SetStatusResource(_pfrPanel.Resolution.IsValid ? "Template.Host.Waiting.PictureFrame" : "Template.Host.ConflictKept");
        UpdatePictureFrameEligibility(); RefreshPictureFramePanel();
        _ = DelayedPictureFrameBuildAsync(_pfrDelay.Token);
    }
    private async Task DelayedPictureFrameBuildAsync(CancellationToken token)
    {
        // The rebuild takes no token, so a cancel that arrives after the delay does not stop it.
        try { await Task.Delay(400, token); await RebuildPictureFrameAsync(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// True for an applied edit with no draft errors whose prior values differ from the committed
    /// ones, unless a cached model exists and is invalid; a missing model counts as needing the
    /// commit.
    /// </summary>
    private bool NeedsPictureFramePriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior) =>
        edit.IsApplied && edit.DraftErrors.Count == 0 && edit.Committed is { } committed &&
        !PictureFrameSameInput(prior, committed) &&
        (PictureFrameCurrentModel(prior) is not { } model || model.IsValid);

    /// <summary>
    /// The equal counts plus one-way containment make this a two-way equality: {a=1,b=2} against
    /// {a=1,b=2,c=3} fails on count.
    /// </summary>
    private static bool PictureFrameSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) => values.Count == committed.Parameters.Count &&
        values.All(p => committed.Parameters.TryGetValue(p.Key, out var current) && Equals(p.Value, current));

    private async Task<(CadDocument? Source, CadDocument Candidate)> PreparePictureFrameCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // Attempts 0 to 3 make four tries; if the session document changes on each of attempts 0,
        // 1 and 2 the loop retries, and attempt 3 returns even if it changed, with the source read
        // before preparing.
        for (var attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Prepares the current result again against the session's current document for an edit that is
    /// not applied, then shows it as the preview only if the edit, document and result all stayed
    /// the same.
    /// </summary>
    private async Task ReanchorPictureFramePreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _pfrResult;
        if (result is null || _pfrCandidate is null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PreparePictureFrameCandidateAsync(result, CancellationToken.None);
            if (!ReferenceEquals(edit, _pfrEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document) ||
                !ReferenceEquals(result, _pfrResult)) return;
            _pfrCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception exc) when (exc is InvalidOperationException or InvalidDataException)
        {
            // A failure status is shown only while the same edit is still open.
            if (ReferenceEquals(edit, _pfrEdit)) _pfrPanel?.SetFailureStatus(exc, true);
        }
    }

    private void ApplyPictureFrame()
    {
        if (_pfrCandidate is not { } candidate || _pfrTicket is not { } ticket || _pfrEdit is not { } edit) return;
        var result = edit.RequireCurrentResult(false);
        // With no previous instance, CommitPictureFrame uses the ticket's edit identity and sets
        // no member note.
        CommitPictureFrame(result, candidate, ticket, null);
        // Selects the focus role's item, falling back to the first output's item.
        _pfrPanel!.IsApplied = true; edit.EndEdit(); SelectDesignItems([result.Output(_pfrFocusRole)?.ItemId ?? result.Outputs[0].ItemId]); UpdatePictureFrameEligibility();
        RefreshPictureFramePanel();
        RefreshViewportDimensions();
    }

    private void CommitPictureFrame(CadPartSetTemplateInstance result, CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous)
    {
        // _pfrCommitting is set for the whole commit; the finally block records the observed
        // document and clears the flag even if the commit throws, while the item card refreshes
        // only on success.
        _pfrCommitting = true;
        try
        {
            var styleChanged = previous is not null && PictureFrameParameterResolver.Style(previous.Parameters) != PictureFrameParameterResolver.Style(result.Parameters);
            // Generator version and the "id.log" value are compared as well as style; a change in
            // any of them gives the commit a new Guid instead of the ticket's identity.
            var rebuilt = previous is not null && (previous.GeneratorVersion != result.GeneratorVersion ||
                !Equals(previous.Parameters.GetValueOrDefault("id.log"), result.Parameters.GetValueOrDefault("id.log")));
            _session.CommitPartSet(result, document, (styleChanged || rebuilt) ? Guid.NewGuid() : ticket.EditIdentity, () => _pfrEdit?.CanUseCurrentResult == true);
            _pfrEdit!.ConfirmCommitted(result);
            _pfrResultVersion = result.ResultVersion;
            _pfrMembersNote = previous is null ? null : PictureFrameMembersNote(previous, result);
        }
        finally { _pfrObservedDocument = _session.Document; _pfrCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    // Bilan d'avant et d'après: chaque sortie est appariée par rôle et comparée par
    // empreinte; la mention liste ce qui a été ajouté, reconstruit, renuméroté ou retiré.
    internal static Func<string> PictureFrameMembersNote(CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        var style = PictureFrameParameterResolver.Style(after.Parameters);
        var previousStyle = PictureFrameParameterResolver.Style(before.Parameters);
        var parts = new List<Func<string>>();
        foreach (var output in after.Outputs)
        {
            var previous = before.Output(output.Role);
            var role = PictureFrameRoleName(output.Role, style);
            var revision = output.Revision ?? 1;
            if (previous is null) parts.Add(() => UiTexts.Format("PictureFrame.Host.Member.Added", [role, revision]));
            else if ((previous.GeometryFingerprint is { } f1 && output.GeometryFingerprint is { } f2 ? f1 == f2 : previous.MeshFingerprint == output.MeshFingerprint) is false) parts.Add(() => UiTexts.Format("PictureFrame.Host.Member.Changed", [role, revision]));
            else if (revision > (previous.Revision ?? 1)) parts.Add(() => UiTexts.Format("PictureFrame.Host.Member.IdentityOnly", [role, revision]));
        }
        foreach (var lost in before.Outputs.Where(o => after.Output(o.Role) is null))
        {
            // A retired member is named with the previous style, because its role no longer exists
            // under the new one.
            var role = PictureFrameRoleName(lost.Role, previousStyle);
            parts.Add(() => UiTexts.Format("PictureFrame.Host.Member.Retired", [role]));
        }
        var version = after.ResultVersion;
        // With no clauses the note states the new result version as unchanged.
        return () => parts.Count is 0 ? UiTexts.Format("PictureFrame.Host.Member.Same", [version]) :
            string.Join(UiTexts["PictureFrame.Arg.ClauseSeparator"], parts.Select(p => p()));
    }

    private void DropPictureFramePendingSteps()
    {
        _pfrQueueGeneration++;
        _pfrQueuedSteps.Clear();
        _pfrStepQueue = null;
        _pfrLastStepStructural = false;
        // Keys are copied before Clear so that the panel still learns which fields to discard.
        var fields = _pfrDeferredDrafts.Keys.ToArray();
        _pfrDeferredDrafts.Clear();
        // With no panel, the deferred text is dropped without being discarded from any field.
        if (fields.Length == 0 || _pfrPanel is not { } vm) return;
        // If DiscardDraft raises draft events, the _pfrUpdating check in PictureFrameDraftChanged
        // ignores them, and the finally block restores the flag even when a discard throws.
        _pfrUpdating = true;
        try
        {
            foreach (var field in fields) vm.DiscardDraft(field);
        }
        finally { _pfrUpdating = false; }
    }
}
