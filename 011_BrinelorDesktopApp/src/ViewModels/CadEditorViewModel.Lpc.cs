/*
 * Supports the observation mode of a light-hook template instance in the CAD editor. It picks a
 * structural region from a viewport click, keeps the local view fields consistent with the style
 * that is actually displayed, and rebuilds the "observe" panel block. It also rewrites the
 * workspace snapshot: ApplyLightHookObservation swaps in a section or diagnostic mesh, applies the
 * body transforms from LightHookObservationTransforms (built through LightHookBodyMatrix), and
 * fades the body when asked to or when the edit failed. The _lhk fields are shared state: each
 * setter raises OnPropertyChanged for the matching property, and NormalizeLightHookView then
 * refreshes the panel and schedules a preview refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    // ── locating a structural part from the viewport ────────────────────

    private void LocateLightHookRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Observation mode only.
        if (_lhkEdit == null || _lhkPanel == null
            || _lhkViewMode is not ("use" or "section" or "bare")) return;

        // Resolve the hit object's item and the hook instance shown for it.
        var document = _session.PreviewDocument;
        // A click on an object whose item is not the observed hook item ends the method here, so
        // only the observed hook's objects can select a region.
        var itemId = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        if (itemId != _lhkItemId || document.Items?.FirstOrDefault(i => i.Id == _lhkItemId) is not { } item) return;
        var observed = LightHookObservedInstance(document);
        var model = LightHookDisplayedModel(observed);
        // Without an observed instance or a model with geometry there are no parts to test, so the
        // click changes nothing.
        if (observed == null || model == null || !model.HasGeometry) return;

        // World point → part-local millimetres.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var back)) return;
        // back inverts the item's edit pose composed with its inverted source frame, mapping the
        // world hit into part space; a singular pose already returned above.
        var part = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), back);
        // The instance origin is subtracted first, then the model placement is undone, so point is
        // expressed in the model's own coordinates like the solid planes.
        var point = model.Placement.Inverse().Point(new CadVector3(part.X - observed.Origin.X,
            part.Y - observed.Origin.Y, part.Z - observed.Origin.Z));

        // The part whose own solid surface is nearest the ray.
        string? best = null;
        // Tracks the nearest accepted piece so far; any piece farther than 0.6 from the point is
        // never chosen.
        var distance = double.PositiveInfinity;
        foreach (var solid in model.Parts)
            foreach (var piece in solid.Pieces)
            {
                var d = LightHookPieceDistance(piece, point);
                // Only strictly nearer pieces replace the best one, so on ties (for example two
                // pieces both containing the point at 0) the first one found wins; parts with no
                // region for this style are skipped.
                if (d <= 0.6 && d < distance && LightHookRegionOf(solid.Tag, model.Style) is { } region)
                {
                    best = region;
                    distance = d;
                }
            }
        // With no piece within tolerance the current region selection is left unchanged.
        if (best != null) SelectLightHookRegion(best);
    }

    /// <summary>How far a point lies outside a solid (0 = inside).</summary>
    private static double LightHookPieceDistance(LightHookSolid solid, CadVector3 p)
    {
        // Each plane gives the signed distance n·p − D, and the largest of these is how far the
        // point lies outside the convex piece. Example: normal (1,0,0), D = 5, point x = 7 gives
        // 2. With no planes d stays negative infinity and clamps to 0, so the point counts as
        // inside.
        var d = double.NegativeInfinity;
        foreach (var plane in solid.Planes)
            d = Math.Max(d, plane.Normal.X * p.X + plane.Normal.Y * p.Y + plane.Normal.Z * p.Z - plane.D);
        // Any negative value (inside every plane) is reported as 0.
        return Math.Max(0, d);
    }

    // ── observation state ───────────────────────────────────────────────

    /// <summary>Brings the local view state into agreement with what is actually displayed.</summary>
    private void NormalizeLightHookView(CadPartSetTemplateInstance? shown)
    {
        // When the displayed style is unknown the section and region checks are skipped, and only
        // the cache check and refreshes below run.
        var displayed = LightHookDisplayedStyle(shown);
        if (displayed is not null)
        {
            // The hole section and each region exist only for their own style.
            if (_lhkSection == "hole" && displayed != "S02") { _lhkSection = "hook"; OnPropertyChanged(nameof(LightHookSection)); }
            // Regions without a listed style requirement are always kept; "frame" needs S03,
            // "hole" S02 and "tape" S01.
            if (_lhkRegion is { } kept
                && kept switch { "frame" => displayed != "S03", "hole" => displayed != "S02", "tape" => displayed != "S01", _ => false })
            {
                _lhkRegion = null;
                OnPropertyChanged(nameof(LightHookRegion));
            }
        }
        // A cached slice belongs to one exact body; drop it once the shown body differs.
        if (_lhkSectionCache is { } cached && shown?.Output("body") is { } body
            && !cached.Item1.StartsWith(body.MeshFingerprint, StringComparison.Ordinal))
            _lhkSectionCache = null;

        // The panel is rebuilt after the adjustments above so its chips and notices match the
        // corrected state.
        RefreshLightHookObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>Plain Use view, progress 0, whole frame.</summary>
    private void ResetLightHookView()
    {
        // Only fields and property notifications are reset here; the panel and preview are not
        // refreshed, so the caller must refresh them. Reference level 2 falls into the "all" label
        // in RefreshLightHookObservation.
        _lhkViewMode = "use";
        _lhkProgress = 0;
        _lhkReference = 2;
        _lhkTranslucent = false;
        _lhkSection = "hook";
        _lhkRegion = null;
        _lhkSectionCache = null;
        OnPropertyChanged(nameof(LightHookViewMode));
        OnPropertyChanged(nameof(LightHookProgress));
        OnPropertyChanged(nameof(LightHookReferenceLevel));
        OnPropertyChanged(nameof(IsLightHookReferenceShown));
        OnPropertyChanged(nameof(IsLightHookTranslucent));
        OnPropertyChanged(nameof(LightHookSection));
        OnPropertyChanged(nameof(LightHookRegion));
    }

    /// <summary>
    /// Any unrecognised mode falls back to the Use label.
    /// </summary>
    private static string LightHookViewName(string mode) => UiTexts[mode switch
    {
        "section" => "LightHook.View.section", "path" => "LightHook.View.path",
        "bare" => "LightHook.View.bare", "print" => "LightHook.View.print",
        _ => "LightHook.View.use"
    }];

    private void RefreshLightHookObservation()
    {
        if (_lhkPanel is not { } panel || _lhkEdit is not { } edit) return;
        // A pending result is preferred over the committed one, so the panel describes the same
        // instance that the viewport shows.
        var shown = _lhkResult ?? edit.Committed;
        // The style comes from the displayed model when there is one, otherwise from the current
        // parameter values.
        var style = LightHookDisplayedStyle(shown)
            ?? LightHookParameterResolver.E(LightHookValues(), "style");
        var block = LhkBlock("observe");

        var chips = new List<DeskPlateChip>();
        // One chip per view mode; the current mode's chip is marked active and clicking a chip
        // switches the mode.
        chips.AddRange(LightHookViewModes.Select(mode => new DeskPlateChip(LightHookViewName(mode), "",
            "Viewport.ObserveMode." + (mode switch { "section" => "Section", "path" => "Path", "bare" => "Bare", "print" => "Print", _ => "Use" }),
            new RelayCommand(() => SetLightHookViewMode(mode)), mode == _lhkViewMode)));
        // In Path mode each action of the style adds a chip labelled with its percentage; clicking
        // it jumps the progress there, and the chip is active when the progress equals it exactly.
        if (_lhkViewMode == "path")
            chips.AddRange(LightHookParameterResolver.Actions(style).Select(a =>
                new DeskPlateChip(LightHookActionName(a.Item1), a.Item2 + "%",
                    "Design.LightHook.View.Step." + a.Item1, new RelayCommand(() => SetLightHookProgress(a.Item2)),
                    _lhkProgress == a.Item2)));
        // Level 0 shows the hidden label, 1 the faint label and any other value the all label; the
        // chip counts as active whenever references are shown at all.
        chips.Add(new DeskPlateChip(CadTexts[_lhkReference switch
        { 0 => "LightHook.View.ReferenceHidden",
          1 => "LightHook.View.ReferenceFaint",
          _ => "LightHook.View.ReferenceAll" }], "",
            "Viewport.ReferenceOpacity", new RelayCommand(CycleLightHookReference), _lhkReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["LightHook.View.Translucent"], "", "Design.LightHook.View.Translucent",
            new RelayCommand(() => SetLightHookTranslucent(!_lhkTranslucent)), _lhkTranslucent));
        block.Chips = chips;

        var displayed = LightHookDisplayedModel(shown);
        var currentLabel = LightHookViewName(_lhkViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["LightHook.View.Rule"], "Design.LightHook.View.Rule")
        };
        // Notices that describe geometry are only added once the displayed model has geometry.
        if (displayed is not null && displayed.HasGeometry)
        {
            if (_lhkViewMode == "path")
            {
                currentLabel = CadTexts.Format("LightHook.View.CurrentPath", _lhkProgress, LightHookPathLabel(displayed, _lhkProgress));
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                    CadTexts.Format("LightHook.View.PathSamples", 101), "Design.LightHook.View.Samples"));
                if (!displayed.ItemUse)
                    notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.Path.ItemOff"],
                        "Design.LightHook.View.ItemOff"));
            }
            else if (_lhkViewMode == "use" && displayed.ItemUse && displayed.Rest != null)
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.View.UseSeat"],
                    "Design.LightHook.View.UseSeat"));
            if (_lhkViewMode == "section")
                notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts[_lhkSection == "hole"
                    ? "LightHook.View.SectionHole" : "LightHook.View.SectionHook"], "Design.LightHook.View.SectionNote"));
        }
        if (_lhkViewMode == "path")
        {
            // The progress control is created once and reused while Path mode stays on, and it is
            // dropped in every other mode.
            block.Progress ??= new DeskPlateProgress("Design.LightHook.View.Progress", SetLightHookProgress);
            block.Progress.Show(_lhkProgress, CadTexts["LightHook.View.ProgressPath"]);
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["LightHook.View.ProcessDimensions"], "Design.LightHook.View.ProcessDimensions"));
        }
        else block.Progress = null;
        // The current line shows the plain view name, or in Path mode the progress together with
        // its path label.
        block.Lines = [new DeskPlateLine(CadTexts["LightHook.View.Current"], currentLabel, "Design.LightHook.View.Current")];
        if (_lhkReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.View.ReferenceHiddenNote"],
                "Design.LightHook.View.ReferenceHidden"));
        if (_lhkViewMode == "bare")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.View.BareNote"], "Design.LightHook.View.BareNote"));
        if (!ShowViewportDimensions)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["LightHook.View.ReferenceNeedsDimensions"],
                "Design.LightHook.View.ReferenceDimensions"));
        if (_lhkViewMode == "print")
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["LightHook.View.PrintNote"], "Design.LightHook.View.PrintNote"));
        // A diagnostic result raises a warning notice whatever the view mode.
        if (_lhkDiagnostic.HasValue)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["LightHook.View.DiagnosticNote"],
                "Design.LightHook.View.Diagnostic"));
        block.Notices = notices;
        // Caption and figure fields are cleared on every refresh so content left from another
        // state is not shown.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        // The rebuilt block replaces the previous "observe" block in the panel.
        panel.SetBlock("observe", block);
    }

    /// <summary>The body's change in transform: a translation along the path at a sampled
    /// progress, or the pose in print orientation. Null when nothing should move.</summary>
    internal static Matrix4x4? LightHookBodyMatrix(CadPartSetTemplateInstance instance, LightHookModel model,
        string mode, int progress, CadMeshData? displayed = null, CadRigidPose? frame = null)
    {
        if (mode == "path")
        {
            // Only the two offset channels move the body.
            var pose = LightHookParameterResolver.PathPose(model, progress);
            // With both offsets at zero no transform is produced, so the body is drawn in place.
            if (pose.Dy == 0 && pose.Dz == 0) return null;
            // The local (0, Dy, Dz) offset is mapped through the model placement's Direction
            // before it becomes a world-axis translation.
            var shift = model.Placement.Direction(new CadVector3(0, pose.Dy, pose.Dz));
            return Matrix4x4.CreateTranslation((float)shift.X, (float)shift.Y, (float)shift.Z);
        }
        if (mode == "print" && instance.Output("body") is { } output)
        {
            // The body keeps its evaluation frame while its output mesh is replaced with the
            // shown one, so the same compiled pose brings the new geometry into the part frame.
            var shown = displayed is { Vertices.Length: > 0 } d
                ? output with { Mesh = d, PrintFrame = frame ?? output.PrintFrame } : output;
            // A replacement mesh is used only if it has vertices, and its frame falls back to the
            // output's own print frame; an empty mesh yields no matrix.
            if (shown.Mesh.Vertices.Length != 0)
                return DeviceStandPrintMatrix(shown, 0);
        }
        return null;
    }

    /// <summary>Per-object transforms that move the observed hook's body in the Path and Print views.</summary>
    internal Dictionary<Guid, Matrix4x4> LightHookObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        // Only Path and Print move the body, so the other modes always return an empty map.
        if (_lhkEdit == null || _lhkViewMode is not ("path" or "print")) return result;
        if (document.Items == null) return result;
        var instance = LightHookObservedInstance(document);
        if (instance == null || instance.TemplateId != "home-hardware.light-hook") return result;
        var model = LightHookDisplayedModel(instance);
        // No model yet: warm it and leave the body in place.
        if (model == null) { WarmLightHook(instance.Parameters); return result; }
        if (!model.HasGeometry) return result;
        // The diagnostic mesh and frame, when present, make the Print pose match the geometry that
        // is being drawn.
        var matrix = LightHookBodyMatrix(instance, model, _lhkViewMode, _lhkProgress, _lhkDiagnostic?.Item2,
            _lhkDiagnostic?.Item3);
        if (matrix is not { } changed) return result;
        // The move is applied in part space about the instance origin.
        var output = instance.Output("body");
        var item = document.Items.FirstOrDefault(i => i.Id == output?.ItemId);
        if (output == null || item == null) return result;
        var assembly = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
        if (!Matrix4x4.Invert(assembly, out var back)) return result;
        var o = instance.Origin;
        // Using System.Numerics row-vector order, a vertex goes world → part (back), is shifted so
        // the instance origin sits at zero, takes the change, is shifted back, and returns to
        // world (assembly).
        var delta = back
            * Matrix4x4.CreateTranslation((float)-o.X, (float)-o.Y, (float)-o.Z) * changed
            * Matrix4x4.CreateTranslation((float)o.X, (float)o.Y, (float)o.Z) * assembly;
        // Every object of the body's item gets the same delta, so the whole body moves as one.
        foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId))
            result[obj.Id] = delta;
        return result;
    }

    private ModelWorkspaceSnapshot ApplyLightHookObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_lhkEdit is not { } edit) return snapshot;
        // The hook instance currently shown.
        var instance = LightHookObservedInstance(document);
        if (instance == null || instance.TemplateId != "home-hardware.light-hook"
            || instance.Output("body") is not { } output) return snapshot;

        // The ids of the objects that render the hook body; the mesh and opacity changes below
        // touch only these.
        var objects = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
        // With no body objects in the document there is nothing to alter.
        if (objects.Count == 0) return snapshot;

        // Section: render the clipped cross-section; otherwise a diagnostic mesh, if any.
        var model = _lhkDiagnostic;
        // Section mode draws the clipped section built from the instance and output; other modes
        // draw the diagnostic mesh when one exists, else the body mesh stays as it is.
        var section = _lhkViewMode == "section"
            ? LightHookSectionMesh(instance, output, model)
            : model?.Item2;
        if (section is not null)
            snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, section, instance.Origin);

        // Use and Section have no movement; Path and Print move the body.
        var transforms = LightHookObservationTransforms(document);
        // The moved snapshot is flagged as a normal preview rather than an interaction preview.
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };

        // A translucent view, or a failed edit without a diagnostic mesh, draws the hook see-through.
        var suppressed = model is null && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        // Suppressed applies only when there is no diagnostic, the current result cannot be used,
        // and there are draft errors or the edit is invalid.
        if (!_lhkTranslucent && !suppressed) return snapshot;

        // Preview triangles refer to objects by index rather than id, so the body's indices are
        // collected first.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => objects.Contains(p.Id)).Select(p => p.i).ToHashSet();
        // Matching meshes and triangles are drawn at opacity 0.4, and the fallback color is
        // applied only where no base color is already set.
        snapshot = snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToArray()
        };
        return snapshot;
    }
}
