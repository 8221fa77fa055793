/*
 * Builds a napkin ring model in one pass. A spec is resolved from the inputs, and Compute then
 * samples the bore ellipse and derives the disk, the bores and the ring material. For non-plain
 * chains it also adds a plaque, its content and a root analysis, recording every problem as an
 * issue in one shared list. Once the model is ready, BuildSolid turns the chain into a layered
 * solid plan and, unless a blocking error exists, a mesh body fetched through
 * NapkinRingGeometryCache. Dimensions are gathered last from the chain, the root result and the
 * body, so every property but the lazily cached PlaqueParts is final when Build returns.
 */
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

public sealed class NapkinRingModel {
    /// <summary>
    /// Error codes in this set still let BuildSolid build the mesh body, which is then marked
    /// DiagnosticOnly; any other error, such as island from the root analysis or edgeBudget, stops
    /// before the body is built.
    /// </summary>
    private static readonly HashSet<string> DiagnosticCodes = new(StringComparer.Ordinal) {
        "contentOut", "contentRing", "boreHit", "rootGap", "rootTangent", "rootNarrow", "rootCut",
        "residZero", "residThrough", "textFit", "textOut",
    };

    private readonly List<NapkinRingModelIssue> _issues = new();
    /// <summary>
    /// Filled on the first read of PlaqueParts; an empty result is cached too, so later reads never
    /// recompute.
    /// </summary>
    private IReadOnlyList<NapkinRingPlaquePart>? _plaqueParts;

    private NapkinRingModel(NapkinRingSpec spec, int rule) {
        Spec = spec;
        Rule = rule;
        Chain = spec.Chain;
    }

    public NapkinRingSpec Spec { get; }
    public int Rule { get; }
    /// <summary>
    /// Only rule 1 is accepted; for any other value Compute records a geoRule error and stops.
    /// </summary>
    public bool RuleKnown => Rule == 1;
    public NapkinRingChain Chain { get; }

    /// <summary>
    /// Stays false for an unknown rule, an unready spec or chain, a plaque without core, or pending
    /// text, since Compute returns before setting it.
    /// </summary>
    public bool Ready { get; private set; }
    public bool TextPending { get; private set; }
    public int PointCount { get; private set; }
    public Paths64 Disk { get; private set; } = new();
    public Paths64 DesignBore { get; private set; } = new();
    public Paths64 EntranceBore { get; private set; } = new();
    public Paths64 RingMaterial { get; private set; } = new();
    public NapkinRingPlaqueShape? Plaque { get; private set; }
    public Paths64 PlaqueRegion => Plaque?.Plaque ?? new Paths64();
    public NapkinRingContentResult Content { get; private set; } = NapkinRingContentResult.Empty;
    public NapkinRingRootResult? Root { get; private set; }
    public NapkinRingSolidPlan? Plan { get; private set; }
    public NapkinRingSolidResult? Body { get; private set; }
    /// <summary>
    /// Body is assigned before its validity check, so this is true even for an invalid or
    /// DiagnosticOnly body.
    /// </summary>
    public bool Drawable => Body is not null;
    public bool DiagnosticOnly { get; private set; }
    public int EdgeCount { get; private set; }

    public bool Default90 { get; private set; }
    public NapkinRingDims Dims { get; private set; } = new();
    public IReadOnlyList<NapkinRingModelIssue> Issues => _issues;
    public bool HasErrors => _issues.Any(static i => i.IsError);
    /// <summary>
    /// Plan is kept even when a blocking error skips the body, so this key can exist without a
    /// Body.
    /// </summary>
    public string? GeometryKey => Plan is null ? null : NapkinRingGeometryCache.LayersKey(Plan);
    public string? Signature => Body?.Signature;
    public IReadOnlyList<NapkinRingPart> Parts => Content.Parts;
    /// <summary>
    /// Empty unless the model is ready, the chain is not plain and a plaque exists.
    /// </summary>
    public IReadOnlyList<NapkinRingPlaquePart> PlaqueParts =>
        _plaqueParts ??= Ready && !Chain.Plain && Plaque is { } p
            ? NapkinRingClearance.PlaqueParts(false, p.Plaque, Content.Content, Chain.Neg, Chain.D, Chain.Tp, Chain.Hr)
            : Array.Empty<NapkinRingPlaquePart>();

    public static NapkinRingModel Build(NapkinRingInputs inputs, bool store = true, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(inputs);
        var spec = NapkinRingParameterResolver.Resolve(inputs.Values, inputs.Raw);
        return Build(spec, inputs, store, token);
    }

