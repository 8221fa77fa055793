/*
 * Builds the bushing editor's validation and correction panels from an evaluation. It maps
 * evaluator errors to editable fields and turns errors, fixes, warnings and notes into notice and
 * action blocks on the settings view model. It applies a chosen fix after confirmation and warms
 * evaluations in the background. RefreshBushingIssues and RefreshBushingSummary rebuild the
 * "issues", "tips" and "summary" blocks from a parameter snapshot and an optional evaluation.
 * WarmBushing removes duplicate background evaluations by the key kept in _bshWarmKey, and the
 * finished warm refreshes the views only while the project owner is unchanged.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Bushing;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

	/// <summary>
	/// Read only by RefreshBushingIssues, which uses just ParameterId and the lazily localized
	/// TitleKey; ArgKeys is not read here.
	/// </summary>
	private (string ParameterId, Func<string> TitleKey, IReadOnlyList<string> ArgKeys)? _bshFailure;
	/// <summary>
	/// Key of the warm evaluation now running, or null once it finishes, so an identical request is
	/// skipped meanwhile.
	/// </summary>
	private string? _bshWarmKey;

	/// <summary>
	/// An empty Verify gives the label alone; otherwise the label, a localized separator and the
	/// verify text.
	/// </summary>
	private static string BushingFixLabel(BushingFix fix) =>
		fix.Verify.Length == 0
			? BushingArgumentText(fix.Label)
			: BushingArgumentText(fix.Label) + BshT("Design.Bushing.Fix.Separator") + BushingArgumentText(fix.Verify);

	/// <summary>
	/// Only Errors become validation issues; warnings and notes never do.
	/// </summary>
	private IReadOnlyList<TemplateValidationIssue> BushingValidation(BushingEvaluation model) =>
	[
		.. model.Errors.Select(i => new TemplateValidationIssue(BushingIssueField(i), i.NativeCode, i.Message)),
	];

	internal string BushingIssueField(BushingIssue issue)
	{
		// The issue's own field wins when it is non-empty and either no panel is open (the
		// null-conditional gives null, which is not false) or the panel has that field.
		if (issue.Field is { Length: > 0 } own && _bshPanel?.Fields.ContainsKey(own) != false)
			return own;
		var (tabId, groupId) = issue.Place;
		var tabs = BushingSettingsPresentation.Definition.Tabs.FirstOrDefault(t => t.Id == tabId);
		var groups = tabs is null ? [] : tabs.Groups.ToList();
		var i = groups.FindIndex(g => g.Id == groupId);
		// Searches the issue's group first, then the earlier groups nearest first, then the later
		// ones; for groups A,B,C,D and group C that is C,B,A,D. An unknown group keeps the
		// definition order.
		var ordered = i < 0 ? groups : groups.Skip(i).Take(1).Concat(groups.Take(i).Reverse()).Concat(groups.Skip(i + 1));
		// Takes the first field that is not hidden and, with a panel open, is either unknown to
		// the panel or visible there.
		return ordered.SelectMany(g => g.Fields).FirstOrDefault(f => !f.IsHidden && (_bshPanel is not { } active || !active.Fields.TryGetValue(f.ParameterId, out var field) || field.IsVisible))?.ParameterId
			?? issue.Field
			?? "body.outerDiameter";
	}

	private void RefreshBushingIssues(
		TemplateSettingsViewModel vm,
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		BushingEvaluation? model,
		bool pending,
		TemplateEditSession<CadPartSetTemplateInstance> edit)
	{
		// A pending evaluation with a model keeps the current result blocks held instead of
		// rebuilding them; pending without a model falls through to the "evaluating" notice.
		if (pending && model is not null)
		{
			HoldTemplateResultBlocks(vm);
			return;
		}
		ReleaseTemplateResultBlocks(vm);
		var notices = new List<DeskPlateNotice>();
		var actions = new List<DeskPlateAction>();
		var issues = model is null ? [] : model.Errors.ToList();
		if (model is not null && !pending)
		{
			// At most three errors get notices; with five errors, three are listed plus one "more"
			// notice carrying 2.
			var shown = Math.Min(3, issues.Count);
			for (var n = 0; n < shown; n++)
			{
				var issue = issues[n];
				notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, BushingIssueField(issue)), BushingIssueText(issue)), "Design.Bushing.Issue." + issue.Code));
			}
			if (issues.Count > 3)
				notices.Add(new(PpNoticeKind.Danger, BshF("Design.Bushing.Panel.MoreIssues", issues.Count - 3), "Design.Bushing.Issue.More"));
			var (fixes, searching) = BushingFixesFor(values, model);
			// The ids stay distinct even where two fixes say the same thing.
			var ids = new HashSet<string>(StringComparer.Ordinal);
			// Suffixes repeats with .2, .3 and so on, so a second "X" becomes "X.2".
			var Unique = (string id) =>
			{
				var key = id;
				for (var n = 2; !ids.Add(key); n++)
					key = id + "." + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
				return key;
			};
			for (var n = 0; n < shown; n++)
			{
				var issue = issues[n];
				// A single shown error gets a generic locate label; several name each field's
				// place so the buttons can be told apart.
				var locate = shown == 1 ? BshT("Design.Bushing.Panel.Locate") : BshF("Design.Bushing.Panel.LocateAt", TemplateFieldPlace(vm, BushingIssueField(issue)));
				actions.Add(new(locate, new AsyncRelayCommand(() => CorrectBushingIssueAsync(issue)), Unique(n == 0 ? "Design.Bushing.Issue.Locate" : "Design.Bushing.Issue.Locate." + issue.Code), tone: "ghost"));
				// Fixes are tagged with the index of the error they belong to, and up to three are
				// offered per error.
				foreach (var fix in fixes.Where(f => f.Index == n).Select(f => f.Fix).Take(3))
					actions.Add(new(BushingFixLabel(fix), new AsyncRelayCommand(() => ApplyBushingFixAsync(fix)), Unique("Design.Bushing.Fix." + BushingFixId(fix)), tone: "soft"));
			}
			if (searching)
				notices.Add(new(PpNoticeKind.Info, BshT("Design.Bushing.Panel.FixSearching"), "Design.Bushing.Issue.FixSearching"));
		}
		else if (pending)
			notices.Add(new(PpNoticeKind.Info, BshT("Design.Bushing.Panel.Evaluating"), "Design.Bushing.Issue.Evaluating"));
		// A lock notice goes first and, through the else branch, suppresses the geometry failure
		// notice.
		if (_bshLockBlock is { } locked)
			notices.Insert(0, new(PpNoticeKind.Danger, BushingArgumentText(locked.Message), "Design.Bushing.Issue.Locked"));
		else if (model is { CanComplete: true } && !pending && edit.State == TemplateEditState.Invalid && _bshFailure is { } failure)
			notices.Add(new(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, failure.ParameterId), failure.TitleKey()), "Design.Bushing.Issue.Geometry"));
		// All output-gate items are joined into one warning with the localized clause separator.
		if (model is not null && !pending && model.OutputGate.Count > 0)
			notices.Add(new(PpNoticeKind.Warning, BshF("Design.Bushing.Panel.OutputGate", string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), model.OutputGate.Select(BushingIssueText))), "Design.Bushing.Issue.OutputGate"));
		// Tips combine warnings with info notes, drop output-gate items and remove duplicates by
		// code plus message.
		var tips = model is not null && !pending
			? model.Warnings.Concat(model.Notes.Where(n => n.IsInfo)).Where(n => !n.OutputGate).DistinctBy(n => n.Code + "|" + n.Message)
				.Select(n => new DeskPlateNotice(n.IsWarning ? PpNoticeKind.Warning : PpNoticeKind.Info, BushingIssueText(n), "Design.Bushing.Tip." + n.Code))
				.ToArray()
			: [];
		if (model is not null && !pending && BushingParameterResolver.DormantErrors(values, BushingRawInputs()) is { Count: > 0 } dormant)
			tips = [.. tips, new(PpNoticeKind.Info, BshF("Design.Bushing.Panel.Dormant", dormant.Count), "Design.Bushing.Tip.Dormant")];
		if (tips.Length == 0)
			vm.SetBlock("tips", null);
		else
		{
			var block = BshBlock("tips");
			block.Notices = tips;
			block.Actions = [];
			block.Caption = "";
			vm.SetBlock("tips", block);
		}
		// With nothing to show, the issues block is removed rather than left empty.
		if (notices.Count == 0 && actions.Count == 0)
		{
			vm.SetBlock("issues", null);
			return;
		}
		var deskIssues = BshBlock("issues");
		// Fix actions are the only ones with the "soft" tone, so this picks the caption for "fixes
		// offered" versus "none"; with no errors the caption is empty.
		var correcting = actions.Any(a => a.Tone == "soft");
		deskIssues.Caption = issues.Count == 0 ? ""
			: correcting ? BshT("Design.Bushing.Panel.FixCaption")
			: BshT("Design.Bushing.Panel.FixNone");
		deskIssues.Notices = notices;
		// The existing action list is replaced only when TryKeep returns false.
		if (!DeskPlateAction.TryKeep(deskIssues.Actions, actions))
			deskIssues.Actions = actions;
		vm.SetBlock("issues", deskIssues);
	}

	internal async Task ApplyBushingFixAsync(BushingFix fix)
	{
		// Needs an open edit session and panel; otherwise the fix is ignored.
		if (_bshEdit is not { } edit || _bshPanel is not { } vm)
			return;
		var label = BushingArgumentText(fix.Label);
		var lines = fix.Lines
			.Select((line, i) => new DeskPlateLine(BshT("Design.Bushing.Fix.Line"), BushingArgumentText(line), "Design.Bushing.Fix.Line." + i.ToString(System.Globalization.CultureInfo.InvariantCulture)) { WrapLabel = true })
			.ToList();
		if (fix.Solved.Length > 0)
			lines.Add(new(BshT("Design.Bushing.Fix.Solved"), BushingArgumentText(fix.Solved), "Design.Bushing.Fix.Solved") { WrapLabel = true });
		if (fix.Eligibility.Length > 0)
			lines.Add(new(BshT("Design.Bushing.Fix.Eligibility"), BushingArgumentText(fix.Eligibility), "Design.Bushing.Fix.Eligibility") { WrapLabel = true });
		// Snapshot taken before the dialog so changes made while it is open can be detected.
		var before = BushingValues();
		// Gives up unless the dialog returns "confirm" and the same session and panel are still
		// current after the await.
		if (await AskBushingAsync(BshT("Design.Bushing.Fix.Title"), BshF("Design.Bushing.Fix.Body", label), "confirm", BshT("Design.Bushing.Fix.Confirm"), [], lines, true, null) != "confirm"
			|| edit != _bshEdit
			|| vm != _bshPanel)
			return;
		// Values that changed in meaning during the dialog make the fix stale, so only a status is
		// shown.
		if (!BushingParameterResolver.SameSemantics(BushingValues(), before, null, null))
		{
			vm.SetLocalizedStatus(() => BshT("Design.Bushing.Preset.Stale"));
			return;
		}
		// The adoption note is set before the set is applied, so the refresh triggered by applying
		// can show it.
		_bshNote = () => BshF("Design.Bushing.Host.FixAdopted", label);
		ApplyBushingSet(fix.Set, "correction");
	}

	private void RefreshBushingSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, BushingEvaluation? model, bool pending, CadPartSetTemplateInstance? shown)
	{
		var summary = BshBlock("summary");
		summary.Lines = shown is null ? [] : [.. BushingSummaryLines(shown)];
		var notices = new List<DeskPlateNotice>();
		// The expected notice appears only when the shown instance was built from other inputs; it
		// is Info when evaluation is ok or pending and Warning otherwise.
		if (shown is not null && !BushingSameInput(values, shown))
		{
			notices.Add(new(model is { Ok: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
				CadTexts[model is { Ok: false } && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
				+ (model is { Ok: true, EnvelopeSize: { Count: 3 } size } && !pending
					? CadTexts.Format("PenHolder.Panel.Expected.Value", BshT3(size), shown.ResultVersion)
					: ""),
				"Design.Bushing.Summary.Expected"));
		}
		// These two info notices are added every time, so the summary block always has notices.
		notices.Add(new(PpNoticeKind.Info, BshT("Design.Bushing.Summary.LimitRule"), "Design.Bushing.Summary.LimitRule"));
		notices.Add(new(PpNoticeKind.Info, BshT("Design.Bushing.Summary.Candidate"), "Design.Bushing.Summary.Candidate"));
		summary.Notices = notices;
		summary.Caption = "";
		vm.SetBlock("summary", summary);
	}

	private DeskPlateLine? BushingDerivedLine(BushingEvaluation? source, string key, int digits = 3)
	{
		if (source is null) return null;
		var value = source.Derived(key);
		// A missing source or a NaN or infinite derived value yields no line instead of a bad
		// number.
		if (!double.IsFinite(value)) return null;
		return new(BushingDerivedName(key), BushingParameterResolver.R(value, digits) + " mm", "Design.Bushing.Derived." + key)
		{
			WrapLabel = true,
		};
	}

	private void WarmBushing(CadPartSetTemplateInstance instance)
	{
		// The key combines the evaluation key, result version and instance id in "N" format (32
		// hex digits, no hyphens).
		var key = BushingEvalKey(instance.Parameters, null) + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
		if (key == _bshWarmKey) return;
		_bshWarmKey = key;
		// Started without awaiting; WarmBushingAsync does its own refresh when done.
		_ = WarmBushingAsync(instance, key);
	}

	private async Task WarmBushingAsync(CadPartSetTemplateInstance instance, string key)
	{
		// Captured so results arriving after the project changed are dropped.
		var owner = CadProjectOwner;
		var ok = true;
		try
		{
			await EvaluateAndRememberBushingAsync(instance);
		}
		catch (Exception e) when (e is InvalidOperationException or InvalidDataException or ArgumentException)
		{
			ok = false;
		}
		// Cleared only if no newer warm replaced the key, so a later request for the same key can
		// run again.
		if (_bshWarmKey == key)
			_bshWarmKey = null;
		if (!ok || owner != CadProjectOwner)
			return;
		RefreshViewportDimensions();
		RefreshDeskPlateItemCard();
		// Output labels are refreshed only when the preview is open and one of its choices is an
		// output of this instance.
		if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
			RefreshCadOutputChoiceLabels();
		SchedulePreviewRefresh(true);
		if (_bshEdit is not null)
			RefreshBushingPanel();
	}

	/// <summary>
	/// Evaluates directly, without the key check or the view refresh.
	/// </summary>
	internal Task WarmBushingForTestAsync(CadPartSetTemplateInstance instance) => EvaluateAndRememberBushingAsync(instance);

	private async Task EvaluateAndRememberBushingAsync(CadPartSetTemplateInstance instance)
	{
		var profiles = await BushingProfilesAsync(CancellationToken.None);
		var evaluation = await BushingEvaluator.EvaluateAsync(BushingInputsFor(instance.Parameters, null, profiles), CancellationToken.None);
		// Stored under the same key BushingEvalKey gives for these parameters, so later lookups
		// find it.
		RememberBushingEvaluation(BushingEvalKey(instance.Parameters, null), evaluation);
	}
}
