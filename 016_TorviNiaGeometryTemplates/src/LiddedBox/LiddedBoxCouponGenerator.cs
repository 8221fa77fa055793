/*
 * Builds small test-fit coupons for a lidded box, each a single mesh rather than an assembly. The
 * parameter values are resolved into a model, and the lid type picks which pieces to build; each
 * clearance level in that lid's list yields one mating piece. Pieces are made from extruded rings,
 * boxes and thread bands, joined or cut by the injected boolean kernel and sometimes turned over,
 * then passed to Put, which lands, checks and records them. Put throws on the first piece that
 * fails its checks, so a call returns every coupon or none.
 */
using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>
/// 只生成支撑试配片：单件网格；不生成组装体、二进制STL或ZIP。
/// </summary>
public sealed class LiddedBoxCouponGenerator
{
    /// <summary>
    /// Boolean kernel used for every union and subtraction below.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel;

    public LiddedBoxCouponGenerator(DeskPlateBooleanKernel kernel)
    {
        _kernel = kernel;
    }

    public IReadOnlyList<LiddedBoxCoupon> Generate(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        var model = LiddedBoxParameterResolver.Evaluate(values);
        if (!model.IsValid)
        {
            // Only the first issue is reported, even when several parameters fail.
            throw new LiddedBoxGenerationException(
                model.Issues[0].ParameterId, model.Issues[0].Code, model.Issues[0].Message, null, null);
        }

        var levels = LiddedBoxTemplateDefinition.CouponLevels[model.Lid];
        var field = LiddedBoxTemplateDefinition.CouponField(model.Lid);
        // Fit values that don't parse as invariant-culture numbers are dropped, so each coupon's
        // parameter map holds only numeric entries; "1.5" is kept but "1,5" is not.
        var baseFit = model.FitValues
            .Where(p => double.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            .ToDictionary(p => p.Key, p => double.Parse(p.Value, CultureInfo.InvariantCulture), StringComparer.Ordinal);
        var result = new List<LiddedBoxCoupon>();
        var outline = model.Outline;
        // Set by the C01/C02 branch before Corner is first called; while empty, Corner returns
        // empty rings.
        int[] index = Array.Empty<int>();

        // Copies the base map on each call, so coupons never share a dictionary; a levelled piece
        // gets the level under both the lid's own field and "level", while unlevelled pieces get
        // the base values only.
        Dictionary<string, double> Params(double? level)
        {
            var fit = new Dictionary<string, double>(baseFit, StringComparer.Ordinal);
            if (level != null)
            {
                fit[field] = level.Value;
                fit["level"] = level.Value;
            }

            return fit;
        }

        void Put(string piece, double? level, CadMeshData mesh, string direction)
        {
            token.ThrowIfCancellationRequested();
            // Landing comes before the checks, so the stored mesh is the centred one that was
            // checked.
            var land = Land(mesh);
            var check = StlMeshAdvancedRepair.AnalyzeReadOnly(land, null, token);
            bool valid;
            // The validator reports failure by throwing InvalidDataException, which is turned into
            // a flag so it joins the other conditions in one error.
            try { StlMeshValidator.Validate(land); valid = true; }
            catch (System.IO.InvalidDataException) { valid = false; }
            // A piece must pass the validator, be watertight, form exactly one connected component
            // and enclose positive signed volume; the 0.3 overlaps below keep unioned parts in one
            // component.
            if (!valid || !check.IsWatertight || check.ConnectedComponentCount != 1 || check.SignedVolume <= 0)
            {
                throw new LiddedBoxGenerationException("lid", "B-LID-COUPON-FAIL", "试配片网格未通过闭合与单连通检查，未生成；请调整尺寸后重试。", null, null);
            }

            result.Add(new LiddedBoxCoupon(piece, level, land, direction, Params(level)));
        }

        CadVector2[] Corner(double n)
        {
            var ring = outline.Ring(n);
            return index.Select(i => ring[i]).ToArray();
        }

        // The outer run followed by the reversed inner run closes into one polygon band between
        // the two offsets, extruded from z0 to z1; Wall(0, tw, 0, lo + 4) is the box wall's
        // corner.
        CadMeshData Wall(double nOuter, double nInner, double z0, double z1)
        {
            var outerRing = Corner(nOuter);
            var innerRing = Corner(nInner);
            var points = new List<CadVector2>();
            points.AddRange(outerRing);
            points.AddRange(innerRing.Reverse());
            return LiddedBoxGeometry.Prism(points, z0, z1, token);
        }

        switch (model.Lid)
        {
            case "C01":
            case "C02":
            {
                index = CornerIndices(model);
                double tw = model.Tw, tT = LiddedBoxParameterResolver.N(values, "tT");
                if (model.Lid == "C01")
                {
                    double lo = LiddedBoxParameterResolver.N(values, "Lo"), tL = LiddedBoxParameterResolver.N(values, "tL");

                    // 外壳：面朝上开口（零次Z翻转）
                    Put("box", null, Wall(0, tw, 0, lo + 4), "open-up");
                    foreach (var target in levels)
                    {
                        // The side wall spans offsets -(target + tL) to -target and rises to lo +
                        // 0.3, overlapping the top plate (lo to lo + tT) by 0.3; with target 0.2
                        // and tL 1.5 it spans -1.7 to -0.2.
                        var skirt = _kernel.Union((IReadOnlyList<CadMeshData>)new[]
                        {
                            Wall(-(target + tL), -target, 0, lo + 0.3),
                            Wall(-(target + tL), 4, lo, lo + tT),
                        }, token);
                        // Flip maps z to lo + tT - z, putting the plate at the bottom; Land then
                        // sets it on z=0.
                        Put("skirt", target, Flip(skirt, lo + tT), "open-up");
                    }
                    break;
                }

                double li = LiddedBoxParameterResolver.N(values, "Li"), ts2 = LiddedBoxParameterResolver.N(values, "ts2");

                // 外壳：面朝上开口（零次Z翻转）
                Put("box", null, Wall(0, tw, 0, li + 4), "open-up");
                foreach (var target in levels)
                {
                    // The plug wall begins at offset tw + target, target beyond the box wall's
                    // edge at tw, and rises to li + 0.3 to overlap the plate spanning offsets 0 to
                    // tw + target + ts2.
                    var plug = _kernel.Union((IReadOnlyList<CadMeshData>)new[]
                    {
                        Wall(tw + target, tw + target + ts2, 0, li + 0.3),
                        Wall(0, tw + target + ts2, li, li + tT),
                    }, token);
                    Put("plug", target, Flip(plug, li + tT), "open-up");
                }
                break;
            }
            case "C03":
            {
                var s = model.Slide!;
                var half = model.W / 2;
                var tw = model.Tw;
                // The slide is a flat plate Wp wide, 30 long and Ts thick, built once without a
                // level.
                Put("slide", null,
                    DeskPlateGeometryKit.Box(-s.Wp / 2, 0, 0, s.Wp / 2, 30, s.Ts, token), "flat");
                foreach (var target in levels)
                {
                    // Slot height is the slide thickness plus the level on both faces; Ts 2 and
                    // target 0.2 give 2.4.
                    var gap = s.Ts + 2 * target;
                    var parts = new List<CadMeshData>
                    {
                        DeskPlateGeometryKit.Box(-half - s.Tro, 0, -2, half + s.Tro, 20, 0.3, token),
                    };
                    // Each part is described for the +X side and mirrored across x = 0 when sign
                    // is -1.
                    foreach (int sign in new[] { 1, -1 })
                    {
                        // Min and Max keep the lower x below the upper x after mirroring, so
                        // 10..12 becomes -12..-10.
                        CadMeshData Box(double x0, double z0, double x1, double z1) =>
                            DeskPlateGeometryKit.Box(Math.Min(sign * x0, sign * x1), 0, z0, Math.Max(sign * x0, sign * x1), 20, z1, token);

                        // Strip under the slot, then the outer post starting at 2.7 to overlap the
                        // strip by 0.3, then the lip from 3 + gap reaching XPost + 0.3 to overlap
                        // the post.
                        parts.Add(Box(half - tw, 0, half + s.Tro, 3));
                        parts.Add(Box(s.XPost, 2.7, half + s.Tro, 3 + gap + s.Tlip));
                        parts.Add(Box(half - tw, 3 + gap, s.XPost + 0.3, 3 + gap + s.Tlip));
                    }
                    Put("rail", target, _kernel.Union((IReadOnlyList<CadMeshData>)parts, token), "flat");
                }
                break;
            }
            default:
            {
                var P = model.Thread!;
                // The band turns 2π per pitch over length - 2·Be; Le 10, P 2 and Be 1 give length
                // 14 and 6 turns.
                var length = P.Le + P.P + 2 * P.Be;
                // At least 96 facets per circle, more when the gap settings ask for it.
                int segments = Math.Max(96, P.Gap.Segments);
                // Flange disc (z 0 to 2), core cylinder starting at 1.7 to overlap the flange, and
                // an external thread band starting at 2 + Be.
                var neck = _kernel.Union((IReadOnlyList<CadMeshData>)new[]
                {
                    LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, model.W / 2, segments), 0, 2, token),
                    LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, P.Dr / 2, segments), 1.7, 2 + length, token),
                    LiddedBoxThread.Band(P, true, 0, 2 * Math.PI * (length - 2 * P.Be) / P.P, true, true, P.Gap.Segments, 2 + P.Be),
                }, token);
                // The bore runs from -1 to length + 3, past both ends of the neck (0 to 2 +
                // length), so the cut opens it through.
                Put("neck", null, _kernel.Subtract(neck, (IReadOnlyList<CadMeshData>)new[] { LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, P.Din / 2, segments), -1, length + 3, token) }, token), "open-up");
                foreach (var target in levels)
                {
                    // The layout is recomputed for each level, so the cap's diameters and profile
                    // follow that level.
                    var L = LiddedBoxThreadProfile.Layout(model.H, model.W, model.Tw, P.P, P.Le, P.Hd, target,
                        P.Cf, P.Trw, P.TL, P.TT);
                    int segments2 = Math.Max(96, L.Gap.Segments);
                    // Tube between Dma and Dlid; the cutter reaches 1 past each end so both faces
                    // open.
                    var cyl = _kernel.Subtract(LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, L.Dlid / 2, segments2), 0, length, token),
                        (IReadOnlyList<CadMeshData>)new[] { LiddedBoxGeometry.Prism(LiddedBoxPlanar.Circle(0, 0, L.Dma / 2, segments2), -1, length + 1, token) }, token);
                    // Internal band starting at Bi + 0.4 - P/2, turning over length - 2·Bi - 0.8.
                    var band = LiddedBoxThread.Band(L, false, 0, 2 * Math.PI * (length - 2 * L.Bi - 0.8) / L.P, true, true, L.Gap.Segments, L.Bi + 0.4 - L.P / 2);
                    Put("cap", target, _kernel.Union((IReadOnlyList<CadMeshData>)new[] { cyl, band }, token), "open-up");
                }
                break;
            }
        }

        return result;
    }

    /// <summary>Indices of the first contiguous run of corner vertices on the base ring.</summary>
    private static int[] CornerIndices(LiddedBoxModel model)
    {
        // Vertices are classified on the offset-0 ring, and Corner reuses these indices on rings
        // at other offsets.
        var ring = model.Outline.Ring(0);
        var outer = model.Outer;
        double r = model.R;
        // Each predicate marks one corner region with 1e-9 slack: rectangles, vertices within r +
        // 12 of the max-X, min-Y corner; circles, the +X/-Y quadrant; ellipses, a wedge about +X
        // scaled by width over depth; otherwise a band within 16 of the minimum Y.
        Func<CadVector2, bool> corner = model.Shape switch
        {
            "rrect" or "square" => q => q.X >= outer.X1 - r - 12 - 1e-9 && q.Y <= outer.Y0 + r + 12 + 1e-9,
            "circle" => q => q.X >= -1e-9 && q.Y <= 1e-9,
            "ellipse" => q => q.X >= Math.Abs(q.Y) * (outer.Width / outer.Depth) - 1e-9,
            _ => q => q.Y <= outer.Y0 + 16,
        };
        int n = ring.Length;
        var flags = ring.Select(corner).ToArray();
        // A run starts where a flagged vertex follows an unflagged one, wrapping at 0;
        // FirstOrDefault gives 0 when no start exists, as when all or no vertices are flagged.
        int first = Enumerable.Range(0, n).FirstOrDefault(i => flags[i] && !flags[(i - 1 + n) % n]);
        var picked = new List<int>();
        // Walks forward with wrap-around while flagged, capped at n: all flagged gives every
        // index, none flagged an empty array, and only the first run is kept.
        for (int step = 0; step < n && flags[(first + step) % n]; step++)
        {
            picked.Add((first + step) % n);
        }

        return picked.ToArray();
    }

    /// <summary>Turn a piece over about the X axis so that the given height comes to z=0.</summary>
    private static CadMeshData Flip(CadMeshData mesh, double top) =>
        DeskPlateGeometryKit.Transform(mesh, new CadRigidPose(new CadVector3(0, 0, top),
            new CadVector3(1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, -1)));

    /// <summary>Centre a piece in XY and set it on z=0 using its bounding box.</summary>
    private static CadMeshData Land(CadMeshData mesh)
    {
        // The shift is minus the bounding-box centre in X and Y and minus the lowest Z; x bounds
        // -5..15 give an X shift of -5.
        var (min, max) = DeskPlateGeometryKit.Bounds(mesh);
        return DeskPlateGeometryKit.Transform(mesh, new CadRigidPose(
            new CadVector3(-(min.X + max.X) / 2, -(min.Y + max.Y) / 2, -min.Z),
            new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1)));
    }
}
