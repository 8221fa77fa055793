/*
 * Part of a static resolver for napkin ring designs. It covers the identity checks on stored
 * designs, version planning, the migration log, localized status text and custom SVG graphics.
 * IdentityDecide reads each saved signature through SignatureKind. It then compares the saved
 * signatures with those produced by the caller's rebuild function for the stored rule and the
 * current rule, and IdentityWhy turns the resulting state into a sentence. VersionPlan and
 * MigrationToken describe a confirmed migration, which MigrationLog and AppendMigration read from
 * and write to the JSON log stored under "id.log". The SVG members mostly forward to
 * CookieCutterParameterResolver and localize its reading.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public static partial class NapkinRingParameterResolver
{
    /// <summary>Failure kind of a saved signature: "missing" when it is absent, "null" or "empty"
    /// for a missing value, "invalid" when it is not a fingerprint, and null when it reads.</summary>
    public static string? SignatureKind(bool present, string? saved)
    {
        // The checks run in a fixed order, and the first one that applies wins. For example, a
        // present role saved as "" yields "empty" and never reaches the fingerprint test.
        if (!present) return "missing";
        if (saved is null) return "null";
        if (saved.Length == 0) return "empty";
        return IsFingerprint(saved) ? null : "invalid";
    }

    // Decides the identity state of a stored design: an unknown rule, an unreadable signature,
    // an invalid structure, a mismatch against the rebuilt signatures, a pending rule upgrade,
    // or normal.
    public static NapkinRingIdentityState IdentityDecide(
        int rule,
        bool structureValid,
        IReadOnlyDictionary<string, string?> saved,
        IReadOnlyCollection<string>? present,
        Func<int, IReadOnlyDictionary<string, string?>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // Roles are visited with "body" first and then in ordinal order, so body is reported first
        // when several roles fail. For example, keys lid, body, a are visited as body, a, lid.
        var order = saved.Keys.OrderBy(r => r == "body" ? 0 : 1).ThenBy(r => r, StringComparer.Ordinal).ToList();
        // the first saved role whose recorded signature does not read
        var sig = order.Select(r => (Role: r, bad: SignatureKind(present is null ? saved[r] is not null : present.Contains(r), saved[r]))).FirstOrDefault(x => x.bad is not null);
        // An empty saved map has no role to blame, so it is reported as a missing body signature.
        if (saved.Count == 0) sig = ("body", "missing");
        // An unknown rule takes precedence over every other check. A rule of zero or below is
        // explained as missing, and any other value as an unknown rule. The current-rule
        // signatures are still rebuilt when the structure is valid.
        if (!NapkinRingGeometryRules.IsKnown(rule))
            return new NapkinRingIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", sig.bad, !structureValid, saved, null,
                structureValid ? rebuild(NapkinRingGeometryRules.Current) : null) { SignatureRole = sig.bad is null ? null : sig.Role };
        // a recorded signature that cannot be read needs no reconstruction of the old rule
        if (sig.bad is { } badKind)
            return new NapkinRingIdentityState("unknown", rule, "id.why.sig." + badKind, badKind, !structureValid, saved, null,
                structureValid ? rebuild(NapkinRingGeometryRules.Current) : null) { SignatureRole = sig.Role };
        // With an invalid structure, nothing is rebuilt at all.
        if (!structureValid)
            return new NapkinRingIdentityState("invalid", rule, "id.why.invalid", null, true, saved, null, null);
        // The current-rule rebuild reuses the first result when the stored rule is already
        // current, so rebuild is called only once in that case.
        var rebuilt = rebuild(rule);
        var current = rule == NapkinRingGeometryRules.Current ? rebuilt : rebuild(NapkinRingGeometryRules.Current);
        // If the rebuild fails, the first saved role (or "body") is blamed. Otherwise the first
        // saved role whose rebuilt value is absent or different is blamed, and failing that, the
        // first rebuilt role the save lacks. Example: saved {body:x} with rebuilt {body:x, lid:y}
        // blames "lid".
        var mismatch = rebuilt is null ? order.FirstOrDefault() ?? "body"
            : order.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) is not { } value || value != saved[r]) ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k));
        if (mismatch is not null)
            return new NapkinRingIdentityState("unknown", rule, "id.why.mismatch", null, false, saved, rebuilt, current) { MismatchRole = mismatch };
        // Every signature matches, but under an older rule, so the design waits for an upgrade.
        if (rule != NapkinRingGeometryRules.Current)
            return new NapkinRingIdentityState("pending", rule, "id.why.pending", null, false, saved, rebuilt, current);
        return new NapkinRingIdentityState("normal", rule, "", null, false, saved, rebuilt, current);
    }

    /// <summary>Whether a saved value is spelled as a fingerprint.</summary>
    public static bool IsFingerprint(string value) => CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>Plans the next instance version and the version of every member.</summary>
    public static NapkinRingVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed, IReadOnlyDictionary<string, (int? Version, bool Manufacturing, bool ResultChanged)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        // For each member this holds its starting version, its next version and whether that
        // member is renewed.
        var versions = new Dictionary<string, (int First, int Next, bool Renew)>(StringComparer.Ordinal);
        foreach (var (id, (copied, manufacturing, resultChanged)) in members)
        {
            // The && binds tighter than ||, so a member changes when it is manufacturing, or when
            // a confirmed migration changed its result.
            var change = manufacturing || migrationConfirmed && resultChanged;
            // Examples: copied 3 with a confirmed result change gives (3, 4, true); copied 3 while
            // manufacturing gives (3, 4, false); a member with no copied version gives (0, 1,
            // false).
            versions[id] = copied is { } origin ? (origin, change ? origin + 1 : origin, change && !manufacturing) : (0, 1, false);
        }
        // The instance advances on any parameter change or a confirmed migration. The final flag
        // holds only for a confirmed migration with at least one member, where every member has a
        // version and none is manufacturing.
        return new NapkinRingVersionPlan(instance, parametersChanged || migrationConfirmed ? instance + 1 : instance, versions,
            migrationConfirmed && members.Count > 0 && members.Values.All(m => m.Version.HasValue && !m.Manufacturing));
    }

    /// <summary>
    /// Builds a plan with the body as its only member. Its manufacturing flag comes from
    /// geometryChanged when given, otherwise from the manufacturing part of the parameter changes.
    /// Its result-changed flag equals migrationConfirmed.
    /// </summary>
    public static NapkinRingVersionPlan VersionPlanFor(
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
        var bodyChange = geometryChanged ?? changes.Manufacturing;
        return VersionPlan(instance, changes.Any, migrationConfirmed,
            new Dictionary<string, (int? Version, bool Manufacturing, bool ResultChanged)>(StringComparer.Ordinal)
            {
                ["body"] = (body, bodyChange, migrationConfirmed),
            });
    }

    /// <summary>Token for a confirmed decision: the edited draft (or a plain confirmation), the saved
    /// values, the rule, the instance and the member versions, hashed.</summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance, IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Member versions are sorted ordinally and written with invariant digits, so dictionary
        // order and culture cannot change the token.
        var versions = memberVersions is null ? "" : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // A null value is written as "\0null", so it hashes differently from the literal text
        // "null".
        var stored = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + (p.Value ?? "\0null")));
        // A plain confirmation and an edited draft get distinct prefixes, so they never share a
        // token.
        var draftPart = draft is null ? "confirm" : "edit|" + Canonical(draft);
        var input = draftPart + "|" + stored + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture) + "|" + versions;
        // The token is the first 32 lowercase hex characters of the SHA-256, which is 16 of its 32
        // bytes.
        return System.Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input))).Substring(0, 32);
    }

    /// <summary>Reads the hidden migration log (a plain JSON array). A stored log that fails to
    /// parse is reported as not parsed.</summary>
    public static (IReadOnlyList<NapkinRingMigration> Entries, bool Parsed) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty stored log counts as a parsed, empty log.
        var raw = T(values, "id.log");
        if (raw.Length == 0) return ([], true);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Any deviation in shape rejects the whole log, not just one entry.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return ([], false);
            var entries = new List<NapkinRingMigration>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) return ([], false);
                // The fields at, how, r1, v0, v1 and an object "m" are required. r0 is read later
                // and may be absent or null.
                if (StringProperty(element, "at") is not { } at || StringProperty(element, "how") is not { } how
                    || I(element, "r1") is not { } r1 || I(element, "v0") is not { } v0 || I(element, "v1") is not { } v1
                    || element.TryGetProperty("m", out var ms) is false || ms.ValueKind != JsonValueKind.Object) return ([], false);
                var members = new Dictionary<string, (string Old, string New, bool SameBody, int BodyBefore, int BodyAfter)>(StringComparer.Ordinal);
                // Each member needs string g0 and g1, a boolean same, and integer b0 and b1, or
                // the log is rejected.
                foreach (var p in ms.EnumerateObject())
                    if (p.Value.ValueKind is not JsonValueKind.Object || StringProperty(p.Value, "g0") is not { } g0 || StringProperty(p.Value, "g1") is not { } g1
                        || Bo(p.Value, "same") is not { } same || I(p.Value, "b0") is not { } b0 || I(p.Value, "b1") is not { } b1) return ([], false);
                    else members[p.Name] = (g0, g1, same, b0, b1);
                entries.Add(new NapkinRingMigration(at, how, I(element, "r0"), r1, v0, v1, members));
            }
            return (entries, true);
        }
        catch (JsonException) { return ([], false); }

        // Only JSON numbers that fit an Int32 are accepted; 2.5 or 3e10 yield null and reject the
        // log.
        int? I(JsonElement d, string name) => d.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;
        bool? Bo(JsonElement d, string name) => d.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
        string? StringProperty(JsonElement d, string name) => d.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    /// <summary>Returns the stored log with one record appended, keeping the last eight entries and
    /// dropping the oldest while the text exceeds 8000 characters.</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // A stored log that fails to parse contributes no entries, so the result then holds only
        // the new record. Of the combined list, at most the last eight entries are kept.
        var entries = MigrationLog(values).Entries.Append(record).TakeLast(8).ToList();
        while (true)
        {
            // Each pass serializes the current list again from a fresh stream.
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var entry in entries)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", entry.At);
                    writer.WriteString("how", entry.How);
                    // A missing source rule is written as JSON null, which MigrationLog reads back
                    // as null.
                    if (entry.RuleFrom is { } from) writer.WriteNumber("r0", from); else writer.WriteNull("r0");
                    writer.WriteNumber("r1", entry.RuleTo);
                    writer.WriteNumber("v0", entry.InstanceFrom);
                    writer.WriteNumber("v1", entry.InstanceTo);
                    writer.WriteStartObject("m");
                    // Members are written in ordinal order, so the same record always produces the
                    // same text.
                    foreach (var (name, (old, neu, same, before, after)) in entry.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject(name);
                        writer.WriteString("g0", old);
                        writer.WriteString("g1", neu);
                        writer.WriteBoolean("same", same);
                        writer.WriteNumber("b0", before);
                        writer.WriteNumber("b1", after);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            var encoded = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // Length counts UTF-16 characters of the decoded text. The oldest entry is dropped
            // until the text fits within 8000 characters. A single entry is returned even if it
            // exceeds the limit, which keeps the loop finite.
            if (encoded.Length <= 8000 || entries.Count <= 1) return encoded;
            entries.RemoveAt(0);
        }
    }

    /// <summary>The localized sentence explaining an identity state.</summary>
    public static string IdentityWhy(NapkinRingIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The saved signature text is only available when the state names a failing signature
        // role.
        var signature = state.SignatureRole is { } signatureRole ? state.Saved.GetValueOrDefault(signatureRole) : null;
        // A mismatch role takes precedence over a signature role for the comparison sentence.
        var role = state.MismatchRole ?? state.SignatureRole;
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", state.Rule),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", (signature ?? "").Length <= 24 ? signature ?? "" : signature!.Substring(0, 24)),
            "id.why.mismatch" => Phrase("id.why.mismatch",
                Abbreviate(role is null ? null : state.Saved.GetValueOrDefault(role)),
                Abbreviate(role is null ? null : state.Rebuilt?.GetValueOrDefault(role))),
            "id.why.pending" => Phrase("id.why.pending", state.Rule, NapkinRingGeometryRules.Current),
            _ => Phrase(state.Reason),
        };
    }

    /// <summary>
    /// For example, layer "x" with shortName looks up "lay.short.x".
    /// </summary>
    public static string LayerName(string layer, bool shortName = false) => Phrase((shortName ? "lay.short." : "lay.") + layer);

    // Status words and sentences come from the phrase table; unknown keys fall back to the kind name.
    public static string StateWord(string state) => Phrases.TryGetValue("st." + state, out var w) ? w : state;

    public static string StateText(string state, string? word, string? limit)
    {
        // the limit sentence applies unless the state is off, unknown or na
        var text = word ?? StateWord(state);
        // A null or empty limit leaves just the word.
        return limit is { Length: > 0 } && state is not ("off" or "unknown" or "na") ? Phrase("status.lim", text, limit) : text;
    }

    public static string StatusLine(IEnumerable<(string Layer, string State)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Each layer is shown with its short name and its state, joined by ReadingSeparator.
        return string.Join(ReadingSeparator, layers.Select(l => Phrase("status.line", LayerName(l.Layer, true), l.State)));
    }

    /// <summary>
    /// Like StateWord, an unknown relation falls back to its own name.
    /// </summary>
    public static string RelationName(string relation) => Phrases.TryGetValue("rel." + relation, out var w) ? w : relation;
    public static string PhaseName(string phase) => Phrase("phase." + phase);
    public static string PhaseMover(string phase) => Phrase("mover." + phase);
    public static string DimensionLayerName(string layer) => Phrase("dim." + layer);

    // Glyph findings for the import gate.
    public static string CodePoint(Rune rune) => "U+" + rune.Value.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// A space is replaced by its phrase, since the bare character would not be visible in the
    /// item.
    /// </summary>
    public static string GlyphMissingItem(Rune rune) =>
        Phrase("glyphMissing.item", rune.Value == 0x20 ? Phrase("glyph.space") : rune.ToString());

    public static string StyleName(string style) => NapkinRingTemplateDefinition.StyleName(style);

    // Custom graphic: the shared SVG reading, with localized findings.
    public static IReadOnlyList<string> SvgLossyCodes => CookieCutterParameterResolver.SvgLossyCodes;
    public static IReadOnlyList<(string Unit, double Factor)> SvgUnitChoices => CookieCutterParameterResolver.SvgUnitChoices;
    public static CookieCutterSvgRead ReadSvg(string text, double tolerance) => Localize(CookieCutterParameterResolver.ReadSvg(text, tolerance));

    // The "inner" role with a fallback side of 70; with FitShortSide, the graphic's longer
    // extent is scaled to SvgFitFactor of that side.
    public static CookieCutterSvgRoleResult SvgForRole(string text, NapkinRingSvgOptions? options = null)
    {
        options ??= new NapkinRingSvgOptions();
        // An explicit MillimetersPerUnit wins; FitShortSide is used only when that is absent.
        double? mm = options.MillimetersPerUnit;
        if (mm is null && options.FitShortSide is { } fit)
        {
            // The graphic is read here only to measure its bounds. If it has no bounds, the scale
            // stays null.
            var outer = CookieCutterParameterResolver.ReadSvg(text, 0.05).Bounds;
            if (outer is not null)
            {
                var span = Math.Max(outer.X1 - outer.X0, outer.Y1 - outer.Y0);
                // Example: bounds 200 by 50 with fit 40 give span 200, so mm = SvgFitFactor × 0.2.
                // A zero span is divided by 1 instead.
                mm = SvgFitFactor * fit / (span > 0 ? span : 1);
            }
        }
        var result = CookieCutterParameterResolver.SvgForRole(text, SvgRoleInner, new CookieCutterSvgRoleOptions(TargetLongSide: 70, MillimetersPerUnit: mm));
        // The with-expression keeps the role result and swaps in the localized reading.
        return result with { Read = Localize(result.Read) };
    }

    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource) => CookieCutterParameterResolver.SvgItems(result, resource);

    // The thin contours: line items whose effective width is positive but below 0.6 mm.
    public static IReadOnlyList<CookieCutterItem> ThinLineItems(IEnumerable<CookieCutterItem> items, double globalWidth)
    {
        ArgumentNullException.ThrowIfNull(items);
        var output = new List<CookieCutterItem>();
        // The 1e-7 margin keeps widths that are only a rounding error below 0.6 from being
        // flagged. Widths of zero or less are never counted as thin.
        foreach (var item in items)
            if (item.IsLine && item.EffectiveWidth(globalWidth) is var w && w > 0 && w < 0.6 - 1e-7)
                output.Add(item);
        return output.ToArray();
    }

    public static string SvgContentId(string source) => CookieCutterParameterResolver.SvgContentId(source);
    public static bool IsSvgContentId(string id) => CookieCutterParameterResolver.IsSvgContentId(id);

    // Adoption key: SHA-256 over the rule, content id, role, kept units and losses.
    public static string SvgAdoptKey(string contentId, CookieCutterSvgRead read, string role = "inner", int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        // Kept names and losses are serialized as JSON arrays in their given order, so reordering
        // them changes the key.
        var keep = JsonSerializer.Serialize(read.Keep.Select(k => k.Name).ToArray());
        var loss = JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        var input = "F33adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + role + "|" + keep + "|" + loss;
        // Unlike MigrationToken, the full 64-character lowercase hex digest is returned.
        return System.Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
    }
}
