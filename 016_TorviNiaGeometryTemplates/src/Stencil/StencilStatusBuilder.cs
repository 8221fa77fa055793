/*
 * Turns a finished StencilEvaluation into per-layer status entries: a state value, an optional
 * short word, an explanation and, for some layers, a limitation note, each keyed by layer name in
 * the Status dictionaries. Build clears those dictionaries, derives geometry and content from
 * error and warning issues, and then fills connection, reach, path, paper and manufacturing only
 * when geometry is drawable, unblocked and a model exists; otherwise those five layers get
 * placeholders. The record ("ck") and real-use ("real") layers come last, from the evidence map.
 * Error issues are filtered once in Build and shared with the helpers, while warnings are picked
 * by code for each layer.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

public static class StencilStatusBuilder
{
    /// <summary>
    /// An error with any of these codes marks geometry "bad" and also keeps the five model-based
    /// layers from being built. Every code in ContentCodes appears here too, so a content error
    /// blocks geometry as well.
    /// </summary>
    public static IReadOnlySet<string> GeometryCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "range", "txtLong", "outerNone", "libMissing", "srcMissing", "svgAdopt",
        "outerSelfX", "outerMulti", "outerHoles", "edgeBudget", "contentOut", "glyphMissing",
        "holeOut", "holeContent", "holeOverlap", "meshInvalid", "island", "geoRule", "internal",
    };

    public static IReadOnlySet<string> ContentCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "srcMissing", "svgAdopt", "glyphMissing", "txtLong", "contentOut",
        "outerSelfX", "outerMulti", "outerHoles", "outerNone", "libMissing",
    };

    /// <summary>
    /// Error codes that turn the connection layer "bad" once a model has been built.
    /// </summary>
    public static IReadOnlySet<string> ConnectionCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "islandFree", "bridgeFloat", "bridgeDangling", "bridgeTouch", "bridgeCut", "island",
    };

    /// <summary>
    /// Layers that get a "pend" or "unknown" placeholder when no usable model exists.
    /// </summary>
    private static readonly string[] UnbuiltLayers = ["conn", "reach", "path", "paper", "mfg"];
    /// <summary>
    /// Evidence keys gathered for the real-use layer, in this order.
    /// </summary>
    private static readonly string[] RealKinds = ["pr", "fit", "us"];

    /// <summary>
    /// The Status object is reused: its four dictionaries are emptied and refilled, so a layer's
    /// entries reflect only this call.
    /// </summary>
    public static void Build(StencilEvaluation r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var st = r.Status;
        // Word and Lim are written only on some branches, so without clearing, entries from an
        // earlier call would survive into this one.
        st.Value.Clear();
        st.Word.Clear();
        st.Why.Clear();
        st.Lim.Clear();

        // Materialised once so the local helpers and Connection/Path can scan the errors without
        // re-filtering.
        var errs = r.Issues.Where(i => i.IsError).ToList();
        bool Blocked(IReadOnlySet<string> codes) => errs.Any(i => codes.Contains(i.Code));
        // Joins the leading part of up to n matching error messages, in issue order, with a
        // full-width semicolon.
        string Lead(IReadOnlySet<string> codes, int n) =>
            string.Join("；", errs.Where(i => codes.Contains(i.Code)).Take(n).Select(i => StencilStatusBuilder.Lead(i.Message)));
        // Matches Level exactly "warn"; an error with the same code is not picked up here.
        List<StencilIssue> Warns(params string[] codes) =>
            [.. r.Issues.Where(i => i.Level == "warn" && codes.Contains(i.Code))];

        // —— geometry ——
        if (!r.Drawable || Blocked(GeometryCodes))
        {
            // "pend" only when the evaluation is pending and no geometry error exists; any
            // blocking error gives "bad" even while pending, as does a non-drawable result that is
            // not pending.
            st.Value["geom"] = r.Pending && !Blocked(GeometryCodes) ? "pend" : "bad";
            var parts = Lead(GeometryCodes, 3);
            // With no geometry errors (for example, simply not drawable), the generic "unbuilt"
            // phrase stands in as the reason.
            st.Why["geom"] = parts.Length > 0 ? parts : StencilParameterResolver.Phrase("status.unbuilt");
        }
        else
        {
            var spikes = Warns("spike");
            // Spike warnings alone downgrade drawable geometry to "partial"; their tags form the
            // word.
            st.Value["geom"] = spikes.Count > 0 ? "partial" : "ok";
            if (spikes.Count > 0) st.Word["geom"] = StencilParameterResolver.Phrase("status.geom.partial", Tags(spikes));
            var dims = r.Dims;
            // Reason lists envelope size, volume to 2 decimals, opening and hole counts, and plate
            // thickness to 3 decimals.
            st.Why["geom"] = StencilParameterResolver.Phrase("status.geom.why",
                StencilParameterResolver.Size(r.EnvelopeSize), StencilParameterResolver.R(r.Volume, 2), dims.Openings, dims.Holes,
                StencilParameterResolver.R(r.Spec.Plate.T, 3));
        }

        // —— content ——
        Content(r, st, Blocked(ContentCodes), Lead(ContentCodes, 2),
            Warns("noOpening", "textEmpty", "marginIn", "marginAll", "lineThin"));

        // —— connection / reach / path / paper / manufacturing —— (need a model)
        if (r.Drawable && !Blocked(GeometryCodes) && r.Model is { } model)
        {
            // The full error list goes along so Connection can tell whether any bridge-related
            // error is present.
            Connection(r, st, model, Blocked(ConnectionCodes), Lead(ConnectionCodes, 3), errs,
                Warns("bridgeThin", "webThin", "bridgeStale", "bridgeIdle"));
            Reach(r, st);
            Path(r, st, errs);
            Paper(r, st, model, Warns("paperPartial", "paperOffPlate", "pathPaper"));
            Device(r, st);
        }
        else
        {
            // Same placeholder for every layer in UnbuiltLayers; no Word or Lim is set for them.
            foreach (var k in UnbuiltLayers)
            {
                st.Value[k] = r.Pending ? "pend" : "unknown";
                st.Why[k] = StencilParameterResolver.Phrase("status.unbuilt");
            }
        }

        // —— record ——
        if (r.Evidence.TryGetValue("ck", out var ck))
        {
            // State "unverified" maps to "none", "record" to "record", and any other state to
            // "partial".
            st.Value["ck"] = ck.State == "unverified" ? "none" : ck.State == "record" ? "record" : "partial";
            st.Word["ck"] = StencilParameterResolver.Phrase("rec.ck." + ck.State);
            st.Why["ck"] = StencilParameterResolver.Phrase("status.ck.why", StencilParameterResolver.RecordLabel(ck, true));
        }
        else st.Value["ck"] = "none";

        // Only kinds present in Evidence are kept; when none are, RealLayer receives an empty
        // list.
        var reals = RealKinds.Where(r.Evidence.ContainsKey)
            .Select(k => r.Evidence[k]).ToList();
        var (realState, realWord) = StencilParameterResolver.RealLayer(reals);
        st.Value["real"] = realState;
        // RealLayer may return no word, in which case the layer keeps none.
        if (realWord != null) st.Word["real"] = realWord;
        // Each real-use record contributes one item phrase; with no records the joined list is
        // empty but the reason is still written.
        st.Why["real"] = StencilParameterResolver.Phrase("status.real.why",
            string.Join("；", reals.Select(e => StencilParameterResolver.Phrase("status.real.item",
                StencilTemplateDefinition.RecordName(e.Kind), StencilParameterResolver.RecordLabel(e, false)))));
    }

    /// <summary>
    /// Cuts a message at its first full-width colon outside brackets or quotes. For "A（b：c）：d",
    /// depth goes to 1 at '（', the inner colon is skipped, '）' returns depth to 0, and the next '：'
    /// yields "A（b：c）". An ASCII ':' does not cut, and a message with no qualifying colon is
    /// returned whole.
    /// </summary>
    private static string Lead(string message)
    {
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            if (c is '(' or '“' or '「' or '（') depth++;
            else if (c is ')' or '”' or '」' or '）') depth = Math.Max(0, depth - 1);
            else if (depth == 0 && c == '：') return message[..i];
        }
        return message;
    }

    /// <summary>
    /// Each issue shows its definition's tag, or its raw code when no definition or an empty tag
    /// exists; duplicates collapse, so two "spike" warnings yield one tag, joined with '、'.
    /// </summary>
    private static string Tags(IEnumerable<StencilIssue> issues) =>
        string.Join("、",
            issues.Select(i => StencilTemplateDefinition.Issue(i.Code)?.Tag is { Length: > 0 } t ? t : i.Code).Distinct(StringComparer.Ordinal));

    // ——— content ———
    private static void Content(StencilEvaluation r, StencilStatus st, bool bad, string why, List<StencilIssue> warns)
    {
        // A blocking content error sets only value and reason and returns; no word is written.
        if (bad)
        {
            st.Value["content"] = "bad"; st.Why["content"] = why; return;
        }

        var spec = r.Spec;
        st.Value["content"] = warns.Count > 0 ? "partial" : "ok";
        // A missing opening outranks the generic tag list as the content word.
        if (warns.Any(i => i.Code == "noOpening"))
            st.Word["content"] = StencilParameterResolver.Phrase("status.content.noOpening");
        else if (warns.Count > 0) st.Word["content"] = StencilParameterResolver.Phrase("status.partial", Tags(warns));
        // Art items count only while art is switched on.
        var items = spec.Art.On ? spec.Art.Items.Count : 0;
        // One phrase per enabled text line, in TextLines order, concatenated with no separator.
        var lines = string.Concat(StencilTemplateDefinition.TextLines.Where(k => spec.Line(k).On)
            .Select(k => StencilParameterResolver.Phrase("status.content.line", StencilTemplateDefinition.LineName(k), spec.Line(k).Text)));
        // A library outer prefers the resolved shape's name and falls back to the library key;
        // other sources use OuterLabel on the evaluated values.
        var outer = spec.Outer.Source == "lib"
            ? spec.Outer.Shape?.Name ?? spec.Outer.LibraryKey
            : StencilParameterResolver.OuterLabel(r.Values);
        st.Why["content"] = StencilParameterResolver.Phrase("status.content.why",
            StencilParameterResolver.Phrase("src." + spec.Outer.Source), outer,
            items > 0 ? StencilParameterResolver.Phrase("status.content.items", items) : StencilParameterResolver.Phrase("status.content.noItems"), lines);
    }

    // ——— connection ———
    private static void Connection(StencilEvaluation r, StencilStatus st, StencilModel model, bool bad, string why,
        List<StencilIssue> errs, List<StencilIssue> warns)
    {
        var islands = model.Islands;
        var live = model.LiveBridges.ToList();
        // Stale bridges are counted over all bridges, separately from the live list.
        var stale = model.Bridges.Count(b => b.Stale);
        if (bad)
        {
            st.Value["conn"] = "bad"; st.Why["conn"] = why;
            // Any of these bridge errors appends the bridge phrase to the "bad" word.
            var dangling = errs.Any(i => i.Code is "bridgeDangling" or "bridgeTouch" or "bridgeCut" or "bridgeFloat");
            // The word reports how many islands are not connected.
            st.Word["conn"] = StencilParameterResolver.Phrase("status.conn.bad",
                islands.Count(k => !k.Connected),
                dangling ? StencilParameterResolver.Phrase("status.conn.badBridge") : "");
        }
        else
        {
            st.Value["conn"] = warns.Count > 0 ? "partial" : "ok";
            if (warns.Count > 0) st.Word["conn"] = StencilParameterResolver.Phrase("status.partial", Tags(warns));
            var islandPart = islands.Count > 0 ? StencilParameterResolver.Phrase("status.conn.islands", islands.Count)
                : StencilParameterResolver.Phrase("status.conn.noIslands");
            // Min is reached only when live is non-empty; the narrowest effective width (3
            // decimals) is shown beside the plate's minimum bridge (2 decimals).
            var bridgePart = live.Count > 0 ? StencilParameterResolver.Phrase("status.conn.bridges", live.Count, StencilParameterResolver.R(live.Min(x => x.EffectiveWidth), 3), StencilParameterResolver.R(r.Spec.Plate.MinBridge, 2)) : "";
            st.Why["conn"] = StencilParameterResolver.Phrase("status.conn.why", model.Components, islandPart, bridgePart,
                stale > 0 ? StencilParameterResolver.Phrase("status.conn.stale", stale) : "");
        }
        // The limitation note is written whether the layer is bad or not.
        st.Lim["conn"] = StencilParameterResolver.Phrase("status.conn.lim");
    }

    // ——— reach ———
    private static void Reach(StencilEvaluation r, StencilStatus st)
    {
        var rel = r.Relations;
        // Pen use switched off in the spec makes reach "off" regardless of any pen result.
        if (!r.Spec.Pen.Use)
        {
            st.Value["reach"] = "off"; st.Word["reach"] = StencilParameterResolver.Phrase("status.reach.off");
            st.Why["reach"] = StencilParameterResolver.Phrase("status.reach.offWhy");
        }
        else if (r.Pen is not { } pen)
        {
            // Pen enabled but no pen result: reach cannot be judged.
            st.Value["reach"] = "unknown"; st.Why["reach"] = StencilParameterResolver.Phrase("status.reach.noPen");
        }
        else
        {
            // Hole openings are excluded; a missing Reach result behaves as no openings.
            var openings = (r.Reach?.Openings ?? []).Where(o => !o.Hole).ToList();
            // A target is taken only from a path whose Ok flag is set.
            var tgt = rel?.Path is { Ok: true } p ? p.Target : null;
            // The target matches by opening key or by one of its parts.
            var target = tgt is { Length: > 0 } ? openings.FirstOrDefault(o => o.Key == tgt || o.Parts.Contains(tgt)) : null;
            // Openings the pen axis never reaches, degenerate ones excluded.
            var none = openings.Where(o => o.AxisPieces == 0 && !o.Degenerate).ToList();
            var unknown = pen.Unknown != null;
            // Precedence: unknown pen, then a non-degenerate target with zero axis pieces ("bad"),
            // then any unreached opening or a degenerate target ("partial"), else "ok". A target
            // with zero pieces that is degenerate lands on "partial".
            st.Value["reach"] = unknown ? "unknown" : target is { AxisPieces: 0, Degenerate: false } ? "bad" : none.Count > 0 || target?.Degenerate == true ? "partial" : "ok";
            // The word checks degeneracy before zero pieces, so a degenerate zero-piece target
            // gets the degenerate word, matching its "partial" value.
            var word = unknown ? StencilParameterResolver.Phrase("status.reach.unk")
                : target?.Degenerate == true ? StencilParameterResolver.Phrase("status.reach.degen")
                : target is { AxisPieces: 0 } ? StencilParameterResolver.Phrase("status.reach.bad")
                : none.Count > 0 ? StencilParameterResolver.Phrase("status.reach.partial", none.Count) : null;
            if (word != null) st.Word["reach"] = word;
            // Missing pen diameter or position prints as NaN; target coverage is scaled to
            // percent, so 0.875 becomes 87.5 before rounding to 0 decimals. At most three
            // unreached openings are named.
            st.Why["reach"] = StencilParameterResolver.Phrase("status.reach.why", StencilParameterResolver.R(pen.Diameter ?? double.NaN, 3),
                StencilParameterResolver.R(pen.UAt ?? double.NaN, 3),
                target != null ? StencilParameterResolver.Phrase("status.reach.target", target.Name, StencilParameterResolver.R(target.AxisArea, 2), target.AxisPieces, StencilParameterResolver.R(target.Coverage * 100, 0)) : "",
                none.Count > 0 ? StencilParameterResolver.Phrase("status.reach.none", string.Join("、", none.Take(3).Select(o => o.Name))) : "");
        }
        // Limitation note is set on every reach branch.
        st.Lim["reach"] = StencilParameterResolver.Phrase("status.reach.lim");
    }

    // ——— path ———
    private static void Path(StencilEvaluation r, StencilStatus st, List<StencilIssue> errs)
    {
        var rel = r.Relations;
        var block = errs.Any(i => i.Code == "pathBlock");
        var obHit = errs.Any(i => i.Code == "obHit");
        var path = rel?.Path;

        // Path use off still inspects obstacle rows: any obstacle row with hits overrides "off"
        // with "bad" and the obstacle word, while the off reason stays.
        if (!r.Spec.Path.Use)
        {
            st.Value["path"] = "off"; st.Word["path"] = StencilParameterResolver.Phrase("status.path.off");
            st.Why["path"] = StencilParameterResolver.Phrase("status.path.offWhy");
            if (rel != null && rel.Rows.Any(x => x.Kind == StencilRowKind.Obstacle && x.Hit.Count > 0))
            {
                st.Value["path"] = "bad"; st.Word["path"] = StencilParameterResolver.Phrase("status.path.obHit");
            }
        }
        else if (block || obHit)
        {
            // A blocking path error or obstacle hit makes the path "bad"; both words appear when
            // both occur.
            st.Value["path"] = "bad";
            var parts = new List<string>();
            if (block) parts.Add(StencilParameterResolver.Phrase("status.path.block"));
            if (obHit) parts.Add(StencilParameterResolver.Phrase("status.path.obHit"));
            st.Word["path"] = string.Join("；", parts);
            // Reason holds the leading part of at most two such error messages.
            st.Why["path"] = string.Join("；",
                errs.Where(i => i.Code is "pathBlock" or "obHit").Take(2).Select(i => Lead(i.Message)));
        }
        else if (path == null || !path.Ok || !r.Spec.Pen.Use || r.Pen == null || rel!.Conclusion == StencilPathConclusion.Unknown)
        {
            // Reached when the path is missing or not Ok, pen is off or unresolved, or the
            // conclusion is Unknown.
            st.Value["path"] = "unknown";
            // Word precedence: stale path, then pen off, then the generic "unknown" state word.
            st.Word["path"] = path == null || !path.Ok ? StencilParameterResolver.Phrase("status.path.stale")
                : !r.Spec.Pen.Use ? StencilParameterResolver.Phrase("status.path.noPen")
                : StencilParameterResolver.StateWord("unknown");
            // Uses the path's own reason, else the unknown row names; with no relations this is an
            // empty string.
            st.Why["path"] = path?.Why ?? string.Join("、", rel?.UnknownRows ?? []);
        }
        else
        {
            // Only warning-level side issues count here; the pattern tests Code against all four
            // values.
            var side = r.Issues.Where(i => i.Level == "warn" && i.Code is "pathPoss" or "pathAlign" or "pathPaper" or "obPoss").ToList();
            // rel is non-null on this branch because path came from rel and passed the previous
            // checks; "pnObUnk" issues join at any level once some rows were not checked.
            if (rel.NotChecked.Count > 0) side.AddRange(r.Issues.Where(i => i.Code == "pnObUnk"));
            // A possible-touch conclusion alone is enough for "partial", even without side
            // warnings.
            st.Value["path"] = side.Count > 0 || rel.Conclusion == StencilPathConclusion.PossibleTouch ? "partial" : "ok";
            if (side.Count > 0) st.Word["path"] = StencilParameterResolver.Phrase("status.partial", Tags(side));
            var strokes = rel.Strokes.Count;
            var face = rel.PathFace?.Relation.Kind;
            // Touch text appears for a Touch conclusion or any "pathTouch" issue; face kind "over"
            // picks the face phrase, "edge" the edge phrase, anything else the side phrase.
            var touch = rel.Conclusion == StencilPathConclusion.Touch || r.Issue("pathTouch") != null
                ? StencilParameterResolver.Phrase(face == "over" ? "status.path.touchFace" : face == "edge" ? "status.path.touchEdge" : "status.path.touchSide") : "";
            // A missing or non-finite minimum distance is shown as "—".
            st.Why["path"] = StencilParameterResolver.Phrase("status.path.why", path.Source, strokes,
                strokes > 1 ? StencilParameterResolver.Phrase("status.path.multi") : "",
                rel.PathMin is { } m && double.IsFinite(m) ? StencilParameterResolver.Phrase("status.path.mm", StencilParameterResolver.G(m)) : "—", touch);
        }
        st.Lim["path"] = StencilParameterResolver.Phrase("status.path.lim");
    }

    // ——— paper ———
    private static void Paper(StencilEvaluation r, StencilStatus st, StencilModel model, List<StencilIssue> warns)
    {
        // Without relations no paper scope exists, so the layer reports "unbuilt".
        if (r.Relations is null)
        {
            st.Value["paper"] = "unknown"; st.Why["paper"] = StencilParameterResolver.Phrase("status.unbuilt");
            return;
        }
        var rel = r.Relations.Paper;
        var pwhy = "";
        // For "off" and "unknown" scopes the reason stays empty unless hole text is appended
        // below.
        if (rel.Scope == StencilScope.Off)
        {
            st.Value["paper"] = "off"; st.Word["paper"] = StencilParameterResolver.Phrase("status.paper.off");
        }
        else if (rel.Scope == StencilScope.Unknown)
        {
            st.Value["paper"] = "unknown"; st.Word["paper"] = StencilParameterResolver.Phrase("status.paper.unk", rel.Why ?? "");
        }
        else
        {
            // Coverage Off inside an evaluated scope, or any paper warning, gives "partial".
            st.Value["paper"] = rel.Coverage == StencilPaperCoverage.Off || warns.Count > 0 ? "partial" : "ok";
            if (warns.Count > 0) st.Word["paper"] = StencilParameterResolver.Phrase("status.partial", Tags(warns));
            var pp = r.Spec.Paper;
            pwhy = StencilParameterResolver.Phrase("status.paper.why", StencilParameterResolver.R(pp.W, 1), StencilParameterResolver.R(pp.D, 1),
                StencilParameterResolver.Phrase("refsrc." + pp.Source),
                CoverageName(rel.Coverage), CoverageName(rel.OpeningCoverage));
        }
        // Hole text is appended under every scope, including off and unknown, whenever the hole
        // list is on and the model has holes.
        if (r.Spec.HoleList.On && model.Holes.Count > 0)
        {
            // The distance part is omitted when Dims or its hole distance is missing.
            var dist = r.Dims?.HoleDistance is { } hd ? StencilParameterResolver.Phrase("status.paper.holeDist", StencilParameterResolver.R(hd, 3)) : "";
            pwhy += StencilParameterResolver.Phrase("status.paper.holes", model.Holes.Count, dist);
        }
        st.Why["paper"] = pwhy;
    }

    /// <summary>
    /// Any coverage value other than the three named ones maps to the "none" phrase.
    /// </summary>
    private static string CoverageName(StencilPaperCoverage coverage) =>
        StencilParameterResolver.Phrase(coverage switch
        {
            StencilPaperCoverage.Full => "cov.full",
            StencilPaperCoverage.Partial => "cov.partial",
            StencilPaperCoverage.Off => "cov.off",
            _ => "cov.none",
        });

    // ——— manufacturing ———
    private static void Device(StencilEvaluation r, StencilStatus st)
    {
        var device = r.Device;
        // The same envelope feeds the fit test and the size shown in the reason.
        var env = StencilOutput.Envelope(r);
        var fits = device.Fits(env);
        var poseFull = StencilTemplateDefinition.PoseName(r.Spec.Output.Pose);
        // Keeps the pose name up to its first full-width '（'; "X（Y）" becomes "X", while a name
        // without it, or starting with it, stays whole.
        var pose = poseFull.IndexOf('（') is var p and > 0 ? poseFull[..p] : poseFull;
        // Manufacturing has only two states, "ok" or "out", with no word set.
        st.Value["mfg"] = fits ? "ok" : "out";
        // The default device gets a phrase label; any other device shows its raw Id.
        var devName = device.Id == StencilDevice.Default.Id ? StencilParameterResolver.Phrase("device.m100") : device.Id;
        st.Why["mfg"] = StencilParameterResolver.Phrase("status.mfg.why", devName, pose, StencilParameterResolver.Size(env),
            StencilParameterResolver.Phrase(fits ? "status.mfg.fits" : "status.mfg.out"),
            r.Default90 ? StencilParameterResolver.Phrase("status.mfg.def90") : "");
    }
}
