/*
 * Turns a holiday pendant model's issues, hole, connection and fit checks, path view, device fit
 * and evidence records into a status entry for each of the layers "geom", "struct", "fit", "path",
 * "mfg" and "real", and renders those entries as text. Build writes a state into Status.Value, a
 * reason into Why, and optionally a short label into Word and a limit note into Lim. Word, Text,
 * Line and CheckSummary only read those dictionaries. Issue codes are sorted into geometry or
 * structure by two full-string regexes, and Tag maps a single issue code to a phrase key.
 */
using System.Text.RegularExpressions;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public static partial class HolidayPendantStatusBuilder
{
    /// <summary>
    /// Any error-level issue whose Proto matches this whole list makes "geom" bad. The svg branch
    /// allows only letters after "svg", so dotted codes such as "svg.x" never match here; those are
    /// handled as skip warnings in Build.
    /// </summary>
    [GeneratedRegex("^(range|bridgeList|bodyW|bodyR|ringW|snowSolid|snowRc|snowOv|roleBad|shape|svg[A-Za-z]*|glyph|empty|meshOpen|meshInvalid|tplUnknown|geoRule|bridgeZero)$")]
    private static partial Regex GeometryCodes();

    /// <summary>
    /// Error codes that make "struct" bad. They are only consulted when the model is drawable.
    /// </summary>
    [GeneratedRegex("^(island|solidMismatch|holeOut|holeOpen|holeEdge|bridgeLoose|spokeLoose|neckThin|spokeThin|engraveDeep|floorThin|embossFloat|contentHole)$")]
    private static partial Regex StructureCodes();

    public static bool IsGeometryCode(string proto) => GeometryCodes().IsMatch(proto);
    public static bool IsStructureCode(string proto) => StructureCodes().IsMatch(proto);

    /// <summary>
    /// Keeps the headline of a message, meaning the text before the first full-width colon. For
    /// example, "A：B" gives "A", and a message with no colon is returned whole.
    /// </summary>
    private static string First(string message)
    {
        var index = message.IndexOf('：');
        return index >= 0 ? message.Substring(0, index) : message;
    }

    /// <summary>
    /// Refreshes the evidence records first and then fills every layer in a fixed order. The "real"
    /// layer is computed whether or not the model is drawable.
    /// </summary>
    public static void Build(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var values = model.Values;
        var facts = model.Facts;
        // The "real" section below indexes Evidence by "pr", "as", "ev" and "ck", so it relies on
        // this loop having stored those kinds.
        foreach (var kind in HolidayPendantTemplateDefinition.EvidenceKinds)
        {
            model.Evidence[kind] = HolidayPendantParameterResolver.RecordState(
                values,
                facts,
                kind,
                model.Raw,
                null);
        }

        var status = model.Status;
        // Only error-level issues can make a layer bad. Warnings at most make it partial.
        var errs = model.Issues.Where(i => i.Level == "error").ToList();
        string Nm(string bw) => HolidayPendantParameterResolver.Phrase("realKind." + bw);

        // A non-drawable model is marked bad even with no geometry errors. In that case g is empty
        // and the reason falls back to "st.geom.bad".
        if (!model.Drawable || errs.Any(i => IsGeometryCode(i.Proto)))
        {
            status.Value["geom"] = "bad";
            // At most three headlines are kept, joined with a full-width semicolon.
            var r = errs.Where(i => IsGeometryCode(i.Proto)).Take(3).Select(i => First(i.Message));
            var g = string.Join("；", r);
            status.Why["geom"] = g.Length > 0
                ? g
                : HolidayPendantParameterResolver.Phrase("st.geom.bad");
        }
        else
        {
            // Warnings whose code starts with "svg." count as skipped SVG items. They downgrade
            // "geom" to partial and their count is reported at the end of the reason.
            var skip = model.Issues
                .Where(i => i.Proto.StartsWith("svg.", StringComparison.Ordinal)
                    && i.Level == "warn")
                .ToList();
            status.Value["geom"] = skip.Count > 0 ? "partial" : "ok";
            if (skip.Count > 0)
            {
                status.Word["geom"] = HolidayPendantParameterResolver.Phrase(
                    "word.geomPartial");
            }

            // The first reason piece is always the resolved structure's name. SVG, text and skip
            // pieces follow only when present.
            var pc = new List<string>
            {
                HolidayPendantParameterResolver.Phrase(
                    "st.geom.ok",
                    HolidayPendantTemplateDefinition.StructureName(
                        HolidayPendantParameterResolver.Structure(values)))
            };
            var s = model.Svg;
            if (s is not null && s.Items > 0)
            {
                // Fit picks between the fitted and the file-sized SVG phrase; both receive the
                // item count.
                pc.Add(HolidayPendantParameterResolver.Phrase(
                    s.Fit ? "st.geom.svg" : "st.geom.svgFile",
                    s.Items));
            }

            var t = model.Text;
            if (t is not null && t.Glyphs is { Count: > 0 })
            {
                pc.Add(HolidayPendantParameterResolver.Phrase(
                    "st.geom.text",
                    t.Chars,
                    HolidayPendantTemplateDefinition.FontName(
                        HolidayPendantParameterResolver.E(values, "tx.f"))));
            }
            if (skip.Count > 0)
            {
                pc.Add(HolidayPendantParameterResolver.Phrase(
                    "st.geom.svgSkip",
                    skip.Count));
            }

            status.Why["geom"] = string.Join("；", pc);
        }

        // Without a solid, the four solid-dependent layers are all unknown with the same reason.
        if (!model.Drawable)
        {
            foreach (var key in new[] { "struct", "fit", "path", "mfg" })
            {
                status.Value[key] = "unknown";
                status.Why[key] = HolidayPendantParameterResolver.Phrase("st.noSolid");
            }
        }
        else
        {
            // Net values of holes whose check state is "ok" are listed in the edge piece, joined
            // with "／".
            var holed = model.HoleChecks
                .Where(h => h.State == "ok")
                .Select(h => h.Net)
                .ToList();
            // One neck value is taken per connection check, and only the smallest is reported.
            var ne = model.ConnChecks.Select(c => c.Neck).ToList();
            if (errs.Any(i => IsStructureCode(i.Proto)))
            {
                status.Value["struct"] = "bad";
                status.Why["struct"] = string.Join(
                    "；",
                    errs.Where(i => IsStructureCode(i.Proto))
                        .Take(3)
                        .Select(i => First(i.Message)));
            }
            else
            {
                // The is-pattern with or binds as a single pattern, so the Level test applies to
                // all five codes. Any of these warnings makes "struct" partial.
                var sw = model.Issues.Where(i => i.Level == "warn"
                    && i.Proto is "embossOver" or "engraveVoid" or "cutVoid" or "contentNearHole"
                        or "noHole")
                    .ToList();
                status.Value["struct"] = sw.Count > 0 ? "partial" : "ok";
                if (sw.Count > 0)
                {
                    // Each warning headline is cut to its first 18 characters; for example, a
                    // 25-character headline shows only characters 0 to 17.
                    status.Word["struct"] = HolidayPendantParameterResolver.Phrase(
                        "word.structPartial",
                        string.Join("；", sw.Select(i => First(i.Message).Length > 18
                            ? First(i.Message)[..18]
                            : First(i.Message))));
                }

                // Counts regions of the first layer tagged "base", or 0 when there is none. More
                // than one region selects the "st.structVia" wording.
                var nBase = model.Layers.FirstOrDefault(l => l.Tag == "base")?.Regions.Count ?? 0;
                var pc = new List<string>
                {
                    nBase > 1
                        ? HolidayPendantParameterResolver.Phrase(
                            "st.structVia",
                            model.Components.Count,
                            nBase)
                        : HolidayPendantParameterResolver.Phrase(
                            "st.struct",
                            model.Components.Count)
                };
                if (holed.Count > 0)
                {
                    pc.Add(HolidayPendantParameterResolver.Phrase(
                        "st.edge",
                        string.Join("／", holed.Select(x => HolidayPendantParameterResolver.G(x)))));
                }
                if (ne.Count > 0)
                {
                    pc.Add(HolidayPendantParameterResolver.Phrase(
                        "st.neck",
                        HolidayPendantParameterResolver.G(ne.Min())));
                }
                var fl = model.Floor;
                if (fl is not null)
                {
                    pc.Add(HolidayPendantParameterResolver.Phrase(
                        "st.floor",
                        HolidayPendantParameterResolver.G(fl.Floor)));
                }
                // Reports the emboss height and the total of body thickness plus that height, both
                // rounded to 3 places.
                if (model.Hh > 0 && model.Body is not null)
                {
                    pc.Add(HolidayPendantParameterResolver.Phrase(
                        "st.emboss",
                        HolidayPendantParameterResolver.R(model.Hh, 3),
                        HolidayPendantParameterResolver.R(model.Body.T + model.Hh, 3)));
                }
                // The decoration note is always the last structure piece.
                pc.Add(HolidayPendantParameterResolver.Phrase("st.deco"));
                status.Why["struct"] = string.Join("；", pc);
            }

            var fit = model.Fit;
            // Mapping: a missing or switched-off fit becomes off, "bad" stays bad, "unk" becomes
            // unknown, "touch" becomes partial, and any other state is ok.
            status.Value["fit"] = fit is null || fit.Off
                ? "off"
                : fit.State == "bad"
                    ? "bad"
                    : fit.State == "unk"
                        ? "unknown"
                        : fit.State == "touch"
                            ? "partial"
                            : "ok";
            if (fit?.State == "touch")
            {
                status.Word["fit"] = HolidayPendantParameterResolver.Phrase(
                    "word.fitTouch");
            }
            // A reference text, when set, replaces the per-item lines.
            status.Why["fit"] = fit is null || fit.Off
                ? HolidayPendantParameterResolver.Phrase("st.fitOff")
                : fit.Ref is not null
                    ? HolidayPendantParameterResolver.Phrase("st.fitRef", fit.Ref)
                    : string.Join("；", fit.Items.Select(x =>
                    {
                        // An item without a G value is listed as unknown by name only.
                        if (x.G is not { } value)
                        {
                            return HolidayPendantParameterResolver.Phrase("st.fitUnk", x.Name);
                        }
                        var line = HolidayPendantParameterResolver.Phrase(
                            x.Type == "tgt" ? "st.fitTgt" : "st.fitMat",
                            x.Name,
                            HolidayPendantParameterResolver.G(value));
                        // A band U above 1e-7 counts as nonzero and wraps the line with it.
                        if (x.U > 1e-7)
                        {
                            line = HolidayPendantParameterResolver.Phrase(
                                "st.fitBand",
                                line,
                                HolidayPendantParameterResolver.G(x.U));
                        }
                        // A target item in state "hit" has its line wrapped as a miss.
                        if (x.Type == "tgt" && x.State == "hit")
                        {
                            line = HolidayPendantParameterResolver.Phrase("st.fitMiss", line);
                        }
                        return line;
                    }));

            // View returns a state and a ready reason text. Mapping: "hit" becomes bad, "unk"
            // becomes unknown, "off" and "ok" pass through, and any other state is partial, with
            // "touch" also getting its own word.
            var v = HolidayPendantPaths.View(model.Path, model.Rope);
            status.Value["path"] = v.Item1 == "off"
                ? "off"
                : v.Item1 == "hit"
                    ? "bad"
                    : v.Item1 == "ok"
                        ? "ok"
                        : v.Item1 == "unk"
                            ? "unknown"
                            : "partial";
            if (v.Item1 == "touch")
            {
                status.Word["path"] = HolidayPendantParameterResolver.Phrase("word.touch");
            }
            status.Why["path"] = v.Item2;
            // When SA is set, a single-limit note is stored; Text shows it next to the word.
            if (model.Path?.SA is not null)
            {
                status.Lim["path"] = HolidayPendantParameterResolver.Phrase("lim.single");
            }

            var dev = model.Device;
            // The output size is preferred and the envelope size is the fallback. The same size is
            // checked and printed.
            var size = model.OutputSize ?? model.EnvelopeSize;
            var outFit = dev.Fits(size);
            status.Value["mfg"] = outFit ? "ok" : "out";
            // The rotation defaults to 0 when "out.rot" is not known, and is printed rounded to 1
            // decimal.
            var rot = HolidayPendantParameterResolver.Known(values, "out.rot")
                ? HolidayPendantParameterResolver.N(values, "out.rot")
                : 0d;
            status.Why["mfg"] = HolidayPendantParameterResolver.Phrase(
                outFit ? "st.mfgOk" : "st.mfgOut",
                dev.Name,
                HolidayPendantParameterResolver.Phrase(
                    "pose." + HolidayPendantParameterResolver.E(values, "out.pose")),
                HolidayPendantParameterResolver.R(rot, 1),
                HolidayPendantParameterResolver.Size(size));
        }

        var recordKeys = new[] { "pr", "as", "ev" };
        var rec = recordKeys.Where(k => model.Evidence[k].State == "record").ToList();
        var stl = recordKeys.Where(k => model.Evidence[k].State is "stale" or "incomplete").ToList();
        // Any recorded kind wins over stale or incomplete ones; with neither, the layer is
        // unverified.
        status.Value["real"] = rec.Count > 0 ? "record" : stl.Count > 0 ? "partial" : "unverified";
        if (rec.Count > 0)
        {
            var word = HolidayPendantParameterResolver.Phrase(
                "word.realRec",
                string.Join("、", rec.Select(Nm)));
            // Pending lists every kind not recorded, stale ones included. For example, with rec =
            // [pr] and stl = [as], "as" and "ev" show as pending and "as" also shows as stale.
            if (rec.Count < 3)
            {
                word += HolidayPendantParameterResolver.Phrase(
                    "word.realPending",
                    string.Join("、", recordKeys.Where(k => !rec.Contains(k)).Select(Nm)));
            }
            if (stl.Count > 0)
            {
                word += "；" + HolidayPendantParameterResolver.Phrase(
                    "word.realStale",
                    string.Join("、", stl.Select(Nm)));
            }
            status.Word["real"] = word;
        }
        else if (stl.Count > 0)
        {
            status.Word["real"] = HolidayPendantParameterResolver.Phrase(
                "word.realStaleOnly",
                string.Join("、", stl.Select(Nm)));
        }
        // Lists the three kinds in the order pr, as, ev. The "ck" note is appended directly,
        // without a separator.
        status.Why["real"] = string.Join("；", recordKeys.Select(k =>
            HolidayPendantParameterResolver.Phrase(
                "st.realItem",
                HolidayPendantTemplateDefinition.RecordName(k),
                HolidayPendantParameterResolver.RecordLabel(model.Evidence[k], false)))) +
            HolidayPendantParameterResolver.Phrase(
                "st.realCk",
                HolidayPendantParameterResolver.RecordLabel(model.Evidence["ck"], false));
    }

    /// <summary>
    /// An explicit word wins. Otherwise the phrase comes from "state." plus the stored value, and a
    /// key with no value reads as "state.unknown".
    /// </summary>
    public static string Word(HolidayPendantStatus status, string key)
    {
        return status.Word.TryGetValue(key, out var word)
            ? word
            : HolidayPendantParameterResolver.Phrase(
                "state." + status.Value.GetValueOrDefault(key, "unknown"));
    }

    /// <summary>
    /// The limit phrase is used only when a limit exists and is non-empty.
    /// </summary>
    public static string Text(HolidayPendantStatus status, string key)
    {
        return status.Lim.TryGetValue(key, out var limit) && limit.Length > 0
            ? HolidayPendantParameterResolver.Phrase(
                "status.lim",
                Word(status, key),
                limit)
            : Word(status, key);
    }

    /// <summary>
    /// Uses LineKeys when no keys are given and skips keys that status.Has rejects. Each item pairs
    /// the layer phrase with Text, joined by " · ".
    /// </summary>
    public static string Line(HolidayPendantStatus status, IReadOnlyList<string>? keys = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        return string.Join(" · ", (keys ?? HolidayPendantStatus.LineKeys)
            .Where(status.Has)
            .Select(k => HolidayPendantParameterResolver.Phrase(
                "status.item",
                HolidayPendantParameterResolver.Phrase("layer." + k),
                Text(status, k))));
    }

    /// <summary>
    /// Covers the five check layers only, leaving out "real". A non-drawable model yields one fixed
    /// phrase instead.
    /// </summary>
    public static string CheckSummary(HolidayPendantModel model)
    {
        return !model.Drawable
            ? HolidayPendantParameterResolver.Phrase("ck.noGeo")
            : Line(model.Status, new[] { "geom", "struct", "fit", "path", "mfg" });
    }

    /// <summary>
    /// Several codes share a tag, such as both loose codes. Any code not listed falls back to
    /// "tag.default".
    /// </summary>
    public static string Tag(HolidayPendantIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        string? k = issue.Proto switch
        {
            "holeEdge" => "tag.holeEdge",
            "holeOpen" => "tag.holeOpen",
            "holeOut" => "tag.holeOut",
            "bridgeLoose" or "spokeLoose" => "tag.loose",
            "neckThin" or "spokeThin" => "tag.neckThin",
            "island" => "tag.island",
            "embossFloat" => "tag.embossFloat",
            "embossOver" => "tag.embossOver",
            "contentHole" => "tag.contentHole",
            "ropeFit" => "tag.ropeFit",
            "ropeMiss" => "tag.ropeMiss",
            _ => null
        };
        var a = HolidayPendantParameterResolver.Phrase(k ?? "tag.default");
        var s = issue.Subject;
        // A non-empty subject is combined with the tag phrase through "tag.item". A null or empty
        // subject leaves the bare tag.
        return s is not null && s.Length > 0
            ? HolidayPendantParameterResolver.Phrase("tag.item", s, a)
            : a;
    }
}
