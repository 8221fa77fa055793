/*
 * Builds the meshes, profiles, poses and outline rings used to draft a lidded box, mostly by
 * delegating to the PenHolder, Nameplate and DeskPlate helpers. Flat outlines are turned into
 * Vector2 rings and extruded between two heights by PenHolderGeometry.Prism, and AlongY and the
 * poses place that output in other orientations. Strip and ArcAtAxis work on an outer ring paired
 * with an arc-length array, where arc[i] is the distance along the ring to vertex i. Pad builds
 * its own swept mesh, and the closing records carry text layout results and generation failures.
 */
using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PenHolder;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>
/// 蓋つき箱テンプレートの製図ヘルパー。
/// </summary>
public static class LiddedBoxGeometry
{
    /// <summary>本体側埋没量（mm）。</summary>
    public const double Embed = 0.02;

    /// <summary>木取りストリップの埋没量（mm）。</summary>
    public const double StripEmbed = 0.05;

    /// <summary>埋め木・箱ダボの注ぎ口オーバーラップ量（mm）。</summary>
    public const double Overlap = 0.3;

    /// <summary>z=<paramref name="z0"/>〜<paramref name="z1"/>、面ポリゴンの
    /// 柱面メッシュ（底面＝開口側）。</summary>
    public static CadMeshData Prism(
        IReadOnlyList<CadVector2> polygon, double z0, double z1, CancellationToken token)
    {
        return PenHolderGeometry.Prism([PenHolderGeometry.ToRing(polygon)], z0, z1, token);
    }

    /// <summary>z=<paramref name="z0"/>〜<paramref name="z1"/>、外周と内周
    /// （穴）を持つ柱面メッシュ（底面＝外周＝開口側）。</summary>
    public static CadMeshData PrismWithHole(
        IReadOnlyList<CadVector2> outer, IReadOnlyList<CadVector2> hole,
        double z0, double z1, CancellationToken token)
    {
        // The hole is subtracted as a 2D boolean, so Prism receives whatever rings the difference
        // yields rather than a fixed outer/inner pair.
        Vector2[][] difference = NameplatePlanarGeometry.Difference(
            [PenHolderGeometry.ToRing(outer)], [PenHolderGeometry.ToRing(hole)]);
        return PenHolderGeometry.Prism(difference, z0, z1, token);
    }

    /// <summary>呼出しパターン取込み形状（<paramref name="rings"/> の各リング
    /// 押出し、底面＝第一リング側）の z=<paramref name="z0"/>〜
    /// <paramref name="z1"/> メッシュ。</summary>
    public static CadMeshData Prism(
        Vector2[][] rings, double z0, double z1, CancellationToken token)
    {
        return PenHolderGeometry.Prism(rings, z0, z1, token);
    }

    /// <summary>木取り板曲面ストリップ（<see cref="StripEmbed"/>）。弧長
    /// <paramref name="s"/> を中心とする幅 <paramref name="width"/> を 8 等分
    /// した 9 点の写像。</summary>
    public static (CadVector2[] Outside, CadVector2[] Inside) Strip(
        IReadOnlyList<CadVector2> ring, double[] arc, double s, double width, double e)
    {
        // Eight cells give nine sample columns, for example s=10 and width=4 sample u = 8, 8.5, …
        // 12.
        const int cells = 8;
        var outside = new List<CadVector2>();
        var inside = new List<CadVector2>();
        for (int column = 0; column <= cells; column++)
        {
            double u = s - width / 2 + width * column / cells;
            (CadVector2 point, CadVector2 outward) =
                PenHolderPlanar.At(ring, arc, u);
            // This rotates the returned outward vector a quarter turn, (x, y) → (y, −x); outside
            // points step back along it by StripEmbed and inside points step forward by e.
            var inward = new CadVector2(outward.Y, -outward.X);
            outside.Add(new CadVector2(
                point.X - inward.X * StripEmbed, point.Y - inward.Y * StripEmbed));
            inside.Add(new CadVector2(
                point.X + inward.X * e, point.Y + inward.Y * e));
        }

        // The outside samples followed by the inside samples in reverse trace one closed band
        // around the strip.
        CadVector2[] profile = [.. outside, .. inside.AsEnumerable().Reverse()];
        // The band is reversed when its signed area is negative, so callers always get the
        // orientation for which Area is non-negative, whatever direction the ring runs.
        if (PenHolderPlanar.Area(profile) < 0)
        {
            Array.Reverse(profile);
        }

        // The second value is the inside edge alone, in sampling order, not reversed.
        return (profile, [.. inside]);
    }

