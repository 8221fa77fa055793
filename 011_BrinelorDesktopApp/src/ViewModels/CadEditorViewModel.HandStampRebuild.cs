/*
 * Rebuilds the hand stamp template from the panel's parameter values, or from a caller-supplied
 * set, and routes the result to a preview, a commit or a held migration draft. A build first waits
 * out any queued step and reloads the committed result when the input is unchanged. Otherwise it
 * opens a revision ticket, resolves text, evaluates the inputs and generates member meshes off the
 * UI thread. It then places and prepares a display candidate and accepts it only while that ticket
 * and editor are still current. Shared `_hst*` fields carry the session state between builds, and
 * every path ends by refreshing the panel, viewport and object tree.
 */
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraFen.Modeling;
using TorviNia.Core.Importing;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.HostContracts;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using HarfBuzzSharp;
using Clipper2Lib;
using TorviNia.Importing;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// A null input means the panel's current values are read. A non-null migration is passed on as
    /// the migration method and also timestamps the request.
    /// </summary>
    private async Task RebuildHandStampAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
    {
        // Panel and editor are captured into locals so that later reference checks can detect a
        // session replaced during any await.
        if (_hstPanel is not { } panel || _hstEdit is not { } editor ||
            editor.DraftErrors.Count != 0 || _hstConfirming) return;
        // Only panel-driven rebuilds wait for the step queue; an explicit input builds at once.
        // The loop re-reads the field because a new queued step may appear while the previous one
        // is awaited.
        if (input is null && HandStampQueueBusy)
        {
            while (_hstStepQueue is { IsCompleted: false } queued)
            {
                // Continuing on the captured context matters because every step after an await
                // touches panel and view-model state.
                await queued.ConfigureAwait(true);
                // The awaited work may have rebuilt or reloaded the session; keep waiting only
                // while this editor's builder and panel are still the current ones.
                if (!ReferenceEquals(editor, _hstEdit) || !ReferenceEquals(panel, _hstPanel)) return;
            }
            // Draft errors or a confirmation may have appeared while waiting, so the entry guard
            // is repeated.
            if (editor.DraftErrors.Count != 0 || _hstConfirming) return;
        }
        // A fresh apply supersedes any quieting edit's pending tail.
        _hstDelay?.Cancel();
        var parameters = input ?? HandStampValues();
        // The copy is owned by this build and keyed ordinally, matching the ordinal dictionaries
        // built below.
        var values = new Dictionary<string, TemplateParameterValue>(parameters, StringComparer.Ordinal);
        // The same-input shortcut is skipped when a migration is requested, so a migration always
        // builds.
        if (migration is null && editor.IsApplied)
        {
            // The committed result is the identity: unchanged input just reloads it.
            var baseline = editor.Committed;
            if (baseline is not null && HandStampSameInput(values, baseline))
            {
                ReloadHandStampFrom(baseline, "Design.HandStamp.Host.SameInput");
                // The pending note is shown once and then cleared.
                if (_hstNote is { } same) { panel.AppendLocalizedStatus(same); _hstNote = null; }
                return;
            }
        }
        // The ticket's revision is compared with the editor's later to drop stale results, and the
        // token cancels this build when a newer one starts.
        var (ticket, token) = editor.BeginBuild(CadTemplateInstance.Hash(values));
        // The serial grows on every build, so each request gets a distinct union key.
        var unionKey = _hstUnion.For(++_hstUnionSerial);
        panel.IsBuilding = true;
        panel.SetStatusResource("Design.HandStamp.Host.Building");
        UpdateHandStampEligibility();
        // Cleared here so that only a blocked-part-set failure from this build sets it again.
        _hstBlocked = null;
        // The device is read once so that evaluation and generation use the same one.
        var device = HandStampCurrentDevice();
        try
        {
            // Text is resolved before evaluation because the evaluation inputs include it, and its
            // outlines are passed to the generator later.
            var text = await HandStampTextAsync(values, token).ConfigureAwait(true);
            var evaluation = await HandStampEvaluator.EvaluateAsync(
                HandStampInputsFor(values, text), device, token).ConfigureAwait(true);
            // The last model and resolution are updated only while this panel is still the live
            // one.
            if (ReferenceEquals(panel, _hstPanel))
            {
                _hstLastModel = evaluation;
                panel.RefreshResolution();
            }
            // The invalid branch may still publish diagnostic meshes, but it always ends by
            // throwing, so the failure is reported through the catch below.
            if (!evaluation.IsValid)
            {
                if (evaluation.Drawable && !evaluation.Pending && evaluation.Mesh is not null)
                {
                    // Each member's mesh in its template frame, as Generate builds them.
                    var bodies = await Task.Run(() => (IReadOnlyDictionary<string, CadMeshData>)evaluation.Members.ToDictionary(
                        r => r, r => TorviNia.Geometry.Templates.HandStamp.HandStampGenerator.BuildMember(evaluation, r, token),
                        StringComparer.Ordinal), token).ConfigureAwait(true);
                    var poses = evaluation.Members.ToDictionary(
                        role => role,
                        role => TorviNia.Geometry.Templates.HandStamp.HandStampGenerator.TemplateFrame(evaluation, role),
                        StringComparer.Ordinal);
                    // The diagnostic is published only if no newer build has started since this
                    // ticket was issued.
                    if (ReferenceEquals(editor, _hstEdit) && editor.Revision == ticket.Revision)
                    {
                        _hstDiagnostic = bodies is null ? null : (evaluation, bodies, poses);
                        NormalizeHandStampView();
                        SchedulePreviewRefresh(true);
                    }
                }
                else if (ReferenceEquals(editor, _hstEdit))
                {
                    // A result that cannot be drawn clears any earlier diagnostic so the view does
                    // not show stale geometry.
                    _hstDiagnostic = null;
                    NormalizeHandStampView();
                    SchedulePreviewRefresh(true);
                }
                // Picks the first validation issue, otherwise a pending notice, otherwise a
                // generic mesh failure. For example, an empty validation list with Pending set
                // yields N-HST-GEN-PENDING on "t1.s".
                var issue = HandStampValidation(evaluation) is { Count: > 0 } invalidIssues ? invalidIssues[0]
                    : evaluation.Pending ? new TemplateValidationIssue("t1.s",
                        "N-HST-GEN-PENDING",
                        CadTexts["Design.HandStamp.Host.GenPending"])
                    : new TemplateValidationIssue("o.W",
                        "E-HST-MESH-INVALID", HandStampGenerator.Fail());
                throw new HandStampGenerationException(issue.ParameterId, issue.Code, issue.Message);
            }
            var members = evaluation.Members;
            var spec = evaluation.Spec!;
            var thickness = spec.Body.Split;
            // Roles seen before keep their item ids, so regenerated members keep their identity;
            // new roles get fresh Guids.
            var itemIds = members.ToDictionary(r => r, r => _hstItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            var names = members.ToDictionary(r => r, r => HandStampRoleName(r), StringComparer.Ordinal);
            // When not applied the version is 1. When applied it is the current version plus one
            // if the committed result has a fingerprint, else unchanged; for example 4 with a
            // fingerprint gives 5.
            var version = editor.IsApplied ? _hstResultVersion + (editor.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            var previous = editor.IsApplied ? editor.Committed : null;
            // Migration is only detected when no migration was requested. A detected one parks the
            // result instead of committing it.
            var migrating = migration is null && previous is not null && HandStampNeedsMigration(HandStampIdentityOf(previous));
            var storage = HandStampStorage(values);
            var request = new HandStampGenerationRequest(
                editor.InstanceId, values, itemIds, names, _hstOrigin, _hstName, version)
            {
                Previous = previous,
                MigrationHow = previous is null ? null : migration,
                Device = device,
                TextOutlines = text?.Outlines,
                PatternSources = storage.Sources,
                ImageSources = storage.Images,
                Kernel = unionKey,
                Result = evaluation,
                MigrationAt = migration is null ? null
                    : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            };
            // A last cancellation check before the costly generation step starts.
            token.ThrowIfCancellationRequested();
            var instance = await Task.Run(() => HandStampGenerator.Generate(request), token).ConfigureAwait(true);
            var (display, candidate) = await PrepareHandStampCandidateAsync(instance, token).ConfigureAwait(true);
            if (!editor.IsApplied)
            {
                // On first placement the part set may be relocated. In that case the origin is
                // kept and the candidate is prepared again, because the first one was built for
                // the old placement.
                var placed = PlaceNewPartSet(instance, candidate);
                if (!ReferenceEquals(placed, instance))
                {
                    instance = placed;
                    _hstOrigin = placed.Origin;
                    (display, candidate) = await PrepareHandStampCandidateAsync(instance, token).ConfigureAwait(true);
                }
            }
            // The prepared display must still be the session's document; otherwise the project
            // changed mid-build and the build fails.
            if (!ReferenceEquals(display, _session.Document) && ReferenceEquals(editor, _hstEdit))
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            if (ReferenceEquals(editor, _hstEdit) &&
                editor.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true)))
            {
                _hstSwitchDraftNote = null;
                _hstFailure = null;
                if (migrating)
                {
                    // The generated meshes are shown as a diagnostic, and the result is parked
                    // with its ticket and values; nothing is committed on this path.
                    _hstDiagnostic = (evaluation, instance.Outputs.ToDictionary(
                        o => o.Role, o => o.Mesh, StringComparer.Ordinal),
                        instance.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
                    _hstAwait = (instance, candidate, ticket, values);
                    NormalizeHandStampView();
                    panel.SetLocalizedStatus(() => CadTexts["Template.Host.Pending.Draft"]);
                    if (_hstNote is { } holding) { panel.AppendLocalizedStatus(holding); _hstNote = null; }
                    panel.ClearGenerationIssues();
                }
                else
                {
                _hstDiagnostic = null;
                _hstAwait = null;
                _hstResult = instance;
                _hstCandidate = candidate;
                _hstTicket = ticket;
                _hstItemIds = itemIds;
                // Focus falls back to "body" when the focused role is no longer among the members.
                if (!_hstItemIds.ContainsKey(_hstFocusRole))
                {
                    _hstFocusRole = "body";
                    OnPropertyChanged(nameof(HandStampFocusRole));
                }
                // An applied panel commits against the previous result; otherwise the part set is
                // only previewed and framed.
                if (panel.IsApplied) CommitHandStamp(instance, candidate, ticket, previous);
                else { _session.ShowPartSetPreview(instance, candidate); FrameNewTemplatePreview(editor.InstanceId); }
                NormalizeHandStampView();
                // Writes listed fields back to the panel when the generator's value differs from
                // the panel's contract value.
                foreach (var field in new[] { "id.log" })
                    if (!EqualityComparer<TemplateParameterValue?>.Default.Equals(
                            instance.Parameters.GetValueOrDefault(field), _hstPanel!.Fields[field].Parameter.ToContractValue()))
                        SetHandStampValues(new Dictionary<string, TemplateParameterValue> { [field] = instance.Parameters[field] });
                // Captured after that write-back so the prior input includes generator-written
                // values.
                _hstPriorInput = HandStampValues();
                // Held in locals so the status lambda, which can be re-evaluated later, keeps this
                // build's version and state.
                var displayVersion = instance.ResultVersion;
                var displayWasApplied = panel.IsApplied;
                panel.SetLocalizedStatus(() => displayWasApplied
                    ? CadTexts.Format("Design.HandStamp.Host.Updated", displayVersion)
                    : CadTexts["Design.HandStamp.Host.PreviewValid"]);
                if (displayWasApplied && _hstMembersNote is { } members2) panel.AppendLocalizedStatus(members2);
                if (_hstNote is { } holding) { panel.AppendLocalizedStatus(holding); _hstNote = null; }
                panel.ClearGenerationIssues();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // TryFail rejects superseded tickets, so failures from stale builds are not reported.
            if (ReferenceEquals(editor, _hstEdit) && editor.TryFail(ticket))
            {
                CadFailureDiagnostics.ReportTemplateFailure("HandStamp", ex);
                // Host failures name their field, and generation failures do too unless the code
                // is the generic mesh failure; everything else is unlocated.
                var field = ex is TemplateHostFailureException hostFailure ? hostFailure.Field
                    : ex is HandStampGenerationException gen && gen.Code != "E-HST-MESH-INVALID" ? gen.Field : null;
                var detail = ex.Message;
                if (ex is PartSetBlockedException) _hstBlocked = detail;
                if (field is not null && !panel.Fields.ContainsKey(HandStampTemplateDefinition.BaseOf(field)))
                    field = null; // only visible base fields can be named or located
                var summary = ((ex as TemplateHostFailureException)?.Correction) is { } correction
                    ? new[] { correction } : Array.Empty<string>();
                // The message is kept as a factory so the stored failure reads the exception text
                // when it is displayed.
                _hstFailure = (field, () => ex.Message, summary);
                _hstNote = null;
                // The field is located only when the panel accepts the report and a visible field
                // was named.
                if (panel.ReportBuildFailure(field) && field is not null)
                    HandStampLocate(field);
                panel.ReportGenerationIssues(new[] { new TemplateGenerationIssueReport(field, ex.Message,
                    summary.FirstOrDefault(), "Design.HandStamp.Host.MeshFailed")
                {
                    PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                    Code = (ex as HandStampGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code
                } }, true);
                // The status names the last committed version that stays in place. The reason
                // covers the whole stamp when the part set is blocked or no field applies.
                var keptVersion = editor.Committed?.ResultVersion;
                var wholeReason = ex is PartSetBlockedException || field is null;
                panel.SetLocalizedStatus(() => HandStampKeptStatus(keptVersion, wholeReason, ex, panel));
                // The switch-away note belongs to this input; when its generation fails the
                // edits are still in the draft, so the note is repeated.
                if (_hstSwitchDraftNote is { } draftNote && draftNote.Hash == CadTemplateInstance.Hash(values))
                    panel.AppendLocalizedStatus(draftNote.Note);
            }
        }
        finally
        {
            // Only the build that still owns the current revision clears the building flag; a
            // newer build keeps it set.
            if (ReferenceEquals(editor, _hstEdit) && editor.Revision == ticket.Revision)
                panel.IsBuilding = false;
            // These refreshes run on every outcome, including cancellation and failure.
            UpdateHandStampEligibility();
            RefreshHandStampPanel();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }
    }

}
