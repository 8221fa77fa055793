/*
 * Builds the pen-holder settings panel blocks from evaluated pen-holder models. The issues refresh
 * gathers notices and fix buttons from several sources: issues that a typed but rejected draft
 * value would raise, the first issues of the current model, a stored geometry failure, suggested
 * fixes and fields that currently have no effect. It then writes the result into the "issues"
 * block or clears it. The style refresh fills the note, derived-dimension, summary, fit and
 * measure-figure blocks from the effective model and the last shown instance. Fix buttons from
 * both paths call CorrectPenHolder with "set:" assignment strings or "font:cover".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels
{
	public sealed partial class CadEditorViewModel : ObservableObject
	{

		/// <summary>
		/// Notices and actions are collected in two lists that the local AddPenHolderFix also
		/// appends to, so the order in which sources are visited is the order shown in the panel.
		/// </summary>
		private void RefreshPenHolderIssues(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, PenHolderModel model, TemplateEditSession<CadPartSetTemplateInstance> edit)
		{
			List<DeskPlateNotice> notices = [];
			List<DeskPlateAction> actions = [];
			// Turns fix action text into an element id by replacing ':', '=' and ';' with '.',
			// e.g. "set:a=1;b=2" becomes "set.a.1.b.2".
			string Id(string action)
			{
				return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
			}
			// For each field with a draft error, the raw text is re-evaluated as if accepted, so
			// the panel can show which pen-holder rule the typed value would break.
			foreach (string draft in edit.DraftErrors.Keys)
			{
				string? text = vm.Fields.GetValueOrDefault(draft)?.RawDraftText;
				if (text == null)
				{
					continue;
				}
				// The text is tried in the current culture first and then in the invariant
				// culture, so "12,5" and "12.5" can both parse; text that fails both is skipped
				// silently.
				if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var result) && !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				{
					continue;
				}
				// An ordinal copy of the committed values is made so the draft number can replace
				// one entry without changing the caller's dictionary.
				Dictionary<string, TemplateParameterValue> draftValues = values.ToDictionary((KeyValuePair<string, TemplateParameterValue> p) => p.Key, (KeyValuePair<string, TemplateParameterValue> p) => p.Value, StringComparer.Ordinal);
				draftValues[draft] = new TemplateNumberValue(result);
				PenHolderModel   penHolderModel = PenHolderParameterResolver.Evaluate(draftValues);
				// Only the first issue tied to this exact field with one of the four listed codes
				// counts; other issues the draft would cause are not reported here.
				TemplateValidationIssue? templateValidationIssue = penHolderModel.Issues.FirstOrDefault((TemplateValidationIssue i) => i.ParameterId == draft && i.Code is "C-PEN-LOCK-SMALL" or "C-PEN-DL-SMALL" or "C-PEN-ROW-SMALL" or "C-PEN-CELL-SHALLOW");
				if (templateValidationIssue != null)
				{
					notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, draft), TemplateIssueText(vm, templateValidationIssue.Code, templateValidationIssue.Message)), "Design.PenHolder.Issue.Draft." + templateValidationIssue.Code));
					// Fixes are computed against the draft values and filtered to the same issue
					// code, so the buttons repair the typed value rather than the committed one.
					foreach (PenHolderFix fix in PenHolderParameterResolver.Fixes(draftValues, penHolderModel).Where((PenHolderFix f) => f.IssueCode == templateValidationIssue.Code))
					{
						AddPenHolderFix(TemplateIssueText(vm, "Fix." + fix.IssueCode, fix.Label) + (fix.Complete ? "" : CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)), fix.Action, "Design.PenHolder.Fix." + fix.IssueCode + "." + Id(fix.Action), fix.Remaining != null ? vm.LocalizeAny(fix.Remaining) : "");
					}
				}
			}
			// At most four model issues become danger notices, which caps the list when many rules
			// fail at once.
			foreach (TemplateValidationIssue issue in model.Issues.Take(4))
			{
				notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, issue.ParameterId), TemplateIssueText(vm, issue.Code, issue.Message)), "Design.PenHolder.Issue." + issue.Code));
			}
			// A stored geometry failure is shown only when the parameter rules pass but the edit
			// session is still invalid, so the rule issues above take precedence.
			if (model.IsValid && edit.State == TemplateEditState.Invalid && _penFailure is var tuple && tuple.HasValue)
			{
				// The detail text is a delegate, evaluated here when the notice is built.
				var (key, detail, corrections) = tuple.GetValueOrDefault();
				notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(vm, key), detail()), "Design.PenHolder.Issue.Geometry"));
				foreach (string correction in corrections)
				{
					AddPenHolderFix(PenHolderFixLabel(correction), correction, "Design.PenHolder.Fix.Geometry." + Id(correction), "");
				}
				// The Locate button for the failed field is added only when PenHolderInContext
				// reports false for it.
				string? failed = key;
				if (failed != null && !PenHolderInContext(failed))
				{
					actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(delegate
					{
						PenHolderLocate(failed);
					}), "Design.PenHolder.Issue.Locate", "ghost"));
				}
			}
			// Fixes for the committed values are added after the draft and geometry fixes, so
			// those appear first.
			foreach (PenHolderFix fix in PenHolderParameterResolver.Fixes(values, model))
			{
				AddPenHolderFix(TemplateIssueText(vm, "Fix." + fix.IssueCode, fix.Label) + (fix.Complete ? "" : CadTexts.Format("PenHolder.Panel.FixIncomplete", fix.RemainingCount)), fix.Action, "Design.PenHolder.Fix." + fix.IssueCode + "." + Id(fix.Action), fix.Remaining != null ? vm.LocalizeAny(fix.Remaining) : "");
			}
			// Only the first issue that names a parameter gets a Locate button; issues without a
			// parameter id are skipped.
			foreach (TemplateValidationIssue issue in model.Issues.Where((TemplateValidationIssue i) => i.ParameterId != null).Take(1))
			{
				actions.Add(new DeskPlateAction(CadTexts["PenHolder.Panel.Locate"], new RelayCommand(delegate
				{
					PenHolderLocate(issue.ParameterId);
				}), "Design.PenHolder.Issue.LocateRule", "ghost"));
			}
			// Notes with code "N-PEN-DORMANT-FIELD" are merged into one warning whose fields are
			// joined by the localized list separator.
			PenHolderNote[] dormantNotes = (from n in model.Notes
				where n.Code == "N-PEN-DORMANT-FIELD"
				select n).ToArray();
			if (dormantNotes.Length != 0)
			{
				notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("PenHolder.Panel.DormantInputs", string.Join(CadTexts["Template.Host.ListSeparator"], from n in dormantNotes
					select TemplateFieldPlace(vm, n.Field))), "Design.PenHolder.Issue.Dormant"));
			}
			// With nothing to report the block is removed instead of being left empty.
			if (notices.Count == 0)
			{
				vm.SetBlock("issues", null);
				return;
			}
			DeskPlateBlockViewModel deskPlateBlockViewModel = PenBlock("issues");
			// The caption switches to the fix wording when at least one action has the "soft"
			// tone, which AddPenHolderFix gives to applicable fix buttons but not to "none"
			// assignments or Locate buttons.
			deskPlateBlockViewModel.Caption = CadTexts[actions.Any((DeskPlateAction a) => a.Tone == "soft") ? "PenHolder.Panel.FixCaption" : "PenHolder.Panel.FixNone"];
			deskPlateBlockViewModel.Notices = notices;
			deskPlateBlockViewModel.Actions = actions;
			vm.SetBlock("issues", deskPlateBlockViewModel);
			// Adds an info notice for the fix label and then one button per assignment, or a
			// single covering-font button for "font:cover".
			void AddPenHolderFix(string label, string penPanelFixAction, string penPanelFixId, string penFixRemaining)
			{
				notices.Add(new DeskPlateNotice(PpNoticeKind.Info, label, penPanelFixId));
				if (penPanelFixAction == "font:cover")
				{
					actions.Add(new DeskPlateAction(CadTexts["Template.Font.UseCoveringFont"], new RelayCommand(delegate
					{
						CorrectPenHolder(penPanelFixAction);
					}), penPanelFixId + ".Use", penFixRemaining != "" ? "ghost" : "soft"));
					return;
				}
				// Splits "set:id=value;id=value" into pairs, dropping empty segments; a pair
				// without '=' gets an empty value.
				foreach (string pair in penPanelFixAction.Replace("set:", "").Split(';', StringSplitOptions.RemoveEmptyEntries))
				{
					string id = pair.Split('=', 2)[0];
					string pairValue = ((pair.Split('=', 2).Length > 1) ? pair.Split('=', 2)[1] : "");
					// Picks the button text: "auto" on a ".hm" id means automatic height; "none"
					// on a ".mode" or ".nt" id means turning off the target named by the id before
					// its last '.'; "false" on "s4.ntOn" or "fitOn" has its own text; anything
					// else shows the field label, taken from the panel when present and otherwise
					// from the resolver, with the value.
					string pairLabel = ((pairValue == "auto" && id.EndsWith(".hm", StringComparison.Ordinal)) ? CadTexts["PenHolder.Panel.FixAutoHeight"] : ((!(pairValue == "none") || (!id.EndsWith(".mode", StringComparison.Ordinal) && !id.EndsWith(".nt", StringComparison.Ordinal))) ? ((pairValue == "false" && id == "s4.ntOn") ? CadTexts["PenHolder.Panel.FixNotchOff"] : ((pairValue == "false" && id == "fitOn") ? CadTexts["PenHolder.Panel.FixFitOff"] : CadTexts.Format("PenHolder.Panel.FixSet", (((_penPanel?.Fields.TryGetValue(id, out var value)) == true) ? value.Label : PenHolderParameterResolver.Label(id)), pairValue))) : CadTexts.Format("PenHolder.Panel.FixLabelOff", PenHolderTargetName(id[..id.LastIndexOf('.')]))));
					actions.Add(new DeskPlateAction(pairLabel, new RelayCommand(delegate
					{
						// The whole fix string is sent with this pair appended again, so it is
						// applied last; for "set:a=1;b=2" the b button sends "set:a=1;b=2;b=2".
						// The id is sanitized, e.g. fix id "F" and pair b=2 give "F..b".
						CorrectPenHolder("set:" + penPanelFixAction.Replace("set:", "") + ";" + id + "=" + pairValue);
					}), Id(penPanelFixId + "." + effectiveEndId(pairValue) + "." + id), pairValue == "none" ? "ghost" : "soft"));
				}
			}
			static string effectiveEndId(string id)
			{
				// A "none" value keeps the id "none"; any other value contributes an empty string
				// (no parameter range type holds an EffectiveWhen text in any part).
				return (id == "none") ? "none" : "";
			}
		}

		/// <summary>
		/// Builds a readable label for a geometry correction string, in the same way as the button
		/// texts in the issues refresh.
		/// </summary>
		private string PenHolderFixLabel(string action)
		{
			if (!(action == "font:cover"))
			{
				// Each assignment becomes one phrase and the phrases are joined with the list
				// separator, so a correction setting two fields yields a two-part label.
				return string.Join(CadTexts["Template.Host.ListSeparator"], action.Replace("set:", "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(delegate(string pair)
				{
					string[] parts = pair.Split('=', 2);
					string id = parts[0];
					string value = ((parts.Length > 1) ? parts[1] : "");
					switch (value)
					{
					case "auto" when id.EndsWith(".hm", StringComparison.Ordinal):
						return CadTexts["PenHolder.Panel.FixAutoHeight"];
					// Unlike the button labels, only ".mode" ids get the turn-off wording here; a
					// "none" on a ".nt" id falls through to the generic set text.
					case "none" when id.EndsWith(".mode", StringComparison.Ordinal):
						return CadTexts.Format("PenHolder.Panel.FixLabelOff", PenHolderTargetName(TargetOf(id)));
					case "false" when id == "s4.ntOn":
						return CadTexts["PenHolder.Panel.FixNotchOff"];
					case "false" when id == "fitOn":
						return CadTexts["PenHolder.Panel.FixFitOff"];
					default:
						return CadTexts.Format("PenHolder.Panel.FixSet", ((_penPanel != null && _penPanel.Fields.TryGetValue(id, out var field)) ? field.Label : PenHolderParameterResolver.Label(id)), value);
					}
				}));
			}
			return CadTexts["Template.Font.UseCoveringFont"];
		}

		/// <summary>
		/// Every block is rebuilt on each call; blocks that do not apply, such as shape-note
		/// outside "S01", are set to null instead of being left stale.
		/// </summary>
		private void RefreshPenHolderStyleBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> currentValues, PenHolderModel effective, CadPartSetTemplateInstance? shown)
		{
			string structureStyle = effective.Structure;
			// The structure note text is looked up by concatenating the structure code into the
			// key, so each structure value needs its own localized entry.
			vm.SetBlock("struct-note", PenNote("struct-note", PpNoticeKind.Info, CadTexts["PenHolder.Panel.Choice.struct." + structureStyle] + CadTexts["PenHolder.Panel.StructRule"]));
			vm.SetBlock("shape-note", (structureStyle == "S01") ? PenNote("shape-note", PpNoticeKind.Info, CadTexts["PenHolder.Panel.Choice.shape." + effective.Shape]) : null);
			// Inner basis picks a single or multi wording depending on whether the structure is
			// "S01"; any other basis uses the outer wording.
			vm.SetBlock("basis-note", PenNote("basis-note", PpNoticeKind.Info, CadTexts[(effective.Basis == "inner") ? ((structureStyle == "S01") ? "PenHolder.Panel.BasisNote.InnerSingle" : "PenHolder.Panel.BasisNote.InnerMulti") : "PenHolder.Panel.BasisNote.Outer"] + CadTexts["PenHolder.Panel.BasisNote.Switch"]));
			DeskPlateBlockViewModel deskPlateBlockViewModel = PenBlock("dims-derived");
			List<DeskPlateLine> lines = [];
			// Derived lines are only listed when the model has an outline; otherwise the block
			// keeps its notices with no lines.
			if (effective.Outline != null)
			{
				if (effective.Basis == "inner")
				{
					lines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.Body"], PenOutlineText(effective), "Design.PenHolder.Derived.Body"));
				}
				else
				{
					// With outer basis the cavity is shown instead of the body: a circle shows
					// only its width, other shapes show width and depth.
					lines.Add(new DeskPlateLine(CadTexts[(structureStyle == "S01") ? "PenHolder.Panel.Cavity" : "PenHolder.Panel.InnerSpan"], (effective.Shape == "circle") ? CadTexts.Format("PenHolder.Panel.CavityCircle", PenMm(effective.Cavity!.Width)) : (PenT2(effective.Cavity!.Width, effective.Cavity.Depth) + " mm"), "Design.PenHolder.Derived.Cavity"));
				}
				if (effective.Shape == "hex")
				{
					lines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.HexVertex"], PenMm(effective.W) + " mm", "Design.PenHolder.Derived.Vertex"));
				}
				if (effective.Cells.Count > 0)
				{
					// A single structure shows the first cell's vertical net; others show the
					// tallest cell height against H.
					if (structureStyle == "S01")
					{
						lines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.VerticalNet"], PenMm(effective.Cells[0].VerticalNet) + " mm", "Design.PenHolder.Derived.VerticalNet"));
					}
					else
					{
						lines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.Highest"], CadTexts.Format("PenHolder.Panel.HighestValue", PenMm(effective.Cells.Max((PenHolderCell c) => c.Height)), PenMm(effective.H)), "Design.PenHolder.Derived.Highest"));
					}
					lines.Add(new DeskPlateLine(CadTexts["PenHolder.Panel.TotalHeight"], PenMm(effective.TotalHeight) + " mm", "Design.PenHolder.Derived.Total"));
				}
			}
			deskPlateBlockViewModel.Lines = lines;
			// Non-"S01" structures get an extra note that per-cell heights are set elsewhere.
			deskPlateBlockViewModel.Notices = ((structureStyle == "S01") ? Array.Empty<DeskPlateNotice>() : [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PenHolder.Panel.HeightsElsewhere"], "Design.PenHolder.Derived.Heights")]);
			vm.SetBlock("dims-derived", deskPlateBlockViewModel);
			DeskPlateBlockViewModel deskPlateBlockViewModel2 = PenBlock("summary");
			deskPlateBlockViewModel2.Lines = ((shown != null) ? PenHolderSummaryLines(shown) : Array.Empty<DeskPlateLine>());
			// Changes are pending when the model input built from the current values differs from
			// the shown parameters; keys ending ".font" are dropped from both sides and keys are
			// sorted ordinally so the hashes do not depend on enumeration order, which means a
			// font change alone never marks the result pending.
			bool pending = shown != null && CadTemplateInstance.Hash(PenHolderModelInput(currentValues, shown.Parameters)
				.Where((KeyValuePair<string, TemplateParameterValue> p) => !p.Key.EndsWith(".font", StringComparison.Ordinal))
				.OrderBy((KeyValuePair<string, TemplateParameterValue> p) => p.Key, StringComparer.Ordinal)) != CadTemplateInstance.Hash(shown.Parameters
				.Where((KeyValuePair<string, TemplateParameterValue> p) => !p.Key.EndsWith(".font", StringComparison.Ordinal))
				.OrderBy((KeyValuePair<string, TemplateParameterValue> p) => p.Key, StringComparer.Ordinal));
			List<DeskPlateNotice> notices = [];
			if (pending)
			{
				// A valid model gives an info notice and an invalid one a warning; the expected
				// envelope size and the shown result version are added only when an envelope
				// exists.
				notices.Add(new DeskPlateNotice(effective.IsValid ? PpNoticeKind.Info : PpNoticeKind.Warning, CadTexts[effective.IsValid ? "PenHolder.Panel.Expected.Pending" : "PenHolder.Panel.Expected.Conflict"] + ((effective.Envelope == null) ? "" : CadTexts.Format("PenHolder.Panel.Expected.Value", PenT3(effective.Envelope.Width, effective.Envelope.Depth, effective.Envelope.Height), shown?.ResultVersion)), "Design.PenHolder.Summary.Expected"));
			}
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", PenHolderParameterResolver.F(90.0)), "Design.PenHolder.Summary.DefaultRule"));
			// The reference note appears for any "refKind" other than "none".
			if (PenHolderParameterResolver.E(currentValues, "refKind") != "none")
			{
				notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PenHolder.Panel.ReferenceNote"], "Design.PenHolder.Summary.Reference"));
			}
			deskPlateBlockViewModel2.Notices = notices;
			vm.SetBlock("summary", deskPlateBlockViewModel2);
			DeskPlateBlockViewModel deskPlateBlockViewModel3 = PenBlock("fit-note");
			deskPlateBlockViewModel3.Lines = Array.Empty<DeskPlateLine>();
			deskPlateBlockViewModel3.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts[PenHolderParameterResolver.B(currentValues, "fitOn") ? "PenHolder.Panel.FitOn" : "PenHolder.Panel.FitOff"], "Design.PenHolder.Fit.Rule")];
			vm.SetBlock("fit-note", deskPlateBlockViewModel3);
			DeskPlateBlockViewModel deskPlateBlockViewModel4 = PenBlock("measure-figure");
			// The figure uses the effective model when it has geometry and otherwise re-evaluates
			// the shown parameters, so the last built shape stays visible while the current input
			// cannot produce one.
			PenHolderModel?   penHolderModel = (effective.HasGeometry ? effective : ((shown == null) ? null : PenHolderParameterResolver.Evaluate(shown.Parameters)));
			if (penHolderModel?.Outline != null)
			{
				deskPlateBlockViewModel4.Figure = PenMeasureFigure(penHolderModel, out Avalonia.Media.Geometry accent);
				deskPlateBlockViewModel4.FigureAccent = accent;
				deskPlateBlockViewModel4.FigureCaption = CadTexts["PenHolder.Panel.Measure.Caption"];
				// The body and cavity lines are always listed; the envelope line follows only when
				// the model has an envelope.
				IEnumerable<DeskPlateLine> second = new DeskPlateLine[2]
				{
					new DeskPlateLine(CadTexts["PenHolder.Panel.Body"], PenT2(penHolderModel.Outer.Width, penHolderModel.Outer.Depth) + " mm", "Design.PenHolder.Measure.Body"),
					new DeskPlateLine(CadTexts[(penHolderModel.Structure == "S01") ? "PenHolder.Panel.Cavity" : "PenHolder.Panel.InnerSpan"], PenT2(penHolderModel.Cavity!.Width, penHolderModel.Cavity.Depth) + " mm", "Design.PenHolder.Measure.Cavity")
				};
				PenHolderEnvelope? envelope = penHolderModel.Envelope;
				DeskPlateLine[] second2;
				if (envelope != null)
				{
					IEnumerable<DeskPlateLine> first = new DeskPlateLine[1] { new DeskPlateLine(CadTexts["PenHolder.Panel.Envelope"], PenT2(envelope.Width, envelope.Depth) + " mm", "Design.PenHolder.Measure.Envelope") };
					second2 = first.ToArray();
				}
				else
				{
					second2 = new DeskPlateLine[0];
				}
				deskPlateBlockViewModel4.Lines = second.Concat(second2).ToArray();
				vm.SetBlock("measure-figure", deskPlateBlockViewModel4);
			}
			else
			{
				// Without an outline the figure block is removed.
				vm.SetBlock("measure-figure", null);
			}
		}
	}
}
