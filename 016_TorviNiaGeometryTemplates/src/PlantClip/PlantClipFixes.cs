/*
 * Suggests parameter changes that would clear one reported clip issue, and previews switching to
 * another style. For chooses candidate edits from the issue's prototype. Some are fixed toggles.
 * Others come from Sweep, which steps one numeric field until re-evaluation no longer shows the
 * issue or any new error. Validate then re-evaluates every candidate, drops failures and
 * duplicates, and ranks the rest. StyleSwitch compares cached evaluations before and after the
 * style change and reports errors still left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip
{
	public static class PlantClipFixes
	{
		/// <summary>
		/// Upper bound on how many ranked fixes Validate returns.
		/// </summary>
		public const int Maximum = 4;

		public static IReadOnlyList<PlantClipFix> For(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantClipModel model, PlantClipIssue issue, PlantClipDevice? device = null, IReadOnlyDictionary<string, string>? raw = null, CancellationToken token = default)
		{
			ArgumentNullException.ThrowIfNull(values);
			ArgumentNullException.ThrowIfNull(model);
			ArgumentNullException.ThrowIfNull(issue);
			// Error prototypes already present before any change; a swept value is rejected if it
			// brings in an error prototype outside this set.
			HashSet<string> err0 = model.Errors.Select(x => x.Proto).ToHashSet(StringComparer.Ordinal);
			var list = new List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)>();
			// Every candidate is evaluated with the caller's device, raw inputs and token,
			// uncached.
			PlantClipModel Ev(IReadOnlyDictionary<string, TemplateParameterValue> v) => PlantClipEvaluator.Evaluate(v, device, raw, token);
			double N(string k) => PlantClipParameterResolver.N(values, k);
			void Add(string code, string[] args, params (string Key, TemplateParameterValue Value)[] changes) { list.Add((code, args, changes.ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal))); }
			// Walks one field from its current value in direction dir, at most lim steps, and
			// proposes the first value that passes. For example, c.Dc at 10 with step 1.0 and dir
			// +1 tries 11, 12 and so on up to 50. An unknown key adds nothing.
			void Sweep(string key, int dir, int lim, double? step = null)
			{
				if (!PlantClipParameterResolver.Known(values, key))
					return;
				double stp = step ?? PlantClipTemplateDefinition.FieldStep(key);
				double x = N(key);
				(double mn, double mx) = PlantClipTemplateDefinition.FieldRange(key);
				for (int i = 0; i < lim; i++)
				{
					token.ThrowIfCancellationRequested();
					// Rounding to six decimals stops repeated 0.1 steps from building up binary
					// error in the proposed value.
					x = Math.Round(x + dir * stp, 6);
					// Stepping outside the field's range, with 1e-9 slack, ends the sweep with no
					// proposal.
					if (x < mn - 1e-9 || x > mx + 1e-9)
						return;
					List<PlantClipIssue> entries = Ev(PlantClipParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> { [key] = new TemplateNumberValue(x) })).Entries;
					// Only errors and entries of the issue's own prototype matter here. The step
					// fails if the issue appears at any level, or if an error prototype appears
					// that was absent before.
					List<PlantClipIssue> primary = [.. entries.Where(x => x.Level == "error" || x.Proto == issue.Proto)];
					if (primary.Any(x => x.Proto == issue.Proto) || primary.Any(x => x.Level == "error" && !err0.Contains(x.Proto)))
						continue;
					// Returning after the first pass makes the proposal the smallest change found
					// in that direction.
					Add("Fix.seek", [PlantClipParameterResolver.Label(key), PlantClipParameterResolver.R(x)], (key, new TemplateNumberValue(x)));
					return;
				}
			}
			string mode = PlantClipParameterResolver.Mode(values), style = model.Style;
			// Which field pair is swept, and by how much, depends on mode: direct mode uses
			// c.Dc/c.Dp in steps of 1.0, other modes use c.gs/c.gp in steps of 0.1.
			string dC = mode == "direct" ? "c.Dc" : "c.gs", dP = mode == "direct" ? "c.Dp" : "c.gp";
			double step1 = mode == "direct" ? 1.0 : 0.1;
			// Reducing c.k is tried only when the style is not S03 and c.k is known and positive.
			bool hasK = style != "S03" && PlantClipParameterResolver.Known(values, "c.k") && N("c.k") > 0;
			// Within each case, the order of candidates is the tie-break order in Validate's
			// ranking.
			switch (issue.Proto)
			{
				case "derive":
				{
					// Takes c.Dc and c.Dp from the mode switch's changes when they are numbers
					// there, otherwise from the current values, and proposes the whole switch as
					// one fix.
					PlantClipModeSwitch sw = PlantClipParameterResolver.ModeSwitch(values, "direct");
					double a = sw.Changes.TryGetValue("c.Dc", out TemplateParameterValue? x) && x is TemplateNumberValue m1 ? m1.Value : N("c.Dc"), b = sw.Changes.TryGetValue("c.Dp", out TemplateParameterValue? y) && y is TemplateNumberValue m2 ? m2.Value : N("c.Dp");
					list.Add(("Fix.C-PCL-DERIVE", [PlantClipParameterResolver.R(a), PlantClipParameterResolver.R(b)], new Dictionary<string, TemplateParameterValue>(sw.Changes, StringComparer.Ordinal)));
					break;
				}
				case "plantPen":
				case "nodePen":
				case "nodeTouch":
					Sweep(dC, 1, 40, step1);
					if (hasK)
						Sweep("c.k", -1, 100, .1);
					Add("Fix.unusePlant", [], ("r.use", new TemplateBooleanValue(false)));
					break;
				case "goalEdge":
				case "goalUnmet":
					Sweep(dC, 1, 40, step1);
					if (hasK)
						Sweep("c.k", -1, 100, .1);
					break;
				case "capPen":
				case "stakePen":
				case "capTouch":
				case "stakeSeat":
					// Proposes copying k.P0 into c.P only when k.use is on and the two differ by
					// more than 1e-9.
					if (PlantClipParameterResolver.B(values, "k.use") && Math.Abs(N("k.P0") - N("c.P")) > 1e-9)
						Add("Fix.pToP0", [PlantClipParameterResolver.R(N("k.P0"))], ("c.P", new TemplateNumberValue(N("k.P0"))));
					Sweep(dP, 1, 40, step1);
					Add("Fix.unuseStake", [], ("k.use", new TemplateBooleanValue(false)));
					break;
				case "cavTouch":
				case "cavMerge":
				case "earShort":
				case "notchMerge":
				case "notchTouch":
					Sweep("c.P", 1, 60);
					break;
				case "slotTouch":
				case "slotOverlap":
					Sweep("c.P", 1, 60);
					Sweep("s.res", -1, 30, .1);
					Sweep("s.H", -1, 10, .1);
					break;
				case "strapCross":
					Sweep("c.P", 1, 60);
					break;
				case "earTall":
					Sweep("c.eh", -1, 30);
					break;
				case "bandOver":
					Sweep("s.W", -1, 60, .1);
					Sweep("c.b", 1, 40);
					break;
				case "seatThin":
					Sweep("c.hs", 1, 40);
					break;
				case "ribBig":
				case "closePen":
					// If the downward sweep also reaches 0, Validate drops it as a duplicate of
					// this fix.
					Add("Fix.ribZero", [], ("c.k", new TemplateNumberValue(0)));
					Sweep("c.k", -1, 200, .1);
					break;
				case "strapWide":
					Sweep("s.W", 1, 60, .1);
					break;
				case "strapThick":
					Sweep("s.H", 1, 60, .1);
					break;
				case "headBlock":
					Add("Fix.headTail", [], ("t.ord", new TemplateEnumValue("tail")));
					Sweep("s.W", 1, 60, .1);
					Sweep("s.H", 1, 60, .1);
					break;
				case "lenShort":
				{
					List<double> needs = model.Loops.Where(l => l.Lneed is not null).Select(l => l.Lneed!.Value).ToList();
					if (needs.Count > 0)
					{
						// The largest loop need is rounded up. The 1e-9 stops tiny float excess
						// from adding a unit: 120.3 gives 121, but 120.0000000004 gives 120.
						double la = Math.Ceiling(needs.Max() - 1e-9);
						// The length is proposed only if it fits under the upper end of t.La's
						// range, and it also sets the field's SetId flag to true.
						if (la <= PlantClipTemplateDefinition.FieldRange("t.La").Item2)
							Add("Fix.lenShort", [PlantClipParameterResolver.R(la, 0)], ("t.La", new TemplateNumberValue(la)), (PlantClipTemplateDefinition.SetId("t.La"), new TemplateBooleanValue(true)));
					}
					break;
				}
				case "strapHit":
				case "headSpace":
					if (PlantClipParameterResolver.B(values, "ob.use"))
						Add("Fix.unuseOb", [], ("ob.use", new TemplateBooleanValue(false)));
					break;
				case "strapStake":
					Sweep(dP, 1, 40, step1);
					break;
				case "plantSeat":
					Add("Fix.unusePlant", [], ("r.use", new TemplateBooleanValue(false)));
					break;
				case "strapPlant":
					if (style == "S03")
						Add("Fix.loose", [], ("t.pm", new TemplateEnumValue("loose")));
					Sweep(dC, 1, 40, step1);
					break;
				case "pathHit":
					// A path hit reported against ob.y0 is fixed by turning off ob.use. Other path
					// hits are handled by sweeping.
					if (issue.Field == "ob.y0")
						Add("Fix.unuseObPath", [], ("ob.use", new TemplateBooleanValue(false)));
					else
					{
						Sweep(dC, 1, 40, step1);
						if (style == "S01")
							Sweep("c.eh", -1, 30);
					}
					break;
				case "growBlocked":
					if (style == "S01")
						Sweep("c.eh", -1, 30);
					Sweep(dC, 1, 40, step1);
					break;
			}
			return Validate(values, model, issue, list, v => Ev(v), token);
		}

		/// <summary>
		/// Re-evaluates each candidate in list order and keeps those that clear the issue without
		/// bringing in a new error prototype.
		/// </summary>
		private static List<PlantClipFix> Validate(IReadOnlyDictionary<string, TemplateParameterValue> values, PlantClipModel model, PlantClipIssue issue, List<(string Code, string[] Args, Dictionary<string, TemplateParameterValue> Changes)> candidates, Func<IReadOnlyDictionary<string, TemplateParameterValue>, PlantClipModel> eval, CancellationToken token)
		{
			HashSet<string> before = model.Errors.Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
			HashSet<string> warnBefore = model.Entries.Where(n => n.Level == "warn").Select(n => n.Proto).ToHashSet(StringComparer.Ordinal);
			HashSet<string> seen = new(StringComparer.Ordinal);
			var valid = new List<(PlantClipFix Fix, int Order)>();
			for (int i = 0; i < candidates.Count; i++)
			{
				token.ThrowIfCancellationRequested();
				(string code, string[]? pargs, Dictionary<string, TemplateParameterValue> changes) = candidates[i];
				// A candidate with a NaN or infinite number is skipped without being evaluated.
				if (changes.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value)))
					continue;
				// The key-sorted "key=value" string makes two candidates with identical changes
				// count as one, so only the earlier is kept.
				if (!seen.Add(string.Join(";", [.. changes.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)])))
					continue;
				PlantClipModel after = eval(PlantClipParameterResolver.Apply(values, changes));
				List<PlantClipIssue> errAfter = [.. after.Errors];
				// The issue still counts as present at error level or at its own level. For the
				// "range" prototype, only an entry on the same field counts, so fixing one range
				// issue may leave range issues on other fields.
				if (after.Entries.Any(x => (x.Level == "error" || x.Level == issue.Level) && x.Proto == issue.Proto && (x.Field == issue.Field || x.Proto != "range")))
					continue;
				if (errAfter.Any(x => !before.Contains(x.Proto)))
					continue;
				// Up to two warnings, distinct by code, whose prototypes are new are attached so
				// the caller can show what the fix costs.
				PlantClipIssue[] newWarn = [.. after.Entries.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Proto)).DistinctBy(n => n.Code).Take(2)];
				valid.Add((new PlantClipFix(issue.Code, issue.Field ?? "", code, pargs, PlantClipParameterResolver.Phrase(code, [.. pargs]), changes, errAfter.Count, [.. newWarn.Select(n => n.Code)], [.. newWarn.Select(n => n.Head)]), i));
			}
			// Fixes that leave no errors come first, then the rest in candidate order. For
			// example, candidates with 2, 0 and 0 remaining errors come out as the second, third,
			// then first.
			return [.. valid.OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Order).Select(x => x.Fix).Take(Maximum)];
		}

		/// <summary>
		/// Builds a preview of changing the style to `to`: the title, description lines, switched
		/// values, whether the result has no errors, the member plan, and the remaining error
		/// summaries.
		/// </summary>
		public static PlantClipStyleSwitch StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to, PlantClipDevice? device = null, CancellationToken token = default)
		{
			ArgumentNullException.ThrowIfNull(values);
			string from = PlantClipParameterResolver.Style(values);
			Dictionary<string, TemplateParameterValue> switched = PlantClipParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) });
			// Both evaluations go through the cache with null raw input, unlike For.
			PlantClipModel before = PlantClipEvaluator.EvaluateCached(values, device, null, token), after = PlantClipEvaluator.EvaluateCached(switched, device, null, token);
			List<string> lines = PlantClipParameterResolver.SwitchLines(values, to);
			// The envelope size line is added only when both models have an envelope.
			if (before.Envelope != null && after.Envelope != null)
				lines.Add(PlantClipParameterResolver.Phrase("switch.envelope", PlantClipParameterResolver.Size(before.EnvelopeSize), PlantClipParameterResolver.Size(after.EnvelopeSize)));
			List<string> issues = [.. after.Errors.Select(i => i.Message.Split("；")[0])];
			lines.Add(issues.Count > 0 ? PlantClipParameterResolver.Phrase("switch.todo", string.Join("；", issues.Take(2))) : PlantClipParameterResolver.Phrase("switch.ok"));
			return new(PlantClipParameterResolver.SwitchTitle(from, to), lines, switched, issues.Count == 0, PlantClipParameterResolver.MemberPlan(from, to), issues);
		}
	}
}
