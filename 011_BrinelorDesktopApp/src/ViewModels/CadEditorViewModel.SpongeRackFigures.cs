using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Media;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.SpongeRack;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The sponge rack's panel figures (the SoapDish figure form over SrkFigure): each view is the union of the
    // model's parts projected onto that view, with the block's subject as the accent.

    /// <summary>The parts projected onto a view: 'z' = plan (X, Y), 'y' = front (X, Z), 'x' = side (Y, Z).
    /// A part drawn along the view's own axis keeps its outline and holes; any other part (the convex
    /// walls, drains and ribs too) shows as the hull of its pieces' corner points in that view.</summary>
    private static Vector2[][] SrkView(IEnumerable<SpongeRackPart> parts, char view)
    {
        var rings = new List<Vector2[]>();
        foreach (var part in parts)
        {
            if (part.Axis == view && part.Outer.Length > 2)
            {
                rings.AddRange(NameplatePlanarGeometry.Difference([SrkRing(part.Outer)], part.Holes.Select(SrkRing)));
                continue;
            }
            foreach (var piece in part.Pieces)
            {
                var hull = SrkHull(piece.Points.Select(p => view switch
                {
                    'z' => (p.X, p.Y),
                    'y' => (p.X, p.Z),
                    _ => (p.Y, p.Z),
                }));
                if (hull.Length > 2) rings.Add(hull);
            }
        }
        return rings.Count == 0 ? [] : NameplatePlanarGeometry.Union(rings);
    }

    // The convex hull of projected points (monotone chain), counter-clockwise; fewer than three
    // distinct points give an empty ring.
    private static Vector2[] SrkHull(IEnumerable<(double X, double Y)> points)
    {
        var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (pts.Length < 3) return [];
        static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<(double X, double Y)>();
        foreach (var pass in new[] { pts, pts.Reverse().ToArray() })
        {
            var start = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull.Count < 3 ? [] : hull.Select(p => SrkV(p.X, p.Y)).ToArray();
    }

    // The plan with the slots cut through the grid as the accent.
    private static Geometry? SpongeRackGridFigure(SpongeRackModel grid, out Geometry? accent)
    {
        var slots = grid.Slots.Where(s => s.Length > 2).Select(SrkRing).ToArray();
        return SrkFigure(NameplatePlanarGeometry.Difference(SrkView(grid.Parts, 'z'), slots), slots, out accent);
    }

    // The side: the rails' support level across the depth and the front window, when there is one.
    private static Geometry? SpongeRackSideFigure(SpongeRackModel grid, out Geometry? accent)
    {
        var main = SrkView(grid.Parts, 'x');
        var box = NameplatePlanarGeometry.Bounds(main);
        var mark = System.Math.Max(0.2, box.Width / 120d);
        var marks = new List<Vector2[]> { SrkRect(box.Left, grid.ZSupport - mark / 2, box.Left + box.Width, grid.ZSupport + mark / 2) };
        if (grid.Window is { } win) marks.Add(SrkRect(win.Y0, win.Zw0, win.Y1, win.Zt0));
        return SrkFigure(main, marks, out accent);
    }

    // The side with the drain floor (DrainAt) drawn along the depth as a thin band.
    private static Geometry? SpongeRackDrainFigure(SpongeRackModel path, out Geometry? accent)
    {
        var main = SrkView(path.Parts, 'x');
        var box = NameplatePlanarGeometry.Bounds(main);
        var mark = System.Math.Max(0.2, box.Width / 120d);
        double y0 = box.Left, y1 = box.Left + box.Width;
        var floor = new List<Vector2[]>();
        for (var i = 0; i < 40; i++)
        {
            double a = y0 + (y1 - y0) * i / 40, b = y0 + (y1 - y0) * (i + 1) / 40;
            floor.Add([SrkV(a, path.DrainAt(a)), SrkV(b, path.DrainAt(b)), SrkV(b, path.DrainAt(b) + mark), SrkV(a, path.DrainAt(a) + mark)]);
        }
        return SrkFigure(main, floor, out accent);
    }

    // The side with the hanger's arms and bridges as the accent.
    private static Geometry? SpongeRackHookFigure(SpongeRackModel source, out Geometry? accent) =>
        SrkFigure(SrkView(source.Parts, 'x'), SrkView(source.Parts.Where(p => p.Tag is "arm" or "bridge"), 'x'), out accent);

    // The front plate less its screw openings (016 SpongeRackHoleContour), the openings as the accent. The
    // contour is ready when the openings union to simple rings (Openings gives none otherwise).
    private static Geometry? SpongeRackPlateFigure(SpongeRackModel source, out Geometry? accent, out bool contourReady)
    {
        var openings = source.Holes is { } holes ? SpongeRackHoleContour.Openings(holes) : [];
        contourReady = openings.Count > 0;
        var cut = openings.Select(SrkRing).ToArray();
        var plate = source.PlateOutline.Length > 2 ? [SrkRing(source.PlateOutline)] : SrkView(source.Parts, 'y');
        return SrkFigure(NameplatePlanarGeometry.Difference(plate, cut), cut, out accent);
    }
}
