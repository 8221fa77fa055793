/*
 * Builds the light-hook part of the CAD editor's template settings panel: the header, an issues
 * block with notices and fix actions, a tips block, and then hands off to the item, mount, check
 * and summary refreshers. RefreshLightHookPanel works out which model to display, the current
 * evaluation or the cached model of the last shown result, and passes both the current model and
 * that choice to the block refreshers. Notices and actions are rebuilt from scratch on each
 * refresh and stored on the panel by block key.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.LightHookParameterResolver;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {

	/// <summary>
	/// If it.use is false, the brief reads "off". Otherwise the kind picks the text: a ring shows
	/// it.Di and it.dr, a strap shows it.ws and it.ts, each rounded to 2 places. Any other kind
	/// falls through to the cord text.
	/// </summary>
	string LightHookItemBrief(IReadOnlyDictionary<string, TemplateParameterValue> values)
		=> B(values, "it.use") is false
			? CadTexts["LightHook.Panel.ItemOff"]
			: E(values, "it.k") switch {
				"ring" => CadTexts.Format("LightHook.Panel.ItemRing", R(N(values, "it.Di"), 2), R(N(values, "it.dr"), 2)),
				"strap" => CadTexts.Format("LightHook.Panel.ItemStrap", R(N(values, "it.ws"), 2), R(N(values, "it.ts"), 2)),
				_ => CadTexts.Format("LightHook.Panel.ItemCord", R(N(values, "it.dc"), 2)),
			};

	void RefreshLightHookPanel() {
		// Does nothing unless the stored panel is the one TemplateSettings shows right now and an
		// edit session exists. Refreshes aimed at a panel that is no longer shown are dropped.
		if (_lhkPanel is not { } panel || !ReferenceEquals(panel, TemplateSettings) || _lhkEdit is not { } edit) return;
		var values = LightHookValues();
		var (current, pending) = LightHookModelFor(values);
		// Shows the newest result if there is one, and otherwise the committed instance.
		var shown = _lhkResult ?? edit.Committed;
		var cached = shown is null ? null : LightHookParameterResolver.TryCached(shown.Parameters);
		var draftInvalid = edit.DraftErrors.Count > 0;
		// Uses the current model only when the draft has no errors, the model is drawable, it
		// isn't pending and it has no C-FIELD issue. Failing that, the cached model of the shown
		// result is used. After that, a current model that has geometry but can't be drawn.
		// Otherwise null.
		LightHookModel? model = !draftInvalid && current is { HasGeometry: true, Drawable: true } && !pending && current.Issues.All(i => i.Code != "C-FIELD")
			? current : cached ?? (!draftInvalid && current is { HasGeometry: true } && !pending ? current : null);
		// If the draft is invalid and the shown result has no cached model yet, warming it lets a
		// later refresh fall back to that cache.
		if (draftInvalid && shown is not null && cached is null) WarmLightHook(shown.Parameters);
		var style = E(values, "style");
		// Blocked wins over pending, and pending wins over the edit state. A draft with errors
		// reads as uncommitted, and one without errors reads as pending.
		var mode = _lhkBlocked is not null ? "DeskPlate.State.Blocked"
			: pending ? "LightHook.State.Evaluating"
			: edit.State switch {
				TemplateEditState.Building => "DeskPlate.State.Building",
				TemplateEditState.Invalid => "Template.Host.State.Invalid",
				TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
				TemplateEditState.Stale => "DeskPlate.State.Pending",
				_ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
			};
		_lhkHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
		_lhkHeader.SuiteLine = CadTexts.Format("LightHook.Panel.SuiteLine", _lhkName, LightHookChoiceName("style", style), LightHookItemBrief(values));
		// With no result, only the state is shown. Otherwise the line has the envelope x/y/z, the
		// hook opening, the narrowest item (or a dash if it was not measured), the result version
		// and the state.
		_lhkHeader.SummaryLine = shown is null
			? CadTexts.Format("DeskPlate.Header.NoResult", CadTexts[mode])
			: (shown.Measurements is var sm
				? CadTexts.Format("LightHook.Panel.Header", LhkT3([sm.GetValueOrDefault("env.x"), sm.GetValueOrDefault("env.y"), sm.GetValueOrDefault("env.z")]),
					LhkMm(sm.GetValueOrDefault("hook.opening")), sm.TryGetValue("item.narrowest", out var nn) ? LhkMm(nn) : "—", shown.ResultVersion, CadTexts[mode])
				: "");
		_lhkHeader.Members.Clear();
		// The single body chip shows "v" plus the body output's revision, or 1 if it has none. If
		// there is no body output yet, it shows the "new" text.
		_lhkHeader.Members.Add(new(CadTexts.Format("LightHook.Panel.BodyChip", LightHookRoleName("body")),
			shown?.Output("body") is { } b ? "v" + (b.Revision ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : CadTexts["LightHook.Panel.MemberNew"],
			"Design.LightHook.Member.body", null, false));
		_lhkHeader.NotifyMembers();
		panel.HeaderContent = _lhkHeader;
		// The issues and summary refreshers get the current model. The item, mount and check
		// blocks also get the chosen display model.
		RefreshLightHookIssues(panel, values, current, pending, edit);
		RefreshLightHookItemBlocks(panel, values, current, pending, model, shown);
		RefreshLightHookMountBlocks(panel, values, current, pending, model, shown);
		RefreshLightHookCheckBlocks(panel, values, current, pending, model, shown);
		RefreshLightHookSummary(panel, values, current, pending, shown);
		RefreshLightHookObservation();
	}

	/// <summary>
	/// Returns null while pending or when there is no source. If the source is the current model
	/// and it is invalid, it warns of a conflict. If the source is an older model and the current
	/// one is invalid or the draft has errors, it warns that the values come from the given result
	/// version.
	/// </summary>
	DeskPlateNotice? LightHookSourceNotice(LightHookModel? current, bool pending, LightHookModel? source, CadPartSetTemplateInstance? shown, string id) {
		if (pending || source is null) return null;
		if (ReferenceEquals(source, current) && !current!.IsValid)
			return new(PpNoticeKind.Warning, CadTexts["LightHook.Panel.ReadCurrentConflict"], "Design.LightHook.Read." + id);
		return !ReferenceEquals(source, current) && shown is not null && (current is { IsValid: false } || _lhkEdit?.DraftErrors is { Count: > 0 })
			? new(PpNoticeKind.Warning, CadTexts.Format("LightHook.Panel.ReadLastValid", shown.ResultVersion), "Design.LightHook.Read." + id)
			: null;
	}

	void RefreshLightHookIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel? model, bool pending, TemplateEditSession<CadPartSetTemplateInstance> edit) {
		// Turns an action string into an id segment, e.g. "a:b=c;d" becomes "a.b.c.d".
		static string Id(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
		// While a model is still being evaluated, the existing result blocks are held and nothing
		// is rebuilt.
		if (pending && model is not null) { HoldTemplateResultBlocks(vm); return; }
		ReleaseTemplateResultBlocks(vm);
		var notices = new List<DeskPlateNotice>();
		var actions = new List<DeskPlateAction>();
		if (model is not null && !pending) {
			// At most three issues get notices. Each one adds the first-seen text of the context
			// at the same index, when that text is not empty.
			for (var i = 0; i < Math.Min(3, model.Issues.Count); i++) {
				var issue = model.Issues[i];
				var cause = LightHookIssueText(issue.Code, issue.Message);
				if (i < model.Contexts.Count &&
					LightHookFirstSeen(model.Contexts[i]) is { Length: > 0 } seen)
					cause += CadTexts["LightHook.Arg.ClauseSeparator"] + seen;
				notices.Add(new(PpNoticeKind.Danger,
					CadTexts.Format("Template.Host.OutputBlock.FieldCause",
						TemplateFieldPlace(vm, LightHookTemplateDefinition.BaseOf(issue.ParameterId)), cause), "Design.LightHook.Issue." + issue.Code));
			}
			// With 5 issues, 3 are listed and one notice reports the other 2.
			if (model.Issues.Count > 3) notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("LightHook.Panel.MoreIssues", model.Issues.Count - 3), "Design.LightHook.Issue.More"));
			// Locate jumps to the parameter of the first issue.
			if (model.Issues.Count > 0) actions.Add(new(CadTexts["PenHolder.Panel.Locate"],
				new RelayCommand(() => LightHookLocate(model.Issues[0].ParameterId)), "Design.LightHook.Issue.Locate", "ghost"));
			var (fixes, speculative, searching) = LightHookFixesFor(values, model);
			foreach (var fix in fixes.Take(3)) actions.Add(new(LightHookFixLabel(fix),
				new RelayCommand(() => CorrectLightHook(fix.Action)), "Design.LightHook.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
			// Speculative fixes fill the slots left by real fixes. With 1 fix, up to 2 speculative
			// ones are shown; with 3 or more fixes, none are.
			foreach (var fix in speculative.Take(Math.Max(0, 3 - fixes.Count))) actions.Add(new(LightHookFixLabel(fix),
				new RelayCommand(() => CorrectLightHook(fix.Action)), "Design.LightHook.Fix." + fix.IssueCode + "." + Id(fix.Action), "soft"));
			if (searching) notices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Panel.FixSearching"], "Design.LightHook.Issue.FixSearching"));
		}
		else if (pending) notices.Add(new(PpNoticeKind.Info, CadTexts["LightHook.Panel.Evaluating"], "Design.LightHook.Issue.Evaluating"));
		// Reports the stored geometry failure when the model itself is valid but the edit session
		// is still invalid.
		if (model is not null && !pending && model.IsValid && edit.State == TemplateEditState.Invalid && _lhkFailure is { } failure)
			notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.Field), failure.Message.Invoke()), "Design.LightHook.Issue.Geometry"));
		// Only warn-level notes become tips, and a note with the same code and message appears
		// once.
		var tips = model is null || pending ? System.Array.Empty<DeskPlateNotice>()
			: model.Notes.Where(n => n.Level == "warn").DistinctBy(n => n.Code + "|" + n.Message)
				.Select(n => new DeskPlateNotice(PpNoticeKind.Warning, LightHookIssueText(n.Code, n.Message), "Design.LightHook.Tip." + n.Code)).ToArray();
		if (tips.Length == 0) vm.SetBlock("tips", null);
		else { var tb = LhkBlock("tips"); tb.Notices = tips; vm.SetBlock("tips", tb); }
		var dormant = model?.Dormant ?? [];
		if (dormant.Count > 0)
			notices.Add(new(PpNoticeKind.Warning, CadTexts.Format("LightHook.Panel.DormantInputs",
				string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dormant.Select(d => LightHookFieldLabel(d.ParameterId)).Distinct())), "Design.LightHook.Issue.Dormant"));
		// With no notices and no actions, the issues block is removed entirely.
		if (notices.Count == 0 && actions.Count == 0) { vm.SetBlock("issues", null); return; }
		var block = LhkBlock("issues");
		var fixesShown = actions.Any(a => a.Tone == "soft");
		// The caption is empty when the model has no issues. It is the fix caption when a fix
		// action ("soft" tone) is shown, and the no-fix text otherwise.
		block.Caption = model is { Issues.Count: 0 } ? "" : fixesShown ? CadTexts["LightHook.Panel.FixCaption"] : CadTexts["PenHolder.Panel.FixNone"];
		block.Notices = notices;
		block.Actions = actions;
		vm.SetBlock("issues", block);
	}

	string LightHookFixLabel(LightHookFix fix) {
		// Strips a trailing ".digits" from the code, so "X.2" looks up the same text as "X".
		var text = LightHookIssueText(Regex.Replace(fix.Code, @"\.\d+$", ""), fix.Label);
		if (fix.ChangesSeveral) text += CadTexts["LightHook.Fix.Several"];
		if (fix.NewWarnings.Count > 0) text += CadTexts.Format("LightHook.Fix.NewWarnings", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], fix.NewWarnings.Select(c => CadTexts["LightHook.Warn." + c])));
		// If any issues would remain after the fix, their count is appended. Otherwise the fix is
		// marked verified.
		return text + (fix.RemainingCount > 0 ? CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount) : CadTexts["LightHook.Fix.Verified"]);
	}
}
