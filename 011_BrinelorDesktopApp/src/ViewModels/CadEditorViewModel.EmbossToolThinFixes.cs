/*
 * Builds the emboss-tool panel's summary lines, group readouts, confirmation cards and fix
 * actions, and runs the background work behind the fit-to-domain and thin-stroke fix flows.
 * Summary and readout code reads the current parameter values and the latest evaluation, then
 * pushes localized strings into the settings view model. The async methods capture the edit
 * session, panel or project owner, do heavy work on the thread pool, then check those captures
 * still match before changing state. Thin-stroke fixes are searched in the background once per
 * cache key, stored in _emtThinFixes, and picked up on the next panel refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

	/// <summary>
	/// Last finished thin-fix search with the key it was computed for; returned as-is while a later
	/// request produces the same key.
	/// </summary>
	private (string Key, IReadOnlyList<EmbossToolFix> Fixes)? _emtThinFixes;

	/// <summary>
	/// Key of the thin-fix search most recently started; stops a second search for the same key and
	/// lets a finished search tell whether it is still the latest.
	/// </summary>
	private string _emtThinKey;

	/// <summary>
	/// Lazily yields one size line per output the evaluation knows, then the preset budget, the
	/// roller C0 and the 90-degree default lines, and finally the device line, so each enumeration
	/// re-reads current state.
	/// </summary>
	private IEnumerable<DeskPlateLine> EmbossToolSummaryExtraLines(CadPartSetTemplateInstance shown, EmbossToolEvaluation model)
	{
		foreach (CadPartSetTemplateOutput output in shown.Outputs)
		{
			// A null evaluation makes every member null here, so no size lines are produced.
			EmbossToolMember embossToolMember = model?.Part(output.Role);
			if (embossToolMember != null)
			{
				yield return new DeskPlateLine(EmtF("Design.EmbossTool.Summary.MemberSize", EmbossToolRoleName(output.Role)), EmtF("Design.EmbossTool.Summary.MemberSizeValue", EmtT3(embossToolMember.Size), EmbossToolParameterResolver.R(embossToolMember.Volume, 1)), "Design.EmbossTool.Summary.Size." + output.Role);
			}
		}
		string x = EmbossToolParameterResolver.T(shown.Parameters, "preset");
		IReadOnlyList<(string, IReadOnlyList<double>)> budget = EmbossToolTemplateDefinition.PresetBudget(x);
		if (budget != null && budget.Count > 0)
		{
			// Budget entries are joined with the localized clause separator; the "plate" entry is
			// shown bare, every other entry gets its localized label and a space in front.
			yield return new DeskPlateLine(EmtF("Design.EmbossTool.Summary.Budget", x), EmtF("Design.EmbossTool.Summary.BudgetValue", string.Join(EmtT("Design.EmbossTool.Arg.ClauseSeparator"), from b in budget
				select ((b.Item1 == "plate") ? "" : (EmtT("Design.EmbossTool.Summary.Budget." + b.Item1) + " ")) + EmtT3(b.Item2))), "Design.EmbossTool.Summary.Budget");
		}
		if (model != null)
		{
			EmbossToolDims dims = model.Dims;
			// C0 is shown only when dimensions exist and the parameters select the roller mode.
			if (dims != null && EmbossToolParameterResolver.IsRoller(shown.Parameters))
			{
				yield return new DeskPlateLine(EmtT("Design.EmbossTool.Roller.C0"), EmtF("Design.EmbossTool.Roller.C0Value", EmbossToolParameterResolver.R(dims.C0, 4)), "Design.EmbossTool.Summary.C0");
			}
		}
		if (model != null)
		{
			// Default90 picks the "over" or "in" wording; both are filled with the rounded value
			// 90.
			yield return new DeskPlateLine(EmtT("Design.EmbossTool.Summary.Default"), EmtF(model.Default90 ? "Design.EmbossTool.Summary.DefaultOver" : "Design.EmbossTool.Summary.DefaultIn", EmbossToolParameterResolver.R(90.0)), "Design.EmbossTool.Summary.Default");
		}
		EmbossToolDevice embossToolDevice = EmbossToolCurrentDevice();
		// The device line is yielded even when there is no evaluation.
		yield return new DeskPlateLine(EmtT("Design.EmbossTool.Summary.Device"), EmtF("Design.EmbossTool.Summary.DeviceValue", embossToolDevice.Id, EmtT3([embossToolDevice.X, embossToolDevice.Y, embossToolDevice.Z])), "Design.EmbossTool.Summary.Device");
	}

	private static IReadOnlyList<DeskPlateLine> EmbossToolDetachDetails()
	{
		return [new DeskPlateLine(EmtT("Design.EmbossTool.Card.DetachOutput"), EmtT("Design.EmbossTool.Card.DetachOutputValue"), "Design.EmbossTool.Card.DetachOutput"), new DeskPlateLine(EmtT("Design.EmbossTool.Card.DetachSource"), EmtT("Design.EmbossTool.Card.DetachSourceValue"), "Design.EmbossTool.Card.DetachSource")];
	}

	private static IReadOnlyList<DeskPlateLine> EmbossToolDeleteDetails(CadPartSetTemplateInstance instance)
	{
		// Each output is listed as its role name plus the first 8 hex digits of its item id ("N"
		// format has no hyphens).
		return [new DeskPlateLine(EmtT("Design.EmbossTool.Card.DeleteMembers"), string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), instance.Outputs.Select((CadPartSetTemplateOutput o) => EmbossToolRoleName(o.Role) + " " + o.ItemId.ToString("N").Substring(0, 8))), "Design.EmbossTool.Card.DeleteMembers"), new DeskPlateLine(EmtT("Design.EmbossTool.Card.DeleteKeeps"), EmtT("Design.EmbossTool.Card.DeleteKeepsValue"), "Design.EmbossTool.Card.DeleteKeeps")];
	}

	/// <summary>
	/// Sets every block status from the values; blocks that do not apply to the current roller or
	/// plate mode get an empty string so older text is cleared.
	/// </summary>
	private void RefreshEmbossToolGroupHints(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolEvaluation source, CadPartSetTemplateInstance shown)
	{
		bool roller = EmbossToolParameterResolver.IsRoller(values);
		// No matching preset means the values are shown as custom.
		vm.SetBlockStatus("preset", EmbossToolMatchingPreset(values) ?? EmtT("Design.EmbossTool.Panel.Custom"));
		vm.SetBlockStatus("outer-source", roller ? "" : EmtF("Design.EmbossTool.Group.Outer", EmbossToolOuterName(values), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.t"))));
		vm.SetBlockStatus("roller-readout", roller ? EmtF("Design.EmbossTool.Group.Roller", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "r.R0")), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "r.B"))) : "");
		vm.SetBlockStatus("margin-readout", roller ? "" : EmtF("Design.EmbossTool.Group.Margin", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.m"))));
		vm.SetBlockStatus("place-readout", EmbossToolParameterResolver.ArtOn(values) ? EmtF("Design.EmbossTool.Group.Place", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "i.dx")), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "i.dy")), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "i.sc"))) : "");
		// Number of "lineThin" issues, 0 when there is no evaluation; a non-zero count switches
		// the stroke readout to its thin wording.
		int thinLineCount = ((source != null) ? source.Issues.Count((EmbossToolIssue i) => i.Code == "lineThin") : 0);
		vm.SetBlockStatus("stroke-readout", (thinLineCount > 0) ? EmtF("Design.EmbossTool.Group.StrokeThin", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.w")), thinLineCount) : EmtF("Design.EmbossTool.Group.Stroke", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.w"))));
		var textLines = EmbossToolTemplateDefinition.TextLines;
		foreach (int line in textLines)
		{
			// Three cases per text line: disabled shows "off", enabled with empty text shows
			// "empty", otherwise the text itself.
			vm.SetBlockStatus("text" + line.ToString(CultureInfo.InvariantCulture) + "-readout", (!EmbossToolParameterResolver.LineEnabled(values, line)) ? EmtT("Design.EmbossTool.Group.TextOff") : ((EmbossToolParameterResolver.LineText(values, line).Length != 0) ? EmtF("Design.EmbossTool.Group.TextOn", EmbossToolParameterResolver.LineText(values, line)) : EmtT("Design.EmbossTool.Group.TextEmpty")));
		}
		vm.SetBlockStatus("trace-readout", EmtT(EmbossToolParameterResolver.Flag(values, "tr.use") ? "Design.EmbossTool.Group.TraceShown" : "Design.EmbossTool.Group.TraceHidden"));
		double seam = EmbossToolParameterResolver.N(values, "r.seam");
		// A positive seam width adds the band to the phase readout; zero or less shows the phase
		// alone.
		vm.SetBlockStatus("seam-readout", roller ? ((seam > 0.0) ? EmtF("Design.EmbossTool.Group.SeamBand", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "r.ph")), EmbossToolParameterResolver.R(seam)) : EmtF("Design.EmbossTool.Group.Seam", EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "r.ph")))) : "");
		// Shown only in roller mode when the evaluated seam's Wrapped is not false.
		vm.SetBlockStatus("view-readout", (roller && source?.Model?.Seam is { Wrapped: not false }) ? EmtT("Design.EmbossTool.Group.Wrapped") : "");
		vm.SetBlockStatus("yoke-readout", (roller && source != null && source.Dims != null) ? EmtF("Design.EmbossTool.Group.Yoke", EmtMm(source.Dims.G), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "y.gr"))) : "");
		// In roller mode the worst fit relation is named if there is one; otherwise the wording
		// depends on whether the assembly is in use, and with no assembly the readout is empty.
		vm.SetBlockStatus("fit-readout", roller ? ((source?.Assembly is { } assembly) ? (assembly.Worst.HasValue ? EmbossToolRelationName(assembly.Worst.Value) : EmtT(assembly.Use ? "Design.EmbossTool.Group.Unconfirmed" : "Design.EmbossTool.Group.NotUsed")) : "") : "");
		IReadOnlyList<string> evidenceKinds = EmbossToolTemplateDefinition.EvidenceKinds;
		foreach (string text in evidenceKinds)
		{
			// The hint key is chosen by the recorded evidence state; kinds with no record get an
			// empty status.
			vm.SetBlockStatus(text + "-record", (source != null && source.Evidence.GetValueOrDefault(text) is { } value) ? EmtT("Design.EmbossTool.Record.Hint." + value.State) : "");
		}
		// Envelope x, y and z measurements; missing keys fall back to their default value.
		vm.SetBlockStatus("summary", (shown == null) ? "" : EmtT3([shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")]));
	}

	internal async Task FitEmbossToolToDomainAsync()
	{
		TemplateEditSession<CadPartSetTemplateInstance> edit = _emtEdit;
		TemplateSettingsViewModel vm;
		// Nothing to fit without a session and panel, or while the draft has errors.
		if (edit == null || (vm = _emtPanel) == null || edit.DraftErrors.Count > 0)
		{
			return;
		}
		Dictionary<string, TemplateParameterValue> before = EmbossToolValues();
		EmbossToolTextBundle text = await EmbossToolTextAsync(before, default(CancellationToken));
		EmbossToolFitResult fit = await Task.Run(() => EmbossToolFit.ToDomain(before, (text != null) ? new EmbossToolTextInputs(text.Line1, text.Line2) : null));
		// The session or panel may have been replaced during the awaits; a result for an old one
		// is dropped.
		if (!ReferenceEquals(edit, _emtEdit) || vm != _emtPanel)
		{
			return;
		}
		if (!fit.Ok)
		{
			vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Place.FitNone." + fit.Why));
			return;
		}
		EmbossToolSwitchPlan plan = await Task.Run(() => EmbossToolParameterResolver.FitPlan(before, fit.ScalePercent, fit.Dx, fit.Dy, EmbossToolSwitchEvaluate));
		// Checked before the dialog and again after it, since the user can switch sessions or
		// panels while it is open; any answer other than "confirm" cancels.
		if (!ReferenceEquals(edit, _emtEdit) || vm != _emtPanel || await AskEmbossToolAsync(EmbossToolArgumentText(plan.Title), EmtF("Design.EmbossTool.Place.FitBody", _emtName), "confirm", EmtT("Design.EmbossTool.Place.FitConfirm"), new (string, string, string)[0], EmbossToolPlanDetails(plan, "Design.EmbossTool.Place.Fit.")) != "confirm" || !ReferenceEquals(edit, _emtEdit) || vm != _emtPanel)
		{
			return;
		}
		// Values edited while the dialog was open make the plan stale, so it is not applied over
		// them.
		if (EmbossToolParameterResolver.Canonical(EmbossToolValues()) != EmbossToolParameterResolver.Canonical(before))
		{
			vm.SetLocalizedStatus(() => EmtT("Design.EmbossTool.Preset.Stale"));
		}
		else
		{
			ApplyEmbossToolSet(plan.Draft);
		}
	}

	private async Task<EmbossToolSwitchPlan> EmbossToolClipPlanAsync(IReadOnlyDictionary<string, TemplateParameterValue> prior)
	{
		// The text result is awaited but not used here; ClipPlan is given only the prior values.
		await EmbossToolTextAsync(prior, default);
		return await Task.Run(() => EmbossToolParameterResolver.ClipPlan(prior, EmbossToolSwitchEvaluate));
	}

	/// <summary>
	/// Returns cached fixes when the key matches; otherwise starts a background search and returns
	/// an empty list now, with the results shown on the refresh the search triggers.
	/// </summary>
	private IReadOnlyList<EmbossToolFix> EmbossToolThinFixes(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolEvaluation model)
	{
		if (model == null || !model.Issues.Any((EmbossToolIssue i) => i.Code == "lineThin"))
		{
			return Array.Empty<EmbossToolFix>();
		}
		EmbossToolDevice embossToolDevice = EmbossToolCurrentDevice();
		EmbossToolInputs inputs = EmbossToolInputsCached(values);
		// Keyed by inputs and device when inputs are cached, otherwise by the input key and device
		// key joined with "|".
		string key = ((inputs != null) ? EmbossToolEvaluator.CacheKey(inputs, embossToolDevice) : (EmbossToolParameterResolver.InputKey(values) + "|" + embossToolDevice.Key));
		if (_emtThinFixes.HasValue && _emtThinFixes.Value.Key == key)
		{
			return _emtThinFixes.Value.Fixes;
		}
		if (_emtThinKey != key && _emtPanel is TemplateSettingsViewModel vm)
		{
			_emtThinKey = key;
			// The search works on this copy, so later edits to the live values do not reach it.
			Dictionary<string, TemplateParameterValue> snapshot = values.ToDictionary((KeyValuePair<string, TemplateParameterValue> p) => p.Key, (KeyValuePair<string, TemplateParameterValue> p) => p.Value, StringComparer.Ordinal);
			_emtThinTask = FindEmbossToolThinFixesAsync(vm, snapshot, model, key, embossToolDevice);
		}
		return Array.Empty<EmbossToolFix>();
	}

	private async Task FindEmbossToolThinFixesAsync(TemplateSettingsViewModel vm, Dictionary<string, TemplateParameterValue> values, EmbossToolEvaluation model, string key, EmbossToolDevice device)
	{
		// Captured so a project switch during the search can be detected afterwards.
		var owner = CadProjectOwner;
		EmbossToolTextBundle text = await EmbossToolTextAsync(values, default);
		EmbossToolInputs inputs = EmbossToolInputsFor(values, text);
		IReadOnlyList<EmbossToolFix> fixes = await Task.Run(delegate
		{
			List<EmbossToolFix> list = new List<EmbossToolFix>();
			foreach (EmbossToolIssue item in model.Issues.Where((EmbossToolIssue i) => i.Code == "lineThin"))
			{
				// At most two fixes per thin issue, so three issues give up to six actions.
				list.AddRange(EmbossToolFixes.For(inputs, item, device).Take(2));
			}
			return (IReadOnlyList<EmbossToolFix>)list;
		});
		// If the panel or project changed, the key is released when it is still this search's, so
		// a later call can start a new search.
		if (vm != _emtPanel || owner != CadProjectOwner)
		{
			if (_emtThinKey == key)
			{
				_emtThinKey = null;
			}
		}
		else if (!(_emtThinKey != key))
		{
			// Stored only when no newer search has taken over the key.
			_emtThinFixes = (key, fixes);
			RefreshEmbossToolPanel();
		}
	}

	private IEnumerable<DeskPlateAction> EmbossToolThinActions(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolEvaluation model)
	{
		// The index gives each action an id by its position in the fix list.
		return EmbossToolThinFixes(values, model)
			.Select((EmbossToolFix fix, int i) => new DeskPlateAction(EmbossToolArgumentText(fix.Label), new AsyncRelayCommand(() => ApplyEmbossToolFixAsync(fix)), "Design.EmbossTool.Stroke.Fix." + i.ToString(CultureInfo.InvariantCulture), "soft", ""));
	}

	internal static EmbossToolBriefText EmbossToolBrief(EmbossToolEvaluation model, int progress)
	{
		// Progress is a percent turned into a fraction, e.g. 25 becomes 0.25.
		EmbossToolPathReading embossToolPathReading = model.PathAt((double)progress / 100.0);
		if (embossToolPathReading == null)
		{
			string text = EmbossToolArgumentText(EmbossToolReadout.PathAtText(null, brief: false));
			// With no reading, the head carries the placeholder text, the body is empty and Danger
			// is false.
			return new EmbossToolBriefText(EmtF("Design.EmbossTool.Path.ProgressHead", progress, text), "", text, Danger: false);
		}
		string pathText = EmbossToolReadout.PathAtText(embossToolPathReading);
		string head = EmbossToolParameterResolver.Head(pathText);
		// The body is the text after the head and one separator character; when the text is no
		// longer than the head the body is empty.
		string body = ((pathText.Length <= head.Length) ? "" : pathText.Substring(head.Length + 1));
		// Danger is set when the reading's state is the default value or it has any Away entries.
		return new EmbossToolBriefText(EmtF("Design.EmbossTool.Path.ProgressHead", progress, EmbossToolArgumentText(head)), EmbossToolArgumentText(body), EmbossToolArgumentText(EmbossToolReadout.PathAtText(embossToolPathReading, brief: false)), embossToolPathReading.State == default(EmbossToolPathState) || embossToolPathReading.Away.Count > 0);
	}

	private static string EmbossToolLeaderText(EmbossToolBriefText brief)
	{
		if (brief.Body.Length == 0)
		{
			return brief.Head;
		}
		// Body is cut to 46 characters plus an ellipsis, so a 60-character body shows its first
		// 46.
		return brief.Head + "\n" + ((brief.Body.Length <= 46) ? brief.Body : (brief.Body.Substring(0, 46) + "…"));
	}

	private static string EmbossToolPhaseName(string phase)
	{
		// Looks up the localized phase name, passing the resolver's phase name as the fallback.
		return EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("phase." + phase), EmbossToolParameterResolver.PhaseName(phase));
	}
}
