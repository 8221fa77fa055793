/*
 * Builds the measurement overlay for a toothbrush-rack item in the CAD viewport, and warms the
 * rack solver when no solved model is cached for the item's parameters.
 * BuildToothbrushRackDimensions uses a draft model or a cached solve to turn the rack's point
 * table, levels, tray and envelope into dimension lines, leaders, diameters and optional reference
 * outlines for one group or view mode. When neither model is available, it hands the parameters to
 * a warm callback and returns null. WarmToothbrushRack starts a background solve at most once per
 * parameter key. When that solve ends, the view model refreshes the dimensions, item card and
 * editor panel so the next build finds the cached model.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Stripe H30 Z.3 — the fingerprint of the parameters a solve is being kicked for, or null when none is in flight.
    // The family is a pure function of its parameters, so one rack layout keeps one key and pointer drags over unchanged
    // ground spend a string comparison instead of a mesh.
    private string? _tbrWarmKey;

    /// <summary>
    /// Returns null when there is nothing to draw yet: no visible mapped item, no usable model, or
    /// a model without geometry or envelope. Otherwise every measurement is added through the local
    /// helpers at the end, which map rack coordinates into world space using the member matrix and
    /// scale, and the helpers fill the set's list.
    /// </summary>
    internal static ViewportDimensionSet? BuildToothbrushRackDimensions(CadDocument document, Guid itemId, string group, bool assemblyView, string viewMode, int progress, string? position, bool referenceShown, bool strong, ToothbrushRackModel? draft = null, Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null, IReadOnlyList<CadPartSetTemplateOutput>? displayed = null, string? displayRole = null)
    {
        // The mapping supplies the item, its template instance and the role of the member being
        // dimensioned; a null result means the item does not belong to this template family.
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "kitchen-bath.toothbrush-rack");
        if (map == null || !map.Item.IsVisible)
            return null;
        var instance = map.Instance;
        var role = map.Role;

        // A draft is used only if it has geometry and contains either the requested display role
        // or the mapping's own role. The display role replaces the mapped role only when the draft
        // actually has that member.
        string? displayRoleInput = displayRole;
        ToothbrushRackModel model;
        if (draft is { HasGeometry: true } fromDraft && (displayRoleInput is not null && fromDraft.Members.Contains(displayRoleInput) || fromDraft.Members.Contains(map.Role)))
        {
            model = fromDraft;
            if (displayRoleInput is not null && fromDraft.Members.Contains(displayRoleInput))
                role = displayRoleInput;
        }
        else if (ToothbrushRackParameterResolver.TryCached(instance.Parameters) is { } resolved)
        {
            model = resolved;
            // The cached model belongs to the instance's own parameters, so any caller-supplied
            // outputs are dropped in favour of the instance outputs.
            displayed = null;
        }
        else
        {
            // No solved model yet: this pass shows nothing, and the caller can start a solve so a
            // later refresh succeeds.
            warm?.Invoke(instance.Parameters);
            return null;
        }
        if (!model.HasGeometry || model.Envelope is not { } envelope)
            return null;
        var scaled = map.IsScaled;
        var displayedOutputs = displayed ?? instance.Outputs;
        // Member transforms depend on view mode and progress, so exploded or animated views place
        // each measurement on the moved member; a role missing from the map falls back to
        // identity.
        var matrices = ToothbrushRackMemberMatrices(displayedOutputs, model, viewMode, progress);
        var own = matrices.TryGetValue(role, out var fromKey) ? fromKey : Matrix4x4.Identity;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // The offset of dimension lines from the part grows with the largest envelope extent, but
        // is held between 5 and 10: for example, a scaled extent of 3 gives 5, and one of 40 gives
        // 10.
        var lead = Math.Clamp(Math.Max(envelope.Size[0], Math.Max(envelope.Size[1], envelope.Size[2])) * Stencil2DBridgeWidthStep, 5, 10);
        string groupTitle;

        // Print view measures the actual mesh of the shown member rather than the parametric
        // model.
        var printMesh = displayedOutputs.FirstOrDefault(o => string.Equals(o.Role, role, StringComparison.Ordinal))?.Mesh;
        if (viewMode == "print" && printMesh is { Vertices.Length: > 0 })
        {
            groupTitle = UiTexts["ToothbrushRack.Dim.Group.Print"]; var v = printMesh.Vertices.Select(MeshVector).ToArray();
            // The bounding box is taken after each vertex is mapped to world space, so it is
            // axis-aligned in the world, not in the member's local frame.
            var mMn = new Vector3(v.Min(p => p.X), v.Min(p => p.Y), v.Min(p => p.Z));
            var mMx = new Vector3(v.Max(p => p.X), v.Max(p => p.Y), v.Max(p => p.Z));
            var pad = (float)lead;
            // The three extents are drawn along box edges that meet at shared corners, each pushed
            // outward by the lead; the print set carries no reference outlines and returns early.
            PrintDim("print.x", UiTexts["ToothbrushRack.Dim.X"], new Vector3(mMn.X, mMn.Y, mMn.Z), new Vector3(mMx.X, mMn.Y, mMn.Z), new Vector3(0, -pad, 0));
            PrintDim("print.y", UiTexts["ToothbrushRack.Dim.Y"], new Vector3(mMx.X, mMn.Y, mMn.Z), new Vector3(mMx.X, mMx.Y, mMn.Z), new Vector3(pad, 0, 0));
            PrintDim("print.z", UiTexts["ToothbrushRack.Dim.Z"], new Vector3(mMn.X, mMx.Y, mMn.Z), new Vector3(mMn.X, mMx.Y, mMx.Z), new Vector3(-pad, 0, 0));
            return new ViewportDimensionSet(itemId, group, groupTitle, items, references, null);
        }

        var hw = model.Hw; var hd = model.Hd;
        // Pull and clean are readout modes: they show a single measured leader whatever group is
        // selected, and the group only picks the title.
        var readout = viewMode is "pull" or "clean";

        // The chosen slot's own measurements (Stripe 3.12.344). The positions come from the family's point table, not
        // from the mesh.
        var cur = position is not null && model.Slots.ContainsKey(position) ? position : model.Ids.FirstOrDefault() ?? ToothbrushRackTemplateDefinition.SlotIds[0];
        // The slot falls back first to the model's first id and then to the template's first slot
        // id, so the point, ring and label may still be null when the model lacks that slot.
        ToothbrushRackPoint? point = model.PointOf(cur);
        model.Slots.TryGetValue(cur, out var ring);
        var shownLabel = model.LabelOf(cur);
        var levels = model.Levels;
        if (readout)
        {
            var titles = new Dictionary<string, string> { ["fit"] = UiTexts.Format("ToothbrushRack.Dim.Group.FitAt", shownLabel), ["layout"] = UiTexts["ToothbrushRack.Dim.Group.Layout"], ["drain"] = UiTexts["ToothbrushRack.Dim.Group.Drain"], ["overall"] = UiTexts["ToothbrushRack.Dim.Group.Overall"] };
            groupTitle = titles.GetValueOrDefault(group, UiTexts["ToothbrushRack.Dim.Group.Overall"]);
            // The pull leader appears only when the slot has a profile with a finite rise; clean
            // mode instead labels the tray's lift at tray height.
            if (viewMode == "pull" && point is not null && model.Pull.TryGetValue(cur, out var profile) && double.IsFinite(profile.Rise))
                Leader("fit.pull", (point.X, point.Y, model.TopZ), (point.X + lead, point.Y - lead, model.TopZ + lead), UiTexts.Format("ToothbrushRack.Dim.Pull", shownLabel, TbrMm(profile.Rise), profile.Samples));
            else if (viewMode == "clean" && model.Tray is { } clean)
                Leader("drain.lift", (hw, -hd, clean.HT), (hw + lead, -hd - lead, clean.HT + lead), UiTexts.Format("ToothbrushRack.Dim.Lift", TbrMm(clean.LiftRise), clean.LiftSamples));
        }
        else if (group == "fit")
        {
            groupTitle = UiTexts.Format("ToothbrushRack.Dim.Group.FitAt", shownLabel);
            // All fit measurements need the slot's point, its ring data and the model's levels; if
            // any is missing the group has only a title.
            if (point is not null && ring is not null && levels is not null)
            {
                var guideTop = levels.ZGuideTop;
                // Hole racks are measured at the top of the guide. Cell racks are measured at
                // height H along the inner face of the front wall, at -hd plus Tw.
                if (model.Form == "holes")
                {
                    Diameter("fit.hole", point.X, point.Y, guideTop, ring.D, UiTexts.Format("ToothbrushRack.Dim.Hole", shownLabel, TbrMm(ring.D)));
                    Dim("fit.guide", UiTexts["ToothbrushRack.Dim.Guide"], (hw, hd, levels.ZGuideBottom), (hw, hd, guideTop), (lead * 0.6, 0, 0), guideTop - levels.ZGuideBottom);
                }
                else if (double.IsFinite(point.CellWidth))
                {
                    Dim("fit.cell", UiTexts.Format("ToothbrushRack.Dim.Cell", shownLabel), (point.X - point.CellWidth / 2, -hd + model.Tw, model.H), (point.X + point.CellWidth / 2, -hd + model.Tw, model.H), (0, -lead * 0.6, 0), point.CellWidth);
                    // A null fit result skips the handle leader. The tuple's first item picks the
                    // oriented text; otherwise the text depends on whether the handle has a
                    // rectangle section.
                    if (ToothbrushRackCellFit(model, ring, point) is { } fit)
                    {
                        if (fit.Item1)
                            Leader("fit.handle", (point.X, point.Y, model.H), (point.X - lead, point.Y - lead, model.H + lead), UiTexts.Format("ToothbrushRack.Dim.HandleOriented", TbrMm(fit.Item3), TbrMm(fit.Item4), fit.Item2, TbrMm(fit.Item6), TbrMm(fit.Item7)));
                        else
                            Leader("fit.handle", (point.X, point.Y, model.H), (point.X - lead, point.Y - lead, model.H + lead), UiTexts.Format(ring.Handle.Rect is null ? "ToothbrushRack.Dim.HandleRound" : "ToothbrushRack.Dim.HandleRotating", TbrMm(fit.Item5), TbrMm(fit.Item8)));
                    }
                }
                // The ring diameter is drawn at rest height plus ring height. A non-finite lower
                // diameter is shown as a dash instead of a number.
                Diameter("fit.ring", point.X, point.Y, model.ZRest + ring.RingHeight, ring.Dt, UiTexts.Format("ToothbrushRack.Dim.Ring", shownLabel, TbrMm(ring.Dt), TbrMm(ring.RingHeight), double.IsFinite(ring.DLow) ? TbrMm(ring.DLow) : "—"));
                // Rest height is measured from zero at the back-left corner, offset in -X so it
                // stays clear of the pull-side labels.
                Dim("fit.rest", UiTexts["ToothbrushRack.Dim.Rest"], (-hw, -hd, 0), (-hw, -hd, model.ZRest), (-lead * 0.6, 0, 0), model.ZRest);
                // The must-pass check applies only to hole racks whose ring is in use, and is
                // drawn at rest height plus the must-pass height.
                if (model.Form == "holes" && ring.Use && double.IsFinite(levels.MustPass))
                    Leader("fit.pass", (point.X, point.Y, model.ZRest + levels.MustPass), (point.X - lead, point.Y - lead, model.ZRest + levels.MustPass + lead), UiTexts.Format("ToothbrushRack.Dim.MustPass", TbrMm(levels.MustPass), TbrMm(ring.Need.Diameter), TbrMm(ring.Delta)));
                if (model.Heads.TryGetValue(cur, out var head) && double.IsFinite(head.Z0))
                    Leader("fit.head", (point.X, point.Y, head.Z0), (point.X + lead, point.Y + lead, head.Z0 + lead), UiTexts.Format("ToothbrushRack.Dim.Head", TbrMm(head.Z0), TbrMm(model.TopZ)));
            }
        }
        else if (group == "layout")
        {
            groupTitle = UiTexts["ToothbrushRack.Dim.Group.Layout"];
            var layout = model.Layout;
            if (layout is not null && levels is not null)
            {
                // Layout measurements sit on the same plane as the fit group: guide top for holes,
                // H for cells.
                var layoutZ = model.Form == "holes" ? levels.ZGuideTop : model.H;
                if (model.Form == "holes")
                {
                    // The first row is every point whose Y is within 1e-6 of the first point's Y,
                    // sorted by X. The pitch is the X gap between its first two points, so a row
                    // with a single point gets no pitch.
                    var row = layout.Points.Where(p => Math.Abs(p.Y - layout.Points[0].Y) < 1e-6).OrderBy(p => p.X).ToArray();
                    if (row.Length > 1)
                        Dim("layout.px", UiTexts["ToothbrushRack.Dim.Pitch"], (row[0].X, row[0].Y, layoutZ), (row[1].X, row[1].Y, layoutZ), (0, -lead * 0.6, 0), row[1].X - row[0].X);
                    // The row pitch appears only for two-row layouts and uses the first point
                    // found off the first row.
                    if (layout.Two && layout.Points.FirstOrDefault(p => Math.Abs(p.Y - layout.Points[0].Y) >= 1e-6) is { } otherRow)
                        Dim("layout.py", UiTexts["ToothbrushRack.Dim.RowPitch"], (layout.Points[0].X, layout.Points[0].Y, layoutZ), (layout.Points[0].X, otherRow.Y, layoutZ), (-lead * 0.6, 0, 0), Math.Abs(otherRow.Y - layout.Points[0].Y));
                    // The X margin spans from the left edge at -hw to the first point in the first
                    // row.
                    Dim("layout.ex", UiTexts["ToothbrushRack.Dim.MarginX"], (-hw, row[0].Y, layoutZ), (row[0].X, row[0].Y, layoutZ), (0, lead * 0.6, 0), layout.MarginX);
                    if (model.Webs.Count > 0)
                    {
                        // Only the thinnest web is labelled. Thicknesses from 1.9995 up get the
                        // normal text, and anything thinner gets the thin text, compared against
                        // 2: for example, 1.9996 counts as normal and 1.99 as thin.
                        var web = model.Webs.MinBy(w => w.Item4);
                        if (model.PointOf(web.Item1) is { } first && model.PointOf(web.Item2) is { } second)
                            Leader("layout.web", ((first.X + second.X) / 2, (first.Y + second.Y) / 2, layoutZ), ((first.X + second.X) / 2, (first.Y + second.Y) / 2 - lead, layoutZ + lead), UiTexts.Format(web.Item4 >= 1.9995 ? "ToothbrushRack.Dim.Web" : "ToothbrushRack.Dim.WebThin", TbrMm(web.Item4), TbrMm(2)));
                    }
                }
                else
                {
                    // Each cell with a finite width gets its own dimension, with the cell id in
                    // the dimension id so the ids stay distinct.
                    foreach (var cell in layout.Points.Where(p => double.IsFinite(p.CellWidth)))
                        Dim("layout.cell." + cell.Id, UiTexts.Format("ToothbrushRack.Dim.Cell", model.LabelOf(cell.Id)), (cell.X - cell.CellWidth / 2, -hd + model.Tw, layoutZ), (cell.X + cell.CellWidth / 2, -hd + model.Tw, layoutZ), (0, -lead * 0.6, 0), cell.CellWidth);
                    // Only the first divider gets a leader; the label shows the model's divider
                    // thickness.
                    if (layout.Dividers.Count > 0)
                        Leader("layout.divider", (layout.Dividers[0], 0, layoutZ), (layout.Dividers[0] + lead, lead, layoutZ + lead), UiTexts.Format("ToothbrushRack.Dim.Divider", TbrMm(layout.Divider)));
                }
            }
        }
        else if (group == "drain")
        {
            groupTitle = UiTexts["ToothbrushRack.Dim.Group.Drain"];
            var tray = model.Tray;
            if (tray is not null)
            {
                // The floor height is drawn 2 units inside the tray's left inner wall, rising from
                // 0 to the floor level.
                var floorX = -tray.InHw + 2;
                Dim("drain.floor", UiTexts["ToothbrushRack.Dim.TrayFloor"], (floorX, -tray.InHd, 0), (floorX, -tray.InHd, tray.ZFloor), (-lead * 0.6, 0, 0), tray.ZFloor);
                Leader("drain.rec", (0, -tray.InHd, tray.ZRecommended), (lead, -tray.InHd - lead, tray.ZRecommended + lead), UiTexts.Format("ToothbrushRack.Dim.Recommended", TbrMm(tray.ZRecommended), TbrMl(tray.VolumeRecommended)));
                Leader("drain.overflow", (tray.OutHw, 0, tray.ZOverflow), (tray.OutHw + lead, lead, tray.ZOverflow + lead), UiTexts.Format("ToothbrushRack.Dim.Overflow", TbrMm(tray.ZOverflow), TbrMl(tray.VolumeOverflow)));
                Leader("drain.fit", (tray.SkirtHw, 0, tray.ZSkirt), (tray.SkirtHw + lead, -lead, tray.ZSkirt - lead), UiTexts.Format("ToothbrushRack.Dim.Fit", TbrMm(tray.C), TbrMm(tray.Band)));
            }
            else if (model.Drip is { } drip)
                Leader("drain.dest", (0, -hd, 0), (lead, -hd - lead, lead), UiTexts["ToothbrushRack.Dim.Dest." + drip.Item1]);
            if (point is not null && ring is not null)
            {
                // The outlet leader uses the first opening that is not a slot, and only if the
                // ring's inscribed outlet size is finite.
                var opening = model.Openings.FirstOrDefault(o => o.Kind != "slot");
                if (opening is not null && double.IsFinite(ring.OutletInscribed))
                    Leader("drain.outlet", (opening.X, opening.Y, model.ZRest), (opening.X + lead, opening.Y - lead, model.ZRest + lead), UiTexts.Format("ToothbrushRack.Dim.Outlet", shownLabel, TbrMm(ring.OutletInscribed)));
            }
            // Drain slots marked as skipped are passed over; only the first remaining slot is
            // labelled with its width.
            var loop = model.DrainSlots.FirstOrDefault(d => !d.Skipped);
            if (loop is not null)
                Leader("drain.slot", (loop.X, loop.Y, model.ZRest), (loop.X - lead, loop.Y - lead, model.ZRest + lead), UiTexts.Format("ToothbrushRack.Dim.Slot", TbrMm(loop.Width)));
        }
        else
        {
            groupTitle = UiTexts["ToothbrushRack.Dim.Group.Overall"];
            // The overall group is the fallback for any unrecognised group name; it dimensions the
            // model envelope along three edges that meet at shared corners.
            var x0 = envelope.X0; var y0 = envelope.Y0; var x1 = envelope.X1; var y1 = envelope.Y1; var z0 = envelope.Z0; var z1 = envelope.Z1;
            Dim("overall.x", UiTexts["ToothbrushRack.Dim.X"], (x0, y0, z0), (x1, y0, z0), (0, -lead, 0), envelope.Size[0]);
            Dim("overall.y", UiTexts["ToothbrushRack.Dim.Y"], (x1, y0, z0), (x1, y1, z0), (lead, 0, 0), envelope.Size[1]);
            Dim("overall.z", UiTexts["ToothbrushRack.Dim.Z"], (x0, y1, z0), (x0, y1, z1), (-lead * 0.8, 0, 0), envelope.Size[2]);
            if (model.Tray is { } overallTray)
                Leader("overall.tray", (x1, y0, overallTray.HT), (x1 + lead, y0 - lead, overallTray.HT + lead), UiTexts.Format("ToothbrushRack.Dim.TrayIncluded", TbrMm(overallTray.HT)));
            if (model.BrushTop is { } brushTop)
                Leader("overall.brush", (0, 0, brushTop), (lead, lead, brushTop + lead), UiTexts.Format("ToothbrushRack.Dim.BrushTop", TbrMm(brushTop)));
        }

        // Each reference outline's Tone is set by the initializer with a fixed order: danger wins,
        // then the strong flag from the caller or the outline, otherwise null.
        if (referenceShown)
            foreach (var (coords, isLoop, tone, danger, strongLoop) in ToothbrushRackReference(viewMode, model, progress, cur))
                references.Add(new ViewportReference(coords.Select(RackVector).ToArray(), isLoop, tone) { Tone = danger ? "danger" : strong || strongLoop ? "strong" : null });

        return new ViewportDimensionSet(itemId, group, groupTitle, items, references, null);

        // These local helpers capture map, own and scaled, so every coordinate passes through the
        // same member transform before it is added to items.
        Vector3 MeshVector(CadMeshVertex vertex) => ToothbrushRackWorld(map, own, scaled, vertex);
        Vector3 RackVector(CadVector3 coordinate) => ToothbrushRackWorld(map, own, scaled, coordinate);
        void PrintDim(string suffix, string label, Vector3 from, Vector3 to, Vector3 offset)
            => items.Add(ToothbrushRackPrintDimension(map, suffix, label, from, to, offset));
        void Dim(string id, string label, (double X, double Y, double Z) from, (double X, double Y, double Z) to, (double X, double Y, double Z) offset, double value)
            => items.Add(ToothbrushRackDimension(map, own, scaled, id, label, from, to, offset, value));
        void Leader(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) to, string text)
            => items.Add(ToothbrushRackLeader(map, own, scaled, id, at, to, text));
        void Diameter(string id, double x, double y, double z, double diameter, string text)
            => items.Add(ToothbrushRackDiameter(map, own, scaled, id, x, y, z, diameter, text));
    }

    private void WarmToothbrushRack(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        // The key is the resolver's fingerprint of the parameter values, compared by string
        // equality with the solve already in flight.
        var key = ToothbrushRackParameterResolver.InputKey(parameters);
        if (key == _tbrWarmKey)
            return;
        _tbrWarmKey = key;
        // Front-owned COPY so async solving is disjoint.
        var input = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The task is deliberately not awaited; its continuation does the refreshing.
        _ = WarmToothbrushRackAsync(input, key);
    }

    private async System.Threading.Tasks.Task WarmToothbrushRackAsync(Dictionary<string, TemplateParameterValue> parameters, string key)
    {
        try
        {
            // The solve runs on the thread pool, and its result is read back through the
            // resolver's cache rather than returned here.
            await Task.Run(() => ToothbrushRackParameterResolver.EvaluateCached(parameters));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }
        // The key is cleared only if it still matches, so a newer request's key is not wiped by an
        // older solve that finishes later.
        if (_tbrWarmKey == key)
            _tbrWarmKey = null;
        // The refreshes run even when the solve threw one of the caught exceptions, so the
        // viewport and item card are redrawn either way.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        if (_tbrEdit is not null)
            SchedulePreviewRefresh(true);
        // The editor panel is refreshed only while an edit is open and the cache now holds a model
        // for these exact parameters.
        if (_tbrEdit is not null && ToothbrushRackParameterResolver.TryCached(parameters) is not null)
            RefreshToothbrushRackPanel();
    }
}
