/*
 * Rebuilds the emboss tool from the panel's parameters, or from given input, in three stages: text
 * resolution, model evaluation and part-set generation. Each build takes a ticket from the current
 * edit, and every await is followed by checks that the edit, panel, document and project owner
 * have not changed. A newer build or a reload makes the older result be dropped silently. An
 * invalid model gets a diagnostic preview where it can still draw and is then reported as a
 * failure. A valid result is either held for identity-migration confirmation, committed, or shown
 * as a preview.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.HostContracts;
#nullable enable
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel
{
	// The generator's own code for a mesh that could not be made (EmbossToolGenerator.MeshCode, private in 016).
	private const string EmbossToolMeshCode = "N-EMB-MESH-INVALID";

	/// <summary>
	/// Passing input skips waiting on the step queue, and passing migration forces a build even
	/// when the input matches the committed result.
	/// </summary>
	private async Task RebuildEmbossToolAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null, string? migration = null)
	{
		// Captured so that each later await can tell whether the panel or edit was replaced
		// meanwhile.
		var vm = _emtPanel; var edit = _emtEdit;
		// No build runs while draft errors exist or a confirmation is in progress.
		if (vm == null || edit == null || edit.DraftErrors.Count != 0 || _emtConfirming) return;
		if (input == null && EmbossToolQueueBusy)
		{
			// The loop re-checks because a new queue task may be installed while the previous one
			// is awaited.
			while (_emtStepQueue is { IsCompleted: false } queue)
			{
				await queue;
				if (!ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel)) return;
			}
			if (edit.DraftErrors.Count != 0 || _emtConfirming) return;
		}
		// A queued delayed rebuild would repeat this work, so it is cancelled.
		_emtDelay?.Cancel();
		var values = new Dictionary<string, TemplateParameterValue>(input ?? EmbossToolValues(), StringComparer.Ordinal);
		// Matching input on an applied edit reloads the committed result instead of generating a
		// new one.
		if (migration == null && edit.IsApplied && edit.Committed is { } live && EmbossToolSameInput(values, live))
		{
			ReloadEmbossToolFrom(live, "Design.EmbossTool.Host.SameInput", true);
			if (_emtNote is { } note) { vm.AppendLocalizedStatus(note); _emtNote = null; }
			return;
		}
		// The ticket's revision identifies this build, and the token is cancelled when a newer
		// build begins.
		var (ticket, token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
		vm.IsBuilding = true;
		EmtStatus(vm, "Design.EmbossTool.Host.Building");
		UpdateEmbossToolEligibility();
		_emtBlocked = null;
		// Both are snapshotted before any await, so a project reload during the build can be
		// detected.
		var device = EmbossToolCurrentDevice(); var projectOwner = CadProjectOwner;
		try
		{
			var text = await EmbossToolTextAsync(values, token);
			var model = await EmbossToolEvaluator.EvaluateAsync(EmbossToolInputsFor(values, text), device, token);
			var currentOwner = CadProjectOwner;
			// A reloaded or regenerated project invalidates the evaluation, so the build is
			// retried against the new state.
			if (projectOwner.Project != currentOwner.Project || projectOwner.Generation != currentOwner.Generation)
			{
				RetryEmbossToolAfterReload(edit, ticket);
				return;
			}
			// The panel's resolution display only follows models built for the panel that is still
			// shown.
			if (ReferenceEquals(vm, _emtPanel))
			{
				_emtLastModel = model;
				vm.RefreshResolution();
			}
			if (!model.IsValid)
			{
				// Once a model can still draw, preview it even while invalid.
				if (model.Drawable && !model.Pending && model.Members.Count > 0)
				{
					// Each member gets the same cylinder mesh built off the UI thread, and all of
					// them use identity poses.
					var solidsByRole = await Task.Run(() =>
					{
						var result = new Dictionary<string, CadMeshData>(StringComparer.Ordinal);
						foreach (var role in model.Members)
						{
							token.ThrowIfCancellationRequested();
							result[role] = TorviNia.Geometry.Templates.DeviceStand.DeviceStandGeometry.Cylinder(0, 0, 0.2, 0, 0.2, 32);
						}
						return result;
					}, token);
					var poses = model.Members.ToDictionary(r => r, r => CadRigidPose.Identity, StringComparer.Ordinal);
					// The diagnostic preview is only shown when this is still the latest revision
					// of the current edit.
					if (ReferenceEquals(edit, _emtEdit) && edit.Revision == ticket.Revision)
					{
						_emtDiagnostic = solidsByRole is null ? null : (model, solidsByRole, poses);
						NormalizeEmbossToolView();
						SchedulePreviewRefresh(true);
					}
				}
				else if (ReferenceEquals(edit, _emtEdit))
				{
					_emtDiagnostic = null;
					NormalizeEmbossToolView();
					SchedulePreviewRefresh(true);
				}
				// The first validation issue wins. If there is none, a pending model reports on
				// "t1.s", otherwise a mesh failure reports on "r.R0" for a roller or "o.W" for
				// other tools.
				var issue = EmbossToolValidation(model) is { Count: > 0 } issues
					? issues[0]
					: model.Pending
						? new TemplateValidationIssue("t1.s", "N-EMB-GEN-PENDING", EmtT("Design.EmbossTool.Host.GenPending"))
						: new TemplateValidationIssue(EmbossToolParameterResolver.IsRoller(values) ? "r.R0" : "o.W", EmbossToolMeshCode, EmbossToolGenerator.Fail());
				// Caught below, where TryFail decides whether this build may still report.
				throw new EmbossToolGenerationException(issue.ParameterId, issue.Code, issue.Message);
			}
			// Evaluation and part-set generation both run off-thread and both are cancellable.
			var roles = model.Members;
			var itemIds = roles.ToDictionary(r => r, EmbossToolItemId, StringComparer.Ordinal);
			var roleDisplayNames = roles.ToDictionary(r => r, r => EmtT($"{_emtKeyPrefix}Member.{r}"), StringComparer.Ordinal);
			// For example, with _emtResultVersion 3 and a committed fingerprint the version is 4,
			// and without a fingerprint it stays 3. A build that is not applied always uses 1.
			var version = edit.IsApplied ? _emtResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
			var currentIdentity = edit.IsApplied ? edit.Committed : null;
			var identityNeedsMigration = migration is null && currentIdentity is not null && EmbossToolNeedsMigration(EmbossToolIdentityOf(currentIdentity));
			var source = EmbossToolStorage(values);
			var request = new EmbossToolGenerationRequest(edit.InstanceId, values, itemIds, roleDisplayNames,
				_emtOrigin, _emtName, version)
			{
				Previous = currentIdentity,
				MigrationHow = currentIdentity is null ? null : migration,
				MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
				Device = device,
				Result = model,
				TextOutlines = text?.Outlines,
				PatternSources = source.Svg,
				ImageSources = source.Trace
			};
			token.ThrowIfCancellationRequested();
			// Generation runs on the thread pool with the same token.
			var resultPart = await Task.Run(() => EmbossToolGenerator.Generate(request, token), token);
			var (doc, candidate) = await PrepareEmbossToolCandidateAsync(resultPart, token);
			// Placement may move a new, unapplied part set. When it returns a different part, its
			// origin is kept and the candidate is prepared again.
			if (!edit.IsApplied && PlaceNewPartSet(resultPart, candidate) is { } placed && !ReferenceEquals(placed, resultPart))
			{
				resultPart = placed; _emtOrigin = placed.Origin;
				(doc, candidate) = await PrepareEmbossToolCandidateAsync(resultPart, token);
			}
			if (!ReferenceEquals(doc, _session.Document) && ReferenceEquals(edit, _emtEdit))
				throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
			currentOwner = CadProjectOwner;
			if (projectOwner.Project != currentOwner.Project || projectOwner.Generation != currentOwner.Generation)
			{
				RetryEmbossToolAfterReload(edit, ticket);
				return;
			}
			// A rejected ticket means a newer build owns the edit, so this result is discarded.
			// The finally block still runs.
			if (!ReferenceEquals(edit, _emtEdit) || !edit.TryAccept(ticket, resultPart, true, new TemplateResultCapabilities(true, true))) return;
			_emtSwitchDraftNote = null;
			_emtFailure = null;
			// A result whose identity needs migration is held in _emtAwait and previewed through
			// the diagnostic view instead of being committed.
			if (identityNeedsMigration)
			{
				_emtDiagnostic = (model, resultPart.Outputs.ToDictionary(o => o.Role, o => o.Mesh, StringComparer.Ordinal),
					resultPart.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame, StringComparer.Ordinal));
				_emtAwait = (resultPart, candidate, ticket, values);
				NormalizeEmbossToolView();
				vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Identity.DraftAwaiting"));
				if (_emtNote is { } awaitingNote) { vm.AppendLocalizedStatus(awaitingNote); _emtNote = null; }
				vm.ClearGenerationIssues();
			}
			else
			{
				_emtDiagnostic = null;
				_emtAwait = null;
				_emtResult = resultPart;
				_emtCandidate = candidate;
				_emtTicket = ticket;
				_emtItemIds = itemIds;
				// Applied edits commit at once, while unapplied ones are only previewed and
				// framed.
				if (vm.IsApplied) CommitEmbossTool(resultPart, candidate, ticket, currentIdentity);
				else { _session.ShowPartSetPreview(resultPart, candidate); FrameNewTemplatePreview(edit.InstanceId); }
				NormalizeEmbossToolView();
				// Keep parameters aligned with the result; equal typed values are skipped.
				foreach (var p in new[] { "id.log" })
					if (!Equals(resultPart.Parameters.GetValueOrDefault(p), _emtPanel.Fields[p].Parameter.ToContractValue()))
						SetEmbossToolValues(new Dictionary<string, TemplateParameterValue> { [p] = resultPart.Parameters[p] });
				// Recorded so that later input comparisons start from the values that produced
				// this result.
				_emtPriorInput = EmbossToolValues();
				// Copied into locals so that the localized status text does not change when fields
				// change later.
				var displayVersion = resultPart.ResultVersion; var displayWasApplied = vm.IsApplied;
				vm.SetLocalizedStatus(() => EmtT(displayWasApplied
					? $"{_emtKeyPrefix}Host.Applied.v{displayVersion}"
					: $"{_emtKeyPrefix}Host.Preview.v{displayVersion}"));
				if (displayWasApplied && _emtMembersNote is { } m) vm.AppendLocalizedStatus(m);
				if (_emtNote is { } resultNote) { vm.AppendLocalizedStatus(resultNote); _emtNote = null; }
				vm.ClearGenerationIssues();
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			// Never touch the ticket or fields from a stale build.
			if (!ReferenceEquals(edit, _emtEdit) || !edit.TryFail(ticket)) return;
			Services.CadFailureDiagnostics.ReportTemplateFailure("EmbossTool", exception);
			// A mesh-code failure concerns the whole model, so it gets no field.
			var field = exception is TemplateHostFailureException hostFailure
				? hostFailure.Field
				: exception is EmbossToolGenerationException generation && generation.Code != EmbossToolMeshCode ? generation.Field : null;
			var presentation = EmbossToolFailureText(exception);
			if (exception is PartSetBlockedException) _emtBlocked = presentation;
			// Fields are matched by their base id, and a field the panel does not show is treated
			// as having no field.
			if (field != null && !vm.Fields.ContainsKey(TorviNia.Core.Templates.EmbossToolTemplateDefinition.BaseOf(field))) field = null;
			IReadOnlyList<string> correction = (exception as TemplateHostFailureException)?.Correction is { } correctionKey ? [correctionKey] : Array.Empty<string>();
			_emtFailure = (field, () => EmbossToolFailureText(exception), correction);
			_emtNote = null;
			// The field is only located when the view model reports that it accepted the field
			// failure.
			if (vm.ReportBuildFailure(field) && field != null) EmbossToolLocate(field);
			vm.ReportGenerationIssues([new(field, exception.Message, correction.FirstOrDefault(), EmbossToolFailureKey) {
				PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
				Code = (exception as EmbossToolGenerationException)?.Code ?? (exception as PartSetBlockedException)?.Code
			}], true);
			// Measured once here, not when the status is read later.
			var keptVersion = edit.Committed?.ResultVersion; var keptApplied = edit.IsApplied;
			// For example, with v2 committed and applied and field "o.W", the key is
			// Host.KeptMemberWhole.v2. With no committed result, the key is Host.NothingToKeep.
			var wholeReason = exception is PartSetBlockedException || field is null;
			vm.SetLocalizedStatus(() => EmtT(keptVersion is { } kv
				? (wholeReason ? $"{_emtKeyPrefix}Host.Kept{(keptApplied ? "Whole" : "Draft")}.v{kv}"
					: $"{_emtKeyPrefix}Host.KeptMember{(keptApplied ? "Whole" : "Draft")}.v{kv}")
				: $"{_emtKeyPrefix}Host.NothingToKeep"));
			// A switch that just lost this build says what is still there to confirm, only while this build is the one it restaged.
			if (_emtSwitchDraftNote is { } switchDraft && switchDraft.Hash == CadTemplateInstance.Hash(values))
				vm.AppendLocalizedStatus(switchDraft.Note);
		}
		finally {
			// The building flag is cleared only by the latest revision, so an older build
			// finishing cannot hide a build that is still running.
			if (ReferenceEquals(edit, _emtEdit) && edit.Revision == ticket.Revision)
				vm.IsBuilding = false;
			// These refreshes run after every outcome, including stale returns and cancellation.
			UpdateEmbossToolEligibility(); RefreshEmbossToolPanel(); RefreshViewportDimensions(); RefreshObjectTree();
		}
	}
}
