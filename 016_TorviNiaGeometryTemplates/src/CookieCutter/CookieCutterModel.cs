/*
 * Compiles one template state into an immutable model in stages. It resolves the outer outline and
 * maps its diagnostics to issues. It then derives cutter layers and narrow-neck warnings. For S02
 * specs only, it goes on to erode the outline into a base plate, check that plate for splits, lost
 * area and necks, find the largest inscribed circle for the handle, fill the pattern and build
 * stamp layers. A stage whose input is empty or erroneous returns a partial model, so later
 * properties keep their empty defaults. Costly geometry goes through CookieCutterGeometryCache
 * under string keys built from round-trip formatted inputs, and every finding lands in one shared
 * issue list.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using System.Globalization;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Immutable compilation result for one CookieCutter template state.</summary>
public sealed class CookieCutterModel
{
    /// <summary>Spec used for the compilation.</summary>
    public required CookieCutterSpec Spec { get; init; }

    /// <summary>Neutral outer-source result.</summary>
    public required CookieCutterOuterResult Outer { get; init; }

    /// <summary>Accepted normalized outer region.</summary>
    public Paths64 Omega { get; init; } = new();

    /// <summary>Normalized outer area.</summary>
    public double OmegaArea { get; init; }

    /// <summary>Normalized outer bounds.</summary>
    public CookieCutterBounds? OmegaBounds { get; init; }

    /// <summary>Cutter layers.</summary>
    public IReadOnlyList<CookieCutterLayer> Cutter { get; init; } = [];

    /// <summary>Cutter structural necks.</summary>
    public CookieCutterNecks CavNarrow { get; init; }

    /// <summary>Eroded base region in S02.</summary>
    public Paths64 BasePlate { get; init; } = new();

    /// <summary>Components of the base plate.</summary>
    public IReadOnlyList<CookieCutterPiece> BasePieces { get; init; } = [];

    /// <summary>Outer area lost by base erosion.</summary>
    public IReadOnlyList<CookieCutterBaseLoss> BaseLoss { get; init; } = [];

    /// <summary>Base structural necks.</summary>
    public CookieCutterNecks BaseNeck { get; init; }

    /// <summary>Maximum inscribed circle of the largest base piece.</summary>
    public CookieCutterCircle? Pole { get; init; }

    /// <summary>Pattern fill result.</summary>
    public CookieCutterPatternResult? Pattern { get; init; }

    /// <summary>Stamp layers.</summary>
    public IReadOnlyList<CookieCutterLayer>? Stamp { get; init; }

    /// <summary>Compiler issues.</summary>
    public required IReadOnlyList<CookieCutterIssue> Issues { get; init; }

    /// <summary>Pattern fill region.</summary>
    public Paths64 PatternRegion => Pattern?.Region ?? [];

    /// <summary>Whether the outer region is empty.</summary>
    public bool OuterFailed => Omega.Count == 0;

    /// <summary>Builds a CookieCutter model.</summary>
    public static CookieCutterModel Build(CookieCutterSpec spec, CookieCutterTextInput text, CookieCutterAssetStore store, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var issues = new List<CookieCutterIssue>();
        // The outer result is cached, so repeated builds with the same outline inputs and store
        // reuse it.
        var outer = OuterOf(spec, store);
        foreach (var d in outer.Diagnostics)
        {
            var issue = OuterIssue(d, spec);
            // Diagnostics with codes OuterIssue does not recognise come back null and are left
            // out.
            if (issue != null) issues.Add(issue);
        }

        // An error or an empty region ends the build here. The result carries only Spec, Outer and
        // Issues, so Omega stays empty and OuterFailed reads true.
        if (issues.Any(i => i.IsError) || outer.Region.Count == 0)
        {
            // outerNone is added only when no error already explains the failure, so the user
            // always gets at least one reason.
            if (!issues.Any(i => i.IsError)) issues.Add(CookieCutterIssue.Create("outerNone", null, "o.src"));
            return new CookieCutterModel { Spec = spec, Outer = outer, Issues = issues };
        }
        token.ThrowIfCancellationRequested();
        var omega = outer.Region;
        var cutterSpec = spec.Cutter;
        var cutter = CookieCutterLayers.Cutter(omega, cutterSpec);
        const double necMul = 1.5;
        // Necks erodes by this radius, so any stretch of the outline narrower than twice it (3
        // units here) either splits its piece or removes it.
        var cavNarrow = Necks(omega, necMul);
        // Only the first two split necks are reported, while the next loop reports every piece
        // that vanishes entirely under erosion.
        foreach (var n in cavNarrow.Necks.Take(2)) issues.Add(CookieCutterIssue.Create("cavNarrow", null, "o.L", CookieCutterParameterResolver.R(n.At.X, 1), CookieCutterParameterResolver.R(n.At.Y, 1), CookieCutterParameterResolver.R(3, 2)) with
        {
            At = n.At
        });
        foreach (var n in cavNarrow.Gone) issues.Add(CookieCutterIssue.Create("cavNarrow", null, "o.L", CookieCutterParameterResolver.R(n.At.X, 1), CookieCutterParameterResolver.R(n.At.Y, 1), CookieCutterParameterResolver.R(3, 2)) with
        {
            At = n.At
        });
        // Warns when the height left above Hg is below Hb, with a 1e-9 tolerance for
        // floating-point noise. Example: H=12, Hg=4, Hb=8 leaves 8, which is not below 8 - 1e-9,
        // so no issue is raised.
        if (cutterSpec.H - cutterSpec.Hg < cutterSpec.Hb - 1e-9)
            issues.Add(CookieCutterIssue.Create("edgeGrip", null, "c.hb"));
        var bounds = CookieCutterPlanar.Bounds(omega);
        var area = CookieCutterPlanar.Area(omega);
        // Non-S02 specs stop here with outline, area, bounds, cutter and necks only, leaving base,
        // pole, pattern and stamp at their defaults.
        if (!spec.IsS02)
            return new CookieCutterModel
            {
                Spec = spec, Outer = outer, Omega = omega, OmegaArea = area, OmegaBounds = bounds,
                Cutter = cutter, CavNarrow = cavNarrow, Issues = issues
            };
        token.ThrowIfCancellationRequested();
        var clearance = spec.Stamp.C;
        // The base plate is the outline shrunk inward by the stamp clearance. An outline with no
        // part wider than twice the clearance shrinks to nothing.
        var bp = CookieCutterGeometryCache.Offset(omega, -clearance);
        if (bp.Count == 0)
        {
            issues.Add(CookieCutterIssue.Create("baseNone", null, "k.c", CookieCutterParameterResolver.R(clearance, 3)));
            return new CookieCutterModel
            {
                Spec = spec, Outer = outer, Omega = omega, OmegaArea = area, OmegaBounds = bounds,
                Cutter = cutter, CavNarrow = cavNarrow, BasePlate = bp, Issues = issues
            };
        }
        var baseParts = CookieCutterPlanar.Pieces(bp);
        if (baseParts.Count > 1)
        {
            // When erosion splits the plate, the smallest piece is reported along with the count.
            // Equal areas fall back to lower centroid X, then Y, so the pick is deterministic.
            var info = baseParts.Select(p => (p, Area: Math.Abs(CookieCutterPlanar.SignedArea(p.Outer)), At: CookieCutterPlanar.Centroid(p.Outer)))
                .OrderBy(x => x.Area).ThenBy(x => x.At.X).ThenBy(x => x.At.Y).First();
            issues.Add(CookieCutterIssue.Create("baseSplit", null, "k.c", baseParts.Count.ToString(CultureInfo.InvariantCulture),
                CookieCutterParameterResolver.R(info.Area, 2), CookieCutterParameterResolver.R(info.At.X, 1), CookieCutterParameterResolver.R(info.At.Y, 1)) with
            {
                At = info.At,
                Area = info.Area
            });
        }
        // Regrowing the plate by clearance plus 0.05 and subtracting it from the outline leaves
        // the outline area the erosion could not recover, such as thin arms and sharp corners. The
        // slight overshoot keeps hairline boundary slivers out of the difference, and pieces of
        // 0.5 or less are discarded. All remaining pieces are stored, but only two are reported.
        var baseLoss = CookieCutterPlanar.Pieces(CookieCutterGeometryCache.Region("bl|" + CookieCutterGeometryCache.GeoKey(omega) + "|" + CookieCutterParameterResolver.RoundTrip(clearance), () => CookieCutterPlanar.Difference(omega, CookieCutterGeometryCache.Offset(bp, clearance + 0.05))))
            .Select(p => new CookieCutterBaseLoss(CookieCutterPlanar.Centroid(p.Outer), Math.Abs(CookieCutterPlanar.SignedArea(p.Outer))))
            .Where(x => x.Area > 0.5).ToArray();
        foreach (var x in baseLoss.Take(2)) issues.Add(CookieCutterIssue.Create("baseLoss", null, "k.c", CookieCutterParameterResolver.R(x.At.X, 1), CookieCutterParameterResolver.R(x.At.Y, 1), CookieCutterParameterResolver.R(x.Area, 2)) with
        {
            At = x.At,
            Area = x.Area
        });
        // The base plate gets the same neck check as the outline, with the same radius, but only
        // its split necks are reported, not vanished pieces.
        var baseNeck = Necks(bp, necMul);
        foreach (var n in baseNeck.Necks.Take(2)) issues.Add(CookieCutterIssue.Create("baseNeck", null, "k.c", CookieCutterParameterResolver.R(n.At.X, 1), CookieCutterParameterResolver.R(n.At.Y, 1), CookieCutterParameterResolver.R(3, 2), CookieCutterParameterResolver.R(n.Area, 2)) with { At = n.At, Area = n.Area });
        token.ThrowIfCancellationRequested();
        // The inscribed circle is searched only in the piece with the largest absolute area, so
        // smaller split pieces never hold the handle.
        var largest = baseParts.OrderByDescending(p => Math.Abs(CookieCutterPlanar.SignedArea(p.Outer))).First();
        var pole = CookieCutterGeometryCache.Pole("pole|" + CookieCutterGeometryCache.GeoKey(largest.Region), () => CookieCutterPlanar.MaxInscribedCircle(largest.Region, 0.001, 400000));
        // The circle must cover half the handle diameter plus a nonnegative Rr. Example: Hd=10,
        // Rr=2 gives 7, and Rr=-1 gives 5.
        var handleLimit = spec.Stamp.Hd / 2 + Math.Max(0, spec.Stamp.Rr);
        // A missing circle also triggers handleOut. In that case the message shows radius 0 at the
        // default point, while the issue's At stays null.
        if (pole is not { } pl || pl.Radius < handleLimit - 1e-9)
        {
            var at = pole?.Center ?? default;
            issues.Add(CookieCutterIssue.Create("handleOut", null, "k.hd", CookieCutterParameterResolver.R(handleLimit, 2),
                CookieCutterParameterResolver.R(pole?.Radius ?? 0, 2), CookieCutterParameterResolver.R(at.X, 1), CookieCutterParameterResolver.R(at.Y, 1)) with
            {
                At = pole?.Center
            });
        }
        token.ThrowIfCancellationRequested();
        // Pattern fill works on the base plate and receives the shared list, so it can append its
        // own issues.
        var pattern = CookieCutterPattern.Build(spec, text, bp, issues, token);
        // Stamp layers need the circle center, so they are built whenever a circle exists, even
        // when handleOut was reported; without a circle Stamp stays null.
        var stamp = pole != null
            ? CookieCutterLayers.Stamp(bp, pattern.Region, spec.Stamp, spec.Inner.Relief, pole.Value.Center)
            : null;
        return new CookieCutterModel
        {
            Spec = spec, Outer = outer, Omega = omega, OmegaArea = area, OmegaBounds = bounds,
            Cutter = cutter, CavNarrow = cavNarrow, BasePlate = bp, BasePieces = baseParts,
            BaseLoss = baseLoss, BaseNeck = baseNeck, Pole = pole, Pattern = pattern, Stamp = stamp, Issues = issues
        };
    }

    /// <summary>Builds the neutral outer result.</summary>
    public static CookieCutterOuterResult OuterOf(CookieCutterSpec spec, CookieCutterAssetStore store)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var o = spec.Outer;
        // The cache key joins every input that shapes the outline. Shape parameters are sorted by
        // ordinal key so dictionary order cannot change it, and svg and draw data enter only for
        // their own source. Locked and ExplicitSize appear as two adjacent digits.
        return CookieCutterGeometryCache.Outer(
            "outer|" + o.Source + "|" + o.LibraryKey + "|" + CookieCutterParameterResolver.RoundTrip(o.L) + "|" + CookieCutterParameterResolver.RoundTrip(o.W) + "|" + CookieCutterParameterResolver.RoundTrip(o.H) + "|" + (o.Locked ? 1 : 0) + (o.ExplicitSize ? 1 : 0) + "|" + CookieCutterParameterResolver.RoundTrip(o.Rotation) + "|" + string.Join(",", o.ShapeParameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + CookieCutterParameterResolver.RoundTrip(p.Value))) + "|svg:" + (o.Source == "svg" ? (o.Svg?.Resource ?? "-") + ":" + RingsKey(o.Svg?.Rings) : "-") + "|draw:" + (o.Source == "draw" ? RingsKey(o.Drawing?.Rings) + ":" + string.Join(",", o.DrawIds) : "-") + "|" + CookieCutterGeometryCache.StoreId(store),
            () => OuterCore(spec, store));
    }

    private static CookieCutterOuterResult OuterCore(CookieCutterSpec spec, CookieCutterAssetStore store)
    {
        var o = spec.Outer;
        // A NaN or infinite rotation is replaced by 0 before it reaches any builder.
        var rotation = double.IsFinite(o.Rotation) ? o.Rotation : 0;
        // Library outlines get an automatic-size flag that is the inverse of ExplicitSize. An
        // unknown source yields an outerNone error with Detail "src", which OuterIssue turns into
        // its own phrase variant.
        return o.Source switch
        {
            "lib" => CookieCutterOuter.FromLibrary(o.LibraryKey,
                new CookieCutterOuterSize(o.L, o.W, o.H, !o.ExplicitSize), Params(), rotation, store),
            "svg" => CookieCutterOuter.FromSvg(o.Svg?.Rings, o.Svg?.Resource, o.L, rotation),
            "draw" => CookieCutterOuter.FromDraw(o.Drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>(), o.DrawIds, o.L, rotation),
            _ => new CookieCutterOuterResult { Source = o.Source, Diagnostics = [new CookieCutterDiagnostic("outerNone", CookieCutterDiagnosticLevel.Error) { Detail = "src" }] }
        };

        // Missing or non-finite shape parameters come back null, so builders treat them as unset.
        double? P(string k)
        {
            return o.ShapeParameters.TryGetValue(k, out var v) && double.IsFinite(v) ? v : null;
        }

        CookieCutterShapeParameters Params()
        {
            return new CookieCutterShapeParameters { K = P("k"), N = P("n"), Rt = P("rt"), Rv = P("rv"), Rc = P("rc"), Amp = P("amp"), Pitch = P("pitch") };
        }
    }

    /// <summary>
    /// Turns one outer diagnostic into a user issue with formatted arguments, copying its location
    /// and, for overlaps, the subject and area.
    /// </summary>
    private static CookieCutterIssue? OuterIssue(CookieCutterDiagnostic d, CookieCutterSpec spec)
    {
        var at = d.At;
        switch (d.Code)
        {
            case "outerNone":
                return CookieCutterIssue.Create("outerNone", d.Detail == "src" ? "outerNone.src" : null, "o.src");
            case "libMissing":
                return CookieCutterIssue.Create("libMissing", null, "o.src", spec.Outer.LibraryKey);
            case "srcMissing":
                return CookieCutterIssue.Create("srcMissing", null, "o.src");
            case "outerOverlap":
            {
                // The count phrase is appended only for more than one overlap; a null count fails
                // the pattern and gives an empty suffix.
                var suffix = d.Count is > 1 ? CookieCutterParameterResolver.Phrase("outerOverlap.count", N(d.Count)) : "";
                // Nested overlaps use the inside variant and leave out the area argument.
                var issue = d.Nested == true
                    ? CookieCutterIssue.Create("outerOverlap", "outerOverlap.inside", "o.src", d.First ?? "", d.Second ?? "", suffix)
                    : CookieCutterIssue.Create("outerOverlap", null, "o.src", d.First ?? "", d.Second ?? "", CookieCutterParameterResolver.R(d.Area ?? 0, 2), suffix);
                // Subject joins both names with a comma, and a null name contributes nothing.
                return issue with { At = at, Subject = d.First + "," + d.Second, Area = d.Area };
            }
            case "outerSelfX":
                return CookieCutterIssue.Create("outerSelfX", null, "o.src", N(d.Count), CookieCutterParameterResolver.R(at?.X ?? 0, 2), CookieCutterParameterResolver.R(at?.Y ?? 0, 2)) with { At = at };
            case "outerMulti":
                return CookieCutterIssue.Create("outerMulti", null, "o.src", N(d.Count)) with { At = at };
            case "outerHoles":
                return CookieCutterIssue.Create("outerHoles", null, "o.src") with { At = at };
            case "spike":
                return CookieCutterIssue.Create("spike", null, "o.src", CookieCutterParameterResolver.R(at?.X ?? 0, 2), CookieCutterParameterResolver.R(at?.Y ?? 0, 2), CookieCutterParameterResolver.R(d.Angle ?? 0, 1), CookieCutterParameterResolver.R(d.Length ?? 0, 3)) with { At = at };
            default:
                return null;
        }

        // Null counts print as 0, formatted in invariant culture so digits never depend on locale.
        static string N(int? v)
        {
            return (v ?? 0).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Necks of a region and their narrowing at offset -r.</summary>
    /// <param name="region">Region.</param>
    /// <param name="r">Radius.</param>
    public static CookieCutterNecks Necks(Paths64 region, double r)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Results are cached per region geometry and radius. Erosion by r sorts each connected
        // piece three ways: removed entirely goes to gone with 0 parts, one remaining part is
        // skipped, and two or more parts make a neck.
        return CookieCutterGeometryCache.Necks("neck|" + CookieCutterGeometryCache.GeoKey(region) + "|" + CookieCutterParameterResolver.RoundTrip(r), () =>
        {
            var necks = new List<CookieCutterNeck>();
            var gone = new List<CookieCutterNeck>();
            foreach (var piece in CookieCutterPlanar.Pieces(region))
            {
                var o = CookieCutterGeometryCache.Offset(piece.Region, -r);
                var area = Math.Abs(CookieCutterPlanar.SignedArea(piece.Outer));
                if (o.Count == 0)
                {
                    gone.Add(new CookieCutterNeck(CookieCutterPlanar.Centroid(piece.Outer), area, 0));
                    continue;
                }
                var parts = CookieCutterPlanar.Pieces(o).Count;
                if (parts < 2) continue;
                // Regrowing the split parts by r and subtracting them from the piece isolates the
                // narrow material lost in the split. Example: a dumbbell joined by a 2-unit bar
                // with r=1.5 erodes into two blobs, and the bar survives in the difference.
                var big = CookieCutterGeometryCache.Offset(o, r);
                var thin = CookieCutterPlanar.Pieces(CookieCutterPlanar.Difference(piece.Region, big))
                    .Select(x => (At: CookieCutterPlanar.Centroid(x.Outer), Area: Math.Abs(CookieCutterPlanar.SignedArea(x.Outer))))
                    .OrderByDescending(x => x.Area).ToArray();
                // The largest leftover area marks the neck. If nothing is left over, the neck
                // falls back to the piece centroid with area 0 and keeps the part count.
                necks.Add(thin.Length > 0 ? new CookieCutterNeck(thin[0].At, thin[0].Area, parts) : new CookieCutterNeck(CookieCutterPlanar.Centroid(piece.Outer), 0, parts));
            }
            return new CookieCutterNecks(necks.AsReadOnly(), gone.AsReadOnly());
        });
    }

    /// <summary>
    /// Serializes rings for cache keys, joining rings with ";", points with spaces and coordinates
    /// with commas; null gives "-".
    /// </summary>
    internal static string RingsKey(IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? rs)
    {
        return rs == null ? "-" : string.Join(";", rs.Select(r => string.Join(" ", r.Select(p => CookieCutterParameterResolver.RoundTrip(p.X) + "," + CookieCutterParameterResolver.RoundTrip(p.Y)))));
    }
}
