using System.Numerics;
using Avalonia.Media;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The shim wedge's lost panel/viewport helpers, written from 019 ShimWedgeModel (body L/W/H0/H1, groove layout,
    // foot, obstacle, path) in the forms of their siblings (KnobPullFirstSeen, EnumeratePlanterReferenceOverlays,
    // SwFigure/ShimWedgeProfileFigure of CadEditorViewModel.ShimWedgeGrooveBlocks.cs).

    /// <summary>The "first seen" clause of an issue card: where on the slide-in path the issue first fires
    /// (019 ShimWedgeParameterResolver.FirstOnPath), or empty when it has no path point.</summary>
    private static string ShimWedgeFirstSeen(ShimWedgeModel model, ShimWedgeIssueContext context) =>
        ShimWedgeParameterResolver.FirstOnPath(model, context.PathKey) is { } first
            ? UiTexts.Format("ShimWedge.Issue.First", ShimWedgeParameterResolver.ProgressText(first.Progress), ShimWedgeArgumentText(first.Phase))
            : "";

    // The supported object's face outline (rect A × B or a 24-gon of D, centred on the foot), level with the foot height.
    private static CadVector3[]? ShimWedgeFootRing(ShimWedgeFoot foot, double z)
    {
        if (foot.X is not { } x || foot.Y is not { } y) return null;
        if (foot.Shape == "rect" && foot.A is { } a && foot.B is { } b)
            return [new(x - a / 2, y - b / 2, z), new(x + a / 2, y - b / 2, z), new(x + a / 2, y + b / 2, z), new(x - a / 2, y + b / 2, z)];
        if (foot.D is { } d)
            return [.. Enumerable.Range(0, 24).Select(i => new CadVector3(x + d / 2 * Math.Cos(i * Math.PI / 12), y + d / 2 * Math.Sin(i * Math.PI / 12), z))];
        return null;
    }

    /// <summary>Where a definite contact sets the body down: the supported face's outline at the foot height,
    /// raised by the insertion lift.</summary>
    private static IEnumerable<(CadVector3[] Corners, bool Closed)> ShimWedgeContactMarks(ShimWedgeModel model, ShimWedgeContact contact, double lift)
    {
        if (ShimWedgeFootRing(model.Foot, (model.Foot.H ?? model.HeightAt(model.Foot.X ?? 0)) + lift) is { } ring)
            yield return (ring, true);
    }

    /// <summary>The reference objects around the wedge: the obstacle's top over its span and the nominal top level.</summary>
    private static IEnumerable<(CadVector3[] Marks, bool Closed, string Text, string Tone)> ShimWedgeReferences(ShimWedgeModel model, double lift)
    {
        var hw = model.W / 2;
        if (model.Obstacle is { } obstacle)
            yield return ([new(obstacle.X0, -hw, obstacle.H), new(obstacle.X1, -hw, obstacle.H), new(obstacle.X1, hw, obstacle.H), new(obstacle.X0, hw, obstacle.H)],
                true, UiTexts.Format("ShimWedge.Ref.Obstacle", SwMm(obstacle.H)), "reference");
        if (model.NominalTop is { } top)
            yield return ([new(0, -hw, top + lift), new(model.L, -hw, top + lift)], false,
                UiTexts.Format("ShimWedge.Ref.NominalTop", SwMm(top)), "reference");
    }

    /// <summary>The top view: the body less its open grooves, with the supported face as the accent.</summary>
    private static Geometry ShimWedgeTopFigure(ShimWedgeModel model, out Geometry? accent)
    {
        var hw = model.W / 2;
        var grooves = (model.Layout?.Slots ?? []).Select(s => SwRect(s.X1, -hw, s.X2, hw)).ToArray();
        var main = NameplatePlanarGeometry.Difference([SwRect(0, -hw, model.L, hw)], grooves);
        var marks = ShimWedgeFootRing(model.Foot, 0) is { } ring ? new[] { ring.Select(p => SwV(p.X, p.Y)).ToArray() } : [];
        var figure = SwFigure(main, marks, out var mark);
        accent = mark;
        return figure;
    }

    /// <summary>The side view with the grooves cut down from the slope by their depth; the grooves are the accent.</summary>
    private static Geometry ShimWedgeGrooveFigure(ShimWedgeModel model, out Geometry? accent)
    {
        var depth = model.GrooveInput?.depth ?? 0;
        var grooves = (model.Layout?.Slots ?? []).Select(s => new[]
        {
            SwV(s.X1, model.HeightAt(s.X1) - depth), SwV(s.X2, model.HeightAt(s.X2) - depth),
            SwV(s.X2, model.HeightAt(s.X2)), SwV(s.X1, model.HeightAt(s.X1)),
        }).ToArray();
        var side = new[] { SwV(0, 0), SwV(model.L, 0), SwV(model.L, model.H1), SwV(0, model.H0) };
        var figure = SwFigure(NameplatePlanarGeometry.Difference([side], grooves), grooves, out var mark);
        accent = mark;
        return figure;
    }

    /// <summary>The slide-in path as a 0–100 % bar, with the hits and maybes marked where they first fire.</summary>
    private static Geometry ShimWedgePathFigure(ShimWedgePath path, out Geometry? accent)
    {
        var marks = path.Hits.Select(h => h.Progress).Concat(path.Maybes.Select(m => m.Progress))
            .Where(double.IsFinite).Select(p => SwRect(p - 0.6, -1, p + 0.6, 5)).ToArray();
        var figure = SwFigure([SwRect(0, 0, 100, 4)], marks, out var mark);
        accent = mark;
        return figure;
    }

    /// <summary>A style card's thumbnail: the profile of the style's cached model (CadEditorViewModel.ShimWedgeGrooveBlocks.cs ShimWedgeProfileFigure);
    /// none until the warm has solved it.</summary>
    private static Geometry? ShimWedgeStyleFigure(IReadOnlyDictionary<string, TemplateParameterValue> draft) =>
        ShimWedgeParameterResolver.TryCached(draft) is { HasGeometry: true, Body: not null } model
            ? ShimWedgeProfileFigure(model, out _, out _)
            : null;
}
