/*
 * Rebuilds a knob-pull part from the editor panel's parameters and handles leaving the editor. The
 * rebuild first waits for any queued panel steps, then writes derived values back to the panel. It
 * evaluates and generates off the UI thread and prepares a document candidate, then either commits
 * or previews that candidate. The build ticket and the edit and panel references are checked after
 * each await, so that a superseded build changes nothing. Failures are recorded as field-level or
 * whole-part issues while the earlier result stays in place. Leaving asks for confirmation only
 * when the open edit cannot output.
 */
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.KnobPull;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Input settle → derived sync → background resolve → generate → candidate preparation
    /// → ticketed accept → preview or commit. A failure discards the candidate and keeps the prior
    /// result untouched. <paramref name="input"/> optionally overrides the panel-derived parameter map.</summary>
    private async Task RebuildKnobPullAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // A missing panel, an edit with draft errors, or a pending confirmation stops the rebuild
        // before anything is cancelled or marked as building.
        if (_kplPanel is not { } vm || _kplEdit is not { DraftErrors.Count: 0 } edit || _kplConfirming) return;
        if (input == null && KnobPullQueueBusy)
        {
            // The queue is re-read on each pass because a finished step may have queued another.
            // If the edit or panel is swapped while waiting, this rebuild belongs to a closed
            // session and quits.
            while (_kplStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                if (!ReferenceEquals(edit, _kplEdit) || !ReferenceEquals(vm, _kplPanel)) return;
            }
            if (edit.DraftErrors.Count != 0 || _kplConfirming) return;
        }
        _kplDelay?.Cancel();
        // Derived keys are computed from the other inputs, so an explicit input map gets them too.
        var values = KnobPullParameterResolver.SyncDerived(input ?? KnobPullValues());
        // Derived values are pushed to the panel only for panel-driven rebuilds, and only when at
        // least one differs from or is missing in the shown fields.
        if (input == null
            && KnobPullTemplateDefinition.DerivedKeys.Any(key => values.TryGetValue(key, out var derived)
                && (!vm.Fields.TryGetValue(key, out var shown) || !derived.Equals(shown))))
            SetKnobPullValues(KnobPullTemplateDefinition.DerivedKeys.ToDictionary(
                key => key, key => values[key], StringComparer.Ordinal));
        // Unchanged input on an applied edit reloads the committed result instead of generating
        // again, and still shows any carried note.
        if (edit.IsApplied && edit.Committed is { } committed
            && KnobPullSameInput(values, committed))
        { ReloadKnobPullFrom(committed, "KnobPull.Host.SameInput");
          if (_kplNote is { } restored) { vm.AppendLocalizedStatus(restored); _kplNote = null; }
          return; }
        // The ticket and cancellation token tie every later write to this build's revision.
        var (ticket, cancellation) = edit.BeginBuild(TorviNia.Core.Templates.CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.KnobPull");
        UpdateKnobPullEligibility();
        _kplBlocked = null;
        try
        {
            var model = await Task.Run(() => KnobPullParameterResolver.EvaluateCached(values, cancellation), cancellation);
            // The resolution display is refreshed even for invalid models, as long as the panel is
            // unchanged.
            if (ReferenceEquals(vm, _kplPanel)) { _kplLastModel = model; vm.RefreshResolution(); }
            if (!model.IsValid)
            {
                // An invalid but drawable model gets a diagnostic mesh. It is kept only if the
                // placement also succeeded and no newer revision has started.
                if (model.Drawable && model.Status != null)
                {
                    var meshGenerator = _kplGenerator;
                    var generatedMesh = await Task.Run(() =>
                        meshGenerator.BuildDiagnostic(model, cancellation), cancellation);
                    var diagnosticPose = generatedMesh == null ? null
                        : await Task.Run(() => KnobPullDisplayPlacement(model, generatedMesh), cancellation);
                    if (ReferenceEquals(edit, _kplEdit)
                        && edit.Revision == ticket.Revision)
                    {
                        _kplDiagnostic = generatedMesh == null || diagnosticPose == null ? null
                            : (model, generatedMesh, diagnosticPose);
                        // The view falls back from the previewed instance to the last accepted
                        // result, then to the committed one.
                        NormalizeKnobPullView(KnobPullObservedInstance(_session.PreviewDocument)
                            ?? _kplResult ?? edit.Committed);
                    }
                }
                else if (ReferenceEquals(edit, _kplEdit))
                {
                    _kplDiagnostic = null;
                    NormalizeKnobPullView(KnobPullObservedInstance(_session.PreviewDocument)
                        ?? _kplResult ?? edit.Committed);
                }
                // Only the first issue is raised, and the catch block turns it into the failure
                // report.
                var issue = model.Issues[0];
                throw new KnobPullGenerationException(issue.ParameterId, issue.Code, issue.Message, null);
            }
            // For example, if _kplResultVersion is 3 and the committed instance has an input
            // fingerprint, the version becomes 4. Without a fingerprint it stays 3, and an
            // unapplied edit always starts at 1.
            var resultVersion = edit.IsApplied
                ? _kplResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            var request = new KnobPullGenerationRequest(edit.InstanceId, values,
                _kplItemId, _kplName, _kplOrigin,
                _kplName,
                resultVersion) { Previous = previous, Model = model };
            cancellation.ThrowIfCancellationRequested();
            var generator = _kplGenerator;
            var part = await Task.Run(() =>
                generator.Generate(request, cancellation), cancellation);
            var (authored, nextCandidate) = await PrepareKnobPullCandidateAsync(part, cancellation);
            // Only unapplied parts may be relocated. A moved part needs a fresh candidate because
            // the first one was built at the old origin.
            if (!edit.IsApplied
                && PlaceNewPartSet(part, nextCandidate) is var moved && !ReferenceEquals(moved, part))
            { part = moved; _kplOrigin = part.Origin;
              (authored, nextCandidate) = await PrepareKnobPullCandidateAsync(part, cancellation); }
            // If the document changes while this build runs, the candidate no longer fits it, so
            // the build fails instead of being accepted.
            if (!ReferenceEquals(authored, _session.Document) && ReferenceEquals(edit, _kplEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // A false TryAccept means the build is stale, so it returns without touching the
            // stored result, failure state or status.
            if (!ReferenceEquals(edit, _kplEdit)
                || !edit.TryAccept(ticket, part, true,
                    new TemplateResultCapabilities(true, true)))
                return;
            _kplDiagnostic = null;
            _kplResult = part;
            _kplCandidate = nextCandidate;
            _kplTicket = ticket;
            _kplFailure = null;
            // Applied edits commit straight away, and others only replace the session preview.
            if (vm.IsApplied) CommitKnobPull(part, nextCandidate, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(part, nextCandidate);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeKnobPullView(part);
            _kplPriorInput = KnobPullValues();
            // Version and applied state are captured now so the lazily localized status keeps
            // these values.
            var displayedVersion = part.ResultVersion;
            var displayedApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => KnobPullUpdatedText(displayedApplied, displayedVersion));
            if (displayedApplied && _kplBodyNote is { } applyNote)
                vm.AppendLocalizedStatus(applyNote);
            // The carried note is shown once and then cleared.
            if (_kplNote is { } carried)
            {
                vm.AppendLocalizedStatus(carried);
                _kplNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures of superseded builds, or builds whose ticket TryFail rejects, are dropped
            // silently.
            if (!ReferenceEquals(edit, _kplEdit)
                || !edit.TryFail(ticket))
                return;
            CadFailureDiagnostics.ReportTemplateFailure("KnobPull", ex);
            // Generation codes starting with "B-KNP-" are treated as whole-part failures and not
            // tied to a field.
            var field = ex is TemplateHostFailureException failure
                ? failure.Field
                : ex is KnobPullGenerationException generation
                    && !generation.Code.StartsWith("B-KNP-", StringComparison.Ordinal)
                    ? generation.Field : null;
            Func<string> presentation = () => KnobPullFailureText(ex);
            if (ex is PartSetBlockedException) _kplBlocked = presentation();
            // A field the panel does not show cannot be located, so the failure is reported as
            // whole-part.
            if (field != null && !vm.Fields.ContainsKey(field)) field = null;
            IReadOnlyList<string> cites = (ex as TemplateHostFailureException)?.Correction is { } correction
                ? [correction] : [];
            _kplFailure = (field, presentation, cites);
            _kplNote = null;
            if (vm.ReportBuildFailure(field) && field != null) KnobPullLocate(field);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(field, ex.Message,
                    cites.FirstOrDefault(), "Template.Host.MeshFailed.KnobPull")
                { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                  Code = (ex as KnobPullGenerationException)?.Code
                    ?? (ex as PartSetBlockedException)?.Code }], true);
            var keptVersion = edit.Committed?.ResultVersion;
            var wholeReason = ex is PartSetBlockedException || field == null;
            vm.SetLocalizedStatus(() => KnobPullKeptText(vm, keptVersion, wholeReason, ex));
        }
        finally
        {
            // Only the build that still owns the current revision clears the busy flag, so a newer
            // running build keeps it set. The refreshes below run in every case.
            if (ReferenceEquals(edit, _kplEdit)
                && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            UpdateKnobPullEligibility();
            RefreshKnobPullPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }

    /// <summary>
    /// Returns true when the editor was closed and the caller may go to target. It returns false
    /// when the user chose to keep editing.
    /// </summary>
    private async Task<bool> LeaveKnobPullAsync(string target)
    {
        // Confirmation is needed only when the open edit cannot output. Otherwise the editor
        // closes at once.
        if (_kplEdit is { CanOutput: false } edit && _kplPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _kplName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.KnobPull", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.KnobPull"], body, "continue", CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // The edit may change while the dialog is open. In that case leaving succeeds only if
            // nothing is open any more.
            if (edit != _kplEdit)
                return _kplEdit is null;
            // Any answer other than "discard", including a dismissed dialog, keeps the editor
            // open.
            if (choice != "discard")
                return false;
            CloseKnobPull();
            return true;
        }
        CloseKnobPull();
        return true;
    }
}
