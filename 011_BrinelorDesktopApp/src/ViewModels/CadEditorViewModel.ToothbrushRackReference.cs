/*
 * Builds the wireframe reference geometry for the toothbrush rack preview as a lazily produced
 * sequence of polylines. Each polyline carries four flags: whether it is closed, an optional
 * label, a danger flag, and whether it belongs to the current brush. ToothbrushRackReference draws
 * each laid-out brush's handle sections and head as boxes through TbrBox, shifted by pull or clean
 * poses. It then adds the counter plane, the optional ceiling, drip catch and tray levels, section
 * drip lines and conflict outlines. Nothing is produced in "print" view or when the model has no
 * layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Extrudes a 2D ring from z0 to z1, shifted by move. Only the bottom ring keeps the label.
    /// Four vertical edges sit at indexes i*Count/4, so a 24-point ring uses points 0, 6, 12 and
    /// 18.
    /// </summary>
    private static IEnumerable<(CadVector3[] Ring, bool Closed, string? Label, bool Danger, bool Current)> TbrBox(
        IReadOnlyList<CadVector2> ring, double z0, double z1, string? label, bool danger, bool current, CadVector3 move)
    {
        CadVector3 At(CadVector2 p, double z) => new CadVector3(p.X + move.X, p.Y + move.Y, z + move.Z);
        yield return (ring.Select(p => At(p, z0)).ToArray(), true, label, danger, current);
        yield return (ring.Select(p => At(p, z1)).ToArray(), true, null, danger, current);
        for (int i = 0; i < 4; i++)
        {
            var corner = ring[i * ring.Count / 4];
            yield return (new[] { At(corner, z0), At(corner, z1) }, false, null, danger, current);
        }
    }

    public static IEnumerable<(CadVector3[] Ring, bool Closed, string? Label, bool Danger, bool Current)> ToothbrushRackReference(
        string viewMode, ToothbrushRackModel model, int progress, string current)
    {
        if (viewMode == "print" || model.Layout == null) yield break;
        double hw = model.Hw, hd = model.Hd;
        var o = new CadVector3(0, 0, 0);
        // Set only in clean view with a tray. Every brush then uses this same value as its pull
        // progress, so all brushes move together.
        double? brushProgress = viewMode == "clean" && model.Tray != null ? model.CleanPose(progress).BrushProgress : null;
        // Holes named by duplicate-hole conflicts, with null ids dropped and ordinal matching.
        // Their brushes are drawn as dangerous.
        var duplicateHoles = model.Conflicts.Where(x => x.Tag == "duplicate-hole")
            .SelectMany(x => x.Holes ?? Array.Empty<string>()).OfType<string>().ToHashSet(StringComparer.Ordinal);
        foreach (var p in model.Layout.Points)
        {
            // Skips points that have no slot, an unused slot, or a NaN or infinite length.
            if (!model.Slots.TryGetValue(p.Id, out var slot) || !slot.Use || !double.IsFinite(slot.Length)) continue;
            bool isCurrent = p.Id == current;
            // The current brush in pull view follows its own pull pose. In clean view every brush
            // follows the shared clean progress. Otherwise brushes stay at the origin offset.
            var top = viewMode == "pull" && isCurrent ? model.PullPose(p.Id, progress).Move
                : brushProgress is { } bp ? model.PullPose(p.Id, bp).Move : o;
            bool danger = duplicateHoles.Contains(p.Id);
            // Flags danger within 1.5 progress units of the recorded hit. For example, a hit at 40
            // marks progress values 39 through 41.
            if (!danger && viewMode == "pull" && isCurrent && model.Pull.TryGetValue(p.Id, out var pu) && pu.Hit != null)
                danger = Math.Abs(pu.Hit.Progress - progress) <= 1.5;
            // Handle sections cover only the length below the head, because the head is drawn
            // separately above them.
            var sections = ToothbrushRackParameterResolver.HandleSections(slot, slot.Length - (slot.Head?.Height ?? 0));
            bool first = true;
            foreach (var s in sections)
            {
                var poly = ToothbrushRackParameterResolver.ShapePolygon(s.Shape, p.X, p.Y, 24);
                // Only the first section gets the brush label. Later sections are labelled as an
                // extension, as a rotation envelope, or not at all.
                string? label = first ? UiTexts.Format("ToothbrushRack.Ref.Brush", new object[] { model.LabelOf(p.Id) })
                    : s.Extrapolated ? UiTexts["ToothbrushRack.Ref.Extension"]
                    : s.Shape.Envelope ? UiTexts["ToothbrushRack.Ref.Rotation"] : null;
                first = false;
                foreach (var seg in TbrBox(poly, model.ZRest + s.Z0, model.ZRest + s.Z1, label, danger, isCurrent, top)) yield return seg;
            }
            if (slot.Head is { } head)
            {
                foreach (var seg in TbrBox(ToothbrushRackParameterResolver.HeadPolygon(p.X, p.Y, head),
                    model.ZRest + slot.Length - head.Height, model.ZRest + slot.Length, UiTexts["ToothbrushRack.Ref.Head"], danger, isCurrent, top)) yield return seg;
            }
        }
        // The counter rectangle reaches 15 beyond the half extents. With hw = 50, it spans x from
        // -65 to 65.
        double x0 = -hw - 15, x1 = hw + 15, y0 = -hd - 15, y1 = hd + 15;
        yield return (new[] { new CadVector3(x0, y0, 0), new CadVector3(x1, y0, 0), new CadVector3(x1, y1, 0), new CadVector3(x0, y1, 0) },
            true, UiTexts["ToothbrushRack.Ref.Counter"], false, false);
        if (model.EnvironmentTop is { } ceiling)
        {
            // The ceiling turns dangerous as soon as any pull recorded a hit.
            yield return (new[] { new CadVector3(x0, y0, ceiling), new CadVector3(x1, y0, ceiling), new CadVector3(x1, y1, ceiling), new CadVector3(x0, y1, ceiling) },
                true, UiTexts["ToothbrushRack.Ref.Ceiling"], model.Pull.Values.Any(x => x.Hit != null), false);
        }
        // Drawn only for a "catch" drip with positive extents. Item3 and Item4 are the full X and
        // Y sizes, centred on the origin. Danger is set only when Item2 is exactly false, so null
        // does not flag it.
        if (model.Drip is { } drip && drip.Item1 == "catch" && drip.Item3 > 0 && drip.Item4 > 0)
        {
            double dx = drip.Item3 / 2, dy = drip.Item4 / 2;
            yield return (new[] { new CadVector3(-dx, -dy, 0), new CadVector3(dx, -dy, 0), new CadVector3(dx, dy, 0), new CadVector3(-dx, dy, 0) },
                true, UiTexts["ToothbrushRack.Ref.Catch"], drip.Item2 == false, false);
        }
        if (model.Tray is { } t)
        {
            var poly = ToothbrushRackPolygons.RoundedRectangle(t.InHw, t.InHd, t.InR, 0, 0);
            yield return (poly.Select(p => new CadVector3(p.X, p.Y, t.ZRecommended)).ToArray(), true, UiTexts["ToothbrushRack.Ref.Recommended"], false, false);
            if (t.Level is { } level)
            {
                // The fill level counts as dangerous only when it exceeds the recommended height
                // by more than 0.0005.
                yield return (poly.Select(p => new CadVector3(p.X, p.Y, level)).ToArray(), true, UiTexts["ToothbrushRack.Ref.Level"], level > t.ZRecommended + .0005, false);
            }
        }
        // Draws vertical drip lines from rest height down to the tray floor for openings within
        // 0.01 of the current brush's X, or of 0 if the brush is unknown. Only the first line is
        // labelled.
        if (viewMode == "section")
        {
            double xs = model.PointOf(current)?.X ?? 0;
            double floor = model.Tray?.ZFloor ?? 0;
            bool first = true;
            foreach (var o2 in model.Openings.Where(o2 => Math.Abs(o2.X - xs) <= .01))
            {
                yield return (new[] { new CadVector3(o2.X, o2.Y, model.ZRest), new CadVector3(o2.X, o2.Y, floor) },
                    false, first ? UiTexts["ToothbrushRack.Ref.Drip"] : null, false, false);
                first = false;
            }
        }
        foreach (var conflict in model.Conflicts.Where(x => x.Tag != "duplicate-hole"))
        {
            // Cell conflicts highlight frame parts. Parts whose outline has fewer than three
            // points are skipped. Each remaining part is drawn as its bottom and top outlines.
            string tag = conflict.Tag == "cell" ? "frame" : conflict.Tag;
            foreach (var part in model.Parts.Where(p => string.Equals(p.Tag, tag, StringComparison.Ordinal) && p.Outer.Length > 2))
            {
                yield return (part.Outer.Select(p => new CadVector3(p.X, p.Y, part.Z0)).ToArray(), true, null, true, false);
                yield return (part.Outer.Select(p => new CadVector3(p.X, p.Y, part.Z1)).ToArray(), true, null, true, false);
            }
            // Guide conflicts also circle each named hole at the guide level, with radius Dtop/2.
            // This happens only when levels exist, and holes without a point or slot are skipped.
            if (conflict.Tag != "guide" || conflict.Holes is not { } holes || model.Levels is not { } lv) continue;
            foreach (var id in holes)
            {
                var at = model.PointOf(id);
                if (at is null || !model.Slots.TryGetValue(id, out var slot)) continue;
                yield return (ToothbrushRackPolygons.Circle(at.X, at.Y, slot.Dtop / 2, 32).Select(p => new CadVector3(p.X, p.Y, lv.Guide)).ToArray(), true, null, true, false);
            }
        }
    }
}
