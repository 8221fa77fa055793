using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

// The Emboss Tool host: shape changes, evidence records, draft edits and the delayed rebuild.
public sealed partial class CadEditorViewModel : ObservableObject
{
	private Func<string>? _emtNote; // host note, applied by whichever render that builds the change
	private (EmbossToolEvaluation Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? _emtDiagnostic; // rejected model, off the user's path

	public async Task ChangeEmbossToolShapeAsync(string shapeKey)
	{
		var edit = _emtEdit;
		if (edit == null || _emtPanel is not { } vm
			|| EmbossToolTemplateDefinition.ParamShape(shapeKey) == null) return;
		if (EmbossToolPendingInput(edit) is { } pending) { EmbossToolLocate(pending); return; }
		// The 2D gate must pass before the shape changes.
		if (!await PassEmbossTool2DGateAsync(EmtT("Design.EmbossTool.Target.Shape"))
			|| edit != _emtEdit) return;
		var before = EmbossToolValues();
		// The plan is computed from the library source, with the current values as its basis.
		var basis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
		{
			["o.src"] = new TemplateEnumValue("lib"),
		};
		// The switch is planned on a copy whose outer source is the library, so the plan never
		// alters the live values until confirmation.
		var plan = await Task.Run(() => EmbossToolParameterResolver.DimensionSwitch(basis, "o.lib", shapeKey, EmbossToolSwitchEvaluate));
		// The plan ran off the UI thread, so the session and panel are checked again; a different
		// edit or panel means the result belongs to a page that is gone.
		if (edit != _emtEdit || !ReferenceEquals(vm, _emtPanel)) return; // the page moved on while the plan ran

		// When the plan lands on canonically the same values, nothing would change, and the
		// dialogue is skipped.
		if (EmbossToolParameterResolver.Canonical(plan.Draft) == EmbossToolParameterResolver.Canonical(before)) { vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Shape.Same")); return; }
		// The dialogue states what confirming will do, including a switch to the library source first.
		var steps = plan.Lines.ToList();
		// A non-library source gains a leading step, so the dialogue lists the source switch that
		// confirming also performs.
		if (EmbossToolParameterResolver.OuterSource(before) != "lib")
			steps.Insert(0, EmbossToolParameterResolver.DimensionSwitch(before, "o.src", "lib").Title);
		if (await AskEmbossToolAsync(EmbossToolArgumentText(plan.Title),
				EmtF("Design.EmbossTool.Shape.Body", _emtName!),
				"confirm", EmtF("Design.EmbossTool.Shape.Confirm", EmbossToolShapeName(shapeKey)),
				Array.Empty<(string, string, string)>(), steps.Select((line, i) => new DeskPlateLine(EmtT("Design.EmbossTool.Switch.Line"), EmbossToolArgumentText(line), "Design.EmbossTool.Shape.Line." + i)).ToArray(), true, null) != "confirm" || edit != _emtEdit || !ReferenceEquals(vm, _emtPanel)) return;

		// Values changed while the dialogue was open; the confirmation no longer applies.
		if (EmbossToolPendingInput(edit) != null || EmbossToolParameterResolver.Canonical(EmbossToolValues()) != EmbossToolParameterResolver.Canonical(before))
		{ vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Stale")); return; }
		// Leaving a non-library source drops the imported data, and this must happen before the
		// new values are set.
		if (EmbossToolParameterResolver.OuterSource(before) != "lib") InvalidateEmbossToolImport();
		SetEmbossToolValues(plan.Draft);
		vm.RefreshResolution();
		// The note is deferred as a function so whichever render builds this change shows it in
		// the current language.
		_emtNote = () => EmtF("Design.EmbossTool.Host.ShapeChanged", EmbossToolShapeName(shapeKey));
		// The prior values are passed so the step can be compared with, and undone to, the state
		// before the shape change.
		EmbossToolStepChanged("shape", before);
	}

	// Evaluates a candidate value set for a switch plan; inputs the evaluator rejects yield an empty evaluation.
	private EmbossToolSwitchEvaluation EmbossToolSwitchEvaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// Only argument and state errors are treated as a rejected candidate; other exceptions
		// still propagate to the caller.
		try { return EmbossToolEvaluator.SwitchEvaluation(EmbossToolInputsSync(values), EmbossToolCurrentDevice()); }
		catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return new EmbossToolSwitchEvaluation(null, Array.Empty<string>()); }
	}

	// Plans a switch of one choice field, with the text of the prior and the applied values prepared first.
	private async Task<EmbossToolSwitchPlan> EmbossToolSwitchPlanAsync(
		Dictionary<string, TemplateParameterValue> prior, string key, string to)
	{
		// Text for the prior values and for the applied candidate is prepared first, so the plan,
		// run off the UI thread, can use it.
		await EmbossToolTextAsync(prior, CancellationToken.None);
		var candidate = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
		// The new value keeps the kind of the existing field: a boolean field takes "true" as true
		// and anything else as false.
		candidate[key] = prior[key] is TemplateBooleanValue ? new TemplateBooleanValue(to == "true") : new TemplateEnumValue(to);
		var basis = EmbossToolParameterResolver.Apply(prior, candidate);
		await EmbossToolTextAsync(basis, CancellationToken.None);
		return await Task.Run(() => EmbossToolParameterResolver.DimensionSwitch(prior, key, to, EmbossToolSwitchEvaluate));
	}

	// The link stamp stored with a record: instance, item ids, plate geometry fingerprint and UTC time.
	private string EmbossToolLinkInfo()
	{
		var committed = _emtEdit?.Committed;
		var plateRole = committed?.Outputs.FirstOrDefault()?.Role ?? "plate";
		var geo = committed?.Output(plateRole)?.GeometryFingerprint;

		// Fingerprints shorter than 16 characters, and a missing one, give an empty fingerprint in
		// the stamp.
		var f = geo is { Length: >= 16 } ? geo[..16] : "";
		// Items are sorted by key with ordinal comparison, so the same ids always give the same
		// stamp text.
		var items = string.Join(",", _emtItemIds.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.ToString("N")[..8]));
		// Invariant culture keeps the time format independent of the user's locale.
		return "inst=" + _emtEdit?.InstanceId.ToString("N")[..8] + ";items=" + items + ";geofp=" + f + ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
	}

