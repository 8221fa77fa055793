/*
 * Rebuilds the pen-holder template output, either from the panel's current values or from a
 * supplied parameter set. The edit session hands out a ticket and a cancellation token per build,
 * and the ticket decides whether a result or failure still counts. A build validates the
 * parameters, renders label art, and writes each label's resolved font back into the draft. It
 * then generates geometry on a worker thread and prepares preview documents, committing the result
 * when applied or showing it as a preview otherwise. Failures are turned into a field, a header
 * and corrections for the panel. The finally block clears the building flag only for the build
 * that is still current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null input reads the panel values and first waits for queued steps. A supplied input is
    /// copied and skips that wait.
    /// </summary>
    private async Task RebuildPenHolderAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, CancellationToken ct = default)
    {
        // Capturing the panel and edit lets the later ReferenceEquals checks notice that either
        // was replaced during an await.
        var vm = _penPanel;
        var edit = _penEdit;
        if (vm == null || edit == null) return;
        if (edit.DraftErrors.Count != 0 || _penConfirming) return;
        if (input == null && PenHolderQueueBusy)
        {
            // This loops because a step can be queued while an earlier one is awaited. Replacement
            // of the edit or panel abandons the build.
            while (_penStepQueue is Task queued && !queued.IsCompleted)
            {
                await queued;
                if (!ReferenceEquals(edit, _penEdit) || !ReferenceEquals(vm, _penPanel)) return;
            }
            // Awaited steps may have added draft errors or started confirmation, so the guard is
            // checked again.
            if (edit.DraftErrors.Count != 0 || _penConfirming) return;
        }
        _penDelay?.Cancel();
        // The ordinal copy keeps the font writes below from changing the caller's dictionary.
        var newDraft = input == null ? PenHolderValues()
            : new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        // When the applied, committed input matches, the committed result is reloaded instead of
        // regenerated. Any pending note is shown once and cleared.
        if (edit.IsApplied &&
            edit.Committed is { } committed &&
            PenHolderSameInput(newDraft, committed))
        {
            ReloadPenHolderFrom(committed, "PenHolder.Host.SameInput");
            if (_penNote is { } same)
            {
                vm.AppendLocalizedStatus(same);
                _penNote = null;
            }
            return;
        }
        // The hash covers the draft before fonts are written into it. The ticket is used later by
        // TryAccept, TryFail and the revision check in finally.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(newDraft));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.PenHolder");
        UpdatePenHolderEligibility();
        // The blocked header is cleared here and set again only when a PartSetBlockedException is
        // caught.
        _penBlocked = null;
        try
        {
            // Validate the parameters before any rendering or geometry work.
            var resolved = PenHolderParameterResolver.Resolve(newDraft, _penRegion, _penTarget);
            if (!resolved.IsValid)
            {
                // Only the first issue is thrown. Its corrections come from the entry for that
                // parameter, or null if there is none.
                var issue = resolved.Issues[0];
                throw new TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationException(
                    issue.ParameterId, issue.Code, issue.Message,
                    resolved.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }
            // Render first: the font each label resolves to is only known after rendering.
            var (outlines, vectors) = await LoadPenHolderArtAsync(newDraft, token);
            foreach (var (glyphId, outline) in outlines)
                newDraft[FontSlotOf(glyphId)] = new TemplateTextValue(outline.Font.Key);
            // A new instance starts at 1. An applied one adds 1 only when the committed result has
            // a fingerprint, so version 3 becomes 4, and stays 3 without one.
            var version = edit.IsApplied
                ? _penResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0)
                : 1;
            var request = new TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationRequest(
                edit.InstanceId, newDraft, outlines, vectors, _penItemId, _penName, _penOrigin,
                version);
            token.ThrowIfCancellationRequested();

            // Geometry off the UI thread, then the candidate's preview documents.
            var generator = _penGenerator;
            // The generator is read into a local so the worker lambda uses the instance present
            // when the build started.
            var attached = await Task.Run(() => generator.Generate(request, token), token);
            var (document, candidate) = await PreparePenHolderCandidateAsync(attached, token);

            // "Add new" places the part set; applied outputs keep their placement.
            if (!edit.IsApplied)
            {
                // PlaceNewPartSet may return the same instance. Only a different one updates the
                // origin and re-prepares the preview, since that preview used the old placement.
                var placed = PlaceNewPartSet(attached, candidate);
                if (!ReferenceEquals(placed, attached))
                {
                    attached = placed;
                    _penOrigin = placed.Origin;
                    (document, candidate) = await PreparePenHolderCandidateAsync(attached, token);
                }
            }
            // A session document that differs from the prepared one while this edit is still
            // current means the project changed mid-build. A replaced edit returns at the
            // TryAccept check instead.
            if (!ReferenceEquals(_session.Document, document) && ReferenceEquals(edit, _penEdit))
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");

            // The result is complete only when every rendered glyph outline also has vector art.
            var complete = outlines.Keys.All(vectors.ContainsKey);
            // A stale ticket or replaced edit drops the result without touching state.
            if (!ReferenceEquals(edit, _penEdit) || !edit.TryAccept(ticket, attached, true,
                    new TorviNia.Core.Templates.TemplateResultCapabilities(complete, true)))
                return;
            _penResult = attached;
            _penCandidate = candidate;
            _penTicket = ticket;
            _penFailure = null;
            // Applied: commit the result. "Add new": show it as a preview.
            if (vm.IsApplied) CommitPenHolder(attached, candidate, ticket);
            else
            {
                _session.ShowPartSetPreview(attached, candidate);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            // The text boxes follow the resolved fonts. Write back only values that moved.
            var current = PenHolderValues();
            var moved = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            foreach (var label in PenHolderTemplateDefinition.LabelTargets)
            {
                var id = PenHolderTemplateDefinition.LabelId(label, "font");
                if (!Equals(current[id], newDraft[id])) moved[id] = newDraft[id];
            }
            if (moved.Count > 0) SetPenHolderValues(moved);
            _penBefore = PenHolderValues();
            // The version and applied flag are frozen here. The status lambda still looks up
            // CadTexts each time it runs.
            var displayVersion = attached.ResultVersion;
            var displayApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                CadTexts["Template.Host.Applied.PenHolder"],
                displayApplied ? displayVersion : CadTexts["Status.Generating"]));
            var notes = attached.Notes.ToArray();
            if (notes.Length > 0)
                vm.AppendLocalizedStatus(() => string.Join(
                    Environment.NewLine,
                    notes.Select(note => CadTexts[note])));
            if (_penNote is { } moveNote)
            {
                vm.AppendLocalizedStatus(moveNote);
                _penNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A newer edit or close replaced us — it owns the state now.
        }
        catch (Exception ex)
        {
            // A failure from a replaced edit or stale ticket is ignored.
            if (!ReferenceEquals(edit, _penEdit) || !edit.TryFail(ticket)) return;
            CadFailureDiagnostics.ReportTemplateFailure("PenHolder", ex);
            // The two listed generation codes yield no field, so they report at panel level.
            static string? Faulting(Exception e) => e switch
            {
                TemplateHostFailureException h => h.Field,
                TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationException g
                    when g.Code is not ("B-PEN-BODY-FAIL" or "B-PEN-ENVELOPE") => g.Field,
                _ => null
            };
            var field = Faulting(ex);
            // Header is kept in _penFailure as a function, so its text can be formatted again
            // later.
            string Header() => ex is TemplateHostFailureException f1 ? f1.Presentation.Format(CadTexts)
                : ex is TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationException g1 ? TemplateGenerationText(g1.Code, g1.Message)
                : ex is Brinelor.Desktop.Cad.PartSetBlockedException b1 ? PartSetBlockText(b1.Message, b1.Code)
                : ex.Message;
            var header = Header();
            if (ex is Brinelor.Desktop.Cad.PartSetBlockedException)
                _penBlocked = header;
            // A field that has no visible control falls back to the whole-panel banner.
            if (field != null && !vm.Fields.ContainsKey(field)) field = null;
            // A non-empty correction list from a generation failure wins. Otherwise a host
            // failure's single correction is used, or else an empty list.
            var corrections = ex is TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationException g2
                && g2.Corrections is { Count: > 0 }
                ? g2.Corrections
                : ex is TemplateHostFailureException h2 && h2.Correction is { } h3 ? (IReadOnlyList<string>)[h3] : [];
            _penFailure = (field, Header, corrections);
            _penNote = null;
            // The field is located only when ReportBuildFailure returns true and a field survived
            // the visibility check.
            if (vm.ReportBuildFailure(field) && field != null) PenHolderLocate(field);
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(
                field, ex.Message, corrections.FirstOrDefault(),
                "Template.Host.MeshFailed.PenHolder")
            { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as TorviNia.Geometry.Templates.PenHolder.PenHolderGenerationException)?.Code ?? (ex as Brinelor.Desktop.Cad.PartSetBlockedException)?.Code }], field == null || PenHolderInContext(field));
            // With a committed version, the rejection message adds a kept-output line. The
            // whole-panel key is chosen for blocked part sets or when no field applies.
            var keptVersion = edit.Committed?.ResultVersion;
            var wholeReason = ex is PartSetBlockedException || field == null;
            vm.SetLocalizedStatus(() =>
            {
                var message = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    CadTexts["Template.Host.Rejected.PenHolder"], Header());
                if (keptVersion is { } kept)
                    message += Environment.NewLine + string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        CadTexts[wholeReason
                            ? "Template.Host.KeptOutput.PenHolder"
                            : "Template.Host.KeptOutput"],
                        kept);
                return message;
            });
        }
        finally
        {
            // A newer build with a later revision keeps IsBuilding set. The refreshes below run on
            // every path.
            if (ReferenceEquals(edit, _penEdit) && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }
            UpdatePenHolderEligibility();
            RefreshPenHolderPanel();
            RefreshViewportDimensions();
        }
    }
}
