/*
 * Builds the wire-frame reference overlay for a picture-frame model as a lazy stream of polylines,
 * each carrying a closed flag, an optional label, an optional style and a fill flag.
 * PictureFrameOverlay reads the model's dims, references and status and emits the photo and sheet,
 * the hardware screws and nuts, and then either the wall or the desk references. Every point goes
 * through PictureFramePoint with a per-part offset that comes from the explode layout or the path
 * pose. The two cylinder helpers draw screws as end rings plus side lines.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>Drawing overlay: photo, sheet, screws, nuts and the wall or desk references.</summary>
    private static IEnumerable<(CadVector3[] Points, bool Closed, string? Label, string? Style, bool Fill)> PictureFrameOverlay(PictureFrameModel model, string viewMode, int progress)
    {
        // Without typed dims and references nothing is yielded, so callers get an empty sequence
        // rather than an error.
        if (model.Dims is not PictureFrameDims d || model.References is not PictureFrameReferences r) yield break;
        // A pose is only looked up in "path" view when the model has a path; in every other view
        // parts use their explode offset or stay in place.
        IReadOnlyDictionary<string, (double dY, double dX, double dZ, bool Hidden)>? pose = viewMode == "path" && model.Path is not null ? PictureFramePaths.Pose(model, progress) : null;
        bool explode = viewMode == "explode";
        (PictureFrameBox? photo, PictureFrameBox? sheet, IReadOnlyList<PictureFrameBox> glass, string tag) = PictureFramePaths.ReferenceBoxes(model);
        // Status["fit"] drives the "danger" style of both the photo box and the sheet outline.
        bool sheetBad = model.Status["fit"].State == "bad";

        (double, double, double) PartMove(string part, (double, double, double) apart)
        {
            if (explode) return apart;
            return pose is not null && pose.TryGetValue(part, out var p) ? (p.Item1, p.Item2, p.Item3) : (0.0, 0.0, 0.0);
        }

        if (photo is not null)
        {
            var photoMove = PartMove("photo", (0.0, 0.0, 8.0));
            // The ring is a round rectangle with zero radius, evaluated at a given depth so the
            // same outline serves both the front and the back faces.
            CadVector3[] Ring(double z) => PictureFrameRoundRect(photo.X0, photo.X1, photo.Y0, photo.Y1, 0).Select(p => PictureFramePoint(p.Item1, p.Item2, z, photoMove)).ToArray();
            CadVector3[] front = Ring(photo.Z0);
            CadVector3[] back = Ring(photo.Z1);
            string style = sheetBad ? "danger" : "sheet";
            // Only the front ring is labelled; the label shows width, height and depth, and tag
            // "pm" picks the measured-photo text.
            yield return (front, true, UiTexts.Format(tag == "pm" ? "PictureFrame.Ref.PhotoMeasured" : "PictureFrame.Ref.Photo", PfgMm(photo.X1 - photo.X0), PfgMm(photo.Y1 - photo.Y0), PfgMm3(photo.Z1 - photo.Z0)), style, false);
            yield return (back, true, null, style, false);
            for (int i = 0; i < 4; i++)
            {
                // Picks four evenly spaced ring indices to join front and back; with 20 ring
                // points k is 0, 5, 10 and 15.
                int k = i * front.Length / 4;
                yield return (new[] { front[k], back[k] }, false, null, sheetBad ? "danger" : null, false);
            }
        }
        if (sheet is not null)
        {
            // The sheet uses the "photo" part move, so it explodes and follows the path together
            // with the photo.
            var sheetMove = PartMove("photo", (0.0, 0.0, 8.0));
            CadVector3[] outline = PictureFrameRoundRect(sheet.X0, sheet.X1, sheet.Y0, sheet.Y1, 0).Select(p => PictureFramePoint(p.Item1, p.Item2, sheet.Z0, sheetMove)).ToArray();
            yield return (outline, true, UiTexts["PictureFrame.Ref.Sheet"], sheetBad ? "danger" : null, false);
        }
        PictureFrameRefGroup hw = r.Hw;
        if (hw.Use)
        {
            bool screwBad = model.Fast.State == "bad";
            // Each screw size comes from the hardware group only when it is Ok and holds a double.
            // Otherwise it is derived from Hd: for Hd = 3.4 this gives a shank of 3.0 and a head
            // of 4.8, with head height 1.3 and length 10.
            double sd = hw.Ok && hw["sd"] is double ssd ? ssd : d.Hd - 0.4;
            double hD = hw.Ok && hw["hD"] is double hhD ? hhD : d.Hd + 1.4;
            double hH = hw.Ok && hw["hH"] is double hhH ? hhH : 1.3;
            double l = hw.Ok && hw["L"] is double ll ? ll : 10;
            // The shank runs from backY - l up to backY and the head from backY to backY + hH, so
            // the head sits on the back face.
            double backY = d.YKt - d.Cb;
            var screwPose = PartMove("screw", (0.0, 26.0, 0.0));
            // Only the first piece yielded across both screws gets a label, so the screw text
            // appears once.
            bool first = true;
            foreach (int dir in new[] { 1, -1 })
            {
                // dir 1 and -1 mirror the two screws to x = +Xs and x = -Xs.
                double x = dir * d.Xs;
                foreach (var (points, barrel) in PictureFrameCylinderY(x, d.Zs, sd / 2, backY - l, backY, screwPose))
                {
                    // The label says whether all screw values are known or some are still unknown.
                    yield return (points, barrel, first ? UiTexts[hw.All ? "PictureFrame.Ref.Screw" : "PictureFrame.Ref.ScrewUnknown"] : null, screwBad ? "danger" : null, false);
                    first = false;
                }
                foreach (var (points, barrel) in PictureFrameCylinderY(x, d.Zs, hD / 2, backY, backY + hH, screwPose))
                {
                    yield return (points, barrel, null, screwBad ? "danger" : null, false);
                }
            }
            var nut = PartMove("nut", (0.0, 0.0, 24.0));
            bool nutFirst = true;
            foreach (var b in glass)
            {
                double cx = (b.X0 + b.X1) / 2;
                double cz = (b.Z0 + b.Z1) / 2;
                // Each nut is centred on its glass box in X and Z, with a radius of half the box's
                // Z extent.
                double rr = (b.Z1 - b.Z0) / 2;
                CadVector3[] NutRing(double y) => Enumerable.Range(0, 8).Select(i =>
                {
                    double a = System.Math.PI * 2 * i / 8;
                    // Even indices use the full radius and odd ones 0.36 of it, so the 8 points
                    // form a four-pointed star outline.
                    double rad = i % 2 == 0 ? rr : rr * 0.36;
                    return PictureFramePoint(cx + System.Math.Cos(a) * rad, y, cz + System.Math.Sin(a) * rad, nut);
                }).ToArray();
                // Nuts take the fastener state for their style, like the screws, and the two rings
                // sit at the box's Y0 and Y1 faces.
                yield return (NutRing(b.Y0), true, nutFirst ? UiTexts["PictureFrame.Ref.Nut"] : null, screwBad ? "danger" : null, false);
                nutFirst = false;
                yield return (NutRing(b.Y1), true, null, screwBad ? "danger" : null, false);
            }
        }
        if (!d.Desk)
        {
            var wallMove = explode ? (0.0, 0.0, 0.0) : PartMove("wall", (0.0, 0.0, 0.0));
            if (r.Wall && !explode)
            {
                // The wall rectangle reaches 25 beyond the frame's half width and 30 beyond its
                // half height in the wall plane ZW.
                double hx = d.Wo / 2 + 25, hy = d.Ho / 2 + 30;
                yield return (new[] { PictureFramePoint(-hx, -hy, d.ZW, wallMove), PictureFramePoint(hx, -hy, d.ZW, wallMove), PictureFramePoint(hx, hy, d.ZW, wallMove), PictureFramePoint(-hx, hy, d.ZW, wallMove) }, true, UiTexts["PictureFrame.Ref.Wall"], model.Status["mount"].State == "bad" ? "danger" : null, false);
            }
            // Wall screws are drawn only when the wall-screw check returns state "ok", and never
            // in explode view.
            if (!explode && PictureFrameMountChecks.WallScrew(model) is { State: "ok" } ws)
            {
                bool wallBad = model.Mount?.WallState == "bad";
                bool shown = false;
                foreach (int dir in new[] { 1, -1 })
                {
                    // The screws sit D further out than Kx on each side, mirrored like the frame
                    // screws.
                    double x = dir * (d.Kx + ws.D);
                    // The shank runs from ZW - Lu to ZW + 4, so it passes 4 beyond the wall plane.
                    foreach (var (points, barrel) in PictureFrameCylinderZ(x, ws.Yf, ws.Rs, d.ZW - ws.Lu, d.ZW + 4, wallMove))
                    {
                        yield return (points, barrel, !shown ? UiTexts["PictureFrame.Ref.WallScrew"] : null, wallBad ? "danger" : null, false);
                        shown = true;
                    }
                    // The head takes the HH length just in front of the shank, ending at ZW - Lu.
                    foreach (var (points, barrel) in PictureFrameCylinderZ(x, ws.Yf, ws.Rh, d.ZW - ws.Lu - ws.HH, d.ZW - ws.Lu, wallMove))
                    {
                        yield return (points, barrel, null, wallBad ? "danger" : null, false);
                    }
                }
            }
        }
        else
        {
            if (r.Desk.Ok && !explode)
            {
                // The null-forgiving reads rely on Desk.Ok being checked first; the bump is offset
                // from Yf along Y.
                double dy0 = d.Yf + r.Desk.Y0!.Value;
                double dy1 = d.Yf + r.Desk.Y1!.Value;
                double h = r.Desk.H!.Value;
                double inset = d.Lb / 2;
                // The bump is a filled rectangle at height h plus a matching filled one at zero,
                // spanning half of Lb on each side. These points are built directly, so no pose or
                // explode offset applies to them.
                yield return (new[] { new CadVector3(-inset, dy0, h), new CadVector3(inset, dy0, h), new CadVector3(inset, dy1, h), new CadVector3(-inset, dy1, h) }, true, UiTexts.Format("PictureFrame.Ref.DeskBump", PfgMm(h)), null, true);
                yield return (new[] { new CadVector3(-inset, dy0, 0), new CadVector3(inset, dy0, 0), new CadVector3(inset, dy1, 0), new CadVector3(-inset, dy1, 0) }, true, null, null, true);
            }
            if (r.Centre is { Use: true, Ok: true } c && !explode)
            {
                // The centre marker follows the "mount" pose entry directly instead of PartMove;
                // explode is already excluded here.
                var centrePose = pose is not null && pose.TryGetValue("mount", out var mp) ? (mp.Item1, mp.Item2, mp.Item3) : (0.0, 0.0, 0.0);
                // s is the half-length of each arm of the three-axis cross drawn at (0, Y, Z).
                double s = 3;
                bool centreBad = model.Mount?.Centre?.State == "out";
                yield return (new[] { PictureFramePoint(-s, c.Y, c.Z, centrePose), PictureFramePoint(s, c.Y, c.Z, centrePose) }, false, UiTexts["PictureFrame.Ref.Centre"], centreBad ? "danger" : null, false);
                yield return (new[] { PictureFramePoint(0, c.Y - s, c.Z, centrePose), PictureFramePoint(0, c.Y + s, c.Z, centrePose) }, false, null, centreBad ? "danger" : null, false);
                yield return (new[] { PictureFramePoint(0, c.Y, c.Z - s, centrePose), PictureFramePoint(0, c.Y, c.Z + s, centrePose) }, false, null, centreBad ? "danger" : null, false);
            }
        }
    }

    // A screw along Y (axis at x, z) from y0 to y1: its two end circles (closed) and four side lines, moved with the part.
    private static IEnumerable<(CadVector3[] Points, bool Closed)> PictureFrameCylinderY(
        double x, double z, double r, double y0, double y1, (double, double, double) move)
    {
        // Points lie on a circle of radius r around the axis at (x, z), offset by the part move.
        CadVector3 At(double a, double y) => PictureFramePoint(x + System.Math.Cos(a) * r, y, z + System.Math.Sin(a) * r, move);
        // Each end ring has 24 points, one every 15 degrees.
        CadVector3[] Ring(double y) => Enumerable.Range(0, 24).Select(i => At(System.Math.PI * 2 * i / 24, y)).ToArray();
        yield return (Ring(y0), true);
        yield return (Ring(y1), true);
        // Four side lines at 0, 90, 180 and 270 degrees link the two rings; they are yielded as
        // open.
        for (int i = 0; i < 4; i++)
            yield return (new[] { At(System.Math.PI / 2 * i, y0), At(System.Math.PI / 2 * i, y1) }, false);
    }

    // The same screw along Z (axis at x, y) from z0 to z1.
    private static IEnumerable<(CadVector3[] Points, bool Closed)> PictureFrameCylinderZ(
        double x, double y, double r, double z0, double z1, (double, double, double) move)
    {
        // The same construction with the circle in the X-Y plane around (x, y).
        CadVector3 At(double a, double z) => PictureFramePoint(x + System.Math.Cos(a) * r, y + System.Math.Sin(a) * r, z, move);
        CadVector3[] Ring(double z) => Enumerable.Range(0, 24).Select(i => At(System.Math.PI * 2 * i / 24, z)).ToArray();
        yield return (Ring(z0), true);
        yield return (Ring(z1), true);
        for (int i = 0; i < 4; i++)
            yield return (new[] { At(System.Math.PI / 2 * i, z0), At(System.Math.PI / 2 * i, z1) }, false);
    }

    // A frame point shifted by its part's move (the explode offset or the path pose).
    private static CadVector3 PictureFramePoint(double x, double y, double z, (double, double, double) move)
        => new(x + move.Item1, y + move.Item2, z + move.Item3);
}
