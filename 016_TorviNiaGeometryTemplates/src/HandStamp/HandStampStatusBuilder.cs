/*
 * Fills the Value, Word, Why and Lim maps of an evaluation's status, keyed by layer id, from the
 * issues, model, spec, device, relations and evidence the evaluation already holds. It clears all
 * four maps, then sets geometry and content, and then direction, face, use and manufacturing, but
 * only when the model is drawable and free of geometry errors. Otherwise those four layers are
 * marked pending or unknown together. The check and real layers come last, from evidence records.
 * Use builds the usability layer from the paper relation and the obstacle rows, and HitText and
 * JoinParts format its fragments, which are joined with the full-width semicolon.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

using Clipper2Lib;
using TorviNia.Core.Templates;


/// <summary>
/// Builds the per-layer status (value, word, reason, limit) from one evaluation.
/// </summary>
public static class HandStampStatusBuilder
{
    /// <summary>All error codes that mark the geometry layer unusable.</summary>
    public static IReadOnlySet<string> GeometryCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "range","txtLong","outerNone","libMissing","srcMissing","svgAdopt","outerSelfX","outerMulti","outerHoles",
        "edgeBudget","faceNone","borderCollapse","areaNone","handleOff","handleEdge","contentOut","glyphMissing",
        "meshInvalid","island","geoRule","internal","flangeOff","flangeEdge","flangeTall","holeThin",
        "bearingNarrow","threadFit",
    };

    /// <summary>All error codes that mark the content layer bad.</summary>
    public static IReadOnlySet<string> ContentCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "srcMissing","svgAdopt","glyphMissing","txtLong","contentOut","outerSelfX","outerMulti","outerHoles",
        "outerNone","libMissing","areaNone","borderCollapse",
        "faceNone",
    };

    /// <summary>
    /// When geometry cannot be built, the fallback loop at the end of Build gives each of these ids
    /// the same pend or unknown value and the unbuilt phrase.
    /// </summary>
    static readonly string[] UnbuiltLayers = ["dir","face","use","mfg"]; // all four go unknown/pend at once, no geometry

    /// <summary>
    /// Evidence keys gathered in this order for the real layer; keys absent from the evidence map
    /// are skipped, not reported.
    /// </summary>
    static readonly string[] RealKinds = ["pr","ik","us"];

    /// <summary>
    /// Only reads the evaluation and rewrites its status, so issues, model, relations and evidence
    /// must already be filled in when this is called.
    /// </summary>
    public static void Build(HandStampEvaluation r)
    {
        // A null evaluation throws before any status map is touched.
        ArgumentNullException.ThrowIfNull(r);
        var st = r.Status;
        // Clearing first keeps a layer from carrying over stale text from an earlier build. For
        // example, a Word left from a partial face would otherwise remain after the face turns ok.
        st.Value.Clear(); st.Word.Clear(); st.Why.Clear(); st.Lim.Clear();
        // Any and Head see only error-level issues; warnings are picked out further down by Level
        // or by Code.
        List<HandStampIssue> errs = r.Issues.Where(i => i.IsError).ToList();
        bool Any(IReadOnlySet<string> codes) => errs.Any(i => codes.Contains(i.Code));
        // Joins the Head text of the first n matching errors, in issue order. It yields an empty
        // string when none match, which the geometry branch turns into the unbuilt phrase.
        string Head(IReadOnlySet<string> codes, int n) => string.Join("；", errs.Where(i => codes.Contains(i.Code)).Take(n).Select(i => i.Head));
        // Uses each issue definition's non-empty Tag, or else the raw code, and deduplicates
        // ordinally, so two spike warnings produce one tag.
        string Tags(IEnumerable<HandStampIssue> issues) =>
            string.Join("、", issues.Select(i => HandStampTemplateDefinition.Issue(i.Code)?.Tag is { Length: > 0 } bad ? bad : i.Code)
                .Distinct(StringComparer.Ordinal));
        // -- Geometry --
        HandStampSpec spec = r.Spec;
        var m = r.Model;
        var values = r.Values;
        // Every content code also appears in the geometry set, so any content error also makes the
        // geometry layer fail here.
        if (!r.Drawable || Any(GeometryCodes))
        {
            // An error outranks pending: a pending evaluation that also has a range error reports
            // bad, and only pending with no geometry error reports pend.
            st.Value["geom"] = r.Pending && !Any(GeometryCodes) ? "pend" : "bad";
            string head = Head(GeometryCodes, 3);
            // An empty head arises when the model is simply not drawable with no geometry error,
            // and then the generic unbuilt phrase is shown.
            st.Why["geom"] = head.Length > 0 ? head : HandStampParameterResolver.Phrase("status.unbuilt");
        }
        else
        {
            // Only warn-level faceSplit or spike issues degrade geometry to partial; the same
            // codes at another level leave it ok.
            List<HandStampIssue> partial =
                r.Issues.Where(i => i.Level == "warn" && (i.Code is "faceSplit" or "spike")).ToList();
            st.Value["geom"] = partial.Count > 0 ? "partial" : "ok";
            if (partial.Count > 0) st.Word["geom"] = HandStampParameterResolver.Phrase("status.geom.partial", Tags(partial));
            HandStampBodySpec body = spec.Body;
            HandStampSolidResult? hs = r.HandleSolid;
            // The split wording needs a handle solid, a main solid and a model flange together; in
            // the other branch the model may be null, so Residual falls back to body.T and a
            // missing thread margin prints as NaN.
            if (hs != null && r.Solid is HandStampSolidResult bs && m?.Flange is { } fl0)
                st.Why["geom"] = HandStampParameterResolver.Phrase("status.geom.whySplit",
                    HandStampParameterResolver.Size(bs.Size), HandStampParameterResolver.Size(hs.Size),
                    HandStampParameterResolver.Size(r.EnvelopeSize),
                    HandStampParameterResolver.R(body.T, 3), HandStampParameterResolver.R(body.HoleCeiling, 3),
                    HandStampParameterResolver.R(m.Residual, 3), HandStampParameterResolver.R(body.H, 3),
                    HandStampParameterResolver.Phrase("status.geom.flange",
                        HandStampParameterResolver.R(fl0.FlangeRadius * 2, 2), HandStampParameterResolver.R(body.BearingArea, 1),
                        HandStampTemplateDefinition.Thread.Label, HandStampParameterResolver.R(body.HoleRadius * 2, 2),
                        HandStampParameterResolver.R(HandStampBodySpec.HoleDepth, 2), HandStampParameterResolver.R(body.ThreadClearance, 2),
                        HandStampParameterResolver.R(m.Thread?.Gap.Margin ?? double.NaN, 3)));
            else
                st.Why["geom"] = HandStampParameterResolver.Phrase("status.geom.why",
                    HandStampParameterResolver.Size(r.EnvelopeSize),
                    HandStampParameterResolver.R(body.T, 3), HandStampParameterResolver.R(m?.Residual ?? body.T, 3),
                    HandStampParameterResolver.R(body.H, 3), m?.Handle is { } mh
                        ? HandStampParameterResolver.Phrase("status.geom.handle",
                            HandStampParameterResolver.R(mh.RootRadius * 2, 2), HandStampParameterResolver.R(mh.ConnectedArea, 2))
                        : HandStampParameterResolver.Phrase("status.geom.noHandle"));
        }
        // -- Content --
        if (Any(ContentCodes))
        {
            // A content error forces bad, and at most two error heads explain it.
            st.Value["content"] = "bad";
            st.Why["content"] = Head(ContentCodes, 2);
        }
        else
        {
            // These codes are gathered at any level, but only a warn among them makes content
            // partial. faceEmpty wins the Word over solidFace, and textEmpty changes the value but
            // sets no Word.
            List<HandStampIssue> warn = r.Issues.Where(i => i.Code is "faceEmpty" or "solidFace" or "textEmpty").ToList();
            st.Value["content"] = warn.Any(i => i.Level == "warn") ? "partial" : "ok";
            if (warn.Any(i => i.Code == "faceEmpty")) st.Word["content"] = HandStampParameterResolver.Phrase("status.content.faceEmpty");
            else if (warn.Any(i => i.Code == "solidFace")) st.Word["content"] = HandStampParameterResolver.Phrase("status.content.solidFace");
            int shapes = spec.Art.On ? spec.Art.Items.Count : 0; // only counted while the user has switched the illustration on
            // One line phrase for each enabled text line, in TextLines order; the result is empty
            // when no line is on.
            string lines = string.Concat(HandStampTemplateDefinition.TextLines
                .Where(k => spec.Line(k).On)
                .Select(k => HandStampParameterResolver.Phrase("status.content.line",
                    HandStampTemplateDefinition.LineName(k), spec.Line(k).Text)));
            // The border and blank fragments become empty strings when those options are off, so
            // the phrase still gets the same number of arguments.
            st.Why["content"] = HandStampParameterResolver.Phrase("status.content.why",
                HandStampParameterResolver.Phrase("src." + spec.Outer.Source),
                HandStampParameterResolver.OuterLabel(values),
                shapes > 0 ? HandStampParameterResolver.Phrase("status.content.items", shapes) : HandStampParameterResolver.Phrase("status.content.noItems"),
                lines,
                spec.Face.BorderOn ? HandStampParameterResolver.Phrase("status.content.border",
                    HandStampParameterResolver.R(spec.Face.BorderWidth, 2), HandStampParameterResolver.R(spec.Face.BorderGap, 2)) : "",
                spec.Face.Blank ? HandStampParameterResolver.Phrase("status.content.blank") : "");
        }
        // -- Direction, face, use and manufacturing --
        if (r.Drawable && !Any(GeometryCodes) && m is { } model)
        {
            // Once geometry has passed, direction is always ok; only its explanation depends on
            // polarity.
            st.Value["dir"] = "ok";
            st.Why["dir"] = HandStampParameterResolver.Phrase("status.dir.why",
                HandStampParameterResolver.PolarityName(spec.Face.Polarity),
                HandStampParameterResolver.Phrase(spec.Face.IsNegative ? "pol.neg.head" : "pol.pos.head", []));
            st.Lim["dir"] = HandStampParameterResolver.Phrase("status.dir.lim");
            HandStampTopFace? top = model.Top;
            // A contactMismatch error overrides every other face outcome, and only its first head
            // is shown.
            if (errs.Any(i => i.Code == "contactMismatch"))
            {
                st.Value["face"] = "bad";
                st.Why["face"] = string.Join("；", errs.Where(i => i.Code == "contactMismatch").Take(1).Select(i => i.Head));
            }
            else if (model.C.Count == 0)
            {
                // An empty C collection means no ink reaches the face, so face is partial, with
                // the Word chosen by whether the face is deliberately blank.
                st.Value["face"] = "partial";
                st.Word["face"] = HandStampParameterResolver.Phrase(spec.Face.Blank ? "status.face.blank" : "status.face.noInk");
                st.Why["face"] = HandStampParameterResolver.Phrase("status.face.noInkWhy");
            }
            else
            {
                // These thinness codes count at any level, unlike the geometry warnings above.
                List<HandStampIssue> thin = r.Issues.Where(i => i.Code is "inkThin" or "inkNeck" or "inkIsland" or "lineThin").ToList();
                st.Value["face"] = thin.Count > 0 ? "partial" : "ok";
                if (thin.Count > 0) st.Word["face"] = HandStampParameterResolver.Phrase("status.face.partial", Tags(thin));
                string border = HandStampParameterResolver.Phrase(
                    spec.Face.IsNegative ? "status.face.neg" : "status.face.pos") +
                    (spec.Face.BorderOn ? HandStampParameterResolver.Phrase("status.face.border") : "");
                // A missing top face reports zero height, area and difference rather than failing.
                st.Why["face"] = HandStampParameterResolver.Phrase("status.face.why",
                    HandStampParameterResolver.R(top?.Z ?? 0, 3), HandStampParameterResolver.R(top?.Area ?? 0, 3), border,
                    HandStampParameterResolver.R(model.AreaC, 3), HandStampParameterResolver.G(top?.Difference ?? 0));
                st.Lim["face"] = HandStampParameterResolver.Phrase("status.face.lim");
            }
            // Use writes the use layer into the same status object before manufacturing is
            // evaluated.
            Use(r, st);
            HandStampDevice d = r.Device;
            // The full output envelope is tested against the selected device.
            IReadOnlyList<double> outerBox = HandStampOutput.Envelope(r);
            bool outerFits = d.Fits(outerBox);
            string pose = HandStampTemplateDefinition.PoseName(spec.Output.Pose);
            // The pose name is cut before its first full-width parenthesis. The check paren > 0
            // keeps the whole name when there is none, or when it opens the string.
            int paren = pose.IndexOf('（');
            // The default device gets a localized name, and any other device is shown by its Id.
            string deviceName = d.Id == HandStampDevice.Default.Id ? HandStampParameterResolver.Phrase("device.m100") : d.Id;
            // For a joined output the handle is also checked as its own member, and both boxes
            // must fit. For example, an outer box that fits with a handle box that does not gives
            // out.
            if (r.Joined)
            {
                IReadOnlyList<double> handleBox = HandStampOutput.MemberEnvelope(r, "handle");
                bool handleFits = d.Fits(handleBox);
                st.Value["mfg"] = outerFits && handleFits ? "ok" : "out";
                st.Why["mfg"] = HandStampParameterResolver.Phrase("status.mfg.whySplit",
                    deviceName, paren > 0 ? pose[..paren] : pose,
                    HandStampParameterResolver.Size(outerBox), HandStampParameterResolver.Phrase(outerFits ? "status.mfg.fits" : "status.mfg.out"),
                    HandStampParameterResolver.Size(handleBox), HandStampParameterResolver.Phrase(handleFits ? "status.mfg.fits" : "status.mfg.out"));
            }
            else
            {
                st.Value["mfg"] = outerFits ? "ok" : "out";
                st.Why["mfg"] = HandStampParameterResolver.Phrase("status.mfg.why",
                    deviceName, paren > 0 ? pose[..paren] : pose,
                    HandStampParameterResolver.Size(outerBox),
                    HandStampParameterResolver.Phrase(outerFits ? "status.mfg.fits" : "status.mfg.out"));
            }
        }
        else foreach (string id in UnbuiltLayers)
        {
            // Pending evaluations show pend and others unknown, and no Word or Lim is written for
            // these layers.
            st.Value[id] = r.Pending ? "pend" : "unknown";
            st.Why[id] = HandStampParameterResolver.Phrase("status.unbuilt");
        }
        // An unverified state maps to none, record maps to record, and any other state maps to
        // partial. Without ck evidence the value is none and no Word or Why is set.
        if (r.Evidence.TryGetValue("ck", out HandStampEvidence? own))
        {
            st.Value["ck"] = own.State == "unverified" ? "none" : own.State == "record" ? "record" : "partial";
            st.Word["ck"] = HandStampParameterResolver.Phrase("rec.ck." + own.State);
            st.Why["ck"] = HandStampParameterResolver.Phrase("status.ck.why", HandStampParameterResolver.RecordLabel(own, true));
        }
        else st.Value["ck"] = "none";
        // RealLayer decides the value and an optional Word; Why is always written, even when no
        // real evidence exists and the list is empty.
        List<HandStampEvidence> real = RealKinds
            .Where(r.Evidence.ContainsKey).Select(k => r.Evidence[k]).ToList();
        (string layer, string? layerWord) = HandStampParameterResolver.RealLayer(real);
        st.Value["real"] = layer;
        if (layerWord is not null) st.Word["real"] = layerWord;
        st.Why["real"] = HandStampParameterResolver.Phrase("status.real.why",
            string.Join("；", real.Select(e => HandStampParameterResolver.Phrase("status.real.item",
                HandStampTemplateDefinition.RecordName(e.Kind), HandStampParameterResolver.RecordLabel(e, false)))));
    }
    /// <summary>Builds the usability layer from the paper and obstacle relations.</summary>
    static void Use(HandStampEvaluation r, HandStampStatus st)
    {
        HandStampRelationResult? rel = r.Relations;
        // Any press-through or path-hit error makes use bad whatever the paper or obstacle state.
        bool hit = r.Issues.Where(i => i.IsError).Any(i => i.Code is "pressThrough" or "pathHit");
        // Only obstacle rows are kept, and a null relations result gives an empty list.
        List<HandStampProcessRow> rows = (rel?.Rows.Where(x => x.Target == HandStampRelationObject.Obstacle) ?? [])
            .ToList();
        // Pairs each row's text with a kind tag. The checks run unknown, hit, possible,
        // partial-touch, touch, then clear, and the first match wins, so a row with both hits and
        // possible hits counts as hit.
        var obJ = rows.Select((row) =>
        {
            if (row.IsUnknown) return (HandStampParameterResolver.Phrase("use.ob.unk", HandStampParameterResolver.Phrase(r.Spec.Obstacle.UnknownReason ?? "refUnk.unk")), "unk");
            if (row.Hit.Count > 0) return (HitText(row), "hit");
            if (row.Poss.Count > 0) return (HandStampParameterResolver.Phrase("use.ob.poss"), "poss");
            if (row.PTouch.Count > 0) return (HandStampParameterResolver.Phrase("use.ob.ptouch"), "ptouch");
            return row.Touch.Count > 0
                ? (HandStampParameterResolver.Phrase("use.ob.touch"), "touch")
                : (HandStampParameterResolver.Phrase("use.ob.clear"), "clear");
        }).ToList();
        HandStampPaperRelation? pr = rel?.Paper;
        string? pState = null, pContent = null;
        // With no paper relation or an Off scope, the state is unknown only when the spec asks for
        // paper yet no relation was produced; otherwise it is off.
        if (pr is null || pr.State == HandStampReferenceScope.Off)
        {
            if (r.Spec.Paper.Use && pr is null)
            {
                pState = "unknown";
                pContent = HandStampParameterResolver.Phrase("use.paper.unk",
                    HandStampParameterResolver.Phrase(r.Spec.Paper.UnknownReason ?? "paper.why.unk"));
            }
            else { pState = "off"; pContent = HandStampParameterResolver.Phrase("use.paper.off"); }
        }
        else if (pr.State == HandStampReferenceScope.Unknown)
        {
            pState = "unknown";
            // An unknown caused by process input uses the path phrase, and other reasons name
            // either a bad value or an unknown cause.
            pContent = pr.Why == HandStampUnknownWhy.ProcessInput
                ? HandStampParameterResolver.Phrase("path.input")
                : HandStampParameterResolver.Phrase("use.paper.unk",
                    HandStampParameterResolver.Phrase(pr.Why == HandStampUnknownWhy.InvalidValue ? "paper.why.bad" : "paper.why.unk"));
        }
        else if (pr.Row is { Hit.Count: > 0 })
        {
            // Any hit in the paper row makes the paper state bad and names the parts involved.
            pState = "bad"; pContent = HandStampParameterResolver.Phrase("use.paper.hit", HandStampIssueText.PartNames(pr.HitWho));
        }
        else
        {
            // Collects paper caveats; one or more make the paper partial, and none leaves it ok
            // with no content.
            var ptj = new List<string>();
            string mat = HandStampIssueText.PartNames(pr.MaterialWho);
            // When the face is not on the paper, a touch suffix naming the material parts is
            // appended only if the material class is Touch.
            if (pr.Coverage is HandStampPaperCoverage.Off or HandStampPaperCoverage.None)
                ptj.Add(HandStampParameterResolver.Phrase("use.paper.notOn",
                    pr.Material == HandStampGapClass.Touch ? HandStampParameterResolver.Phrase("use.paper.notOnTouch", mat) : ""));
            if (pr.Material == HandStampGapClass.Unconfirmed) ptj.Add(HandStampParameterResolver.Phrase("use.paper.unconf", mat));
            else if (pr.Material == HandStampGapClass.PossibleTouch) ptj.Add(HandStampParameterResolver.Phrase("use.paper.possTouch", mat));
            else if (pr.Material == HandStampGapClass.Separated && pr.FaceOver) ptj.Add(HandStampParameterResolver.Phrase("use.paper.noContact"));
            if (pr.Coverage == HandStampPaperCoverage.Partial) ptj.Add(HandStampParameterResolver.Phrase("use.paper.partial"));
            else if (pr.Coverage == HandStampPaperCoverage.Edge) ptj.Add(HandStampParameterResolver.Phrase("use.paper.edge"));
            pState = ptj.Count > 0 ? "partial" : "ok";
            pContent = ptj.Count > 0 ? string.Join("；", ptj) : null;
        }
        bool procHit = rows.Any(x => !x.IsUnknown && x.Hit.Count > 0);
        // A possible contact without a definite hit counts as unknown, not as a hit.
        bool anyUnk = rows.Any(x => x.IsUnknown || (x.Poss.Count > 0 && x.Hit.Count == 0));
        // A partial touch blocks ok only for rows with no hit and no possible contact.
        bool ptBlocked = rows.Any(x => !x.IsUnknown && x.Hit.Count == 0 && x.Poss.Count == 0 && x.PTouch.Count > 0);
        string? useState, useContent;
        // Bad combines the paper hit text and each obstacle hit text, and it falls back to a
        // default phrase when the error issue exists but neither source supplies text.
        if (hit) { useState = "bad"; useContent = JoinParts([pState == "bad" ? pContent : null, procHit ? string.Join("；", rows.Where(x => !x.IsUnknown && x.Hit.Count > 0).Select(HitText)) : null]) ?? HandStampParameterResolver.Phrase("use.hitDefault"); }
        else if (pState == "unknown" || anyUnk || rel?.Conclusion == HandStampPathConclusion.Unknown)
        {
            // Unknown shows the paper content and every obstacle text except clear ones.
            useState = "unknown"; useContent = JoinParts(new[] { pContent }.Concat(obJ.Where(x => x.Item2 != "clear").Select(x => x.Item1)));
        }
        else if (pState == "off") { useState = "off"; useContent = JoinParts(new[] { pContent }.Concat(obJ.Select(x => x.Item1))); }
        else
        {
            // Partial comes from either the paper or an obstacle partial touch; clear and touch
            // obstacle texts are omitted as unremarkable.
            useState = pState == "partial" || ptBlocked ? "partial" : "ok";
            useContent = JoinParts(new[] { pContent }.Concat(obJ.Where(x => x.Item2 is not ("clear" or "touch")).Select(x => x.Item1)));
        }
        // Word is set only when some fragment survived JoinParts.
        st.Value["use"] = useState; if (useContent != null) st.Word["use"] = useContent;
        string why;
        if (pr is { State: HandStampReferenceScope.Known } rrp)
        {
            // Coverage None, and any value not listed, map to the none key.
            string polish = rrp.Coverage switch
            {
                HandStampPaperCoverage.Full => "full",
                HandStampPaperCoverage.Partial => "partial",
                HandStampPaperCoverage.Edge => "edge",
                HandStampPaperCoverage.Off => "off",
                _ => "none",
            };
            string cov = HandStampParameterResolver.Phrase("cov." + polish);
            why = HandStampParameterResolver.Phrase("use.why.paper", HandStampParameterResolver.GapClassName(GapKey(rrp.Class)),
                HandStampParameterResolver.G(rrp.Gap),
                rrp.ErrorZ > 0 ? HandStampParameterResolver.Phrase("use.why.err", HandStampParameterResolver.G(rrp.ErrorZ)) : "",
                HandStampIssueText.PaperMaterial(rrp), cov, HandStampParameterResolver.R(rrp.InkArea, 3));
        }
        else if (pr is { State: HandStampReferenceScope.Unknown })
            why = pr.Why == HandStampUnknownWhy.ProcessInput
                ? HandStampParameterResolver.Phrase("path.input")
                : HandStampParameterResolver.Phrase("use.why.paperUnk",
                    HandStampParameterResolver.Phrase(pr.Why == HandStampUnknownWhy.InvalidValue ? "paper.why.bad" : "paper.why.unk"));
        else why = HandStampParameterResolver.Phrase("use.why.self",
            rows.Count > 0 ? HandStampParameterResolver.Phrase("use.why.selfOb") : "");
        // Travel is always appended, reading 0 when there are no relations.
        why += HandStampParameterResolver.Phrase("use.why.proc", HandStampParameterResolver.R(rel?.Position.Travel ?? 0, 3));
        // The full obstacle list, clear rows included, appears in the explanation even when the
        // Word omits it.
        if (rows.Count > 0)
            why += HandStampParameterResolver.Phrase("use.why.obs", string.Join("；", obJ.Select(x => x.Item1)));
        st.Why["use"] = why;
        st.Lim["use"] = HandStampParameterResolver.Phrase("status.use.lim");
    }
    /// <summary>Maps a gap class to its phrase key.</summary>
    public static string GapKey(HandStampGapClass cls) => cls switch
    {
        HandStampGapClass.Separated => "sep",
        HandStampGapClass.Penetrating => "pen",
        HandStampGapClass.Touch => "touch",
        HandStampGapClass.PossibleTouch => "possTouch",
        _ => "unconf",
    };
    /// <summary>
    /// Wraps the joint names in full-width parentheses when the row has a relation with non-empty
    /// names; otherwise the phrase gets an empty argument.
    /// </summary>
    internal static string HitText(HandStampProcessRow row)
    {
        string prs = row.Relation is { } rl ? HandStampIssueText.JointNames(rl) : "";
        return HandStampParameterResolver.Phrase("use.ob.hit", new[] { prs.Length > 0 ? "（" + prs + "）" : "" });
    }
    /// <summary>Joins the non-empty fragments, or returns null when there are none.</summary>
    internal static string? JoinParts(IEnumerable<string?> parts)
    {
        // Null and empty fragments are both dropped, so a list with only those returns null rather
        // than an empty string.
        List<string> keep = parts.Where(x => (x ?? "").Length > 0).Select(x => x!).ToList();
        return keep.Count > 0 ? string.Join("；", keep) : null;
    }
}
