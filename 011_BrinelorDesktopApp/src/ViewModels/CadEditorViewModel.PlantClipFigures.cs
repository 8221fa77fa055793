/*
 * Drives the plant clip template inside the CAD editor. It fills the settings panel's summary
 * block and its style cards, warms evaluator results on the thread pool, and turns an evaluated
 * model into Avalonia geometries in millimetres. Each warm-up records a string key in a field
 * before its task starts. A repeated request with the same key starts nothing, and a finished task
 * clears the key only if it is still its own, then refreshes the UI only when the current inputs
 * still match. The figure builders collect main rings and accent rings and hand both to PcFigure,
 * which shifts them by one shared offset so the two layers line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Clipper2Lib;
using System.Numerics;
using System.IO;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PlantClip;
using PriraFen.Core.AiCad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The settings panel currently shown. A finished style warm-up compares its panel against this
    /// by reference, and field labels are read from it.
    /// </summary>
    private TemplateSettingsViewModel? _pclPanel;
    /// <summary>
    /// Inputs key plus device key of the style warm-up in flight, or null when none is running. It
    /// blocks a second warm-up for the same inputs.
    /// </summary>
    private string? _pclStyleWarmKey;
    /// <summary>
    /// Like the style key, but it also holds the instance's result version and id, so a new result
    /// or another instance warms again.
    /// </summary>
    private string? _pclWarmKey;
    /// <summary>
    /// Static, so every editor instance shares it. It is keyed by the language code and piece, so
    /// switching language never returns text built for another language.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Language, string Piece), string> PlantClipArgumentCache = new();

    private void RefreshPlantClipSummary(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, TorviNia.Geometry.Templates.PlantClip.PlantClipModel? model, bool pending, CadPartSetTemplateInstance? shown)
    {
        // Lines are listed only when an instance is shown. With none, the block keeps its notices
        // but has no lines.
        var summary = PclBlock("summary");
        summary.Lines = shown is null ? Array.Empty<DeskPlateLine>() : PlantClipSummaryLines(shown);
        // Make it explicit that the displayed model does not follow the
        // current parameters.
        var notices = new List<DeskPlateNotice>();
        // A stale notice is added only when the shown instance was built from other inputs. It is
        // Info when the model is valid or still pending, and Warning otherwise. Its text is the
        // conflict text only for an existing, invalid model that is not pending. The expected size
        // is appended only for a valid, non-pending model with exactly three envelope values.
        if (shown is not null && !PlantClipSameInput(values, shown))
        {
            notices.Add(new DeskPlateNotice(model?.IsValid == true || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts[model is not null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"]
                + (model is not null && model.IsValid && model.EnvelopeSize.Count == 3 && !pending
                    ? CadTexts.Format("PenHolder.Panel.Expected.Value", PcT3(model.EnvelopeSize), shown.ResultVersion) : ""),
                "Design.PlantClip.Summary.Expected"));
        }

        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", PlantClipParameterResolver.R(90d, 2)),
            "Design.PlantClip.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PlantClip.Panel.ReferenceNote"], "Design.PlantClip.Summary.Reference"));
        summary.Notices = notices;
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    private void FillPlantClipStyleChoices(TemplateSettingsViewModel vm)
    {
        if (!vm.Fields.TryGetValue("style", out var field))
        {
            return;
        }

        // Snapshot of every field as a contract value, with ordinal keys. It feeds both the
        // warm-up key and the per-style drafts.
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        var device = PlantClipCurrentDevice();
        // One draft per style: a copy of the current values with only "style" overridden, so each
        // card previews that style under the user's other settings.
        var drafts = PlantClipTemplateDefinition.Styles
            .ToDictionary(style => style, style => new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(style) }, StringComparer.Ordinal);
        // Only styles not yet in the evaluator cache need a background warm-up, so the refill after
        // a finished warm-up finds none and starts no other.
        var candidates = drafts.Values
            .Where(v => PlantClipEvaluator.TryCached(v, device) is null)
            .ToArray();
        if (candidates.Length > 0)
        {
            // The key joins the inputs key and the device key. A change of either one counts as
            // new work.
            var key = PlantClipParameterResolver.InputKey(values) + "|" + device.Key;
            // If a warm-up for this same key is already running, none is started. The cards below
            // are still rebuilt from whatever is cached.
            if (_pclStyleWarmKey != key)
            {
                _pclStyleWarmKey = key;
                _pclStyleWarm = WarmPlantClipStyleChoicesAsync(vm, candidates, key, device);
            }
        }

        // One card per style with its cross-section (the axial figure) as the thumbnail, in the sibling
        // TemplateSettingsGraphicOption form; a style that does not evaluate is listed without one.
        field.GraphicOptions = PlantClipTemplateDefinition.Styles.Select(style =>
        {
            PlantClipModel? model = null;
            try
            {
                // Only these three exception types are swallowed, leaving the model null so the
                // card shows no thumbnail. Any other exception propagates out of the Select.
                model = TorviNia.Geometry.Templates.PlantClip.PlantClipEvaluator.EvaluateCached(drafts[style], device);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
            }
            var thumb = model?.IsValid == true ? PlantClipAxialFigure(model, out _) : null;
            // Each card's automation id is the field's id plus "." plus the style, for example
            // "<field id>.S02".
            return new TemplateSettingsGraphicOption(style, UiTexts["PlantClip.Style." + style], thumb, field.AutomationId + "." + style);
        }).ToList();
        // Called after the option list is replaced, so the field picks up the new cards.
        field.RefreshResources();
    }

    // One background evaluation per style, cached, then one normal refresh.
    // A key that changed meanwhile (another edit, style change, reopening)
    // skips the refresh.
    private async System.Threading.Tasks.Task WarmPlantClipStyleChoicesAsync(TemplateSettingsViewModel vm, IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts, string key, TorviNia.Geometry.Templates.PlantClip.PlantClipDevice device)
    {
        try
        {
            // All drafts are evaluated in one thread-pool task. An exception stops the loop, so
            // later drafts in the list stay unwarmed.
            await System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var draft in drafts)
                {
                    TorviNia.Geometry.Templates.PlantClip.PlantClipEvaluator.EvaluateCached(draft, device);
                }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
        }

        // The key is cleared only if no newer warm-up has replaced it, so a later run's key is
        // never erased.
        if (_pclStyleWarmKey == key)
        {
            _pclStyleWarmKey = null;
        }
        // Refills only if this panel is still the open one and the current inputs and device give
        // the same key. Otherwise the results stay in the evaluator cache and the newer state does
        // its own refill.
        if (ReferenceEquals(vm, _pclPanel) && PlantClipParameterResolver.InputKey(PlantClipValues()) + "|" + PlantClipCurrentDevice().Key == key)
        {
            FillPlantClipStyleChoices(vm);
        }
    }

    private void WarmPlantClip(CadPartSetTemplateInstance instance)
    {
        // Uses the current device. The overload below takes an explicit one.
        WarmPlantClip(instance, PlantClipCurrentDevice());
    }

    private void WarmPlantClip(CadPartSetTemplateInstance instance, TorviNia.Geometry.Templates.PlantClip.PlantClipDevice device)
    {
        // Parameters, result version, instance id (in "N" format) and device key are joined with
        // "|". Calling again while the same key is in flight returns early.
        var key = PlantClipParameterResolver.InputKey(instance.Parameters) + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N") + "|" + device.Key;
        if (key == _pclWarmKey)
        {
            return;
        }
        _pclWarmKey = key;
        // Started without being awaited. Completion is observed only through the key check inside
        // the async method.
        _ = WarmPlantClipAsync(instance, device, key);
    }

    private async System.Threading.Tasks.Task WarmPlantClipAsync(CadPartSetTemplateInstance instance, TorviNia.Geometry.Templates.PlantClip.PlantClipDevice device, string key)
    {
        var ok = true;
        try
        {
            // Runs on the thread pool. Only the three listed exception types are turned into ok =
            // false. Anything else faults the discarded task.
            await System.Threading.Tasks.Task.Run(() => TorviNia.Geometry.Templates.PlantClip.PlantClipEvaluator.EvaluateCached(instance.Parameters, device));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            ok = false;
        }

        if (_pclWarmKey == key)
        {
            _pclWarmKey = null;
        }
        // After a failed evaluation nothing is refreshed, but the key has already been released,
        // so a later call may try again.
        if (!ok)
        {
            return;
        }
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only when the preview is open and one of its choices is an
        // output of this instance.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c => instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }

        // Preview and panel are refreshed only while a plant clip edit is open.
        if (_pclEdit is not null)
        {
            SchedulePreviewRefresh(true);
            RefreshPlantClipPanel();
        }
    }

    // ------------------------------------------------------------------
    // Plant clip drawing from the evaluated kernel output, in millimetres.
    // ------------------------------------------------------------------
    private static Vector2 PcV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners are returned in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1).
    /// </summary>
    private static Vector2[] PcRect(double x0, double y0, double x1, double y1) =>
        new[] { PcV(x0, y0), PcV(x1, y0), PcV(x1, y1), PcV(x0, y1) };

    /// <summary>
    /// Maps kernel (X, Z) pairs onto vector x and y.
    /// </summary>
    private static Vector2[] PcRing(IEnumerable<(double X, double Z)> ring) =>
        ring.Select(p => PcV(p.X, p.Z)).ToArray();

    /// <summary>
    /// A circle drawn as an annulus of width line: the circle at r + line/2 minus the one at r −
    /// line/2, each with 96 points. For r = 10 and line = 0.2 the radii are 10.1 and 9.9. The inner
    /// radius is clamped at 0.001, so a tiny r still gives a filled disc.
    /// </summary>
    private static IEnumerable<Vector2[]> PcCircleLine(double cx, double cy, double r, double line)
    {
        return NameplatePlanarGeometry.Difference(
            new[] { PcRing(TorviNia.Geometry.Templates.Planter.PlanterPlanar.Circle(cx, cy, r + line / 2, 96)) },
            new[] { PcRing(TorviNia.Geometry.Templates.Planter.PlanterPlanar.Circle(cx, cy, Math.Max(0.001, r - line / 2), 96)) });
    }

    private static Avalonia.Media.Geometry PcFigure(Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Avalonia.Media.Geometry accent)
    {
        // Bounds cover main and marks together, so the offset fits both layers.
        var bounds = NameplatePlanarGeometry.Bounds(MainAndMarks().ToArray());
        // The margin is the larger side divided by 60, but at least 0.5. A 120 × 40 figure gets 2,
        // and a 20 × 10 figure gets 0.5. Both geometries use the same left and top.
        double margin = Math.Max(0.5, Math.Max(bounds.Width, bounds.Height) / 60d), left = bounds.Left - margin, top = bounds.Top + margin;
        // Marks are unioned first so overlapping marks form one outline. With no marks the accent
        // is built from an empty set.
        accent = FigureGeometry(marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : Array.Empty<Vector2[]>(), left, top);
        return FigureGeometry(main, left, top);

        IEnumerable<Vector2[]> MainAndMarks()
        {
            foreach (var ring in main)
            {
                yield return ring;
            }
            foreach (var ring in marks)
            {
                yield return ring;
            }
        }
    }

    /// <summary>
    /// Converts Clipper integer points to millimetres through PlanterPlanar.U, one ring per path.
    /// </summary>
    private static Vector2[][] PcRegion(Paths64 region) =>
        region.Select(r => r.Select(p => PcV(TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(p.X), TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(p.Y))).ToArray()).ToArray();

    // Cross-section thumbnail: member regions (band-local when the zone is
    // "band" and available, else main body), reference circles, the support
    // obstacle, and the built loop rings.
    private static Avalonia.Media.Geometry PlantClipCrossFigure(TorviNia.Geometry.Templates.PlantClip.PlantClipModel model, string zone, out Avalonia.Media.Geometry accent, bool loops = false)
    {
        var shape = model.Shape;
        var parts = new List<Vector2[]>();
        foreach (var member in model.Members)
        {
            if (shape.Regions.TryGetValue(member, out var levels))
            {
                // In the "band" zone the second level is used, falling back to the first when it
                // is null. Any other zone always takes the first.
                parts.AddRange(PcRegion(zone == "band" ? levels.Item2 ?? levels.Item1 : levels.Item1));
            }
        }
        // The span is at least 4, and the line width is span/160 but at least 0.15. A span of 40
        // gives 0.25, and a span of 10 gives 0.15.
        double span = Math.Max(shape.XR - shape.XL, 4.0);
        double line = Math.Max(0.15, span / 160.0);
        var marks = new List<Vector2[]>();
        // The axial window is ZA to ZB for "band", otherwise 0 to ZA. Reference segments and the
        // obstacle are clipped to this window.
        double a0 = zone == "band" ? shape.ZA : 0.0, a1 = zone == "band" ? shape.ZB : shape.ZA;
        if (model.References is { } r)
        {
            foreach (var ax in new[] { r.Plant, r.Stake })
            {
                if (ax.Use && ax.C is { } c)
                {
                    // Segments with radii equal to six decimals are drawn once.
                    foreach (var s in ax.Segments(a0, a1).Segments.DistinctBy(m => Math.Round(m.R, 6)))
                    {
                        marks.AddRange(PcCircleLine(c.Item1, c.Item2, s.R, line));
                    }
                }
            }
            // The obstacle is drawn only when its Item5–Item6 range overlaps the window by more
            // than the tolerance. It appears as a frame: its box minus the box inset by one line
            // width.
            if (r.Obstacle is { Use: true, Box: { } o } && Math.Min(o.Item6, a1) - Math.Max(o.Item5, a0) > SplitCollarAxisRotationTolerance)
            {
                marks.AddRange(NameplatePlanarGeometry.Difference(new[] { PcRect(o.Item1, o.Item3, o.Item2, o.Item4) }, new[] { PcRect(o.Item1 + line, o.Item3 + line, o.Item2 - line, o.Item4 - line) }));
            }
        }
        if (loops && model.Strap.Use && model.References?.Strap is { Known: true } strap)
        {
            foreach (var loop in model.Loops.Where(l => l.Built))
            {
                // The ring is the hull offset by the strap thickness T minus the hull itself at d
                // = 0, which leaves a band of width T around the loop.
                var outer = PlantClipHullRing(loop.Hull, 0.0);
                var inner = PlantClipHullRing(loop.Hull, strap.T);
                marks.AddRange(NameplatePlanarGeometry.Difference(new[] { inner }, new[] { outer }));
            }
        }
        // A unit square stands in when no member region exists, so the bounds and the figure are
        // never empty.
        if (parts.Count == 0)
        {
            parts.Add(PcRect(0, 0, 1, 1));
        }
        return PcFigure(parts.ToArray(), marks, out accent);
    }

    // The hull outline expanded by d: straight connectors plus arcs stepped
    // in 4° increments.
    private static Vector2[] PlantClipHullRing(TorviNia.Geometry.Templates.PlantClip.PlantClipHull hull, double d)
    {
        var pts = new List<Vector2>();
        foreach (var p in hull.Pieces)
        {
            if (p.IsArc)
            {
                double a0 = p.A0;
                double a1 = p.A1;
                // Unwraps the end angle past the start. For an arc from 350° to 10°, a1 becomes
                // 370°.
                while (a1 < a0)
                {
                    a1 += Math.PI * 2.0;
                }
                // Steps are at most π/45 (4°). A 20° arc gives n = 5 and 6 points, with both ends
                // included.
                int n = Math.Max(1, (int)Math.Ceiling((a1 - a0) / (Math.PI / 45.0)));
                for (int i = 0; i <= n; i++)
                {
                    double a = a0 + ((a1 - a0) * i / n);
                    pts.Add(PcV(p.Cx + ((p.R + d) * Math.Cos(a)), p.Cy + ((p.R + d) * Math.Sin(a))));
                }
            }
            else
            {
                // Outward normal of a counter-clockwise tangent is (sin θ, -cos θ).
                double nx = Math.Sin(p.Theta), ny = -Math.Cos(p.Theta);
                // Straight pieces contribute only their two offset end points; consecutive pieces
                // join through the next piece's points.
                pts.Add(PcV(p.P0.Item1 + (nx * d), p.P0.Item2 + (ny * d)));
                pts.Add(PcV(p.P1.Item1 + (nx * d), p.P1.Item2 + (ny * d)));
            }
        }
        return pts.ToArray();
    }

    // Material cross-section at height y = -1 from the kernel solid:
    // body and closure.
    private static Avalonia.Media.Geometry PlantClipAxialFigure(TorviNia.Geometry.Templates.PlantClip.PlantClipModel model, out Avalonia.Media.Geometry accent)
    {
        // Both members are cut at y = −1. A missing member gives an empty set.
        Vector2[][] body = model.Member("body") is { } b ? PlantClipCut(b.Solid.Layers, -1.0).ToArray() : Array.Empty<Vector2[]>();
        var closure = model.Member("closure") is { } c ? PlantClipCut(c.Solid.Layers, -1.0).ToList() : new List<Vector2[]>();
        // With no body intervals, the first closure interval (or else a unit square) becomes the
        // main shape so the bounds stay defined. The closure is still drawn as the accent.
        if (body.Length == 0)
        {
            body = closure.Count > 0 ? new[] { closure[0] } : new[] { PcRect(0, 0, 1, 1) };
        }
        return PcFigure(body, closure, out accent);
    }

    // x-intervals a layer stack fills at height y0 — from the kernel layers.
    private static IEnumerable<Vector2[]> PlantClipCut(IReadOnlyList<TorviNia.Geometry.Templates.Planter.PlanterLayer> layers, double y0)
    {
        foreach (var l in layers)
        {
            var crossings = new List<double>();
            foreach (var r in l.Region0)
            {
                for (int i = 0; i < r.Count; i++)
                {
                    var a = r[i]; var b = r[(i + 1) % r.Count];
                    double x0v = TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(a.X), y0v = TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(a.Y);
                    double x1v = TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(b.X), y1v = TorviNia.Geometry.Templates.Planter.PlanterPlanar.U(b.Y);
                    double ea = y0v - y0, eb = y1v - y0;
                    // A crossing is taken only when the edge's ends fall on opposite sides of y0.
                    // A vertex lying exactly on y0 counts as not above.
                    if (ea != eb && (ea > 0) != (eb > 0))
                    {
                        // Linear interpolation along the edge. An edge from (0,−2) to (0,2) cut at
                        // y0 = −1 gives t = 0.25 and x = 0.
                        double t = ea / (ea - eb);
                        crossings.Add(x0v + ((x1v - x0v) * t));
                    }
                }
            }
            crossings.Sort();
            // Sorted crossings are paired as enter/exit, like a scanline. A square spanning x 0–4
            // gives one interval [0,4], drawn over the layer's Z0–Z1.
            for (int i = 0; i + 1 < crossings.Count; i += 2)
            {
                // Intervals of 1e-6 mm or less are dropped.
                if (crossings[i + 1] - crossings[i] > 1e-6)
                {
                    yield return PcRect(crossings[i], l.Z0, crossings[i + 1], l.Z1);
                }
            }
        }
    }

    // Top view: a 0.8 mm cell per 1 mm step by path pose state, plus marks
    // at the plan's breaks.
    private static Avalonia.Media.Geometry PlantClipPathFigure(TorviNia.Geometry.Templates.PlantClip.PlantClipModel model, TorviNia.Geometry.Templates.PlantClip.PlantClipPathPlan plan, out Avalonia.Media.Geometry accent)
    {
        var built = new List<Vector2[]>();
        var marks = new List<Vector2[]>();
        // There are 100 cells, one per millimetre, each 0.8 wide and 6 high, and each sampled at
        // its centre (i + 0.5).
        for (int i = 0; i < 100; i++)
        {
            double x0 = i, x1 = i + 0.8;
            string state = model.PathPose(i + 0.5).State;
            // A "hit" cell is only an accent and is not built. A "touch" cell is built and also
            // gets a thin accent bar from 2.6 to 3.4.
            if (state == "hit")
            {
                marks.Add(PcRect(x0, 0.0, x1, 6.0));
                continue;
            }
            built.Add(PcRect(x0, 0.0, x1, 6.0));
            if (state == "touch")
            {
                marks.Add(PcRect(x0, 2.6, x1, 3.4));
            }
        }
        foreach (double bx in plan.Breaks())
        {
            // Each break becomes a mark just below the strip, from −1.6 to −0.4, and twice the
            // seam margin wide.
            marks.Add(PcRect(bx - EmbossTool2DSeamMargin, -1.6, bx + EmbossTool2DSeamMargin, -0.4));
        }
        return PcFigure(built.ToArray(), marks, out accent);
    }

    /// <summary>
    /// When no localized text exists for the choice, the raw value is used.
    /// </summary>
    internal static string PlantClipChoiceName(string field, string value) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey(PlantClipSettingsPresentation.Definition.AutomationPrefix, field, value), value);
    private string PlantClipFieldLabel(string id)
    {
        // The id is reduced to its base first. The open panel's label wins; otherwise it is the
        // localized field text, falling back to the resolver's label.
        id = PlantClipTemplateDefinition.BaseOf(id);
        return _pclPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(PlantClipSettingsPresentation.Definition.AutomationPrefix, id), PlantClipParameterResolver.Label(id));
    }
    /// <summary>
    /// "closure" always maps to the closure role. Any other role is named by style: S02 dual, S03
    /// seat, everything else ring.
    /// </summary>
    internal static string PlantClipRoleName(string role, string style) => UiTexts[role == "closure" ? "PlantClip.Role.closure" : style switch { "S02" => "PlantClip.Role.dual", "S03" => "PlantClip.Role.seat", _ => "PlantClip.Role.ring" }];
    /// <summary>
    /// A missing or non-enum style, or one not in the style list, is read as "S01".
    /// </summary>
    private static string PlantClipStyleOf(CadPartSetTemplateInstance instance) =>
        instance.Parameters.TryGetValue("style", out var v) && v is TemplateEnumValue { Value: var s } && PlantClipTemplateDefinition.Styles.Contains(s, StringComparer.Ordinal) ? s : "S01";
    private static string PcMm(double value) => PlantClipParameterResolver.R(value, 2);
    private static string PcMm3(double value) => PlantClipParameterResolver.R(value, 3);
    private static string PcMm4(double value) => PlantClipParameterResolver.R(value, 4);
    private static string PcArea(double value) => PlantClipParameterResolver.R(value, 3);
    /// <summary>
    /// With fewer than three values this returns a dash. Otherwise it returns three two-decimal
    /// values joined by "×" with a "mm" suffix.
    /// </summary>
    private static string PcT3(IReadOnlyList<double> size) => size.Count >= 3 ? $"{PcMm(size[0])} × {PcMm(size[1])} × {PcMm(size[2])} mm" : "—";

    internal static string? PlantClipArgument(string piece)
    {
        // A null or empty piece returns null and is never cached.
        if (string.IsNullOrEmpty(piece))
        {
            return null;
        }
        var key = (UiTexts.LanguageCode, piece);
        if (PlantClipArgumentCache.TryGetValue(key, out var known))
        {
            return known;
        }
        var result = PlantClipArgumentCore(piece);
        // Once the cache holds more than 8192 entries it is emptied entirely before the new entry
        // is stored, which bounds its size without tracking usage.
        if (PlantClipArgumentCache.Count > 8192)
        {
            PlantClipArgumentCache.Clear();
        }
        return PlantClipArgumentCache[key] = result;
    }
}
