/*
 * Rebuilds the picture frame part set from the panel's values. It first checks the gates, waits
 * out any queued model steps, and takes a shortcut when the input matches the applied instance.
 * Otherwise it evaluates a model and generates meshes off the UI thread. Each build holds a ticket
 * from `edit.BeginBuild`, and every write-back is guarded by comparing the captured `edit` and
 * panel with the current fields and the ticket's revision. An invalid model is turned into an
 * exception so that it takes the same failure path as a generation error. A result that needs
 * migration is parked in `_pfrAwait`; any other result is committed or previewed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Presentation model for the CAD editor. Owns the session, viewport, and all commands.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Generates the picture frame part set from the panel's values. No-ops while the panel
    /// has draft errors or a confirmation is running.
    /// </summary>
    private async Task RebuildPictureFrameAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // The panel and edit state are held in locals so that later checks can tell whether either
        // was replaced while an await was pending.
        var vm = _pfrPanel;
        var edit = _pfrEdit;
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _pfrConfirming) return;
        if (input == null && PictureFrameQueueBusy) // a queued model step is mid-flight; wait out the whole queue
        {
            // The queue field is read again on each pass because another step may have been queued
            // while the previous one was awaited.
            while (_pfrStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                // Stops as soon as the panel or edit state has changed, since this build would
                // then be writing into a different session.
                if (edit != _pfrEdit || vm != _pfrPanel) return;
            }
            // Draft errors or a confirmation may have appeared during the wait, so the gate is
            // checked again.
            if (edit.DraftErrors.Count > 0 || _pfrConfirming) return;
        }
        _pfrDelay?.Cancel();
        // The values are copied into a new ordinal dictionary, so the caller's `input` is never
        // mutated by this build.
        var values = new Dictionary<string, TemplateParameterValue>(input ?? PictureFrameValues(), StringComparer.Ordinal);
        // With no migration requested and an input identical to the applied instance, the
        // committed instance is reloaded instead of being rebuilt.
        if (migration == null && edit.IsApplied && edit.Committed is { } selectedApplied
            && PictureFrameSameInput(values, selectedApplied))
        {
            ReloadPictureFrameFrom(selectedApplied, "PictureFrame.Host.SameInput");
            var notice = _pfrNote;
            if (notice != null) { vm.AppendLocalizedStatus(notice); _pfrNote = null; }
            return;
        }
        // The ticket's revision and the cancellation token tie every later write and Task.Run call
        // to this build.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.PictureFrame");
        UpdatePictureFrameEligibility();
        _pfrBlocked = null; // a retry will recompute it
        // The device is captured once so that evaluation and generation both use the same device,
        // even if it changes mid-build.
        var startingDevice = PictureFrameCurrentDevice();
        try
        {
            // Generate the model off the UI thread.
            var model = await Task.Run(() => PictureFrameEvaluator.EvaluateCached(
                values, startingDevice, token: token), token);
            // The last model and the resolution refresh are updated only while the panel is still
            // the one this build started with.
            if (vm == _pfrPanel) { _pfrLastModel = model; vm.RefreshResolution(); }
            if (!model.IsValid)
            {
                // An invalid but drawable model still shows its limited meshes.
                if (model.Drawable && model.Status != null)
                {
                    var limitedMeshes = await Task.Run(
                        () => PictureFrameGenerator.BuildDiagnostic(model, token), token);
                    var limitedPoses = limitedMeshes?.ToDictionary(
                        p => p.Key, p => PictureFrameGenerator.TemplateFrame(model, p.Key), StringComparer.Ordinal);
                    // The diagnostic preview is stored only when this build is still the edit's
                    // current revision.
                    if (edit == _pfrEdit && edit.Revision == ticket.Revision)
                    {
                        _pfrDiagnostic = limitedMeshes != null && limitedPoses != null
                            ? (model, limitedMeshes, limitedPoses)
                            : null;
                        // The view is normalized to the first of these that exists: the instance
                        // observed in the preview document, the last result, or the committed
                        // instance.
                        NormalizePictureFrameView(
                            PictureFrameObservedInstance(_session.PreviewDocument) ?? _pfrResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (edit == _pfrEdit)
                {
                    _pfrDiagnostic = null;
                    NormalizePictureFrameView(
                        PictureFrameObservedInstance(_session.PreviewDocument) ?? _pfrResult ?? edit.Committed);
                    SchedulePreviewRefresh(true);
                }
                // When the model reports no issues, a fallback issue on `ph.w` with code
                // `B-PFR-MESH` is thrown instead.
                var issue = model.Issues.Count > 0 ? model.Issues[0]
                    : new TemplateValidationIssue("ph.w", "B-PFR-MESH", PictureFrameGenerator.Fail());
                throw new PictureFrameGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }
            var roles = model.Members;
            // Each role keeps its part id across rebuilds: the id comes from `_pfrItemIds`, then
            // from `_pfrStartIds`, and a new Guid is used only when neither has it.
            var itemIds = roles.ToDictionary(r => r, r => _pfrItemIds.TryGetValue(r, out var id) || _pfrStartIds.TryGetValue(r, out id) ? id : Guid.NewGuid(),
                StringComparer.Ordinal);
            var sources = roles.ToDictionary(r => r, r => r, StringComparer.Ordinal);
            // For example, an applied edit with `_pfrResultVersion` 3 gets version 4 when the
            // committed instance has an input fingerprint and 3 when it has none; an unapplied
            // edit always gets 1.
            var version = edit.IsApplied ? _pfrResultVersion + (edit.Committed?.InputFingerprint != null ? 1 : 0) : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            // Migration is detected only when the caller passed no migration and an applied
            // previous instance exists.
            var migrating = migration == null && previous != null
                && PictureFrameNeedsMigration(PictureFrameIdentityOf(previous));
            // `MigrationHow` is set only when a previous instance exists, and `MigrationAt` (an
            // invariant UTC timestamp) only when a migration was given.
            var request = new PictureFrameGenerationRequest(edit.InstanceId, values,
                itemIds, sources, _pfrOrigin, _pfrName, version) { Previous = previous, Model = model,
                MigrationHow = previous == null ? null : migration,
                MigrationAt = migration == null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Device = startingDevice };
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => PictureFrameGenerator.Generate(request, token), token);
            var (document, candidate) = await PreparePictureFrameCandidateAsync(result, token);
            // For a part set that is not yet applied, placement may return a moved result. In that
            // case its origin is adopted and the candidate is prepared again at the new position.
            if (!edit.IsApplied && PlaceNewPartSet(result, candidate) is var resultAtMm
                && !ReferenceEquals(resultAtMm, result))
            {
                result = resultAtMm;
                _pfrOrigin = resultAtMm.Origin;
                (document, candidate) = await PreparePictureFrameCandidateAsync(result, token);
            }
            // If the session document was replaced while this build ran, the build fails rather
            // than applying to the wrong project.
            if (!ReferenceEquals(document, _session.Document) && edit == _pfrEdit)
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // Accept only the current revision (a stale completion writes nothing).
            if (edit != _pfrEdit || !edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(true, true)))
                return;
            _pfrSwitchDraftNote = null;
            _pfrFailure = null;
            // A result that needs migration is not committed: its meshes are shown as a
            // diagnostic, it is held in `_pfrAwait`, and the view stays on the committed instance.
            if (migrating)
            {
                _pfrDiagnostic = (model, result.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                    result.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                _pfrAwait = (result, candidate, ticket, values);
                NormalizePictureFrameView(edit.Committed);
                vm.SetLocalizedStatus(() => CadTexts["Template.Host.Pending.Draft"]);
                var notice = _pfrNote;
                if (notice != null) { vm.AppendLocalizedStatus(notice); _pfrNote = null; }
                vm.ClearGenerationIssues();
                return;
            }
            _pfrDiagnostic = null; // the view is again exactly the committed instance
            _pfrAwait = null;
            _pfrResult = result;
            _pfrCandidate = candidate;
            _pfrTicket = ticket;
            _pfrItemIds = itemIds;
            // If the focused role is not among the new roles, focus falls back to `frame` and the
            // bound property is notified.
            if (!_pfrItemIds.ContainsKey(_pfrFocusRole)) // a MemberSet loss may unmount the focus
            {
                _pfrFocusRole = "frame";
                OnPropertyChanged(nameof(PictureFrameFocusRole));
            }
            // An applied panel commits the result; an unapplied one only shows a preview and
            // frames it in the viewport.
            if (vm.IsApplied)
                CommitPictureFrame(result, candidate, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(result, candidate);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizePictureFrameView(result);
            // Keep the panel's id.log in step with the result
            if (!Equals(result.Parameters.GetValueOrDefault("id.log"),
                    _pfrPanel!.Fields["id.log"].Parameter.ToContractValue()))
                SetPictureFrameValues(new Dictionary<string, TemplateParameterValue>
                { ["id.log"] = result.Parameters["id.log"] });
            _pfrPriorInput = PictureFrameValues(); // the input shown behind a pending edit
            // Version and applied state are copied into locals because the status lambda runs
            // later and must not read fields that may have changed by then.
            var displayVersion = result.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => PictureFrameUpdatedStatus(displayWasApplied, displayVersion));
            if (displayWasApplied && _pfrMembersNote is { } members)
                vm.AppendLocalizedStatus(members);
            var note = _pfrNote;
            if (note != null) { vm.AppendLocalizedStatus(note); _pfrNote = null; }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* superseded */ }
        catch (Exception ex)
        {
            // Only the current edit's build may report a failure. A stale build, or one that
            // `TryFail` declines for this ticket, returns quietly.
            if (edit != _pfrEdit || !edit.TryFail(ticket)) return;
            CadFailureDiagnostics.ReportTemplateFailure("PictureFrame", ex);
            // A field comes from a host failure, or from a generation error whose code does not
            // start with `B-PFR-`; codes that do are treated as whole-panel blocks.
            var field = (ex as TemplateHostFailureException)?.Field
                ?? (ex is PictureFrameGenerationException pfr && !pfr.Code.StartsWith("B-PFR-", StringComparison.Ordinal) ? pfr.Field : null); // field faults only: B-PFR-* is blocking, never a red field
            var title = PictureFrameFaultCopy(ex);
            // For a blocked part set, the fault title is kept in `_pfrBlocked`; it is cleared
            // again at the start of the next build.
            if (ex is PartSetBlockedException) _pfrBlocked = title;
            // A field id the panel no longer has (mode switch, MemberSet change) has nothing
            // to mark or jump to: fall through to the whole-panel path instead of a dead end
            if (field != null && !vm.Fields.ContainsKey(PictureFrameTemplateDefinition.BaseOf(field)))
                field = null;
            var fix = (ex as TemplateHostFailureException)?.Correction;
            // The correction list holds no entries or exactly one.
            var correction = fix == null ? Array.Empty<string>() : [fix];
            _pfrFailure = (field, () => PictureFrameFaultCopy(ex), correction);
            _pfrNote = null;
            // The panel jumps to the field only when `ReportBuildFailure` accepts it and a field
            // remains.
            if (vm.ReportBuildFailure(field) && field != null) PictureFrameLocate(field);
            vm.ReportGenerationIssues(new[] { new TemplateGenerationIssueReport(
                field, ex.Message,
                correction.FirstOrDefault(),
                "Template.Host.MeshFailed.PictureFrame")
            { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
              Code = (ex as PictureFrameGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code } }, true);
            // The status shows the version that is still committed, if any, and whether the fault
            // concerns the whole panel.
            var keptVersion = edit.Committed?.ResultVersion;
            var wholeReason = ex is PartSetBlockedException || field == null;
            vm.SetLocalizedStatus(() => PictureFrameKeptStatus(keptVersion, wholeReason, ex, vm));
            // A switch would have discarded an unshown model: say so for this input
            if (_pfrSwitchDraftNote is { } discarded &&
                discarded.Hash == CadTemplateInstance.Hash(values))
                vm.AppendLocalizedStatus(discarded.Text);
        }
        finally
        {
            // Only the build that is still current clears the busy flag
            if (edit == _pfrEdit && edit.Revision == ticket.Revision) vm.IsBuilding = false;
            // These refreshes run after every outcome, including stale, cancelled and
            // shortcut-free failures, so the panel and views always match the final state.
            UpdatePictureFrameEligibility();
            RefreshPictureFramePanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
