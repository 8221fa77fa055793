/*
 * Evaluates one set of cable-winder parameter values into a model, collecting every problem as an
 * issue instead of stopping at the first error. Structural validation problems return at once with
 * a model that has no geometry. Otherwise the steps run in a fixed order, because each one reads
 * the step before it: lengths, then the bare shape, then the two keyhole clips, which are spliced
 * into the outline or the flanges and measured for residual wall, then the lanes, then the fill
 * solver and path checks on a shared path context. All issues go into one collector, and the local
 * Result function packs whatever exists at the point of return.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class CableWinderParameterResolver
{
    /// <summary>
    /// Exact evaluation: reads the values through the definition, checks lengths, builds the bare
    /// shape and both keyhole clips, lays the lanes, solves the fill along one continuous path and
    /// runs the path checks; every problem is collected, nothing stops at the first error.
    /// </summary>
    public static CableWinderModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        // A null dictionary throws before anything is read; an empty one reaches the structural
        // branch below.
        ArgumentNullException.ThrowIfNull(values);
        var def = CableWinderTemplateDefinition.Definition;
        var col = new Collector();
        // Validation runs once; its issues feed both the structural early return and the
        // active-or-dormant split further down.
        var validated = TemplateParameterValidator.Validate(def, values).Issues;
        // Structural problems stop before any value is read, because E, N and B would throw.
        if (def.Parameters.Any(p => !values.ContainsKey(p.Id)) || validated.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown" or "required"))
        {
            // On this branch every validation issue becomes an error, including ones on fields
            // that would otherwise count as dormant.
            foreach (var issue in validated) col.Add("error", issue.Code, issue.Message, issue.ParameterId, new());
            // A missing parameter that the validator did not report still yields one error against
            // "style", so a model without geometry always carries an issue.
            if (col.Issues.Count == 0) col.Add("error", "unknown", "参数集合不完整。", "style", new());
            // The style falls back to "S01" when the value is absent, is not an enum value, or is
            // not one of the known styles.
            var styleValue = values.GetValueOrDefault("style") is TemplateEnumValue sv && CableWinderTemplateDefinition.Styles.Contains(sv.Value) ? sv.Value : "S01";
            return new CableWinderModel { Style = styleValue, Issues = col.Issues, Contexts = col.Contexts, Notes = col.Notes };
        }

        // The style key prefixes every per-style field read below, and the flat flag picks the
        // outline branch over the flange branch throughout.
        var style = E(values, "style");
        var sk = CableWinderTemplateDefinition.StyleKey(style);
        var flat = CableWinderTemplateDefinition.IsFlat(style);
        string PK(string key) => PosKey(values, key);
        // Only issues on the active keys block the design; any other validation issue is moved to
        // the dormant list.
        var active = ActiveKeys(values);
        foreach (var issue in validated)
        {
            if (active.Contains(issue.ParameterId)) col.Add("error", issue.Code, issue.Message, issue.ParameterId, new());
            else
            {
                // A stale value in a hidden field never blocks the design.
                col.Dormant.Add(issue);
                // A dormant issue is still reported, as an info issue that quotes the original
                // message.
                col.Add("info", "N-WIND-DORMANT-FIELD", Phrase("N-WIND-DORMANT-FIELD", Label(issue.ParameterId), issue.Message), issue.ParameterId, new());
            }
        }

        // ---- lengths ----
        var d = N(values, "d");
        // The length expression decides which length is entered and which is derived. With "wind",
        // Lw = 500, LA = 100 and LB = 50 give Lt = 650; otherwise Lt = 100 with the same tails
        // gives Lw = -50.
        var lexp = E(values, "lexp");
        // The notes and checks on the wound length point at whichever field the user actually
        // entered.
        var lengthField = lexp == "wind" ? "Lw" : "Lt";
        double la = N(values, "LA"), lb = N(values, "LB"), lt, lw;
        if (lexp == "wind") { lw = N(values, "Lw"); lt = lw + la + lb; }
        else { lt = N(values, "Lt"); lw = lt - la - lb; }
        var lengthBad = false;
        // A negative wound length can only come from an entered total, so this check runs only in
        // total mode.
        if (lexp != "wind" && lw < -Tol)
        {
            lengthBad = true;
            col.Add("error", "C-WIND-LEN-NEGATIVE", Phrase("C-WIND-LEN-NEGATIVE", F(la + lb), F(lt), F(lw)), "Lt", new(["LA", "LB"]));
        }
        // The maximum is checked only in wind mode, where the total is derived and can exceed the
        // limit without the user typing it.
        if (lexp == "wind" && lt > CableWinderTemplateDefinition.MaxLength + Tol)
        {
            // A bad length still lets the shape and clips be built; it only blocks the path solve
            // further down.
            lengthBad = true;
            col.Add("error", "C-WIND-LEN-MAX", Phrase("C-WIND-LEN-MAX", F(lw), F(la + lb), F(lt), F(CableWinderTemplateDefinition.MaxLength)), "Lw", new(["LA", "LB"]));
        }
        var fitOn = B(values, "fit");
        var bsrc = E(values, "bsrc");
        // With the bend source "none" there is no requirement, and the minimum bend found is later
        // reported only as an info note.
        double? bend = bsrc != "none" ? N(values, "Rb") : null;
        // The zero-wind note is skipped when a length error already explains the lengths.
        if (!lengthBad && Math.Abs(lw) <= Tol) col.Add("info", "N-WIND-ZERO-WIND", Phrases["N-WIND-ZERO-WIND"], lengthField, new());
        if (!fitOn) col.Add("info", "N-WIND-FIT-OFF", Phrases["N-WIND-FIT-OFF"], "fit", new());
        // This note is added on every evaluation that gets past the structural checks.
        col.Add("info", "N-WIND-ROUND-ONLY", Phrases["N-WIND-ROUND-ONLY"], "d", new());

        // ---- the bare shape ----
        var shape = CableWinderShapes.Build(style, key => N(values, sk + "." + key), style == "S03" ? E(values, "s3.order") : "XY");
        foreach (var issue in shape.Issues) col.Add("error", issue.Code, issue.Message, issue.Field, new(issue.Also));
        // Result closes over the collector and the shape, so notes added by later steps are still
        // included; every call with geometry adds the DEF90 envelope note first.
        CableWinderModel Result(bool geometry, CableWinderClip? clipA = null, CableWinderClip? clipB = null, IReadOnlyList<CableWinderVertex>? loop = null,
            IReadOnlyDictionary<string, IReadOnlyList<CableWinderVertex>>? flanges = null, CableWinderLanes? lanes = null, CableWinderPath? path = null,
            bool startHi = false, (double, double)? cross = null, double[]? package = null, bool? storeOk = null, string key = "")
        {
            // Every envelope dimension must be within the default maximum, allowing 1e-9 for
            // rounding.
            var within = shape.Envelope.All(v => v <= CableWinderTemplateDefinition.DefaultEnvelopeMaximum + 1e-9);
            if (geometry)
                col.Add("info", "N-WIND-DEF90", Phrase(within ? "N-WIND-DEF90" : "N-WIND-DEF90.2", string.Join("×", shape.Envelope.Select(v => R(v, 1))), R(CableWinderTemplateDefinition.DefaultEnvelopeMaximum, 0)), flat ? sk + ".L" : "s4.Df", new());
            return new CableWinderModel
            {
                Style = style, LengthExpression = lexp, FitOn = fitOn, BendSource = bsrc, BendRequirement = bend,
                D = d, Lt = lt, LA = la, LB = lb, Lw = lw, HasGeometry = geometry, Shape = shape, Loop = loop, FlangeLoops = flanges,
                ClipA = clipA, ClipB = clipB, Lanes = lanes, Path = path, StartHi = startHi, CrossAxis = cross,
                Envelope = shape.Envelope, Package = package ?? shape.Envelope, Wound = path?.Pieces is { Count: > 0 },
                WithinDefault = within, StoreOk = storeOk, GeometryKey = key,
                Notes = col.Notes, Issues = col.Issues, Contexts = col.Contexts, Dormant = col.Dormant,
            };
        }
        // Shape errors end the evaluation before any clip is placed, and the returned model has no
        // geometry and no DEF90 note.
        if (shape.Issues.Count > 0) return Result(false);
        // Cancellation is checked between stages and throws OperationCanceledException; no partial
        // model is returned.
        token.ThrowIfCancellationRequested();

        // ---- the two keyhole clips ----
        var clips = new List<CableWinderClip>();
        // Returns null when the end is switched off, its site is not allowed for the style, its
        // allowance is negative, or its cavity is too small. Other clip errors are reported but
        // the clip is still built and used.
        CableWinderClip? BuildClip(string end)
        {
            if (!B(values, end + ".on")) return null;
            var type = E(values, end + ".type");
            double dl = N(values, end + ".dl"), w = N(values, end + "." + EntryKey(values, end)), re = N(values, end + ".re"), rce = N(values, end + ".rce");
            // The cavity diameter is the cable diameter plus the allowance, so d = 6 and dl = 0.5
            // give 6.5. An entry width of 7 would then trip the wider-than-cavity check.
            double cav = d + dl;
            // The thickness of the material around the clip is T for flat styles and Tf for the
            // flange style; it bounds rce below.
            var thickness = flat ? shape.T : shape.Tf;
            var posKey = PK("p" + end + (flat ? ".s" : ".ang"));
            var bad = false;
            if (dl < -Tol)
            {
                bad = true;
                col.Add("error", "C-WIND-CLIP-NEGATIVE", Phrase("C-WIND-CLIP-NEGATIVE", end, F(cav), F(d), F(dl)), end + ".dl", new(null, end));
            }
            if (w > cav + Tol)
                col.Add("error", "C-WIND-CLIP-ENTRY-WIDER", Phrase("C-WIND-CLIP-ENTRY-WIDER", end, F(w), F(cav)), end + "." + EntryKey(values, end), new([end + ".dl"], end));
            if (type == "guide")
            {
                var ci = N(values, "ci");
                // A guide entry must be wider than the cable by at least ci. With d = 6, w = 7 and
                // ci = 1.5 the margin of 1 is too small.
                if (w - d < ci - Tol)
                    col.Add("error", "C-WIND-CLIP-GUIDE", Phrase("C-WIND-CLIP-GUIDE", end, F(w), F(d), F(w - d), F(ci)), end + ".wg", new(["ci"], end));
                else col.Add("info", "N-WIND-GUIDE-NOTE", Phrase("N-WIND-GUIDE-NOTE", end), end + ".type", new(null, end));
            }
            else if (w < d - Tol)
                col.Add("warn", "N-WIND-NARROW-UNVERIFIED", Phrase("N-WIND-NARROW-UNVERIFIED", end, F(w), F(d), F(d - w), F(dl)), end + ".wn", new(null, end));
            // The entry round cannot exceed half the site thickness, so a thickness of 4 allows
            // rce up to 2.
            if (rce > thickness / 2 + Tol)
                col.Add("error", "C-WIND-CLIP-RCE", Phrase("C-WIND-CLIP-RCE", end, F(rce), F(thickness)), end + ".rce", new(null, end));
            var siteId = E(values, sk + ".p" + end + ".site");
            // An unknown site returns before any geometry is made, so later checks never look up a
            // missing edge.
            if (!CableWinderTemplateDefinition.Sites[style].Contains(siteId))
            {
                col.Add("error", "C-WIND-CLIP-SITE", Phrase("C-WIND-CLIP-SITE", end), PK("p" + end + ".site"), new(null, end));
                return null;
            }
            // A cavity too small for a keyhole leaves the end without geometry.
            if (bad || cav <= 0.05) return null;
            var clip = new CableWinderClip
            {
                End = end, Type = type, D = cav, W = w, Re = re, Rce = rce, Delta = dl, SiteThickness = thickness,
                Site = siteId, Need = Math.Max(0, d - Math.Min(w, cav)),
            };
            double depth;
            if (flat)
            {
                var site = shape.Sites[siteId];
                clip.S = N(values, sk + ".p" + end + ".s");
                depth = N(values, sk + ".p" + end + ".c");
                clip.SiteEdge = site;
                clip.Dir = site.Direction;
                clip.Inward = site.Inward;
                // The clip mid point moves S along the edge from the edge mid point. T measures
                // from the edge start, so a 40-long edge with S = -5 gives T = 15.
                clip.Mid = CableWinderMath.Add(site.Mid, CableWinderMath.Mul(site.Direction, clip.S));
                clip.T = site.Length / 2 + clip.S;
            }
            else
            {
                // The angle is entered in degrees. The mouth sits on the flange rim, Dir is the
                // tangent there, and Inward points at the centre.
                clip.Angle = N(values, "s4.p" + end + ".ang") * Math.PI / 180;
                double cs = Math.Cos(clip.Angle), sn = Math.Sin(clip.Angle);
                // The A cavity sits right against the drum, so its depth follows from the drum; B
                // keeps its own depth.
                clip.DerivedDepth = end == "A";
                // Example: FlangeR 40, DrumR 20 and cav 6.5 give a depth of 16.75 for A.
                // CavityRadius is then 23.25, the drum radius plus half the cavity.
                depth = end == "A" ? shape.FlangeR - shape.DrumR - cav / 2 : N(values, "s4.pB.c");
                clip.Mid = new CadVector2(shape.FlangeR * cs, shape.FlangeR * sn);
                clip.Dir = new CadVector2(-sn, cs);
                clip.Inward = new CadVector2(-cs, -sn);
                clip.T = clip.Angle;
                clip.CavityRadius = shape.FlangeR - depth;
            }
            clip.C = depth;
            // The keyhole is built twice from the same inputs: once at the outline sag tolerance
            // and once at the finer arc sag tolerance.
            clip.Keyhole = CableWinderClips.Keyhole(clip.Mid, clip.Dir, clip.Inward, w, cav, re, depth, CableWinderTemplateDefinition.OutlineSag);
            clip.KeyholeFine = CableWinderClips.Keyhole(clip.Mid, clip.Dir, clip.Inward, w, cav, re, depth, CableWinderTemplateDefinition.ArcSag);
            // HalfWidth, half the entry plus its edge round, is the footprint used by the edge-fit
            // and overlap checks.
            clip.HalfWidth = clip.Keyhole.HalfEntry + re;
            clip.Center = CableWinderMath.Add(clip.Mid, CableWinderMath.Mul(clip.Inward, depth));
            // The insertion path is derived from the coarse keyhole, the cable diameter and the
            // entry round.
            clip.Path = CableWinderClips.InsertPath(clip.Keyhole, d, re);
            if (clip.Lip < -Tol)
                col.Add("error", "C-WIND-CLIP-LIP", Phrase("C-WIND-CLIP-LIP", end, F(re), F(clip.Lip)), end + ".re", new([PK("p" + end + ".c")], end));
            if (flat)
            {
                var site = clip.SiteEdge;
                // The clip footprint must stay on its edge. On a 40-long edge with HalfWidth 5, S
                // = 16 reaches 21, past the half length of 20, and is reported.
                if (Math.Abs(clip.S) + clip.HalfWidth > site.Length / 2 + Tol)
                    col.Add("error", "C-WIND-CLIP-EDGE", Phrase("C-WIND-CLIP-EDGE", end, F(clip.HalfWidth), Fragment("site." + siteId), F(site.Length), F(clip.S)), posKey, new(null, end));
                if (!CableWinderMath.Inside(clip.Center, shape.LoopPoints))
                    col.Add("error", "C-WIND-CLIP-OUT", Phrase("C-WIND-CLIP-OUT", end), PK("p" + end + ".c"), new(null, end));
            }
            else if (clip.CavityRadius + clip.R > shape.FlangeR || clip.CavityRadius - clip.R < 0)
                col.Add("error", "C-WIND-CLIP-OUT", Phrase("C-WIND-CLIP-OUT", end), end == "B" ? "s4.pB.c" : "s4.Dd", new(null, end));
            // Only clips that reach here are spliced, measured for wall and checked for sharp
            // edges.
            clips.Add(clip);
            return clip;
        }
        var a = BuildClip("A");
        var b = BuildClip("B");
        // With no clips there is nothing to compare.
        if (a is null && b is null) { }
        else if (a is not null && b is not null && a.Site == b.Site)
        {
            // Two entries on one edge or flange keep at least the wall minimum between them.
            var gap = flat
                ? Math.Abs(a.T - b.T) - a.HalfWidth - b.HalfWidth
                : shape.FlangeR * Math.Abs(Math.IEEERemainder(a.Angle - b.Angle, 2 * Math.PI)) - a.HalfWidth - b.HalfWidth;
            // On a flange the angle difference is folded into [-π, π] first. Clips at 350° and 10°
            // are therefore 20° apart, an arc of about 13.96 on radius 40, before the half widths
            // are subtracted.
            if (gap < CableWinderTemplateDefinition.WallMinimum - Tol)
                col.Add("error", "C-WIND-CLIP-OVERLAP", Phrase(flat ? "C-WIND-CLIP-OVERLAP" : "C-WIND-CLIP-OVERLAP.2", F(gap)), PK(flat ? "pB.s" : "pB.ang"), new([PK(flat ? "pA.s" : "pA.ang")], "B"));
        }
        string idA = T(values, "A.id"), idB = T(values, "B.id");
        // Identical ids are an error only when both ends are on and the id is non-empty.
        if (B(values, "A.on") && B(values, "B.on") && idA.Length > 0 && idA == idB)
            col.Add("error", "C-WIND-CLIP-ID", Phrase("C-WIND-CLIP-ID", "B"), "B.id", new(null, "B"));
        if (clips.Count > 0 && clips.All(c => c.Type == "guide"))
            col.Add("info", "N-WIND-SIDE-INSERT", Phrases["N-WIND-SIDE-INSERT"], "A.type", new());

        // ---- the clips spliced into the outline, then the solid left around each cavity ----
        IReadOnlyList<CableWinderVertex>? loop = null;
        Dictionary<string, IReadOnlyList<CableWinderVertex>>? flanges = null;
        // Flat styles splice every clip into the single outline loop. The flange style builds a
        // "bot" and a "top" flange outline, each from the same clip list.
        if (flat) loop = CableWinderClips.SpliceFlat(shape.Loop!, clips);
        else
            flanges = new Dictionary<string, IReadOnlyList<CableWinderVertex>>(StringComparer.Ordinal)
            {
                ["bot"] = CableWinderClips.SpliceFlange(shape.FlangeR, shape.FlangeRound, clips, "bot"),
                ["top"] = CableWinderClips.SpliceFlange(shape.FlangeR, shape.FlangeRound, clips, "top"),
            };
        foreach (var clip in clips)
        {
            // The residual wall is measured against the outline or flange that now contains the
            // clip's own cut.
            clip.Wall = CableWinderClips.Residual(clip, flat ? loop! : flanges![clip.Site], !flat);
            // A negative wall means the cut breaks through, so it gets the second phrase variant;
            // both variants are errors below the wall minimum.
            if (clip.Wall.Value < CableWinderTemplateDefinition.WallMinimum - Tol)
                col.Add("error", "C-WIND-CLIP-WALL", Phrase(clip.Wall.Value < 0 ? "C-WIND-CLIP-WALL.2" : "C-WIND-CLIP-WALL", clip.End, Fragment(clip.Wall.SiteId), R(clip.Wall.Value, 2), F(CableWinderTemplateDefinition.WallMinimum)),
                    PK("p" + clip.End + (flat ? ".s" : ".ang")), new([PK("p" + clip.End + ".c")], clip.End));
        }
        // The geometry key is taken after splicing, so it reflects clip placement as well as the
        // bare shape.
        var geometryKey = GeometryKey(style, shape, loop, flanges, clips);

        // ---- sharp edges the wire presses on ----
        var sharp = new List<string>();
        // Each style has its own field for the edge the wire wraps over; it is also the field that
        // bend errors on the winding point to.
        var windEdge = style switch { "S01" => "s1.rw", "S02" => "s2.rf", "S03" => "s3.rt", _ => "s4.rr" };
        if (N(values, windEdge) < CableWinderTemplateDefinition.EdgeRoundMinimum - Tol) sharp.Add(Fragment("edge." + sk));
        foreach (var clip in clips)
        {
            if (clip.Re < CableWinderTemplateDefinition.EdgeRoundMinimumSmall - Tol) sharp.Add(Fragment("edge." + clip.End + ".re"));
            if (clip.Rce < CableWinderTemplateDefinition.EdgeRoundMinimumSmall - Tol) sharp.Add(Fragment("edge." + clip.End + ".rce"));
        }
        // All sharp edges go into one warning, joined by the list separator.
        if (sharp.Count > 0)
            col.Add("warn", "N-WIND-EDGE-SHARP", Phrase("N-WIND-EDGE-SHARP", string.Join(ListSeparator, sharp), F(CableWinderTemplateDefinition.EdgeRoundMinimumSmall)), windEdge, new());

        // ---- lanes and the winding path ----
        var lanes = CableWinderLanes.Create(style, shape, d, N(values, "g"), N(values, "me"), N(values, "mx"), b!, PK);
        foreach (var issue in lanes.Issues) col.Add("error", issue.Code, issue.Message, issue.Field, new(issue.Also));
        // Winding starts from the band end nearer clip A.
        var startHi = a is not null && (lanes.Axis switch
        {
            "x" => a.Center.X > 0,
            "y" => a.Center.Y > 0,
            "z" => a.Site == "top",
            _ => false,
        });
        // The issue count before Setup lets only the issues Setup adds be copied, so the Create
        // issues are not added twice.
        var created = lanes.Issues.Count;
        // Without a bend requirement, Setup receives 0.
        lanes.Setup(shape, a!, startHi, bend ?? 0, null);
        foreach (var issue in lanes.Issues.Skip(created))
            col.Add("error", issue.Code, issue.Message, issue.Field, new(issue.Also));
        (double, double)? cross = lanes.Axis == "cross" ? (lanes.Mirror.X, lanes.Mirror.Y) : null;
        // Lane errors or bad lengths still return the geometry and lanes, but with no path, so
        // Wound is false and the bend and storage checks do not run.
        if (lanes.Issues.Count > 0 || lengthBad) return Result(true, a, b, loop, flanges, lanes, null, startHi, cross, null, null, geometryKey);
        token.ThrowIfCancellationRequested();

        // The fill solver and the path checks share this context; a negative wound length is
        // clamped to 0.
        var g = new CableWinderPathContext
        {
            Lanes = lanes, Shape = shape, D = d, A = a, B = b, StartHi = startHi, Lw = Math.Max(0, lw),
            PosKey = PK, FitOn = fitOn, LengthField = lengthField,
        };
        // The collector's Add is passed as the issue sink, so solver and check issues land in the
        // same lists.
        CableWinderIssueSink add = col.Add;
        // The solver fills g.Path, and the path checks read it, so the order matters.
        CableWinderFillSolver.Solve(g, add, token);
        token.ThrowIfCancellationRequested();
        CableWinderPathChecks.Run(g, add);
        var path = g.Path;

        // ---- bends against the stated requirement ----
        if (bend is { } rq)
        {
            // The requirement's source, user-entered or otherwise, is named only in the
            // winding-bend message.
            var source = Fragment(bsrc == "user" ? "src.user" : "src.doc");
            // Each bend tighter than the requirement becomes one error, classified by its kind:
            // winding, lead path, or clip.
            foreach (var item in path.Bends.Where(x => x.R < rq - Tol))
            {
                if (item.Kind == "wind")
                    col.Add("error", "C-WIND-BEND-WIND", Phrase("C-WIND-BEND-WIND", Fragment(item.Where), R(item.R, 2), F(rq), source), windEdge == "s4.rr" ? "s4.Dd" : windEdge, new(["Rb"], null, null, rq - item.R, item.R, item.Key));
                else if (item.Kind == "path")
                    col.Add("error", "C-WIND-BEND-PATH", Phrase("C-WIND-BEND-PATH", Fragment(item.Where), R(item.R, 2), F(rq)), "Rb", new(null, item.Key == "leadIn" ? "A" : "B", null, rq - item.R, item.R, item.Key));
                else
                {
                    // A clip bend is attributed to A only when its key is "clipA"; any other key
                    // goes to B.
                    var end = item.Key == "clipA" ? "A" : "B";
                    var clip = end == "A" ? a! : b!;
                    // The message quotes half the site thickness plus half the cable diameter as a
                    // reference radius.
                    col.Add("error", "C-WIND-BEND-CLIP", Phrase("C-WIND-BEND-CLIP", end, R(item.R, 2), F(rq), R(clip.SiteThickness / 2 + d / 2, 2)), end + ".rce", new(["Rb"], end, null, rq - item.R, item.R, item.Key));
                }
            }
        }
        else if (path.MinBend is { } min)
            col.Add("info", "N-WIND-BEND-UNKNOWN", Phrase("N-WIND-BEND-UNKNOWN", R(min.R, 2), Fragment(min.Where)), "bsrc", new());

        // ---- what hangs off each end ----
        foreach (var clip in clips)
        {
            // Each clip's free tail is the reserve length at its own end: LA for A, LB for B.
            var reserve = clip.End == "A" ? la : lb;
            // A quarter turn around the clip's turn radius; a radius of 10 needs about 15.7 of
            // tail.
            var turn = 0.5 * Math.PI * clip.TurnRadius(d);
            if (reserve < turn - Tol)
                col.Add("info", "N-WIND-TAIL-SHORT", Phrase("N-WIND-TAIL-SHORT", clip.End, F(reserve), R(turn, 1)), clip.End == "A" ? "LA" : "LB", new(null, clip.End));
            var j = "j" + clip.End;
            // A rigid connector needs the clip depth plus the turn radius. A shorter tail is only
            // noted, not treated as an error.
            var outLength = clip.C + clip.TurnRadius(d);
            if (B(values, j + ".on") && reserve < outLength - Tol)
                col.Add("info", "N-WIND-CONN-RIGID", Phrase("N-WIND-CONN-RIGID", clip.End, F(reserve), R(outLength, 1),
                    F(N(values, j + ".w")) + "×" + F(N(values, j + ".h")) + "×" + F(N(values, j + ".l"))), clip.End == "A" ? "LA" : "LB", new(null, clip.End));
        }

        // ---- the wound package against the storage space ----
        double[]? package = null;
        // The package comes from the path's bounding box as width, depth and height; without one,
        // the bare envelope stands in below.
        if (path.PackageBox is { } box)
            package = [box.Extent2.X - box.Extent1.X, box.Extent2.Y - box.Extent1.Y, box.Extent2.Z - box.Extent1.Z];
        bool? storeOk = null;
        if (B(values, "st.on"))
        {
            // The package may be turned any way, so sorted sizes are compared.
            var have = (package ?? shape.Envelope).OrderBy(v => v).ToArray();
            var room = new[] { N(values, "st.w"), N(values, "st.l"), N(values, "st.h") }.OrderBy(v => v).ToArray();
            // Sorting lets the package turn freely. A 30×80×50 package sorts to 30, 50, 80 and
            // fits a 90×40×60 space, which sorts to 40, 60, 90.
            storeOk = have.Zip(room).All(p => p.First <= p.Second + Tol);
            // storeOk stays null when the storage check is off, so the model can tell "not
            // checked" from "does not fit".
            if (storeOk == false)
                col.Add("error", "C-WIND-STORE-OVER", Phrase("C-WIND-STORE-OVER", string.Join("×", (package ?? shape.Envelope).Select(v => R(v, 1))),
                    string.Join("×", StoreKeys.Select(k => F(N(values, k))))), "st.w", new(["st.l", "st.h"]));
        }
        return Result(true, a, b, loop, flanges, lanes, path, startHi, cross, package, storeOk, geometryKey);
    }
}
