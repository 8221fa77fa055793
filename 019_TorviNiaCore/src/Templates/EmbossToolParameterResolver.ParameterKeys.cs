using System.Globalization;

using System.Security.Cryptography;

using System.Text;



namespace TorviNia.Core.Templates;



public static partial class EmbossToolParameterResolver

{

	/// <summary>Reference keys: mold hardware, the roller axis, and the material, support and obstacle dimensions when they are referenced.</summary>

	public static IReadOnlyList<string> RefKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)

	{

		ArgumentNullException.ThrowIfNull(values);

		// A new list is built so that adding the roller and dimension groups never alters the list
		// returned for the hardware keys.
		var rf = new List<string>(HwKeys(values));

		if (IsRoller(values))

			rf.AddRange(AxisKeys);

		if (RefDims(values, "mt"))

			rf.AddRange(MaterialKeys);

		if (RefDims(values, "sp"))

			rf.AddRange(SupportKeys);

		if (RefDims(values, "ob"))

			rf.AddRange(ObstacleKeys);

		return rf;

	}

	/// <summary>Motion keys are a separate group after the body in the candidate-set order (EMB-G8 MV2).</summary>

	public static IReadOnlyList<string> MvKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)

	{

		ArgumentNullException.ThrowIfNull(values);

		var mv = new List<string> { "mv.p", "mv.d0" };

		// Non-roller parts have only the two base motion keys.
		if (!IsRoller(values))

			return mv;

		mv.Add("mv.y0");

		mv.Add("mv.n");

		// The manual-radius key is added only in manual mode, so its value is not active
		// otherwise.
		if (RadiusMode(values) == "manual")

			mv.Add("mv.rk");

		return mv;

	}



	/// <summary>Active keys in the fixed relationship order (EMB-G8 MV2 / design §detailFieldOrder), each once, ending with the output rotation.</summary>

	public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)

	{

		ArgumentNullException.ThrowIfNull(values);

		var seen = new HashSet<string>(StringComparer.Ordinal);

		var ordered = new List<string>();

		foreach (var k in BodyKeys(values).Concat(InnerKeys(values)).Concat(RepKeys(values)).Concat(RefKeys(values)).Concat(MvKeys(values)).Concat(["out.rot"]))

		{

			// A key that appears in several groups keeps the position of its first group.
			if (seen.Add(k))

				ordered.Add(k);

		}

		return [.. ordered];

	}



	/// <summary>Every number parameter across role, shape, art, content and print forms (design §ts).</summary>

	public static IReadOnlyList<string> AllKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)

	{

		ArgumentNullException.ThrowIfNull(values);

		return EmbossToolTemplateDefinition.NumberKeys;

	}



	/// <summary>Active parameters missing or out of geometry range (design §param).</summary>

	public static List<(string Key, string Why)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)

	{

		ArgumentNullException.ThrowIfNull(values);

		var errors = new List<(string, string)>();

		foreach (var key in keys ?? ActiveKeys(values))

		{

			var spec = EmbossToolTemplateDefinition.Field(key);

			if (spec is null || !EmbossToolTemplateDefinition.IsNumber(key))

				continue;

			var text = raw is not null && raw.TryGetValue(key, out var r) ? r : null;

			// design §evXfm — optional: blank is absence, not zero; a filled value is range-checked

			if (EmbossToolTemplateDefinition.IsOptional(key))

			{

				// For optional keys, preserved text decides emptiness when present; otherwise the
				// draft's filled state does. An empty optional field is skipped rather than
				// treated as zero.
				if (text is not null ? IsBlank(text) : !Filled(values, key))

					continue;

			}

			var value = text is null ? N(values, key) : ParseNumber(text);

			if (!double.IsFinite(value))

			{

				// Not a finite number: blank text is a missing value, anything else a format error.

				errors.Add((key, IsBlank(text) ? Phrase("field.required") : Phrase("field.format", text!)));

				continue;

			}

			// The whole-number check runs before the range check, so a fractional value reports
			// only the integer error. Both checks allow Eps of slack.
			if (spec.Whole && Math.Abs(value - Math.Round(value)) > Eps)

				errors.Add((key, Phrase("field.int", text ?? CookieCutterJson.FormatNumber(value))));

			else if (value < spec.Min - Eps || value > spec.Max + Eps)

				errors.Add((key, Phrase("field.range", CookieCutterJson.FormatNumber(spec.Min), CookieCutterJson.FormatNumber(spec.Max), spec.Unit.Length > 0 ? " " + spec.Unit : "")));

		}

		return errors;

	}



	/// <summary>
	/// The draft number for <paramref name="key"/>, reading the preserved exact text instead of the
	/// formatted canvas draft when available.
	/// </summary>
	public static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)

		=> raw is not null && raw.TryGetValue(key, out var r) ? ParseNumber(r) : N(values, key);

	/// <summary>Parameters outside the active set (dormant) must still be a valid value when entered: a stale or out-of-range number would otherwise reappear (with its invalid value) the moment its selection item is switched back on, rather than being validated then as the design requires (EMB-G12).</summary>

	public static List<(string Key, string Why)> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)

	{

		ArgumentNullException.ThrowIfNull(values);

		var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);

		// Dormant keys are all number keys outside the active set. Validating them uses the same
		// rules, reading preserved text where given.
		return FieldErrors(values, AllKeys(values).Where(k => !active.Contains(k)), raw);

	}



	/// <summary>True when the value is part of the roller pair's axis connection chain — the cardinal link, the two inner radii, or the yoke body (design EMB-G7).</summary>

	public static bool IsChainKey(string key) => key is "r.R0" or "r.B" or "r.db" or "k.a" || Array.IndexOf(YokeKeys, key) >= 0;

	/// <summary>
	/// The tab and panel section a parameter is shown in: its stable
	/// <see cref="EmbossToolTemplateDefinition.FieldPlace"/> key when it has one, otherwise
	/// derived from the key's family.
	/// </summary>
	public static (string Page, string Section) PlaceOf(string key)

		=> EmbossToolTemplateDefinition.FieldPlace(key)

			?? ((EmbossToolTemplateDefinition.BaseOf(key ?? "") is var k &&

				EmbossToolTemplateDefinition.EvidenceKinds.FirstOrDefault(e => k.StartsWith(e + ".", StringComparison.Ordinal)) is { } evidence)

				? ("mold", evidence == "fit" ? "rfit" : evidence)

				: k.StartsWith("t1.", StringComparison.Ordinal)

					? ("shape", "text1")
					: k.StartsWith("t2.", StringComparison.Ordinal)

						? ("shape", "text2")

						: k is "style" or "preset"
							? ("shape", "preset")

							: k is "k.pol"
								? ("shape", "pol")

								: k is "o.src" or "o.lib" or "o.svg" or "o.draw"
									? ("shape", "shape")

									: k is "i.src" or "i.lib" or "i.svg" or "i.on" or "i.items"
										? ("shape", "src")

										: k is "tr.use" or "tr.keep" or "tr"
											? ("shape", "trace")

											: k is "ar.on" or "ar.clip"
												? ("art", "array")

												: k is "cy.on"
													? ("art", "cyl")

													: k is "hw.use" or "hw.src" or "hw.dir" or "hw.show"
														? ("mold", "hw")

														: k is "mt.use" or "mt.src" or "mt.show"
															? ("mold", "mat")

															: k is "sp.use" or "sp.src" or "sp.show"
																? ("mold", "sup")

																: k is "ob.use" or "ob.src" or "ob.show"
																	? ("mold", "obs")

																	: k is "mv.rkm" or "mv.proc"
																		? ("mold", "proc")

																		: k is "out.rp" or "out.yp" or "out.pose"
																			? ("mold", "out")

																			: ("mold", "status"));

	/// <summary>
	/// The canonical semantic text used by candidate matching (EMB-G8 MV3): every value is
	/// rendered through the canonical text of its type, preserved exact text that is a number
	/// takes the place of the stored value, and preserved text that is not a number is appended.
	/// </summary>
	public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
	{
		ArgumentNullException.ThrowIfNull(values);
		var sb = new StringBuilder();
		// Ordinal ordering makes the canonical text independent of the dictionary's enumeration
		// order and of culture.
		foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
			// "id.log" out-of-range records and the transient "res.lost" flags are overlays, not candidate
			// semantics; like the print-flag keys they do not enter the compatibility-relevant draft text.
			if (key is not ("id.log" or "res.lost") && !EmbossToolTemplateDefinition.ShowKeys.Contains(key))
			{
				// Preserved text that parses to a finite number replaces the stored value, so
				// "1.50" and a stored 1.5 compare equal.
				if (raw is not null && raw.TryGetValue(key, out var rv) && double.IsFinite(ParseNumber(rv)))
					sb.Append(key).Append('=').Append(ValueText(key, new TemplateNumberValue(ParseNumber(rv)))).Append('\u001F');
				else
					sb.Append(key).Append('=').Append(ValueText(key, value)).Append('\u001F');
			}
		// Non-numeric preserved text has no number to substitute, so it is added in a second pass
		// under a "raw:" prefix that keeps it apart from the key lines above.
		if (raw is not null)
			foreach (var (key, text) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
				if (!double.IsFinite(ParseNumber(text)))
					sb.Append("raw:").Append(key).Append('=').Append(text).Append('\u001F');
		return sb.ToString();
	}

	public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b, IReadOnlyDictionary<string, string>? rawA = null, IReadOnlyDictionary<string, string>? rawB = null)
		=> Canonical(a, rawA) == Canonical(b, rawB);

	/// <summary>
	/// Exact-value fingerprint of the whole version input.  Every parameter is rendered through
	/// its type's canonical text, tagged with its type and length, and the list is ORDERED by key;
	/// the presentation-only print flags are left out.
	/// </summary>
	public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		ArgumentNullException.ThrowIfNull(values);
		var sb = new StringBuilder(values.Count * 16);
		// Ordinal key order makes the key independent of the dictionary's enumeration order.
		foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
			// Presentation-only print flags (`…show`) choose how a model is written, not its input.
			if (EmbossToolTemplateDefinition.ShowKeys.Contains(key))
				continue;
			else
			{
				var text = ValueText(key, value);
				// The type letter and text length make each entry self-delimiting. Text "1" and
				// boolean true, or a text holding the separator character, therefore cannot render
				// the same as another value.
				sb.Append(key).Append('=').Append(value switch
				{
					TemplateNumberValue => 'n',
					TemplateIntegerValue => 'i',
					TemplateEnumValue => 'e',
					TemplateBooleanValue => 'b',
					TemplateTextValue => 't',
					_ => '?',
				}).Append(text.Length).Append(':').Append(text).Append('\u001F');
			}
		return sb.ToString();
	}

	/// <summary>
	/// The version input of one member <paramref name="role"/>: only the parameters that
	/// role's geometry reads, so a change to another member's own parameters leaves it unchanged.
	/// </summary>
	public static string MemberInputKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string role, IReadOnlyDictionary<string, string>? raw = null)
	{
		ArgumentNullException.ThrowIfNull(values);
		ArgumentNullException.ThrowIfNull(role);
		var rows = new List<string>();
		// Preserved raw text wins over the draft value; text that is not a number enters with the evidence prefix.
		void Num(string key)
		{
			string canonical;
			// Preserved text wins over the draft even when it is not a number. The evidence prefix
			// then marks it, so it cannot equal a round-tripped number.
			if (raw is not null && raw.TryGetValue(key, out var rt))
				canonical = double.IsFinite(ParseNumber(rt)) ? RoundTrip(ParseNumber(rt)) : EvidenceRawPrefix + rt;
			else
				canonical = RoundTrip(N(values, key));
			rows.Add(key + "=" + canonical);
		}
		// Art overlay and the text lines that are switched on.
		void Content()
		{
			// The on/off flag is always written, so switching the art off changes the key even
			// though its details are then left out.
			rows.Add("i.on=" + (ArtOn(values) ? "1" : "0"));
			if (ArtOn(values))
			{
				rows.Add("i.items=" + CanonicalContent("i.items", T(values, "i.items")));
				foreach (var key in ArtTransformKeys)
					Num(key);
			}
			foreach (var line in EmbossToolTemplateDefinition.TextLines)
			{
				// Text lines that are switched off contribute nothing, so editing a hidden line
				// leaves the key unchanged.
				if (!LineOn(values, line))
					continue;
				rows.Add(EmbossToolTemplateDefinition.LineKey(line, "s") + "=" + LineText(values, line));
				rows.Add(EmbossToolTemplateDefinition.LineKey(line, "f") + "=" + LineFont(values, line));
				rows.Add(EmbossToolTemplateDefinition.LineKey(line, "al") + "=" + LineAlign(values, line));
				foreach (var key in LineLayoutKeys(line))
					Num(key);
			}
		}
		if (role == "roller")
		{
			rows.Add("k.pol=" + Polarity(values));
			foreach (var key in new[] { "k.a", "r.R0", "r.B", "r.db", "r.seam" })
				Num(key);
			// The phase is normalised first, so phases that normalise to the same value give the
			// same roller key.
			rows.Add("r.ph=" + RoundTrip(NormalizePhase(Value(values, "r.ph", raw))));
			Content();
			rows.Add("cy.on=" + (CyOn(values) ? "1" : "0"));
			if (CyOn(values))
			{
				foreach (var key in new[] { "cy.nx", "cy.nth", "cy.px", "cy.ox" })
					Num(key);
			}
		}
		else if (role == "yoke")
		{
			// The axis connection chain: yoke body plus the roller radii (EMB-G7).
			rows.Add("k.pol=" + Polarity(values));
			rows.Add("tex=" + ((ArtOn(values) || TextOn(values)) ? "1" : "0"));
			foreach (var key in YokeKeys.Concat(new[] { "r.B", "r.R0" }))
				Num(key);
			// The link gap is read only when the link is not negative.
			if (!Neg(values))
				Num("k.a");
		}
		else
		{
			// Any role other than roller or yoke is keyed as the outer-shape member.
			rows.Add("outer=" + OuterToken(values));
			// The outer shape chain.
			foreach (var key in ShapeKeys(values).Concat(["k.t", "k.a"]))
				Num(key);
			rows.Add("k.pol=" + Polarity(values));
			Content();
			rows.Add("ar.on=" + (ArOn(values) ? "1" : "0"));
			if (ArOn(values))
			{
				foreach (var key in ArrayKeys)
					Num(key);
				rows.Add("ar.clip=" + ClipMode(values));
			}
		}
		// Rows are joined with the unit separator, the same character the other keys use between
		// entries.
		return string.Join('\u001F', rows);
	}

	private static string ValueText(string key, TemplateParameterValue value) => value switch
	{
		TemplateNumberValue v => key == "r.ph" ? RoundTrip(NormalizePhase(v.Value)) : RoundTrip(v.Value),
		TemplateIntegerValue v => v.Value.ToString(CultureInfo.InvariantCulture),
		TemplateEnumValue v => v.Value,
		TemplateBooleanValue v => v.Value ? "1" : "0",
		// Content text is compared in its canonical form.
		TemplateTextValue v when EmbossToolTemplateDefinition.ContentKeys.Contains(key) => CanonicalContent(key, v.Value),
		TemplateTextValue v => v.Value,
		_ => value?.GetType().Name ?? "?",
	};

	/// <summary>
	/// The checks run in order: missing, null, empty, then format. A null result means the saved
	/// value is a valid fingerprint.
	/// </summary>
	public static string? SignatureKind(bool present, string? saved) => !present ? "missing" : saved is null ? "null" : saved.Length == 0 ? "empty" : IsFingerprint(saved) ? null : "invalid";

	/// <summary>Engine-neutral identity decision (design/印模.md §geometry identity, §rb-ver.freshness).</summary>
	public static EmbossToolIdentityState IdentityDecide(int rule, bool structureValid, IReadOnlyDictionary<string, string> saved, IReadOnlyCollection<string>? present, Func<int, IReadOnlyDictionary<string, string>?> rebuild)
	{
		ArgumentNullException.ThrowIfNull(saved);
		ArgumentNullException.ThrowIfNull(rebuild);
		var sigOrder = EmbossToolTemplateDefinition.AllRoles.Select(static r => r).ToList();
		// Roles follow the AllRoles order. Saved roles not in that list sort after all known
		// roles, and ordinally among themselves, so diagnostics name the same role on every run.
		var roles = saved.Keys.OrderBy(r => { var i = sigOrder.IndexOf(r); return i < 0 ? int.MaxValue : i; }).ThenBy(r => r, StringComparer.Ordinal).ToList();
		// The first role in that order whose saved signature is missing, null, empty or not a
		// fingerprint becomes the reported signature problem; when every signature is valid, sig
		// stays null.
		var sig = roles.Select(r => (Role: r, Kind: SignatureKind(present is null ? saved[r] is not null : present.Contains(r), saved[r]))).Where(x => x.Kind is not null).Select(x => ((string Role, string? Kind)?)x).FirstOrDefault();
		// With no saved signatures at all there is no role to name, so the problem is reported
		// against plate as missing. This replaces whatever the scan above found, which is nothing
		// for an empty dictionary.
		if (saved.Count == 0)
			sig = ("plate", "missing");
		// An unknown rule is decided before signature or structure problems. A rule of zero or
		// below reads as missing, and any other unknown value reads as an unrecognised rule. A
		// current rebuild is still offered when the structure is valid.
		if (!EmbossToolGeometryRules.IsKnown(rule))
			return new EmbossToolIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", sig?.Kind, !structureValid, saved, null, structureValid ? rebuild(EmbossToolGeometryRules.Current) : null) { SignatureRole = sig?.Role };
		// A signature problem outranks an invalid structure, so the reason names the signature
		// kind. The invalid-structure flag still travels with the state.
		if (sig is { } s)
			return new EmbossToolIdentityState("unknown", rule, "id.why.sig." + s.Kind, s.Kind, !structureValid, saved, null, structureValid ? rebuild(EmbossToolGeometryRules.Current) : null) { SignatureRole = s.Role };
		if (!structureValid)
			return new EmbossToolIdentityState("invalid", rule, "id.why.invalid", null, true, saved, null, null);
		var rebuilt = rebuild(rule);
		// When the saved rule is already current, the first rebuild is reused instead of running
		// the engine a second time.
		var current = rule == EmbossToolGeometryRules.Current ? rebuilt : rebuild(EmbossToolGeometryRules.Current);
		// design §rule.diag — mismatch names the first saved role whose rebuilt signature is absent or
		// differs, else the first new role; an engine that cannot rebuild (null) names the first role
		// in order, or plate when there is none.
		var diff = rebuilt is not null ? (roles.FirstOrDefault(r => rebuilt.GetValueOrDefault(r) is not { } rs || rs != saved[r]) ?? rebuilt.Keys.FirstOrDefault(k => !saved.ContainsKey(k))) : (roles.FirstOrDefault() ?? "plate");
		if (diff is not null)
			return new EmbossToolIdentityState("unknown", rule, "id.why.mismatch", null, false, saved, rebuilt, current) { MismatchRole = diff };
		// Signatures match under an older rule, so the instance is pending a move to the current
		// rule rather than being mismatched.
		if (rule != EmbossToolGeometryRules.Current)
			return new EmbossToolIdentityState("pending", rule, "id.why.pending", null, false, saved, rebuilt, current);
		return new EmbossToolIdentityState("normal", rule, "", null, false, saved, rebuilt, current);
	}

	public static bool IsFingerprint(string value) => CookieCutterParameterResolver.IsFingerprint(value);

	/// <summary>
	/// Plans the next instance and member version numbers: a changed member, or one whose migration
	/// is confirmed, moves up one version; a member without a version starts at 1.
	/// </summary>
	public static EmbossToolVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed, IReadOnlyDictionary<string, (int?, bool, bool)> members)
	{
		ArgumentNullException.ThrowIfNull(members);
		var plan = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
		foreach (var (role, (version, changed, migrates)) in members)
		{
			var bump = changed || migrationConfirmed && migrates;
			// The tuple is (old, next, migration-only bump). For example, version 3 with no change
			// and a confirmed migration gives (3, 4, true). A changed member with version 3 gives
			// (3, 4, false). A member without a version gives (0, 1, false).
			plan[role] = version is { } v ? (v, bump ? v + 1 : v, bump && !changed) : (0, 1, false);
		}
		// The plan counts as a migration only when it was confirmed, there is at least one member,
		// and every member already had a version and none changed. An empty members map never
		// counts as migrated.
		var migrated = migrationConfirmed && members.Count > 0 && members.Values.All(m => m.Item1.HasValue && !m.Item2);
		// The instance moves up one version on any parameter change or confirmed migration, never
		// by more than one.
		return new EmbossToolVersionPlan(instance, parametersChanged || migrationConfirmed ? instance + 1 : instance, plan, migrated);
	}

	/// <summary>
	/// A stable token for a migration decision over the edited draft (or a plain confirmation),
	/// the saved signatures, the rule, the instance and the member versions.
	/// </summary>
	public static string? MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance, IReadOnlyDictionary<string, int>? memberVersions = null)
	{
		ArgumentNullException.ThrowIfNull(saved);
		var cv = memberVersions is null ? "" : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
		// A null signature is written as "\0null" so that it cannot equal a saved empty string or
		// a literal "null".
		var can = string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + (p.Value ?? "\0null")));
		// The "confirm" and "edit|" prefixes keep a plain confirmation from ever hashing the same
		// as an edit. The "|" separators keep rule, instance and member versions in fixed
		// positions.
		var h = SHA256.HashData(Encoding.UTF8.GetBytes((draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" + can + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture) + "|" + cv));
		// 32 lowercase hex chars.
		return Convert.ToHexStringLower(h)[..32];
	}
}
