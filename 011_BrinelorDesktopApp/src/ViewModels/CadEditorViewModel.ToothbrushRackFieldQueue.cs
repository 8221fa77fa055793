/*
 * Handles an edit to one toothbrush-rack template field from the settings panel and runs
 * overlapping edits one after another through a chain of per-click steps. Each call builds a
 * ToothbrushRackStep that snapshots the current and pre-click values, decides whether it must wait
 * behind the previous step, and holds the edit session until the step registers. Switch fields
 * compute a proposed change from the prior values and may ask the user first; the step then either
 * restores the field or merges the change. After its turn the step writes updates plus derived
 * values, refreshes position, choices and panel, and schedules a build. Whatever the exit, the
 * finally block drops its queue entry, completes its task and releases its hold.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

	public sealed partial class CadEditorViewModel : ObservableObject
	{
		/// <summary>
		/// Panel the current edit targets; steps compare their own panel against it by reference to
		/// detect that they were superseded.
		/// </summary>
		private TemplateSettingsViewModel? _tbrPanel;
		/// <summary>
		/// Completion task of the most recently queued step; each new queued step records it as its
		/// earlier step and puts its own task here, forming a chain.
		/// </summary>
		private Task? _tbrStepQueue;
		/// <summary>
		/// Counter shared by all fields that makes hold names unique; with the counter at 2, a
		/// click on "style" gets the hold "style#3".
		/// </summary>
		private long _tbrHoldSerial;
		/// <summary>
		/// Copied into every step and compared in Superseded, so a step created under an older
		/// value stops without applying anything.
		/// </summary>
		private long _tbrQueueGeneration;
		/// <summary>
		/// While set, field handling returns at once without creating a step.
		/// </summary>
		private bool _tbrUpdating;
		/// <summary>
		/// Stored as a function, so the note text is built only when it is invoked, from values
		/// captured by the branch that set it.
		/// </summary>
		private Func<string>? _tbrNote;
		/// <summary>
		/// Snapshot of all values taken right after a step applies its updates.
		/// </summary>
		private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? _tbrPriorInput;

		/// <summary>
		/// Optional clickBefore supplies the pre-click values; otherwise they are derived from the
		/// current values. Runs asynchronously, and later clicks can start before earlier ones
		/// finish, so every await is followed by a turn or supersession check.
		/// </summary>
		async Task HandleToothbrushRackFieldCoreAsync(string field, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
		{
			if (_tbrUpdating || _tbrEdit is null || _tbrPanel is null) return;

			var step = new ToothbrushRackStep { owner = this, field = field, edit = _tbrEdit, vm = _tbrPanel };
			step.values = ToothbrushRackValues();
			// A given clickBefore is copied with ordinal keys, so later edits to the caller's
			// dictionary do not reach the step.
			step.before = clickBefore is null
				? ToothbrushRackInputBeforeClick(step.values)
				: new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(clickBefore, StringComparer.Ordinal);
			// The base field name is what the draft is cleared and resolved under in
			// WaitTurnAsync.
			step.draftField = TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.BaseOf(field);
			_tbrLastFieldGroup = ToothbrushRackFieldGroup(step.draftField, _tbrLastFieldGroup);
			step.structural = IsToothbrushRackStructuralField(field);
			// A step queues only when the session is applied, the field is structural or a step is
			// pending, and the field is multi-valued or really changed; clicking "style" to its
			// current value on a non-structural, non-multi field does not queue.
			step.queued = step.edit.IsApplied
				&& (step.structural || ToothbrushRackStepPending(step.edit, step.before))
				&& (IsToothbrushRackMultiField(field)
					|| (step.before.TryGetValue(field, out var now) && !object.Equals(now, step.values[field])));
			step.earlier = step.queued ? _tbrStepQueue : null;
			// Continuations run asynchronously, so completing this task in finally does not run
			// the next step inline inside this one.
			var done = step.queued ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
			step.token = new object();
			step.hold = field + "#" + (++_tbrHoldSerial).ToString();
			step.generation = _tbrQueueGeneration;
			if (done is not null)
			{
				// The chain tail is replaced before any await, so a click arriving during this
				// step's dialog queues behind it.
				_tbrStepQueue = done.Task;
				// Only steps whose pre-click changes are non-empty get an entry; later steps fold
				// these before-values in WaitTurnAsync.
				var (stepBefore, stepAfter) = ToothbrushRackStepChanges(field, step.before, step.values);
				if (stepBefore.Count > 0)
					_tbrQueuedSteps.Add((step.token, field, stepBefore, stepAfter));
				step.edit.HoldStep(step.hold);
			}
			// A commit of the pre-click values starts immediately, but only when nothing earlier
			// is still running; otherwise the earlier step's turn covers it.
			step.priorCommit = step.queued && (step.earlier is null || step.earlier.IsCompleted) && NeedsToothbrushRackPriorCommit(step.edit, step.before)
				? RebuildToothbrushRackAsync(step.before)
				: null;
			step.registered = false;
			step.queuedField = field;

			try
			{
				// Fields for which ToothbrushRackSwitchMayConfirm holds wait later, after their
				// dialog, so the user can answer while earlier steps still run; all other fields
				// wait here first.
				if (!ToothbrushRackSwitchMayConfirm(field) && !await step.WaitTurnAsync()) return;

				// Collects only keys whose value differs from step.values, since every write goes
				// through MergeInto.
				var updates = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
				var baseField = ToothbrushRackBaseField(field);
				switch (field)
				{
					case "style" when step.Changed():
					{
						// The resolver runs on the thread pool against the values with "style" put
						// back, so the change describes the move from the old style to the new
						// one.
						var to = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, "style");
						var prior = step.PriorValues();
						var change = await Task.Run(() => TorviNia.Core.Templates.ToothbrushRackParameterResolver.StyleSwitch(prior, to));
						// A superseded step skips the dialog and counts as not confirmed.
						var confirmed = !step.Superseded()
							&& await AskToothbrushRackAsync(
								CadTexts.Format("ToothbrushRack.StyleChange.Title", ToothbrushRackChoiceName("style", change.From), ToothbrushRackChoiceName("style", to)),
								CadTexts.Format("ToothbrushRack.StyleChange.Body", _tbrName),
								"confirm", CadTexts["ToothbrushRack.StyleChange.Confirm"], Array.Empty<(string, string, string)>(), ToothbrushRackStyleDetails(change), true, null) == "confirm";
						// The turn is taken after the dialog, so any restore or merge happens only
						// after earlier steps have finished.
						if (!await step.WaitTurnAsync()) return;
						if (!confirmed)
						{
							// Cancelling puts the field back to its pre-click value unless a newer
							// step owns the panel.
							if (!step.Superseded()) await RestoreToothbrushRackFieldAsync(field, step.before);
							return;
						}
						if (step.Superseded()) return;
						step.MergeInto(change.Draft, updates);
						// The note captures the target, prior values and change computed here, not
						// the values at display time.
						_tbrNote = () => ToothbrushRackStyleNote(to, prior, change);
						break;
					}
					case "rk.form" when step.Changed():
					{
						// Same flow as the style switch, using the rack form resolver and form
						// details.
						var to = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, "rk.form");
						var prior = step.PriorValues();
						var change = await Task.Run(() => TorviNia.Core.Templates.ToothbrushRackParameterResolver.FormSwitch(prior, to));
						var confirmed = !step.Superseded()
							&& await AskToothbrushRackAsync(
								CadTexts.Format("ToothbrushRack.FormChange.Title", ToothbrushRackChoiceName("rk.form", change.From), ToothbrushRackChoiceName("rk.form", to)),
								CadTexts.Format("ToothbrushRack.FormChange.Body", _tbrName),
								"confirm", CadTexts["ToothbrushRack.FormChange.Confirm"], Array.Empty<(string, string, string)>(), ToothbrushRackFormDetails(change), true, null) == "confirm";
						if (!await step.WaitTurnAsync()) return;
						if (!confirmed)
						{
							if (!step.Superseded()) await RestoreToothbrushRackFieldAsync(field, step.before);
							return;
						}
						if (step.Superseded()) return;
						step.MergeInto(change.Draft, updates);
						_tbrNote = () => ToothbrushRackFormNote(to, prior);
						break;
					}
					case "per" when step.Changed():
					{
						var per = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, "per");
						var prior = step.PriorValues();
						// Switching to "each" needs no dialog; any other value asks which
						// position's settings all positions should share.
						if (per == "each")
						{
							if (!await step.WaitTurnAsync()) return;
							if (step.Superseded()) return;
							var each = TorviNia.Core.Templates.ToothbrushRackParameterResolver.PerSwitch(prior, "each", null);
							step.MergeInto(each.Changes, updates);
							// Labels are built now from the prior values, so the note names the
							// positions as they were before the switch.
							var listed = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], TorviNia.Core.Templates.ToothbrushRackParameterResolver.ActiveIds(prior).Select(id => TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, id)));
							_tbrNote = () => ToothbrushRackEachNote(listed);
						}
						else
						{
							// A null source, from a cancelled dialog or a superseded step, leads
							// to restoring the field below.
							var source = step.Superseded() ? null : await AskToothbrushRackMergeAsync(prior);
							if (!await step.WaitTurnAsync()) return;
							if (source is null)
							{
								if (!step.Superseded()) await RestoreToothbrushRackFieldAsync(field, step.before);
								return;
							}
							if (step.Superseded()) return;
							var same = TorviNia.Core.Templates.ToothbrushRackParameterResolver.PerSwitch(prior, "same", source);
							step.MergeInto(same.Changes, updates);
							var label = TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, source);
							_tbrNote = () => ToothbrushRackSameNote(prior, label);
						}
						break;
					}
					// A basis switch can be refused (Ok false); the user then sees the reason with
					// a single keep button and the field is restored.
					case "layBy" or "c.by" when step.Changed():
					{
						var to = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, field);
						var prior = step.PriorValues();
						var change = field == "layBy"
							? TorviNia.Core.Templates.ToothbrushRackParameterResolver.LayoutBasisSwitch(prior, to)
							: TorviNia.Core.Templates.ToothbrushRackParameterResolver.CellBasisSwitch(prior, to);
						if (!change.Ok)
						{
							if (!step.Superseded())
								await AskToothbrushRackAsync(CadTexts["ToothbrushRack.Basis.RejectTitle"], ToothbrushRackBasisText(change), "keep", CadTexts["ToothbrushRack.Basis.Keep"], Array.Empty<(string, string, string)>(), null, true, null);
							if (!await step.WaitTurnAsync()) return;
							if (!step.Superseded()) await RestoreToothbrushRackFieldAsync(field, step.before);
							return;
						}
						if (!await step.WaitTurnAsync()) return;
						if (step.Superseded()) return;
						step.MergeInto(change.Changes, updates);
						_tbrNote = () => ToothbrushRackBasisText(change);
						break;
					}
					default:
						if (baseField == "hm" && step.Changed())
						{
							var to = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, field);
							var prior = step.PriorValues();
							// The position comes from the field name when it carries one, else
							// from the currently shown position.
							var position = TorviNia.Core.Templates.ToothbrushRackTemplateDefinition.PositionOf(field) ?? _tbrPosition;
							var change = TorviNia.Core.Templates.ToothbrushRackParameterResolver.HoleModeSwitch(prior, position, to);
							if (!change.Ok)
							{
								if (!step.Superseded())
									await AskToothbrushRackAsync(CadTexts["ToothbrushRack.Basis.RejectTitle"], ToothbrushRackBasisText(change), "keep", CadTexts["ToothbrushRack.Basis.Keep"], Array.Empty<(string, string, string)>(), null, true, null);
								if (!await step.WaitTurnAsync()) return;
								if (!step.Superseded()) await RestoreToothbrushRackFieldAsync(field, step.before);
								return;
							}
							if (!await step.WaitTurnAsync()) return;
							if (step.Superseded()) return;
							step.MergeInto(change.Changes, updates);
							_tbrNote = () => ToothbrushRackBasisText(change);
						}
						else if (baseField == "use" && step.Changed())
						{
							var useKey = TorviNia.Core.Templates.ToothbrushRackParameterResolver.B(step.values, field) ? "ToothbrushRack.Host.UseOn" : "ToothbrushRack.Host.UseOff";
							_tbrNote = () => CadTexts[useKey];
						}
						else if ((field is "lay" or "dst.mode" || baseField is "mm" or "sec" or "ho") && step.Changed())
						{
							var choice = TorviNia.Core.Templates.ToothbrushRackParameterResolver.E(step.values, field);
							_tbrNote = () => ToothbrushRackChoiceNote(field, choice);
						}
						break;
				}

				// Covers branches that never waited; once registered the wait returns true
				// immediately.
				if (!await step.WaitTurnAsync() || step.Superseded()) return;
				// Derived values are computed from step.values with the updates overlaid, and
				// MergeInto keeps only derived keys that differ from step.values.
				var merged = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(step.values, StringComparer.Ordinal);
				foreach (var (key, value) in updates) merged[key] = value;
				step.MergeInto(TorviNia.Core.Templates.ToothbrushRackParameterResolver.SyncDerived(merged), updates);
				if (updates.Count > 0) SetToothbrushRackValues(updates);
				_tbrPriorInput = ToothbrushRackValues();
				// Applied values can move the current position, for example when its slot no
				// longer exists, so bindings are notified only on a real change.
				var current = TorviNia.Core.Templates.ToothbrushRackParameterResolver.CurrentPosition(_tbrPriorInput, _tbrPosition);
				if (current != _tbrPosition)
				{
					_tbrPosition = current;
					OnPropertyChanged(nameof(ToothbrushRackPosition));
				}
				// Style and form switches change which choices and group labels apply.
				if (field is "style" or "rk.form")
				{
					FillToothbrushRackStyleChoices(step.vm);
					RefreshToothbrushRackGroupLabels(step.vm);
				}
				step.vm.RefreshResolution();
				RefreshToothbrushRackPanel();
				ScheduleToothbrushRackBuild();
			}
			finally
			{
				// Runs on every exit, including cancels and supersession, so no queue entry, chain
				// task or hold is left behind.
				_tbrQueuedSteps.RemoveAll(step.IsOwnEntry);
				done?.TrySetResult();
				step.edit.ReleaseStep(step.hold);
			}
		}

		partial class ToothbrushRackStep
		{
			public CadEditorViewModel owner;
			public string field;
			public bool queued;
			public TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit;
			public TemplateSettingsViewModel vm;
			public Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values;
			/// <summary>
			/// Values before the click, used for restores, change detection and the prior-value
			/// views.
			/// </summary>
			public Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before;
			public string hold;
			/// <summary>
			/// Previous chain task captured at creation; cleared once awaited.
			/// </summary>
			public System.Threading.Tasks.Task earlier;
			/// <summary>
			/// Identity object that marks this step's entry in the queued-steps list.
			/// </summary>
			public object token;
			public string draftField;
			public bool structural;
			public long generation;
			/// <summary>
			/// Commit of the pre-click values started at creation; awaited and cleared by the first
			/// WaitTurnAsync call.
			/// </summary>
			public System.Threading.Tasks.Task priorCommit;
			/// <summary>
			/// Set by the first completed WaitTurnAsync; later calls return true without waiting
			/// again.
			/// </summary>
			public bool registered;
			public string queuedField;

			/// <summary>
			/// The step is superseded once the edit session or panel was replaced, or the queue
			/// generation moved on since it was created.
			/// </summary>
			internal bool Superseded() =>
				!ReferenceEquals(edit, owner._tbrEdit) || !ReferenceEquals(vm, owner._tbrPanel) || generation != owner._tbrQueueGeneration;

			/// <summary>
			/// Waits for this step's turn in the queue and registers it once: after the earlier
			/// commit and the earlier step, rebuilds on the folded queued values when needed, then
			/// resolves the draft, ends a structural edit and releases the hold. False when
			/// superseded while waiting.
			/// </summary>
			internal async System.Threading.Tasks.Task<bool> WaitTurnAsync()
			{
				if (registered) return true;
				if (queued)
				{
					if (priorCommit is not null)
					{
						// Fields are cleared before awaiting, so a repeated call never awaits the
						// same task twice.
						var prior = priorCommit; priorCommit = null; await prior;
						if (Superseded()) return false;
					}
					if (earlier is not null && !earlier.IsCompleted)
					{
						var waiting = earlier; earlier = null; await waiting;
						if (Superseded()) return false;
					}
					// Folds queued before-values from this step's entry to the end, last to first,
					// so the earliest entry wins; with entries 1 and 2 both setting "H", entry 1's
					// value stays. With no own entry the index is -1 and all entries are folded.
					var merged = owner.ToothbrushRackValues();
					var start = owner._tbrQueuedSteps.FindIndex(IsOwnEntry);
					for (var q = owner._tbrQueuedSteps.Count - 1; q >= Math.Max(start, 0); q--)
						foreach (var (key, value) in owner._tbrQueuedSteps[q].Item3) merged[key] = value;
					// A single-value field without its own entry is put back to its pre-click
					// value, so the rebuild shows the state before this click.
					if (start < 0 && !IsToothbrushRackMultiField(field) && before.TryGetValue(field, out var priorValue)) merged[field] = priorValue;
					// Rebuilding on the folded values puts the session in the state before this
					// and later queued clicks; values are re-read afterwards.
					if ((start >= 0 || !IsToothbrushRackMultiField(field)) && NeedsToothbrushRackPriorCommit(edit, merged))
					{
						await owner.RebuildToothbrushRackAsync(merged);
						if (Superseded()) return false;
					}
					values = owner.ToothbrushRackValues();
				}
				registered = true;
				// The draft is cleared, then resolved; a structural step also ends the session's
				// edit before the hold is released.
				edit.ChangeDraft(draftField, null);
				edit.ResolveDraft(draftField);
				if (structural) edit.EndEdit();
				owner._tbrLastStepStructural = structural;
				edit.ReleaseStep(hold);
				return true;
			}

			/// <summary>The switch field differs from its value before the click.</summary>
			internal bool Changed() =>
				before.TryGetValue(field, out var was) && values.TryGetValue(field, out var now) && !Equals(was, now);

			/// <summary>The current values with this field put back to its value before the click.</summary>
			internal Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> PriorValues()
			{
				// With values {style: B, H: 80} and before {style: A}, the result is {style: A, H:
				// 80}.
				var prior = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
				if (before.TryGetValue(field, out var was)) prior[field] = was;
				return prior;
			}

			/// <summary>Adds only keys that are new or differ from the current values.</summary>
			internal void MergeInto(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> changes,
				Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> updates)
			{
				// A change equal to the current value is dropped, so updates holds only real
				// differences.
				foreach (var (key, value) in changes)
					if (!values.TryGetValue(key, out var current) || !Equals(current, value))
						updates[key] = value;
			}

			/// <summary>
			/// Matches by reference on the token, so entries from other steps on the same field are
			/// not touched.
			/// </summary>
			internal bool IsOwnEntry((object Token, string Field, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>) entry)
				=> ReferenceEquals(entry.Token, token);
		}

		/// <summary>
		/// Yields the members line in count form only when member counts differ, then one line per
		/// retired and per added role, the shared line, dormant groups if any, the size line when
		/// both envelopes exist, and the result line.
		/// </summary>
		System.Collections.Generic.IEnumerable<DeskPlateLine> ToothbrushRackStyleDetails(TorviNia.Core.Templates.ToothbrushRackStyleChange change)
		{
			yield return new(CadTexts["ToothbrushRack.StyleChange.Members"], change.MembersFrom.Count != change.MembersTo.Count
				? CadTexts.Format("ToothbrushRack.StyleChange.MembersCount", ToothbrushRackRoleNames(change.MembersFrom), ToothbrushRackRoleNames(change.MembersTo), change.MembersFrom.Count, change.MembersTo.Count)
				: CadTexts.Format("ToothbrushRack.StyleChange.MembersValue", ToothbrushRackRoleNames(change.MembersFrom), ToothbrushRackRoleNames(change.MembersTo)), "Design.ToothbrushRack.StyleChange.Members");
			foreach (var r in change.Retired) yield return new(ToothbrushRackRoleName(r), CadTexts["ToothbrushRack.StyleChange.Retired"], $"Design.ToothbrushRack.StyleChange.Retired.{r}");
			foreach (var a in change.Added) yield return new(ToothbrushRackRoleName(a), CadTexts["ToothbrushRack.StyleChange.Added"], $"Design.ToothbrushRack.StyleChange.Added.{a}");
			yield return new(CadTexts["ToothbrushRack.StyleChange.Shared"],
				CadTexts.Format("ToothbrushRack.StyleChange.SharedValue", TorviNia.Core.Templates.ToothbrushRackParameterResolver.Count(change.Draft), TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(TorviNia.Core.Templates.ToothbrushRackParameterResolver.N(change.Draft, "H"), 2)), "Design.ToothbrushRack.StyleChange.Shared");
			if (change.DormantGroups.Count > 0) yield return new(CadTexts["ToothbrushRack.StyleChange.Dormant"], string.Join(CadTexts["ToothbrushRack.Arg.ClauseSeparator"], change.DormantGroups.Select(g => CadTexts[$"ToothbrushRack.StyleChange.Group.{g}"])), "Design.ToothbrushRack.StyleChange.Dormant");
			if (change.EnvelopeBefore is { } eb && change.EnvelopeAfter is { } ea) yield return new(CadTexts["ToothbrushRack.StyleChange.Size"], CadTexts.Format("ToothbrushRack.StyleChange.SizeValue", TbrT3(eb), TbrT3(ea)), "Design.ToothbrushRack.StyleChange.Size");
			yield return new(CadTexts["ToothbrushRack.StyleChange.Result"], change.ResultValid ? CadTexts["ToothbrushRack.StyleChange.ResultValid"] : CadTexts.Format("ToothbrushRack.StyleChange.ResultDraft", string.Join(CadTexts["ToothbrushRack.Arg.ClauseSeparator"], change.FirstIssues.Select(i => ToothbrushRackIssueHead(i.Code, i.Message)))), "Design.ToothbrushRack.StyleChange.Result");
		}

		/// <summary>
		/// Yields the members line, fixed width and depth when both exist, the size line when both
		/// envelopes exist, and the result line.
		/// </summary>
		System.Collections.Generic.IEnumerable<DeskPlateLine> ToothbrushRackFormDetails(TorviNia.Core.Templates.ToothbrushRackFormChange change)
		{
			yield return new(CadTexts["ToothbrushRack.FormChange.Members"], CadTexts["ToothbrushRack.FormChange.MembersValue"], "Design.ToothbrushRack.FormChange.Members");
			if (change.FixedWidth is { } fw && change.FixedDepth is { } fd) yield return new(CadTexts["ToothbrushRack.FormChange.Fixed"], CadTexts.Format("ToothbrushRack.FormChange.FixedValue", TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(fw, 2), TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(fd, 2)), "Design.ToothbrushRack.FormChange.Fixed");
			if (change.EnvelopeBefore is { } eb && change.EnvelopeAfter is { } ea) yield return new(CadTexts["ToothbrushRack.StyleChange.Size"], CadTexts.Format("ToothbrushRack.StyleChange.SizeValue", TbrT3(eb), TbrT3(ea)), "Design.ToothbrushRack.FormChange.Size");
			yield return new(CadTexts["ToothbrushRack.StyleChange.Result"], change.ResultValid ? CadTexts["ToothbrushRack.StyleChange.ResultValid"] : CadTexts.Format("ToothbrushRack.StyleChange.ResultDraft", string.Join(CadTexts["ToothbrushRack.Arg.ClauseSeparator"], change.FirstIssues.Select(i => ToothbrushRackIssueHead(i.Code, i.Message)))), "Design.ToothbrushRack.FormChange.Result");
		}

		/// <summary>
		/// Expects at least one active id, since ids[0] is the default choice; every other id
		/// becomes an extra option. Any answer not among the ids, such as cancel, yields null.
		/// </summary>
		async Task<string?> AskToothbrushRackMergeAsync(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> prior)
		{
			var ids = TorviNia.Core.Templates.ToothbrushRackParameterResolver.ActiveIds(prior);
			var options = new List<(string Choice, string Name, string Role)>();
			var details = new List<DeskPlateLine>();
			foreach (var id in ids)
			{
				var perChange = TorviNia.Core.Templates.ToothbrushRackParameterResolver.PerSwitch(prior, "same", id);
				var label = TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, id);
				options.Add((id, CadTexts.Format("ToothbrushRack.Merge.Use", label), "soft"));
				var affected = perChange.Affected.Count == 0 ? CadTexts["ToothbrushRack.Merge.NoneAffected"] : string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], perChange.Affected.Select(a => TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, a)));
				// A diameter tagged "D" is described as a hole, any other tag as a ring, each
				// rounded to two places.
				var diameters = perChange.Diameters.Count == 0 ? CadTexts["ToothbrushRack.Merge.NoDiameter"] : string.Join(CadTexts["ToothbrushRack.Arg.ClauseSeparator"], perChange.Diameters.Select(d => CadTexts.Format(d.Item2 == "D" ? "ToothbrushRack.Merge.Hole" : "ToothbrushRack.Merge.Ring", TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, d.Item1), TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(d.Item3, 2), TorviNia.Core.Templates.ToothbrushRackParameterResolver.R(d.Item4, 2))));
				details.Add(new(CadTexts.Format("ToothbrushRack.Merge.Use", label), CadTexts.Format("ToothbrushRack.Merge.Affects", affected, diameters), $"Design.ToothbrushRack.Merge.{id}"));
			}
			var answer = await AskToothbrushRackAsync(CadTexts["ToothbrushRack.Merge.Title"], CadTexts["ToothbrushRack.Merge.Body"], ids[0], CadTexts.Format("ToothbrushRack.Merge.Use", TorviNia.Core.Templates.ToothbrushRackParameterResolver.PositionLabel(prior, ids[0])), options.Skip(1), details, true, CadTexts["ToothbrushRack.Merge.Cancel"]);
			return answer is not null && ids.Contains(answer) ? answer : null;
		}

		string ToothbrushRackBasisText(TorviNia.Core.Templates.ToothbrushRackBasisChange change)
			=> change.Code.Length == 0 ? "" : ToothbrushRackIssueText(change.Code, change.Message);

		async Task RestoreToothbrushRackFieldAsync(string field, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
		{
			// Yields first, so the restore runs in a later continuation rather than synchronously
			// inside the caller.
			await Task.Yield();
			RestoreToothbrushRackField(field, before);
		}
	}
