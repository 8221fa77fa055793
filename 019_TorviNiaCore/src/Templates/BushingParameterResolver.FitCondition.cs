/*
 * Resolves a bushing's fit, output, fingerprint and identity state. FitCondition collects the
 * current condition values (interface, d0, comp, shaft, device, material, layer height, direction)
 * in CurrentKeys order, along with the missing keys and the reason for each. J01State compares
 * those values with the recorded condition of the referenced hole-shaft fit profile and returns
 * one state, checked in a fixed priority order. OutputCondition builds the output-side condition
 * from a target device and a matrix, and OutputFit passes that one condition to both FitCondition
 * and J01State. The remaining methods hash pose and output inputs with SHA-256 and decide identity
 * states and the next version numbers.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Templates;

/// <summary>Shared gateway for Bushing semantics used by Properties, Drawings, and Printing.</summary>
public static partial class BushingParameterResolver
{
    /// <summary>
    /// Builds the current condition; when an output condition is passed, its device, device source
    /// and direction replace the project's, and material and layer height fall back to the project
    /// only when the output value is null, while d0, comp and shaft always come from the spec's
    /// chain.
    /// </summary>
    public static BushingFitCondition FitCondition(
        BushingSpec spec, BushingOutputCondition process = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var c = spec.Chain;
        var missing = new List<string>();
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        var values = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["iface"] = "bore-shaft",
            ["d0"] = BushingFitCondition.R6(c.D0),
            ["comp"] = BushingFitCondition.R6(c.DeltaD),
        };
        // The first failing check wins: a shaft that is off, an unknown source and an unusable
        // diameter each leave the value null with their own note; otherwise the value is the
        // source and the JsNumber diameter joined by a colon.
        if (!c.Shaft.On)
        {
            values["shaft"] = null;
            notes["shaft"] = Phrase("fitcond.shaftOff");
        }
        else if (!SourceKnown(spec.ShaftSource))
        {
            values["shaft"] = null;
            notes["shaft"] = Phrase("fitcond.shaftSrc");
        }
        else if (BushingFitCondition.R6(c.Shaft.Ds) is not { } shaftDs)
        {
            values["shaft"] = null;
            notes["shaft"] = Phrase("fitcond.shaftDs");
        }
        else values["shaft"] = $"{spec.ShaftSource}:{JsNumber(shaftDs)}";

        string device;
        string deviceSource;
        // An output condition's device and source are taken as they are, even when the device is
        // null; without one, a blank or whitespace-only project device becomes null, while a
        // non-blank device keeps its untrimmed text.
        if (process is not null)
        {
            device = process.Device;
            deviceSource = process.DeviceSource;
        }
        else
        {
            device = spec.Process.Device.Trim().Length > 0 ? spec.Process.Device : null;
            deviceSource = device is null
                ? Phrase("dev.none")
                : Phrase("out.projectNote");
        }
        values["dev"] = device;
        // The note for a missing device embeds deviceSource, so the reader sees which side left it
        // unset.
        if (device is null) notes["dev"] = Phrase("fitcond.dev", deviceSource);
        // An empty material string counts as missing, exactly like null.
        var material = process?.Material ?? spec.Process.Material;
        values["mat"] = material.Length > 0 ? material : null;
        if (material.Length == 0) notes["mat"] = Phrase("fitcond.mat");
        values["lh"] = BushingFitCondition.R6(process?.LayerHeight
            ?? spec.Process.LayerHeight);
        if (values["lh"] is null) notes["lh"] = Phrase("fitcond.lh");
        // With an output condition its direction is used even when null, with no project fallback;
        // an empty direction is treated as null.
        var direction = process is not null ? process.Direction : ProjectDirection(spec);
        values["dir"] = direction is { Length: > 0 } ? direction : null;
        if (values["dir"] is null) notes["dir"] = Phrase("fitcond.dir");
        if (values["d0"] is null) notes["d0"] = Phrase("fitcond.d0");
        if (values["comp"] is null) notes["comp"] = Phrase("fitcond.comp");

        // Every key listed in CurrentKeys must have been set above, because the dictionary indexer
        // throws for an absent key.
        foreach (var key in BushingFitCondition.CurrentKeys)
            if (values[key] is null) missing.Add(key);
        var pairs = new List<KeyValuePair<string, object>>();
        // Pairs follow CurrentKeys order, so any value set above but not listed there is left out
        // of the result.
        foreach (var key in BushingFitCondition.CurrentKeys) pairs.Add(new(key, values[key]));
        return new BushingFitCondition(pairs, missing, notes, deviceSource);
    }

    /// <summary>
    /// Returns an empty string when the condition is complete; otherwise it joins one item per
    /// missing key, showing the key's note or the generic unchecked phrase when no note exists.
    /// </summary>
    public static string FitMissingText(BushingFitCondition condition)
    {
        ArgumentNullException.ThrowIfNull(condition);
        return condition.Complete
            ? ""
            : Phrase("fitcond.missing", string.Join("、",
                condition.Missing.Select(k => Phrase("j01.uncheckedItem",
                    BushingFitCondition.KeyName(k),
                    condition.Why.GetValueOrDefault(k) ?? Phrase("j01.unchecked.current")))));
    }

    public static string FitFingerprint(BushingSpec spec)
    {
        // Uses only the spec, so output-side overrides never change this fingerprint.
        return FitCondition(spec).Fingerprint;
    }

    /// <summary>Project-only J-01 state. Output targeting layers matched/mismatch on this decision.</summary>
    public static BushingJ01Result J01State(
        BushingSpec spec,
        IReadOnlyList<HoleShaftFitProfile> available,
        HoleShaftFitServiceStatus service,
        BushingOutputCondition process = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(service);
        var rawReference = spec.J01Reference;
        // Only a profile matching both id and version is chosen; latest is the highest version
        // among profiles with that id. Example: a reference to version 2 with versions 1, 2 and 3
        // available gives profile v2 and latest 3.
        var parsed = HoleShaftFitReference.Parse(rawReference);
        var profile = parsed is null
            ? null
            : available.FirstOrDefault(p => p.Id == parsed.Id && p.Version == parsed.Version);
        var latest = profile is null
            ? (int?)null
            : available.Where(p => p.Id == profile.Id).Max(p => (int?)p.Version);
        return J01State(spec, profile, latest, service, process);
    }

    /// <summary>Compatibility overload for callers that have already done the process-free parse/resolve.</summary>
    public static BushingJ01Result J01State(
        BushingSpec spec,
        HoleShaftFitProfile profile,
        int? latestVersion,
        HoleShaftFitServiceStatus service,
        BushingOutputCondition process = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(service);
        // serviceDown and service.Why are captured for every result, including early returns.
        var serviceDown = !service.Connected;
        var rawReference = spec.J01Reference;
        // An empty reference is reported as None before any parsing.
        if (rawReference.Length == 0)
            return Decision(HoleShaftFitState.None, Phrase("j01.why.none"));
        var parsed = HoleShaftFitReference.Parse(rawReference);
        // The clipped reference is used only inside messages, which keeps long references short
        // there.
        var clipped = rawReference.Length > ReferenceClip
            ? rawReference[..ReferenceClip] : rawReference;
        // A parsed reference with no matching profile becomes Service when the service can't read;
        // an unparsable reference is always Missing, whatever the service status.
        if (profile is null || parsed is null)
        {
            if (!service.CanRead && parsed is not null)
                return Decision(HoleShaftFitState.Service,
                    Phrase("j01.why.svc", service.Why, clipped));
            return Decision(HoleShaftFitState.Missing, Phrase("j01.why.missing", clipped));
        }
        var grade = profile.Grade(parsed.Grade);
        // The pre-comparison checks run in order: no source gives Source, an unknown condition
        // format gives Format, and a null grade gives Source with comp marked unchecked. The first
        // two still attach the grade.
        if (profile.Source is null)
            return Decision(HoleShaftFitState.Source, Phrase("j01.why.src"), grade);
        if (!profile.ConditionFormatKnown)
        {
            var format = profile.ConditionFormatText is { } text
                ? Phrase("j01.fmt.quoted", text) : Phrase("j01.fmt.unrecorded");
            return Decision(HoleShaftFitState.Format,
                Phrase("j01.why.fmt", format), grade);
        }
        if (grade is null)
            return Decision(HoleShaftFitState.Source, Phrase("j01.why.grade"),
                unchecked_: [new("comp", HoleShaftFitComparison.Miss, Phrase("j01.unchecked.grade"))]);

        var current = FitCondition(spec, process);
        // Reached only after ConditionFormatKnown, and the code relies on the format number having
        // a value at that point; .Value throws if it does not.
        var formatNumber = profile.ConditionFormatNumber!.Value;
        var focus = HoleShaftFitFormats.Keys(formatNumber);
        // The recorded copy has its comp replaced by the grade's compensation, so the current comp
        // is compared against the grade, not against any comp stored in the profile.
        var record = new Dictionary<string, object>(
            profile.Condition, StringComparer.Ordinal)
        { ["comp"] = BushingFitCondition.R6(grade.DiameterCompensation) };
        var checked0 = new List<string>();
        var unchecked0 = new List<BushingJ01Unchecked>();
        var sizes = new List<BushingJ01Diff>();
        var processDiffs = new List<BushingJ01Diff>();
        // Each key is classified in turn: outside the format's focus it is unchecked (Miss); with
        // no recorded value, Miss; with no current value, Unk with the current reason; otherwise
        // it is checked, and a differing value goes to sizes or processDiffs depending on
        // SizeKeys.
        foreach (var key in BushingFitCondition.CurrentKeys)
        {
            if (!focus.Contains(key))
            {
                unchecked0.Add(new(key, HoleShaftFitComparison.Miss, Phrase("j01.unchecked.format", formatNumber)));
                continue;
            }
            var recorded = record.GetValueOrDefault(key);
            var through = current[key];
            if (recorded is null)
            {
                unchecked0.Add(new(key, HoleShaftFitComparison.Miss, Phrase("j01.unchecked.record")));
                continue;
            }
            if (through is null)
            {
                unchecked0.Add(new(key, HoleShaftFitComparison.Unk,
                    current.Why.GetValueOrDefault(key) ?? Phrase("j01.unchecked.current")));
                continue;
            }
            checked0.Add(key);
            if (HoleShaftFitProfile.SameValue(recorded, through)) continue;
            (HoleShaftFitFormats.SizeKeys.Contains(key) ? sizes : processDiffs)
                .Add(new(key, HoleShaftFitFormats.KeyName(key), recorded, through));
        }

        // The qualifier carries the checked and unchecked counts and is appended to every message
        // below.
        var qualifier = unchecked0.Count > 0
            ? Phrase("j01.countUnchecked", checked0.Count, unchecked0.Count)
            : Phrase("j01.count", checked0.Count);
        string DiffText(List<BushingJ01Diff> list) =>
            string.Join("；", list.Select(z =>
                Phrase("j01.diff", z.Name,
                    ShowValue(z.Key, z.Record), ShowValue(z.Key, z.Current))));

        // Priority is size diffs, then process diffs, then a newer profile version (Stale), then
        // unchecked keys (Condition), then Match. So a stale profile with differences reports the
        // differences, and with latest 3 over version 2 and no diffs it reports Stale even if keys
        // went unchecked.
        if (sizes.Count > 0)
            return Decision(HoleShaftFitState.Size,
                Phrase("j01.why.diffs", DiffText(sizes), qualifier), grade, current, checked0, unchecked0, sizes, processDiffs);
        if (processDiffs.Count > 0)
            return Decision(HoleShaftFitState.Process,
                Phrase("j01.why.diffs", DiffText(processDiffs), qualifier), grade, current, checked0, unchecked0, sizes, processDiffs);
        if (latestVersion is { } latest && latest > profile.Version)
            return Decision(HoleShaftFitState.Stale,
                Phrase("j01.why.stale", latestVersion!.Value, qualifier), grade, current, checked0, unchecked0, sizes, processDiffs);
        if (unchecked0.Count > 0)
            return Decision(HoleShaftFitState.Condition,
                Phrase("j01.why.cond",
                    string.Join("、", unchecked0.Select(u =>
                        Phrase("j01.uncheckedItem",
                            HoleShaftFitFormats.KeyName(u.Key), u.Why))), qualifier),
                grade, current, checked0, unchecked0, sizes, processDiffs);
        return Decision(HoleShaftFitState.Match, Phrase("j01.why.match", qualifier), grade, current,
            checked0, unchecked0, sizes, processDiffs);

        // Every result carries the raw reference, profile, latest version and service status; list
        // arguments left null become empty lists.
        BushingJ01Result Decision(
            HoleShaftFitState state, string why,
            HoleShaftFitGrade g = null, BushingFitCondition cond = null,
            List<string> checked_ = null,
            List<BushingJ01Unchecked> unchecked_ = null,
            List<BushingJ01Diff> size = null,
            List<BushingJ01Diff> process = null)
            => new(state, rawReference, profile, g, cond,
                checked_ ?? new(), unchecked_ ?? new(), size ?? new(), process ?? new(),
                latestVersion, serviceDown, service.Why, why);
    }

    /// <summary>
    /// Direction values are shown by their direction name; every other key goes through ValueText.
    /// </summary>
    private static string ShowValue(string key, object value) =>
        key == "dir"
        ? BushingTemplateDefinition.DirectionName(value as string)
        : HoleShaftFitProfile.ValueText(value);

    /// <summary>
    /// No target or an empty id gives "none"; a missing process id gives "space", using the
    /// target's own reason when it has one; a process id equal to the target id gives "same";
    /// otherwise "map".
    /// </summary>
    public static BushingProcessDevice ProcessDeviceOf(BushingTargetDevice target)
    {
        if (target is null || target.Id.Length == 0)
            return new(null, "none", Phrase("dev.none"));
        var process = target.ProcessId;
        return process is not { Length: > 0 }
            ? new(null, "space", target.SpaceOnlyWhy is { Length: > 0 } why
                ? why : Phrase("dev.space"))
            : process == target.Id
                ? new(process, "same", Phrase("dev.same", target.Id))
                : new(process, "map", Phrase("dev.map", target.Id, process));
    }

    public static (string State, string Why) ProcessDeviceStatus(
        BushingSpec spec, IReadOnlyCollection<string> available)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(available);
        var device = spec.Process.Device;
        // Blank means whitespace-only, yet the list lookup below uses the untrimmed device with
        // ordinal comparison, so surrounding spaces prevent a match.
        if (device.Trim().Length == 0)
            return ("unset", Phrase("dev.unset"));
        return !available.Contains(device, StringComparer.Ordinal)
            ? ("unlisted", Phrase("dev.unlisted", device))
            : ("listed", device);
    }

    /// <summary>
    /// The target may be null. Its name falls back to its id and then to an unrecorded phrase, and
    /// a blank project device is stored as null.
    /// </summary>
    public static BushingOutputCondition OutputCondition(
        BushingSpec spec,
        BushingTargetDevice target,
        IReadOnlyList<double> matrix)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(matrix);
        var device = ProcessDeviceOf(target);
        var projectDevice = spec.Process.Device.Trim();
        return new(target?.Id,
            target?.Name ?? target?.Id ?? Phrase("out.targetUnrecorded"),
            device.Id, device.How, device.Why,
            projectDevice.Length == 0 ? null : spec.Process.Device,
            spec.Process.Material, spec.Process.LayerHeight,
            BushingTemplateDefinition.DirectionOf(matrix));
    }

    public static BushingOutputFit OutputFit(
        BushingSpec spec,
        BushingTargetDevice target,
        IReadOnlyList<double> matrix,
        IReadOnlyList<HoleShaftFitProfile> available,
        HoleShaftFitServiceStatus service)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The same condition object feeds both FitCondition and J01State, so both judge the same
        // output overrides.
        var condition = OutputCondition(spec, target, matrix);
        return new(condition, FitCondition(spec, condition),
            J01State(spec, available, service, condition));
    }

    /// <summary>The J-01 fields both sides checked, for an exporter's report (the field diff is there, reasoned).</summary>
    public static string ComparedScope(BushingJ01Result j01)
    {
        ArgumentNullException.ThrowIfNull(j01);
        // None gets its own phrase; Missing, Source, Format and Service report "not compared" with
        // the state name, even for the null-grade Source result that lists comp as unchecked.
        if (j01.State == HoleShaftFitState.None) return Phrase("cmp.none");
        if (j01.State is HoleShaftFitState.Missing or HoleShaftFitState.Source
            or HoleShaftFitState.Format or HoleShaftFitState.Service)
            return Phrase("cmp.notCompared", j01.StateName);
        // The remaining states list the checked key names and, when there are any, the unchecked
        // ones.
        return Phrase("cmp.checked", j01.Checked.Count,
                string.Join("、", j01.Checked.Select(HoleShaftFitFormats.KeyName)))
            + (j01.Unchecked.Count > 0
                ? Phrase("cmp.unchecked", j01.Unchecked.Count,
                    string.Join("、", j01.Unchecked.Select(u => HoleShaftFitFormats.KeyName(u.Key))))
                : "");
    }

    public static string OutputJ01Short(BushingOutputFit fit)
    {
        ArgumentNullException.ThrowIfNull(fit);
        return fit.J01.Label;
    }

    public static string OutputConditionNote(BushingOutputCondition cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Order matters: a null device with how "none" is reported first; any other null device
        // (for example "space") is unknown; otherwise the output device is compared with the
        // stored, untrimmed project device by string equality.
        var project = cond.ProjectDevice ?? Phrase("out.unrecorded");
        if (cond.Device is null && cond.DeviceHow == "none")
            return Phrase("out.note.none", project);
        if (cond.Device is null)
            return Phrase("out.note.unk", cond.TargetName, project);
        return cond.Device == cond.ProjectDevice
            ? Phrase("out.note.same", cond.Device)
            : Phrase("out.note.differs", cond.Device, cond.Target ?? "", project);
    }

    /// <summary>
    /// Returns the first 16 lowercase hex characters, which is 64 bits, of the SHA-256 of the UTF-8
    /// text.
    /// </summary>
    private static string Hash16(string text)
    {
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }

    public static string PoseFingerprint(BushingSpec spec, string signature)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var device = spec.Process.Device.Trim();
        // The "E02pose" prefix keeps these hashes apart from the "E02out" ones. A blank device and
        // an empty material are written as null, so they hash the same as absent values.
        return Hash16($"E02pose|[{
            BushingFitCondition.JsonValue(signature)},{
            BushingFitCondition.JsonText(spec.Pose)},{
            BushingFitCondition.JsonValue(device.Length == 0 ? null : spec.Process.Device)},{
            BushingFitCondition.JsonValue(spec.Process.Material.Length == 0
                ? null : spec.Process.Material)},{
            BushingFitCondition.JsonValue(BushingFitCondition.R6(
                spec.Process.LayerHeight))}]");
    }

    public static string OutputPoseFingerprint(
        BushingSpec spec, string signature, IReadOnlyList<double> matrix,
        BushingTargetDevice target)
    {
        // Non-finite entries become "null". The others are rounded to 9 decimals away from zero,
        // and adding 0d turns -0 into +0, so -1e-12 prints the same as 0.
        string M(int i)
        {
            if (!double.IsFinite(matrix[i])) return "null";
            var value = Math.Round(matrix[i], 9, MidpointRounding.AwayFromZero) + 0d;
            return JsNumber(value);
        }
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(matrix);
        // M reads indices 0 to 8 in row-major order, so the matrix must hold at least nine
        // entries.
        var condition = OutputCondition(spec, target, matrix);
        var pose = $"[[{M(0)},{M(1)},{M(2)}],[{M(3)},{M(4)},{M(5)}],[{M(6)},{M(7)},{M(8)}]]";
        // A null output device is hashed as the unconfirmed phrase through JsonText rather than as
        // null.
        return Hash16($"E02out|[{
            BushingFitCondition.JsonValue(signature)},{
            pose},{
            BushingFitCondition.JsonValue(condition.Target)},{
            BushingFitCondition.JsonText(condition.Device ?? Phrase("out.unconfirmed"))},{
            BushingFitCondition.JsonValue(condition.Material.Length == 0
                ? null : condition.Material)},{
            BushingFitCondition.JsonValue(BushingFitCondition.R6(condition.LayerHeight))}]");
    }

    public static BushingSwitchPlan AdoptCompensationPlan(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HoleShaftFitProfile profile, HoleShaftFitGrade grade)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(grade);
        var oldDelta = N(values, "bore.diameterDelta");
        var newDelta = grade.DiameterCompensation;
        // Returns no plan when the old delta is finite and within 1e-9 of the grade's
        // compensation. Example: 0.1 against 0.1 gives null, 0.1 against 0.15 gives a plan, and a
        // non-finite old delta always gives a plan.
        if (double.IsFinite(oldDelta) && Math.Abs(oldDelta - newDelta) <= 1e-9) return null;
        var adopted = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["bore.diameterDelta"] = new TemplateNumberValue(newDelta) });
        // The first line depends on whether the grade's semantics is "rad". A fixture line is
        // added for fixture profiles.
        List<string> description =
        [
            grade.Semantics == "rad"
                ? Phrase("adopt.rad", JsNumber(grade.Value), R(newDelta, 3))
                : Phrase("adopt.dia", JsNumber(grade.Value)),
            Phrase("adopt.change", R(oldDelta, 3), R(newDelta, 3)),
            Phrase("adopt.keep"),
        ];
        if (profile.Fixture) description.Add(Phrase("adopt.fixture"));
        // The title uses the profile name, or its key when the name is empty, followed by the
        // grade number.
        var name = (profile.Name.Length > 0 ? profile.Name : profile.Key) + Phrase("switch.j01.grade", grade.No);
        return new(
            "bore.diameterDelta",
            Phrase("adopt.title", name),
            description, adopted)
        { ReplacedRaw = new[] { "bore.diameterDelta" } };
    }

    /// <summary>
    /// Returns null only for a stored value that passes IsFingerprint. Otherwise the kind is
    /// "missing", "null", "empty" or "invalid", checked in that order.
    /// </summary>
    public static string SignatureKind(bool present, string saved) =>
        !present ? "missing" : saved is null ? "null" : saved.Length == 0 ? "empty" :
            IsFingerprint(saved) ? null : "invalid";

    public static bool IsFingerprint(string value) =>
        CookieCutterParameterResolver.IsFingerprint(value);

    public static BushingIdentityState IdentityDecide(
        int rule, bool structureValid, string saved, bool present,
        Func<int, string> rebuild, int? currentRule = null,
        Func<int, bool> isKnown = null)
    {
        // Without isKnown, only rule 1 counts as known; currentRule also defaults to 1.
        bool Known(int r) => isKnown?.Invoke(r) ?? r == 1;
        ArgumentNullException.ThrowIfNull(rebuild);
        var current = currentRule ?? 1; var signature = SignatureKind(present, saved);
        // Checks run in order: unknown rule (with the "missing" reason when rule is 0 or less),
        // bad signature, invalid structure, then a comparison against the rebuilt value. rebuild
        // runs in the first two cases only when the structure is valid.
        if (!Known(rule))
            return new("unknown", rule, current,
                rule <= 0 ? "id.why.missing" : "id.why.unknownRule", signature, !structureValid,
                saved, null, structureValid ? rebuild(current) : null);
        if (signature != null)
            return new("unknown", rule, current, $"id.why.sig.{signature}", signature,
                !structureValid, saved, null,
                structureValid ? rebuild(current) : null);
        if (!structureValid)
            return new("invalid", rule, current, "id.why.invalid", null, true,
                saved, null, null);
        var fresh = rebuild(rule);
        // fresh is rebuilt under the saved rule; the proposal reuses it when the rules match,
        // which avoids a second rebuild.
        var proposed = rule == current ? fresh : rebuild(current);
        if (fresh is null || fresh != saved)
            return new("unknown", rule, current, "id.why.mismatch", null, false,
                saved, fresh, proposed);
        // Example: with rule 1, current 2 and a saved value equal to rebuild(1), the result is
        // pending with rebuild(2) proposed.
        if (rule != current)
            return new("pending", rule, current, "id.why.pending", null, false,
                saved, fresh, proposed);
        return new("normal", rule, current, "", null, false, saved, fresh, proposed);
    }

    /// <summary>Finds the next instance and member versions for one changed parameter snapshot.</summary>
    public static BushingVersionPlan VersionPlan(
        int instance, int member, bool parametersChanged, bool geometryChanged,
        bool migrationConfirmed = false)
    {
        // A non-positive instance gives (0, 1, 0, 1, false).
        if (instance <= 0) return new(0, 1, 0, 1, false);
        // Otherwise the instance advances on a parameter change or a confirmed migration, and the
        // member advances on a geometry change or a confirmed migration. The last flag is true
        // only for a confirmed migration without a geometry change. Example: instance 3, member 2
        // with only parameters changed gives (3, 4, 2, 2, false).
        var manufacturingChanged = geometryChanged || migrationConfirmed;
        return new(instance,
            parametersChanged || migrationConfirmed ? instance + 1 : instance,
            member, manufacturingChanged ? member + 1 : member,
            migrationConfirmed && !geometryChanged);
    }

    public static BushingVersionPlan VersionPlanFor(
        int instance, int member,
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        bool? geometryChanged = null, bool migrationConfirmed = false,
        IReadOnlyDictionary<string, string> rawBefore = null,
        IReadOnlyDictionary<string, string> rawAfter = null)
    {
        // An explicit geometryChanged argument overrides the diff's manufacturing flag.
        var diff = Changes(before, after, rawBefore, rawAfter);
        return VersionPlan(instance, member,
            diff.Any, geometryChanged ?? diff.Manufacturing, migrationConfirmed);
    }

    /// <summary>Compact old/rule-free-new evidence for an ID-rule lock. New typed values and new raw
    /// overrides must remain variants of one submitted migration until confirmation.</summary>
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue> draft,
        string saved, int rule, int instance, int member)
    {
        // A null draft writes "confirm" and a present draft writes "edit|" plus its canonical
        // form. A null saved value gets a marker distinct from an empty one, and the numbers use
        // invariant culture so the token does not vary by locale.
        var text = (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" +
            (saved ?? "\0null") + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" +
            instance.ToString(CultureInfo.InvariantCulture) + "|" + member.ToString(CultureInfo.InvariantCulture);
        // Keeps 32 hex characters, which is 128 bits, of the SHA-256.
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32];
    }

    public static string GeometryRuleChange(int from, int to) =>
        BushingTemplateDefinition.GeometryRuleName(from) + " → " +
        BushingTemplateDefinition.GeometryRuleName(to);

    public static string IdentityStateName(BushingIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The phrase key is built from the state string, so each state needs a matching
        // "id.state." phrase.
        return Phrase("id.state." + state.State);
    }
}
