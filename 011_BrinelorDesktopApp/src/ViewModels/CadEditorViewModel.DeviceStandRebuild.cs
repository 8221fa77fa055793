/*
 * Rebuilds the device stand from a parameter snapshot, one build at a time, and routes the result
 * either into the committed document or into a preview. The method first checks the captured panel
 * and edit. It then waits out any queued step tasks, and skips generation when the input matches
 * what is already committed. Otherwise it opens a ticketed build on the edit, resolves and
 * generates off the UI thread, and prepares the candidate. The result is accepted only if the
 * ticket, the edit and the document are all still current. Failures are mapped to a field,
 * corrections and a status title, and every exit refreshes the panel, viewport and tree.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using SkiaSharp;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.DeviceStand;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// One queued stand build. The queue is the mutex — task order, faults contained in-task. The task token makes a newer
    /// snapshot replace a stale one: a running generation is CPU-bound and cannot be interrupted.
    /// </summary>
    private async Task RebuildDeviceStandAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // Locals are captured so the reference checks after each await can detect that the panel
        // or edit was replaced meanwhile.
        var vm = _standPanel;
        var edit = _standEdit;
        if (vm is null || edit is null || edit.DraftErrors.Count > 0 || _standConfirming)
        {
            return;
        }

        // Back-to-back steps decline while this caller waits, and the capture follows the retry rebuild.
        if (input is null && DeviceStandQueueBusy)
        {
            // Each queued step is awaited in turn, and a later one may start while awaiting; a
            // swapped edit or panel abandons the rebuild entirely.
            while (_standStepQueue is { IsCompleted: false } active)
            {
                await active;
                if (!ReferenceEquals(edit, _standEdit) || !ReferenceEquals(vm, _standPanel))
                {
                    return;
                }
            }

            // Draft errors or a confirmation may have appeared while waiting, so the entry guard
            // is repeated.
            if (edit.DraftErrors.Count > 0 || _standConfirming)
            {
                return;
            }
        }

        _standDelay?.Cancel();
        // Null input reads the panel's current values; explicit input is copied into an
        // ordinal-keyed dictionary used for the whole build.
        var snapshot = input is null
            ? DeviceStandValues()!
            : new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        // When the applied input matches the committed result, the committed result is reloaded
        // instead of generating again. Any pending step note is shown once and cleared.
        if (edit.IsApplied && edit.Committed is { } current && DeviceStandSameInput(snapshot, current))
        {
            ReloadDeviceStandFrom(current, "DeviceStand.Host.SameInput");
            if (_standNote is { } host)
            {
                vm.AppendLocalizedStatus(host);
                _standNote = null;
            }

            return;
        }

        CancellationToken token;
        // The ticket is later checked by TryAccept, TryFail and the revision test in finally; the
        // token cancels this build's work.
        var (ticket, taskToken) = edit.BeginBuild(CadTemplateInstance.Hash(snapshot));
        token = taskToken;
        vm.IsBuilding = true;
        // Raises the edited flag before the expensive mesh comes back — no one watches an unguarded viewport.
        vm.SetStatusResource("Template.Host.Building.DeviceStand");
        UpdateDeviceStandEligibility();
        _standBlocked = null;
        try
        {
            var resolution = DeviceStandParameterResolver.Resolve(snapshot);
            if (!resolution.IsValid)
            {
                // Only the first issue is raised; its correction is looked up by parameter id, and
                // is null when none is listed.
                var issue = resolution.Issues[0];
                throw new DeviceStandGenerationException(issue.ParameterId, issue.Code, issue.Message,
                    resolution.CorrectionActions.GetValueOrDefault(issue.ParameterId));
            }

            var roles = DeviceStandParameterResolver.Members(snapshot);
            // Roles seen before keep their item ids, so the rebuilt members map onto the same
            // items; new roles get fresh ids.
            var itemIds = roles.ToDictionary(static role => role, role => _standItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var correctionIds = roles.ToDictionary(static role => role, static role => "part." + role + ".model_index",
                StringComparer.Ordinal);
            // Not applied gives 1. Applied with a committed fingerprint gives the last version
            // plus one, e.g. 3 becomes 4. Applied with no committed fingerprint keeps the last
            // version unchanged.
            var version = edit.IsApplied ? _standResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            var request = new DeviceStandGenerationRequest(edit.InstanceId, snapshot, itemIds, correctionIds, _standOrigin,
                _standName, version) { Previous = previous };
            token.ThrowIfCancellationRequested();
            // One member's poor mesh fails itself; the same-instance survivors remain usable and are named in the note.
            var generator = _standGenerator;
            // The generator is read into a local before the lambda, so the run uses the instance
            // current at this point.
            var build = await Task.Run(() => generator.Generate(request, token), token);
            var processed = await PrepareDeviceStandCandidateAsync(build, token);
            if (!edit.IsApplied)
            {
                // First build: place once so rebuilds stay on the established origin.
                var placed = PlaceNewPartSet(build, processed.Candidate);
                // Only a moved result is adopted; its origin is stored, and the candidate is
                // prepared again because the first one matched the old position.
                if (!ReferenceEquals(placed, build))
                {
                    build = placed;
                    _standOrigin = placed.Origin;
                    processed = await PrepareDeviceStandCandidateAsync(build, token);
                }
            }

            // Only enforced while this edit is still the current one; otherwise the superseded
            // check below returns quietly.
            if (!ReferenceEquals(processed.Source, _session.Document) && ReferenceEquals(edit, _standEdit))
            {
                // An undo rehomed the document under the build: the run was against a layout that no longer exists.
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }

            if (!ReferenceEquals(edit, _standEdit) || !edit.TryAccept(ticket, build, true,
                    new TemplateResultCapabilities(true, true)))
            {
                return; // Superseded by a discard or a newer build; its result is not a failure.
            }

            _standResult = build;
            _standCandidate = processed.Candidate;
            _standTicket = ticket;
            _standFailure = null;
            _standItemIds = itemIds;
            // The focus stays on its role if that role survived; otherwise it moves to the first
            // role and bindings are notified.
            if (!_standItemIds.ContainsKey(_standFocusRole))
            {
                _standFocusRole = roles[0];
                OnPropertyChanged(nameof(DeviceStandFocusRole));
            }

            // An applied panel commits with the previous result as predecessor; an unapplied one
            // only shows and frames a preview.
            if (vm.IsApplied)
            {
                CommitDeviceStand(build, processed.Candidate, ticket, previous);
            }
            else
            {
                _session.ShowPartSetPreview(build, processed.Candidate);
                FrameNewTemplatePreview(edit.InstanceId);
            }

            NormalizeDeviceStandView(build);
            _standPriorInput = DeviceStandValues();
            // Values are captured now so the deferred localized text stays fixed when re-rendered:
            // version 1 reads Created, anything else Updated.
            var displayVersion = build.ResultVersion;
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => string.Format(
                CultureInfo.CurrentCulture, UiTexts[displayVersion == 1 ? "Template.Host.Created" : "Template.Host.Updated"]));
            if (displayWasApplied)
            {
                if (_standMembersNote is { } membersHost)
                {
                    vm.AppendLocalizedStatus(membersHost);
                }
            }

            // Notes are copied into an array so the re-rendered status always lists the same
            // notes.
            var displayNotes = build.Notes.ToArray();
            if (displayNotes.Length > 0)
            {
                vm.AppendLocalizedStatus(() =>
                    string.Join(Environment.NewLine, displayNotes.Select(note => UiTexts[note])));
            }

            // The step note goes after the build notes and is consumed so it is not shown twice.
            if (_standNote is { } stepHost)
            {
                vm.AppendLocalizedStatus(stepHost);
                _standNote = null;
            }

            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Superseded: the newer build owns the board.
        }
        catch (Exception exception)
        {
            // A failure from a superseded edit, or one whose ticket TryFail rejects, leaves the
            // board to the newer build.
            if (edit != _standEdit || !edit.TryFail(ticket))
            {
                return;
            }

            CadFailureDiagnostics.ReportTemplateFailure("DeviceStand", exception);
            // Mapped or host-owned — other failures carry no field coordinate. Snap validation names no member, so it
            // annotates only the focused board.
            var field = exception is TemplateHostFailureException hostFailure
                ? hostFailure.Field
                : exception is DeviceStandGenerationException declared && !declared.Code.StartsWith("B-STAND-", StringComparison.Ordinal)
                    ? declared.Field
                    : null;
            var title = DeviceStandFailureText(exception);
            if (exception is PartSetBlockedException)
            {
                _standBlocked = title;
            }

            // A field the panel does not show is dropped, so the failure becomes a whole-stand
            // one.
            if (field is not null && !vm.Fields.ContainsKey(field))
            {
                field = null;
            }

            // Declared corrections win; otherwise a host failure's single correction is used, else
            // none.
            IReadOnlyList<string> corrections = exception is DeviceStandGenerationException { Corrections.Count: > 0 } declared2
                ? declared2.Corrections
                : exception is TemplateHostFailureException { Correction: { } generic }
                    ? new[] { generic }
                    : Array.Empty<string>();
            // The title is kept as a function, so it is rebuilt each time the failure is shown.
            _standFailure = (field, () => DeviceStandFailureText(exception), corrections);
            _standNote = null;
            // The field is located only when the panel accepts the failure report and a field is
            // known.
            if (vm.ReportBuildFailure(field) && field is not null)
            {
                DeviceStandLocate(field);
            }

            vm.ReportGenerationIssues(new[]
            {
                new TemplateGenerationIssueReport(field, exception.Message, corrections.FirstOrDefault(),
                    "Template.Host.MeshFailed.DeviceStand") { PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                    Code = (exception as DeviceStandGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code }
            }, true);
            // A failed member leaves the prior wholly applied when every member rode on it; a failed same-instance member
            // keeps its predecessor mesh, and the title says exactly that.
            var keptVersion = edit.Committed?.ResultVersion;
            // Blocked or fieldless failures use the whole-stand titles; per-field failures use the
            // member titles. Either way a committed version selects the kept variant, e.g. a
            // blocked failure after version 2 reads MeshFailed.
            var wholeReason = exception is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() => string.Format(CultureInfo.CurrentCulture,
                UiTexts[
                    wholeReason
                        ? keptVersion is null
                            ? "Template.Host.MeshFailed.NoneApplied"
                            : "Template.Host.MeshFailed"
                        : keptVersion is null
                            ? "Template.Host.MeshFailed.PartNoneApplied.DeviceStand"
                            : "Template.Host.MeshFailed.PartKept.DeviceStand"], DeviceStandMemberNoun()));
        }
        finally
        {
            // Only the build whose ticket revision is still current clears the building flag, so a
            // newer running build keeps it set.
            if (edit == _standEdit && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }

            // These refreshes run on every exit, including superseded and early returns inside the
            // try.
            UpdateDeviceStandEligibility();
            RefreshDeviceStandPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
