/*
 * Rebuilds a lidded box part set from parameter values and turns the result into a preview or a
 * committed update. The method snapshots the current panel and edit session. After each await it
 * checks them again, so a session or panel replaced mid-build stops the run quietly. If the input
 * matches the committed result, it reloads that result and skips generation. Otherwise it resolves
 * parameters, loads text and image art, runs the generator on the thread pool and prepares
 * candidate documents. It then accepts the result through the build ticket, or maps a failure to a
 * field, corrections and a status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LiddedBox;
using TorviNia.HostContracts;
using TorviNia.Importing;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task RebuildLiddedBoxAsync(
        IReadOnlyDictionary<string, TemplateParameterValue>? input = null)
    {
        // These locals are compared by reference against the fields later, because the fields may
        // point to a new panel or session once an await returns.
        TemplateSettingsViewModel? vm = _lidPanel;
        TemplateEditSession<CadPartSetTemplateInstance>? session = _lidEdit;
        if (vm is null || session is null || session.DraftErrors.Count > 0
            || _lidConfirming) return;
        // Only a rebuild without explicit input waits for queued steps. The loop reads the queue
        // field again on each pass, because a new step may be queued while the previous one is
        // awaited.
        if (input is null && LiddedBoxQueueBusy)
        {
            while (_lidStepQueue is { IsCompleted: false } queue)
                if (!ReferenceEquals(session, _lidEdit) || !ReferenceEquals(vm, _lidPanel))
                    break;
                else
                    await queue;
            // The checks are repeated because the session, its draft errors or the confirming flag
            // may have changed during the wait.
            if (!ReferenceEquals(session, _lidEdit) || !ReferenceEquals(vm, _lidPanel)
                || session.DraftErrors.Count > 0 || _lidConfirming)
                return;
        }

        _lidDelay?.Cancel();
        // An explicit input is copied with an ordinal comparer, so the font slot writes further
        // down never touch the caller's dictionary.
        Dictionary<string, TemplateParameterValue> present = input is null
            ? LiddedBoxValues()
            : new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        // An applied session whose committed input equals the present values is reloaded instead
        // of regenerated. Any pending note is shown once and then cleared.
        if (session.IsApplied && session.Committed is { } committed
            && LiddedBoxSameInput(present, committed))
        {
            ReloadLiddedBoxFrom(committed, "LiddedBox.Host.SameInput");
            if (_lidNote is { } sameNote) { vm.AppendLocalizedStatus(sameNote); _lidNote = null; }
            return;
        }

        (TemplateBuildTicket ticket, CancellationToken token) =
            session.BeginBuild(CadTemplateInstance.Hash(present));
        // The ticket and token from BeginBuild tie this run to the session; TryAccept and TryFail
        // below only succeed for a current ticket.
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.LiddedBox");
        UpdateLiddedBoxEligibility();
        _lidBlocked = null;
        try
        {
            TemplateParameterResolution resolved = LiddedBoxParameterResolver.Resolve(
                present, _lidTarget);
            // Only the first validation issue is thrown, with the correction action stored for
            // that parameter if there is one.
            if (!resolved.IsValid)
            {
                TemplateValidationIssue issue = resolved.Issues[0];
                throw new LiddedBoxGenerationException(
                    issue.ParameterId, issue.Code, issue.Message,
                    resolved.CorrectionActions.GetValueOrDefault(issue.ParameterId), null);
            }

            (Dictionary<string, TemplateTextOutline> fonts,
                Dictionary<string, TemplateVectorRegion> images) =
                await LoadLiddedBoxArtAsync(present, token);
            // Each loaded outline writes its font key back into the item's font slot, so the
            // request records the fonts actually used.
            foreach ((string item, TemplateTextOutline outline) in fonts)
                present[LiddedFontSlot(item)] = new TemplateTextValue(outline.Font.Key);

            // An applied session whose committed result has a fingerprint gets _lidResultVersion
            // plus one, for example 3 becomes 4. Without a fingerprint it keeps _lidResultVersion,
            // and an unapplied session starts at 1.
            int version = session.IsApplied
                ? _lidResultVersion + (session.Committed?.InputFingerprint is null ? 0 : 1) : 1;
            CadPartSetTemplateInstance? previous = session.IsApplied ? session.Committed : null;
            LiddedBoxGenerationRequest request = new(
                session.InstanceId, present, fonts, images,
                new Dictionary<string, Guid>(_lidItemIds, StringComparer.Ordinal),
                new Dictionary<string, string>(_lidMemberNames, StringComparer.Ordinal),
                _lidOrigin, _lidName, version)
            { Previous = previous, PatternSources = LiddedPatternSourcesSnapshot() };
            token.ThrowIfCancellationRequested();
            // The generator is read into a local before Task.Run, so the background call uses the
            // instance present at this point.
            LiddedBoxGenerator? generator = _lidGenerator;
            CadPartSetTemplateInstance produced = await Task.Run(
                () => generator!.Generate(request, token), token);
            (CadDocument candidate, CadDocument productionDocument) =
                await PrepareLiddedBoxCandidateAsync(produced, token);
            // A first placement may move the part set. When it returns a different instance, the
            // new origin is kept for later rebuilds and the candidate documents are prepared again
            // from it.
            if (!session.IsApplied)
            {
                CadPartSetTemplateInstance placed = PlaceNewPartSet(
                    produced, productionDocument);
                if (!ReferenceEquals(placed, produced))
                {
                    produced = placed;
                    _lidOrigin = placed.Origin;
                    (candidate, productionDocument) =
                        await PrepareLiddedBoxCandidateAsync(produced, token);
                }
            }
            // A candidate that is not the session's current document, while this edit is still
            // current, means the project changed during the build.
            if (!ReferenceEquals(candidate, _session.Document) && ReferenceEquals(session, _lidEdit))
                throw new TemplateHostFailureException(null,
                    "Template.Host.ProjectChangedDuringBuild");
            bool meshReady = true; // the fonts above are loaded outlines; every sibling core accepts with (true, true)
            // A rejected ticket or a replaced session ends the run without touching any result
            // fields; the finally block still runs.
            if (!ReferenceEquals(session, _lidEdit) || !session.TryAccept(ticket, produced,
                true, new TemplateResultCapabilities(meshReady, true)))
                return;
            _lidResult = produced;
            _lidCandidate = productionDocument;
            _lidTicket = ticket;
            _lidFailure = null;
            // An applied panel commits the result against the previous instance, while an
            // unapplied one only shows a preview and frames it.
            if (vm.IsApplied)
                CommitLiddedBox(produced, productionDocument, ticket, previous);
            else
            {
                _session.ShowPartSetPreview(produced, productionDocument);
                FrameNewTemplatePreview(session.InstanceId);
            }
            // Only font slots whose panel value differs from the value used in the build are
            // written back, so unchanged slots cause no updates.
            Dictionary<string, TemplateParameterValue> authority = LiddedBoxValues();
            Dictionary<string, TemplateParameterValue> changed = new(StringComparer.Ordinal);
            foreach (string slot in LiddedBoxTemplateDefinition.Targets.Select(
                target => LiddedBoxTemplateDefinition.TextId(target, "font")))
                if (!Equals(authority[slot], present[slot])) changed[slot] = present[slot];
            if (changed.Count > 0) SetLiddedBoxValues(changed);
            _lidPriorInput = LiddedBoxValues();
            // Version and applied state are copied into locals, so the status lambdas show this
            // build's values even if they are rendered again later.
            int displayVersion = produced.ResultVersion;
            bool displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(() => displayWasApplied
                ? CadTexts.Format("Template.Host.Updated.LiddedBox", displayVersion)
                : CadTexts.Format("Template.Host.Previewing.LiddedBox", displayVersion));
            if (displayWasApplied && _lidMembersNote is { } members)
                vm.AppendLocalizedStatus(members);
            // The notes are copied into an array for the same reason.
            string[] displayNotes = produced.Notes.ToArray();
            if (displayNotes.Length > 0)
                vm.AppendLocalizedStatus(() => CadTexts.Format(
                    "Template.Host.Updated.LiddedBox.Notes", string.Join("; ", displayNotes)));
            if (_lidNote is { } note)
            {
                vm.AppendLocalizedStatus(note);
                _lidNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Failures from a stale ticket or a replaced session are dropped without reporting.
            if (!ReferenceEquals(session, _lidEdit) || !session.TryFail(ticket)) return;
            CadFailureDiagnostics.ReportTemplateFailure("LiddedBox", exception);
            // Host failures keep their field. Generation errors keep theirs unless the code starts
            // with "B-LID-", which makes the failure apply to the whole part set.
            string? field = exception is TemplateHostFailureException host ? host.Field
                : exception is LiddedBoxGenerationException geometry && !geometry.Code.StartsWith(
                    "B-LID-", StringComparison.Ordinal) ? geometry.Field : null;
            // The message is kept as a function so it can be rebuilt later. It is also evaluated
            // once now, so a blocked part set can store the text.
            Func<string> message = () => LiddedBoxFailureText(exception);
            string shown = message();
            if (exception is PartSetBlockedException) _lidBlocked = shown;
            // A field that the panel does not show is treated as a whole-set failure.
            if (field is not null && !vm.Fields.ContainsKey(field)) field = null;
            IReadOnlyList<string> corrections = exception is LiddedBoxGenerationException causedBy
                && causedBy.Corrections is { Count: > 0 } repairs ? repairs
                : (exception as TemplateHostFailureException)?.Correction is { } repair
                    ? [repair] : [];
            _lidFailure = (field, message, corrections);
            _lidNote = null;
            // The field is scrolled to only when the panel reports the failure and a field
            // remains.
            if (vm.ReportBuildFailure(field) && field is not null) LiddedBoxLocate(field);
            vm.ReportGenerationIssues([new(field, exception.Message, corrections.FirstOrDefault(),
                "Template.Host.MeshFailed.LiddedBox")
            {
                PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
                Code = (exception as LiddedBoxGenerationException)?.Code
                    ?? (exception as PartSetBlockedException)?.Code
            }], field is null || LiddedBoxInContext(field));
            int? keptVersion = session.Committed?.ResultVersion;
            bool wholeReason = exception is PartSetBlockedException || field is null;
            // A field-specific failure with a committed result says that version is kept, for
            // example version 2. Blocked or whole-set failures use the plain failed text.
            vm.SetLocalizedStatus(() => wholeReason || keptVersion is null
                ? CadTexts.Format("Template.Host.Failed.LiddedBox")
                : CadTexts.Format("Template.Host.FailedKept.LiddedBox", keptVersion));
        }
        finally
        {
            // Building is cleared only if no newer build has changed the session revision. The
            // refresh calls below run on every path.
            if (ReferenceEquals(session, _lidEdit) && session.Revision == ticket.Revision)
                vm.IsBuilding = false;
            UpdateLiddedBoxEligibility();
            RefreshLiddedBoxPanel();
            RefreshViewportDimensions();
        }
    }
}
