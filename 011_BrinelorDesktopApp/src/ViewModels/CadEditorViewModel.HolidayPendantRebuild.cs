/*
 * Rebuilds the holiday pendant template instance from the panel's parameter values. It first waits
 * out any unfinished step queue, skips the build when the input and resources already match the
 * committed stamp, and otherwise evaluates a model and generates meshes on background threads
 * under a build ticket and cancellation token. A result counts only while the same edit session
 * and ticket revision are current; an accepted result is either held for a later confirm (rebind),
 * committed (applied instance) or shown as a part-set preview. Failures go through the edit's
 * ticket and surface as a located issue plus status text, and the finally block republishes panel,
 * dimensions and tree.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using AgCadDocument = TorviNia.Core.Models.CadDocument;
using AgCadMeshData = TorviNia.Core.Models.CadMeshData;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>View model for the built-in CAD mode.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    #region Holiday pendant template host (v0.1 §§7.15–7.19)

    /// <summary>Debounce → build, up to two in flight: one running plus one pending
    /// carrying the newest edit (v0.23/Lode 9).</summary>
    private async Task RebuildHolidayPendantAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // The panel and edit are captured in locals so that checks after each await can tell
        // whether either was replaced meanwhile.
        var vm = _hpdPanel;
        var edit = _hpdEdit;
        if (vm == null || edit == null || edit.DraftErrors.Count > 0 || _hpdConfirming) return;
        // Only the path without explicit input waits for the step queue; a caller that passes
        // values builds at once.
        if (input == null && HolidayPendantQueueBusy)
        {
            // This is a loop because a new queue task can be assigned while the previous one is
            // awaited.
            while (_hpdStepQueue is { IsCompleted: false } queue)
            {
                await queue;
                if (!ReferenceEquals(edit, _hpdEdit) || !ReferenceEquals(vm, _hpdPanel)) return;
            }
            // Draft errors or a pending confirmation may have appeared during the waits, so both
            // are checked again.
            if (edit.DraftErrors.Count > 0 || _hpdConfirming) return;
        }
        // The pending debounce is cancelled so it cannot start a second build for the same edit.
        _hpdDelay?.Cancel();
        // The values are copied into an ordinal dictionary; this snapshot is what is hashed, built
        // and compared later.
        var values = new Dictionary<string, TemplateParameterValue>(
            input ?? HolidayPendantValues(), StringComparer.Ordinal);
        // v0.23/§4.3: unchanged input ⇒ no build — but only once the applied object
        // is reconciled with the enabled resources (a v0.22 object may lack
        // fuse_threading.step or the 3-section snapshot); otherwise apply normally.
        if (migration == null && edit.IsApplied && edit.Committed is { } stamp
            && HolidayPendantSameInput(values, stamp)
            && HolidayPendantSameResources(values, stamp))
        {
            // When the input is unchanged, the committed stamp is reloaded instead of generating,
            // and any queued note is shown once.
            ReloadHolidayPendantFrom(stamp, "HolidayPendant.Host.SameInput");
            if (_hpdNote is { } sameNote)
            {
                vm.AppendLocalizedStatus(sameNote);
                _hpdNote = null;
            }
            return;
        }
        // The ticket's revision identifies this build; every later acceptance, diagnostic or
        // busy-flag reset compares against it to drop stale results.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.HolidayPendant");
        UpdateHolidayPendantEligibility();
        // A blocked reason from an earlier attempt is cleared; the catch block sets it again only
        // for PartSetBlockedException.
        _hpdBlocked = null;
        HolidayPendantDevice? device = HolidayPendantCurrentDevice();
        try
        {
            var inputs = await HolidayPendantInputsAsync(values, token);
            // Evaluation runs off the UI thread and is cancelled through the build token.
            var model = await Task.Run(() => HolidayPendantEvaluator.EvaluateCached(inputs, device, token), token);
            // The model is kept for resolution display only if the panel it belongs to is still
            // open.
            if (ReferenceEquals(vm, _hpdPanel)) { _hpdLastModel = model; vm.RefreshResolution(); }
            if (!model.IsValid)
            {
                // The read-model's own generation line owns the ordinary physical
                // diagnostics (v0.25 §11.5.4); the gate section is transaction
                // state, not an editable diagnostic.
                if (model.Drawable && model.Status != null)
                {
                    // Diagnostic meshes are built for an invalid but drawable model so the preview
                    // can still show the geometry.
                    var meshes = await Task.Run(() =>
                        HolidayPendantGenerator.BuildDiagnostic(model, token), token);
                    // Every diagnostic role gets the same pose, the template frame of the model.
                    var roundPoses = meshes?.ToDictionary(
                        p => p.Key, p => HolidayPendantGenerator.TemplateFrame(model), StringComparer.Ordinal);
                    // Stored only if no newer build has started for this edit; otherwise a stale
                    // diagnostic would overwrite fresher state.
                    if (ReferenceEquals(edit, _hpdEdit) && edit.Revision == ticket.Revision)
                    {
                        _hpdDiagnostic = meshes != null && roundPoses != null
                            ? (model, meshes, roundPoses) : null;
                        // The view is normalized against the previewed instance if there is one,
                        // else the last result, else the committed stamp.
                        NormalizeHolidayPendantView(HolidayPendantObservedInstance(_session.PreviewDocument)
                            ?? _hpdResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _hpdEdit))
                {
                    _hpdDiagnostic = null;
                    NormalizeHolidayPendantView(HolidayPendantObservedInstance(_session.PreviewDocument)
                        ?? _hpdResult ?? edit.Committed);
                    SchedulePreviewRefresh(true);
                }
                // When validation lists no issue, a fallback with code B-HPD-MESH is used; because
                // that code starts with B-HPD-, the catch below names no field and the status
                // reports a whole-build failure.
                var firstIssue = model.Validation.Count > 0 ? model.Validation[0]
                    : new TemplateValidationIssue("b.L", "B-HPD-MESH",
                        HolidayPendantGenerator.Fail());
                throw new HolidayPendantGenerationException(firstIssue.ParameterId,
                    firstIssue.Code, firstIssue.Message);
            }
            // Stable IDs: existing members keep theirs; new ones mint per role.
            var roles = model.Members;
            // Roles that already had an item ID keep it, so existing members stay the same items;
            // only new roles get a fresh Guid.
            var itemIds = roles.ToDictionary(r => r, r => _hpdItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var names = roles.ToDictionary(r => r, r => HolidayPendantTemplateDefinition.RoleName(r, model.Style), StringComparer.Ordinal);
            // A new instance is version 1. For an applied one, a stored version of 3 becomes 4
            // when the committed stamp has an input fingerprint and stays 3 when it has none.
            int version = edit.IsApplied
                ? _hpdResultVersion + (edit.Committed?.InputFingerprint != null ? 1 : 0)
                : 1;
            var previousStamp = edit.IsApplied ? edit.Committed : null;
            // A rebind is needed when no migration was requested but the previous stamp's identity
            // still needs one.
            bool rebind = migration == null && previousStamp != null
                && HolidayPendantNeedsMigration(HolidayPendantIdentityOf(previousStamp));
            // MigrationHow is set only when a previous stamp exists, and MigrationAt is a UTC
            // timestamp set only when a migration was given.
            var request = new HolidayPendantGenerationRequest(
                edit.InstanceId, values, itemIds, names,
                _hpdOrigin, _hpdName, version)
            {
                Previous = previousStamp,
                Model = model,
                MigrationHow = previousStamp == null ? null : migration,
                MigrationAt = migration == null ? null
                    : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture),
                Device = device,
                SvgSource = inputs.SvgSource,
                Text = inputs.Text
            };
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => HolidayPendantGenerator.Generate(request, token), token);
            // Preparation returns the session document the result is based on and the candidate
            // materialized for the editor.
            var candidates = await PrepareHolidayPendantCandidateAsync(result, token);
            var candidate = candidates.Source;
            var editorMaterialized = candidates.Candidate;
            // For a new instance, placement may move the part set; if it returns a different
            // result, its origin is kept for later builds and both candidates are prepared again.
            if (!edit.IsApplied && PlaceNewPartSet(result, editorMaterialized) is var placed
                && !ReferenceEquals(placed, result))
            {
                result = placed;
                _hpdOrigin = placed.Origin;
                (candidate, editorMaterialized) = await PrepareHolidayPendantCandidateAsync(result, token);
            }
            // A candidate based on another document means the project changed during the build, so
            // the result is rejected as a failure.
            if (!ReferenceEquals(candidate, _session.Document) && ReferenceEquals(edit, _hpdEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // The acceptor stages the transaction — the edited document decides
            // reuse vs replacement on apply (§7.17).
            if (ReferenceEquals(edit, _hpdEdit) && edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(true, true)))
            {
                // Acceptance stages the result under the ticket; a stale ticket is refused and
                // nothing below runs.
                _hpdSwitchDraftNote = null;
                _hpdFailure = null;
                // v0.24/§4.6: rebind accepted these outputs as truth BEFORE
                // commit; keep the same inspection evidence authoritative for the
                // one-eye truth state until commit's strict revalidation reloads
                // the instance from disk exactly once.
                if (rebind)
                {
                    // In the rebind path the generated meshes and print frames stay as the
                    // displayed diagnostic, and the pending tuple keeps everything that commit
                    // needs later; the method returns without committing or previewing.
                    _hpdDiagnostic = (model, result.Outputs.ToDictionary(
                            o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                        result.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame,
                            StringComparer.Ordinal));
                    // v0.26.13 §5.3: the resource-survival inspector must run
                    // before the reloaded object becomes editable. Confirm
                    // remains nonprincipal until disk reload and this resolve
                    // both finish.
                    _hpdAwait = (result, editorMaterialized, ticket, values);
                    NormalizeHolidayPendantView(edit.Committed);
                    vm.SetLocalizedStatus(() => CadTexts.Format(
                        "Template.Host.NeedsDisambiguate",
                        CadTexts["Template.Display.HolidayPendant"]));
                    if (_hpdNote is { } disambiguationNote)
                    {
                        vm.AppendLocalizedStatus(disambiguationNote);
                        _hpdNote = null;
                    }
                    vm.ClearGenerationIssues();
                    return;
                }
                // Normal acceptance drops any pending rebind and records the result, candidate,
                // ticket and IDs used by later commits and builds.
                _hpdDiagnostic = null;
                _hpdAwait = null;
                _hpdResult = result;
                _hpdCandidate = editorMaterialized;
                _hpdTicket = ticket;
                _hpdItemIds = itemIds;
                // If the focused role is no longer a member, focus falls back to body.
                if (!_hpdItemIds.ContainsKey(_hpdFocusRole))
                {
                    _hpdFocusRole = "body";
                    OnPropertyChanged(nameof(HolidayPendantFocusRole));
                }
                // An applied instance is committed directly; a new one is only previewed and
                // framed in the viewport.
                if (vm.IsApplied)
                    CommitHolidayPendant(result, editorMaterialized, ticket, previousStamp);
                else
                {
                    _session.ShowPartSetPreview(result, editorMaterialized);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizeHolidayPendantView(result);
                // If the generator returned a different id.log value from the panel's, it is
                // written back so the panel matches the result.
                if (!Equals(result.Parameters.GetValueOrDefault("id.log"),
                        _hpdPanel.Fields["id.log"].Parameter.ToContractValue()))
                    SetHolidayPendantValues(new Dictionary<string, TemplateParameterValue>
                    {
                        ["id.log"] = result.Parameters["id.log"]
                    });
                // Prior input is taken after that write-back, so it includes the returned id.log.
                _hpdPriorInput = HolidayPendantValues();
                // The version and applied flag are copied into locals so the status lambda keeps
                // the values from this moment.
                int displayVersion = result.ResultVersion;
                bool displayWasApplied = vm.IsApplied;
                vm.SetLocalizedStatus(() => CadTexts.Format(
                    displayVersion == 1 ? "Template.Host.Created" : "Template.Host.Updated",
                    CadTexts["Template.Display.HolidayPendant"]));
                if (displayWasApplied && _hpdMembersNote is { } memberNote)
                    vm.AppendLocalizedStatus(memberNote);
                if (_hpdNote is { } note) { vm.AppendLocalizedStatus(note); _hpdNote = null; }
                vm.ClearGenerationIssues();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failure counts only for the current edit and a ticket that TryFail accepts; stale
            // builds fail silently.
            if (ReferenceEquals(edit, _hpdEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("HolidayPendant", ex);
                // A field is named from a host failure, or from a generation error whose code does
                // not start with B-HPD-.
                string? field = ex is TemplateHostFailureException host ? host.Field
                    : ex is HolidayPendantGenerationException generation
                    && !generation.Code.StartsWith("B-HPD-", StringComparison.Ordinal)
                        ? generation.Field : null;
                // The reason is a local function so localized status text can be produced again
                // whenever it is shown.
                string FailureReason() => HolidayPendantFailureText(ex);
                var blockedReason = FailureReason();
                if (ex is PartSetBlockedException) _hpdBlocked = blockedReason;
                // A field whose base parameter is not on the panel is dropped, so no location is
                // attempted.
                if (field != null && !vm.Fields.ContainsKey(HolidayPendantTemplateDefinition.BaseOf(field)))
                    field = null;
                var failureCorrection = (ex as TemplateHostFailureException)?.Correction;
                _hpdFailure = (field, FailureReason,
                    failureCorrection != null ? new[] { failureCorrection } : Array.Empty<string>());
                _hpdNote = null;
                // Click-to-locate on failed generation (v0.1 §7.18).
                if (vm.ReportBuildFailure(field) && field != null)
                    HolidayPendantLocate(field);
                vm.ReportGenerationIssues(new[]
                {
                    new TemplateGenerationIssueReport(field, ex.Message,
                        failureCorrection, "Template.Host.MeshFailed.HolidayPendant")
                    {
                        // The issue code comes from whichever exception type carries one;
                        // otherwise it stays null.
                        Code = (ex as HolidayPendantGenerationException)?.Code
                                ?? (ex as PartSetBlockedException)?.Code,
                        PresentationMessage = (ex as TemplateHostFailureException)?.Presentation
                    }
                }, true);
                // v0.25 F6: whole-band loss names the kept version.
                int? keptVersion = edit.Committed?.ResultVersion;
                // The status names no field when the part set was blocked or no field could be
                // located.
                bool wholeReason = ex is PartSetBlockedException || field == null;
                vm.SetLocalizedStatus(() => wholeReason
                    ? HolidayPendantFailureReason(keptVersion, ex)
                    : CadTexts.Format("Template.Host.NamedToo",
                        HolidayPendantFailureReason(keptVersion, ex),
                        HolidayPendantFieldLabel(field!)));
                // A draft-switch note is appended only if it was recorded for exactly this input
                // hash.
                if (_hpdSwitchDraftNote is { } draftNote
                    && draftNote.Hash == CadTemplateInstance.Hash(values))
                    vm.AppendLocalizedStatus(draftNote.Note);
            }
        }
        finally
        {
            // Only the build that still owns the current revision clears the busy flag; a newer
            // build keeps it set.
            if (ReferenceEquals(edit, _hpdEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // These refreshes run after success, failure or cancellation, so the panel and
            // viewport reflect whatever state the build left.
            UpdateHolidayPendantEligibility();
            RefreshHolidayPendantPanel();
            // One publish of counts + avoidance for whatever state this saw.
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }

    #endregion
}
