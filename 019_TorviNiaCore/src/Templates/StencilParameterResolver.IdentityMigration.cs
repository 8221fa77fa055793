namespace TorviNia.Core.Templates;

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;

/// <summary>
/// Stencil payload. Identity (what the shape is), mirrors the cookie-cutter hub;
/// geometry rules (how existing shapes keep their meaning), migrations and
/// version bookkeeping.
/// </summary>
public static partial class StencilParameterResolver
{
    private static string ValueText(string key, TemplateParameterValue value) => value switch
    {
        TemplateNumberValue number => RoundTrip(number.Value),
        TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue enum_ => enum_.Value,
        TemplateBooleanValue bool_ => bool_.Value ? "1" : "0",
        TemplateTextValue text when StencilTemplateDefinition.ContentKeys.Contains(key) => CanonicalContent(key, text.Value),
        TemplateTextValue text => text.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>
    /// Strict table parse. Anything but a clean array of holes is null,
    /// never a guessed table: a hole the canvas cannot draw is a worse
    /// guess than a blank screen.
    /// </summary>
    public static IReadOnlyList<StencilHole>? ParseHoles(string text)
    {
        // A blank field is an empty table, not a malformed one.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<StencilHole>();
        var root = CookieCutterJson.Parse(text);
        // A non-array root, or a parse result that is not an element, yields null.
        if (root is not { ValueKind: JsonValueKind.Array } rows) return null;
        var holes = new List<StencilHole>(rows.GetArrayLength());
        foreach (var element in rows.EnumerateArray())
        {
            // null on anything malformed, so no row can half-apply
            var hole = StencilHole.FromJson(element);
            // One bad row discards the whole table.
            if (hole is null) return null;
            holes.Add(hole);
        }
        return holes;
    }

    /// <summary>The typed table, or null where the field is missing or malformed.</summary>
    public static IReadOnlyList<StencilHole>? Holes(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ParseHoles(T(values, "hole.items"));

    /// <summary>
    /// The canonical text of a table: each hole's JSON, comma-joined in brackets.
    /// </summary>
    public static string FormatHoles(IEnumerable<StencilHole> holes)
    {
        ArgumentNullException.ThrowIfNull(holes);
        return "[" + string.Join(",", holes.Select(h => h.Json)) + "]";
    }

    /// <summary>
    /// The next free hole id and its number, from the counter and the ids in the table.
    /// </summary>
    public static (string Id, int Number) NextHoleId(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The id is built from the counter and the existing "H" ids, so it should not collide with
        // a hole already in the table. An unreadable table contributes no ids.
        var n = NextNumber(values, "hole.n",
            (Holes(values) ?? Array.Empty<StencilHole>()).Select(h => h.Id), "H");
        return ("H" + n.ToString(CultureInfo.InvariantCulture), n);
    }

    /// <summary>A hole of the default size, its role the generic phrase for the id.</summary>
    public static StencilHole NewHole(string id, double x, double y, double diameter = 4.0)
        => StencilHole.Create(id, Phrase("hole.role.other", id), diameter, x, y);

    /// <summary>The spoken name: fixed phrases for L and R, else the stored role or the generic one.</summary>
    public static string HoleName(StencilHole hole)
    {
        ArgumentNullException.ThrowIfNull(hole);
        return hole.Id switch
        {
            "L" => Phrase("hole.role.L"),
            "R" => Phrase("hole.role.R"),
            _ => hole.Role.Length > 0 ? hole.Role : Phrase("hole.role.other", hole.Id),
        };
    }

    /// <summary>
    /// Why a saved signature cannot be used: missing, null, empty, not a
    /// fingerprint text, else null. Pure, so the order is test-covered.
    /// </summary>
    public static string? SignatureKind(bool present, string? saved)
        => !present ? "missing"
         : saved is null ? "null"
         : saved.Length == 0 ? "empty"
         : IsFingerprint(saved) ? null
         : "invalid";

    /// <summary>
    /// The identity state as one decision, with the saved signatures in a
    /// parameter: unknown rule, unusable signature, broken structure,
    /// mismatch against the rebuild, pending rule, else normal.
    /// </summary>
    public static StencilIdentityState IdentityDecide(int rule, bool structureValid,
        IReadOnlyDictionary<string, string?> saved, IReadOnlyCollection<string>? present,
        Func<int, IReadOnlyDictionary<string, string?>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // Roles sort by their place in AllRoles, and unlisted roles go last in ordinal order. This
        // fixes which bad signature or mismatch is reported first.
        var roles = saved.Keys
            .OrderBy(r =>
            {
                // The role list is copied to an array once per key.
                var index = Array.IndexOf(StencilTemplateDefinition.AllRoles.ToArray(), r);
                return index >= 0 ? index : int.MaxValue;
            })
            .ThenBy(r => r, StringComparer.Ordinal)
            .ToList();
        var signature = roles
            .Select(r => (Role: r, Kind: SignatureKind(present?.Contains(r) ?? (saved[r] is not null), saved[r])))
            .Where(x => x.Kind is not null)
            .Select(x => ((string Role, string Kind)?)(x.Role, x.Kind!))
            .FirstOrDefault();
        // An empty saved set is reported as a missing body signature, overriding the scan above,
        // which finds nothing to flag when there are no roles.
        if (saved.Count == 0) signature = ("body", "missing");

        // The rule check runs before the signature check, so an unknown rule wins even with a bad
        // signature. A rule of zero or below reads as missing rather than unknown. The
        // current-rule rebuild is offered only when the structure is valid.
        if (!StencilGeometryRules.IsKnown(rule))
            return new StencilIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                signature?.Kind, !structureValid, saved, null,
                structureValid ? rebuild(StencilGeometryRules.Current) : null) { SignatureRole = signature?.Role };

        if (signature is { } sig)
            return new StencilIdentityState("unknown", rule, "id.why.sig." + sig.Kind, sig.Kind, !structureValid, saved, null,
                structureValid ? rebuild(StencilGeometryRules.Current) : null) { SignatureRole = sig.Role };

        // With a broken structure no rebuild is attempted, so neither rebuilt nor current is
        // filled.
        if (!structureValid)
            return new StencilIdentityState("invalid", rule, "id.why.invalid", null, true, saved, null, null);

        var rebuilt = rebuild(rule);
        // Reuses the first rebuild when the saved rule is already current, so the rebuild runs
        // once instead of twice.
        var current = rule == StencilGeometryRules.Current ? rebuilt : rebuild(StencilGeometryRules.Current);
        // Any saved role whose rebuilt value is absent or different is the mismatch, checked in
        // role order; only then is a rebuilt role missing from the saved set reported. A rebuild
        // that returns null names the first role, or "body" when none is saved.
        var mismatch = rebuilt is not null
            ? roles.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) is not { } value || value != saved[r])
              ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k))
            : roles.FirstOrDefault() ?? "body";
        if (mismatch is not null)
            return new StencilIdentityState("unknown", rule, "id.why.mismatch", null, false, saved, rebuilt, current) { MismatchRole = mismatch };
        if (rule != StencilGeometryRules.Current)
            return new StencilIdentityState("pending", rule, "id.why.pending", null, false, saved, rebuilt, current);
        return new StencilIdentityState("normal", rule, "", null, false, saved, rebuilt, current);
    }

    /// <summary>
    /// The spoken reason for an identity state. A mismatch names the
    /// mismatching role, or else the signature role.
    /// </summary>
    public static string IdentityWhy(StencilIdentityState state)
    {
        static string neo(string? s) => string.IsNullOrEmpty(s) ? "—" : s;
        ArgumentNullException.ThrowIfNull(state);
        var signature = state.SignatureRole is { } signatureRole ? state.Saved.GetValueOrDefault(signatureRole) : null;
        var role = state.MismatchRole ?? state.SignatureRole;
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", state.Rule),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", (signature ?? "").Length <= 24 ? signature ?? "" : signature![..24]),
            "id.why.mismatch" => Phrase("id.why.mismatch", neo(role is null ? null : state.Saved.GetValueOrDefault(role)),
                neo(role is null ? null : state.Rebuilt?.GetValueOrDefault(role))),
            "id.why.pending" => Phrase("id.why.pending", state.Rule, StencilGeometryRules.Current),
            _ => Phrase(state.Reason),
        };
    }

    /// <summary>
    /// Fingerprint test, shared with the cookie-cutter resolver.
    /// </summary>
    public static bool IsFingerprint(string value) => CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>
    /// The pure part of the version bookkeeping: next member versions and
    /// the next shape instance, so the increment changes exactly what it
    /// should.
    /// </summary>
    /// <param name="members">role to (saved nominal, inherited, rule changed).</param>
    public static StencilVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Nominal, bool Inherited, bool RuleChanged)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var next = new Dictionary<string, (int Member, int Nominal, bool Inherited)>(StringComparer.Ordinal);
        foreach (var (role, member) in members)
        {
            var (nominal, inherited, ruleChanged) = member;
            // A member is bumped when inherited, or when a confirmed migration changed its rule.
            // The flag is set only for the second case: inherited members bump without it.
            var rebump = inherited || migrationConfirmed && ruleChanged;
            // Example: nominal 3, rebumped and not inherited, gives (3, 4, true). With no saved
            // nominal the result is always (0, 1, false).
            next[role] = nominal is { } n
                ? (n, rebump ? n + 1 : n, rebump && !inherited)
                : (0, 1, false);   // first start: freshen every member
        }
        // True only when every member already has a nominal and none is inherited; an empty member
        // set never counts as confirm-only.
        var confirmOnly = migrationConfirmed && members.Count > 0
            && members.Values.All(m => m.Nominal is not null && !m.Inherited);
        // The instance moves up by one on a parameter change or a confirmed migration, never more:
        // 5 becomes 6.
        return new StencilVersionPlan(instance, parametersChanged || migrationConfirmed ? instance + 1 : instance, next, confirmOnly);
    }

    /// <summary>
    /// Commit token of a confirmed apply. Keyed on the effective record so a
    /// position that changed between resolve and apply never passes as the
    /// same intent; members' versions join the record because discarding a
    /// rebuild must answer for it next time too.
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string?> saved, int rule, int instance,
        IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // The "\0null" marker keeps a null value apart from the literal text "null".
        string Seg(KeyValuePair<string, string?> p) => p.Key + ":" + (p.Value ?? "\0null");
        string MemberSeg(KeyValuePair<string, int> p) => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture);
        // Both segments sort keys ordinally so the token does not depend on dictionary order. With
        // no member versions the segment is empty, so it still differs from a present but empty
        // map only by the absent text.
        var memberSeg = memberVersions is null ? "" : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal).Select(MemberSeg));
        var segment = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(Seg));
        // a discard token is keyed on the exact rejected record, never on the
        // mode alone
        var record = draft is null ? "confirm" : "edit|" + Canonical(draft);
        // Fields are joined with "|" in a fixed order, so any change to the draft, the saved
        // values, the rule, the instance or the member versions gives a different token.
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            $"{record}|{segment}|{rule.ToString(CultureInfo.InvariantCulture)}|{instance.ToString(CultureInfo.InvariantCulture)}|{memberSeg}");
        // Only the first 32 hex chars, that is 128 bits of the SHA-256 digest, are kept.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes))[..32];
    }

    /// <summary>
    /// Strict read of the migration log, parsed with System.Text.Json. Any
    /// malformed record rejects the whole log: unreadable means empty plus a
    /// flag so the readout can say so, never an exception.
    /// </summary>
    public static (IReadOnlyList<StencilMigration> Log, bool Readable) MigrationLog(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        static string? nel(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
        // Non-integer or out-of-range numbers read as null, so they reject the record.
        static int? Int(JsonElement element, string name)
            => element.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetInt32(out var number)
                ? number
                : null;

        static bool? Bo(JsonElement element, string name)
            => element.TryGetProperty(name, out var property)
               && property.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? property.GetBoolean()
                : null;

        ArgumentNullException.ThrowIfNull(values);
        var raw = T(values, "id.log");
        // An absent or empty log reads as readable and empty, unlike malformed text.
        if (raw.Length == 0) return (Array.Empty<StencilMigration>(), true);   // no history yet, not a failure
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return (Array.Empty<StencilMigration>(), false);
            var log = new List<StencilMigration>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) return (Array.Empty<StencilMigration>(), false);
                if (nel(element, "at") is not { } at
                    || nel(element, "how") is not { } how
                    || Int(element, "r1") is not { } r1
                    || Int(element, "v0") is not { } v0
                    || Int(element, "v1") is not { } v1
                    || !element.TryGetProperty("m", out var mem) || mem.ValueKind != JsonValueKind.Object)
                    return (Array.Empty<StencilMigration>(), false);
                var members = new Dictionary<string, (string G0, string G1, bool Same, int B0, int B1)>(StringComparer.Ordinal);
                foreach (var entry in mem.EnumerateObject())
                {
                    // A member entry missing any field, or holding a mistyped one, rejects the
                    // whole log, not just that record.
                    if (entry.Value.ValueKind != JsonValueKind.Object
                        || nel(entry.Value, "g0") is not { } g0 || nel(entry.Value, "g1") is not { } g1
                        || Bo(entry.Value, "same") is not { } same
                        || Int(entry.Value, "b0") is not { } b0 || Int(entry.Value, "b1") is not { } b1)
                        return (Array.Empty<StencilMigration>(), false);
                    members[entry.Name] = (g0, g1, same, b0, b1);
                }
                // "r0" is optional and may be absent or null, while "r1", "v0" and "v1" are
                // required.
                log.Add(new StencilMigration(at, how, Int(element, "r0"), r1, v0, v1, members));
            }
            return (log, true);
        }
        catch (JsonException)
        {
            return (Array.Empty<StencilMigration>(), false);
        }
    }

    /// <summary>Newest eight, so the parameter cap cannot evict the latest.</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, StencilMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // A log that fails to read comes back empty, so appending to it starts a fresh log holding
        // only this record. Eight or fewer records survive, the newest last: with eight stored,
        // the oldest falls off.
        var log = MigrationLog(values).Log.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var buffer = new System.IO.MemoryStream();
            using (var w = new Utf8JsonWriter(buffer))
            {
                w.WriteStartArray();
                foreach (var record2 in log)
                {
                    w.WriteStartObject();
                    w.WriteString("at", record2.At);
                    w.WriteString("how", record2.How);
                    if (record2.RuleFrom is { } f0) w.WriteNumber("r0", f0); else w.WriteNull("r0");
                    w.WriteNumber("r1", record2.RuleTo);
                    w.WriteNumber("v0", record2.InstanceFrom);
                    w.WriteNumber("v1", record2.InstanceTo);
                    w.WriteStartObject("m");
                    foreach (var (role, (g0, g1, same, b0, b1)) in record2.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        w.WriteStartObject(role);
                        w.WriteString("g0", g0);
                        w.WriteString("g1", g1);
                        w.WriteBoolean("same", same);
                        w.WriteNumber("b0", b0);
                        w.WriteNumber("b1", b1);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            var text = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            // The 8000 cap counts UTF-16 chars of the written text. Records are dropped oldest
            // first until the text fits, but a single record is always returned even when it alone
            // exceeds the cap, so the log is never emptied to fit.
            if (text.Length <= 8000 || log.Count <= 1) return text;
            log.RemoveAt(0);   // drop oldest, keep the shape valid
        }
    }
}
