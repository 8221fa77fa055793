using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviNia.Core.Templates
{
    public static partial class HandStampParameterResolver
    {
        /// <summary>How one evidence token reads to an operator: a named
        /// state, a digest, a decoded value or the token itself.</summary>
        public static string RecordShow(string key, string token)
        {
            ArgumentNullException.ThrowIfNull(key);
            // The order of checks matters. A null token, the not-applied and unknown markers, and
            // the raw prefix are handled before any parsing. That way a marker is never shown as a
            // digest or a number.
            if (token == null) return Phrase("ev.notSaved");
            if (token == EvidenceNotApplied) return Phrase("ev.na");
            // Geometry and structured keys read "no geometry" for an unknown token; every other
            // key reads a plain "unknown".
            if (token == EvidenceUnknown) return Phrase((key.StartsWith("geo.", StringComparison.Ordinal) ||
                key.StartsWith("x.", StringComparison.Ordinal)) ? "ev.noGeo" : "ev.unk");
            if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
                return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
            if (key.StartsWith("x.", StringComparison.Ordinal))
            {
                // Structured evidence: key/value rows, each shown with its
                // label; rows with an empty value are skipped.
                var rows = ParseRows(token);
                // Structured rendering applies only when every row parses as exactly a key/value
                // pair. Otherwise the token falls through to the short digest below.
                if (rows != null && rows.All(r => r.Length == 2))
                    return string.Join(Phrase("st.itemSep"),
                        rows.Where(r => r[1].Length > 0).Select(r =>
                            Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
            }
            // Geometry and structured tokens that are not decoded above are shown as their first 8
            // characters, never in full.
            if (key.StartsWith("geo.", StringComparison.Ordinal) ||
                key.StartsWith("x.", StringComparison.Ordinal))
                return Phrase("ev.digest", Short8(token));
            if (token == "true") return Phrase("ev.yes");
            if (token == "false") return Phrase("ev.no");
            // Numbers are reformatted only for keys defined as numeric, rounded to 4 places. An
            // enum token such as "1" on another key stays as typed. "true" and "false" are caught
            // first.
            if (HandStampTemplateDefinition.IsNumber(key) &&
                double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                return R(n, 4);
            switch (key)
            {
                case "pol": return PolarityName(token);
                case "pp.src":
                case "ob.src":
                    // An unknown reference source or pose falls back to the raw token rather than
                    // to an empty phrase.
                    return Phrases.ContainsKey("refsrc." + token)
                        ? Phrase("refsrc." + token) : token;
                case "out.pose":
                    return HandStampTemplateDefinition.Poses.Contains(token)
                        ? HandStampTemplateDefinition.PoseName(token) : token;
                case "pr.mat":
                    return token == "other" ? Phrase("evmat.other") : token;
            }
            return token;
        }

        static string Short8(string token) => token.Length <= 8 ? token : token[..8];

        static string RuleName(int? rule)
            => rule == null ? Phrase("ev.ckRuleMissing")
                            : Phrase("ev.ruleName", rule.Value);

        /// <summary>The operator-visible reason sentence for one evidence:
        /// an old check rule, else the grouped differences (plus missing
        /// values), else the saved broken mark and missing values.</summary>
        public static string RecordWhy(HandStampEvidence evidence)
        {
            ArgumentNullException.ThrowIfNull(evidence);
            // An old check rule outranks everything else, so differences and missing values are
            // not reported for it.
            if (evidence.State == "oldrule")
                return Phrase("ev.oldRule", RuleName(evidence.CheckRule),
                    RuleName(HandStampCheckRules.Current));
            var groups = evidence.Changes
                .GroupBy(c => c.Group)
                .Select(g => Phrase("ev.group", g.Key,
                    string.Join("、", g.Select(c => Phrase("evdiff." + c.Key)))))
                .ToList();
            var parts = new List<string>();
            if (groups.Count > 0)
            {
                // Missing values stay visible alongside the differences.
                var line = Phrase("ev.changes", string.Join("；", groups));
                // Missing values are joined onto the same line as the differences, so one reason
                // sentence covers both.
                if (evidence.Missing.Count > 0)
                    line += "；" + Phrase("ev.missingAlso",
                        string.Join("、", evidence.Missing.Select(x => x.Item2)));
                parts.Add(line);
            }
            else
            {
                // The saved broken mark is shown only when there are no grouped differences;
                // otherwise the differences replace it.
                if (evidence.Broken.Length > 0) parts.Add(evidence.Broken);
                if (evidence.Missing.Count > 0)
                    parts.Add(Phrase("ev.missing",
                        string.Join("、", evidence.Missing.Select(x => x.Item2))));
            }
            return string.Join("；", parts);
        }

        /// <summary>Compact one-line label for one evidence; full adds the
        /// reason as a second phrase.</summary>
        public static string RecordLabel(HandStampEvidence evidence,
            bool full = true)
        {
            ArgumentNullException.ThrowIfNull(evidence);
            var head = Phrase("rec." + evidence.Kind + "." + evidence.State);
            var why = RecordWhy(evidence);
            var text = full && why.Length > 0 ? Phrase("ev.labelWhy", head, why) : head;
            // A stale or incomplete check made under another check-rule
            // version names the version it was made under.
            if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete" &&
                evidence.CheckRule != HandStampCheckRules.Current)
                text += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
            return text;
        }

        /// <summary>Conclusion of one structural layer for its summary
        /// strip: record (some kinds on file, detail names the pending and
        /// stale ones), partial (only stale ones) or unverified.</summary>
        public static (string State, string Detail) RealLayer(
            IEnumerable<HandStampEvidence> evidences)
        {
            ArgumentNullException.ThrowIfNull(evidences);
            var real = evidences.Where(e => e.Kind is "pr" or "ik" or "us").ToList();
            var rec = real.Where(e => e.State == "record")
                .Select(e => e.Kind).ToList();
            var stale = real.Where(e => e.State is "stale" or "incomplete")
                .Select(e => e.Kind).ToList();
            string Names(IEnumerable<string> kinds) => string.Join("、",
                kinds.Select(k => Phrase("real." + k)));
            if (rec.Count > 0)
            {
                var text = Phrase("real.has", Names(rec));
                // Kinds from RealKinds with no current record are listed as pending, even if they
                // appear among the stale ones.
                var missing = RealKinds.Where(k => !rec.Contains(k)).ToList();
                if (missing.Count > 0)
                    text += Phrase("real.pending", Names(missing));
                if (stale.Count > 0)
                    text += "；" + Phrase("real.staleAlso", Names(stale));
                return ("record", text);
            }
            // An unverified layer returns a null detail, not an empty string; callers must allow
            // for that.
            return stale.Count > 0
                ? ("partial", Phrase("real.staleOnly", Names(stale)))
                : ("unverified", null);
        }

        static Dictionary<string, TemplateParameterValue> LinkPatch(
            string kind, IReadOnlyList<(string Key, string Value)> cond,
            string lk, int format = 1)
            => new(StringComparer.Ordinal)
            {
                [kind + ".st"] = new TemplateEnumValue("rec"),
                [kind + ".fmt"] = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
                [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
                [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind, format)),
                [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk)
            };

        /// <summary>The value patch for a fresh link. kind selects the
        /// evidence kind; info is appended to the link text; official and
        /// officialHandle feed the current conditions; summary rides along
        /// for ck. Returns null when the facts are invalid or raw holds
        /// displayed-but-unparsed values.</summary>
        public static Dictionary<string, TemplateParameterValue> RecordLink(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HandStampRecordFacts facts, string kind, string info = "",
            IReadOnlyDictionary<string, string> raw = null, string official = null,
            string summary = "", string officialHandle = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            // Unparsed raw field text means the screen shows values that are not stored, so no
            // record is frozen from it.
            if (!facts.Valid || (raw != null && raw.Count > 0)) return null;
            var cur = RecordCurrent(values, facts, kind, null, official, officialHandle);
            var body = cur.FirstOrDefault(c => c.Key == "geo.body").Token ?? "";
            // Only the first 16 characters of the body digest go into the link. For a 40-character
            // digest the link gets characters 0 to 15. A body starting with '#' is kept whole.
            var digest = body.Length > 16 && !body.StartsWith('#') ?
                body[..16] : body;
            var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) +
                ";geo=" + digest + ";n=" + cur.Count +
                (kind == "ck" ? ";ckRule=" + HandStampCheckRules.Current +
                    (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "") +
                (info.Length > 0 ? ";" + info : "");
            return LinkPatch(kind, cur, lk);
        }

        /// <summary>Fixture hook: freezes a record whose snapshot omits
        /// dropKeys (by default the legacy missing keys), as an older
        /// record format would have.</summary>
        public static Dictionary<string, TemplateParameterValue> DropRecordKeysFixture(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HandStampRecordFacts facts, string kind,
            IReadOnlyList<string> dropKeys = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            // With no dropKeys, the legacy missing keys are omitted, mimicking what an older
            // snapshot lacked.
            IReadOnlyList<string> drop = dropKeys ?? HandStampTemplateDefinition.LegacyMissingKeys;
            var cur = RecordCurrent(values, facts, kind, null, null, null)
                .Where(c => !drop.Contains(c.Key)).ToList();
            return LinkPatch(kind, cur, "fmt=1;n=" + cur.Count +
                (kind == "ck" ? ";ckRule=" + HandStampCheckRules.Current : "") +
                ";fixture=drop:" + string.Join(",", drop));
        }

        /// <summary>Fixture hook: freeze a ck record stamped with the
        /// chosen check-rule version and summary, to exercise the oldrule
        /// state.</summary>
        public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HandStampRecordFacts facts, int rule = 0,
            string summary = "")
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            var cur = RecordCurrent(values, facts, "ck", null, null, null);
            // The rule number is written as given (0 by default), so the resulting record reads as
            // made under another check rule whenever that differs from the current rule.
            return LinkPatch("ck", cur, "fmt=" + 1.ToString(CultureInfo.InvariantCulture) +
                ";n=" + cur.Count + ";ckRule=" + rule +
                (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") +
                ";fixture=oldrule");
        }

        /// <summary>Re-link after the operator saw the difference(s): the
        /// new frozen record additionally remembers how the previous one
        /// read.</summary>
        public static Dictionary<string, TemplateParameterValue> RecordRelink(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            HandStampRecordFacts facts, string kind, string info = "",
            IReadOnlyDictionary<string, string> raw = null, string official = null,
            string summary = "", string officialHandle = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            // Nothing to relink: the record still holds, was never
            // frozen, or does not apply.
            var prior = RecordState(values, facts, kind, raw, official, officialHandle);
            // A relink happens only when the prior record is stale or otherwise changed. The prior
            // state must be read before the new patch is built, because the patch overwrites the
            // link text.
            if (prior.State is "record" or "unverified" or "na") return null;
            var patch = RecordLink(values, facts, kind, info, raw, official, summary, officialHandle);
            if (patch == null) return null;
            // The previous reading is stored as "state|old link text|reason". It is cut to its
            // first 8000 characters.
            var snapshot = prior.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(prior);
            patch[kind + ".prev"] = new TemplateTextValue(
                snapshot.Length > 8000 ? snapshot[..8000] : snapshot);
            return patch;
        }

        /// <summary>The op patch that discards one record.</summary>
        public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
            => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

        /// <summary>Record values a copied board starts from: an empty log
        /// and loss note, and every evidence kind cleared.</summary>
        public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
        {
            var d = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["id.log"] = new TemplateTextValue(""),
                ["res.lost"] = new TemplateTextValue("")
            };
            foreach (var k in HandStampTemplateDefinition.EvidenceKinds)
            {
                // Every evidence kind is reset and its hidden fields are blanked, so a copied
                // board carries no record from its source.
                d[k + ".st"] = new TemplateEnumValue("none");
                foreach (var s in HandStampTemplateDefinition.RecordHiddenSuffixes)
                    d[k + "." + s] = new TemplateTextValue("");
            }
            return d;
        }

        /// <summary>Operator-readable reading of one kind's frozen
        /// conditions: how many were recorded and, per group, how many
        /// values it holds.</summary>
        public static string RecordConditionText(
            IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
        {
            ArgumentNullException.ThrowIfNull(values);
            var snap = RecordSnapshot(values, kind);
            if (snap == null) return Phrase("ev.noSnapshot");
            // If the snapshot repeats a key, the last value wins.
            var frozen = snap.GroupBy(h => h.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last().Token, StringComparer.Ordinal);
            int checkedCount = 0;
            var groups = new List<(string Name, List<string> Items)>();
            foreach (var c in HandStampTemplateDefinition.RecordConditions.Where(
                d => d.In(kind)))
            {
                if (!frozen.TryGetValue(c.Key, out var t)) continue;
                checkedCount++;
                // Not-applied values, evidence-kind keys and ".use" switches still count toward
                // the checked total, but they are not listed in any group.
                if (t == EvidenceNotApplied ||
                    HandStampTemplateDefinition.EvidenceKinds.Any(k => c.Key.StartsWith(k + ".", StringComparison.Ordinal)) ||
                    c.Key.EndsWith(".use", StringComparison.Ordinal)) continue;
                // FirstOrDefault on a missing group yields a default tuple whose Items is null.
                // The new list is assigned to g and shared with the added entry, so the add below
                // reaches the stored group.
                var g = groups.FirstOrDefault(x => x.Name == c.Group);
                if (g.Items == null) groups.Add((c.Group, g.Items = new List<string>()));
                g.Items.Add(Phrase("ev.short." + c.Key) + " " + RecordShow(c.Key, t));
            }
            return Phrase("ev.condText", checkedCount,
                string.Join("；", groups.Select(x => Phrase("ev.changecount",
                    Phrase("evgrp." + x.Name), x.Items.Count))));
        }

        /// <summary>Per-line layout members of one line.</summary>
        public static IReadOnlyList<string> LineLayoutKeys(int line) => new[]
        {
            HandStampTemplateDefinition.LineKey(line, "h"),
            HandStampTemplateDefinition.LineKey(line, "x"),
            HandStampTemplateDefinition.LineKey(line, "y"),
            HandStampTemplateDefinition.LineKey(line, "rot"),
            HandStampTemplateDefinition.LineKey(line, "sp") };

        /// <summary>Active keys of the selected outline: length and
        /// rotation for a non-library source; otherwise the library
        /// shape's own keys, plus rotation unless it is a circle.</summary>
        public static IReadOnlyList<string> ShapeKeys(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (OuterSource(values) != "lib")
                return new[] { "o.L", "o.rot" };
            var lib = OuterLibraryKey(values);
            var def = HandStampTemplateDefinition.ParamShape(lib);
            // An unknown library shape falls back to the width key alone.
            IReadOnlyList<string> keys = def?.Keys ?? new[] { "o.W" };
            // A circle has no rotation key, since rotating it changes nothing. Every other library
            // shape gets "o.rot" appended.
            return lib == "circle" ? keys :
                keys.Concat(new[] { "o.rot" }).ToArray();
        }

        /// <summary>Inner (strip) active keys: knockout always; artwork
        /// transform while on; per-line layout for every line that is on;
        /// border settings while on.</summary>
        public static IReadOnlyList<string> InnerKeys(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            // The knockout key is always active, whatever the artwork, line and border switches
            // say.
            var k = new List<string> { "k.m" };
            if (ArtOn(values)) k.AddRange(ArtTransformKeys);
            foreach (var line in HandStampTemplateDefinition.TextLines)
                if (LineOn(values, line)) k.AddRange(LineLayoutKeys(line));
            if (BorderOn(values)) k.AddRange(BorderKeys);
            return k;
        }

        /// <summary>Body geometry keys per the handle branch. Handle off
        /// leaves only the base body; joint keys are live only under a
        /// split handle.</summary>
        public static IReadOnlyList<string> BodyKeys(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (!HandleOn(values)) return BaseKeys;
            // Joint keys join only when the handle is both on and split.
            if (Split(values))
                return BaseKeys.Concat(HandleKeys).Concat(HandStampTemplateDefinition.JointKeys).ToArray();
            return BaseKeys.Concat(HandleKeys).ToArray();
        }

        /// <summary>Reference keys whose axis is active.</summary>
        public static IReadOnlyList<string> RefKeys(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            var k = new List<string>();
            if (RefDims(values, "pp")) k.AddRange(PaperKeys);
            if (RefDims(values, "ob")) k.AddRange(ObstacleKeys);
            return k;
        }

        /// <summary>The authoritative active-key set, in order and without
        /// duplicates.</summary>
        public static IReadOnlyList<string> ActiveKeys(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            var a = new List<string>();
            // Distinct keeps the first occurrence. The order is therefore shape, inner, body,
            // reference, then always keys, and a key shared by two branches sits where it first
            // appears.
            a.AddRange(ShapeKeys(values).Concat(InnerKeys(values))
                .Concat(BodyKeys(values)).Concat(RefKeys(values))
                .Concat(AlwaysKeys).Distinct(StringComparer.Ordinal));
            return a;
        }

        /// <summary>Boundary-inclusive numeric range errors of the given
        /// (by default the active) fields; empty optional fields are never
        /// errors. raw carries the operator's raw field text, which is
        /// checked instead of the stored value where present.</summary>
        public static List<(string Key, string Problem)> FieldErrors(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            IEnumerable<string> keys = null, IReadOnlyDictionary<string, string> raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var errors = new List<(string, string)>();
            foreach (var key in keys ?? ActiveKeys(values))
            {
                var spec = HandStampTemplateDefinition.Field(key);
                // Unknown and non-numeric keys are skipped silently, so passing a text key yields
                // no error.
                if (spec == null || !HandStampTemplateDefinition.IsNumber(key)) continue;
                // Raw text, when present for a key, is judged instead of the stored value, even if
                // the stored value is valid.
                string r = raw != null && raw.TryGetValue(key, out var t) ? t : null;
                if (HandStampTemplateDefinition.IsOptional(key) &&
                    (r != null ? IsBlank(r) : !Filled(values, key))) continue;
                double v = r == null ? N(values, key) : ParseNumber(r);
                // A non-finite value reads as "required" when the raw text is blank or absent, and
                // otherwise as a format error quoting that text.
                if (!double.IsFinite(v)) errors.Add((key, IsBlank(r) ? Phrase("field.required") : Phrase("field.format", r)));
                else if (v < spec.Min - Eps || v > spec.Max + Eps)
                    errors.Add((key, Phrase("field.range", CookieCutterJson.FormatNumber(spec.Min),
                        CookieCutterJson.FormatNumber(spec.Max),
                        spec.Unit.Length > 0 ? " " + spec.Unit : "")));
            }
            return errors;
        }

        /// <summary>Value of one number key as the raw text reads it, or
        /// the stored value when there is no raw text.</summary>
        public static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values,
            string key, IReadOnlyDictionary<string, string> raw)
            => raw != null && raw.TryGetValue(key, out var t) ?
                ParseNumber(t) : N(values, key);

        /// <summary>Inactive number fields whose value is outside range.
        /// Empty = nothing inactive is out of range.</summary>
        public static List<(string Key, string Problem)> DormantErrors(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string> raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var active = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal);
            // Dormant means every number key outside the active set. Their stored values are
            // checked the same way, so a hidden field can still report an error.
            return FieldErrors(values,
                HandStampTemplateDefinition.NumberKeys.Where(k => !active.Contains(k)), raw);
        }
    }
}
