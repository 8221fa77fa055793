/*
 * Drives the observation view for a device-stand part set while it is being edited. Three static
 * routines build 2D figures for the panel: insert progress, pad plan and charging. Setters change
 * the view mode, insert percentage, translucency and reference display, and each one raises
 * property change notifications and rebuilds the panel block. Some setters also schedule a preview
 * refresh and re-attach viewport dimensions. DeviceStandObservationTransforms turns the current
 * mode into per-object scene matrices, so the mesh layout follows the same state the panel shows.
 * Every setter returns early when no stand edit is active.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private TemplateSettingsViewModel? _standPanel;   // 挿入表示板を差し替える観察パネル
    private CadPartSetTemplateInstance? _standResult; // 構造確定（プレビュー）結果 — 配置変換の入力
    private bool _standTranslucent;                   // 半透明表示

    /// <summary>挿入進捗の図: base を静止形として塗り、plate を各挿入段階と現在値のポーズで重ねる。
    /// 現在値のポーズは塗り、他の段階は輪郭の帯として <paramref name="accent"/> に返す。</summary>
    private static Geometry DeviceStandInsertFigure(DeviceStandModel model, int progress, out Geometry accent)
    {
        // The joint is read here but used only inside the loop; the plate rings stay in their
        // unposed side projection and are posed per step.
        var joint = model.Joint;
        var baseSet = NameplatePlanarGeometry.Union(model.MemberParts("base").Select(DsSide).ToArray());
        var stillParts = model.MemberParts("plate").Select(DsSide).ToArray();
        var still = new[] { baseSet, stillParts }.SelectMany(g => g).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(still);
        // The stroke width scales with the figure: bounds 90 by 45 give 90/180 = 0.5. Anything
        // smaller than 45 falls back to the 0.25 floor.
        var eps = Math.Max(0.25, Math.Max(bounds.Width, bounds.Height) / 180d);
        var callouts = new List<Vector2[]>();
        // The fixed stages 0, 70 and 80 match the phase boundaries in DeviceStandPhase, and 100 is
        // the seated end. Distinct means a progress of 70 is drawn once, and that copy is filled
        // rather than outlined.
        foreach (var step in new[] { 0, 70, 80, 100 }.Append(progress).Distinct())
        {
            // Only the three angles are used; the fourth element of the pose tuple is discarded.
            var (theta, omega, tilt, _) = DeviceStandInsertPose(joint, step);
            var part = NameplatePlanarGeometry.Union(stillParts.Select(ring => ring.Select(p =>
            {
                var q = DeviceStandParameterResolver.PosePoint(
                    joint, new CadVector2(p.X, p.Y), theta, omega, tilt);
                return new Vector2((float)q.X, (float)q.Y);
            }).ToArray()));
            // The pose matching the current progress is kept as a solid shape. Every other stage
            // becomes a band from eps/2 outside to eps/2 inside its outline, so earlier poses show
            // as thin contours.
            callouts.AddRange(step == progress
                ? part
                : NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset(part, eps / 2),
                    NameplatePlanarGeometry.Offset(part, -eps / 2)));
            // The bounds are widened after each stage so the final origin covers the base, every
            // band and the last posed plate. The initial bounds only feed eps.
            still = new IEnumerable<Vector2[]>[] { baseSet, part, callouts }.SelectMany(g => g).ToArray();
            bounds = NameplatePlanarGeometry.Bounds(still);
        }
        // The figure origin sits one unit left of and one unit above the bounds, and both figures
        // share it so accent and body overlay exactly.
        var x = bounds.Left - 1;
        var y = bounds.Top + 1;
        accent = FigureGeometry(NameplatePlanarGeometry.Union(callouts), x, y);
        return FigureGeometry(baseSet, x, y);
    }

    /// <summary>pad の平面図: base の矩形の和からポケット（円）を抜いた形を塗り、
    /// ポケットの外周線を <paramref name="accent"/> に返す。</summary>
    private static Geometry DeviceStandPadFigure(DeviceStandModel model, out Geometry accent)
    {
        // 矩形の和からポケットを抜く
        var holes = model.BaseRects.Select(r => DsRect(r.Item2, r.Item4, r.Item3, r.Item5)).ToArray();
        // Pockets are approximated as 32-segment polygons; the same polygons are cut from the body
        // and used for the outline band, so the two align.
        var pockets = model.Pockets.Select(p => DsCircle(p.X, p.Y, p.R, 32)).ToArray();
        var still = NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Union(holes), pockets);
        // The bounds come from the rectangles alone, so a pocket reaching past the rectangles does
        // not move the origin or change eps.
        var bounds = NameplatePlanarGeometry.Bounds(holes);
        // For a 70 by 35 base, max(70,35)/140 = 0.5, above the 0.3 floor.
        var eps = Math.Max(0.3, Math.Max(bounds.Width, bounds.Height) / 140d);      // 画角比のストローク幅
        var band = NameplatePlanarGeometry.Difference(
            NameplatePlanarGeometry.Offset(pockets, eps / 2),
            NameplatePlanarGeometry.Offset(pockets, -eps / 2));                     // 外周線（ポケット穴そのもの、幅 eps）
        var x = bounds.Left - 1;
        var y = bounds.Top + 1;
        accent = FigureGeometry(band, x, y);
        return FigureGeometry(still, x, y);
    }

    /// <summary>差替え手順図: 全パーツの側面を塗り、charging の剛体・可撓体の YZ 凸包を
    /// <paramref name="accent"/> に重ねる。</summary>
    private static Geometry DeviceStandChargeFigure(DeviceStandModel model, out Geometry accent)
    {
        var baseSet = NameplatePlanarGeometry.Union(model.Parts.Select(DsSide).ToArray());
        var crucibles = new List<Vector2[]>();
        var ch = model.Charging;
        foreach (var rigid in ch.Rigid)
        {   // YZ 凸包を使う
            // Box vertices are projected onto the YZ plane, so the outline shows the side
            // silhouette of each charging body.
            var hull = DeviceStandConvex.Hull(rigid.Box.Vertices().Select(v => new CadVector2(v.Y, v.Z)), 0d);
            // Hulls of two or fewer points are collinear or degenerate and are skipped, leaving
            // them out of both the accent and the bounds.
            if (hull.Length > 2) crucibles.Add(hull.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());
        }
        foreach (var flex in ch.Flexible)
        {
            var hull = DeviceStandConvex.Hull(flex.Vertices().Select(v => new CadVector2(v.Y, v.Z)), 0d);
            if (hull.Length > 2) crucibles.Add(hull.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());
        }
        var still = new IEnumerable<Vector2[]>[] { baseSet, crucibles }.SelectMany(g => g).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(still);
        var x = bounds.Left - 1;
        var y = bounds.Top + 1;
        // With no usable hull the accent becomes an empty figure instead of a union over an empty
        // list.
        accent = FigureGeometry(crucibles.Count > 0 ? NameplatePlanarGeometry.Union(crucibles) : Array.Empty<Vector2[]>(), x, y);
        return FigureGeometry(baseSet, x, y);
    }
    /// <summary>
    /// Only the S03 structure exposes the insert and explode modes; every other value, including a
    /// missing one, offers just assembled and print. Callers use this list to validate and to
    /// normalise the current mode.
    /// </summary>
    internal static IReadOnlyList<string> DeviceStandViewModes(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        DeviceStandParameterResolver.E(values, "struct") == "S03"
            ? new[] { "assembled", "insert", "explode", "print" }
            : new[] { "assembled", "print" };
    /// <summary>現在の観察モード（live 以外は既定）。</summary>
    public string DeviceStandViewMode => _standEdit is null ? "assembled" : _standViewMode;
    /// <summary>現在の挿入摘みの %。</summary>
    public int DeviceStandInsertProgress => _standInsertProgress;
    /// <summary>半透明表示中か。</summary>
    public bool IsDeviceStandTranslucent => _standEdit is not null && _standTranslucent;
    /// <summary>参考形状(faint)を表示中か（編集中でなければ表示扱い）。</summary>
    public bool IsDeviceStandReferenceShown => _standEdit is null || _standReferenceShown;

    /// <summary>現在編集中の構造体の物体（配置済み Object）を引く。見つからなければ直前の確定結果。</summary>
    private CadPartSetTemplateInstance? DeviceStandObservedInstance(CadDocument document)
    {
        // The field is captured once so the lambda below and the return agree on the same edit.
        var edit = _standEdit;
        if (edit is null) return null;
        var loc = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        // The placed instance in the document takes priority. The last confirmed result is used
        // only when no part set with the edited instance id exists.
        return loc?.Instance ?? _standResult;
    }

    public void SetDeviceStandViewMode(string mode)
    {
        // Selecting the current mode again does nothing, which avoids rebuilding the panel.
        if (_standEdit is null || _standViewMode == mode) return;
        var shown = DeviceStandObservedInstance(_session.PreviewDocument);
        // "assembled" is accepted even when no instance can be found. Any other mode must appear
        // in the instance's allowed list, so "insert" on a non-S03 stand is ignored.
        if (mode != "assembled" && (shown is null || !DeviceStandViewModes(shown.Parameters).Contains(mode))) return;
        _standViewMode = mode;
        OnPropertyChanged(nameof(DeviceStandViewMode));
        RefreshDeviceStandObservation();
        SchedulePreviewRefresh(true);          // 表示モードでメッシュの配置が変わる
        RefreshViewportDimensions();           // 計測線を付け直す
    }

    /// <summary>挿入プレビューの %（0〜100 に丸める）。S03 のときだけ挿入表示へ切り替える。</summary>
    public void SetDeviceStandInsertProgress(int progress)
    {
        if (_standEdit is null) return;
        var shown = DeviceStandObservedInstance(_session.PreviewDocument);
        // Insert progress only applies to S03; for other structures the call is ignored and the
        // mode is left unchanged.
        if (shown is null || DeviceStandParameterResolver.E(shown.Parameters, "struct") != "S03") return;
        // Out-of-range input is clamped, so 130 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(progress, 0, 100);
        if (_standViewMode == "insert" && _standInsertProgress == value) return; // プレビュー中の表板再生成を抑止
        _standInsertProgress = value;
        // Moving the slider or picking a step chip also switches to insert mode from any other
        // mode.
        _standViewMode = "insert";
        OnPropertyChanged(nameof(DeviceStandInsertProgress));
        OnPropertyChanged(nameof(DeviceStandViewMode));
        RefreshDeviceStandObservation();
        SchedulePreviewRefresh(true);      // 挿入ポーズでメッシュの配置を差し替える
        RefreshViewportDimensions();
    }

    /// <summary>半透明表示（図にも反映するため パネル再生成）。</summary>
    public void SetDeviceStandTranslucent(bool on)
    {
        // Viewport dimensions are not refreshed here; only the flag and the material-facing
        // preview change.
        if (_standEdit is null || _standTranslucent == on) return;
        _standTranslucent = on;
        OnPropertyChanged(nameof(IsDeviceStandTranslucent));
        RefreshDeviceStandObservation();
        SchedulePreviewRefresh(true);   // 物体は不変だがマテリアルが変わる
    }

    /// <summary>参考形状(faint) の表示切替（図へ反映するため パネル再生成）。</summary>
    public void SetDeviceStandReferenceShown(bool shown)
    {
        if (_standEdit is null || _standReferenceShown == shown) return;
        _standReferenceShown = shown;
        OnPropertyChanged(nameof(IsDeviceStandReferenceShown));
        RefreshDeviceStandObservation();
        RefreshViewportDimensions();
    }

    private void NormalizeDeviceStandView(CadPartSetTemplateInstance shown)
    {
        // If the current mode is not valid for this instance, for example "explode" after
        // switching away from S03, the view falls back to assembled through the normal setter,
        // which also refreshes panel and preview.
        if (!DeviceStandViewModes(shown.Parameters).Contains(_standViewMode))
            SetDeviceStandViewMode("assembled");
    }

    /// <summary>構造切替時に観察の表示状態（モード・挿入進捗・半透明・参考表示）を既定へ戻す。</summary>
    private void ResetDeviceStandView()
    {
        _standViewMode = "assembled";
        // The progress defaults to 100, the seated end, matching the value the panel shows outside
        // insert mode.
        _standInsertProgress = 100;
        _standTranslucent = false;
        _standReferenceShown = true;
        OnPropertyChanged(nameof(DeviceStandViewMode));
        OnPropertyChanged(nameof(DeviceStandInsertProgress));
        OnPropertyChanged(nameof(IsDeviceStandTranslucent));
        OnPropertyChanged(nameof(IsDeviceStandReferenceShown));
    }

    /// <summary>
    /// Up to 70 is descend, 71–80 is seat, above 80 is lean; for example 75 gives "seat" and 81
    /// gives "lean".
    /// </summary>
    private static string DeviceStandPhase(int progress) => progress <= 70 ? "descend" : progress <= 80 ? "seat" : "lean";

    /// <summary>観察パネルの表示板（モード・挿入段階・参考/半透明の切替・現在値・挿入図）を作り直す。</summary>
    private void RefreshDeviceStandObservation()
    {
        var panel = _standPanel;
        var edit = _standEdit;
        if (panel is null || edit is null) return;
        var values = DeviceStandValues();
        // This prefers the last confirmed result over the committed instance, which differs from
        // DeviceStandObservedInstance, which looks in the document first.
        var shown = _standResult ?? edit.Committed;
        // Without any instance, the allowed modes are derived from the live parameter values.
        var modes = DeviceStandViewModes(shown?.Parameters ?? values);
        // The "insert-figure" block object is reused between refreshes, so its progress control
        // survives across rebuilds.
        var block = StandBlock("insert-figure");

        var chips = new List<DeskPlateChip>();
        chips.AddRange(modes.Select(mode => new DeskPlateChip(
            CadTexts["DeviceStand.View." + mode],
            "",
            "Viewport.ObserveMode." + (mode switch
            {
                "insert" => "Insert",
                "explode" => "Explode",
                "print" => "Print",
                _ => "Assembled",
            }),
            new RelayCommand(() => SetDeviceStandViewMode(mode)),
            mode == _standViewMode)));
        // Step chips exist only when insert is available; a chip is highlighted only in insert
        // mode at exactly that step's value.
        if (modes.Contains("insert"))
        {
            chips.AddRange(DeviceStandInsertSteps.Select(step => new DeskPlateChip(
                step + "%",
                "",
                "Design.DeviceStand.View.Insert." + step,
                new RelayCommand(() => SetDeviceStandInsertProgress(step)),
                _standViewMode == "insert" && _standInsertProgress == step)));
        }

        // The progress control is created once with SetDeviceStandInsertProgress as its callback
        // and then only updated. Outside insert mode it shows 100.
        if (modes.Contains("insert"))
        {
            (block.Progress ??= new DeskPlateProgress("Design.DeviceStand.View.InsertProgress", SetDeviceStandInsertProgress))
                .Show(_standViewMode == "insert" ? _standInsertProgress : 100,
                    CadTexts.Format("DeviceStand.View.ProgressLabel", new object[]
                    {
                        UiTexts["DeviceStand.Arg.phase.descend"],
                        UiTexts["DeviceStand.Arg.phase.seat"],
                        UiTexts["DeviceStand.Arg.phase.lean"],
                    }));
        }
        else
        {
            // Clearing the progress removes the slider when the structure no longer supports
            // insertion.
            block.Progress = null;
        }

        // These toggle chips pass the negated current flag, so each click flips the stored state
        // through the guarded setters.
        chips.Add(new DeskPlateChip(
            CadTexts[_standReferenceShown ? "DeviceStand.View.ReferenceShown" : "DeviceStand.View.ReferenceHidden"],
            "",
            "Viewport.ReferenceOpacity",
            new RelayCommand(() => SetDeviceStandReferenceShown(!_standReferenceShown)),
            _standReferenceShown));
        chips.Add(new DeskPlateChip(
            CadTexts["DeviceStand.View.Translucent"],
            "",
            "Design.DeviceStand.View.Translucent",
            new RelayCommand(() => SetDeviceStandTranslucent(!_standTranslucent)),
            _standTranslucent));
        block.Chips = chips;

        // In insert mode the current line shows the percentage and its phase name; otherwise it
        // shows the mode's own label.
        var current = _standViewMode == "insert"
            ? CadTexts.Format("DeviceStand.View.CurrentInsert", new object[]
            {
                _standInsertProgress,
                UiTexts["DeviceStand.Arg.phase." + DeviceStandPhase(_standInsertProgress)],
            })
            : CadTexts["DeviceStand.View." + _standViewMode];
        block.Lines = [new DeskPlateLine(CadTexts["DeviceStand.View.Current"], current, "Design.DeviceStand.View.Current")];

        var notices = new List<DeskPlateNotice>
        {
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.View.Rule"], "Design.DeviceStand.View.Rule"),
        };
        // The rule notice is always present; a second notice appears only while reference shapes
        // are hidden.
        if (!_standReferenceShown)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DeviceStand.View.ReferenceHiddenNote"], "Design.DeviceStand.View.ReferenceHidden"));
        block.Notices = notices;

        var model = shown is null ? null : DeviceStandParameterResolver.Evaluate(shown.Parameters);
        // The figure needs a joint, the S03 structure and generated geometry. Otherwise the
        // figure, accent and caption are all cleared so a stale drawing is not left behind.
        if (model?.Joint is not null && model.Structure == "S03" && model.HasGeometry)
        {
            block.Figure = DeviceStandInsertFigure(model, _standViewMode == "insert" ? _standInsertProgress : 100, out var accent);
            block.FigureAccent = accent;
            block.FigureCaption = CadTexts["DeviceStand.Panel.InsertFigure.Caption"];
        }
        else
        {
            block.Figure = null;
            block.FigureAccent = null;
            block.FigureCaption = "";
        }
        panel.SetBlock("insert-figure", block);
    }

    /// <summary>構造体の観察表示でビューポートへ流す変換（仕様 §4.9.6）:
    /// 挿入/分解は plate をそのポーズで動かし、印刷配置は各出力を印刷姿勢で並べる（plate は横へずらす）。</summary>
    internal Dictionary<Guid, Matrix4x4> DeviceStandObservationTransforms(CadDocument document)
    {
        var transforms = new Dictionary<Guid, Matrix4x4>();
        // Assembled mode returns no overrides, so objects keep their normal placement.
        if (_standEdit is null || _standViewMode == "assembled" || document.Items is null) return transforms;
        var instance = DeviceStandObservedInstance(document);
        if (instance is null || instance.TemplateId != "stands-holders.device-stand") return transforms;
        var model = DeviceStandParameterResolver.Evaluate(instance.Parameters);
        if (!model.HasGeometry) return transforms;
        var itemsById = document.Items.ToDictionary(i => i.Id);
        // The print offset is the largest envelope dimension plus a 12-unit gap, so the shifted
        // plate cannot overlap the other outputs.
        var dx = Math.Max(model.Envelope.Width, Math.Max(model.Envelope.Depth, model.Envelope.Height)) + 12d;
        foreach (var output in instance.Outputs)
        {
            if (!itemsById.TryGetValue(output.ItemId, out var item)) continue;
            // In insert and explode modes only the plate gets a pose. Other roles yield null and
            // are skipped, so they stay where they are.
            Matrix4x4? pose = _standViewMode switch
            {
                "print" => DeviceStandPrintMatrix(output, output.Role == "plate" ? dx : 0d),
                "insert" when output.Role == "plate" && model.Joint is { } j => DeviceStandPoseMatrix(j, DeviceStandInsertPose(j, _standInsertProgress)),
                "explode" when output.Role == "plate" && model.Joint is { } je => DeviceStandPoseMatrix(je, DeviceStandParameterResolver.InsertPose(je, -1)),
                _ => null,
            };
            if (pose is not { } p) continue;
            // インスタンス原点（Origin）中心のポーズ → シーン変換
            var local = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            // A non-invertible local pose cannot be undone, so that output keeps its normal
            // placement.
            if (!Matrix4x4.Invert(local, out var inverse)) continue;
            var o = instance.Origin;
            // System.Numerics applies these left to right: undo the item's local pose, move the
            // instance origin to zero, apply the observation pose, move back, and reapply the
            // local pose. The pose therefore turns about the instance origin.
            var sceneTransform = inverse
                * Matrix4x4.CreateTranslation((float)-o.X, (float)-o.Y, (float)-o.Z)
                * p
                * Matrix4x4.CreateTranslation((float)o.X, (float)o.Y, (float)o.Z)
                * local;
            // Every object belonging to this output gets the same matrix; objects of unmatched
            // outputs get no entry.
            foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId)) transforms[obj.Id] = sceneTransform;
        }
        return transforms;
    }

    /// <summary>印刷配置: 印刷姿勢に置き、X へ dx ずらして最下点を Z=0 に着地させる。</summary>
    internal static Matrix4x4 DeviceStandPrintMatrix(CadPartSetTemplateOutput output, double dx)
    {
        var frame = PoseMatrix(output.PrintFrame);
        // The lowest Z is measured after the print frame is applied; an empty mesh counts as 0.
        var lowest = output.Mesh.Vertices.Length == 0 ? 0f
            : output.Mesh.Vertices.Min(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), frame).Z);
        // For a lowest point at Z = -3.5, the translation adds 3.5 so the part rests on Z = 0, and
        // it shifts X by dx.
        return frame * Matrix4x4.CreateTranslation((float)dx, 0f, -lowest);
    }
}
