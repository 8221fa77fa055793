/*
 * Builds the viewport dimension set and reference outlines for a plant-clip item, and reports the
 * identity and migration state of plant-clip instances. BuildPlantClipDimensions resolves the item
 * through a world mapping and takes a drawable draft or else the cached evaluated model. It then
 * emits either per-output bounding spans (print view) or the spans and leaders of one group, plus
 * optional reference outlines. Each point goes from template coordinates through a member frame or
 * the placement, then through the mapping, so labels read mapped distances. The migration check
 * compares an instance and token against the single recorded in-flight pair.
 */
using System.Collections;
using System.ComponentModel;
using System.Numerics;
using System.Text.Json;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // The instance and token of the migration currently in flight, if any.
    private (Guid Instance, string Token)? _pclMigrationInFlight;

    /// <summary>
    /// True only when a pair is recorded and both the instance id and the token match it; with no
    /// migration in flight it is always false.
    /// </summary>
    private bool PlantClipMigrationInFlight(Guid instance, string token)
        => _pclMigrationInFlight is { } inFlight && inFlight.Instance == instance && inFlight.Token == token;

    // Identity state of a plant-clip instance; any other template reads as normal.
    internal PlantClipIdentityState PlantClipIdentityOf(CadPartSetTemplateInstance instance)
        => instance.TemplateId == "garden.plant-clip"
            ? PlantClipGenerator.Identity(instance)
            : new PlantClipIdentityState("normal", instance.GeneratorVersion, "", false,
                new Dictionary<string, string>(), null, null);

    /// <summary>
    /// Pending and unknown always need migration; invalid needs it only when it was judged under a
    /// rule other than the current one, and normal never does.
    /// </summary>
    internal static bool PlantClipNeedsMigration(PlantClipIdentityState state) =>
        state.State is "pending" or "unknown"
        || (state.State == "invalid" && state.Rule != PlantClipGeometryRules.Current);

    /// <summary>
    /// Any state outside the three known names falls back to the normal text key, so the lookup key
    /// is always one of four.
    /// </summary>
    internal static string PlantClipIdentityStateName(PlantClipIdentityState state) => UiTexts["PlantClip.Identity.State." + state.State switch { "pending" => "pending", "unknown" => "unknown", "invalid" => "invalid", _ => "normal" }];

    /// <summary>
    /// Returns null when the item is unmapped or hidden, when no model is cached (after asking warm
    /// for a warm-up), when the model has no shape or is not drawable, or when the envelope size
    /// has fewer than three entries.
    /// </summary>
    internal static ViewportDimensionSet? BuildPlantClipDimensions(CadDocument document, Guid itemId, string group,
        bool assemblyView, string viewMode, int progress, int reference, PlantClipDevice device,
        PlantClipModel? draft = null, Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "garden.plant-clip");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance!;
        // A drawable draft is dimensioned in place of the cached model.
        var model = draft is { Drawable: true } ? draft : PlantClipEvaluator.TryCached(instance.Parameters, device);
        // A cold cache is not a failure: ask for the warm-up and return nothing yet.
        PlantClipShape? shape;
        if (model is null) { warm?.Invoke(instance); return null; }
        // A missing shape or an undrawable model returns null without a warm-up request, unlike a
        // cache miss.
        if ((shape = model.Shape) is null || !model.Drawable) return null;
        var scaled = map.IsScaled;
        var placement = model.Placement;

        // A role with no member box gets the identity matrix, so its points pass to the mapping
        // unchanged.
        Matrix4x4 Own(string role) { var m = model.Member(role); return m is null ? Matrix4x4.Identity : PoseMatrix(PlantClipGenerator.TemplateFrame(model, role)); }
        var ownBody = Own("body");
        // Without a closure, closure points reuse the body frame.
        var ownClosure = model.HasClosure ? Own("closure") : ownBody;

        var items = new List<ViewportDimension>();
        var refs = new List<ViewportReference>();
        var env = model.EnvelopeSize;
        if (env.Count < 3) return null;
        // The leader offset is 8% of the largest envelope side, clamped to 3–8; sides 40, 20, 10
        // give 3.2, a 120 side gives 9.6 and is clamped to 8, and a 20 side gives 1.6, raised to
        // 3.
        var offset = Math.Clamp(Math.Max(env[0], Math.Max(env[1], env[2])) * 0.08, 3, 8);

        if (viewMode == "print")
        {
            var name = UiTexts["PlantClip.Dim.Group.Print"];
            var print = (float)offset;
            // Print view: for each output, an axis-aligned box is taken around its vertices in the
            // member frame and measured by three edge spans.
            foreach (var output in instance.Outputs)
            {
                // Draft-first mesh.
                var mesh = draftMeshes is not null && draftMeshes.TryGetValue(output.Role, out var draftMesh)
                    ? draftMesh : output.Mesh;
                // An empty mesh is skipped; the Min and Max calls below would throw on an empty
                // sequence.
                if (mesh.Vertices.Length == 0) continue;
                // Only the "closure" role uses the closure frame; every other role uses the body
                // frame.
                var own = output.Role == "closure" ? ownClosure : ownBody;
                var local = mesh.Vertices.Select(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), own)).ToArray();
                var lo = new Vector3(local.Min(v => v.X), local.Min(v => v.Y), local.Min(v => v.Z));
                var hi = new Vector3(local.Max(v => v.X), local.Max(v => v.Y), local.Max(v => v.Z));
                var label = PlantClipRoleName(output.Role, model.Style);
                // The offset vector is added in the member frame before mapping, then made
                // relative to the mapped start; the id reads like "print.x.body".
                void PrintSpan(string tail, string text, Vector3 a, Vector3 b, Vector3 vOff)
                {
                    var start = map.Point(a.X, a.Y, a.Z);
                    var end = map.Point(b.X, b.Y, b.Z);
                    items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, map.Point(a.X + vOff.X, a.Y + vOff.Y, a.Z + vOff.Z) - start,
                        UiTexts.Format("PlantClip.Dim.PrintValue", label, text, PcMm(Vector3.Distance(start, end))), "print." + tail + "." + output.Role));
                }
                // X runs along the bottom front edge pushed toward −Y, Y up the right edge pushed
                // toward +X, and Z from the top-left corner pushed toward −X.
                PrintSpan("x", UiTexts["PlantClip.Dim.X"], new Vector3(lo.X, lo.Y, lo.Z), new Vector3(hi.X, lo.Y, lo.Z), new Vector3(0, -print, 0));
                PrintSpan("y", UiTexts["PlantClip.Dim.Y"], new Vector3(hi.X, lo.Y, lo.Z), new Vector3(hi.X, hi.Y, lo.Z), new Vector3(print, 0, 0));
                PrintSpan("z", UiTexts["PlantClip.Dim.Z"], new Vector3(lo.X, hi.Y, lo.Z), new Vector3(lo.X, hi.Y, hi.Z), new Vector3(-print, 0, 0));
            }
            // Print view never adds reference outlines, so refs stays empty here.
            return new ViewportDimensionSet(itemId, group, name, items, refs, null);
        }

        // Explode view always shows the overall group, whatever group was asked for.
        var global = viewMode == "explode" ? "overall" : group;
        // An unknown group gets the overall title, matching the default case of the switch below.
        var title = global switch { "plant" => UiTexts["PlantClip.Dim.Group.Plant"], "stake" => UiTexts["PlantClip.Dim.Group.Stake"], "body" => UiTexts["PlantClip.Dim.Group.Body"], "strap" => UiTexts["PlantClip.Dim.Group.Strap"], _ => UiTexts["PlantClip.Dim.Group.Overall"] };
        var env3 = model.Envelope!.Value;
        var E = shape;
        // With B = 6, zWeb is 6 and zWind is 3.
        var zWeb = E.B;
        var zWind = E.B / 2;
        var refs3 = model.References;
        // A point goes through its member frame (the body's by default) or, when measured locally,
        // through the placement only, and then through the world mapping.
        Vector3 W((double X, double Y, double Z) p, Matrix4x4? measuredFrame, bool measuredLocal)
        {
            // Measured-local points skip the member frame and go through the placement only; the
            // frame argument is then ignored.
            if (measuredLocal)
            {
                var placed = placement.Point(new CadVector3(p.X, p.Y, p.Z));
                return map.Point(placed.X, placed.Y, placed.Z);
            }
            // A null frame, which the `default` passed by callers is, falls back to the body
            // frame; an explicit Identity means no member transform.
            var own = TransformPoint(p.X, p.Y, p.Z, measuredFrame ?? ownBody);
            return map.Point(own.X, own.Y, own.Z);
        }
        // The label shows the measured distance; when scaled it adds the nominal value.
        void Span(string id, string text, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) vOff, double measured, Matrix4x4? measuredFrame, bool measuredLocal)
        {
            // The label uses the mapped distance between the endpoints, with the RefValue key for
            // local points; when scaled it appends the nominal value passed in.
            var start = W(a, measuredFrame, measuredLocal);
            var end = W(b, measuredFrame, measuredLocal);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, W((a.X + vOff.X, a.Y + vOff.Y, a.Z + vOff.Z), measuredFrame, measuredLocal) - start,
                PlantClipWrapLabel(UiTexts.Format(measuredLocal ? "PlantClip.Dim.RefValue" : "PlantClip.Dim.Value", text, PcMm(Vector3.Distance(start, end)))
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", PcMm(measured)) : "")), id));
        }
        // A labelled leader from a point to its note, with no measured value.
        void Leader(string id, (double X, double Y, double Z) a, (double X, double Y, double Z) b, string text,
            Matrix4x4? measuredFrame, bool measuredLocal) => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                W(a, measuredFrame, measuredLocal), W(b, measuredFrame, measuredLocal), Vector3.Zero, PlantClipWrapLabel(text), id));

        // The path leader is drawn only when the model has a path; otherwise path view falls
        // through to the group switch. It starts at the envelope's upper corner and runs
        // diagonally outward by offset on each axis.
        if (viewMode == "path" && model.Path is not null)
            Leader("path.state", (env3.Item2.X, env3.Item2.Y, env3.Item2.Z), (env3.Item2.X + offset, env3.Item2.Y + offset, env3.Item2.Z + offset),
                UiTexts.Format("PlantClip.Dim.Path", progress, PlantClipPathLabel(model, progress)), Matrix4x4.Identity, false);
        else switch (global)
        {
            case "plant":
                // Dc spans the full width from −Rc to +Rc along X at the top face, pushed toward
                // −Y.
                Span("plant.Dc", UiTexts["PlantClip.Dim.Dc"], (-E.Rc, 0, zWeb), (E.Rc, 0, zWeb), (0, -offset, 0), E.Dc, default, false);
                // Plant reference leaders are drawn only when the reference is in use and has a
                // centre; they are measured locally.
                if (refs3?.Plant is { Use: true, C: { } pc } plantRef)
                {
                    Leader("plant.Ds", (pc.Item1, pc.Item2, zWeb), (pc.Item1 - offset, pc.Item2 + offset, zWeb + offset * 0.5),
                        UiTexts.Format("PlantClip.Dim.Ds", PcMm3(plantRef.D)), Matrix4x4.Identity, true);
                    // Dg is shown only when present and its state is held or ok; it is anchored at
                    // the mid-height point on the +X side of the centre.
                    if (plantRef.Dg is { } dg && plantRef.DgState is "held" or "ok")
                        Leader("plant.Dg", (pc.Item1 + dg / 2, pc.Item2, zWind), (pc.Item1 + dg / 2 + offset, pc.Item2 + offset * 0.4, zWind),
                            UiTexts.Format("PlantClip.Dim.Dg", PcMm3(dg)), Matrix4x4.Identity, true);
                }
                if (model.Plant.Current is { } pm)
                    Leader("plant.gap", (0, -E.Rc, zWind), (-offset, -E.Rc - offset, zWind),
                        UiTexts.Format("PlantClip.Dim.MinGap", PcMm4(pm.Gap), PlantClipArgumentText(pm.At)), default, false);
                break;
            case "stake":
                // Dp is centred on E.P along X, one stake radius either side.
                Span("stake.Dp", UiTexts["PlantClip.Dim.Dp"], (E.P - E.Rp, 0, zWeb), (E.P + E.Rp, 0, zWeb), (0, -offset, 0), E.Dp, default, false);
                // Pushed 1.4 times the offset so it clears the Dp span.
                Span("stake.P", UiTexts["PlantClip.Dim.P"], (0, 0, zWeb), (E.P, 0, zWeb), (0, offset * 1.4, 0), E.P, default, false);
                if (refs3?.Stake is { Use: true, C: { } sc } stakeRef)
                {
                    Leader("stake.Dr", (sc.Item1, sc.Item2, zWeb), (sc.Item1 + offset, sc.Item2 + offset, zWeb + offset * 0.5),
                        UiTexts.Format("PlantClip.Dim.Dr", PcMm3(stakeRef.D)), Matrix4x4.Identity, true);
                    // P0 needs both references in use. Its nominal value is only the X difference,
                    // so centres (0, 0) and (30, 4) give a suffix of 30, while the span runs about
                    // 30.27 before mapping.
                    if (refs3.Plant is { Use: true, C: { } sp })
                        Span("stake.P0", UiTexts["PlantClip.Dim.P0"],
                            (sp.Item1, sp.Item2, 0), (sc.Item1, sc.Item2, 0),
                            (0, offset * 1.4, 0), Math.Abs(sc.Item1 - sp.Item1), default, true);
                }
                if (model.Stake.Current is { } sm)
                    Leader("stake.gap", (E.P, -E.Rp, zWind), (E.P + offset, -E.Rp - offset, zWind),
                        UiTexts.Format("PlantClip.Dim.MinGap", PcMm4(sm.Gap), PlantClipArgumentText(sm.At)), default, false);
                break;
            case "body":
                // The wall span needs both T and Ro and runs from −Rc to −Ro.
                if (E.T is { } T && E.Ro is { } Ro)
                    Span("body.t", UiTexts["PlantClip.Dim.Wall"], (-E.Rc, 0, zWeb), (-Ro, 0, zWeb), (0, 0, offset * 0.6), T, default, false);
                // B is measured at the left edge XL, from z 0 up to the top face.
                Span("body.b", UiTexts["PlantClip.Dim.B"], (E.XL, 0, 0), (E.XL, 0, zWeb), (-offset, 0, 0), E.B, default, false);
                if (E.Style == "S02") Span("body.lig", UiTexts["PlantClip.Dim.Lig"], (E.Rc, 0, zWeb), (E.P - E.Rp, 0, zWeb), (0, -offset, 0), E.Lig, default, false);
                if (E.Style == "S03") Span("body.hs", UiTexts["PlantClip.Dim.Hs"], (E.XR, 0, 0), (E.XR, -E.Hs, 0), (offset, 0, 0), E.Hs, default, false);
                // The web with the smallest value among entries of kind "web" is labelled; the
                // leader needs at least one slot to anchor on.
                if (E.Webs.Where(w => w.Kind == "web").OrderBy(w => w.Value).FirstOrDefault() is { } browWeb && E.Slots.Count > 0)
                    Leader("body.web", (E.Slots[0].X, 0, zWind), (E.Slots[0].X + offset, offset, zWind + offset * 0.5),
                        UiTexts.Format("PlantClip.Dim.Web", UiTexts[PlantClipArgKey("web." + browWeb.Id)], PcMm4(browWeb.Value)), default, false);
                // The face-closure leader uses the closure frame, so it follows the closure
                // member.
                if (model.Closure is { Kind: "face" } cf)
                    Leader("body.stop", (E.XL, 0, zWeb), (E.XL - offset, offset, zWeb + offset * 0.5),
                        UiTexts.Format("PlantClip.Dim.Stop", PcArea(cf.Area), cf.Count), ownClosure, false);
                break;
            case "strap":
                // At most the first two slots are dimensioned.
                foreach (var s in E.Slots.Take(2))
                {
                    Span($"strap.W.{s.Id}", UiTexts.Format("PlantClip.Dim.SlotW", s.Id), (s.X, 0, E.ZA), (s.X, 0, E.ZB), (0, -offset, 0), E.W, default, false);
                    if (E.H is { } h) Span($"strap.H.{s.Id}", UiTexts.Format("PlantClip.Dim.SlotH", s.Id),
                        (s.X - h / 2, 0, E.ZB), (s.X + h / 2, 0, E.ZB), (0, 0, offset * 0.6), h, default, false);
                }
                if (E.Style == "S02" && E.Window && E.WindowRect is { } rect)
                    Span("strap.window", UiTexts["PlantClip.Dim.Window"], (rect.Item2, 0, E.ZA), (rect.Item2, 0, E.ZB), (offset, 0, 0), E.W, default, false);
                foreach (var loop in model.Loops.Where(l => l.Lneed.HasValue))
                {
                    // The loop leader is anchored at the start of the hull's first piece, at
                    // mid-height.
                    var p0 = loop.Hull.Pieces[0].P0;
                    Leader($"strap.loop.{loop.Id}", (p0.Item1, p0.Item2, zWind), (p0.Item1 - offset, p0.Item2 - offset, zWind + offset),
                        UiTexts.Format("PlantClip.Dim.Loop", UiTexts[PlantClipArgKey("loopShort." + loop.Id)], PcMm(loop.Lneed.Value)), Matrix4x4.Identity, true);
                }
                break;
            default:
                // The overall spans run along the envelope's upper edges, with nominal values
                // taken from the envelope size.
                Span("overall.x", UiTexts["PlantClip.Dim.X"], (env3.Item1.X, env3.Item2.Y, env3.Item2.Z), (env3.Item2.X, env3.Item2.Y, env3.Item2.Z), (0, offset, 0), env[0], default, false);
                Span("overall.y", UiTexts["PlantClip.Dim.Y"], (env3.Item2.X, env3.Item1.Y, env3.Item2.Z), (env3.Item2.X, env3.Item2.Y, env3.Item2.Z), (offset, 0, 0), env[1], default, false);
                Span("overall.z", UiTexts["PlantClip.Dim.Z"], (env3.Item1.X, env3.Item2.Y, env3.Item1.Z), (env3.Item1.X, env3.Item2.Y, env3.Item2.Z), (-offset * 0.5, offset * 0.5, 0), env[2], default, false);
                // Members without a box are skipped. The closure leader rises above the envelope
                // top, and every other member's leader drops below its bottom.
                foreach (var role in model.Members)
                {
                    var box = model.Member(role);
                    if (box is null) continue;
                    var topY = role == "closure" ? env3.Item2.Y : env3.Item1.Y;
                    var tipY = role == "closure" ? topY + offset : topY - offset;
                    Leader("overall." + role, (0, topY, zWeb), (offset, tipY, zWeb + offset),
                        UiTexts.Format("PlantClip.Dim.Member", PlantClipRoleName(role, model.Style), PcT3(box.Size)),
                        role == "closure" ? ownClosure : ownBody, false);
                }
                break;
        }

        // The reference outlines, drawn for every view except bare and explode.
        if (reference > 0 && viewMode is not ("bare" or "explode"))
        {
            // Reference 2 draws unlabelled outlines with no default tone; reference 1 keeps labels
            // and defaults the tone to "strong". A tone given by the object always wins.
            var primary = reference == 2;
            // The path view reads the references at the drawn progress.
            var z = model;
            // Only path view passes a progress cell; other views read the references with no cell.
            int? cell = viewMode == "path" ? progress : null;
            // Outline points are always measured locally, through the placement and the mapping.
            foreach (var (pts, measured, label, tone) in PlantClipObjects(z, cell))
                refs.Add(new ViewportReference(pts.Select(v => W((v.X, v.Y, v.Z), null, true)).ToArray(), measured,
                    primary || label is null ? null : PlantClipWrapLabel(label)){ Tone = tone ?? (primary ? null : "strong") });
        }

        return new ViewportDimensionSet(itemId, group, title, items, refs, null);
    }

    // One box: top and bottom outlines solid, the vertical edges dashed.
    private static IEnumerable<(CadVector3[] Points, bool Measured, string? Label, string? Tone)> PlantClipBox(
        double x0, double x1, double y0, double y1, double z0, double z1, string? label, string? tone)
    {
        // Corners run (x0, y0), (x0, y1), (x1, y1), (x1, y0), so index k pairs matching low and
        // high corners.
        CadVector3[] Corners(double z) => [new(x0, y0, z), new(x0, y1, z), new(x1, y1, z), new(x1, y0, z)];
        var low = Corners(z0);
        var high = Corners(z1);
        // Six entries come out: the labelled top outline, the unlabelled bottom outline and four
        // vertical edges flagged as not measured.
        yield return (high, true, label, tone);
        yield return (low, true, null, tone);
        for (var k = 0; k < 4; k++)
            yield return ([low[k], high[k]], false, null, tone);
    }

}
