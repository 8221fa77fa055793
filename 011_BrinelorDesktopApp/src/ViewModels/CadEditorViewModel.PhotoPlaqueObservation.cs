/*
 * Builds the photo plaque "observe" panel and reshapes the viewport snapshot to match the chosen
 * view mode. RefreshPhotoPlaqueObservation turns the shared view state (_plqViewMode,
 * _plqProgress, _plqReference, _plqTranslucent, _plqDiagnostic) into chips, lines, notices and a
 * progress control, then asks the viewport to refresh. ApplyPhotoPlaqueObservation rewrites a
 * workspace snapshot: it swaps in section or diagnostic meshes, applies the per-object transforms
 * from PhotoPlaqueObservationTransforms, applies thickness, and can fade the plaque objects.
 * PhotoPlaqueMemberMatrix and PhotoPlaquePrintMatrix give the motion of each member, measured
 * about the instance origin.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Needs both an open panel and an edit session; without either it does nothing and the
    /// viewport is not refreshed.
    /// </summary>
    private void RefreshPhotoPlaqueObservation()
    {
        var panel = _plqPanel;
        var edit = _plqEdit;
        if (panel is null || edit is null)
            return;
        // An uncommitted result, when present, is shown in place of the committed one.
        var effective = _plqResult ?? edit.Committed;
        var shown = PhotoPlaqueDisplayedModel(effective);
        var block = PlqBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per view mode; the chip matching _plqViewMode is the one marked active.
        chips.AddRange(PhotoPlaqueViewModes.Select(mode => new DeskPlateChip(
            PhotoPlaqueViewName(mode), "", "Design.PhotoPlaque.View." + mode,
            new RelayCommand(() =>
            {
                SetPhotoPlaqueViewMode(mode);
            }), mode == _plqViewMode)));
        // Step chips only appear in path mode and only when the displayed model has a path; each
        // jumps to a fixed progress and is active when _plqProgress equals it exactly.
        if (_plqViewMode == "path" && shown?.Path is not null)
            chips.AddRange(PhotoPlaquePathActions.Select(action => new DeskPlateChip(
                UiTexts["PhotoPlaque.Step." + action.Key], action.Progress + "%",
                "Design.PhotoPlaque.View.Step." + action.Key,
                new RelayCommand(() =>
                {
                    SetPhotoPlaqueProgress(action.Progress);
                }), _plqProgress == action.Progress)));
        // _plqReference picks the label: 0 is hidden, 1 is strong, and any other value is faint;
        // the chip counts as active for any value above 0.
        chips.Add(new DeskPlateChip(CadTexts[_plqReference switch
        {
            0 => "PhotoPlaque.View.ReferenceHidden",
            1 => "PhotoPlaque.View.ReferenceStrong",
            _ => "PhotoPlaque.View.ReferenceFaint"
        }], "", "Viewport.ReferenceOpacity",
            new RelayCommand(CyclePhotoPlaqueReference), _plqReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["PhotoPlaque.View.Translucent"], "",
            "Design.PhotoPlaque.View.Translucent",
            new RelayCommand(() =>
            {
                SetPhotoPlaqueTranslucent(!_plqTranslucent);
            }), _plqTranslucent));
        block.Chips = chips;
        var current = PhotoPlaqueViewName(_plqViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["PhotoPlaque.View.Rule"], "Design.PhotoPlaque.View.Rule")
        };
        // All figure fields and the caption are cleared on every refresh, so this block never
        // carries a figure.
        block.Figure = block.FigureAccent = block.FigureDanger = null;
        block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = "";
        if (shown is not null && shown.Drawable)
        {
            // In path mode the current line shows the state at the chosen progress; in other modes
            // only a blocked path ("hit") raises a warning.
            if (_plqViewMode == "path" && shown.Path is { } path)
            {
                // DeltaAtProgress turns the path lift and the 0–100 progress into a delta, and At
                // evaluates the path state at that delta.
                var pathAt = PhotoPlaqueProcess.At(
                    path, PhotoPlaqueProcess.DeltaAtProgress(path.Lift, _plqProgress));
                current = CadTexts.Format("PhotoPlaque.View.CurrentPath", _plqProgress,
                    PhotoPlaqueArgumentText(PhotoPlaqueProcess.AtText(pathAt)));
                // Five states raise a notice and only "hit" is a warning; "ptouch" reuses the
                // "touch" text and "poss" reuses the "unk" text.
                if (pathAt.St is "hit" or "poss" or "unk" or "touch" or "ptouch")
                    notices.Add(new DeskPlateNotice(
                        pathAt.St == "hit" ? PpNoticeKind.Warning : PpNoticeKind.Info,
                        CadTexts["PhotoPlaque.View.PathState." + (pathAt.St == "ptouch" ? "touch" : pathAt.St == "poss" ? "unk" : pathAt.St)],
                        "Design.PhotoPlaque.View.PathState"));
            }
            else if (_plqViewMode != "path" && shown.Path?.St == "hit")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                    CadTexts["PhotoPlaque.View.Blocked"], "Design.PhotoPlaque.View.Blocked"));
            // The section note is added only when the generator reports at least one section plane
            // for the shown model.
            if (_plqViewMode == "section" &&
                PhotoPlaqueGenerator.SectionPlanes(shown).Count > 0)
            {
                var plane = PhotoPlaqueCurrentPlane(shown, _plqSection);
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("PhotoPlaque.Section.Note." + plane.Id, PlqMm(plane.At)),
                    "Design.PhotoPlaque.View.SectionNote"));
            }
            // In thick mode the current line is replaced by the Z range of the model's dimensions.
            if (_plqViewMode == "thick" && shown.Dims is { } dims)
                current = CadTexts.Format("PhotoPlaque.View.ThickRange", PhotoPlaqueViewName(_plqViewMode),
                    PlqMm(dims.ZLo), PlqMm(dims.ZHi));
        }
        if (_plqViewMode == "path")
        {
            // The progress control is created once and then reused while path mode stays on;
            // leaving path mode drops it.
            var progress = block.Progress
                ?? (block.Progress = new DeskPlateProgress("Design.PhotoPlaque.View.Progress",
                    SetPhotoPlaqueProgress));
            progress.Show(_plqProgress, CadTexts["PhotoPlaque.View.ProgressPath"]);
        }
        else
            block.Progress = null;
        block.Lines = [new DeskPlateLine(CadTexts["PhotoPlaque.View.Current"], current,
            "Design.PhotoPlaque.View.Current")];
        if (_plqReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.ReferenceHiddenNote"], "Design.PhotoPlaque.View.ReferenceHidden"));
        if (_plqViewMode == "path")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.PathNote"], "Design.PhotoPlaque.View.PathNote"));
        if (_plqViewMode == "flat")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.FlatNote"], "Design.PhotoPlaque.View.FlatNote"));
        if (_plqViewMode == "back")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.BackNote"], "Design.PhotoPlaque.View.BackNote"));
        // This notice appears in every mode whenever viewport dimensions are turned off.
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.ReferenceNeedsDimensions"], "Design.PhotoPlaque.View.ReferenceDimensions"));
        if (_plqViewMode == "print")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.View.PrintNote"], "Design.PhotoPlaque.View.PrintNote"));
        if (_plqDiagnostic is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                CadTexts["PhotoPlaque.View.DiagnosticNote"], "Design.PhotoPlaque.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        panel.SetBlock("observe", block);
        // The panel is updated first and the viewport is redrawn afterwards.
        RefreshPhotoPlaqueViewport();
    }
    /// <summary>
    /// Returns null when a member stays where it is. In path mode only the "panel" role moves,
    /// lifted along Z; in print and flat modes every member with vertices is placed in a row. Other
    /// modes and empty meshes get null.
    /// </summary>
    internal static Matrix4x4? PhotoPlaqueMemberMatrix(CadPartSetTemplateOutput output,
        PhotoPlaqueResult model, string mode, int progress,
        IReadOnlyList<CadPartSetTemplateOutput>? all = null)
    {
        switch (mode)
        {
            case "path" when model.Path is { } path && output.Role == "panel":
            {
                var tz = PhotoPlaqueProcess.DeltaAtProgress(path.Lift, progress);
                // A lift under 1e-12 counts as zero, so there is no matrix and the panel is left
                // alone.
                return Math.Abs(tz) < 1e-12
                    ? null
                    : Matrix4x4.CreateTranslation(0, 0, (float)tz);
            }
            case "print" or "flat" when output.Mesh.Vertices.Length > 0:
                // Without the sibling list the member is laid out alone.
                return PhotoPlaquePrintMatrix(output, all ?? [output]);
            default:
                return null;
        }
    }
    /// <summary>
    /// Places members in one row along X, in AllRoles order, with 10 units between them. The row is
    /// centred on X, each member is centred on Y, and its lowest Z is put at zero. Example: with
    /// widths 40 and 20, the first member starts at 0 and the second at 50; the cursor ends at 80,
    /// the total is 70, and both are shifted by −35.
    /// </summary>
    private static Matrix4x4 PhotoPlaquePrintMatrix(CadPartSetTemplateOutput output,
        IReadOnlyList<CadPartSetTemplateOutput> all)
    {
        var roles = PhotoPlaqueTemplateDefinition.AllRoles.ToList();
        // Roles missing from AllRoles get index −1 and so sort first.
        var model = all.Where(o => o.Mesh.Vertices.Length > 0).OrderBy(o => roles.IndexOf(o.Role)).ToList();
        // If this output's own mesh is empty, it is laid out by itself.
        if (!model.Any(o => o.Role == output.Role))
            model = [output];
        float cursor = 0f, local = 0f;
        (Matrix4x4 Transform, Vector3 Min, Vector3 Max) own = default;
        foreach (var member in model)
        {
            var bounds = PartBounds(member);
            if (member.Role == output.Role)
            {
                own = bounds;
                local = cursor - bounds.Min.X;
            }
            cursor += bounds.Max.X - bounds.Min.X + 10f;
        }
        // The trailing gap is removed before centring; Max keeps the total from going negative.
        var total = Math.Max(0f, cursor - 10f);
        // With the row-vector order of System.Numerics, the bounds' transform is applied first and
        // the row translation second.
        return own.Transform *
            Matrix4x4.CreateTranslation(local - total / 2f,
                -(own.Min.Y + own.Max.Y) / 2f, -own.Min.Z);
    }
    /// <summary>
    /// Maps object ids to the world transform of each moved plaque member; the use, section, thick
    /// and back modes never move anything and give an empty map.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> PhotoPlaqueObservationTransforms(CadDocument document)
    {
        var transforms = new Dictionary<Guid, Matrix4x4>();
        if (_plqEdit is null || _plqViewMode is "use" or "section" or "thick" or "back"
            || document.Items is null)
            return transforms;
        var instance = PhotoPlaqueObservedInstance(document);
        if (instance is null || instance.TemplateId != "decor.photo-plaque")
            return transforms;
        var model = PhotoPlaqueDisplayedModel(instance);
        // If no model is available yet, warming is started and nothing moves on this pass.
        if (model is null)
        {
            WarmPhotoPlaque(instance);
            return transforms;
        }
        if (!model.Drawable)
            return transforms;
        var origin = instance.Origin;
        // Where a diagnostic has a mesh for a role, its mesh and pose replace the output's mesh
        // and print frame, so the print layout measures what is actually shown.
        var outputs = instance.Outputs.Select(x =>
            _plqDiagnostic is { } d && d.Mesh.TryGetValue(x.Role, out var diagnosticMesh)
                ? x with { Mesh = diagnosticMesh, PrintFrame = d.Poses[x.Role] }
                : x).ToList();
        foreach (var shown in outputs)
        {
            if (PhotoPlaqueMemberMatrix(shown, model, _plqViewMode, _plqProgress, outputs) is not { } memberMatrix)
                continue;
            var item = document.Items.FirstOrDefault(i => i.Id == shown.ItemId);
            if (item is null)
                continue;
            var pose = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(pose, out var inverse))
                continue;
            // Applied left to right: undo the item pose, move the instance origin to zero, apply
            // the member matrix, move back, then pose again, so the member matrix acts about the
            // instance origin.
            var transform = inverse
                * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                * memberMatrix
                * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z)
                * pose;
            // Every object of the item gets the same transform; a later output with the same item
            // overwrites an earlier one.
            foreach (var obj in document.Objects.Where(x => x.ItemId == shown.ItemId))
                transforms[obj.Id] = transform;
        }
        return transforms;
    }
    private ModelWorkspaceSnapshot ApplyPhotoPlaqueObservation(CadDocument document,
        ModelWorkspaceSnapshot snapshot)
    {
        var edit = _plqEdit;
        if (edit is null)
            return snapshot;
        var instance = PhotoPlaqueObservedInstance(document);
        if (instance?.TemplateId != "decor.photo-plaque")
            return snapshot;
        var displayed = _plqDiagnostic;
        var all = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            // Outputs with no objects in the document are skipped and are not faded.
            var ids = document.Objects
                .Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (ids.Count == 0)
                continue;
            all.UnionWith(ids);
            // Section mode always asks for a section mesh; other modes use the diagnostic mesh for
            // the role if there is one, and otherwise keep the mesh unchanged.
            CadMeshData? mesh = _plqViewMode == "section"
                ? PhotoPlaqueSectionMesh(instance, output, displayed)
                : displayed is { } d && d.Mesh.TryGetValue(output.Role, out var diagnosticMesh)
                    ? diagnosticMesh : null;
            if (mesh is not null)
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh,
                    mesh, instance.Origin);
        }
        // With no plaque objects found, the snapshot is returned without transforms or thickness.
        if (all.Count == 0)
            return snapshot;
        // Observation motion is applied as a final pose, not as an interaction preview.
        var transforms = PhotoPlaqueObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms)
                with { IsInteractionPreview = false };
        snapshot = ApplyPhotoPlaqueThickness(document, instance, snapshot);
        // Plaque meshes become 40% opaque, and the grey fallback colour is used only when a mesh
        // has no colour of its own.
        var render = snapshot.RenderMeshes.Select(mesh => !all.Contains(mesh.ObjectId) ? mesh
            : mesh with { Opacity = 0.4, BaseColorHex = mesh.BaseColorHex ?? "#9AA6B4" }).ToList();
        // Preview triangles point at objects by their index in snapshot.Objects, so plaque ids are
        // turned into indices first.
        var previewItems = snapshot.Objects.Select((value, index) => (value.Id, index))
            .Where(pair => all.Contains(pair.Id)).Select(pair => pair.index).ToHashSet();
        var preview = snapshot.PreviewTriangles.Select(triangle => !previewItems.Contains(triangle.ObjectIndex)
            ? triangle : triangle with { Opacity = 0.4, BaseColorHex = triangle.BaseColorHex ?? "#9AA6B4" }).ToList();
        // Counts as invalid only when there is no diagnostic, the current result cannot be used,
        // and there are draft errors or the state is Invalid.
        var invalid = !displayed.HasValue
                      && !edit.CanUseCurrentResult
                      && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        // Fading is used only when translucency is on or the edit is invalid; otherwise the moved
        // and replaced meshes stay fully opaque.
        if (!_plqTranslucent && !invalid)
            return snapshot;
        return snapshot with { RenderMeshes = render, PreviewTriangles = preview };
    }
}
