/*
 * Builds the storage-box detail blocks for a template settings panel from an evaluated
 * StorageBoxModel and, when present, the shown part-set instance, then stores each block on the
 * panel with SetBlock under a fixed key. The blocks are a front-elevation block with measurement
 * lines and a figure, a label note, optional pattern tools, and hole, notch and rim notes. The
 * pattern-tools view model is cached per panel, and its filter event re-runs the pattern option
 * refresh against _boxPanel. Static helpers turn planar polygon rings into thumbnails and Avalonia
 * geometries, flipping Y so model coordinates draw top-down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Used only as the height of the shape cut out of the 50 by 36 rectangle in the "outer" basis
    /// thumbnail, which leaves a thin band.
    /// </summary>
    private const double EmbossToolApartGap = 34.0;

        /// <summary>
        /// Rebuilds every storage-box detail block in one pass, so each call replaces blocks set
        /// earlier. Lines built from shown only appear when an instance with measurements is
        /// passed; the label, hole, notch and rim notes come from values and model. Horizontal
        /// positions are shifted by W/2, so a centred coordinate is reported from the left edge:
        /// with W = 100, a joint whose Center is -20 is listed as 30.
        /// </summary>
        private void RefreshStorageBoxDetailBlocks(
                TemplateSettingsViewModel vm,
                IReadOnlyDictionary<string, TemplateParameterValue> values,
                StorageBoxModel model,
                CadPartSetTemplateInstance? shown)
        {
                // Only the first two components of FrontArea get the left shift below, so they are
                // treated as horizontal positions and the other two are passed through unchanged.
                var area = model.FrontArea;
                var b = area.Item1;
                var c = area.Item2;
                var d = area.Item3;
                var e = area.Item4;
                var left = model.W / 2.0;

                var front = BoxBlock("front-elevation");
                var lines = new List<DeskPlateLine>
                {
                        new(CadTexts["StorageBox.Panel.Front.Area"], CadTexts.Format("StorageBox.Panel.Front.AreaValue", BoxMm(b + left), BoxMm(c + left), BoxMm(d), BoxMm(e)), "Design.StorageBox.Front.Area")
                };
                // The label line needs "label.h" as the gate. The other label keys are then read
                // with the indexer, so they must exist whenever "label.h" does.
                var shapes = shown?.Measurements;
                if (shapes is not null && shapes.ContainsKey("label.h"))
                {
                        // Text height or art height is chosen from shown.Parameters, the
                        // parameters the displayed result was built with, not from the current
                        // values.
                        lines.Add(new(CadTexts.Format("StorageBox.Panel.Front.Label", shown!.ResultVersion), CadTexts.Format("StorageBox.Panel.Front.LabelValue", BoxMm(shapes["label.u0"] + left), BoxMm(shapes["label.u1"] + left), BoxMm(shapes["label.v0"]), BoxMm(shapes["label.v1"]), StorageBoxParameterResolver.LabelNeedsFont(shown.Parameters) ? CadTexts.Format("StorageBox.Panel.Front.TextHeight", StorageBoxParameterResolver.F(shapes["label.h"])) : CadTexts.Format("StorageBox.Panel.Front.ArtHeight", BoxMm(StorageBoxArtHeight(shapes)))), "Design.StorageBox.Front.Label"));
                }

                if (model.Hole)
                {
                        lines.Add(
                                new DeskPlateLine(
                                        CadTexts["StorageBox.Panel.Front.Hole"],
                                        CadTexts.Format(
                                                "StorageBox.Panel.Front.HoleValue",
                                                StorageBoxParameterResolver.F(model.HoleD),
                                                StorageBoxParameterResolver.F(model.HoleX + left),
                                                StorageBoxParameterResolver.F(model.HoleZ),
                                                StorageBoxParameterResolver.F(model.Tw)),
                                        "Design.StorageBox.Front.Hole"));
                }

                // The shown depth is Hf - Tb - 3.0. For example, Hf = 40 and Tb = 2 give 35. The
                // notch note further down uses the same expression.
                if (model.Notch)
                {
                        lines.Add(
                                new DeskPlateLine(
                                        CadTexts["StorageBox.Panel.Front.Notch"],
                                        CadTexts.Format(
                                                "StorageBox.Panel.Front.NotchValue",
                                                StorageBoxParameterResolver.F(model.NotchW),
                                                StorageBoxParameterResolver.F(model.NotchD),
                                                StorageBoxParameterResolver.F(model.Hf - model.Tb - 3.0)),
                                        "Design.StorageBox.Front.Notch"));
                }

                if (model.Rim)
                {
                        lines.Add(
                                new DeskPlateLine(
                                        CadTexts["StorageBox.Panel.Front.Rim"],
                                        CadTexts.Format(
                                                "StorageBox.Panel.Front.RimValue",
                                                StorageBoxParameterResolver.F(model.Body.RimE),
                                                StorageBoxParameterResolver.F(model.RimH)),
                                        "Design.StorageBox.Front.Rim"));
                }

                // Joints are materialized once so the empty check and the join enumerate the same
                // items. Each centre is shifted, rounded to one decimal, and a null format result
                // becomes an empty entry.
                var joints = model.FrontJoints.ToArray();
                if (joints.Length != 0)
                {
                        var positions = string.Join(
                                CadTexts["StorageLabel.Rules.NameSeparator"],
                                joints.Select(j => StorageBoxParameterResolver.F(Math.Round(j.Center + left, 1)) ?? ""));
                        lines.Add(
                                new DeskPlateLine(
                                        CadTexts["StorageBox.Panel.Front.Joints"],
                                        CadTexts.Format("StorageBox.Panel.Front.JointsValue", positions),
                                        "Design.StorageBox.Front.Joints"));
                }

                front.Lines = lines;
                // FrontFigure hands back the accent geometry through its out parameter. Both are
                // assigned together so the figure and its highlight stay in step.
                front.Figure = FrontFigure(model, shown, out var accent);
                front.FigureAccent = accent;
                front.FigureCaption = CadTexts["StorageBox.Panel.Front.Caption"];
                vm.SetBlock("front-elevation", front);

                var label = BoxBlock("label-note");
                var labelLines = new List<DeskPlateLine>();
                // The comparison with true makes a null shown or a missing "label.h" skip this
                // block, leaving the label block with no lines.
                if (shown?.Measurements.TryGetValue("label.h", out var artHeight) == true)
                {
                        // A missing "relief" measurement is formatted as 0, the dictionary default
                        // for a double.
                        labelLines.Add(StorageBoxParameterResolver.LabelNeedsFont(shown.Parameters)
                                ? new DeskPlateLine(
                                        CadTexts.Format("StorageBox.Panel.Label.ActualText", shown.ResultVersion),
                                        CadTexts.Format("StorageBox.Panel.Label.ActualValue", StorageBoxParameterResolver.F(artHeight), StorageBoxParameterResolver.F(shown.Measurements.GetValueOrDefault("relief"))),
                                        "Design.StorageBox.Label.Actual")
                                : new DeskPlateLine(
                                        CadTexts.Format("StorageBox.Panel.Label.ActualArt", shown.ResultVersion),
                                        CadTexts.Format("StorageBox.Panel.Label.ActualValue", BoxMm(StorageBoxArtHeight(shown.Measurements)), StorageBoxParameterResolver.F(shown.Measurements.GetValueOrDefault("relief"))),
                                        "Design.StorageBox.Label.Actual"));
                }

                label.Lines = labelLines;
                // Whether the label is on comes from the current values, so the notice can differ
                // from the actual-size line, which reflects the shown result.
                var labelOn = StorageBoxParameterResolver.B(values, "lbOn");
                label.Notices = new[]
                {
                        new DeskPlateNotice(
                                PpNoticeKind.Info,
                                !labelOn
                                        ? CadTexts["StorageBox.Panel.Label.Off"]
                                        : CadTexts[StorageBoxParameterResolver.LabelNeedsFont(values) ? "StorageBox.Panel.Label.Text" : "StorageBox.Panel.Label.PatternOnly"]
                                                + CadTexts["StorageBox.Panel.Label.Rule"],
                                "Design.StorageBox.Label.Rule")
                };
                vm.SetBlock("label-note", label);
                // Pattern tools appear only when the label is on and the layout is anything other
                // than "text". In the other case the block is cleared with null so an earlier
                // pattern block does not linger.
                if (labelOn && StorageBoxParameterResolver.E(values, "lbLay") != "text")
                {
                        var pattern = StorageBoxPatternTools(vm);
                        pattern.Caption = CadTexts["StorageBox.Panel.PatternCaption"];
                        pattern.Actions = StorageBoxPatternActions(vm);
                        RefreshStorageBoxPatternOptions(vm);
                        vm.SetBlock("pattern-tools", pattern);
                }
                else
                {
                        vm.SetBlock("pattern-tools", null);
                }
                // The hole note derives three figures. For example, with R = 4, Tb = 2, Hf = 40
                // and a rim of RimH = 3, it shows 5.5, 3 and 36; without a rim the last figure
                // would be 39.
                vm.SetBlock("hole-note", BoxNote("hole-note", PpNoticeKind.Info, StorageBoxParameterResolver.B(values, "hoOn") ? CadTexts.Format("StorageBox.Panel.HoleOn", StorageBoxParameterResolver.F(model.R + 1.5), StorageBoxParameterResolver.F(model.Tb + 1.0), StorageBoxParameterResolver.F(model.Hf - (model.Rim ? model.RimH : 0.0) - 1.0)) : CadTexts["StorageBox.Panel.HoleOff"]));
                vm.SetBlock("notch-note", BoxNote("notch-note", PpNoticeKind.Info, StorageBoxParameterResolver.B(values, "ntOn") ? CadTexts.Format("StorageBox.Panel.NotchOn", model.LowFront ? CadTexts["StorageBox.Panel.NotchLow"] : CadTexts["StorageBox.Panel.NotchWall"], StorageBoxParameterResolver.F(model.Hf - model.Tb - 3.0)) : CadTexts["StorageBox.Panel.NotchOff"]));
                // The rim note is tied to rmMode being "out", not to model.Rim, which gates the
                // front-elevation rim line.
                vm.SetBlock("rim-note", BoxNote("rim-note", PpNoticeKind.Info, StorageBoxParameterResolver.E(values, "rmMode") == "out" ? CadTexts.Format("StorageBox.Panel.RimOn", StorageBoxParameterResolver.F(model.Body.RimE), StorageBoxParameterResolver.F(model.RimH)) : CadTexts["StorageBox.Panel.RimOff"]));
        }

        /// <summary>
        /// Returns the cached tools only while they belong to the same panel instance. A different
        /// panel drops the cache, so the next line builds fresh tools bound to the new panel.
        /// </summary>
        private DoorSignPatternToolsViewModel StorageBoxPatternTools(TemplateSettingsViewModel vm)
        {
                if (!ReferenceEquals(_boxPatternToolsPanel, vm))
                {
                        _boxPatternTools = null;
                        _boxPatternToolsPanel = vm;
                }

                return _boxPatternTools ??= CreateStorageBoxPatternTools();
        }

        /// <summary>
        /// Builds the tools with the shared favorites. A filter change refreshes the options of
        /// whatever panel _boxPanel holds when the event fires, and does nothing while _boxPanel is
        /// null.
        /// </summary>
        private DoorSignPatternToolsViewModel CreateStorageBoxPatternTools()
        {
                var tools = new DoorSignPatternToolsViewModel("front", "Design.StorageBox")
                {
                        Favorites = TemplateFavorites
                };
                tools.FilterChanged += (_, _) =>
                {
                        if (_boxPanel is not null)
                                RefreshStorageBoxPatternOptions(_boxPanel);
                };

                return tools;
        }

        /// <summary>
        /// Offers at most one action: the favorite toggle for the selected pattern, with "none"
        /// used when nothing is selected. FavoritePatternAction returning null yields an empty
        /// list.
        /// </summary>
        private IReadOnlyList<DeskPlateAction> StorageBoxPatternActions(TemplateSettingsViewModel vm)
        {
                var selected = vm.Fields["lbPat"].Parameter.SelectedOption ?? "none";
                var favorite = FavoritePatternAction("Design.StorageBox", "front", selected);
                return favorite is null
                        ? Array.Empty<DeskPlateAction>()
                        : new[] { favorite };
        }

        /// <summary>
        /// Rebuilds the pattern choice list. "none" is considered first, followed by the
        /// tool-ordered pattern ids. Library patterns that are not available are dropped. Patterns
        /// failing the filter are dropped unless they are the current selection, so the selected
        /// choice never disappears from the list.
        /// </summary>
        private void RefreshStorageBoxPatternOptions(TemplateSettingsViewModel vm)
        {
                var field = vm.Fields["lbPat"];
                var tools = StorageBoxPatternTools(vm);
                var selected = field.Parameter.SelectedOption ?? "none";
                var options = new List<TemplateSettingsGraphicOption>();
                var available = 0;
                string? hiddenLabel = null;
                foreach (var id in new[] { "none" }.Concat(tools.OrderPatterns(StorageBoxTemplateDefinition.PatternIds)))
                {
                        if (id != "none" && !NameplatePatternLibrary.IsAvailable(id))
                                continue;

                        // Only patterns reaching the else branch below are non-matching ones, and
                        // those survive the filter only when they equal selected. hiddenLabel
                        // therefore names the selection when the filter hides it.
                        var matches = tools.Matches(id, false, null);
                        if (id != selected && !matches)
                                continue;

                        Geometry? thumbnail = null;
                        // A pattern whose data cannot be read still gets a choice, with a null
                        // thumbnail, rather than aborting the whole refresh.
                        try { if (id != "none") thumbnail = NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(id)); }
                        catch (InvalidDataException) { }

                        var label = DoorSignSettingsPresentation.PatternLabels.GetValueOrDefault(id, id);
                        if (id != "none" && matches)
                                available++;
                        else if (id != "none")
                                hiddenLabel = label;
                        options.Add(new TemplateSettingsGraphicOption(id, label, thumbnail, field.AutomationId + "." + id) { IsSolid = true });
                }

                // The options are replaced first, then resources are refreshed, then the
                // empty-state text is updated from the count of matching real patterns and any
                // hidden selection.
                field.RefreshGraphicOptions(options);
                field.RefreshResources();
                tools.UpdateEmptyText(available, hiddenLabel);
        }

        /// <summary>
        /// Fills every graphic field. The pattern field is delegated to the filtered refresh; every
        /// other field gets one choice per allowed value in the template definition. Single throws
        /// unless exactly one parameter has the field's id.
        /// </summary>
        private void FillStorageBoxChoices(TemplateSettingsViewModel vm)
        {
                foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
                {
                        var id = field.Parameter.Id;
                        if (id == "lbPat")
                        {
                                RefreshStorageBoxPatternOptions(vm);
                                continue;
                        }

                        var allowed = StorageBoxTemplateDefinition.Definition.Parameters.Single(p => p.Id == id).AllowedValues.ToArray();
                        // Choice labels are looked up as StorageBox.Option.{id}.{value}. IsSolid
                        // is set only for "scale" on lbAlign and for "xMid" or "yMid" on psOri.
                        field.GraphicOptions = allowed.Select(value => new TemplateSettingsGraphicOption(
                                value,
                                CadTexts["StorageBox.Option." + id + "." + value],
                                null,
                                field.AutomationId + "." + value)
                        {
                                IsSolid = (id == "lbAlign" && value == "scale") || (id == "psOri" && value is "xMid" or "yMid")
                        }).ToArray();
                        field.RefreshResources();
                }
        }

    /// <summary>
    /// The base frame is a 44 by 30 shape minus a 38 by 24 one. "outer" adds a thin band around it,
    /// "inner" adds a filled 30 by 16 shape inside it. Any other basis passes the frame through
    /// Transform with 0.8 and adds a band cut from 54 by 40 minus 51 by 37.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] BasisThumbnail(string basis)
    {
        var rectangle = NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Shape("rounded-rectangle", 44.0, 30.0, 5.0, 3.0), NameplatePlanarGeometry.Shape("rounded-rectangle", 38.0, 24.0, 2.0, 3.0));
        return basis switch
        {
            "outer" => NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union([.. rectangle, .. NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Shape("rounded-rectangle", 50.0, 36.0, 0.0, 3.0), NameplatePlanarGeometry.Shape("rounded-rectangle", 48.0, EmbossToolApartGap, 0.0, 3.0))])),
            "inner" => NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union([.. rectangle, .. NameplatePlanarGeometry.Shape("rounded-rectangle", 30.0, 16.0, 1.0, 3.0)])),
            _ => NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union([.. NameplatePlanarGeometry.Transform(rectangle, 0.8, 0.0, 0.0, 0.0), .. NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Shape("rounded-rectangle", 54.0, 40.0, 0.0, 3.0), NameplatePlanarGeometry.Shape("rounded-rectangle", 51.0, 37.0, 0.0, 3.0))])),
        };
    }

    /// <summary>
    /// Evaluates the template defaults with the requested layout and draws the cavity minus the
    /// layout's regions. "L04" also turns on lock1 with w1 = 20 before evaluation.
    /// </summary>
    private static CadVector2[][] BoxLayoutThumbnail(string layout)
    {
        var values = StorageBoxTemplateDefinition.CreateDefaults();
        values["layout"] = new TemplateEnumValue(layout);
        if (layout == "L04")
        {
            values["lock1"] = new TemplateBooleanValue(true);
            values["w1"] = new TemplateNumberValue(20);
        }
        // "L06" returns a fixed eight-point outline and skips evaluation entirely.
        if (layout == "L06")
            return new[] { new[] { new CadVector2(0, 0), new CadVector2(70, 0), new CadVector2(70, 35), new CadVector2(64, 35), new CadVector2(64, 4), new CadVector2(6, 4), new CadVector2(6, 20), new CadVector2(0, 20) } };
        var model = StorageBoxParameterResolver.Evaluate(values);
        var cavity = NameplatePlanarGeometry.Shape("rounded-rectangle", model.W, model.D, model.R, 3.0);
        // Each region becomes an axis-aligned rectangle from its X0..X1 and Y0..Y1 bounds, cast to
        // float. Overlapping regions are merged by the union before subtraction.
        var holes = NameplatePlanarGeometry.Union(model.Layout.Regions.Select(r => new[] { new Vector2((float)r.X0, (float)r.Y0), new Vector2((float)r.X1, (float)r.Y0), new Vector2((float)r.X1, (float)r.Y1), new Vector2((float)r.X0, (float)r.Y1) }));
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Difference(cavity, holes));
    }

    /// <summary>
    /// Builds closed, filled figures. x is shifted by -left and y becomes top - y, turning Y-up
    /// model space into Y-down screen space. With left = -1 and top = 41, the point (0, 0) maps to
    /// (1, 41).
    /// </summary>
    private static Geometry FigureGeometry(IEnumerable<Vector2[]> rings, double left, double top)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var ring in rings)
            {
                // Fewer than three points cannot enclose an area, so such rings are skipped rather
                // than drawn as degenerate figures.
                if (ring.Length < 3)
                    continue;

                context.BeginFigure(new Point(ring[0].X - left, top - ring[0].Y), true);
                foreach (var point in ring.Skip(1))
                    context.LineTo(new Point(point.X - left, top - point.Y), true);
                context.EndFigure(true);
            }
        }

        return geometry;
    }

    /// <summary>
    /// Makes a band of the given width centred on each ring edge by subtracting the inward offset
    /// from the outward one. A width of 2 grows and shrinks the rings by 1 each.
    /// </summary>
    private static Vector2[][] Outline(IEnumerable<Vector2[]> rings, double width)
    {
        return NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(rings, width / 2.0), NameplatePlanarGeometry.Offset(rings, -width / 2.0));
    }

    private static Vector2[] BoxRect(double x0, double y0, double x1, double y1)
    {
        return new[] { new Vector2((float)x0, (float)y0), new Vector2((float)x1, (float)y0), new Vector2((float)x1, (float)y1), new Vector2((float)x0, (float)y1) };
    }

    /// <summary>
    /// Draws the Space rectangle centred on the envelope's centre, plus a thinner outline of the
    /// envelope itself. The box footprint is returned as the accent. left and top are padded by the
    /// stroke width so the outer half of the outline stays inside the figure.
    /// </summary>
    private static Geometry SpaceFigure(StorageBoxModel model, out Geometry accent)
    {
        var area = model.Space.Space;
        var sw = area[0];
        var sd = area[1];
        var (xa, xb) = model.EnvelopeXRange;
        var (ya, yb) = model.EnvelopeYRange;
        var cx = (xa + xb) / 2.0;
        var cy = (ya + yb) / 2.0;
        var rect = BoxRect(cx - sw / 2, cy - sd / 2, cx + sw / 2, cy + sd / 2);
        // Stroke width scales with the larger Space dimension, with 0.6 as the floor. For example,
        // 240 by 100 gives 240 / 120 = 2, while 50 by 40 stays at 0.6.
        var width = Math.Max(0.6, Math.Max(sw, sd) / 120.0);
        var rings = NameplatePlanarGeometry.Union([.. Outline(new[] { rect }, width), .. Outline(new[] { BoxRect(xa, ya, xb, yb) }, width * 0.6)]);
        var left = cx - sw / 2 - width;
        var top = cy + sd / 2 + width;
        accent = FigureGeometry(NameplatePlanarGeometry.Shape("rounded-rectangle", model.W, model.D, model.R, 3.0), left, top);
        return FigureGeometry(rings, left, top);
    }

    /// <summary>
    /// Draws a side profile. The outer quadrilateral runs from height f at x = 0 to height b at x =
    /// d. The inner cut's top corners come from TopAt at ±(d/2 - w), since the profile is measured
    /// from its centre. The accent is two narrow strips set 1 unit inside the inner walls.
    /// </summary>
    private static Geometry LowFrontFigure(StorageBoxModel model, out Geometry accent)
    {
        var d = model.D;
        var b = model.Hb;
        var f = model.Hf;
        var w = model.Tw;
        var t = model.Tb;
        var outer = new[] { new Vector2(0, 0), new Vector2((float)d, 0), new Vector2((float)d, (float)b), new Vector2(0, (float)f) };
        var inner = new[] { new Vector2((float)w, (float)t), new Vector2((float)(d - w), (float)t), new Vector2((float)(d - w), (float)model.TopAt(d / 2 - w)), new Vector2((float)w, (float)model.TopAt(-d / 2 + w)) };
        var rings = NameplatePlanarGeometry.Difference(new[] { outer }, new[] { inner });
        // Strip width grows with depth but never drops below 0.5. For example, d = 220 gives 2,
        // and d = 33 gives 0.5.
        var r = Math.Max(0.5, d / 110.0);
        var lip = NameplatePlanarGeometry.Union(new[] { BoxRect(w + 1, t, w + 1 + r, model.TopAt(-d / 2 + w)), BoxRect(d - w - 1 - r, t, d - w - 1, model.TopAt(d / 2 - w)) });
        // Both geometries share the same offset, -1 on x and b + 1 on top, so the accent lines up
        // with the profile and leaves a 1-unit margin.
        accent = FigureGeometry(lip, -1, b + 1);
        return FigureGeometry(rings, -1, b + 1);
    }
}
