/*
 * Builds the flower frog "observe" panel block and applies the chosen observation view to the
 * workspace snapshot. RefreshFlowerFrogObservation turns view mode, path progress, reference
 * level, translucency and diagnostic state into chips, lines and notices.
 * ApplyFlowerFrogObservation swaps in section or diagnostic meshes, then the path or print
 * transforms from FlowerFrogObservationTransforms, then fades the affected objects. Both run only
 * while a flower frog edit session (_ffgEdit) exists. The file also exposes computed group
 * position, rotation and size properties, and the entry points that open a hand stamp edit
 * session.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Printing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using PriraFen.Core.Modeling;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Brinelor.Desktop.Workspace;
using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 编辑器的视图模型。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Toggled by the translucent chip; when true, ApplyFlowerFrogObservation draws every object of
    /// the observed instance at 0.4 opacity.
    /// </summary>
    private bool _ffgTranslucent;

    /// <summary>
    /// 刷新花插观察区块：视图模式、路径进度、参考图、半透明与提示。
    /// </summary>
    private void RefreshFlowerFrogObservation() {
        var panel = _ffgPanel;
        var edit = _ffgEdit;
        // Without both a panel and an edit session there is nowhere to show the block and nothing
        // to observe.
        if (panel is null || edit is null) return;

        // A pending result takes precedence over the committed instance, so the block reflects the
        // latest solve.
        var observed = _ffgResult ?? edit.Committed;
        var previewModel = FlowerFrogDisplayedModel(observed);
        var block = FfgBlock("observe");

        var chips = new List<DeskPlateChip>();
        // One chip per view mode; the chip whose mode equals _ffgViewMode is marked selected.
        chips.AddRange(FlowerFrogViewModes.Select(mode => new DeskPlateChip(
            FlowerFrogViewName(mode), "",
            "Design.FlowerFrog.View." + mode,
            new RelayCommand(() => SetFlowerFrogViewMode(mode)),
            mode == _ffgViewMode)));

        var isPath = _ffgViewMode == "path";
        // Step chips need path mode and a model with a path; each rounds its action percentage, so
        // 37.6 becomes 38, and is selected only when _ffgProgress equals that rounded value.
        if (isPath && previewModel is not null && previewModel.Path is not null) {
            chips.AddRange(FlowerFrogPaths.Actions.Select(static a => new
            {
                Action = a.Item1,
                Percent = (int)Math.Round(a.Item2)
            }).Select(a => new DeskPlateChip(
                UiTexts[FlowerFrogArgKey("action." + a.Action)],
                a.Percent.ToString() + "%",
                "Design.FlowerFrog.View.Step." + a.Action,
                new RelayCommand(() => SetFlowerFrogProgress(a.Percent)),
                _ffgProgress == a.Percent)));
        }

        // Reference chip label follows _ffgReference: 0 is hidden, 1 is strong, any other value is
        // faint; the chip counts as active for any value above 0.
        chips.Add(new DeskPlateChip(
            CadTexts[_ffgReference switch {
                0 => "FlowerFrog.View.ReferenceHidden",
                1 => "FlowerFrog.View.ReferenceStrong",
                _ => "FlowerFrog.View.ReferenceFaint"
            }],
            "", "Viewport.ReferenceOpacity", new RelayCommand(CycleFlowerFrogReference),
            _ffgReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["FlowerFrog.View.Translucent"], "",
            "Design.FlowerFrog.View.Translucent",
            new RelayCommand(() => SetFlowerFrogTranslucent(!_ffgTranslucent)), _ffgTranslucent));
        block.Chips = chips;

        // Defaults to the view mode's name; in path mode with a drawable model it becomes the
        // progress plus the label of the current path step.
        var current = FlowerFrogViewName(_ffgViewMode);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["FlowerFrog.View.Rule"],
                "Design.FlowerFrog.View.Rule")
        };
        if (previewModel is { Drawable: true }) {
            if (isPath) current = CadTexts.Format("FlowerFrog.View.CurrentPath", _ffgProgress,
                FlowerFrogPathLabel(previewModel, _ffgProgress));
            if (_ffgViewMode == "section") {
                var plane = FlowerFrogCurrentPlane(previewModel, _ffgSection);
                notices.Add(new(PpNoticeKind.Info,
                    CadTexts.Format("FlowerFrog.Section.Note." + plane.Id, FgMm(plane.At)),
                    "Design.FlowerFrog.View.SectionNote"));
            }
            if (isPath) {
                var pose = previewModel.PathPose(_ffgProgress);
                // An "ok" pose adds no notice; "hit" is shown as danger and any other state as a
                // warning.
                if (pose is not null && pose.State != "ok") {
                    notices.Add(new(pose.State == "hit" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                        CadTexts["FlowerFrog.View.PathState." + pose.State],
                        "Design.FlowerFrog.View.PathState"));
                }
            }
            // Outside path mode a blocked path is still reported, with the hit count, so a
            // collision is visible from every view.
            if (!isPath && previewModel.Path is not null && previewModel.PathView?.State == "hit") {
                notices.Add(new(PpNoticeKind.Warning,
                    CadTexts.Format("FlowerFrog.View.Blocked", previewModel.PathView.Hits),
                    "Design.FlowerFrog.View.Blocked"));
            }
        }
        // The progress control is created once and reused through ??=, keeping its
        // SetFlowerFrogProgress callback; leaving path mode removes it.
        if (isPath) {
            (block.Progress ??= new DeskPlateProgress(
                "Design.FlowerFrog.View.Progress", SetFlowerFrogProgress)).Show(_ffgProgress,
                CadTexts["FlowerFrog.View.ProgressPath"]);
        } else {
            block.Progress = null;
        }
        block.Lines = [new DeskPlateLine(CadTexts["FlowerFrog.View.Current"], current,
            "Design.FlowerFrog.View.Current")];
        if (_ffgReference == 0) notices.Add(new(PpNoticeKind.Info,
            CadTexts["FlowerFrog.View.ReferenceHiddenNote"], "Design.FlowerFrog.View.ReferenceHidden"));
        if (isPath) notices.Add(new(PpNoticeKind.Info, CadTexts["FlowerFrog.View.PathNote"],
            "Design.FlowerFrog.View.PathNote"));
        if (_ffgViewMode == "bare") notices.Add(new(PpNoticeKind.Info,
            CadTexts["FlowerFrog.View.BareNote"], "Design.FlowerFrog.View.BareNote"));
        if (!ShowViewportDimensions) notices.Add(new(PpNoticeKind.Info,
            CadTexts["FlowerFrog.View.ReferenceNeedsDimensions"],
            "Design.FlowerFrog.View.ReferenceDimensions"));
        if (_ffgViewMode == "print") notices.Add(new(PpNoticeKind.Info,
            CadTexts["FlowerFrog.View.PrintNote"], "Design.FlowerFrog.View.PrintNote"));
        if (_ffgDiagnostic is not null) notices.Add(new(PpNoticeKind.Warning,
            CadTexts["FlowerFrog.View.DiagnosticNote"],
            "Design.FlowerFrog.View.Diagnostic"));
        // Caption and every figure field are reset so content left by earlier use of the "observe"
        // block does not stay on screen.
        block.Notices = notices;
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = block.FigureDanger = block.FigureWarning = block.FigureNotice = block.FigureMuted = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// 构件在观察视图中的附加变换：路径视图按板位移平移，打印视图使用打印摆放矩阵；
    /// 无附加变换时为 null。
    /// </summary>
    internal static Matrix4x4? FlowerFrogMemberMatrix(CadPartSetTemplateOutput output, FlowerFrogModel model,
        string mode, int progress) {
        // Returns an extra transform only for path mode with a path, or print mode with a
        // non-empty mesh; every other case yields null, meaning no change.
        switch (mode) {
            case "path" when model.Path is not null: {
                var plate = model.PathPose(progress).Plate;
                // A plate offset below 1e-12 counts as zero, so the member stays where it is
                // instead of getting an identity translation.
                if (Math.Abs(plate) < 1e-12) return null;
                // The offset runs along the placement's local Z axis, e.g. plate 5 becomes (0, 0,
                // 5) passed through Placement.Direction before it becomes a translation.
                var offset = model.Placement.Direction(new CadVector3(0, 0, plate));
                return Matrix4x4.CreateTranslation((float)offset.X, (float)offset.Y, (float)offset.Z);
            }
            case "print" when output.Mesh.Vertices.Length > 0:
                return DeviceStandPrintMatrix(output, 0);
            default:
                return null;
        }
    }

    /// <summary>
    /// Maps object ids to the extra matrix for path or print mode; an empty dictionary means no
    /// transform applies.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> FlowerFrogObservationTransforms(CadDocument document) {
        var transforms = new Dictionary<Guid, Matrix4x4>();
        if (_ffgEdit is null || _ffgViewMode is not ("path" or "print") || document.Items is null) return transforms;
        var instance = FlowerFrogObservedInstance(document);
        // Only instances of the "garden.flower-frog" template are transformed.
        if (instance?.TemplateId != "garden.flower-frog") return transforms;
        var model = FlowerFrogDisplayedModel(instance);
        if (model is null) {
            // When the model is not yet available, a warm-up is started and nothing is transformed
            // for now.
            WarmFlowerFrog(instance);
            return transforms;
        }
        if (!model.Drawable) return transforms;
        var origin = instance.Origin;
        foreach (var output in instance.Outputs) {
            // When a diagnostic result has a mesh for this role, that mesh and its print frame
            // replace the output's own for the matrix calculation.
            var rest = _ffgDiagnostic is { } rigid && rigid.Meshes.TryGetValue(output.Role, out var diagnosticMesh)
                ? output with { Mesh = diagnosticMesh, PrintFrame = rigid.Frames[output.Role] }
                : output;
            // Outputs with no member matrix (for example a zero plate offset) are left untouched.
            if (FlowerFrogMemberMatrix(rest, model, _ffgViewMode, _ffgProgress) is not { } memberM) continue;
            var item = document.Items.FirstOrDefault(candidate => candidate.Id == output.ItemId);
            if (item is null) continue;
            var show = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A pose that cannot be inverted is skipped rather than producing a broken matrix.
            if (!Matrix4x4.Invert(show, out var inverse)) continue;
            // System.Numerics uses row vectors, so the factors apply left to right: undo the
            // item's display pose, move the instance origin to zero, apply the member matrix, move
            // back, then reapply the display pose.
            var matrix = inverse * Matrix4x4.CreateTranslation(
                         (float)-origin.X, (float)-origin.Y, (float)-origin.Z) *
                         memberM * Matrix4x4.CreateTranslation((float)origin.X,
                             (float)origin.Y, (float)origin.Z) * show;
            // Every object belonging to the output's item receives the same matrix.
            foreach (var objectId in document.Objects.Where(o => o.ItemId == output.ItemId)
                         .Select(o => o.Id)) transforms[objectId] = matrix;
        }
        return transforms;
    }

    /// <summary>
    /// 将观察视图（断面网格、诊断网格、路径/打印变换与半透明）套用到工作区快照。
    /// </summary>
    private ModelWorkspaceSnapshot ApplyFlowerFrogObservation(CadDocument document, ModelWorkspaceSnapshot snapshot) {
        // Snapshot is returned unchanged when no flower frog session is open.
        var edit = _ffgEdit;
        if (edit is null) return snapshot;
        var instance = FlowerFrogObservedInstance(document);
        if (instance?.TemplateId != "garden.flower-frog") return snapshot;
        var rigid = _ffgDiagnostic;
        var affected = new HashSet<Guid>();
        foreach (var output in instance.Outputs) {
            // Outputs with no objects in the document are skipped and contribute nothing to the
            // affected set.
            var ids = document.Objects.Where(o => o.ItemId == output.ItemId).Select(o => o.Id).ToHashSet();
            if (ids.Count == 0) continue;
            affected.UnionWith(ids);
            // Section mode uses the section mesh, and a null result keeps the shared mesh; other
            // modes use the diagnostic mesh for the role when one exists.
            var replacement = _ffgViewMode == "section"
                ? FlowerFrogSectionMesh(instance, output, rigid)
                : rigid is { } d && d.Meshes.TryGetValue(output.Role, out var mesh) ? mesh : null;
            if (replacement is not null) snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, replacement, instance.Origin);
        }
        // With no affected objects, transforms and translucency are skipped as well.
        if (affected.Count == 0) return snapshot;
        var transforms = FlowerFrogObservationTransforms(document);
        if (transforms.Count > 0) {
            // The transformed snapshot is marked as not an interaction preview.
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(
                snapshot, transforms) with { IsInteractionPreview = false };
        }
        // 草稿无法求解时，受影响的构件同样以半透明显示。
        var blocked = rigid is null && !edit.CanUseCurrentResult &&
                      (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_ffgTranslucent && !blocked) return snapshot;
        // Preview triangles point to objects by their position in snapshot.Objects, so affected
        // ids are translated to those positions first.
        var indices = snapshot.Objects.Select((item, index) => (item.Id, index))
            .Where(pair => affected.Contains(pair.Id)).Select(pair => pair.index).ToHashSet();
        // Faded meshes and triangles get opacity 0.4 and keep their own colour, falling back to a
        // grey only when none is set.
        return snapshot with {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => affected.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)]
        };
    }

    /// <summary>
    /// 断面视图中构件的截面网格。模型不可绘制、尚未就绪或生成失败时返回 null，即沿用共享网格。
    /// </summary>
    private CadMeshData? FlowerFrogSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output,
        (FlowerFrogModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic) {
        // Mesh source in priority order: the diagnostic draft mesh for this role, then the saved
        // model with the output's mesh, otherwise a warm-up is started and null is returned.
        FlowerFrogModel model; CadMeshData mesh; string key;
        if (diagnostic is { } draft && draft.Meshes.TryGetValue(output.Role, out var draftMesh)) {
            (model, mesh, key) = (draft.Model, draftMesh, "draft:" + CadTemplateInstance.Hash(draftMesh));
        } else if (FlowerFrogSavedModel(instance) is { } saved) {
            (model, mesh, key) = (saved, output.Mesh, output.MeshFingerprint);
        } else {
            WarmFlowerFrog(instance);
            return null;
        }
        if (!model.Drawable) return null;
        var plane = FlowerFrogCurrentPlane(model, _ffgSection);
        // Plane id, normal and offset are appended in round-trip invariant format, so only an
        // identical plane on the same mesh hits the cache.
        key += string.Create(CultureInfo.InvariantCulture,
            $"|{plane.Id}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        if (_ffgSectionCache.TryGetValue(key, out var cached)) return cached;
        try {
            var result = _ffgGenerator.BuildSection(model, plane, mesh, CancellationToken.None);
            // The cache is emptied as a whole, not trimmed: when it already holds 9 entries, the
            // next new section clears it and leaves 1.
            if (_ffgSectionCache.Count > 8) _ffgSectionCache.Clear();
            _ffgSectionCache[key] = result;
            return result;
        } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) {
            // 生成失败 -> 回退共享网格。
            return null;
        }
    }

    private CadVector3 SimpleGroupPosition {
        get {
            CadGroup? group = ActiveGroup;
            // Centre of all group members in the preview document, or zero when no group is
            // active.
            return group is null ? CadVector3.Zero : CadSelectionTransformService.CalculateCenter(
                _session.PreviewDocument,
                group.MemberObjectIds);
        }
    }

    private CadVector3 SimpleGroupSize {
        get {
            CadGroup? group = ActiveGroup;
            // Size is computed over the same member ids in the preview document, zero when no
            // group is active.
            return group is null ? CadVector3.Zero : CadSelectionTransformService.CalculateSize(
                _session.PreviewDocument,
                group.MemberObjectIds);
        }
    }

    private CadVector3 SimpleGroupRotation {
        get {
            CadGroup? group = ActiveGroup;
            // Rotation is read from the first member only; the other members' rotations are not
            // consulted.
            return group is null
                ? CadVector3.Zero
                : _session.PreviewDocument.GetRequiredObject(group.MemberObjectIds[0]).Transform.RotationDegrees;
        }
    }

    /// <summary>
    /// These getters recompute from the preview document on every read and store nothing.
    /// </summary>
    public double GroupPositionX => SimpleGroupPosition.X;
    public double GroupPositionY => SimpleGroupPosition.Y;
    public double GroupPositionZ => SimpleGroupPosition.Z;
    public double GroupRotationX => SimpleGroupRotation.X;
    public double GroupRotationY => SimpleGroupRotation.Y;
    public double GroupRotationZ => SimpleGroupRotation.Z;
    public double GroupSizeX => SimpleGroupSize.X;
    public double GroupSizeY => SimpleGroupSize.Y;
    public double GroupSizeZ => SimpleGroupSize.Z;

    /// <summary>
    /// Because the group values are computed, bound views refresh only when this is called after
    /// the group or the preview document changes.
    /// </summary>
    private void NotifySimpleGroupTransformProperties() {
        OnPropertyChanged(nameof(GroupPositionX));
        OnPropertyChanged(nameof(GroupPositionY));
        OnPropertyChanged(nameof(GroupPositionZ));
        OnPropertyChanged(nameof(GroupRotationX));
        OnPropertyChanged(nameof(GroupRotationY));
        OnPropertyChanged(nameof(GroupRotationZ));
        OnPropertyChanged(nameof(GroupSizeX));
        OnPropertyChanged(nameof(GroupSizeY));
        OnPropertyChanged(nameof(GroupSizeZ));
        OnPropertyChanged(nameof(GroupResultSizeText));
    }

    // ────────────────────────────────────────────────
    // P6．手印器具编辑会话
    // ────────────────────────────────────────────────

    /// <summary>是否已打开手印器具编辑会话。</summary>
    public bool IsHandStampOpen => _hstEdit is not null;

    /// <summary>
    /// Null whenever no hand stamp session is open.
    /// </summary>
    public Guid? HandStampInstanceId => _hstEdit?.InstanceId;

    /// <summary>role -> 当前 Guid 映射。</summary>
    internal IReadOnlyDictionary<string, Guid>? HandStampItemIds => _hstItemIds;

    /// <summary>
    /// Role the session opened focused on, if one was given.
    /// </summary>
    public string? HandStampFocusRole => _hstFocusRole;

    /// <summary>从预设开始一个新的手印器具编辑会话；未知预设退回默认预设。</summary>
    public Task StartHandStampAsync(string preset, CancellationToken token = default) =>
        StartHandStampCoreAsync(
            HandStampTemplateDefinition.CreatePreset(HandStampTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01"), null, token, null);

    /// <summary>编辑已有的手印器具实例，可指定聚焦的 role。</summary>
    public Task EditHandStampAsync(CadPartSetTemplateInstance instance, string? role = null, CancellationToken token = default) =>
        StartHandStampCoreAsync(null, instance, token, role);
}
