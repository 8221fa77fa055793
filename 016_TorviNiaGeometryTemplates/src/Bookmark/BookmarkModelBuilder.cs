/*
 * Checks a bookmark parameter set step by step and packages the result as a BookmarkModel carrying
 * issues, geometry and measured dimensions. Build resolves or accepts a spec, rejects unknown
 * geometry rules, then gets the planar domains and, for chains other than IsS01, the root
 * analysis, both through BookmarkGeometryCache. Content placement, position zone and residual
 * depth checks follow and add coded issues. Whether the solid body is built depends on which codes
 * were raised: DiagnosticCodes still build it, ReportedFirstCodes only get a planar island check,
 * and any other error skips both. Every return path fills Dims through ChainDims or BuildDims.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Builds and adjudicates bookmark models.</summary>
public static class BookmarkModelBuilder
{
    /// <summary>
    /// One bound of the rectangle that content must stay inside for the posZone check.
    /// </summary>
    private const double Far = 10000d;

    /// <summary>Error codes that still allow the body to be built for diagnosis.</summary>
    private static readonly HashSet<string> DiagnosticCodes = new(StringComparer.Ordinal)
    {
        "contentOut",
        "contentRod",
        "holeHit",
        "posZone",
        "rootNarrow",
        "rootCut",
        "residLow",
        "textFit",
        "textOut",
        "stripThin",
        "slotOver",
        "tailThin"
    };

    /// <summary>
    /// Error codes that skip the body build but keep the planar island check.
    /// </summary>
    private static readonly HashSet<string> ReportedFirstCodes = new(StringComparer.Ordinal)
    {
        "rootGap",
        "rootTangent",
        "residZero",
        "residThrough"
    };

    /// <summary>Gets the stable preview error identities, independent of localized messages.</summary>
    public static IReadOnlyCollection<string> DiagnosticErrorCodes => DiagnosticCodes;

    /// <summary>Builds a model from the editable inputs.</summary>
    public static BookmarkModel Build(
        BookmarkInputs inputs,
        bool store = true,
        CancellationToken token = default)
    {
        // The input overload only resolves the raw and typed values into a spec and hands both to
        // the spec overload, so all checking lives there.
        ArgumentNullException.ThrowIfNull(inputs);
        return Build(
            BookmarkParameterResolver.Resolve(inputs.Values, inputs.Raw),
            inputs,
            store,
            token);
    }

    /// <summary>Builds and adjudicates a model from a resolved parameter set.</summary>
    public static BookmarkModel Build(
        BookmarkSpec spec,
        BookmarkInputs? inputs = null,
        bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Without inputs the current rule applies; an unknown rule returns a model holding just
        // the single geoRule error and nothing else.
        int rule = inputs?.EffectiveRule ?? BookmarkGeometryRules.Current;
        List<BookmarkModelIssue> issues = [];
        if (!BookmarkGeometryRules.IsKnown(rule))
        {
            issues.Add(new("geoRule", "error",
                BookmarkParameterResolver.Phrase("geoRule", rule.ToString(CultureInfo.InvariantCulture)), null));
            return new(spec, rule) { Issues = issues.AsReadOnly() };
        }

        // Spec-level issues are kept apart in BasicIssues; the geometry issues gathered below go
        // into Issues.
        List<BookmarkModelIssue> basics = [.. spec.Issues.Select(BookmarkModelIssue.Of)];
        IReadOnlyList<BookmarkModelIssue> basicIssues = new ReadOnlyCollection<BookmarkModelIssue>(basics);
        BookmarkChain chain = spec.Chain;
        // A spec that is not geometry-ready, or a chain that failed, yields only basic issues and
        // chain dimensions, with no domains or body.
        if (!spec.GeometryReady || !chain.Ok)
            return new(spec, rule) { BasicIssues = basicIssues, Dims = ChainDims(chain) };

        // Shorthand for plain issues; issues that also carry Count, Width, At or Area are added
        // directly with an initializer.
        void Fault(string code, string level, string message, string? field)
            => issues.Add(new(code, level, message, field));
        // Domains are cached per chain and head shape; store controls whether a newly computed set
        // is kept.
        BookmarkDomainSet domains = BookmarkGeometryCache.Domains(chain, spec.Head?.Shape, store, token);
        Paths64 region = domains.Region;

        BookmarkRootResult? root = null;
        // IsS01 chains get only the hole checks here; every other chain gets the core-piece, root
        // and, for IsS03, strip and slot checks.
        if (chain.IsS01)
        {
            if (chain.Hole && domains.HoleEdge is not null)
            {
                double edge = domains.HoleEdge.Value;
                // A hole outside its allowed area is fatal: the model returns at once with the
                // hole edge added to the chain dimensions.
                if (domains.HoleOut)
                {
                    Fault("holeOut", "error",
                        BookmarkParameterResolver.Phrase(
                            "holeOut",
                            BookmarkParameterResolver.R(edge, 3),
                            BookmarkParameterResolver.Phrase(chain.RoundEnd ? "end.short.round" : "end.short.rrect")),
                        "hl.y");
                    return new(spec, rule)
                    {
                        BasicIssues = basicIssues,
                        Issues = issues.AsReadOnly(),
                        Domains = domains,
                        Dims = ChainDims(chain) with { HoleEdge = edge }
                    };
                }

                // A low hole edge is only a warning and building continues.
                if (domains.HoleEdgeLow)
                {
                    Fault("holeEdge", "warn",
                        BookmarkParameterResolver.Phrase("holeEdge",
                            BookmarkParameterResolver.R(edge, 2),
                            BookmarkParameterResolver.R(1.5, 2)),
                        "hl.y");
                }
            }
        }
        else
        {
            // No core pieces at all ends the build, while several pieces raise an island error and
            // checking continues.
            if (domains.CorePieces == 0)
            {
                Fault("plaqueNone", "error",
                    BookmarkParameterResolver.Phrase("plaqueNone"), "q.H");
                return new(spec, rule)
                {
                    BasicIssues = basicIssues,
                    Issues = issues.AsReadOnly(),
                    Domains = domains,
                    Dims = ChainDims(chain)
                };
            }

            if (domains.CorePieces > 1)
            {
                issues.Add(new("island", "error",
                    BookmarkParameterResolver.Phrase("island", domains.CorePieces), "q.nt")
                {
                    Count = domains.CorePieces
                });
            }

            // The cache key combines the chain key, the thickness and the 4d value also passed to
            // Analyze, so a change in any of them gives a fresh root analysis.
            string rootKey = string.Concat("root|", BookmarkGeometryCache.ChainKey(chain, domains.Shape),
                "|", BookmarkGeometryCache.Num(chain.Th), "|",
                BookmarkGeometryCache.Num(4d));

            // Under a test override the cache is bypassed and the root is analysed directly every
            // time.
            root = BookmarkGeometryCache.HasTestOverride
                ? BookmarkRoot.Analyze(domains, 4d, token)
                : BookmarkGeometryCache.Result(rootKey,
                    () => BookmarkRoot.Analyze(domains, 4d, token), store);
            // Only these three issue keys produce issues; any other key adds nothing.
            switch (root.IssueKey)
            {
                case "rootTangent":
                    Fault("rootTangent", "error",
                        BookmarkParameterResolver.Phrase("rootTangent"), "q.ov");
                    break;
                case "rootGap":
                    Fault("rootGap", "error",
                        BookmarkParameterResolver.Phrase("rootGap",
                            BookmarkTemplateDefinition.HeadName(domains.Shape),
                            BookmarkParameterResolver.R(chain.Ov, 2)),
                        "q.ov");
                    break;
                case "rootNarrow":
                    issues.Add(new("rootNarrow", "error",
                        BookmarkParameterResolver.Phrase("rootNarrow",
                            BookmarkParameterResolver.R(root.NeckWidth, 2),
                            BookmarkParameterResolver.R(4d, 2)),
                        "s.W")
                    { Width = root.NeckWidth });
                    break;
            }

            if (chain.IsS03)
            {
                // The 1e-09 tolerance keeps a strip equal to AMin up to rounding from being
                // reported.
                if (chain.A < chain.AMin - 1e-09)
                {
                    Fault("stripThin", "error",
                        BookmarkParameterResolver.Phrase("stripThin",
                            BookmarkParameterResolver.R(chain.A, 2),
                            BookmarkParameterResolver.R(chain.AMin, 2)),
                        "u.T");
                }
                // The two tail checks exclude each other: for example Yl = -0.5 gives slotOver
                // pinned at (0, 0), while Yl = 0.3 with TMin = 0.8 gives tailThin instead.
                if (chain.Yl < -1e-07)
                {
                    issues.Add(new("slotOver", "error",
                        BookmarkParameterResolver.Phrase("slotOver",
                            BookmarkParameterResolver.R(chain.Yl, 2)),
                        "u.Ls") { At = (0, 0) });
                }
                else if (chain.Yl < chain.TMin - 1e-09)
                {
                    Fault("tailThin", "error",
                        BookmarkParameterResolver.Phrase("tailThin",
                            BookmarkParameterResolver.R(chain.Yl, 2),
                            BookmarkParameterResolver.R(chain.TMin, 2)),
                        "u.Ls");
                }
            }
        }
        // Cancellation is checked before the content computation, which runs after all chain-level
        // checks.
        token.ThrowIfCancellationRequested();

        // The content result supplies both its own issues and the content, allowed area and name
        // layout used below.
        BookmarkContentResult content = BookmarkContent.Compute(
            spec,
            domains,
            inputs?.Name,
            store,
            token);
        issues.AddRange(content.Issues);

        // While text is still pending there is no height field or body; dimensions use the top
        // thickness as the residual.
        if (content.TextPending)
        {
            return new(spec, rule)
            {
                BasicIssues = basicIssues,
                Issues = issues.AsReadOnly(),
                Domains = domains,
                Region = region,
                Root = root,
                Content = content,
                TextPending = true,
                Dims = BuildDims(chain, domains, root, content, null, null, chain.TopThickness, null)
            };
        }

        // The residual starts at the top thickness and only changes in the negative branch below,
        // which writes discoveredResid.
        double resid = chain.TopThickness;
        double discoveredResid = resid;
        double? bodyFloor = null;
        Paths64 visibleOutside = [];
        // No field is made for an empty region, and empty content is passed as null rather than as
        // an empty set.
        BookmarkHeightField? field = region.Count == 0
            ? null
            : new(chain, region, content.Content.Count == 0 ? null : content.Content);
        Paths64 drillRegion = [];

        if (content.Content.Count > 0 && field is not null)
        {
            // Content issues point at the text field when text is on, otherwise at the image
            // field.
            string fieldCode = spec.TextOn ? "t1.dy" : "i.dy";
            // IsS01 content may use the whole region; other chains only allow the part of the core
            // inside the region.
            Paths64 active = chain.IsS01
                ? region
                : CookieCutterPlanar.Intersect(domains.Core, region);
            Paths64 outside = CookieCutterPlanar.Difference(content.Content, active);
            double outsideArea = CookieCutterPlanar.Area(outside);
            // Areas up to 1e-06 count as rounding and are not reported.
            if (outsideArea > 1e-06)
            {
                // This is the part of the overflow that still lies in the region, so for non-IsS01
                // chains it separates content lying on the region outside the core (contentRod)
                // from content leaving the region altogether.
                double hitRegionArea = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(outside, region));
                (double X, double Y)? at = FirstPieceCentroid(outside);
                // The location text is empty when the overflow has no pieces to take a centroid
                // from.
                string location = at is { } p
                    ? BookmarkParameterResolver.Phrase("content.at",
                        BookmarkParameterResolver.R(p.X, 1),
                        BookmarkParameterResolver.R(p.Y, 1))
                    : "";
                if (!chain.IsS01 && hitRegionArea > 1e-06)
                {
                    issues.Add(new("contentRod", "error",
                        BookmarkParameterResolver.Phrase("contentRod",
                            BookmarkParameterResolver.R(hitRegionArea, 2),
                            location),
                        fieldCode) { At = at, Area = hitRegionArea });
                }
                else if (chain.IsS01 && chain.Hole
                         && CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(content.Content, domains.Hole))
                         > 1e-06)
                {
                    Fault("holeHit", "error",
                        BookmarkParameterResolver.Phrase("holeHit"), fieldCode);
                }
                else
                {
                    issues.Add(new("contentOut", "error",
                        BookmarkParameterResolver.Phrase("contentOut",
                            BookmarkParameterResolver.R(outsideArea, 2),
                            BookmarkParameterResolver.Phrase(chain.IsS01
                                ? "contentOut.slip"
                                : "contentOut.head"),
                            location),
                        fieldCode) { At = at, Area = outsideArea });
                }
                // The overflow is kept on the model as OutsideContent.
                visibleOutside = outside;
            }
            else if (content.Allowed.Count > 0 && !BookmarkText.Fits(content.Content, content.Allowed))
            {
                // An existing textOut issue suppresses these further margin reports.
                if (!issues.Any(i => i.Code == "textOut"))
                {
                    // For negative non-IsS01 chains, content touching the root band is an error;
                    // any other margin intrusion is only a warning.
                    if (!chain.IsS01 && chain.Neg && CookieCutterPlanar.Area(
                            CookieCutterPlanar.Intersect(content.Content, domains.Band))
                        > 1e-06)
                    {
                        Fault("rootCut", "error",
                            BookmarkParameterResolver.Phrase("rootCut"), fieldCode);
                    }
                    else
                    {
                        Fault("marginIn", "warn",
                            BookmarkParameterResolver.Phrase("marginIn", BookmarkParameterResolver.R(chain.M, 2)),
                            "q.m");
                    }
                }
            }

            if (chain.IsS01 && !chain.Neg)
            {
                // A non-finite tz skips the check entirely; with L = 150 and tz = 20 the reported
                // limit is 130.
                double tz = BookmarkParameterResolver.Value(spec.Values, "b.tz", spec.Raw);
                if (spec.Name.Direction == "top"
                    && double.IsFinite(tz)
                    && CookieCutterPlanar.Area(CookieCutterPlanar.Difference(content.Content,
                        BookmarkPlanar.Rect(-10000, Far, chain.L - tz, 100000))) > 1e-06)
                {
                    Fault("posZone", "error",
                        BookmarkParameterResolver.Phrase("posZone",
                            BookmarkParameterResolver.R(chain.L - tz, 2)),
                        "k.pol");
                }
            }

            if (chain.Neg)
            {
                // For non-IsS01 chains with content, the thickness is read at the lowest y of the
                // marked area's bounds.
                double bodyThickness = resid;
                if (!chain.IsS01 && field.HasContent)
                {
                    if (CookieCutterPlanar.Bounds(field.Marked) is { } visible)
                        bodyThickness = field.ThicknessAt(visible.Y0);
                }
                // The body floor is only reported when there is content to cut.
                if (field.HasContent) bodyFloor = bodyThickness;

                // The residual is the thickness left under the cut, for example 3 - 2.2 = 0.8;
                // with MinResidual 1 that gives residLow, depth 3 gives residZero, and depth 3.5
                // gives residThrough with Width -0.5.
                double actual = bodyThickness - chain.D;
                discoveredResid = actual;
                if (chain.D > bodyThickness + 1e-07)
                {
                    issues.Add(new("residThrough", "error",
                        BookmarkParameterResolver.Phrase("residThrough",
                            BookmarkParameterResolver.R(chain.D, 3),
                            BookmarkParameterResolver.R(bodyThickness, 3)),
                        "k.d")
                    { Width = actual });
                }
                else if (Math.Abs(chain.D - bodyThickness) <= 1e-07)
                {
                    issues.Add(new("residZero", "error",
                        BookmarkParameterResolver.Phrase("residZero",
                            BookmarkParameterResolver.R(chain.D, 3),
                            BookmarkParameterResolver.R(bodyThickness, 3)),
                        "k.d")
                    { Width = actual });
                }
                else if (spec.Relief.MinResidual is { } floor && actual < floor - 1e-09)
                {
                    issues.Add(new("residLow", "error",
                        BookmarkParameterResolver.Phrase("residLow",
                            BookmarkParameterResolver.R(actual, 2),
                            BookmarkParameterResolver.R(floor, 2)),
                        "k.d")
                    { Width = actual });
                }

                // A cut that reaches the body thickness within 1e-07 gets a through region, which
                // the island check below subtracts from the region.
                if (field.HasContent && chain.D >= bodyThickness - 1e-07)
                    drillRegion = ThroughRegion(field, chain);
            }
        }

        // With no field there is nothing further to check, so the model returns without island,
        // edge or body results.
        if (field is null)
        {
            return new(spec, rule)
            {
                BasicIssues = basicIssues,
                Issues = issues.AsReadOnly(),
                Domains = domains,
                Region = region,
                Root = root,
                Content = content,
                Dims = BuildDims(chain, domains, root, content, null, null, discoveredResid, bodyFloor)
            };
        }

        // A region that is not exactly one piece is an island error, pointing at the slot field
        // for IsS03 chains.
        if (domains.RegionPieces != 1)
        {
            issues.Add(new("island", "error",
                BookmarkParameterResolver.Phrase("island.plane", domains.RegionPieces),
                chain.IsS03 ? "u.Ls" : null)
            {
                Count = domains.RegionPieces
            });
        }

        token.ThrowIfCancellationRequested();

        // Edge counts above 60000 become an error, and the count is stored for display.
        int edgeCount = EdgeCount(chain, region, content.Content);
        if (edgeCount > 60000)
        {
            issues.Add(new("edgeBudget", "error",
                BookmarkParameterResolver.Phrase("edgeBudget",
                    edgeCount.ToString("N0", CultureInfo.InvariantCulture),
                    60000.ToString("N0", CultureInfo.InvariantCulture)),
                null)
            {
                Count = edgeCount
            });
        }

        // Root and slot errors suppress the later island checks, because a broken root already
        // explains any separated pieces.
        bool earlyRoot = HasError(i => i.Code.StartsWith("root", StringComparison.Ordinal)
            || i.Code == "slotOver");
        // Errors outside both sets rule out the body build and the planar island check alike.
        bool earlyUnreported = HasError(i => !DiagnosticCodes.Contains(i.Code)
            && !ReportedFirstCodes.Contains(i.Code));
        bool earlyReported = HasError(i => ReportedFirstCodes.Contains(i.Code));

        string bodyPart = BookmarkTemplateDefinition.RoleName("body");
        BookmarkSolidResult? body = null;
        bool default90 = false;
        // Only reported-first errors are present, so no body is built; the through region, when
        // there is one, is still checked for splitting the region into pieces.
        if (!earlyUnreported && earlyReported)
        {
            if (drillRegion.Count > 0 && !earlyRoot)
            {
                int bodyParts = CookieCutterPlanar
                    .Pieces(CookieCutterPlanar.Difference(region, drillRegion)).Count;
                if (bodyParts != 1)
                {
                    // The placeholders are replaced by hand with the part name and piece count.
                    string phrase = BookmarkModel.Phrase("island.parts")
                        .Replace("{0}", bodyPart, StringComparison.Ordinal)
                        .Replace("{1}", bodyParts.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                    issues.Add(new("island", "error", phrase, null) { Count = bodyParts });
                }
            }
        }
        else if (!earlyUnreported)
        {
            // The body is stored in the cache only when storing is asked for and no test override
            // is active.
            body = BookmarkGeometryCache.Body(field, store && !BookmarkGeometryCache.HasTestOverride, token);
            if (!body.Valid)
            {
                Fault("meshInvalid", "error",
                    BookmarkParameterResolver.Phrase("meshInvalid", bodyPart, BookmarkModel.MeshFaults(body)),
                    null);
            }
            else
            {
                // A valid mesh that is not exactly one component is an island error unless a root
                // error already accounts for it.
                if (body.Components != 1 && !earlyRoot)
                {
                    issues.Add(new("island", "error",
                        BookmarkParameterResolver.Phrase("island.mesh", bodyPart, body.Components), null)
                    {
                        Count = body.Components
                    });
                }

                IReadOnlyList<double> size = body.Size;
                // Any envelope dimension above 90 by more than 1e-09 gives an info issue and sets
                // Default90.
                default90 = size.Any(v => v > 90.000000001);
                if (default90)
                {
                    Fault("def90", "info",
                        BookmarkParameterResolver.Phrase("def90", string.Join("×", size.Select(
                            v => BookmarkParameterResolver.R(v, 2)))),
                        null);
                }
            }
        }

        // Ready marks a model that reached this point; DiagnosticOnly marks a built body shown
        // despite errors.
        return new BookmarkModel(spec, rule)
        {
            BasicIssues = basicIssues,
            Issues = issues.AsReadOnly(),
            Domains = domains,
            Region = region,
            Root = root,
            Content = content,
            OutsideContent = visibleOutside,
            Field = field,
            Body = body,
            Ready = true,
            DiagnosticOnly = body is not null && issues.Any(i => i.IsError),
            EdgeCount = edgeCount,
            Default90 = default90,
            Dims = BuildDims(chain, domains, root, content, field, body, discoveredResid, bodyFloor)
        };

        // Only issues that report IsError count, so warnings and info never block the body build.
        bool HasError(Func<BookmarkModelIssue, bool> pick) => issues.Any(i => i.IsError && pick(i));
    }

    /// <summary>Counts the vertices of the region, split at the root bands, plus the content contours.</summary>
    public static int EdgeCount(BookmarkChain chain, Paths64 region, Paths64 content)
    {
        // IsS01 regions are counted whole; other regions are counted band by band between Y0 and
        // Yj, so vertices created by splitting at those lines are included in the total.
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(content);
        static int Count(Paths64 r) => r.Sum(p => p.Count);
        return (chain.IsS01
                ? Count(region)
                : Count(BookmarkPlanar.Band(region, double.NegativeInfinity, chain.Y0))
                    + Count(BookmarkPlanar.Band(region, chain.Y0, chain.Yj))
                    + Count(BookmarkPlanar.Band(region, chain.Yj, double.PositiveInfinity)))
            + Count(content);
    }

    /// <summary>
    /// Part of the marked region that the cut reaches through: all of it when the cut is at least
    /// the full thickness, otherwise the part below the y where the thickness equals the cut depth.
    /// </summary>
    private static Paths64 ThroughRegion(BookmarkHeightField field, BookmarkChain c)
    {
        // IsS01 chains, and cuts at least the full thickness within 1e-07, reach through the whole
        // marked area; otherwise the cut depth's y bounds the band, falling back to Y0 when no
        // such y exists.
        if (c.IsS01 || c.D >= c.Th - 1e-07)
            return field.Marked;
        double y = BookmarkMechanics.YAtThickness(c, c.D) ?? c.Y0;
        return BookmarkPlanar.Band(field.Marked, double.NegativeInfinity, y);
    }

    /// <summary>Chain-level dimension readback.</summary>
    private static BookmarkDims ChainDims(BookmarkChain c)
        => new()
        {
            L = c.L,
            Ts = c.Ts,
            Th = c.Th,
            W = c.W,
            Yj = c.IsS01 ? null : c.Yj,
            Y0 = c.IsS01 ? null : c.Y0,
            A = c.IsS03 ? c.A : null,
            Yu = c.IsS03 ? c.Yu : null,
            Yl = c.IsS03 ? c.Yl : null,
            Tip = c.IsS03 ? c.Tip : null,
            Free = c.IsS03 ? c.Free : null
        };

    /// <summary>
    /// Effective measurement surface of the model; values that are not available stay null.
    /// </summary>
    private static BookmarkDims BuildDims(
        BookmarkChain c,
        BookmarkDomainSet d,
        BookmarkRootResult? root,
        BookmarkContentResult content,
        BookmarkHeightField? field,
        BookmarkSolidResult? body,
        double resid,
        double? cutThickness)
    {
        // Mesh-derived values are null unless the body is valid, while the analytic volume comes
        // from the body or, when there is none, from the field.
        BookmarkNameLayout lay = content.Name;
        bool meshOk = body is { Valid: true };
        // ZTop is null without a field, the top thickness for negative or empty fields, and the
        // top thickness plus Hr for raised content.
        return ChainDims(c) with
        {
            Envelope = meshOk ? body!.Size : null,
            Box = meshOk ? body!.Box : null,
            Volume = meshOk ? body!.Volume : null,
            AnalyticVolume = body?.AnalyticVolume ?? (field is null ? null : BookmarkSolid.AnalyticVolume(field)),
            Neck = root?.NeckWidth,
            NeckCapped = root?.NeckCapped ?? false,
            NeckMax = root?.NeckMax,
            JoinArea = root?.JoinArea,
            JoinVolume = root?.JoinVolume,
            Residual = d.Region.Count > 0 ? resid : null,
            ResidualThin = d.Region.Count > 0 ? c.Ts : null,
            CutThickness = cutThickness,
            ZTop = field is null ? null : c.Neg || !field.HasContent ? c.TopThickness
                : c.TopThickness + c.Hr,
            ActualHeight = lay.HasInk ? lay.Height : null,
            InkWidth = lay.HasInk ? lay.InkWidth : null,
            InkHeight = lay.HasInk ? lay.InkHeight : null,
            HoleEdge = d.HoleEdge
        };
    }

    /// <summary>
    /// Centroid of the outer ring of the smallest piece of a region; ties go to the earlier piece.
    /// </summary>
    private static (double X, double Y)? FirstPieceCentroid(Paths64 region)
    {
        // With no pieces there is no centroid, and the caller then leaves the location text empty.
        IReadOnlyList<CookieCutterPiece> pieces = CookieCutterPlanar.Pieces(region);
        if (pieces.Count == 0) return null;
        // The scan runs backwards and replaces the current best on equal area, so with areas 5, 3,
        // 3 the piece at index 1 wins.
        CookieCutterPiece best = pieces[^1];
        double bestArea = Math.Abs(CookieCutterPlanar.SignedArea(best.Outer));
        for (int i = pieces.Count - 2; i >= 0; i--)
        {
            double a = Math.Abs(CookieCutterPlanar.SignedArea(pieces[i].Outer));
            if (a > bestArea) continue;
            best = pieces[i];
            bestArea = a;
        }

        // Integer vertices are converted to double pairs for the centroid helper.
        List<(double X, double Y)> points = [];
        points.AddRange(best.Outer.Select(v => (v.X, v.Y)));
        return NapkinRing.NapkinRingPlanar.Centroid(points);
    }
}
