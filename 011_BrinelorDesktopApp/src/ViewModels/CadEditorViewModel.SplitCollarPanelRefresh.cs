/*
 * Keeps the split-collar editing panel in step with the current edit, selection and evaluation.
 * Region and member picks, and viewport hits resolved to a member and region, record the choice,
 * reveal the matching tab and group, then call RefreshSplitCollarPanel. That refresh re-evaluates
 * the field values, builds the header lines and member and region chips, then hands the same
 * current, pending, source and shown results to each block refresher. The fields _sclResult and
 * _sclAwait feed the header state text and the read notices, and the fix helpers turn a suggested
 * fix into stable action and id strings.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.SplitCollar;
using System.Collections.Generic;
namespace Brinelor.Desktop.App.ViewModels;

	public sealed partial class CadEditorViewModel : ObservableObject
	{
/// <summary>
/// When set, the refresh shows this result in preference to the edit's committed instance.
/// </summary>
private TorviNia.Core.Templates.CadPartSetTemplateInstance? _sclResult;
	/// <summary>
	/// While non-null, the header state reads as awaiting migration and a source notice built from
	/// the current evaluation becomes a warning.
	/// </summary>
	private (SplitCollarCandidate C, TorviNia.Core.Templates.TemplateBuildTicket T, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> A)? _sclAwait;
		public void SelectSplitCollarRegion(string region)
		{
			// A region is accepted only while an edit and panel exist and the region maps to a
			// group; an unmapped region changes nothing.
			if (_sclEdit is null || _sclPanel is not { } vm || SplitCollarRegionGroup(region) is not { } place) return;
			_sclRegion = region;
			OnPropertyChanged(nameof(SplitCollarRegion));
			var before = vm.SelectedTab;
			RevealSplitCollarGroup(place.Group, place.State);
			RefreshSplitCollarPanel();
			RefreshViewportDimensions();
			var chip = _sclHeader.Members.FirstOrDefault(c => c.AutomationId == "Design.SplitCollar.Region." + region);
			// Turning the chip off and then on lets observers see a change even when it was
			// already selected.
			if (chip is not null && chip.IsSelected) { chip.IsSelected = false; chip.IsSelected = true; }
			// If revealing switched tabs, the reveal runs again once the dispatcher is idle, but
			// only if the same panel and region are still current.
			if (!ReferenceEquals(before, vm.SelectedTab))
				Dispatcher.UIThread.Post(() => { if (ReferenceEquals(vm, _sclPanel) && _sclRegion == region) RevealSplitCollarGroup(place.Group, place.State); }, DispatcherPriority.ContextIdle);
			vm.SetLocalizedStatus(() => SclF("Design.SplitCollar.Host.RegionPicked", SclT("Design.SplitCollar.Region." + region)));
		}
		public void SelectSplitCollarMember(string role)
		{
			if (_sclEdit is not { } edit || _sclPanel is null || !TorviNia.Core.Templates.SplitCollarTemplateDefinition.IsPrintRole(role)) return;
			_sclSelectedRole = role; _sclRegion = null;
			OnPropertyChanged(nameof(SplitCollarSelectedRole));
			// The design item is selected only for an applied edit whose role item still exists in
			// the session, and not when it is already the single selected item.
			if (edit.IsApplied && _sclItemIds!.TryGetValue(role, out var id) && _session.Items.Any(i => i.Id == id) && (_selectedDesignItemIds is not [var only] || only != id)) SelectDesignItems([id]);
			RefreshSplitCollarPanel();
		}
		private void RevealSplitCollarGroup(string tabId, string groupId)
		{
			if (_sclPanel is not { } vm) return;
			// Visible tabs are searched first; all tabs are used only when none are visible.
			var tab = (vm.VisibleTabs.Count > 0 ? vm.VisibleTabs : vm.Tabs).FirstOrDefault(t => t.Id == tabId);
			if (tab is not null && !ReferenceEquals(vm.SelectedTab, tab)) vm.SelectedTab = tab;
			var area = vm.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
			// Clearing the focused field first means refocusing the same field still counts as a
			// change.
			if (area is not null) { area.IsExpanded = true; if (area.BlockId is not null) vm.RevealBlock(area.BlockId); else if (area.Fields.FirstOrDefault(f => f.IsVisible) is { } first) { vm.FocusedFieldId = null; vm.FocusedFieldId = first.Parameter.Id; } }
		}
		internal void LocateSplitCollarRegionAt(Guid objectId, WorkspacePoint3 hit)
		{
			if (_sclEdit is null || _sclPanel is null) return;
			// Hits on objects without an item, or on items not owned by any of this collar's
			// roles, are ignored.
			if (_session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not { } item || !_sclItemIds!.ContainsValue(item)) return;
			// The reverse lookup cannot miss, because the item was just found among the values.
			_sclSelectedRole = _sclItemIds!.First(p => p.Value == item).Key; OnPropertyChanged(nameof(SplitCollarSelectedRole));
			string? region = null;
			SplitCollarRegionAtHook(objectId, hit, ref region);
			// Without a hook result or a mapped group, only the member selection is shown.
			if (region is not null && SplitCollarRegionGroup(region) is not null) SelectSplitCollarRegion(region); else RefreshSplitCollarPanel();
		}
		private void RefreshSplitCollarPanel()
		{
			// Nothing refreshes unless this panel is the active template settings and an edit
			// exists.
			if (_sclPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _sclEdit is not { } edit) return;
			var fs = SplitCollarValues();
			var (current, pending) = SplitCollarResultFor(fs);
			var shown = _sclResult ?? edit.Committed;
			var saved = shown is null ? null : SplitCollarSavedModel(shown);
			// The live evaluation is read only with no draft errors, a drawable result and no
			// pending run; otherwise the saved model of the shown result is used, which may be
			// null.
			var sourceResult = edit.DraftErrors.Count == 0 && current is { Drawable: true } && !pending ? current : saved;
			// A shown result that has no saved model yet is passed to WarmSplitCollar.
			if (shown is not null && saved is null) WarmSplitCollar(shown);
			var memberChips = new List<DeskPlateChip>();
			// Lock, block, pending evaluation and awaiting migration take priority in that order,
			// and only then does the edit state pick the text; a finished edit reads valid or
			// failed depending on CanUseCurrentResult.
			var stateNote = _sclLockBlock is not null ? SclT("Design.SplitCollar.State.Locked") : _sclBlocked is not null ? CadTexts["DeskPlate.State.Blocked"] : pending ? SclT("Design.SplitCollar.State.Evaluating") : _sclAwait is not null ? SclT("Design.SplitCollar.State.AwaitMigration") : CadTexts[edit.State switch
			{
				TorviNia.Core.Templates.TemplateEditState.Building => "DeskPlate.State.Building",
				TorviNia.Core.Templates.TemplateEditState.Invalid => "Template.Host.State.Invalid",
				TorviNia.Core.Templates.TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
				TorviNia.Core.Templates.TemplateEditState.Stale => "DeskPlate.State.Pending",
				_ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed"
			}];
		        _sclHeader.Phase = CadTexts[edit.IsApplied ? "Template.Host.Phase.Editing" : "Template.Host.Phase.Preview"];
			    _sclHeader.SuiteLine = SclF("Design.SplitCollar.Panel.SuiteLine", _sclName, SplitCollarPresetOf(fs), SplitCollarStructureName(TorviNia.Core.Templates.SplitCollarParameterResolver.StructureKey(fs)));
			if (shown is null) _sclHeader.SummaryLine = CadTexts.Format("DeskPlate.Header.NoResult", stateNote);
			else
			{
				var measured = shown.Measurements;
				// Missing envelope measurements fall back to their default before formatting, and
				// a non-empty status line is appended after the reading separator.
				_sclHeader.SummaryLine = SclF("Design.SplitCollar.Panel.Header", SclT3([measured.GetValueOrDefault("envelope.x"), measured.GetValueOrDefault("envelope.y"), measured.GetValueOrDefault("envelope.z")]), shown.Outputs.Count, shown.ResultVersion, stateNote);
				if (saved?.Status is { } status && SplitCollarStatusLine(status, null) is { Length: > 0 } statusLine)
					_sclHeader.SummaryLine = _sclHeader.SummaryLine + SclT("Design.SplitCollar.Arg.ReadingSeparator") + statusLine;
			}
			foreach (var role in TorviNia.Core.Templates.SplitCollarParameterResolver.PrintMembers(fs))
			{
				var output = shown?.Output(role);
				// With no region picked, a member is selected either by explicit role or, when no
				// role is chosen, because the single selected design item is its output.
				var selected = _sclRegion is null && (_sclSelectedRole == role || _sclSelectedRole is null && output is not null && _selectedDesignItemIds is [var only] && only == output.ItemId);
				// A role without output is labelled as new; otherwise the label is its revision,
				// shown as v1 when unset.
				var value = output is null ? SclT("Design.SplitCollar.Panel.MemberNew") : "v" + (output.Revision ?? 1).ToString(CultureInfo.InvariantCulture);
				memberChips.Add(new DeskPlateChip(SplitCollarRoleName(role), value, "Design.SplitCollar.Member." + role, new RelayCommand(() => SelectSplitCollarMember(role)), selected));
			}
			var pickedGroup = _sclRegion is null ? null : SplitCollarRegionGroup(_sclRegion);
			// Region chips light up together when they map to the same group as the picked region.
			foreach (var region in SplitCollarRegions)
				memberChips.Add(new DeskPlateChip(SclT("Design.SplitCollar.Region." + region), "", "Design.SplitCollar.Region." + region, new RelayCommand(() => SelectSplitCollarRegion(region)), pickedGroup is not null && SplitCollarRegionGroup(region) == pickedGroup));
			// When TryKeep fails, the collection is rebuilt; members are notified in both cases.
			if (!DeskPlateChip.TryKeep(_sclHeader.Members, memberChips))
			{ _sclHeader.Members.Clear(); foreach (var chip in memberChips) _sclHeader.Members.Add(chip); }
			_sclHeader.NotifyMembers();
			vm.HeaderContent = _sclHeader;
			RefreshSplitCollarIdentityBlock(vm);
			RefreshSplitCollarPresetBlock(vm, fs);
			RefreshSplitCollarIssues(vm, fs, current, pending, edit);
			RefreshSplitCollarDimBlocks(vm, fs, current, pending, sourceResult, shown);
			RefreshSplitCollarFitBlocks(vm, fs, current, pending, sourceResult, shown);
			RefreshSplitCollarOutBlocks(vm, fs, current, pending, sourceResult, shown);
			RefreshSplitCollarRecordBlocks(vm, fs, current, pending, sourceResult, shown);
			RefreshSplitCollarViewBlocks(vm, fs, current, pending, sourceResult, shown);
			RefreshSplitCollarSummary(vm, fs, current, pending, shown);
			RefreshSplitCollarFooter(vm);
			RefreshSplitCollarObservation();
		}
		/// <summary>
		/// Pending or sourceless reads give no notice. Reading the current evaluation warns when it
		/// failed or a migration is awaited. Reading the saved result warns with the shown version
		/// when the current evaluation failed or the draft has errors.
		/// </summary>
		internal DeskPlateNotice? SplitCollarSourceNotice(SplitCollarEvaluation? current, bool pending, SplitCollarEvaluation? source , TorviNia.Core.Templates.CadPartSetTemplateInstance? shown, string id)
			=> pending || source is null ? null : ReferenceEquals(source, current) ? !current!.Ok || _sclAwait is not null ? new DeskPlateNotice(PpNoticeKind.Warning, SclT("Design.SplitCollar.Panel.ReadCurrentConflict"), "Design.SplitCollar.Read." + id) : null : !ReferenceEquals(source, current) && shown is not null && (current is { Ok: false } || _sclEdit?.DraftErrors is { Count: > 0 }) ? new DeskPlateNotice(PpNoticeKind.Warning, SclF("Design.SplitCollar.Panel.ReadLastValid", shown.ResultVersion), "Design.SplitCollar.Read." + id) : null;
		/// <summary>
		/// Keys are sorted ordinally so equal fixes give equal strings; for example a=true and b=3
		/// become "set:a=true;b=3". Numbers use round-trip format, text is URI-escaped, and other
		/// value types give empty text.
		/// </summary>
		internal static string SplitCollarFixAction(TorviNia.Geometry.Templates.SplitCollar.SplitCollarFix fix) => "set:" + string.Join(";", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value switch { TorviNia.Core.Templates.TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture), TorviNia.Core.Templates.TemplateIntegerValue n => n.Value.ToString(CultureInfo.InvariantCulture), TorviNia.Core.Templates.TemplateBooleanValue b => b.Value ? "true" : "false", TorviNia.Core.Templates.TemplateEnumValue e => e.Value, TorviNia.Core.Templates.TemplateTextValue t => Uri.EscapeDataString(t.Value), _ => "" }));
		/// <summary>
		/// Only number values add to the id, so a=2.5 with a boolean b gives "a.2.5.b".
		/// </summary>
		private static string SplitCollarFixId(TorviNia.Geometry.Templates.SplitCollar.SplitCollarFix fix) => string.Join(".", fix.Set.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + (p.Value is TorviNia.Core.Templates.TemplateNumberValue n ? "." + n.Value.ToString("R", CultureInfo.InvariantCulture) : "")));
	}
