/*
 * Builds the printed face of a hand stamp from its artwork and up to two text lines, reports
 * geometry problems as diagnostics, and fits the artwork into the face domain. Build lays out the
 * inputs, unions them into G, measures how much of G falls outside domain A, and derives the
 * contact region C through Contact. It then probes C with Necks for thin ink. FitToDomain calls
 * Build repeatedly with shrinking scales until no contentOut error is left. The geometry steps go
 * through HandStampGeometryCache under string keys, so equal inputs reuse earlier results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp
{
    /// <summary>阶段③ 印面配对：G∪R、脚印、外余集、过细诊断（印台模板铁律 §7.3 ③）。</summary>
    public static class HandStampFaceSets
    {
        /// <summary>注墨颈缩半径（mm，铁律 §8 常量集）。</summary>
        public const double NeckRadius = 0.299999;

        /// <summary>区间重叠判定容差（mm²，铁律 §7.3 ③）。</summary>
        public const double OverlapEps = 0.0001;

        /// <summary>落款适配口径：印面域的边内微缩（mm，铁律 §7.4 ⑧）。</summary>
        public const double FitInset = 0.4;

        /// <summary>依 input 跑图文组装并配对 G/脚印/外余集；任一图文行 Pending 时 C 用现有 G。</summary>
        public static HandStampContentResult Build(HandStampContentInput input, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(input);
            var face = input.Face;
            // Stops before any geometry is built when the face domain itself has errors, so
            // content diagnostics never come from an invalid A.
            if (!face.IsValid)
            {
                throw new ArgumentException("印面域有错误时不求图文与接触区（先报告印面域诊断）。", nameof(input));
            }

            var diagnostics = new List<HandStampDiagnostic>();
            var art = HandStampArt.Build(input.Art, token);
            var parts = art.Parts.ToList();

            var lines = new List<HandStampTextLine>();
            var pending = false;
            foreach (var (lineInput, glyphs) in new (HandStampTextLineInput? Input, HandStampTextGlyphs? Glyphs)[]
            {
                (input.Line1, input.Glyphs1),
                (input.Line2, input.Glyphs2)
            })
            {
                if (lineInput is null) continue;
                token.ThrowIfCancellationRequested();
                var result = HandStampText.Layout(lineInput, glyphs);
                lines.Add(result);
                diagnostics.AddRange(result.Diagnostics);
                // A Pending line is still added to Lines and only raises the TextPending flag.
                // Only an Ok line with a non-empty region adds geometry to the parts.
                if (result.State == HandStampTextLineState.Pending) pending = true;
                if (result.State == HandStampTextLineState.Ok && result.Region.Count > 0)
                {
                    parts.Add(result.Region);
                }
            }

            token.ThrowIfCancellationRequested();
            var g = Union(parts);
            var areaG = CookieCutterPlanar.Area(g);
            var sum = parts.Sum(CookieCutterPlanar.Area);
            // Overlap shows up as lost area after the union. For example, two 10 mm² parts sharing
            // 2 mm² give AreaG 18 and a sum of 20, and 2 > 0.0001 reports artOverlap. A single
            // part is never checked.
            if (parts.Count > 1 && sum - areaG > OverlapEps)
            {
                diagnostics.Add(new HandStampDiagnostic("artOverlap", HandStampDiagnosticLevel.Info) { Field = "i.src", Area = areaG, SumArea = sum });
            }

            var a = face.A;
            // Outside is G minus A, cached under the keys of both. With no content the difference
            // is skipped and Outside is empty.
            var outside = g.Count == 0 ? new Paths64()
                : HandStampGeometryCache.Region("go|" + HandStampGeometryCache.GeoKey(g) + "|" + HandStampGeometryCache.GeoKey(a), () => CookieCutterPlanar.Difference(g, a));
            var outsideArea = CookieCutterPlanar.Area(outside);
            if (outsideArea > 1e-6)
            {
                // The error is pointed at the text position field only when some text line is on
                // with non-empty text and the art is off. Otherwise it is pointed at the art
                // offset.
                var textOn = new[] { input.Line1, input.Line2 }.Any(l => l is { On: true } && HandStampText.ScalarCount(l.Text) > 0);
                diagnostics.Add(new HandStampDiagnostic("contentOut", HandStampDiagnosticLevel.Error, HandStampRegions.FirstCentroid(outside))
                {
                    Field = textOn && !input.Art.On ? "t1.y" : "i.dx", Area = outsideArea,
                    Detail = face.BorderOn ? "border" : "margin"
                });
            }

            // Reports at most the first three too-thin art lines, each with its width and source
            // width. When the source width is missing, NaN is used.
            foreach (var thin in art.LineThin.Take(3))
            {
                var item = thin.Item;
                diagnostics.Add(new HandStampDiagnostic("lineThin", HandStampDiagnosticLevel.Warning, HandStampRegions.FirstCentroid(thin.Region))
                {
                    Field = "k.w", Subject = item.Id, Values = new List<double> { item.Width!.Value, item.SourceWidth ?? double.NaN }
                });
            }

            token.ThrowIfCancellationRequested();
            var negative = input.Negative;
            var b = face.B;
            // The cache key includes the polarity and the keys of G, A and B, because Contact
            // gives different regions for the same inputs under each polarity.
            var c = HandStampGeometryCache.Region(
                "C|" + (negative ? "n" : "p") + "|" + HandStampGeometryCache.GeoKey(g) + "|" + HandStampGeometryCache.GeoKey(a) + "|" + HandStampGeometryCache.GeoKey(b),
                () => Contact(negative, g, a, b));
            // With positive polarity, an empty face needs both G and B empty. With negative
            // polarity, an empty G alone leaves a solid face.
            if (!negative && g.Count == 0 && b.Count == 0)
            {
                diagnostics.Add(input.Blank
                    ? new HandStampDiagnostic("blankFace", HandStampDiagnosticLevel.Info) { Field = "blank" }
                    : new HandStampDiagnostic("faceEmpty", HandStampDiagnosticLevel.Warning) { Field = "i.src" });
            }

            if (negative && g.Count == 0)
            {
                diagnostics.Add(input.Blank
                    ? new HandStampDiagnostic("blankSolid", HandStampDiagnosticLevel.Info) { Field = "blank" }
                    : new HandStampDiagnostic("solidFace", HandStampDiagnosticLevel.Warning) { Field = "t1.s" });
            }

            CookieCutterNecks? thin2 = null;
            if (c.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                thin2 = Necks(c);
                var thinRegions = art.LineThin.Where(r => r.Region.Count > 0).Select(r => r.Region).ToArray();
                // A vanished spot that lies inside a region already reported as lineThin is
                // skipped, so the same spot is not warned about twice. At most two are reported.
                foreach (var gone in thin2.Gone.Where(x => !thinRegions.Any(r => CookieCutterPlanar.Contains(r, x.At))).Take(2))
                {
                    diagnostics.Add(new HandStampDiagnostic("inkThin", HandStampDiagnosticLevel.Warning, gone.At) { Field = "k.w", Area = gone.Area });
                }

                foreach (var neck in thin2.Necks.Take(2))
                {
                    diagnostics.Add(new HandStampDiagnostic("inkNeck", HandStampDiagnosticLevel.Warning, neck.At) { Field = "k.w", Area = neck.Area });
                }

                // Pieces of C whose outer area is below 0.5 are reported as ink islands, at most
                // two of them.
                foreach (var island in HandStampRegions.Pieces(c).Where(p => HandStampRegions.OuterArea(p) < 0.5).Take(2))
                {
                    diagnostics.Add(new HandStampDiagnostic("inkIsland", HandStampDiagnosticLevel.Warning, CookieCutterPlanar.Centroid(island.Outer))
                    {
                        Field = "k.w", Area = HandStampRegions.OuterArea(island)
                    });
                }
            }

            // LineThin in the result keeps only the ids of the thin art items. Their regions stay
            // available through Art.
            return new HandStampContentResult
            {
                Face = face, Art = art, Lines = lines.AsReadOnly(), TextPending = pending,
                Parts = parts.AsReadOnly(), G = g, AreaG = areaG, SumArea = sum, Outside = outside, OutsideArea = outsideArea,
                C = c, AreaC = CookieCutterPlanar.Area(c), Negative = negative, Thin = thin2,
                LineThin = Array.AsReadOnly(art.LineThin.Select(r => r.Item.Id).ToArray()), Diagnostics = diagnostics.AsReadOnly()
            };
        }

        /// <summary>接触区：正 = G∪B；负 = A\G ∪ B（双空返 ∅）。</summary>
        public static Paths64 Contact(bool negative, Paths64 g, Paths64 a, Paths64 b)
        {
            ArgumentNullException.ThrowIfNull(g);
            ArgumentNullException.ThrowIfNull(a);
            ArgumentNullException.ThrowIfNull(b);
            // Negative polarity inks the domain with the content cut out, plus B. With no content
            // the whole of A is used, and empty operands are dropped before the union.
            if (negative)
            {
                var hollow = g.Count > 0 ? CookieCutterPlanar.Difference(a, g) : a;
                return Union(new[] { hollow, b }.Where(r => r.Count > 0).ToList());
            }

            // Returns early when both are empty, since Union of an empty list would also give an
            // empty region but this avoids building a filtered list.
            if (g.Count == 0 && b.Count == 0) return new Paths64();
            return Union(new[] { g, b }.Where(r => r.Count > 0).ToList());
        }

        public static Paths64 Union(IReadOnlyList<Paths64> parts)
        {
            ArgumentNullException.ThrowIfNull(parts);
            // An empty list returns a new empty region and never reaches the cache.
            if (parts.Count == 0) return new Paths64();
            // The key joins the part keys in list order, so the same parts in another order are
            // cached separately.
            return HandStampGeometryCache.Region(
                "gu|" + string.Join("§", parts.Select(HandStampGeometryCache.GeoKey)),
                () => CookieCutterPlanar.Union(parts));
        }

        /// <summary>颈缩厚区：区内收 r 再边外扩 r 的噪点（可分裂）与消失点（可为空落 centroid）。</summary>
        public static CookieCutterNecks Necks(Paths64 region, double r = NeckRadius)
        {
            ArgumentNullException.ThrowIfNull(region);
            return HandStampGeometryCache.Result(
                "neck|" + HandStampGeometryCache.GeoKey(region) + "|" + HandStampGeometryCache.Num(r),
                () =>
                {
                    var necks = new List<CookieCutterNeck>();
                    var gone = new List<CookieCutterNeck>();
                    // Each connected piece is shrunk by r. A piece that disappears entirely is
                    // recorded as gone, at its outer centroid with its outer area and zero
                    // components.
                    foreach (var piece in HandStampRegions.Pieces(region))
                    {
                        var shrunk = HandStampGeometryCache.Offset(piece.Region, -r);
                        var area = HandStampRegions.OuterArea(piece);
                        if (shrunk.Count == 0)
                        {
                            gone.Add(new CookieCutterNeck(CookieCutterPlanar.Centroid(piece.Outer), area, 0));
                            continue;
                        }

                        var components = HandStampRegions.Pieces(shrunk).Count;
                        // A piece that is still in one component after shrinking has no neck and
                        // is skipped.
                        if (components < 2) continue;
                        // Re-growing the shrunk piece by r and subtracting the result from the
                        // piece leaves the strips that were lost. The largest strip marks the
                        // neck, and the component count of the shrunk piece is recorded with it.
                        var strips = HandStampRegions.Pieces(CookieCutterPlanar.Difference(piece.Region, HandStampGeometryCache.Offset(shrunk, r)))
                            .Select(x => (At: CookieCutterPlanar.Centroid(x.Outer), Area: HandStampRegions.OuterArea(x))).OrderByDescending(x => x.Area).ToArray();
                        necks.Add(strips.Length > 0
                            ? new CookieCutterNeck(strips[0].At, strips[0].Area, components)
                            : new CookieCutterNeck(CookieCutterPlanar.Centroid(piece.Outer), 0, components));
                    }

                    return new CookieCutterNecks(necks.AsReadOnly(), gone.AsReadOnly());
                });
        }

        /// <summary>落款适配：边内 0.4 域与图包边界框等比缩放并移至域内切圆心；出界时每次再缩 0.94（≤ 30 次）。</summary>
        public static HandStampFitResult FitToDomain(HandStampContentInput input, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(input);
            var art = input.Art;
            // On each early failure, Fail returns the art's own scale and offsets unchanged, with
            // zero steps.
            if (!art.On || art.Items.Count == 0) return Fail("noArt", art);
            var a = input.Face.A;
            if (!input.Face.IsValid || a.Count == 0) return Fail("noDomain", art);
            var fit = HandStampGeometryCache.Offset(a, -FitInset);
            if (fit.Count == 0) return Fail("tooNarrow", art);
            var artRegion = Union(HandStampArt.Build(art, token).Parts.ToList());
            if (artRegion.Count == 0) return Fail("noRegion", art);
            // The art bounds come from the art built at its current scale and offsets, so fitRatio
            // is relative to that current scale.
            var ab = CookieCutterPlanar.Bounds(artRegion)!.Value;
            var db = CookieCutterPlanar.Bounds(fit)!.Value;
            // 放置中心落在域末片的最大内切圆心。
            var pieces = HandStampRegions.Pieces(fit);
            const double eps = 0.001;
            const int facets = 400_000;
            // The artwork is centred on the largest inscribed circle of the last piece of the
            // inset domain, with tolerance eps and the facet limit.
            var center = CookieCutterPlanar.MaxInscribedCircle(pieces[^1].Region, eps, facets)!.Value.Center;
            // Example: an inset domain 40×20 and art 10×10 give min(4, 2) × 0.96 = 1.92. At a base
            // scale of 100 the first trial is floor(192) = 192, and the clamp keeps every trial
            // between 10 and 400.
            var fitRatio = Math.Min(db.Width / ab.Width, db.Height / ab.Height) * 0.96;
            // A non-finite or zero scale falls back to 100, and non-finite offsets fall back to 0.
            var baseScale = double.IsFinite(art.ScalePercent) && art.ScalePercent != 0 ? art.ScalePercent : 100d;
            var baseDx = double.IsFinite(art.Dx) ? art.Dx : 0d;
            var baseDy = double.IsFinite(art.Dy) ? art.Dy : 0d;
            var c = ab.Center;
            // The offsets are computed once and rounded to one decimal by Fixed1. Only the scale
            // changes between trials.
            var dx = Fixed1(baseDx + (center.X - c.X));
            var dy = Fixed1(baseDy + (center.Y - c.Y));
            var scale = 0d;
            var steps = 0;
            var converged = false;
            for (; steps < 30; steps++)
            {
                token.ThrowIfCancellationRequested();
                scale = Math.Max(10d, Math.Min(400d, Math.Floor(baseScale * fitRatio)));
                var test = input with { Art = art with { ScalePercent = scale, Dx = dx, Dy = dy } };
                var diagnostics = Build(test, token).Diagnostics;
                if (!diagnostics.Any(d => d.Code == "contentOut"))
                {
                    converged = true;
                    // Counts the successful trial too, so steps equals the number of Build calls.
                    // If no trial fits, the loop ends with steps 30.
                    steps++;
                    break;
                }

                // Each failed trial shrinks the ratio by 0.94. Continuing the example, 1.92 × 0.94
                // = 1.8048 gives a second scale of 180.
                fitRatio *= 0.94;
            }

            // Success is reported even when no trial converged. In that case the scale is the last
            // one tried and Converged is false.
            return new HandStampFitResult(true, null, scale, dx, dy, converged, steps);
        }

        private static HandStampFitResult Fail(string why, HandStampArtInput art) => new(false, why, art.ScalePercent, art.Dx, art.Dy, false, 0);

        /// <summary>
        /// Rounds by formatting with the invariant culture and parsing back, so 2.35 and 2.349 both
        /// become values with one decimal. A result equal to zero, including -0.0, is returned as
        /// 0.
        /// </summary>
        private static double Fixed1(double v) =>
            double.Parse(v.ToString("F1", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) is var r && r == 0 ? 0 : r;
    }
}