	// What keeps the session from committing right now: a field in error, or a change set aside.
	private string? EmbossToolPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
		=> edit.DraftErrors.Keys.FirstOrDefault() ?? _emtDeferredDrafts.Keys.FirstOrDefault();

	// The committed outputs' fingerprints by role when the committed instance needs migration; otherwise null.
	private IReadOnlyDictionary<string, string>? EmbossToolOfficialGeometry()
	{
		var committed = _emtEdit?.Committed;
		if (committed == null || !EmbossToolNeedsMigration(EmbossToolIdentityOf(committed))) return null;
		// Outputs with no fingerprint are left out, so a role may be absent from the map.
		return committed.Outputs.Where(o => o.GeometryFingerprint is not null).ToDictionary(o => o.Role, o => o.GeometryFingerprint!, StringComparer.Ordinal);
	}

	// The model for the given values, only when its inputs and evaluation are already cached.
	private EmbossToolEvaluation? EmbossToolCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		var inputs = EmbossToolInputsCached(values);
		return inputs is null ? null : EmbossToolEvaluator.TryCached(inputs, EmbossToolCurrentDevice());
	}

	private static string EmbossToolCheckSummary(EmbossToolEvaluation model)
		=> model.Status.Line(EmbossToolParameterResolver.CheckSummaryLayers);

	public void LinkEmbossToolRecord(string kind)
	{
		if (_emtEdit is not { } edit || _emtPanel is not { } vm || !EmbossToolTemplateDefinition.EvidenceKinds.Contains(kind)) return;

		// A field in error must be settled before a record is linked.
		if (edit.DraftErrors.Count > 0) { vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.EvidenceDraft")); return; }
		var values = EmbossToolValues();
		var official = EmbossToolOfficialGeometry();
		var model = EmbossToolCurrentModel(values);
		// A model not yet cached is treated the same as a link the resolver refuses: neither links
		// anything.
		if (model is null || EmbossToolParameterResolver.RecordLink(values, model.Facts, kind,
				EmbossToolLinkInfo(), null, official, EmbossToolCheckSummary(model))
			is not { } linked) { vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.EvidenceNoGeometry")); return; }
		SetEmbossToolValues(linked); vm.RefreshResolution();
		_emtNote = () => EmtT("Design.EmbossTool.Host.Linked");
		EmbossToolStepChanged("evidence", values);
	}

	public void RelinkEmbossToolRecord(string kind)
	{
		if (_emtEdit is not { } edit || _emtPanel is not { } vm || !EmbossToolTemplateDefinition.EvidenceKinds.Contains(kind)) return;
		if (edit.DraftErrors.Count > 0) { vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.EvidenceDraft")); return; }
		var values = EmbossToolValues();
		var official = EmbossToolOfficialGeometry();
		var model = EmbossToolCurrentModel(values);
		if (model is null || EmbossToolParameterResolver.RecordRelink(values, model.Facts, kind,
				EmbossToolLinkInfo(), null, official, EmbossToolCheckSummary(model))
			is not { } linked) { vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Host.EvidenceRelinkNone")); return; }
		SetEmbossToolValues(linked); vm.RefreshResolution();
		_emtNote = () => EmtT("Design.EmbossTool.Host.Relinked");
		EmbossToolStepChanged("evidence", values);
	}

	public void UnlinkEmbossToolRecord(string kind)
	{
		if (_emtEdit == null || _emtPanel is not { } vm || !EmbossToolTemplateDefinition.EvidenceKinds.Contains(kind)) return;
		var values = EmbossToolValues();
		// A record already unlinked, or with no state, is left alone, so no empty step is
		// recorded.
		if (ChoiceText(values, kind + ".st") is "none" or "") return;
		SetEmbossToolValues(EmbossToolParameterResolver.RecordUnlink(kind)); vm.RefreshResolution();
		_emtNote = () => EmtT("Design.EmbossTool.Host.Unlinked");
		EmbossToolStepChanged("evidence", values);
	}

	// Raw typing changes the draft directly, or is set aside while a step is pending; a field whose
	// error is resolved schedules a build unless the values are back at the committed ones.
	private void EmbossToolDraftChanged(object? sender, (string Field, bool IsRawInput, string Text) draft)
	{
		if (_emtUpdating || _emtEdit is not { } edit) return;
		if (draft.IsRawInput)
		{
			// A field already set aside keeps collecting its latest text instead of reaching the
			// draft.
			if (_emtDeferredDrafts.ContainsKey(draft.Field)) _emtDeferredDrafts[draft.Field] = draft.Text;
			else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field) && EmbossToolStepPending(edit, EmbossToolValues()))
			{
				// Typing while a step is pending is set aside rather than applied; a field already
				// in error is excluded and edits in place.
				_emtDeferredDrafts[draft.Field] = draft.Text;
				DeferEmbossToolDraftAsync(edit, draft.Field);
			}
			else { edit.ChangeDraft(draft.Field, draft.Text); _emtDelay?.Cancel(); if (_emtPanel is { } pendingPanel) pendingPanel.IsBuilding = false; ShowEmbossToolLastValidForRawInput(edit); }
		}
		else if (!_emtDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
		{
			edit.ResolveDraft(draft.Field);
			// Stepping the value back to the committed one leaves nothing to rebuild.
			if (!RestoreCommittedIfUnchanged(edit, EmbossToolValues(), edit.Committed?.Parameters))
				ScheduleEmbossToolBuild();
			RefreshViewportDimensions();
			SchedulePreviewRefresh(true);
		}
		UpdateEmbossToolEligibility();
		RefreshEmbossToolPanel();
		RefreshObjectTree();
	}

	private void ShowEmbossToolLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
	{
		if (edit != _emtEdit) return;
		// Leaving a diagnostic view returns the viewport to its normal state before the preview is
		// refreshed.
		if (_emtDiagnostic != null) { _emtDiagnostic = null; NormalizeEmbossToolView(); }
		RefreshViewportDimensions(); SchedulePreviewRefresh(true);
	}

	// With no field in error and a settled state, the ending rebuilds before the session ends.
	private void EmbossToolEditEnded(object? sender, EventArgs? args)
	{
		var edit = _emtEdit; if (edit is null) return;
		// A session with a field in error, or still building, ends without a final rebuild.
		var settlesNow = edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
		// The rebuild is started before the session ends and is not awaited.
		if (settlesNow) RebuildEmbossToolAsync();
		edit.EndEdit();
	}

	// Value changes wait for a short pause before rebuilding, so a run of changes builds once.
	private void ScheduleEmbossToolBuild()
	{
		// The earlier delay is cancelled and disposed before being replaced, so only the latest
		// change builds.
		_emtDelay?.Cancel(); _emtDelay?.Dispose();
		_emtDelay = new CancellationTokenSource();
		_emtPanel?.RefreshResolution();
		// Invalid values still wait for a build, but the status says the conflict is kept.
		if (_emtPanel is { } vm) EmtStatus(vm, vm.Resolution.IsValid ? "Design.EmbossTool.Host.Waiting" : "Template.Host.ConflictKept");
		UpdateEmbossToolEligibility(); RefreshEmbossToolPanel();
		// Not awaited; cancellation from a later change ends it quietly.
		DelayedEmbossToolBuildAsync(_emtDelay.Token);
	}
	private async Task DelayedEmbossToolBuildAsync(CancellationToken token)
	{
		// With 400 ms delay, changes 300 ms apart keep postponing the build until a 400 ms quiet
		// gap.
		try { await Task.Delay(400, token); await RebuildEmbossToolAsync(); }
		catch (OperationCanceledException) when (token.IsCancellationRequested) { }
	}

	// A prior commit is needed when settled values differ from the committed ones and their model
	// is valid or not yet known.
	private bool NeedsEmbossToolPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> prior)
	{
		if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } committed || EmbossToolSameInput(prior, committed)) return false;
		var evaluation = EmbossToolCurrentModel(prior);
		// An uncached model counts as possibly valid, so a prior commit is still made.
		return evaluation is null || evaluation.IsValid;
	}

	// Whether the values are canonically the committed instance's parameters.
	private static bool EmbossToolSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance committed)
		=> EmbossToolParameterResolver.Canonical(values) == EmbossToolParameterResolver.Canonical(committed.Parameters);

	// Retries a build after a reload, unless the session or its revision has moved on.
	private void RetryEmbossToolAfterReload(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateBuildTicket ticket)
	{
		// A retry for a session replaced, or edited since the ticket was issued, would build stale
		// values.
		if (edit != _emtEdit || edit.Revision != ticket.Revision) return;
		// The session is invalidated so the next build does not reuse the result that needed the
		// reload.
		edit.Invalidate();
		if (_emtPanel is { } vm) vm.IsBuilding = false;
		ScheduleEmbossToolBuild();
	}

	// Meshes for each member of a model in its template frame; null when a member cannot be generated.
	internal static IReadOnlyDictionary<string, CadMeshData>? EmbossToolDiagnosticMeshes(EmbossToolEvaluation model, CancellationToken token)
	{
		// One member that cannot be generated discards all meshes, so callers never see a partial
		// set.
		try { return model.Members.ToDictionary(r => r, r => DeskPlateGeometryKit.Transform(EmbossToolGenerator.BuildMember(model, r, token), EmbossToolGenerator.TemplateFrame(model, r)), StringComparer.Ordinal); }
		catch (EmbossToolGenerationException) { return null; }
	}

	// Prepares the candidate against the current document, trying again (up to three retries)
	// when the document changed while it was being prepared.
	private async Task<(TorviNia.Core.Models.CadDocument Source, TorviNia.Core.Models.CadDocument Candidate)> PrepareEmbossToolCandidateAsync(
		CadPartSetTemplateInstance result, CancellationToken token)
	{
		// The document is read again on each pass, so every retry prepares against the latest
		// document rather than the one first seen.
		for (var attempt = 0; ; attempt++)
		{
			var source = _session.Document;
			try
			{
				var candidate = await _session.PreparePartSetAsync(result, token, true);
				// A run whose document is unchanged is returned at once; after the third retry the
				// candidate is returned even if the document moved, so the caller receives the
				// source it was prepared against and can compare.
				if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, candidate);
			}
			catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3 && !token.IsCancellationRequested) { }
		}
	}
}
