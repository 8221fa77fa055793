/*
 * Builds the wireframe lines for a 3D preview of a knob or pull fitting and the parts around it.
 * KpBoxLines turns an axis-aligned box into face loops and edge segments. KpContextLines first
 * collects every surrounding part as a KnobPullPrism: board, holes, nuts, screws, washers, tool,
 * obstacles and finger. Each prism carries an optional label and an overlay of "strong" or
 * "danger". The pose from KnobPullParameterResolver.PathPose decides where moving parts sit. Every
 * prism is then expanded through KpPrismLines against the optional section plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The z1 parameter comes before z0. A valid box yields six entries: the bottom and top face
    /// loops flagged as surfaces, then four vertical edges flagged as non-surfaces.
    /// </summary>
    private static IEnumerable<(CadVector3[] Pts, bool Surface)> KpBoxLines(double x0, double y0, double x1, double y1, double z1, double z0)
    {
        // Zero or inverted extents, such as x1 == x0, yield nothing instead of a flat box.
        if (x1 <= x0 || y1 <= y0 || z1 <= z0)
        {
            yield break;
        }

        yield return (KpBoxFace(z0, x0, y0, x1, y1), true);
        yield return (KpBoxFace(z1, x0, y0, x1, y1), true);
        // The four corners are walked in loop order, and each one produces one vertical edge from
        // z0 to z1.
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        {
            yield return (new CadVector3[] { new(x, y, z0), new(x, y, z1) }, false);
        }
    }

    private static IEnumerable<(CadVector3[] Pts, bool Aux, string? Ref, string? Overlay, bool Surface)> KpContextLines(string viewMode, KnobPullModel model, int progress, KnobPullSectionPlane? cut)
    {
        // The "print" and "bare" modes show no context. A model without a pocket also yields
        // nothing, because nut heights are measured from the pocket's S.
        if (viewMode is "print" or "bare" || model.Pocket is not { } pocket)
        {
            yield break;
        }

        var path = viewMode == "path";
        // Outside "path" mode, the pose is always taken at progress 100, so parts appear in their
        // final positions.
        var pose = KnobPullParameterResolver.PathPose(model, path ? progress : 100);
        var hit = path && KnobPullParameterResolver.PathStateAt(model.Path, progress) == "hit";
        var tags = model.Conflicts;
        var prisms = new List<KnobPullPrism>();
        // Board thickness falls back to Chain.T when that value is finite, otherwise to 18.
        var boardT = model.Board?.T ?? (double.IsFinite(model.Chain.T) ? model.Chain.T : 18);

        var board = model.Board;
        if (board is not null)
        {
            // For a pull with Length 128, Fz 30 and Bz 20, the board spans halfX 84 and halfZ 35.
            // A knob uses HeadRMax + 20 on both axes.
            var halfX = model.Knob ? model.HeadRMax + 20 : model.Length / 2 + 20;
            var halfZ = model.Knob ? model.HeadRMax + 20 : Math.Max(model.Fz, model.Bz) / 2 + 20;
            prisms.Add(new KnobPullPrism([new(-halfX, -halfZ), new(halfX, -halfZ), new(halfX, halfZ), new(-halfX, halfZ)], 'y', -board.T, 0, UiTexts["KnobPull.Ref.Board"], null));

            foreach (var hole in model.Holes)
            {
                prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(hole.X, 0, hole.R, 36), 'y', -board.T, 0, UiTexts["KnobPull.Ref.Hole"], null));
            }

            // The radius of a new hole is half the screw's D, or half the board's Dh, plus 0.25,
            // with a minimum of 0.5. For example, D 4 gives 2.25.
            foreach (var position in model.Positions.Where(KpNeedsNewHole))
            {
                prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(position.X, 0, Math.Max(0.5, (model.Screw?.D ?? board.Dh) / 2 + 0.25), 36), 'y', -board.T, 0, UiTexts["KnobPull.Ref.NewHole"], "strong"));
            }
        }

        foreach (var position in model.Positions)
        {
            var nut = model.Nut;
            if (nut is not null && pose.Nut.TryGetValue(position.Id, out var nutPose) && nutPose.On)
            {
                var offset = nutPose.Offset;
                var dy = pose.Dy;
                // The hexagon is shifted outward along Phi by the nut's pose offset.
                var hex = KnobPullPolygons.Move(KnobPullPolygons.Hex(nut.Sf, position.Phi, nut.E), position.X + Math.Cos(position.Phi) * offset, Math.Sin(position.Phi) * offset);
                // A displaced nut counts as danger on a hit with no tool, even when no conflict
                // tag is present.
                var nutDanger = KpConflict(tags, "pocket", position.Id) || KpConflict(tags, "slot", position.Id) || (hit && pose.Tool is null && offset > 1e-6);
                // Only the first position carries the label, so each part is named once in the
                // view.
                prisms.Add(new KnobPullPrism(hex, 'y', pocket.S + dy, pocket.S + nut.M + dy, position.Id == model.Positions[0].Id ? UiTexts["KnobPull.Ref.Nut"] : null, nutDanger ? "danger" : null));
            }

            if (model.Chain.Known && model.Screw is { } screw)
            {
                var screwPose = pose.Screw.GetValueOrDefault(position.Id);
                if (screwPose is not null)
                {
                    var screwDanger = KpConflict(tags, "hole", position.Id) || KpConflict(tags, "thread", null) || KpConflict(tags, "chan", null) || (hit && pose.Tool is null);
                    prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(position.X, 0, screw.D / 2, 24), 'y', screwPose.Head, screwPose.Tip, position.Id == model.Positions[0].Id ? UiTexts["KnobPull.Ref.Screw"] : null, screwDanger ? "danger" : null));
                    // The screw head is a wider disc spanning K below the head position.
                    prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(position.X, 0, screw.Dk / 2, 32), 'y', screwPose.Head - screw.K, screwPose.Head, null, screwDanger ? "danger" : null));
                    // A washer needs all three dimensions, a thickness above the tolerance, and a
                    // seated screw. It sits directly under the board underside.
                    if (model.Washer is { W: { } thickness, Wo: { } washerOuter, Wi: { } washerInner } && thickness > SplitCollarAxisRotationTolerance && screwPose.Seated)
                    {
                        prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(position.X, 0, washerOuter / 2, 32), 'y', -boardT - thickness, -boardT, position.Id == model.Positions[0].Id ? UiTexts["KnobPull.Ref.Washer"] : null, null));
                        prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(position.X, 0, washerInner / 2, 24), 'y', -boardT - thickness, -boardT, null, null));
                    }
                }
            }
        }

        if (path && pose.Tool is { } tool)
        {
            foreach (var (part, radius, from, to) in KnobPullParameterResolver.ToolSegments(model, tool))
            {
                // Segment distances are measured downward from the board underside, so "from" and
                // "to" become -boardT - to up to -boardT - from.
                prisms.Add(new KnobPullPrism(KnobPullPolygons.Circle(tool.X, 0, radius, 32), 'y', -boardT - to, -boardT - from, part == "bit" ? UiTexts["KnobPull.Ref.Tool"] : null, hit ? "danger" : null));
            }
        }

        var environment = model.Environment;
        foreach (var (_, _, _, count, start) in KnobPullParameterResolver.ObstaclesOf(model))
        {
            // Obstacle depth defaults to 1.5 and is capped at 400 when extruded.
            var limit = environment.Limit ?? 1.5;
            var label = environment.Depth.HasValue
                ? UiTexts["KnobPull.Ref.Obstacle"]
                : environment.Through ? UiTexts["KnobPull.Ref.ObstacleThrough"] : UiTexts["KnobPull.Ref.ObstacleUnknown"];
            var halfZ = model.Knob ? model.HeadRMax : model.Fz / 2 + 5;
            // Width is count * 1.5 starting at start. For example, count 4 and start 10 give x
            // from 10 to 16.
            CadVector2[] outline = [new(start, -halfZ), new(start + count * 1.5, -halfZ), new(start + count * 1.5, halfZ), new(start, halfZ)];
            prisms.Add(new KnobPullPrism(outline, 'y', -boardT - Math.Min(limit, 400), -boardT, label, path && hit ? "danger" : null));
        }

        // In path mode, the finger appears only while the pose reports one.
        if (model.FingerUse && model.Finger is { } finger && (!path || pose.Finger is not null))
        {
            var fingerOverlay = KpConflict(tags, "finger", null) ? "danger" : null;
            if (model.Knob)
            {
                // For a knob, the finger is a quad rotated by the finger angle. It runs radially
                // from the tip radius plus reach out to Rh + 6 and is extruded in y from Hb - Ft
                // up to Hb.
                var angle = KnobPullParameterResolver.FingerAngle(model);
                var reach = path ? pose.Finger?.Fr ?? 0 : 0;
                var inner = finger.RTip + reach;
                var outer = finger.Rh + 6;
                var ca = Math.Cos(angle);
                var sa = Math.Sin(angle);
                var halfWidth = finger.Fw / 2;
                prisms.Add(new KnobPullPrism([KpRotate(inner, -halfWidth, ca, sa), KpRotate(outer, -halfWidth, ca, sa), KpRotate(outer, halfWidth, ca, sa), KpRotate(inner, halfWidth, ca, sa)], 'y', model.Hb - finger.Ft, model.Hb, UiTexts["KnobPull.Ref.Finger"], fingerOverlay));
            }
            else if (double.IsFinite(finger.YBottom))
            {
                // For a pull, the finger is extruded along z, reaching 30 below its top.
                var top = path ? pose.Finger?.Z ?? -model.Bz / 2 + finger.Fd : -model.Bz / 2 + finger.Fd;
                CadVector2[] outline = [new(-finger.HalfWidth, finger.YBottom), new(finger.HalfWidth, finger.YBottom), new(finger.HalfWidth, finger.YTop), new(-finger.HalfWidth, finger.YTop)];
                prisms.Add(new KnobPullPrism(outline, 'z', top - 30, top, UiTexts["KnobPull.Ref.Finger"], fingerOverlay));
            }
        }

        // Prisms are expanded only after all of them are collected, so lines come out in the order
        // the prisms were added.
        foreach (var prism in prisms)
        {
            foreach (var line in KpPrismLines(prism, cut))
            {
                yield return line;
            }
        }

        // The free-space rectangle is drawn only when there is no section cut. It is emitted as an
        // auxiliary, non-surface loop at the space distance below the board.
        if (cut is null && environment.Sb is { } space)
        {
            var spaceX = model.Knob ? model.HeadRMax + 10 : model.Length / 2 + 10;
            var spaceZ = model.Knob ? model.HeadRMax + 10 : model.Fz / 2 + 10;
            var y = -boardT - space;
            CadVector3[] corners = [new(-spaceX, y, -spaceZ), new(spaceX, y, -spaceZ), new(spaceX, y, spaceZ), new(-spaceX, y, spaceZ)];
            yield return (corners, true, UiTexts.Format("KnobPull.Ref.Space", KpMm(space)), null, false);
        }
    }
}
