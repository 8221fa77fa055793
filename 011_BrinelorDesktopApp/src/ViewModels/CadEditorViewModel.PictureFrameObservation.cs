/*
 * Builds the picture frame's "observe" panel block and turns the chosen view mode into per-object
 * display changes in the workspace. RefreshPictureFrameObservation builds the chips, status line
 * and notices from shared view fields: _pfrViewMode, _pfrSection, _pfrProgress, _pfrReference,
 * _pfrTranslucent and _pfrDiagnostic. ApplyPictureFrameObservation rewrites a workspace snapshot.
 * It swaps in section or diagnostic meshes, applies the moves from
 * PictureFrameObservationTransforms, and fades the frame's meshes when translucent or invalid.
 * Those moves come from PictureFrameMemberMatrix, which picks a path, explode or print placement
 * for each output role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, this takes precedence over the edit's committed instance as the source of the
    /// model the observe block describes.
    /// </summary>
    TorviNia.Core.Templates.CadPartSetTemplateInstance? _pfrResult;
    (PictureFrameModel Model, IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Meshes, IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? _pfrDiagnostic;
    /// <summary>
    /// Nothing is built until both the panel and the edit session exist; the finished block
    /// replaces the panel's "observe" block.
    /// </summary>
    void RefreshPictureFrameObservation()
        {
        if (_pfrPanel is null || _pfrEdit is null)
            return;
        PictureFrameModel? observed = PictureFrameDisplayedModel(_pfrResult ?? _pfrEdit.Committed);
        DeskPlateBlockViewModel block = PfrBlock("observe");
        List<DeskPlateChip> chips = new();
        // One chip per view mode, marked active when it matches _pfrViewMode; section chips and
        // path-step chips are added after it only in their own modes.
        chips.AddRange(PictureFrameViewModes.Select(mode => new DeskPlateChip(PictureFrameViewName(mode), "", "Design.PictureFrame.View." + mode,
            new RelayCommand(() => SetPictureFrameViewMode(mode)), mode == _pfrViewMode)));
        bool viewPath = _pfrViewMode == "path";
        if (_pfrViewMode == "section")
            chips.AddRange(PictureFrameSections.Select(id => new DeskPlateChip(CadTexts["PictureFrame.Section." + id], "", "Design.PictureFrame.View.Section." + id,
                new RelayCommand(() => SetPictureFrameSection(id)), _pfrSection == id)));
        // Path steps need a model with a path; each chip jumps progress to the step's Duration,
        // shown as a percentage.
        if (viewPath && observed?.Path is not null)
            chips.AddRange(PictureFramePaths.Actions(observed.Use).Select(a => new DeskPlateChip(PictureFrameArgumentText(a.Name), a.Duration + "%", "Design.PictureFrame.View.Step." + a.K,
                new RelayCommand(() => SetPictureFrameProgress(a.Duration)), _pfrProgress == a.Duration)));
        // Reference 0 reads as hidden, 1 as strong and any other value as faint; the chip counts
        // as active for every value above 0.
        chips.Add(new DeskPlateChip(CadTexts[_pfrReference switch
            {
            0 => "PictureFrame.View.ReferenceHidden",
            1 => "PictureFrame.View.ReferenceStrong",
            _ => "PictureFrame.View.ReferenceFaint",
            }], "", "Viewport.ReferenceOpacity",
            new RelayCommand(CyclePictureFrameReference), _pfrReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["PictureFrame.View.Translucent"], "", "Design.PictureFrame.View.Translucent",
            new RelayCommand(() => SetPictureFrameTranslucent(!_pfrTranslucent)), _pfrTranslucent));
        block.Chips = chips;
        string status = PictureFrameViewName(_pfrViewMode);
        List<DeskPlateNotice> notices = new() { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.Rule"], "Design.PictureFrame.View.Rule") };
        // Only a drawable model adds the path status, section note and path-state notices;
        // otherwise the status stays the bare view name.
        if (observed is not null && observed.Drawable)
            {
            if (viewPath)
                status = CadTexts.Format("PictureFrame.View.CurrentPath", _pfrProgress, PictureFramePathLabel(observed, _pfrProgress));
            if (_pfrViewMode == "section")
                {
                PictureFrameSectionPlane? plane = PictureFrameCurrentPlane(observed, _pfrSection);
                if (plane is not null)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info, PictureFrameSectionNote(observed, plane), "Design.PictureFrame.View.SectionNote"));
                }
            // In path view, a "hit" state at the current progress is a warning and the other
            // listed states are info. Outside path view, only a blocked "hit" on the whole path
            // view is reported, with its hit count.
            if (viewPath && observed.PathAt(_pfrProgress) is { State: "hit" or "unk" or "touch" or "partial" } state)
                notices.Add(new DeskPlateNotice(state.State == "hit" ? PpNoticeKind.Warning : PpNoticeKind.Info, CadTexts["PictureFrame.View.PathState." + state.State], "Design.PictureFrame.View.PathState"));
            else if (!viewPath && observed.Path is not null && observed.PathView is { State: "hit" } blocked)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("PictureFrame.View.Blocked", blocked.Hits), "Design.PictureFrame.View.Blocked"));
            }
        if (viewPath)
        {
            // ??= keeps an existing progress control across refreshes and creates one only the
            // first time path view is shown.
            block.Progress ??= new DeskPlateProgress("Design.PictureFrame.View.Progress", SetPictureFrameProgress);
            block.Progress.Show(_pfrProgress, CadTexts["PictureFrame.View.ProgressPath"]);
        }
        else block.Progress = null;
        block.Lines = [
            new DeskPlateLine(CadTexts["PictureFrame.View.Current"], status,
                "Design.PictureFrame.View.Current")];
        if (_pfrReference == 0) notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.ReferenceHiddenNote"], "Design.PictureFrame.View.ReferenceHidden"));
        if (viewPath) notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.PathNote"], "Design.PictureFrame.View.PathNote"));
        if (_pfrViewMode == "explode") notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.ExplodeNote"], "Design.PictureFrame.View.ExplodeNote"));
        if (!ShowViewportDimensions) notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.ReferenceNeedsDimensions"], "Design.PictureFrame.View.ReferenceDimensions"));
        if (_pfrViewMode == "print") notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.View.PrintNote"], "Design.PictureFrame.View.PrintNote"));
        if (_pfrDiagnostic is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["PictureFrame.View.DiagnosticNote"], "Design.PictureFrame.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        // The observe block carries no figure, so every figure slot is cleared on each refresh.
        block.Figure = block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = "";
        _pfrPanel.SetBlock("observe", block);
    }
    /// <summary>
    /// Explode moves keep 16 along local Y and back 16 along local Z. PictureFrameLocalDirection
    /// later swaps Y and Z, so back's (0,0,16) becomes (0,16,0) before rotation.
    /// </summary>
    static (double X, double Y, double Z) PictureFrameExplode(string role) => role switch
        {
        "keep" => (0, 16, 0),
        "back" => (0, 0, 16),
        _ => (0, 0, 0),
        };
    /// <summary>
    /// With no path, or for the base role, the offset is zero. Under "desk" use, the mount's step
    /// is added to back and keep; for example, back (1,0,0) plus mount (0,2,0) gives (1,2,0).
    /// </summary>
    internal static (double X, double Y, double Z) PictureFramePathOffset(PictureFrameModel model, string role, int progress)
        {
        if (model.Path is null || role == "base")
            return (0, 0, 0);
        var pose = PictureFramePaths.Pose(model, progress);
        // Each part's offset at this progress (the path pose gives one per part; a missing part stays put).
        (double x, double y, double z) Step(string part) => pose.TryGetValue(part, out var p) ? (p.Item1, p.Item2, p.Item3) : (0, 0, 0);
        (double x, double y, double z) mount = model.Use == "desk" ? Step("mount") : (0, 0, 0);
        (double x, double y, double z) local = role switch
            {
            "back" => Step("back"),
            "keep" => Step("keep"),
            _ => (0, 0, 0),
            };
        return (local.x + mount.x, local.y + mount.y, local.z + mount.z);
        }
    /// <summary>
    /// The offset's Y and Z are swapped, then rotated by the frame member's use pose (identity when
    /// absent), then by the model's placement.
    /// </summary>
    static CadVector3 PictureFrameLocalDirection(PictureFrameModel model, (double X, double Y, double Z) d)
        {
        var rotation = model.Member("frame")?.UsePose ?? CadRigidPose.Identity;
        return model.Placement.Direction(rotation.Direction(new(d.X, d.Z, d.Y)));
        }
    internal static Matrix4x4? PictureFrameMemberMatrix(CadPartSetTemplateOutput output, PictureFrameModel model, string mode, int progress,
        IReadOnlyList<CadPartSetTemplateOutput>? all = null)
        {
        // A move whose summed absolute components are below 1e-12 yields null, so unmoved parts
        // get no transform entry at all.
        static Matrix4x4? Shift(CadVector3 d) => Math.Abs(d.X) + Math.Abs(d.Y) + Math.Abs(d.Z) < 1e-12
            ? null : Matrix4x4.CreateTranslation((float)d.X, (float)d.Y, (float)d.Z);
        // In explode, the base moves -14 along placement Z with no use-pose rotation; print
        // applies only to non-empty meshes; every other mode gives null.
        return mode switch
            {
            "path" => model.Path is null ? null : Shift(PictureFrameLocalDirection(model, PictureFramePathOffset(model, output.Role, progress))),
            "explode" when output.Role != "base" => Shift(PictureFrameLocalDirection(model, PictureFrameExplode(output.Role))),
            "explode" => Shift(model.Placement.Direction(new(0, 0, -14))),
            "print" when output.Mesh.Vertices.Length != 0 => PictureFramePrintMatrix(output, all ?? [output]),
            _ => null,
            };
        }
    /// <summary>
    /// Lays non-empty members in a row along X in role order, with a gap of 10. Each part is
    /// centred on Y and rests on Z=0. Example: widths 20 then 30 give x=70 and width 60, so the
    /// first spans -30..-10 and the second 0..30.
    /// </summary>
    static Matrix4x4 PictureFramePrintMatrix(CadPartSetTemplateOutput output, IReadOnlyList<CadPartSetTemplateOutput> all)
        {
        // Roles missing from AllRoles get IndexOf -1 and sort ahead of the known roles.
        List<CadPartSetTemplateOutput> members = all.Where(o => o.Mesh.Vertices.Length != 0)
            .OrderBy(o => PictureFrameTemplateDefinition.AllRoles.ToList().IndexOf(o.Role)).ToList();
        // If this output's role is not among the members, it is laid out alone, centred at X=0.
        if (!members.Any(o => o.Role == output.Role))
            members = [output];
        float x = 0, own = 0;
        (Matrix4x4 Rot, Vector3 Min, Vector3 Max) found = default;
        foreach (CadPartSetTemplateOutput member in members)
            {
            (Matrix4x4 Rot, Vector3 Min, Vector3 Max) r = PictureFrameOutputBounds(member);
            if (member.Role == output.Role)
                {
                found = r;
                own = x - r.Min.X;
                }
            x += r.Max.X - r.Min.X + 10;
            }
        float width = Math.Max(0, x - 10);
        // Row-vector order: the print-frame pose is applied first, then the layout shift.
        return found.Rot * Matrix4x4.CreateTranslation(own - width / 2, -(found.Min.Y + found.Max.Y) / 2, -found.Min.Z);
        }

    // Moved unchanged from CadEditorViewModel.PlantQueueFields.Unused.cs: the print bounds PictureFramePrintMatrix reads.
    /// <summary>
    /// Bounds are taken after the print-frame pose is applied, so lo and hi are axis-aligned in
    /// print space, not in model space.
    /// </summary>
    internal static (Matrix4x4 frame, Vector3 lo, Vector3 hi) PictureFrameOutputBounds(CadPartSetTemplateOutput o)
    {
        // Vertex positions are narrowed to float before the pose is applied.
        Matrix4x4 m = PoseMatrix(o.PrintFrame);
        Vector3[] array = (from v in o.Mesh.Vertices
                           select Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), m)).ToArray();
        if (array.Length != 0)
        {
            return (m, new Vector3(array.Min((Vector3 p) => p.X), array.Min((Vector3 p) => p.Y), array.Min((Vector3 p) => p.Z)), new Vector3(array.Max((Vector3 p) => p.X), array.Max((Vector3 p) => p.Y), array.Max((Vector3 p) => p.Z)));
        }

        // An empty mesh yields zero bounds, so it takes no width beyond the gap in a print row.
        return (m, Vector3.Zero, Vector3.Zero);
    }
    /// <summary>
    /// Returns a map from object id to display transform. It is empty outside path, explode and
    /// print, for another template, or when no model is ready yet.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> PictureFrameObservationTransforms(CadDocument document)
        {
        Dictionary<Guid, Matrix4x4> result = new();
        if (_pfrEdit is null || _pfrViewMode is not ("path" or "explode" or "print") || document.Items is null)
            return result;
        CadPartSetTemplateInstance? instance = PictureFrameObservedInstance(document);
        if (instance?.TemplateId != "decor.picture-frame")
            return result;
        PictureFrameModel? model = PictureFrameDisplayedModel(instance);
        if (model is null)
            {
            // Starts warming the model and returns no transforms this pass; a later call can use
            // the warmed model.
            WarmPictureFrame(instance);
            return result;
            }
        if (!model.Drawable)
            return result;
        CadVector3 targetOrigin = instance.Origin;
        // Roles covered by the diagnostic get its mesh and print pose, so the print layout
        // measures the diagnostic geometry.
        List<CadPartSetTemplateOutput> displayedOutputs = instance.Outputs
            .Select(output => _pfrDiagnostic?.Meshes.TryGetValue(output.Role, out var mesh) == true
                ? output with { Mesh = mesh, PrintFrame = _pfrDiagnostic.Value.Poses[output.Role] }
                : output)
            .ToList();
        foreach (CadPartSetTemplateOutput shown in displayedOutputs)
            {
            if (PictureFrameMemberMatrix(shown, model, _pfrViewMode, _pfrProgress, displayedOutputs) is not { } localTransform)
                continue;
            if (document.Items.FirstOrDefault(i => i.Id == shown.ItemId) is not { } item)
                continue;
            // Maps the item's local space to world space: its edit pose composed with the inverse
            // of its source frame.
            Matrix4x4 worldTransform = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(worldTransform, out Matrix4x4 inverse))
                continue;
            // Undoes the world placement, moves the instance origin to zero, applies the local
            // move, moves back and reapplies the world placement. The local move therefore acts
            // about the instance origin.
            Matrix4x4 transform = inverse * Matrix4x4.CreateTranslation((float)-targetOrigin.X, (float)-targetOrigin.Y, (float)-targetOrigin.Z)
                * localTransform * Matrix4x4.CreateTranslation((float)targetOrigin.X, (float)targetOrigin.Y, (float)targetOrigin.Z)
                * worldTransform;
            // Every object of the output's item gets the same transform, replacing any earlier
            // entry for that id.
            foreach (CadObject object_ in document.Objects.Where(x => x.ItemId == shown.ItemId))
                result[object_.Id] = transform;
            }
        return result;
        }
    /// <summary>
    /// Returns the snapshot unchanged unless an edit session exists and the observed instance is a
    /// picture frame.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyPictureFrameObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
        {
        if (_pfrEdit is null)
            return snapshot;
        CadPartSetTemplateInstance? instance = PictureFrameObservedInstance(document);
        if (instance?.TemplateId != "decor.picture-frame")
            return snapshot;
        (PictureFrameModel Model, IReadOnlyDictionary<string, TorviNia.Core.Models.CadMeshData> Meshes, IReadOnlyDictionary<string, TorviNia.Core.Models.CadRigidPose> Poses)? diagnostic = _pfrDiagnostic;
        HashSet<Guid> all = [];
        foreach (CadPartSetTemplateOutput output in instance.Outputs)
            {
            HashSet<Guid> ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (ids.Count == 0)
                continue;
            all.UnionWith(ids);
            // Section view takes the section mesh; otherwise the diagnostic mesh for the role is
            // used if one exists, and no replacement is made when neither applies.
            CadMeshData? mesh = _pfrViewMode == "section"
                ? PictureFrameSectionMesh(instance, output, diagnostic)
                : diagnostic?.Meshes is { } meshes && meshes.TryGetValue(output.Role, out CadMeshData? item) ? item : null;
            if (mesh is not null)
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, mesh, instance.Origin);
            }
        // If no output has objects in the document, no transforms or fading are applied.
        if (all.Count == 0)
            return snapshot;
        var transforms = PictureFrameObservationTransforms(document);
        // Observation moves are marked as not being an interaction preview.
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // Shown as invalid only without a diagnostic, when the current result is unusable and the
        // draft has errors or is stale.
        bool invalid = diagnostic is null && !_pfrEdit.CanUseCurrentResult && (_pfrEdit.DraftErrors.Count > 0 || _pfrEdit.State == TemplateEditState.Stale);
        if (!_pfrTranslucent && !invalid)
            return snapshot;
        // Preview triangles refer to objects by snapshot index, so the frame's object ids are
        // turned into indices first.
        HashSet<int> indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => all.Contains(p.Id)).Select(p => p.i).ToHashSet();
        // Frame meshes and triangles drop to 0.4 opacity; an existing base colour is kept, and
        // only a missing one gets the grey default.
        return snapshot with
            {
            RenderMeshes = snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToArray(),
            };
        }
}
