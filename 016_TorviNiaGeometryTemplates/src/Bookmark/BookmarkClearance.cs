/*
 * Answers clearance queries between rectangular windows or axis-aligned boxes and a height field
 * of material. BookmarkClearance gets the field's BookmarkMaterialIndex for each query, reads the
 * top height, XY gap or face contact area, and turns a signed gap into a class using NumEps.
 * BookmarkMaterialPiece holds one piece's outer ring and holes as coordinate arrays, with the
 * outer ring's bounding box. It gives the piece's area inside a horizontal band from edge
 * trapezoid sums, or inside a rectangle by clipping every ring and applying the shoelace formula.
 */
using System;
using System.Collections.Generic;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Bookmark;

public static class BookmarkClearance
{
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;

    /// <summary>
    /// The same margin is added on both axes before TopNear, so material lying just on the window
    /// edge is still found.
    /// </summary>
    public const double LocalInflate = 0.0001;

    /// <summary>
    /// Used as the open end of the y range given to FaceArea, so one call covers the whole extent
    /// on that side.
    /// </summary>
    private const double Far = 10_000;
    /// <summary>
    /// Th must exceed Ts by more than this before ContactArea splits the face into two y ranges.
    /// </summary>
    private const double RampEps = 1e-12;


    public static BookmarkTop TopIn(BookmarkHeightField field, BookmarkWindow window)
    {
        ArgumentNullException.ThrowIfNull(field);
        return BookmarkMaterialIndex.Of(field).TopIn(window);
    }

    public static double ProjectedArea(BookmarkHeightField field, BookmarkWindow window)
        => TopIn(field, window).Area;


    /// <summary>
    /// Relief is added only when Content is non-empty and Relief is positive, e.g. TopThickness 2
    /// and Relief 0.5 give 2.5, while a negative Relief gives 2.
    /// </summary>
    public static double ZTop(BookmarkHeightField field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var content = field.Chain;
        return content.TopThickness +
               (field.Content.Count > 0 && field.Relief > 0 ? field.Relief : 0);
    }

    public static double LocalTop(BookmarkHeightField field, BookmarkWindow window)
    {
        ArgumentNullException.ThrowIfNull(field);
        var near = BookmarkMaterialIndex.Of(field)
                             .TopNear(window.Inflate(LocalInflate, LocalInflate));
        // When no material is found near the inflated window, the field's overall top height is
        // used.
        return near ?? ZTop(field);
    }

    /// Luka w plaszczyznie XY; 0, gdy w oknie jest material.
    public static double GapXY(BookmarkHeightField field, BookmarkWindow window)
    {
        ArgumentNullException.ThrowIfNull(field);
        var index = BookmarkMaterialIndex.Of(field);
        return index.TopIn(window).HasMaterial ? 0 : index.BoundaryGap(window);
    }

    /// Pole styku czolowego na wysokosci z.
    public static double ContactArea(BookmarkHeightField field, BookmarkWindow window, double z)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A window with no area, or a field with an empty Region, has no contact.
        if (!window.HasArea || field.Region.Count == 0)
        {
            return 0;
        }

        var content = field.Chain;
        var index = BookmarkMaterialIndex.Of(field);
        var relief = field.Relief;
        double area = 0;

