/*
 * Builds the 3D polylines the CAD view draws for a shim wedge model: contact geometry taken from a
 * ShimWedgeContact, and labelled reference outlines for the foot, the ground and an obstacle. Both
 * methods lazily yield tuples of points plus a closed flag, and the reference version also carries
 * an optional UI label and tone string. The lift value is passed to the foot helpers so that the
 * drawn geometry follows the raised foot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Document;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using ClipperPathD = System.Collections.Generic.List<Clipper2Lib.PointD>;
using ClipperPathsD = System.Collections.Generic.List<System.Collections.Generic.List<Clipper2Lib.PointD>>;
using TorviNia.Importing;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using PriraFen.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Segments become open two-point lines, points become closed 12-vertex markers, and faces
    /// become closed outlines mapped through ShimWedgeFootPoint.
    /// </summary>
    private static IEnumerable<(CadVector3[] Points, bool Closed)> ShimWedgeContactLines(ShimWedgeModel model, ShimWedgeContact contact, double lift)
    {
        var ft = model.Foot;
        // The foot helpers need a ready foot, so an unready foot yields no contact lines at all.
        if (!ft.Ready) yield break;

        foreach (ShimWedgeContactSegment segment in contact.RealSegments)
        {
            yield return (new[]
            {
                new CadVector3(segment.A.X, segment.A.Y, ShimWedgeFootZ(ft, lift, segment.A.X)),
                new CadVector3(segment.B.X, segment.B.Y, ShimWedgeFootZ(ft, lift, segment.B.X)),
            }, false);
        }

        // Marker radius scales with the part: with L=100 and W=40 it is 100/80=1.25, and small
        // parts are clamped to 0.4.
        double r = Math.Max(0.4, Math.Max(model.L, model.W) / 80d);
        foreach (ShimWedgeContactPoint pt in contact.RealPoints)
        {
            // The indices 0 to 11 are passed to ShimWedgeContactMarker, and the closed flag joins
            // the last vertex back to the first.
            yield return (Enumerable.Range(0, 12).Select(i => ShimWedgeContactMarker(ft, lift, pt, r, i)).ToArray(), true);
        }

        foreach (var face in contact.RealFaces)
        {
            yield return (face.Item1.Select(p => ShimWedgeFootPoint(ft, lift, p)).ToArray(), true);
        }
    }

    private static IEnumerable<(CadVector3[] Points, bool Closed, string Label, string Tone)> ShimWedgeReferenceLines(ShimWedgeModel model, double lift)
    {
        var ft = model.Foot;
        double halfWidth = model.W / 2d;

        if (ft.Use && ft.Ready)
        {
            // Converts degrees to radians, so 90 becomes π/2.
            double beta = ft.Beta.Value * Math.PI / 180d;
            double cb = Math.Cos(beta);
            double sb = Math.Sin(beta);
            double depth = 6d;
            double x0 = ft.X.Value;
            double y0 = ft.Y.Value;
            double h = ft.H.Value + lift;
            string contactState = model.Contact?.State;
            // The danger tone marks interf, air or off states; a null Contact gives a null state
            // and no tone.
            string tone = contactState == "interf" || contactState == "air" || contactState == "off" ? "danger" : null;
            CadVector3[] bottom = ShimWedgeFootOutline(ft, cb, sb, x0, y0, h, 0d);
            CadVector3[] top = ShimWedgeFootOutline(ft, cb, sb, x0, y0, h, depth);
            // Only the bottom outline carries the label, so the foot is named once.
            yield return (bottom, true, UiTexts["ShimWedge.Ref.Foot"], tone);
            yield return (top, true, null, tone);
            // Draws about four vertical edges: 16 outline points give step 4, for indices 0, 4, 8
            // and 12. This indexes top[i] by bottom positions, so both outlines are expected to
            // have the same length.
            int step = Math.Max(1, bottom.Length / 4);
            for (int i = 0; i < bottom.Length; i += step)
            {
                yield return (new[] { bottom[i], top[i] }, false, null, tone);
            }
        }
        else if (ft.Use && ft.X is double x && ft.Y is double y && ft.H is double z)
        {
            // With L=60 the cross arm is 2; any length below 30 gives 1.
            double arm = Math.Max(1d, model.L / 30d);
            string missing = string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], ShimWedgeContacts.Missing(ft).Select(k => UiTexts["ShimWedge.Arg." + k]));
            yield return (new[] { new CadVector3(x - arm, y, z), new CadVector3(x + arm, y, z) }, false, UiTexts.Format("ShimWedge.Ref.FootPartial", new object[] { missing }), "strong");
            yield return (new[] { new CadVector3(x, y - arm, z), new CadVector3(x, y + arm, z) }, false, null, "strong");
        }

        var ground = model.Ground;
        // The ground rectangle lies at z=0 and extends a margin past the length and half-width;
        // with L=100 the margin is 15.
        if (ground != null && ground.Use && ground.State == "face")
        {
            double margin = Math.Max(6d, model.L * 0.15);
            yield return (new[]
            {
                new CadVector3(-margin, -halfWidth - margin, 0d),
                new CadVector3(model.L + margin, -halfWidth - margin, 0d),
                new CadVector3(model.L + margin, halfWidth + margin, 0d),
                new CadVector3(-margin, halfWidth + margin, 0d),
            }, true, UiTexts["ShimWedge.Ref.Ground"], null);
        }

        if (model.Obstacle is { } obstacle)
        {
            // The side offset with W=40 is 20+12=32.
            double side = halfWidth + Math.Max(6d, model.W * 0.3);
            bool hitsObstacle = model.Path != null && model.Path.Hits.Any(hit => hit.Key == "ob");
            // Item1 and Item2 are used as x bounds and Item3 as the height of two side walls.
            yield return (new[]
            {
                new CadVector3(obstacle.Item1, -side, 0d),
                new CadVector3(obstacle.Item1, -side, obstacle.Item3),
                new CadVector3(obstacle.Item2, -side, obstacle.Item3),
                new CadVector3(obstacle.Item2, -side, 0d),
            }, true, UiTexts["ShimWedge.Ref.Obstacle"], hitsObstacle ? "danger" : null);
            yield return (new[]
            {
                new CadVector3(obstacle.Item1, side, 0d),
                new CadVector3(obstacle.Item1, side, obstacle.Item3),
                new CadVector3(obstacle.Item2, side, obstacle.Item3),
                new CadVector3(obstacle.Item2, side, 0d),
            }, true, null, null);
            // These two lines join the wall tops across the width at each x bound.
            yield return (new[] { new CadVector3(obstacle.Item1, -side, obstacle.Item3), new CadVector3(obstacle.Item1, side, obstacle.Item3) }, false, null, null);
            yield return (new[] { new CadVector3(obstacle.Item2, -side, obstacle.Item3), new CadVector3(obstacle.Item2, side, obstacle.Item3) }, false, null, null);
        }
    }
}
