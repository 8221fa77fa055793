/*
 * Builds the dimension lines, callout notes and reference outlines that a CAD viewport draws on a
 * pen-holder item. The item's template-to-world mapping comes first, then a pen-holder model
 * evaluated from the instance parameters. A switch on the group name fills one list of linear
 * dimensions and one list of reference polylines. Every point passes through the same mapping, so
 * labels and outlines follow the item's pose and scale. PenHolderReferences adds reference
 * outlines of sample objects for a chosen kind; all parts are returned together as one
 * ViewportDimensionSet.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Read once, when the type is first used, from the app's language context; every caption and
    /// label below is looked up in it by key.
    /// </summary>
    private static IDesktopLocalizationService UiTexts { get; } = App.GetLanguageContext().Texts;

    /// <summary>
    /// Builds the pen-holder on-surface dimensions from the evaluated pen-holder
    /// model and the measurements of the part-set instance. Groups: overall /
    /// region / structure / label; the solo form also yields cell-outline references.
    /// </summary>
    internal static ViewportDimensionSet? BuildPenHolderDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView,
        string region, string target, bool solo, Func<Guid, string?>? reference = null)
    {
        // Null mapping, a hidden item, a missing outline or an empty cell list all return null
        // rather than an empty set, so the viewport shows nothing for this item.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "containers.pen-holder");
        if (map is null || !map.Item.IsVisible)
            return null;
        var instance = map.Instance;
        var item = map.Object;
        var size = map.Size;
        // The model is evaluated again from the instance parameters on each call; nothing is
        // cached between calls.
        var model = PenHolderParameterResolver.Evaluate(instance.Parameters);
        var outline = model.Outline;
        if (outline is null || model.Cells.Count == 0)
            return null;
        var measurements = instance.Measurements;
        // The per-axis scale is the item's transform size divided by the template size; for
        // example, a transform X of 200 over a template X of 100 gives 2.
        var scale = new Vector3(
            (float)(item.Transform.Size.X / size.X),
            (float)(item.Transform.Size.Y / size.Y),
            (float)(item.Transform.Size.Z / size.Z));
        // Any axis that differs from 1 by more than 0.0001 counts as scaled; Add then appends the
        // nominal value after the measured one.
        var scaled = MathF.Abs(scale.X - 1) > 0.0001 || MathF.Abs(scale.Y - 1) > 0.0001 || MathF.Abs(scale.Z - 1) > 0.0001;
        var items = new List<ViewportDimension>();
        var refs = new List<ViewportReference>();
        var outer = model.Outer;
        var h = model.H;
        var tf = model.Tf;
        // The label offset distance grows with the larger footprint side but is clamped to [5,
        // 10]; if the product were 3 it becomes 5, and if it were 14 it becomes 10.
        var off = Math.Clamp(Math.Max(outer.Width, outer.Depth) * Stencil2DBridgeWidthStep, 5, 10);
        // The region id is matched case-insensitively; an unknown id falls back to the first cell,
        // which exists because the empty case returned above.
        var cell = model.Cells.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, region, StringComparison.OrdinalIgnoreCase)) ?? model.Cells[0];
        string caption;
        switch (group)
        {
            case "region":
            {
                caption = UiTexts["PenHolder.Dim.Group.Region"];
                // Any structure other than "S01" uses the row-aware text keys; "S01" uses the
                // single-row wording.
                var rowB = model.Structure != "S01";
                // Width and depth lines sit 0.2 above the floor thickness so they lie just over
                // the floor surface.
                var zd = tf + 0.2;
                // A locked cell passes fixedValue true, so its label shows the nominal width
                // instead of the measured world length.
                Add("region.width",
                    UiTexts.Format(
                        cell.Locked ? "PenHolder.Dim.WidthLocked"
                        : rowB ? "PenHolder.Dim.Width" : "PenHolder.Dim.WidthSingle", cell.Id),
                    (cell.X0, cell.Ym, zd), (cell.X1, cell.Ym, zd), (0, -(cell.Depth / 4), 0.01),
                    cell.Width, cell.Locked);
                Add("region.depth", UiTexts.Format(rowB ? "PenHolder.Dim.Depth" : "PenHolder.Dim.DepthSingle", cell.Id),
                    (cell.Xc, cell.Y0, zd), (cell.Xc, cell.Y1, zd), (cell.Width / 4, 0, 0.01), cell.Depth, false);
                // The height line sits a quarter width left of the cell centre, clamped to stay 3
                // inside each side; with X0=0 and X1=40 it is 20-10=10, while with X0=0 and X1=4
                // the clamp gives Max(3, Min(1, 1)) = 3.
                var hx = Math.Max(cell.X0 + 3, Math.Min(cell.X1 - 3, cell.Xc - (cell.Width * 0.25)));
                // Row B cells measure height from just past the cross divider (its centre plus
                // half the divider thickness Td); other cells start at the outer front edge.
                var hy = cell.Row == 'B' ? model.Metrics.CrossCenter + (model.Td / 2) : outer.Y0;
                Add("region.height", UiTexts.Format("PenHolder.Dim.FrontHeight", cell.Id),
                    (hx, hy, 0), (hx, hy, cell.Height), (0, -off * 0.6, 0), cell.Height, false);
                // The net vertical line is shifted 5 along X from the height line and starts on
                // top of the floor, so it spans cell.Height minus tf.
                Add("region.net", UiTexts["PenHolder.Dim.VerticalNet"],
                    (hx + 5, cell.Y0 + 0.4, tf), (hx + 5, cell.Y0 + 0.4, cell.Height),
                    (0.01, 0, 0), cell.VerticalNet, false);
                // Only cells outside row B get a floor-thickness dimension at the front edge.
                if (cell.Row != 'B')
                {
                    Add("region.floor", UiTexts["PenHolder.Dim.Floor"],
                        (cell.X1 - 2, outer.Y0, 0), (cell.X1 - 2, outer.Y0, tf),
                        (0, -off * 0.4, 0), tf, false);
                }

                // The index counts only the higher walls; each further note label is raised 3 more
                // along Y so stacked notes do not overlap.
                foreach (var (wall, index) in cell.Walls.Where(w => w.IsHigher).Select((w, i) => (w, i)))
                {
                    // Every higher wall's Divider id must exist in model.Dividers; First throws
                    // InvalidOperationException otherwise.
                    var divider = model.Dividers.First(d => d.Id == wall.Divider);
                    // A "div" divider lies at x = Center, so the note anchors at the cell's Y
                    // middle; any other kind lies at y = Center and anchors at the cell's X
                    // centre.
                    var anchor = divider.Kind == "div"
                        ? (divider.Center, (cell.Y0 + cell.Y1) / 2, wall.Height)
                        : (cell.Xc, divider.Center, wall.Height);
                    Note("region.wall" + index, anchor,
                        (anchor.Item1 + 4, anchor.Item2 + 4 + (index * 3), anchor.Item3 + 4),
                        UiTexts.Format("PenHolder.Dim.SharedWall",
                            PenHolderParameterResolver.F(wall.Height),
                            string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], wall.Others)));
                }

                // The region outline is drawn only when there is more than one cell to tell apart.
                if (model.Cells.Count > 1)
                {
                    refs.Add(new ViewportReference(
                        Ring(cell.Polygon.Select(p => (p.X, p.Y, 0d / 1.0))), true,
                        UiTexts.Format("PenHolder.Dim.Region", cell.Id)));
                }

                break;
            }
            case "structure":
            {
                caption = UiTexts["PenHolder.Dim.Group.Structure"];
                // The true argument picks the same extreme pair used for the depth dimension in
                // the overall group; the first point, on the ring at Tw / 2, anchors the wall note
                // 6 to its left.
                var (point, _) = OutlineExtremes(outline.Ring(model.Tw / 2), true);
                Note("structure.wall", (point.X - 6, point.Y, model.TopAt(point.X, point.Y)),
                    (point.X - 12, point.Y - 6, model.TopAt(point.X, point.Y) + 4),
                    UiTexts.Format("PenHolder.Dim.Wall", PenHolderParameterResolver.F(model.Tw)));
                // Only the first divider gets a note; its text carries the total divider count.
                var divider = model.Dividers.FirstOrDefault();
                if (divider is not null)
                {
                    // The note sits at the midpoint of the divider's first segment, at that
                    // segment's height.
                    var seg = divider.Segments[0];
                    var (x, y, z) = divider.Kind == "div"
                        ? (divider.Center, (seg.A0 + seg.A1) / 2, seg.Height)
                        : ((seg.A0 + seg.A1) / 2, divider.Center, seg.Height);
                    Note("structure.divider", (x, y, z), (x + 4, y + 4, z + 4),
                        UiTexts.Format("PenHolder.Dim.Divider",
                            PenHolderParameterResolver.F(model.Td), model.Dividers.Count));
                }

                // The opening width is measured at cell height, inset by rim.K on each side whose
                // Exterior contains 'L' or 'R'.
                if (model.Rim is { } rim)
                {
                    var (_, backPoint) = OutlineExtremes(outline.Ring(0), true);
                    Note("structure.rim", (backPoint.X, backPoint.Y, model.TopAt(backPoint.X, backPoint.Y) + rim.K),
                        (backPoint.X + 6, backPoint.Y + 6, model.TopAt(backPoint.X, backPoint.Y) + rim.K + 4),
                        UiTexts.Format("PenHolder.Dim.Rim", PenHolderParameterResolver.F(rim.K)));
                    Add("structure.opening", UiTexts.Format("PenHolder.Dim.Opening", cell.Id),
                        (cell.X0 + (cell.Exterior.Contains('L') ? rim.K : 0), cell.Ym, cell.Height),
                        (cell.X1 - (cell.Exterior.Contains('R') ? rim.K : 0), cell.Ym, cell.Height),
                        (0, 0, off * 0.4), cell.OpenWidth, false);
                }

                // The ribs note appears only when a "ribs.count" measurement exists and is
                // positive; the pitch is rounded to 2 decimals.
                if (measurements.TryGetValue("ribs.count", out var ribs) && ribs > 0)
                {
                    var (_, rightPoint) = OutlineExtremes(outline.Ring(0), false);
                    Note("structure.ribs", (rightPoint.X, rightPoint.Y, h * 0.45), (rightPoint.X + 6, rightPoint.Y - 6, (h * 0.45) + 4),
                        UiTexts.Format("PenHolder.Dim.Ribs",
                            PenHolderParameterResolver.F(PenHolderParameterResolver.N(instance.Parameters, "ribW")),
                            PenHolderParameterResolver.F(Math.Round(measurements.GetValueOrDefault("ribs.pitch"), 2)),
                            PenHolderParameterResolver.F(PenHolderParameterResolver.N(instance.Parameters, "ribE")),
                            PenHolderParameterResolver.F(ribs)));
                }

                // The notch width is drawn across the front face at the notch top; the depth line
                // runs from bottom to top just right of the notch.
                if (model.Notch is { } notch)
                {
                    Add("structure.notchW", UiTexts["PenHolder.Dim.NotchW"],
                        (notch.Offset - (notch.Width / 2), outer.Y0, notch.Top),
                        (notch.Offset + (notch.Width / 2), outer.Y0, notch.Top),
                        (0, -off * 0.5, 0), notch.Width, false);
                    var nx = notch.Offset + (notch.Width / 2) + 2;
                    // The text shows the notch bottom above the floor (Bottom - tf), while the
                    // dimension value is notch.Depth.
                    Add("structure.notchD",
                        UiTexts.Format("PenHolder.Dim.NotchD",
                            PenHolderParameterResolver.F(Math.Round(notch.Bottom - tf, 2))),
                        (nx, outer.Y0, notch.Bottom), (nx, outer.Y0, notch.Top),
                        (off * 0.3, 0, 0), notch.Depth, false);
                }
                break;
            }

            case "label":
            {
                caption = UiTexts["PenHolder.Dim.Group.Label"];
                // A pocket matching the target is preferred, else the first pocket; with no
                // pockets the group ends with a caption and references but no dimensions.
                var pocket = model.Labels.FirstOrDefault(l => l.Target == target)
                    ?? model.Labels.FirstOrDefault();
                var prefix = pocket is null ? "" : "label." + pocket.Target + ".";
                // Keys are prefixed with the pocket target, so target "front" reads
                // "label.front.u0"; a missing u0 also skips this group.
                if (pocket is null || !measurements.TryGetValue(prefix + "u0", out var u0))
                    break;
                // Once u0 exists, u1, v0, v1 and rel are read with the indexer, which throws
                // KeyNotFoundException if any is absent.
                var u1 = measurements[prefix + "u1"];
                var v0 = measurements[prefix + "v0"];
                var v1 = measurements[prefix + "v1"];
                var rel = measurements[prefix + "rel"];
                var y = pocket.YPlane;
                // The pad extends 2.5 beyond the content on every side; with u0=10 and u1=50 it
                // spans 7.5 to 52.5, and its height value is v1 - v0 + 5.
                if (measurements.TryGetValue(prefix + "pad.w", out var padW))
                {
                    var padX0 = u0 - 2.5;
                    var padX1 = u1 + 2.5;
                    var padY0 = v0 - 2.5;
                    var padY1 = v1 + 2.5;
                    Add("label.padW", UiTexts["PenHolder.Dim.PadW"], (padX0, y, padY1), (padX1, y, padY1),
                        (0, 0, off * 0.4), padW, false);
                    Add("label.padH", UiTexts["PenHolder.Dim.PadH"], (padX1, y, padY0), (padX1, y, padY1),
                        (off * 0.3, 0, 0), padY1 - padY0, false);
                    Note("label.padT", (padX0, y, padY1), (padX0 - 6, y - 6, padY1 + 4),
                        UiTexts.Format("PenHolder.Dim.PadT",
                            PenHolderParameterResolver.F(0.8),
                            PenHolderParameterResolver.F(Math.Round(measurements[prefix + "pad.edge"], 2))));
                }

                // Content dimensions sit on the plane recessed by rel from the pocket plane, so
                // they mark the relieved surface.
                Add("label.content", UiTexts.Format("PenHolder.Dim.Content",
                        PenHolderParameterResolver.F(Math.Round(measurements[prefix + "th"], 1))), (u0, y - rel, v0),
                    (u1, y - rel, v0), (0, 0, -off * 0.4), u1 - u0, false);
                // Measures from the floor at z=0 up to the content bottom v0, offset 1 left of the
                // content.
                Add("label.bottom", UiTexts["PenHolder.Dim.LabelBottom"], (u0 - 1, y, 0), (u0 - 1, y, v0),
                    (-off * 0.3, 0, 0), v0, false);
                Note("label.relief", (u1, y - rel, (v0 + v1) / 2), (u1 + 6, y - rel - 6, ((v0 + v1) / 2) + 4),
                    UiTexts.Format("PenHolder.Dim.Relief", PenHolderParameterResolver.F(rel)));
                break;
            }

            default:
            {
                caption = UiTexts["PenHolder.Dim.Group.Overall"];
                // The overall group takes width extremes with false and depth extremes with true
                // from the unshifted outline ring.
                var ring = outline.Ring(0);
                var (p1, p2) = OutlineExtremes(ring, false);
                var (q1, q2) = OutlineExtremes(ring, true);
                // The mesh's minimum Y, when measured, replaces the outer front edge as the
                // baseline for the width offset and the envelope depth.
                var y = measurements.TryGetValue("mesh.minY", out var meshY) ? meshY : outer.Y0;
                // The width label names a diameter for circles and a vertex span for hexes; the
                // offset puts the line off below the baseline, so y=0, min Y=0 and off=6 give -6.
                Add("overall.w", model.Shape == "circle" ? UiTexts["PenHolder.Dim.Diameter"] : model.Shape == "hex" ? UiTexts["PenHolder.Dim.Vertex"] : UiTexts["PenHolder.Dim.OuterW"],
                    (p1.X, p1.Y, 0), (p2.X, p2.Y, 0), (0, y - Math.Min(p1.Y, p2.Y) - off, 0),
                    outer.Width, false);
                // A circle has no separate depth; a hex labels its depth as across flats.
                if (model.Shape != "circle")
                {
                    Add("overall.d", model.Shape == "hex" ? UiTexts["PenHolder.Dim.Flats"] : UiTexts["PenHolder.Dim.OuterD"],
                        (q1.X, q1.Y, 0), (q2.X, q2.Y, 0),
                        (outer.X1 - Math.Max(q1.X, q2.X) + off, 0, 0), outer.Depth, false);
                }

                // Height and total height both rise from p1, offset left by 0.8 and 1.6 times off
                // so the two lines do not overlap.
                Add("overall.h",
                    model.Structure == "S01" ? UiTexts["PenHolder.Dim.FrontHeightSingle"] : UiTexts["PenHolder.Dim.Highest"],
                    (p1.X, p1.Y, 0), (p1.X, p1.Y, h), (-off * 0.8, 0, 0), h, false);
                if (model.Rim is { } top)
                {
                    Add("overall.total", UiTexts.Format("PenHolder.Dim.Total", PenHolderParameterResolver.F(top.K)),
                        (p1.X, p1.Y, 0), (p1.X, p1.Y, model.TotalHeight), (-off * 1.6, 0, 0), model.TotalHeight,
                        false);
                }

                // An envelope width is added only when the mesh is wider than the outer width by
                // more than 0.0001.
                if (measurements.TryGetValue("mesh.minX", out var meshX0) && measurements.TryGetValue("mesh.maxX", out var meshX1) && meshX1 - meshX0 > outer.Width + 0.0001)
                {
                    Add("overall.envW", UiTexts["PenHolder.Dim.EnvW"], (meshX0, q1.Y + 4, model.TotalHeight),
                        (meshX1, q1.Y + 4, model.TotalHeight), (0, 0, off * 0.4), meshX1 - meshX0, false);
                }

                // The envelope depth is the mesh's maximum Y minus the chosen baseline, shown only
                // when it exceeds the outer depth by the same margin.
                if (measurements.TryGetValue("mesh.maxY", out var meshY1) && meshY1 - y > outer.Depth + 0.0001)
                {
                    Add("overall.envD", UiTexts["PenHolder.Dim.EnvD"], (p2.X, y, model.TotalHeight),
                        (p2.X, meshY1, model.TotalHeight), (0, 0, off * 0.4), meshY1 - y, false);
                }
                break;
            }
        }
        // Solo mode outlines the chosen cell, and each higher wall's visible profile at that
        // wall's height when it has more than two points.
        if (solo && model.Cells.Count > 1)
        {
            refs.Add(new ViewportReference(Ring(cell.Polygon.Select(p => (p.X, p.Y, 0d))), true,
                UiTexts.Format("PenHolder.Dim.SoloCell", cell.Id)));
            foreach (var wall in cell.Walls.Where(w => w.IsHigher))
            {
                var divider = model.Dividers.FirstOrDefault(d => d.Id == wall.Divider);
                if (divider is not null && divider.Visible.Length > 2)
                {
                    refs.Add(new ViewportReference(Ring(divider.Visible.Select(p => (p.X, p.Y, wall.Height))), true,
                        null));
                }
            }
        }
        // The callback's kind for this instance wins; a null callback or null result falls back to
        // the "refKind" parameter.
        refs.AddRange(PenHolderReferences(model, reference?.Invoke(instance.InstanceId) ??
            PenHolderParameterResolver.E(instance.Parameters, "refKind")).Select(r => new ViewportReference(
            Ring(r.Points), r.Closed, r.Name)));
        return new ViewportDimensionSet(itemId, group, caption, items, refs, null);

        // A fixed value shows the nominal number; otherwise the measured world length is shown,
        // with the nominal value appended when the item is scaled.
        void Add(string suffix, string? name, (double, double, double) p0, (double, double, double) p1,
            (double, double, double)? labelOffset = null, double? value = null, bool fixedValue = false)
        {
            var start = World(p0.Item1, p0.Item2, p0.Item3);
            var end = World(p1.Item1, p1.Item2, p1.Item3);
            // Without a value the label is just the name, which is how Note creates pure callouts;
            // for example, value 40, not fixed, scale 2 and a measured 80 gives "name 80 mm" plus
            // a suffix quoting 40.
            var label = value is not { } nominal ? name ?? ""
                : $"{name} {PenMm(fixedValue ? nominal : Vector3.Distance(start, end))} mm"
                    + (scaled && !fixedValue ? UiTexts.Format("Template.Dim.ScaledSuffix", PenMm(nominal)) : "");
            // The id joins group and suffix, such as "region/region.width"; without an offset the
            // label offset is Vector3.Zero.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                labelOffset is { } o ? Knot(p0, o) : Vector3.Zero, label, group + "/" + suffix));
        }

        // Every point goes through the same mapping, so dimensions and references share one
        // coordinate frame.
        Vector3 World(double x, double y, double z) => map.Point(x, y, z);

        // The label offset is mapped like the points, so it follows the item's pose.
        Vector3 Knot((double, double, double) at, (double, double, double) offset)
            => World(at.Item1 + offset.Item1, at.Item2 + offset.Item2, at.Item3 + offset.Item3) - World(at.Item1, at.Item2, at.Item3);

        // Maps a template-space point list to world points; closure is decided by the caller.
        Vector3[] Ring(IEnumerable<(double, double, double)> points)
            => points.Select(p => World(p.Item1, p.Item2, p.Item3)).ToArray();

        // A note is a line from anchor to label position with no value, so its label shows the
        // text alone.
        void Note(string suffix, (double, double, double) anchor, (double, double, double) label, string text)
            => Add(suffix, text, anchor, label);
    }

    /// <summary>
    /// Reference shapes (pens, ruler, scissors, eraser, note, clips) drawn with
    /// the dimensions for the selected <paramref name="kind"/>; none for "none"
    /// or an unknown kind.
    /// </summary>
    private static IEnumerable<((double, double, double)[] Points, bool Closed, string Name)> PenHolderReferences(PenHolderModel model, string kind)
    {
        // "none" yields nothing, and so does any kind the switch does not match.
        if (kind == "none")
            yield break;
        if (model.Cells.Count == 0)
            yield break;

        var t = model.Tf;
        var cells = new List<((double, double, double)[] Points, bool Closed, string Name)>();

        // Shapes are gathered into a list first and yielded after the switch; since this is an
        // iterator, nothing runs until the result is enumerated.
        switch (kind)
        {
            case "pens":
                // Three pens stand in the first cell, with the first one labelled.
                cells.AddRange(Band(model.Cells[0], 3, true));
                break;
            case "mix3":
            {
                // Each sample object appears only if a cell with that id exists; missing cells are
                // skipped silently.
                if (Cell("A1") is { } pens)
                {
                    cells.AddRange(Band(pens, 2, true));
                }
                if (Cell("A2") is { } ruler)
                {
                    var point = Point(ruler);
                    cells.AddRange(Box(point.X, point.Y, 3, 22, 150, UiTexts["PenHolder.Dim.Reference.Ruler"]));
                }
                if (Cell("A3") is { } scissors)
                {
                    var point = Point(scissors);
                    cells.AddRange(Box(point.X, point.Y, 10, 28, 135, UiTexts["PenHolder.Dim.Reference.Scissors"]));
                }
                break;
            }
            case "step":
            {
                // Every row B cell gets two pens, and only the first row B cell carries the pen
                // label.
                foreach (var (cell, index) in model.Cells.Where(c => c.Row == 'B').Select((c, i) => (c, i)))
                {
                    cells.AddRange(Band(cell, 2, index == 0));
                }
                if (Cell("A1") is { } eraser)
                {
                    var point = Point(eraser);
                    cells.AddRange(Box(point.X, point.Y, 40, 20, 12, UiTexts["PenHolder.Dim.Reference.Eraser"]));
                }
                break;
            }
            case "tray":
                foreach (var (cell, index) in model.Cells.Where(c => c.Row == 'B').Select((c, i) => (c, i)))
                {
                    cells.AddRange(Band(cell, 2, index == 0));
                }
                if (Cell("T1") is { } tray)
                {
                    var point = Point(tray);
                    // The note block is shifted left of the tray centre by a named constant; the
                    // clips box sits 22 to the right.
                    cells.AddRange(Box(point.X - BearingHousingExplodeGap, point.Y, 38, 50, 10, UiTexts["PenHolder.Dim.Reference.Note"]));
                    cells.AddRange(Box(point.X + 22, point.Y, 28, 10, 6, UiTexts["PenHolder.Dim.Reference.Clips"]));
                }
                break;
        }

        foreach (var reference in cells)
        {
            yield return reference;
        }

        // A cell's centre on the floor plane.
        (double X, double Y) Point(PenHolderCell cell) => (cell.Xc, cell.Ym);

        // Pens standing in a row across the cell: each is its 140 tall axis plus its 10 wide top
        // ring; only the first pen of a labelled band carries the label.
        IEnumerable<((double, double, double)[] Points, bool Closed, string Name)> Band(PenHolderCell cell, int count, bool labelled)
        {
            for (var i = 0; i < count; i++)
            {
                // Pens are spaced evenly with equal gaps at both walls; X0=0, width 40 and count 3
                // place them at 10, 20 and 30.
                var x = cell.X0 + ((i + 1) * cell.Width / (count + 1));
                yield return ([(x, cell.Ym, 0), (x, cell.Ym, 140)], false,
                    labelled && i == 0 ? UiTexts["PenHolder.Dim.Reference.Pen"] : null!);
                // The top ring is 16 points on a radius-5 circle at height 140, closed.
                yield return (Enumerable.Range(0, 16).Select(k => (x + (5 * Math.Cos(k * Math.PI / 8)), cell.Ym + (5 * Math.Sin(k * Math.PI / 8)), 140d)).ToArray(), true, null!);
            }
        }

        // A w x d x h box standing on the floor at (x, y): bottom and top rings plus the four
        // vertical edges; the label goes on the bottom ring.
        IEnumerable<((double, double, double)[] Points, bool Closed, string Name)> Box(double x, double y, double w, double d, double h, string label)
        {
            (double X, double Y)[] corners = [(x - (w / 2), y - (d / 2)), (x + (w / 2), y - (d / 2)), (x + (w / 2), y + (d / 2)), (x - (w / 2), y + (d / 2))];
            // Corners run in order around the box, so the bottom and top rings close without
            // crossing.
            yield return (corners.Select(c => (c.X, c.Y, 0d)).ToArray(), true, label);
            yield return (corners.Select(c => (c.X, c.Y, h)).ToArray(), true, null!);
            foreach (var c in corners)
            {
                yield return ([(c.X, c.Y, 0), (c.X, c.Y, h)], false, null!);
            }
        }

        // Matching is case-insensitive, and a missing id returns null, which the pattern checks
        // above skip.
        PenHolderCell? Cell(string region) =>
            model.Cells.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, region, StringComparison.OrdinalIgnoreCase));
    }
}
