/*
 * Builds the current evidence tokens for an EmbossTool record kind, hashes them, and compares them
 * with the snapshot a run stored so a viewer can show a verdict. RecordToken produces one token
 * per record key. For the composite keys it draws on OuterToken, ArtToken and PhaseToken.
 * RecordCurrent collects these tokens in RecordKeys order. A run keeps that list through
 * SnapshotJson and RecordHash, and RecordSnapshot reads the stored list back. RecordState compares
 * it against freshly computed tokens, and SubValue with PoseText renders sub-tokens for the
 * stale-diff table.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>Current and recorded signatures for the EmbossTool record (toolrun-record-stale-digest.md §3–§4): the
/// F32 template digest plus per-field outer/tool tokens, and the stale/incomplete/unverified evidence verdict.
/// Phrases live in the viewer catalog (viewer-current-english-only.md); this class carries keys and readable
/// fallbacks only.</summary>
public static partial class EmbossToolParameterResolver
{
    /// <summary>
    /// Chooses the token form from OuterSource. An SVG source gives "svg:" plus its resource name
    /// and a Digest12 of the canonical rings. The draw namespace gives "draw:" plus a Digest12 of
    /// the canonical o.draw content. Any other source gives "lib:" plus the library key.
    /// </summary>
    public static string OuterToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An svg source without a readable outline still yields "svg:" followed by the unknown
        // marker and an empty digest part, so it can never equal a token built from real rings.
        return OuterSource(values) switch
        {
            "svg" => SvgOutline(values) is { } o ? "svg:" + (o.Resource.Length > 0 ? o.Resource : EvidenceUnknown) + ":" + Digest12(o.Get("rings") is { } r ? CookieCutterJson.Canonical(r) : "null") : "svg:" + EvidenceUnknown + ":",
            DrawNamespace => "draw:" + Digest12(CanonicalContent("o.draw", T(values, "o.draw"))),
            _ => "lib:" + OuterLibraryKey(values)
        };
    }

    /// <summary>
    /// Returns the not-applied marker when Art is off, a raw-prefixed digest when the items text
    /// cannot be parsed, and otherwise one digest over every item in order.
    /// </summary>
    public static string ArtToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!ArtOn(values))
        {
            return EvidenceNotApplied;
        }

        var items = Items(values);
        if (items is null)
        {
            // Loaded-but-unreadable items text is current Art evidence for the selected style, not "record not
            // applicable" (toolrun-record-stale-digest.md §4; fail closed against both a stale run and a false
            // current stamp).
            return EvidenceRawPrefix + Digest12(T(values, "i.items"));
        }

        // Each item becomes a five-element array of id, kind, width, rule and a Digest12 of its
        // geometry body, so geometry changes reach the token without embedding full coordinates.
        var encoded = items.Select(it =>
        {
            // Point lists take precedence; rings are only used when an item has no pts entry.
            var shape = it.Get("pts") is { } p ? p : it.Get("rings");
            var width = it.Width is { } w ? CookieCutterJson.FormatNumber(w) : "null";
            // The fill rule is recorded only for fill items, so a rule value on a non-fill item
            // never changes the token.
            var rule = it.IsFill ? it.Rule : "null";
            var body = (shape is { } s ? CookieCutterJson.Canonical(s) : "null") + "|"
                + (it.Get("subs") is { } subs ? CookieCutterJson.Canonical(subs) : "null") + "|"
                + (it.Closed ? "1" : "0");
            return "[" + JsonSerializer.Serialize(it.Id) + "," + JsonSerializer.Serialize(it.Kind) + "," + width + ","
                + JsonSerializer.Serialize(rule) + "," + JsonSerializer.Serialize(Digest12(body)) + "]";
        });
        // Item order is preserved, so reordering otherwise identical items produces a different
        // token.
        return Digest12("[" + string.Join(",", encoded) + "]");
    }

    /// <summary>The <c>r.ph</c> current token (digest.md §4): a finite phase is normalized and round-tripped; a
    /// non-finite phase keeps its raw reader token behind the <c>#raw:</c> marker.</summary>
    private static string PhaseToken(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw)
    {
        var phase = Value(values, "r.ph", raw);
        // For example, a phase read as NaN with raw["r.ph"] = "abc" yields the raw prefix followed
        // by "abc"; without a raw entry, the prefix is followed by the round-tripped NaN instead.
        return double.IsFinite(phase)
            ? RoundTrip(NormalizePhase(phase))
            : EvidenceRawPrefix + (raw is not null && raw.TryGetValue("r.ph", out var token) ? token : RoundTrip(phase));
    }

    /// <summary>
    /// Computes the token for one record key, optionally preferring reader tokens in raw and
    /// externally supplied geometry signatures in official.
    /// </summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, EmbossToolRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Keys that do not apply yield the not-applied marker, which RecordState never counts as
        // missing evidence.
        if (!RecordApplies(values, key, kind))
        {
            return EvidenceNotApplied;
        }

        // Roller mode decides which member sets the x.tool, x.rep, x.chk and x.mv tokens include.
        var roller = IsRoller(values);
        // Composite "x." keys are JSON rows of sub-tokens whose membership follows the enabled
        // features, so toggling a feature changes the token. For the geo keys, key[4..] strips
        // "geo." to leave "plate", "roller" or "yoke". A non-empty official token wins, then a
        // non-empty facts signature, and otherwise the unknown marker. Text values keep their
        // untrimmed form, but a value that is blank after trimming becomes unknown.
        return key switch
        {
            // The condition's member tokens in its stable key order.
            "x.content" => Json(new List<string[]>
                {
                    Row("items", ArtToken(values)),
                    Row("n", (ArtOn(values) ? Items(values)?.Count ?? 0 : 0).ToString(CultureInfo.InvariantCulture))
                }
                .Concat(ArtOn(values) ? ArtTransformKeys.Select(k => Sub(values, k, raw)) : Enumerable.Empty<string[]>())
                .Concat(EmbossToolTemplateDefinition.TextLines.Where(d => LineOn(values, d)).SelectMany(d =>
                {
                    var n = d.ToString(CultureInfo.InvariantCulture);
                    return new[] { new[] { "text" + n, LineText(values, d) }, new[] { "font" + n, LineFont(values, d) }, new[] { "al" + n, LineAlign(values, d) } }
                        .Concat(LineLayoutKeys(d).Select(k => Sub(values, k, raw, k[(k.IndexOf('.', StringComparison.Ordinal) + 1)..] + n)));
                }))),
            "x.tool" => Json(new List<string[]> { Row("pol", Polarity(values)), Sub(values, "k.a", raw) }.Concat(roller
                ? RollerToolKeys.Select(k => Sub(values, k, raw))
                : new List<string[]> { Row("src", OuterToken(values)) }.Concat(ShapeKeys(values).Select(k => Sub(values, k, raw))).Append(Sub(values, "k.t", raw)))),
            "x.yoke" => Json(YokeKeys.Select(k => Sub(values, k, raw))),
            "x.rep" => Json((ArOn(values) ? ArrayKeys.Select(k => Sub(values, k, raw)).Append(Row("clip", ClipMode(values))) : Enumerable.Empty<string[]>())
                .Concat(CyOn(values) ? CycleRepKeys.Select(k => Sub(values, k, raw)) : Enumerable.Empty<string[]>())
                .Concat(roller ? new[] { Row("ph", PhaseToken(values, raw)), Sub(values, "r.seam", raw) } : Enumerable.Empty<string[]>())),
            "x.chk" => Json(roller
                ? new List<string[]> { Sub(values, "r.band", raw), Sub(values, "r.mw", raw) }.Concat(CyOn(values) ? [Sub(values, "cy.tpu", raw)] : [])
                : PlateCheckKeys.Select(k => Sub(values, k, raw))),
            "x.out" => Json([Row("pose", string.Join(",", Members(values).Select(r => r + ":" + Pose(values, r)))), Sub(values, "out.rot", raw)]),
            "x.hw" => Json(HardwareKeys.Select(k => Sub(values, k, raw)).Append(Row("dir", ShaftDirection(values)))),
            "x.ax" => Json(AxisKeys.Select(k => Sub(values, k, raw))),
            "x.mt" => Json(MaterialKeys.Select(k => Sub(values, k, raw))),
            "pr.mat" => PrintMaterial(values),
            // Member-tokens per the condition's stable key order: process, mv.p, mv.d0; in roller mode also the
            // radius mode, mv.y0 and mv.n (+ mv.rk when the manual radius mode is selected).
            "x.mv" => Json(new List<string[]>
            {
                Row("proc", Process(values)), Sub(values, "mv.p", raw), Sub(values, "mv.d0", raw)
            }.Concat(roller
                ? new[] { Row("rkm", RadiusMode(values)), Sub(values, "mv.y0", raw), Sub(values, "mv.n", raw) }.Concat(RadiusMode(values) == "manual" ? [Sub(values, "mv.rk", raw)] : Array.Empty<string[]>())
                : Array.Empty<string[]>())),
            "x.sp" => Json(SupportKeys.Select(k => Sub(values, k, raw))),
            "x.ob" => Json(ObstacleKeys.Select(k => Sub(values, k, raw))),
            "x.fx" => EvidenceNotApplied,
            "geo.plate" or "geo.roller" or "geo.yoke" => official is not null && official.TryGetValue(key[4..], out var officialToken) && officialToken.Length > 0
                ? officialToken
                : facts.Signatures.TryGetValue(key[4..], out var signature) && signature.Length > 0 ? signature : EvidenceUnknown,
            _ when EmbossToolTemplateDefinition.IsNumber(key) => NumberToken(values, key, raw),
            _ => values.GetValueOrDefault(key) switch
            {
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateEnumValue e => e.Value,
                TemplateTextValue t => t.Value.Trim().Length == 0 ? EvidenceUnknown : t.Value,
                _ => EvidenceUnknown
            }
        };
    }

    /// <summary>
    /// Produces one (key, token) pair per key from RecordKeys(kind), in that order, which is the
    /// order RecordHash depends on.
    /// </summary>
    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var all = new List<(string, string)>();
        all.AddRange(EmbossToolTemplateDefinition.RecordKeys(kind).Select(k => (k: k, RecordToken(values, k, facts, kind, raw, official))));
        return all;
    }

    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Input: "F32"+kind+format+"|1|"+ ordered "key=token" list joined by U+001F (spec: digest.md §4).
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "F32" + kind + format.ToString(CultureInfo.InvariantCulture) + "|1"
            + "|" + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Token)))));
    }

    /// <summary>Recorded snapshot for the RecordFacts-readable explanation (toolrun-record-stale-digest.md §4: old
    /// diff text is omitted rather than inferred): "key=raw" rows in the run's stable order.</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond)
    {
        // Writes each pair as a two-element row; RecordSnapshot reads this shape back.
        ArgumentNullException.ThrowIfNull(cond);
        return Json(cond.Select(c => new[] { c.Key, c.Token }));
    }

    /// <summary>Parses the stored <c>&lt;ns&gt;.cond</c> snapshot; an empty, unreadable or malformed snapshot
    /// yields null.</summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var raw = T(values, kind + ".cond");
        if (raw.Length == 0)
        {
            return null;
        }

        // A snapshot is rejected as a whole if any row does not have exactly two elements, so one
        // bad row makes the entire snapshot unreadable.
        var rows = ParseRows(raw);
        return rows is null || rows.Any(r => r.Length != 2)
            ? null
            : new List<(string, string)>(rows.Select(r => (r[0], r[1])));
    }

    /// <summary>The CheckScan rule stamp actually written into <c>ck.lk</c> (E44 check-stat-revision.md §5):
    /// the <c>ckRule</c> token names the rule revision that produced the summary, so the P2 evidence stays
    /// accurately stale/old-rule instead of labeling a record current under a newer classifier.</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // For example, "sum=ok;ckRule=3" yields 3. A "ckRule=" token whose value does not parse as
        // an integer is skipped, and the search continues to later tokens.
        foreach (var token in T(values, "ck.lk").Split(';'))
        {
            if (token.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(token["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rule))
            {
                return rule;
            }
        }

        return null;
    }

    /// <summary>The raw <c>sum=</c> value of the CheckScan stamp (check-stat-revision.md §8): the P5 preflight's
    /// explainable verdict chip reads it; an empty string when the stamp has none.</summary>
    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The first "sum=" token wins, and its value may itself be empty.
        foreach (var token in T(values, "ck.lk").Split(';'))
        {
            if (token.StartsWith("sum=", StringComparison.Ordinal))
            {
                return token["sum=".Length..];
            }
        }

        return "";
    }

    /// <summary>
    /// The verdict is "unverified" unless the status is the enum value "rec". After that, any
    /// changed member makes it "stale", even when the record is also incomplete. Otherwise a reason
    /// text or a missing member makes it "incomplete". A check record whose rule differs from the
    /// current one makes it "oldrule", and anything else is "record".
    /// </summary>
    public static EmbossToolEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var linkValue = T(values, kind + ".lk");
        // A missing status entry, a non-enum status and any enum value other than "rec" all return
        // unverified before any tokens are computed.
        if (!values.TryGetValue(kind + ".st", out var status) || status is not TemplateEnumValue { Value: "rec" })
        {
            return new EmbossToolEvidence(kind, "unverified", Array.Empty<EmbossToolEvidenceChange>(),
                Array.Empty<(string, string, string)>(), "", linkValue, null);
        }

        // Only the "ck" kind carries a rule stamp; for other kinds, checkRule stays null and the
        // oldrule step is skipped.
        var checkRule = kind == "ck" ? CheckRuleOf(values) : null;
        var current = RecordCurrent(values, facts, kind, raw, official);
        var cond = RecordSnapshot(values, kind);
        var format = T(values, kind + ".fmt");
        // The format must be exactly "1"; an empty or different value marks the record incomplete
        // but still allows member comparison.
        var formatOk = format == "1";
        var incomplete = "";
        var rows = new List<EmbossToolEvidenceChange>();
        var missing = new List<(string Name, string Member, string Group)>();
        var conditions = EmbossToolTemplateDefinition.RecordConditions.Where(c => c.In(kind)).ToArray();
        if (cond is null)
        {
            // Loaded-but-unreadable conditions are incomplete evidence for the concrete members, not a whole-text
            // unverifiable verdict (toolrun-record-stale-digest.md §3.2).
            incomplete = Phrase("ev.unreadable");
            foreach (var c in conditions)
            {
                // First throws if a condition key for this kind is not among RecordKeys(kind), so
                // every condition needs a current token.
                if (current.First(x => x.Key == c.Key).Token != EvidenceNotApplied)
                {
                    missing.Add((c.Key, c.Name, c.Group));
                }
            }
        }
        else
        {
            // The stored signature is checked only when the format is readable, because RecordHash
            // is recomputed with the default format 1.
            if (!formatOk)
            {
                incomplete = Phrase("ev.format", format.Length == 0 ? "—" : format);
            }
            else if (RecordHash(cond, kind) != T(values, kind + ".sig"))
            {
                incomplete = Phrase("ev.hashMismatch");
            }

            // If the snapshot repeats a key, only the first occurrence's token is compared.
            var old = cond.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
            foreach (var c in conditions)
            {
                var newToken = current.First(x => x.Key == c.Key).Token;
                // A member absent from the snapshot counts as missing only when it currently
                // applies, so members that were added but are switched off do not block a complete
                // verdict.
                if (!old.TryGetValue(c.Key, out var oldToken))
                {
                    if (newToken != EvidenceNotApplied)
                    {
                        missing.Add((c.Key, c.Name, c.Group));
                    }

                    continue;
                }

                if (oldToken != newToken)
                {
                    // A sub-token diff is built only for composite "x." keys when both sides carry
                    // real tokens; a change to or from not-applied is shown without one.
                    var diff = c.Key.StartsWith("x.", StringComparison.Ordinal) && oldToken != EvidenceNotApplied && newToken != EvidenceNotApplied
                        ? SubDiff(c.Key, oldToken, newToken)
                        : null;
                    rows.Add(new EmbossToolEvidenceChange(c.Key, c.Name, c.Group, oldToken, newToken, diff));
                }
            }
        }

        // Stale takes priority, and its result still carries the missing members and the
        // incomplete reason found alongside it.
        if (rows.Count > 0)
        {
            return new EmbossToolEvidence(kind, "stale", rows, missing, incomplete, linkValue, checkRule);
        }

        if (incomplete.Length > 0 || missing.Count > 0)
        {
            return new EmbossToolEvidence(kind, "incomplete", rows, missing, incomplete, linkValue, checkRule);
        }

        // A null rule stamp also differs from the current rule, so an unstamped check record reads
        // as oldrule.
        if (kind == "ck" && checkRule != EmbossToolCheckRules.Current)
        {
            return new EmbossToolEvidence(kind, "oldrule", Array.Empty<EmbossToolEvidenceChange>(),
                Array.Empty<(string, string, string)>(), "", linkValue, checkRule);
        }

        return new EmbossToolEvidence(kind, "record", Array.Empty<EmbossToolEvidenceChange>(),
            Array.Empty<(string, string, string)>(), "", linkValue, checkRule);
    }

    /// <summary>Readable value of one set sub-token for the stale-diff table (#raw fallback).</summary>
    private static string SubValue(string sub, string v)
    {
        // Marker checks come before the name-based branches so that unknown and raw tokens are
        // never formatted as fonts, angles or numbers.
        if (v == EvidenceUnknown)
        {
            return Phrase("ev.unk");
        }

        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);
        }

        // Text sub-tokens are shown verbatim.
        if (sub.StartsWith("text", StringComparison.Ordinal))
        {
            return v;
        }

        // Any font value other than "serif" is shown as sans.
        if (sub.StartsWith("font", StringComparison.Ordinal))
        {
            return Phrase("font." + (v == "serif" ? "serif" : "sans"));
        }

        if (sub.StartsWith("al", StringComparison.Ordinal) && Phrases.ContainsKey("align." + v))
        {
            return Phrase("align." + v);
        }

        if (sub.StartsWith("rot", StringComparison.Ordinal) || sub == "ph")
        {
            return Phrase("ev.deg", v);
        }

        // The items digest is cut to 8 characters and non-library sources to 24. Phrase lookups
        // fall back to the raw value. A value that parses as a number goes through R, and anything
        // else is shown as is.
        return sub switch
        {
            "items" => v.Length > 8 ? v[..8] : v,
            "src" => v.StartsWith("lib:", StringComparison.Ordinal)
                ? ParamShapeName(v[4..])
                : v.StartsWith(DrawNamespace + ":", StringComparison.Ordinal) ? Phrase("label.outerDraw") : v.Length > 24 ? v[..24] : v,
            "pol" => Phrases.TryGetValue("pol." + v, out var p) ? p : v,
            "clip" => Phrases.TryGetValue("clip." + v, out var c) ? c : v,
            "dir" => Phrases.TryGetValue("dir." + v, out var d) ? d : v,
            "rkm" => Phrases.TryGetValue("rkm." + v, out var rk) ? rk : v,
            "proc" => EmbossToolTemplateDefinition.Processes.Contains(v) ? EmbossToolTemplateDefinition.ProcessName(v) : v,
            "pose" => string.Join(Phrase("st.itemSep"), v.Split(',').Select(PoseText)),
            _ => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? R(number, 4) : v
        };
    }

    /// <summary>
    /// For example, "a:b" becomes RoleName("a") + " " + PoseName("a", "b"); an item with no colon,
    /// or with a colon at the start, is returned unchanged.
    /// </summary>
    private static string PoseText(string item)
    {
        var split = item.IndexOf(':', StringComparison.Ordinal);
        return split <= 0 ? item : EmbossToolTemplateDefinition.RoleName(item[..split]) + " " + EmbossToolTemplateDefinition.PoseName(item[..split], item[(split + 1)..]);
    }
}
