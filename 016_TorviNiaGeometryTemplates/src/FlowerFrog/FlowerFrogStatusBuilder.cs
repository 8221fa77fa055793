/*
 * Fills the model's status object with one classified cell per preview topic: geometry, holes,
 * support, fit, stem, path, manufacturing and real-world records. Each cell gets a key, a class
 * (ok, partial, bad, unknown, off, na, record or unverified), a message, and sometimes a limit
 * text and a short note. Every input comes from the already computed model. When the model is not
 * drawable, the holes, support, fit, stem and manufacturing cells report unknown. Two local
 * helpers scan the model's error list by code, so the list's order decides which error heads are
 * shown first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.FlowerFrog
{
    // 预览的各格状态。只读模型的结论。
    // 文案走 FlowerFrogParameterResolver.Phrase，这里只做分类。
    internal static class FlowerFrogStatusBuilder
    {
        public static void Build(FlowerFrogModel model, IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // Build writes through this status object and returns nothing.
            FlowerFrogStatus s = model.Status;
            var errs = model.Errors.ToList();
            bool geoErr = model.GeometryFieldError;
            FlowerFrogPlate p = model.Plate;
            // Joins the heads of the first n errors whose Proto is in codes, in error-list order,
            // with a full-width semicolon. With three matching errors and n = 2, only the first
            // two heads appear, and no match gives an empty string.
            string codeNames(int n, params string[] codes) =>
                string.Join("；", errs.Where(i => codes.Contains(i.Proto)).Select(i => i.Head).Take(n));
            bool has(params string[] codes) =>
                errs.Any(i => codes.Contains(i.Proto));

            if (!model.Drawable)
            {
                // If the geometry-field flag is set, the field phrase wins. Otherwise up to two
                // shape-error heads are shown, or the generic bad phrase when none of those codes
                // is present. The `is var g` pattern captures the joined text so its length can be
                // tested inline.
                s.Set("geom", "bad", !geoErr ? codeNames(2, new[] { "plateR","chamferDeep","ringR","ringSolid","ringOut","ringEdge" }) is var g && g.Length > 0 ? g : FlowerFrogParameterResolver.Phrase("st.geom.bad") : FlowerFrogParameterResolver.Phrase("st.geom.field"));
            }
            else if (has("meshOpen", "disconnected", "meshInvalid"))
            {
                // Mesh errors are only examined once the model is drawable.
                s.Set("geom", "bad", codeNames(2, new[] { "meshOpen", "disconnected", "meshInvalid" }));
            }
            else
            {
                // Only warn-level thinPlate or ringThin entries count here. Any of them turn the
                // cell partial and are appended after the base phrase, so two warnings give
                // "base；head1；head2".
                var warns = model.Entries.Where(i => i.Level == "warn" && (i.Proto == "thinPlate" || i.Proto == "ringThin")).Select(i => i.Head).ToList();
                string m = FlowerFrogParameterResolver.Phrase(p.RingOn ? "st.geom.okRing" : "st.geom.okNoRing");
                if (warns.Count > 0)
                {
                    m += "；" + string.Join("；", warns);
                }
                s.Set("geom", warns.Count > 0 ? "partial" : "ok", m);
            }

            // Any of these nine codes makes the holes cell bad, showing at most three heads.
            string[] holeCodes = new[] { "holesZero", "holeEdge", "edgeWeb", "holeOverlap", "holeTouch", "holeWeb", "holeRing", "zoneCross", "holeRim" };
            if (!model.Drawable)
            {
                s.Set("holes", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }
            else if (has(holeCodes))
            {
                s.Set("holes", "bad", codeNames(3, holeCodes));
            }
            else
            {
                IReadOnlyList<FlowerFrogHole> holes = p.Holes;
                // Hole checks are split by Kind, and the smallest gap of each kind is rounded to
                // three places. An em dash is shown when a kind has no checks.
                var webGaps = model.HoleChecks.Where(x => x.Kind == "web").Select(x => x.Gap).ToList();
                var edgeGaps = model.HoleChecks.Where(x => x.Kind == "edge").Select(x => x.Gap).ToList();
                string gapWeb = webGaps.Count > 0 ? FlowerFrogParameterResolver.R(webGaps.Min(), 3) : "—";
                string gapEdge = edgeGaps.Count > 0 ? FlowerFrogParameterResolver.R(edgeGaps.Min(), 3) : "—";
                string extra;
                if (p.ZoneRadius != null || p.ZoneSplit != null)
                {
                    // When both are set, ZoneRadius takes precedence over ZoneSplit: radius counts
                    // center and outer holes, split counts left and right. The zone phrase is then
                    // passed as an argument into the holes phrase.
                    extra = p.ZoneRadius != null
                        ? FlowerFrogParameterResolver.Phrase("st.zoneR", holes.Count(x => x.Zone == "center"), holes.Count(x => x.Zone == "outer"))
                        : FlowerFrogParameterResolver.Phrase("st.zoneS", holes.Count(x => x.Zone == "left"), holes.Count(x => x.Zone == "right"));
                    extra = FlowerFrogParameterResolver.Phrase(p.ChamferOn ? "st.holesZ.ch" : "st.holesZ", holes.Count, extra, gapWeb, gapEdge);
                }
                else
                {
                    extra = FlowerFrogParameterResolver.Phrase(p.ChamferOn ? "st.holes.ch" : "st.holes", holes.Count, gapWeb, gapEdge);
                }
                if (model.ZoneUnknown)
                {
                    extra += "；" + FlowerFrogParameterResolver.Phrase("st.zoneUnk");
                }
                // An unknown zone turns the cell partial and appends a note.
                s.Set("holes", model.ZoneUnknown ? "partial" : "ok", extra);
            }

            FlowerFrogSupport support = model.Support;
            if (!model.Drawable)
            {
                s.Set("support", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }
            else if (support.State == "off")
            {
                s.Set("support", "off", FlowerFrogParameterResolver.Phrase("st.sup.off"));
            }
            else if (support.State == "unknown")
            {
                s.Set("support", "unknown", support.Why);
            }
            else if (support.State == "ok" && support.HoleRim == 0)
            {
                s.Set("support", "ok", FlowerFrogParameterResolver.Phrase("st.sup.ok", FlowerFrogParameterResolver.R(support.Width, 3), FlowerFrogParameterResolver.R(support.Wall, 3), FlowerFrogParameterResolver.R(support.Cover, 3)));
            }
            else
            {
                // The model's Why text is preferred; otherwise up to two holeRim error heads are
                // used. Fall or side states add the unseated note, line adds the line note, and
                // the limit argument stays empty.
                string codes = support.Why.Length > 0 ? support.Why : codeNames(2, "holeRim");
                bool bad = support.State == "fall" || support.State == "side";
                s.Set("support", "bad", codes, "", bad ? FlowerFrogParameterResolver.Phrase("word.unseated") : (support.State == "line" ? FlowerFrogParameterResolver.Phrase("word.line") : ""));
            }

            FlowerFrogFit fit = model.Fit;
            if (!model.Drawable)
            {
                s.Set("fit", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }
            else if (fit.State == "na")
            {
                s.Set("fit", "na", fit.Why.Length > 0 ? fit.Why : FlowerFrogParameterResolver.Phrase("fit.na"));
            }
            else if (fit.State == "off")
            {
                s.Set("fit", "off", FlowerFrogParameterResolver.Phrase("st.fit.off"));
            }
            else if (fit.State == "unknown")
            {
                s.Set("fit", "unknown", fit.Why);
            }
            else if (fit.Regime == "off")
            {
                s.Set("fit", "bad", fit.Why, "", FlowerFrogParameterResolver.Phrase("word.unseated"));
            }
            else
            {
                // Clear maps to ok, near or touch to partial, and anything else, hit included, to
                // bad.
                string cls = fit.State switch { "clear" => "ok", "near" or "touch" => "partial", _ => "bad" };
                string detail = FlowerFrogParameterResolver.Phrase(fit.State == "hit" ? "st.fitHit" : (fit.State == "touch" ? "st.fitTouch" : "st.fit"), FlowerFrogParameterResolver.G(fit.Gap));
                if (fit.DepthUnknown.Length > 0)
                {
                    detail += "；" + FlowerFrogParameterResolver.Phrase("st.fitDepth", fit.DepthUnknown);
                }
                // Unknown depth downgrades ok to partial and adds the depth limit text, but never
                // lifts a bad result.
                if (fit.DepthUnknown.Length > 0 && cls == "ok")
                {
                    cls = "partial";
                }
                s.Set("fit", cls, detail, fit.DepthUnknown.Length > 0 ? FlowerFrogParameterResolver.Phrase("lim.fitDepth") : "", fit.State == "touch" ? FlowerFrogParameterResolver.Phrase("word.touch") : (fit.State == "near" ? FlowerFrogParameterResolver.Phrase("word.near") : ""));
            }

            FlowerFrogStemCheck stem = model.Stem;
            if (!model.Drawable)
            {
                s.Set("stem", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }
            else if (stem.State == "off")
            {
                s.Set("stem", "off", FlowerFrogParameterResolver.Phrase("st.stem.off"));
            }
            else if (stem.State == "unknown")
            {
                s.Set("stem", "unknown", stem.Why);
            }
            else
            {
                // States not named here map to ok. The unk note depends on whether stem.Unknown is
                // positive.
                string cls = stem.State switch { "hit" => "bad", "unk" or "touch" or "near" => "partial", _ => "ok" };
                string note = stem.State switch
                {
                    "touch" => FlowerFrogParameterResolver.Phrase("word.touch"),
                    "near" => FlowerFrogParameterResolver.Phrase("word.near"),
                    "unk" => FlowerFrogParameterResolver.Phrase(stem.Unknown > 0 ? "word.stemUnk" : "word.stemOff"),
                    _ => ""
                };
                // Each reference is shown by the last segment of its name. Off references use
                // their own phrase without a gap, while the others add a state phrase and the
                // short gap from GapShort.
                string parts = string.Join(FlowerFrogParameterResolver.Phrase("st.itemSep"), stem.Refs.Select(r =>
                {
                    string name = LastPart(r.Name);
                    if (r.State == "off")
                    {
                        return FlowerFrogParameterResolver.Phrase("st.siOff", name);
                    }
                    return FlowerFrogParameterResolver.Phrase(r.State switch { "hit" => "st.siHit", "unk" => "st.siUnk", "touch" => "st.siTouch", _ => "st.si" }, name, FlowerFrogChecks.GapShort(r));
                }));
                s.Set("stem", cls, FlowerFrogParameterResolver.Phrase("st.stem", stem.Hole.Name, parts), "", note);
            }

            // This cell depends on whether a path exists, not on Drawable.
            if (model.Path != null)
            {
                FlowerFrogPathView pv = model.PathView;
                // Hit maps to bad, ok to ok, off to off and unk to unknown; any other state, such
                // as touch or partial, maps to partial.
                string cls = pv.State switch { "hit" => "bad", "ok" => "ok", "off" => "off", "unk" => "unknown", _ => "partial" };
                string note = pv.State switch
                {
                    "touch" => FlowerFrogParameterResolver.Phrase("word.touch"),
                    "partial" => FlowerFrogParameterResolver.Phrase("word.pathPartial"),
                    "unk" => FlowerFrogParameterResolver.Phrase("word.pathUnk"),
                    "off" => FlowerFrogParameterResolver.Phrase("word.pathOff"),
                    "hit" when pv.Unknown + pv.Off > 0 => FlowerFrogParameterResolver.Phrase("word.pathHitMore"),
                    _ => ""
                };
                s.Set("path", cls, pv.Summary, pv.Limit, note);
            }
            else
            {
                s.Set("path", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }

            // The manufacturing cell needs both a drawable model and a body member; if either is
            // missing, it reports unknown.
            FlowerFrogMember body = model.Drawable ? model.Member("body") : null;
            if (body != null)
            {
                // Comparing with true makes a null DeviceFits count as not fitting, so the cell
                // becomes bad.
                bool fits = model.DeviceFits == true;
                string pose = FlowerFrogParameterResolver.Phrase("pose." + body.Pose);
                s.Set("mfg", fits ? "ok" : "bad", FlowerFrogParameterResolver.Phrase(fits ? "st.mfg.ok" : "st.mfg.bad", model.Device.Name, pose, FlowerFrogParameterResolver.R(body.Rotation, 1), FlowerFrogParameterResolver.Size(body.PrintSize)));
            }
            else
            {
                s.Set("mfg", "unknown", FlowerFrogParameterResolver.Phrase("st.noSolid"));
            }

            IReadOnlyDictionary<string, FlowerFrogEvidence> rec = model.Records;
            // The cell is record if any evidence is in the record state, otherwise unverified.
            // Items follow EvidenceKinds order and skip kinds that have no record.
            s.Set("real", rec.Values.Any(x => x.State == "record") ? "record" : "unverified", string.Join("；", FlowerFrogTemplateDefinition.EvidenceKinds.Where(rec.ContainsKey).Select(k => FlowerFrogParameterResolver.Phrase("st.realItem", FlowerFrogTemplateDefinition.RecordName(k), FlowerFrogParameterResolver.RecordLabel(rec[k], false)))));
        }

        /// <summary>
        /// Returns the text after the last " ↔ " separator, which is three characters long, or the
        /// whole name if there is none. For example, "a ↔ b ↔ c" gives "c".
        /// </summary>
        private static string LastPart(string name)
        {
            int i = name.LastIndexOf(" ↔ ", StringComparison.Ordinal);
            return i < 0 ? name : name.Substring(i + 3);
        }
    }
}
