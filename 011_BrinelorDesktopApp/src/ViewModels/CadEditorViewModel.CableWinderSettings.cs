/*
 * Fills the cable-winder settings panel and draws its schematic figures from parameter values and
 * evaluated winder models. The refresh methods each take a block from WindBlock, set the fields
 * they show, and hand it back with vm.SetBlock. When pending is set, several blocks show an
 * evaluating notice in place of results. The figure helpers build Vector2 rings through WindV,
 * WindRect, WindCircle and WindLoop and combine them with NameplatePlanarGeometry. Each figure
 * passes a body geometry and an accent geometry to FigureGeometry with one shared origin, so the
 * two layers line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using DeskControls = Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Rebuilds the clip-figure, checks and sequence blocks, in that order. The clip block reads
    /// the site held in _windEnd and the clip from source. The checks block reads current and
    /// pending. Parameter keys are built from the site, for example "A.on" and "A.id" when the site
    /// is "A".
    /// </summary>
    void RefreshCableWinderClipBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? current,
        bool pending,
        CableWinderModel? source)
    {
        var site = _windEnd;
        var clip = WindBlock("clip-figure");
        // With the site's ".on" flag off, only the id line remains. The figure, captions and
        // notices are all replaced, so nothing from the on-state layout is left in the block.
        if (!CableWinderParameterResolver.B(values, site + ".on"))
        {
            clip.Lines =
            [
                new(CadTexts["CableWinder.Clip.Id"],
                    CableWinderParameterResolver.T(values, site + ".id"),
                    "Design.CableWinder.Clip.Id")
            ];
            clip.Figure = null;
            clip.FigureAccent = null;
            clip.FigureCaption = "";
            clip.Caption = "";
            clip.Notices =
            [
                new(DeskControls.PpNoticeKind.Info, CadTexts["CableWinder.Clip.OffRule"],
                    "Design.CableWinder.Clip.Off")
            ];
        }
        else
        {
            // A null source and a source with no clip for this site both fall to the last branch.
            // That branch shows an evaluating notice while pending and an unavailable notice
            // otherwise.
            var ck = source?.Clip(site);
            if (ck is not null)
            {
                var d = source!.D;
                // A clip of type "narrow" counts as flat. It gets a "need" line in place of the
                // insert line and the narrow variants of the hold text and rule notice.
                var flat = ck.Type == "narrow";
                // The insert line shows the blocked text with the first path entry's Item2, or 0
                // when First is null, and otherwise the step count. A positive-infinity wall
                // distance shows as a dash. The wall's Fragment text goes through
                // CableWinderArgument and falls back to the raw fragment when that returns null.
                // The channel value is ChannelEnd minus Re, so 5.0 and 1.5 give 3.5. Site "A"
                // picks OrderA, and any other site picks OrderB.
                var lines = new List<DeskPlateLine>
                {
                    new(CadTexts["CableWinder.Clip.Id"],
                        CableWinderParameterResolver.T(values, site + ".id"),
                        "Design.CableWinder.Clip.Id"),
                    new(CadTexts["CableWinder.Clip.Cavity"],
                        CadTexts.Format("CableWinder.Clip.CavityValue", WindMm(ck.D), WindMm(d), WindMm(ck.Delta)),
                        "Design.CableWinder.Clip.Cavity"),
                    new(CadTexts["CableWinder.Clip.Entry"],
                        WindMm(ck.W) + " mm", "Design.CableWinder.Clip.Entry"),
                    !flat
                        ? new(CadTexts["CableWinder.Clip.Insert"],
                            !ck.Path.Ok
                                ? CadTexts.Format("CableWinder.Clip.InsertBlocked", WindMm(ck.Path.First?.Item2 ?? 0))
                                : CadTexts.Format("CableWinder.Clip.InsertOk", ck.Path.Steps),
                            "Design.CableWinder.Clip.Insert")
                        : new(CadTexts["CableWinder.Clip.Need"],
                            CadTexts.Format("CableWinder.Clip.NeedValue", WindMm(ck.Need)),
                            "Design.CableWinder.Clip.Need"),
                    new(CadTexts["CableWinder.Clip.Wall"],
                        double.IsPositiveInfinity(ck.Wall.Item1)
                            ? "—"
                            : CadTexts.Format("CableWinder.Clip.WallValue",
                                WindMm(ck.Wall.Item1),
                                CableWinderArgument(CableWinderParameterResolver.Fragment(ck.Wall.Item2))
                                    ?? CableWinderParameterResolver.Fragment(ck.Wall.Item2)),
                            "Design.CableWinder.Clip.Wall"),
                    new(CadTexts["CableWinder.Clip.Channel"],
                        WindMm(ck.Keyhole.ChannelEnd - ck.Re) + " mm", "Design.CableWinder.Clip.Channel"),
                    new(CadTexts["CableWinder.Clip.Turn"],
                        WindMm(ck.TurnRadius(d)) + " mm", "Design.CableWinder.Clip.Turn"),
                    new(CadTexts["CableWinder.Clip.Order"],
                        CadTexts[site == "A"
                            ? "CableWinder.Clip.OrderA"
                            : "CableWinder.Clip.OrderB"],
                        "Design.CableWinder.Clip.Order"),
                    new(CadTexts["CableWinder.Clip.Hold"],
                        CadTexts[flat ? "CableWinder.Clip.HoldNarrow" : "CableWinder.Clip.HoldGuide"],
                        "Design.CableWinder.Clip.Hold")
                };
                // The derived-depth line is appended only here, so when present it always comes
                // after the hold line.
                if (ck.DerivedDepth)
                {
                    lines.Add(new(CadTexts["CableWinder.Clip.Depth"],
                        CadTexts.Format("CableWinder.Clip.DepthDerived", WindMm(ck.C)),
                        "Design.CableWinder.Clip.Depth"));
                }
                clip.Lines = lines;
                // The clip figure returns body and accent together, and both are stored so the two
                // layers stay paired.
                clip.Figure = CableWinderClipFigure(source!, ck, out var accent);
                clip.FigureAccent = accent;
                clip.FigureCaption = CadTexts.Format("CableWinder.Clip.Figure.Caption",
                    site, WindMm(ck.D), WindMm(ck.W));
                clip.Caption = "";
                clip.Notices =
                [
                    new(DeskControls.PpNoticeKind.Info,
                        CadTexts[flat
                            ? "CableWinder.Clip.RuleNarrow"
                            : "CableWinder.Clip.RuleGuide"],
                        "Design.CableWinder.Clip.Rule")
                ];
            }
            else
            {
                clip.Lines = [];
                clip.Figure = null;
                clip.FigureAccent = null;
                clip.FigureCaption = "";
                clip.Caption = "";
                clip.Notices =
                [
                    new(DeskControls.PpNoticeKind.Info,
                        CadTexts[pending ? "CableWinder.Panel.Evaluating" : "CableWinder.Clip.Unavailable"],
                        "Design.CableWinder.Clip.Unavailable")
                ];
            }
        }
        vm.SetBlock("clip-figure", clip);

        var checks = WindBlock("checks");
        // Results appear only for a non-null model that is not pending. Otherwise the evaluating
        // notice is shown, even when current is null and nothing is pending.
        if (current is not null && !pending)
        {
            // One row per layer, in the fixed order struct, wind, clip, make. An issue or note
            // whose code Layer maps to some other string is counted in no row.
            checks.Statuses =
            [
                .. new[] { "struct", "wind", "clip", "make" }.Select(layer =>
                {
                    var errors = current.Issues.Count(i => CableWinderParameterResolver.Layer(i.Code) == layer);
                    // Notes with code N-WIND-DORMANT-FIELD never add to a layer's finding count.
                    var findings = current.Notes.Count(n =>
                        CableWinderParameterResolver.Layer(n.Code) == layer &&
                        n.Code != "N-WIND-DORMANT-FIELD");
                    // Errors take precedence. For example, 2 errors and 3 notes give Danger with
                    // both texts, 0 errors and 1 note give Warning, and zero of both gives Success
                    // with an empty note.
                    var result = errors > 0
                        ? CadTexts.Format("CableWinder.Check.Errors", errors)
                        : CadTexts["CableWinder.Check.Pass"];
                    var note = findings > 0
                        ? CadTexts.Format("CableWinder.Check.Notes", findings)
                        : "";
                    return new DeskPlateStatusRow(CadTexts["CableWinder.Check.Layer." + layer],
                        result,
                        note,
                        errors > 0 ? DeskControls.PpSemanticTone.Danger
                            : findings > 0 ? DeskControls.PpSemanticTone.Warning
                            : DeskControls.PpSemanticTone.Success,
                        "Design.CableWinder.Check." + layer);
                })
            ];
            // At most the first six notes that remain after dropping the two excluded codes are
            // shown. Level "warn" maps to Warning, and any other level maps to Info. The
            // automation id ends with the index after filtering, so two notes with the same code
            // still get distinct ids.
            checks.Notices =
            [
                .. current.Notes
                    .Where(n => n.Code is not ("N-WIND-DORMANT-FIELD"
                                              or "N-WIND-DEF90"))
                    .Take(6)
                    .Select((n, i) => new DeskPlateNotice(
                        n.Level == "warn" ? DeskControls.PpNoticeKind.Warning : DeskControls.PpNoticeKind.Info,
                        TemplateSharedText.Resolve(n.Code, n.Message, CableWinderArgumentText),
                        "Design.CableWinder.Check.Note." + n.Code + "." + i))
            ];
        }
        else
        {
            checks.Statuses = [];
            checks.Notices =
            [
                new(DeskControls.PpNoticeKind.Info, CadTexts["CableWinder.Panel.Evaluating"],
                    "Design.CableWinder.Check.Evaluating")
            ];
        }
        // The checks block uses no lines or figure, so these fields are emptied in both branches.
        checks.Lines = [];
        checks.Caption = "";
        checks.Figure = null;
        checks.FigureAccent = null;
        checks.FigureCaption = "";
        vm.SetBlock("checks", checks);

        // Four fixed notices are added. The index is formatted with the invariant culture, so the
        // keys are always "CableWinder.Sequence.1" through ".4" whatever the current culture is.
        var sequence = WindBlock("sequence");
        sequence.Lines = [];
        sequence.Caption = "";
        sequence.Notices =
        [
            .. Enumerable.Range(1, 4).Select(i => new DeskPlateNotice(
                DeskControls.PpNoticeKind.Info,
                CadTexts["CableWinder.Sequence." + i.ToString(System.Globalization.CultureInfo.InvariantCulture)],
                "Design.CableWinder.Sequence." + i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        ];
        vm.SetBlock("sequence", sequence);
    }

    /// <summary>
    /// Builds the summary lines from the shown instance, or none when shown is null. An
    /// expected-result notice is added only when that instance's input differs from the current
    /// values.
    /// </summary>
    void RefreshCableWinderSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var summary = WindBlock("summary");
        summary.Lines = shown is null ? [] : CableWinderSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        if (shown is not null && !CableWinderSameInput(values, shown))
        {
            // The kind is Info when the model is valid or evaluation is pending, and Warning
            // otherwise, which includes a null model. The Conflict text needs an existing invalid
            // model and no pending evaluation. The envelope and shown.ResultVersion are appended
            // only for a valid model with geometry and no pending evaluation.
            notices.Add(new(
                (model is not null && model.IsValid) || pending ? DeskControls.PpNoticeKind.Info : DeskControls.PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending
                    ? "PenHolder.Panel.Expected.Conflict"
                    : "PenHolder.Panel.Expected.Pending"] +
                (model is not null && model.HasGeometry && model.IsValid && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value",
                        WindT3(model.Envelope[0], model.Envelope[1], model.Envelope[2]),
                        shown.ResultVersion)
                    : ""),
                "Design.CableWinder.Summary.Expected"));
        }
        // The two fixed notices always follow, so the order is the expected notice if any, then
        // the default rule, then the reference note.
        notices.Add(new(DeskControls.PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule",
                CableWinderParameterResolver.F(90)),
            "Design.CableWinder.Summary.DefaultRule"));
        notices.Add(new(DeskControls.PpNoticeKind.Info,
            CadTexts["CableWinder.Panel.ReferenceNote"],
            "Design.CableWinder.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>
    /// Does nothing without a "style" field. Otherwise it evaluates one model per entry in
    /// CableWinderTemplateDefinition.Styles, each from a copy of the current field values with only
    /// the style replaced, so every tile reflects the other current settings.
    /// </summary>
    void FillCableWinderStyleChoices(TemplateSettingsViewModel vm)
    {
        if (!vm.Fields.TryGetValue("style", out var field))
        {
            return;
        }
        var values = vm.Fields.ToDictionary(
            p => p.Key,
            p => p.Value.Parameter.ToContractValue(),
            StringComparer.Ordinal);
        field.GraphicOptions = CableWinderTemplateDefinition.Styles
            .Select(style =>
            {
                // The draft is a fresh copy for each style, so the shared values dictionary never
                // carries one style into the next.
                var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
                {
                    ["style"] = new TemplateEnumValue(style)
                };
                // The cached result is tried first, and EvaluateCached runs only when TryCached
                // returns null. A model with no Shape gives an empty thumbnail.
                var model = CableWinderParameterResolver.TryCached(draft)
                    ?? CableWinderParameterResolver.EvaluateCached(draft);
                var thumbnail = model.Shape is { } shape ? CableWinderStyleThumbnail(shape) : Array.Empty<CadVector2[]>();
                var label = CableWinderChoiceName("style", style);
                // An empty thumbnail has no bounds, and Min/Max would throw on it, so the style
                // shows just its name.
                if (thumbnail.Length == 0)
                {
                    return new TemplateSettingsGraphicOption(style, label, null, "");
                }
                // The figure is drawn from the thumbnail's bounding box, max minus min in both axes;
                // a box wider than tall gets a wide tile.
                var rings = thumbnail.Select(ring => ring.Select(p => WindV(p.X, p.Y)).ToArray()).ToArray();
                // The origin passed on is the minimum X and the maximum Y of all rings.
                var min = new Vector2(
                    (float)thumbnail.Min(v => v.Min(p => p.X)),
                    (float)thumbnail.Min(v => v.Min(p => p.Y)));
                var max = new Vector2(
                    (float)thumbnail.Max(v => v.Max(p => p.X)),
                    (float)thumbnail.Max(v => v.Max(p => p.Y)));
                // For example, a 40 by 12 box marks the option wide, and a 12 by 40 box does not.
                return new TemplateSettingsGraphicOption(style, label, FigureGeometry(rings, min.X, max.Y), "")
                {
                    IsWide = max.X - min.X > max.Y - min.Y
                };
            })
            .ToArray();
        // Called after the options are replaced, so the field picks up the new set.
        field.RefreshResources();
    }

    /// <summary>Stil şeklinden küçük resim geometrisi türetir.</summary>
    static CadVector2[][] CableWinderStyleThumbnail(CableWinderShape shape)
    {
        // A shape with any issue yields no rings, and the style picker then shows the name only.
        if (shape.Issues.Count > 0)
        {
            return [];
        }
        // A flat shape needs at least three loop vertices. A flat shape with fewer falls through
        // to the flange-and-drum drawing below.
        if (shape.Kind == "flat" && shape.Loop is { Count: >= 3 } loop)
        {
            return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(
                new Vector2[][] { loop.Select(v => WindV(v.P.X, v.P.Y)).ToArray() }));
        }
        // Two flanges and a drum are unioned. The drum overlaps each flange by 0.05 so the union
        // forms one outline. For example, tf 2 and win 10 give flanges at y 0 to 2 and 12 to 14
        // and the drum at 1.95 to 12.05.
        var fR = shape.FlangeR;
        var rd = shape.DrumR;
        var tf = shape.Tf;
        var win = shape.Win;
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(new Vector2[][]
        {
            WindRect(-fR, 0, fR, tf),
            WindRect(-fR, tf + win, fR, 2 * tf + win),
            WindRect(-rd, tf - 0.05, rd, tf + win + 0.05)
        }));
    }

    static Vector2 WindV(double x, double y)
    {
        return new Vector2((float)x, (float)y);
    }

    /// <summary>
    /// Corners run from (x0,y0) to (x1,y0), then (x1,y1), then (x0,y1).
    /// </summary>
    static Vector2[] WindRect(double x0, double y0, double x1, double y1)
    {
        return [ WindV(x0, y0), WindV(x1, y0), WindV(x1, y1), WindV(x0, y1) ];
    }

    /// <summary>
    /// Points start at angle zero and step by 2π/segments with increasing angle. With segments 4
    /// that gives (x+r,y), (x,y+r), (x−r,y), (x,y−r), up to float rounding.
    /// </summary>
    static Vector2[] WindCircle(double x, double y, double r, int segments = 24)
    {
        return Enumerable.Range(0, segments)
            .Select(i => WindV(
                x + r * Math.Cos(2 * Math.PI * i / segments),
                y + r * Math.Sin(2 * Math.PI * i / segments)))
            .ToArray();
    }

    static Vector2[] WindLoop(IReadOnlyList<CableWinderVertex> loop)
    {
        return loop.Select(v => WindV(v.P.X, v.P.Y)).ToArray();
    }

    /// <summary>
    /// Kesit şeması: kanal gövdesi, sarılmış kablo kesitleri ve sıra sınırı çizgisi.
    /// </summary>
    static Avalonia.Media.Geometry CableWinderSectionFigure(CableWinderModel model, out Avalonia.Media.Geometry accent)
    {
        // The channel width is the larger of U and N times Pitch. The depth is max(1, J)·d plus
        // 1.5, so J 3 and d 2 give 7.5. The base bar below y 0 and the two side walls are at least
        // 1.2 thick.
        var lanes = model.Lanes;
        var d = model.D;
        var pitch = Math.Max(lanes.U, lanes.N * lanes.Pitch);
        var depth = Math.Max(1, lanes.J) * d + 1.5;
        var lo = -pitch / 2;
        var hi = pitch / 2;
        var ac = Math.Max(1.2, d * 0.6);
        var cap = Math.Max(1.2, d * 0.6);
        var body = NameplatePlanarGeometry.Union(new Vector2[][]
        {
            WindRect(lo - ac, -cap, hi + ac, 0),
            WindRect(lo - ac, 0, lo, depth),
            WindRect(hi, 0, hi + ac, depth)
        });
        var drawn = new List<Vector2[]>();
        var used = model.Path?.Used;
        var layers = used?.Layers ?? 0;
        var slots = used?.Slots ?? 0;
        var edge = Math.Max(0.06, pitch / 200);
        // n counts every circle across all layers and stops the drawing at 400. The slot check
        // ends a row once the used slot count is reached. For example, with N 4 and 6 slots, layer
        // 0 draws four circles and layer 1 draws two. Later layers then stop at their first slot.
        var n = 0;
        for (var s = 0; s < layers && n < 400; s++)
        {
            for (var i = 0; i < lanes.N && n < 400; n++, i++)
            {
                if (s * lanes.N + i >= slots)
                {
                    break;
                }
                // The lane centre is clamped to hi minus d/2 so no circle crosses the right wall.
                // The radius is 0.92 of d/2, which leaves a gap between neighbours.
                var lane = lo + lanes.Pitch / 2 + i * lanes.Pitch;
                drawn.Add(WindCircle(
                    Math.Min(lane, hi - d / 2),
                    (d / 2) + s * d,
                    (d / 2) * 0.92,
                    16));
            }
        }
        // The row-limit line sits at J·d, with a thickness of at least 0.06.
        var y = lanes.J * d;
        drawn.Add(WindRect(lo, y - edge / 2, hi, y + edge / 2));
        // The bounds are padded 0.5 around the body, and their left and top are used as the origin
        // for both geometries.
        var extent = NameplatePlanarGeometry.Bounds(
            [WindRect(lo - ac - 0.5, -cap - 0.5, hi + ac + 0.5, depth + 0.5)]);
        var origin = (X: extent.Left, Y: extent.Top);
        accent = FigureGeometry(NameplatePlanarGeometry.Union(drawn), origin.X, origin.Y);
        return FigureGeometry(body, origin.X, origin.Y);
    }

    // Klips şeması: delik çevresindeki gövde kesiti, kablo dairesi ve giriş yönü.
    static Avalonia.Media.Geometry CableWinderClipFigure(CableWinderModel model, CableWinderClip ck, out Avalonia.Media.Geometry accent)
    {
        // A flat model uses its single loop, and otherwise the flange loop stored under the clip's
        // site is used. A null domain leaves the body empty.
        var domain = model.Flat
            ? model.Loop
            : model.FlangeLoops?.GetValueOrDefault(ck.Site);
        // Half-size of the square window, large enough for both the depth-plus-radius reach and
        // the half width, plus 4.
        var extent = Math.Max(ck.C + ck.R + 4, ck.HalfWidth + 4);
        var center = ck.Center;
        var outer = WindRect(center.X - extent, center.Y - extent, center.X + extent, center.Y + extent);
        // Subtracting outer minus domain from outer leaves the part of the domain inside the
        // square window.
        var body = domain is null
            ? Array.Empty<Vector2[]>()
            : NameplatePlanarGeometry.Difference(
                [outer],
                NameplatePlanarGeometry.Difference([outer], [WindLoop(domain)]));
        var marker = Math.Max(0.06, extent / 60);
        var accentLines = new List<Vector2[]> { WindCircle(center.X, center.Y, model.D / 2, 24) };
        // The tip lies C+3 from the centre, against the Inward direction. half is perpendicular to
        // Inward with length marker/2, so the four points form a bar marker wide.
        var tip = new CadVector2(
            center.X - ck.Inward.X * (ck.C + 3),
            center.Y - ck.Inward.Y * (ck.C + 3));
        var half = new CadVector2(-ck.Inward.Y * marker / 2, ck.Inward.X * marker / 2);
        accentLines.Add(
        [
            WindV(center.X + half.X, center.Y + half.Y),
            WindV(tip.X + half.X, tip.Y + half.Y),
            WindV(tip.X - half.X, tip.Y - half.Y),
            WindV(center.X - half.X, center.Y - half.Y)
        ]);
        var extentFigure = NameplatePlanarGeometry.Bounds([outer]);
        accent = FigureGeometry(NameplatePlanarGeometry.Union(accentLines), extentFigure.Left, extentFigure.Top);
        return FigureGeometry(body, extentFigure.Left, extentFigure.Top);
    }

    /// <summary>
    /// Plan: flanşın (ya da düz gövdenin) dış hattı, sarma yolu bölge
    /// dikdörtgenleri, sarılmış katmanların halkası ve klips delikleri.
    /// </summary>
    static Avalonia.Media.Geometry CableWinderPlanFigure(CableWinderModel model, out Avalonia.Media.Geometry accent)
    {
        // A non-flat model uses the "top" flange loop, or "bot" when top is missing.
        var loop = model.Flat
            ? model.Loop
            : model.FlangeLoops?.GetValueOrDefault("top") ?? model.FlangeLoops?.GetValueOrDefault("bot");
        var body = loop is null ? Array.Empty<Vector2[]>() : NameplatePlanarGeometry.Union(new[] { WindLoop(loop) });
        var drawn = new List<Vector2[]>();
        // Each footprint region is read as x0, x1, y0, y1 at indices 0, 1, 2, 3.
        foreach (var region in model.Path?.Footprint ?? [])
        {
            drawn.Add(WindRect(region[0], region[2], region[1], region[3]));
        }
        // The wound ring runs from the drum radius out by layers times D. For example, DrumR 10, 3
        // layers and D 2 give a ring from 10 to 16.
        if (!model.Flat && model.Shape is { } shape && model.Path?.Used is { } used && used.Layers > 0)
        {
            var inner = shape.DrumR;
            var outer = shape.DrumR + used.Layers * model.D;
            drawn.AddRange(NameplatePlanarGeometry.Difference(
                [WindCircle(0, 0, outer, 48)], [WindCircle(0, 0, inner, 48)]));
        }
        foreach (var clip in model.Clips())
        {
            drawn.Add(WindCircle(clip.Center.X, clip.Center.Y, model.D / 2, 24));
        }
        // Without a body, a 20 by 20 square around the origin sets the bounds. The origin is then
        // shifted by 1 on each axis.
        var extent = NameplatePlanarGeometry.Bounds(body.Length > 0 ? body : [WindRect(-10, -10, 10, 10)]);
        var origin = (X: extent.Left - 1, Y: extent.Top + 1);
        var geometry = drawn.Count > 0
            ? NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Union(drawn), Array.Empty<Vector2[]>())
            : Array.Empty<Vector2[]>();
        accent = FigureGeometry(geometry, origin.X, origin.Y);
        return FigureGeometry(body, origin.X, origin.Y);
    }

    internal static string CableWinderChoiceName(string field, string value)
    {
        // The choice key is built from the automation prefix, field and value, and the raw value
        // is the fallback text.
        return TemplateUiText.Resolve(TemplateUiText.ChoiceKey(
            CableWinderSettingsPresentation.Definition.AutomationPrefix, field, value), value);
    }

    string CableWinderFieldLabel(string id)
    {
        // The live panel's label wins when the panel exists and has the field. Otherwise a
        // resolved text is used, with the resolver's label as fallback.
        return _windPanel is not null &&
            _windPanel.Fields.TryGetValue(id, out var field)
                ? field.Label
                : TemplateUiText.Resolve(TemplateUiText.FieldKey(
                    CableWinderSettingsPresentation.Definition.AutomationPrefix, id),
                    CableWinderParameterResolver.Label(id));
    }
}
