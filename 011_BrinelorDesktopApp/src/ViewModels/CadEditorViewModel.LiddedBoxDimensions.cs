/*
 * Builds the dimension and reference overlays that the viewport draws for a lidded-box template
 * instance, picking a group of measurements: body, lid, fit, or the closed envelope by default.
 * BuildLiddedBoxDimensions resolves the item through TemplateWorldMapping and evaluates the box
 * model from the instance parameters with LiddedBoxParameterResolver. It then lays out linear
 * dimensions and leader notes in model coordinates, which local helpers map into world space.
 * Sample-object outlines from LiddedBoxReferences are appended when a reference kind other than
 * "none" applies and the view is not an opaque closed view. Labels come from UiTexts keys, and
 * nothing is returned when the mapping is null, the item is hidden or the model has no outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Lidded-box spatial dimensions / references over the document's container
    // template; all units are document units.
    internal static ViewportDimensionSet? BuildLiddedBoxDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView,
        string viewMode, bool translucent, string region,
        Func<Guid, string?>? reference = null)
    {
        // The property pattern below rejects both a null mapping and an invisible item, so every
        // later point can go through map.Point without further checks.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "containers.lidded-box");
        if (map is not { Item.IsVisible: true })
        {
            return null;
        }
        var instance = map.Instance;
        var liveObject = map.Object;
        var build = map.Size;
        var p = instance.Parameters;
        // Evaluate derives the whole box model from the raw parameters; a null Outline means there
        // is no geometry to dimension, so the method returns null.
        var result = LiddedBoxParameterResolver.Evaluate(p);
        if (result.Outline is null)
        {
            return null;
        }
        var measurements = instance.Measurements;
        // Per-axis scale is the current transform size over the size the template was built at.
        // For example, built 100 wide and now 150 wide gives X = 1.5.
        var scale = new Vector3(
            (float)(liveObject.Transform.Size.X / build.X),
            (float)(liveObject.Transform.Size.Y / build.Y),
            (float)(liveObject.Transform.Size.Z / build.Z));
        // The 0.0001 tolerance keeps float rounding from marking an unscaled item as scaled; the
        // flag only decides whether Dim appends the nominal value.
        bool scaled = Math.Abs(scale.X - 1f) > 0.0001
            || Math.Abs(scale.Y - 1f) > 0.0001
            || Math.Abs(scale.Z - 1f) > 0.0001;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        var o = result.Outer;
        var H = result.H;
        // Offset distance for dimension lines grows with the larger footprint side and is held
        // between 5 and 10. If the product is 3, off is 5; if it is 25, off is 10.
        double off = Math.Clamp(Math.Max(o.Width, o.Depth) * Stencil2DBridgeWidthStep, 5d, 10d);
        string groupLabel;
        switch (group)
        {
            case "body":
            groupLabel = UiTexts["LiddedBox.Dim.Group.Body"];
            // Width runs along the front edge (y = Y0) and is pushed out by -off in Y; for a
            // circle the same span is labelled as diameter and the depth dimension below is
            // skipped.
            items.Add(Dim(
                "body.w",
                result.Shape == "circle" ? UiTexts["LiddedBox.Dim.Diameter"] : UiTexts["LiddedBox.Dim.OuterW"],
                (o.X0, o.Y0, 0), (o.X1, o.Y0, 0), (0, -off, 0), o.Width));
            if (result.Shape != "circle")
            {
                items.Add(Dim(
                    "body.d",
                    UiTexts["LiddedBox.Dim.OuterD"],
                    (o.X1, o.Y0, 0), (o.X1, o.Y1, 0), (off, 0, 0), o.Depth));
            }
            // Height stands on the X0/Y0 corner from 0 to H, offset to the left by 0.8 × off so it
            // does not collide with the width line.
            items.Add(Dim(
                "body.h",
                UiTexts["LiddedBox.Dim.Height"],
                (o.X0, o.Y0, 0), (o.X0, o.Y0, H), (-off * 0.8, 0, 0), H));
            var cav = result.Cavity; // Hohlraum in X-Y; z=H stellt nur die Bemassungsebene dar.
            // Entrance width is taken across the cavity at the rim height H and lifted by 0.4 ×
            // off.
            items.Add(Dim(
                "body.inner",
                UiTexts["LiddedBox.Dim.Entrance"],
                (cav.X0, 0, H), (cav.X1, 0, H), (0, 0, off * 0.4), cav.Width));
            // Wall note anchors on the right outer face at 60 % of the height, with its label 6
            // out and 4 up, and shows both Tw and Tf.
            items.Add(Note(
                "body.wall",
                (o.X1, 0, H * 0.6),
                (o.X1 + 6, -6, H * 0.6 + 4),
                UiTexts.Format(
                    "LiddedBox.Dim.Wall",
                    LiddedBoxParameterResolver.F(result.Tw),
                    LiddedBoxParameterResolver.F(result.Tf))));
            if (result.Partition is not null && result.Cells.Count > 0)
            {
                // The cell whose Id matches region is used, else the first; the Count check above
                // guarantees Cells[0] exists.
                var c = result.Cells.FirstOrDefault(x => x.Id == region) ?? result.Cells[0];
                var p2 = c.Polygon;
                // The cell dimension uses the polygon's bounding box: it spans X at mid-Y, 0.2
                // above Tf, offset back by a quarter of the cell depth. A polygon from X 10 to 40
                // gives 30. Locked cells pass fixedValue, so they show this nominal number instead
                // of the measured world length.
                double cx0 = p2.Min(q => q.X), cx1 = p2.Max(q => q.X);
                double cy0 = p2.Min(q => q.Y), cy1 = p2.Max(q => q.Y);
                items.Add(Dim(
                    "body.cell",
                    UiTexts.Format(c.Locked ? "LiddedBox.Dim.CellLocked" : "LiddedBox.Dim.Cell", c.Id),
                    (cx0, (cy0 + cy1) / 2, result.Tf + 0.2),
                    (cx1, (cy0 + cy1) / 2, result.Tf + 0.2),
                    (0, -(cy1 - cy0) / 4, 0.01), cx1 - cx0, c.Locked));
                // The cell polygon is drawn as a closed reference outline at z = 0.
                references.Add(new ViewportReference(
                    Contour(p2.Select(q => (q.X, q.Y, 0d))),
                    true,
                    UiTexts.Format("LiddedBox.Dim.CellOutline", c.Id)));
                // Divider note sits at the cell's max-X/max-Y corner at DividerTop, rounded to two
                // decimals.
                items.Add(Note(
                    "body.divider",
                    (cx1, cy1, result.DividerTop),
                    (cx1 + 6, cy1 + 6, result.DividerTop + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.DividerTop",
                        LiddedBoxParameterResolver.F(Math.Round(result.DividerTop, 2)))));
            }
            // Neck note is placed at radius Dc/2, halfway between the thread's Ze0 and Ze1
            // heights, and shows diameter and pitch.
            if (result.Thread is { } threadBody)
            {
                items.Add(Note(
                    "body.neck",
                    (threadBody.Dc / 2, 0, (threadBody.Ze0 + threadBody.Ze1) / 2),
                    (threadBody.Dc / 2 + 8, -6, (threadBody.Ze0 + threadBody.Ze1) / 2 + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Neck",
                        LiddedBoxParameterResolver.F(Math.Round(threadBody.Dc, 2)),
                        LiddedBoxParameterResolver.F(threadBody.P))));
            }
            break;
        case "lid":
            groupLabel = UiTexts["LiddedBox.Dim.Group.Lid"];
            // L is the lid top height and LB the lid bottom height; every lid dimension spans
            // between these.
            var L = result.ZTop;
            var LB = result.ZLidBottom;
            var skirtBody = result.Skirt;
            var slideLid = result.Slide;
            var c04Lid = result.Thread;
            // Lid footprint per lid type. C01 uses the skirt's outer rectangle, C03 a slide plate
            // Wp wide centred on x from YF to YB, and C04 the square around a Dlid circle (Dlid 60
            // gives -30..30 on both axes). Any other type, or a missing sub-model, falls back to
            // the outer body rectangle.
            var (lx0, lx1, ly0, ly1) = result.Lid switch
            {
                "C01" when skirtBody != null => (skirtBody.Outer.X0, skirtBody.Outer.X1, skirtBody.Outer.Y0, skirtBody.Outer.Y1),
                "C03" when slideLid != null => (-slideLid.Wp / 2, slideLid.Wp / 2, slideLid.YF, slideLid.YB),
                "C04" when c04Lid != null => (-c04Lid.Dlid / 2, c04Lid.Dlid / 2, -c04Lid.Dlid / 2, c04Lid.Dlid / 2),
                _ => (o.X0, o.X1, o.Y0, o.Y1)
            };
            // For C04 the footprint is square around a circle, so the width is labelled as
            // diameter and the depth line is skipped.
            items.Add(Dim(
                "lid.w",
                UiTexts[result.Lid == "C04" ? "LiddedBox.Dim.LidDiameter" : "LiddedBox.Dim.LidW"],
                (lx0, ly0, L), (lx1, ly0, L), (0, -off, 0), lx1 - lx0));
            if (result.Lid != "C04")
            {
                items.Add(Dim(
                    "lid.d",
                    UiTexts["LiddedBox.Dim.LidD"],
                    (lx1, ly0, L), (lx1, ly1, L), (off, 0, 0), ly1 - ly0));
            }
            items.Add(Dim(
                "lid.h",
                UiTexts["LiddedBox.Dim.LidH"],
                (lx0, ly0, LB), (lx0, ly0, L), (-off * 0.8, 0, 0), L - LB));
            items.Add(Note(
                "lid.top",
                (0, ly0, L),
                (6, ly0 - 6, L + 4),
                UiTexts.Format(
                    "LiddedBox.Dim.TopThickness",
                    LiddedBoxParameterResolver.F(result.TT))));
            // note holds the notch front Y. A "U" notch is annotated at LB + Height with width and
            // height; any other kind is annotated at the lid top with chord, height, maximum
            // height and shoulder.
            var notch = result.Notch;
            double note;
            if (notch != null)
            {
                note = notch.FrontY;
                if (notch.Kind == "U")
                {
                    items.Add(Note(
                        "lid.notch",
                        (0, note, LB + notch.Height),
                        (8, note - 8, LB + notch.Height + 4),
                        UiTexts.Format(
                            "LiddedBox.Dim.NotchU",
                            LiddedBoxParameterResolver.F(Math.Round(notch.Width, 2)),
                            LiddedBoxParameterResolver.F(Math.Round(notch.Height, 2)))));
                }
                else
                {
                    items.Add(Note(
                        "lid.notch",
                        (0, note + notch.Height, L),
                        (8, note - 8, L + 4),
                        UiTexts.Format(
                            "LiddedBox.Dim.NotchCrescent",
                            LiddedBoxParameterResolver.F(Math.Round(notch.Chord, 2)),
                            LiddedBoxParameterResolver.F(Math.Round(notch.Height, 2)),
                            LiddedBoxParameterResolver.F(Math.Round(notch.HeightMax, 2)),
                            LiddedBoxParameterResolver.F(Math.Round(notch.Shoulder, 2)))));
                }
            }
            var knob = result.Knob;
            if (knob != null)
            {
                items.Add(Note(
                    "lid.knob",
                    (0, 0, L + knob.H),
                    (6, 6, L + knob.H + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Knob",
                        LiddedBoxParameterResolver.F(knob.D),
                        LiddedBoxParameterResolver.F(knob.H))));
            }
            // Relief note is only added for a positive TopRelief.
            if (result.TopRelief > 0d)
            {
                items.Add(Note(
                    "lid.relief",
                    (0, 0, L + result.TopRelief),
                    (-6, 6, L + result.TopRelief + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Relief",
                        LiddedBoxParameterResolver.F(Math.Round(result.TopRelief, 2)))));
            }
            break;
        case "fit":
            groupLabel = UiTexts["LiddedBox.Dim.Group.Fit"];
            // Fit dimensions only make sense with the lid seated, so any other view mode gets a
            // single explanatory note and the break leaves the outer switch, skipping the seat
            // note too.
            if (viewMode != "closed")
            {
                items.Add(Note(
                    "fit.closedOnly",
                    (result.Outer.X1, 0, H),
                    (result.Outer.X1 + 8, -8, H + 6),
                    UiTexts["LiddedBox.Dim.FitClosedOnly"]));
                break;
            }
            // Each lid type adds its fit dimensions only when its sub-model exists; a missing
            // sub-model or an unlisted type still falls through to the seat note after this
            // switch.
            switch (result.Lid)
            {
            case "C01":
                if (result.Skirt is not { } skirt)
                {
                    break;
                }
                // Skirt overlap Lo is measured downward from H on the outer right face, with the
                // clearance note at its midpoint.
                items.Add(Dim(
                    "fit.overlap",
                    UiTexts["LiddedBox.Dim.Overlap"],
                    (result.Outer.X1, 0, H - skirt.Lo),
                    (result.Outer.X1, 0, H),
                    (off, 0, 0), skirt.Lo));
                items.Add(Note(
                    "fit.gap",
                    (result.Outer.X1, 0, H - skirt.Lo / 2),
                    (result.Outer.X1 + 8, -6, H - skirt.Lo / 2 + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Clearance",
                        LiddedBoxParameterResolver.F(skirt.C))));
                break;

            case "C02":
                if (result.Plug is not { } plug)
                {
                    break;
                }
                // Plug insert length Li is measured downward from H on the cavity's right wall,
                // offset by -off toward the inside.
                items.Add(Dim(
                    "fit.insert",
                    UiTexts["LiddedBox.Dim.Insert"],
                    (result.Cavity.X1, 0, H - plug.Li),
                    (result.Cavity.X1, 0, H),
                    (-off, 0, 0), plug.Li));
                items.Add(Note(
                    "fit.gap",
                    (result.Cavity.X1, 0, H - plug.Li / 2),
                    (result.Cavity.X1 + 8, -6, H - plug.Li / 2 + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Clearance",
                        LiddedBoxParameterResolver.F(plug.C))));
                break;

            case "C03":
                if (result.Slide is not { } slide)
                {
                    break;
                }
                // Slot height is measured upward from H at the slide post's X, and the engagement
                // note sits at the slide top.
                items.Add(Dim(
                    "fit.slot",
                    UiTexts["LiddedBox.Dim.Slot"],
                    (slide.XPost, 0, H),
                    (slide.XPost, 0, H + slide.Slot),
                    (off, 0, 0), slide.Slot));
                items.Add(Note(
                    "fit.engage",
                    (slide.XPost, 0, slide.ZTop),
                    (slide.XPost + 8, -6, slide.ZTop + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Engage",
                        LiddedBoxParameterResolver.F(Math.Round(slide.Engagement, 2)),
                        LiddedBoxParameterResolver.F(slide.Cn),
                        LiddedBoxParameterResolver.F(slide.Cl))));
                break;

            case "C04":
                if (result.Thread is not { } thread)
                {
                    break;
                }
                // Thread engagement spans Ze0 to Ze1 at radius Dc/2; the note shows the minimum
                // gap to three decimals.
                items.Add(Dim(
                    "fit.engagement",
                    UiTexts["LiddedBox.Dim.ThreadEngagement"],
                    (thread.Dc / 2, 0, thread.Ze0),
                    (thread.Dc / 2, 0, thread.Ze1),
                    (off, 0, 0), thread.Ze1 - thread.Ze0));
                items.Add(Note(
                    "fit.thread",
                    (thread.Dc / 2, 0, (thread.Ze0 + thread.Ze1) / 2),
                    (thread.Dc / 2 + 8, -6, (thread.Ze0 + thread.Ze1) / 2 + 4),
                    UiTexts.Format(
                        "LiddedBox.Dim.Thread",
                        LiddedBoxParameterResolver.F(thread.P),
                        LiddedBoxParameterResolver.F(thread.Cr),
                        LiddedBoxParameterResolver.F(thread.Cf),
                        LiddedBoxParameterResolver.F(Math.Round(thread.Gap.Minimum, 3)))));
                break;
            }
            items.Add(Note(
                "fit.seat",
                (result.Outer.X0, 0, H),
                (result.Outer.X0 - 8, -6, H + 4),
                UiTexts.Format("LiddedBox.Dim.Seat", LiddedBoxParameterResolver.F(Math.Round(H, 2)))));
            break;
        default:
            groupLabel = UiTexts["LiddedBox.Dim.Group.Closed"];
            // Envelope sizes come from the instance measurements. Dim shows the measured world
            // length here, so these values only appear as the nominal suffix when the item is
            // scaled.
            double ew = measurements.GetValueOrDefault("env.x");
            double ed = measurements.GetValueOrDefault("env.y");
            double eh = measurements.GetValueOrDefault("env.z");
            var e = result.Closed;
            items.Add(Dim(
                "closed.w",
                UiTexts["LiddedBox.Dim.ClosedW"],
                (e.X0, e.Y0, 0), (e.X1, e.Y0, 0), (0, -off, 0), ew));
            items.Add(Dim(
                "closed.d",
                UiTexts["LiddedBox.Dim.ClosedD"],
                (e.X1, e.Y0, 0), (e.X1, e.Y1, 0), (off, 0, 0), ed));
            items.Add(Dim(
                "closed.h",
                UiTexts["LiddedBox.Dim.ClosedH"],
                (e.X0, e.Y0, 0), (e.X0, e.Y0, e.Z1), (-off * 0.8, 0, 0), eh));
            // Net height note rises from the floor top Tf by NetConservative.
            items.Add(Note(
                "closed.net",
                (0, 0, result.Tf + result.NetConservative),
                (6, -6, result.Tf + result.NetConservative + 4),
                UiTexts.Format(
                    "LiddedBox.Dim.NetHeight",
                    LiddedBoxParameterResolver.F(Math.Round(result.NetConservative, 2)))));
            break;
        }
        // A caller-supplied reference callback wins when it returns a value; otherwise the
        // instance's "refKind" parameter is used. A null kind passes the next check but matches no
        // case in LiddedBoxReferences, so it adds nothing.
        string? refKind = reference?.Invoke(instance.InstanceId) ?? LiddedBoxParameterResolver.E(instance.Parameters, "refKind");
        // Outlines sit inside the cavity, so they are hidden in an opaque closed view and shown in
        // open views or when translucent.
        if (refKind != "none" && (viewMode != "closed" || translucent))
        {
            references.AddRange(LiddedBoxReferences(result, refKind!).Select(r =>
                new ViewportReference(Contour(r.Points), r.Closed, r.Label)));
        }
        return new ViewportDimensionSet(
            itemId, group, groupLabel, items, references, null);

        // All model-space points, including offset tips, go through map.Point, so dimensions
        // follow the item's placement and scale.
        Vector3 World((double X, double Y, double Z) point) => map.Point(point.X, point.Y, point.Z);

        Vector3[] Contour(IEnumerable<(double X, double Y, double Z)> points) => points.Select(World).ToArray();

        // A fixed value shows the nominal number; otherwise the measured world length is shown,
        // with the nominal value appended when the item is scaled.
        ViewportDimension Dim(string id, string label, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double value, bool fixedValue = false)
        {
            // The offset is passed as World(a + offset) − World(a), so it is transformed with the
            // item rather than applied in world units.
            var start = World(a);
            var end = World(b);
            // The label shows the nominal value for fixed items and the world distance otherwise.
            // For a scaled item measuring 150 with nominal 100, it reads 150 mm plus the scaled
            // suffix carrying 100.
            return new ViewportDimension(ViewportDimensionKind.Linear, start, end, World((a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z)) - start,
                $"{label} {LidMm(fixedValue ? value : Vector3.Distance(start, end))} mm"
                    + (scaled && !fixedValue ? UiTexts.Format("Template.Dim.ScaledSuffix", LidMm(value)) : ""), id);
        }

        // Notes reuse the Diameter kind as a leader from anchor to label position, with a zero
        // offset vector.
        ViewportDimension Note(string id, (double X, double Y, double Z) anchor, (double X, double Y, double Z) label, string text)
            => new(ViewportDimensionKind.Diameter, World(anchor), World(label), Vector3.Zero, text, id);
    }

    /// <summary>
    /// Builds sample-object outlines centred in the cavity for "parts", "ring" or "gift"; any other
    /// kind yields nothing. The list is filled first and then yielded, so the work runs only when
    /// the caller enumerates.
    /// </summary>
    private static IEnumerable<((double, double, double)[] Points, bool Closed, string? Label)> LiddedBoxReferences(
        LiddedBoxModel model, string kind)
    {
        // Every block stands on the floor top Tf.
        double t = model.Tf;
        var out2 = new List<((double, double, double)[] Points, bool Closed, string? Label)>();
        double cw = model.Cavity.Width;
        double cd = model.Cavity.Depth;
        double cx = (model.Cavity.X0 + model.Cavity.X1) / 2;
        double cy = (model.Cavity.Y0 + model.Cavity.Y1) / 2;
        // Block height budget is half the conservative net height but at least 4. NetConservative
        // 20 gives 10; 6 gives 4.
        double netH = Math.Max(4, model.NetConservative * 0.5);
        switch (kind)
        {
        case "parts": // 2 accessory blocks offset inside the cavity
            // Two blocks: a labelled one shifted left by 20 % of the cavity width, capped at 12 ×
            // 10 × 6, and an unlabelled one shifted right and forward, capped at 10 × 8 × 5.
            out2.AddRange(LiddedBoxBar(cx - cw * 0.2, cy, Math.Min(12, cw * 0.25), Math.Min(10, cd * 0.25), Math.Min(6, netH),
                UiTexts["LiddedBox.Dim.Reference.Parts"]));
            out2.AddRange(LiddedBoxBar(cx + cw * 0.2, cy - cd * 0.15, Math.Min(10, cw * 0.2), Math.Min(8, cd * 0.2), Math.Min(5, netH), null));
            break;
        case "ring":
            // Ring is one block at 70 % of the cavity, capped at 40 × 40 footprint and 30 height.
            out2.AddRange(LiddedBoxBar(cx, cy, Math.Min(40, cw * 0.7), Math.Min(40, cd * 0.7), Math.Min(30, netH),
                UiTexts["LiddedBox.Dim.Reference.Ring"]));
            break;
        case "gift":
            // Gift uses the same 70 % footprint without caps and the full height budget.
            out2.AddRange(LiddedBoxBar(cx, cy, cw * 0.7, cd * 0.7, netH,
                UiTexts["LiddedBox.Dim.Reference.Gift"]));
            break;
        }
        foreach (var r in out2)
        {
            yield return r;
        }

        // A block of w x d x h centred on (x, y) and standing on the floor: its bottom and top
        // outlines, only the first carrying the label.
        IEnumerable<((double, double, double)[] Points, bool Closed, string? Label)> LiddedBoxBar(
            double x, double y, double w, double d, double h, string? label)
        {
            (double, double, double)[] Rect(double z) =>
                [(x - w / 2, y - d / 2, z), (x + w / 2, y - d / 2, z), (x + w / 2, y + d / 2, z), (x - w / 2, y + d / 2, z)];
            // Bottom rectangle at the floor carries the label; the top one at t + h is unlabelled
            // so the label appears once.
            yield return (Rect(t), true, label);
            yield return (Rect(t + h), true, null);
        }
    }

    /// <summary>Localized coupon-piece name.</summary>
    private static string LiddedCouponPieceName(string piece)
        => UiTexts["LiddedBox.Coupon.Piece." + piece];
}
