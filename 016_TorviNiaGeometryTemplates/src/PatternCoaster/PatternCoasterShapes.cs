/*
 * Builds coaster body geometry from parameters and generates decorative pattern items around an
 * offset point. The pattern can be concentric rings, dots on a circle or along the band's
 * mid-line, a four-lobe flower, or filled shapes taken from an SVG. SVG parsing goes through one
 * shared, size-bounded cache keyed by content id and tolerance. SvgUnitKnown, AdoptState,
 * AdoptToken and the SVG branch of Items each check the resolved resource's Id against the
 * source's content id before parsing. Items appends notes to a caller-owned list and reports SVG
 * info and dot spacing through out values; its mid-band dot placement reads the band data that
 * Body produces.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public static class PatternCoasterShapes
{
    /// <summary>
    /// Parsed SVG results keyed by content id plus tolerance, so the same file parsed at a finer
    /// tolerance gets its own entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HolidayPendantSvgResult> SvgCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Tolerance for the size comparisons below, so that a band or pitch only just above a limit
    /// still counts as touching it.
    /// </summary>
    private const double Eps = 1e-7;

    /// <summary>
    /// A circle body sets W, L and D all to the diameter. Other bodies are rounded rectangles, and
    /// D is NaN. Example: d=80, bw=5 gives Ro=40 and ri=35. For a rectangle with w=100, l=60,
    /// ro=10, bw=5, the inner size is 90×50 and the inner corner is min(5, 25)=5. The outer corner
    /// is min(10, 30)=10. Band is true only when there is a width and an inner opening remains.
    /// </summary>
    public static PatternCoasterBody Body(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        ArgumentNullException.ThrowIfNull(v);
        string shape = PatternCoasterParameterResolver.Shape(v);
        string section = PatternCoasterParameterResolver.Section(v);
        double t = PatternCoasterParameterResolver.N(v, "b.T");
        double bw = PatternCoasterParameterResolver.N(v, "b.bw");
        // H is read only for the groove section; any other section records 0.
        double h = section == "groove" ? PatternCoasterParameterResolver.N(v, "b.H") : 0;
        if (shape == "circle")
        {
            double d = PatternCoasterParameterResolver.N(v, "b.D");
            double ri = d / 2 - bw;
            return new PatternCoasterBody
            {
                Shape = shape, Section = section, T = t, Bw = bw, H = h,
                D = d, W = d, L = d, Ro = d / 2.0,
                Fs = PcShape.Circle((0, 0), d / 2.0),
                Is = ri > Eps ? PcShape.Circle((0, 0), ri) : null,
                Iw = 2 * ri, Il = 2 * ri, Ri = ri,
                Band = bw > Eps && ri > Eps,
            };
        }
        double w = PatternCoasterParameterResolver.N(v, "b.W");
        double l = PatternCoasterParameterResolver.N(v, "b.L");
        double ro = PatternCoasterParameterResolver.N(v, "b.Ro");
        double iw = w - 2 * bw;
        double il = l - 2 * bw;
        // An inner corner radius that would go negative (ro < bw) is clamped to 0, which gives
        // sharp inner corners.
        double risq = Math.Max(ro - bw, 0);
        PcShape? inner = iw > Eps && il > Eps
            ? PcShape.RRect((0, 0), iw / 2, il / 2, Math.Min(risq, Math.Min(iw / 2, il / 2)))
            : null;
        return new PatternCoasterBody
        {
            Shape = shape, Section = section, T = t, Bw = bw, H = h,
            D = double.NaN, W = w, L = l, Ro = ro,
            Fs = PcShape.RRect((0, 0), w / 2, l / 2, Math.Min(ro, Math.Min(w / 2, l / 2))),
            Is = inner, Iw = iw, Il = il, Ri = risq,
            Band = bw > Eps && inner != null,
        };
    }

    /// <summary>
    /// Default tolerance is 0.002. When a scale is given and 0.002·scale exceeds 0.01 (scale above
    /// 5), the tolerance shrinks so that tolerance·scale becomes 0.005. Example: scale 10 gives tol
    /// 0.0005.
    /// </summary>
    public static HolidayPendantSvgResult ParseSvg(string source, double? scale = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        double tol = 0.002;
        if (scale.HasValue && tol * scale.Value > 0.01)
        {
            tol = 0.01 / scale.Value / 2;
        }
        // Invariant-culture G6 formatting keeps the cache key independent of the current locale.
        string key = PatternCoasterParameterResolver.SvgContentId(source) + "|" + tol.ToString("G6", CultureInfo.InvariantCulture);
        return SvgCache.GetOrAdd(key, _ =>
        {
            // The cache is emptied wholesale once it holds more than 32 entries, and the new
            // result is then added to the fresh cache.
            if (SvgCache.Count > 32) SvgCache.Clear();
            return HolidayPendantSvgReader.Parse(source, tol);
        });
    }

    /// <summary>
    /// Returns false unless the pattern source is svg, a resource is set, and the supplied text's
    /// content id equals that resource's Id.
    /// </summary>
    public static bool SvgUnitKnown(IReadOnlyDictionary<string, TemplateParameterValue> v, string? source)
    {
        ArgumentNullException.ThrowIfNull(v);
        var r = PatternCoasterParameterResolver.PatternSource(v) == "svg"
            ? PatternCoasterParameterResolver.SvgResource(v)
            : null;
        if (r == null || source == null || PatternCoasterParameterResolver.SvgContentId(source) != r.Id)
        {
            return false;
        }
        return ParseSvg(source).Units.UnitKnown;
    }

    public static PatternCoasterSvgAdoptState AdoptState(IReadOnlyDictionary<string, TemplateParameterValue> v, string? source)
    {
        ArgumentNullException.ThrowIfNull(v);
        var r = PatternCoasterParameterResolver.PatternSource(v) == "svg"
            ? PatternCoasterParameterResolver.SvgResource(v)
            : null;
        if (r == null || source == null || PatternCoasterParameterResolver.SvgContentId(source) != r.Id)
        {
            // Mismatched or absent sources get an all-false state with no loss entries instead of
            // being parsed.
            return new PatternCoasterSvgAdoptState(false, false, false, false, null, []);
        }
        return PatternCoasterParameterResolver.SvgAdoptState(r, ParseSvg(source));
    }

    public static string AdoptToken(IReadOnlyDictionary<string, TemplateParameterValue> v, string? source)
    {
        ArgumentNullException.ThrowIfNull(v);
        var r = PatternCoasterParameterResolver.PatternSource(v) == "svg"
            ? PatternCoasterParameterResolver.SvgResource(v)
            : null;
        if (r == null || source == null || PatternCoasterParameterResolver.SvgContentId(source) != r.Id)
        {
            return "#unk";
        }
        var s = PatternCoasterParameterResolver.SvgAdoptState(r, ParseSvg(source));
        // Maps the state to a token: "full" when no adoption is needed, "part:" plus the key when
        // it is needed and succeeded, and "#pending" otherwise.
        return !s.Need ? "full" : s.Ok ? "part:" + s.Key : "#pending";
    }

    /// <summary>
    /// Scales by k, rotates counterclockwise by rotDeg degrees about the origin, then translates by
    /// (dx, dy). Example: (1,0) with k=2, rot=90 and no shift maps to about (0,2).
    /// </summary>
    private static (double X, double Y) Tf((double X, double Y) q, double k, double rotDeg, double dx, double dy)
    {
        double r = rotDeg * Math.PI / 180;
        double cr = Math.Cos(r), sr = Math.Sin(r);
        double sx = q.X * k, sy = q.Y * k;
        return (dx + sx * cr - sy * sr, dy + sx * sr + sy * cr);
    }

    /// <summary>
    /// Returns one item per drawable region for the chosen pattern source. Errors and hints go into
    /// notes. svg is set only by the SVG branch, and dotsMid only by mid-band dots. When the mode
    /// is "none", the method returns an empty list with nothing written.
    /// </summary>
    public static List<PatternCoasterItem> Items(
        IReadOnlyDictionary<string, TemplateParameterValue> v,
        PatternCoasterBody m,
        string? svgSource,
        List<PatternCoasterShapeNote> notes,
        out PatternCoasterSvgInfo? svg,
        out (double LTot, double G)? dotsMid)
    {
        ArgumentNullException.ThrowIfNull(v);
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(notes);
        var items = new List<PatternCoasterItem>();
        svg = null;
        dotsMid = null;
        if (PatternCoasterParameterResolver.Mode(v) == "none")
        {
            return items;
        }
        double px = PatternCoasterParameterResolver.N(v, "pt.x");
        double py = PatternCoasterParameterResolver.N(v, "pt.y");
        // Non-finite pattern offsets fall back to 0 so that every shape stays placeable.
        if (!double.IsFinite(px)) px = 0;
        if (!double.IsFinite(py)) py = 0;
        string src = PatternCoasterParameterResolver.PatternSource(v);
        if (src == "waves")
        {
            // Counts round half away from zero, so 2.5 becomes 3; a zero or negative count adds no
            // items.
            int n = (int)Math.Round(PatternCoasterParameterResolver.N(v, "wv.n"), MidpointRounding.AwayFromZero);
            double r0 = PatternCoasterParameterResolver.N(v, "wv.r0");
            double w = PatternCoasterParameterResolver.N(v, "wv.w");
            double p = PatternCoasterParameterResolver.N(v, "wv.p");
            for (int i = 0; i < n; i++)
            {
                // With a single ring the pitch is ignored. Example: r0=10, w=2, p=5, n=3 gives
                // rings 10–12, 15–17 and 20–22. Each ring's label point sits on the +x side at its
                // mid radius.
                double ri = r0 + i * (n > 1 ? p : 0);
                double ro = ri + w;
                items.Add(new PatternCoasterItem(
                    "wave:" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    PatternCoasterParameterResolver.Phrase("item.wave", i + 1,
                        PatternCoasterParameterResolver.R(ri, 3), PatternCoasterParameterResolver.R(ro, 3)),
                    PcShape.Ann((px, py), ri, ro),
                    (px + (ri + ro) / 2, py)));
            }
            // A pitch no larger than the width means neighbouring rings touch or overlap.
            if (n > 1 && p <= w + Eps)
            {
                notes.Add(new PatternCoasterShapeNote("info", "waveMerge", "N-CST-WAVE-MERGE",
                    PatternCoasterParameterResolver.R(p, 3), PatternCoasterParameterResolver.R(w, 3)));
            }
            if (w < 0.8 - Eps)
            {
                notes.Add(new PatternCoasterShapeNote("info", "decoThin", "N-CST-DECO-THIN",
                    PatternCoasterParameterResolver.R(w, 3)));
            }
        }
        else if (src == "dots")
        {
            int n = (int)Math.Round(PatternCoasterParameterResolver.N(v, "dt.n"), MidpointRounding.AwayFromZero);
            double rd = PatternCoasterParameterResolver.N(v, "dt.rd");
            double rc = PatternCoasterParameterResolver.N(v, "dt.rc");
            double a0 = PatternCoasterParameterResolver.N(v, "dt.a0");
            if (!double.IsFinite(a0)) a0 = 0;
            bool mid = PatternCoasterParameterResolver.DotsMid(v);
            // Mid-band placement needs a band; without one, the dots fall through to the circular
            // layout below.
            if (mid && m.Band)
            {
                // The path runs through the middle of the band, centred on the pattern offset. Its
                // radius, or half extents, is reduced by half the band width, and the corner
                // radius is clamped at 0.
                PcShape mean = m.Shape == "circle"
                    ? PcShape.Circle((px, py), m.D / 2 - m.Bw / 2)
                    : PcShape.RRect((px, py), m.W / 2 - m.Bw / 2, m.L / 2 - m.Bw / 2, Math.Max(m.Ro - m.Bw / 2, 0));
                // Only the first ring of a 4096-sample outline is used; the cumulative lengths
                // include the closing segment, so cum[^1] is the full perimeter.
                var pts = PatternCoasterRegion.Rings(mean, false, 4096)[0];
                double[] cum = new double[pts.Length + 1];
                for (int i = 1; i <= pts.Length; i++)
                {
                    var (x1, y1) = pts[i % pts.Length];
                    var (x0, y0) = pts[i - 1];
                    cum[i] = cum[i - 1] + Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                }
                double ltot = cum[^1];
                int k0 = 0;
                double best = double.PositiveInfinity;
                for (int i = 0; i < pts.Length; i++)
                {
                    // Wraps the difference between each vertex's direction and a0 into [-180, 180)
                    // and takes its absolute value. Example: a vertex at 350° with a0=10 gives
                    // ((340%360)+540)%360−180 = −20, so 20. The nearest vertex becomes the start
                    // point.
                    double ang = Math.Abs((((Math.Atan2(pts[i].Y - py, pts[i].X - px) * 180 / Math.PI - a0) % 360) + 540) % 360 - 180);
                    if (ang < best)
                    {
                        best = ang;
                        k0 = i;
                    }
                }
                (double X, double Y) At(double sIn)
                {
                    // Wraps any arc length into [0, ltot), scans for the segment containing it,
                    // and interpolates linearly. The last segment joins back to pts[0]. The 1e-12
                    // floor avoids dividing by zero on repeated points.
                    double s = ((sIn % ltot) + ltot) % ltot;
                    int j = 0;
                    while (j < pts.Length - 1 && cum[j + 1] < s) j++;
                    double seg = Math.Max(1e-12, cum[j + 1] - cum[j]);
                    double u = (s - cum[j]) / seg;
                    return (pts[j].X + (pts[(j + 1) % pts.Length].X - pts[j].X) * u,
                        pts[j].Y + (pts[(j + 1) % pts.Length].Y - pts[j].Y) * u);
                }
                // Dots are spaced equally by arc length rather than by angle, so a rectangle's
                // long sides receive proportionally more dots.
                double s0 = cum[k0];
                for (int i = 0; i < n; i++)
                {
                    var c = At(s0 + ltot * i / n);
                    items.Add(new PatternCoasterItem(
                        "dot:" + (i + 1).ToString(CultureInfo.InvariantCulture),
                        PatternCoasterParameterResolver.Phrase("item.dotMid", i + 1, n),
                        PcShape.Circle(c, rd), c));
                }
                // g is the gap between neighbouring dot edges along the path. Example: ltot=200,
                // n=10, rd=3 gives a spacing of 20 and g=14.
                double g = ltot / n - 2 * rd;
                dotsMid = (ltot, g);
                if (n > 1 && ltot / n < 2 * rd - Eps)
                {
                    notes.Add(new PatternCoasterShapeNote("info", "dotMerge", "N-CST-DOT-MERGE.2",
                        PatternCoasterParameterResolver.R(ltot / n, 3), PatternCoasterParameterResolver.R(2 * rd, 3)));
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    // Angles step evenly from a0. Example: n=4, a0=45 gives 45, 135, 225 and 315
                    // degrees.
                    double a = a0 + 360.0 * i / n;
                    double a2 = a * Math.PI / 180;
                    var c = (px + rc * Math.Cos(a2), py + rc * Math.Sin(a2));
                    items.Add(new PatternCoasterItem(
                        "dot:" + (i + 1).ToString(CultureInfo.InvariantCulture),
                        PatternCoasterParameterResolver.Phrase("item.dot", i + 1, PatternCoasterParameterResolver.R(a, 1)),
                        PcShape.Circle(c, rd), c));
                }
                // Compares the chord between neighbouring centres with a dot diameter. Example:
                // rc=20, n=6 gives a chord of 20; rd=12 needs 24, so a merge note is added. The
                // note is skipped when mid was requested but had no band to use.
                if (!mid && n > 1 && 2 * rc * Math.Sin(Math.PI / n) < 2 * rd - Eps)
                {
                    notes.Add(new PatternCoasterShapeNote("info", "dotMerge", "N-CST-DOT-MERGE",
                        PatternCoasterParameterResolver.R(2 * rc * Math.Sin(Math.PI / n), 3),
                        PatternCoasterParameterResolver.R(2 * rd, 3)));
                }
            }
            if (rd < 0.8 - Eps)
            {
                notes.Add(new PatternCoasterShapeNote("info", "decoThin", "N-CST-DECO-THIN.2",
                    PatternCoasterParameterResolver.R(rd, 3)));
            }
        }
        else if (src == "flower")
        {
            // Four circles of radius 0.25, centred 0.25 out along each axis, meet at the origin.
            // They are built in unit coordinates and mapped by Tf (size s, rotation, offset)
            // before clipping.
            double s = PatternCoasterParameterResolver.N(v, "pt.s");
            double rot = PatternCoasterParameterResolver.N(v, "pt.rot");
            if (!double.IsFinite(rot)) rot = 0;
            Paths64 parts;
            Path64 center;
            {
                Path64 Ring((double X, double Y) c, double r) =>
                    PlanterPlanar.Path(Enumerable.Range(0, 192).Select(i =>
                    {
                        double a = 2 * Math.PI * i / 192;
                        return Tf((c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)), s, rot, px, py);
                    }).ToArray());
                var outers = new Paths64(new[] { (0.25, 0.0), (0.0, 0.25), (-0.25, 0.0), (0.0, -0.25) }.Select(c => Ring(c, 0.25)));
                center = Ring((0, 0), 0.09);
                var merged = Clipper.Union(outers, FillRule.NonZero);
                // The union of the lobes, minus a 0.09 centre circle, leaves a hole in the middle
                // of the flower.
                var cut = Clipper.Difference(merged, new Paths64 { center }, FillRule.NonZero);
                parts = new Paths64(cut);
            }
            // Each separate region becomes its own item; labels carry a part number only when
            // there is more than one.
            var regs = HolidayPendantPlanar.Regions(parts);
            for (int i = 0; i < regs.Count; i++)
            {
                items.Add(new PatternCoasterItem(
                    "flower:" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    regs.Count > 1 ? PatternCoasterParameterResolver.Phrase("item.flowerPart", i + 1) : PatternCoasterParameterResolver.Phrase("item.flower"),
                    PcShape.Poly(new[] { Poly(regs[i]) }),
                    regs[i].Point));
            }
        }
        else
        {
            var res = PatternCoasterParameterResolver.SvgResource(v);
            double s = PatternCoasterParameterResolver.N(v, "pt.s");
            double rot = PatternCoasterParameterResolver.N(v, "pt.rot");
            if (!double.IsFinite(rot)) rot = 0;
            // No SVG resource selected: report an error and leave svg as null.
            if (res == null)
            {
                notes.Add(new PatternCoasterShapeNote("error", "svgNone", "C-CST-SVG-NONE"));
                return items;
            }
            // Text that is absent or whose content id differs from the resource's Id is reported
            // as missing. The info records the resource as unparsed.
            if (svgSource == null || PatternCoasterParameterResolver.SvgContentId(svgSource) != res.Id)
            {
                notes.Add(new PatternCoasterShapeNote("error", "svgMissing", "C-CST-SVG-MISSING",
                    res.Name.Length > 0 ? res.Name : res.Id));
                svg = new PatternCoasterSvgInfo(res, false, null, 0, true, (0, 0), 0, null);
                return items;
            }
            var r = ParseSvg(svgSource);
            foreach (var d in r.Diagnostics)
            {
                // Info diagnostics stay info and every other level becomes warn. Error-level
                // messages get the .2 code unless the message contains the given substring.
                notes.Add(new PatternCoasterShapeNote(d.Level == "info" ? "info" : "warn", "svg." + d.Code,
                    d.Level == "error" && !d.Message.Contains("未计入", StringComparison.Ordinal) ? "N-CST-SVG.2" : "N-CST-SVG",
                    d.Message));
            }
            // Only filled items with at least one ring take part in sizing and output.
            var its0 = r.Items.Where(it => it.Fill && it.Rings.Count > 0).ToList();
            if (r.Items.Any(it => it.Role != null))
            {
                notes.Add(new PatternCoasterShapeNote("info", "svgRoleIgnored", "N-CST-SVG-ROLE-IGNORED"));
            }
            var state = PatternCoasterParameterResolver.SvgAdoptState(res, r);
            if (its0.Count == 0)
            {
                notes.Add(new PatternCoasterShapeNote("error", "svgEmpty", "C-CST-SVG-EMPTY"));
                svg = new PatternCoasterSvgInfo(res, true, r, 0, true, (0, 0), 0, state);
                return items;
            }
            // Adoption is required but failed, so the loss reasons are joined with a full-width
            // semicolon into one error, and no items are produced. The code differs when the state
            // is stale.
            if (state.Need && !state.Ok)
            {
                string loss = string.Join("；", state.Loss.Select(x => x.Element.Length > 0
                    ? PatternCoasterParameterResolver.Phrase("svg.lossItem", x.Element, x.Why) : x.Why));
                notes.Add(new PatternCoasterShapeNote("error", "svgAdopt", state.Stale ? "C-CST-SVG-ADOPT.2" : "C-CST-SVG-ADOPT",
                    loss));
                svg = new PatternCoasterSvgInfo(res, true, r, 0, true, (0, 0), 0, state);
                return items;
            }
            var bb = UnionBoundsMm(its0);
            // The pattern is fitted to size s unless file units were requested and the file
            // declares known units. Fitting makes the larger bounding-box side equal s. Example: a
            // 50×20 box with s=40 gives k=0.8. Otherwise k is MmPerUnit, or 1 when that is null.
            bool fit = PatternCoasterParameterResolver.E(v, "pt.unit") != "file" || !r.Units.UnitKnown;
            double k = fit ? s / Math.Max(bb.MaxX - bb.MinX, bb.MaxY - bb.MinY)
                : r.Units.MmPerUnit ?? 1;
            // Past the same threshold ParseSvg uses (k above 5), the shapes are reparsed at a
            // finer tolerance. The finer shapes are kept only when the filled-item count matches,
            // while r stays the first parse.
            if (0.002 * k > 0.01)
            {
                var r2 = ParseSvg(svgSource, k);
                var its2 = r2.Items.Where(it => it.Fill && it.Rings.Count > 0).ToList();
                if (its2.Count == its0.Count)
                {
                    its0 = its2;
                    bb = UnionBoundsMm(its0);
                }
            }
            double cx = (bb.MinX + bb.MaxX) / 2, cy = (bb.MinY + bb.MaxY) / 2;
            // Centres the bounding box on the origin before scaling, rotating and moving to the
            // pattern offset.
            Func<(double X, double Y), (double X, double Y)> tf = pt => Tf((pt.X - cx, pt.Y - cy), k, rot, px, py);
            if (PatternCoasterParameterResolver.E(v, "pt.unit") == "file" && !r.Units.UnitKnown)
            {
                notes.Add(new PatternCoasterShapeNote("info", "svgUnitFit", "N-CST-SVG-UNIT-FIT",
                    PatternCoasterParameterResolver.R(s, 2)));
            }
            svg = new PatternCoasterSvgInfo(res, true, r, k, fit,
                ((bb.MaxX - bb.MinX) * k, (bb.MaxY - bb.MinY) * k), its0.Count, state);
            if (state.Need)
            {
                notes.Add(new PatternCoasterShapeNote("info", "svgAdopted", "N-CST-SVG-ADOPTED",
                    state.Key[..8], 1, PatternCoasterParameterResolver.SvgDescribe(r).Line));
            }
            foreach (var it in its0)
            {
                // Each SVG item's rings are transformed, then unioned with that item's own fill
                // rule, and may split into several regions.
                var regs = RegionsOf(it.Rings.Select(q => q.Select(tf).ToArray()), it.Rule == "nonzero");
                string key = it.Id.StartsWith('#') ? it.Id[1..] : it.Id;
                for (int i = 0; i < regs.Count; i++)
                {
                    items.Add(new PatternCoasterItem(
                        "svg:" + it.Id + (regs.Count > 1 ? ":" + (i + 1).ToString(CultureInfo.InvariantCulture) : ""),
                        regs.Count > 1 ? PatternCoasterParameterResolver.Phrase("item.svgPart", key, i + 1)
                            : PatternCoasterParameterResolver.Phrase("item.svg", key),
                        PcShape.Poly(new[] { Poly(regs[i]) }),
                        regs[i].Point));
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Rings with fewer than three points are dropped both before and after conversion. If nothing
    /// remains, the result is empty without calling the clipper.
    /// </summary>
    private static List<HolidayPendantRegion> RegionsOf(IEnumerable<(double X, double Y)[]> rings, bool nonZero)
    {
        var paths = new Paths64(rings.Where(r => r.Length >= 3)
            .Select(r => PlanterPlanar.Path(r)).Where(p => p.Count >= 3));
        if (paths.Count == 0) return [];
        var merged = Clipper.Union(paths, nonZero ? FillRule.NonZero : FillRule.EvenOdd);
        return HolidayPendantPlanar.Regions(merged);
    }

    /// <summary>
    /// Copies the hole arrays into a new list for the poly region.
    /// </summary>
    private static PcPolyRegion Poly(HolidayPendantRegion r)
    {
        var holes = new List<(double X, double Y)[]>();
        holes.AddRange(r.HolesMm);
        return new PcPolyRegion(r.OuterMm, holes);
    }

    /// <summary>
    /// Takes min and max over every point of every ring. The callers pass only items filtered to
    /// have rings, since Enumerable.Min on an empty sequence throws InvalidOperationException.
    /// </summary>
    internal static (double MinX, double MaxX, double MinY, double MaxY) UnionBoundsMm(IEnumerable<HolidayPendantSvgItem> its)
    {
        var pts = its.SelectMany(it => it.Rings).SelectMany(r => r).ToArray();
        return (pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y));
    }
}
