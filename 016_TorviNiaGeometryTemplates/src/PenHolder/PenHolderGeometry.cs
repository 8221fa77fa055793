/*
 * Computes the flat and solid geometry of a pen holder from an evaluated PenHolderModel. The outer
 * outline is cut into X/Y bands for each cell and divider, and each cell's cavity is cut from the
 * outline offset inward by the wall thickness. Rim, notch, rib and label-pad solids are built as
 * meshes, and RimRing and Pad pass theirs through Oriented so their signed volume is non-negative.
 * Layout picks a text height that fits the label area and places text and pattern rings. When
 * nothing fits, it throws PenHolderGenerationException, optionally carrying the first parameter
 * correction that FirstVerified proves workable by re-running Layout with verification off.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Geometry.Templates.DeskPlate;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.PenHolder;

/// <summary>
/// 笔筒的纯几何：外轮廓分带、隔格内腔、口沿、取物缺口、标识衬垫与标识内容的排布。
/// </summary>
public static class PenHolderGeometry
{
    public const double Embed = 0.02;

    /// <summary>肋截面内缘沿肋方向向内延伸的嵌入深度。</summary>
    public const double RibEmbed = 0.05;

    /// <summary>分带未限定边界时使用的远端哨兵。</summary>
    private const double Far = 2000;

    /// <summary>按结构把外轮廓切成隔格与隔板对应的分带。</summary>
    public static IReadOnlyList<Band> Bands(PenHolderModel model)
    {
        // Offset 0 is the outer outline itself, whereas Cavities asks for the ring at offset Tw.
        CadVector2[] ring = model.Outline.Ring(0);
        // hh is half the divider thickness, so every divider strip spans its center ± hh.
        double hh = model.Td / 2;
        List<Band> bands = [];
        switch (model.Structure)
        {
            // A single-cell structure yields one band over the whole outline with the first cell's
            // height.
            case "S01":
                AddBand(null, null, null, null, model.Cells[0].Height);
                break;
            // One row 'A', unbounded in Y.
            case "S02":
                AddRow('A', null, null);
                break;
            // Every other structure is split at CrossCenter into a lower row, an upper row 'B' and
            // the cross strip between them; for example CrossCenter 40 and Td 2 give rows y ≤ 39
            // and y ≥ 41 and a strip 39..41. S04 names its lower row 'T' instead of 'A'.
            default:
                double center = model.Metrics.CrossCenter;
                AddRow(model.Structure == "S04" ? 'T' : 'A', null, center - hh);
                AddRow('B', center + hh, null);
                // First throws if the model has no divider of kind "cross".
                PenHolderDivider cross = model.Dividers.First(d => d.Kind == "cross");
                for (int index = 0; index < cross.Segments.Count; index++)
                {
                    // Each cross segment gets its own band over the strip, from A0 to A1. The
                    // first and last are left open in X so the strip reaches both ends of the
                    // outline.
                    AddBand(index == 0 ? null : cross.Segments[index].A0,
                        index == cross.Segments.Count - 1 ? null : cross.Segments[index].A1, center - hh, center + hh,
                        cross.Segments[index].Height);
                }
                break;
        }

        // Order is row by row with cells and dividers interleaved, followed by the cross segments.
        return bands;

        // A null bound leaves that side unclipped. Results with fewer than 3 points or an area of
        // at most 1e-6 are dropped silently, so there can be fewer bands than cells plus dividers.
        void AddBand(double? x0, double? x1, double? y0, double? y1, double h)
        {
            CadVector2[] polygon = PenHolderPlanar.Clean(PenHolderPlanar.YBand(PenHolderPlanar.XBand(ring, x0, x1), y0, y1));
            if (polygon.Length >= 3 && Math.Abs(PenHolderPlanar.Area(polygon)) > 1e-6)
            {
                bands.Add(new Band(polygon, x0, x1, y0, y1, h));
            }
        }

        // Cell i sits between sorted dividers i-1 and i, each edge pulled back by hh to the
        // divider face; dividers at 20 and 50 with Td 2 give cells (-∞,19], [21,49], [51,∞) and
        // divider bands [19,21] and [49,51]. The row must have at least one divider fewer than
        // cells, or dividers[index] throws.
        void AddRow(char row, double? y0, double? y1)
        {
            PenHolderCell[] cells = model.Cells.Where(c => c.Row == row).ToArray();
            PenHolderDivider[] dividers = model.Dividers.Where(d => d.Kind == "div" && d.Row == row)
                .OrderBy(d => d.Center).ToArray();
            for (int index = 0; index < cells.Length; index++)
            {
                AddBand(index == 0 ? null : dividers[index - 1].Center + hh,
                    index == cells.Length - 1 ? null : dividers[index].Center - hh, y0, y1, cells[index].Height);
                // A divider band follows each cell that has a divider after it.
                if (index < dividers.Length)
                {
                    AddBand(dividers[index].Center - hh, dividers[index].Center + hh, y0, y1, dividers[index].Height);
                }
            }
        }
    }

    /// <summary>每个隔格的内腔轮廓：内壁环按隔格的 X 区间与十字隔板裁切。</summary>
    public static IReadOnlyList<CadVector2[]> Cavities(PenHolderModel model)
    {
        // The outline offset inward by the wall thickness is the inner wall that cavities are cut
        // from.
        CadVector2[] ring = model.Outline.Ring(model.Tw);
        double hh = model.Td / 2;
        double center = model.Metrics.CrossCenter;
        List<CadVector2[]> cavities = [];
        foreach (PenHolderCell c in model.Cells)
        {
            double? lo = null;
            double? hi = null;
            // Only structures with a cross divider limit a cavity in Y, to its own side of the
            // cross strip.
            if (model.Structure is "S03" or "S04")
            {
                if (c.Row == 'B')
                {
                    lo = center + hh;
                }
                else
                {
                    hi = center - hh;
                }
            }

            // A cell touching the exterior on the left or right stays open on that side, so it
            // follows the inner wall instead of stopping at its X0/X1.
            double? x0 = c.Exterior.Contains('L') ? null : c.X0;
            double? x1 = c.Exterior.Contains('R') ? null : c.X1;
            // There is no degeneracy filter here, so exactly one entry is added per cell and the
            // list stays index-aligned with model.Cells.
            cavities.Add(PenHolderPlanar.Clean(PenHolderPlanar.YBand(PenHolderPlanar.XBand(ring, x0, x1), lo, hi)));
        }

        return cavities;
    }

    /// <summary>
    /// Extrudes to height z1 − z0 with nonzero filling, then lifts the result by z0 so the solid
    /// spans z0..z1.
    /// </summary>
    public static CadMeshData Prism(IReadOnlyList<Vector2[]> rings, double z0, double z1, CancellationToken token)
    {
        return TemplateMeshOperations.Translate(CadContourExtruder.Extrude(rings, z1 - z0, SvgFillRule.NonZero, false, token),
            0, 0, z0);
    }

    /// <summary>去掉重复点与闭合点，并把环转为逆时针的 float 坐标环。</summary>
    public static Vector2[] ToRing(IReadOnlyList<CadVector2> polygon)
    {
        // Duplicates are compared after conversion to float, so points that differ only below
        // float precision merge.
        List<Vector2> points = new(polygon.Count);
        foreach (CadVector2 p in polygon)
        {
            Vector2 v = new((float)p.X, (float)p.Y);
            if (points.Count == 0 || points[^1] != v)
            {
                points.Add(v);
            }
        }

        // Removes trailing copies of the first point, so an explicitly closed input becomes an
        // open ring.
        while (points.Count > 1 && points[0] == points[^1])
        {
            points.RemoveAt(points.Count - 1);
        }

        // Shoelace sum (twice the signed area) in double; for (0,0),(1,0),(0,1) the terms are 0, 1
        // and 0, giving +1, which is counterclockwise and kept. A negative sum means clockwise, so
        // the points are reversed.
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Vector2 a = points[i];
            Vector2 b = points[(i + 1) % points.Count];
            area += a.X * (double)b.Y - (double)b.X * a.Y;
        }

        if (area < 0)
        {
            points.Reverse();
        }

        return points.ToArray();
    }

    /// <summary>
    /// Builds the rim cross-section as (offset, height) pairs, where positive offsets move into the
    /// wall. With tw 2, k 1, rb 1 and h 100 it runs (0,99), (-1,100), seven arc points around
    /// (1,100) peaking at (1,101), then (3,100) and (2,99): 11 points in all.
    /// </summary>
    public static IReadOnlyList<CadVector2> RimProfile(double tw, PenHolderRim rim, double h)
    {
        double k = rim.K;
        double rb = rim.Rb;
        double vy = h + k - rb;
        List<CadVector2> profile =
        [
            new(0, h - rb), new(-k, vy),
        ];
        for (int i = 1; i < 8; i++)
        {
            double a = Math.PI - Math.PI * i / 8;
            profile.Add(new CadVector2(tw / 2 + (rb * Math.Cos(a)), vy + (rb * Math.Sin(a))));
        }

        profile.Add(new CadVector2(tw + k, vy));
        profile.Add(new CadVector2(tw, h - rb));
        return profile;
    }

    public static CadMeshData RimRing(PenHolderModel model, double h, CancellationToken token)
    {
        PenHolderRim rim = model.Rim ?? throw new InvalidOperationException("没有口沿。");
        IReadOnlyList<CadVector2> profile = RimProfile(model.Tw, rim, h);
        // Each profile point becomes a whole outline ring at offset p.X and height p.Y. Indexing
        // j*n+i requires every ring to have the same point count as the first.
        CadVector2[][] rings = profile.Select(p => model.Outline.Ring(p.X)).ToArray();
        int n = rings[0].Length;
        int m = rings.Length;
        CadMeshVertex[] vertices = new CadMeshVertex[n * m];
        for (int j = 0; j < m; j++)
        {
            for (int i = 0; i < n; i++)
            {
                vertices[j * n + i] = new CadMeshVertex(new CadVector3(rings[j][i].X, rings[j][i].Y, profile[j].Y),
                    new CadVector3(0, 0, 1), default);
            }
        }

        List<int> indices = new(6 * n * m);
        for (int j = 0; j < m; j++)
        {
            token.ThrowIfCancellationRequested();
            // f wraps to 0 after the last profile ring, so the inner end (tw, h−rb) joins back to
            // the outer start (0, h−rb) and the section closes into a loop.
            int f = (j + 1) % m;
            for (int i = 0; i < n; i++)
            {
                int ip = (i + 1) % n;
                int a = (j * n) + i;
                int b = (j * n) + ip;
                int c = (f * n) + ip;
                int d = (f * n) + i;
                // Each quad between rings j and f becomes two triangles. A triangle with any two
                // equal positions is skipped, so collapsed ring points add no zero-area faces.
                if (Distinct(vertices, a, b, d))
                {
                    indices.AddRange([a, b, d]);
                }

                if (Distinct(vertices, b, c, d))
                {
                    indices.AddRange([b, c, d]);
                }
            }
        }

        // The winding is flipped if the tube's signed volume comes out negative.
        return Oriented(new CadMeshData(vertices, indices.ToArray()));
    }

    /// <summary>
    /// Axis-aligned box over the band's bounds from z0 to z1; open sides are replaced by ±2000 so
    /// the box reaches past the outline.
    /// </summary>
    public static CadMeshData BandBox(Band band, double z0, double z1, CancellationToken token)
    {
        return DeskPlateGeometryKit.Box(band.X0 ?? -2000, band.Y0 ?? -Far,
            z0, band.X1 ?? Far, band.Y1 ?? Far, z1, token);
    }

    /// <summary>肋的截面环：内缘各点沿肋方向向内延伸 RibEmbed，再接上倒序的外缘点。</summary>
    public static Vector2[] RibSection(PenHolderRib rib)
    {
        // Inner[i] is paired with Outer[i] and moved RibEmbed away from it along their line. Inner
        // (0,0) with outer (3,4) gives length 5 and unit (0.6,0.8), so the point becomes
        // (−0.03,−0.04).
        List<CadVector2> points = [];
        for (int i = 0; i < rib.Inner.Length; i++)
        {
            double dx = rib.Outer[i].X - rib.Inner[i].X;
            double dy = rib.Outer[i].Y - rib.Inner[i].Y;
            double length = Math.Sqrt((dx * dx) + (dy * dy));
            points.Add(new CadVector2(rib.Inner[i].X - (dx / length * RibEmbed),
                rib.Inner[i].Y - (dy / length * RibEmbed)));
        }

        // Walking the outer edge in reverse closes the ring without crossing itself; ToRing then
        // makes it counterclockwise.
        for (int i = rib.Outer.Length - 1; i >= 0; i--)
        {
            points.Add(rib.Outer[i]);
        }

        return ToRing(points);
    }

    /// <summary>标识衬垫实体：沿 u 方向逐段放样四边形截面，背面随该处外壁间隙变化。</summary>
    public static CadMeshData Pad(PenHolderModel model, PenHolderLabelArt art, CancellationToken token)
    {
        // Section points (p.X, p.Y) become vertex Y and Z, while u becomes vertex X, so the pad is
        // lofted along X at each sampled u.
        PenHolderLabelArea area = art.Area;
        double u0 = art.PadU0;
        double u1 = art.PadU1;
        double v0 = art.PadV0;
        double v1 = art.PadV1;
        double x = area.YPlane;
        // Uses one segment per 0.5 mm of u with at least 12; a 20 mm span gives 40 segments and 41
        // sections.
        int seg = Math.Max(12, (int)Math.Ceiling((u1 - u0) / 0.5));
        List<(double U, CadVector2[] Section)> rings = [];
        for (int k = 0; k <= seg; k++)
        {
            token.ThrowIfCancellationRequested();
            double u = u0 + ((u1 - u0) * k / seg);
            // b is the back-face depth and follows GapAt(u). c sets the back-bottom corner so the
            // underside rises at 45°; x 0, b −3 and v0 5 give c 8. c never goes below 0.3.
            double b = -(area.PadB - area.GapAt(u)) + 0.4;
            double c = Math.Max(0.3, v0 - (b - x));
            rings.Add((u,
            [
                new CadVector2(x, v0),
                new CadVector2(x, v1),
                new CadVector2(b, v1),
                new CadVector2(b, c),
            ]));
        }

        List<CadMeshVertex> vertices = [];
        foreach ((double U, CadVector2[] Section) ring in rings)
        {
            foreach (CadVector2 p in ring.Section)
            {
                vertices.Add(new CadMeshVertex(new CadVector3(ring.U, p.X, p.Y), new CadVector3(0, 0, 1), default));
            }
        }

        List<int> indices = [];
        // Four side quads join each pair of consecutive sections, two triangles per quad.
        for (int k = 0; k + 1 < rings.Count; k++)
        {
            for (int p = 0; p < 4; p++)
            {
                int q = (p + 1) % 4;
                int a = (k * 4) + p;
                int b = (k * 4) + q;
                int c = ((k + 1) * 4) + q;
                int d = ((k + 1) * 4) + p;
                indices.AddRange([a, b, d, b, c, d]);
            }
        }

        int last = (rings.Count - 1) * 4;
        // The first and last sections are capped with two triangles each, in opposite windings;
        // Oriented settles the overall sign.
        indices.AddRange([0, 2, 1, 0, 3, 2, last, last + 1, last + 2, last, last + 2, last + 3]);
        return Oriented(new CadMeshData(vertices.ToArray(), indices.ToArray()));
    }

    /// <summary>
    /// The same pose Notch builds inline, positioned at Y = plane.
    /// </summary>
    public static CadRigidPose FacePose(double plane)
    {
        return new CadRigidPose(new CadVector3(0, plane, 0), new CadVector3(1, 0, 0),
            new CadVector3(0, 0, 1), new CadVector3(0, -1, 0));
    }

    public static CadMeshData Notch(PenHolderModel model, CancellationToken token)
    {
        // The cutter runs from n.Bottom to 3 mm above TotalHeight so it clears the top edge. It is
        // centered horizontally at n.Offset and vertically at the midpoint of that span.
        PenHolderNotch n = model.Notch ?? throw new InvalidOperationException("没有取物缺口。");
        double top = model.TotalHeight + 3;
        double bottom = n.Bottom;
        double rim = model.Rim?.K ?? 0;
        Vector2[][] rings = NameplatePlanarGeometry.Transform(
            NameplatePlanarGeometry.Shape("rounded-rectangle", n.Width, top - bottom, n.Radius, 3),
            1, 0, n.Offset, (top + bottom) / 2);
        // Y0 0, Tw 2 and rim flare 1 give plane 3.5 and prism depth 5.5. Without a rim the flare
        // term is 0.
        double plane = model.Outer.Y0 + model.Tw + rim + 0.5;
        CadRigidPose pose = new(new CadVector3(0, plane, 0), new CadVector3(1, 0, 0), new CadVector3(0, 0, 1),
            new CadVector3(0, -1, 0));
        return DeskPlateGeometryKit.Transform(Prism(rings, 0, model.Tw + rim + 2.5, token), pose);
    }

    /// <summary>
    /// 按当前参数在标识可用区里排布文字与图案；放不下时抛出异常，并尽量附上能放下的参数修正候选。
    /// </summary>
    public static PenHolderLabelArt Layout(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model, PenHolderLabelArea area, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, CancellationToken token)
    {
        // The public entry always searches for correction candidates when the layout fails.
        return Layout(values, model, area, texts, patterns, true, token);
    }

    internal static PenHolderLabelArt Layout(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model, PenHolderLabelArea area, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, bool verify, CancellationToken token)
    {
        string target = area.Target;
        string Id(string field) => PenHolderTemplateDefinition.LabelId(target, field);
        (TemplateTextOutline? text, Vector2[][]? art) = Content(values, texts, patterns, target);
        // Column layout (pattern above text) only applies in text-plus-pattern mode with lay set
        // to "col".
        bool column = PenHolderParameterResolver.E(values, Id("mode")) == "textpat"
            && PenHolderParameterResolver.E(values, Id("lay")) == "col";
        // The gap counts only when both text and pattern are present.
        double gap = text != null && art != null ? PenHolderParameterResolver.N(values, Id("gap")) : 0;
        // unit is the text width per millimetre of text height.
        double unit = text == null ? 0 : LineWidth(text);
        double dx = PenHolderParameterResolver.N(values, Id("dx"));
        double dz = PenHolderParameterResolver.N(values, Id("dz"));
        // The content is centered on the middle of the area, shifted by the dx/dz offsets.
        double cu = (area.U0 + area.U1) / 2 + dx;
        double cv = (area.Z0 + area.Z1) / 2 + dz;
        string subject = text == null
            ? "图案"
            : string.Format(CultureInfo.InvariantCulture, art == null ? TextSubjectFormat : TextPatternSubjectFormat,
                PenHolderParameterResolver.T(values, Id("text")).Trim());
        // The pattern is drawn at 1.15 × the text height. In a row, unit 3, height 10 and gap 2
        // give a width of 30 + 11.5 + 2 = 43.5 and a height of 11.5. A column is max(unit·h,
        // 1.15h) wide and 1.15h + gap + h tall.
        double Width(double height) => column && text != null && art != null
            ? Math.Max(unit * height, height * 1.15)
            : (unit * height) + (art == null ? 0 : height * 1.15) + gap;
        double Height(double height) => column && text != null && art != null
            ? (height * 1.15) + gap + height
            : art == null ? height : Math.Max(height, height * 1.15);
        // All four content edges must lie inside the area, within a 1e-6 tolerance.
        bool Fits(double height) => cu - (Width(height) / 2) >= area.U0 - 1e-6
            && cu + (Width(height) / 2) <= area.U1 + 1e-6
            && cv - (Height(height) / 2) >= area.Z0 - 1e-6
            && cv + (Height(height) / 2) <= area.Z1 + 1e-6;
        double height;
        if (PenHolderParameterResolver.E(values, Id("hm")) == "custom")
        {
            height = PenHolderParameterResolver.N(values, Id("th"));
            if (!Fits(height))
            {
                // 自定义字高只校验不缩小：放不下就直接报错。
                throw new PenHolderGenerationException(
                    Math.Abs(dx) + Math.Abs(dz) > 0 ? Math.Abs(dx) >= Math.Abs(dz) ? Id("dx") : Id("dz") : Id("th"),
                    "C-PEN-LAB-FIT",
                    $"标识内容 {PenHolderParameterResolver.F(Math.Round(Width(height), 1))}×{PenHolderParameterResolver.F(Math.Round(Height(height), 1))} mm（字高 {PenHolderParameterResolver.F(height)}，偏移 {PenHolderParameterResolver.F(dx)}/{PenHolderParameterResolver.F(dz)}）超出可用区 {PenHolderParameterResolver.F(Math.Round(area.Width, 1))}×{PenHolderParameterResolver.F(Math.Round(area.Height, 1))} mm；不自动缩字。",
                    verify ? FirstVerified(values, model, area, texts, patterns, target, token) : null);
            }
        }
        else
        {
            // 自动字高：先试 10 mm，放不下就二分查找能放下的最大字高。
            double low = 0;
            // Thirty halvings of [0,10] narrow the search to about 1e-8 mm, and low always holds a
            // height that fits. If no positive height fits, for example when the gap alone exceeds
            // the area, low stays 0 and the minimum check below throws.
            double high = 10;
            if (Fits(high))
            {
                height = high;
            }
            else
            {
                for (int iteration = 0; iteration < 30; iteration++)
                {
                    double test = (low + high) / 2;
                    if (Fits(test))
                    {
                        low = test;
                    }
                    else
                    {
                        high = test;
                    }
                }

                height = low;
            }

            // 字高向下取整到 0.01 mm。
            height = Math.Floor((height * 100) + 1e-7) / 100;
            // The 4 mm minimum applies only to automatic heights; a custom height below 4 passes
            // if it fits. The 1e-7 nudge in the floor stops values like 411.9999999 from losing a
            // hundredth.
            if (height < 4 - 1e-9)
            {
                throw new PenHolderGenerationException(
                    dx != 0 || dz != 0 ? Id("dx") : text == null ? Id("pat") : Id("text"), "C-PEN-LAB-FIT",
                    $"标识放不下{subject}：在当前偏移下自动字高只能到 {PenHolderParameterResolver.F(height)} mm < 最小 {PenHolderParameterResolver.F(4)} mm（可用区 {PenHolderParameterResolver.F(Math.Round(area.Width, 1))}×{PenHolderParameterResolver.F(Math.Round(area.Height, 1))} mm）。",
                    verify ? FirstVerified(values, model, area, texts, patterns, target, token) : null);
            }
        }

        // Width and height are recomputed at the final rounded text height.
        double width = Width(height);
        double visible = Height(height);
        Vector2[][] artRings = [];
        Vector2[][] glyphs = [];
        double markHeight = height * 1.15;
        // Column layout: the pattern is centered at the top of the content box, and the text is
        // centered horizontally and sits on the box's bottom edge.
        if (column && text != null && art != null)
        {
            artRings = NameplatePlanarGeometry.Transform(art, markHeight, 0, cu, cv + (visible / 2) - (markHeight / 2));
            glyphs = Glyphs(text, height, cu - (unit * height / 2), cv - (visible / 2), token);
        }
        else
        {
            // Row layout runs from the left edge: first the pattern, then the gap, then the text,
            // which is vertically centered on cv.
            double left = cu - (width / 2);
            if (art != null)
            {
                artRings = NameplatePlanarGeometry.Transform(art, markHeight, 0, left + (markHeight / 2), cv);
                left += markHeight + gap;
            }

            if (text != null)
            {
                glyphs = Glyphs(text, height, left, cv - (height / 2), token);
            }
        }

        PenHolderLabelArt result = new(target, area, glyphs, artRings, height, cu - (width / 2),
            cu + (width / 2), cv - (visible / 2), cv + (visible / 2), PenHolderParameterResolver.N(values, Id("rel")));
        // Width and Height rest on point extents, so the real outlines are also checked against
        // the full area rectangle. This failure carries no correction candidate.
        Vector2[] cap =
        [
            new((float)area.U0, (float)area.Z0), new((float)area.U1, (float)area.Z0),
            new((float)area.U1, (float)area.Z1), new((float)area.U0, (float)area.Z1),
        ];
        if (result.All.Length > 0 && !NameplatePlanarGeometry.Contains([cap], result.All))
        {
            throw new PenHolderGenerationException(text == null ? Id("pat") : Id("text"), "C-PEN-LAB-FIT",
                $"{subject}的真实轮廓超出标识可用区；请缩短文字或减小字高。");
        }

        return result;
    }

    /// <summary>逐个尝试参数修正候选，返回第一个修正后模型有效且标识能放下的候选值；都不行时返回 null。</summary>
    private static string? FirstVerified(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PenHolderModel model, PenHolderLabelArea area, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, string target, CancellationToken token)
    {
        // Candidates are tried in the order LabelFitCandidates returns them; only their Value is
        // used.
        foreach ((string Param, IReadOnlyList<string> _, string _, string Value) in
            PenHolderParameterResolver.LabelFitCandidates(values, target))
        {
            // Each candidate is applied to the current parameters and the model is re-evaluated.
            // The result must be valid and still have a label area for the same target.
            IReadOnlyDictionary<string, TemplateParameterValue> merged = PenHolderParameterResolver.Correct(values, Value);
            PenHolderModel corrected = PenHolderParameterResolver.Evaluate(merged);
            if (corrected.IsValid && corrected.Labels.FirstOrDefault(a => a.Target == target) is { } labelArea)
            {
                try
                {
                    // Passing verify false stops nested failures from searching candidates again.
                    // A PenHolderGenerationException just moves on to the next candidate.
                    Layout(merged, corrected, labelArea, texts, patterns, false, token);
                    return Value;
                }
                catch (PenHolderGenerationException)
                {
                }
            }
        }

        return null;
    }

    /// <summary>取标识的文字轮廓与图案环；缺少匹配的字形或图案资源时抛出。</summary>
    private static (TemplateTextOutline? Text, Vector2[][]? Art) Content(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, string target)
    {
        TemplateTextOutline? text = null;
        string textId = PenHolderTemplateDefinition.LabelId(target, "text");
        string font = PenHolderTemplateDefinition.LabelId(target, "font");
        string pattern = PenHolderTemplateDefinition.LabelId(target, "pat");
        if (PenHolderParameterResolver.LabelNeedsFont(values, target))
        {
            // The stored outline must belong to exactly the current text, so an outline left over
            // from earlier text is rejected as missing.
            if (!texts.TryGetValue(textId, out TemplateTextOutline? outline)
                || outline.Text != PenHolderParameterResolver.T(values, textId))
            {
                throw new PenHolderGenerationException(font, "W-FONT-MISSING",
                    "缺少与当前文字一致的字形轮廓，请选择本机可用字体。");
            }

            // An outline with no contours at all means the font lacks the glyphs.
            if (!outline.Clusters.SelectMany(c => c.Contours).Any())
            {
                throw new PenHolderGenerationException(font, "W-FONT-GLYPH",
                    "所选字体没有这些文字的字形（缺字），请选择覆盖全部文字的字体。");
            }

            text = outline;
        }

        Vector2[][]? art = null;
        if (PenHolderParameterResolver.LabelHasPattern(values, target))
        {
            if (!patterns.TryGetValue(pattern, out TemplateVectorRegion? region)
                || region.AssetId != PenHolderParameterResolver.E(values, pattern))
            {
                throw new PenHolderGenerationException(pattern, "W-PATTERN-MISSING", "图案资源缺失，请重新选择图案。");
            }

            // The pattern region is taken as rings that Layout later scales to the mark height.
            art = DoorSignFaceLayout.Scaled(region, 1, 0);
        }

        return (text, art);
    }

    /// <summary>把文字轮廓缩放到指定字高，合并、简化后把左下角放到 left/bottom。</summary>
    private static Vector2[][] Glyphs(TemplateTextOutline outline, double height, double left, double bottom,
        CancellationToken token)
    {
        // Glyphs are scaled so their overall Y span equals height, with the lowest point at 0. For
        // example, a 700-unit span at height 7 gives scale 0.01. The rings are then moved so their
        // bounds start at left/bottom, unioned, and simplified with tolerance 0.01.
        CadVector2[] all = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = all.Min(p => p.Y);
        double visible = all.Max(p => p.Y) - minY;
        if (visible <= 0)
        {
            throw new PenHolderGenerationException("text", "W-FONT-GLYPH", "字体可见高度退化。");
        }

        double scale = height / visible;
        Vector2[][] rings = outline.Clusters.SelectMany(c => c.Contours)
            .Select(r => r.Select(p => new Vector2((float)(p.X * scale), (float)((p.Y - minY) * scale))).ToArray()).ToArray();
        NameplateRectangle measured = NameplatePlanarGeometry.Bounds(rings);
        return NameplatePlanarGeometry.SimplifyMeasured(
            NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Transform(rings, 1, 0,
                left - measured.Left, bottom - measured.Bottom)), 0.01, token);
    }

    /// <summary>文字轮廓的宽度与可见高度之比。</summary>
    private static double LineWidth(TemplateTextOutline outline)
    {
        // The X extent divided by the Y extent of all contour points; 2100 wide by 700 tall gives
        // 3, which Width multiplies by the text height.
        CadVector2[] all = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = all.Min(p => p.Y);
        double maxY = all.Max(p => p.Y);
        return (all.Max(p => p.X) - all.Min(p => p.X)) / (maxY - minY);
    }

    /// <summary>
    /// True only when all three positions differ pairwise.
    /// </summary>
    private static bool Distinct(CadMeshVertex[] vertices, int a, int b, int c)
    {
        return vertices[a].Position != vertices[b].Position && vertices[b].Position != vertices[c].Position
            && vertices[a].Position != vertices[c].Position;
    }

    /// <summary>有符号体积为负时翻转全部三角形的绕序，使法向朝外。</summary>
    private static CadMeshData Oriented(CadMeshData mesh)
    {
        // Sums the scalar triple products p1·(p2×p3); for a closed mesh this is six times the
        // signed volume, positive when triangles wind counterclockwise seen from outside.
        double signed = 0;
        int[] indices = mesh.TriangleIndices;
        CadMeshVertex[] vertices = mesh.Vertices;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            CadVector3 p1 = vertices[indices[i]].Position;
            CadVector3 p2 = vertices[indices[i + 1]].Position;
            CadVector3 p3 = vertices[indices[i + 2]].Position;
            signed += (p1.X * ((p2.Y * p3.Z) - (p2.Z * p3.Y))) - (p1.Y * ((p2.X * p3.Z) - (p2.Z * p3.X)))
                + (p1.Z * ((p2.X * p3.Y) - (p2.Y * p3.X)));
        }

        if (signed >= 0)
        {
            return mesh;
        }

        // Swaps the second and third index of every triangle in a copy of the index array; the
        // vertex array is reused as is.
        int[] flipped = (int[])indices.Clone();
        for (int i = 0; i + 2 < flipped.Length; i += 3)
        {
            (flipped[i + 1], flipped[i + 2]) = (flipped[i + 2], flipped[i + 1]);
        }

        return new CadMeshData(vertices, flipped);
    }

    /// <summary>
    /// A null bound means that side was left open to the outline; Height is the height of the cell
    /// or divider the band belongs to.
    /// </summary>
    public sealed record Band(CadVector2[] Polygon, double? X0, double? X1, double? Y0, double? Y1, double Height);

    /// <summary>
    /// Formats the text subject used in error messages, with and without an added pattern.
    /// </summary>
    private static readonly CompositeFormat TextSubjectFormat = CompositeFormat.Parse("「{0}」");

    private static readonly CompositeFormat TextPatternSubjectFormat = CompositeFormat.Parse("「{0}」＋图案");
}
