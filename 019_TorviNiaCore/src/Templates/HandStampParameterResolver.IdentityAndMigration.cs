/*
 * Derives comparison keys, identity verdicts and migration records for hand-stamp parameter sets.
 * PlaceOf maps a key to a page and place pair. Canonical and InputKey both serialize values in
 * ordinal key order through ValueText, and Canonical feeds SameSemantics and MigrationToken.
 * IdentityDecide checks saved per-role signatures against rebuilt ones to build a state that
 * IdentityWhy turns into a phrase. MigrationLog and AppendMigration read and rewrite the JSON
 * history kept in "id.log", which Canonical skips so that history never changes semantic equality.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class HandStampParameterResolver {
    /// <summary>
    /// Checks are tried in order: an exact field place first, then evidence-kind prefixes on the
    /// base key, then the t1./t2. prefixes, then fixed keys; anything unmatched lands on ("mold",
    /// "status").
    /// </summary>
    public static (string Page, string Place) PlaceOf(string key) {
        if (HandStampTemplateDefinition.FieldPlace(key) is { } field) return field;
        key = HandStampTemplateDefinition.BaseOf(key ?? "");
        // A prefix only matches when followed by a dot, so "kind.x" maps to ("mold", kind) but
        // "kindx" falls through.
        foreach (var kind in HandStampTemplateDefinition.EvidenceKinds)
            if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("mold", kind);
        if (key.StartsWith("t1.", StringComparison.Ordinal)) return ("art", "text1");
        if (key.StartsWith("t2.", StringComparison.Ordinal)) return ("art", "text2");
        return key switch {
            "preset" => ("shape", "preset"), "pol" => ("shape", "pol"),
            "o.draw" or "o.src" or "o.lib" or "o.svg" => ("shape", "shape"),
            "i.src" or "i.lib" or "i.svg" or "blank" or "i.on" or "i.items" => ("art", "src"),
            "b.on" => ("art", "border"), "tr.use" or "tr.keep" or "tr" => ("art", "trace"),
            "hl.on" or "hst.mode" => ("mold", "handle"),
            "pp.use" or "pp.src" => ("mold", "paper"), "ob.use" or "ob.src" or "hn.use" => ("mold", "obs"),
            "out.pose" => ("mold", "out"), _ => ("mold", "status"),
        };
    }
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null) {
        ArgumentNullException.ThrowIfNull(values);
        var s = new System.Text.StringBuilder();
        foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            var key = pair.Key; var value = pair.Value;
            // These two keys are left out so that migration history and the "res.lost" entry do
            // not make otherwise equal parameter sets compare unequal.
            if (key is "id.log" or "res.lost") continue;
            s.Append(key).Append('=').Append(ValueText(key, value)).Append('\u001F');
        }
        // Raw entries get a "raw:" prefix so they cannot collide with a typed key of the same
        // name.
        if (raw is not null)
            foreach (var pair in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                s.Append("raw:").Append(pair.Key).Append('=').Append(pair.Value).Append('\u001F');
        return s.ToString();
    }
    /// <summary>
    /// Equality is plain string equality of the two canonical forms, so two sets match only when
    /// both their typed values and their raw extras agree.
    /// </summary>
    public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b,
        IReadOnlyDictionary<string, string>? rawA = null, IReadOnlyDictionary<string, string>? rawB = null) =>
        Canonical(a, rawA) == Canonical(b, rawB);
    /// <summary>
    /// Unlike Canonical, every key is kept and each value carries a type tag and a length prefix.
    /// For an integer 42 under key "a" the entry is "a=i2:42" followed by the separator, so text
    /// containing '=' or the separator cannot shift entry boundaries.
    /// </summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var b = new System.Text.StringBuilder(values.Count * 16);
        foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            var text = ValueText(pair.Key, pair.Value);
            b.Append(pair.Key).Append('=')
             .Append(pair.Value is TemplateNumberValue ? 'n' : pair.Value is TemplateIntegerValue ? 'i' : pair.Value is TemplateEnumValue ? 'e' :
                     pair.Value is TemplateBooleanValue ? 'b' : pair.Value is TemplateTextValue ? 't' : '?')
             .Append(text.Length).Append(':').Append(text).Append('\u001F');
        }
        return b.ToString();
    }
    /// <summary>
    /// Booleans become "1" or "0". Text under a content key is normalized through CanonicalContent.
    /// An unrecognized value type yields its type name, or "?" for null.
    /// </summary>
    static string ValueText(string key, TemplateParameterValue value) => value switch {
        TemplateNumberValue v => RoundTrip(v.Value),
        TemplateIntegerValue v => v.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue v => v.Value,
        TemplateBooleanValue v => v.Value ? "1" : "0",
        TemplateTextValue content when HandStampTemplateDefinition.ContentKeys.Contains(key) => CanonicalContent(key, content.Value),
        TemplateTextValue v => v.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>
    /// Returns null only when the signature is present and is a fingerprint. Otherwise the first
    /// matching fault wins: "missing", then "null", then "empty", then "invalid".
    /// </summary>
    public static string? SignatureKind(bool present, string? saved) =>
        !present ? "missing" : saved is null ? "null" : saved.Length == 0 ? "empty" : IsFingerprint(saved) ? null : "invalid";

    /// <summary>
    /// The checks run in a fixed order: unknown rule, then signature fault, then invalid structure,
    /// then mismatch against the rebuild, then pending. The first that applies decides the state.
    /// </summary>
    public static HandStampIdentityState IdentityDecide(
        int rule, bool structureValid, IReadOnlyDictionary<string, string> saved,
        IReadOnlyCollection<string>? present, Func<int, IReadOnlyDictionary<string, string>?> rebuild) {
        ArgumentNullException.ThrowIfNull(saved); ArgumentNullException.ThrowIfNull(rebuild);
        var roleOrder = HandStampTemplateDefinition.AllRoles.ToArray();
        // Roles listed in AllRoles keep that order, and any other roles follow sorted ordinally,
        // so the reported fault or mismatch role is deterministic.
        var defined = saved.Keys
            .OrderBy(r => Array.IndexOf(roleOrder, r) is var i && i >= 0 ? i : int.MaxValue)
            .ThenBy(r => r, StringComparer.Ordinal).ToList();
        // When present is null, a role counts as present if its saved value is non-null. Only the
        // first faulty role in that order is kept.
        var sig = defined.Select(r => (Role: r, Kind: SignatureKind(present is null ? saved[r] is not null : present.Contains(r), saved[r])))
            .Where(x => x.Kind is not null).Select(x => ((string, string)?)(x.Role, x.Kind!)).FirstOrDefault();
        // An empty saved map is itself a signature fault, reported against "body".
        if (saved.Count == 0) sig = ("body", "missing");
        // A rule of zero or below reads as missing and any other unrecognized rule as unknown. A
        // rebuild under the current rule is attempted only when the structure is valid.
        if (!HandStampGeometryRules.IsKnown(rule))
            return new("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", sig?.Item2, !structureValid, saved, null,
                structureValid ? rebuild(HandStampGeometryRules.Current) : null) { SignatureRole = sig?.Item1 };
        if (sig is { } fault)
            return new("unknown", rule, "id.why.sig." + fault.Item2, fault.Item2, !structureValid, saved, null,
                structureValid ? rebuild(HandStampGeometryRules.Current) : null) { SignatureRole = fault.Item1 };
        if (!structureValid) return new("invalid", rule, "id.why.invalid", null, true, saved, null, null);
        var rebuilt = rebuild(rule);
        // When the rule is already current, the first rebuild is reused rather than computed
        // twice.
        var current = rule == HandStampGeometryRules.Current ? rebuilt : rebuild(HandStampGeometryRules.Current);
        // The result is the first saved role whose rebuilt value is absent or different, else the
        // first rebuilt role missing from saved. If the rebuild returned null, any defined role,
        // or "body", counts as mismatched.
        var mismatch = rebuilt != null
            ? defined.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) is not { } g || g != saved[r])
              ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k)) : defined.FirstOrDefault() ?? "body";
        if (mismatch is not null)
            return new("unknown", rule, "id.why.mismatch", null, false, saved, rebuilt, current) { MismatchRole = mismatch };
        // Signatures that match under an older rule give "pending", and that case carries the
        // current-rule rebuild for migration.
        if (rule != HandStampGeometryRules.Current)
            return new("pending", rule, "id.why.pending", null, false, saved, rebuilt, current);
        return new("normal", rule, "", null, false, saved, rebuilt, current);
    }

    public static bool IsFingerprint(string value) => CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>Member-scoped migration plan.</summary>
    public static HandStampVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Version, bool Required, bool Migration)> members) {
        ArgumentNullException.ThrowIfNull(members);
        var next = new Dictionary<string, (int Old, int New, bool Carries)>(StringComparer.Ordinal);
        foreach (var (role, (v, required, migration)) in members) {
            // A member must bump when it is required, or when a confirmed migration includes it.
            var hard = required || (migrationConfirmed && migration);
            // For example, version 3, not required, migration flagged and confirmed gives (3, 4,
            // true). A member with no version always starts as (0, 1, false).
            next[role] = v is { } x ? (x, hard ? x + 1 : x, hard && !required) : (0, 1, false);
        }
        // The instance rises by one on any parameter change or confirmed migration. The final flag
        // needs a confirmed migration over a non-empty member set where every member has a version
        // and none is required.
        return new(instance, parametersChanged || migrationConfirmed ? instance + 1 : instance, next,
            migrationConfirmed && members.Count > 0 && members.Values.All(m => m.Version is not null && !m.Required));
    }

    /// <summary>Stable, bounded edit-session token. It deliberately includes neither the
    /// fresh item names nor any wall-clock value. Values are sorted before serialization.</summary>
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved,
        int rule, int instance, IReadOnlyDictionary<string, int>? memberVersions = null) {
        ArgumentNullException.ThrowIfNull(saved);
        var versions = memberVersions == null ? "" : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // Null saved values are written with a leading NUL so they differ from the literal text
        // "null".
        var savedPart = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
            p.Key + ":" + (p.Value ?? "\0null")));
        // A null draft marks a confirm step. An edit embeds the draft's canonical form, which
        // already leaves out "id.log".
        var text = (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" + savedPart + "|" +
                   rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture) + "|" + versions;
        // The token is the first 32 lowercase hex characters of the SHA-256, which is 16 of its 32
        // bytes.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..32];
    }

    /// <summary>Decodes internal `id.log` without trusting it as an authority. `Valid`
    /// is false for corrupt JSON or a wrong shape, never for "no history". An absent/empty
    /// value decodes to the empty chain.</summary>
    public static (IReadOnlyList<HandStampMigration> Records, bool Valid) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        // An absent or empty log is a valid empty history, not an error.
        var raw = T(values, "id.log");
        if (raw.Length == 0) return ([], true);
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return ([], false);
            // Integers must be JSON numbers that fit in Int32. Missing, null or fractional values
            // read as null.
            int? I(System.Text.Json.JsonElement d, string name) =>
                d.TryGetProperty(name, out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Number && n.TryGetInt32(out var i) ? i : null;
            bool? Bo(System.Text.Json.JsonElement d, string name) =>
                d.TryGetProperty(name, out var n) && n.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False ? n.GetBoolean() : null;
            var list = new List<HandStampMigration>();
            foreach (var item in doc.RootElement.EnumerateArray()) {
                // Validation is all-or-nothing: one malformed entry discards the whole chain and
                // reports it invalid.
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object) return ([], false);
                var at = ReadString(item, "at"); var how = ReadString(item, "how");
                // "r0" is the only optional field, so a null written by AppendMigration reads back
                // as null.
                if (at is null || how is null || I(item, "r1") is not { } r1 || I(item, "v0") is not { } v0 || I(item, "v1") is not { } v1 ||
                    !item.TryGetProperty("m", out var o) || o.ValueKind != System.Text.Json.JsonValueKind.Object) return ([], false);
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var prop in o.EnumerateObject()) {
                    if (prop.Value.ValueKind != System.Text.Json.JsonValueKind.Object || ReadString(prop.Value, "g0") is not { } g0 || ReadString(prop.Value, "g1") is not { } g1 ||
                        Bo(prop.Value, "same") is not { } same || I(prop.Value, "b0") is not { } b0 || I(prop.Value, "b1") is not { } b1) return ([], false);
                    // If a member name appears twice, the later entry overwrites the earlier one.
                    members[prop.Name] = (g0, g1, same, b0, b1);
                }
                list.Add(new(at, how, I(item, "r0"), r1, v0, v1, members));
            }
            return (list, true);
        } catch (System.Text.Json.JsonException) { return ([], false); }
    }

    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, HandStampMigration record) {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(record);
        const int max = 8000;
        // An invalid existing log decodes as empty, so it is replaced by a history holding only
        // the new record. At most the eight newest records are kept.
        var list = MigrationLog(values).Records.Append(record).TakeLast(8).ToList();
        while (true) {
            using var stream = new System.IO.MemoryStream();
            // The writer must be disposed, which flushes it, before the stream is read below.
            // Without that the buffered JSON would be missing.
            using (var writer = new System.Text.Json.Utf8JsonWriter(stream)) {
                writer.WriteStartArray();
                foreach (var item in list) {
                    writer.WriteStartObject(); writer.WriteString("at", item.At); writer.WriteString("how", item.How);
                    if (item.RuleFrom is { } rf) writer.WriteNumber("r0", rf); else writer.WriteNull("r0");
                    writer.WriteNumber("r1", item.RuleTo); writer.WriteNumber("v0", item.InstanceFrom); writer.WriteNumber("v1", item.InstanceTo);
                    writer.WriteStartObject("m");
                    foreach (var (role, (g0, g1, same, b0, b1)) in item.Members.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                        writer.WriteStartObject(role); writer.WriteString("g0", g0); writer.WriteString("g1", g1); writer.WriteBoolean("same", same);
                        writer.WriteNumber("b0", b0); writer.WriteNumber("b1", b1); writer.WriteEndObject();
                    }
                    writer.WriteEndObject(); writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            var text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The limit counts characters of the decoded string. Oldest records are dropped one at
            // a time until it fits, but a single remaining record is returned even if it is
            // longer.
            if (text.Length <= max || list.Count <= 1) return text;
            list.RemoveAt(0);
        }
    }

    /// <summary>Localized, no-save diagnostic for the read-only identity line.</summary>
    public static string IdentityWhy(HandStampIdentityState state) {
        ArgumentNullException.ThrowIfNull(state);
        // For an invalid signature, the saved value is shown cut to its first 24 characters.
        var savedSig = state.SignatureRole is { } sigRole ? state.Saved.GetValueOrDefault(sigRole) : null;
        // A mismatch role takes precedence over the signature role as the member to name.
        var focus = state.MismatchRole ?? state.SignatureRole;
        var detail = state.Reason switch {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", state.Rule),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", (savedSig ?? "").Length <= 24 ? savedSig ?? "" : savedSig![..24]),
            "id.why.mismatch" => Phrase("id.why.mismatch", Head8(focus is { } f ? state.Saved.GetValueOrDefault(f) : null),
                Head8(focus is not null && state.Rebuilt is { } r ? r.GetValueOrDefault(focus) : null)),
            "id.why.pending" => Phrase("id.why.pending", state.Rule, HandStampGeometryRules.Current),
            _ => Phrase(state.Reason),
        };
        // The member name is added only when a role is in focus, either map holds more than one
        // member, and the reason is a signature reason or SignatureMismatch is set.
        return focus is not null && (state.Saved.Count > 1 || (state.Rebuilt?.Count ?? 0) > 1) &&
               (state.Reason.StartsWith("id.why.sig.", StringComparison.Ordinal) || state.SignatureMismatch)
            ? Phrase("id.why.member", HandStampTemplateDefinition.RoleName(focus, true), detail) : detail;
    }
}
