/*
 * Drives the observation views of an emboss-tool part set: the "observe" block in the editor
 * panel, the viewport bar, the 2D section and trace overlays, and per-object matrices that pose
 * the plate and roller in the 3D scene. The view state lives in _emtViewMode, _emtProgress,
 * _emtSpin, _emtReference and _emtTranslucent. The public setters change that state and then call
 * EmbossToolObservationChanged, which rebuilds the panel, bar and overlay and schedules a preview
 * refresh. ApplyEmbossToolObservation then works on a workspace snapshot: it swaps in diagnostic
 * meshes, applies the member transforms from EmbossToolObservationTransforms and fades the members
 * when asked.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Rebuilds the bar, the overlay and the panel's "observe" block from the current view state.
    /// The bar and overlay are refreshed even when no edit is open, but the panel block is built
    /// only while an edit and its panel both exist.
    /// </summary>
    private void RefreshEmbossToolObservation()
    {
        var observed = EmbossToolObservedInstance(_session.Document);
        var displayedModel = EmbossToolDisplayedModel(observed);
        // Outside an edit, an observed part set with no cached model triggers a warm-up. This
        // refresh still goes ahead without a model, so the bar and overlay fall back to their
        // empty cases.
        if (_emtEdit == null
            && observed != null
            && displayedModel == null)
            WarmEmbossTool(observed);
        RefreshEmbossToolViewBar(observed, displayedModel);
        RefreshEmbossToolViewOverlay(observed, displayedModel);
        var panel = _emtPanel;
        if (panel == null || _emtEdit == null) return;
        // Without a displayed model, roller versus plate is resolved from the panel's current
        // parameter values.
        var roller = displayedModel?.Spec.IsRoller
            ?? EmbossToolParameterResolver.IsRoller(EmbossToolValues());
        var block = EmtBlock("observe");
        // The block is cleared before its chips, lines and notices are replaced, so nothing from
        // the previous mode is left over.
        EmtClear(block, true);
        var chips = EmbossToolModeChips(roller, "Design.EmbossTool.View.");
        if (_emtViewMode == "trace")
            chips.AddRange(EmbossToolTraceChips(roller, "Design.EmbossTool.View.Trace."));
        if (_emtViewMode == "section" && displayedModel != null)
            chips.AddRange(EmbossToolSectionChips(displayedModel, "Design.EmbossTool.View.Section."));
        // The reference chip has three states: 0 is hidden, 1 is strong and any other value is
        // faint. The chip counts as active for any value above 0.
        chips.Add(new DeskPlateChip(EmtT(
            _emtReference == 0 ? "Design.EmbossTool.View.ReferenceHidden"
            : _emtReference == 1 ? "Design.EmbossTool.View.ReferenceStrong"
            : "Design.EmbossTool.View.ReferenceFaint"),
            "", "Design.EmbossTool.View.Reference",
            new RelayCommand(CycleEmbossToolReference), _emtReference > 0));
        chips.Add(new DeskPlateChip(EmtT("Design.EmbossTool.View.Translucent"), "",
            "Design.EmbossTool.View.Translucent",
            new RelayCommand(() => SetEmbossToolTranslucent(!_emtTranslucent)), _emtTranslucent));
        block.Chips = chips;
        // The slider appears in path mode, and also for a roller in whole or apart mode, where it
        // drives the spin instead.
        block.Progress = _emtViewMode == "path" || EmbossToolSpinSlider(displayedModel)
            ? EmbossToolSlider(displayedModel) : null;
        block.Lines = [new DeskPlateLine(EmtT("Design.EmbossTool.View.Current"),
            EmbossToolObserveLine(displayedModel, roller),
            "Design.EmbossTool.View.CurrentLine")];
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.View.Rule"),
                "Design.EmbossTool.View.Rule"),
            new(PpNoticeKind.Info, EmtT("Design.EmbossTool.View.Note."
                + _emtViewMode + (roller ? "" : "Plate")), "Design.EmbossTool.View.ModeNote")
        };
        var viewportIssue = EmbossToolViewportIssue(displayedModel);
        if (viewportIssue != null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Danger,
                EmtF("Design.EmbossTool.View.Block", EmbossToolIssueText(viewportIssue)),
                "Design.EmbossTool.View.Warning"));
        if (_emtReference == 0)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                EmtT("Design.EmbossTool.View.ReferenceHiddenNote"),
                "Design.EmbossTool.View.ReferenceHiddenNote"));
        if (_emtTranslucent)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
                EmtT("Design.EmbossTool.View.TranslucentNote"),
                "Design.EmbossTool.View.TranslucentNote"));
        if (_emtDiagnostic != null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning,
                EmtT("Design.EmbossTool.View.DiagnosticNote"),
                "Design.EmbossTool.View.Diagnostic"));
        block.Notices = notices;
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// The summary text takes the first case that applies. In path mode with a model it is the
    /// brief head at the current progress. For a spin slider it is the view name plus the spin
    /// angle. Otherwise it is just the view name.
    /// </summary>
    private string EmbossToolObserveLine(EmbossToolEvaluation model, bool roller)
    {
        if (_emtViewMode == "path" && model != null)
            return EmbossToolBrief(model, _emtProgress).Head;
        if (EmbossToolSpinSlider(model))
            return EmtF("Design.EmbossTool.View.SpinLine",
                EmbossToolViewName(_emtViewMode, roller), _emtSpin);
        return EmbossToolViewName(_emtViewMode, roller);
    }

    private DeskPlateProgress EmbossToolSlider(EmbossToolEvaluation model)
    {
        // One progress object is created lazily and reused by both the panel and the bar, so both
        // show the same slider.
        var progress = _emtViewProgress
            ?? (_emtViewProgress = new DeskPlateProgress("Design.EmbossTool.View.Progress",
                EmbossToolSliderChanged));
        // The spin in degrees (0 to 360) maps onto the 0 to 100 slider. For example, a spin of 180
        // gives Math.Round(50.0) = 50.
        if (EmbossToolSpinSlider(model))
            progress.Show(Math.Round(_emtSpin / 3.6),
                EmtF("Design.EmbossTool.View.SpinLabel", _emtSpin));
        else
            progress.Show(_emtProgress,
                EmtF("Design.EmbossTool.View.ProgressLabel", _emtProgress));
        return progress;
    }

    /// <summary>
    /// Decides spin or progress from the model found at the moment of the change, not from the
    /// model used when the slider was built.
    /// </summary>
    private void EmbossToolSliderChanged(int value)
    {
        if (EmbossToolSpinSlider(EmbossToolDisplayedModel(
            EmbossToolObservedInstance(_session.Document))))
            SetEmbossToolSpin((int)Math.Round(value * 3.6));
        else
            SetEmbossToolProgress(value);
    }

    private void RefreshEmbossToolViewBar(
        CadPartSetTemplateInstance? instance, EmbossToolEvaluation? model)
    {
        var v = EmbossToolView;
        // With nothing observed and no edit open, the bar is removed entirely.
        if (instance == null && _emtEdit == null)
        {
            v.ClearBar();
            return;
        }
        // Without a model, roller is assumed only when an edit and its panel exist to supply
        // parameter values. Otherwise it is false.
        var roller = model?.Spec.IsRoller
            ?? (_emtEdit != null && _emtPanel != null
                && EmbossToolParameterResolver.IsRoller(EmbossToolValues()));
        v.Modes = EmbossToolModeChips(roller, "Design.EmbossTool.Bar.");
        v.IsBar = true;
        var player = _emtViewMode == "path" || EmbossToolSpinSlider(model);
        // Progress is assigned only while a slider is shown, but HasProgress is always updated, so
        // the old object is simply hidden.
        if (player)
            v.Progress = EmbossToolSlider(model);
        v.HasProgress = player;
        if (_emtViewMode == "path" && model != null)
        {
            var brief = EmbossToolBrief(model, _emtProgress);
            v.ReadoutHead = brief.Head;
            v.ReadoutBody = brief.Body;
            v.ReadoutFull = brief.Full;
            v.IsReadoutDanger = brief.Danger;
        }
        else
        {
            // Outside path mode the readout shows only the spin label, and only for a roller in
            // whole or apart mode. Otherwise it is empty and never marked as danger.
            v.ReadoutHead = EmbossToolSpinSlider(model)
                ? EmtF("Design.EmbossTool.View.SpinLabel", _emtSpin) : "";
            v.ReadoutBody = "";
            v.ReadoutFull = v.ReadoutHead;
            v.IsReadoutDanger = false;
        }
    }

    private void RefreshEmbossToolViewOverlay(
        CadPartSetTemplateInstance? instance, EmbossToolEvaluation? model)
    {
        var v = EmbossToolView;
        // The overlay exists only for the section and trace views, and only with a drawable model
        // that has geometry.
        if (!IsEmbossTool2DView(_emtViewMode)
            || (instance == null && _emtEdit == null)
            || model == null || !model.Drawable || model.Model == null)
        {
            v.ClearOverlay();
            return;
        }
        // The back command is created once and kept. It always returns to the 3D "whole" view.
        v.BackCommand ??= new RelayCommand(() => SetEmbossToolViewMode("whole"));
        v.BackText = EmtT("Design.EmbossTool.View.Back3D");
        if (_emtViewMode == "section")
        {
            // With no section plane at the current section position there is nothing to draw, so
            // the overlay is cleared instead of keeping a stale figure.
            var plane = EmbossToolSection.Plane(model, EmbossToolSectionNow(model));
            if (plane == null)
            {
                v.ClearOverlay();
                return;
            }
            v.Figure = EmbossToolSectionFigure(
                model, plane, out var accent, out var muted, out var amber);
            v.FigureAccent = accent;
            v.FigureMuted = muted;
            v.FigureWarning = amber;
            v.FigureDanger = null;
            v.Caption = EmtF("Design.EmbossTool.View.SectionCaption",
                EmbossToolArgumentText(plane.Title));
            v.Options = EmbossToolSectionChips(model, "Design.EmbossTool.Viewport.Section.");
        }
        else
        {
            // Trace mode uses the trace position chosen for this roller or plate kind. The same
            // value feeds the figure and the caption, so they match.
            var now = EmbossToolTraceNow(model.Spec.IsRoller);
            v.Figure = EmbossToolTraceFigure(
                model, now, out var accent, out var muted, out var amber);
            v.FigureAccent = accent;
            v.FigureMuted = muted;
            v.FigureWarning = amber;
            v.FigureDanger = null;
            v.Caption = EmbossToolTraceCaption(model, now);
            v.Options = EmbossToolTraceChips(
                model.Spec.IsRoller, "Design.EmbossTool.Viewport.Trace.");
        }
        v.Mode = _emtViewMode;
        v.IsOverlay = true;
    }

    // Reconstruct the neutral model's static display placement.
    private static Vector3 EmbossToolPlacement(EmbossToolEvaluation model)
    {
        var o = EmbossToolGenerator.Placement(model).Origin;
        return new Vector3((float)o.X, (float)o.Y, (float)o.Z);
    }

    // Spin only turns a roller in the whole and apart views (EmbossToolRollerPose), so only there
    // does the slider drive the spin instead of the progress.
    private bool EmbossToolSpinSlider(EmbossToolEvaluation model)
        => model is { Spec.IsRoller: true } && _emtViewMode is "whole" or "apart";

    /// <summary>
    /// True for the "bench" layouts: whole and apart always, and path only while the relations
    /// report an install or spin process.
    /// </summary>
    private static bool EmbossToolBench(EmbossToolEvaluation model, string mode)
    {
        return mode == "whole" || mode == "apart"
            || (mode == "path" && model.Relations?.Process is "install" or "spin");
    }

    /// <summary>
    /// Gives the world offset for the members. A plate in use or path mode mirrors X and drops Z.
    /// For example, placement (10, 5, 3) becomes (-10, 5, 0). A roller keeps the full placement on
    /// the bench and otherwise drops only Z.
    /// </summary>
    internal static Vector3 EmbossToolWorldShift(EmbossToolEvaluation model, string mode)
    {
        var placement = EmbossToolPlacement(model);
        if (!model.Spec.IsRoller)
            return mode is "use" or "path"
                ? new Vector3(-placement.X, placement.Y, 0)
                : placement;
        return EmbossToolBench(model, mode)
            ? placement : new Vector3(placement.X, placement.Y, 0);
    }

    internal static EmbossToolPose EmbossToolRollerPose(
        EmbossToolEvaluation model, string mode, int progress, int spin)
    {
        // In path mode with a pose function and at least one segment, progress is clamped and
        // scaled to 0..1. For example, 150 becomes 1.0 and 40 becomes 0.4.
        if (mode == "path" && model.Relations is { PoseOf: var pose }
            && pose != null && model.Relations.Segments is { Count: > 0 })
            return pose(Math.Clamp(progress, 0, 100) / 100.0);
        // In use mode, non-finite Y0 or depth values count as 0. The second pose component is the
        // motion radius minus the depth.
        if (mode == "use" && model.Model is { } m)
        {
            var motion = model.Spec.Motion;
            var radius = EmbossToolMechanics.MotionRadius(motion, m.Chain);
            var depth = double.IsFinite(motion.P) ? motion.P : 0;
            return new EmbossToolPose(
                double.IsFinite(motion.Y0) ? motion.Y0 : 0, radius - depth,
                0, 0, 0);
        }
        // In whole or apart mode the spin degrees become a radian angle, for example 90 gives π/2.
        // Every other mode gets a zero pose.
        return new EmbossToolPose(0, 0,
            mode is "whole" or "apart" ? spin * Math.PI / 180 : 0, 0, 0);
    }

    internal static Matrix4x4? EmbossToolMemberMatrix(
        EmbossToolEvaluation model, string role, string mode, int progress, int spin)
    {
        // No matrix is returned for an undrawable model, an unknown role or any 2D view. A null
        // result leaves the member where it is.
        var part = model.Drawable ? model.Part(role) : null;
        if (part == null || IsEmbossTool2DView(mode)) return null;
        var placement = EmbossToolPlacement(model);
        // Center the placement origin at object space zero so rotations occur
        // about the model's design center.
        var center = Matrix4x4.CreateTranslation(-placement);
        // Print mode places each member at its slot in the print layout. The object is centered
        // first, then the slot frame rotates it, then the slot offset moves it. A role with no
        // slot gets no matrix.
        if (mode == "print")
        {
            var slot = EmbossToolPrintSlot(model, role);
            return slot == null ? null : center
                * PoseMatrix(slot.Frame)
                * Matrix4x4.CreateTranslation(
                    (float)slot.Dx, (float)slot.Dy, (float)slot.Dz);
        }
        var worldShift = EmbossToolWorldShift(model, mode);
        // The plate moves only in use and path modes. The scale (-1, 1, -1) turns it 180 degrees
        // about Y. It is then lifted by its box bottom plus the path depth, minus the motion
        // depth.
        if (role == "plate")
        {
            if (mode is not "use" and not "path") return null;
            var depth = double.IsFinite(model.Spec.Motion.P) ? model.Spec.Motion.P : 0;
            var y = mode == "path" && model.Relations is { DepthOf: var at }
                && at != null && model.Relations.Segments is { Count: > 0 }
                ? at(Math.Clamp(progress, 0, 100) / 100.0) : 0;
            return center
                * Matrix4x4.CreateScale(-1, 1, -1)
                * Matrix4x4.CreateTranslation(
                    0, 0, (float)(part.Box.Z1 + y - depth))
                * Matrix4x4.CreateTranslation(worldShift);
        }
        // The roller member shifts with the object placement and its local tilt
        // rotates about the object design center, then the object placement is restored.
        var pose = EmbossToolRollerPose(model, mode, progress, spin);
        // Apart mode pulls roller and plate 34 units apart along Y: the roller moves down and the
        // other members move up.
        var split = mode == "apart" ? 34f : 0;
        var axleX = (float)(model.Assembly?.Ax ?? 0);
        if (role == "roller")
        {
            var shift = new Vector3(axleX, (float)(pose.Y + pose.Yr) - split,
                (float)pose.Zc) + worldShift - placement;
            // System.Numerics multiplies row vectors, so the steps run left to right: center, tilt
            // about X, restore placement, shift. A zero tilt with a zero shift would be the
            // identity, so null is returned instead.
            return pose.Al == 0 && shift == Vector3.Zero ? null : center
                * Matrix4x4.CreateRotationX((float)pose.Al)
                * Matrix4x4.CreateTranslation(placement)
                * Matrix4x4.CreateTranslation(shift);
        }
        // Members other than the plate and roller only translate, so no centering is needed.
        var delta = new Vector3(0, (float)pose.Y + split, (float)pose.Zc) + worldShift - placement;
        return delta == Vector3.Zero ? null : Matrix4x4.CreateTranslation(delta);
    }

    /// <summary>
    /// Takes the first print slot for the role. When the layout holds several slots with the same
    /// role, the later ones are ignored.
    /// </summary>
    private static TorviNia.Geometry.Templates.EmbossTool.EmbossToolPrintSlot? EmbossToolPrintSlot(
        EmbossToolEvaluation model, string role)
    {
        return model.Drawable
            ? EmbossToolGenerator.PrintLayout(model).FirstOrDefault(s => s.Role == role)
            : null;
    }

    /// <summary>
    /// Maps each document object id to a preview matrix. An empty map means no observation move, as
    /// in 2D views, for another template, or with no drawable model.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> EmbossToolObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        if (IsEmbossTool2DView(_emtViewMode) || document.Items == null) return result;
        var observed = EmbossToolObservedInstance(document);
        if (observed == null || observed.TemplateId != "craft.emboss-tool") return result;
        var model = EmbossToolDisplayedModel(observed);
        if (model == null)
        {
            // With no model yet, a warm-up starts and the members stay where they are until a
            // later refresh.
            WarmEmbossTool(observed);
            return result;
        }
        if (!model.Drawable) return result;
        // Active template placement origin stays fixed during observation mode; the
        // delta translates to and from this pivot. Offsetting the pivot by the same
        // delta would cancel the visible membership move.
        var origin = observed.Origin;
        foreach (var output in observed.Outputs)
        {
            var member = EmbossToolMemberMatrix(
                model, output.Role, _emtViewMode, _emtProgress, _emtSpin);
            if (member is not { } local) continue;
            var item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item == null) continue;
            // The item's frame is its edit pose composed with the inverse source frame. A frame
            // that cannot be inverted is skipped, because the member move could not be expressed
            // in its local space.
            var frame = PoseMatrix(
                item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(frame, out var frameInverse)) continue;
            // Undoes the item frame, moves the template origin to zero, applies the member matrix,
            // moves back and reapplies the frame. The member thus moves about the template origin
            // while keeping its edited pose.
            var preview = frameInverse
                * Matrix4x4.CreateTranslation(
                    (float)-origin.X, (float)-origin.Y, (float)-origin.Z)
                * local
                * Matrix4x4.CreateTranslation(
                    (float)origin.X, (float)origin.Y, (float)origin.Z)
                * frame;
            // Every object of the item gets the same preview matrix.
            foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId))
                result[obj.Id] = preview;
        }
        return result;
    }

    /// <summary>
    /// Changes the snapshot in a fixed order: diagnostic mesh swaps first, then the member
    /// transforms, then the optional fade. Any other template, or a part set with no objects,
    /// leaves the snapshot unchanged.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyEmbossToolObservation(
        CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var edit = _emtEdit;
        var observed = EmbossToolObservedInstance(document);
        if (observed == null || observed.TemplateId != "craft.emboss-tool")
            return snapshot;
        var displayed = _emtDiagnostic;
        HashSet<Guid> all = [];
        foreach (var output in observed.Outputs)
        {
            var objects = document.Objects.Where(x => x.ItemId == output.ItemId)
                .Select(x => x.Id).ToHashSet();
            if (objects.Count == 0) continue;
            all.UnionWith(objects);
            // While a diagnostic is pending, each role that has a diagnostic mesh shows that mesh
            // in place of the saved output mesh.
            if (displayed is { } diagnostic
                && diagnostic.Meshes.TryGetValue(output.Role, out var mesh))
                snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh,
                    mesh, observed.Origin);
        }
        if (all.Count == 0) return snapshot;
        var transforms = EmbossToolObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms)
                with { IsInteractionPreview = false };
        // Members fade when the translucent toggle is on. They also fade during an edit with no
        // diagnostic when the current result cannot be used and the draft has errors or is
        // invalid.
        var emphasized = _emtTranslucent || (displayed == null && edit != null
            && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid));
        if (!emphasized) return snapshot;
        // Preview triangles refer to objects by their position in the snapshot, so the faded
        // object ids are converted to indices first.
        HashSet<int> indices = [.. snapshot.Objects
            .Select((obj, index) => (obj.Id, index))
            .Where(p => all.Contains(p.Id)).Select(p => p.index)];
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.40, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.40, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToArray()
        };
    }

    /// <summary>
    /// While editing, the edited part set (or the last result); otherwise the emboss tool part set
    /// that holds every selected item.
    /// </summary>
    private CadPartSetTemplateInstance? EmbossToolObservedInstance(CadDocument document)
    {
        var edit = _emtEdit;
        if (edit is not null)
        {
            // During an edit, the part set is found by instance id. If the document no longer
            // holds it, the last result is used.
            return Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
                       .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
                   ?? _emtResult;
        }
        if (_selectedDesignItemIds.Length == 0)
            return null;
        var selected = _selectedDesignItemIds;
        // The candidate is the emboss part set that owns the first selected item. If any other
        // selected item falls outside it, nothing is observed.
        var instance = Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "craft.emboss-tool" &&
                                 x.Instance.Outputs.Any(o => o.ItemId == selected[0]))?.Instance;
        if (instance is null || !selected.All(id => instance.Outputs.Any(o => o.ItemId == id)))
            return null;
        return instance;
    }

    /// <summary>
    /// A pending diagnostic or the last drawable model during an edit comes first, then the saved
    /// model (cache only).
    /// </summary>
    private EmbossToolEvaluation? EmbossToolDisplayedModel(CadPartSetTemplateInstance? instance)
        => EmbossToolDraftModel ?? (instance is not null ? EmbossToolSavedModel(instance) : null);

    // The section and trace views are drawn as 2D figures over the viewport.
    private static bool IsEmbossTool2DView(string mode) => mode is "section" or "trace";

    /// <summary>
    /// Refreshes only the panel, bar, overlay and preview. Unlike EmbossToolObservationChanged, it
    /// does not touch the live blocks or the viewport dimensions.
    /// </summary>
    private void NormalizeEmbossToolView() { RefreshEmbossToolObservation(); SchedulePreviewRefresh(true); }

    private bool EmbossToolObservable => _emtEdit is not null || EmbossToolObservedInstance(_session.Document) is not null;

    public void SetEmbossToolViewMode(string mode)
    {
        // The call is ignored when nothing is observable, when the mode is unchanged or when the
        // mode is not a known view mode.
        if (!EmbossToolObservable || _emtViewMode == mode || !EmbossToolViewModes.Contains(mode))
            return;
        _emtViewMode = mode;
        EmbossToolObservationChanged();
    }

    public void SetEmbossToolProgress(int progress)
    {
        if (!EmbossToolObservable)
            return;
        // Moving the progress always switches to path mode; progress is kept within 0 to 100.
        var clamped = Math.Clamp(progress, 0, 100);
        // A repeat of the same clamped value in path mode changes nothing, so no refresh is done.
        // For example, with progress already at 100 in path mode, a value of 120 does nothing.
        if (_emtViewMode == "path" && _emtProgress == clamped)
            return;
        _emtProgress = clamped;
        _emtViewMode = "path";
        EmbossToolObservationChanged();
    }

    /// <summary>
    /// Runs the follow-up steps in order: rebuild the observe views, refresh the live blocks,
    /// schedule the 3D preview refresh, then update the viewport dimensions.
    /// </summary>
    private void EmbossToolObservationChanged()
    {
        RefreshEmbossToolObservation();
        RefreshEmbossToolLiveBlocks();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
}
