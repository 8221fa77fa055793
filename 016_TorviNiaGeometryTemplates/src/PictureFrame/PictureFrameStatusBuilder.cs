/*
 * Fills the model's status object with one layer per checklist area: geometry, fit, hold, path,
 * mount, manufacturing and real-world records. Each layer carries a tone, a message, a tail word
 * and a limit. Tones come from matching error prototypes in model.Errors against three code sets,
 * and from state strings already held on the model. Messages are resolver phrases built with its
 * rounding helpers. When the model is not drawable or has no dimensions, the five solid-dependent
 * layers are set to "unknown", and only the geometry and records layers carry real content.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>Builds the status checklist layers from the model.</summary>
public static class PictureFrameStatusBuilder
{
    /// <summary>
    /// Error prototypes that mark the geometry layer bad; the ordinal comparer makes matching exact
    /// and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Geo = new(StringComparer.Ordinal)
    {
        "outerR", "windowNone", "windowR", "windowOut", "pocketNone", "wallBreak", "wallThin", "backNone",
        "rearClosed", "railWide", "tongueNone", "tongueShort", "fastBreak", "fastThin", "nutTop", "holeShort",
        "keyOut", "keyThin", "keyDeep", "keyPocketW", "footLine", "footWide", "baseFloor", "meshOpen",
        "disconnected", "meshInvalid", "shoulderNone"
    };

    /// <summary>
    /// Any error whose prototype is in this set turns the fit layer bad, and its heads become the
    /// message.
    /// </summary>
    private static readonly HashSet<string> FitCodes = new(StringComparer.Ordinal)
    {
        "photoFit", "photoCorner", "stackDeep", "pmFit",
        "pmCorner", "pmStack", "svFit", "backLat", "backAx", "backTop", "ribOff", "ribWide", "ribLow"
    };

    /// <summary>
    /// Any error whose prototype is in this set turns the hold layer bad.
    /// </summary>
    private static readonly HashSet<string> HoldCodes = new(StringComparer.Ordinal)
    {
        "maskNone", "pmMaskNone", "svMaskNone", "shoulderLow", "rearLow", "tongueFit",
        "hwShank", "hwHead", "hwCb", "hwNutW", "hwNutH", "hwNutD", "hwNutRot", "hwEngage", "hwBottom", "hwTool", "guardOpen"
    };

    /// <summary>
    /// Record keys reported in the real layer, in this order; "ck" is appended separately at the
    /// end.
    /// </summary>
    private static readonly string[] RealKinds = { "pr", "as", "ev" };

    /// <summary>
    /// Throws ArgumentNullException for either null argument, copies Use, then overwrites each
    /// layer key on model.Status through Set.
    /// </summary>
    public static void Build(PictureFrameModel model, IReadOnlySet<string> fieldErrors)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(fieldErrors);
        var st = model.Status;
        st.Use = model.Use;
        // Errors are materialized once so the repeated Any and Where queries below all read the
        // same list.
        var errs = model.Errors.ToList();
        // A range error that depends on "geo" replaces the listed geometry heads with a single
        // generic field phrase.
        var fieldGeo = errs.Any(i => i.Proto == "range" && i.Dependency == "geo");
        bool Any(HashSet<string> set) => errs.Any(i => set.Contains(i.Proto));
        // Joins the heads of the first n matching errors, in error order, with "；". For example,
        // three Geo errors with n = 2 keep the first two heads. It yields an empty string when
        // nothing matches.
        string Msgs(HashSet<string> set, int n = 2) => string.Join("；", errs.Where(i => set.Contains(i.Proto))
            .Select(i => i.Head).Take(n));
        // Maps a record key to its phrase, e.g. "pr" to "realKind.pr".
        static string Nm(string cu) => PictureFrameParameterResolver.Phrase("realKind." + cu);
        var g = model.Dims;

        // There are three geometry outcomes. A model that is not drawable is bad, using the field
        // phrase or up to two Geo heads, and falling back to "st.geom.bad" when that text is
        // empty. A drawable model with no Geo errors is ok or partial. A drawable model with Geo
        // errors is bad, with up to three heads.
        if (!model.Drawable)
        {
            var gm = fieldGeo ? PictureFrameParameterResolver.Phrase("st.geom.field") : Msgs(Geo, 2);
            st.Set("geom", new PictureFrameStatusLayer("bad", gm.Length > 0 ? gm : PictureFrameParameterResolver.Phrase("st.geom.bad"), "", ""));
        }
        else if (!Any(Geo))
        {
            // The "is … or …" pattern binds to Proto, so only warn-level entries with one of these
            // three prototypes downgrade the layer to partial.
            var issues = model.Entries.Where(i => i.Level == "warn" && i.Proto is "thinLip" or "thinBack" or "railOverOpen").ToList();
            var msg = PictureFrameParameterResolver.Phrase("st.geom.ok",model.Members.Count,string.Join("、", model.Members.Select(r => PictureFrameTemplateDefinition.RoleName(r, model.Style))),
                PictureFrameParameterResolver.R(0.8, 4));
            if (issues.Count > 0)
            {
                msg += "；" + string.Join("；", issues.Select(i => i.Head));
            }

            st.Set("geom", new PictureFrameStatusLayer(issues.Count > 0 ? "partial" : "ok", msg, "", ""));
        }
        else
        {
            st.Set("geom", new PictureFrameStatusLayer("bad", Msgs(Geo, 3), "", ""));
        }

        // Fit, path, mount and mfg all read Dims, so a missing Dims blocks them just as an
        // undrawable model does.
        if (!model.Drawable || g == null)
        {
            foreach (var k in new[] { "fit", "hold", "path", "mount", "mfg" })
            {
                st.Set(k, new PictureFrameStatusLayer("unknown", PictureFrameParameterResolver.Phrase("st.noSolid"), "", ""));
            }
        }
        else
        {
            var fit = model.Fit;
            var pm = model.FitPm;
            if (Any(FitCodes))
            {
                st.Set("fit", new PictureFrameStatusLayer("bad", Msgs(FitCodes, 3), "", ""));
            }
            else
            {
                // The fit is unknown when any fit item is "unk", when the mount fit is unknown, or
                // when an entry reports a part, unknown or thickness problem for the mount or
                // backing.
                var unk = fit.Any(x => x.State == "unk") || pm == "unknown" || model.Entries.Any(i =>
                    i.Proto is "pmPart" or "svUnknown" or "svThk");
                var touch = fit.Any(x => x.State == "touch");
                // The off wording appears only when nothing is unknown or touching, and unknown
                // outranks touch. Example: pm "off" with a touching item gives the touch tail and
                // a partial tone.
                var tail = pm == "off" && !unk && !touch ? PictureFrameParameterResolver.Phrase("word.fitPmOff")
                    : unk ? PictureFrameParameterResolver.Phrase("word.fitUnk")
                    : touch ? PictureFrameParameterResolver.Phrase("word.fitTouch") : "";
                // May be null when no designed stack item exists; G then receives null.
                var st2 = fit.FirstOrDefault(x => x.K == "stack" && x.Src == "design");
                var ref2 = model.References;
                var msg = PictureFrameParameterResolver.Phrase("st.fit",
                    PictureFrameParameterResolver.R(g.W), PictureFrameParameterResolver.R(g.H),
                    PictureFrameParameterResolver.R(g.T), PictureFrameParameterResolver.R(g.Sw, 3), PictureFrameParameterResolver.R(g.Sh, 3), PictureFrameParameterResolver.R(g.Sd, 3),
                    PictureFrameParameterResolver.R(g.Cx, 3), PictureFrameParameterResolver.R(g.Cy, 3), PictureFrameParameterResolver.G(st2?.G), PictureFrameParameterResolver.R(g.Bw, 3), PictureFrameParameterResolver.R(g.Bh, 3),
                    PictureFrameParameterResolver.R(g.Tb), PictureFrameParameterResolver.Phrase(pm == "off" ? "st.pmOff" : pm == "unknown" ? "st.pmUnk" : "st.pmOk"),
                    PictureFrameParameterResolver.Phrase(ref2.Sv.Use ? (ref2.Sv.Ok ? "st.svOn" : "st.svUnk") : "st.svOff"));
                st.Set("fit", new PictureFrameStatusLayer(unk || touch || pm == "off" ? "partial" : "ok", msg, tail, ""));
            }

            var fast = model.Fast;
            var holdItems = model.Hold;
            if (Any(HoldCodes))
            {
                st.Set("hold", new PictureFrameStatusLayer("bad", Msgs(HoldCodes, 3), "", ""));
            }
            else
            {
                // Hold items at "low" or "unk" make the layer partial, and so does any fastener
                // state other than "ok".
                var loose = holdItems.Any(x => x.State is "low" or "unk");
                var fastLoose = fast.State != "ok";
                var zm = model.Cover;
                // A rotation above 1e-9 rad switches to the rotated-coverage phrase, with the
                // angle shown in degrees, e.g. 0.5236 rad gives about 30.
                var cov = zm.PhiMax > 1e-9
                    ? PictureFrameParameterResolver.Phrase("st.holdCovRot", PictureFrameParameterResolver.G(zm.Min), PictureFrameParameterResolver.G(zm.MinT), PictureFrameParameterResolver.R(zm.PhiMax * 180 / Math.PI, 3), PictureFrameParameterResolver.G(zm.MinR))
                    : PictureFrameParameterResolver.Phrase("st.holdCov", PictureFrameParameterResolver.G(zm.Min), PictureFrameParameterResolver.G(zm.MinT));
                // First throws InvalidOperationException unless Hold contains both a "shoulder"
                // item and a "rear" item.
                var msg = PictureFrameParameterResolver.Phrase("st.hold", cov, PictureFrameParameterResolver.G(holdItems.First(x => x.K == "shoulder").G),
                    PictureFrameParameterResolver.G(holdItems.First(x => x.K == "rear").G), PictureFrameParameterResolver.Phrase("fastSt." + fast.State));
                // A fastener tail takes priority; the low-hold wording appears only when the
                // fastener state is none of off, unknown or partial.
                var tail = fast.State switch
                {
                    "off" => PictureFrameParameterResolver.Phrase("word.holdFastOff"),
                    "unknown" => PictureFrameParameterResolver.Phrase("word.holdFastUnk"),
                    "partial" => PictureFrameParameterResolver.Phrase("word.holdFastPart"),
                    _ => loose ? PictureFrameParameterResolver.Phrase("word.holdLow") : ""
                };
                st.Set("hold", new PictureFrameStatusLayer(loose || fastLoose ? "partial" : "ok", msg, tail, ""));
            }

            var pw = model.PathView;
            var pWord = pw.State switch
            {
                "touch" => PictureFrameParameterResolver.Phrase("word.touch"),
                "partial" => PictureFrameParameterResolver.Phrase("word.pathPartial"),
                "unk" => PictureFrameParameterResolver.Phrase("word.pathUnk"),
                _ => ""
            };
            // The tone maps "hit" to bad, "ok" to ok and "unk" to unknown; every other state,
            // touch included, becomes partial. Limit is passed through as the layer's fourth
            // field.
            st.Set("path", new PictureFrameStatusLayer(pw.State == "hit" ? "bad" : pw.State == "ok" ? "ok" : pw.State == "unk" ? "unknown" : "partial", pw.Summary, pWord, pw.Limit));

            var mv = model.Mount;
            // Mount states outside the four known ones are shown as partial.
            var mTone = mv.State switch
            {
                "bad" => "bad",
                "ok" => "ok",
                "off" => "off",
                "unknown" => "unknown",
                _ => "partial"
            };
            if (g.Desk)
            {
                var c = mv.Contact;
                // The contact area is rounded to whole units. An unrecognized contact kind falls
                // back to the line-contact phrase.
                var cWord = c.Kind switch
                {
                    "full" => PictureFrameParameterResolver.Phrase("st.contactFull", PictureFrameParameterResolver.R(mv.Contact.Area, 0)),
                    "feet" => PictureFrameParameterResolver.Phrase("st.contactFeet", PictureFrameParameterResolver.R(mv.Contact.Area, 0)),
                    "lifted" => PictureFrameParameterResolver.Phrase("st.contactLifted"),
                    _ => PictureFrameParameterResolver.Phrase("st.contactLine")
                };
                var msg = PictureFrameParameterResolver.Phrase("st.desk",
                    PictureFrameParameterResolver.R(mv.Depth.Near), PictureFrameParameterResolver.R(mv.Depth.Far),
                    PictureFrameParameterResolver.R(g.Th, 1), PictureFrameParameterResolver.R(mv.Tilt.Near),
                    PictureFrameParameterResolver.R(mv.Tilt.Far),
                    cWord, mv.Centre.Why);
                // A mount judged ok whose centre is unknown is downgraded to partial and gets an
                // explanatory tail.
                var unk = mv.State == "ok" && !mv.CentreKnown;
                st.Set("mount", new PictureFrameStatusLayer(unk ? "partial" : mTone, msg,
                    unk ? PictureFrameParameterResolver.Phrase("word.deskCgUnk") : "", ""));
            }
            else
            {
                // Off and unknown mounts show their own reason verbatim. Otherwise a missing Cover
                // prints "—", and any wall state other than ok or off reads as a hit.
                var msg = mv.State is "off" or "unknown"
                    ? mv.Why
                    : PictureFrameParameterResolver.Phrase("st.wall", PictureFrameParameterResolver.R(g.Ksx), mv.Cover is { } cv ? PictureFrameParameterResolver.Phrase("st.wallCover", PictureFrameParameterResolver.G(cv.A), PictureFrameParameterResolver.G(cv.B)) : "—", PictureFrameParameterResolver.Phrase(mv.WallState == "ok" ? "st.wallOk" : mv.WallState == "off" ? "st.wallOff" : "st.wallHit"));
                st.Set("mount", new PictureFrameStatusLayer(mTone, msg, "", ""));
            }

            var dv = model.Device;
            // Members whose print size the device cannot take; any such member sets the tone to
            // "out" and is named in the message.
            var msBad = model.Members.Where(r => !dv.Fits(model.PrintSize(r))).ToList();
            // Lists every member with its print dimensions, each rounded to one decimal and joined
            // by "×".
            var msZone = string.Join("；", model.Members.Select(r => PictureFrameParameterResolver.Phrase("st.mfgItem", PictureFrameTemplateDefinition.RoleName(r, model.Style),
                string.Join("×", model.PrintSize(r).Select(x => PictureFrameParameterResolver.R(x, 1))))));
            var msg2 = msBad.Count > 0
                ? PictureFrameParameterResolver.Phrase("st.mfgBad", dv.Name, msZone, string.Join("、", msBad.Select(r => PictureFrameTemplateDefinition.RoleName(r, model.Style))))
                : PictureFrameParameterResolver.Phrase("st.mfgOk", dv.Name, msZone);
            st.Set("mfg", new PictureFrameStatusLayer(msBad.Count > 0 ? "out" : "ok", msg2, "", ""));
        }

        // Keeps RealKinds order and drops keys that have no record.
        var recK = RealKinds.Where(model.Records.ContainsKey).ToList();
        var recs = recK.Where(k => model.Records[k].State == "record").ToList();
        // Lists stale keys first, then incomplete ones.
        var stale = recK.Where(k => model.Records[k].State == "stale")
            .Concat(recK.Where(k => model.Records[k].State == "incomplete")).ToList();
        var rTail = "";
        // Example: "pr" recorded, "as" stale and "ev" absent. Then recK is [pr, as], the tail
        // names pr as recorded, as as pending, and then as again as stale, because pending covers
        // every present key that is not recorded.
        if (recs.Count > 0)
        {
            rTail = PictureFrameParameterResolver.Phrase("word.realRec", string.Join("、", recs.Select(Nm)));
            if (recs.Count < recK.Count)
            {
                rTail += PictureFrameParameterResolver.Phrase("word.realPending", string.Join("、", recK.Where(k => !recs.Contains(k)).Select(Nm)));
            }
            if (stale.Count > 0)
            {
                rTail += "；" + PictureFrameParameterResolver.Phrase("word.realStale", string.Join("、", stale.Select(Nm)));
            }
        }
        else if (stale.Count > 0)
        {
            rTail = PictureFrameParameterResolver.Phrase("word.realStaleOnly", string.Join("、", stale.Select(Nm)));
        }

        // Adds one group per present key. The "ck" phrase is appended directly, with no "；"
        // separator.
        var detail = string.Join("；", recK.Select(k => PictureFrameParameterResolver.Phrase("ev.group", PictureFrameTemplateDefinition.RecordName(k), PictureFrameParameterResolver.RecordLabel(model.Records[k], false))));
        if (model.Records.TryGetValue("ck", out var ck))
        {
            detail += PictureFrameParameterResolver.Phrase("st.realCk", PictureFrameParameterResolver.RecordLabel(ck, false));
        }
        // The tone is record if any kind is recorded, partial if any is stale or incomplete, and
        // otherwise unverified, which includes the case where no keys are present.
        st.Set("real", new PictureFrameStatusLayer(recs.Count > 0 ? "record" : stale.Count > 0 ? "partial" : "unverified", detail, rTail, ""));
    }
}
