/*
 * Rebuilds the stencil part set from the panel's parameter values on the CAD editor view model.
 * The method captures the current panel and edit and waits out queued steps. When the input
 * matches the committed result it reloads that result; otherwise it rebases the draft, opens a
 * build ticket, evaluates text and geometry, and generates the part set. The result is then
 * committed, previewed, or held for a migration confirmation. After each await it checks that the
 * captured edit and panel are still current and the ticket revision still matches, so a newer
 * build supersedes an older one, and the finally block refreshes the UI on every path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A non-null input replaces the panel's values and skips waiting on the step queue; a non-null
    /// migration bypasses the same-input shortcut and migration detection, and stamps the request
    /// with a UTC time.
    /// </summary>
    private async Task RebuildStencilAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        // Local copies let later checks compare by reference against the fields, detecting a panel
        // or edit switch made during an await.
        var mine = _stcPanel;
        var edit = _stcEdit;
        // No build starts while the draft has errors or a confirmation is open.
        if (mine == null || edit == null || edit.DraftErrors.Count != 0
            || _stcConfirming)
        {
            return;
        }

        // Wait for queued steps to settle; a switch of edit or panel
        // while waiting ends this start.
        if (input == null && StencilQueueBusy)
        {
            // The queue field is re-read on each pass, so steps queued while awaiting are awaited
            // too.
            while (_stcStepQueue is { IsCompleted: false } step)
            {
                await step;
                if (!ReferenceEquals(edit, _stcEdit)
                    || !ReferenceEquals(mine, _stcPanel))
                {
                    return;
                }
            }

            // The awaited steps may have added draft errors or opened a confirmation, so the guard
            // runs again.
            if (edit.DraftErrors.Count != 0 || _stcConfirming)
            {
                return;
            }
        }
        // Cancels a pending delayed rebuild so it does not start a second build for the same
        // change.
        _stcDelay?.Cancel();

        // Copying with an ordinal comparer keeps the caller's dictionary untouched when the rebase
        // below replaces values.
        var values = new Dictionary<string, TemplateParameterValue>(
            input ?? StencilValues(), StringComparer.Ordinal);

        // For an applied edit whose committed input equals these values, the committed result is
        // reloaded instead of regenerated, and any pending note is shown once and cleared.
        if (migration == null && edit.IsApplied
            && edit.Committed is { } committed
            && StencilSameInput(values, committed))
        {
            ReloadStencilFrom(committed,
                "Design.Stencil.Host.SameInput");
            if (_stcNote is { } kept)
            {
                mine.AppendLocalizedStatus(kept);
                _stcNote = null;
            }

            return;
        }

        // Null from the rebase aborts the build; the last argument is true only when the values
        // came from the panel.
        var rebased = await RebaseStencilDraftAsync(
            edit, mine, values, input == null);
        if (rebased == null)
        {
            return;
        }

        values = rebased;

        // The ticket ties this build to the edit's revision, and the token cancels it when the
        // edit starts another build.
        var (ticket, token) = edit.BeginBuild(
            CadTemplateInstance.Hash(values));
        mine.IsBuilding = true;
        mine.SetStatusResource("Design.Stencil.Host.Building");
        UpdateStencilEligibility();
        _stcBlocked = null;
        // Read once so evaluation and the generation request use the same device.
        var device = StencilCurrentDevice();
        try
        {
            var text = await StencilTextAsync(values, token);
            var model = await StencilEvaluator.EvaluateAsync(
                StencilInputsFor(values, text), device, token);
            // The model is stored only for the panel that requested it.
            if (ReferenceEquals(mine, _stcPanel))
            {
                _stcLastModel = model;
                mine.RefreshResolution();
            }

            // An invalid model never reaches generation: after any overlay update it is turned
            // into an exception handled by the general catch below.
            if (!model.IsValid)
            {
                if (model.Drawable && !model.Pending && model.Mesh != null)
                {
                    // A drawable, non-pending mesh is shown as a diagnostic under the single
                    // "body" role with the generator's print frame.
                    var meshes = await Task.Run<IReadOnlyDictionary<string, CadMeshData>>(() =>
                        new Dictionary<string, CadMeshData>(StringComparer.Ordinal)
                        {
                            ["body"] = model.Mesh,
                        }, token);
                    var poses = new Dictionary<string, CadRigidPose>(
                        StringComparer.Ordinal)
                    {
                        ["body"] = StencilGenerator.PrintFrame(model, null, null),
                    };

                    // The overlay is written only if the edit is still current and no newer build
                    // has bumped its revision.
                    if (ReferenceEquals(edit, _stcEdit)
                        && edit.Revision == ticket.Revision)
                    {
                        _stcDiagnostic = meshes == null
                            ? null
                            : (model, meshes, poses);
                        NormalizeStencilView();

                        // Repaint only the diagnostic overlay.
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _stcEdit))
                {
                    _stcDiagnostic = null;
                    NormalizeStencilView();
                    SchedulePreviewRefresh(true);
                }

                // Issue precedence: the first validation issue, else a pending notice when
                // generation is pending, else a mesh-invalid issue with the generator's failure
                // text.
                var issue = (StencilValidation(model)
                             is [var first, ..])
                    ? first
                    : model.Pending
                        ? new TemplateValidationIssue(
                            "t1.s",
                            "N-STC-GEN-PENDING",
                            CadTexts["Design.Stencil.Host.GenPending"])
                        : new("o.W",
                            "E-STC-MESH-INVALID",
                            StencilGenerator.Fail());
                throw new StencilGenerationException(issue.ParameterId,
                    issue.Code, issue.Message);
            }

            // Reusing the stored "body" id keeps item identity stable across rebuilds; the first
            // build gets a fresh id.
            var itemIds = _stcItemIds.TryGetValue(
                "body", out var existing)
                ? existing : Guid.NewGuid();
            var ids = new Dictionary<string, Guid>(StringComparer.Ordinal)
            {
                ["body"] = itemIds,
            };
            // Example: applied, _stcResultVersion 3 and a committed fingerprint give 4; with no
            // fingerprint 3; an unapplied edit always starts at 1.
            var revision = edit.IsApplied
                ? _stcResultVersion + (edit.Committed?.InputFingerprint
                    == null ? 0 : 1)
                : 1;
            var previous = edit.IsApplied ? edit.Committed : null;
            // Detects a migration need only on a normal run over an existing result, so a
            // migration run does not trigger itself.
            var migrationRun = migration == null && previous != null
                   && StencilNeedsMigration(StencilIdentityOf(previous));
            var (sources, imageSources) = StencilStorage(values);
            var request = new StencilGenerationRequest(
                edit.InstanceId, values,
                itemIds, _stcName, _stcOrigin,
                _stcName, revision)
            {
                Previous = previous,
                Result = model,
                MigrationHow = previous == null ? null : migration,
                Device = device,
                TextOutlines = text?.Outlines,
                PatternSources = sources,
                ImageSources = imageSources,
                MigrationAt = migration is null
                    ? null
                    : DateTimeOffset.UtcNow.ToString(
                        "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        System.Globalization.CultureInfo.InvariantCulture),
            };
            // Stops before the costly generation if a newer build cancelled this one; that
            // cancellation ends silently in the first catch.
            token.ThrowIfCancellationRequested();

            var result = await Task.Run(() =>
                StencilGenerator.Generate(request, token), token);
            var (candidate, diagnosticDocument) =
                await PrepareStencilCandidateAsync(result, token);

            // Placing a new part set may move it; if a different result comes back, its origin is
            // kept and the candidate is prepared again.
            if (!edit.IsApplied)
            {
                var placed = PlaceNewPartSet(
                    result, diagnosticDocument);
                if (!ReferenceEquals(placed, result))
                {
                    result = placed;
                    _stcOrigin = result.Origin;
                    (candidate, diagnosticDocument) =
                        await PrepareStencilCandidateAsync(
                            result, token);
                }
            }

            // The candidate must still be the session document, otherwise the project changed
            // mid-build; this is only raised while the edit is still current.
            if (!ReferenceEquals(candidate, _session.Document)
                && ReferenceEquals(edit, _stcEdit))
            {
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");
            }

            // The edit must still be this one and the ticket still
            // this build's.
            if (!ReferenceEquals(edit, _stcEdit)
                || !edit.TryAccept(ticket, result, true,
                    new TemplateResultCapabilities(true, true)))
            {
                return;
            }

            _stcSwitchDraftNote = null;
            _stcFailure = null;
            // A migration run is shown as a diagnostic and held in _stcAwait for confirmation
            // instead of being committed.
            if (migrationRun)
            {
                _stcDiagnostic = (model,
                    result.Outputs.ToDictionary(
                        output => output.Role,
                        output => output.Mesh,
                        StringComparer.Ordinal),
                    result.Outputs.ToDictionary(
                        output => output.Role,
                        output => output.PrintFrame,
                        StringComparer.Ordinal));
                _stcAwait = (result, diagnosticDocument, ticket, values);
                NormalizeStencilView();
                mine.SetLocalizedStatus(() => CadTexts["Template.Host.Pending.Draft"]);
                if (_stcNote is { } saveReason)
                {
                    mine.AppendLocalizedStatus(saveReason);
                    _stcNote = null;
                }

                mine.ClearGenerationIssues();
                return;
            }

            _stcDiagnostic = null;
            _stcAwait = null;
            _stcResult = result;
            _stcCandidate = diagnosticDocument;
            _stcTicket = ticket;
            _stcItemIds = ids;
            // An applied panel commits against the previous result; an unapplied one only previews
            // the part set and frames it.
            if (mine.IsApplied)
            {
                CommitStencil(result, diagnosticDocument, ticket, previous);
            }
            else
            {
                _session.ShowPartSetPreview(result, diagnosticDocument);
                FrameNewTemplatePreview(edit.InstanceId);
            }

            NormalizeStencilView();

            // Listed keys are written back to the panel when the generated value differs, so the
            // panel shows what the generator used.
            foreach (var key in new[] { "id.log" })
            {
#pragma warning disable CS0618
                if (Equals(
                        result.Parameters.GetValueOrDefault(key),
                            _stcPanel.Fields[key].Parameter.ToContractValue())
                    == false)
#pragma warning restore CS0618
                {
                    SetStencilValues(new Dictionary<string, TemplateParameterValue>
                        { [key] = result.Parameters[key] });
                }
            }

            // The committed values stay the comparison baseline.
            _stcPriorInput = StencilValues();
            // Locals freeze version and applied state so the status lambda, evaluated later, shows
            // this build's values.
            var displayVersion = result.ResultVersion;
            var displayWasApplied = mine.IsApplied;
            mine.SetLocalizedStatus(() => StencilUpdatedStatus(displayWasApplied, displayVersion));
            if (displayWasApplied && _stcMembersNote is { } memberShares)
            {
                mine.AppendLocalizedStatus(memberShares);
            }

            if (_stcNote is { } note)
            {
                mine.AppendLocalizedStatus(note);
                _stcNote = null;
            }

            mine.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // TryFail rejects a stale ticket, so failures of superseded builds leave no trace in
            // the panel.
            if (!ReferenceEquals(edit, _stcEdit)
                || !edit.TryFail(ticket))
            {
                return;
            }

            CadFailureDiagnostics.ReportTemplateFailure(
                "Stencil", exception);
            // The failing field comes from a host failure, or from a stencil exception unless its
            // code is mesh-invalid, which blames the whole result.
            string? field = exception is TemplateHostFailureException hostFault
                ? hostFault.Field
                : (exception as StencilGenerationException
                    is { Code: not "E-STC-MESH-INVALID" } stencil
                        ? stencil.Field
                        : null);
            // Kept as a function so status text can be rendered again later; reasonText is
            // evaluated once for the blocked message.
            Func<string> reason = () => StencilFailureText(exception);
            var reasonText = reason();
            if (exception is PartSetBlockedException)
            {
                _stcBlocked = reasonText;
            }

            if (field != null && !mine.Fields.ContainsKey(
                    StencilTemplateDefinition.BaseOf(field)))
            {
                // A field this revision no longer has falls back to
                // the whole result.
                field = null;
            }

            var correction = (exception as TemplateHostFailureException)?
                .Correction;
            IReadOnlyList<string> corrections =
                correction == null ? Array.Empty<string>() : [correction];
            _stcFailure = (field, reason, corrections);
            _stcNote = null;
            // The view jumps to the field only when the panel reports it and a field is known.
            if (mine.ReportBuildFailure(field) && field != null)
            {
                StencilLocate(field);
            }

            mine.ReportGenerationIssues([
                new(field, exception.Message,
                    corrections.FirstOrDefault(),
                    "Design.Stencil.Host.MeshFailed")
                {
                    PresentationMessage =
                        (exception as TemplateHostFailureException)?.Presentation,
                    Code = (exception as StencilGenerationException)?.Code
                        ?? (exception as PartSetBlockedException)?.Code,
                },
            ], true);
            // Status choice: with no committed version, Blocked or MeshBlocked; otherwise the Kept
            // variants, which also name the part and the kept version.
            var keptVersion = edit.Committed?.ResultVersion;
            var wholeReason =
                exception is PartSetBlockedException || field == null;
            mine.SetLocalizedStatus(() => keptVersion == null
                ? CadTexts.Format(wholeReason
                    ? "Design.Stencil.Host.Blocked"
                    : "Design.Stencil.Host.MeshBlocked", reason())
                : CadTexts.Format(wholeReason
                    ? "Design.Stencil.Host.BlockedKept"
                    : "Design.Stencil.Host.MeshBlockedKept", reason(),
                    _stcName, keptVersion));
            // The switch note is appended only if it was recorded for this same input hash.
            if (_stcSwitchDraftNote is { } switchNote
                && switchNote.Item1 == CadTemplateInstance.Hash(values))
            {
                mine.AppendLocalizedStatus(switchNote.Item2);
            }
        }
        finally
        {
            // An older attempt must not clear a newer build's
            // indicator.
            if (ReferenceEquals(edit, _stcEdit)
                && edit.Revision == ticket.Revision)
            {
                mine.IsBuilding = false;
            }

            // These refreshes also run after the early returns and failures inside the try block,
            // so the panel, viewport and object tree always reflect the outcome.
            UpdateStencilEligibility();
            RefreshStencilPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