    /// <summary>外周リング上で <paramref name="axis"/> 座標が
    /// <paramref name="value"/> となる点の弧長を求める。候補は他方の座標の
    /// 符号が <paramref name="side"/> と一致する点のみ（＋正・−負）。無ければ
    /// null。</summary>
    public static double? ArcAtAxis(
        IReadOnlyList<CadVector2> ring, double[] arc, char axis, double value, int side)
    {
        // First the nearest vertex is found: it has the smallest distance from value in the chosen
        // coordinate among vertices whose other coordinate has the requested sign (zero matches
        // neither side).
        int best = -1;
        double bestGap = double.MaxValue;
        double Gap(CadVector2 p) => axis == 'y' ? Math.Abs(p.Y - value) : Math.Abs(p.X - value);
        bool OnSide(CadVector2 p) => axis == 'y' ? (side > 0 ? p.X > 0 : p.X < 0) : (side > 0 ? p.Y > 0 : p.Y < 0);

        for (int index = 0; index < ring.Count; index++)
        {
            if (OnSide(ring[index]) && Gap(ring[index]) < bestGap)
            {
                bestGap = Gap(ring[index]);
                best = index;
            }
        }

        if (best < 0)
        {
            return null;
        }

        int count = ring.Count;
        // Only the two edges touching the nearest vertex are searched for a crossing, using
        // wrap-around indices; the previous edge of vertex 0 uses index count−1, so arc must hold
        // at least ring.Count+1 entries.
        foreach ((int index, int next) in new[]
        {
            ((best - 1 + count) % count, best),
            (best, (best + 1) % count),
        })
        {
            double a = axis == 'y' ? ring[index].Y - value : ring[index].X - value;
            double b = axis == 'y' ? ring[next].Y - value : ring[next].X - value;
            // a·b ≤ 0 means value lies on this edge; the |a−b| test skips an edge lying exactly on
            // value, where f would divide by zero.
            if (a * b <= 0 && Math.Abs(a - b) > 1e-12)
            {
                // Linear interpolation: a=2 and b=−1 give f=2/3, two thirds of the way along the
                // edge's arc span.
                double f = a / (a - b);
                return arc[index] + (arc[index + 1] - arc[index]) * f;
            }
        }

        // If neither adjacent edge crosses value, the nearest vertex's own arc length is returned.
        return arc[best];
    }

    /// <summary>外周伸長フランジの断面（＋X 垂直面、(side−u, 高さ)）。
    /// 下辺（高さ <paramref name="railBase"/>）と外面下端面取り
    /// （<paramref name="tro"/>）、外面（x=<paramref name="w2"/>+tro）。</summary>
    public static CadVector2[] RailBaseProfile(
        double w2, double tw, double tro, double railBase, double h) =>
        [
            new(w2 - tw, railBase),
            new(w2, railBase),
            new(w2 + tro, railBase + tro),
            new(w2 + tro, h),
            new(w2 - tw, h),
        ];

