/*
 * Builds the tray's output meshes (a closed shell, one plate per divider, and a notch cutter
 * prism), computes the plan bounds of the closed body, and places floor and front decoration. Body
 * and Dividers both turn a list of 2D loops with one height per loop into a tube of side quads and
 * close its two ends. Envelope rebuilds the bounds from the same outline rings that Body uses,
 * dropping the points the notch cutter removes. LayoutFloor and LayoutFront size content against a
 * height h, check it fits a safe region, and throw a DeskTrayGenerationException when it does not.
 * When they throw, they can attach a suggested parameter change, which is first tested by running
 * the same layout again with verify set to false.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.DoorSign;

namespace TorviNia.Geometry.Templates.DeskTray;

/// <summary>发布最小物理体：由求得的外形与截面连成闭合壳，不做折页、盖或内部构造。</summary>
public static class DeskTrayGeometry
{
    /// <summary>
    /// The pattern is placed as a square of side h·PatternRatio at the left of the line, and text
    /// starts a further h·TextGapRatio after it. For example, with h = 4 the text starts 4.6 + 1.4
    /// = 5.6 after the left edge, which matches the h·1.5 used in Place.
    /// </summary>
    private const double PatternRatio = 1.15, TextGapRatio = 0.35;
    /// <summary>
    /// Snaps a value to a 1/65536 grid so that equal inputs give bit-identical floats and can serve
    /// as dictionary keys. For example, 0.1 becomes 6554/65536 ≈ 0.1000061.
    /// </summary>
    internal static float Quantize(double value) => (float)(Math.Round(value * 65_536) / 65_536);
    public static CadMeshData Body(DeskTrayModel model, CancellationToken token)
    {
        // The outline must already be resolved on the model; without it there are no rings to
        // sweep.
        DeskTrayOutline outline = model.Outline ?? throw new InvalidOperationException("托盘外形未求得。");
        CadVector2[] section = model.Section.Profile;
        // Each section profile point gives one ring: its X is passed to Ring and its Y becomes
        // that ring's Z. Vertex indexing is row·width + column with width taken from the first
        // ring, so every ring must have the same length.
        CadVector2[][] rings = section.Select(p => outline.Ring(p.X)).ToArray();
        int width = rings[0].Length, height = rings.Length;
        CadMeshVertex[] vertices = new CadMeshVertex[width * height];
        for (int row = 0; row < height; row++) for (int column = 0; column < width; column++)
            vertices[row * width + column] = new(new(rings[row][column].X, rings[row][column].Y, section[row].Y), new(0, 0, 1));
        // The capacity is only a size hint: 6 indices per quad plus room for the caps.
        List<int> indices = new(6 * width * height + 12 * width);
        for (int row = 0; row + 1 < height; row++)
        {
            token.ThrowIfCancellationRequested();
            for (int column = 0; column < width; column++)
            {
                // The modulo wraps the last column back to column 0, which closes each band into a
                // tube. For example, with width 4, column 3 pairs with column 0.
                int next = (column + 1) % width, low = row * width + column, lowNext = row * width + next;
                int high = (row + 1) * width + next, highPrevious = (row + 1) * width + column;
                // A triangle with two coincident corners is skipped. This happens where
                // neighbouring rings share a point, and keeping it would leave a zero-area face.
                if (Distinct(vertices, low, lowNext, highPrevious)) indices.AddRange([low, lowNext, highPrevious]);
                if (Distinct(vertices, lowNext, high, highPrevious)) indices.AddRange([lowNext, high, highPrevious]);
            }
        }
        // The first ring is capped facing down and the last facing up. The offset moves the cap's
        // ring-local indices to that row in the vertex array.
        Cap(rings[0], 0, true, indices);
        Cap(rings[^1], (height - 1) * width, false, indices);
        return new(vertices, indices.ToArray());
    }

    /// <summary>
    /// Positions are compared exactly, so corners that are close but not equal still count as
    /// distinct.
    /// </summary>
    private static bool Distinct(CadMeshVertex[] vertices, int a, int b, int c) =>
        vertices[a].Position != vertices[b].Position && vertices[b].Position != vertices[c].Position && vertices[a].Position != vertices[c].Position;

    /// <summary>依轮廓环的绕向（求交保证其逆时针，DEC-240）定侧面与端面的相对朝向。</summary>
    private static void Cap(CadVector2[] ring, int offset, bool down, List<int> indices)
    {
        // Cap relies on the triangulator returning its input coordinates unchanged. Quantizing
        // first makes every output vertex an exact key into vertexIndex, which recovers the ring
        // index.
        Vector2[] flat = ring.Select(p => new Vector2(Quantize(p.X), Quantize(p.Y))).ToArray();
        Dictionary<Vector2, int> vertexIndex = [];
        // If two ring points quantize to the same key, the lookup back to a ring index would be
        // ambiguous, so the cap is refused.
        for (int i = 0; i < flat.Length; i++)
            if (!vertexIndex.TryAdd(flat[i], i)) throw new InvalidDataException("托盘轮廓环顶点重合，无法封面。");
        CadContourExtruder.TriangulatePreservingCoordinates([flat], out List<Vector2> capVertices, out List<int> triangles);
        for (int triangle = 0; triangle + 2 < triangles.Count; triangle += 3)
        {
            int a = vertexIndex[capVertices[triangles[triangle]]], b = vertexIndex[capVertices[triangles[triangle + 1]]], c = vertexIndex[capVertices[triangles[triangle + 2]]];
            CadVector2 pa = ring[a], pb = ring[b], pc = ring[c];
            // The flag is true when the 2D cross product (b−a)×(c−a) is positive. The test uses
            // the original double-precision ring points, not the quantized ones.
            bool clockwise = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X) > 0;
            // For the top cap, triangles with a positive cross product are kept and the rest are
            // reversed; the bottom cap does the opposite. The result is that both caps face
            // outward whatever order the triangulator emits.
            indices.AddRange(down != clockwise ? [offset + a, offset + b, offset + c] : [offset + a, offset + c, offset + b]);
        }
    }

    /// <summary>发布最小物理体：分隔板为独立的发布几何，位置按托盘控制线，与托盘外壳同一坐标系。</summary>
    public static IReadOnlyList<CadMeshData> Dividers(DeskTrayModel model, CancellationToken token)
    {
        // No dividers gives an empty list rather than an empty mesh.
        if (model.Dividers.Count == 0) return [];
        DeskTrayOutline outline = model.Outline;
        DeskTraySection section = model.Section;
        // `half` is half the divider thickness. The plates run from 1 below section.H down to just
        // above section.T + section.Rf, and the bottom is clamped to top so the range never
        // inverts. An extra first level sits 0.3 below section.T.
        double half = model.Td / 2, top = section.H - 1, bottom = Math.Min(section.T + section.Rf + 0.01, top), floor = section.T - 0.3;
        List<double> levels = [floor];
        // The loop samples 13 evenly spaced heights. A height is added only if it is strictly
        // above the previous level, which keeps the list increasing; when bottom equals top just
        // one is added. For example, with bottom 2.5 and top 26.5 the step is 2.
        for (int step = 0; step <= 12; step++)
        {
            double z = bottom + (top - bottom) * step / 12;
            if (z > levels[^1] + 1e-6) levels.Add(z);
        }
        List<CadMeshData> plates = [];
        foreach (DeskTrayDivider divider in model.Dividers)
        {
            token.ThrowIfCancellationRequested();
            List<CadVector2[]> sections = [];
            CadVector2[] Sample(double z)
            {
                // 外壳截面在该高度的内半宽，减去贴合间隙。
                double inner = Math.Max(0, section.InnerAt(Math.Max(z, bottom)) - 0.6);
                // `floor` is below `bottom`, so the lowest level reuses the ring width at
                // `bottom`.
                return outline.FineRing(inner);
            }

            foreach (double z in levels)
            {
                CadVector2[] ring = Sample(z);
                // For a 'y' run the plate spans x from Center−half to Center+half. Its two y ends
                // are the first and last hits of the ring at each of those x lines.
                if (divider.Run == 'y')
                {
                    double[] leftHits = DeskTrayParameterResolver.Hits(ring, false, divider.Center - half), rightHits = DeskTrayParameterResolver.Hits(ring, false, divider.Center + half);
                    sections.Add([new(divider.Center - half, leftHits[0]), new(divider.Center + half, rightHits[0]), new(divider.Center + half, rightHits[^1]), new(divider.Center - half, leftHits[^1])]);
                }
                else
                {
                    // Otherwise the plate runs along x and its faces sit at y = Center ± half. The
                    // first and last hits give the x ends; each Hits call is made twice, once for
                    // each end.
                    double underside = DeskTrayParameterResolver.Hits(ring, true, divider.Center - half)[0], topSurface = DeskTrayParameterResolver.Hits(ring, true, divider.Center - half)[^1];
                    double underOpposite = DeskTrayParameterResolver.Hits(ring, true, divider.Center + half)[0], topOpposite = DeskTrayParameterResolver.Hits(ring, true, divider.Center + half)[^1];
                    if (divider.From is { } intrusion)
                    {
                        // With a From value the plate starts at that coordinate. Side "right"
                        // replaces the lower-x ends and any other side replaces the upper-x ends,
                        // so the plate spans from the intrusion to one wall.
                        if (divider.Side == "right") { underside = intrusion; underOpposite = intrusion; } else { topSurface = intrusion; topOpposite = intrusion; }
                    }
                    sections.Add([new(underside, divider.Center - half), new(topSurface, divider.Center - half), new(topOpposite, divider.Center + half), new(underOpposite, divider.Center + half)]);
                }
            }
            // Each plate shares `levels`, so every section row lines up with the height Stack
            // assigns to it.
            plates.Add(Stack(sections, levels));
        }
        return plates;
    }

    /// <summary>按 <paramref name="levels"/> 的高度把各开口排封成实体，外廓即分隔板几何。</summary>
    private static CadMeshData Stack(List<CadVector2[]> sections, List<double> levels)
    {
        // The end caps below are written for exactly four corners, so each section must be a
        // four-point loop. Rows must follow `levels` one to one.
        int width = sections[0].Length, height = sections.Count;
        CadMeshVertex[] vertices = new CadMeshVertex[width * height];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                vertices[row * width + column] = new(new(sections[row][column].X, sections[row][column].Y, levels[row]), new(0, 0, 1));
        List<int> indices = [];
        for (int row = 0; row + 1 < height; row++)
            for (int column = 0; column < width; column++)
            {
                int next = (column + 1) % width;
                // Each quad between two rows is split into two triangles. There is no
                // degenerate-triangle filtering here, unlike Body.
                indices.AddRange([row * width + column, row * width + next, (row + 1) * width + column]);
                indices.AddRange([row * width + next, (row + 1) * width + next, (row + 1) * width + column]);
            }
        // The bottom cap uses corners 0 to 3 in reverse order, so it winds opposite to the top
        // cap.
        indices.AddRange([0, 2, 1, 0, 3, 2]);
        int top = (height - 1) * width;
        indices.AddRange([top, top + 1, top + 2, top, top + 2, top + 3]);
        return new(vertices, indices.ToArray());
    }

    public static CadMeshData Notch(DeskTrayModel model, CancellationToken token)
    {
        // Calling Notch without a resolved notch is an error, not an empty mesh.
        DeskTrayNotch notch = model.Notch ?? throw new InvalidOperationException("没有取物缺口。");
        DeskTrayEdge info = notch.Info;
        // The cutter profile is a rounded rectangle running from centerZ up to H + 3, so it clears
        // the rim by 3. For example, with H = 30 and Drop = 12 it spans z 18 to 33 and is centred
        // at 25.5, shifted along the edge by Offset.
        double centerZ = model.H - notch.Drop, height = model.H + 3;
        Vector2[][] profile = NameplatePlanarGeometry.Transform(NameplatePlanarGeometry.Shape("rounded-rectangle", notch.Width, height - centerZ, notch.Radius, 3), 1, 0, notch.Offset, (height + centerZ) / 2);
        CadVector3 cutterX = new(info.Tangent.X, info.Tangent.Y, 0), cutterZ = new(0, 0, 1);
        // cutterY is cutterX × cutterZ, which is (Tangent.Y, −Tangent.X, 0): the in-plane
        // perpendicular to the edge.
        CadVector3 cutterY = new(cutterX.Y * cutterZ.Z - cutterX.Z * cutterZ.Y, cutterX.Z * cutterZ.X - cutterX.X * cutterZ.Z, cutterX.X * cutterZ.Y - cutterX.Y * cutterZ.X);
        bool outside = cutterY.X * info.Normal.X + cutterY.Y * info.Normal.Y > 0;
        // The extrusion range is chosen by the sign of cutterY·Normal. Either way, the prism
        // covers −Reach to +3 measured along the edge normal, the same band that InCutter tests in
        // Envelope.
        double yStart = outside ? -notch.Reach : -3, yEnd = outside ? 3 : notch.Reach;
        // The pose puts the profile's X along the edge tangent and its height along world Z, with
        // the origin at the edge centre on z = 0.
        CadRigidPose pose = new(new(info.Center.X, info.Center.Y, 0), cutterX, cutterZ, cutterY);
        return DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Prism(profile, yStart, yEnd, token), pose);
    }

    /// <summary>封闭体的包络：有缺口时由壳体各采样环上不在切刀内的点及其与切刀边界的交点重求，前侧凹口取其最低处。</summary>
    public static DeskTrayBounds Envelope(DeskTrayModel model, double frontTop)
    {
        // The bounds start as the outer rectangle. Without a notch and an outline they stay that
        // way, apart from the front relief adjustment below.
        double xMin = model.Outer.X0, xMax = model.Outer.X1, yMin = model.Outer.Y0, yMax = model.Outer.Y1;
        if (model.Notch is { } notch && model.Outline is { } outline)
        {
            DeskTrayEdge info = notch.Info;
            double centerZ = model.H - notch.Drop;
            // This rebuilds the same profile Notch uses and keeps only its first contour, so its
            // outline can be scanned at a given height.
            Vector2[] profile = NameplatePlanarGeometry.Transform(NameplatePlanarGeometry.Shape("rounded-rectangle", notch.Width, model.H + 3 - centerZ, notch.Radius, 3), 1, 0, notch.Offset, (model.H + 3 + centerZ) / 2)[0];
            double tx = info.Tangent.X, ty = info.Tangent.Y, nx = info.Normal.X, ny = info.Normal.Y;
            float zMin = profile.Min(v => v.Y), zMax = profile.Max(v => v.Y);
            double Phi(CadVector2 p) => (p.X - info.Center.X) * tx + (p.Y - info.Center.Y) * ty;
            double Pn(CadVector2 p) => (p.X - info.Center.X) * nx + (p.Y - info.Center.Y) * ny;
            // 缺口轮廓在高度 z 处沿切线方向的区间；高度落在轮廓上下端或以外时为空。
            (double Low, double High)? Band(double z)
            {
                // Heights at or beyond the profile's lowest and highest z, within 1e-6, have no
                // band, so the cutter removes nothing there.
                if (z <= zMin + 1e-6 || z >= zMax - 1e-6) return null;
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                for (int j = 0; j < profile.Length; j++)
                {
                    var a = profile[j]; var b = profile[(j + 1) % profile.Length];
                    // This skips edges that do not straddle z, and horizontal edges, whose
                    // interpolation would divide by zero. For example, an edge from (0,10) to
                    // (4,20) at z = 15 crosses at u = 2.
                    if ((a.Y - z) * (b.Y - z) > 0 || a.Y == b.Y) continue;
                    double u = a.X + (z - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                    lo = Math.Min(lo, u); hi = Math.Max(hi, u);
                }
                // If no edge crossed, lo stays above hi and the height counts as empty.
                return lo <= hi ? (lo, hi) : null;
            }

            void Emit(CadVector2 p)
            {
                xMin = Math.Min(xMin, p.X); xMax = Math.Max(xMax, p.X); yMin = Math.Min(yMin, p.Y); yMax = Math.Max(yMax, p.Y);
            }

            // A point is cut only if it lies strictly inside the tangent band and strictly within
            // −Reach < normal distance < 3, which matches the prism Notch builds.
            bool InCutter(CadVector2 p, (double Low, double High)? band) => band is { } range && Phi(p) > range.Low && Phi(p) < range.High && Pn(p) > -notch.Reach && Pn(p) < 3;
            // When a notch exists the bounds are rebuilt from scratch, so cut-away parts of the
            // outer rectangle no longer count.
            xMin = yMin = double.PositiveInfinity;
            xMax = yMax = double.NegativeInfinity;
            CadVector2[] section = model.Section.Profile;
            // The profile points are sampled, plus the points where the section crosses each
            // distinct cutter-profile height. The extra points cover heights where the cut band
            // starts, ends or changes width.
            List<CadVector2> samples = new(section);
            foreach (float z in profile.Select(v => v.Y).Distinct())
                for (int k = 0; k + 1 < section.Length; k++)
                {
                    CadVector2 lower = section[k], upper = section[k + 1];
                    if ((lower.Y - z) * (upper.Y - z) < 0)
                        samples.Add(new(lower.X + (upper.X - lower.X) * (z - lower.Y) / (upper.Y - lower.Y), z));
                }
            // DistinctBy drops repeated (X, Y) samples so the same ring is not scanned twice.
            foreach (CadVector2 sample in samples.DistinctBy(p => (p.X, p.Y)))
            {
                CadVector2[] ring = outline.Ring(sample.X);
                var band = Band(sample.Y);
                for (int i = 0; i < ring.Length; i++)
                {
                    CadVector2 a = ring[i], b = ring[(i + 1) % ring.Length];
                    bool ia = InCutter(a, band), ib = InCutter(b, band);
                    // Points outside the cutter are kept. Where an edge enters or leaves it, the
                    // crossings with the band's tangent limits Low and High are kept instead of
                    // the removed part.
                    if (!ia) Emit(a);
                    if (ia != ib && band is not null)
                    {
                        double x0 = Phi(a), x1 = Phi(b);
                        foreach (double bound in new[] { band.Value.Low, band.Value.High })
                            if ((x0 - bound) * (x1 - bound) <= 0 && x0 != x1)
                            {
                                double t = (bound - x0) / (x1 - x0);
                                Emit(new(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                            }
                    }
                }
            }
        }
        // A positive front relief can only push yMin lower, to the front face position at
        // frontTop.
        if (model.Front is { } front && model.FrontRelief > 0) yMin = Math.Min(yMin, front.YAt(frontTop, model.FrontRelief));
        return new(xMin, xMax, yMin, yMax);
    }

    public static CadRigidPose FrontPose(DeskTrayFrontArea area)
    {
        // At Alpha = 0 the second axis is +Z and the third is −Y, on the plane y = FaceY0. Nonzero
        // Alpha rotates both about X; Alpha is passed to Math.Sin, so it is in radians.
        double sin = Math.Sin(area.Alpha), cos = Math.Cos(area.Alpha);
        return new(new(0, area.FaceY0, 0), new(1, 0, 0), new(0, -sin, cos), new(0, -cos, -sin));
    }

    /// <summary>
    /// The axes stay the same as the model's; only the origin is lifted to the floor height T.
    /// </summary>
    public static CadRigidPose FloorPose(DeskTrayModel model) => new(new(0, 0, model.T), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

    public static DeskTrayArt LayoutFloor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, CancellationToken token) =>
        LayoutFloor(values, model, texts, patterns, true, token);

    private static DeskTrayArt LayoutFloor(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, bool verify, CancellationToken token)
    {
        // The zone is found by the id stored in flZone. If that zone no longer exists, generation
        // fails with a fixed suggested value.
        string zoneId = DeskTrayParameterResolver.E(values, "flZone");
        DeskTrayZone zone = model.Zones.FirstOrDefault(z => z.Id == zoneId) ??
            throw new DeskTrayGenerationException("flZone", "C-TRAY-FL-ZONE",
                $"盘底装饰绑定的区域 {zoneId} 在当前分区中不存在（分区已变化）。", "set:flZone=A1");
        (TemplateTextOutline? text, Vector2[][]? art) = Content(values, texts, patterns, "flText", "flFont",
            "flPat", DeskTrayParameterResolver.FloorNeedsFont(values), DeskTrayParameterResolver.FloorHasPattern(values));
        Vector2[] truth = zone.Polygon.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
        // Content must stay 2 mm inside the zone. If the inset removes the zone entirely, `safe`
        // is empty and nothing fits.
        Vector2[][] safe = NameplatePlanarGeometry.Offset([truth], -2);
        CadVector2 centroid = DeskTrayParameterResolver.Centroid(zone.Polygon);
        double cx = centroid.X + DeskTrayParameterResolver.N(values, "flDx"), cy = centroid.Y + DeskTrayParameterResolver.N(values, "flDy");
        // flRot is parsed with the invariant culture and used as degrees in Corners and Bounds.
        double angle = double.Parse(DeskTrayParameterResolver.E(values, "flRot"), CultureInfo.InvariantCulture);
        // `unit` is ink width per unit of ink height, so the text part of the line is unit·h wide.
        double unit = text is null ? 0 : LineWidth(text);
        string label = text is null ? "图案" : $"「{DeskTrayParameterResolver.T(values, "flText")}」";
        string layoutSlot = text is null ? "flPat" : "flText";
        // Both width and height grow linearly with h. For example, with unit 3, text and pattern,
        // and h = 5: width is 15 + 5.75 + 1.75 = 22.5 and height is 5.75.
        double Width(double h) => unit * h + (art is null ? 0 : h * PatternRatio + (text is null ? 0 : h * TextGapRatio));
        double Height(double h) => art is null ? h : h * PatternRatio;
        // This gives the content box corners rotated by `angle` about (cx, cy), in the order
        // bottom-left, bottom-right, top-right, top-left before rotation.
        Vector2[] Corners(double h)
        {
            double halfWidth = Width(h) / 2, halfHeight = Height(h) / 2;
            double cosine = Math.Cos(angle * Math.PI / 180), sine = Math.Sin(angle * Math.PI / 180);
            return [
                new((float)(cx + (-halfWidth) * cosine - (-halfHeight) * sine), (float)(cy + (-halfWidth) * sine + (-halfHeight) * cosine)),
                new((float)(cx + halfWidth * cosine - (-halfHeight) * sine), (float)(cy + halfWidth * sine + (-halfHeight) * cosine)),
                new((float)(cx + halfWidth * cosine - halfHeight * sine), (float)(cy + halfWidth * sine + halfHeight * cosine)),
                new((float)(cx + (-halfWidth) * cosine - halfHeight * sine), (float)(cy + (-halfWidth) * sine + halfHeight * cosine))];
        }
        bool Fits(double h) => safe.Length > 0 && NameplatePlanarGeometry.Contains(safe, [Corners(h)]);
        // A candidate fix is applied and the model re-evaluated, then the floor is laid out again
        // with verify false. The action is returned only if that layout succeeds, and turning
        // verify off stops probes from probing.
        string? Screen(string action)
        {
            var corrected = DeskTrayParameterResolver.Correct(values, action); var probe = DeskTrayParameterResolver.Evaluate(corrected);
            if (!probe.IsValid) return null;
            try { LayoutFloor(corrected, probe, texts, patterns, false, token); return action; }
            catch (DeskTrayGenerationException) { return null; }
        }
        double height;
        // In custom mode the requested height is either accepted or rejected; it is never shrunk.
        // The suggestion offered is a switch to auto.
        if (DeskTrayParameterResolver.E(values, "flHm") == "custom")
        {
            height = DeskTrayParameterResolver.N(values, "flTh");
            if (!Fits(height))
                throw new DeskTrayGenerationException("flTh", "C-TRAY-FL-FIT",
                    $"盘底{(text is null ? "图案" : "文字")}字高 {DeskTrayParameterResolver.F(height)} mm 时占 {DeskTrayParameterResolver.F(Math.Round(Width(height), 1))} × {DeskTrayParameterResolver.F(Math.Round(Height(height), 1))} mm，超出区域 {zone.Id} 的真实平底（含 {DeskTrayParameterResolver.F(2)} mm 留边）；不自动缩小。",
                    verify ? Screen("set:flHm=auto") : null);
        }
        else
        {
            (double spanX, double spanY) = Bounds(zone.Polygon, cx, cy, angle);
            // The start is the smallest of three caps: a hard cap of 16 for pattern only or 10 for
            // text, 34% of the zone's cross span, and 45% of its span along the line. Because
            // Width(h) = h·Width(1), spanX·0.45/Width(1) is the h at which the width reaches 45%
            // of the span.
            double upper = Math.Min(text is null ? 16 : 10, Math.Min(spanY * .34 / (art is null ? 1 : PatternRatio), spanX * .45 / Math.Max(Width(1), 1e-6))), lower = 0;
            if (Fits(upper)) height = upper;
            else
            {
                // This bisects on [0, upper] for 26 steps, keeping `lower` as the largest height
                // that fitted. That resolves h to about upper/67 million.
                for (int i = 0; i < 26; i++)
                {
                    double middle = (lower + upper) / 2;
                    if (Fits(middle)) lower = middle; else upper = middle;
                }
                height = lower;
            }
            // The height is rounded down to 0.01 mm; for example, 4.567 becomes 4.56. The 1e-7
            // keeps a value such as 4.56 stored as 4.5599999 from dropping to 4.55.
            height = Math.Floor(height * 100 + 1e-7) / 100;
            // Below 3.5 mm the layout fails. The blamed slot is flDx when an offset is set, and
            // only then is an offset reset offered as a fix.
            if (height < 3.5 - 1e-9)
                throw new DeskTrayGenerationException(DeskTrayParameterResolver.N(values, "flDx") == 0 && DeskTrayParameterResolver.N(values, "flDy") == 0 ? layoutSlot : "flDx",
                    "C-TRAY-FL-AUTO-MIN", $"区域 {zone.Id} 的真实平底放不下{label}：在当前偏移下自动字高只能到 {DeskTrayParameterResolver.F(height)} mm < 最小 {DeskTrayParameterResolver.F(3.5)} mm。",
                    verify && (DeskTrayParameterResolver.N(values, "flDx") != 0 || DeskTrayParameterResolver.N(values, "flDy") != 0) ? Screen("set:flDx=0;flDy=0") : null);
        }
        DeskTrayArt placed = Place(text, art, height, cx, cy, angle, Width(height), Height(height), token);
        // The box test only checked the nominal rectangle. This test checks the actual placed
        // outlines against the inset zone.
        if (placed.All.Length > 0 && !NameplatePlanarGeometry.Contains(safe, placed.All))
            throw new DeskTrayGenerationException(layoutSlot, "C-TRAY-FL-FIT", $"{label}的真实轮廓超出区域 {zone.Id} 的真实平底（含 {DeskTrayParameterResolver.F(2)} mm 留边）；请缩短文字或减小字高。");
        return placed;
    }

    public static DeskTrayArt LayoutFront(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, CancellationToken token) =>
        LayoutFront(values, model, texts, patterns, true, token);

    private static DeskTrayArt LayoutFront(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, bool verify, CancellationToken token)
    {
        // Without a front area the layout fails, and the suggested fix turns the front mode off.
        DeskTrayFrontArea front = model.Front ?? throw new DeskTrayGenerationException("frMode", "C-TRAY-FR-NONE", "前侧标识区不可用。", "set:frMode=none");
        (TemplateTextOutline? text, Vector2[][]? art) = Content(values, texts, patterns, "frText", "frFont",
            "frPat", DeskTrayParameterResolver.FrontNeedsFont(values), DeskTrayParameterResolver.FrontHasPattern(values));
        // The front area is a rectangle in (U, S) coordinates. frDx moves the content only along
        // U.
        double width = front.U1 - front.U0, height = front.S1 - front.S0;
        double offset = DeskTrayParameterResolver.N(values, "frDx");
        double unit = text is null ? 0 : LineWidth(text);
        string label = text is null ? "图案" : $"「{DeskTrayParameterResolver.T(values, "frText")}」";
        double frontCenterU = (front.U0 + front.U1) / 2 + offset, frontCenterS = (front.S0 + front.S1) / 2;
        double Width(double h) => unit * h + (art is null ? 0 : h * PatternRatio + (text is null ? 0 : h * TextGapRatio));
        double Height(double h) => art is null ? h : h * PatternRatio;

        bool custom = DeskTrayParameterResolver.E(values, "frHm") == "custom";
        double effectiveHeight;
        if (custom)
        {
            effectiveHeight = DeskTrayParameterResolver.N(values, "frTh");
        }
        else
        {
            // In auto mode the height is the smallest of 8, 60% of the area height (divided by
            // PatternRatio when a pattern is present), and 80% of the area width. For example, a
            // 60 × 12 area with text only and unit 4 gives min(7.2, 12) = 7.2.
            double by = Math.Min(height * .6 / (art is null ? 1 : PatternRatio), 8), bx = width * 0.8 / Math.Max(Width(1), 1e-6);
            effectiveHeight = Math.Floor(Math.Min(by, bx) * 100 + 1e-7) / 100;
            if (effectiveHeight < 3.5 - 1e-9)
                throw new DeskTrayGenerationException(text is null ? "frPat" : "frText",
                    "C-TRAY-FR-AUTO-MIN",
                    $"前侧标识区 {DeskTrayParameterResolver.F(Math.Round(width, 1))} × {DeskTrayParameterResolver.F(Math.Round(height, 1))} mm 放不下{label}：自动字高只能到 {DeskTrayParameterResolver.F(effectiveHeight)} mm < 最小 {DeskTrayParameterResolver.F(3.5)} mm。");
        }

        double previous = Width(effectiveHeight), coverage = Height(effectiveHeight);
        // The nominal box is checked in both modes, because an offset can push even an auto-sized
        // box past U0 or U1.
        if (frontCenterU - previous / 2 < front.U0 - 1e-6 || frontCenterU + previous / 2 > front.U1 + 1e-6 ||
            coverage > height + 1e-6)
        {
            string? action = null;
            string? Screen(string command)
            {
                var corrected = DeskTrayParameterResolver.Correct(values, command);
                var probe = DeskTrayParameterResolver.Evaluate(corrected);
                if (!probe.IsValid) return null;
                try { LayoutFront(corrected, probe, texts, patterns, false, token); return command; }
                catch (DeskTrayGenerationException) { return null; }
            }
            // Fixes are tried in order: switch to auto when custom, then reset the offset when one
            // is set. The first one that lays out cleanly is attached.
            if (verify && custom) action = Screen("set:frHm=auto");
            if (verify && action is null && offset != 0) action = Screen("set:frDx=0");
            throw new DeskTrayGenerationException(custom ? "frTh" : "frDx",
                "C-TRAY-FR-FIT", $"前侧内容 {DeskTrayParameterResolver.F(Math.Round(previous, 1))} × {DeskTrayParameterResolver.F(Math.Round(coverage, 1))} mm（偏移 {DeskTrayParameterResolver.F(offset)}）超出前侧标识区 {DeskTrayParameterResolver.F(Math.Round(width, 1))} × {DeskTrayParameterResolver.F(Math.Round(height, 1))} mm；不自动缩字。", action);
        }

        // Front content is never rotated; the box computed above is reused for placement.
        DeskTrayArt placed = Place(text, art, effectiveHeight, frontCenterU, frontCenterS, 0, previous, coverage, token);
        // Unlike the floor, the front check uses the full area rectangle with no margin.
        Vector2[] safety = [new((float)front.U0, (float)front.S0), new((float)front.U1, (float)front.S0), new((float)front.U1, (float)front.S1), new((float)front.U0, (float)front.S1)];
        if (placed.All.Length > 0 && !NameplatePlanarGeometry.Contains([safety], placed.All))
            throw new DeskTrayGenerationException(text is null ? "frPat" : "frText", "C-TRAY-FR-FIT", $"{label}的真实轮廓超出前侧标识区；请缩短文字或减小字高。");
        return placed;
    }

    private static (TemplateTextOutline? Text, Vector2[][]? Art) Content(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, string textSlot, string fontSlot, string patternSlot, bool needsFont, bool hasPattern)
    {
        TemplateTextOutline? text = null;
        if (needsFont)
        {
            // An outline counts only if it was produced for the exact current text. A stale
            // outline from an earlier text is rejected.
            if (!texts.TryGetValue(textSlot, out TemplateTextOutline? outline) || outline.Text != DeskTrayParameterResolver.T(values, textSlot))
                throw new DeskTrayGenerationException(fontSlot, "W-FONT-MISSING", "缺少与当前文字一致的字形轮廓，请选择本机可用字体。");
            // Text whose clusters have no contours at all means the font lacks the glyphs.
            if (!outline.Clusters.SelectMany(c => c.Contours).Any())
                throw new DeskTrayGenerationException(fontSlot, "W-FONT-GLYPH", "所选字体没有这些文字的字形（缺字），请选择覆盖全部文字的字体。");
            text = outline;
        }
        Vector2[][]? art = null;
        if (hasPattern)
        {
            if (!patterns.TryGetValue(patternSlot, out TemplateVectorRegion? pattern) || pattern.AssetId != DeskTrayParameterResolver.E(values, patternSlot))
                throw new DeskTrayGenerationException(patternSlot, "W-PATTERN-MISSING", "图案资源缺失，请重新选择图案。");
            // The asset id must match the chosen pattern. Place later scales the region by
            // h·PatternRatio.
            art = DoorSignFaceLayout.Scaled(pattern, 1, 0);
        }
        return (text, art);
    }

    private static DeskTrayArt Place(TemplateTextOutline? text, Vector2[][]? art, double h, double cx, double cy, double angle, double width, double height, CancellationToken token)
    {
        // Content is built centred on the origin, then rotated by `angle` about the origin and
        // moved to (cx, cy).
        double left = -width / 2;
        // The pattern square sits at the left edge, centred on y = 0.
        Vector2[][] placedArt = art is null ? [] : NameplatePlanarGeometry.Transform(art, h * PatternRatio, 0, left + h * PatternRatio / 2, 0);
        Vector2[][] placedText = [];
        if (text is not null)
        {
            // Text starts after the pattern square and gap, which is 1.15h + 0.35h = 1.5h, or at
            // the left edge when there is no pattern.
            double startX = left + (art is null ? 0 : h * 1.5);
            // 文字按墨迹包围盒对齐：左缘贴起点，竖向居中。
            Vector2[][] lineOutline = Line(text, h);
            NameplateRectangle inkBox = NameplatePlanarGeometry.Bounds(lineOutline);
            // Glyph contours are unioned so overlapping strokes form one region, then simplified
            // with a 0.01 tolerance.
            placedText = NameplatePlanarGeometry.SimplifyMeasured(
                NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Transform(lineOutline, 1, 0, startX - inkBox.Left, -h / 2 - inkBox.Bottom)), 0.01, token);
        }
        if (angle != 0)
        {
            placedArt = NameplatePlanarGeometry.Transform(placedArt, 1, angle, 0, 0);
            placedText = NameplatePlanarGeometry.Transform(placedText, 1, angle, 0, 0);
        }
        placedArt = NameplatePlanarGeometry.Transform(placedArt, 1, 0, cx, cy);
        placedText = NameplatePlanarGeometry.Transform(placedText, 1, 0, cx, cy);
        return new(placedText, placedArt, h, width, height, cx, cy);
    }

    private static (double Width, double Height) Bounds(CadVector2[] polygon, double cx, double cy, double angle)
    {
        double cosine = Math.Cos(angle * Math.PI / 180), sine = Math.Sin(angle * Math.PI / 180);
        // The zone is projected onto the rotated line direction (`along`) and its perpendicular
        // (`across`) about the content centre. The extents give the room available in each
        // direction.
        double[] along = polygon.Select(p => (p.X - cx) * cosine + (p.Y - cy) * sine).ToArray();
        double[] across = polygon.Select(p => -(p.X - cx) * sine + (p.Y - cy) * cosine).ToArray();
        return (along.Max() - along.Min(), across.Max() - across.Min());
    }

    private static Vector2[][] Line(TemplateTextOutline outline, double height)
    {
        CadVector2[] points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        // The ink's vertical extent is measured over every contour point. A zero or negative
        // extent cannot be scaled and fails.
        double minY = points.Min(p => p.Y), visible = points.Max(p => p.Y) - minY;
        if (visible <= 0) throw new DeskTrayGenerationException("flFont", "W-FONT-GLYPH", "字体可见高度退化。");
        // The line is scaled so the ink is exactly `height` tall with its lowest point at y = 0.
        // For example, ink from −200 to 800 and height 5 gives scale 0.005.
        double scale = height / visible;
        return outline.Clusters.SelectMany(c => c.Contours.Select(r => r.Select(p => new Vector2((float)(p.X * scale), (float)((p.Y - minY) * scale))).ToArray())).ToArray();
    }

    private static double LineWidth(TemplateTextOutline outline)
    {
        CadVector2[] points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // This is ink width divided by ink height. For example, ink 3000 wide and 1000 tall gives
        // 3, so a line of height h is 3h wide.
        return (points.Max(p => p.X) - points.Min(p => p.X)) / (maxY - minY);
    }
}
