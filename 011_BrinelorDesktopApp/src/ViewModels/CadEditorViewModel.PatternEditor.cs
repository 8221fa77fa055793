/*
 * Builds the door-sign pattern tool blocks and runs an in-place editor for imported SVG pattern
 * drafts. RefreshDoorSignPatternBlocks gives the face being edited a tool block whose actions
 * import an SVG or open a draft from an imported slot or a built-in library pattern. Both routes
 * end in BeginPatternEdit, which keeps the draft, its slot and its target face in view-model
 * fields. RefreshPatternEditorBlock rebuilds the editor block from that draft and from every
 * stored import slot. Path edits, deletions and added shapes store the importer's new draft and
 * then call it again.
 */
using System.IO;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Shared;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels {
public sealed partial class CadEditorViewModel : ObservableObject {
	/// <summary>
	/// Scope of the current status message: the instance id, the face, and the pattern slot. A null
	/// slot matches any pattern on that face. PatternStatusBelongsHere checks it on each refresh.
	/// </summary>
	private (Guid InstanceId, string Face, string? Pattern)? _patternStatusScope;
	/// <summary>
	/// When set and the status is not empty, each refresh replaces the status text with this
	/// function's result.
	/// </summary>
	private Func<string>? _patternStatusPresentation;
	/// <summary>
	/// The import slot the draft will write back to. It is null for a new import or a copy, and
	/// this picks the "new" or "existing" editor title.
	/// </summary>
	private string? _patternSlot;

	/// <summary>
	/// Returns early with no door pattern host. Only the face returned by DoorSignEditFace gets a
	/// tool block; the other face's block is cleared by setting it to null.
	/// </summary>
	private void RefreshDoorSignPatternBlocks(IReadOnlyDictionary<string, TemplateParameterValue> values, CadPartSetTemplateInstance shown) {
		var host = this.TemplateSettings;
		var patternHost = this.DoorPatternHost();
		if (patternHost is null) return;
		var edit = DoorSignEditFace(values);
		foreach (var face in new[] { "front", "back" })
		{
			// Block ids are "pattern-tools" for the front face and "pattern-tools-back" for the
			// back face.
			if (face != edit) { host.SetBlock(face == "front" ? "pattern-tools" : "pattern-tools-back", null); continue; }
			var tools = PatternTools(patternHost, face);
			var current = DoorSignParameterResolver.E(values, face + "Pattern");
			var imported = DoorSignTemplateDefinition.ImportPatternIds.Contains(current);
			// The caption uses the "EditingSame" text when the effective face mode is "same", so
			// one editor covers both faces.
			tools.Caption = CadTexts.Format(
				DoorSignParameterResolver.EffectiveFaceMode(values) == "same" ? "DoorSign.Pattern.EditingSame" : "DoorSign.Pattern.Editing",
				CadTexts[face == "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"]);
			tools.Actions = PatternToolActions(patternHost, face, current, imported);
			RefreshPatternOptions(patternHost, face);
			host.SetBlock(face == "front" ? "pattern-tools" : "pattern-tools-back", tools);
		}
		var reset = DoorBlock("pattern-reset");
		// The reset targets the back face only when the back is editable and _doorFace is "back".
		// Otherwise the command corrects "pattern-position-front".
		var resetFace = DoorSignParameterResolver.IsBackEditable(values) && _doorFace == "back" ? "back" : "front";
		reset.Actions = new[] { new DeskPlateAction(CadTexts["DoorSign.Pattern.ResetPosition"], new RelayCommand(() => CorrectDoorSign("pattern-position-" + resetFace)), "Design.DoorSign.ResetPattern", "ghost") };
		reset.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DoorSign.Pattern.Rule"], "Design.DoorSign.PatternRule") };
		host.SetBlock("pattern-reset", reset);
	}
	/// <summary>
	/// Import always comes first. "Edit imported" is added only for an import slot. A copy action
	/// is added whenever the current pattern is not "none", with a label that depends on whether it
	/// was imported. A favorite action comes last when one exists. For a built-in pattern the list
	/// is Import, then edit-from-current, then perhaps favorite.
	/// </summary>
	private List<DeskPlateAction> PatternToolActions(PatternEditorHost host, string face, string current, bool imported) {
		var actions = new List<DeskPlateAction> { new(CadTexts["Template.Pattern.Import"], new AsyncRelayCommand(() => ImportPatternAsync(host, face)), host.Prefix + ".Import." + face) };
		if (imported) actions.Add(new DeskPlateAction(CadTexts["Template.Pattern.EditImported"], new RelayCommand(() => OpenPatternEditor(host, face, current, false)), host.Prefix + ".EditImport." + face));
		if (current != "none") actions.Add(new DeskPlateAction(CadTexts[imported ? "Template.Pattern.EditCopy" : "Template.Pattern.EditFromCurrent"], new RelayCommand(() => OpenPatternEditor(host, face, current, true)), host.Prefix + ".EditCopy." + face, "ghost"));
		if (FavoritePatternAction(host.Prefix, face, current) is { } favorite) actions.Add(favorite);
		return actions;
	}
	private async Task ImportPatternAsync(PatternEditorHost host, string face) {
		// With no file picker available, a status message is shown instead of throwing.
		if (PickSvgFileAsync is null) { PatternStatus(host, () => CadTexts["Template.Pattern.NoFilePicker"]); RefreshPatternEditorBlock(host); return; }
		try {
			// Returns silently when the picker gives nothing, or when the active pattern host's
			// panel changed while the picker was open.
			if (await PickSvgFileAsync() is not (var bytes, var name) || !ReferenceEquals(host.Panel, ActivePatternHost?.Panel)) return;
			// A blank file name falls back to the localized imported-pattern name plus ".svg".
			var source = DoorSignPatternImporter.FromSvg(bytes, string.IsNullOrWhiteSpace(name) ? CadTexts["Template.Pattern.ImportedName"] + ".svg" : name, default);
			BeginPatternEdit(host, source, null, face);
		} catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException) {
			host.Editor.IsEditing = false;
			PatternFailureStatus(host, ex, true);
			RefreshPatternEditorBlock(host);
		}
	}
	/// <summary>
	/// For an import slot with asCopy true, the source is renamed as a copy, trimmed to 80 UTF-16
	/// units and reset to revision 1, with no slot. For an import slot with asCopy false, it is
	/// edited in place and keeps its slot. For a built-in pattern, asCopy is ignored: the library
	/// region always becomes an unslotted copy. A missing imported source throws
	/// InvalidDataException, which is reported below.
	/// </summary>
	private void OpenPatternEditor(PatternEditorHost host, string face, string pattern, bool asCopy) {
		try {
			var values = host.Values();
			if (DoorSignTemplateDefinition.ImportPatternIds.Contains(pattern)) {
				var source = DoorSignParameterResolver.ImportedSource(values, pattern) ?? throw new InvalidDataException(CadTexts["Template.Pattern.ImportedEmpty"]);
				BeginPatternEdit(host, asCopy ? source with { Name = TrimName(CadTexts.Format("Template.Pattern.CopyName", PatternSourceName(source.Name))), Revision = 1 } : source, asCopy ? null : pattern, face);
			} else BeginPatternEdit(host, DoorSignPatternImporter.FromRegion(NameplatePatternLibrary.Load(pattern), CadTexts.Format("Template.Pattern.CopyName", TemplatePatternText.Label(pattern))), null, face);
		} catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException) {
			PatternFailureStatus(host, ex);
			RefreshPatternEditorBlock(host);
		}
	}
	private static string TrimName(string name) => PortableFileName.LimitUtf16(name, 80);
	/// <summary>
	/// _patternOrigin is kept only when editing an existing slot. IsEditing is set before the
	/// refresh, so the refresh registers a non-null "import-editor" block. The host's tab is then
	/// selected and that block revealed.
	/// </summary>
	private void BeginPatternEdit(PatternEditorHost host, DoorSignPatternSource source, string? slot, string face) { _patternDraft = source; _patternSlot = slot; _patternOrigin = slot is null ? null : source; _patternFace = host.TargetFace(host.Values(), face); host.Editor.IsEditing = true; host.Editor.Status = ""; RefreshPatternEditorBlock(host); if (host.Panel.Tabs.FirstOrDefault(t => t.Id == host.TabId) is { } tab) host.Panel.SelectedTab = tab; host.Panel.RevealBlock("import-editor"); }
	/// <summary>
	/// Clears all draft state and previews but does not refresh, so callers must call
	/// RefreshPatternEditorBlock afterwards.
	/// </summary>
	private void ClosePatternEditor(DoorSignImportEditorViewModel editor) { _patternDraft = null; _patternSlot = null; _patternOrigin = null; editor.IsEditing = false; editor.Paths = Array.Empty<DoorSignPathRowViewModel>(); editor.SolidPreview = null; editor.OffPreview = null; }
	/// <summary>
	/// Does nothing when no pattern host is active.
	/// </summary>
	private void RefreshPatternEditorBlock() { if (ActivePatternHost is { } host) RefreshPatternEditorBlock(host); }
	private void RefreshPatternEditorBlock(PatternEditorHost host) {
		var editor = host.Editor;
		var values = host.Values();
		// The shared inspector can rebuild another tab for legitimate form
		// refreshes. A panel-wide state status created inside this refresh must
		// not survive that rebuild in a different door-sign face/pattern slot.
		if (editor.Status.Length > 0 && !PatternStatusBelongsHere(host, values))
		{
			editor.Status = "";
			_patternStatusScope = null;
			_patternStatusPresentation = null;
		}
		// Regenerates a surviving status through its stored presentation function.
		if (editor.Status.Length > 0 && _patternStatusPresentation is { } presentation) editor.Status = presentation();
		if (_patternDraft is {} draft) {
			var captionFace = host.FaceName(_patternFace);
			// Existing-slot titles also show the slot label and the draft revision.
			editor.Title = _patternSlot is null
				? CadTexts.Format("Template.Pattern.EditorTitleNew", PatternSourceName(draft.Name), captionFace)
				: CadTexts.Format("Template.Pattern.EditorTitleExisting", PatternSourceName(draft.Name), captionFace, TemplatePatternText.Label(_patternSlot), draft.Revision);
			// The size is the raw extent of all path points, not a stored unit size.
			var (width, height) = PatternSourceSize(draft);
			// 019's draft keeps no unit, file name or reader diagnostics: an SVG draft is named after its file.
			editor.SourceInfo = CadTexts.Format("Design.SvgImport.Source", draft.Name.Length > 0 ? draft.Name : CadTexts["Template.Pattern.BuiltInSource"], "", DoorSignParameterResolver.F(width), DoorSignParameterResolver.F(height), draft.Paths.Count, draft.Paths.Count(p => p.Role != "off"));
			var notices = new List<DeskPlateNotice>();
			// The door-sign rule text is used only when the host prefix is "Design.DoorSign";
			// every other host gets the content rule.
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts[host.Prefix == "Design.DoorSign" ? "Template.Pattern.RuleDoorSign" : "Template.Pattern.RuleContent"], host.Prefix + ".Import.Rule"));
			editor.Notices = notices;
			// Point counts are Points.Length / 2 because coordinates are stored as flat x, y
			// pairs.
			FillPatternEditorDraft(editor, draft, host.Prefix,
				p => CadTexts.Format("Design.SvgImport.Detail", p.Name, CadTexts[p.Closed ? "Design.SvgImport.Closed" : "Design.SvgImport.Open"], p.Points.Length / 2),
				OnPatternPathChanged, DeletePatternPath, CadTexts["Design.SvgImport.PreviewSolid"], CadTexts["Design.SvgImport.PreviewEmpty"],
				new Dictionary<string, string>(StringComparer.Ordinal) { ["solid"] = CadTexts["Design.SvgImport.Role.Solid"], ["hole"] = CadTexts["Template.Pattern.RoleHole"], ["stroke"] = CadTexts["Design.SvgImport.Role.Stroke"], ["off"] = CadTexts["Design.SvgImport.Role.Off"] },
				name => CadTexts.Format("Design.SvgImport.DeleteName", name));
			editor.EditActions = new[] { new DeskPlateAction(CadTexts["Design.SvgImport.AddCircle"], new RelayCommand(() => AddPatternShape("circle")), host.Prefix + ".Import.AddCircle", "ghost"),
				new DeskPlateAction(CadTexts["Design.SvgImport.AddRect"], new RelayCommand(() => AddPatternShape("rect")), host.Prefix + ".Import.AddRect", "ghost"),
				new DeskPlateAction(CadTexts.Format("Template.Pattern.ApplyTo", captionFace), new RelayCommand(ApplyPatternEdit), host.Prefix + ".Import.Apply", "primary"),
				new DeskPlateAction(CadTexts.Format("Template.Pattern.CancelKeep", host.Subject), new RelayCommand(() => { ClosePatternEditor(editor); RefreshPatternEditorBlock(host); }), host.Prefix + ".Import.Cancel", "ghost") };
		}
		var resources = new List<DeskPlateLine>();
		var actions = new List<DeskPlateAction>();
		// Lists every import slot. A slot whose stored source throws InvalidDataException, or has
		// none, is skipped rather than failing the whole block.
		foreach (var slot in DoorSignTemplateDefinition.ImportPatternIds) {
			DoorSignPatternSource? source;
			try { source = DoorSignParameterResolver.ImportedSource(values, slot); } catch (InvalidDataException) { continue; }
			if (source is null) continue;
			// Names each face whose pattern field is an enum value equal to this slot. If no face
			// uses it, the text reads as unused.
			var used = host.Faces.Where(f => values[host.PatternField(f)] is TemplateEnumValue e && e.Value == slot).Select(host.FaceName).ToArray();
			var usage = used.Length == 0 ? CadTexts["Template.Pattern.Unused"] : CadTexts.Format("Template.Pattern.UsedBy", string.Join(CadTexts["Template.ListComma"], used));
			resources.Add(new DeskPlateLine(TemplatePatternText.Label(slot) + " · " + PatternSourceName(source.Name), CadTexts.Format("Template.Pattern.ResourceDetail", source.Revision, source.Paths.Count, source.Paths.Count(p => p.Role != "off"), usage), host.Prefix + ".Import.Resource." + slot));
			// The edit target face is resolved once per slot and captured by the edit command.
			var faceTarget = host.EditFace(values);
			actions.Add(new DeskPlateAction(CadTexts.Format("Template.Pattern.EditResource", PatternSourceName(source.Name)), new RelayCommand(() => OpenPatternEditor(host, faceTarget, slot, false)), host.Prefix + ".Import.Edit." + slot, "ghost"));
			actions.Add(new DeskPlateAction(CadTexts.Format("Template.Pattern.DeleteResource", PatternSourceName(source.Name)), new AsyncRelayCommand(() => DeletePatternResourceAsync(host, slot)), host.Prefix + ".Import.Delete." + slot, "danger"));
		}
		editor.Resources = resources;
		editor.EntryActions = actions;
		// The block stays visible while editing, while any imported resources exist, or while a
		// status is showing. Otherwise it is removed by setting it to null.
		host.Panel.SetBlock("import-editor", editor.IsEditing || resources.Count > 0 || editor.Status.Length > 0 ? editor : null);
	}
	/// <summary>
	/// Builds one row per path. The solid preview is the solid region minus holes. "off" paths are
	/// stroked with width max(0.15, max(w, h) / 150): a 30 × 12 draft gives 0.2, and a 6 × 4 draft
	/// gives 0.04, so it uses 0.15. On a geometry failure both previews are cleared and the caption
	/// shows the failure text.
	/// </summary>
	private static void FillPatternEditorDraft(DoorSignImportEditorViewModel editor, DoorSignPatternSource draft, string prefix, Func<DoorSignSourcePath, string> detail, Action<DoorSignPathRowViewModel> changed, Action<string> delete, string previewSolid, string previewEmpty, IReadOnlyDictionary<string, string>? roleLabels = null, Func<string, string>? deleteLabel = null) {
		var (width, height) = PatternSourceSize(draft);
		editor.Paths = draft.Paths.Select(p => new DoorSignPathRowViewModel(p.Id, p.Name, detail(p), p.Closed, p.Role, p.StrokeWidth, changed, new RelayCommand(() => delete(p.Id)), prefix, roleLabels, deleteLabel?.Invoke(p.Name))).ToArray();
		try {
			var (solid, holes) = DoorSignPatternRegion.Regions(draft);
			var strokes = NameplatePlanarGeometry.Difference(solid, holes);
			var off = draft.Paths.Where(p => p.Role == "off").SelectMany(p => DoorSignGeometry.Stroke(DoorSignPatternRegion.Points(p).Select(v => ((double)v.X, (double)v.Y)).ToArray(), Math.Max(0.15, Math.Max(width, height) / 150), p.Closed)).ToArray();
			var bounds = NameplatePlanarGeometry.Bounds(draft.Paths.SelectMany(p => new[] { DoorSignPatternRegion.Points(p) }).ToArray());
			// Both previews use the same bounds taken from all paths, so solid and off outlines
			// line up.
			editor.SolidPreview = strokes.Length == 0 ? null : Figure(strokes, bounds.Left, bounds.Top);
			editor.OffPreview = off.Length == 0 ? null : Figure(off, bounds.Left, bounds.Top);
			editor.PreviewCaption = strokes.Length == 0 ? previewEmpty : previewSolid;
		} catch (Exception ex) when (ex is InvalidDataException or DoorSignGenerationException) { editor.SolidPreview = null; editor.OffPreview = null; editor.PreviewCaption = TemplateSharedText.ResolveFailure(ex, "Error.Detail.InvalidData"); }
	}
	/// <summary>
	/// Points (2,5) and (10,1) give (8, 4); a draft with no points gives (0, 0).
	/// </summary>
	private static (double Width, double Height) PatternSourceSize(DoorSignPatternSource draft) {
		var points = draft.Paths.SelectMany(p => Enumerable.Range(0, p.Points.Length / 2).Select(i => (X: p.Points[2 * i], Y: p.Points[2 * i + 1]))).ToArray();
		return points.Length == 0 ? (0, 0) : (points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y));
	}
	// Shows mutable pattern-editor state only where that state belongs.
	private bool PatternStatusBelongsHere(PatternEditorHost host, IReadOnlyDictionary<string, TemplateParameterValue> values) {
		// False when no status scope is set or the scope belongs to another template instance.
		if (_patternStatusScope is not var (instanceId, scopedFace, scopedPattern) || host.InstanceId != instanceId) return false;
		// While a draft is open, the relevant face is the draft's target face; otherwise it is the
		// host's current edit face.
		var face = _patternDraft is null ? host.EditFace(values) : _patternFace;
		if (scopedFace != face) return false;
		if (scopedPattern is null) return true;
		return values[host.PatternField(face)] is TemplateEnumValue value && value.Value == scopedPattern;
	}
	/// <summary>
	/// One specific stored default name is shown as the localized default import name; every other
	/// name is returned unchanged.
	/// </summary>
	private string PatternSourceName(string name) => name == "导入图案" ? CadTexts["Template.Pattern.DefaultImportName"] : name;
	/// <summary>
	/// Known SVG element kinds and the two added-shape kinds map to localized labels; any other
	/// kind is returned as is.
	/// </summary>
	private string KindName(string kind) => kind is "path" or "rect" or "line" or "circle" or "ellipse" or "polygon" or "polyline" or "added-circle" or "added-rect" ? CadTexts["Design.SvgImport.Kind." + kind] : kind;
	/// <summary>
	/// Each ring becomes a closed, filled figure starting at its first point. X is shifted by left,
	/// and Y becomes top minus y, so larger Y values draw higher on screen.
	/// </summary>
	private static Geometry Figure(Vector2[][] rings, double left, double top) { var g = new StreamGeometry(); using (var c = g.Open()) { foreach (var r in rings) { c.BeginFigure(new Point(r[0].X - left, top - r[0].Y), true); foreach (var p in r.Skip(1)) c.LineTo(new Point(p.X - left, top - p.Y), true); c.EndFigure(true); } } return g; }
	/// <summary>
	/// Sets the role first, then the stroke width only for stroke rows. Success clears the status,
	/// failure sets a failure status, and the block is refreshed either way.
	/// </summary>
	private void OnPatternPathChanged(DoorSignPathRowViewModel row) { if (_patternDraft is not {} draft || ActivePatternHost is not {} host) return; try { var changed = DoorSignPatternImporter.SetRole(draft, row.Id, row.SelectedRole.Value); if (row.IsStroke) changed = DoorSignPatternImporter.SetStrokeWidth(changed, row.Id, row.StrokeWidth); _patternDraft = changed; host.Editor.Status = ""; } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentOutOfRangeException) { PatternFailureStatus(host, ex); } RefreshPatternEditorBlock(host); }
	/// <summary>
	/// A successful delete sets a "deleted" status scoped through PatternStatus.
	/// </summary>
	private void DeletePatternPath(string id) { if (_patternDraft is not {} draft || ActivePatternHost is not {} host) return; try { _patternDraft = DoorSignPatternImporter.Delete(draft, id); PatternStatus(host, () => CadTexts["Design.SvgImport.Deleted"]); } catch (InvalidOperationException ex) { PatternFailureStatus(host, ex); } RefreshPatternEditorBlock(host); }
	/// <summary>
	/// "circle" adds a shape labeled as an added circle; any other kind is labeled as an added
	/// rectangle.
	/// </summary>
	private void AddPatternShape(string kind) { if (_patternDraft is not {} draft || ActivePatternHost is not {} host) return; try { _patternDraft = DoorSignPatternImporter.AddShape(draft, kind, CadTexts[kind == "circle" ? "Design.SvgImport.Kind.added-circle" : "Design.SvgImport.Kind.added-rect"]); } catch (InvalidDataException ex) { PatternFailureStatus(host, ex); } RefreshPatternEditorBlock(host); }
}
}
