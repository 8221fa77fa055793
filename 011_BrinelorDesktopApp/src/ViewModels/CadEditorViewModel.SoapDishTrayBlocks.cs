/*
 * Builds the soap-dish detail panels of the template settings view from the computed model. For
 * two-piece styles with geometry it fills the seat, feet, cleanability and water-level blocks; for
 * S01 it fills an outlet block; in every other case it sets each of those blocks to null so the
 * view drops them. Each block comes from SdhBlock, is reset with SdhClear, is filled with lines,
 * notices and an optional figure, and is handed to vm.SetBlock under the same key. The summary
 * block, the style thumbnails and the schematic u-z section figures share the SdhFigure helper,
 * which draws the main outline and an accent overlay in one frame.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Importing;
using Avalonia.Media.TextFormatting;
using SkiaSharp;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Shared CAD editor workspace state used by the desktop shell.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// 接水板細節區塊：座位、腳、清潔性、水位；S01 另有排水口區塊。
    /// </summary>
    private void RefreshSoapDishTrayBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SoapDishModel? current,
        bool pending,
        SoapDishModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The style comes from the parameter values, but each detailed block below also checks the
        // source model, so a block appears only when the computed source is of that kind.
        var style = SoapDishParameterResolver.E(values, "style");
        var sourceNotice = SoapDishSourceNotice(current, pending, source, shown, "tray");
        // Holds zero or one source notice; most blocks spread it after their own rule notice, so
        // the same source notice shows on each of those panels.
        DeskPlateNotice[] status = sourceNotice is null ? [] : [sourceNotice];

        // Both tests are needed: the style must be two-piece, and the source must have geometry
        // and the Two flag. The pattern also binds the source as two; if either test fails, the
        // else branch removes all four blocks.
        if (SoapDishTemplateDefinition.IsTwoPiece(style) && source is { HasGeometry: true, Two: true } two)
        {
            // === 座位：怎麼填、怎麼算的 ===
            var seat = SdhBlock("seat-figure");
            SdhClear(seat);
            // The fit value is the seat width minus the clearance (width 40, clearance 0.4 gives
            // 39.6). The lip line uses the value text with a fixed 1.6 only when Lip is positive,
            // and the no-lip text for zero or less.
            seat.Lines =
            [
                new DeskPlateLine(
                    CadTexts["SoapDish.Seat.Fit"],
                    CadTexts.Format("SoapDish.Seat.FitValue", SdhMm(two.Clearance), SdhMm(two.SeatWidth), SdhMm(two.SeatWidth - two.Clearance)),
                    "Design.SoapDish.Seat.Fit"),
                new DeskPlateLine(
                    CadTexts["SoapDish.Seat.Grid"],
                    CadTexts.Format("SoapDish.Seat.GridValue", SdhMm(two.Zs), SdhMm(two.ZTop), SdhMm(two.LocatingDepth)),
                    "Design.SoapDish.Seat.Grid"),
                new DeskPlateLine(
                    CadTexts["SoapDish.Seat.Lip"],
                    two.Lip > 0
                        ? CadTexts.Format("SoapDish.Seat.LipValue", SdhMm(two.Lip), SdhMm(1.6))
                        : CadTexts["SoapDish.Seat.NoLip"],
                    "Design.SoapDish.Seat.Lip"),
            ];
            // The seat figure returns its accent through out, so the main geometry and the accent
            // overlay are set together and stay aligned.
            seat.Figure = SoapDishSeatFigure(two, out var seatAccent);
            seat.FigureAccent = seatAccent;
            seat.FigureCaption = CadTexts["SoapDish.Seat.FigureCaption"];
            seat.Notices = status;
            vm.SetBlock("seat-figure", seat);

            // 腳：腳墊觸地面積
            var feet = SdhBlock("feet-readout");
            SdhClear(feet);
            // With no feet the block gets no lines, only an info notice.
            if (two.Feet.Count > 0)
            {
                var rows = new List<DeskPlateLine>();
                for (var i = 0; i < two.Feet.Count; i++)
                {
                    var f = two.Feet[i];
                    // The foot's (U, V) position goes through ToUse with z = 0, and only the X and
                    // Y of the result are shown.
                    var ends = two.ToUse(new CadVector3(f.U, f.V, 0));
                    // Contact share is 100 × Contact / Area, shown with no decimals; contact 12.5
                    // on area 50 gives 25. A zero or negative area shows 0 rather than dividing.
                    // The label counts from 1, while the automation id suffix keeps the zero-based
                    // index.
                    rows.Add(new DeskPlateLine(
                        CadTexts.Format("SoapDish.Feet.Foot", i + 1),
                        CadTexts.Format(
                            "SoapDish.Feet.FootValue",
                            SdhMm(f.Length),
                            SdhMm(ends.X),
                            SdhMm(ends.Y),
                            SdhNumber(f.Contact, 1),
                            SdhNumber(f.Area > 0 ? 100d * f.Contact / f.Area : 0d, 0)),
                        "Design.SoapDish.Feet.Foot." + i));
                }
                // A closing row reports FeetDistinct against the total number of feet.
                rows.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Feet.Distinct"],
                    CadTexts.Format("SoapDish.Feet.DistinctValue", two.FeetDistinct, two.Feet.Count),
                    "Design.SoapDish.Feet.Distinct"));
                feet.Lines = rows;
                feet.Notices =
                [
                    new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Feet.Rule"], "Design.SoapDish.Feet.Rule"),
                    .. status,
                ];
            }
            else
            {
                feet.Notices = [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Feet.None"], "Design.SoapDish.Feet.None")];
            }
            vm.SetBlock("feet-readout", feet);

            // 碗：清潔性
            var clean = SdhBlock("clean-readout");
            SdhClear(clean);
            // The order line is always first; the lift, notch and check lines below are added only
            // when their data exists.
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["SoapDish.Clean.Order"], CadTexts["SoapDish.Clean.OrderValue"], "Design.SoapDish.Clean.Order"),
            };
            // Lift is optional. The soap line shows the soap rise next to a fixed 5 and the rim
            // value.
            if (two.Lift is { } lift)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Clean.Soap"],
                    CadTexts.Format("SoapDish.Clean.SoapValue", SdhMm(lift.SoapRise), SdhMm(5), SdhMm(lift.Rim)),
                    "Design.SoapDish.Clean.Soap"));
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Clean.Support"],
                    CadTexts.Format("SoapDish.Clean.SupportValue", SdhMm(lift.SupportRise), SdhMm(two.SupportLow)),
                    "Design.SoapDish.Clean.Support"));
            }
            if (two.Notch)
            {
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Clean.Notch"],
                    CadTexts.Format("SoapDish.Clean.NotchValue", SdhMm(two.NotchWidth), SdhMm(two.ZNotchBottom)),
                    "Design.SoapDish.Clean.Notch"));
            }
            if (two.CleanCheck is { } check)
            {
                // Only one result is reported. A soap hit wins even if the support also hit, a
                // support hit comes next, and the clear text appears only when neither exists.
                var hit = check.SoapHit is { } s
                    ? CadTexts.Format("SoapDish.Clean.SoapHit", SdhNumber(s.Progress, 1), SoapDishArgumentText(s.Obstacle), SdhMm(s.Penetration))
                    : check.SupportHit is { } p
                        ? CadTexts.Format("SoapDish.Clean.SupportHit", SdhNumber(p.Progress, 1), SoapDishArgumentText(p.Mover), SoapDishArgumentText(p.Obstacle), SdhMm(p.Penetration))
                        : CadTexts["SoapDish.Clean.Clear"];
                // The check line pairs that result with the number of soap and support samples.
                lines.Add(new DeskPlateLine(
                    CadTexts["SoapDish.Clean.Check"],
                    CadTexts.Format("SoapDish.Clean.CheckValue", hit, check.SoapSamples, check.SupportSamples),
                    "Design.SoapDish.Clean.Check"));
            }
            clean.Lines = lines;
            clean.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Clean.Rule"], "Design.SoapDish.Clean.Rule"),
                .. status,
            ];
            vm.SetBlock("clean-readout", clean);

            // 碗：溢流、建議水位、目前水位與留存
            var bowl = SdhBlock("level-figure");
            SdhClear(bowl);
            // With capacity data the block shows overflow, recommended, current and target lines
            // plus a figure. Without it the block shows only the retained-water line under the
            // drain rule.
            if (two.Capacity is { } cap)
            {
                var levelLines = new List<DeskPlateLine>
                {
                    new(CadTexts["SoapDish.Level.Overflow"], CadTexts.Format("SoapDish.Level.OverflowValue", SdhMm(cap.OverflowZ), SoapDishArgumentText(SoapDishParameterResolver.Fragment("overflow." + cap.OverflowBy)), SdhMl(cap.Volume)), "Design.SoapDish.Level.Overflow"),
                    new(CadTexts["SoapDish.Level.Recommended"], CadTexts.Format("SoapDish.Level.RecommendedValue", SdhMm(cap.RecommendedZ), SdhMl(cap.RecommendedVolume), SoapDishArgumentText(SoapDishParameterResolver.Fragment("rec." + cap.RecommendedBy))), "Design.SoapDish.Level.Recommended"),
                };
                {
                    // The current level also shows its height above Tb (level − Tb). A null Level
                    // shows the unknown text.
                    levelLines.Add(new DeskPlateLine(CadTexts["SoapDish.Level.Current"], two.Level is { } level ? CadTexts.Format("SoapDish.Level.CurrentValue", SdhMm(level), SdhMm(level - two.Tb), SdhMl(two.LevelVolume)) : CadTexts["SoapDish.Level.CurrentUnknown"], "Design.SoapDish.Level.Current"));
                    // The 0.000001 tolerance lets a recommended volume that equals the target pass
                    // despite rounding. With target 150 and recommended 120 the short text shows
                    // 30; with target 100 it is ok and the difference is −20. A NaN or infinite
                    // target shows the unknown text.
                    levelLines.Add(new DeskPlateLine(CadTexts["SoapDish.Level.Target"], double.IsFinite(cap.Target) ? CadTexts.Format(cap.RecommendedVolume + 0.000001 >= cap.Target ? "SoapDish.Level.TargetOk" : "SoapDish.Level.TargetShort", SdhMl(cap.Target), SdhMl(cap.Target - cap.RecommendedVolume)) : CadTexts["SoapDish.Level.TargetUnknown"], "Design.SoapDish.Level.Target"));
                }
                bowl.Lines = levelLines;
                bowl.Figure = SoapDishLevelFigure(two, out var levelAccent);
                bowl.FigureAccent = levelAccent;
                bowl.FigureCaption = CadTexts["SoapDish.Level.FigureCaption"];
                bowl.Notices =
                [
                    new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Level.Rule"], "Design.SoapDish.Level.Rule"),
                    .. status,
                ];
            }
            else
            {
                // Depths of 0.05 or less count as no retained water. The S01 block uses the same
                // threshold.
                bowl.Lines =
                [
                    new DeskPlateLine(CadTexts["SoapDish.Level.Remain"], CadTexts.Format(two.RetentionDepth > 0.05 ? "SoapDish.Level.RemainValue" : "SoapDish.Level.RemainNone", SdhMm(two.RetentionDepth), SdhMl(two.RetentionVolume)), "Design.SoapDish.Level.Remain"),
                ];
                bowl.Notices =
                [
                    new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Level.DrainRule"], "Design.SoapDish.Level.DrainRule"),
                    .. status,
                ];
            }
            vm.SetBlock("level-figure", bowl);
        }
        else
        {
            vm.SetBlock("seat-figure", null);
            vm.SetBlock("feet-readout", null);
            vm.SetBlock("clean-readout", null);
            vm.SetBlock("level-figure", null);
        }

        // === 碗：S01 排水口 ===
        if (style == "S01" && source is { HasGeometry: true, Style: "S01" } soapdish)
        {
            var body = SdhBlock("body-clean");
            SdhClear(body);
            body.Lines =
            [
                new DeskPlateLine(
                    CadTexts["SoapDish.Body.Outlet"],
                    CadTexts.Format("SoapDish.Body.OutletValue", SdhMm(soapdish.Wo), SdhMm(soapdish.ZSill)),
                    "Design.SoapDish.Body.Outlet"),
                new DeskPlateLine(
                    CadTexts["SoapDish.Body.Remain"],
                    CadTexts.Format(soapdish.RetentionDepth > 0.05 ? "SoapDish.Level.RemainValue" : "SoapDish.Level.RemainNone", SdhMm(soapdish.RetentionDepth), SdhMl(soapdish.RetentionVolume)),
                    "Design.SoapDish.Body.Remain"),
            ];
            body.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Body.Rule"], "Design.SoapDish.Body.Rule"),
                .. status,
            ];
            vm.SetBlock("body-clean", body);
        }
        else
        {
            vm.SetBlock("body-clean", null);
        }
    }

    /// <summary>Summary block: result lines plus pending/conflict, default-rule and reference notices.</summary>
    private void RefreshSoapDishSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SoapDishModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var summary = SdhBlock("summary");
        // With no shown instance, the summary has no result lines.
        summary.Lines = shown is null ? System.Array.Empty<DeskPlateLine>() : SoapDishSummaryLines(shown);

        var notices = new List<DeskPlateNotice>();

        // A notice appears only when an instance is shown and the current values differ from its
        // input. Its kind is Info when the model is valid or a result is pending, and Warning
        // otherwise. The conflict text needs a model that is invalid and not pending, so a null
        // model that is not pending gets a Warning with the pending text. The envelope size and
        // result version are appended only for a valid model with geometry, a three-entry
        // EnvelopeSize and nothing pending.
        if (shown is not null && !SoapDishSameInput(values, shown))
        {
            notices.Add(new DeskPlateNotice(
                model?.IsValid is true || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is { IsValid: false } && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                + (model is { HasGeometry: true, IsValid: true } && model.EnvelopeSize is { Length: 3 } && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", SdhT3(model.EnvelopeSize), shown.ResultVersion)
                    : string.Empty),
                "Design.SoapDish.Summary.Expected"));
        }

        // The default-rule and reference notices are added every time, after any expected-result
        // notice.
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", SoapDishParameterResolver.R(90, 2)), "Design.SoapDish.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["SoapDish.Panel.ReferenceNote"], "Design.SoapDish.Summary.Reference"));

        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    /// <summary>樣式選項：每個樣式一個圖示選項。</summary>
    private void FillSoapDishStyleChoices(TemplateSettingsViewModel vm)
    {
        // Without a style field there is nothing to decorate, so the options stay as they are.
        if (!vm.Fields.TryGetValue("style", out var field))
        {
            return;
        }

        // Snapshots every field's current value with ordinal keys. Each option copies it with only
        // style replaced, so its thumbnail shows the present parameters under that style. When
        // TryCached yields no model, the option gets no figure.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), System.StringComparer.Ordinal);
        field.GraphicOptions = SoapDishTemplateDefinition.Styles
            .Select(s => new TemplateSettingsGraphicOption(
                    s,
                    SoapDishParameterResolver.ChineseName(s),
                    SoapDishParameterResolver.TryCached(new Dictionary<string, TemplateParameterValue>(values, System.StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(s) }) is { } m
                        ? SoapDishPlanFigure(m, out _) : null,
                    field.AutomationId + "." + s))
            .ToList();
        // Called after GraphicOptions is replaced so the field picks up the new options.
        field.RefreshResources();
    }

    // ---- 肥皂碗 figure 幾何 -------------------------------
    // 只是示意：u-z 斷面與標記區。
    private static Vector2 SdhV(double x, double y) => new Vector2((float)x, (float)y);

    /// <summary>
    /// Corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1), so the winding direction depends on which
    /// corner is passed first.
    /// </summary>
    private static Vector2[] SdhRect(double x0, double y0, double x1, double y1) =>
    [
        SdhV(x0, y0), SdhV(x1, y0), SdhV(x1, y1), SdhV(x0, y1),
    ];

    /// <summary>
    /// The bounds cover both the main rings and the marks, and the same x0/y1 origin is passed to
    /// FigureGeometry for both, so the accent lines up with the outline. The padding is the larger
    /// side divided by 60, but at least 1: a 300-wide frame pads 5, a 30-wide frame pads 1. Marks
    /// are unioned first, and no marks gives an empty accent ring set.
    /// </summary>
    private static Geometry? SdhFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry? accent)
    {
        // 外框由主體與標記共同決定；邊距隨尺寸而定。
        var all = main.Concat(marks).ToArray();
        var frame = NameplatePlanarGeometry.Bounds(all);
        var pad = Math.Max(1, Math.Max(frame.Width, frame.Height) / 60d);
        var x0 = frame.Left - pad;
        var y1 = frame.Top + pad;
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : [], x0, y1);
        return FigureGeometry(main, x0, y1);
    }

    /// <summary>
    /// Builds a frame by subtracting the crop rectangle from a rectangle 10000 larger on every
    /// side, then subtracts that frame from the rings. This keeps only what lies inside [x0,x1] ×
    /// [y0,y1], provided the rings lie within that 10000 margin.
    /// </summary>
    private static Vector2[][] SdhCrop(Vector2[][] rings, double x0, double y0, double x1, double y1)
        => NameplatePlanarGeometry.Difference(rings, NameplatePlanarGeometry.Difference(
            new[] { SdhRect(x0 - 10000, y0 - 10000, x1 + 10000, y1 + 10000) },
            new[] { SdhRect(x0, y0, x1, y1) }));

    /// <summary>u-z 斷面上的零件區——讀真斷面，不由包絡盒自行裁切。 </summary>
    /// <remarks>多邊形零件用 v0 切線分段，每段一個矩形；凸殼零件取 v0 平面上的截面。</remarks>
    internal static IEnumerable<Vector2[]> SoapDishSectionUz(SoapDishPart part, double v0)
    {
        // For axis x only the outer ring is cut, and holes are ignored. Each interval where the
        // line at v0 crosses it becomes the second coordinate of a rectangle spanning A0 to A1.
        if (part.Axis == 'x')
        {
            var rings = new List<IReadOnlyList<CadVector2>> { part.Outer.Select(q => new CadVector2(q.X, q.Y)).ToArray() };
            foreach (var (from, to) in SoapDishPolygons.LineCut(rings, v0))
            {
                yield return SdhRect(part.A0, from, part.A1, to);
            }
            yield break;
        }
        // Any axis other than x and c swaps each point's coordinates and includes holes. The cut
        // intervals then become the first coordinate, with A0 to A1 as the second.
        if (part.Axis != 'c')
        {
            var swapped = new List<IReadOnlyList<CadVector2>> { part.Outer.Select(q => new CadVector2(q.Y, q.X)).ToArray() };
            swapped.AddRange(part.Holes.Select(hole => hole.Select(q => new CadVector2(q.Y, q.X)).ToArray()));
            foreach (var (from, to) in SoapDishPolygons.LineCut(swapped, v0))
            {
                yield return SdhRect(from, part.A0, to, part.A1);
            }
            yield break;
        }
        // 軸 c：凸殼各邊與 y = v0 平面的交點，依角度排序成截面。
        var h = part.Convex;
        // An edge contributes a point only when its ends lie on opposite sides of y = v0; an end
        // exactly on v0 counts as not above. k = da / (da − db) falls in [0,1]: da = 2 and db = −1
        // give k = 2/3. The 1e-12 guard skips near-equal offsets.
        var cuts = new List<(double L, double Z)>();
        foreach (var face in h.FaceIndices)
            for (var i = 0; i < face.Length; i++)
            {
                var a = h.Points[face[i]];
                var b = h.Points[face[(i + 1) % face.Length]];
                var da = a.Y - v0;
                var db = b.Y - v0;
                if ((da > 0) != (db > 0) && Math.Abs(da - db) >= 1e-12)
                {
                    var k = da / (da - db);
                    cuts.Add((a.X + (b.X - a.X) * k, a.Z + (b.Z - a.Z) * k));
                }
            }
        // Fewer than three crossings cannot form an area, so the part yields no section.
        if (cuts.Count < 3)
            yield break;

        // Sorting by angle around the mean of the points orders them around the section. Because
        // the slice of a convex hull is convex, this gives a valid polygon.
        var cl = cuts.Average(p => p.L);
        var cz = cuts.Average(p => p.Z);
        yield return cuts.OrderBy(p => Math.Atan2(p.Z - cz, p.L - cl)).Select(p => SdhV(p.L, p.Z)).ToArray();
    }

    private static Geometry? SoapDishSupportFigure(SoapDishModel model, out Geometry? accent)
    {
        // Every part is cut at v0 = 0 and the pieces are unioned into one outline.
        var pieces = model.Parts
            .SelectMany(p => SoapDishSectionUz(p, 0))
            .ToArray();
        var main =
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(pieces);
        // The soap mark is centred on u = 0, SoapU wide, and runs from SoapBottom up by SoapT.
        var marks = new List<Vector2[]>
        {
            SdhRect(-model.SoapU / 2, model.SoapBottom, model.SoapU / 2, model.SoapBottom + model.SoapT),
        };
        return SdhFigure(main, marks, out accent);
    }

    // 排水輪廓：零件在出水口 u 位置的斷面；出水口高度畫成水平帶。
    private static Geometry? SoapDishDrainFigure(SoapDishModel model, out Geometry? accent)
    {
        // Parts are sectioned at the outlet's u position, Uo, using the cover geometry's Section
        // rather than SoapDishSectionUz.
        var us = model.Uo;
        var pieces = model.Parts
            .SelectMany(p => Services.SoapDishCoverGeometry.Section(p, us))
            .ToArray();
        var main =
            NameplatePlanarGeometry.Union(pieces);
        var mouthZ = model.ZSill;
        // The band is Hd / 80 thick but never under 0.08; Hd 40 gives 0.5.
        var strip = Math.Max(0.08, model.Hd / 80);
        // The outlet band is centred on ZSill and runs from Hd − 2 to Hd plus the spout length,
        // with at least 2 past Hd.
        var marks = new List<Vector2[]>
        {
            SdhRect(model.Hd - 2, mouthZ - strip / 2, model.Hd + Math.Max(model.SpoutLength, 2), mouthZ + strip / 2),
        };
        if (model.Spout is { } sp)
        {
            // The spout mark spans two band widths before −VTip and rises from 0 to ZTip, but at
            // least one band thickness, so a tip at z = 0 still draws.
            marks.Add(SdhRect(-sp.VTip - strip * 2, 0, -sp.VTip, Math.Max(sp.ZTip, strip)));
        }
        return SdhFigure(main, marks, out accent);
    }
}
