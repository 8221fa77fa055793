using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// Pure bookmark identity/version/radius semantics.
/// </summary>
public static partial class BookmarkParameterResolver
{
    // ── identity decision ──

    /// <summary>
    /// Decide an instance's geometry state from its saved identity, the
    /// bodies present and the bodies the current template draws for a
    /// rule — WITHOUT touching the filesystem or the template bytes (the
    /// caller supplies |rebuild|, a rule → rebuilt role→DXF map or null
    /// when that rule gives no rebuild).
    ///
    /// A saved body is REBUILT under the saved rule and MISMATCHES when
    /// that rebuild differs from it.
    /// </summary>
    public static BookmarkIdentityState IdentityDecide(
        int rule,
        bool structureValid,
        IReadOnlyDictionary<string, string> saved,
        IReadOnlyCollection<string>? present,
        // rule → role → rebuilt DXF utf8, or null
        Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        var sigOrder = saved.Keys
            .OrderBy(r => r == "body" ? 0 : 1) // body first
            .ThenBy(r => r, StringComparer.Ordinal)
            .ToList();
        // Picks the first role, body first and then by ordinal name, whose signature is flagged.
        // With no present set, a role counts as present when its saved value is non-null. An empty
        // saved map is treated as a missing body signature.
        var badGroup = sigOrder
            .Select(r => (r, SignatureKind(present == null ? saved[r] != null : present.Contains(r), saved[r])))
            .Where(x => x.Item2 != null)
            .Select(x => ((string, string)?)(x.r, x.Item2!))
            .FirstOrDefault()
            ?? (saved.Count == 0 ? ("body", "missing") : ((string, string)?)null);

        // An unknown rule is checked before any signature problem, so a bad signature under an
        // unknown rule still reports the rule. A rule of zero or less reads as missing, not
        // unknown.
        if (!BookmarkGeometryRules.IsKnown(rule))
        {
            // Only a current-rule rebuild is attached, and only when the structure is valid; the
            // saved rule cannot be rebuilt.
            return new BookmarkIdentityState(
                "unknown",
                rule,
                rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                badGroup?.Item2,
                !structureValid,
                saved,
                null,
                structureValid ? rebuild(BookmarkGeometryRules.Current) : null)
            { SignatureRole = badGroup?.Item1 };
        }
        // Signature problems outrank an invalid structure, so an invalid, badly signed instance
        // reports the signature.
        if (badGroup is { } bg)
        {
            // A saved body whose signature is wrong or missing: the one
            // current-rule rebuild is attached so the state can explain
            // which groups changed. unknown, never normal.
            return new BookmarkIdentityState(
                "unknown",
                rule,
                "id.why.sig." + bg.Item2,
                bg.Item2,
                !structureValid,
                saved,
                null,
                structureValid ? rebuild(BookmarkGeometryRules.Current) : null)
            { SignatureRole = bg.Item1 };
        }
        // An invalid structure never calls rebuild, so neither rebuild slot is filled.
        if (!structureValid)
        {
            return new BookmarkIdentityState(
                "invalid", rule, "id.why.invalid", null, true, saved, null, null);
        }

        // When the saved rule is current, rebuild runs once and both slots share the same map.
        var rebuilt = rebuild(rule);
        // sigMatching: the engine rebuild when the saved rule is current,
        // else a current-rule rebuild — the excerpt comparison target.
        var rebuiltCurrent = rule == BookmarkGeometryRules.Current
            ? rebuilt
            : rebuild(BookmarkGeometryRules.Current);
        // The first body whose rebuild differs from the saved one, or a
        // rebuilt group that was never saved.
        var mismatchedRole = rebuilt == null
            ? sigOrder.FirstOrDefault() ?? "body"
            : sigOrder.FirstOrDefault(
                    r => rebuilt.GetValueOrDefault(r) is not { } text || text != saved[r])
                ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k));
        // Any mismatch makes the state unknown, even when the saved rule is current.
        if (mismatchedRole != null)
        {
            return new BookmarkIdentityState(
                "unknown",
                rule,
                "id.why.mismatch",
                null,
                false,
                saved,
                rebuilt,
                rebuiltCurrent)
            { MismatchRole = mismatchedRole };
        }
        // A matching rebuild under an older known rule is pending. Only the current rule with
        // every body matching is normal, and normal has an empty reason.
        return rule != BookmarkGeometryRules.Current
            ? new BookmarkIdentityState("pending", rule, "id.why.pending", null, false, saved, rebuilt, rebuiltCurrent)
            : new BookmarkIdentityState("normal", rule, "", null, false, saved, rebuilt, rebuiltCurrent);
    }

    /// <summary>
    /// Normal mode's float-wire guard — the exact one the compiled engine
    /// enforces (CookieCutterParameterResolver.IsFingerprint), not a second
    /// interpretation.
    /// </summary>
    public static bool IsFingerprint(string? value) =>
        CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>
    /// The edit's monotone version plan. |members| carries, per body role,
    /// the saved version (null = that body has no live signature), whether
    /// its signature moved and whether it takes part in a migration; a
    /// moved signature or a confirmed migration advances that body, and
    /// any parameter change or a confirmed migration advances the instance.
    /// </summary>
    public static BookmarkVersionPlan VersionPlan(
        int instance,
        bool parametersChanged,
        bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? S1, bool Signature, bool Migration)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var built = new Dictionary<string, (int Next, int B1, bool Confirmed)>(StringComparer.Ordinal);
        foreach (var (role, (s1, signature, migration)) in members)
        {
            // A member advances when its signature moved, or when a migration is confirmed and it
            // takes part. It is flagged as confirmed only in the second case. With a saved version
            // of 3, a moved signature gives (3, 4, false) and a migration alone gives (3, 4,
            // true).
            var confirmed = signature || (migrationConfirmed && migration);
            // A member with no saved version always plans (0, 1, false), whatever its flags say.
            built[role] = s1 is int saved
                ? (saved, confirmed ? saved + 1 : saved, confirmed && !signature)
                : (0, 1, false);
        }

        // The instance settles only on a confirmed migration where every member has a saved
        // version and none moved its signature. An empty member set never settles.
        var settle = migrationConfirmed && members.Count > 0 &&
                     members.Values.All(m => m.S1 != null && !m.Signature);
        return new BookmarkVersionPlan(
            instance,
            parametersChanged || migrationConfirmed ? instance + 1 : instance,
            built,
            settle);
    }

    /// <summary>
    /// The version plan of one whole-set edit/confirm: the ONE "body"
    /// member is the whole set on both sides.
    /// </summary>
    public static BookmarkVersionPlan VersionPlanFor(
        int instance,
        int? body,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? rawBefore = null,
        IReadOnlyDictionary<string, string>? rawAfter = null,
        bool? geometryChanged = null,
        bool migrationConfirmed = false)
    {
        var changes = Changes(before, after, rawBefore, rawAfter);
        // An explicit geometryChanged overrides what the parameter diff says about manufacturing.
        bool g = geometryChanged ?? changes.Manufacturing;
        return VersionPlan(
            instance,
            changes.Any,
            migrationConfirmed,
            new Dictionary<string, (int? S1, bool Signature, bool Migration)>(StringComparer.Ordinal)
            {
                // The single body member takes part in the migration exactly when a migration is
                // confirmed.
                ["body"] = (body, g, migrationConfirmed)
            });
    }

    /// <summary>
    /// fp of a pending/confirmed migration choice for non-UI callers: which
    /// choice the response state offered, bound against it on a confirm.
    /// </summary>
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved,
        int rule,
        int instance,
        IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Entries are sorted ordinally so the token does not depend on dictionary order.
        var versions = memberVersions == null
            ? ""
            : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // A null value becomes "\0null", so it never hashes the same as the literal text "null".
        var savedKey = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + ":" + (p.Value ?? "\0null")));
        // A null draft marks a confirm. Any draft marks an edit and folds in its canonical form,
        // so an edit token can never match a confirm token.
        var composite = (draft == null ? "confirm" : "edit|" + Canonical(draft, null)) + "|" + savedKey
            + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|"
            + instance.ToString(CultureInfo.InvariantCulture) + "|" + versions;
        // The token is the first 32 hex characters, 16 bytes, of the SHA-256 hash.
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(composite)))[..32];
    }

    // ── the editable migration log ──

    /// <summary>
    /// Decode the migration log from a parameter set's id.log text;
    /// |Ok=false| = corrupt (unreadable/not an array/missing fields) —
    /// callers treat that as an empty history.
    /// </summary>
    public static (IReadOnlyList<BookmarkMigration> Migrations, bool Ok) MigrationLog(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        static int? I(JsonElement d, string name) =>
            d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i) ? i : null;
        static bool? Bo(JsonElement d, string name) =>
            d.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean() : null;
        ArgumentNullException.ThrowIfNull(values);
        // An absent or empty log is a valid empty history, not corruption.
        var text = T(values, "id.log");
        if (text.Length == 0)
        {
            return (Array.Empty<BookmarkMigration>(), true);
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (Array.Empty<BookmarkMigration>(), false);
            }

            var list = new List<BookmarkMigration>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // One malformed record rejects the whole log rather than skipping that record. r0
                // alone is optional and may be null or absent.
                if (e.ValueKind != JsonValueKind.Object ||
                    ReadString(e, "at") is not string at ||
                    ReadString(e, "how") is not string how ||
                    I(e, "r1") is not int r1 ||
                    I(e, "v0") is not int v0 ||
                    I(e, "v1") is not int v1 ||
                    !e.TryGetProperty("m", out var m) || m.ValueKind != JsonValueKind.Object)
                    return (Array.Empty<BookmarkMigration>(), false);
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var p in m.EnumerateObject())
                {
                    // Every member must carry all five fields with the right JSON types, or the
                    // whole log is corrupt.
                    if (p.Value.ValueKind != JsonValueKind.Object ||
                        ReadString(p.Value, "g0") is not string g0 ||
                        ReadString(p.Value, "g1") is not string g1 ||
                        Bo(p.Value, "same") is not bool same ||
                        I(p.Value, "b0") is not int b0 ||
                        I(p.Value, "b1") is not int b1)
                        return (Array.Empty<BookmarkMigration>(), false);
                    members[p.Name] = (g0, g1, same, b0, b1);
                }

                list.Add(new BookmarkMigration(at, how, I(e, "r0"), r1, v0, v1, members));
            }

            return (list, true);
        }
        catch (JsonException)
        {
            return (Array.Empty<BookmarkMigration>(), false); // corrupt log = history unavailable
        }
    }

    /// <summary>
    /// Append one record to a parameter set's migration log, keeping the
    /// 8 newest records and dropping the oldest while the JSON passes
    /// 8000 characters — an unbounded log would bloat every open of such
    /// a file.
    /// </summary>
    public static string AppendMigration(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);

        // The new record is appended and then only the last 8 are kept, so 8 saved records plus 1
        // new one drops the oldest. A corrupt log reads as empty, so appending to it starts a
        // fresh history.
        var log = new List<BookmarkMigration>(MigrationLog(values).Migrations.Append(record).TakeLast(8));
        while (true)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartArray();
                foreach (var migration in log)
                {
                    w.WriteStartObject();
                    w.WriteString("at", migration.At);
                    w.WriteString("how", migration.How);
                    if (migration.RuleFrom is int ruleFrom)
                    {
                        w.WriteNumber("r0", ruleFrom);
                    }
                    else
                    {
                        w.WriteNull("r0");
                    }

                    w.WriteNumber("r1", migration.RuleTo);
                    w.WriteNumber("v0", migration.InstanceFrom);
                    w.WriteNumber("v1", migration.InstanceTo);

                    w.WriteStartObject("m");
                    // Roles are written in ordinal order so the same log always serialises to the
                    // same text.
                    foreach (var (role, member) in migration.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        w.WriteStartObject(role);
                        w.WriteString("g0", member.G0);
                        w.WriteString("g1", member.G1);
                        w.WriteBoolean("same", member.Same);
                        w.WriteNumber("b0", member.B0);
                        w.WriteNumber("b1", member.B1);
                        w.WriteEndObject();
                    }

                    w.WriteEndObject();
                    w.WriteEndObject();
                }

                w.WriteEndArray();
            }

            var json = Encoding.UTF8.GetString(ms.ToArray());
            // Length counts UTF-16 characters of the decoded JSON. A single record is kept even
            // when it alone passes 8000, so the newest record is never dropped.
            if (json.Length <= 8000 || log.Count <= 1)
            {
                return json;
            }

            // Drops the oldest record and serialises again until the log fits.
            log.RemoveAt(0);
        }
    }

    // ── exhaustive state prose ──

    /// <summary>
    /// The transparent-state card's EXHAUSTIVE reason prose: every distinct
    /// reason maps to one phrase; anything unforeseen renders through its
    /// own phrase key.
    /// </summary>
    public static string IdentityWhy(BookmarkIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var saved = state.SignatureRole == null
            ? null
            : state.Saved.GetValueOrDefault(state.SignatureRole);
        var sigRole = state.MismatchRole ?? state.SignatureRole;
        // The invalid-signature excerpt is cut to its first 24 characters. A null saved value
        // shows as empty.
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", state.Rule),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", (saved ?? "") switch
            {
                var text when text.Length <= 24 => text,
                var text => text[..24],
            }),
            "id.why.mismatch" => Phrase(
                "id.why.mismatch",
                Excerpt(sigRole == null
                    ? null
                    : state.Saved.GetValueOrDefault(sigRole)),
                Excerpt(sigRole == null
                    ? null
                    : state.Rebuilt?.GetValueOrDefault(sigRole))),
            "id.why.pending" => Phrase(
                "id.why.pending",
                state.Rule,
                BookmarkGeometryRules.Current),
            _ => Phrase(state.Reason), // id.why.missing and anything unforeseen
        };
    }

    // ── radius guard ──

    private static string R3(double v) => R(v, 3);

    /// <summary>
    /// Blocking radius failures (value > limit). Order: rod, then head.
    /// </summary>
    public static IReadOnlyList<BookmarkRadiusError> RadiusErrors(BookmarkChain chain, string head)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var errors = new List<BookmarkRadiusError>();
        void Check(string field, double value, double limit, IReadOnlyList<string> related, string why)
        {
            // Non-finite values or limits are skipped, not reported. A radius up to Eps over its
            // limit still passes.
            if (!double.IsFinite(value) || !double.IsFinite(limit) || value <= limit + Eps)
            {
                return;
            }

            errors.Add(new BookmarkRadiusError(
                field,
                value,
                limit,
                related,
                Phrase("rcOver", BookmarkTemplateDefinition.FieldLabel(field), R3(value), R3(limit), why)));
        }

        // An S01 chain checks only b.rc and returns early; rod and head are never checked for it.
        if (chain.IsS01)
        {
            // The S01 slip caps its corner radius by half its smaller side;
            // round ends carry no such radius.
            if (!chain.RoundEnd)
            {
                Check(
                    "b.rc",
                    chain.Brc,
                    Math.Min(chain.W, chain.L) / 2.0,
                    ["b.W", "b.L"],
                    Phrase("rcOver.why.slip", R3(chain.W), R3(chain.L)));
            }

            return errors;
        }

        var rodLen = chain.Yj + chain.Ov;
        // A rod shorter than the bookmark is wide is capped by half its length, and the dimensions
        // related to that cap change. With W = 20 and Yj + Ov = 12, the limit is 6, not 10.
        if (rodLen / 2.0 < chain.W / 2.0 - Eps)
        {
            Check("b.rt", chain.Rt, rodLen / 2.0, ["b.L", "q.H", "q.ov"],
                Phrase("rcOver.why.rodLen", R3(rodLen)));
        }
        else
        {
            Check("b.rt", chain.Rt, Math.Min(chain.W / 2.0, rodLen / 2.0), ["s.W"],
                Phrase("rcOver.why.rod", R3(chain.W)));
        }

        // Only rounded-rectangle and ticket heads carry a q.rc limit. Other shapes report no head
        // error.
        if (head is "rrect" or "ticket")
        {
            var headWhy = Phrase("rcOver.why.head", R3(chain.Wq), R3(chain.H));
            Check(
                "q.rc",
                chain.Rc,
                Math.Min(chain.Wq, chain.H) / 2.0,
                ["q.W", "q.H"],
                head == "ticket" ? Phrase("rcOver.why.ticket", headWhy) : headWhy);
        }

        return errors;
    }

    /// <summary>
    /// Form-side overload over the SAME typed chain.
    /// </summary>
    public static IReadOnlyList<BookmarkRadiusError> RadiusErrors(BookmarkSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var chain = Chain(spec);
        // An unusable chain yields no errors rather than throwing. A missing head shape is checked
        // as rrect.
        return chain.Ok ? RadiusErrors(chain, spec.Head?.Shape ?? "rrect")
            : Array.Empty<BookmarkRadiusError>();
    }

    /// <summary>
    /// The API face: params dict → resolved spec → |RadiusErrors|.
    /// </summary>
    public static IReadOnlyList<BookmarkRadiusError> RadiusErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null) =>
        RadiusErrors(Resolve(values, raw));

    /// <summary>
    /// The FORM face: one radius's limit under the current spec (the
    /// display hint); null when the chain is unusable or the field has no
    /// limit for this shape.
    /// </summary>
    public static double? RadiusLimit(BookmarkSpec spec, string field)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(field);
        var c = Chain(spec);
        if (!c.Ok)
        {
            return null;
        }

        return field switch
        {
            "b.rc" when c.IsS01 && !c.RoundEnd => Math.Min(c.W, c.L) / 2.0,
            "b.rt" when !c.IsS01 => Math.Min(c.W / 2.0, (c.Yj + c.Ov) / 2.0),
            "q.rc" when
                !c.IsS01 && spec.Head?.Shape is "rrect" or "ticket" =>
                Math.Min(c.Wq, c.H) / 2.0,
            _ => null
        };
    }

    /// <summary>
    /// Repairs in priority order: shrink the radius to its limit first,
    /// then enlarge the dimensions that cap it.
    /// </summary>
    public static IReadOnlyList<BookmarkRadiusFix> RadiusFixes(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkRadiusError error,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(error);
        var fixes = new List<BookmarkRadiusFix>();
        var radiusMm = error.Value;
        // A typed field text wins over the stored number, as it does for the error being fixed.
        double N(string key) => raw != null && raw.TryGetValue(key, out var text)
            ? ParseNumber(text)
            : BookmarkParameterResolver.N(values, key);
        void R(string label, params (string Key, double Value)[] changes) =>
            fixes.Add(new BookmarkRadiusFix(label, changes.ToDictionary(
                c => c.Key, c => (TemplateParameterValue)new TemplateNumberValue(c.Value), StringComparer.Ordinal)));
        // Doubling the radius gives the smallest dimension that lets it fit, since each cap is
        // half a side.
        var doubled = BookmarkTemplateDefinition.Fixed(2.0 * error.Value, 3);
        var limitValue = BookmarkTemplateDefinition.Fixed(error.Limit, 3);
        // When rounding the limit to three places lands above the true limit, it is stepped down
        // by 0.001 so the suggested radius is not rejected again.
        if (limitValue > error.Limit + Eps)
        {
            limitValue = BookmarkTemplateDefinition.Fixed(limitValue - 0.001, 3);
        }

        // The shrink-to-limit repair is always offered first, whatever the field.
        R(Phrase(
            "fix.rc.limit",
            BookmarkTemplateDefinition.FieldLabel(error.Field),
            R3(limitValue)), (error.Field, limitValue));
        switch (error.Field)
        {
            case "b.rc":
                // Widening the slip only helps when its length already fits twice the radius,
                // because the cap is the smaller of the two sides.
                if (N("b.L") >= 2 * radiusMm)
                {
                    R(Phrase("fix.rc.slipW", R3(2 * radiusMm), R3(radiusMm)), ("b.W", doubled));
                }

                break;
            case "b.rt":
                R(Phrase("fix.rc.rodW", R3(2 * radiusMm), R3(radiusMm)), ("s.W", doubled));
                break;
            case "q.rc":
                var w = N("q.W");
                // The height fix also widens the head when its width is short too, so a single
                // repair clears both caps.
                if (N("q.H") < 2 * radiusMm)
                {
                    if (w < 2 * radiusMm)
                    {
                        R(Phrase("fix.rc.headH", R3(2 * radiusMm), R3(radiusMm)), ("q.H", doubled), ("q.W", doubled));
                    }
                    else
                    {
                        R(Phrase("fix.rc.headH", R3(2 * radiusMm), R3(radiusMm)), ("q.H", doubled));
                    }
                }
                else if (w < 2 * radiusMm)
                {
                    R(Phrase("fix.rc.headW", R3(2 * radiusMm), R3(radiusMm)), ("q.W", doubled));
                }

                break;
        }

        return fixes;
    }
}
