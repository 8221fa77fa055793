/*
 * Rebuilds the photo-plaque part set from parameter values and sends the result to a preview, a
 * commit or a pending migration draft. The one method waits out queued steps and skips the rebuild
 * when the input and resources match the committed instance. Otherwise it evaluates the inputs on
 * a background task and generates the meshes. It accepts the result only while the edit still
 * holds the ticket from BeginBuild. It shares fields such as _plqEdit, _plqPanel, _plqResult and
 * _plqNote with the rest of the partial class, so each await is followed by identity checks,
 * because those fields can be replaced meanwhile. Failures are stored in _plqFailure and reported
 * on the panel, and the finally block refreshes the dependent views whatever the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A null input means the panel's current values are read; a non-null migration skips the
    /// same-input shortcut and is passed into the request as MigrationHow and MigrationAt.
    /// </summary>
    public async Task RebuildPhotoPlaqueAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // Nothing is built without both a panel and an edit, while the draft has errors, or while
        // a confirmation is in progress.
        if (_plqPanel is { } owner && _plqEdit is { } edit &&
            !edit.DraftErrors.Any() && !_plqConfirming)
        {
            // Only panel-driven rebuilds wait for queued steps. The loop reads _plqStepQueue again
            // after each await, because a finished step may have queued another. If the edit or
            // panel was swapped meanwhile, the rebuild is dropped.
            if (input is null && PhotoPlaqueQueueBusy)
            {
                while (_plqStepQueue is { } pending && !pending.IsCompleted)
                {
                    await pending;
                    if (!ReferenceEquals(edit, _plqEdit) || !ReferenceEquals(owner, _plqPanel))
                        return;
                }
                // Queued steps may have added draft errors or started a confirmation, so the entry
                // conditions are checked again.
                if (edit.DraftErrors.Any() || _plqConfirming)
                    return;
            }
            // Cancels a delayed rebuild, so it does not repeat this one afterwards.
            _plqDelay?.Cancel();
            // The copy lets storage values be written into current later without touching the
            // caller's dictionary or the panel's values.
            var current = new Dictionary<string, TemplateParameterValue>(
                input ?? PhotoPlaqueValues(), StringComparer.Ordinal);
            // For an applied part set with no migration, unchanged input and resources reload the
            // committed instance instead of generating. A pending note is shown once and then
            // cleared.
            if (migration is null && edit.IsApplied)
            {
                var accepted = edit.Committed;
                if (accepted is not null && PhotoPlaqueSameInput(current, accepted) &&
                    PhotoPlaqueSameResources(current, accepted))
                {
                    ReloadPhotoPlaqueFrom(accepted, "PhotoPlaque.Host.SameInput");
                    if (_plqNote is { } same)
                    {
                        owner.AppendLocalizedStatus(same);
                        _plqNote = null;
                    }
                    return;
                }
            }
            // The ticket's Revision is compared later to discard stale results, and the token
            // cancels this build when a newer one begins.
            var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(current));
            owner.IsBuilding = true;
            owner.SetStatusResource("Template.Host.Building.PhotoPlaque");
            UpdatePhotoPlaqueEligibility();
            _plqBlocked = null;
            // The device is captured once, so evaluation and the generation request use the same
            // one.
            var device = PhotoPlaqueCurrentDevice();
            try
            {
                var inputs = await PhotoPlaqueInputsAsync(current, token);
                var model = await Task.Run(() => PhotoPlaqueEvaluator.EvaluateCached(inputs, device, token), token);
                // The last model is kept only for the panel that started the build, so the
                // resolution shown belongs to that panel.
                if (ReferenceEquals(owner, _plqPanel))
                {
                    _plqLastModel = model;
                    owner.RefreshResolution();
                }
                // An invalid model always ends in a throw that lands in the catch below. First, a
                // drawable model gets its per-member meshes and template frames stored as a
                // diagnostic preview, but only if no newer revision has started.
                if (!model.IsValid)
                {
                    if (model.Drawable)
                    {
                        // Each member's mesh in its template frame, as Generate builds them.
                        var meshes = await Task.Run(() => (IReadOnlyDictionary<string, CadMeshData>)model.Members.ToDictionary(
                            role => role, role => PhotoPlaqueGenerator.BuildMember(model, role, null, token), StringComparer.Ordinal), token);
                        var setPoses = meshes?.ToDictionary(
                            static pair => pair.Key,
                            pair => PhotoPlaqueGenerator.TemplateFrame(model, pair.Key),
                            StringComparer.Ordinal);
                        if (ReferenceEquals(edit, _plqEdit) && edit.Revision == ticket.Revision)
                        {
                            _plqDiagnostic = meshes is not null && setPoses is not null
                                ? (model, meshes, setPoses)
                                : null;
                            NormalizePhotoPlaqueView(
                                PhotoPlaqueObservedInstance(_session.PreviewDocument) ??
                                _plqResult ?? edit.Committed);
                            SchedulePreviewRefresh(true);
                        }
                    }
                    else if (ReferenceEquals(edit, _plqEdit))
                    {
                        _plqDiagnostic = null;
                        NormalizePhotoPlaqueView(
                            PhotoPlaqueObservedInstance(_session.PreviewDocument) ??
                            _plqResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                    var issues = PhotoPlaqueValidation(model);
                    // The first validation issue wins. Without one, a pending model reports the
                    // pending issue and any other model reports the generic mesh failure.
                    var member = issues is { Count: > 0 } ? issues[0] : model.Pending
                        ? new TemplateValidationIssue("smp.d", "N-PLQ-GEN-PENDING", PhotoPlaqueParameterResolver.Phrase("genPending"))
                        : new TemplateValidationIssue("s.Wi", "B-PLQ-MESH", PhotoPlaqueGenerator.Fail());
                    throw new PhotoPlaqueGenerationException(member.ParameterId, member.Code, member.Message);
                }

                var roles = model.Members;
                // A member keeps its item id from the edited part set; a new member gets a fresh one.
                var roleIds = roles.ToDictionary(static role => role, role => _plqItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
                var geometry = roles.ToDictionary(
                    static role => role,
                    role => PhotoPlaqueRoleName(role, PhotoPlaqueParameterResolver.Mount(current)),
                    StringComparer.Ordinal);
                // Values in the third item of storage overwrite entries in current, so the request
                // and the later hash comparison see them.
                var storage = PhotoPlaqueStorage(current, model);
                if (storage.Item3.Count > 0)
                    foreach (var (key, value) in storage.Item3)
                        current[key] = value;
                // A new part set starts at version 1. An applied one adds one to _plqResultVersion
                // only when the committed instance has an InputFingerprint; for example, 3 becomes
                // 4, or stays 3 without a fingerprint.
                var version = edit.IsApplied
                    ? _plqResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1)
                    : 1;
                var immutablePrevious = edit.IsApplied ? edit.Committed : null;
                // Migration is detected only on panel-driven rebuilds of an applied instance whose
                // identity needs migrating.
                var migrating = migration is null && immutablePrevious is not null &&
                    PhotoPlaqueNeedsMigration(PhotoPlaqueIdentityOf(immutablePrevious));
                var request = new PhotoPlaqueGenerationRequest(edit.InstanceId, current,
                    roleIds, geometry, _plqOrigin, _plqName, version)
                {
                    Previous = immutablePrevious,
                    Result = model,
                    MigrationHow = immutablePrevious is null ? null : migration,
                    Device = device,
                    Source = inputs.Source,
                    ImageSources = storage.Images,
                    SignalFields = storage.Fields,
                    MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                };
                // Stops before the costly generation if a newer build has already cancelled this
                // one.
                token.ThrowIfCancellationRequested();
                var instance = await Task.Run(() => PhotoPlaqueGenerator.Generate(request, token), token);
                var (enabled, candidate) = await PreparePhotoPlaqueCandidateAsync(instance, token);
                // A part set that is not yet applied may be moved by PlaceNewPartSet. If it
                // returns a different instance, its origin is remembered and the candidate is
                // prepared again for the moved instance.
                if (!edit.IsApplied)
                {
                    var placed = PlaceNewPartSet(instance, candidate);
                    if (!ReferenceEquals(placed, instance))
                    {
                        instance = placed;
                        _plqOrigin = placed.Origin;
                        (enabled, candidate) = await PreparePhotoPlaqueCandidateAsync(instance, token);
                    }
                }
                // A candidate built against a document other than the session's current one means
                // the project changed during the build. This fails only while the edit is still
                // current.
                if (!ReferenceEquals(enabled, _session.Document) && ReferenceEquals(edit, _plqEdit))
                    throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
                // TryAccept rejects a ticket that a newer build superseded; that stale result is
                // dropped silently.
                if (!ReferenceEquals(edit, _plqEdit) || !edit.TryAccept(ticket, instance,
                        true, new TemplateResultCapabilities(true, true)))
                    return;
                _plqSwitchDraftNote = null;
                _plqFailure = null;
                // A migrated result is held in _plqAwait as a pending draft and is not committed.
                // The view stays on the committed instance, and the new outputs are shown as the
                // diagnostic.
                if (migrating)
                {
                    _plqDiagnostic = new(model, instance.Outputs.ToDictionary(
                        static output => output.Role, static output => output.Mesh, StringComparer.Ordinal),
                        instance.Outputs.ToDictionary(
                            static output => output.Role, static output => output.PrintFrame, StringComparer.Ordinal));
                    _plqAwait = new(instance, candidate, ticket, current);
                    NormalizePhotoPlaqueView(edit.Committed);
                    owner.SetLocalizedStatus(() => CadTexts["Template.Host.Pending.Draft"]);
                    if (_plqNote is { } extra)
                    {
                        owner.AppendLocalizedStatus(extra);
                        _plqNote = null;
                    }
                    owner.ClearGenerationIssues();
                    return;
                }
                // A normal acceptance records result, candidate, ticket and item ids; the next
                // build reuses these ids when it assigns member item ids.
                _plqDiagnostic = null;
                _plqAwait = null;
                _plqResult = instance;
                _plqCandidate = candidate;
                _plqTicket = ticket;
                _plqItemIds = roleIds;
                // When the focused role is no longer a member, focus falls back to "panel".
                if (!_plqItemIds.ContainsKey(_plqFocusRole))
                {
                    _plqFocusRole = "panel";
                    OnPropertyChanged(nameof(PhotoPlaqueFocusRole));
                }
                // An applied panel commits straight away; otherwise the instance is shown as a
                // preview and the camera frames it.
                if (owner.IsApplied)
                    CommitPhotoPlaque(instance, candidate, ticket, immutablePrevious);
                else
                {
                    _session.ShowPartSetPreview(instance, candidate);
                    FrameNewTemplatePreview(edit.InstanceId);
                }
                NormalizePhotoPlaqueView(instance);

                // The generator may change these two parameters; any value that differs from the
                // panel is written back one at a time.
                foreach (var id in new[] { "id.log", "im.fld" })
                    if (!Equals(instance.Parameters.GetValueOrDefault(id), _plqPanel!.Fields[id].Parameter.ToContractValue()))
                        SetPhotoPlaqueValues(new Dictionary<string, TemplateParameterValue> { [id] = instance.Parameters[id] });
                // The prior-input snapshot is taken after the write-back, so it matches what the
                // panel now shows.
                _plqPriorInput = PhotoPlaqueValues();
                // Locals freeze this build's version and applied state for the deferred status
                // text, which may be evaluated after these fields change.
                var displayVersion = instance.ResultVersion;
                var displayWasApplied = owner.IsApplied;
                owner.SetLocalizedStatus(() => displayWasApplied
                    ? CadTexts.Format("PhotoPlaque.Host.Updated", displayVersion)
                    : CadTexts["Template.Host.PreviewValid.PhotoPlaque"]);
                if (displayWasApplied && _plqMembersNote is { } members)
                    owner.AppendLocalizedStatus(members);
                if (_plqNote is { } also)
                {
                    owner.AppendLocalizedStatus(also);
                    _plqNote = null;
                }
                owner.ClearGenerationIssues();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception err)
            {
                // Only the edit's current ticket may record a failure; a stale build's error is
                // ignored.
                if (ReferenceEquals(edit, _plqEdit) && edit.TryFail(ticket))
                {
                    CadFailureDiagnostics.ReportTemplateFailure("PhotoPlaque", err);
                    // The failing field comes from a host failure. For a generation exception it
                    // is used only when the code lacks the "B-PLQ-" prefix; every other error has
                    // no field.
                    var reasonField = err is TemplateHostFailureException hostFailure
                        ? hostFailure.Field
                        : (err as PhotoPlaqueGenerationException) switch
                        {
                            { Code: var code, Field: var field } when !code.StartsWith("B-PLQ-", StringComparison.Ordinal) => field,
                            _ => null,
                        };
                    var reason = PhotoPlaqueFailureMessage(err);
                    if (err is PartSetBlockedException)
                        _plqBlocked = reason;
                    // A field whose base the panel does not show is dropped, so nothing points at
                    // a control that is not there.
                    if (reasonField is not null && !owner.Fields.ContainsKey(PhotoPlaqueTemplateDefinition.BaseOf(reasonField)))
                        reasonField = null;
                    IReadOnlyList<string> corrections = (err as TemplateHostFailureException)?.Correction is { } correction
                        ? [correction] : [];
                    // The message is kept as a delegate, so it is produced again each time it is
                    // shown.
                    _plqFailure = new(reasonField, () => PhotoPlaqueFailureMessage(err), corrections);
                    _plqNote = null;
                    if (owner.ReportBuildFailure(reasonField) && reasonField is not null)
                        PhotoPlaqueLocate(reasonField);
                    owner.ReportGenerationIssues([new(reasonField, err.Message, corrections.FirstOrDefault(),
                        "Template.Host.MeshFailed.PhotoPlaque") { PresentationMessage = (err as TemplateHostFailureException)?.Presentation,
                        Code = (err as PhotoPlaqueGenerationException)?.Code ?? (err as PartSetBlockedException)?.Code }], true);
                    var keptVersion = edit.Committed?.ResultVersion;
                    // The whole build counts as failed when the part set was blocked or no field
                    // can be blamed.
                    var wholeReason = err is PartSetBlockedException || reasonField is null;
                    owner.SetLocalizedStatus(() => PhotoPlaqueKeptStatus(keptVersion, wholeReason, err, owner));
                    // The draft note is added only when its key equals the hash of the input that
                    // just failed.
                    if (_plqSwitchDraftNote is { } draftNote && draftNote.Key == CadTemplateInstance.Hash(current))
                        owner.AppendLocalizedStatus(draftNote.Text);
                }
            }
            finally
            {
                // IsBuilding is cleared only when no newer build has started, since a newer build
                // owns the flag until it finishes.
                if (ReferenceEquals(edit, _plqEdit) && edit.Revision == ticket.Revision)
                    owner.IsBuilding = false;
                UpdatePhotoPlaqueEligibility();
                RefreshPhotoPlaquePanel();
                RefreshViewportDimensions();
                RefreshObjectTree();
            }
        }
    }
}
