/*
 * Builds the stencil "observe" panel block and its 2D overlay, and reshapes the 3D workspace
 * snapshot to match the chosen stencil view mode. RefreshStencilObservation gathers chips,
 * progress, current-path text and notices from the displayed evaluation, then passes the same
 * model to RefreshStencilViewOverlay, which fills the 2D view for section or drawing modes.
 * StencilObservationTransforms uses StencilBodyMatrix to build one matrix per output object, and
 * ApplyStencilObservation applies those matrices, swaps in diagnostic draft meshes and tints the
 * objects. These paths share _stcViewMode, _stcProgress, _stcReference, _stcTranslucent and
 * _stcDiagnostic. Storage-box entry points and panel value syncing follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

#nullable enable

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	/// <summary>
	/// When set, a warning notice is shown, output meshes are replaced by Draft meshes keyed by
	/// output role, and the unavailable-edit tint is suppressed.
	/// </summary>
	private (TorviNia.Geometry.Templates.Stencil.StencilEvaluation Evaluation, IReadOnlyDictionary<string, CadMeshData>? Draft, IReadOnlyDictionary<string, CadRigidPose>? Frames)? _stcDiagnostic;
	/// <summary>
	/// Caches the print layout per evaluation instance, so it is computed once and dropped when the
	/// evaluation is collected. StrongBox lets a null layout be cached as well.
	/// </summary>
	private static readonly ConditionalWeakTable<TorviNia.Geometry.Templates.Stencil.StencilEvaluation, StrongBox<TorviNia.Geometry.Templates.Stencil.StencilPrintSlot?>> StencilLayoutCache = new();
	private void RefreshStencilObservation()
	{
		var panel = _stcPanel;
		// Without a panel or edit session there is no block to fill, but the overlay can still
		// show the observed instance's saved model.
		if (panel is null || _stcEdit is null)
		{
			RefreshStencilViewOverlay(StencilObservedModelNoSession());
			return;
		}
		// The latest evaluated result wins; the committed evaluation is the fallback.
		var current = _stcResult ?? _stcEdit.Committed;
		var model = StencilDisplayedModel(current);
		var block = StcBlock("observe");
		var chips = new List<DeskPlateChip>();
		// One chip per view mode, with the active mode flagged.
		chips.AddRange(StencilViewModes.Select(mode => new DeskPlateChip(
			StencilViewName(mode),
			"",
			$"Design.Stencil.View.{mode}",
			new RelayCommand(() => SetStencilViewMode(mode)),
			mode == _stcViewMode)));
		var path = _stcViewMode == "path";
		// Path mode adds one chip per process step, labelled with its percent. Clicking a chip
		// jumps progress to that percent.
		if (path && model?.Relations is { } relations) chips.AddRange(StencilPathActions(relations).Select(action => new DeskPlateChip(
			CadTexts[$"Design.Stencil.Step.{action.Key}"],
			$"{action.Percent}%",
			$"Design.Stencil.View.Step.{action.Key}",
			new RelayCommand(() => SetStencilProgress(action.Percent)),
			_stcProgress == action.Percent)));
		// Reference level 0 is hidden and 1 is strong; any other value is faint. The chip counts
		// as active whenever the reference is shown.
		chips.Add(new DeskPlateChip(
			CadTexts[_stcReference switch {
				0 => "Design.Stencil.View.ReferenceHidden",
				1 => "Design.Stencil.View.ReferenceStrong",
				_ => "Design.Stencil.View.ReferenceFaint"
			}],
			"",
			"Design.Stencil.View.Reference",
			new RelayCommand(CycleStencilReference),
			_stcReference > 0));
		chips.Add(new DeskPlateChip(
			CadTexts["Design.Stencil.View.Translucent"],
			"",
			"Design.Stencil.View.Translucent",
			new RelayCommand(() => SetStencilTranslucent(!_stcTranslucent)),
			_stcTranslucent));
		block.Chips = chips;
		var currentPath = StencilViewName(_stcViewMode);
		var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["Design.Stencil.View.Rule"], "Design.Stencil.View.Rule") };
		// The observe block carries no figure, so figures and caption are cleared on every
		// refresh. The drawing goes to StencilView instead.
		block.Figure = block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
		block.FigureCaption = "";
		if (model?.Drawable == true && model.Relations is { } observedRelations && path)
		{
			// Progress is stored as 0–100 and the process takes a fraction, so 25 becomes 0.25.
			var at = TorviNia.Geometry.Templates.Stencil.StencilProcess.PathAt(observedRelations, _stcProgress / 100.0);
			currentPath = CadTexts.Format("Design.Stencil.View.CurrentPath", StencilPoseNow(at), StencilArgumentText(TorviNia.Geometry.Templates.Stencil.StencilProcess.PathAtText(at)));
		}
		if (path)
			(block.Progress ??= new DeskPlateProgress("Design.Stencil.View.Progress", SetStencilProgress)).Show(_stcProgress, CadTexts["Design.Stencil.View.ProgressPath"]);
		else
			block.Progress = null;
		block.Lines = [new DeskPlateLine(CadTexts["Design.Stencil.View.Current"], currentPath, "Design.Stencil.View.CurrentLine")];
		if (StencilViewportWarning(model) is { } viewportWarning)
			notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, viewportWarning, "Design.Stencil.View.Warning"));
		if (_stcReference == 0)
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.View.ReferenceHiddenNote"], "Design.Stencil.View.ReferenceHiddenNote"));
		// Mode notes are looked up by mode name, for example "printNote".
		if (_stcViewMode is "bottom" or "use" or "print" or "draw")
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts[$"Design.Stencil.View.{_stcViewMode}Note"], "Design.Stencil.View.ModeNote"));
		if (_stcDiagnostic is not null)
			notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.View.DiagnosticNote"], "Design.Stencil.View.Diagnostic"));
		block.Notices = notices;
		block.Caption = "";
		panel.SetBlock("observe", block);
		RefreshStencilViewOverlay(model);
	}
	private void SyncStencilObservation()
	{
		// Only acts when there is no edit session and no observed instance. The view is reset
		// unless it is already in whole mode without an overlay.
		if (_stcEdit is not null || StencilObservedInstance(_session.Document) is not null) return;
		if (_stcViewMode == "whole" && !StencilView.IsOverlay) return;
		ResetStencilView();
		SchedulePreviewRefresh(true);
		RefreshViewportDimensions();
	}
	private TorviNia.Geometry.Templates.Stencil.StencilEvaluation? StencilObservedModelNoSession()
	{
		if (StencilObservedInstance(_session.Document) is not { } current) return null;
		TorviNia.Geometry.Templates.Stencil.StencilEvaluation? model;
		// With no saved model yet, warming is started and null is still returned.
		if ((model = StencilSavedModel(current)) is null) WarmStencil(current);
		return model;
	}
	private void RefreshStencilViewOverlay(TorviNia.Geometry.Templates.Stencil.StencilEvaluation? model)
	{
		var view = StencilView;
		// The overlay is shown only for 2D modes with a drawable model that has a Model. Otherwise
		// it is cleared.
		if (!IsStencil2DView(_stcViewMode) || !StencilObservable || model is null || !model.Drawable || model.Model is null)
		{
			view.Clear();
			return;
		}
		// The back command is created once and always returns to whole mode.
		view.BackCommand ??= new RelayCommand(() => SetStencilViewMode("whole"));
		if (_stcViewMode == "section")
		{
			// The section plane may not resolve for the current section and target, and then the
			// overlay is cleared.
			if (TorviNia.Geometry.Templates.Stencil.StencilSection.Plane(model, _stcSection, StencilSectionTarget) is not { } plane)
			{
				view.Clear();
				return;
			}
			view.Figure = StencilSectionFigure(model, plane, out var accent);
			view.FigureAccent = accent;
			view.FigureDanger = null;
			view.FigureMuted = null;
			view.Caption = CadTexts.Format("Design.Stencil.View.SectionCaption", StencilArgumentText(plane.Title));
		}
		else
		{
			view.Figure = StencilDrawFigure(model, _stcDrawView, out var accent, out var danger, out var muted);
			view.FigureAccent = accent;
			view.FigureDanger = danger;
			view.FigureMuted = muted;
			// The caption is the localized view name, with the resolver's phrase or the raw view
			// id as fallbacks.
			view.Caption = StencilResolve(TorviNia.Core.Templates.StencilParameterResolver.ResourceKey($"view.{_stcDrawView}"), TorviNia.Core.Templates.StencilParameterResolver.Phrases.GetValueOrDefault($"view.{_stcDrawView}", _stcDrawView));
		}
		// Mode and IsOverlay are set only after figure and caption are filled.
		view.Mode = _stcViewMode;
		view.IsOverlay = true;
	}
	/// <summary>
	/// The matrices use System.Numerics row vectors, so in a product the left factor is applied
	/// first. The result is null when there is no solid or the mode moves nothing.
	/// </summary>
	internal static Matrix4x4? StencilBodyMatrix(
		TorviNia.Geometry.Templates.Stencil.StencilEvaluation model,
		CadRigidPose frame,
		string mode,
		int progress)
	{
		if (model.Solid is not { } solid) return null;
		// Shifts the template frame origin to zero so the bottom flip and print pose act about
		// that origin.
		var origin = Matrix4x4.CreateTranslation(-new System.Numerics.Vector3((float)frame.Origin.X, (float)frame.Origin.Y, (float)frame.Origin.Z));
		// With origin zero, "bottom" maps y to Y0+Y1−y and z to Z1−z. For a box Y 0..10 and Z
		// 0..4, point (x,2,1) becomes (x,8,3), which turns the body upside down inside its box.
		// "path" lifts along Z by the step's phase delta, falling back to 0 when that value is
		// missing or not finite. "print" places the body into its print slot pose plus offset.
		return mode switch
		{
			"bottom" => origin * Matrix4x4.CreateScale(1, -1, -1) * Matrix4x4.CreateTranslation(
				(float)frame.Origin.X,
				(float)(frame.Origin.Y + solid.Box.Y0 + solid.Box.Y1),
				(float)solid.Box.Z1),
			"path" when model.Relations is { } relations => Matrix4x4.CreateTranslation(
				0, 0,
				(float)(TorviNia.Geometry.Templates.Stencil.StencilProcess.PathAt(relations, progress / 100.0).Phase is { Delta: var delta }
					&& double.IsFinite(delta)
						? delta
						: 0.0)),
			"print" when StencilPrintSlotOf(model) is { } slot => origin * PoseMatrix(slot.Frame) * Matrix4x4.CreateTranslation((float)slot.Dx, (float)slot.Dy, (float)slot.Dz),
			_ => null
		};
	}
	internal Dictionary<Guid, Matrix4x4> StencilObservationTransforms(CadDocument document)
	{
		var result = new Dictionary<Guid, Matrix4x4>();
		// Whole, use and 2D modes leave the 3D objects where they are, so no transforms are
		// produced.
		if (_stcViewMode is "whole" or "use" || IsStencil2DView(_stcViewMode) || document.Items is null) return result;
		if (StencilObservedInstance(document) is not { TemplateId: "craft.stencil" } current) return result;
		// If no model is ready, warming is started and nothing moves this time.
		if (StencilDisplayedModel(current) is not { } model)
		{
			WarmStencil(current);
			return result;
		}
		if (!model.Drawable) return result;
		var origin = current.Origin;
		foreach (var output in current.Outputs)
		{
			if (StencilBodyMatrix(model, TorviNia.Geometry.Templates.Stencil.StencilGenerator.TemplateFrame(model), _stcViewMode, _stcProgress) is not { } body) continue;
			var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
			if (item is null) continue;
			// Placement maps source-frame coordinates to the item's edited pose. Its inverse takes
			// objects back to source space. There the instance origin is shifted to zero, the body
			// matrix is applied, and everything is shifted and placed back. Items whose placement
			// cannot be inverted are skipped.
			var placement = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
			if (!Matrix4x4.Invert(placement, out var inverse)) continue;
			var matrix = inverse * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z) *
				body * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * placement;
			// Every object belonging to the item gets the same matrix.
			foreach (var objectItem in document.Objects.Where(x => x.ItemId == output.ItemId)) result[objectItem.Id] = matrix;
		}
		return result;
	}
	/// <summary>
	/// Only drawable evaluations with a solid are cached; all others return null directly.
	/// </summary>
	internal static TorviNia.Geometry.Templates.Stencil.StencilPrintSlot? StencilPrintSlotOf(TorviNia.Geometry.Templates.Stencil.StencilEvaluation model)
		=> model.Drawable && model.Solid is not null
			? StencilLayoutCache.GetValue(model, m => new StrongBox<TorviNia.Geometry.Templates.Stencil.StencilPrintSlot?>(TorviNia.Geometry.Templates.Stencil.StencilGenerator.PrintLayout(m))).Value
			: null;
	private ModelWorkspaceSnapshot ApplyStencilObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
	{
		var edit = _stcEdit;
		if (StencilObservedInstance(document) is not { TemplateId: "craft.stencil" } current) return snapshot;
		var hasDraft = _stcDiagnostic is not null;
		var all = new HashSet<Guid>();
		foreach (var output in current.Outputs)
		{
			var ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
			if (ids.Count == 0) continue;
			all.UnionWith(ids);
			// A draft mesh replaces an output only if the diagnostic draft has an entry for that
			// output's role.
			if (hasDraft && _stcDiagnostic is { Draft: { } draft } && draft.TryGetValue(output.Role, out var current3d))
				snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, current3d, current.Origin);
		}
		// If no output has objects, the snapshot is returned unchanged and no transforms are
		// computed.
		if (all.Count == 0) return snapshot;
		var transforms = StencilObservationTransforms(document);
		// The transformed snapshot is marked as not being an interaction preview.
		if (transforms.Count > 0) snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
		// An edit is unavailable when there is no draft, its current result cannot be used, and it
		// has draft errors or is invalid.
		var unavailableEdit = !hasDraft && edit is not null && !edit.CanUseCurrentResult && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
		if (!_stcTranslucent && !unavailableEdit) return snapshot;
		// Preview triangles refer to objects by their index in snapshot.Objects, so the stencil
		// ids are turned into indices.
		var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => all.Contains(p.Id)).Select(p => p.i).ToHashSet();
		// Stencil objects are drawn at 0.4 opacity. Each keeps its own base color, and grey is
		// used only when it has none.
		return snapshot with
		{
			RenderMeshes = snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToArray(),
			PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToArray()
		};
	}
	public bool IsStorageBoxOpen => _boxEdit is not null;
	public Guid? StorageBoxInstanceId => _boxEdit?.InstanceId;
	/// <summary>
	/// The region is reported only while a box edit is open.
	/// </summary>
	public string? StorageBoxRegion => _boxEdit is null ? null : _boxRegion;
	/// <summary>
	/// Starts a new box from a localized preset, opening on the size tab.
	/// </summary>
	public Task StartStorageBoxAsync(string preset, CancellationToken token = default)
		=> LaunchStorageBoxAsync(null, "size", TemplateExampleText.Localize(TorviNia.Core.Templates.StorageBoxTemplateDefinition.CreatePreset(preset), TemplateExampleText.StorageBoxTextIds, null), token);
	public Task EditStorageBoxAsync(CadPartSetTemplateInstance instance, string? tab = null, CancellationToken token = default)
		=> LaunchStorageBoxAsync(instance, tab ?? "size", null, token);
	private Func<string?>? StorageBoxMissingFontStatus(CadPartSetTemplateInstance instance)
	{
		// Returns a status only when the instance has text outlines and _boxFace is null. The
		// family comes from the first outline, and the text is formatted only when the delegate is
		// called.
		if (instance.TextOutlines.Count == 0 || _boxFace is not null) return null;
		var family = instance.TextOutlines.Values.First().Font.Family;
		return () => CadTexts.Format("StorageBox.Host.FontMissingStatus", family);
	}
	private void SelectStorageBoxTab(string? tab)
	{
		if (_boxPanel is not { } panel) return;
		// The layout is refreshed first so VisibleTabs is current before the tab lookup. An
		// unknown tab falls back to the first visible tab.
		panel.RefreshLayout();
		panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == (tab ?? "size"))
			?? panel.VisibleTabs.First();
		RefreshStorageBoxPanel();
	}
	private Dictionary<string, TemplateParameterValue> StorageBoxValues()
		=> _boxPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
	private void SetStorageBoxValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// _boxUpdating stays set while fields are written and is cleared in finally, even if a
		// write throws.
		_boxUpdating = true;
		try
		{
			foreach (var (id, value) in values)
			{
				// Unknown ids are skipped. Only changed values of a matching kind are assigned;
				// other kinds are ignored.
				if (!_boxPanel!.Fields.TryGetValue(id, out var field)) continue;
				var model = field.Parameter;
				switch (value)
				{
					case TemplateNumberValue number when model.NumericValue != number.Value: model.NumericValue = number.Value; break;
					case TemplateIntegerValue integer when model.NumericValue != integer.Value: model.NumericValue = integer.Value; break;
					case TemplateTextValue text when model.TextValue != text.Value: model.TextValue = text.Value; break;
					case TemplateEnumValue option when model.SelectedOption != option.Value: model.SelectedOption = option.Value; break;
					case TemplateBooleanValue flag when model.BooleanValue != flag.Value: model.BooleanValue = flag.Value; break;
				}
			}
		}
		finally { _boxUpdating = false; }
		// Resolution is refreshed once, after all values are written.
		_boxPanel.RefreshResolution();
	}
}