    /// <summary>
    /// Without inputs the rule defaults to 1 and null glyphs go to the content step; store is
    /// forwarded to the root and body caches.
    /// </summary>
    public static NapkinRingModel Build(NapkinRingSpec spec, NapkinRingInputs? inputs = null, bool store = true, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(spec);
        var model = new NapkinRingModel(spec, inputs?.EffectiveRule ?? 1);
        model.Compute(inputs?.Name, store, token);
        return model;
    }

    /// <summary>
    /// Only Outside is rejected, so a point on a part's boundary counts as a hit; parts are tried
    /// in order, the first match wins, and null means no part contains the point.
    /// </summary>
    public NapkinRingPart? PartAt(double x, double y) {
        var p = new CookieCutterPoint(x, y);
        return Content.Parts.FirstOrDefault(q => CookieCutterPlanar.Locate(q.Region, p) != CookieCutterPointLocation.Outside);
    }

    public static string MeshFaults(NapkinRingSolidResult solid) {
        ArgumentNullException.ThrowIfNull(solid);
        // Known mesh.* codes become meshInvalid.<suffix> by dropping the "mesh." prefix, and any
        // other code falls back to meshInvalid.export; duplicates are removed keeping first-seen
        // order, so faults open, open, unknown give two phrases.
        var fs = solid.Faults
            .Select(static f => Phrase(f switch {
                "mesh.touch" or "mesh.cross" or "mesh.self" or "mesh.open" or "mesh.triangulate"
                    or "mesh.nonManifold" or "mesh.duplicate" or "mesh.winding" or "mesh.degenerate"
                    or "mesh.volume" => "meshInvalid." + f["mesh.".Length..],
                _ => "meshInvalid.export",
            }))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A result with no faults still yields the generic export phrase, so the message is never
        // empty.
        if (fs.Count == 0) {
            fs.Add(Phrase("meshInvalid.export"));
        }
        // Up to three phrases are joined with a full-width semicolon; with five distinct phrases
        // the first three fill {0} and 5 fills {1} in the meshInvalid.more pattern.
        return fs.Count <= 3
            ? string.Join("；", fs)
            : Phrase("meshInvalid.more").Replace("{0}", string.Join("；", fs.Take(3)), StringComparison.Ordinal).Replace("{1}", fs.Count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// Unknown keys come back unchanged, so a caller gets the key itself rather than an empty
    /// message.
    /// </summary>
    public static string Phrase(string key) => key switch {
        "meshInvalid.touch" => "轮廓只在一点相接（点相切，该处不是流形）",
        "meshInvalid.self" => "同一轮廓在一点自相接（该处不是流形）",
        "meshInvalid.cross" => "同一平面上的轮廓相交或重叠",
        "meshInvalid.triangulate" => "有封口面不能三角化",
        "meshInvalid.open" => "有未成对的边（网格不封闭）",
        "meshInvalid.nonManifold" => "有边被多于两个面共用（非流形或只有线接触）",
        "meshInvalid.duplicate" => "有重复的面",
        "meshInvalid.winding" => "相邻面的朝向不一致",
        "meshInvalid.degenerate" => "有面积近似为零的退化三角形",
        "meshInvalid.volume" => "有向体积不为正（面朝向相反）",
        "meshInvalid.export" => "未通过导出前的网格检查",
        "meshInvalid.more" => "{0} 等 {1} 项",
        _ => key,
    };

    private void Add(string code, string level, string message, string? field) => _issues.Add(new NapkinRingModelIssue(code, level, message, field));

    private void Compute(HandStampTextGlyphs? glyphs, bool store, CancellationToken token) {
        // This is the only early exit here that records an error; an unready spec or failed chain
        // returns silently, leaving Ready false and Dims at defaults.
        if (!RuleKnown) {
            Add("geoRule", "error", NapkinRingParameterResolver.Phrase("geoRule", Rule.ToString(CultureInfo.InvariantCulture)), null);
            return;
        }
        var c = Chain;
        if (!Spec.GeometryReady || !c.Ok) {
            return;
        }

        // One sampling count, derived from the semi-axes and T+R, is reused for every ellipse here
        // and handed to the root analysis, its cache key and the solid plan, so all outlines share
        // one resolution.
        PointCount = NapkinRingEllipse.PointCount(c.A, c.B, c.T + c.R);
        Disk = NapkinRingContent.Disk(c);
        DesignBore = NapkinRingPlanar.EllipseRegion(c.A, c.B, 0.0, PointCount);
        // With no fillet (R is 0) the entrance bore is the design bore itself, so no second
        // ellipse is built.
        EntranceBore = c.R > 0.0 ? NapkinRingPlanar.EllipseRegion(c.A, c.B, c.R, PointCount) : DesignBore;
        RingMaterial = CookieCutterPlanar.Difference(Disk, EntranceBore);
        token.ThrowIfCancellationRequested();

        // Plain chains skip the plaque, content and root checks and go straight to the solid.
        if (!c.Plain) {
            Plaque = NapkinRingContent.Plaque(Spec, c);
            // Returning here leaves Ready false and Dims at defaults, so no solid is attempted.
            if (Plaque.Core.Count == 0) {
                Add("plaqueNone", "error", NapkinRingParameterResolver.Phrase("plaqueNone"), "q.H");
                return;
            }
            Content = NapkinRingContent.Compute(Spec, c, Plaque, Disk, glyphs, store, token);
            _issues.AddRange(Content.Issues);
            // With text still pending, dims are built while Body, Plan and Root are null, so those
            // dimensions stay empty, and no solid is attempted.
            if (Content.TextPending) {
                TextPending = true;
                Dims = BuildDims();
                return;
            }

            ContentChecks();
            RootChecks(store, token);
        }

        // Ready is set even if the content or root checks recorded errors; BuildSolid decides
        // later which errors block the body.
        Ready = true;
        token.ThrowIfCancellationRequested();
        BuildSolid(store, token);
        Dims = BuildDims();
    }

    private void ContentChecks() {
        var content = Content.Content;
        // With no content nothing can fall outside the plaque or overlap the ring.
        if (content.Count == 0) {
            return;
        }
        var c = Chain;
        // Content issues point at field t1.dy when text is on, else at i.dy.
        var field = Spec.TextOn ? "t1.dy" : "i.dy";
        var outside = CookieCutterPlanar.Difference(content, Plaque!.Plaque);
        var outArea = CookieCutterPlanar.Area(outside);
        // Areas at or below 1e-6 fall within the tolerance and raise no issue.
        if (outArea > 1e-6) {
            // The location is a centroid of one outside piece; when no piece is found the message
            // carries no location text.
            var at = FirstPieceCentroid(outside);
            var atText = at is { } p
                ? NapkinRingParameterResolver.Phrase("contentOut.at", NapkinRingParameterResolver.R(p.X, 1), NapkinRingParameterResolver.R(p.Y, 1))
                : "";
            _issues.Add(new NapkinRingModelIssue("contentOut", "error", NapkinRingParameterResolver.Phrase("contentOut", NapkinRingParameterResolver.R(outArea, 2), atText), field) { At = at, Area = outArea });
        }

        var inRing = CookieCutterPlanar.Intersect(content, Disk);
        var ringArea = CookieCutterPlanar.Area(inRing);
        if (ringArea > 1e-6) {
            _issues.Add(new NapkinRingModelIssue("contentRing", "error", NapkinRingParameterResolver.Phrase("contentRing", NapkinRingParameterResolver.R(ringArea, 2), NapkinRingParameterResolver.R(c.Tp, 2)), field) { Area = ringArea });
            // An overlap with the disk ends the checks here, so no margin warning is added on top
            // of it.
            return;
        }
        // The margin warning needs an allowed region that the content does not fit, and no
        // contentOut or textOut issue already present (textOut can arrive through Content.Issues),
        // so one placement problem is not reported twice.
        if (Content.Allowed.Count > 0 && !NapkinRingText.Fits(content, Content.Allowed) &&
            !_issues.Any(static i => i.Code is "contentOut" or "textOut")) {
            Add("marginIn", "warn", NapkinRingParameterResolver.Phrase("marginIn", NapkinRingParameterResolver.R(c.M, 2)), "q.m");
        }
    }

    private void RootChecks(bool store, CancellationToken token) {
        var c = Chain;
        var plaque = Plaque!;
        // Engraving counts only for a negative chain that has content; otherwise the analysis gets
        // no content and zero depth.
        var engrave = c.Neg && Content.Content.Count > 0;
        // RootMin 4.0 is the same threshold quoted in the rootNarrow message.
        var input = new NapkinRingRootInput(c.A, c.B, c.T, c.R, plaque, c.Tp) {
            Content = engrave ? Content.Content : new Paths64(),
            Engraved = engrave,
            EngraveDepth = engrave ? c.D : 0.0,
            RootMin = 4.0,
            PointCount = PointCount,
        };
        var p = plaque.Input;
        // The key must cover every value that changes the analysis: numbers via Num, the point
        // count, plaque style, the engrave flag and geometry keys of core, root and content. An
        // input added to NapkinRingRootInput but left out of this key would let a stale cached
        // result be reused.
        var key = "root|" + string.Join(",", new[] { c.A, c.B, c.T, c.R, c.Tp, input.EngraveDepth,
            p.Width, p.Height, p.Corner, p.SideNotch, p.BottomNotch, p.RingTop, p.Overlap, p.RootWidth, p.RootHeight, }.Select(NapkinRingGeometryCache.Num))
            + "|" + PointCount.ToString(CultureInfo.InvariantCulture) + "|" + p.Style + "|" + (engrave ? "1" : "0") + "|"
            + NapkinRingGeometryCache.GeoKey(plaque.Core) + "|" + NapkinRingGeometryCache.GeoKey(plaque.Root) + "|" + NapkinRingGeometryCache.GeoKey(input.Content);
        // Analyze runs only on a cache miss; store is forwarded to the cache.
        var root = NapkinRingGeometryCache.Result(key, () => NapkinRingRoot.Analyze(input, token), store);
        Root = root;

        if (root.Island) {
            _issues.Add(new NapkinRingModelIssue("island", "error", NapkinRingParameterResolver.Phrase("island", root.CorePieces), "q.bn") { Count = root.CorePieces });
        }
        // Only the default, connected case is checked for neck width; narrow is an error and thin
        // only a warning, and at most one of the two is reported.
        switch (root.Connection) {
            case NapkinRingRootConnection.Detached:
                Add("rootGap", "error", NapkinRingParameterResolver.Phrase("rootGap", NapkinRingParameterResolver.R(c.Y0, 2), NapkinRingParameterResolver.R(c.Yo, 2), NapkinRingParameterResolver.R(-c.Ov, 2)), "q.ov");
                break;
            case NapkinRingRootConnection.Tangent:
                Add("rootTangent", "error", NapkinRingParameterResolver.Phrase("rootTangent"), "q.ov");
                break;
            case NapkinRingRootConnection.NoOverlap:
                Add("rootGap", "error", NapkinRingParameterResolver.Phrase("rootGap.noJoin"), "q.ov");
                break;
            case NapkinRingRootConnection.Floating:
                Add("rootGap", "error", NapkinRingParameterResolver.Phrase("rootGap.float", NapkinRingParameterResolver.R(c.Y0 + c.Rh, 2), NapkinRingParameterResolver.R(c.Bn, 2)), "q.rh");
                break;
            default:
                if (root.Narrow) {
                    _issues.Add(new NapkinRingModelIssue("rootNarrow", "error", NapkinRingParameterResolver.Phrase("rootNarrow", NapkinRingParameterResolver.R(root.NeckWidth, 2), NapkinRingParameterResolver.R(4.0, 2)), "q.rw") { Width = root.NeckWidth });
                } else if (root.Thin) {
                    _issues.Add(new NapkinRingModelIssue("rootThin", "warn", NapkinRingParameterResolver.Phrase("rootThin", NapkinRingParameterResolver.R(root.NeckWidth, 2), NapkinRingParameterResolver.R(c.Rw, 2)), "q.rw") { Width = root.NeckWidth });
                }
                break;
        }
        if (root.BoreHit) {
            // A bore hit without a recorded location is reported at the origin.
            var at = root.BoreHitAt ?? (0.0, 0.0);
            var part = root.BoreHitDesignBore ? NapkinRingParameterResolver.Phrase("boreHit.mid") : NapkinRingParameterResolver.Phrase("boreHit.entry", NapkinRingParameterResolver.R(c.R, 2));
            _issues.Add(new NapkinRingModelIssue("boreHit", "error", NapkinRingParameterResolver.Phrase("boreHit", part, NapkinRingParameterResolver.R(root.BoreHitArea, 2), NapkinRingParameterResolver.R(at.Item1, 2), NapkinRingParameterResolver.R(at.Item2, 2)), "q.ov") { At = at, Part = part, Area = root.BoreHitArea });
        }
        if (engrave) {
            // The residual Tp − D is compared with a 1e-7 tolerance: with Tp 3, D 3.00000005
            // counts as zero and D 3.2 as cut through; with MinResidual 1, D 2.5 leaves 0.5 and
            // gives a thin warning.
            if (c.D > c.Tp + 1e-7) {
                Add("residThrough", "error", NapkinRingParameterResolver.Phrase("residThrough", NapkinRingParameterResolver.R(c.D, 3), NapkinRingParameterResolver.R(c.Tp, 3)), "k.d");
            } else if (Math.Abs(c.D - c.Tp) <= 1e-7) {
                Add("residZero", "error", NapkinRingParameterResolver.Phrase("residZero", NapkinRingParameterResolver.R(c.D, 3), NapkinRingParameterResolver.R(c.Tp, 3)), "k.d");
            } else if (Spec.Relief.MinResidual is { } min && c.Tp - c.D < min - 1e-9) {
                Add("residThin", "warn", NapkinRingParameterResolver.Phrase("residThin", NapkinRingParameterResolver.R(c.Tp - c.D, 2), NapkinRingParameterResolver.R(min, 2)), "k.d");
            }
            // rootCut needs both the cut flag and a measured surface neck width.
            if (root.Cut && root.SurfaceNeckWidth is { } surfaceNeck) {
                _issues.Add(new NapkinRingModelIssue("rootCut", "error", NapkinRingParameterResolver.Phrase("rootCut", NapkinRingParameterResolver.R(surfaceNeck, 2), NapkinRingParameterResolver.R(root.NeckWidth, 2), NapkinRingParameterResolver.R(c.Tp - c.D, 2)), Spec.TextOn ? "t1.dy" : "i.dy") { Width = surfaceNeck });
            }
        }
    }

    private void BuildSolid(bool store, CancellationToken token) {
        var c = Chain;
        var input = new NapkinRingSolidInput(c.A, c.B, c.T, c.L, c.R) { PointCount = PointCount };
        if (!c.Plain && Plaque is { } p) {
            // Relief and engraving exclude each other: a negative chain engraves to depth D with
            // no relief height, otherwise relief Hr is used with no depth.
            input = input with { Plaque = p.Plaque, PlaqueThickness = c.Tp, Content = Content.Content, Engraved = c.Neg, ReliefHeight = c.Neg ? 0.0 : c.Hr, EngraveDepth = c.Neg ? c.D : 0.0 };
        }
        var plan = NapkinRingSolid.Plan(input);
        // The plan is stored before any early return, so GeometryKey and AnalyticVolume remain
        // available even without a body.
        Plan = plan;
        // Every vertex of every path in every layer is counted, a closed path having as many edges
        // as vertices; above 60000 an edgeBudget error is added, and since it is not a diagnostic
        // code it blocks the body.
        EdgeCount = plan.Layers.Sum(l => l.Region.Sum(path => path.Count));
        if (EdgeCount > 60000) {
            Add("edgeBudget", "error", NapkinRingParameterResolver.Phrase("edgeBudget", EdgeCount.ToString("N0", CultureInfo.InvariantCulture), 60000.ToString("N0", CultureInfo.InvariantCulture)), null);
        }
        if (_issues.Any(i => i.IsError && !DiagnosticCodes.Contains(i.Code)) || plan.Layers.Count == 0) {
            return;
        }
        // Reaching this line means every error present is a diagnostic one, so DiagnosticOnly
        // marks a body built despite them.
        DiagnosticOnly = _issues.Any(static i => i.IsError);
        token.ThrowIfCancellationRequested();
        // Writing to the cache is turned off while a test override is active.
        var body = NapkinRingGeometryCache.Body(plan, store && !NapkinRingGeometryCache.HasTestOverride, token);
        Body = body;
        var role = NapkinRingTemplateDefinition.RoleName("body");
        // An invalid mesh gets a fault summary; a valid mesh with a component count other than 1
        // is reported as island unless an error whose code starts with root already exists.
        if (!body.Valid) {
            Add("meshInvalid", "error", NapkinRingParameterResolver.Phrase("meshInvalid", role, MeshFaults(body)), null);
        } else if (body.Components != 1 && !_issues.Any(static i => i.IsError && i.Code.StartsWith("root", StringComparison.Ordinal))) {
            _issues.Add(new NapkinRingModelIssue("island", "error", NapkinRingParameterResolver.Phrase("island.mesh", role, body.Components), null) { Count = body.Components });
        }
        var size = body.Size;
        // Any envelope dimension above 90, with a 1e-9 tolerance, raises an info note listing all
        // dimensions joined by ×.
        Default90 = size.Any(v => v > 90.0 + 1e-9);
        if (Default90) {
            Add("def90", "info", NapkinRingParameterResolver.Phrase("def90", string.Join("×", size.Select(v => NapkinRingParameterResolver.R(v, 2)))), null);
        }
    }

    private NapkinRingDims BuildDims() {
        var c = Chain;
        // Both outlines share the semi-axes and point count, at offsets 0 and T.
        var outer = NapkinRingPlanar.Ring(NapkinRingPlanar.EllipsePath(c.A, c.B, 0.0, PointCount));
        var entrance = NapkinRingPlanar.Ring(NapkinRingPlanar.EllipsePath(c.A, c.B, c.T, PointCount));
        // d ends as the shortest distance from the origin to any edge of the offset-0 polygon, so
        // NetMeasured is twice that; semi-axes 20 and 15 give just under 30, as edges cut inside
        // the curve.
        var d = double.PositiveInfinity;
        for (var i = 0; i < outer.Length; i++) {
            d = Math.Min(d, NapkinRingPlanar.SegmentDistance(0.0, 0.0, outer[i], outer[(i + 1) % outer.Length]));
        }
        var root = Root;
        var n = Content.Name;
        // WallMeasured is the smallest gap between the offset-0 and offset-T outlines. Residual is
        // Tp − D only when engraving with content, full Tp otherwise, and null for plain chains or
        // no plaque; ResidualRoot falls back to Tp when no root result exists, and ink sizes
        // appear only when the name has ink.
        return new NapkinRingDims {
            Envelope = Body?.Size,
            Box = Body?.Box,
            Volume = Body?.Volume,
            AnalyticVolume = Plan?.AnalyticVolume,
            Outer = c.OuterSize,
            Bore = (2.0 * c.A, 2.0 * c.B),
            NetMeasured = 2.0 * d,
            WallMeasured = MinDistance(outer, entrance),
            Entrance = c.Entrance,
            Fillet = c.R,
            L = c.L,
            Tp = c.Tp,
            Y0 = c.Plain ? null : c.Y0,
            Y1 = c.Plain ? null : c.Y1,
            Neck = root?.NeckWidth,
            NeckTop = root?.SurfaceNeckWidth,
            NeckCapped = root?.NeckCapped ?? false,
            NeckMax = root?.NeckMax,
            Join = root is null ? null : new NapkinRingJoin(root.FusedArea, root.FusedVolume, root.Witness, root.WitnessArea, root.WitnessVolume),
            Residual = c.Plain || Plaque is null ? null : c.Neg && Content.Content.Count > 0 ? c.Tp - c.D : c.Tp,
            ResidualRoot = c.Plain || Plaque is null ? null : root?.ResidualRoot ?? c.Tp,
            ActualHeight = n.HasInk ? n.Height : null,
            InkWidth = n.HasInk ? n.InkWidth : null,
            InkHeight = n.HasInk ? n.InkHeight : null,
        };
    }

    /// <summary>
    /// Each vertex of one polygon is tested against every edge of the other, wrapping to close it,
    /// in both directions, so the result is symmetric and equals the boundary gap for outlines that
    /// do not cross; an empty array leaves positive infinity.
    /// </summary>
    private static double MinDistance((double X, double Y)[] a, (double X, double Y)[] b) {
        var min = double.PositiveInfinity;
        foreach (var (p, q) in new[] { (a, b), (b, a) }) {
            foreach (var point in p) {
                for (var i = 0; i < q.Length; i++) {
                    min = Math.Min(min, NapkinRingPlanar.SegmentDistance(point.X, point.Y, q[i], q[(i + 1) % q.Length]));
                }
            }
        }
        return min;
    }

    /// <summary>
    /// Returns null when the region has no pieces.
    /// </summary>
    private static (double X, double Y)? FirstPieceCentroid(Paths64 region) {
        var pieces = CookieCutterPlanar.Pieces(region);
        if (pieces.Count == 0) {
            return null;
        }
        var best = pieces[^1];
        var bestArea = Math.Abs(CookieCutterPlanar.SignedArea(best.Outer));
        for (var i = pieces.Count - 2; i >= 0; i--) {
            var a = Math.Abs(CookieCutterPlanar.SignedArea(pieces[i].Outer));
            if (!(a > bestArea)) {
                best = pieces[i];
                bestArea = a;
            }
        }
        var pts = new List<(double X, double Y)>();
        // Only the outer boundary of the chosen piece feeds the centroid; its holes are ignored.
        pts.AddRange(best.Outer.Select(v => (v.X, v.Y)));
        return NapkinRingPlanar.Centroid(pts);
    }
}
