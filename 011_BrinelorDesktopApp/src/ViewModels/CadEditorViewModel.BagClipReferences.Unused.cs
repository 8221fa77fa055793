/*
 * Builds reference wireframes for a bag-clip preview as a lazy sequence of polylines, each tagged
 * as closed or open, with an optional label and danger and strong flags. BagClipReferences chooses
 * which pieces to emit from a view-mode string and a progress step. It places them using the
 * model's rod profile ends, its first three sections and its panel and sleeve extents, plus fixed
 * values from BagClipParameterResolver. The thicken value widens the plates and the tube margins.
 * Two helpers expand an X-axis tube from a 2D cross-section ring, and an axis-aligned box, into
 * outlines plus connecting edges; they pass the flags through and label only the first outline.
 * Nothing is stored, and errors from short lists surface only while the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;

// Earlier BagClipReferences (moved unchanged from CadEditorViewModel.BagClipReferences.cs), written against another bag-clip model
// (rod/sleeve/base members, view modes rod/sleeve/base/structure/progress) that no part has; left out of the build.
// The built form stands in CadEditorViewModel.BagClipReferences.cs.
/// <summary>创意 CAD 的应用侧状态和命令入口。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>沿 X 轴的管状线框: 两端各一个截面环, 加四条纵向连线。</summary>
    static IEnumerable<(CadVector3[] Path, bool Closed, string? Label, bool Danger, bool Strong)> BgcTubeX(
        IReadOnlyList<CadVector2> ring, double x0, double x1, string? label, bool danger, bool strong)
    {
        // Each ring point's X and Y become the vertex's Y and Z, so the cross-section lies in the
        // YZ plane at x0. Only this first ring carries the label, so each tube shows it once.
        yield return (ring.Select(q => new CadVector3(x0, q.X, q.Y)).ToArray(), true, label, danger, strong);
        yield return (ring.Select(q => new CadVector3(x1, q.X, q.Y)).ToArray(), true, null, danger, strong);
        // 四条沿轴连接, 把两个闭合环联成管状包络。
        for (var s = 0; s < 4; s++)
        {
            // Integer division spreads the four connectors around the ring: 10 points give indices
            // 0, 2, 5 and 7, and 2 points give 0, 0, 1 and 1. An empty ring has no index 0, so
            // enumeration fails here after two empty rings have already been yielded.
            var q = ring[s * ring.Count / 4];
            yield return (new[] { new CadVector3(x0, q.X, q.Y), new CadVector3(x1, q.X, q.Y) }, false, null, danger, strong);
        }
    }
    /// <summary>轴对齐方盒的线框: 上下两个闭合矩形加四条竖棱。</summary>
    static IEnumerable<(CadVector3[] Path, bool Closed, string? Label, bool Danger, bool Strong)> BgcBox(
        double x0, double x1, double y0, double y1, double z0, double z1, string? label, bool danger, bool strong)
    {
        // The bottom rectangle at z0 carries the label. The top rectangle at z1 repeats the same
        // corner order, so both outlines match corner for corner.
        yield return ([new CadVector3(x0, y0, z0), new CadVector3(x1, y0, z0), new CadVector3(x1, y1, z0), new CadVector3(x0, y1, z0)], true, label, danger, strong);
        yield return ([new CadVector3(x0, y0, z1), new CadVector3(x1, y0, z1), new CadVector3(x1, y1, z1), new CadVector3(x0, y1, z1)], true, null, danger, strong);
        // Adding one vertical edge at each of the same four corners completes all 12 edges of the
        // box.
        foreach (var (a, b) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        {
            yield return ([new CadVector3(a, b, z0), new CadVector3(a, b, z1)], false, null, danger, strong);
        }
    }
    /// <summary>
    /// The viewMode must match exactly; any other string falls to the default branch, which draws
    /// every piece together. Progress is read only by "rod" and "progress" modes.
    /// </summary>
    internal static IEnumerable<(CadVector3[] Path, bool Closed, string? Label, bool Danger, bool Strong)> BagClipReferences(BagClipModel model, string viewMode, int progress, double thicken)
    {
        var t = thicken;
        // The plastic thickness is padded by thicken on both sides: t 0.5 with PlasticThickness 1
        // gives 2. This pads the panel boxes above and below the sleeve band.
        var thin = 2 * t + BagClipParameterResolver.PlasticThickness;
        // RodProfile needs at least one point. s0 and s1 are its first and last X, so ends at 20
        // and 100 give run 80.
        var s0 = model.RodProfile[0].X;
        var s1 = model.RodProfile[^1].X;
        var run = s1 - s0;
        var sa = BagClipParameterResolver.SleeveAxial;
        switch (viewMode)
        {
            case "rod":
            {
                yield return ([new CadVector3(s0, 0, 0), new CadVector3(s1, 0, 0)], false, null, false, true);
                // Only progress step 2 adds the sleeve pass window to the rod view.
                if (progress == 2)
                {
                    // The end simplifies to s1 - RodPassAxial * (1 - SleevePassFactor), the same X
                    // where the tube below ends: s1 100, RodPassAxial 10 and factor 0.6 give a
                    // span from 90 to 96.
                    yield return ([new CadVector3(s1 - BagClipParameterResolver.RodPassAxial, 0, 0), new CadVector3(s1 - BagClipParameterResolver.RodPassAxial + BagClipParameterResolver.RodPassAxial * BagClipParameterResolver.SleevePassFactor, 0, 0)], false, null, false, true);
                    foreach (var c in BgcTubeX(model.SlotClearanceOuter, s1 - BagClipParameterResolver.RodPassAxial, s1 - BagClipParameterResolver.RodPassAxial * (1 - BagClipParameterResolver.SleevePassFactor), null, false, false))
                    {
                        yield return c;
                    }
                }
                // This needs at least three Sections. Sections 1 and 2 are flagged as danger;
                // section 0 is not.
                for (var i = 0; i < 3; i++)
                {
                    var sec = model.Sections[i];
                    // The tube margin grows with the section ratio: t 0.5, Ratio 2 and
                    // RodOnlyLocalMaterial 0.5 give 0.75, while Ratio 1 leaves it at t.
                    var mf = t * (1 + (sec.Ratio - 1) * BagClipParameterResolver.RodOnlyLocalMaterial);
                    // This open U runs from BaseZ + BaseClearance down to the axis at X0, along to
                    // X1 and back up, bracketing the section.
                    yield return ([new CadVector3(sec.X0, 0, model.BaseZ + model.BaseClearance), new CadVector3(sec.X0, 0, 0), new CadVector3(sec.X1, 0, 0), new CadVector3(sec.X1, 0, model.BaseZ + model.BaseClearance)], false, BgcText("SegRef", i, sec.Ratio), i is 1 or 2, true);
                    // The tube spans Xc ± (Half + mf): Xc 50, Half 8 and mf 0.75 give 41.25 to
                    // 58.75.
                    foreach (var c in BgcTubeX(model.SupportContour, sec.Xc - sec.Half - mf, sec.Xc + sec.Half + mf, null, false, true))
                    {
                        yield return c;
                    }
                    yield return ([new CadVector3(sec.Xc, 0, 0), new CadVector3(sec.Xc, 0, model.BaseZ + model.BaseClearance)], false, null, false, true);
                }
                // The tip marker starts at x = run and is TipProtrusion + t long: run 80,
                // protrusion 5 and t 0.5 end at 85.5.
                yield return ([new CadVector3(run, 0, 0), new CadVector3(run + model.TipProtrusion + t, 0, 0)], false, BgcText("Tip"), true, true);
                break;
            }
            case "sleeve":
                // This repeats the rod view's pass segment, but here the tube is strong and
                // labelled.
                yield return ([new CadVector3(s1 - BagClipParameterResolver.RodPassAxial, 0, 0), new CadVector3(s1 - BagClipParameterResolver.RodPassAxial + BagClipParameterResolver.RodPassAxial * BagClipParameterResolver.SleevePassFactor, 0, 0)], false, null, false, true);
                foreach (var c in BgcTubeX(model.SlotClearanceOuter, s1 - BagClipParameterResolver.RodPassAxial, s1 - BagClipParameterResolver.RodPassAxial * (1 - BagClipParameterResolver.SleevePassFactor), BgcText("SleevePass"), false, true))
                {
                    yield return c;
                }
                break;
            // The three modes share one body, and progress changes the output only in "progress"
            // mode.
            case "base" or "structure" or "progress":
            {
                var walls = viewMode != "progress" || progress != 0;
                // Every mode in this group draws the rod's active span at s0 and a closed XZ
                // rectangle around s0, sa wide on each side, between SleeveZLow and SleeveZHigh.
                yield return ([new CadVector3(s0, 0, model.RodActiveLower), new CadVector3(s0, 0, model.RodActiveUpper)], false, null, false, true);
                yield return ([new CadVector3(s0 - sa, 0, model.SleeveZLow), new CadVector3(s0 + sa, 0, model.SleeveZLow), new CadVector3(s0 + sa, 0, model.SleeveZHigh), new CadVector3(s0 - sa, 0, model.SleeveZHigh)], true, null, false, true);
                // The outer panel box is one unit deep in Y and reaches thin beyond the sleeve
                // band at both ends.
                foreach (var c in BgcBox(model.OuterPanelMinX, model.OuterPanelMaxX, 0, 1, model.SleeveZLow - thin, model.SleeveZHigh + thin, null, false, true))
                {
                    yield return c;
                }
                // In progress mode, step 0 stops after the three items above. Step 1 adds these
                // plates, step 2 also adds the sleeve boxes, and steps 3 and up keep the plates,
                // drop the sleeve boxes and add the stand. Structure mode shows the plates and the
                // stand but never the sleeve boxes; base mode shows the stand without the plates.
                if (viewMode == "structure" || (viewMode == "progress" && progress >= 1))
                {
                    foreach (var c in BgcBox(model.InnerPanelMinX, model.InnerPanelMaxX, 0, model.BladeWidth, model.BaseZ, model.ContactReachZ + t, null, false, false))
                    {
                        yield return c;
                    }
                    // The outer reach strip is t thick, ending at OuterReachZ.
                    foreach (var c in BgcBox(model.OuterPanelMinX, model.OuterPanelMaxX, 0, model.BladeWidth, model.OuterReachZ - t, model.OuterReachZ, null, false, false))
                    {
                        yield return c;
                    }
                    // The base plate runs from X 0 to BaseLength and is t thick above BaseZ.
                    foreach (var c in BgcBox(0, model.BaseLength, 0, model.BladeWidth, model.BaseZ, model.BaseZ + t, null, false, false))
                    {
                        yield return c;
                    }
                }
                if (viewMode == "progress" && progress == 2)
                {
                    foreach (var c in BgcBox(model.SleeveWallMinX, model.SleeveWallMaxX, 0, 1, model.SleeveZLow - thin, model.SleeveZHigh + thin, null, false, false))
                    {
                        yield return c;
                    }
                    // The two sleeve plates are each t thick, lying on the inner faces of the band
                    // from SleeveZLow to SleeveZHigh.
                    foreach (var c in BgcBox(model.SleeveMinX, model.SleeveMaxX, 0, model.BladeWidth, model.SleeveZLow, model.SleeveZLow + t, null, false, false))
                    {
                        yield return c;
                    }
                    foreach (var c in BgcBox(model.SleeveMinX, model.SleeveMaxX, 0, model.BladeWidth, model.SleeveZHigh - t, model.SleeveZHigh, null, false, false))
                    {
                        yield return c;
                    }
                }
                if (viewMode != "progress" || progress >= 3)
                {
                    // The stand run sits half of thin plus one above HookLowerZ: thin 2 gives 2.
                    var stand = thin / 2 + 1;
                    // The horizontal stand run goes from the extended base end to StandRunMaxX at
                    // Y OuterInsertCenterY.
                    yield return ([new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ + stand), new CadVector3(model.StandRunMaxX, model.OuterInsertCenterY, model.HookLowerZ + stand)], false, null, false, true);
                    // This diagonal joins the base plate's end at Y 0 to the hook foot.
                    yield return ([new CadVector3(model.BaseLength, 0, model.BaseZ), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ)], false, null, false, false);
                    // Running from the end of the stand run back to the hook foot closes the
                    // triangle.
                    yield return ([new CadVector3(model.StandRunMaxX, model.OuterInsertCenterY, model.HookLowerZ + stand), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ)], false, null, false, false);
                    // The hook rises vertically from HookLowerZ to HookUpperZ; it and the run are
                    // strong, and the diagonals are not.
                    yield return ([new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookUpperZ)], false, null, false, true);
                }
                break;
            }
            default:
            {
                // The default branch overlays every piece at once, unlabelled and whatever the
                // progress value.
                yield return ([new CadVector3(s0, 0, model.RodActiveLower), new CadVector3(s0, 0, model.RodActiveUpper)], false, null, false, true);
                yield return ([new CadVector3(s0 - sa, 0, model.SleeveZLow), new CadVector3(s0 + sa, 0, model.SleeveZLow), new CadVector3(s0 + sa, 0, model.SleeveZHigh), new CadVector3(s0 - sa, 0, model.SleeveZHigh)], true, null, false, true);
                yield return ([new CadVector3(s0, 0, 0), new CadVector3(s1, 0, 0)], false, null, false, true);
                // The pass segment is drawn, but, unlike in the rod and sleeve views, no pass tube
                // follows it.
                yield return ([new CadVector3(s1 - BagClipParameterResolver.RodPassAxial, 0, 0), new CadVector3(s1 - BagClipParameterResolver.RodPassAxial + BagClipParameterResolver.RodPassAxial * BagClipParameterResolver.SleevePassFactor, 0, 0)], false, null, false, true);
                for (var i = 0; i < 3; i++)
                {
                    var sec = model.Sections[i];
                    yield return ([new CadVector3(sec.X0, 0, model.BaseZ + model.BaseClearance), new CadVector3(sec.X0, 0, 0), new CadVector3(sec.X1, 0, 0), new CadVector3(sec.X1, 0, model.BaseZ + model.BaseClearance)], false, null, i is 1 or 2, true);
                    // The margin here is plain t, not the ratio-scaled margin of the rod view, so
                    // every section tube widens by the same amount.
                    foreach (var c in BgcTubeX(model.SupportContour, sec.Xc - sec.Half - t, sec.Xc + sec.Half + t, null, false, true))
                    {
                        yield return c;
                    }
                    yield return ([new CadVector3(sec.Xc, 0, 0), new CadVector3(sec.Xc, 0, model.BaseZ + model.BaseClearance)], false, null, false, true);
                }
                // The same tip marker as the rod view is drawn, without its label.
                yield return ([new CadVector3(run, 0, 0), new CadVector3(run + model.TipProtrusion + t, 0, 0)], false, null, true, true);
                // This danger line at s0 rises from thin above SleeveZHigh to thin below
                // MetalInsertDepth.
                yield return ([new CadVector3(s0, 0, model.SleeveZHigh + thin), new CadVector3(s0, 0, model.MetalInsertDepth - thin)], false, null, true, true);
                foreach (var c in BgcBox(model.OuterPanelMinX, model.OuterPanelMaxX, 0, 1, model.SleeveZLow - thin, model.SleeveZHigh + thin, null, false, true))
                {
                    yield return c;
                }
                foreach (var c in BgcBox(model.InnerPanelMinX, model.InnerPanelMaxX, 0, model.BladeWidth, model.BaseZ, model.ContactReachZ + t, null, false, false))
                {
                    yield return c;
                }
                foreach (var c in BgcBox(model.OuterPanelMinX, model.OuterPanelMaxX, 0, model.BladeWidth, model.OuterReachZ - t, model.OuterReachZ, null, false, false))
                {
                    yield return c;
                }
                foreach (var c in BgcBox(model.SleeveMinX, model.SleeveMaxX, 0, model.BladeWidth, model.SleeveZLow, model.SleeveZLow + t, null, false, false))
                {
                    yield return c;
                }
                foreach (var c in BgcBox(model.SleeveMinX, model.SleeveMaxX, 0, model.BladeWidth, model.SleeveZHigh - t, model.SleeveZHigh, null, false, false))
                {
                    yield return c;
                }
                // The sleeve wall box spans from s0 to SleeveWallMaxX and fills the gap between
                // the two sleeve plates, from SleeveZLow + t to SleeveZHigh - t.
                foreach (var c in BgcBox(s0, model.SleeveWallMaxX, 0, model.BladeWidth, model.SleeveZLow + t, model.SleeveZHigh - t, null, false, false))
                {
                    yield return c;
                }
                foreach (var c in BgcBox(0, model.BaseLength, 0, model.BladeWidth, model.BaseZ, model.BaseZ + t, null, false, false))
                {
                    yield return c;
                }
                // The stand geometry matches the structure view, with the offset thin / 2 + 1
                // written inline.
                yield return ([new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ + thin / 2 + 1), new CadVector3(model.StandRunMaxX, model.OuterInsertCenterY, model.HookLowerZ + thin / 2 + 1)], false, null, false, true);
                yield return ([new CadVector3(model.BaseLength, 0, model.BaseZ), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ)], false, null, false, false);
                yield return ([new CadVector3(model.StandRunMaxX, model.OuterInsertCenterY, model.HookLowerZ + thin / 2 + 1), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ)], false, null, false, false);
                yield return ([new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookLowerZ), new CadVector3(model.BaseLength + BagClipParameterResolver.BaseExtension, model.OuterInsertCenterY, model.HookUpperZ)], false, null, false, true);
                break;
            }
        }
    }
}