        // The negated comparison also picks the single range when Th or Ts is NaN; otherwise the
        // face below Y0 uses Ts and the face from Yj upward uses Th.
        if (content.IsS01 || !(content.Th > content.Ts + RampEps))
        {
            area += index.FaceArea(window, -Far, Far, content.Ts, relief, z);
        }
        else
        {
            area += index.FaceArea(window, -Far, content.Y0, content.Ts, relief, z);
            area += index.FaceArea(window, content.Yj, Far, content.Th, relief, z);
        }
        return area;
    }

    public static BookmarkBoxRelation BoxBody(
        BookmarkHeightField field,
        double cx, double cy, double cz,
        double hx, double hy, double hz)
    {
        ArgumentNullException.ThrowIfNull(field);

        var zBottom = cz - hz;
        var zTop = cz + hz;
        var window = new BookmarkWindow(cx - hx, cx + hx, cy - hy, cy + hy);
        var top = TopIn(field, window);
        if (!top.HasMaterial)
        {
            // With no material in the window the gap is the largest of the XY gap, the box
            // bottom's height above ZTop, and -zTop, e.g. GapXY 0, zBottom 3, ZTop 2.5, zTop 5
            // give max(0, 0.5, -5) = 0.5.
            var gap = Math.Max(GapXY(field, window), Math.Max(zBottom - ZTop(field), -zTop));
            return new BookmarkBoxRelation(BoxClass(gap), gap, 0, 0, null, BookmarkPart.None);
        }

        var gapZ = Math.Max(zBottom - top.Top, 0 - zTop);
        // Area is reported only at touch: the face contact area when the bottom sits on the top,
        // otherwise the whole projected area, since then the box top is at z = 0.
        var pole = Math.Abs(gapZ) <= NumEps
            ? (Math.Abs(zBottom - top.Top) <= NumEps ? ContactArea(field, window, top.Top) : top.Area)
            : 0;

        return new BookmarkBoxRelation(BoxClass(gapZ), gapZ, pole, top.Area, top.Top, top.Part);
    }

    /// <summary>
    /// Values above NumEps give Pen, values within NumEps of zero give Touch, and the rest give
    /// Sep.
    /// </summary>
    private static BookmarkRelationClass BoxClass(double v)
        => v > NumEps ? BookmarkRelationClass.Pen
         : Math.Abs(v) <= NumEps ? BookmarkRelationClass.Touch
         : BookmarkRelationClass.Sep;
}

/// Kawalek materialu: obrys i otwory.
internal sealed class BookmarkMaterialPiece
{
    public BookmarkMaterialPiece(CookieCutterPiece piece)
    {
        // Ring 0 is always the outer ring and holes follow, which the bounding-box step below
        // relies on.
        var rings = new List<IReadOnlyList<CookieCutterPoint>>(1 + piece.Holes.Count) { piece.Outer };
        rings.AddRange(piece.Holes);
        _xs = new double[rings.Count][];
        _ys = new double[rings.Count][];

        double x0 = double.PositiveInfinity;
        double x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            var xs = new double[ring.Count];
            var ys = new double[ring.Count];
            for (int i = 0; i < ring.Count; i++)
            {
                xs[i] = ring[i].X;
                ys[i] = ring[i].Y;
                // Only the outer ring sets the bounds, because holes lie inside it.
                if (r == 0)
                {
                    x0 = Math.Min(x0, xs[i]);
                    x1 = Math.Max(x1, xs[i]);
                    y0 = Math.Min(y0, ys[i]);
                    y1 = Math.Max(y1, ys[i]);
                }
            }
            _xs[r] = xs;
            _ys[r] = ys;
        }

