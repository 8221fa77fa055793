/*
 * Turns a stencil evaluation into 2-D Avalonia geometries for the workspace. It also runs the
 * stencil commands that pick a library graphic, start the text or free-draw flow, and fit the
 * design to its domain. Drawing converts Clipper regions, bridge rings and stroke points to float
 * rings, then frames every layer of one figure from a shared padded origin so the layers line up.
 * The async commands first snapshot _stcEdit and _stcPanel, and after each await they return early
 * if the edit session changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Stencil;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the graphic pick dialog's task, set just before it is awaited.
    /// </summary>
    private Task<string?>? _stcConfirmTask;

    private static Vector2 StcV(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1).
    /// </summary>
    private static Vector2[] StcRect(double x0, double y0, double x1, double y1) => new[]
    {
        StcV(x0, y0), StcV(x1, y0), StcV(x1, y1), StcV(x0, y1),
    };

    /// <summary>
    /// Flattens a Clipper region into rings and converts each integer point to a float vector; the
    /// sequence is lazy, so callers call ToArray.
    /// </summary>
    internal static IEnumerable<Vector2[]> StencilRings(Paths64 region) => CookieCutterPlanar.ToRings(region)
        .Select(r => r.Select(p => StcV(p.X, p.Y)).ToArray());

    /// <summary>
    /// Frames from the joint bounds, moving left and top outward by one sixtieth of the larger
    /// side, never less than 0.5. Example: bounds 120 by 30 give a pad of 2 and an origin of (Left
    /// − 2, Top + 2); a 12-wide shape gets the 0.5 floor.
    /// </summary>
    private static (double Left, double Top) StcFrame(IEnumerable<Vector2[]> all)
    {
        var b = NameplatePlanarGeometry.Bounds(all);
        var pad = Math.Max(0.5, Math.Max(b.Width, b.Height) / 60d);
        return (b.Left - pad, b.Top + pad);
    }

    /// <summary>
    /// Yields one quadrilateral per consecutive point pair, offset by half on each side along the
    /// unit normal, so together they trace the stroke at width 2·half. Fewer than two points yield
    /// nothing. Example: (0,0)→(3,4) with half 0.5 has length 5 and offset (−0.4, 0.3).
    /// </summary>
    private static IEnumerable<Vector2[]> StcBand(IReadOnlyList<CookieCutterPoint> points, double half)
    {
        for (var i = 1; i < points.Count; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            var ox = b.X - a.X;
            var oy = b.Y - a.Y;
            var length = Math.Sqrt((ox * ox) + (oy * oy));
            // Near-zero segments are skipped, since dividing by their length would inflate the
            // normal.
            if (length < SplitCollarAxisRotationTolerance)
            {
                continue;
            }

            var nx = -oy / length * half;
            var ny = ox / length * half;
            yield return new[]
            {
                StcV(a.X + nx, a.Y + ny), StcV(b.X + nx, b.Y + ny),
                StcV(b.X - nx, b.Y - ny), StcV(a.X - nx, a.Y - ny),
            };
        }
    }

    /// <summary>Vector projection for the Stencil 2-D workspace.</summary>
    internal static Geometry StencilDrawFigure(StencilEvaluation result, string view, out Geometry accent, out Geometry? danger, out Geometry? muted)
    {
        var model = result.Model;
        // The src view shows O; every other view prefers M and falls back to O when M has no
        // paths.
        var main = view is "src" ? model.O : (model.M.Count > 0 ? model.M : model.O);
        var outline = StencilRings(main).ToArray();
        var accentRings = Array.Empty<Vector2[]>();
        var dangerRings = Array.Empty<Vector2[]>();
        var mutedRings = Array.Empty<Vector2[]>();
        double half;
        switch (view)
        {
            case "src":
                accentRings = StencilRings(model.G).ToArray();
                break;
            // A reach or path view whose data is null matches no case and falls through to the
            // default bridge and island layers.
            case "reach" when result.Reach is { } reach:
                // Each opening's definitely reached axis region in the accent, its only possibly reached one in red.
                accentRings = reach.Openings.SelectMany(o => StencilRings(o.AxisDefinite)).ToArray();
                dangerRings = reach.Openings.SelectMany(o => StencilRings(o.AxisPossible)).ToArray();
                break;
            case "path" when result.Relations is { } relations:
                // Marker size is the larger BoxO side divided by 240, with a floor of 0.15. A 120
                // by 60 box gives 0.5, and a missing box counts as 1 and hits the floor.
                half = Math.Max(0.15, Math.Max(model.BoxO?.Width ?? 1d, model.BoxO?.Height ?? 1d) / 240d);
                // Each stroke's ends (First/Last of its points; an empty stroke has none) frame the accent box.
                accentRings = relations.Strokes.Where(s => s.Stroke.Points.Count > 0).SelectMany(s => new[] { StcRect(s.Stroke.First.X - half, s.Stroke.First.Y - half, s.Stroke.Last.X + half, s.Stroke.Last.Y + half) }).ToArray();
                // Every stroke is also drawn as bands along its points; strokes with under two
                // points add nothing.
                dangerRings = relations.Strokes.SelectMany(s => StcBand(s.Stroke.Points, half)).ToArray();
                break;
            default:
                // The live bridges' own rings in the accent, the floating (unconnected) islands' regions in red.
                accentRings = model.LiveBridges.Where(b => b.Ring is { Count: > 2 }).Select(b => b.Ring!.Select(p => StcV(p.X, p.Y)).ToArray()).ToArray();
                dangerRings = model.Islands.Where(i => !i.Connected).SelectMany(i => StencilRings(i.Region)).ToArray();
                break;
        }
        // With neither outline nor accent, a 0.01 square at the origin is returned and the red
        // layer is set to null even if it has rings.
        if (outline.Length + accentRings.Length == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            danger = null;
            muted = null;
            return FigureGeometry(new List<Vector2[]> { StcRect(0, 0, .01, .01) }, 0, 0);
        }
        // Every layer shares one frame so the overlays sit on the outline.
        var all = outline.Concat(accentRings).Concat(dangerRings).Concat(mutedRings).ToArray();
        var (left, top) = StcFrame(all);
        accent = FigureGeometry(accentRings, left, top);
        danger = dangerRings.Length > 0 ? FigureGeometry(dangerRings, left, top) : null;
        muted = mutedRings.Length > 0 ? FigureGeometry(mutedRings, left, top) : null;
        return FigureGeometry(outline, left, top);
    }

    /// <summary>Projects the actual stencil through the selected horizontal or vertical section plane.</summary>
    internal static Geometry StencilSectionFigure(StencilEvaluation model, StencilSectionPlane plane, out Geometry accent)
    {
        var outline = StencilSection.Cells(model, plane).Select(c => StcRect(c.U0, c.Z0, c.U1, c.Z1)).ToArray();
        // Only the plane with Id pen adds rows, each a bar from −Radius to Radius, 0.04 tall,
        // centred on its Z.
        var pen = plane.Id == "pen"
            ? StencilSection.PenRows(model).Select(r => StcRect(-r.Radius, r.Z - 0.02, r.Radius, r.Z + 0.02)).ToArray()
            : Array.Empty<Vector2[]>();
        if (outline.Length + pen.Length == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            return FigureGeometry(new List<Vector2[]> { StcRect(0, 0, .01, .01) }, 0, 0);
        }
        var (left, top) = StcFrame(outline.Concat(pen));
        accent = FigureGeometry(pen, left, top);
        return FigureGeometry(outline, left, top);
    }

    internal async Task PickStencilGraphicAsync()
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        // The gate must return exactly true, and the session must be unchanged after it.
        if (edit is null || vm is null || await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Graphic"]) != true || edit != _stcEdit)
        {
            return;
        }
        // A graphic counts as current only when the art source is lib; otherwise no row is marked.
        var current = StencilParameterResolver.ArtSource(StencilValues()) == "lib" ? StencilParameterResolver.GraphicKey(StencilValues()) : "";
        var rows = StencilTemplateDefinition.Graphics.Select(g => new DeskPlatePickRow(
            g.Key,
            StencilGraphicName(g.Key),
            CadTexts.Format("Design.Stencil.Graphic.RowDetail", CadTexts[g.Asymmetric ? "Design.Stencil.Graphic.Asym" : "Design.Stencil.Graphic.Sym"], g.Key == current ? CadTexts["Design.Stencil.Graphic.Current"] : ""),
            "Design.Stencil.Graphic.Row." + g.Key)
        { CoverId = StencilCoverGeometry.GraphicCoverId(g.Key), CoverTone = "blue" }).ToList();
        // The serial pairs this dialog with the EndStencilConfirm call below; any pending delayed
        // update is cancelled while the dialog is open.
        var serial = ++_stcConfirmSerial;
        _stcConfirming = true;
        _stcDelay?.Cancel();
        var confirm = DeskPlateDialog.AskPickAsync(CadTexts["Design.Stencil.Graphic.Title"], CadTexts["Design.Stencil.Graphic.PickBody"], rows,
            CadTexts["Design.Stencil.Graphic.PickFirst"], row => CadTexts.Format("Design.Stencil.Graphic.Use", row.Title), Array.Empty<(string Key, string Label, string Value)>(),
            new[] { new DeskPlateLine(CadTexts["Design.Stencil.Graphic.Source"], CadTexts["Design.Stencil.Graphic.SourceValue"], "Design.Stencil.Graphic.Source") });
        _stcConfirmTask = confirm;
        string? key;
        try
        {
            key = await confirm.ConfigureAwait(true);
        }
        finally
        {
            // Runs whether the dialog returns or throws.
            EndStencilConfirm(serial);
        }
        // A null key means nothing was chosen; a changed session discards the choice.
        if (edit != _stcEdit || key is null)
        {
            return;
        }
        await ChangeStencilGraphicAsync(key).ConfigureAwait(true);
    }

    private async Task StartStencilTextFlowAsync()
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null)
        {
            return;
        }
        // Стандартная надпись только получает включённую первую линию и сразу встаёт в выбор места.
        if (!StencilParameterResolver.LineEnabled(StencilValues(), 1) && vm.Fields.TryGetValue("t1.on", out var on))
        {
            // Turning line one on and yielding once lets work queued by the change run before the
            // location pick.
            on.Parameter.BooleanValue = true;
            await Task.Yield();
        }
        if (edit == _stcEdit)
        {
            // Runs even when the line was already on.
            StencilLocate("t1.s");
        }
    }

    private async Task StartStencilFreeDrawAsync()
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null)
        {
            return;
        }
        if (StencilParameterResolver.ArtSource(StencilValues()) != "draw" && vm.Fields.TryGetValue("i.src", out var src))
        {
            // Switches the source to draw only when it is not already draw, then yields like the
            // text flow.
            src.Parameter.SelectedOption = "draw";
            await Task.Yield();
        }
        if (edit == _stcEdit)
        {
            OpenStencil2D("art");
        }
    }

    internal async Task FitStencilToDomainAsync()
    {
        var edit = _stcEdit;
        var vm = _stcPanel;
        if (edit is null || vm is null || edit.DraftErrors.Count > 0)
        {
            return;
        }
        // This snapshot is the basis for the fit, the plan and the staleness check.
        var before = StencilValues();
        // The fit runs off the UI thread; ConfigureAwait(true) resumes on the caller's context for
        // the UI work after it.
        var fit = await Task.Run(() => StencilGraphics.FitToDomain(StencilParameterResolver.Resolve(before))).ConfigureAwait(true);
        if (edit != _stcEdit || vm != _stcPanel)
        {
            return;
        }
        if (!fit.Ok)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Place.FitNone"]);
            return;
        }
        // Turns the scale percent and offsets into a draft and readable lines, again off the UI
        // thread.
        var plan = await Task.Run(() => StencilParameterResolver.FitPlan(before, fit.ScalePercent, fit.Dx, fit.Dy, StencilSwitchEvaluate)).ConfigureAwait(true);
        if (edit != _stcEdit || vm != _stcPanel)
        {
            return;
        }
        // Only the confirm answer proceeds; each plan line becomes a dialog row keyed by its
        // index.
        if (await AskStencilAsync(StencilArgumentText(plan.Title), CadTexts["Design.Stencil.Place.FitBody"], "confirm", CadTexts["Design.Stencil.Place.FitConfirm"], Array.Empty<(string Key, string Label, string Value)>(),
            plan.Lines.Select((line, i) => new DeskPlateLine(CadTexts["Design.Stencil.Switch.Line"], StencilArgumentText(line), "Design.Stencil.Place.Fit." + i)).ToArray()).ConfigureAwait(true) != "confirm"
            || edit != _stcEdit || vm != _stcPanel)
        {
            return;
        }
        // If the values changed while the dialog was open, the plan rests on old values, so it is
        // reported stale and not applied.
        if (StencilParameterResolver.Canonical(StencilValues()) != StencilParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.Stencil.Preset.Stale"]);
            return;
        }
        ApplyStencilSet(plan.Draft);
    }

    /// <summary>
    /// A relation with no segments gets a hold phase from 40 to 60 percent; otherwise drawing runs
    /// from 10 to 90. Both start at 0 and finish at 100.
    /// </summary>
    internal static IReadOnlyList<(string Key, int Percent)> StencilPathActions(StencilRelationResult rel) => rel.Segments.Count <= 0
        ? new[] { ("start", 0), ("hold", 40), ("holdEnd", 60), ("done", 100) }
        : new[] { ("start", 0), ("draw", 10), ("drawEnd", 90), ("done", 100) };
}
