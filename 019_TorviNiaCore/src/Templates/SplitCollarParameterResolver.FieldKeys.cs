/*
 * Maintains a string-keyed set of template parameter values for a split collar. It keeps per-kind
 * record links and their version history (unlink, revise, blanking for copies, readable history
 * rows), and it decides which number keys are active or dormant and checks them against their
 * field ranges. It also builds ordered key strings used to compare or identify parameter sets. The
 * record methods never change their input; they return overlay dictionaries of changed keys for
 * the caller to merge. Validation runs through RangeError for each key, and FieldErrors,
 * FieldIssues and DormantErrors build on it. Wherever raw text is supplied for a key, it takes
 * precedence over the stored value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates
{
    public static partial class SplitCollarParameterResolver
    {
        /// <summary>
        /// Ends the link for one record kind and returns a two-key overlay: state "none" plus the
        /// history text with an "unlink" version appended. It returns null when the kind is not
        /// linked or the history cannot be appended, which tells the caller there is nothing to
        /// merge. Other keys of the kind are left as they are in values.
        /// </summary>
        public static Dictionary<string, TemplateParameterValue>? RecordUnlink(
            IReadOnlyDictionary<string, TemplateParameterValue> values, SplitCollarRecordFacts facts,
            string kind, string at, IReadOnlyDictionary<string, string>? official = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            if (!RecordLinked(values, kind)) return null;
            // The final state is computed from values before the overlay exists, so the appended
            // version records the state at the moment of unlinking.
            var final = RecordState(values, facts, kind, null, official);
            var history = AppendHistory(values, kind, VersionJson(values, kind, "unlink", at, final));
            if (history == null) return null;
            return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                [kind + ".st"] = new TemplateEnumValue("none"),
                [SplitCollarTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history),
            };
        }

        /// <summary>新条目：细节文本进入草稿；只有提交后没有继续改动当时条目时，才补当前状态版本。</summary>
        public static Dictionary<string, TemplateParameterValue> RecordRevise(
            IReadOnlyDictionary<string, TemplateParameterValue> draft,
            IReadOnlyDictionary<string, TemplateParameterValue>? committed, SplitCollarRecordFacts facts,
            IReadOnlyDictionary<string, TemplateParameterValue> changes, string at,
            IReadOnlyDictionary<string, string>? official = null)
        {
            ArgumentNullException.ThrowIfNull(draft);
            ArgumentNullException.ThrowIfNull(facts);
            ArgumentNullException.ThrowIfNull(changes);
            // The overlay starts as a copy of every change, so the result always carries all
            // changes, plus any history keys added below.
            var overlay = new Dictionary<string, TemplateParameterValue>(changes, StringComparer.Ordinal);
            // Without a committed snapshot there is nothing to compare the draft against, so the
            // changes pass through untouched.
            if (committed == null) return overlay;
            foreach (var kind in SplitCollarTemplateDefinition.RecordKinds)
            {
                // Collects the changed keys that are versioned fields of this kind, matched
                // exactly as kind + "." + field.
                var fields = changes.Keys
                    .Where(k => SplitCollarTemplateDefinition.RecordVersionFields(kind).Any(f => k == kind + "." + f))
                    .ToList();
                if (fields.Count == 0 || !RecordLinked(draft, kind)) continue;
                static string Text(TemplateParameterValue v)
                    => v is TemplateTextValue t ? t.Value : v.ToInvariantString();
                // If every versioned field already holds the same text in the draft, the edit is
                // not a real change and no version is added. Text values compare by their stored
                // string; other values compare by their invariant text.
                if (fields.All(k => T(draft, k) == Text(changes[k]))) continue;
                // 同一次编辑里结构条目本身改了：先查这一点，别又抓版本历史来读。
                bool current = RecordLinked(committed, kind)
                    && RecordVersion(committed, kind) == RecordVersion(draft, kind)
                    && T(committed, kind + ".sig") == T(draft, kind + ".sig")
                    && T(committed, kind + ".lk") == T(draft, kind + ".lk");
                // The draft still matches the committed entry in version, sig and lk only when
                // nothing has edited this entry since the commit. Once this overlay is merged,
                // kind.v differs from the committed value, so later edits before the next commit
                // skip this branch and do not add another version.
                if (!current) continue;
                // The state and history are built from the draft before the changes apply, so the
                // stored version holds the pre-edit content.
                var final = RecordState(draft, facts, kind, null, official);
                var history = AppendHistory(draft, kind, VersionJson(draft, kind, "revise", at, final));
                if (history == null) continue;
                // The same next version number goes into both lk.v and kind.v, which keeps the
                // link object and the plain field in agreement.
                int n = RecordNextVersion(draft, kind);
                // Missing link info starts from an empty JSON object, so revAt and v can still be
                // written.
                var lk = RecordLinkInfo(draft, kind) ?? new JsonObject();
                lk["revAt"] = at;
                lk["v"] = n;
                overlay[SplitCollarTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history);
                overlay[kind + ".v"] = new TemplateTextValue(n.ToString(CultureInfo.InvariantCulture));
                overlay[kind + ".lk"] = new TemplateTextValue(lk.ToJsonString(RecordJson));
            }
            return overlay;
        }

        /// <summary>复制／另存：条目与版本历史都不是图纸身份。</summary>
        public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
        {
            // For every kind, the state becomes "none", and each hidden suffix and the history key
            // become empty text. Merging this over a copy therefore drops all record data from it.
            var blank = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
            foreach (var kind in SplitCollarTemplateDefinition.RecordKinds)
            {
                blank[kind + ".st"] = new TemplateEnumValue("none");
                foreach (var suffix in SplitCollarTemplateDefinition.RecordHiddenSuffixes)
                    blank[kind + "." + suffix] = new TemplateTextValue("");
                blank[SplitCollarTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue("");
            }
            return blank;
        }

        /// <summary>
        /// Renders a condition snapshot as readable text. An unparsable or null snapshot gives the
        /// no-snapshot phrase. Only format "1" is understood; any other format is reported as is,
        /// or as a dash when it is empty.
        /// </summary>
        public static string RecordConditionText(string? condJson, string format, string kind)
        {
            var parsed = ParseCond(condJson);
            if (parsed == null) return Phrase("ev.noSnapshot");
            if (format != 1.ToString(CultureInfo.InvariantCulture))
                return Phrase("ev.formatUnknown", format.Length == 0 ? "—" : format);
            // When the snapshot repeats a key, the last token wins.
            var map = parsed.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Token, StringComparer.Ordinal);
            int count = 0;
            var groups = new List<(string Group, List<string> Items)>();
            // Output order follows the definition list filtered for this kind, not the order of
            // the snapshot. Snapshot keys without a definition are neither counted nor shown.
            foreach (var d in SplitCollarTemplateDefinition.RecordConditions.Where(d => d.In(kind)))
            {
                if (!map.TryGetValue(d.Key, out var v)) continue;
                // The count includes "#na" entries and record-kind keys even though neither is
                // listed below.
                count++;
                if (v == "#na") continue;
                if (SplitCollarTemplateDefinition.RecordKinds.Any(k => d.Key.StartsWith(k + ".", StringComparison.Ordinal))) continue;
                // Groups appear in the order their first item is met.
                var at = groups.FindIndex(g => g.Group == d.Group);
                if (at < 0) { groups.Add((d.Group, new List<string>())); at = groups.Count - 1; }
                groups[at].Items.Add(SplitCollarTemplateDefinition.RecordShortName(d.Key) + " " + RecordShow(d.Key, v));
            }
            // The result is the fixed format-1 header, then the item count, then each group as
            // "group：item、item；", with groups joined by "；".
            return "记录格式 1（E03 V1.0：打印成员几何、结构与成员、自由缝与装配关系、孔／耳、有限轴、紧固件、检查目标与装入方向、成品范围、检查条件、工艺、输出姿态、实物内容）"
                   + ReadingSeparator + Phrase("ev.items", count)
                   + ReadingSeparator + string.Join("；", groups.Select(g => g.Group + "：" + string.Join("、", g.Items) + "；"));
        }

        /// <summary>
        /// Builds one (title, reading) row per history entry, in the reverse of the stored history
        /// order. It returns null when the kind has no readable history.
        /// </summary>
        public static IReadOnlyList<(string Version, string Reading)>? RecordHistoryRows(
            IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
        {
            // An empty content map gives the no-content phrase instead of an empty string.
            static string ContentText(IReadOnlyDictionary<string, string> values)
                => values.Count == 0 ? Phrase("ev.noContent") : string.Join("；", values.Select(p => SplitCollarTemplateDefinition.RecordFieldName(p.Key) + "：" + p.Value));
            var history = RecordHistory(values, kind);
            if (history == null) return null;
            var rows = new List<(string Version, string Reading)>();
            foreach (var entry in history.Reverse())
            {
                // A missing or unparsable link gives the no-link phrase. Otherwise the reading
                // shows the linked time (or the no-time phrase), then the item text and the
                // revised time when those are present.
                var lk = ParseObject(entry.Link);
                var link = lk == null
                    ? Phrase("ev.noLink")
                    : Phrase("ev.linkedAt", LinkText("at", lk) is { Length: > 0 } linkAt ? linkAt : Phrase("ev.noTime"))
                      + (LinkText("item", lk) is { Length: > 0 } itemText ? ReadingSeparator + itemText : "")
                      + (LinkText("revAt", lk) is { Length: > 0 } revAt ? ReadingSeparator + Phrase("ev.revisedAt", revAt) : "");
                var parts = new List<string> { link };
                if (entry.EndedAt.Length > 0) parts.Add(Phrase("ev.endedAt", entry.EndedAt));
                // A recorded end state is shown by its display name only if it is a known state.
                // Otherwise the raw text, or a dash when it is null, is shown, followed by the
                // reason in brackets when there is one.
                parts.Add(Phrase("ev.stateAtEnd", entry.StateAtEnd is { } drawn && SplitCollarTemplateDefinition.RecordStates.Contains(drawn)
                    ? SplitCollarTemplateDefinition.RecordStateName(kind, drawn)
                    : entry.StateAtEnd ?? "—") + (entry.WhyAtEnd.Length > 0 ? "（" + entry.WhyAtEnd + "）" : ""));
                if (LinkText("sum", lk) is { Length: > 0 } sum) parts.Add(Phrase("ev.summaryAt", sum));
                // Only scalar JSON values of the link content are listed. Strings appear unquoted,
                // other scalars as JSON text, and nested objects or arrays are dropped.
                if (lk?["content"] is JsonObject linkContent)
                    parts.Add(Phrase("ev.linkContent", ContentText(linkContent
                        .Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => p.Value!.AsValue().TryGetValue(out string? s) ? s : p.Value!.ToJsonString(), StringComparer.Ordinal))));
                parts.Add(Phrase("ev.versionContent", ContentText(entry.Content)));
                // Each entry's condition is read with that entry's own format, so older formats
                // are reported rather than misread.
                parts.Add(entry.Condition is { } condition
                    ? Phrase("ev.conditionAt", RecordConditionText(condition, entry.Format, kind))
                    : Phrase("ev.noCondition"));
                rows.Add((Phrase("ev.historyTitle", entry.Version,
                    SplitCollarTemplateDefinition.RecordEndName(entry.EndedBy)), string.Join(ReadingSeparator, parts)));
            }
            return rows;
        }

        /// <summary>
        /// Returns the number keys in definition order. The "shaft." keys are dropped whenever the
        /// shaft is not live.
        /// </summary>
        public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            bool live = ShaftLive(values);
            var ordered = new List<string>();
            ordered.AddRange(SplitCollarTemplateDefinition.NumberKeys.Where(k => !k.StartsWith("shaft.", StringComparison.Ordinal) || live));
            return ordered;
        }

        /// <summary>
        /// Returns the full number key list, regardless of state.
        /// </summary>
        public static IReadOnlyList<string> AllKeys()
        {
            return SplitCollarTemplateDefinition.NumberKeys;
        }

        /// <summary>当前不参与 E03 的白名单数字项；这些值只是冻结草稿中的非计算保留。</summary>
        public static IReadOnlyList<string> DormantKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // Dormant keys are the complement of ActiveKeys, which here means the shaft keys while
            // the shaft is not live, and none otherwise.
            var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
            var ordered = new List<string>();
            ordered.AddRange(SplitCollarTemplateDefinition.NumberKeys.Where(k => !active.Contains(k)));
            return ordered;
        }

        /// <summary>
        /// Checks one key and returns a message, or null when the key has no field spec or the
        /// value is valid. The checks run in order: blank first, then a non-finite number, then the
        /// range. Raw text, when present, is tested instead of the stored value.
        /// </summary>
        public static string? RangeError(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
            IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var spec = SplitCollarTemplateDefinition.Field(key);
            if (spec == null) return null;
            string? text = raw != null && raw.TryGetValue(key, out var s) ? s : null;
            double n = text == null ? N(values, key) : ParseNumber(text);
            // A key counts as blank when its raw text is blank or, without raw text, when it is
            // absent from values.
            if (text != null ? IsBlank(text) : !values.ContainsKey(key))
                return Phrase("field.blank");
            if (!double.IsFinite(n))
            {
                // The format message quotes at most RawClip characters of the offending text.
                return Phrase("field.format", Clip(text ?? (values.TryGetValue(key, out var value) ? value.ToInvariantString() : ""), RawClip));
            }
            // Bounds are widened by RangeEps on both sides. For example, with Min 5 and Max 40, an
            // input of 41 gets the range message quoting both bounds to three places and the unit.
            return n < spec.Min - RangeEps || n > spec.Max + RangeEps
                ? Phrase("field.range", R(spec.Min, 3), R(spec.Max, 3), spec.Unit)
                : null;
        }

        /// <summary>
        /// Keeps the first n characters.
        /// </summary>
        private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

        public static Dictionary<string, string> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
            IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            // With no key list given, only the active keys are checked. Keys without errors are
            // left out of the result.
            foreach (var key in keys ?? ActiveKeys(values))
            {
                var error = RangeError(values, key, raw);
                if (error != null) errors[key] = error;
            }
            return errors;
        }

        public static IReadOnlyList<SplitCollarFieldError> FieldIssues(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            IEnumerable<string>? keys = null,
            IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var result = new List<SplitCollarFieldError>();
            // Each error is wrapped with its layer, a user-facing message and the raw text typed
            // for that key, if any.
            foreach (var (key, message) in FieldErrors(values, keys, raw))
            {
                result.Add(new SplitCollarFieldError(
                    key,
                    SplitCollarTemplateDefinition.FieldLayer(key),
                    message,
                    FieldIssueMessage(key, message),
                    raw != null && raw.TryGetValue(key, out var text) ? text : null));
            }
            return result;
        }

        public static Dictionary<string, string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            // Dormant keys use the same check, so frozen values can be reported apart from the
            // active errors.
            foreach (var key in DormantKeys(values))
            {
                var error = RangeError(values, key, raw);
                if (error != null) errors[key] = error;
            }
            return errors;
        }

        public static IReadOnlyList<SplitCollarStructureIssue> StructureIssues(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            var issues = new List<SplitCollarStructureIssue>();
            // The template check runs only when "tpl" is present, so a set without it passes this
            // test.
            if (values.ContainsKey("tpl") && T(values, "tpl") != "E03")
                issues.Add(new SplitCollarStructureIssue("structBad", Phrase("struct.notE03", T(values, "tpl")), null, true, "G"));
            if (!SplitCollarTemplateDefinition.IsStructure(StructureKey(values)))
                issues.Add(new SplitCollarStructureIssue("structBad", Phrase("struct.bad", StructureKey(values)), "structure", true, "G"));
            // Because of the explicit == true and == false tests, a null from FlagOrNull raises no
            // scope conflict.
            if (FlagOrNull(values, "shaft.inProduct") == true && FlagOrNull(values, "shaft.enabled") == false)
                issues.Add(new SplitCollarStructureIssue("scopeConflict", Phrase("struct.scopeConflict"), "shaft.inProduct", false, "S"));
            return issues;
        }

        /// <summary>每个字段的归宿。</summary>
        public static (string Layer, string Place) PlaceOf(string key)
        {
            // An explicit place from the definition wins. After that come the record-kind prefixes
            // and history keys, then spec keys, the shaft and process prefixes, and a fixed list,
            // with ("out", "status") as the fallback.
            var explicitPlace = SplitCollarTemplateDefinition.FieldPlace(key);
            if (explicitPlace != null) return explicitPlace.Value;
            // A null key becomes empty text, so the prefix tests below do not throw.
            key ??= "";
            foreach (var kind in SplitCollarTemplateDefinition.RecordKinds)
                if (key.StartsWith(kind + ".", StringComparison.Ordinal)
                    || key == SplitCollarTemplateDefinition.RecordHistoryKey(kind)) return ("out", kind);
            if (SplitCollarTemplateDefinition.IsSpecKey(key)) return ("fit", "spec");
            if (key.StartsWith("shaft.", StringComparison.Ordinal)) return ("fit", "shaft");
            if (key.StartsWith("process.", StringComparison.Ordinal)) return ("fit", "proc");
            return key switch
            {
                "structure" => ("dim", "style"),
                "preset" => ("dim", "preset"),
                "fit.deltaView" => ("dim", "bore"),
                "evaluation.target" => ("fit", "target"),
                "install.dir" => ("fit", "path"),
                "output.pose" => ("out", "out"),
                _ => ("out", "status"),
            };
        }

        /// <summary>
        /// Writes key=text pairs in ordinal key order, each ended by the unit separator 0x1F. Two
        /// sets with the same content in a different order therefore give the same string.
        /// </summary>
        public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            var builder = new StringBuilder();
            foreach (var (key, text) in CanonicalRows(values, raw))
                builder.Append(key).Append('=').Append(text).Append('\u001f');
            return builder.ToString();
        }

        private static IEnumerable<(string Key, string Text)> CanonicalRows(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string>? raw)
        {
            // Takes the union of keys from values and raw, so a key present only as raw text still
            // counts.
            var keys = values.Keys.Concat(raw?.Keys ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal);
            foreach (var key in keys)
            {
                // Raw text wins over the stored value. Text that parses is written with RoundTrip;
                // text that does not parse goes under a "raw:" prefixed key, so it can never equal
                // a valid value of that key.
                if (raw != null && raw.TryGetValue(key, out var text))
                {
                    var number = ParseNumber(text);
                    yield return double.IsFinite(number) ? (key, RoundTrip(number))
                        : ("raw:" + key, text);
                }
                else if (values.TryGetValue(key, out var value))
                {
                    yield return (key, ValueText(value));
                }
            }
        }

        /// <summary>
        /// Two sets count as equal exactly when their canonical strings match, raw text included.
        /// </summary>
        public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a,
            IReadOnlyDictionary<string, TemplateParameterValue> b,
            IReadOnlyDictionary<string, string>? rawA = null,
            IReadOnlyDictionary<string, string>? rawB = null)
        {
            return Canonical(a, rawA) == Canonical(b, rawB);
        }

        /// <summary>
        /// Unlike Canonical, this ignores raw text and tags each value with a type letter and its
        /// text length. A number 1.5 becomes "key=n3:1.5" followed by 0x1F, so the same text stored
        /// as a different type gives a different key, and the length keeps separator characters
        /// inside a value from shifting the pairs.
        /// </summary>
        public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            var builder = new StringBuilder(values.Count * 16);
            foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var text = ValueText(value);
                builder.Append(key).Append('=')
                    .Append(value is TemplateNumberValue ? 'n' : value is TemplateIntegerValue ? 'i' :
                        value is TemplateEnumValue ? 'e' : value is TemplateBooleanValue ? 'b' :
                        value is TemplateTextValue ? 't' : '?')
                    .Append(text.Length).Append(':').Append(text).Append('\u001f');
            }
            return builder.ToString();
        }

        /// <summary>Parameters whose value changes geometry.</summary>
        public static string ManufacturingKey(IReadOnlyDictionary<string, TemplateParameterValue> values,
            IReadOnlyDictionary<string, string>? raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            // Starts with the structure row, then lists every geometry-dependent number key in
            // definition order, whether active or not.
            var rows = new List<string> { "structure=" + StructureKey(values) };
            foreach (var key in SplitCollarTemplateDefinition.NumberKeys.Where(AffectsManufacturing))
            {
                // Raw text wins here too; text that does not parse is marked "#raw:". Unlike
                // Canonical, the rows are joined without a trailing separator.
                var text = raw != null && raw.TryGetValue(key, out var s)
                    ? (double.IsFinite(ParseNumber(s)) ? RoundTrip(ParseNumber(s)) : "#raw:" + s)
                    : RoundTrip(N(values, key));
                rows.Add(key + "=" + text);
            }
            return string.Join('\u001f', rows);
        }

        /// <summary>
        /// A key affects manufacturing only when its change dependency is "geo".
        /// </summary>
        public static bool AffectsManufacturing(string key) => ChangeDependency(key) == "geo";
    }
}