        X0 = x0; X1 = x1; Y0 = y0; Y1 = y1;
        // The area comes from the piece and is not recomputed from the rings.
        Area = piece.Area;
    }

    public double X0 { get; }
    public double X1 { get; }
    public double Y0 { get; }
    public double Y1 { get; }
    public double Area { get; }
    public int RingCount => _xs.Length;

    public double[] RingX(int ring) => _xs[ring];
    public double[] RingY(int ring) => _ys[ring];

    /// Pole kawalka w pasie y od ya do yb.
    public double AreaIn(double ya, double yb)
    {
        // An empty or inverted band, or one missing the bounding box, gives 0; a band covering it
        // gives Area without any edge walk.
        if (!(yb > ya) || yb <= Y0 || ya >= Y1)
        {
            return 0;
        }
        if (ya <= Y0 && yb >= Y1)
        {
            return Area;
        }
        // Band area is AreaBelow(yb) minus AreaBelow(ya), using Area or 0 where the band passes a
        // bound, and clamped against rounding below zero.
        double lo = yb >= Y1 ? Area : AreaBelow(yb);
        double ho = ya <= Y0 ? 0 : AreaBelow(ya);
        return Math.Max(0, lo - ho);
    }

    /// Pole kawalka w prostokacie okna (przyciecie kazdego pierscienia do prostokata).
    public double AreaInRect(BookmarkWindow w)
    {
        if (!w.HasArea || w.X1 <= X0 || w.X0 >= X1 || w.Y1 <= Y0 || w.Y0 >= Y1)
        {
            return 0;
        }
        // A window that contains the whole bounding box returns Area without clipping.
        if (w.X0 <= X0 && w.X1 >= X1 && w.Y0 <= Y0 && w.Y1 >= Y1)
        {
            return Area;
        }

        double sum = 0;
        var buffer = new List<(double X, double Y)>();
        var swap = new List<(double X, double Y)>();
        for (int r = 0; r < _xs.Length; r++)
        {
            buffer.Clear();
            for (int i = 0; i < _xs[r].Length; i++)
            {
                buffer.Add((_xs[r][i], _ys[r][i]));
            }
            // The four passes alternate between the two lists so the fully clipped ring ends in
            // buffer, which the area loop reads.
            ClipHalf(buffer, swap, 0, w.X0, keepGreater: true);
            ClipHalf(swap, buffer, 0, w.X1, keepGreater: false);
            ClipHalf(buffer, swap, 1, w.Y0, keepGreater: true);
            ClipHalf(swap, buffer, 1, w.Y1, keepGreater: false);

            // The shoelace sum is signed, so a hole reduces the total only when wound opposite to
            // the outer ring; an empty clip adds nothing.
            double cross = 0;
            for (int i = 0; i < buffer.Count; i++)
            {
                var a = buffer[i];
                var b = buffer[(i + 1) % buffer.Count];
                cross += a.X * b.Y - b.X * a.Y;
            }
            sum += cross / 2;
        }
        return Math.Max(0, sum);
    }

    /// Pole ponizej y (suma trapezow krawedzi).
    private double AreaBelow(double y)
    {
        // Each edge adds its share below y of the integral of x dy, and over a closed ring this is
        // the signed area under y, since the cut along y adds nothing.
        double twice = 0;
        for (int r = 0; r < _xs.Length; r++)
        {
            var xs = _xs[r];
            var ys = _ys[r];
            int n = xs.Length;
            for (int i = 0; i < n; i++)
            {
                int j = i + 1 == n ? 0 : i + 1;
                double ya = ys[i], yb = ys[j];
                // Horizontal edges add nothing and are skipped, which also keeps the interpolation
                // below from dividing by zero.
                if (ya == yb)
                {
                    continue;
                }
                if (ya >= y && yb >= y)
                {
                    continue;
                }

                double xa = xs[i], xb = xs[j];
                if (ya <= y && yb <= y)
                {
                    twice += (xa + xb) / 2 * (yb - ya);
                    continue;
                }

                // Crossing point at height y, e.g. edge (0,0) to (2,4) with y = 2 gives xc = 1 and
                // adds (0 + 1) / 2 * 2 = 1.
                double xc = xa + (xb - xa) * (y - ya) / (yb - ya);
                if (ya < y)
                {
                    twice += (xa + xc) / 2 * (y - ya);
                }
                else
                {
                    twice += (xc + xb) / 2 * (yb - y);
                }
            }
        }
        return twice;
    }

    /// <summary>
    /// One Sutherland-Hodgman pass against an axis line: inside vertices are kept and a crossing
    /// point is added where an edge changes side, with points on the bound counting as inside.
    /// </summary>
    private static void ClipHalf(
        List<(double X, double Y)> src, List<(double X, double Y)> dst,
        int axis, double bound, bool keepGreater)
    {
        dst.Clear();
        int n = src.Count;
        for (int i = 0; i < n; i++)
        {
            var a = src[i];
            var b = src[(i + 1) % n];
            double va = axis == 0 ? a.X : a.Y;
            double vb = axis == 0 ? b.X : b.Y;
            bool aIn = keepGreater ? va >= bound : va <= bound;
            bool bIn = keepGreater ? vb >= bound : vb <= bound;
            if (aIn)
            {
                dst.Add(a);
            }
            if (aIn != bIn)
            {
                // Sides differ only when va differs from vb, so this division never divides by
                // zero.
                double t = (bound - va) / (vb - va);
                dst.Add(axis == 0
                    ? (bound, a.Y + t * (b.Y - a.Y))
                    : (a.X + t * (b.X - a.X), bound));
            }
        }
    }

    /// <summary>
    /// One array per ring, in the same order as the rings list, with the outer ring at index 0.
    /// </summary>
    private readonly double[][] _xs;
    private readonly double[][] _ys;
}
