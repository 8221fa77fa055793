/*
 * Builds the headphone-stand parts of the CAD editor panel: the summary block and its notices, the
 * style choices, the 2D preview figures, and the turning of engine text fragments back into UI
 * words. Each figure builder gathers a main outline and a list of accent marks as polygons, mostly
 * from HphSectionYz sections or HphProjectYz boxes of the model's solids. HphFigure then places
 * both in one shared padded frame, so the accent lines up over the main shape. Numbers in the
 * summary go through the resolver's fixed rounding. HeadphoneStandArgument tries a fixed order of
 * matches, recursing into split parts, and yields null unless every part is recognised.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Rebuilds the "summary" block from the shown result instance and the current field values,
    /// then hands it to the settings view model. The notice list is rebuilt from scratch on each
    /// call.
    /// </summary>
    void RefreshHeadphoneStandSummary(
        TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        HeadphoneStandModel? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        var block = HphBlock("summary");
        // With no shown instance the block has no lines, and the "expected" notice below is
        // skipped as well.
        block.Lines = shown is null ? [] : HeadphoneStandSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // The expected notice appears only when the values being edited differ from the input that
        // produced the shown instance.
        if (shown is not null && !HeadphoneStandSameInput(values, shown))
        {
            // The kind is Info when the model is valid or a rebuild is pending, and Warning
            // otherwise. A null model that is not pending therefore gets Warning, but still uses
            // the Pending text on the next line.
            var kind = model is { IsValid: true } || pending ? PpNoticeKind.Info : PpNoticeKind.Warning;
            // The Conflict text is used only when a model exists, is invalid and nothing is
            // pending. The expected size and the shown result version are appended only for a
            // valid model with geometry and an envelope.
            notices.Add(new DeskPlateNotice(kind, CadTexts[model is { IsValid: false } && !pending
                    ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                + (model is { HasGeometry: true, IsValid: true, Envelope: { } envelope } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", HphT3(envelope.Size), shown.ResultVersion)
                    : ""), "Design.HeadphoneStand.Summary.Expected"));
        }
        // These two Info notices are added on every refresh, whether or not a result is shown.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts.Format("PenHolder.Panel.DefaultRule", HeadphoneStandParameterResolver.R(90, 2)), "Design.HeadphoneStand.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HeadphoneStand.Panel.ReferenceNote"],
            "Design.HeadphoneStand.Summary.Reference"));
        block.Notices = notices;
        block.Caption = "";
        vm.SetBlock("summary", block);
    }

    void FillHeadphoneStandStyleChoices(TemplateSettingsViewModel vm)
    {
        // A panel without a "style" field is left untouched.
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        // The written option form (Value, Label, Geometry, AutomationId); the chosen style is the
        // field's own value, so the option carries no selection of its own.
        field.GraphicOptions = [..
            HeadphoneStandTemplateDefinition.Styles.Select(s => new TemplateSettingsGraphicOption(s,
                HeadphoneStandChoiceName(field.Id, s), null, field.AutomationId + "." + s))];
        // Called after the options are replaced, so the field's dependent resources pick up the
        // new list.
        field.RefreshResources();
    }

    static Vector2 HphV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners are in order (x0,y0), (x1,y0), (x1,y1), (x0,y1), so the outline is closed without
    /// repeating the first point.
    /// </summary>
    static Vector2[] HphRect(double x0, double y0, double x1, double y1) =>
        [HphV(x0, y0), HphV(x1, y0), HphV(x1, y1), HphV(x0, y1)];

    /// <summary>
    /// Places `segments` evenly spaced vertices starting at angle 0. With the default of 24, they
    /// sit 15 degrees apart.
    /// </summary>
    static Vector2[] HphCircle(double x, double y, double r, int segments = 24) =>
        Enumerable.Range(0, segments).Select(i => HphV(x + r * Math.Cos(2 * Math.PI * i / segments),
            y + r * Math.Sin(2 * Math.PI * i / segments))).ToArray();

    /// <summary>
    /// Main and marks are measured together, so both geometries share one origin and overlay each
    /// other exactly.
    /// </summary>
    static Geometry HphFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
    {
        var bounds = NameplatePlanarGeometry.Bounds([.. main, .. marks]);
        // The padding is one sixtieth of the larger side, but never below 1. For example, a 300 ×
        // 120 extent gets a pad of 5, while a 30 × 20 extent gets 1.
        var pad = Math.Max(1.0, Math.Max(bounds.Width, bounds.Height) / 60.0);
        var left = bounds.Left - pad;
        // Top gains the pad instead of losing it, because the polygons use a y-up frame in which
        // Top is the largest y.
        var top = bounds.Top + pad;
        // All marks are merged into one accent shape. With no marks, the accent geometry is built
        // from an empty list.
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], left, top);
        return FigureGeometry(main, left, top);
    }

    static IEnumerable<Vector2[]> HphSectionYz(HeadphoneStandPart part)
        => Services.HeadphoneStandCoverGeometry.SectionYz(part);

    /// <summary>
    /// Indices 2–3 and 4–5 of the bounds are taken as the y and z ranges. The y extent is cut at
    /// yMax, and a box whose remaining width is 1e-6 or less gives null.
    /// </summary>
    static Vector2[]? HphProjectYz(HeadphoneStandSolid solid, double yMax = double.PositiveInfinity)
    {
        var b = solid.Bounds;
        var y1 = Math.Min(b[3], yMax);
        return y1 - b[2] > 1e-6 ? HphRect(b[2], b[4], y1, b[5]) : null;
    }

    /// <summary>
    /// The main shape holds only saddle, lip and "web" parts. The accent holds a reference line at
    /// Zr and, when a band size is given, a W × H box standing on that line, centred at Ys0.
    /// </summary>
    static Geometry HeadphoneStandBandFigure(HeadphoneStandModel model, (double W, double H)? band, out Geometry accent)
    {
        var main = NameplatePlanarGeometry.Union(model.Parts
            .Where(p => p.Saddle || p.Lip || p.Tag == "web").SelectMany(HphSectionYz));
        // The line thickness scales with the span, with a floor of 0.08. For example, YB − YA = 60
        // gives 0.5.
        var mark = Math.Max(0.08, (model.YB - model.YA) / 120.0);
        var marks = new List<Vector2[]> { HphRect(model.YA - 1, model.Zr - mark / 2, model.YB + 1, model.Zr + mark / 2) };
        if (band is { } ba)
            marks.Add(HphRect(model.Ys0 - ba.W / 2, model.Zr, model.Ys0 + ba.W / 2, model.Zr + ba.H));
        return HphFigure(main, marks, out accent);
    }

    /// <summary>
    /// Draws the saddle profile. When a band radius and rest data both exist, it adds the band arc
    /// and short ticks at each rest segment.
    /// </summary>
    static Geometry HeadphoneStandArcFigure(HeadphoneStandModel model, double? rb, out Geometry accent)
    {
        var profile = model.Saddle;
        var main = NameplatePlanarGeometry.Union([profile.Polygon.Select(v => HphV(v.X, v.Y)).ToArray()]);
        var marks = new List<Vector2[]>();
        var mark = Math.Max(0.08, profile.Xmax / 80.0);
        // Without a radius or rest data, the accent stays empty.
        if (rb is double band
            && model.Rest is { } rest)
        {
            var line = new List<Vector2>();
            for (var i = 0; i <= 48; i++)
            {
                // Uses 49 samples across the profile width plus 2 on each side. For example, Xmax
                // = 40 gives steps of 84/48 = 1.75 from −42 to 42.
                var x = -profile.Xmax - 2 + (2 * profile.Xmax + 4) * i / 48.0;
                // Points with |x| at or beyond the radius are skipped, so the square root stays
                // real. Each kept point lies on the upper half of a circle of radius `band`
                // centred at (0, Zc).
                if (Math.Abs(x) < band) line.Add(HphV(x, rest.Zc + Math.Sqrt(band * band - x * x)));
            }
            // Each pair of neighbouring arc points becomes a quad raised by `mark`, which draws
            // the arc as a thin band.
            for (var i = 0; i + 1 < line.Count; i++)
                marks.Add([line[i], line[i + 1],
                    new Vector2(line[i + 1].X, line[i + 1].Y + (float)mark), new Vector2(line[i].X, line[i].Y + (float)mark)]);
            // Each rest segment gets a tick 2·mark tall on top of the profile at its midpoint. The
            // tick is at least `mark` wide, so a zero-length segment still shows.
            foreach (var (x0, x1) in rest.Segments)
            {
                var top = profile.TopAt((x0 + x1) / 2);
                marks.Add(HphRect(x0, top, Math.Max(x1, x0 + mark), top + mark * 2));
            }
        }
        return HphFigure(main, marks, out accent);
    }

    static Geometry HeadphoneStandSpaceFigure(HeadphoneStandModel model, out Geometry accent)
    {
        var bodies = new List<Vector2[]>();
        var phones = new List<Vector2[]>();
        // Style "S01" is drawn from bounding boxes in the x–z plane (bounds indices 0–1 and 4–5).
        // Every other style uses YZ sections and projections.
        if (model.Style == "S01")
        {
            foreach (var part in model.Parts)
            {
                var b = HeadphoneStandSolid.BoundsOf(part.Pieces);
                bodies.Add(HphRect(b[0], b[4], b[1], b[5]));
            }
            foreach (var phone in model.HeadphoneModel(0, 0, 0).Parts.Where(h => h.Kind != "band"))
            {
                var b = phone.Solid.Bounds;
                phones.Add(HphRect(b[0], b[4], b[1], b[5]));
            }
        }
        else
        {
            bodies.AddRange(model.Parts.SelectMany(HphSectionYz));
            // When the headphone can shift, it is drawn at −ShiftMax, 0 and +ShiftMax to show its
            // full travel. Otherwise it is drawn only at 0. Band parts are left out in both
            // branches.
            foreach (var dx in model.ShiftMax > 0 ? new[] { -model.ShiftMax, 0, model.ShiftMax } : new[] { 0.0 })
                foreach (var phone in model.HeadphoneModel(0, 0, dx).Parts.Where(h => h.Kind != "band"))
                {
                    var p = HphProjectYz(phone.Solid);
                    if (p is not null) phones.Add(p);
                }
        }
        return HphFigure(NameplatePlanarGeometry.Union(bodies), phones, out accent);
    }

    /// <summary>
    /// Assumes the model carries clamp data. Only z-axis body parts form the main shape, and
    /// pressure pads, desk and obstacle solids, and reference hardware go to the accent.
    /// </summary>
    static Geometry HeadphoneStandClampFigure(HeadphoneStandModel model, out Geometry accent)
    {
        var clamp = model.Clamp!;
        var main = NameplatePlanarGeometry.Union(model.MemberParts("body")
            .Where(p => p.Axis == 'z').SelectMany(HphSectionYz));
        // Projections are cut 12 units past the deeper of NeedDepth and YTip. This keeps long desk
        // or obstacle solids from stretching the frame, and drops solids that start at or beyond
        // that depth.
        var far = Math.Max(clamp.NeedDepth, clamp.YTip) + 12.0;
        var marks = new List<Vector2[]>();
        marks.AddRange(model.MemberParts("pressurePad").SelectMany(HphSectionYz));
        foreach (var o in model.Obstacles.Where(o => o.Kind is "desk" or "obst")
                     .Concat(model.References.Where(o => o.Kind is "softU" or "softL" or "nut" or "rod" or "knob")))
        {
            var p = HphProjectYz(o.Solid, far);
            if (p is not null) marks.Add(p);
        }
        return HphFigure(main, marks, out accent);
    }

    /// <summary>
    /// Assumes the model carries wall data. Two holes of diameter Dh are cut at x = 0, heights Z1
    /// and Z2, and the Wa × Ta arm block centred at Za is merged back in.
    /// </summary>
    static Geometry HeadphoneStandWallFigure(HeadphoneStandModel model, out Geometry accent)
    {
        var wall = model.Wall!;
        var main = NameplatePlanarGeometry.Difference(
            [wall.PlateOutline.Select(v => HphV(v.X, v.Y)).ToArray()],
            [HphCircle(0, wall.Z1, wall.Dh / 2, 32), HphCircle(0, wall.Z2, wall.Dh / 2, 32)]);
        main = NameplatePlanarGeometry.Union([.. main, HphRect(-wall.Wa / 2, wall.Za - wall.Ta / 2, wall.Wa / 2, wall.Za + wall.Ta / 2)]);
        var marks = new List<Vector2[]>();
        // Ring widths scale with Hp/120, with a floor of 0.08.
        var mark = Math.Max(0.08, wall.Hp / 120.0);
        // Head rings, between diameters Dk and Dh, are drawn only when both the head size and the
        // head height are known.
        if (wall.HeadKnown && wall.HeadHeightKnown)
            foreach (var z in new[] { wall.Z1, wall.Z2 })
                marks.AddRange(NameplatePlanarGeometry.Difference([HphCircle(0, z, wall.Dk / 2, 32)], [HphCircle(0, z, wall.Dh / 2, 32)]));
        // Each tool path is shown as a ring `mark` wide just inside ToolRadius, centred at x = 0
        // and the path's z.
        foreach (var tp in wall.ToolPaths)
            marks.AddRange(NameplatePlanarGeometry.Difference([HphCircle(0, tp.Z, wall.ToolRadius, 32)], [HphCircle(0, tp.Z, wall.ToolRadius - mark, 32)]));
        return HphFigure(main, marks, out accent);
    }

    /// <summary>
    /// Falls back to the raw value when no translated text exists for the choice key.
    /// </summary>
    internal static string HeadphoneStandChoiceName(string field, string value)
        => Services.TemplateUiText.Resolve(Services.TemplateUiText.ChoiceKey(
            Services.HeadphoneStandSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    /// <summary>
    /// Suffixed ids are reduced to their base id first. The label of the open panel's field wins;
    /// otherwise the resolved UI text is used, falling back to the resolver's own label.
    /// </summary>
    string HeadphoneStandFieldLabel(string id)
    {
        id = HeadphoneStandTemplateDefinition.BaseOf(id);
        return _hphPanel?.Fields.TryGetValue(id, out var field) == true ? field.Label
            : Services.TemplateUiText.Resolve(Services.TemplateUiText.FieldKey(
                Services.HeadphoneStandSettingsPresentation.Definition.AutomationPrefix, id), HeadphoneStandParameterResolver.Label(id));
    }

    /// <summary>
    /// Any role other than "pressurePad" is named by style: "S02" reads as clamp, and every other
    /// style reads as body.
    /// </summary>
    internal static string HeadphoneStandRoleName(string role, string style)
        => UiTexts[role == "pressurePad" ? "HeadphoneStand.Role.pressurePad"
            : style == "S02" ? "HeadphoneStand.Role.clamp"
            : "HeadphoneStand.Role.body"];

    // ── Summary text ──

    static string HphMm(double value) => HeadphoneStandParameterResolver.R(value, 2);

    /// <summary>
    /// Adding 0 turns a rounded −0 into +0, so −0.004 at 2 digits prints "0", not "-0". The "0.##"
    /// format drops trailing zeros, so 1.50 prints "1.5", using the current culture's decimal mark.
    /// </summary>
    static string HphNumber(double value, int digits = 2)
    {
        var r = Math.Round(value, digits) + 0;
        return r.ToString(digits > 0 ? "0." + new string('#', digits) : "0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Shorter lists print a dash rather than a partial size.
    /// </summary>
    static string HphT3(IReadOnlyList<double> size)
        => size.Count >= 3 ? $"{HphMm(size[0])} × {HphMm(size[1])} × {HphMm(size[2])} mm" : "—";

    // ── Engine fragments back into translatable words ──

    // Maps a piece of the engine's fixed wording to its translation; returns null
    // when any part of the piece is not recognised.
    internal static string? HeadphoneStandArgument(string? piece)
    {
        if (string.IsNullOrEmpty(piece)) return null;
        // An exact match of a whole fragment wins before any splitting.
        if (HeadphoneStandFragmentKey(piece) is { } whole) return UiTexts[whole];
        // A "step.pad" prefix is translated with its direction only when the rest is a fragment
        // whose key contains ".dir.". Any other remainder falls through to the later rules.
        var pad = HeadphoneStandParameterResolver.Fragment("step.pad");
        if (piece.StartsWith(pad, StringComparison.Ordinal))
        {
            var direction = HeadphoneStandFragmentKey(piece[pad.Length..]);
            if (direction?.Contains(".dir.", StringComparison.Ordinal) == true)
                return UiTexts.Format("HeadphoneStand.Arg.step.padDir", UiTexts[direction]);
        }
        // A compound item, joined by the engine's own separator, is translated part
        // by part, and is used only when every part was understood.
        foreach (var (separator, joinKey) in new[] { ("、", "StorageLabel.Rules.NameSeparator"),
                                                     ("，", "HeadphoneStand.Arg.ClauseSeparator") })
            if (HeadphoneStandTopLevelSplit(piece, separator) is { Length: > 1 } parts
                && parts.Select(HeadphoneStandArgument).ToArray() is { } translated
                && translated.All(p => p is not null))
                return string.Join(UiTexts[joinKey], translated!);
        // A known phrase is translated as a whole.
        if (HeadphoneStandSubPhrase(piece) is { } phrase)
            return phrase;
        // Matches a number parameter by its resolver label. The result is that field's UI label,
        // cut before the first ASCII or full-width parenthesis and trimmed; for example "Depth
        // (mm)" becomes "Depth". A parenthesis at index 0 is kept.
        if (HeadphoneStandTemplateDefinition.NumberKeys.FirstOrDefault(
                k => HeadphoneStandParameterResolver.Label(k) == piece) is { } key)
        {
            var label = Services.TemplateUiText.Resolve(Services.TemplateUiText.FieldKey(
                Services.HeadphoneStandSettingsPresentation.Definition.AutomationPrefix, key),
                HeadphoneStandParameterResolver.Label(key));
            var paren = label.IndexOfAny(['(', '（']);
            return (paren > 0 ? label[..paren] : label).Trim();
        }
        // A sentence spoken as two parts with no engine separator, translated
        // where the two meet.
        for (var cut = 1; cut < piece.Length; cut++)
            if (HeadphoneStandSubPhrase(piece[..cut]) is { } first
                && HeadphoneStandSubPhrase(piece[cut..]) is { } second)
                return first + second;
        // A line of figures joined by "/" or "·", translated figure by figure.
        foreach (var separator in new[] { "/", "·" })
            if (piece.Contains(separator, StringComparison.Ordinal)
                && piece.Split(separator).Select(HeadphoneStandArgument).ToArray() is { } translated
                && translated.All(p => p is not null))
                return string.Join(separator, translated!);
        // Reached when no rule matched, or when a split left some part untranslated. The recursive
        // calls always receive strictly shorter parts, so the recursion ends.
        return null;
    }

    // Splits at the separator only outside parentheses; unbalanced parentheses give null.
    static string[]? HeadphoneStandTopLevelSplit(string piece, string separator)
    {
        // ASCII and full-width parentheses count as the same nesting. For example, "a、b(c、d)"
        // split at "、" gives ["a", "b(c、d)"].
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < piece.Length; i++)
        {
            var c = piece[i];
            // A closing parenthesis with nothing open makes the whole piece unsplittable.
            if (c is '(' or '（') depth++;
            else if (c is ')' or '）') { if (--depth < 0) return null; }
            else if (depth == 0 && string.CompareOrdinal(piece, i, separator, 0, separator.Length) == 0)
            {
                parts.Add(piece[start..i]);
                start = i + separator.Length;
                // Skips the rest of the separator, so a multi-character separator is not matched
                // again inside itself.
                i += separator.Length - 1;
            }
        }
        if (depth != 0) return null;
        // The tail is always added, so a piece without the separator yields a single element.
        // Callers treat that as no split.
        parts.Add(piece[start..]);
        return [.. parts];
    }

    /// <summary>
    /// Keeps the engine's own wording when no translation is found.
    /// </summary>
    static string HeadphoneStandArgumentText(string? piece) => HeadphoneStandArgument(piece) ?? piece!;

    /// <summary>
    /// Looks for the first fragment whose text equals the piece exactly, ordinal, and prefixes its
    /// key. With no match, the default key is null, so the method returns null.
    /// </summary>
    static string? HeadphoneStandFragmentKey(string piece)
        => HeadphoneStandParameterResolver.Fragments
            .FirstOrDefault(p => p.Value == piece).Key is { } key ? "HeadphoneStand.Arg." + key : null;
}