    /// <summary>＋X 垂直面断面プロファイルを Y 方向
    /// （−<paramref name="y1"/>〜−<paramref name="y0"/>）へ押出しメッシュ化。</summary>
    public static CadMeshData AlongY(
        IReadOnlyList<CadVector2> profile, double y0, double y1, CancellationToken token)
    {
        // The extrusion range is negated before the pose is applied; the pose uses the same axis
        // vectors as FrontPose with its origin at zero.
        CadMeshData prism = Prism(profile, -y1, -y0, token);
        return DeskPlateGeometryKit.Transform(prism, new CadRigidPose(
            CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0)));
    }

    /// <summary>−Y 面パッド。幅 <paramref name="u0"/>〜<paramref name="u1"/>、
    /// 高さ <paramref name="z0"/>〜<paramref name="z1"/>、前面平面
    /// <paramref name="plane"/>（y=plane）から
    /// <paramref name="yMin"/>＋<paramref name="gap"/>＋0.4 mm まで出す。</summary>
    public static CadMeshData Pad(
        double u0, double u1, double z0, double z1, double plane,
        double yMin, Func<double, double> gap, CancellationToken token)
    {
        // Sections are about 0.5 mm apart but never fewer than 12: a span of 10 gives 20, a span
        // of 3 gives 12.
        double span = u1 - u0;
        int sections = Math.Max(12, (int)Math.Ceiling(span / 0.5));
        var vertices = new List<CadMeshVertex>();
        for (int section = 0; section <= sections; section++)
        {
            token.ThrowIfCancellationRequested();
            double u = u0 + span * section / sections;
            // The outer face follows gap(u), so the pad depth can vary along its width.
            double outer = yMin + gap(u) + 0.4;
            // The lower outer corner moves by the pad depth to bevel the underside, but never
            // drops below Overlap; for example z0=1, plane=−10 and outer=−11 give 2.
            double z0Local = Math.Max(Overlap, z0 - (outer - plane));
            CadVector2[] ring =
            [
                new(plane, z0), new(plane, z1), new(outer, z1), new(outer, z0Local),
            ];
            foreach (CadVector2 point in ring)
            {
                // Ring points map to (u, y, z) with a fixed normal, so each section is a
                // four-point loop in a plane of constant x.
                vertices.Add(new CadMeshVertex(
                    new CadVector3(u, point.X, point.Y), new CadVector3(0, 0, 1), default));
            }
        }

        var indices = new List<int>();
        for (int section = 0; section < sections; section++)
        {
            for (int side = 0; side < 4; side++)
            {
                // Each side of section k joins the same side of section k+1 as two triangles;
                // vertex i of section k has index k·4+i.
                int a = section * 4 + side;
                int b = section * 4 + (side + 1) % 4;
                int c = (section + 1) * 4 + (side + 1) % 4;
                int d = (section + 1) * 4 + side;
                indices.AddRange([a, b, d, b, c, d]);
            }
        }

        // last is the first vertex of the final ring, and both end caps are triangulated with
        // opposite winding before Oriented is applied.
        int last = sections * 4;
        indices.AddRange([0, 2, 1, 0, 3, 2, last, last + 1, last + 2, last, last + 2, last + 3]);
        return LiddedBoxThread.Oriented(new CadMeshData(vertices.ToArray(), indices.ToArray()));
    }

    /// <summary>面板の姿勢（Core 写像の直接利用）。</summary>
    public static CadRigidPose FrontPose(double plane) => new(
        new CadVector3(0, plane, 0), new CadVector3(1, 0, 0), new CadVector3(0, 0, 1),
        new CadVector3(0, -1, 0));

    /// <summary>
    /// Places a part with identity axes, raised to height z.
    /// </summary>
    public static CadRigidPose TopPose(double z) => new(
        new CadVector3(0, 0, z), new CadVector3(1, 0, 0), new CadVector3(0, 1, 0),
        new CadVector3(0, 0, 1));

    /// <summary>膨出し外周リング（3 次ベジェ 4 区間と点列）。
    /// <paramref name="cx"/>＝中心 x、<paramref name="cy"/>＝中心 y、
    /// 幅 <paramref name="w"/>、高さ <paramref name="h"/>。</summary>
    public static Vector2[][] Bow(double cx, double cy, double w, double h)
    {
        double a = w / 2, b = h / 2;
        // Maps unit coordinates to the box with y flipped: for cx=0 and w=20, x=−0.12 becomes
        // −1.2.
        Vector2 P(double x, double y) => new((float)(cx + x * a), (float)(cy - y * b));
        var points = new List<Vector2> { P(-0.12, -0.18) };
        Arc(
            (-0.45, -0.95), (-1.0, -0.6), (-0.95, -0.1));
        Arc(
            (-0.9, 0.35), (-0.45, 0.3), (-0.14, 0.12));
        // These six straight points form the central notched section between the second and third
        // curves; the whole ring has 1 + 4·24 + 6 = 103 points.
        points.Add(P(-0.42, 0.98));
        points.Add(P(-0.22, 0.98));
        points.Add(P(0, 0.3));
        points.Add(P(0.22, 0.98));
        points.Add(P(0.42, 0.98));
        points.Add(P(0.14, 0.12));
        Arc(
            (0.45, 0.3), (0.9, 0.35), (0.95, -0.1));
        Arc(
            (1.0, -0.6), (0.45, -0.95), (0.12, -0.18));
        // The single hand-built ring is passed through Union, and its output, possibly several
        // rings, is returned.
        return NameplatePlanarGeometry.Union([points.ToArray()]);

        void Arc((double x, double y) c1, (double x, double y) c2, (double x, double y) e)
        {
            // Each curve starts at the current last point, and sampling begins at i=1, so that
            // point is not added twice.
            Vector2 s = points[points.Count - 1];
            Vector2 q = P(c1.x, c1.y), r = P(c2.x, c2.y), t = P(e.x, e.y);
            const int segments = 24;
            for (int i = 1; i <= segments; i++)
            {
                float u = i / (float)segments, v = 1 - u;
                points.Add((v * v * v) * s + 3 * v * v * u * q + 3 * v * u * u * r + u * u * u * t);
            }
        }
    }

    /// <summary>扉サインのパターン（DoorSignFaceLayout.Scaled(region, 1, 0)）を
    /// <paramref name="size"/> で縮尺し、(cx, cy) へ移送する。</summary>
    public static Vector2[][] Pattern(
        TemplateVectorRegion region, double size, double cx, double cy) =>
        NameplatePlanarGeometry.Transform(
            TorviNia.Geometry.Templates.DoorSign.DoorSignFaceLayout.Scaled(region, 1, 0),
            size, 0, cx, cy);

    /// <summary>Polygon を <see cref="Vector2"/> リングへ変換する。</summary>
    public static Vector2[] Ring(IReadOnlyList<CadVector2> polygon) => PenHolderGeometry.ToRing(polygon);
}

/// <summary>印字テキストの配置結果（グリフ輪郭・行・外接範囲）。</summary>
public sealed record LiddedBoxTextArt(
    string Target, Vector2[][] Glyphs, double Height, IReadOnlyList<string> Lines,
    double X0, double X1, double Y0, double Y1)
{
    public double Width => X1 - X0;

    public double BlockHeight => Y1 - Y0;
}

/// <summary>Lidded box 生成器のガード例外。</summary>
public sealed class LiddedBoxGenerationException : InvalidOperationException
{
    /// <summary>
    /// A null candidate list becomes an empty list, so Corrections is never null, while Correction
    /// may be.
    /// </summary>
    public LiddedBoxGenerationException(string field, string code, string message, string? correction = null,
        IReadOnlyList<string>? candidates = null) : base(message)
    {
        Field = field;
        Code = code;
        Correction = correction;
        Corrections = candidates ?? [];
    }

    public string Field { get; }

    public string Code { get; }

    /// <summary>主原因＋寸法訂正提案。</summary>
    public string? Correction { get; }

    public IReadOnlyList<string> Corrections { get; }
}
