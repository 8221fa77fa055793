namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// The split-collar body's parameter response model: change classification, identity
/// decisions, member version plans, migration tokens and the resource-keyed status texts.
public static partial class SplitCollarParameterResolver
{
    /// Resolved-value changesets: the parameters whose canonical rows differ (raw rows fold
    /// into their parameter), the dependencies they touch, and whether the manufacturing key
    /// changed.
    public static SplitCollarChangeSet Changes(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? rawBefore = null,
        IReadOnlyDictionary<string, string>? rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        Dictionary<string, string> b = CanonicalRows(before, rawBefore).ToDictionary(
            r => r.Key, r => r.Text, StringComparer.Ordinal);
        Dictionary<string, string> a = CanonicalRows(after, rawAfter).ToDictionary(
            r => r.Key, r => r.Text, StringComparer.Ordinal);
        // Raw rows are folded into their parameter name before Distinct. A parameter whose raw and
        // canonical rows both changed is therefore listed once. The result is sorted ordinally so
        // the key list is stable.
        List<string> keys = [.. b.Keys.Union(a.Keys, StringComparer.Ordinal)
            .Where(k => b.GetValueOrDefault(k) != a.GetValueOrDefault(k))
            .Select(k => k.StartsWith("raw:", StringComparison.Ordinal)
                ? k["raw:".Length..] : k)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];
        HashSet<string> dependencies = keys.Select(ChangeDependency)
            .ToHashSet(StringComparer.Ordinal);
        // The manufacturing flag compares the whole key, not the per-parameter rows. Raw values
        // feed it the same way as they do the rows.
        bool manufacturing = ManufacturingKey(before, rawBefore)
            != ManufacturingKey(after, rawAfter);
        return new SplitCollarChangeSet(keys, dependencies, manufacturing);
    }

    /// One parameter's response dependency. Number fields resolve through the definition;
    /// other keys are classified by their prefix or name, and unknown keys fall back to "geo".
    public static string ChangeDependency(string key) => (key ?? "") switch
    {
        _ when SplitCollarTemplateDefinition.IsNumber(key)
            => SplitCollarTemplateDefinition.FieldDependency(key),
        string k when k.StartsWith("fx.", StringComparison.Ordinal) => "fx",
        string k when SplitCollarTemplateDefinition.IsRecordKey(k) => "rec",
        "mem.ids" => "mem",
        string k when SplitCollarTemplateDefinition.IsSpecKey(k) => "fast",
        string k when k.StartsWith("shaft.", StringComparison.Ordinal) => "ref",
        string k when k.StartsWith("process.", StringComparison.Ordinal)
                      || k is "evaluation.target" or "install.dir" => "chk",
        "structure" => "geo",
        "fit.deltaView" => "view",
        "output.pose" => "out",
        "preset" or "tpl" or "tplVer" => "meta",
        _ => "geo"
    };

    /// Round-trip number text with invariant culture, integer/enum/boolean exact text.
    private static string ValueText(TemplateParameterValue value) => value switch
    {
        TemplateNumberValue n => RoundTrip(n.Value),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "1" : "0",
        TemplateTextValue t => t.Value,
        _ => value?.GetType().Name ?? "?"
    };

    /// Signature reader: "missing" (not present), "null", "empty", "invalid" (not a
    /// fingerprint), otherwise null meaning a well-formed fingerprint pending comparison.
    public static string? SignatureKind(bool present, string? saved) =>
        !present ? "missing"
        : saved == null ? "null"
        : saved.Length == 0 ? "empty"
        : IsFingerprint(saved) ? null
        : "invalid";

    public static bool IsFingerprint(string value) =>
        CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>
    /// Roles outside the canonical print list sort after every known role. Callers add an ordinal
    /// tie-break so their order stays deterministic.
    /// </summary>
    private static int RoleOrder(string role) =>
        SplitCollarTemplateDefinition.AllPrintRoles.ToList().IndexOf(role) is var i and >= 0
            ? i : int.MaxValue;

