/*
 * Turns a flat map of template parameter values into a resolved bearing-housing spec and decides
 * how a saved record relates to the geometry a rebuild gives today. Resolve reads the values
 * through ChainInput and Bearing, passes the result to BearingHousingMechanics.Derive, and bundles
 * the chain with field checks, members and poses; EnvelopeScope and BomLines then read that spec.
 * IdentityDecide compares saved per-role signatures with a rebuild callback, and IdentityWhy turns
 * its result into text. VersionPlanFor and MigrationToken stamp versions and a token for an
 * update. All methods are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver
{
    /// <summary>
    /// Returns null when fit.dD already holds the profile total within 1e-9; otherwise it returns a
    /// plan whose patch sets fit.dD to that total. A non-finite current fit.dD always yields a
    /// plan, because the equality test runs only on finite values. For example, 0.02 against a
    /// total of 0.0200000001 gives null, while 0.02 against 0.03 gives a plan.
    /// </summary>
    public static BearingHousingSwitchPlan? AdoptTotalPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingFitProfile profile)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(profile);
        var dD = N(values, "fit.dD");
        var after = profile.Total;
        if (double.IsFinite(dD) && Math.Abs(dD - after) <= 1e-9) return null;
        var patch = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["fit.dD"] = new TemplateNumberValue(after) });
        // Profiles with rad semantics describe the adopted value together with the resulting
        // total; any other semantics gets the diameter wording with the profile value only.
        var label = profile.Semantics == "rad" ? Phrase("adopt.rad", JsNumber(profile.Value), R(after, 3)) : Phrase("adopt.dia", JsNumber(profile.Value));
        var members = Members(values);
        // The detail lines are the label, the old-to-new change and a keep note, with a fixture
        // note added only for fixture profiles. The title falls back to the profile key when the
        // name is empty.
        return new BearingHousingSwitchPlan(
            "fit.dD",
            Phrase("adopt.title", profile.Name.Length > 0 ? profile.Name : profile.Key),
            new[] { label, Phrase("adopt.change", R(dD, 3), R(after, 3)), Phrase("adopt.keep") }.Concat(profile.Fixture ? new[] { Phrase("adopt.fixture") } : Array.Empty<string>()).ToList(),
            patch,
            members,
            members,
            true);
    }

    // ---------------------------------------------------------------- geometry rules (identity)

    /// <summary>
    /// Classification of a saved signature: "missing", "null", "empty" or
    /// "invalid"; null when it is a valid fingerprint.
    /// </summary>
    public static string? SignatureKind(bool present, string? saved) => !present ? "missing" : saved == null ? "null" : saved.Length == 0 ? "empty" : IsFingerprint(saved) ? null : "invalid";

    public static bool IsFingerprint(string value) => CookieCutterParameterResolver.IsFingerprint(value);

    /// <summary>
    /// Decision ladder: unknown rules or broken signatures are unknown;
    /// differing rebuilt signatures are a MISMATCH, never silently Normal.
    /// </summary>
    public static BearingHousingIdentityState IdentityDecide(int rule, bool structureValid, IReadOnlyDictionary<string, string> saved, IReadOnlyCollection<string>? present, Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // Enumeration order is NEVER behavioural: roles in the declared
        // template order, then ordinal.
        var roles = saved.Keys.OrderBy(BearingHousingTemplateDefinition.RoleOrder).ThenBy(r => r, StringComparer.Ordinal).ToList();
        // Finds the first role, in the order above, whose signature is not a valid fingerprint.
        // Without a presence set, presence is inferred from a non-null saved value, so a null
        // entry then reports missing rather than null. The nullable tuple cast makes
        // FirstOrDefault yield null when every signature is valid.
        var off = roles.Select(r => (role: r, kind: SignatureKind(present is null ? saved[r] != null : present.Contains(r), saved[r]))).Where(x => x.kind is not null).Select(x => ((string role, string kind)?)(x.role, x.kind!)).FirstOrDefault();
        // An empty signature map would otherwise pass as all-valid, so it is reported as a missing
        // body signature.
        if (saved.Count == 0) off = ("body", "missing"); // root-level absence
        // The rule check runs before the signature check, so an unknown rule wins even when
        // signatures are also broken. A rule of 0 or below reads as missing rather than
        // unrecognised. The state still carries the first bad signature and, for a valid
        // structure, a rebuild under the current rule.
        if (!BearingHousingGeometryRules.IsKnown(rule)) return new BearingHousingIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", off?.kind, !structureValid, saved, null, structureValid ? rebuild(BearingHousingGeometryRules.Current) : null) { SignatureRole = off?.role };
        if (off is not null) return new BearingHousingIdentityState("unknown", rule, "id.why.sig." + off.Value.kind, off.Value.kind, !structureValid, saved, null, structureValid ? rebuild(BearingHousingGeometryRules.Current) : null) { SignatureRole = off.Value.role };
        // Reached only with a known rule and intact signatures; an invalid structure gets no
        // rebuild at all.
        if (!structureValid) return new BearingHousingIdentityState("invalid", rule, "id.why.invalid", null, true, saved, null, null);
        var rebuilt = rebuild(rule);
        // When the saved rule is already current, the first rebuild is reused, so the callback
        // runs once; otherwise it runs twice.
        var backfilled = rule == BearingHousingGeometryRules.Current ? rebuilt : rebuild(BearingHousingGeometryRules.Current);
        // The first change is the first saved role, in role order, whose rebuilt signature is
        // absent or differs; failing that, it is the first rebuilt role that was never saved. A
        // null rebuild counts as a change at the first role, or at body if there is none. Example:
        // saved {body: a1, r2: b1} against rebuilt {body: a1, r2: c1} gives r2.
        var firstChange = rebuilt == null ? roles.FirstOrDefault() ?? "body" : roles.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) is var v && (v == null || v != saved[r])) ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k));
        // Any difference leaves the state unknown with a mismatch reason. With no difference, the
        // record is pending when its rule is not the current one and normal when it is.
        if (firstChange is not null) return new BearingHousingIdentityState("unknown", rule, "id.why.mismatch", null, false, saved, rebuilt, backfilled) { MismatchRole = firstChange };
        // A proven rebuild of the ACTIVE rule is Normal BY DEFINITION.
        return rule != BearingHousingGeometryRules.Current ? new BearingHousingIdentityState("pending", rule, "id.why.pending", null, false, saved, rebuilt, backfilled) : new BearingHousingIdentityState("normal", rule, "", null, false, saved, rebuilt, backfilled);
    }

    /// <summary>
    /// Each member is bumped when its geometry changed, or when a migration is confirmed and the
    /// member takes part in it; the third flag marks a bump caused by migration alone. A member
    /// with no prior version gets (0, 1, false). Example: version 3, geometry unchanged, migration
    /// confirmed gives (3, 4, true), while version 3 with changed geometry gives (3, 4, false).
    /// </summary>
    public static BearingHousingVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed, IReadOnlyDictionary<string, (int? version, bool geometryChanged, bool migration)> members, IReadOnlyList<string>? retired = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        var perMember = new Dictionary<string, (int assigned, int next, bool migrationMember)>(StringComparer.Ordinal);
        foreach (var (role, m) in members.OrderBy(m => BearingHousingTemplateDefinition.RoleOrder(m.Key)))
        {
            var attribute = m.geometryChanged || (migrationConfirmed && m.migration);
            perMember[role] = m.version is { } v ? (v, attribute ? v + 1 : v, attribute && !m.geometryChanged) : (0, 1, false);
        }
        retired ??= Array.Empty<string>();
        // The instance also advances when any member is retired or new, even with no parameter
        // change. The final plan flag holds only for a confirmed migration over a non-empty set in
        // which every member is versioned and none changed geometry.
        var instanceChanged = retired.Count > 0 || members.Values.Any(m => m.version is null);
        return new BearingHousingVersionPlan(instance, (parametersChanged || migrationConfirmed || instanceChanged) ? instance + 1 : instance, perMember, retired, migrationConfirmed && members.Count > 0 && members.Values.All(m => m.version is not null && !m.geometryChanged));
    }

    /// <summary>
    /// Version stamping derived from what this update changed: members
    /// without a prior version start fresh, members no longer present are
    /// retired.
    /// </summary>
    public static BearingHousingVersionPlan VersionPlanFor(int instance, IReadOnlyDictionary<string, int> memberVersions, IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> after, IReadOnlyDictionary<string, bool>? geometryChanged = null, bool migrationConfirmed = false)
    {
        ArgumentNullException.ThrowIfNull(memberVersions);
        var change = Changes(before, after, null, null);
        var beforeMembers = Members(before);
        var afterMembers = Members(after);
        var members = new Dictionary<string, (int? version, bool geometryChanged, bool migration)>(StringComparer.Ordinal);
        foreach (var role in afterMembers)
        {
            // A role keeps its recorded version only if it was already a member before this
            // update; a new role, or one with no recorded version, starts fresh.
            var version = beforeMembers.Contains(role) && memberVersions.TryGetValue(role, out var v) ? (int?)v : null;
            // An entry in the explicit geometry map wins; a role missing from it falls back to
            // membership in the change set's ManufacturingRoles.
            var g = geometryChanged is not null && geometryChanged.TryGetValue(role, out var gg) ? gg : change.ManufacturingRoles.Contains(role);
            members[role] = (version, g, migrationConfirmed);
        }
        // Roles present before but not after are passed as retired, which also forces an instance
        // bump.
        return VersionPlan(instance, change.Any, migrationConfirmed, members, beforeMembers.Except(afterMembers, StringComparer.Ordinal).ToList());
    }

    // ---------------------------------------------------------------- migration token

    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance, IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        // The hash basis joins the mode (edit with the canonical draft, or confirm), the saved
        // signatures sorted by ordinal key, the rule, the instance and the sorted member versions.
        // A null signature is written with a NUL-prefixed marker so it differs from the text null.
        // Numbers use the invariant culture, so equal inputs give the same token on any machine
        // and in any dictionary order.
        ArgumentNullException.ThrowIfNull(saved);
        var attrs = memberVersions == null
            ? ""
            : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var sig = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + (p.Value ?? "\0null")));
        var basis = System.Text.Encoding.UTF8.GetBytes((draft is not null ? "edit|" + Canonical(draft, null) : "confirm") + "|" + sig + "|" + rule.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + instance.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + attrs);
        // Keeps the first 32 lowercase hex characters of the SHA-256 digest, which are its first
        // 16 bytes.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(basis))[..32];
    }

    public static string GeometryRuleChange(int from, int to) => BearingHousingTemplateDefinition.GeometryRuleName(from) + " → " + BearingHousingTemplateDefinition.GeometryRuleName(to);
    public static string IdentityStateName(BearingHousingIdentityState state) { ArgumentNullException.ThrowIfNull(state); return Phrase("id.state." + state.State); }
    public static string IdentityWhy(BearingHousingIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var role = state.MismatchRole ?? state.SignatureRole;
        var who = role is { } rr ? BearingHousingTemplateDefinition.RoleName(rr) : "";
        var saved = state.SignatureRole is { } sr ? state.Saved.GetValueOrDefault(sr) : null;
        // The mismatch role takes precedence over the signature role for naming the part. An
        // invalid saved signature is quoted to at most 24 characters, and a mismatch shows ShortId
        // excerpts of the saved and rebuilt values.
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", BearingHousingTemplateDefinition.GeometryRuleName(state.Rule)),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", who, (saved ?? "").Length <= 24 ? saved ?? "" : saved![..24]),
            "id.why.sig.missing" or "id.why.sig.null" or "id.why.sig.empty" => Phrase(state.Reason, who),
            "id.why.mismatch" => Phrase("id.why.mismatch", who, ShortId(role is null ? null : state.Saved.GetValueOrDefault(role)), ShortId(role is null ? null : state.Rebuilt?.GetValueOrDefault(role))),
            "id.why.pending" => Phrase("id.why.pending", GeometryRuleChange(state.Rule, BearingHousingGeometryRules.Current)),
            _ => Phrase(state.Reason),
        };
    }

    // ---------------------------------------------------------------- bearing cascade

    /// <summary>Resolve the bearing reference from the spec snapshot or the custom
    /// fields; a spec without a readable snapshot stays unresolved.</summary>
    public static BearingHousingBearing Bearing(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Reads one face from the brg.<side> keys. An empty source becomes unrec, and only the
        // text forbid maps to the Forbid band; anything else is Unknown.
        BearingHousingFaceData Face(string side)
        {
            var st = T(values, "brg." + side + ".src"); return new(st.Length == 0 ? "unrec" : st, Value(values, "brg." + side + ".ri", raw), Value(values, "brg." + side + ".ro", raw), T(values, "brg." + side + ".out") == "forbid" ? BearingHousingOutsideBand.Forbid : BearingHousingOutsideBand.Unknown);
        }
        // Error terms are null, not NaN, when their key is not known.
        double? Err(string key) => Known(values, key, raw) ? Value(values, key, raw) : (double?)null;
        if (SpecMode(values))
        {
            var refS = T(values, "spec.ref");
            var snap = BearingHousingTemplateDefinition.ReadSnapshot(values);
            // With no readable snapshot, the bearing is unresolved, with NaN sizes and unrec
            // faces. Its reason names the reference when one is set.
            if (snap is null)
            {
                var unresolved = new BearingHousingFaceData("unrec", double.NaN, double.NaN, BearingHousingOutsideBand.Unknown);
                return new(false, true, double.NaN, double.NaN, double.NaN, unresolved, unresolved, null, null,
                    Phrase("brg.label.unres"), refS, "spec", "", refS.Length > 0 ? Phrase("brg.why.unres", refS) : Phrase("brg.why.noSpec"));
            }
            return new(true, false, snap.D, snap.InnerD, snap.B,
                new("demo", snap.Rear.Ri, snap.Rear.Ro, snap.Rear.Outside),
                new("demo", snap.Front.Ri, snap.Front.Ro, snap.Front.Outside),
                snap.ErrorD, snap.ErrorB, snap.Name, snap.Key, "spec", snap.Source, "");
        }
        var src = T(values, "brg.src");
        // Custom input counts as resolved only when D, d and B are all known and the source is not
        // unk.
        var ok = Known(values, "brg.D", raw) && Known(values, "brg.d", raw) && Known(values, "brg.B", raw) && src != "unk";
        var label = src switch { "demo" => Phrase("brg.label.demo"), "meas" => Phrase("brg.label.meas"), _ => Phrase("brg.label.unk") };
        return new(ok, false,
            Value(values, "brg.D", raw), Value(values, "brg.d", raw), Value(values, "brg.B", raw),
            Face("cr"), Face("cf"), Err("brg.eD"), Err("brg.eB"), label, "custom", "custom", BearingHousingTemplateDefinition.SourceName(src), src == "unk" ? Phrase("brg.why.unk") : "");
    }

    // ---------------------------------------------------------------- chain assembly

    public static BearingHousingChainInput ChainInput(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        double V(string key) => Value(values, key, raw);
        // Every numeric field is read whatever the structure, so inapplicable values still reach
        // Derive. MountFourHoles is set only by the exact text 4, and FlangeTwoHoles only by 2.
        return new BearingHousingChainInput
        {
            Structure = Structure(values),
            Bearing = Bearing(values, raw),
            RetainerOn = RetainerOn(values),
            LipOn = Flag(values, "seat.lip.on", false),
            MountFourHoles = T(values, "mnt.pat") == "4",
            FlangeTwoHoles = T(values, "fl.pat") == "2",
            ToolKnown = T(values, "hw.tool") != "unk",
            FitDeltaD = V("fit.dD"), SeatL = V("seat.L"), SeatWall = V("seat.w"), SeatChamferA = V("seat.cA"), SeatChamferR = V("seat.cR"),
            LipH = V("seat.lip.h"), LipL = V("seat.lip.L"),
            ShoulderT = V("sh.t"), ShoulderOpening = V("sh.dO"), ShoulderChamfer = V("sh.ch"),
            FrontShoulderT = V("fs.t"), FrontShoulderOpening = V("fs.dO"), FrontShoulderChamfer = V("fs.ch"),
            RetT = V("ret.t"), RetOpening = V("ret.dO"), RetChamfer = V("ret.ch"), RetGFace = V("ret.gF"), RetNose = V("ret.pN"), RetNoseD = V("ret.dN"),
            RetX = V("ret.x"), RetEarR = V("ret.r"), RetHoleD = V("ret.hd"), RetScrewL = V("ret.L"), RetPocket = V("ret.pk"), RetPocketClear = V("ret.pc"),
            BaseHc = V("base.Hc"), BaseW = V("base.W"), BaseD = V("base.D"), BaseT = V("base.T"), BaseYc = V("base.yc"), BaseWeb = V("base.web"), BaseRootFillet = V("base.rf"),
            MountPx = V("mnt.px"), MountPy = V("mnt.py"), FlangeW = V("fl.W"), FlangeH = V("fl.H"), FlangeT = V("fl.t"), FlangeRc = V("fl.rc"), FlangePx = V("fl.px"), FlangePz = V("fl.pz"),
            MountHoleD = V("mnt.hd"), MountCbD = V("mnt.cbD"), MountCbH = V("mnt.cbH"), MountScrewL = V("mnt.L"),
            SplitGap = V("sp.g"), SplitEarH = V("sp.h"), SplitXo = V("sp.xo"), SplitXh = V("sp.xh"), SplitHoleD = V("sp.hd"), SplitScrewL = V("sp.L"),
        };
    }

    public static BearingHousingSpec Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Copies raw into a fresh ordinal-keyed map, so the spec's Raw is not the caller's
        // dictionary and lookups are case-sensitive whatever comparer the caller used.
        var r = raw is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(raw, StringComparer.Ordinal);
        var input = ChainInput(values, r);
        // The chain is derived from the same input stored in the spec, so Bearing, ChainInput and
        // Chain agree.
        var chain = BearingHousingMechanics.Derive(input);
        var active = ActiveKeys(values, r);
        var structure = Structure(values);
        var members = Members(values);
        // MountPattern and FlangePattern each reduce to two choices, defaulting to 2 and 4.
        // ShaftProduct can be true only when shaft use is on.
        return new BearingHousingSpec
        {
            Values = values,
            Raw = r,
            StructureKey = StructureKey(values),
            StructureSupported = BearingHousingTemplateDefinition.IsStructure(StructureKey(values)),
            Structure = structure,
            RetainerOn = RetainerOn(values),
            RetainerRequested = T(values, "fr.mode") == "ret",
            LipOn = LipOn(values),
            ShoulderOn = Flag(values, "sh.on", true),
            Members = members,
            ActiveKeys = active,
            DormantKeys = DormantKeys(values, r),
            FieldErrors = FieldErrors(values, active, r),
            DormantErrors = DormantErrors(values, r),
            StructureIssues = StructureIssues(values),
            SpecMode = SpecMode(values) ? "spec" : "custom",
            SpecReference = T(values, "spec.ref"),
            Snapshot = BearingHousingTemplateDefinition.ReadSnapshot(values),
            Bearing = input.Bearing,
            ChainInput = input,
            Chain = chain,
            FitMode = T(values, "fit.mode"),
            MountPattern = T(values, "mnt.pat") == "4" ? "4" : "2",
            FlangePattern = T(values, "fl.pat") == "2" ? "2" : "4",
            MountWithWorkpiece = T(values, "env.mount") == "out",
            MountBasis = T(values, "env.mountWhy"),
            ShaftUse = Flag(values, "env.shaft.use", false),
            ShaftProduct = Flag(values, "env.shaft.use", false) && Flag(values, "env.shaft.prod", false),
            ToolKnown = T(values, "hw.tool") != "unk",
            J03Reference = T(values, "j03.ref").Trim(),
            Process = new BearingHousingProcess(T(values, "proc.mat"), T(values, "proc.dev"), Value(values, "proc.lh", r)),
            Poses = members.ToDictionary(r2 => r2, r2 => Pose(values, r2), StringComparer.Ordinal),
            Fixture = FixtureParameters(values),
        };
    }

    // ---------------------------------------------------------------- engineering eBOM/envelope

    public static TorviNia.Core.Templates.Engineering.EngineeringEnvelopeScope EnvelopeScope(BearingHousingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Printed members come first, then each BOM line. Mount hardware is counted in the product
        // only when the housing is not mounted with the workpiece.
        var entries = spec.Members
            .Select(r => new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry(r, BearingHousingTemplateDefinition.RoleName(r, spec.Structure), CadPartPurpose.Printed, true, Phrase("scope.printed"))).ToList();
        foreach (var line in BearingHousingTemplateDefinition.BomLines(spec.Chain, !spec.MountWithWorkpiece))
        {
            // Mount lines cite the recorded basis, or a missing-basis phrase when it is blank
            // after trimming; all other lines are marked purchased.
            var basis = line.Group == "mnt"
                ? spec.MountWithWorkpiece ? Phrase("scope.mountOut", spec.MountBasis.Trim().Length > 0 ? spec.MountBasis : Phrase("scope.basisMissing")) : Phrase("scope.mountIn")
                : Phrase("scope.purchased");
            entries.Add(new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry(line.PositionKey, line.Name, line.Purpose, line.InProduct, basis));
        }
        // A shaft entry is added only when shaft use is on: as a printed in-product part when it
        // is a product, otherwise as a reference.
        if (spec.ShaftUse)
        {
            entries.Add(new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry("shaft", BearingHousingTemplateDefinition.ReferenceName("shaft"), spec.ShaftProduct ? CadPartPurpose.Printed : CadPartPurpose.Reference, spec.ShaftProduct, Phrase(spec.ShaftProduct ? "scope.shaftProd" : "scope.shaftRef")));
        }
        return new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeScope("engineering-parts.bearing-housing", entries, spec.MountWithWorkpiece, spec.MountBasis, spec.ShaftProduct);
    }

    public static IReadOnlyList<TorviNia.Core.Templates.Engineering.EngineeringBomLine> BomLines(BearingHousingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Passes the same inclusion flag as EnvelopeScope, so both list the same lines.
        return BearingHousingTemplateDefinition.BomLines(spec.Chain, !spec.MountWithWorkpiece);
    }

    // ---------------------------------------------------------------- boundary tables

    public static IReadOnlyList<string> DimensionKeys => new[] { "structure", "fr.mode", "spec.mode", "spec.ref", "fit.mode", "mnt.pat", "fl.pat", "seat.lip.on", "env.mount", "hw.tool", "j03.ref" };
    /// <summary>
    /// Each access builds a new array, so no caller shares a list instance.
    /// </summary>
    public static IReadOnlyList<string> UseSwitchKeys => new[] { "env.shaft.use", "env.shaft.prod" };

    /// <summary>
    /// Joins member display names with a full-width plus sign, in the given role order.
    /// </summary>
    private static string MemberNames(IReadOnlyList<string> roles, BearingHousingStructure s) => string.Join("＋", roles.Select(r => BearingHousingTemplateDefinition.RoleName(r, s)));
}
