/*
 * Builds the viewport dimension overlay for a storage-box template item and the info card shown
 * for it in the editor. BuildStorageBoxDimensions resolves the item through StorageBoxWorldMap and
 * evaluates its parameters into a model. It then fills one group of linear dimensions, leader
 * notes and reference outlines, with every box-space point mapped into the view by map.Point.
 * StorageBoxItemCard builds the card's lines, notices and commands from the session's block reason
 * and from CanModifyFormalDocument. FontAvailable checks the card's nameplate font against the
 * font catalog without waiting for it to load.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using PriraFen.Modeling;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns null when the item cannot be mapped or is hidden, so nothing is drawn for it.
    /// Otherwise it returns one set per call holding only the requested group: "inner", "cells",
    /// "detail", "space", or the outline for any other string. For the "cells" group, region picks
    /// the cell by id.
    /// </summary>
    internal static ViewportDimensionSet? BuildStorageBoxDimensions(
        CadDocument document,
        Guid itemId,
        string group,
        bool assemblyView,
        string region)
    {
        // Formats a remaining clearance against a required reserve, allowing 1e-6 so an exact
        // match does not count as over. For example, value 1.5 with reserve 2 gives the
        // StorageBox.Dim.Over text with 0.5 and 2. Value 3.456 with reserve 2 gives F(3.46)
        // followed by " mm".
        string Remain(double value, double reserve) => (value < reserve - 1e-6)
            ? UiTexts.Format("StorageBox.Dim.Over",
                StorageBoxParameterResolver.F(Math.Round(reserve - value, 2)), StorageBoxParameterResolver.F(reserve))
            : StorageBoxParameterResolver.F(Math.Round(value, 2)) + " mm";
        // map supplies the instance, the root object, the located size and the Point mapping that
        // every dimension below goes through.
        var map = StorageBoxWorldMap(document, itemId, assemblyView);
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        var root = map.Object;
        var locatedSize = map.Size;
        var model = StorageBoxParameterResolver.Evaluate(instance.Parameters);
        // Measurements are read only in the detail group, for the label keys.
        var envelope = instance.Measurements;
        // Per-axis ratio of the object's transform size to its located size. For example, a
        // transform X of 120 over a located X of 100 gives 1.2.
        var outlineScale = new Vector3(
            (float)(root.Transform.Size.X / locatedSize.X),
            (float)(root.Transform.Size.Y / locatedSize.Y),
            (float)(root.Transform.Size.Z / locatedSize.Z));
        // Any axis more than 0.0001 away from 1 marks the box as scaled, which adds the nominal
        // value to every segment label.
        var scaled = Math.Abs(outlineScale.X - 1f) > 0.0001
            || Math.Abs(outlineScale.Y - 1f) > 0.0001
            || Math.Abs(outlineScale.Z - 1f) > 0.0001;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var W = model.W; var D = model.D; var Hb = model.Hb; var Hf = model.Hf;
        var Tw = model.Tw; var Tb = model.Tb;
        // Whatever the product of the larger of W and D with the step constant, the base offset
        // stays between 5 and 10. The callers below use fractions and multiples of it, from 0.2 to
        // 1.2, to spread labels apart.
        var dimensionOffset = Math.Clamp(Math.Max(W, D) * Stencil2DBridgeWidthStep, 5.0, 10.0);
        // Linear dimension between two box-space points; the label reads the mapped length, plus
        // the nominal value when the box is scaled. Locked/fixed spans are drawn strong.
        void AddStorageBoxSegment(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal, bool strong)
        {
            // Both ends are mapped before measuring, so the label shows the length in view space.
            // With a 1.2 X scale, a 100-unit span reads 120 mm and the suffix shows the nominal
            // 100. The offset is a mapped point minus start, so it is scaled in the same way.
            var start = map.Point(a.X, a.Y, a.Z);
            var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start,
                name + " " + StorageBoxParameterResolver.F(Math.Round(Vector3.Distance(start, end), 2)) + " mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", StorageBoxParameterResolver.F(nominal)) : ""), id)
            { Tone = strong ? "strong" : null });
        }
        // Outline of box-space points mapped into the view.
        Vector3[] AddFrame((double X, double Y, double Z)[] points) => points.Select(p => map.Point(p.X, p.Y, p.Z)).ToArray();
        // Leader note from a point toward its label position; an overrun is drawn as danger.
        void AddStorageBoxX(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text, bool danger)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, map.Point(at.X, at.Y, at.Z),
                map.Point(toward.X, toward.Y, toward.Z), Vector3.Zero, text, id) { Tone = danger ? "danger" : null });
        // Every branch assigns label, and the default branch catches unknown group names as the
        // outline.
        string label;
        switch (group)
        {
            // The inner top is sampled once at y = Di/2 and shared by the width, height and wall
            // segments, so all three sit on the same back edge.
            case "inner":
                label = UiTexts["Template.Dim.Group.Inner"];
                var innerTop = model.TopAt(model.Di / 2);
                AddStorageBoxSegment("inner.w", UiTexts["StorageBox.Dim.InnerW"],
                    (-model.Wi/2, model.Di/2, innerTop), (model.Wi/2, model.Di/2, innerTop),
                    (0, 0, dimensionOffset * 0.6), model.Wi, false);
                AddStorageBoxSegment("inner.d", UiTexts["StorageBox.Dim.InnerD"],
                    (-model.Wi/2, -model.Di/2, model.Tb), (-model.Wi/2, model.Di/2, model.Tb),
                    (-dimensionOffset*0.2 - model.Tw, 0, 0), model.Di, false);
                // The vertical line is moved in from Wi/2 by Ri, or by at least 1. Its nominal
                // value is innerTop minus Tb, the span it covers.
                AddStorageBoxSegment("inner.h", UiTexts[model.LowFront ? "StorageBox.Dim.UsableBack" : "StorageBox.Panel.Usable"], (model.Wi/2 - Math.Max(model.Ri,1d), model.Di/2, model.Tb),
                    (model.Wi/2 - Math.Max(model.Ri,1d), model.Di/2, innerTop), (0, -dimensionOffset*0.5, 0), innerTop-Tb, false);
                // The wall segment runs from the inner face at Di/2 to the outer face at D/2, at x
                // = 0.
                AddStorageBoxSegment("inner.tw", UiTexts["StorageBox.Dim.Wall"],
                    (0, model.Di/2, innerTop), (0, D/2, innerTop),
                    (0, 0, dimensionOffset*0.9), model.Tw, false);
                // The floor segment rises from 0 to Tb at the front-left outer corner and is
                // offset outward in -X.
                AddStorageBoxSegment("inner.tb", UiTexts["StorageBox.Dim.Floor"],
                    (-W/2, -D/2, 0), (-W/2, -D/2, model.Tb),
                    (-dimensionOffset*0.8, 0, 0), model.Tb, false);
                // The note is anchored 0.3·R inside the front-right corner at height Hf, with its
                // leader pointing 2 outward. When R is 0 it shows the square-corner text instead
                // of both radii.
                AddStorageBoxX("inner.r", (W/2 - model.R * 0.3, -D/2 + model.R * 0.3, Hf),
                    (W/2 + 2, -D/2 - 2, Hf),
                    model.R > 0 ? UiTexts.Format("StorageBox.Dim.Corners", StorageBoxParameterResolver.F(model.R), StorageBoxParameterResolver.F(model.Ri)) : UiTexts["StorageBox.Dim.Square"], false);
                break;
            case "cells":
            {
                label = UiTexts["Template.Dim.Group.Cells"];
                // An unknown or empty region id falls back to the first region. With no regions at
                // all, the group returns with no items.
                var cell = model.Layout.Regions.FirstOrDefault(item => item.Id == region)
                    ?? model.Layout.Regions.FirstOrDefault();
                if (cell is not null)
                {
                    // For a "lock" cell the axis comes from parameter "ax4" being "x"; for any
                    // other cell it comes from "side5" being left or right. At most one of fixedX
                    // and fixedY can be true, and only for a fixed cell, which draws that segment
                    // strong.
                    var lockedAxisX = cell.Kind == "lock"
                        ? StorageBoxParameterResolver.E(instance.Parameters, "ax4") == "x"
                        : StorageBoxParameterResolver.E(instance.Parameters, "side5") is "left" or "right";
                    var fixedX = cell.IsFixed && lockedAxisX;
                    var fixedY = cell.IsFixed && !lockedAxisX;
                    // The lines are placed 30% into the cell so they do not lie on its edges, and
                    // 0.2 above Tb so they clear the floor.
                    var at = cell.Y0 + cell.Depth * 0.3;
                    var cellX = cell.X0 + cell.Width * 0.3;
                    var dimensionZ = Tb + 0.2;
                    AddStorageBoxSegment("cells.w", UiTexts.Format(fixedX ? "StorageBox.Dim.CellWLocked" : "StorageBox.Dim.CellW", cell.Id),
                        (cell.X0, at, dimensionZ), (cell.X1, at, dimensionZ), (0, 0, 0.01),
                        cell.Width, fixedX);
                    AddStorageBoxSegment("cells.d", UiTexts.Format(fixedY ? "StorageBox.Dim.CellDFixed" : "StorageBox.Dim.CellD", cell.Id),
                        (cellX, cell.Y0, dimensionZ), (cellX, cell.Y1, dimensionZ), (0, 0, 0.01),
                        cell.Depth, fixedY);
                    // Height is sampled at the cell's back edge Y1, and the line is inset 1 from
                    // the back corner.
                    var cellTop = model.TopAt(cell.Y1);
                    AddStorageBoxSegment("cells.h", UiTexts[model.LowFront ? "StorageBox.Dim.UsableBackShort" : "StorageBox.Panel.Usable"], (cell.X1 - 1, cell.Y1 - 1, Tb),
                        (cell.X1 - 1, cell.Y1 - 1, cellTop),
                        (0, 0, 0.01), cellTop-Tb, false);
                    // Takes the first divider whose Center falls inside the cell's span widened by
                    // MinimumStepMm on each side. AlongY dividers are tested against X0..X1 and
                    // the others against Y0..Y1. The label shows the total divider count, not the
                    // matches.
                    var divider = model.Layout.Dividers.FirstOrDefault(item =>
                        item.AlongY ? item.Center > cell.X0 - TemplateLayoutTolerance.MinimumStepMm && item.Center < cell.X1 + TemplateLayoutTolerance.MinimumStepMm
                            : item.Center > cell.Y0 - TemplateLayoutTolerance.MinimumStepMm && item.Center < cell.Y1 + TemplateLayoutTolerance.MinimumStepMm);
                    if (divider is not null)
                    {
                        // An AlongY divider uses the top at the cell's back edge; the others use
                        // the top at the divider's own Y.
                        var dividerZ = model.TopAt(divider.AlongY ? cell.Y1 : divider.Center);
                        // The thickness Td is measured across the divider centre, 3 in from the
                        // cell's back or right edge depending on orientation.
                        if (divider.AlongY)
                            AddStorageBoxSegment("cells.td", UiTexts.Format("StorageBox.Dim.Divider", model.Layout.Dividers.Count), (divider.Center - model.Td/2, cell.Y1 - 3, dividerZ),
                                (divider.Center + model.Td/2, cell.Y1 - 3, dividerZ), (0, 0, dimensionOffset*0.5),
                                model.Td, false);
                        else
                            AddStorageBoxSegment("cells.td", UiTexts.Format("StorageBox.Dim.Divider", model.Layout.Dividers.Count), (cell.X1 - 3, divider.Center - model.Td/2, dividerZ),
                                (cell.X1 - 3, divider.Center + model.Td/2, dividerZ), (0, 0, dimensionOffset*0.5),
                                model.Td, false);
                    }
                    // The cell outline is inset 0.3 on every side and lifted 0.05 above Tb so it
                    // stays visible over the floor.
                    references.Add(new ViewportReference(AddFrame([(cell.X0 + 0.3, cell.Y0 + 0.3, Tb+0.05), (cell.X1 - 0.3, cell.Y0 + 0.3, Tb + 0.05),
                        (cell.X1 - 0.3, cell.Y1 - 0.3, Tb + 0.05), (cell.X0 + 0.3, cell.Y1 - 0.3, Tb + 0.05)]),
                        true, UiTexts.Format("StorageBox.Dim.Region", cell.Id)));
                }
                break;
            }
            case "detail":
                label = UiTexts["Template.Dim.Group.Detail"];
                // Each detail block adds dimensions only when its feature flag is set, so this
                // group may add nothing.
                if (model.LowFront)
                {
                    AddStorageBoxSegment("detail.hf", UiTexts["StorageBox.Dim.FrontH"],
                        (-W/2, -D/2, 0), (-W/2, -D/2, Hf),
                        (-dimensionOffset*0.8, 0, 0), Hf, false);
                    AddStorageBoxSegment("detail.hb", UiTexts["StorageBox.Dim.BackH"],
                        (W/2, D/2, 0), (W/2, D/2, Hb),
                        (dimensionOffset*0.8, 0, 0), Hb, false);
                }
                if (model.Notch)
                {
                    // The notch width is centred on x = 0 at the front face at height Hf, and its
                    // depth is measured down from Hf, 1.5 outside the notch.
                    AddStorageBoxSegment("detail.notchW", UiTexts["StorageBox.Dim.NotchW"], (-model.NotchW/2, -D/2, Hf),
                        (model.NotchW/2, -D/2, Hf), (0, 0, dimensionOffset*0.5), model.NotchW, false);
                    AddStorageBoxSegment("detail.notchD", UiTexts["StorageBox.Dim.NotchD"], (model.NotchW/2 + 1.5, -D/2, Hf - model.NotchD),
                        (model.NotchW/2 + 1.5, -D/2, Hf), (0, -dimensionOffset*0.3, 0), model.NotchD, false);
                }
                if (model.Hole)
                {
                    // The hole note and both position segments sit on the front face (y = -D/2).
                    // The X segment is measured from the left edge, so its nominal value is HoleX
                    // + W/2.
                    AddStorageBoxX("detail.holeD", (model.HoleX, -D/2, model.HoleZ),
                        (model.HoleX + model.HoleD*0.4, -D/2-1, model.HoleZ + model.HoleD*0.4),
                        UiTexts.Format("StorageBox.Dim.Hole", StorageBoxParameterResolver.F(model.HoleD), StorageBoxParameterResolver.F(Tw)), false);
                    AddStorageBoxSegment("detail.holeX", UiTexts["StorageBox.Dim.HoleX"], (-W/2, -D/2, model.HoleZ),
                        (model.HoleX, -D/2, model.HoleZ), (0, -dimensionOffset*0.6, 0), model.HoleX + W/2, false);
                    AddStorageBoxSegment("detail.holeZ", UiTexts["StorageBox.Dim.HoleZ"], (model.HoleX, -D/2, 0), (model.HoleX, -D/2, model.HoleZ),
                        (0, -dimensionOffset*0.9, 0), model.HoleZ, false);
                }
                // Label dimensions appear only when "label.h" is present, and then the other three
                // label keys are read directly, so they are expected to be present too.
                if (envelope.TryGetValue("label.h", out var labelHeight))
                {
                    var labelU = envelope["label.maxU"];
                    var labelMinV = envelope["label.minV"];
                    var labelMaxV = envelope["label.maxV"];
                    // If no font is needed, the art height is used; if a font is needed, the
                    // pattern flag picks the label height over the text height.
                    var kind = !StorageBoxParameterResolver.LabelNeedsFont(instance.Parameters) ? "StorageBox.Dim.ArtH"
                        : StorageBoxParameterResolver.LabelHasPattern(instance.Parameters) ? "StorageBox.Dim.LabelH" : "StorageBox.Dim.TextH";
                    AddStorageBoxSegment("detail.label", UiTexts[kind], (labelU + 1, -D/2, labelMinV),
                        (labelU + 1, -D/2, labelMaxV), (0, -dimensionOffset*0.5, 0), labelMaxV-labelMinV, false);
                    // The relief segment leaves the front face outward in -Y by Body.Relief, 1 to
                    // the left of the height line.
                    AddStorageBoxSegment("detail.relief", UiTexts["StorageBox.Dim.Relief"], (labelU - 1, -D/2, labelMinV),
                        (labelU - 1, -D/2 - model.Body.Relief, labelMinV), (0, 0, -dimensionOffset*0.4), model.Body.Relief, false);
                }
                if (model.Rim)
                {
                    // The rim lip is measured outward from the right face at y = 0. The rim height
                    // sits at y = D/2 − R − 2, measured down RimH from the top sampled there.
                    var lip = model.Body.RimE;
                    var y = D / 2;
                    AddStorageBoxSegment("detail.rimE", UiTexts["StorageBox.Dim.RimE"], (W/2, 0, model.TopAt(0)),
                        (W/2 + lip, 0, model.TopAt(0)), (0, 0, dimensionOffset * 0.5), lip, false);
                    AddStorageBoxSegment("detail.rimH", UiTexts["StorageBox.Dim.RimH"], (W/2 + lip, y - model.R - 2, model.TopAt(y - model.R-2) - model.RimH),
                        (W/2 + lip, y - model.R - 2, model.TopAt(y - model.R-2)),
                        (dimensionOffset * 0.5, 0, 0), model.RimH, false);
                }
                // items is empty here only if no detail above was added, and then a single note is
                // shown so the group never renders blank.
                if (items.Count == 0)
                    AddStorageBoxX("detail.none", (0, - D/2, Hf/2), (W/4, -D/2-3, Hf/2+3), UiTexts["StorageBox.Dim.None"], false);
                break;
            // The space frame is centred on the envelope ranges and sized by space.Space. For
            // example, an X range of (−60, 60) with a Space[0] of 100 gives spaceX = −50 and
            // spaceXMax = 50.
            case "space":
                label = UiTexts["Template.Dim.Group.Space"];
                var space = model.Space;
                // usableX and usableY are the low and high ends of the X range, and usableBY and
                // usableBYMax are those of the Y range.
                var (usableX, usableY) = model.EnvelopeXRange;
                var (usableBY, usableBYMax) = model.EnvelopeYRange;
                var usableCenter = (usableX + usableY) / 2;
                var frontCenter = (usableBY + usableBYMax) / 2;
                // Index 0, 1 and 2 are used as the X, Y and Z axes here and for Remaining, Gaps
                // and Over below.
                var countable = space.Space[0];
                var countableBack = space.Space[1];
                var countableFloor = space.Space[2];
                var spaceX = usableCenter - countable / 2;
                var spaceXMax = usableCenter + countable / 2;
                var spaceY = frontCenter - countableBack / 2;
                var spaceYMax = frontCenter + countableBack / 2;
                // Bottom frame at z = 0, labelled by whether Basis is "space".
                references.Add(new ViewportReference(AddFrame([
                    (spaceX, spaceY, 0), (spaceXMax, spaceY, 0), (spaceXMax, spaceYMax, 0), (spaceX, spaceYMax, 0)]),
                    true, UiTexts[model.Basis == "space" ? "StorageBox.Dim.SpaceRefPlacement" : "StorageBox.Dim.SpaceRefCompare"]));
                // The unlabelled top frame at the space height, together with the four vertical
                // edges below, forms a box outline.
                references.Add(new ViewportReference(AddFrame([
                    (spaceX, spaceY, countableFloor), (spaceXMax, spaceY, countableFloor),
                    (spaceXMax, spaceYMax, countableFloor), (spaceX, spaceYMax, countableFloor)]),
                    true, string.Empty));
                foreach (var (px, py) in new[] { (spaceX, spaceY), (spaceXMax, spaceY), (spaceXMax, spaceYMax), (spaceX, spaceYMax) })
                    references.Add(new ViewportReference(AddFrame([(px, py, 0), (px, py, countableFloor)]), false, string.Empty));
                AddStorageBoxSegment("space.w", UiTexts["StorageBox.Dim.SpaceW"], (spaceX, spaceY, 0), (spaceXMax, spaceY, 0),
                    (0, -dimensionOffset, 0), countable, false);
                AddStorageBoxSegment("space.d", UiTexts["StorageBox.Dim.SpaceD"], (spaceXMax, spaceY, 0), (spaceXMax, spaceYMax, 0),
                    (dimensionOffset, 0, 0), countableBack, false);
                AddStorageBoxSegment("space.h", UiTexts["StorageBox.Dim.SpaceH"], (spaceXMax, spaceYMax, 0), (spaceXMax, spaceYMax, countableFloor),
                    (dimensionOffset*0.6, dimensionOffset*0.6, 0), countableFloor, false);
                // Notes are anchored at half of Hb. Each shows the remaining clearance checked
                // against its gap by Remain, in the danger tone when that axis's Over flag is set.
                var summaryZ = model.Hb / 2;
                AddStorageBoxX("space.remX", (usableY, frontCenter, summaryZ),
                    (spaceXMax, frontCenter + 3, summaryZ + 3),
                    UiTexts.Format("StorageBox.Dim.RemainRight", Remain(space.Remaining[0], space.Gaps[0])), space.Over[0]);
                AddStorageBoxX("space.remY", (usableCenter, usableBY, summaryZ), (usableCenter + 3, spaceY, summaryZ + 3),
                    UiTexts.Format("StorageBox.Dim.RemainFront", Remain(space.Remaining[1], space.Gaps[1])), space.Over[1]);
                AddStorageBoxX("space.remZ", (usableCenter, frontCenter, model.Body.EnvelopeZ),
                    (usableCenter + 3, frontCenter + 3, countableFloor),
                    UiTexts.Format("StorageBox.Dim.RemainTop", Remain(space.Remaining[2], space.Gaps[2])), space.Over[2]);
                break;
            default:
                label = UiTexts["Template.Dim.Group.Outline"];
                // Outline offsets add Body.Yf and Body.Xp so the lines clear anything that sticks
                // out past the body.
                AddStorageBoxSegment("outline.w", UiTexts["StorageBox.Dim.OuterW"],
                    (-W/2, -D/2, 0), (W/2, -D/2, 0), (0, -dimensionOffset-model.Body.Yf, 0), W, false);
                AddStorageBoxSegment("outline.d", UiTexts["StorageBox.Dim.OuterD"],
                    (W/2, -D/2, 0), (W/2, D/2, 0), (dimensionOffset + model.Body.Xp, 0, 0), D, false);
                AddStorageBoxSegment("outline.h", UiTexts[model.LowFront ? "StorageBox.Dim.BackH" : "StorageBox.Dim.OuterH"], (W/2, D/2, 0), (W/2, D/2, Hb),
                    (dimensionOffset*0.6 + model.Body.Xp, dimensionOffset*0.6, 0), Hb, false);
                if (model.LowFront)
                    AddStorageBoxSegment("outline.hf", UiTexts["StorageBox.Dim.FrontH"], (-W/2, -D/2, 0), (-W/2, -D/2, Hf),
                        (-dimensionOffset*0.8, 0, 0), Hf, false);
                var (envelopeX, envelopeXMax) = model.EnvelopeXRange;
                var (envelopeY, envelopeYMax) = model.EnvelopeYRange;
                // The envelope width is added only when it exceeds W by more than 1e-6, and the
                // depth likewise against D. The depth label says whether the rim, the label or
                // both cause the extra depth.
                if (envelopeXMax - envelopeX > W + 1e-6)
                    AddStorageBoxSegment("outline.envW", UiTexts["StorageBox.Dim.EnvW"],
                        (envelopeX, envelopeYMax, Hb), (envelopeXMax, envelopeYMax, Hb), (0, dimensionOffset*0.8, 0),
                        envelopeXMax - envelopeX, false);
                if (envelopeYMax - envelopeY > D + 1e-6)
                    AddStorageBoxSegment("outline.envD", UiTexts[model.Rim && model.Label ? "StorageBox.Dim.EnvDBoth" : model.Rim ? "StorageBox.Dim.EnvDRim" : "StorageBox.Dim.EnvDText"],
                        (envelopeX, envelopeY, Hf*0.5), (envelopeX, envelopeYMax, Hf*0.5),
                        (-dimensionOffset*1.2, 0, 0), envelopeYMax-envelopeY, false);
                break;
        }

        // The set is returned even when items is empty, as a cells group with no regions leaves
        // it.
        return new ViewportDimensionSet(itemId, group, label, items, references, null);
    }


    /// <summary>
    /// Edit is enabled only when the session reports no block and template settings are closed. Its
    /// disabled hint falls back to the finish-session text. The other actions get a null command
    /// unless CanModifyFormalDocument is true, and each passes its verb string with the instance
    /// and item id to RunStorageBoxActionAsync.
    /// </summary>
    private DeskPlateItemCardViewModel StorageBoxItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // 失效理由必须变成操作入口上的可读提示，不能只藏在信息条里让用户猜按钮为何变灰。
        var blocked = _session.GetPartSetBlockReason(instance.InstanceId);
        // A non-null block reason is turned into display text, with "B-LOCKED-MEMBER" given as the
        // second argument.
        var blockHint = blocked is null ? null : PartSetBlockText(blocked, "B-LOCKED-MEMBER");
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts["StorageBox.Card.SourceValue"], "Design.StorageBox.Card.Source"),
            new(CadTexts["DoorSign.Rules.Structure"], StorageBoxDetail(instance), "Design.StorageBox.Card.Structure"),
        };
        lines.AddRange(StorageBoxSummaryLines(instance));
        // The "N" format is 32 hex digits with no hyphens; the first 8 serve as a short id.
        lines.Add(new(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.StorageBox.Card.ItemId"));
        var canEdit = blockHint is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (blockHint is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blockHint, "Design.StorageBox.Card.Blocked"));
        // Only the first text outline's font is checked, so a missing font in other outlines
        // raises no notice.
        var nameplateOutline = instance.TextOutlines.Values.FirstOrDefault();
        if (nameplateOutline is not null && !FontAvailable(nameplateOutline))
            notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("StorageBox.Card.FontMissing", nameplateOutline.Font.Family), "Design.StorageBox.Card.FontMissing"));
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("StorageBox.Card.Title", instance.SuiteName),
            Lines = lines,
            Notices = notices,
            PrimaryActions =
            [
                new(CadTexts["Template.Card.EditTemplate"],
                    canEdit ? new AsyncRelayCommand(() => EditStorageBoxAsync(instance)) : null, "Design.StorageBox.Card.EditTemplate", "soft",
                    blockHint ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new(CadTexts["StorageBox.Card.Output"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id })) : null, "Design.StorageBox.Card.Output", "soft", ""),
            ],
            SuiteActions =
            [
                new(CadTexts["StorageBox.Card.Copy"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageBoxActionAsync("copy", instance, item.Id)) : null, "Design.StorageBox.Card.Copy", "ghost", ""),
                new(CadTexts["DeskPlate.Card.CopyMemberConfirm"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageBoxActionAsync("copy-geometry", instance, item.Id)) : null, "Design.StorageBox.Card.CopyGeometry", "ghost", ""),
                new(CadTexts["DoorSign.Card.Detach"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageBoxActionAsync("detach", instance, item.Id)) : null, "Design.StorageBox.Card.Detach", "ghost", ""),
                new(CadTexts["Template.Card.Delete"],
                    CanModifyFormalDocument ? new AsyncRelayCommand(() => RunStorageBoxActionAsync("delete", instance, item.Id)) : null, "Design.StorageBox.Card.Delete", "danger", ""),
            ],
        };
    }

    /// <summary>只读查询已加载的字体目录；目录尚未就绪时按可用处理。</summary>
    private bool FontAvailable(TemplateTextOutline outline)
    {
        // Reads the task's state without awaiting it, so the card builds right away. A load that
        // is still running or has failed counts as available, so no font-missing notice appears.
        // The family name must match exactly, since string == is case-sensitive.
        var task = _nameplateFonts.GetCatalogAsync();
        var catalog = task.IsCompletedSuccessfully ? task.Result : null;
        return catalog is null || catalog.Any(face => face.Family == outline.Font.Family);
    }
}
