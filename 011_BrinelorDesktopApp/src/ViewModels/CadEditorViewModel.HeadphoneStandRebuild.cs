/*
 * Rebuilds the headphone stand part set from the panel's values or from supplied ones, and reuses
 * the committed result when the input matches it. A build takes a ticket from the edit session,
 * then evaluates the parameter model and generates the part set on the thread pool. It prepares
 * document candidates and, before the first acceptance, places the new part set. An accepted
 * result is committed or shown as a preview. A failure is recorded against a panel field when one
 * matches. Shared fields such as the panel, edit and note are rechecked after awaits, since a
 * newer panel or edit may replace them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HeadphoneStand;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
	private async Task RebuildHeadphoneStandAsync(
		IReadOnlyDictionary<string, TemplateParameterValue>? input = null) {
		TemplateSettingsViewModel? vm = _hphPanel;
		TemplateEditSession<CadPartSetTemplateInstance>? edit = _hphEdit;
		// No build starts while the draft has errors or a confirmation is pending.
		if (vm == null || edit == null || edit.DraftErrors.Count != 0 || _hphConfirming) return;
		// Without explicit input, each queued step is awaited first, and the call ends if the edit
		// or panel changed meanwhile. The gates are then checked again because the steps may have
		// changed them.
		if (input == null && HeadphoneStandQueueBusy) {
			while (_hphStepQueue is { IsCompleted: false } step) {
				await step;
				if (!ReferenceEquals(edit, _hphEdit) || !ReferenceEquals(vm, _hphPanel))
					return;
			}

			if (edit.DraftErrors.Count != 0 || _hphConfirming) return;
		}

		_hphDelay?.Cancel();
		// Supplied input is copied into a new ordinal-keyed dictionary, so the request does not
		// share the caller's dictionary.
		Dictionary<string, TemplateParameterValue> values = input == null
			? HeadphoneStandValues()
			: new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
		if (edit.IsApplied && edit.Committed is { } committed &&
				HeadphoneStandSameInput(values, committed)) {
			// A repeated input never begins a kernel run or claims an edit.
			ReloadHeadphoneStandFrom(committed, "HeadphoneStand.Host.SameInput");
			if (_hphNote is { } sameInputSuperseded) {
				vm.AppendLocalizedStatus(sameInputSuperseded);
				_hphNote = null;
			}

			return;
		}
		TemplateBuildTicket ticket;
		CancellationToken cancel;
		(ticket, cancel) = edit.BeginBuild(CadTemplateInstance.Hash(values));
		vm.IsBuilding = true;
		// Replace the Ready/blocked text at once.
		vm.SetStatusResource("Template.Host.Building.HeadphoneStand");
		UpdateHeadphoneStandEligibility();
		_hphBlocked = null;
		try {
			// The model is stored only while this panel is still current. For an invalid model,
			// its first issue becomes the thrown failure.
			HeadphoneStandModel model = await Task.Run(() => HeadphoneStandParameterResolver.EvaluateCached(values, cancel), cancel);
			if (ReferenceEquals(vm, _hphPanel)) {
				_hphLastModel = model;
				vm.RefreshResolution();
			}

			if (!model.IsValid)
				throw new HeadphoneStandGenerationException(model.Issues[0].ParameterId,
					model.Issues[0].Code, model.Issues[0].Message);
			IReadOnlyList<string> roles = model.Members;
			// A member keeps its item id from the edited part set; a new member gets a fresh one.
			Dictionary<string, Guid> itemIds = roles.ToDictionary(
				static role => role, role => _hphItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
			string style = model.Style;
			Dictionary<string, string> authoredNames = roles.ToDictionary(
				static role => role, role => HeadphoneStandRoleName(role, style), StringComparer.Ordinal);
			// An unapplied edit always starts at version 1. When applied, the version goes up by
			// one only if the committed result has a fingerprint: _hphResultVersion 3 gives 4 with
			// a fingerprint and 3 without.
			int version = edit.IsApplied
				? _hphResultVersion + (edit.Committed?.InputFingerprint != null ? 1 : 0)
				: 1;
			CadPartSetTemplateInstance? previous = edit.IsApplied ? edit.Committed : null;
			HeadphoneStandGenerationRequest request = new HeadphoneStandGenerationRequest(
				edit.InstanceId, values, itemIds, authoredNames, _hphOrigin, _hphName, version) {
				Previous = previous, Model = model };
			cancel.ThrowIfCancellationRequested();
			HeadphoneStandGenerator generator = _hphGenerator;
			CadPartSetTemplateInstance rebased = await Task.Run(() => generator.Generate(request, cancel), cancel);
			(CadDocument commitCandidate, CadDocument measurementCandidate) = await PrepareHeadphoneStandCandidateAsync(
				rebased, cancel);
			// PlaceNewPartSet may return a moved instance. In that case the origin is kept and the
			// candidates are prepared again, so they match the placed set.
			if (!edit.IsApplied) {
				CadPartSetTemplateInstance placed = PlaceNewPartSet(rebased, measurementCandidate);
				if (!ReferenceEquals(placed, rebased)) {
					rebased = placed;
					_hphOrigin = placed.Origin;
					(commitCandidate, measurementCandidate) = await PrepareHeadphoneStandCandidateAsync(
						rebased, cancel);
				}
			}

			// When the edit is still current, a commit candidate that is not the session document
			// means the project changed during the build.
			if (!ReferenceEquals(commitCandidate, _session.Document) && ReferenceEquals(edit, _hphEdit))
				throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
			// A replaced edit or a rejected ticket leaves every result field unchanged.
			if (!ReferenceEquals(edit, _hphEdit) || !edit.TryAccept(
				ticket, rebased, true, new TemplateResultCapabilities(true, true))) {
				return;
			}

			_hphResult = rebased;
			_hphCandidate = measurementCandidate;
			_hphTicket = ticket;
			_hphFailure = null;
			_hphItemIds = itemIds;
			// When the old focus role is not among the new members, focus falls back to the first
			// member.
			if (!_hphItemIds.ContainsKey(_hphFocusRole)) {
				_hphFocusRole = roles[0];
				OnPropertyChanged(nameof(HeadphoneStandFocusRole));
			}
			if (vm.IsApplied)
				CommitHeadphoneStand(rebased, measurementCandidate, ticket, previous);
			else {
				_session.ShowPartSetPreview(rebased, measurementCandidate);
				FrameNewTemplatePreview(edit.InstanceId);
			}
			NormalizeHeadphoneStandView(rebased);
			_hphPriorInput = HeadphoneStandValues();
			{
				int displayVersion = rebased.ResultVersion;
				bool displayWasApplied = vm.IsApplied;
				// The version and applied state are captured, so the deferred status text reflects
				// this build.
				vm.SetLocalizedStatus(() => displayWasApplied
					? CadTexts.Format("HeadphoneStand.Host.Updated", displayVersion)
					: CadTexts["Template.Host.PreviewValid.HeadphoneStand"]);
				if (displayWasApplied && _hphMembersNote is { } notSplit)
					vm.AppendLocalizedStatus(notSplit);
			}

			if (_hphNote is { } superseded) {
				vm.AppendLocalizedStatus(superseded);
				_hphNote = null;
			}

			vm.ClearGenerationIssues();
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
		}
		catch (Exception exception) {
			// Failures from a replaced edit, or ones TryFail rejects, are dropped silently.
			if (!ReferenceEquals(edit, _hphEdit) || !edit.TryFail(ticket))
				return;
			CadFailureDiagnostics.ReportTemplateFailure("HeadphoneStand", exception);
			// A generation exception gives its field only when its code does not start with
			// "B-HPH-".
			string? field = (exception as TemplateHostFailureException)?.Field ??
				((exception as HeadphoneStandGenerationException)?.Code.StartsWith("B-HPH-", StringComparison.Ordinal) == false
					? (exception as HeadphoneStandGenerationException)?.Field : null);
			string presentation = HeadphoneStandFailureText(exception);
			if (exception is PartSetBlockedException)
				_hphBlocked = presentation;
			// A field unknown to the panel is cleared, so the failure is reported for the whole
			// template.
			if (field != null && !vm.Fields.ContainsKey(field))
				field = null;
			IReadOnlyList<string> issuePresentations =
				(exception as TemplateHostFailureException)?.Correction is { } correction
					? [correction]
					: System.Array.Empty<string>();
			_hphFailure = (field,
				() => HeadphoneStandFailureText(exception), issuePresentations);
			_hphNote = null;
			if (vm.ReportBuildFailure(field) && field is not null)
				HeadphoneStandLocate(field);
			vm.ReportGenerationIssues([new TemplateGenerationIssueReport(field, exception.Message,
				issuePresentations.FirstOrDefault(), "Template.Host.MeshFailed.HeadphoneStand") {
				PresentationMessage = (exception as TemplateHostFailureException)?.Presentation,
				Code = (exception as HeadphoneStandGenerationException)?.Code
					?? (exception as PartSetBlockedException)?.Code,
			}], true);
			int? keptVersion = edit.Committed?.ResultVersion;
			bool wholeReason = exception is PartSetBlockedException || field == null;
			vm.SetLocalizedStatus(() => HeadphoneStandKeptStatus(keptVersion, wholeReason, exception, vm));
		}
		finally {
			// IsBuilding is cleared only when no newer build has moved this edit's revision past
			// the ticket.
			if (ReferenceEquals(edit, _hphEdit) && edit.Revision == ticket.Revision)
				vm.IsBuilding = false;
			UpdateHeadphoneStandEligibility();
			RefreshHeadphoneStandPanel();
			RefreshViewportDimensions();
			RefreshObjectTree();
		}
	}
}
