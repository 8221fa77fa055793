/*
 * Rebuilds the cookie cutter from the panel values or a supplied input. It first waits for queued
 * panel steps, and it reuses the committed result when the input has not changed. Otherwise it
 * evaluates text and then mesh off the UI thread, under the token from the edit's BeginBuild
 * ticket. An invalid model may publish a diagnostic preview before it throws. A valid one is
 * generated, possibly placed afresh, and then accepted through TryAccept, which silently drops
 * superseded builds. An accepted result is held for migration review, committed, or shown as a
 * preview. Failures are reported only while the edit is current and TryFail takes the ticket, and
 * the finally block refreshes the panel, viewport and tree on every exit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Cookie-cutter host logic for <see cref="CadEditorViewModel"/>: building and previewing.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>Builds the cookie cutter from the panel values (or the given input) and settles the result.</summary>
    private async Task RebuildCookieCutterAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // The panel and edit are kept in locals so that later ReferenceEquals checks against the
        // fields can detect a replacement during any await.
        var vm = _ccsPanel;
        var edit = _ccsEdit;
        // Nothing is built while the draft has errors or a confirmation is pending.
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _ccsConfirming) return;

        // Wait for the queued steps to drain while this edit and panel stay current.
        if (input == null && CookieCutterQueueBusy)
        {
            // This loops because another step may be queued while the previous tail is awaited,
            // and it ends once the queue field is null or completed.
            while (_ccsStepQueue is { IsCompleted: false } tail)
            {
                await tail;
                // If the edit or panel changed during the wait, this build is abandoned.
                if (!ReferenceEquals(edit, _ccsEdit) || !ReferenceEquals(vm, _ccsPanel)) return;
            }
            // Draft errors or a confirmation may have appeared while draining, so the gate is
            // checked again.
            if (edit.DraftErrors.Count > 0 || _ccsConfirming) return;
        }
        _ccsDelay?.Cancel();
        var values = input ?? CookieCutterValues();
        // The copy uses ordinal keys whatever comparer the source had, and it keeps this build
        // independent of later changes to the source dictionary.
        var normalized = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);

        // Outside a migration, an applied edit whose committed input equals this one is reloaded
        // rather than rebuilt, and any pending note is shown once and then cleared.
        if (migration == null && edit.IsApplied
            && edit.Committed is { } current && CookieCutterSameInput(normalized, current))
        {
            ReloadCookieCutterFrom(current, "Design.CookieCutter.Host.SameInput");
            if (_ccsNote is { } sameNote) { vm.AppendLocalizedStatus(sameNote); _ccsNote = null; }
            return;
        }

        // The ticket carries the revision that later gates TryAccept, TryFail and the IsBuilding
        // reset, and the token cancels this build's awaits and off-thread work.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(normalized));
        vm.IsBuilding = true;
        vm.SetStatusResource("Design.CookieCutter.Host.Building");
        UpdateCookieCutterEligibility();
        // The blocked message is reset here and set again in the catch only for a
        // PartSetBlockedException.
        _ccsBlocked = null;

        // The device is read once so that evaluation and the generation request use the same one.
        var device = CookieCutterCurrentDevice();
        try
        {
            // Text bundle first; the expensive mesh part runs off-thread.
            var bundle = await CookieCutterTextAsync(normalized, token);
            var context = CookieCutterInputsFor(normalized, bundle);
            var model = await Task.Run(() => CookieCutterEvaluator.EvaluateCached(context, device, token), token);

            // Only the panel still shown records the model and refreshes its resolution.
            if (ReferenceEquals(vm, _ccsPanel))
            {
                _ccsLastModel = model;
                vm.RefreshResolution();
            }
            // Every invalid model ends in the throw below, and only a drawable model that is not
            // pending first gets a diagnostic preview.
            if (!model.IsValid)
            {
                if (model.Drawable && !model.Pending)
                {
                    // Each member's mesh and template frame, as Generate builds them.
                    var modelMeshes = await Task.Run(() => (IReadOnlyDictionary<string, CadMeshData>)model.Members
                        .ToDictionary(role => role, role => CookieCutterGenerator.BuildMember(model, role, token), StringComparer.Ordinal), token);
                    // Poses are computed on the calling thread, while the member meshes above are
                    // built on the thread pool.
                    var modelPoses = model.Members
                        .ToDictionary(role => role, role => CookieCutterGenerator.TemplateFrame(model, role), StringComparer.Ordinal);
                    // Only the still-current build may expose its invalid preview.
                    if (ReferenceEquals(edit, _ccsEdit) && edit.Revision == ticket.Revision)
                    {
                        // The diagnostic tuple holds the model with its per-role meshes and frames
                        // for the preview.
                        _ccsDiagnostic = modelMeshes == null ? null : (model, modelMeshes, modelPoses);
                        NormalizeCookieCutterView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _ccsEdit))
                {
                    // With nothing drawable, a stale diagnostic of the current edit is cleared.
                    _ccsDiagnostic = null;
                    NormalizeCookieCutterView();
                    SchedulePreviewRefresh(true);
                }
                var issues = CookieCutterValidation(model);
                // The first validation issue wins. With none, a pending model yields the pending
                // note and any other model yields the mesh-invalid code with the generator's
                // failure text.
                var issue = issues is { Count: > 0 } ? issues[0]
                    : (model.Pending
                        ? new TemplateValidationIssue(
                            "t.s",
                            "N-CKS-GEN-PENDING", CadTexts["Design.CookieCutter.Host.GenPending"])
                        : new TemplateValidationIssue(
                            "o.L",
                            "E-CKS-MESH-INVALID", CookieCutterGenerator.Fail()));
                // This reaches the general catch below, which reports it only through TryFail.
                throw new CookieCutterGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }
            var members = model.Members;
            // Roles seen before keep their item id and new roles get a fresh Guid. For example, if
            // only "cutter" is known, it keeps its id while any other role gets a new one.
            var itemIds = members.ToDictionary(role => role, role => _ccsItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var memberNames = members.ToDictionary(role => role,
                role => CookieCutterRoleName(role), StringComparer.Ordinal);
            // A draft always gets version 1, and an applied edit gets the current counter, plus 1
            // when the committed result has a fingerprint. For example, 3 with a fingerprint
            // becomes 4, and 3 without one stays 3.
            var resultVersion = edit.IsApplied
                ? _ccsResultVersion + (edit.Committed?.InputFingerprint == null ? 0 : 1) : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            // The flag is true only outside an explicit migration and when the previous result
            // needs one, and it picks the review path after acceptance.
            var migrated = migration == null
                && previous is not null && CookieCutterNeedsMigration(CookieCutterIdentityOf(previous));
            var storage = CookieCutterStorage(normalized);
            // MigrationHow is set only when there is a previous result, and MigrationAt is a UTC
            // stamp in invariant culture, set only while migrating.
            var request = new CookieCutterGenerationRequest(
                edit.InstanceId, normalized, itemIds, memberNames,
                _ccsOrigin, _ccsName, resultVersion)
            {
                Previous = previous,
                MigrationHow = previous == null ? null : migration,
                MigrationAt = migration == null ? null
                    : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                        System.Globalization.CultureInfo.InvariantCulture),
                Device = device,
                Result = model,
                TextOutlines = bundle?.Outlines,
                PatternSources = storage.Item1,
                ImageSources = storage.Item2
            };
            // Cancellation is checked before the costly generation starts.
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => CookieCutterGenerator.Generate(request, token), token);
            var (sessionDocument, expectedDocument) = await PrepareCookieCutterCandidateAsync(result, token);
            // A new part set may be placed afresh; the candidate is then prepared again.
            if (!edit.IsApplied)
            {
                // Placement may return a different result, and in that case its origin is kept and
                // the candidate is prepared again from it.
                var placed = PlaceNewPartSet(result, expectedDocument);
                if (!ReferenceEquals(placed, result))
                {
                    result = placed;
                    _ccsOrigin = placed.Origin;
                    (sessionDocument, expectedDocument) = await PrepareCookieCutterCandidateAsync(result, token);
                }
            }
            // The session document may have been swapped during the off-thread capture.
            if (!ReferenceEquals(sessionDocument, _session.Document) && ReferenceEquals(edit, _ccsEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // No accept means a newer build superseded: this result is silently discarded.
            if (!ReferenceEquals(edit, _ccsEdit) || !edit.TryAccept(ticket, result,
                    true, new TemplateResultCapabilities(true, true)))
                return;

            // A successful acceptance clears the earlier failure and the switch-draft note.
            _ccsSwitchDraftNote = null;
            _ccsFailure = null;
            if (migrated)
            {
                // A migrated result is not committed. Its output meshes and print frames are shown
                // as a diagnostic, and the acceptance is parked in _ccsAwait.
                _ccsDiagnostic = (model,
                    result.Outputs.ToDictionary(output => output.Role, output => output.Mesh,
                        StringComparer.Ordinal),
                    result.Outputs.ToDictionary(output => output.Role, output => output.PrintFrame,
                        StringComparer.Ordinal));
                _ccsAwait = (result, expectedDocument, ticket, normalized);
                NormalizeCookieCutterView();
                vm.SetLocalizedStatus(() => CadTexts["Design.CookieCutter.Host.Generated"]);
                if (_ccsNote is { } note) { vm.AppendLocalizedStatus(note); _ccsNote = null; }
                vm.ClearGenerationIssues();
                return;
            }

            // On the normal path, the result, candidate, ticket and item ids become the current
            // state.
            _ccsDiagnostic = null;
            _ccsAwait = null;
            _ccsResult = result;
            _ccsCandidate = expectedDocument;
            _ccsTicket = ticket;
            _ccsItemIds = itemIds;
            // The focus falls back to "cutter" when its role is no longer among the members, with
            // a change notification.
            if (!_ccsItemIds.ContainsKey(_ccsFocusRole))
            {
                _ccsFocusRole = "cutter";
                OnPropertyChanged(nameof(CookieCutterFocusRole));
            }
            // An applied panel commits against the previous result, while a draft is only
            // previewed and framed.
            if (vm.IsApplied) CommitCookieCutter(result, expectedDocument, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(result, expectedDocument);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizeCookieCutterView();
            // The loop runs over the single field "id.log", comparing the generated value with the
            // panel's contract value.
            foreach (var field in new[] { "id.log" })
            {
                // Settle the panel to the generated value without replaying the build.
                if (!Equals(
                        result.Parameters.GetValueOrDefault(field),
                        _ccsPanel.Fields[field].Parameter.ToContractValue()))
                {
                    SetCookieCutterValues(new Dictionary<string, TemplateParameterValue>
                    {
                        [field] = result.Parameters[field]
                    });
                }
            }
            // The prior input is read after settling, so it includes the generated field value.
            _ccsPriorInput = CookieCutterValues();
            // These are copied into locals so the lazy status text keeps showing this build's
            // version and applied state.
            var displayVersion = result.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => displayWasApplied ? CadTexts.Format("Design.CookieCutter.Host.Updated", displayVersion) : CadTexts["Design.CookieCutter.Host.PreviewValid"]);
            // The members note is appended only for applied results, and unlike _ccsNote it is not
            // cleared.
            if (displayWasApplied && _ccsMembersNote is { } nmem)
                vm.AppendLocalizedStatus(nmem);
            if (_ccsNote is { } dnote) { vm.AppendLocalizedStatus(dnote); _ccsNote = null; }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only the revision that still owns the edit reports its failure.
            if (ReferenceEquals(edit, _ccsEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("CookieCutter", ex);
                // A host failure gives its field, and a generation exception gives its field
                // unless the code is mesh-invalid. Every other exception gives no field.
                var failureField = ex switch
                {
                    TemplateHostFailureException h => h.Field,
                    CookieCutterGenerationException c when c.Code != "E-CKS-MESH-INVALID" => c.Field,
                    _ => null
                };
                var failureMessage = CookieCutterFailureText(ex);
                if (ex is Brinelor.Desktop.Cad.PartSetBlockedException)
                    _ccsBlocked = failureMessage;
                // A field whose base is not on the panel is dropped, so locating is never tried
                // for it.
                if (failureField != null && !vm.Fields.ContainsKey(CookieCutterTemplateDefinition.BaseOf(failureField)))
                    failureField = null;
                IReadOnlyList<string> corrections =
                    (ex as TemplateHostFailureException)?.Correction is { } fixText
                        ? [fixText] : Array.Empty<string>();
                // The failure text is kept as a function and is produced when read, not now.
                _ccsFailure = (failureField, () => CookieCutterFailureText(ex), corrections);
                _ccsNote = null;
                // The field is located only when the panel accepts the report and a field is
                // known.
                if (vm.ReportBuildFailure(failureField))
                    if (failureField != null) CookieCutterLocate(failureField);
                // The code comes from a generation exception, otherwise from a blocked exception,
                // and otherwise it is null.
                var report = new TemplateGenerationIssueReport(failureField, ex.Message,
                        corrections.FirstOrDefault(), "Design.CookieCutter.Host.MeshFailed") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation, Code = (ex as CookieCutterGenerationException)?.Code ?? (ex as Brinelor.Desktop.Cad.PartSetBlockedException)?.Code };
                vm.ReportGenerationIssues([report], true);
                var keptVersion = edit.Committed?.ResultVersion;
                // The status describes the whole build when the part set is blocked or no field is
                // known.
                var wholeReason = ex is Brinelor.Desktop.Cad.PartSetBlockedException
                    || failureField == null;
                vm.SetLocalizedStatus(() => CookieCutterKeptStatus(keptVersion, wholeReason, ex, vm));
                // The switch-draft note is appended only when its hash matches this build's input.
                if (_ccsSwitchDraftNote is { } swDraft
                    && swDraft.Item1 == CadTemplateInstance.Hash(normalized))
                    vm.AppendLocalizedStatus(swDraft.Item2);
            }
        }
        finally
        {
            // Only the current revision clears IsBuilding, so a newer build started meanwhile
            // keeps the flag set.
            if (ReferenceEquals(edit, _ccsEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run on every exit, including cancellation and a rejected accept.
            UpdateCookieCutterEligibility();
            RefreshCookieCutterPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
