/*
 * Rebuilds the pattern coaster part set asynchronously, either from the panel's current values or
 * from values passed in. It captures the current edit and panel at the start and compares them by
 * reference after each await, so it drops work once either has been replaced. The build evaluates
 * a model on the thread pool. An invalid model becomes a diagnostic preview and a thrown failure.
 * A valid model becomes a generation request, and the result is placed and prepared as a candidate
 * document, then accepted through the edit's build ticket. An accepted result is then held for
 * migration confirmation, committed, or shown as a preview. Failures are recorded in shared fields
 * and reported to the panel, and the panel and views are refreshed afterwards in every case.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.PatternCoaster;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.AiClient;
using Brinelor.Desktop.Jobs;
using HostContracts = TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When input is null the panel values are used. A non-null migration is passed into the
    /// request, and it also disables automatic migration detection for this build.
    /// </summary>
    private async Task RebuildPatternCoasterAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // Captured once so that later reference checks can tell whether the edit session or panel
        // changed during an await.
        var vm = _pcoPanel;
        var edit = _pcoEdit;
        // Draft errors or a pending confirmation block any rebuild.
        if (vm is null || edit is null || edit.DraftErrors.Count > 0 || _pcoConfirming) return;
        // Only panel-driven rebuilds wait for queued steps; explicit input proceeds at once.
        if (input is null && PatternCoasterQueueBusy)
        {
            // This loops because another step may be queued while an earlier one is awaited. It
            // exits if the edit or panel was replaced meanwhile.
            while (_pcoStepQueue is { IsCompleted: false } queued)
            {
                await queued;
                if (!ReferenceEquals(edit, _pcoEdit) || !ReferenceEquals(vm, _pcoPanel)) return;
            }

            // This is rechecked because the waits above could have introduced draft errors or a
            // confirmation.
            if (edit.DraftErrors.Count > 0 || _pcoConfirming) return;
        }

        // Cancels any pending delayed rebuild, since this call supersedes it.
        _pcoDelay?.Cancel();
        var values = new Dictionary<string, TemplateParameterValue>(input ?? PatternCoasterValues(), StringComparer.Ordinal);

        // When not migrating and the applied committed result has the same input and resources,
        // the committed result is reloaded instead of generated again. Any pending note is shown
        // once and then cleared.
        if (migration is null && edit.IsApplied
            && edit.Committed is { } committed
            && PatternCoasterSameInput(values, committed)
            && PatternCoasterSameResources(values, committed))
        {
            ReloadPatternCoasterFrom(committed, "PatternCoaster.Host.SameInput");
            if (_pcoNote is { } reused) { vm.AppendLocalizedStatus(reused); _pcoNote = null; }
            return;
        }
        // The ticket's revision is checked later to discard results from builds that a newer
        // BeginBuild has superseded.
        var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.PatternCoaster");
        UpdatePatternCoasterEligibility();
        _pcoBlocked = null;
        // The device is read once so that evaluation and the generation request use the same one.
        var device = PatternCoasterCurrentDevice();
        try
        {
            var inputs = await PatternCoasterInputsAsync(values, token);
            var model = await Task.Run(() => PatternCoasterEvaluator.EvaluateCached(inputs, device, token), token);
            // The model is stored only if the panel that started this build is still current.
            if (ReferenceEquals(vm, _pcoPanel))
            {
                _pcoLastModel = model;
                vm.RefreshResolution();
            }

            // An invalid model still gets a diagnostic preview when it is drawable. The build then
            // throws so the catch block reports the first issue.
            if (!model.IsValid)
            {
                if (model.Drawable)
                {
                    var diagnosticMeshes = await Task.Run(
                        () => PatternCoasterGenerator.BuildDiagnostic(model, token), token);
                    // Every diagnostic role gets the same template frame, moved to the zero
                    // origin.
                    var nominalRoles = diagnosticMeshes is null
                        ? null
                        : diagnosticMeshes.ToDictionary(
                            pair => pair.Key,
                            pair => PatternCoasterGenerator.TemplateFrame(model) with { Origin = CadVector3.Zero },
                            StringComparer.Ordinal);
                    // The diagnostic is shown only if no newer build has started for this edit.
                    if (ReferenceEquals(edit, _pcoEdit) && edit.Revision == ticket.Revision)
                    {
                        _pcoDiagnostic = diagnosticMeshes is not null && nominalRoles is not null
                            ? (model, diagnosticMeshes, nominalRoles)
                            : null;
                        NormalizePatternCoasterView(PatternCoasterObservedInstance(_session.PreviewDocument) ?? _pcoResult ?? edit.Committed);
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(edit, _pcoEdit))
                {
                    _pcoDiagnostic = null;
                    NormalizePatternCoasterView(PatternCoasterObservedInstance(_session.PreviewDocument) ?? _pcoResult ?? edit.Committed);
                    SchedulePreviewRefresh(true);
                }
                // With no validation issues, a fallback issue with code B-CST-MESH is used. In the
                // catch block, B-CST- codes are not mapped to a field.
                var issue = model.Validation.Count > 0
                    ? model.Validation[0]
                    : new TemplateValidationIssue("b.D", "B-CST-MESH", PatternCoasterGenerator.Fail());
                throw new PatternCoasterGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }

            var roles = model.Members;
            // Roles keep their previous item ids across rebuilds; a role seen for the first time
            // gets a new Guid.
            var memberIds = roles.ToDictionary(role => role, role => _pcoItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var roleModels = roles.ToDictionary(role => role, role => role, StringComparer.Ordinal);
            // A new part set starts at 1. An applied one adds 1 only when the committed result has
            // an input fingerprint: 3 becomes 4 with a fingerprint and stays 3 without one.
            int version = edit.IsApplied ? _pcoResultVersion + (edit.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            var priorResult = edit.IsApplied ? edit.Committed : null;
            // Automatic migration is considered only when no migration was given and a prior
            // applied result exists.
            bool migrate = migration is null && priorResult is not null && PatternCoasterNeedsMigration(PatternCoasterIdentityOf(priorResult));
            var request = new PatternCoasterGenerationRequest(
                edit.InstanceId, values, memberIds, roleModels, _pcoOrigin, _pcoName, version)
            {
                Previous = priorResult,
                Model = model,
                MigrationHow = priorResult is null ? null : migration,
                MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Device = device,
                SvgSource = inputs.SvgSource,
            };
            // Checked before the costly generation step starts.
            token.ThrowIfCancellationRequested();

            var result = await Task.Run(() => PatternCoasterGenerator.Generate(request, token), token);
            var (candidate, pinned) = await PreparePatternCoasterCandidateAsync(result, token);
            // A part set that is not yet applied may be moved by PlaceNewPartSet. A different
            // returned object means it moved, so the origin is saved and the candidate is prepared
            // again from the placed result.
            if (!edit.IsApplied)
            {
                var adjusted = PlaceNewPartSet(result, pinned);
                if (!ReferenceEquals(adjusted, result))
                {
                    result = adjusted;
                    _pcoOrigin = adjusted.Origin;
                    (candidate, pinned) = await PreparePatternCoasterCandidateAsync(result, token);
                }
            }

            // The prepared candidate must still be the session's document. Otherwise the project
            // changed during the build and the build fails.
            if (!ReferenceEquals(candidate, _session.Document) && ReferenceEquals(edit, _pcoEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            // A stale ticket or a replaced edit ends the build silently, without any status
            // change.
            if (!ReferenceEquals(edit, _pcoEdit)
                || !edit.TryAccept(ticket, result, true, new TemplateResultCapabilities(true, true)))
                return;

            _pcoSwitchDraftNote = null;
            _pcoFailure = null;
            // A migrating result is not committed here. It is shown as a diagnostic and kept in
            // _pcoAwait with its candidate, ticket and values.
            if (migrate)
            {
                _pcoDiagnostic = (model,
                    result.Outputs.ToDictionary(output => output.Role, output => output.Mesh, StringComparer.Ordinal),
                    result.Outputs.ToDictionary(output => output.Role, output => output.PrintFrame, StringComparer.Ordinal));
                _pcoAwait = (result, pinned, ticket, values);
                NormalizePatternCoasterView(edit.Committed);
                vm.SetLocalizedStatus(() => CadTexts.Format("Template.Host.Applied", result.ResultVersion));
                if (_pcoNote is { } announced) { vm.AppendLocalizedStatus(announced); _pcoNote = null; }
                vm.ClearGenerationIssues();
                return;
            }

            _pcoDiagnostic = null;
            _pcoAwait = null;
            _pcoResult = result;
            _pcoCandidate = pinned;
            _pcoTicket = ticket;
            _pcoItemIds = memberIds;
            // If the focused role no longer exists in the new member set, focus falls back to
            // body.
            if (!_pcoItemIds.ContainsKey(_pcoFocusRole))
            {
                _pcoFocusRole = "body";
                OnPropertyChanged(nameof(PatternCoasterFocusRole));
            }
            // An applied edit commits against the prior result; otherwise the result is only
            // previewed and the view is framed on it.
            if (vm.IsApplied)
            {
                CommitPatternCoaster(result, pinned, ticket, priorResult);
            }
            else
            {
                _session.ShowPartSetPreview(result, pinned);
                FrameNewTemplatePreview(edit.InstanceId);
            }
            NormalizePatternCoasterView(result);
            // When the generated id.log value differs from the panel field, the value is written
            // back so the panel matches the result.
            if (!Equals(result.Parameters.GetValueOrDefault("id.log"),
                _pcoPanel.Fields["id.log"].Parameter.ToContractValue()))
                SetPatternCoasterValues(new Dictionary<string, TemplateParameterValue>
                    { ["id.log"] = result.Parameters["id.log"] });
            // Recorded after any id.log update, so it reflects the values now shown.
            _pcoPriorInput = PatternCoasterValues();
            var displayVersion = result.ResultVersion;
            // Captured into locals so the localized status lambda keeps these values if it is
            // re-run later.
            var displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => CadTexts.Format(displayWasApplied ? "Template.Host.Applied" : "Template.Host.PreviewValid.PatternCoaster", displayVersion));
            if (displayWasApplied && _pcoMembersNote is { } members) vm.AppendLocalizedStatus(members);
            if (_pcoNote is { } warning) { vm.AppendLocalizedStatus(warning); _pcoNote = null; }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancelled work has no outcome.
        }
        catch (Exception exception)
        {
            // Only the current edit with a ticket that TryFail accepts reports the failure; stale
            // builds stay silent.
            if (ReferenceEquals(edit, _pcoEdit) && edit.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("PatternCoaster", exception);
                // A host failure always supplies its field. A generation failure supplies one only
                // if its code is not a B-CST- code.
                string? field = exception is TemplateHostFailureException host ? host.Field
                    : (exception is PatternCoasterGenerationException g
                        && !g.Code.StartsWith("B-CST-", StringComparison.Ordinal) ? g.Field : null);
                // A local function, so the stored failure and the status can re-render the text in
                // the current language.
                string failureText() => PatternCoasterFailureText(exception);
                var message = failureText();
                // Record the blocker independently of field mapping.
                if (exception is PartSetBlockedException) _pcoBlocked = message;
                // Field links need a current same-host field.
                if (field is not null && !vm.Fields.ContainsKey(PatternCoasterTemplateDefinition.BaseOf(field))) field = null;
                // The correction list holds either no ids or exactly one.
                IReadOnlyList<string> correctionIds = (exception as TemplateHostFailureException)?.Correction is { } correction
                    ? [correction] : [];
                _pcoFailure = (field, failureText, correctionIds);
                _pcoNote = null;
                if (vm.ReportBuildFailure(field) && field is not null) PatternCoasterLocate(field);
                vm.ReportGenerationIssues([
                    new TemplateGenerationIssueReport(field, exception.Message, correctionIds.FirstOrDefault(),
                        "Template.Host.MeshFailed.PatternCoaster")
                    {
                        Code = (exception as PatternCoasterGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code,
                        PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                    }], true);
                // The status names the kept committed version, or says that no part set has been
                // generated.
                var keptVersion = edit.Committed?.ResultVersion;
                var wholeReason = exception is PartSetBlockedException || field is null;
                vm.SetLocalizedStatus(() => CadTexts.Format(
                    wholeReason ? "Template.Host.KeptSettings" : "Template.Host.KeptSettingsField",
                    keptVersion is { } kv ? CadTexts.Format("Template.Host.KeptVersion", kv) : CadTexts["Template.Host.NoGeneratedPartSet"],
                    failureText()));
                // The draft-switch note is appended only when it was recorded for these exact
                // input values.
                if (_pcoSwitchDraftNote is { } drafted && drafted.input == CadTemplateInstance.Hash(values))
                    vm.AppendLocalizedStatus(drafted.Text);
            }
        }
        finally
        {
            // IsBuilding is cleared only if no newer build has started since this one.
            if (ReferenceEquals(edit, _pcoEdit) && edit.Revision == ticket.Revision)
                vm.IsBuilding = false;
            // The refreshes run after every outcome, including cancellation and the early returns
            // inside the try block.
            UpdatePatternCoasterEligibility();
            RefreshPatternCoasterPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }
}
