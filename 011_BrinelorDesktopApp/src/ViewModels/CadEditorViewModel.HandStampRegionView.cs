/*
 * Handles region picking and view modes for the hand-stamp editor inside the CAD editor view
 * model. A viewport hit on a hand-stamp part is brought back into template coordinates and matched
 * against layer height ranges to choose a region name. That name is mapped to a tab and group in
 * the settings panel, which is then opened and focused. The observe block rebuilds view chips,
 * path progress, the current-state line and notices from the displayed evaluation, and fills the
 * shared 2D overlay for face, imprint and section modes. A static helper builds the body transform
 * for each view mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using WorkspacePoint3 = Brinelor.Desktop.Workspace.WorkspacePoint3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Options panel; while it is null, region selection, region location and observation refresh
    /// all return early.
    /// </summary>
    private TemplateSettingsViewModel? _hstPanel;          // 손인상 옵션/보기 패널
    /// <summary>
    /// Generated part set; the observe block prefers it over the committed instance of the edit.
    /// </summary>
    private CadPartSetTemplateInstance? _hstResult;        // 파트셋 생성 결과
    /// <summary>
    /// Translucent whole-view flag, shown as a chip and cleared by ResetHandStampView.
    /// </summary>
    private bool _hstTranslucent;         // 전체 보기 반투명
    /// <summary>
    /// Last picked region name; it is set only when the region maps to a panel group, and reset
    /// clears it.
    /// </summary>
    private string? _hstRegion;                // 점 찍은 자리

    /// <summary>
    /// Maps a region to (tab id, group id); null or unknown names give null, so selection stops.
    /// "joint" and "handle" share one group, and "pol" lands in the shape tab.
    /// </summary>
    private static (string, string)? HandStampRegionGroup(string? region) => region switch
    {
        "shape" => ("shape", "shape"), "pol" => ("shape", "pol"),
        "art" => ("art", "src"), "text" => ("art", "text1"), "border" => ("art", "border"),
        "base" => ("mold", "base"), "handle" => ("mold", "handle"), "joint" => ("mold", "handle"),
        "paper" => ("mold", "paper"), "proc" => ("mold", "proc"), "obs" => ("mold", "obs"),
        _ => null,
    };

    /// <summary>
    /// Opens the panel section for a region, for example "text" goes to tab "art" and group
    /// "text1"; it needs an active edit, a panel and a known region.
    /// </summary>
    public void SelectHandStampRegion(string? region)
    {
        if (_hstEdit is not { } state || _hstPanel is not { } target || HandStampRegionGroup(region) is not (var tabId, var groupId))
            return;
        _hstRegion = region;
        OnPropertyChanged(nameof(HandStampRegion));
        // Visible tabs are searched first, with all tabs used only when none are visible. The tab
        // is reassigned only if it differs from the current one.
        var tab = (target.VisibleTabs.Count > 0 ? target.VisibleTabs : target.Tabs).FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && !ReferenceEquals(target.SelectedTab, tab))
            target.SelectedTab = tab;
        // The group is looked up in the selected tab, which stays the previous one when no tab
        // with that id was found.
        if (target.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId) is { } group)
        {
            group.IsExpanded = true;
            // A group bound to a block is revealed by its block id; otherwise the first visible
            // field gets focus.
            if (group.BlockId is { } blockId)
                target.RevealBlock(blockId);
            else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
            {
                target.FocusedFieldId = null; // 같은 필드를 다시 찍어도 묶음을 열게 한다.
                target.FocusedFieldId = field.Parameter.Id;
            }
        }
        // Refreshes the panel and viewport dimensions after the region change, then reports the
        // picked region using its localized label.
        RefreshHandStampPanel();
        RefreshViewportDimensions();
        target.SetLocalizedStatus(() => CadTexts.Format("Design.HandStamp.Host.RegionPicked", CadTexts["Design.HandStamp.Region." + region]));
    }

    // 레이어 종류 → 찍힘 지역.
    internal static string HandStampRegionOfLayer(HandStampLayerKind kind, bool negative) => kind switch
    {
        HandStampLayerKind.WorkFace or HandStampLayerKind.FixtureRaise => negative ? "pol" : "art",
        HandStampLayerKind.Base or HandStampLayerKind.BaseHole or HandStampLayerKind.BaseHoleChamfer => "base",
        HandStampLayerKind.HandleFlange or HandStampLayerKind.HandleStud or HandStampLayerKind.HandleRoot => "joint",
        _ => "handle",
    };

    // 뷰포트에서 찍은 점을 부품 좌표로 되돌려, 그 높이의 레이어로 찍힘 지역을 고른다.
    // 레이어를 못 찾으면 부품(handle/base)으로 정한다.
    private void LocateHandStampRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // No region picking in path, print or use views.
        if (_hstEdit is null || _hstPanel is null || _hstViewMode is "path" or "print" or "use") return;
        var doc = _session.PreviewDocument;
        // The hit object is a child, so its root item id is used, and it must be one of the
        // hand-stamp items.
        var root = doc.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId; // 워크스페이스 부품은 자식 — 루트로 센다
        if (root is not { } itemId || !_hstItemIds!.ContainsValue(itemId)) return;
        // The key for that item decides the fallback region: "handle" for the handle key, "base"
        // otherwise.
        var twin = _hstItemIds.FirstOrDefault(p => p.Value == itemId).Key;
        var target = twin == "handle" ? "handle" : "base";
        var instance = HandStampObservedInstance(doc);
        var item = doc.Items?.FirstOrDefault(i => i.Id == itemId);
        // Height refinement runs only in whole or work view with a drawable model, a found item
        // and an invertible pose. Otherwise the fallback region stays.
        if (_hstViewMode is "whole" or "work" && instance is not null && item is not null
            && HandStampDisplayedModel(instance) is { Drawable: true, Model: { } design } model
            && Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse))
        {
            // The inverse of the edit pose composed with the inverted source frame takes the world
            // hit back into item coordinates.
            var point = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
            // The instance and template frame Z origins are removed so the height compares with
            // layer Z0/Z1. For example, point Z 12 with origin Z 2 and frame Z 0 gives 10, which
            // hits a layer spanning 8 to 10.
            double local = point.Z - instance.Origin.Z - HandStampGenerator.TemplateFrame(model).Origin.Z;
            // Uses that member's own layers when the design has them, otherwise all layers.
            IEnumerable<HandStampLayer> layers = twin is not null && design.MemberLayers.TryGetValue(twin, out var memberLayers) ? memberLayers : design.Layers;
            // Both ends are inclusive with a 1e-6 tolerance, so on a shared boundary the first
            // layer in order wins.
            var layer = layers.FirstOrDefault(l => local >= l.Z0 - 1e-6 && local <= l.Z1 + 1e-6);
            if (layer is not null) target = HandStampRegionOfLayer(layer.Kind, design.Negative);
        }
        SelectHandStampRegion(target);
    }

    /// <summary>
    /// Rebuilds the observe block, then forces a preview refresh.
    /// </summary>
    private void NormalizeHandStampView() { RefreshHandStampObservation(); SchedulePreviewRefresh(true); }

    private void ResetHandStampView()
    {
        // Defaults: whole view, progress 0, reference level 2 (shown as faint), opaque, section
        // "xMid", no region, imprint view, empty overlay.
        _hstViewMode = "whole"; _hstProgress = 0; _hstReference = 2; _hstTranslucent = false; _hstSection = "xMid"; _hstRegion = null; _hstImprintView = "imprint"; HandStampView.Clear();
        OnPropertyChanged(nameof(HandStampViewMode)); OnPropertyChanged(nameof(HandStampProgress)); OnPropertyChanged(nameof(HandStampReferenceLevel)); OnPropertyChanged(nameof(IsHandStampTranslucent)); OnPropertyChanged(nameof(HandStampSectionId)); OnPropertyChanged(nameof(HandStampRegion));
    }

    /// <summary>
    /// Modes not in the list are labelled as "whole".
    /// </summary>
    private static string HandStampViewName(string mode) => UiTexts[$"Design.HandStamp.View.{(HandStampViewModes.Contains(mode) ? mode : "whole")}"];

    // 사용/경로 보기에서 경로 충돌·눌러 뚫림 경고 문구를 만든다.
    internal string? HandStampViewportWarning(HandStampEvaluation? model)
    {
        // Warnings appear only in use or path view. A path hit takes priority over press-through
        // and uses the joint text when any involved part is a joint.
        if (model is null || _hstViewMode is not ("use" or "path")) return null;
        if (model.Issue("pathHit") is { } issue) return CadTexts.Format(issue.Parts.Any(p => p.IsJoint) ? "Design.HandStamp.View.WarnJoint" : "Design.HandStamp.View.WarnHit", HandStampIssueText(issue));
        return model.Issue("pressThrough") is { } through ? CadTexts.Format("Design.HandStamp.View.WarnPaper", HandStampIssueText(through)) : null;
    }

    // 손인상 보기 블록(보기 칩/진행/알림)을 채운다.
    private void RefreshHandStampObservation()
    {
        if (_hstPanel is not { } panel || _hstEdit is not { } edit) return;
        // The cast gives both sides of ?? a common type.
        var instance = (CadPartSetTemplateInstance?)_hstResult ?? edit.Committed; // 파트셋은 생성 뒤, 그 전에는 들여온 본
        var model = HandStampDisplayedModel(instance);
        // A split view the model cannot show falls back to whole, with preview and dimensions
        // refreshed. A null model leaves split in place.
        if (_hstViewMode == "split" && model is not null && !HandStampViewAvailable("split", model))
        {
            _hstViewMode = "whole";
            OnPropertyChanged(nameof(HandStampViewMode));
            SchedulePreviewRefresh(true);
            RefreshViewportDimensions();
        }
        var block = HstBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per mode available for this model; the current mode's chip is marked active.
        chips.AddRange(HandStampViewModes.Where(mode => HandStampViewAvailable(mode, model)).Select(mode => new DeskPlateChip(HandStampViewName(mode), "", $"Design.HandStamp.View.{mode}", new RelayCommand(() => SetHandStampViewMode(mode)), mode == _hstViewMode)));
        // In path view, each path action adds a step chip labelled with its percent, active when
        // progress equals it.
        if (_hstViewMode == "path" && model?.Relations is not null) chips.AddRange(HandStampPathActions.Select(a => new DeskPlateChip(CadTexts[$"Design.HandStamp.Step.{a.step}"], $"{a.dir}%", $"Design.HandStamp.View.Step.{a.step}", new RelayCommand(() => SetHandStampProgress(a.dir)), _hstProgress == a.dir)));
        // Reference label: 0 hidden, 1 strong, anything else faint; the chip is active while the
        // level is above 0.
        chips.Add(new DeskPlateChip(CadTexts[_hstReference switch { 0 => "Design.HandStamp.View.ReferenceHidden", 1 => "Design.HandStamp.View.ReferenceStrong", _ => "Design.HandStamp.View.ReferenceFaint" }], "", "Design.HandStamp.View.Reference", new RelayCommand(CycleHandStampReference), _hstReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["Design.HandStamp.View.Translucent"], "", "Design.HandStamp.View.Translucent", new RelayCommand(() => SetHandStampTranslucent(!_hstTranslucent)), _hstTranslucent));
        block.Chips = chips;

        var stateName = HandStampViewName(_hstViewMode);
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["Design.HandStamp.View.Rule"], "Design.HandStamp.View.Rule") };
        // Figure fields are cleared on every rebuild so no earlier figure stays in the block.
        block.Figure = null; block.FigureAccent = null; block.FigureDanger = null; block.FigureWarning = null; block.FigureNotice = null; block.FigureMuted = null; block.FigureCaption = "";
        if (model is { Drawable: true, Relations: { } relations } && _hstViewMode == "path")
        {
            // The percent is scaled to a 0..1 fraction, so 50 becomes 0.5.
            var path = HandStampProcess.PathAt(relations, _hstProgress / 100.0);
            stateName = CadTexts.Format("Design.HandStamp.View.CurrentPath", HandStampPoseNow(path), HandStampRender(HandStampProcess.PathAtText(path)));
        }
        if (_hstViewMode == "path")
        {
            // The progress control is created once and reused while in path view, and dropped in
            // any other view.
            block.Progress ??= new DeskPlateProgress("Design.HandStamp.View.Progress", SetHandStampProgress);
            block.Progress.Show(_hstProgress, CadTexts["Design.HandStamp.View.ProgressPath"]);
        }
        else block.Progress = null;
        block.Lines = [new DeskPlateLine(CadTexts["Design.HandStamp.View.Current"], stateName, "Design.HandStamp.View.CurrentLine")];
        var warning = HandStampViewportWarning(model);
        if (warning is not null) notices.Add(new DeskPlateNotice(PpNoticeKind.Danger, warning, "Design.HandStamp.View.Warning"));
        if (_hstReference == 0) notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.View.ReferenceHiddenNote"], "Design.HandStamp.View.ReferenceHiddenNote"));
        // The note key is built from the mode name, for example "workNote".
        if (_hstViewMode is "work" or "back" or "face" or "use" or "print" or "split" or "imprint") notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts[$"Design.HandStamp.View.{_hstViewMode}Note"], "Design.HandStamp.View.ModeNote"));
        // A drawable whole view with several members adds a hint about the split view.
        if (_hstViewMode == "whole" && model is { Drawable: true } && model.Members.Count > 1) notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.HandStamp.View.wholeSplitNote"], "Design.HandStamp.View.WholeSplit"));
        if (_hstDiagnostic is not null) notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.HandStamp.View.DiagnosticNote"], "Design.HandStamp.View.Diagnostic"));
        block.Notices = notices;
        block.Caption = "";
        panel.SetBlock("observe", block);
        // 현재 모드가 2D 면/단면 그림이면 뷰포트 위 오버레이를 채운다.
        RefreshHandStampViewOverlay(model);
    }

    // 현재 모드가 2D 도면 보기면 공용 오버레이를 그 모델로 채우고, 아니면 비운다.
    private void RefreshHandStampViewOverlay(HandStampEvaluation? model)
    {
        var service = HandStampView;
        // The overlay is emptied when no edit is active, the mode is not 2D, or the model cannot
        // be drawn.
        if (_hstEdit is null || !IsHandStamp2DView(_hstViewMode) || model is not { Drawable: true, Model: { } design }) { service.Clear(); return; }
        // The back command is created once and returns to the whole view.
        service.BackCommand ??= new RelayCommand(() => SetHandStampViewMode("whole"));
        if (_hstViewMode == "section")
        {
            var plane = HandStampSection.Plane(model, _hstSection);
            // An unresolved section id leaves the overlay empty.
            if (plane is null) { service.Clear(); return; }
            service.Figure = HandStampSectionFigure(model, plane, out var accent, out var muted); service.FigureAccent = accent; service.FigureMuted = muted;
            service.Caption = CadTexts.Format("Design.HandStamp.View.SectionCaption", CadTexts[$"Design.HandStamp.Section.{plane.Id}"], plane.Axis.ToString(), HstMm3(plane.SourceC));
        }
        else
        {
            // "face" draws the work face; every other non-section 2D mode draws the imprint.
            var heldDown = _hstViewMode == "face";
            service.Figure = HandStampImprintFigure(model, heldDown ? "work" : "imprint", out var accent); service.FigureAccent = accent; service.FigureMuted = null;
            service.Caption = CadTexts[heldDown ? "Design.HandStamp.View.faceCaption" : "Design.HandStamp.View.imprintCaption"];
        }
        service.Mode = _hstViewMode; service.IsOverlay = true;
    }

    // 보기 모드별로 손인상 본체를 놓을 변환을 만든다.
    internal static Matrix4x4? HandStampBodyMatrix(HandStampEvaluation model, CadRigidPose frame, CadRigidPose printFrame, string mode, int progress)
    {
        // No solid means no transform.
        if (model.Solid is not { } solid) return null;
        // Moves the frame origin to zero first; System.Numerics multiplies row vectors, so this
        // step applies before the others.
        var back = Matrix4x4.CreateTranslation(-new Vector3((float)frame.Origin.X, (float)frame.Origin.Y, (float)frame.Origin.Z));
        // Scaling X and Z by -1 is a 180° turn about Y, flipping the body upside down without
        // mirroring it.
        var cylinder = Matrix4x4.CreateScale(-1f, 1f, -1f);
        var height = model.Spec.Body.H;
        switch (mode)
        {
            // The flipped body is raised by the solid box top Z1.
            case "back": return back * cylinder * Matrix4x4.CreateTranslation(0, 0, (float)solid.Box.Z1);
            // When there are no relations this case does not match, and the default returns null.
            case "use" or "path" when model.Relations is { } rel:
                {
                    // 경로 보기는 진행률에 맞는 단계 이동량을 더한다.
                    var delta = mode == "path" ? HandStampProcess.PathAt(rel, progress / 100.0).PhaseAt?.Delta ?? 0 : 0;
                    // Non-finite terms count as 0. For example, height 20, D1 3 and phase delta -5
                    // give a lift of 18.
                    var d = height + (double.IsFinite(rel.Position.D1) ? rel.Position.D1 : 0) + (double.IsFinite(delta) ? delta : 0);
                    return back * cylinder * Matrix4x4.CreateTranslation(double.IsFinite(rel.Position.AlignX) ? (float)rel.Position.AlignX : 0, double.IsFinite(rel.Position.AlignY) ? (float)rel.Position.AlignY : 0, (float)d);
                }
            case "print":
                {
                    var rot = PoseMatrix(printFrame); var box = solid.Box;
                    // The eight corners of the solid box are rotated by the print frame.
                    var p = new[] { box.X0, box.X1 }.SelectMany(x => new[] { box.Y0, box.Y1 }.SelectMany(y => new[] { box.Z0, box.Z1 }.Select(z => Vector3.Transform(new Vector3((float)x, (float)y, (float)z), rot)))).ToArray();
                    var a = new Vector3(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)); var c = new Vector3(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z));
                    // Centers the rotated box in X and Y and puts its lowest point at Z 0; a
                    // rotated X range from 2 to 6 shifts by -4.
                    return back * rot * Matrix4x4.CreateTranslation(-(a.X + c.X) / 2, -(a.Y + c.Y) / 2, -a.Z);
                }
            default: return null;
        }
    }
}
