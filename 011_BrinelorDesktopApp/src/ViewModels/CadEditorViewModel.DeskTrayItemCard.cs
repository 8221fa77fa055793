/*
 * Builds the dimension lines, callouts and reference outlines that the 3D viewport shows for a
 * desk tray design item. It also builds that item's card, with its info lines, notices and action
 * buttons. The dimension builder maps the item into world space and evaluates the tray parameters
 * into a model. It then fills one of four groups (space, zone, detail, or the outer outline by
 * default) and finally appends the reference outlines. Each card button gets a command, or null
 * when the session blocks the instance or the formal document cannot be changed. The readiness
 * check can revert or close a pending tray edit session before an action runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>3D 模型设计器视图模型。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns null when there is no mapping, the mapped item is hidden, or the evaluated model has
    /// no outline. Otherwise group chooses which dimensions are added, and any unknown group gets
    /// the outer outline. region chooses the zone for the zone group. The optional reference
    /// callback overrides the reference kind stored in the instance parameters.
    /// </summary>
    internal static ViewportDimensionSet? BuildDeskTrayDimensions(CadDocument document, Guid itemId, string group, bool assemblyView, string region, Func<Guid, string?>? reference = null)
    {
        // 取按 key 最大的顶点。
        CadVector2 Extreme(CadVector2[] ring, Func<CadVector2, double> key) => ring.MaxBy(key);
        var dims = new PpDesignDimensions
        {
            region = region,
            map = TemplateWorldMapping.Create(document, itemId, assemblyView, "containers.desk-tray")
        };
        if (dims.map is null || !dims.map.Item.IsVisible)
        {
            return null;
        }
        var instance = dims.map.Instance;
        var item = dims.map.Object;
        var size = dims.map.Size;
        var model = DeskTrayParameterResolver.Evaluate(instance.Parameters);
        var outline = model.Outline;
        if (outline is null)
        {
            return null;
        }
        var m = instance.Measurements;
        // This is the per-axis ratio of the placed size to the mapped template size. For example,
        // a transform width of 120 over a mapped width of 100 gives 1.2 on X. That marks the set
        // as scaled, because it differs from 1 by more than 1e-4.
        var scale = new Vector3((float)(item.Transform.Size.X / size.X), (float)(item.Transform.Size.Y / size.Y), (float)(item.Transform.Size.Z / size.Z));
        dims.scaled = Math.Abs(scale.X - 1) > 1e-4 || Math.Abs(scale.Y - 1) > 1e-4 || Math.Abs(scale.Z - 1) > 1e-4;
        dims.items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var h = model.H;
        dims.t = model.T;
        var outer = model.Outer;
        // The leader offset grows with the larger footprint side but is clamped to 5 to 10, so
        // tiny and huge trays still get usable spacing.
        var offset = Math.Clamp(Math.Max(outer.Width, outer.Depth) * Stencil2DBridgeWidthStep, 5, 10);
        string title;
        switch (group)
        {
            case "space":
                {
                    title = UiTexts["Template.Dim.Group.Space"];
                    var oq = outline.Ring(model.Section.NOpen); // 内口 z = H
                    var floor = model.FloorRing;      // 内底 z = T
                    // The false flag yields the two extreme points across the width and true
                    // yields the two across the depth, for both the opening ring and the floor
                    // ring.
                    var (wCw, wCd) = OutlineExtremes(oq, false);
                    var (wDw, wDd) = OutlineExtremes(oq, true);
                    var (fCw, fCd) = OutlineExtremes(floor, false);
                    var (fDw, fDd) = OutlineExtremes(floor, true);
                    dims.AddLinear("space.openW", UiTexts["DeskTray.Dim.OpenW"], new(wCw.X, wCw.Y, h), new(wCd.X, wCd.Y, h), new(0, 0, offset * 0.5), model.Opening.Width, false);
                    dims.AddLinear("space.openD", UiTexts["DeskTray.Dim.OpenD"], new(wDw.X, wDw.Y, h), new(wDd.X, wDd.Y, h), new(0, 0, offset * 0.8), model.Opening.Depth, false);
                    dims.AddLinear("space.floorW", UiTexts["DeskTray.Dim.FloorW"], new(fCw.X, fCw.Y, dims.t), new(fCd.X, fCd.Y, dims.t), new(0, 0, 0.3), model.Floor.Width, false);
                    dims.AddLinear("space.floorD", UiTexts["DeskTray.Dim.FloorD"], new(fDw.X, fDw.Y, dims.t), new(fDd.X, fDd.Y, dims.t), new(0, 0, 0.3), model.Floor.Depth, false);
                    // Net depth is drawn at a point shifted by (-4, -2) from a depth extreme of
                    // the floor ring. It rises from the floor top T to H, so its value is H minus
                    // T.
                    dims.AddLinear("space.depth", UiTexts["DeskTray.Dim.NetDepth"], new(fDd.X - 4, fDd.Y - 2, dims.t), new(fDd.X - 4, fDd.Y - 2, h), new(offset * 0.4, 0, 0), h - dims.t, false);
                    // MaxBy on -Y returns the smallest-Y vertex of the bottom ring. The floor
                    // thickness line then rises from z 0 to T beside it, shifted 6 along X.
                    var bot = Extreme(outline.Ring(model.Section.NBottom), p => -p.Y); // 最低点
                    dims.AddLinear("space.t", UiTexts["DeskTray.Dim.Floor"], new(bot.X + 6, bot.Y, 0), new(bot.X + 6, bot.Y, dims.t), new(0, -offset * 0.6, 0), dims.t, false);
                    // The key picks the smallest-Y vertex of the middle ring, and the tiny |X|
                    // term breaks ties toward x = 0. For (-5, -40) and (2, -40) the keys are 40 -
                    // 5e-6 and 40 - 2e-6, so (2, -40) wins.
                    var rim = Extreme(outline.Ring(model.Section.NOpen / 2), p => -p.Y - Math.Abs(p.X) * 1e-6);
                    // Flared rims report the wall thickness plus the horizontal wall width rounded
                    // to two decimals; all other rims report the thickness only.
                    dims.AddCallout("space.wall", new(rim.X + 10, rim.Y, h), new(rim.X + BearingHousingExplodeGap, rim.Y - 4, h + 3),
                        model.Section.Rim == "flared"
                            ? UiTexts.Format("DeskTray.Dim.WallFlared", DeskTrayParameterResolver.F(model.Section.Tw), DeskTrayParameterResolver.F(Math.Round(model.Section.WallHorizontal, 2)))
                            : UiTexts.Format("DeskTray.Dim.Wall", DeskTrayParameterResolver.F(model.Section.Tw)), false);
                    break;
                }
            case "zone":
                {
                    title = UiTexts["Template.Dim.Group.Zone"];
                    // An unmatched region falls back to the first zone. With no zones, the group
                    // keeps only the reference outlines added after the switch.
                    var zone = model.Zones.FirstOrDefault(z => z.Id == dims.region) ?? model.Zones.FirstOrDefault();
                    if (zone is null)
                    {
                        break;
                    }
                    // 区域的尺寸落在区域表面（z = T+0.2）。
                    foreach (var ms in zone.Measures)
                    {
                        (double, double, double) to = Math.Abs(ms.B.X - ms.A.X) >= Math.Abs(ms.B.Y - ms.A.Y) ? (0d, -zone.Depth / 4, 0.01) : (zone.Width / 4, 0d, 0.01);
                        // The offset follows each measure's dominant axis, and ties count as
                        // horizontal. A measure from (0, 0) to (30, 10) is pushed a quarter of the
                        // zone depth toward -Y; a mostly vertical one is pushed a quarter of the
                        // width toward +X.
                        dims.AddLinear("zone." + ms.Kind, UiTexts.Format(ms.Locked ? "DeskTray.Dim.MeasureLocked" : "DeskTray.Dim.Measure", zone.Id, UiTexts["DeskTray.Dim.Kind." + ms.Kind]), new(ms.A.X, ms.A.Y, model.T + 0.2), new(ms.B.X, ms.B.Y, model.T + 0.2), to, ms.Length, ms.Locked);
                    }
                    if (model.Dividers.Count > 0)
                    {
                        // Only the first divider gets a callout, and its text carries the total
                        // divider count.
                        var d = model.Dividers[0];
                        // A divider running along y is anchored at its center X and Y 4; any other
                        // divider at X 6 and its center Y. Both anchors sit 1 below H.
                        var ax = d.Run == 'y' ? (X: d.Center, Y: 4d, Z: h - 1) : (X: 6d, Y: d.Center, Z: h - 1);
                        dims.AddCallout("zone.divider", ax, new(ax.X + 4, ax.Y + 4, ax.Z + 4), UiTexts.Format("DeskTray.Dim.Divider", DeskTrayParameterResolver.F(model.Td), model.Dividers.Count), false);
                    }
                    if (zone.Id == "S1")
                    {
                        // The full slot width is drawn at the front metric Y when the side4
                        // parameter is front, and at the back one otherwise.
                        var yFull = DeskTrayParameterResolver.E(instance.Parameters, "side4") == "front" ? model.Metrics.YF : model.Metrics.YB;
                        dims.AddLinear("zone.slotFull", UiTexts["DeskTray.Dim.SlotFull"], new(-model.Metrics.SlotFull / 2, yFull, model.T + 0.2), new(model.Metrics.SlotFull / 2, yFull, model.T + 0.2), new(0, 0, 0.01), model.Metrics.SlotFull, false);
                    }
                    // Every third polygon vertex (indices 0, 3, 6, …) is lifted to the zone
                    // surface and converted to world space to form the highlighted region outline.
                    references.Add(new ViewportReference(dims.ToWorld(zone.Polygon.Where((_, i) => i % 3 == 0).Select(p => (p.X, p.Y, dims.t + 0.2))), true, UiTexts.Format("DeskTray.Dim.Region", zone.Id)));
                    break;
                }
            case "detail":
                {
                    title = UiTexts["Template.Dim.Group.Detail"];
                    // Uses the same smallest-Y, nearest-to-x-0 choice as the wall callout, but on
                    // the outermost ring at rim height.
                    var io = Extreme(outline.Ring(0), p => -p.Y - Math.Abs(p.X) * 1e-6);
                    var section = model.Section;
                    // Flared rims show the angle converted from radians to degrees and rounded to
                    // one decimal, so 0.2618 gives 15.0. Rolled and straight rims show their own
                    // section values.
                    dims.AddCallout("detail.rim", new(io.X, io.Y, h), new(io.X - 6, io.Y - 6, h + 4), section.Rim switch
                    {
                        "flared" => UiTexts.Format("DeskTray.Dim.Flared", DeskTrayParameterResolver.F(Math.Round(section.Alpha * 180 / Math.PI, 1)), DeskTrayParameterResolver.F(Math.Round(section.NBottom, 2))),
                        "rolled" => UiTexts.Format("DeskTray.Dim.Rolled", DeskTrayParameterResolver.F(section.Tr), DeskTrayParameterResolver.F(section.Eo)),
                        _ => UiTexts.Format("DeskTray.Dim.Straight", DeskTrayParameterResolver.F(section.Rf))
                    }, false);
                    // 定位缺口的开口宽与下切深度（下切沿 z 量）。
                    if (model.Notch is { } nch)
                    {
                        var along = nch.Info.Tangent; // 开口宽沿缺口切向
                        // The opening endpoints sit half the width either side of the center along
                        // the tangent. Center (0, -50), tangent (1, 0) and width 12 give (-6, -50,
                        // H) and (6, -50, H).
                        var o0 = (nch.Center.X - along.X * nch.Width / 2, nch.Center.Y - along.Y * nch.Width / 2, h);
                        var o1 = (nch.Center.X + along.X * nch.Width / 2, nch.Center.Y + along.Y * nch.Width / 2, h);
                        dims.AddLinear("detail.notchW", UiTexts["DeskTray.Dim.NotchW"], o0, o1, new(0, 0, offset * 0.5), nch.Width, false);
                        // The drop line stands 1.5 beyond the end of the opening along the
                        // tangent, runs from H minus Drop up to H, and is pushed outward along the
                        // notch normal.
                        var top = (X: nch.Center.X + along.X * (nch.Width / 2 + 1.5), Y: nch.Center.Y + along.Y * (nch.Width / 2 + 1.5), Z: h);
                        dims.AddLinear("detail.notchD", UiTexts["DeskTray.Dim.NotchD"], new(top.X, top.Y, h - nch.Drop), top, new(nch.Info.Normal.X * offset * 0.3, nch.Info.Normal.Y * offset * 0.3, 0), nch.Drop, false);
                    }
                    // 内底刻字的深度
                    if (m.TryGetValue("floor.label.cx", out var fcx))
                    {
                        // Only the center X key is tested. The Y, engrave depth and residual floor
                        // keys are read directly, so they must be present whenever it is.
                        dims.AddCallout("detail.engrave", new(fcx, m["floor.label.cy"], dims.t), new(fcx + 6, m["floor.label.cy"] + 6, dims.t + 6), UiTexts.Format("DeskTray.Dim.Engrave", DeskTrayParameterResolver.F(m["floor.engrave.d"]), DeskTrayParameterResolver.F(Math.Round(m["residual.floor"], 2))), false);
                    }
                    if (m.TryGetValue("front.label.cu", out var fcu) && model.Front is { } front)
                    {
                        // Without a front.top measurement, the front's S1 value is the position
                        // passed to YAt and ZAt.
                        var ftop = m.GetValueOrDefault("front.top", front.S1);
                        dims.AddCallout("detail.relief", new(fcu, front.YAt(ftop, m["front.relief"]), front.ZAt(ftop, 0)), new(fcu + 6, front.YAt(ftop, m["front.relief"]) - 6, front.ZAt(ftop, 0) + 4), UiTexts.Format("DeskTray.Dim.Relief", DeskTrayParameterResolver.F(m["front.relief"]), DeskTrayParameterResolver.F(Math.Round(m["front.label.h"], 1))), false);
                    }
                    break;
                }
            default:
                {
                    title = UiTexts["Template.Dim.Group.Outline"];
                    var po = outline.Ring(0);
                    var (posW0, posW1) = OutlineExtremes(po, false); // 宽度方向的两个外点 z = 0
                    var (posD0, posD1) = OutlineExtremes(po, true);  // 深度方向的两个外点 z = 0
                    // Circles label the width as a diameter and hexagons as a vertex measure;
                    // every other shape uses the outer width label.
                    var wLabel = model.Shape switch
                    {
                        "circle" => UiTexts["DeskTray.Dim.Diameter"],
                        "hex" => UiTexts["DeskTray.Dim.Vertex"],
                        _ => UiTexts["DeskTray.Dim.OuterW"]
                    };
                    // The Y offset moves the line from the lower of its two points to below
                    // outer.Y0, by offset plus the front protrusion.
                    dims.AddLinear("outline.w", wLabel, new(posW0.X, posW0.Y, 0), new(posW1.X, posW1.Y, 0), new(0, outer.Y0 - Math.Min(posW0.Y, posW1.Y) - offset - model.FrontProtrusion, 0), outer.Width, false);
                    // A circle gets no separate depth line, and hexagons label their depth as the
                    // flats distance.
                    if (model.Shape != "circle")
                    {
                        dims.AddLinear("outline.d", model.Shape == "hex" ? UiTexts["DeskTray.Dim.Flats"] : UiTexts["DeskTray.Dim.OuterD"], new(posD0.X, posD0.Y, 0), new(posD1.X, posD1.Y, 0), new(outer.X1 - Math.Max(posD0.X, posD1.X) + offset, 0, 0), outer.Depth, false);
                    }
                    dims.AddLinear("outline.h", UiTexts["DeskTray.Dim.OuterH"], new(posW0.X, posW0.Y, 0), new(posW0.X, posW0.Y, h), new(-offset * 0.8, 0, 0), h, false);
                    // Envelope depth appears only when the mesh reaches more than 1e-6 below
                    // outer.Y0. It spans from that mesh minimum to outer.Y1.
                    if (m.TryGetValue("mesh.minY", out var meshMinY) && meshMinY < outer.Y0 - 1e-6)
                    {
                        dims.AddLinear("outline.envD", UiTexts["DeskTray.Dim.EnvD"], new(outer.X1, meshMinY, h * 0.5), new(outer.X1, outer.Y1, h * 0.5), new(offset * 1.6, 0, 0), outer.Y1 - meshMinY, false);
                    }
                    break;
                }
        }

        // The reference kind comes from the callback for this instance. It falls back to the
        // refKind parameter when there is no callback or it returns null, and this happens for
        // every group.
        references.AddRange(DeskTrayReferenceOutlines(model, reference?.Invoke(instance.InstanceId) ?? DeskTrayParameterResolver.E(instance.Parameters, "refKind")).Select(dims.ToReference));
        return new ViewportDimensionSet(itemId, group, title, dims.items, references, null);
    }

    /// <summary>
    /// 桌面托盘的设计项卡片：来源、结构与摘要行，锁定与缺字体提示，
    /// 以及编辑、输出与套装操作。
    /// </summary>
    private DeskPlateItemCardViewModel DeskTrayItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        var partSetBlock = _session.GetPartSetBlockReason(instance.InstanceId);
        // A session block becomes warning text. The same text disables the edit button and serves
        // as its hint.
        var blockReason = partSetBlock is null ? null : PartSetBlockText(partSetBlock, "B-LOCKED-MEMBER");
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts["DeskTray.Card.SourceValue"], "Design.DeskTray.Card.Source"),
            new(CadTexts["DoorSign.Rules.Structure"], DeskTrayDetail(instance), "Design.DeskTray.Card.Structure")
        };
        lines.AddRange(DeskTraySummaryLines(instance));
        // The N format gives 32 hex digits without hyphens; the first 8 form a short id.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.DeskTray.Card.ItemId"));
        // Editing also needs the template settings panel closed, while output and suite actions
        // depend only on CanModifyFormalDocument.
        var interactive = blockReason is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blockReason is not null)
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blockReason, "Design.DeskTray.Card.Blocked"));
        }
        // 缺字体 → 按字体族各提示一次。
        foreach (var font in instance.TextOutlines.Values.Where(o => !FontAvailable(o)).DistinctBy(o => o.Font.Family))
        {
            // DistinctBy keeps the first missing outline of each font family, so each family is
            // named once.
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("DeskTray.Card.FontMissing", font.Font.Family), "Design.DeskTray.Card.FontMissing"));
        }
        // A null command leaves the button in place but unavailable. The edit hint is the block
        // reason, or the finish-session text when only the settings panel is in the way.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("DeskTray.Card.Title", instance.SuiteName),
            Lines = lines,
            Notices = notices,
            PrimaryActions =
            [
                new(CadTexts["Template.Card.EditTemplate"], interactive ? new AsyncRelayCommand(() => EditDeskTrayAsync(instance)) : null, "Design.DeskTray.Card.EditTemplate", "soft", blockReason ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new(CadTexts["DeskTray.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null, "Design.DeskTray.Card.Output", "soft", "")
            ],
            SuiteActions =
            [
                new(CadTexts["DeskTray.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeskTrayActionAsync("copy", instance, item.Id)) : null, "Design.DeskTray.Card.Copy", "ghost", ""),
                new(CadTexts["DeskPlate.Card.CopyMemberConfirm"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeskTrayActionAsync("copy-geometry", instance, item.Id)) : null, "Design.DeskTray.Card.CopyGeometry", "ghost", ""),
                new(CadTexts["DoorSign.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeskTrayActionAsync("detach", instance, item.Id)) : null, "Design.DeskTray.Card.Detach", "ghost", ""),
                new(CadTexts["Template.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunDeskTrayActionAsync("delete", instance, item.Id)) : null, "Design.DeskTray.Card.Delete", "danger", "")
            ]
        };
    }

    /// <summary>
    /// 该实例的桌面托盘编辑会话尚不能输出时，询问是否回退到已提交版本（或丢弃预览）；
    /// 返回是否可以继续执行操作。
    /// </summary>
    private async Task<bool> EnsureDeskTrayReadyAsync(Guid instanceId, string action)
    {
        // No prompt is needed when there is no tray edit, the edit belongs to another instance, or
        // the edit can already output.
        if (_trayEdit is not { } edit || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // Any answer other than revert, including the default continue, returns false and the
        // caller stops.
        if (await DeskPlateDialog.AskAsync(CadTexts["DeskTray.Card.NotReadyTitle"], CadTexts.Format("DeskTray.Card.NotReadyBody", action), "continue", CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                [("revert", edit.Committed is null ? CadTexts["Template.Host.DiscardPreview"] : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion), "danger")]) != "revert")
        {
            return false;
        }
        // With nothing committed, the only choice was to discard the preview. The session is
        // closed and the action still does not run.
        if (edit.Committed is null)
        {
            CloseDeskTray();
            return false;
        }
        RevertDeskTrayToCommitted();
        // After reverting, the action proceeds only if the reverted session can output, or if no
        // session remains.
        return _trayEdit?.CanOutput ?? true;
    }
}
