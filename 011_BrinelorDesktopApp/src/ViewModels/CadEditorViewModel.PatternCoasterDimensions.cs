/*
 * Builds the viewport dimension and reference overlays for one pattern coaster item in the CAD
 * editor. It resolves the item's world mapping, then takes either a drawable draft model or a
 * cached evaluation of the instance, and returns null when the item is hidden, no model is
 * available or the model is not drawable. Every template-local point goes through the local own
 * helper, so placement and world mapping are applied the same way everywhere. Print view returns
 * early with per-output bounding boxes; other views choose one dimension group, then may add a
 * path-state label and reference outlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns null instead of an empty set when there is nothing to draw, so callers can tell "no
    /// overlay" from "overlay with no dimensions".
    /// </summary>
    internal static ViewportDimensionSet? BuildPatternCoasterDimensions(CadDocument document, Guid itemId, string group, bool assemblyView, string viewMode, int progress, int reference, PatternCoasterDevice device, PatternCoasterModel? draft = null, Action<CadPartSetTemplateInstance>? warm = null, IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null, IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        // A missing mapping or a hidden item both end the build with null before any model work is
        // done.
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView, "decor.pattern-coaster");
        if (map is null || !map.Item.IsVisible)
        {
            return null;
        }
        CadPartSetTemplateInstance instance = map.Instance;
        // A draft wins only when it is drawable; a non-drawable draft falls back to the
        // evaluator's cached result for the instance's current inputs and the given device.
        PatternCoasterModel? model = draft is { Drawable: true } ? draft : PatternCoasterEvaluator.TryCached(PatternCoasterGenerator.InputsFromInstance(instance), device);
        if (model is null)
        {
            // With no model, the optional warm callback receives the instance and the method still
            // returns null.
            warm?.Invoke(instance);
            return null;
        }
        PatternCoasterBody body = model.Body!;
        // The null-forgiving read above is guarded here; a missing body or a non-drawable model
        // yields null.
        if (body is null || !model.Drawable)
        {
            return null;
        }
        (CadVector3 envelopeMin, CadVector3 envelopeMax) = model.MeshEnvelope;
        bool scaled = map.IsScaled;
        CadRigidPose placement = model.Placement;
        // Maps template-local millimetres through the model's placement into the item's frame,
        // then through the world mapping.
        Vector3 own(double x, double y, double z)
        {
            CadVector3 local = placement.Point(new CadVector3(x, y, z));
            return map.Point(local.X, local.Y, local.Z);
        }
        List<ViewportDimension> items = new();
        List<ViewportReference> references = new();
        IReadOnlyList<double> measured = model.EnvelopeSize;
        // Offset distance for labels is 8% of the largest envelope side, clamped to 3..8 mm: a 100
        // mm side gives 8, a 50 mm side gives 4, a 20 mm side gives 1.6, which rises to 3.
        double inset = Math.Clamp(Math.Max(measured[0], Math.Max(measured[1], measured[2])) * 0.08, 3, 8);
        // Linear dimension whose label is the given text followed by the formatted value; the
        // value is passed in, not measured from a and b.
        void dim(string id, string label, Vector3 a, Vector3 b, Vector3 outward, double value, bool resolved)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, outward, $"{label} {CstMm(value)}", id));
        }
        // Callout-style entry using the Diameter kind: anchor is the pointed-at spot, labelAt is
        // where the text sits, and the text is used as given.
        void hOut(string id, Vector3 anchor, Vector3 labelAt, string text)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, anchor, labelAt, Vector3.Zero, text, id));
        }
        // Print view ignores the requested group and returns straight after measuring each output.
        if (viewMode == "print")
        {
            string printGroup = UiTexts["PatternCoaster.Dim.Group.Print"];
            float standoff = (float)inset;
            foreach (CadPartSetTemplateOutput output in instance.Outputs)
            {
                // A live draft mesh for the same role replaces the stored output mesh, so the box
                // follows unsaved edits.
                CadMeshData mesh = draftMeshes is not null && draftMeshes.TryGetValue(output.Role, out CadMeshData? live) ? live : output.Mesh;
                // Empty meshes are skipped, since Min and Max below would throw on an empty
                // sequence.
                if (mesh.Vertices.Length == 0)
                {
                    continue;
                }
                // Vertices are mapped to world space first, so the box is axis-aligned in world
                // coordinates, not in the part's own frame.
                Vector3[] points = mesh.Vertices.Select(v => own(v.Position.X, v.Position.Y, v.Position.Z)).ToArray();
                Vector3 lo = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                Vector3 hi = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                var role = PatternCoasterRoleName(output.Role, "C");
                void addOwn(string id, string label, Vector3 a, Vector3 b, Vector3 outward)
                {
                    // Each output's dimensions carry its role, so dimensions of different outputs can
                    // be told apart.
                    items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, outward, $"{role} {label} {CstMm(Vector3.Distance(a, b))}", $"{output.Role}.{id}"));
                }
                // X runs along the low-Y, low-Z edge and is pushed out in -Y; Y runs up the high-X
                // edge pushed out in +X; Z rises at the low-X, high-Y corner pushed out in -X.
                addOwn("print.x", UiTexts["PatternCoaster.Dim.X"], new Vector3(lo.X, lo.Y, lo.Z), new Vector3(hi.X, lo.Y, lo.Z), new Vector3(0, -standoff, 0));
                addOwn("print.y", UiTexts["PatternCoaster.Dim.Y"], new Vector3(hi.X, lo.Y, lo.Z), new Vector3(hi.X, hi.Y, lo.Z), new Vector3(standoff, 0, 0));
                addOwn("print.z", UiTexts["PatternCoaster.Dim.Z"], new Vector3(lo.X, hi.Y, lo.Z), new Vector3(lo.X, hi.Y, hi.Z), new Vector3(-standoff, 0, 0));
            }
            return new ViewportDimensionSet(itemId, group, printGroup, items, references, null);
        }
        // Any group not listed, including an empty one, gets the Overall label and falls to the
        // default case below.
        string groupLabel = UiTexts[group switch
        {
            "body" => "PatternCoaster.Dim.Group.Body",
            "groove" => "PatternCoaster.Dim.Group.Groove",
            "pattern" => "PatternCoaster.Dim.Group.Pattern",
            "cup" => "PatternCoaster.Dim.Group.Cup",
            "support" => "PatternCoaster.Dim.Group.Support",
            _ => "PatternCoaster.Dim.Group.Overall"
        }];
        double bz = body.T;
        double maxZ = model.ZMax;
        // A circle uses its diameter for both half-extents, so width and length dimensions match.
        double hwref = body.Shape == "circle" ? body.D / 2 : body.W / 2;  // body half-width along +X
        double hlref = body.Shape == "circle" ? body.D / 2 : body.L / 2;  // body half-length along +Y
        switch (group)
        {
            case "body":
                // The width line sits just past the -Y edge; with inset 5 and a length of 60, xo =
                // -30 - 1 = -31.
                double xl = -hwref, xr = hwref, xo = -hlref - inset * 0.2;
                // For an 80 mm wide body, endpoints are x = -40 and 40 on the top face at z = T,
                // and the value shown is 80.
                dim("body.x", UiTexts[body.Shape == "circle" ? "PatternCoaster.Dim.D" : "PatternCoaster.Dim.W"], own(xl, xo, bz), own(xr, xo, bz), new Vector3(0, (float)(-inset), 0), 2 * hwref, false);
                // Circles show only one in-plane dimension, since their length equals their
                // diameter.
                if (body.Shape != "circle")
                {
                    dim("body.y", UiTexts["PatternCoaster.Dim.L"], own(xr, -hlref, bz), own(xr, hlref, bz), new Vector3((float)inset, 0, 0), 2 * hlref, false);
                }
                // Thickness runs from z = 0 to the body top on the -X side, while the full height
                // uses the +X side up to the model's ZMax, so the two do not overlap.
                dim("body.t", UiTexts["PatternCoaster.Dim.T"], own(-hwref, 0, 0), own(-hwref, 0, bz), new Vector3((float)-inset, 0, 0), bz, false);
                dim("body.full", UiTexts["PatternCoaster.Dim.Full"], own(hwref, 0, 0), own(hwref, 0, maxZ), new Vector3((float)inset, 0, 0), maxZ, false);
                // Corner radius callout only for rounded rectangles with a radius above 1e-6, so a
                // zero radius shows nothing.
                if (body.Shape == "rrect" && body.Ro > 1e-6)
                {
                    hOut("body.Ro", own(hwref - body.Ro * 0.29, hlref - body.Ro * 0.29, bz), own(hwref + inset, hlref + inset, bz + inset * 0.5),
                        UiTexts.Format("PatternCoaster.Dim.Ro", CstMm3(body.Ro)));
                }
                break;
            case "groove":
                // Inner-cavity dimensions need body.Is; without it only the height and rim-cut
                // entries below can appear.
                if (body.Is is not null)
                {
                    // A circle's cavity uses Iw for both directions, matching the body rule above.
                    double radius = body.Iw / 2, outerY = body.Shape == "circle" ? body.Iw : body.Il, outerRadius = outerY / 2;
                    dim("groove.inner", UiTexts[body.Shape == "circle" ? "PatternCoaster.Dim.InnerD" : "PatternCoaster.Dim.InnerW"], own(-radius, 0, bz), own(radius, 0, bz), new Vector3(0, (float)inset * 0.6f, 0), body.Iw, false);
                    // The band line spans from the cavity edge to the outer edge at rim height,
                    // slightly toward -Y, labelled with body.Bw rather than the drawn span.
                    dim("groove.bw", UiTexts["PatternCoaster.Dim.Band"], own(radius, -inset * 0.3, body.ZRim), own(hwref, -inset * 0.3, body.ZRim), new Vector3(0, (float)-inset * 0.6f, 0), body.Bw, false);
                    if (body.Shape == "rrect" && body.Ri > 1e-6)
                    {
                        hOut("groove.Ri", own(radius - body.Ri * 0.29, outerRadius - body.Ri * 0.29, bz), own(radius - inset, outerRadius - inset, bz + inset * 0.5),
                            UiTexts.Format("PatternCoaster.Dim.Ri", CstMm3(body.Ri)));
                    }
                }
                // Groove height is shown only for the groove section and a positive H, measured
                // from the body top up to ZRim.
                if (body.Section == "groove" && body.H > 0)
                {
                    dim("groove.H", UiTexts["PatternCoaster.Dim.H"], own(hwref, 0, bz), own(hwref, 0, body.ZRim), new Vector3((float)inset, 0, 0), body.H, false);
                }
                if (model.RimCut is { } rimCut)
                {
                    // The rim-cut callout points at the middle of the band on the +X side.
                    hOut("groove.cut", own(hwref - body.Bw / 2, 0, body.ZRim), own(hwref + inset, inset, body.ZRim + inset), UiTexts.Format("PatternCoaster.Dim.RimCut", CstMm4(rimCut.W)));
                }
                break;
            case "pattern":
            {
                // Every item's outline is sampled at 128 points per ring and flattened, so pattern
                // width and height are the bounding box of all items together.
                List<(double x, double y)> points = model.Items.SelectMany(it => TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterRegion.Rings(it.S, false, 128)).SelectMany(r => r).ToList();
                double hostZ = model.HostZ;
                // With no outline points, width and height are skipped; the mode and floor entries
                // below can still appear.
                if (points.Count > 0)
                {
                    double x0 = points.Min(p => p.x), x1 = points.Max(p => p.x), y0 = points.Min(p => p.y), y1 = points.Max(p => p.y);
                    dim("pattern.w", UiTexts["PatternCoaster.Dim.PatternW"], own(x0, y1, hostZ), own(x1, y1, hostZ), new Vector3(0, (float)inset * 0.6f, 0), x1 - x0, false);
                    dim("pattern.h", UiTexts["PatternCoaster.Dim.PatternH"], own(x1, y0, hostZ), own(x1, y1, hostZ), new Vector3((float)inset * 0.6f, 0, 0), y1 - y0, false);
                }
                if (model.Mode == "engrave" && model.E > 0)
                {
                    // The engrave callout anchors halfway down the engraving depth below the host
                    // surface.
                    hOut("pattern.e", own(0, 0, hostZ - model.E / 2), own(inset, -inset, hostZ + inset * 0.5), UiTexts.Format("PatternCoaster.Dim.Engrave", CstMm(model.E)));
                }
                if (model.Mode == "emboss" && model.Hh > 0)
                {
                    // Emboss height is drawn on the -X side from the host surface up by Hh.
                    dim("pattern.h3", UiTexts["PatternCoaster.Dim.Emboss"], own(-hwref, 0, hostZ), own(-hwref, 0, hostZ + model.Hh), new Vector3((float)-inset, 0, 0), model.Hh, false);
                }
                if (model.Floor is { } floor)
                {
                    // The floor callout anchors at half the floor's minimum value and places its
                    // label below and beside the origin.
                    hOut("pattern.floor", own(0, 0, floor.Min / 2), own(inset, -inset * 1.6, -inset * 0.2), UiTexts.Format("PatternCoaster.Dim.Floor", CstMm(floor.Min)));
                }
                break;
            }
            case "cup":
                // Cup dimensions need a cup, a resolved result with Ok set, and a target; if any
                // is missing the group stays empty.
                if (model.Cup is { } cup && cup.R is { Ok: true } r && cup.Tgt is { } tgt)
                {
                    CupTheta th0 = r.Th0;
                    // Cup dimensions are drawn at the body top raised by the resolved Dz.
                    double cupZ = bz + r.Dz;
                    // Cup dimensions show the resolved target, with the
                    // interval request it was resolved from.
                    if (r.Kind == "rrect")
                    {
                        dim("cup.w", UiTexts["PatternCoaster.Dim.CupW"], own(th0.X - th0.Hw, th0.Y - th0.Hh, cupZ), own(th0.X + th0.Hw, th0.Y - th0.Hh, cupZ), new Vector3(0, (float)(-inset * 0.5), 0), 2 * th0.Hw, true);
                        dim("cup.l", UiTexts["PatternCoaster.Dim.CupL"], own(th0.X + th0.Hw, th0.Y - th0.Hh, cupZ), own(th0.X + th0.Hw, th0.Y + th0.Hh, cupZ), new Vector3((float)(inset * 0.5), 0, 0), 2 * th0.Hh, true);
                    }
                    else
                    {
                        // Disc cups use R; every other non-rrect kind uses R1.
                        double rr = r.Kind == "disc" ? th0.R : th0.R1;
                        dim("cup.d", UiTexts["PatternCoaster.Dim.CupD"], own(th0.X - rr, th0.Y, cupZ), own(th0.X + rr, th0.Y, cupZ), new Vector3(0, (float)(-inset * 0.5), 0), 2 * rr, true);
                    }
                    // The target callout shows the interval from MinLB to MaxUB.
                    hOut("cup.target", own(th0.X, th0.Y, cupZ), own(th0.X + inset, th0.Y + inset, cupZ + inset),
                        UiTexts.Format("PatternCoaster.Dim.TargetMargin", CstRange(tgt.R.MinLB, tgt.R.MaxUB)));
                    // Among side pairs, the one with the smallest Cmin is shown; with none, no
                    // side callout appears.
                    if (cup.Mat is { } mat && mat.Pairs.Where(p => p.Ty == "side").OrderBy(p => p.Cmin).FirstOrDefault() is { } side)
                    {
                        hOut("cup.side", own(th0.X, th0.Y, cupZ + 0.5), own(th0.X - inset, th0.Y - inset, cupZ + inset),
                            UiTexts.Format("PatternCoaster.Dim.Side", CstRange(side.Cmin, side.Cmax)));
                    }
                }
                break;
            case "support":
                if (model.Cup?.Sup is { } sup)
                {
                    // Labels sit at the highest support point; with no points, they fall back to
                    // the body top.
                    double height = sup.K.Count > 0 ? sup.K.Max(k => k.Z) : bz;
                    (double sx, double sy) = sup.QW ?? (0d, 0d);
                    hOut("support.area", own(sx, sy, height), own(sx + inset, sy - inset, height + inset),
                        UiTexts.Format("PatternCoaster.Dim.Contact", CstMm(sup.Area)));
                    // An exact range takes priority over M; both use the same id, so at most one
                    // margin callout appears.
                    if (sup.Range is { } exact)
                    {
                        hOut("support.margin", own(sx, sy, height), own(sx - inset, sy + inset, height + inset), UiTexts.Format("PatternCoaster.Dim.SupportMargin", CstRange(exact.R.MinLB, exact.R.MaxUB)));
                    }
                    else if (sup.M is { } legacyMargin)
                    {
                        hOut("support.margin", own(sx, sy, height), own(sx - inset, sy + inset, height + inset), UiTexts.Format("PatternCoaster.Dim.SupportMargin", CstMm4(legacyMargin)));
                    }
                }
                break;
            default:
                // Overall lines run along the top edges of the mesh envelope and are labelled with
                // the model's measured sizes, not the mapped endpoint distance.
                dim("overall.x", UiTexts["PatternCoaster.Dim.X"], own(envelopeMin.X, envelopeMax.Y, envelopeMax.Z), own(envelopeMax.X, envelopeMax.Y, envelopeMax.Z), new Vector3(0, (float)inset, 0), measured[0], false);
                dim("overall.y", UiTexts["PatternCoaster.Dim.Y"], own(envelopeMax.X, envelopeMin.Y, envelopeMax.Z), own(envelopeMax.X, envelopeMax.Y, envelopeMax.Z), new Vector3((float)inset, 0, 0), measured[1], false);
                dim("overall.z", UiTexts["PatternCoaster.Dim.Z"], own(envelopeMin.X, envelopeMax.Y, envelopeMin.Z), own(envelopeMin.X, envelopeMax.Y, envelopeMax.Z), new Vector3((float)(-inset * 0.5), (float)(inset * 0.5), 0), measured[2], false);
                break;
        }
        // Preview path state dimension at the current `progress`.
        if (viewMode == "path" && model.Cup?.Proc is not null)
        {
            // The path label sits beyond the envelope's max corner and shows the progress value
            // with text from the fourth item of the pose at that progress.
            hOut("path.state", own(envelopeMax.X, envelopeMax.Y, envelopeMax.Z), own(envelopeMax.X + inset, envelopeMax.Y + inset, envelopeMax.Z + inset),
                UiTexts.Format("PatternCoaster.Dim.Path", progress, PatternCoasterArgumentText(PatternCoasterProcess.Pose(model, progress).Item4)));
        }
        // Reference 0 adds no outlines, 1 adds highlighted outlines with wrap labels, and 2 adds
        // full outlines without labels or a default tone.
        if (reference > 0)
        {
            bool full = reference == 2;
            // Progress is passed only in path view, so other views get shapes with a null
            // progress.
            foreach ((CadVector3[] pts, bool path, string? wrap, string? tone) in PatternCoasterReferenceShapes(model, viewMode, viewMode == "path" ? progress : null))
            {
                // A wrap label appears only in the non-full mode when a wrap is given; a missing
                // tone becomes "strong" there and stays null in full mode.
                references.Add(new ViewportReference(pts.Select(p => own(p.X, p.Y, p.Z)).ToArray(), path, full || wrap is null ? null : PatternCoasterWrapLabel(wrap)) { Tone = tone ?? (full ? null : "strong") });
            }
        }
        // The set is returned even when a group produced no items, for example a cup group whose
        // result is not Ok.
        return new ViewportDimensionSet(itemId, group, groupLabel, items, references, null);
    }
}
