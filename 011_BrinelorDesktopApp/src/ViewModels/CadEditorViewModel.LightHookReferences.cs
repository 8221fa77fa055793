/*
 * Turns a Light Hook model into 3D reference polylines for the CAD view. Each polyline carries a
 * closed flag, an optional label, a danger flag and an Over flag. LightHookReferences picks a pose
 * (the path step in the "path" view, otherwise the seated step) and works through the wall, tape,
 * screws, boards, held item, retaining body, clearance boxes and conflicting parts in that order.
 * LhkAlongX and LhkAlongY turn flat sections into extruded outlines, or into one section when a
 * cut value is given. LhkCircle builds rings and LhkOffset shifts finished polylines. All output
 * is produced lazily with yield, so nothing is computed until the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using Point2D = TorviNia.Core.Models.CadVector2;
using Point3D = TorviNia.Core.Models.CadVector3;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>Extrudes a section (Y/Z) along X between x0 and x1: both end caps
    /// plus four connecting edges. With a cut plane only the section at the cut is
    /// drawn, and only when the cut lies within the slab.</summary>
    private static IEnumerable<(Point3D[] Poly, bool Closed, string? Label, bool Danger, bool Over)>
        LhkAlongX(
            IReadOnlyList<Point2D> section,
            double x0,
            double x1,
            string? label,
            bool danger,
            double? cut)
    {
        // A section needs at least two points to draw. With two or three points the four edge
        // samples below repeat indices (Count 2 gives 0, 0, 1, 1).
        if (section.Count < 2) yield break;
        if (cut is double cutPlane)
        {
            // Ordering the ends lets callers pass x0 and x1 in either order.
            double slabMin = Math.Min(x0, x1);
            double slabMax = Math.Max(x0, x1);
            // The slab is widened by SplitCollarAxisRotationTolerance on both sides, so a cut
            // lying just outside an end still shows the section.
            if (cutPlane < slabMin - SplitCollarAxisRotationTolerance
                || cutPlane > slabMax + SplitCollarAxisRotationTolerance)
            {
                yield break;
            }
            // Section X becomes world Y and section Y becomes world Z. The cut section keeps the
            // label and counts as a cap (Over false).
            yield return (
                section.Select(p => new Point3D(cutPlane, p.X, p.Y)).ToArray(),
                true, label, danger, false);
            yield break;
        }
        // Only the first cap gets the label, so it is drawn once per extrusion.
        yield return (
            section.Select(p => new Point3D(x0, p.X, p.Y)).ToArray(),
            true, label, danger, false);
        yield return (
            section.Select(p => new Point3D(x1, p.X, p.Y)).ToArray(),
            true, null, danger, false);
        // The connecting edges are the only outputs with Over set to true.
        for (int i = 0; i < 4; i++)
        {
            // Integer division spreads four samples evenly around the outline. With 8 points the
            // indices are 0, 2, 4 and 6.
            Point2D p = section[i * section.Count / 4];
            yield return (
                new[] { new Point3D(x0, p.X, p.Y), new Point3D(x1, p.X, p.Y) },
                false, null, danger, true);
        }
    }

    /// <summary>Moves a polyline by the hook's path offset (dy, dz); X stays.</summary>
    private static Point3D[] LhkOffset(Point3D[] poly, double dy, double dz) =>
        poly.Select(p => new Point3D(p.X, p.Y + dy, p.Z + dz)).ToArray();

    /// <summary>Extrudes a section (X/Z) along Y between y0 and y1 (see LhkAlongX).
    /// With a cut plane the section is intersected with it and drawn as the
    /// resulting rectangle.</summary>
    private static IEnumerable<(Point3D[] Poly, bool Closed, string? Label, bool Danger, bool Over)>
        LhkAlongY(
            IReadOnlyList<Point2D> section,
            double y0,
            double y1,
            string? label,
            bool danger,
            double? cut)
    {
        if (section.Count < 2) yield break;
        // Here the cut is an X value. Each polygon edge, including the closing edge from the last
        // point back to the first, is tested against the plane x = a.
        if (cut is double a)
        {
            var ys = new List<double>();
            for (int i = 0; i < section.Count; i++)
            {
                Point2D p = section[i], q = section[(i + 1) % section.Count];
                // Edges with both ends on the same side (product above zero) are skipped. Edges
                // with almost no X extent are also skipped so the division below cannot divide by
                // zero. An end exactly on the plane gives a product of zero and still counts.
                if ((p.X - a) * (q.X - a) > 0
                    || Math.Abs(q.X - p.X) < 1e-12) continue;
                // This is linear interpolation along the edge. For p = (0, 0), q = (10, 20) and a
                // = 5 the crossing is at 10.
                ys.Add(p.Y
                    + (q.Y - p.Y) * (a - p.X) / (q.X - p.X));
            }
            // Fewer than two crossings means the plane misses the section, so nothing is drawn.
            if (ys.Count < 2) yield break;
            // Only the lowest and highest crossing are kept, so a concave section shows as its
            // full span. That span is drawn as a rectangle in the plane x = a, running from y0 to
            // y1.
            double lo = ys.Min(), hi = ys.Max();
            yield return (
                new[]
                {
                    new Point3D(a, y0, lo),
                    new Point3D(a, y1, lo),
                    new Point3D(a, y1, hi),
                    new Point3D(a, y0, hi)
                },
                true, label, danger, false);
            yield break;
        }
        // Section X stays world X, section Y becomes world Z, and the extrusion runs along Y.
        yield return (
            section.Select(p => new Point3D(p.X, y0, p.Y)).ToArray(), true, label, danger, false);
        yield return (
            section.Select(p => new Point3D(p.X, y1, p.Y)).ToArray(), true, null, danger, false);
        for (int i = 0; i < 4; i++)
        {
            Point2D p = section[i * section.Count / 4];
            yield return (
                new[] { new Point3D(p.X, y0, p.Y), new Point3D(p.X, y1, p.Y) },
                false, null, danger, true);
        }
    }

    /// <summary>A circle of <paramref name="n"/> points around <paramref name="c"/>
    /// in the plane spanned by <paramref name="u"/> and <paramref name="v"/>.</summary>
    private static Point3D[] LhkCircle(
        Point3D c, Point3D u, Point3D v, double r, int n = 36)
    {
        // Returns n points with no repeated closing point; callers mark the result closed. With n
        // = 36 the points are 10 degrees apart. The radius is exactly r only when u and v are
        // orthogonal unit vectors.
        return Enumerable.Range(0, n).Select(i =>
        {
            double a = 2 * Math.PI * i / n;
            double ca = Math.Cos(a) * r, cb = Math.Sin(a) * r;
            return new Point3D(
                c.X + u.X * ca + v.X * cb,
                c.Y + u.Y * ca + v.Y * cb,
                c.Z + u.Z * ca + v.Z * cb);
        }).ToArray();
    }

    /// <summary>All reference geometry for one Light Hook selection. Nothing is
    /// drawn for the "print" and "bare" views; in the "path" view the geometry
    /// follows the pose at <paramref name="progress"/>, otherwise the seated pose.</summary>
    internal static IEnumerable<(Point3D[] Poly, bool Closed, string? Label, bool Danger, bool Over)>
        LightHookReferences(LightHookModel model, string viewMode, int progress, double? cut = null)
    {
        // The "print" and "bare" views produce an empty sequence.
        if (viewMode is not ("print" or "bare"))
        {
            // Conflict tags are matched by exact ordinal comparison. Repeated tags collapse into
            // one entry.
            var conflicts = model.Conflicts.Select(c => c.Tag).ToHashSet(StringComparer.Ordinal);
            LightHookPathPose pose = LightHookParameterResolver.PathPose(
                model,
                viewMode == "path" ? progress : LightHookParameterResolver.SeatProgress(model.Style));
            // A hit is flagged only in the "path" view, and only when progress is a valid index
            // into the path series and that entry is "hit".
            bool hitNow = viewMode == "path"
                && model.Path is LightHookPath hp
                && progress >= 0
                && progress < hp.Series.Count
                && hp.Series[progress] == "hit";
            double yF = model.YF, zC = model.ZC, hb = model.B / 2;
            // Path offsets are applied only in the "path" view. Every other view draws at zero
            // offset even though a seated pose was resolved.
            double dy = viewMode == "path" ? pose.Dy : 0, dz = viewMode == "path" ? pose.Dz : 0;

            // The wall as a plate outline (S01/S02), or its trace on the cut plane.
            if (model.Style is "S01" or "S02")
            {
                // The plate outline is enlarged by 10 on every side and drawn in the y = 0 plane,
                // using section X as world X and section Y as world Z.
                double w = model.PlateWidth / 2 + 10;
                Point2D[] plate =
                [
                    new(-w, -10), new(w, -10), new(w, model.PlateHeight + 10),
                    new(-w, model.PlateHeight + 10)
                ];
                if (cut is double cutPlane)
                {
                    // With a cut, the wall is drawn as a vertical line at the cut X, whether or
                    // not the cut falls inside the plate width.
                    yield return (
                        new[]
                        {
                            new Point3D(cutPlane, 0, -10),
                            new Point3D(cutPlane, 0, model.PlateHeight + 10)
                        },
                        false,
                        UiTexts["LightHook.Ref.Wall"],
                        false,
                        false);
                }
                else
                {
                    yield return (
                        plate.Select(q => new Point3D(q.X, 0, q.Y)).ToArray(),
                        true,
                        UiTexts["LightHook.Ref.Wall"],
                        false,
                        false);
                }
            }

            // The tape pad (S01).
            if (model.Style == "S01" && model.TapeUse && model.TapeConflict is null
                && model.Tape is LightHookTape tapeP)
            {
                // The tape runs from dy to dy + T along Y. It follows the path offset in Y only;
                // dz is not applied.
                foreach (var t in LhkAlongY(
                    tapeP.Outline,
                    dy,
                    dy + tapeP.T,
                    UiTexts["LightHook.Ref.Tape"],
                    conflicts.Contains("tape"),
                    cut))
                {
                    yield return t;
                }
            }

            // The screws (S02): per hole a screw shaft, the head clearance and,
            // while that screw is being driven in, the tool cylinder.
            if (model.Style == "S02" && model.HoleX.Length == 2)
            {
                // Two holes are required. Each one can add a shaft, a head clearance and a tool.
                for (int i = 0; i < 2; i++)
                {
                    // Outside the "path" view both screws are drawn. In that view a screw appears
                    // once it is placed (Screws > i) or while it is being driven (ToolIndex == i).
                    // With Screws = 0 and ToolIndex = 0, only the first screw shows.
                    if (!(viewMode != "path" || pose.Screws > i || pose.ToolIndex == i))
                    {
                        continue;
                    }

                    // The screw being driven is pulled back along Y by up to 12. ToolProgress 0
                    // gives 12, 0.5 gives 6, and 1 gives 0.
                    double back = viewMode == "path" && pose.ToolIndex == i
                        ? (1d - pose.ToolProgress) * 12d
                        : 0d;
                    // A missing head height counts as zero.
                    double hx = model.HoleX[i], hz = model.HoleZ,
                        hh = model.HeadHeight ?? 0;
                    // The shaft radius is the hole radius minus 0.3, but never less than 0.4. A 5
                    // mm hole gives 2.2; a 1 mm hole gives 0.4.
                    Point2D[] sc = LightHookPolygons.Circle(
                        hx,
                        hz,
                        Math.Max(0.4, model.HoleDiameter / 2 - 0.3),
                        24);
                    // The shaft runs from Y = -15 up to the face plus the head height, shifted by
                    // back. Only the first screw carries the label.
                    foreach (var t in LhkAlongY(
                        sc,
                        -15 + back,
                        yF + hh + back,
                        i == 0 ? UiTexts["LightHook.Ref.Screw"] : null,
                        false,
                        cut))
                    {
                        yield return t;
                    }

                    // The head clearance starts at the face yF. It is at least 0.2 thick, so a
                    // zero head height still shows up.
                    if (model.HeadDiameter is double hd)
                    {
                        Point2D[] hc = LightHookPolygons.Circle(hx, hz, hd / 2, 32);
                        bool hdDanger = conflicts.Contains("head")
                            || conflicts.Contains("heads")
                            || conflicts.Contains("headHook");
                        foreach (var t in LhkAlongY(
                            hc,
                            yF + back,
                            yF + Math.Max(hh, 0.2) + back,
                            null,
                            hdDanger,
                            cut))
                        {
                            yield return t;
                        }
                    }

                    // The tool cylinder is 60 long and starts above the head. It is drawn only in
                    // the "path" view and only for the screw currently being driven. It is flagged
                    // on a "tool" conflict or a hit at this step.
                    if (model.ToolDiameter is double td && viewMode == "path"
                        && pose.ToolIndex == i)
                    {
                        Point2D[] tool = LightHookPolygons.Circle(hx, hz, td / 2, 32);
                        foreach (var t in LhkAlongY(
                            tool,
                            yF + hh + back,
                            yF + hh + back + 60,
                            UiTexts["LightHook.Ref.Tool"],
                            conflicts.Contains("tool") | hitNow,
                            cut))
                        {
                            yield return t;
                        }
                    }
                }
            }

            // The board profiles (S03), clipped to a floor below the flap.
            if (model.Style == "S03" && double.IsFinite(model.BoardThickness))
            {
                // The floor is the lower of the flap tip and the return depth, minus 15. With Zb =
                // 20, FlapLength = 30 and ReturnDepth = 5: min(-10, -5) - 15 = -25.
                double floor =
                    Math
                        .Min(
                            model.Zb - model.FlapLength,
                            -model.ReturnDepth)
                    - 15;
                // Boards are extruded along X over the frame width plus 8 on each side.
                double hz0 = -model.FrameWidth / 2 - 8, hz1 = model.FrameWidth / 2 + 8;
                foreach (LightHookBoardShape board in LightHookParameterResolver.BoardShapes(model))
                {
                    // Points below the floor are raised to it, which clips the profile from below.
                    Point2D[] bp = board.Outline.Select(
                        q => new Point2D(q.X, Math.Max(q.Y, floor))).ToArray();
                    // Unknown boards get a suffix on their label and are never flagged as danger.
                    string boardLabel = LightHookArgumentText(board.Name)
                        + (board.Unknown ? UiTexts["LightHook.Ref.Unknown"] : "");
                    foreach (var t in LhkAlongX(
                        bp,
                        hz0,
                        hz1,
                        boardLabel,
                        !board.Unknown && conflicts.Contains(board.Key),
                        cut))
                    {
                        yield return t;
                    }
                }
            }

            // The held item (ring, cord or strap) and the retaining body.
            if (model.ItemUse && model.Item is LightHookItem item
                && pose.Item is LightHookItemPose itemPose)
            {
                bool itemDanger = hitNow
                    || conflicts.Contains("ring")
                    || conflicts.Contains("ringPlate")
                    || conflicts.Contains("retain")
                    || conflicts.Contains("pass");
                // The item position is the pose position measured from yF and zC, plus the path
                // offset.
                double iy = yF + itemPose.Y + dy, iz = zC + itemPose.Z + dz;
                // Cords and straps are extruded along X over half of B plus 6 on each side.
                double lane = hb + 6;
                if (item.Kind == "ring" && model.Ring is LightHookRing ring)
                {
                    var ringCenter = new Point3D(0, iy, iz);
                    Point3D n = itemPose.Normal;
                    var u1 = new Point3D(1, 0, 0);
                    // u2 is the YZ part of the pose normal rotated by 90 degrees. It is
                    // perpendicular both to that part and to u1, the X axis. The ring is drawn in
                    // the plane spanned by u1 and u2.
                    var u2 = new Point3D(0, n.Z, -n.Y);
                    if (cut is double ringCut)
                    {
                        // The cut meets the ring's centerline only when |cut| < Rc. It then
                        // crosses the wire twice, at ±h along u2. For Rc = 10 and cut = 6, h = 8.
                        if (Math.Abs(ringCut) < ring.Rc)
                        {
                            foreach (int sign in new[] { -1, 1 })
                            {
                                double h = sign * Math.Sqrt(ring.Rc * ring.Rc - ringCut * ringCut);
                                var sc = new Point3D(ringCut, iy + u2.Y * h, iz + u2.Z * h);
                                // Each wire cross-section is a circle of radius Dr/2. Only the
                                // first of the pair carries the label.
                                yield return (
                                    LhkCircle(sc, new Point3D(0, n.Y, n.Z), u2, ring.Dr / 2, 20),
                                    true,
                                    sign < 0 ? UiTexts["LightHook.Ref.Ring"] : null,
                                    itemDanger,
                                    false);
                            }
                        }
                    }
                    else
                    {
                        // Without a cut, the ring is drawn as three circles: the centerline at Rc,
                        // the inner edge at Di/2 and the outer edge at Ro.
                        yield return (LhkCircle(ringCenter, u1, u2, ring.Rc, 48), true, UiTexts["LightHook.Ref.Ring"], itemDanger, false);
                        yield return (LhkCircle(ringCenter, u1, u2, ring.Di / 2, 48), true, null, itemDanger, false);
                        yield return (LhkCircle(ringCenter, u1, u2, ring.Ro, 48), true, null, itemDanger, false);
                        // Six wire cross-sections are placed 60 degrees apart around the
                        // centerline and marked Over.
                        for (int i = 0; i < 6; i++)
                        {
                            double a = 2 * Math.PI * i / 6;
                            var radial = new Point3D(
                                Math.Cos(a) * u1.X + Math.Sin(a) * u2.X,
                                Math.Cos(a) * u1.Y + Math.Sin(a) * u2.Y,
                                Math.Cos(a) * u1.Z + Math.Sin(a) * u2.Z);
                            var sc = new Point3D(
                                ringCenter.X + radial.X * ring.Rc,
                                ringCenter.Y + radial.Y * ring.Rc,
                                ringCenter.Z + radial.Z * ring.Rc);
                            // Each cross-section lies in the plane of its radial direction and the
                            // normal, so it sits across the wire.
                            yield return (LhkCircle(sc, radial, n, ring.Dr / 2, 16), true, null, itemDanger, true);
                        }
                    }
                }
                else
                {
                    // A "rect" shape gives a W by T box; any other kind gives a circle of radius
                    // R. Both are centred on (iy, iz) in section coordinates.
                    Point2D[] outer = item.Shape.Kind == "rect"
                        ?
                        [
                            new(iy - item.Shape.W / 2, iz - item.Shape.T / 2),
                            new(iy + item.Shape.W / 2, iz - item.Shape.T / 2),
                            new(iy + item.Shape.W / 2, iz + item.Shape.T / 2),
                            new(iy - item.Shape.W / 2, iz + item.Shape.T / 2)
                        ]
                        : LightHookPolygons.Circle(iy, iz, item.Shape.R, 32);
                    // Any kind other than "strap" is labelled as a cord.
                    string ropeLabel = UiTexts[item.Kind == "strap"
                        ? "LightHook.Ref.Strap"
                        : "LightHook.Ref.Cord"];
                    foreach (var t in LhkAlongX(outer, -lane, lane, ropeLabel, itemDanger, cut))
                    {
                        yield return t;
                    }
                }

                // The body box is drawn only when the body is known.
                if (model.Body is LightHookBody bodyP && bodyP.Known)
                {
                    (double x0, double x1, double y0, double y1, double halfDepth) = bodyP.Box;
                    // The pose's own body shift is used only in the "path" view.
                    double px = viewMode == "path" ? itemPose.Ay : 0;
                    double pz = viewMode == "path" ? itemPose.Az : 0;
                    // The box corners are placed relative to yF and zC, plus the pose shift and
                    // the path offset. The box is then extruded ±halfDepth along X. It is flagged
                    // on a "body" conflict, or on a hit when the body records one.
                    Point2D[] bodyP2 =
                    [
                        new(yF + x0 + px + dy, zC + y0 + pz + dz),
                        new(yF + x1 + px + dy, zC + y0 + pz + dz),
                        new(yF + x1 + px + dy, zC + y1 + pz + dz),
                        new(yF + x0 + px + dy, zC + y1 + pz + dz)
                    ];
                    foreach (var t in LhkAlongX(
                        bodyP2,
                        -halfDepth,
                        halfDepth,
                        UiTexts["LightHook.Ref.Body"],
                        conflicts.Contains("body") || (hitNow && bodyP.Hit != null),
                        cut))
                    {
                        yield return t;
                    }
                }
            }

            // Item space + the lift-up height the item needs to clear.
            if (cut is null && model.ItemUse && double.IsFinite(model.LiftUp))
            {
                // The needed-lift box lies in the plane x = 0. It spans from 2 before yF to 2 past
                // the tip, starts at the tip top and is LiftUp tall. It is drawn only without a
                // cut.
                double yLo = yF - 2, yHi = model.TipOuter + 2, zI = model.TipTop + dz;
                yield return (
                    [new(0, yLo + dy, zI), new(0, yHi + dy, zI),
                     new(0, yHi + dy, zI + model.LiftUp), new(0, yLo + dy, zI + model.LiftUp)],
                    true,
                    UiTexts.Format("LightHook.Ref.SpaceNeed", LhkMm(model.LiftUp)),
                    false,
                    false);

                // The available-space box is 1 wider on each side so its outline does not sit on
                // top of the needed box. It is flagged on an "itSpace" conflict.
                if (model.ItemSpace is double avail)
                {
                    yield return (
                        [new(0, yLo - 1 + dy, zI), new(0, yHi + 1 + dy, zI),
                         new(0, yHi + 1 + dy, zI + avail), new(0, yLo - 1 + dy, zI + avail)],
                        true,
                        UiTexts.Format("LightHook.Ref.SpaceAvailable", LhkMm(avail)),
                        conflicts.Contains("itSpace"),
                        false);
                }
            }

            // The S03 board-up room.
            if (cut is null && model.Style == "S03" && double.IsFinite(model.UpNeed))
            {
                // The board-up room spans from behind the board and return to past the flap, 4
                // further on each side. It rises from z = 0 and ignores the path offsets.
                double ya = -model.BoardThickness - model.ReturnThickness - 4;
                double yb = model.YIn + model.FlapThickness + 4;
                yield return (
                    [new(0, ya, 0), new(0, yb, 0), new(0, yb, model.UpNeed), new(0, ya, model.UpNeed)],
                    true,
                    UiTexts.Format("LightHook.Ref.UpNeed", LhkMm(model.UpNeed)),
                    false,
                    false);
                // The available room is 1 wider on each side than the needed room and is flagged
                // on an "up" conflict.
                if (model.UpAvailable is double upa)
                {
                    yield return (
                        [new(0, ya - 1, 0), new(0, yb + 1, 0),
                         new(0, yb + 1, upa), new(0, ya - 1, upa)],
                        true,
                        UiTexts.Format("LightHook.Ref.UpAvailable", LhkMm(upa)),
                        conflicts.Contains("up"),
                        false);
                }
            }

            // Parts in conflict: the plate on hole conflicts, hook parts while hit.
            bool plateConflict = conflicts.Contains("holeWeb")
                || conflicts.Contains("holeEdge")
                || conflicts.Contains("holeRoot");
            // Only parts in conflict are drawn. The plate is drawn on any hole conflict; hook,
            // gusset and fillet are drawn only during a hit.
            foreach (LightHookPart part in model.Parts)
            {
                // The is-pattern binds tighter than &&, so the tag test is evaluated first and
                // then combined with hitNow.
                bool partDanger = part.Tag == "plate"
                    ? plateConflict
                    : part.Tag is "hook" or "gusset" or "fillet" && hitNow;
                if (!partDanger)
                {
                    continue;
                }

                // Parts with Axis 'x' are extruded along X, and every other value uses Y. Every
                // part drawn here is marked as danger.
                var polys = part.Axis == 'x'
                    ? LhkAlongX(part.Outline, part.A0, part.A1, null, true, cut)
                    : LhkAlongY(part.Outline, part.A0, part.A1, null, true, cut);
                foreach (var poly in polys)
                {
                    // The path offset is added after extrusion, so cut sections move with the hook
                    // too.
                    yield return (LhkOffset(poly.Poly, dy, dz), poly.Closed, poly.Label, poly.Danger, poly.Over);
                }
            }
        }
    }
}
