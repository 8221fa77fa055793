using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Host flow for the CableWinder part-set template.</summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Prepara o candidato da bobina sobre o documento vigente. Se o documento
    /// mudou durante a preparação, tenta de novo (até três vezes) sobre o novo.
    /// </summary>
    private async Task<(CadDocument Source, CadDocument Candidate)> PrepareCableWinderCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        // The loop runs at most four preparations: the first and up to three retries.
        var attempt = 0;
        while (true)
        {
            var source = _session.Document;
            try
            {
                var candidate = await _session.PreparePartSetAsync(result, token, false);
                // A result prepared on a document that was replaced meanwhile is retried; after
                // three retries the last candidate is returned even if the document moved again.
                if (ReferenceEquals(source, _session.Document) || attempt >= 3)
                {
                    return (source, candidate);
                }
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document)
                && attempt < 3 && !token.IsCancellationRequested)
            {
                // O documento mudou durante a preparação: tenta de novo sobre ele.
            }
            // The counter rises after both a stale result and a swallowed exception, so a failure
            // while the document keeps changing ends after the fourth attempt.
            attempt++;
        }
    }

    /// <summary>
    /// Prepara de novo o candidato do preview sobre o documento atual e o mostra,
    /// a menos que a edição, o documento ou o resultado tenham mudado nesse meio
    /// tempo ou a edição já tenha sido aplicada.
    /// </summary>
    private async Task ReanchorCableWinderPreviewAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        var result = _windResult;
        if (result == null || _windCandidate == null || !edit.CanUseCurrentResult)
        {
            return;
        }
        try
        {
            // No token is passed, so a re-anchor started here cannot be cancelled by closing the
            // editor; the checks after the await catch that case instead.
            var (previous, candidate) = await PrepareCableWinderCandidateAsync(result, CancellationToken.None);
            // Each condition is checked again after the await because the editor can be closed,
            // replaced, applied or rebuilt while preparation runs.
            if (edit != _windEdit || edit.IsApplied || previous != _session.Document
                || result != _windResult)
            {
                // Modelo trocado durante a preparação: o candidato não vale mais.
                return;
            }
            _windCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // A failure from a replaced edit must not write into the panel of the current one.
            if (edit == _windEdit)
            {
                _windPanel?.SetFailureStatus(ex, true);
            }
        }
    }

    /// <summary>
    /// Applies the candidate built for the current draft. It refuses one whose model
    /// or claims went stale while the settings panel was open, so the document and
    /// the settings panel never refer to different things.
    /// </summary>
    private void ApplyCableWinder()
    {
        // Without a candidate, ticket and edit there is nothing consistent to apply, so the call
        // does nothing.
        if (_windCandidate == null || _windTicket == null || _windEdit == null)
        {
            return;
        }
        var result = _windEdit.RequireCurrentResult(false);
        // Commit comes before the panel is marked applied and the edit ends, so a commit that
        // throws leaves the panel still showing an unapplied draft.
        CommitCableWinder(result, _windCandidate, _windTicket);
        _windPanel.IsApplied = true;
        _windEdit.EndEdit();
        // The first output is selected, so a result is expected to have at least one output.
        SelectDesignItems(new[] { result.Outputs[0].ItemId });
        UpdateCableWinderEligibility();
        RefreshCableWinderPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Commits an accepted result as one document edit and, when a previous result
    /// is given, remembers a note on whether the member's geometry was kept or changed.
    /// </summary>
    private void CommitCableWinder(CadPartSetTemplateInstance result,
        CadDocument document, TemplateBuildTicket ticket,
        CadPartSetTemplateInstance? previous = null)
    {
        // While this flag is set, document change notifications caused by the commit are ignored
        // by the session synchronizer.
        _windCommitting = true;
        try
        {
            // The callback lets the host check, at commit time, that the draft is still usable, so
            // a result that went stale in between is refused.
            _session.CommitPartSet(result, document, ticket.EditIdentity, () => _windEdit?.CanUseCurrentResult ?? false);
            // Accept the result only after the host committed it: a host that
            // rejected the document must not retire this draft.
            _windEdit!.ConfirmCommitted(result);
            _windResultVersion = result.ResultVersion;
            _windMembersNote = previous == null ? null : CableWinderMembersNote(previous, result);
        }
        finally
        {
            // Our own commit moved the document: it must not read as an edit of the
            // template.
            _windObservedDocument = _session.Document;
            _windCommitting = false;
        }
        RefreshDeskPlateItemCard();
    }

    internal static Func<string?> CableWinderMembersNote(
        CadPartSetTemplateInstance before, CadPartSetTemplateInstance after)
    {
        // Only the first output is compared, and only against the earlier output with the same
        // role; no earlier output with that role counts as changed.
        var member = after.Outputs[0];
        var previous = before.Outputs.FirstOrDefault(output => output.Role == member.Role);
        // Geometry fingerprints are compared when both sides carry one; otherwise the mesh
        // fingerprints decide, so a missing geometry fingerprint on either side falls back to the
        // mesh.
        var same = previous is not null
            && (previous.GeometryFingerprint is not null && member.GeometryFingerprint is not null
                ? previous.GeometryFingerprint == member.GeometryFingerprint
                : previous.MeshFingerprint == member.MeshFingerprint);
        // A member with no revision is reported as revision 1.
        var revision = member.Revision ?? 1;
        // The text is built when the returned function is called, not now, so it uses the UI
        // language in effect when the note is shown.
        return () => UiTexts.Format(
            same ? "CableWinder.Host.Member.Same" : "CableWinder.Host.Member.Changed",
            UiTexts["CableWinder.Role.body"], revision);
    }

    /// <summary>
    /// Discards the debounced steps that had not reached the engine, AND whatever
    /// draft a deferred step left in the panel.
    /// </summary>
    private void DropCableWinderPendingSteps()
    {
        // Bumping the generation lets steps already running see that they were dropped and discard
        // their results.
        _windQueueGeneration++;
        _windQueuedSteps.Clear();
        _windStepQueue = null;
        _windLastStepStructural = false;
        // The keys are copied before the dictionary is cleared so the panel can still be told
        // which drafts to discard.
        var drafts = _windDeferredDrafts.Keys.ToArray();
        _windDeferredDrafts.Clear();
        if (drafts.Length == 0 || _windPanel is not { } panel)
        {
            return;
        }
        // The flag keeps DiscardDraft from being read back as a user edit through the panel's
        // change events.
        _windUpdating = true;
        try
        {
            foreach (var @field in drafts)
            {
                panel.DiscardDraft(@field);
            }
        }
        finally
        {
            _windUpdating = false;
        }
    }

    /// <summary>
    /// Throws away the pending steps and drafts and adopts the committed result again.
    /// </summary>
    public void RevertCableWinderToCommitted()
    {
        if (_windEdit?.Committed is not { } instance || _windPanel == null)
        {
            return;
        }
        DropCableWinderPendingSteps();
        // Pending steps are dropped first so none of them reaches the engine after the reload and
        // overwrites the committed values.
        ReloadCableWinderFrom(instance, "Template.Host.DraftDiscarded");
    }

    /// <summary>
    /// Descarta a edição da bobina: com um resultado cometido, restaura esse
    /// resultado; sem cometido nenhum, fecha o editor.
    /// </summary>
    private void DiscardCableWinderDraft()
    {
        if (_windEdit?.Committed != null)
        {
            RevertCableWinderToCommitted();
            return;
        }
        CloseCableWinder();
    }

    private void ReloadCableWinderFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_windEdit is not { } edit || _windPanel is not { } panel)
        {
            return;
        }
        // The debounce timer is stopped first so a delayed step cannot fire against the values
        // being restored.
        _windDelay?.Cancel();
        edit.Invalidate();
        // Values are set before drafts are resolved, so the discarded drafts fall back to the
        // committed parameters.
        SetCableWinderValues(instance.Parameters);
        _windUpdating = true;
        try
        {
            // The keys are copied because ResolveDraft removes entries from the dictionary being
            // walked.
            foreach (var @field in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(@field);
                panel.DiscardDraft(@field);
            }
        }
        finally
        {
            _windUpdating = false;
        }
        // The committed instance goes through the normal build, accept and commit steps, so the
        // edit's state reads as a committed, applied result and no rebuild starts.
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, checksPassed: true,
            new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _windResult = instance;
        _windResultVersion = instance.ResultVersion;
        _windCandidate = null;
        _windTicket = null;
        _windBlocked = null;
        _windFailure = null;
        // The prior input is taken after the values are set, so the next step compares against the
        // reloaded parameters.
        _windPriorInput = CableWinderValues();
        NormalizeCableWinderView(instance);
        FillCableWinderStyleChoices(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdateCableWinderEligibility();
        RefreshCableWinderPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Motivo para segurar um passo agora, ou nada: enquanto a edição desta
    /// instância não pode gerar saída, o passo espera.
    /// </summary>
    private string? CableWinderReadinessReason(Guid instanceId)
    {
        var edit = _windEdit;
        // Only a step for the edited instance is held back; other instances are never blocked
        // here.
        return edit is not null && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _windName)
            : null;
    }

    /// <summary>
    /// Pergunta antes de um passo do histórico desfazer/refazer a geometria
    /// cometida quando o Aplicado tem edição ainda não confirmada.
    /// <c>true</c> = pode seguir (a edição, se havia, foi descartada).
    /// </summary>
    private async Task<bool> ConfirmCableWinderDraftBeforeHistoryAsync(bool undo)
    {
        var edit = _windEdit;
        // The user is asked only when an applied edit holds a draft that cannot output; in every
        // other case history moves freely.
        if (edit is { IsApplied: true, CanOutput: false } && edit.Committed is { } active
            && _windPanel != null)
        {
            var choice = await AskTemplateHistoryDraftAsync(
                "Template.Host.PendingTitle.CableWinder", _windName,
                active.ResultVersion, undo);
            // The edit is checked again after the dialog, because the editor can be closed or
            // replaced while it is open; a stale edit or any other answer cancels the history
            // step.
            if ((choice == "discard-undo" || choice == "discard-redo") && edit == _windEdit)
            {
                RevertCableWinderToCommitted();
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    private async Task DuplicateCableWinderAsync()
    {
        // Only a committed result whose edit can output is copied, so a copy never carries an
        // unfinished draft.
        if (_windEdit is not { CanOutput: true } || _windEdit.Committed is not { } committed)
        {
            return;
        }
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.CableWinder"]));
            // The editor switches to the copy before the status is set, so the message reports on
            // the new editor.
            await EditCableWinderAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "CableWinder.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            _windPanel?.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// The panel's finish button: waits for the queued steps, rebuilds when the
    /// current result is not usable, applies it if it was not applied yet and
    /// closes the editor when the edit can output.
    /// </summary>
    private async Task FinishCableWinderAsync()
    {
        if (_windEdit is not { } edit || _windPanel is not { } vm)
        {
            return;
        }
        // The queued steps are sent and accepted FIRST, so a value still waiting
        // out its debounce interval is not lost.
        while (_windStepQueue is { IsCompleted: false } send)
        {
            // The loop reads the queue again after each await because a finished send can start a
            // new queued step.
            await send;
            // The editor was closed or replaced while waiting.
            if (edit != _windEdit || vm != _windPanel)
            {
                return;
            }
        }
        // With draft errors left, the user is sent to the first one instead of building.
        if (edit.DraftErrors.Count > 0)
        {
            CableWinderLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // The request counter and revision detect a second finish, a close or a new edit made
        // while the rebuild was running; in any of these cases this call stops.
        var request = ++_windFinishRequest;
        var revision = edit.Revision;
        // The error location request is always cancelled, even when the rebuild throws.
        vm.RequestErrorLocation();
        try
        {
            if (!edit.CanUseCurrentResult)
            {
                await RebuildCableWinderAsync(null);
            }
        }
        finally
        {
            vm.CancelErrorLocation();
        }
        if (request != _windFinishRequest || edit != _windEdit || edit.Revision != revision)
        {
            return;
        }
        // A refused candidate must not be applied.
        if (!edit.CanUseCurrentResult)
        {
            return;
        }
        if (!edit.IsApplied)
        {
            ApplyCableWinder();
        }
        // Closing only when the edit can output keeps the editor open on a result that was applied
        // but is still not ready.
        if (edit.CanOutput)
        {
            // The note is read before closing because CloseCableWinder clears it.
            var note = _windMembersNote;
            CloseCableWinder();
            if (note is not null) SetCadDisplayStatus(DesktopDisplayMessage.Raw(note()));
        }
    }

    /// <summary>
    /// Locates the field where a remaining error sits and switches to the end
    /// that field belongs to.
    /// </summary>
    private void CableWinderLocate(string field)
    {
        if (_windPanel is not { } vm || !vm.Fields.ContainsKey(field))
        {
            return;
        }
        var owner = CableWinderEndOf(field);
        // The end switches only when the field belongs to an end other than the shown one; solid
        // fields keep the current end.
        if (owner != null && owner != _windEnd)
        {
            _windEnd = owner;
            OnPropertyChanged(nameof(CableWinderEnd));
        }
        vm.RefreshResolution();
        vm.LocateError(field);
        RefreshCableWinderPanel();
    }

    /// <summary>
    /// Which end a parameter names, or <c>null</c> for a solid one. The arm's
    /// fields are prefixed with "A." or "B."; the support's fields carry the end
    /// after a two-character tag, as "s?.pA." / "s?.pB."; anything else names the
    /// solid's own span.
    /// </summary>
    internal static string? CableWinderEndOf(string field)
        => field.Length > 2 && (field[0] is 'A' or 'B') && field[1] == '.' ? field[..1]
            : field.Length > 6 && field[0] == 's' && field[2] == '.' && field[3] is 'p' && (field[4] is 'A' or 'B') && field[5] == '.' ? field.Substring(4, 1)
            : null;

    /// <summary>
    /// Applies a guided correction: the engine derives the adjusted values and the
    /// fields it names stop carrying their draft errors.
    /// </summary>
    private void CorrectCableWinder(string? action)
    {
        if (action is null || _windPanel is not { } panel || _windEdit is not { } edit)
        {
            return;
        }
        try
        {
            var before = CableWinderValues();
            // The engine gets the whole action text; the field list below only decides which draft
            // errors to clear.
            var after = CableWinderParameterResolver.Correct(before, action);
            // The fields named after ':' ("field" or "field=value", separated by ';').
            var balancedFields = action.Contains(':', StringComparison.Ordinal)
                ? action[(action.IndexOf(':') + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(term => term.Contains('=', StringComparison.Ordinal)
                        ? term[..term.IndexOf('=')] : term)
                    .ToArray()
                : Array.Empty<string>();
            // An error the engine corrected must not stay pinned as though unresolved.
            _windUpdating = true;
            try
            {
                foreach (var @field in balancedFields.Where(edit.DraftErrors.ContainsKey))
                {
                    edit.ResolveDraft(@field);
                    panel.DiscardDraft(@field);
                }
            }
            finally
            {
                _windUpdating = false;
            }
            // Drafts are resolved before the new values are set so the corrected values are not
            // kept back behind the old drafts.
            SetCableWinderValues(after);
            CableWinderStepChanged("correction", before);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
        {
            panel.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Copies one section's values onto the other.
    /// </summary>
    private void CopyCableWinderSection(string from, string to)
    {
        // No copy is made while a confirmation is open, so values cannot change under the question
        // being asked.
        if (_windPanel == null || _windEdit == null || _windConfirming)
        {
            return;
        }
        var clickBefore = CableWinderValues();
        var after = CableWinderParameterResolver.CopySection(clickBefore, from, to);
        // A copy that changes no value records no step and only reports that the sections already
        // match.
        if (after.All(pair => Equals(clickBefore.GetValueOrDefault(pair.Key), pair.Value)))
        {
            _windPanel.SetLocalizedStatus(() => CadTexts["CableWinder.Host.CopySame"]);
            return;
        }
        SetCableWinderValues(after);
        // A note that names the copied section.
        _windNote = () => CadTexts.Format("CableWinder.Host.Copied.Section", to, from);
        CableWinderStepChanged("copy", clickBefore);
    }

    private void CloseCableWinder()
    {
        if (_windEdit is { } closing)
        {
            _session.ForgetAutomaticTemplateName(closing.InstanceId);
        }
        // Bumping the finish and confirmation counters makes any finish or confirmation still
        // waiting see that it is stale when it resumes.
        _windFinishRequest++;
        _windFailure = null;
        _windQueuedSteps.Clear();
        _windStepQueue = null;
        _windDeferredDrafts.Clear();
        _windLastStepStructural = false;
        _windDelay?.Cancel();
        _windDelay?.Dispose();
        _windDelay = null;
        _windEvalCancel?.Cancel();
        _windEvalCancel = null;
        _windEvalKey = null;
        _windFixCancel?.Cancel();
        _windFixCancel = null;
        _windConfirmSerial++;
        _windConfirming = false;
        // An open question is cancelled so its task ends instead of acting on an editor that no
        // longer exists.
        if (_windConfirmTask is { IsCompleted: false })
        {
            // Closing declines an open ask.
            DeskPlateDialog.Cancel();
        }
        _windConfirmTask = null;
        _windEdit?.Dispose();
        _windEdit = null;
        var vm = _windPanel;
        if (vm != null)
        {
            // Handlers are removed before Dispose so the disposed panel cannot call back into this
            // view model.
            vm.FieldChanged -= CableWinderFieldChanged;
            vm.DraftChanged -= CableWinderDraftChanged;
            vm.EditEnded -= CableWinderEditEnded;
            vm.PropertyChanged -= CableWinderPanelPropertyChanged;
            vm.Dispose();
        }
        if (TemplateSettings == _windPanel)
        {
            TemplateSettings = null;
        }
        _windPanel = null;
        _windCandidate = null;
        _windTicket = null;
        _windResult = null;
        _windPriorInput = null;
        _windMembersNote = null;
        _windRefusal = null;
        _windLastAppliedNote = null;
        _windLastModel = null;
        _windFixes = null;
        ResetCableWinderView();
        // The session's template context ends with the editing session.
        _session.TemplateOutputEligibility = null;
        _session.DiscardTemplateProposal();
        OnPropertyChanged(nameof(IsCableWinderOpen));
        OnPropertyChanged(nameof(CableWinderEnd));
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        RefreshDeskPlateItemCard();
        RefreshViewportDimensions();
        RefreshObjectTree();
    }

    /// <summary>
    /// The template edit always knows whether its applied result is presentable and
    /// outputtable; closing is not the only way to use that claim.
    /// </summary>
    private void UpdateCableWinderEligibility()
    {
        // Uma edição que ainda não pode gerar saída cancela a composição de
        // saída em curso.
        if (_windEdit?.CanOutput == false)
        {
            // The old source is cancelled before it is replaced, so work started under it sees the
            // cancellation.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            // A prévia de saída aberta fica desatualizada, a menos que os itens
            // dela ainda aceitem o rascunho editado.
            if (IsCadOutputPreviewOpen)
            {
                var stale = true;
                // An open preview with no items is always marked stale.
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        stale = false;
                    }
                    catch (InvalidOperationException)
                    {
                        // Rascunho não permitido: a prévia fica desatualizada.
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_windPanel is { } panel && _windEdit is { } editEdit)
        {
            panel.CanApply = editEdit.CanUseCurrentResult;
            panel.CanDuplicate = editEdit.CanOutput;
            // Closing offers the same transaction without asking the user to separately
            // apply and then find a close control.
            var completed = panel.CanFinishAfterBuild(editEdit);
            // Finish is also offered when the panel reports the edit is complete after a build,
            // even if the current result cannot be applied.
            panel.CanFinish = panel.CanApply || completed;
            // Before the first Apply the button applies and ends; after it, it
            // completes the edit.
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsCableWinderOpen));
    }

    /// <summary>
    /// Output block for the edited CableWinder item while its edit cannot output;
    /// <c>null</c> otherwise.
    /// </summary>
    private TemplateOutputBlock? CableWinderOutputBlock(Guid itemId)
    {
        // A block is returned only for the edited item while its edit cannot output; every other
        // item passes.
        if (_windEdit is not { } edit || edit.CanOutput || _windPanel == null
            || itemId != _windItemId)
        {
            return null;
        }
        var partSet = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _windName;
        string nextStep;
        bool enterable = false;
        var errors = edit.DraftErrors.ToArray();
        if (edit.Committed is null || partSet is null)
        {
            nextStep = CadTexts["CableWinder.Host.OutputNoSaved"];
        }
        else if (errors.Length > 0)
        {
            nextStep = TemplateDraftCauses(_windPanel!, errors);
            // The problem can be located only when the first error names a field.
            enterable = errors[0].Key != null;
        }
        else if (edit.State == TemplateEditState.Invalid && _windFailure is { } failure)
        {
            // The field's place plus the failure's cause.
            nextStep = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                    TemplateFieldPlace(_windPanel!, failure.Issue),
                    TemplateTrimSentence(failure.Cause())));
            enterable = failure.Issue is not null;
        }
        else
        {
            nextStep = CadTexts[edit.State == TemplateEditState.Building
                ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        }
        return TemplateOutputBlockFor(itemId, name, "CableWinder",
            edit.Committed?.ResultVersion, nextStep, nextStep, enterable);
    }

    /// <summary>
    /// Locates the problem shown in the block: the erroring field, or the build
    /// failure's field when present. False when the item is not the one being edited.
    /// </summary>
    private bool LocateCableWinderOutputProblem(Guid itemId)
    {
        if (_windEdit is not { } edit || _windPanel == null || itemId != _windItemId)
        {
            return false;
        }
        string? firstError = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _windFailure?.Issue : null);
        if (firstError is not null)
        {
            CableWinderLocate(firstError);
        }
        return true;
    }

    /// <summary>
    /// Pairs the editor session with the document it edits: when the document
    /// moves without the editor's doing (undo, redo), the surfaces must follow
    /// the committed result instead of contradicting the canvas. Document writes
    /// made by <see cref="CommitCableWinder"/> itself are ignored.
    /// </summary>
    private void SynchronizeCableWinderSession()
    {
        // The commit's own document change is skipped, and the observed document is updated in the
        // commit's finally block.
        if (_windCommitting || _windEdit is not { } edit || _windPanel == null)
        {
            return;
        }
        var document = _session.Document;
        // The project is checked before the reference, so loading another project always closes
        // the editor.
        if (document.ProjectId != edit.ProjectId)
        {
            // Another document was loaded while the editor was open: the editor
            // simply ends.
            CloseCableWinder();
            return;
        }
        if (ReferenceEquals(document, _windObservedDocument))
        {
            return;
        }
        var adoptedDocument = _windObservedDocument;
        _windObservedDocument = document;
        // The references are compared, not the contents, so any replaced collection counts as a
        // change.
        if (adoptedDocument != null && ReferenceEquals(adoptedDocument.Objects, document.Objects)
            && ReferenceEquals(adoptedDocument.Procedural, document.Procedural)
            && ReferenceEquals(adoptedDocument.Items, document.Items))
        {
            // Nothing the editor depends on moved: only the viewport is refreshed.
            RefreshViewportDimensions();
            return;
        }
        var instance = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is re-anchored only when its part set is missing; any other change
        // leaves the preview as it is.
        if (!edit.IsApplied)
        {
            // A preview whose part set is gone from the document is prepared again
            // against the current document.
            if (instance == null)
            {
                _ = ReanchorCableWinderPreviewAsync(edit);
            }
            return;
        }
        if (instance == null)
        {
            var hadPending = !edit.CanOutput;
            CloseCableWinder();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(hadPending
                ? CadTexts["CableWinder.Host.RemovedPending"]
                : CadTexts["CableWinder.Host.Removed"]));
            return;
        }
        // If the fingerprint and version still match the committed result, the document moved for
        // some other reason and the draft is kept.
        var committedVersion = edit.Committed;
        if (committedVersion != null && instance.InputFingerprint == committedVersion.InputFingerprint
            && instance.ResultVersion == committedVersion.ResultVersion)
        {
            // The part set still holds the committed result: only the readiness
            // and the outline are refreshed; no draft is discarded.
            UpdateCableWinderEligibility();
            RefreshCableWinderPanel();
            RefreshViewportDimensions();
            return;
        }
        // The part set changed: pending steps are stale and the editor reloads
        // from the part set now in the document.
        DropCableWinderPendingSteps();
        ReloadCableWinderFrom(instance, edit.CanOutput
            ? "Template.Host.Synced" : "CableWinder.Host.SyncedDraftDropped");
    }

    /// <summary>
    /// Whether the selection may move to the given items. Staying on the edited
    /// item is always allowed; a preview not yet applied blocks the switch; an
    /// applied edit that can output closes; otherwise the user is asked.
    /// </summary>
    private bool TryLeaveCableWinderForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _windEdit;
        if (edit == null)
        {
            return true;
        }
        // An empty selection counts as leaving the item.
        if (itemIds.Count > 0 && itemIds.All(id => id == _windItemId))
        {
            return true;
        }
        if (!edit.IsApplied)
        {
            _windPanel.SetStatusResource("CableWinder.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseCableWinder();
            return true;
        }
        // The answer comes later, so the switch is refused for now; the dialog handles any later
        // move.
        _ = AskLeaveCableWinderAsync(itemIds.ToArray());
        return false;
    }
}
