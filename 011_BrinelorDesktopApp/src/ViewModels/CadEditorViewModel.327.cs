using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Avalonia.Input;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public void RelinkPlantLabelRecord(string kind)
    {
        var edit = _pltEdit;
        var panel = _pltPanel;
        if (edit == null || panel == null || !PlantLabelTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        // Relinking is refused while any field holds an unparsed draft, because the resolver would
        // work from values that no longer match what the user sees.
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceDraft"]);
            return;
        }
        var values = PlantLabelValues();
        var facts = PlantLabelCurrentFacts(values);
        // With no current facts there is nothing to relink against, and this is reported the same
        // way as a resolver that found no match.
        var repaired = facts == null ? null : PlantLabelParameterResolver.RecordRelink(
            values, facts, kind, PlantLabelLinkInfo(), geometry: PlantLabelOfficialGeometry());
        if (repaired == null)
        {
            panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceRelinkNone"]);
            return;
        }
        SetPlantLabelValues(repaired);
        panel.RefreshResolution();
        _pltNote = () => CadTexts["PlantLabel.Host.EvidenceRelinked"];
        // The values from before the relink are passed so the step change can be compared against
        // the earlier state.
        PlantLabelStepChanged("evidence", values);
    }

    public void UnlinkPlantLabelRecord(string kind)
    {
        if (_pltEdit == null || _pltPanel == null
            || !PlantLabelTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var values = PlantLabelValues();
        // An evidence kind whose ".st" value is already "none" is not linked, so unlinking would
        // change nothing and no evidence step is recorded.
        if (PlantLabelParameterResolver.E(values, kind + ".st") == "none")
            return;
        SetPlantLabelValues(PlantLabelParameterResolver.RecordUnlink(kind));
        _pltPanel!.RefreshResolution();
        _pltNote = () => CadTexts["PlantLabel.Host.EvidenceUnlinked"];
        PlantLabelStepChanged("evidence", values);
    }

    private void PlantLabelDraftChanged(object? sender, (string Field, bool Changed, string Text) draft)
    {
        if (_pltUpdating || _pltEdit is not { } edit) return;
        if (draft.Changed)
        {
            // If the field is already deferred, only the queued text is replaced. The delay that
            // is already running picks it up, so no second timer starts.
            if (_pltDeferredDrafts.ContainsKey(draft.Field)) _pltDeferredDrafts[draft.Field] = draft.Text;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && PlantLabelStepPending(edit, PlantLabelValues()))
            {
                // While an earlier step is still pending on an applied label, the draft is held
                // back instead of applied at once. This keeps a fresh keystroke from interleaving
                // with that step.
                _pltDeferredDrafts[draft.Field] = draft.Text;
                _ = DeferPlantLabelDraftAsync(edit, draft.Field);
            } else {
                edit.ChangeDraft(draft.Field, draft.Text);
                // A raw change makes any scheduled build stale, so it is cancelled and the
                // building indicator is cleared.
                _pltDelay?.Cancel();
                if (_pltPanel is { } panel) panel.IsBuilding = false;
                ShowPlantLabelLastValidForRawInput(edit);
            }
        }
        else if (!_pltDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // If the values now equal the committed parameters, the committed result is restored
            // and no build is scheduled.
            if (!RestoreCommittedIfUnchanged(edit, PlantLabelValues(), edit.Committed?.Parameters))
                SchedulePlantLabelBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshObjectTree();
    }

    private async Task DeferPlantLabelDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        string text = _pltPanel!.Fields[field].Text;
        await Task.Delay(TemplateSettingsViewModel.DefaultChangeDelay);
        // The deferred text is applied only if the same edit session is open and the queued text
        // and the panel text both still equal the text captured before the delay. The field must
        // also not have gained a draft error meanwhile; otherwise the newer state wins and this
        // call does nothing.
        if (ReferenceEquals(edit, _pltEdit) && _pltDeferredDrafts.TryGetValue(field, out var queued)
            && queued == text && _pltPanel is { } panel
            && panel.Fields.TryGetValue(field, out var current) && current.Text == text
            && !edit.DraftErrors.ContainsKey(field))
        {
            _pltDeferredDrafts.Remove(field);
            edit.ChangeDraft(field, text);
            ShowPlantLabelLastValidForRawInput(edit);
        }
    }

    private void ShowPlantLabelLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _pltEdit)) return;
        DropPlantLabelDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropPlantLabelDiagnosticForRawInput()
    {
        if (_pltDiagnostic == null || _pltEdit is not {} edit) return;
        _pltDiagnostic = null;
        // The view falls back first to the instance in the preview document, then to the last
        // built result, then to the committed one.
        NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
            ?? _pltResult ?? edit.Committed!);
    }

    private void PlantLabelEditEnded(object? sender, EventArgs args)
    {
        if (_pltEdit is not { } edit) return;
        // A final rebuild is started only when no field has a draft error and the session is
        // Applied or Fresh. It is started before EndEdit so it uses the state as it was during
        // editing.
        bool needsCommit = edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (needsCommit) _ = RebuildPlantLabelAsync();
        edit.EndEdit();
    }

    private void SchedulePlantLabelBuild()
    {
        // Each call replaces the token, so only the latest change within the delay window leads to
        // a build.
        _pltDelay?.Cancel();
        _pltDelay?.Dispose();
        _pltDelay = new CancellationTokenSource();
        _pltPanel?.RefreshResolution();
        if (_pltPanel is { } panel) panel.SetStatusResource(
            panel.Resolution.IsValid ? "Template.Host.Waiting.PlantLabel" : "Template.Host.ConflictKept");
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        _ = DelayedPlantLabelBuildAsync(_pltDelay.Token);
    }

    private async Task DelayedPlantLabelBuildAsync(CancellationToken token)
    {
        try
        {
            // The 400 ms wait debounces rapid edits. A newer schedule cancels this one before it
            // builds.
            await Task.Delay(400, token);
            await RebuildPlantLabelAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private bool NeedsPlantLabelPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } committed
            || PlantLabelSameInput(prior, committed)) return false;
        // The prior input needs committing when no cached text exists for it, or when its cached
        // evaluation is valid.
        return PlantLabelTextCached(prior) is not { } written
            || PlantLabelEvaluator.EvaluateCached(prior, written).IsValid;
    }

    private static bool PlantLabelSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count && values.All(p
            => committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    private async Task RebuildPlantLabelAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        if (_pltEdit is not { } edit || _pltPanel is not { } panel || _pltName is not { } name) return;
        // The state store keeps an entry only when the layout field has no draft error and the
        // range resolves to exactly one entry. In every other case the stored entry is removed.
        if (!edit.DraftErrors.TryGetValue(_pltLayoutActive ? PlantLabelCurrentRange() : "?", out var layoutError)
            && PlantLabelRange(PlantLabelValues(), _pltLongTextKind) is {Count: 1} only)
            PlantLabelStateStore.Put(edit.InstanceId, PlantLabelRange(PlantLabelValues(), _pltLongTextKind)![0],
                _pltName, _pltLongTextKind ?? "field");
        else PlantLabelStateStore.Remove(edit.InstanceId);
        _pltDelay?.Cancel();
        // With draft errors present, no build runs. The view returns to the last good instance,
        // and an intensity error is shown in preference to the generic message.
        if (edit.DraftErrors.Count > 0)
        {
            _pltDiagnostic = null;
            NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                ?? _pltResult ?? edit.Committed!);
            panel.IsBuilding = false;
            if (edit.DraftErrors.TryGetValue("effect.i", out var intensityError))
                panel.SetLocalizedStatus(() => TemplateSettingsViewModel.FieldErrorText(intensityError));
            else panel.SetStatusResource("Template.Error.CorrectBeforeChanges");
            return;
        }
        UpdatePlantLabelEligibility();
        if (!edit.CanOutput) return;
        PlantLabelModel? diagnostic = null;
        while (true)
        {
        // Starting a build cancels any build still in flight, so only the newest build's result
        // can land.
        _pltCts?.Cancel();
        var cts = _pltCts = new CancellationTokenSource();
        panel.IsBuilding = true;
        panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.Building"]);
        try
        {
            var values = input ?? PlantLabelValues();
            var (result, failure) = await Task.Run(() => PlantLabelInstanceBuilder.Create(
                _pltName, _pltResultVersion + 1, edit.InstanceId, values, PlantLabelOfficialGeometry(), diagnostic, cts.Token), cts.Token);
            // A result is dropped if the edit session or the build token was replaced while it
            // ran.
            if (!ReferenceEquals(edit, _pltEdit) || !ReferenceEquals(cts, _pltCts))
                return;
            if (failure != null)
            {
                var match = PlantLabelQualityLimitExpression().Match(failure.Value.Message);
                // A failure counts as a quality limit only when its message matches the pattern
                // and names a known limit for this version. The named parameter must be a number,
                // and the message must equal the pattern's format filled with that value in G17
                // invariant form, which makes the text match exactly.
                bool quality = match.Success && PlantLabelQualityLimits(_pltName, _pltResultVersion + 1)
                    .TryGetValue(match.Groups[1].Value, out var kind) &&
                    values.GetValueOrDefault(kind) is
                        {
                            Kind: TorviNia.Core.Templates.TemplateParameterValueKind.Number,
                            NumberValue: var value
                        } &&
                    failure.Value.Message == string.Format(CultureInfo.InvariantCulture, match.Groups[2].Value,
                        value.ToString("G17", CultureInfo.InvariantCulture));
                // Failures outside the generation fields that are not quality limits fall through
                // to a full rebuild instead of being shown as field diagnostics.
                if (!PlantLabelParameterResolver.GenerationFieldNames.Contains(failure.Value.FieldName) && !quality)
                {
                    _pltBuildTask = Rebuild();
                    await _pltBuildTask;
                    return;
                }
                diagnostic = null;
                NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                    ?? _pltResult ?? edit.Committed!);
                RefreshViewportDimensions();
                // For a quality limit, the limit id from the message stands in for the builder's
                // constraint ids.
                _pltFailure = (failure.Value.FieldName, failure.Value.Documentation, quality ? [match.Groups[1].Value] : failure.Value.ConstraintIds);
                _pltDiagnostic = failure.Value.Diagnostic;
                panel.ClearGenerationIssues();
                panel.IsBuilding = false;
                panel.RefreshResolution();
                RefreshPlantLabelPanel();
                PlantLabelStepChanged("generate");
                return;
            }
            // The awaited result is tied to the project and to a build ticket keyed by the input
            // fingerprint, so a later acceptance can tell whether it still matches.
            _pltAwait = (result, StudioProjectId, edit.BeginBuild(PlantLabelInputFingerprint(values)).Ticket, values);
            panel.CompleteBuild(edit, result!, PlantLabelCapabilities());
            PlantLabelDraftAccepted();
            RefreshPlantLabelPanel();
            return;
        } catch (Exception ex) when (ex is InvalidOperationException or FormatException or InvalidDataException)
        {
            if (!ReferenceEquals(edit, _pltEdit)) return;
            _pltDiagnostic = null;
            NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
                ?? _pltResult ?? edit.Committed!);
            RefreshViewportDimensions();
            panel.ClearGenerationIssues();
            panel.SetFailureStatus(ex);
            RefreshPlantLabelPanel();
            PlantLabelStepChanged("generate");
            return;
        }
        }
    }

    private async Task<(CadDocument Base, CadDocument Candidate)> PreparePlantLabelCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // The candidate is prepared against the current document. If the document changes during
        // preparation, it is retried, up to attempt 3. After that the last candidate is returned
        // with the document it was prepared against.
        for (int attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var document = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, document);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3
                && !token.IsCancellationRequested) { }
        }
    }

    private async Task ReanchorPlantLabelPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_pltResult is not { } result || _pltCandidate == null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PreparePlantLabelCandidateAsync(result, CancellationToken.None);
            // The re-anchored candidate is discarded if, during the await, the session, the
            // applied state, the document or the result changed.
            if (!ReferenceEquals(edit, _pltEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _pltResult)) return;
            _pltCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(edit, _pltEdit)) _pltPanel?.SetFailureStatus(ex, true);
        }
    }

    private void ApplyPlantLabel()
    {
        if (_pltCandidate == null || _pltTicket == null || _pltEdit == null) return;
        var result = _pltEdit.RequireCurrentResult(false);
        CommitPlantLabel(result, _pltCandidate, _pltTicket);
        _pltPanel.IsApplied = true;
        _pltEdit.EndEdit();
        // Selection goes to the focused role's output, or to the first output when that role is
        // absent.
        SelectDesignItems([result.Output(_pltFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
    }

    private void CommitPlantLabel(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous = null)
    {
        // The committing flag spans the document commit. The finally block records the resulting
        // document as observed, so this commit is not later taken for an outside change.
        _pltCommitting = true;
        try
        {
            bool styleChanged = previous != null && (PlantLabelParameterResolver.E(previous.Parameters, "style")
                != PlantLabelParameterResolver.E(result.Parameters, "style")
                || !previous.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)
                    .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)));
            bool updateIntent = previous != null && (previous.GeneratorVersion != result.GeneratorVersion
                || !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                    result.Parameters.GetValueOrDefault("id.log")));
            // A changed style, a changed set of output roles, a new generator version or a changed
            // "id.log" gets a fresh edit identity. Otherwise the ticket's identity is reused.
            _session.CommitPartSet(result, document, styleChanged || updateIntent ? Guid.NewGuid() : ticket.EditIdentity,
                () => _pltEdit?.CanUseCurrentResult == true);
            _pltEdit!.ConfirmCommitted(result);
            _pltResultVersion = result.ResultVersion;
            _pltMembersNote = previous == null ? null : PlantLabelMembersNote(previous, result);
        }
        finally { _pltObservedDocument = _session.Document; _pltCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    internal static Func<string?>? PlantLabelMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        string style = PlantLabelParameterResolver.E(after.Parameters, "style");
        string oldStyle = PlantLabelParameterResolver.E(before.Parameters, "style");
        var parts = new List<Func<string?>>();
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            string role = PlantLabelRoleName(output.Role, style);
            // An output without a revision counts as revision 1, on both sides of the comparison.
            int revision = output.Revision ?? 1;
            if (old == null)
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Added", role, revision));
            }
            else if (old.GeometryFingerprint is { } oldFingerprint
                && output.GeometryFingerprint is { } newFingerprint
                ? oldFingerprint != newFingerprint
                : old.MeshFingerprint != output.MeshFingerprint)
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Changed", role, revision));
            }
            else if (revision > (old.Revision ?? 1))
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.IdentityOnly", role, revision));
            }
        }
        // Roles missing from the new result are reported as retired, named with the old style.
        foreach (var old in before.Outputs.Where(o => after.Output(o.Role) == null))
        {
            string role = PlantLabelRoleName(old.Role, oldStyle);
            parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Retired", role));
        }
        int version = after.ResultVersion;
        // The note is built lazily so its text follows the current UI language each time it is
        // read.
        return () => parts.Count > 0
            ? string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"], parts.Select(p => p()!))
            : UiTexts.Format("PlantLabel.Host.Member.Same", version);
    }

    private void DropPlantLabelPendingSteps()
    {
        // Bumping the generation marks any queued step work still in flight as stale.
        _pltQueueGeneration++;
        _pltQueuedSteps.Clear();
        _pltStepQueue = null;
        _pltLastStepStructural = false;
        string[] drafts = _pltDeferredDrafts.Keys.ToArray();
        _pltDeferredDrafts.Clear();
        if (drafts.Length == 0 || _pltPanel is not { } panel) return;
        // The updating flag keeps the discards from re-entering the draft-changed handler.
        _pltUpdating = true;
        try { foreach (string draft in drafts) panel.DiscardDraft(draft); }
        finally { _pltUpdating = false; }
    }

    public void RevertPlantLabelToCommitted()
    {
        if (_pltEdit is not { Committed: { } committed } || _pltPanel == null) return;
        DropPlantLabelPendingSteps();
        ReloadPlantLabelFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>The Discard Draft command: revert changed values to the applied text, or close this
    /// if nothing was ever applied (there is nothing committed to revert to).</summary>
    private void DiscardPlantLabelDraft()
    {
        if (_pltEdit is { Committed: not null }) RevertPlantLabelToCommitted();
        else ClosePlantLabel();
    }

    private void ReloadPlantLabelFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_pltEdit is not { } edit || _pltPanel is not { } panel) return;
        _pltDelay?.Cancel();
        edit.Invalidate();
        // The font is reloaded when the face parameter differs or an earlier font load is still
        // running.
        bool fontChanged = PlantLabelParameterResolver.T(PlantLabelValues(), "tx.f")
            != PlantLabelParameterResolver.T(instance.Parameters, "tx.f") || !_pltFontTask.IsCompleted;
        // Each reload takes a new request number. Only the latest restore may set the face.
        long fontRequest = ++_pltFontRequest;
        SetPlantLabelValues(instance.Parameters);
        _pltUpdating = true;
        try
        {
            foreach (var message in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(message);
                panel.DiscardDraft(message);
            }
        }
        finally { _pltUpdating = false; }
        // Building, accepting and confirming the committed instance makes it the current result
        // without running the generator.
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, checksPassed: true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _pltResult = instance;
        _pltResultVersion = instance.ResultVersion;
        _pltItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        if (!_pltItemIds.ContainsKey(_pltFocusRole))
        {
            // A focus role with no output in this instance falls back to "body".
            _pltFocusRole = "body";
            OnPropertyChanged(nameof(PlantLabelFocusRole));
        }
        _pltSavedOutlines = instance.TextOutlines;
        _pltCandidate = null;
        _pltTicket = null;
        _pltBlocked = null;
        _pltFailure = null;
        _pltDiagnostic = null;
        _pltAwait = null;
        _pltPriorInput = PlantLabelValues();
        NormalizePlantLabelView(instance);
        FillPlantLabelStyleChoices(panel);
        if (fontChanged) _pltFace = null;
        RefreshPlantLabelFontField(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
        if (fontChanged) _pltFontTask = RestorePlantLabelFontAsync(edit, panel, instance, fontRequest);
    }

    private async Task RestorePlantLabelFontAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, CadPartSetTemplateInstance instance, long request)
    {
        var face = await ResolvePlantLabelFaceAsync(instance, instance.Parameters, CancellationToken.None);
        // The restored face is ignored if the session, the panel or the request changed, or if the
        // font parameter has moved on.
        if (!ReferenceEquals(edit, _pltEdit) || !ReferenceEquals(vm, _pltPanel) || request != _pltFontRequest
            || PlantLabelParameterResolver.T(PlantLabelValues(), "tx.f")
                != PlantLabelParameterResolver.T(instance.Parameters, "tx.f")) return;
        _pltFace = face;
        RefreshPlantLabelFontField(vm);
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
    }

    private string? PlantLabelReadinessReason(Guid instanceId)
    {
        return _pltEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _pltName!) : null;
    }

    private async Task<bool> ConfirmPlantLabelDraftBeforeHistoryAsync(bool undo)
    {
        // History proceeds without asking unless an applied label currently cannot output.
        if (_pltEdit is not { Committed: { } committed } edit || !edit.IsApplied || edit.CanOutput
            || _pltPanel == null) return true;
        string decision = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.PlantLabel",
            _pltName!, committed.ResultVersion, undo);
        // Any answer other than a discard choice cancels the undo or redo, as does a session that
        // changed while the question was open.
        if (decision is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _pltEdit)) return false;
        RevertPlantLabelToCommitted();
        return true;
    }

    private async Task DuplicatePlantLabelAsync()
    {
        // Only a label that can output and has been committed is duplicated; the copy is made from
        // the committed instance.
        if (_pltEdit is not { CanOutput: true, Committed: { } committed }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.PlantLabel"]));
            await EditPlantLabelAsync(copy, _pltFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (_pltPanel != null) _pltPanel.SetFailureStatus(ex);
        }
    }
}
