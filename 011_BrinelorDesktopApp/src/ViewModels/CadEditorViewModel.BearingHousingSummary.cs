/*
 * Turns bearing housing evaluations into panel content and background work for the CAD editor view
 * model. Evaluation errors are mapped to field ids. The summary, style, bearing, contact and
 * tolerance readouts are rebuilt and handed to a TemplateSettingsViewModel through SetBlock. A
 * warm-up evaluates an instance in the background and stores the result, and `_brhWarmKey` stops
 * the same warm-up from starting twice. After a successful warm-up, the viewport, item card,
 * preview and panel are refreshed, but only if the project owner has not changed during the
 * awaits.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
	/// <summary>
	/// Key of the warm-up now running, or null when none is running; it is set by
	/// WarmBearingHousing and cleared by WarmBearingHousingAsync only while it still holds that
	/// run's key.
	/// </summary>
	private string? _brhWarmKey;

	/// <summary>
	/// Returns the issue's own field when it names one the panel knows. Otherwise it searches the
	/// issue's tab for the first field that is not hidden and not shown as invisible in the panel,
	/// then falls back to issue.Field and then "brg.D".
	/// </summary>
	internal string BearingHousingIssueField(BearingHousingIssue issue) {
		var namedField = issue.Field;
		// With no panel, `?.ContainsKey` yields null, and null != false is true, so any non-empty
		// named field is accepted.
		if (!string.IsNullOrEmpty(namedField) && _brhPanel?.Fields.ContainsKey(namedField) != false) return namedField;
		var (tabId, groupId) = issue.Place;
		var tab = BearingHousingSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
		var placeGroups = tab?.Groups.ToList() ?? [];
		// Search order starts at the issue's group, goes back through the earlier groups, then
		// continues with the later ones: for groups A,B,C,D and group C this gives C,B,A,D. An
		// unknown group keeps the tab order.
		var placeIndex = placeGroups.FindIndex(g => g.Id == groupId);
		var ordered = placeIndex < 0
			? placeGroups
			: placeGroups.Skip(placeIndex).Take(1).Concat(placeGroups.Take(placeIndex).Reverse()).Concat(placeGroups.Skip(placeIndex + 1));
		// A field missing from the panel dictionary counts as visible; only an entry with
		// IsVisible false skips it.
		return ordered.SelectMany(group => group.Fields)
			.FirstOrDefault(f => !f.IsHidden && (_brhPanel is null || !_brhPanel.Fields.TryGetValue(f.ParameterId, out var field) || field.IsVisible))
			?.ParameterId
			?? issue.Field
			?? "brg.D";
	}

	/// <summary>
	/// Each error of the evaluation becomes one validation issue, keyed by the resolved field and
	/// keeping the native code and message.
	/// </summary>
	private IReadOnlyList<TemplateValidationIssue> BearingHousingValidation(BearingHousingEvaluation model) {
		List<TemplateValidationIssue> issues = [];
		issues.AddRange(model.Errors.Select(issue => new TemplateValidationIssue(BearingHousingIssueField(issue), issue.NativeCode, issue.Message)));
		return [.. issues];
	}

	/// <summary>
	/// An empty Verify text gives the label alone; otherwise the label, the localized separator and
	/// the verify text are joined.
	/// </summary>
	private static string BearingHousingFixLabel(BearingHousingFix fix) => fix.Verify.Length == 0
		? BearingHousingArgumentText(fix.Label)
		: BearingHousingArgumentText(fix.Label) + BrhT("Design.BearingHousing.Fix.Separator") + BearingHousingArgumentText(fix.Verify);

	/// <summary>
	/// Rebuilds the "summary" block: lines describe the shown instance, and an extra notice appears
	/// when the current values differ from the input that instance was built from.
	/// </summary>
	private void RefreshBearingHousingSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingEvaluation? model, bool pending, CadPartSetTemplateInstance? shown) {
		var block = BrhBlock("summary");
		// With no shown instance the block has no lines and no expected notice.
		block.Lines = shown is null ? Array.Empty<DeskPlateLine>() : [.. BearingHousingSummaryLines(shown)];
		List<DeskPlateNotice> notices = [];
		if (shown is not null && !BearingHousingSameInput(values, shown)) {
			// Info while the new result is pending or valid; a warning only for a finished,
			// invalid evaluation.
			var waiting = pending || model?.IsValid == true;
			// The conflict title is used only when a model exists, is invalid and nothing is
			// pending; a missing model counts as pending.
			var title = CadTexts[model is null || model.IsValid || pending ? "PenHolder.Panel.Expected.Pending" : "PenHolder.Panel.Expected.Conflict"];
			var size = model?.IsValid == true ? model.EnvelopeSize : null;
			// The expected size is appended only for a valid, non-pending model whose envelope has
			// exactly three entries; otherwise the text is empty.
			var value = size is { Count: 3 } && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", BrhT3(size), shown.ResultVersion) : "";
			notices.Add(new DeskPlateNotice(waiting ? PpNoticeKind.Info : PpNoticeKind.Warning, title + value, "Design.BearingHousing.Summary.Expected"));
		}
		// These two standing info notices come after any expected notice, so that notice is listed
		// first.
		notices.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Summary.LimitRule"), "Design.BearingHousing.Summary.LimitRule"));
		notices.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Summary.Candidate"), "Design.BearingHousing.Summary.Candidate"));
		block.Notices = notices;
		block.Caption = "";
		vm.SetBlock("summary", block);
	}

	/// <summary>
	/// Builds a key from the evaluation key, result version and instance id (the "N" format is 32
	/// hex digits without hyphens). A repeat of the running key returns at once; otherwise a
	/// fire-and-forget warm-up starts.
	/// </summary>
	private void WarmBearingHousing(CadPartSetTemplateInstance instance) {
		var profile = _brhProfiles.GetValueOrDefault(BearingHousingParameterResolver.T(instance.Parameters, "j03.ref"));
		var key = BearingHousingEvalKey(instance.Parameters, null, profile) + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
		if (key == _brhWarmKey) return;
		_brhWarmKey = key;
		_ = WarmBearingHousingAsync(instance, key);
	}

	/// <summary>
	/// The owner is captured before any await so that results belonging to a project opened since
	/// are not applied to the UI.
	/// </summary>
	private async Task WarmBearingHousingAsync(CadPartSetTemplateInstance instance, string key) {
		var owner = CadProjectOwner;
		var ok = true;
		try {
			var profile = await BearingHousingProfileAsync(BearingHousingParameterResolver.T(instance.Parameters, "j03.ref"), CancellationToken.None);
			var model = await BearingHousingEvaluator.EvaluateAsync(BearingHousingInputsFor(instance.Parameters, null, profile));
			// The result is stored under the plain evaluation key, without the version and id
			// suffix used for deduplication.
			RememberBearingHousingEvaluation(BearingHousingEvalKey(instance.Parameters, null, profile), model);
		} catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { ok = false; }
		// Clearing only a matching key keeps a newer warm-up's key in place and lets an identical
		// request start again later.
		if (_brhWarmKey == key) _brhWarmKey = null;
		// No refresh follows a failed run or a change of project owner.
		if (!ok || owner != CadProjectOwner) return;
		RefreshViewportDimensions();
		RefreshDeskPlateItemCard();
		// Output labels are refreshed only when the preview is open and one of its choices is an
		// output of this instance.
		if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id))) RefreshCadOutputChoiceLabels();
		SchedulePreviewRefresh();
		if (_brhEdit is not null) RefreshBearingHousingPanel();
	}

	/// <summary>
	/// Gives null when there is no evaluation or the derived value is NaN or infinite. Otherwise
	/// the value is rounded to `digits` places (2 by default) and shown in mm.
	/// </summary>
	private DeskPlateLine? BearingHousingDerivedLine(BearingHousingEvaluation? source, string key, int digits = 2) {
		if (source is null) return null;
		var value = source.Derived(key);
		return double.IsFinite(value)
			? new DeskPlateLine(BearingHousingDerivedName(key), BearingHousingParameterResolver.R(value, digits) + " mm", "Design.BearingHousing.Derived." + key) { WrapLabel = true }
			: null;
	}

	/// <summary>
	/// Fills the style, bearing, contact and tolerance readouts. The source notice, if any, is
	/// appended to the bearing and contact readouts.
	/// </summary>
	private void RefreshBearingHousingBrgBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingEvaluation? current, bool pending, BearingHousingEvaluation? source, CadPartSetTemplateInstance? shown) {
		var notice = BearingHousingSourceNotice(current, pending, source, shown, "brg");
		DeskPlateNotice[] single = notice is null ? [] : [notice];
		var structureKey = BearingHousingParameterResolver.StructureKey(values);
		vm.SetBlock("style-readout", BrhReadout("style-readout", [new DeskPlateLine(BrhT("Design.BearingHousing.Style.Current"), BrhF("Design.BearingHousing.Style.CurrentValue", BearingHousingStructureName(structureKey), BearingHousingCatalogText("structure." + structureKey + ".sub", BearingHousingTemplateDefinition.StructureSummary(structureKey))), "Design.BearingHousing.Style.Current") { WrapLabel = true }], [new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Style.Rule"), "Design.BearingHousing.Style.Rule")]));

		// While pending, the source evaluation's bearing is preferred so the panel shows the
		// result already computed; otherwise the current bearing is used, then the source's.
		var bearing = pending && source?.Spec?.Bearing is { } sourceBearing ? sourceBearing : (current ?? source)?.Spec?.Bearing;
		List<DeskPlateLine> lines = [];
		List<DeskPlateNotice> notices = [];
		if (bearing?.Ok == true) {
			lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.FitTarget"), BrhF("Design.BearingHousing.Brg.FitTargetValue", BrhMm3(bearing.D)), "Design.BearingHousing.Brg.FitTarget") { WrapLabel = true });
			lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.Envelope"), BrhF("Design.BearingHousing.Brg.EnvelopeValue", BrhMm3(bearing.D), BrhMm3(bearing.InnerD), BrhMm3(bearing.B)), "Design.BearingHousing.Brg.Envelope") { WrapLabel = true });
		} else if ((bearing ?? source?.Spec?.Bearing) is { } pendingBearing) notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, BearingHousingArgumentText(pendingBearing.Why.Length > 0 ? pendingBearing.Why : BrhT("Design.BearingHousing.Brg.Unresolved")), "Design.BearingHousing.Brg.Unresolved"));

		DeskPlateSelector? selector = null;
		// Spec mode shows the stored snapshot, or the bearing's label and reason when there is no
		// snapshot and the bearing failed, and attaches the spec selector.
		if (BearingHousingParameterResolver.SpecMode(values)) {
			if (BearingHousingTemplateDefinition.ReadSnapshot(values) is { } snapshot) {
				lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.Snapshot"), BrhF("Design.BearingHousing.Brg.SnapshotValue", snapshot.Name, snapshot.Key, snapshot.Source), "Design.BearingHousing.Brg.Snapshot") { WrapLabel = true });
				lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.SnapshotSize"), BrhF("Design.BearingHousing.Brg.SnapshotSizeValue", BrhMm3(snapshot.D), BrhMm3(snapshot.InnerD), BrhMm3(snapshot.B)), "Design.BearingHousing.Brg.SnapshotSize") { WrapLabel = true });
				lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.SnapshotBands"), BrhF("Design.BearingHousing.Brg.SnapshotBandsValue", BrhMm3(snapshot.Rear.Ri), BrhMm3(snapshot.Rear.Ro), BrhMm3(snapshot.Front.Ri), BrhMm3(snapshot.Front.Ro)), "Design.BearingHousing.Brg.SnapshotBands") { WrapLabel = true });
			} else if ((current ?? source)?.Spec?.Bearing is { Ok: false } missing) lines.Add(new DeskPlateLine(BrhT("Design.BearingHousing.Brg.Snapshot"), BrhF("Design.BearingHousing.Brg.SnapshotNone", missing.Label, missing.Why), "Design.BearingHousing.Brg.Snapshot") { WrapLabel = true });
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Brg.SpecRule"), "Design.BearingHousing.Brg.SpecRule"));
			selector = BearingHousingSpecSelector(values);
		} else if (BearingHousingParameterResolver.T(values, "brg.src") == "demo") notices.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Brg.Demo"), "Design.BearingHousing.Brg.Demo"));
		var brgReadout = BrhReadout("brg-readout", lines, notices.Concat(single).ToArray());
		brgReadout.Selector = selector;
		vm.SetBlock("brg-readout", brgReadout);
		// Contact sources are not shown in spec mode, so the block is removed.
		if (BearingHousingParameterResolver.SpecMode(values)) vm.SetBlock("contact-readout", null);
		else {
			List<DeskPlateNotice> contact = [];
			// One warning each for a rear or front contact source that is not known.
			if (!BearingHousingParameterResolver.SourceKnown(BearingHousingParameterResolver.Source(values, "brg.cr.src"))) contact.Add(new DeskPlateNotice(PpNoticeKind.Warning, BrhT("Design.BearingHousing.Contact.UnknownRear"), "Design.BearingHousing.Contact.UnknownRear"));
			if (!BearingHousingParameterResolver.SourceKnown(BearingHousingParameterResolver.Source(values, "brg.cf.src"))) contact.Add(new DeskPlateNotice(PpNoticeKind.Warning, BrhT("Design.BearingHousing.Contact.UnknownFront"), "Design.BearingHousing.Contact.UnknownFront"));
			contact.Add(new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Contact.Rule"), "Design.BearingHousing.Contact.Rule"));
			vm.SetBlock("contact-readout", BrhReadout("contact-readout", [], contact.Concat(single).ToArray()));
		}

		// Spec mode also removes the tolerance readout and ends here.
		if (BearingHousingParameterResolver.SpecMode(values)) { vm.SetBlock("tol-readout", null); return; }
		// Commands are created only when an edit session has no draft errors. Otherwise the
		// actions get a null command and the DraftFirst hint.
		bool readable = _brhEdit?.DraftErrors is { Count: 0 };
		List<DeskPlateLine> lines2 = [];
		List<DeskPlateAction> actions = [];
		foreach (var key in BearingHousingTemplateDefinition.OptionalNumberKeys) {
			var known = BearingHousingParameterResolver.Known(values, key);
			lines2.Add(new DeskPlateLine(BearingHousingFieldLabel(key), known ? "± " + BrhMm3(BearingHousingParameterResolver.N(values, key)) + " mm" : BrhT("Design.BearingHousing.Tol.Unknown"), "Design.BearingHousing.Tol." + key) { WrapLabel = true });
			// Strips every ordinal "brg." occurrence from the key to build the automation suffix.
			var suffix = key.Replace("brg.", "", StringComparison.Ordinal);
			// A known tolerance offers Clear, which sets null; an unknown one offers Enter, which
			// starts at 0.
			actions.Add(known
				? new DeskPlateAction(BrhF("Design.BearingHousing.Tol.Clear", BearingHousingFieldLabel(key)), readable ? new RelayCommand(() => SetBearingHousingTolerance(key, null)) : null, "Design.BearingHousing.Tol.Clear." + suffix, "ghost", BrhT("Design.BearingHousing.Panel.DraftFirst"))
				: new DeskPlateAction(BrhF("Design.BearingHousing.Tol.Enter", BearingHousingFieldLabel(key)), readable ? new RelayCommand(() => SetBearingHousingTolerance(key, 0)) : null, "Design.BearingHousing.Tol.Enter." + suffix, "soft", BrhT("Design.BearingHousing.Panel.DraftFirst")));
		}
		var tolerance = BrhReadout("tol-readout", lines2, [new DeskPlateNotice(PpNoticeKind.Info, BrhT("Design.BearingHousing.Tol.Rule"), "Design.BearingHousing.Tol.Rule")]);
		// The new action list is assigned only when TryKeep returns false.
		if (!DeskPlateAction.TryKeep(tolerance.Actions, actions)) tolerance.Actions = actions;
		vm.SetBlock("tol-readout", tolerance);
	}

	internal void SetBearingHousingTolerance(string key, double? value) {
		// Keys outside the optional number set, or calls made when no panel is open, are ignored.
		if (!BearingHousingTemplateDefinition.OptionalNumberKeys.Contains(key) || _brhPanel is null) return;
		// Null is stored as NaN, which is how a cleared tolerance is written.
		ApplyBearingHousingSet(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateNumberValue(value ?? double.NaN) }, "tolerance");
		// Only entering a value moves focus to the field, posted at ContextIdle so that it runs
		// after higher-priority UI work.
		if (value is not null) Dispatcher.UIThread.Post(() => BearingHousingLocate(key), DispatcherPriority.ContextIdle);
	}
}
