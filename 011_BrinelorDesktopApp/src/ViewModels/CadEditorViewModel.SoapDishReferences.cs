using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The soap dish guide outlines: soap top, soap bottom, four soap edges, counter, curb bottom
    /// and top, section flow, water level, feet, then conflicting parts. Any step is skipped when
    /// its data is missing.
    /// </summary>
    private static IEnumerable<(CadVector3[] Points, bool Closed, string? Label, bool Warning)> SoapDishReferences(
        SoapDishModel model, string viewMode, double cleanProgress)
    {
        // The print view shows no guide outlines at all, so the sequence is empty.
        if (viewMode == "print") yield break;
        // A soap pose exists only in the clean view and only when model.Two holds; every other
        // view draws the soap at the origin with no offset.
        var pose = viewMode == "clean" && model.Two ? model.CleanPose(cleanProgress) : null;
        CadVector3 soap = pose?.Soap ?? new CadVector3(0.0, 0.0, 0.0);
        var soapHit = pose != null ? model.CleanCheck?.SoapHit : null;
        // The soap outline is flagged as a warning when the clean check hit the soap within 1.5 of
        // the current clean progress; for example, a hit at 40 warns for progress from 38.5
        // through 41.5.
        bool soapWarning = soapHit != null && Math.Abs(soapHit.Progress - cleanProgress) <= 1.5;
        CadVector2[] polygon = model.SoapPolygon(soap.X, soap.Y);
        // z1 is z0 plus the soap thickness, so the top and bottom outlines stay SoapT apart at
        // any pose.
        double z0 = model.SoapBottom + soap.Z;
        double z1 = z0 + model.SoapT;
        yield return (polygon.Select(p => new CadVector3(p.X, p.Y, z0)).ToArray(), Closed: true, UiTexts["SoapDish.Ref.Soap"], soapWarning);
        yield return (polygon.Select(p => new CadVector3(p.X, p.Y, z1)).ToArray(), Closed: true, null, soapWarning);
        // Samples four evenly spaced points of the soap polygon as vertical edges; with 40 points
        // they are indices 0, 10, 20 and 30. A polygon with fewer than four points repeats some
        // of them.
        for (int edge = 0; edge < 4; edge++)
        {
            CadVector2 cadVector = polygon[edge * polygon.Length / 4];
            yield return ([new CadVector3(cadVector.X, cadVector.Y, z0), new CadVector3(cadVector.X, cadVector.Y, z1)], Closed: false, null, soapWarning);
        }
        if (model.Drain)
        {
            // The counter extends 10 past the half width on both sides and 10 past Hd at the back.
            double u0 = 0.0 - model.Hw - 10.0;
            double u1 = model.Hw + 10.0;
            // Without a site the front edge is placed past the spout: for example Hd 50 and a
            // spout length of 12 give -87. A negative spout length counts as zero.
            double frontEdge = model.Site?.VEdge ?? (0.0 - model.Hd - Math.Max(model.SpoutLength, 0.0) - 25.0);
            yield return ([new CadVector3(u0, frontEdge, 0.0), new CadVector3(u1, frontEdge, 0.0), new CadVector3(u1, model.Hd + 10.0, 0.0), new CadVector3(u0, model.Hd + 10.0, 0.0)],
                Closed: true, UiTexts["SoapDish.Ref.Counter"], Warning: false);
            SoapDishSite? site = model.Site;
            // Without a site, or with a curb height of zero or less, both curb outlines are
            // skipped and the sequence goes on to the section flow. The curb reuses the counter's
            // u range.
            if (site != null && site.CurbHeight > 0.0)
            {
                double c0 = site.VEdge, c1 = site.VEdge + site.CurbThickness;
                yield return (Curb(0.0), Closed: true, UiTexts["SoapDish.Ref.Curb"], Warning: false);
                yield return (Curb(site.CurbHeight), Closed: true, null, Warning: false);
                CadVector3[] Curb(double z) => [new(u0, c0, z), new(u1, c0, z), new(u1, c1, z), new(u0, c1, z)];
            }
            // The flow line is drawn only in the section view.
            if (viewMode == "section")
            {
                double length = model.Slope.Length;
                // Each flow point sits 0.3 above the floor or sill it follows and runs from the
                // back of the slope, through the front and the sill, to the spout tip when there
                // is one.
                List<CadVector3> flow =
                [
                    new CadVector3(model.Uo, length / 2.0, model.FloorAt(length / 2.0) + 0.3),
                    new CadVector3(model.Uo, (0.0 - length) / 2.0, model.FloorAt((0.0 - length) / 2.0) + 0.3),
                    new CadVector3(model.Uo, 0.0 - model.Hd, model.ZSill + 0.3)
                ];
                if (model.Spout is { } spout)
                    flow.Add(new CadVector3(model.Uo, spout.VTip, spout.ZTip + 0.3));
                yield return (flow.ToArray(), Closed: false, UiTexts["SoapDish.Ref.Flow"], Warning: false);
            }
        }
        // A cavity outline needs at least three points to form a closed water surface; with fewer
        // the water and feet steps are skipped.
        if (model.Capacity is { } capacity && model.Level is double level && model.CavityOutline.Length > 2)
        {
            // The water is drawn no higher than the overflow height, and the outline is flagged as
            // a warning when the level goes above it.
            double z = Math.Min(level, capacity.OverflowZ);
            yield return (model.CavityOutline.Select(p => new CadVector3(p.X, p.Y, z)).ToArray(), Closed: true, UiTexts["SoapDish.Ref.Water"], level > capacity.OverflowZ);
            // Feet under the water are outlined at the water surface.
            foreach (SoapDishFoot foot in model.Feet.Where(f => f.Length > 0.2 && z > f.Bottom))
                yield return (foot.Polygon.Select(p => new CadVector3(p.X, p.Y, z)).ToArray(), Closed: true, null, Warning: false);
        }
        // A conflict that has no matching parts produces nothing.
        foreach (SoapDishConflict conflict in model.Conflicts)
        {
            foreach (SoapDishPart part in model.MemberParts(conflict.Role).Where(p => p.Tag == conflict.Tag))
            {
                // Only parts of the soapSupport role follow the soap pose; all other parts are
                // drawn where they stand.
                CadVector3 move = conflict.Role == "soapSupport" && pose != null ? pose.Support : new CadVector3(0.0, 0.0, 0.0);
                yield return (part.Outer.Select(p => new CadVector3(p.X + move.X, p.Y + move.Y, part.A0 + move.Z)).ToArray(), Closed: true, null, Warning: true);
                yield return (part.Outer.Select(p => new CadVector3(p.X + move.X, p.Y + move.Y, part.A1 + move.Z)).ToArray(), Closed: true, null, Warning: true);
            }
        }
    }
}