    /// The identity decision for a persisted rule and its saved signatures. Conflicts make the
    /// state invalid; an unknown rule, a bad signature or a mismatch against the rebuilt
    /// recipes make it unknown; the mismatch role is the first role in canonical order whose
    /// signature disagrees. An older known rule that still matches is pending.
    public static SplitCollarIdentityState IdentityDecide(
        int rule,
        bool structureValid,
        IReadOnlyDictionary<string, string> saved,
        IReadOnlyCollection<string>? present,
        Func<int, IReadOnlyDictionary<string, string>?> rebuild,
        IReadOnlyList<SplitCollarIdConflict>? conflicts = null,
        int? currentRule = null,
        Func<int, bool>? isKnown = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // With no current rule given, rule 1 is treated as current.
        int cur = currentRule ?? 1;
        IReadOnlyList<SplitCollarIdConflict> conf = conflicts ?? [];
        // Roles are read in canonical print order so the first bad signature reported is stable
        // across dictionary orderings.
        List<string> roles = saved.Keys
            .OrderBy(RoleOrder).ThenBy(r => r, StringComparer.Ordinal).ToList();
        (string Role, string? Kind)? firstKind = roles.Select(r => (Role: r,
                Kind: present != null && !present.Contains(r) ? "missing"
                    : SignatureKind(present != null, saved.GetValueOrDefault(r))))
            .Where(x => x.Kind != null)
            .Select(x => ((string Role, string? Kind)?)(x.Role, x.Kind)).FirstOrDefault();
        // An empty saved table is reported as a missing body signature. This keeps it out of the
        // mismatch path, which would otherwise fall through to the rebuilt-only roles.
        if (saved.Count == 0)
            firstKind = ("collarBody", "missing");
        // The checks run in a fixed order: conflicts, then unknown rule, then signature kind, then
        // invalid structure, then mismatch, then pending. Reordering them changes which reason a
        // state reports when several apply.
        if (conf.Count > 0)
            return new SplitCollarIdentityState(
                "invalid", rule, cur, "id.why.conflict", firstKind?.Kind,
                StructureInvalid: !structureValid, Conflicts: conf, Saved: saved) {
                SignatureRole = firstKind?.Role };
        // Without an isKnown callback every rule counts as unknown. A rule of zero or below is
        // reported as missing rather than as an unknown rule.
        if (!(isKnown ?? (_ => false))(rule))
            return new SplitCollarIdentityState(
                "unknown", rule, cur, rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                firstKind?.Kind, StructureInvalid: !structureValid, Conflicts: conf, Saved: saved,
                Current: structureValid ? rebuild(cur) : null) {
                SignatureRole = firstKind?.Role };
        if (firstKind is { } fk)
            return new SplitCollarIdentityState(
                "unknown", rule, cur, "id.why.sig." + fk.Kind, fk.Kind,
                StructureInvalid: !structureValid, Conflicts: conf, Saved: saved,
                Current: structureValid ? rebuild(cur) : null) { SignatureRole = fk.Role };
        // Recipes are only rebuilt from a valid structure. Past this point rebuild is called only
        // with a valid structure.
        if (!structureValid)
            return new SplitCollarIdentityState(
                "invalid", rule, cur, "id.why.invalid", null,
                StructureInvalid: true, Conflicts: conf, Saved: saved);
        IReadOnlyDictionary<string, string>? rebuilt = rebuild(rule);
        // When the saved rule is already current, the same rebuild is reused instead of running a
        // second one.
        IReadOnlyDictionary<string, string>? current = rule == cur ? rebuilt : rebuild(cur);
        // The mismatch role is found in three steps. If the rule can't be rebuilt, the first saved
        // role is blamed, or "collarBody" when nothing was saved. Otherwise it is the first saved
        // role, in canonical order, whose rebuilt recipe differs. Failing that, it is a rebuilt
        // role with no saved signature at all; the "\0absent" default keeps a missing saved entry
        // from ever equalling a rebuilt value.
        string? mismatch = rebuilt == null ? roles.FirstOrDefault() ?? "collarBody"
            : roles.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) != saved.GetValueOrDefault(r))
              ?? rebuilt.Keys.FirstOrDefault(r => rebuilt[r]
                  != saved.GetValueOrDefault(r, "\0absent"));
        if (mismatch != null)
            return new SplitCollarIdentityState(
                "unknown", rule, cur, "id.why.mismatch", null,
                StructureInvalid: false, Conflicts: conf, Saved: saved, Rebuilt: rebuilt,
                Current: current) { MismatchRole = mismatch };
        // Only an older rule whose rebuilt recipes still match every saved signature reaches
        // pending.
        if (rule != cur)
            return new SplitCollarIdentityState(
                "pending", rule, cur, "id.why.pending", null,
                StructureInvalid: false, Conflicts: conf, Saved: saved, Rebuilt: rebuilt,
                Current: current);
        return new SplitCollarIdentityState(
            "normal", rule, cur, "", null,
            StructureInvalid: false, Conflicts: conf, Saved: saved, Rebuilt: rebuilt,
            Current: current);
    }

    // ------------------------------------------------------------------ member version plan

    /// The version bump plan from member facts: each present member's current version (null =
    /// none yet), whether its geometry changed, and whether the user edited it. A member is
    /// bumped when its geometry changed, or on confirmed migration when it was edited. The
    /// instance advances when parameters changed, migration was confirmed, or members were
    /// dormant, restored or new.
    public static SplitCollarVersionPlan VersionPlan(
        int instance,
        bool parametersChanged,
        bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Current, bool Geometry, bool UserEdited)> members,
        IReadOnlyList<string>? dormant = null,
        IReadOnlyList<string>? restored = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        var visits = new Dictionary<string, (int From, int To, bool Unchanged)>(StringComparer.Ordinal);
        // A fresh instance ignores the change flags and dormant or restored lists. Its plan goes
        // from 0 to 1 with every member starting at version 1.
        if (instance <= 0)
        {
            // Fresh instance: every present member starts at 1.
            foreach (string k in members.Keys.OrderBy(RoleOrder))
                visits[k] = (0, 1, false);
            return new SplitCollarVersionPlan(
                0, 1, visits, [], [], false);
        }
        foreach (var (role, (current, geometry, userEdited)) in
            members.OrderBy(m => RoleOrder(m.Key)))
        {
            // A confirmed migration alone does not bump an unedited member whose geometry is
            // unchanged.
            bool bump = geometry || (migrationConfirmed && userEdited);
            // Each visit is a (From, To, Unchanged) triple. A member with no version goes from 0
            // to 1. Unchanged is set only when the bump comes from a confirmed migration of a
            // user-edited member whose geometry did not change. Example: current 3, no geometry
            // change, migration confirmed and edited gives (3, 4, true).
            visits[role] = (current == null ? 0 : current.Value,
                current == null ? 1
                    : bump ? current.Value + 1 : current.Value,
                current != null && bump && !geometry);
        }
        IReadOnlyList<string> dorm = dormant ?? [], rest = restored ?? [];
        // Dormant, restored or brand-new members advance the instance even when no parameter
        // changed.
        bool hygiene = dorm.Count > 0 || rest.Count > 0
            || members.Values.Any(m => m.Current == null);
        // Convergence needs a confirmed migration over a non-empty member set in which every
        // member already has a version and none changed geometry.
        bool convergence = migrationConfirmed && members.Count > 0
            && members.Values.All(m => m.Current != null && !m.Geometry);
        return new SplitCollarVersionPlan(
            instance, parametersChanged || migrationConfirmed || hygiene
                ? instance + 1 : instance,
            visits, dorm, rest, convergence);
    }

    /// The bump plan for one committing edit or explicit migration. `geometryChanged` maps
    /// print members to whether their geometry actually changed; a member missing from the map
    /// follows the manufacturing-key change. Dormant members built again are restored at their
    /// dormant version; members never seen before start fresh.
    public static SplitCollarVersionPlan VersionPlanFor(
        int instance,
        IReadOnlyDictionary<string, int> memberVersions,
        SplitCollarMemberTable table,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, bool>? geometryChanged = null,
        bool migrationConfirmed = false,
        IReadOnlyDictionary<string, string>? rawBefore = null,
        IReadOnlyDictionary<string, string>? rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(memberVersions);
        ArgumentNullException.ThrowIfNull(table);
        SplitCollarChangeSet changes = Changes(before, after, rawBefore, rawAfter);
        IReadOnlyList<string> wasPrint = PrintMembers(before), isPrint = PrintMembers(after);
        var members = new Dictionary<string, (int? Current, bool Geometry, bool UserEdited)>(
            StringComparer.Ordinal);
        var restored = new List<string>();
        foreach (string role in isPrint)
        {
            // A null here means the caller gave no verdict for this role, so the fallback decides.
            // It is not the same as an explicit false.
            bool? involved = geometryChanged != null && geometryChanged.TryGetValue(role, out bool g)
                ? g : null;
            if (wasPrint.Contains(role))
                members[role] = (memberVersions.TryGetValue(role, out int v) ? v
                    : null, involved ?? changes.Manufacturing, migrationConfirmed);
            else if (table.DormantPrint.TryGetValue(role, out var dormantMember))
            {
                restored.Add(role);
                // A restored member resumes from its dormant version. With no verdict it counts as
                // geometry-changed, so it is bumped past that version.
                members[role] = (dormantMember.Version, involved ?? true, migrationConfirmed);
            }
            else
                members[role] = (null, true, migrationConfirmed); // new member, never visited
        }
        // An edit that touches only view parameters does not count as a parameter change for the
        // instance version.
        bool hasinert = changes.Any && !changes.ViewOnly;
        // Print members that this revision no longer builds become dormant.
        IReadOnlyList<string> dorm = wasPrint.Except(isPrint, StringComparer.Ordinal).ToList();
        return VersionPlan(instance, hasinert, migrationConfirmed, members, dorm, restored);
    }

    // ------------------------------------------------------------------ migration token

    /// The component's local confirmation token: canonical incoming values plus the saved
    /// record's sorted role→signature rows, the rule, the instance and the member versions.
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved, int rule, int instance,
        IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Member versions are part of the confirmed state: two different version facts can
        // never share a token.
        string versions = memberVersions == null ? ""
            : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // A null signature becomes "\0null", so it can never collide with a saved text that reads
        // the same.
        string sigs = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + ":" + (p.Value ?? "\0null")));
        // The "confirm" and "edit|" prefixes keep a bare confirmation from sharing a token with
        // any draft edit.
        string material = (draft == null ? "confirm" : "edit|" + Canonical(draft, null)) + "|"
            + sigs + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|"
            + instance.ToString(CultureInfo.InvariantCulture) + "|" + versions;
        // The token is the first 32 hex characters of the SHA-256 digest, which is 128 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..32];
    }

    public static string GeometryRuleChange(int from, int to) =>
        SplitCollarTemplateDefinition.GeometryRuleName(from)
            + " → " + SplitCollarTemplateDefinition.GeometryRuleName(to);

    // ------------------------------------------------------------------ LANGUAGE.md resources

    /// The identity state's resource text: `id.state.conflict` when conflicted, otherwise
    /// `id.state.{state}`.
    public static string IdentityStateName(SplitCollarIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A conflicted state always shows the conflict text, whatever its State value is.
        return Phrase(state.Conflicted ? "id.state.conflict" : "id.state." + state.State);
    }

    public static string IdentityWhy(SplitCollarIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A mismatch role takes precedence over a signature role for the label.
        string? role = state.MismatchRole ?? state.SignatureRole;
        string label = role == null ? "" : SplitCollarTemplateDefinition.RoleName(role);
        // The raw saved text is read only for the signature role. For an invalid signature it is
        // cut to RawClip characters before display.
        string? raw = state.SignatureRole == null ? null : state.Saved.GetValueOrDefault(state.SignatureRole);
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.conflict" => Phrase("id.why.conflict",
                string.Join("；", state.Conflicts.Select(c => c.Message))),
            "id.why.unknownRule" => Phrase("id.why.unknownRule",
                SplitCollarTemplateDefinition.GeometryRuleName(state.Rule)),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid",
                label, (raw ?? "").Length <= RawClip ? raw ?? "" : raw![..RawClip]),
            "id.why.sig.null" or "id.why.sig.missing" or "id.why.sig.empty" => Phrase(state.Reason, label),
            "id.why.mismatch" => Phrase("id.why.mismatch", label,
                Clip(role == null ? null : state.Saved.GetValueOrDefault(role)),
                Clip(role == null ? null : state.Rebuilt?.GetValueOrDefault(role))),
            "id.why.pending" => Phrase("id.why.pending",
                GeometryRuleChange(state.Rule, state.CurrentRule)),
            _ => Phrase(state.Reason),
        };
    }

    // ------------------------------------------------------------------ no-op inserted nodes

    /// Load migration: the values are returned unchanged in an ordinal-keyed dictionary.
    public static Dictionary<string, TemplateParameterValue> MigrateOnLoad(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The copy is keyed ordinally whatever comparer the input used.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
    }

    // ------------------------------------------------------------------ member creation

    /// Create one template instance's members from pool id tokens: one reserved id for each
    /// print role of the structure and one for each purchased role. This method only reserves
    /// ids.
    public static SplitCollarMemberPlan NewMembers(
        SplitCollarStructure structure, SplitCollarIdPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        var fresh = new List<Guid>();
        var seen = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Print ids are reserved before purchased ids. The fresh list therefore holds print roles
        // first, in structure order, then purchased roles.
        foreach (string role in SplitCollarTemplateDefinition.PrintRoles(structure))
            fresh.Add(seen[role] = pool.Reserve());
        var purchased = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (string role in SplitCollarTemplateDefinition.PurchasedRoles(structure))
            fresh.Add(purchased[role] = pool.Reserve());
        var table = new SplitCollarMemberTable(purchased,
            new Dictionary<string, SplitCollarDormantPrintMember>(StringComparer.Ordinal),
            new Dictionary<string, Guid>(StringComparer.Ordinal));
        // A new instance reports all its print and purchased roles as added, with nothing removed,
        // dormant or restored.
        var changes = new SplitCollarMemberChanges([], [],
            SplitCollarTemplateDefinition.PrintRoles(structure), [], [], [],
            SplitCollarTemplateDefinition.PurchasedRoles(structure), [], []);
        return new SplitCollarMemberPlan(seen, table, changes, fresh);
    }
}
