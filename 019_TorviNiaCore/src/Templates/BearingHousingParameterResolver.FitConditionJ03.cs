/*
 * Turns bearing housing template parameters into comparable forms and uses them to judge whether a
 * stored fit profile still applies. Changes diffs two parameter maps into changed keys, dependency
 * classes and affected roles. FitCondition builds an ordered set of JSON-written rows from a spec.
 * J03State compares those rows with a profile's stored rows to pick a state and a reason.
 * OutputCondition and ProcessDeviceOf resolve device, material, layer height and direction for an
 * output target, which OutputFit and the fingerprint methods feed back into FitCondition or hash
 * with Hash16. All user-facing text comes from Phrase keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// 軸受箱テンプレートのパラメータ解決（変更集合・嵌合条件・J03 判定・出力条件・指紋）。
/// </summary>
public static partial class BearingHousingParameterResolver
{
    /// <summary>
    /// Both sides go through CanonicalRows, and a key counts as changed when its text differs. A
    /// key present on only one side also counts, because GetValueOrDefault yields null for the
    /// missing side. Roles in shapes are those whose MemberInputKey differs between before and
    /// after.
    /// </summary>
    public static BearingHousingChangeSet Changes(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? rawBefore = null,
        IReadOnlyDictionary<string, string>? rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // ToDictionary throws if CanonicalRows yields the same key twice, so canonical rows must
        // have unique keys.
        var beforeRows = CanonicalRows(before, rawBefore)
            .ToDictionary(r => r.key, r => r.text, StringComparer.Ordinal);
        var afterRows = CanonicalRows(after, rawAfter)
            .ToDictionary(r => r.key, r => r.text, StringComparer.Ordinal);
        // Rows prefixed "raw:" fold onto their plain key, so a raw-text change and a value change
        // report one key. Example: before {a:"1"} and after {a:"2", raw:b:"x"} give ["a","b"] in
        // ordinal order.
        var keys = beforeRows.Keys.Union(afterRows.Keys)
            .Where(k => beforeRows.GetValueOrDefault(k) != afterRows.GetValueOrDefault(k))
            .Select(k => k.StartsWith("raw:", StringComparison.Ordinal) ? k[4..] : k)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // The set of dependency classes touched, with one entry per class, however many keys fall
        // into it.
        var deps = keys.Select(ChangeDependency).ToHashSet(StringComparer.Ordinal);
        var shapes = BearingHousingTemplateDefinition.Roles
            .Where(r => MemberInputKey(before, r, rawBefore) != MemberInputKey(after, r, rawAfter))
            .ToHashSet(StringComparer.Ordinal);
        return new BearingHousingChangeSet(keys, deps, shapes);
    }

    /// <summary>変更項の依存分類。</summary>
    public static string ChangeDependency(string key)
    {
        // Numeric fields are classed first by FieldDependency, so the prefix rules below only ever
        // see non-numeric keys.
        if (BearingHousingTemplateDefinition.IsNumber(key)) return BearingHousingTemplateDefinition.FieldDependency(key);
        // A null key is treated as empty for the prefix checks, which lets it reach the "geo"
        // default.
        if (key is null) key = "";
        if (key.StartsWith("fx.", StringComparison.Ordinal)) return "fx";
        // A key is a record key when it begins with a record kind plus a dot, or equals that
        // kind's history key.
        if (BearingHousingTemplateDefinition.RecordKinds.Any(k =>
                key.StartsWith(k + ".", StringComparison.Ordinal)
                || key == BearingHousingTemplateDefinition.RecordHistoryKey(k))) return "rec";
        if (key.StartsWith("env.", StringComparison.Ordinal)) return "ref";
        if (key.StartsWith("out.", StringComparison.Ordinal)) return "out";
        // "fit.mode" is grouped with the "proc." keys under "chk".
        if (key.StartsWith("proc.", StringComparison.Ordinal) || key == "fit.mode") return "chk";
        if (key.StartsWith("spec.", StringComparison.Ordinal)
            || key is "brg.src" or "brg.note" or "brg.meas"
                or "brg.cr.src" or "brg.cr.out" or "brg.cf.src" or "brg.cf.out") return "src";
        // Any key not matched above defaults to "geo".
        return key switch
        {
            "hw.tool" => "hw",
            "j03.ref" => "j03",
            "preset" => "meta",
            _ => "geo",
        };
    }

    // ------------------------------------------------------------------ 翻訳
    private static string ValueText(TemplateParameterValue value) => value switch
    {
        TemplateNumberValue n => RoundTrip(n.Value),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "1" : "0",
        TemplateTextValue t => t.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>
    /// Each named state maps to a short key, and any other value (including None) maps to "none".
    /// J03StateName builds its phrase key from this.
    /// </summary>
    public static string J03StateKey(BearingHousingJ03State state) => state switch
    {
        BearingHousingJ03State.Unfit => "unfit",
        BearingHousingJ03State.Match => "match",
        BearingHousingJ03State.Geometry => "geo",
        BearingHousingJ03State.Process => "proc",
        BearingHousingJ03State.Condition => "cond",
        BearingHousingJ03State.Missing => "missing",
        BearingHousingJ03State.Service => "svc",
        _ => "none",
    };

    /// <summary>
    /// The display name is looked up as "j03.st." plus the short key, for example "j03.st.geo" for
    /// Geometry.
    /// </summary>
    public static string J03StateName(BearingHousingJ03State state) => Phrase("j03.st." + J03StateKey(state));

    /// <summary>
    /// 今の軸受形状に効く条件。
    /// </summary>
    public static BearingHousingFitCondition FitCondition(
        BearingHousingSpec spec,
        BearingHousingOutputCondition? process = null,
        string? direction = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Row order is the order of the put calls below, and J03State compares rows key by key
        // against a stored profile. Changing a row's key or element layout makes existing profiles
        // differ or miss that key.
        var c = spec.Chain;
        var bg = spec.Bearing;
        var mat = process?.Material ?? spec.Process.Material;
        // A supplied process always provides the device, even when it is null. Material and layer
        // height fall back to the spec only when process itself is null.
        var dev = (object?)process is not null ? process.Device : spec.Process.Device;
        var lh = process?.LayerHeight ?? spec.Process.LayerHeight;
        // Without an explicit direction, the body pose definition's direction is used.
        var dir = direction
            ?? BearingHousingTemplateDefinition.PoseDef("body", spec.Poses.GetValueOrDefault("body"), spec.Structure).Direction;
        // Only structure S03 counts as split, and that choice decides which front/entry rows
        // follow.
        var split = spec.Structure == BearingHousingStructure.S03;
        var rows = new List<KeyValuePair<string, string>>();
        // Every value is serialised with BearingHousingFitCondition.Write, so rows compare as
        // text. Numbers go through JsNumber first so equal values always give equal text.
        void put(string key, object? json) =>
            rows.Add(new KeyValuePair<string, string>(key, BearingHousingFitCondition.Write(json)));
        // A catalogue bearing is identified by its Id. A custom bearing is just "custom", so its
        // identity shows only through the dimension rows.
        put("spec", bg.Kind == "spec" ? bg.Id : "custom");
        put("D", JsNumber(c.D));
        put("B", JsNumber(c.B));
        put("dD", JsNumber(c.DeltaD));
        put("form", split ? "split" : "cyl");
        put("L", JsNumber(c.L));
        // The shoulder row is [radius, chamfer, T]. FitValue doubles element 0 to show a diameter.
        put("sh", new List<object?> { JsNumber(c.ShoulderR), JsNumber(c.ShoulderChamfer), JsNumber(c.ShoulderT) });
        put("cr", FaceRow(bg.Rear, bg));
        put("cf", FaceRow(bg.Front, bg));
        put("mode", spec.FitMode);
        var procArr = new List<object?> { mat, dev, JsNumber(lh) };
        put("proc", procArr);
        put("dir", dir);
        // Split housings write front as ["half", R, chamfer, T, gap] and no entry row. Cylindrical
        // housings write both entry and front.
        if (split)
            put("front", new List<object?>
            {
                "half", JsNumber(c.FrontShoulderR), JsNumber(c.FrontShoulderChamfer),
                JsNumber(c.FrontShoulderT), JsNumber(c.SplitGap),
            });
        else
        {
            put("entry", new List<object?>
            {
                JsNumber(c.ChamferA), JsNumber(c.ChamferR),
                c.LipOn ? new List<object?> { JsNumber(c.LipH), JsNumber(c.LipL) } : 0.0,
            });
            put("front", !c.RetainerOn
                ? new List<object?> { "none" }
                : new List<object?>
                {
                    "ret", JsNumber(c.RetR), JsNumber(c.RetChamfer), JsNumber(c.RetGFace),
                    JsNumber(c.RetNose), c.RetNose > 1e-9 ? JsNumber(c.RetNoseR) : 0.0,
                });
        }
        return new BearingHousingFitCondition(rows);
    }

    /// <summary>
    /// Uses the spec's own process and the body pose direction, with no output target applied.
    /// </summary>
    public static string FitFingerprint(BearingHousingSpec spec)
        => FitCondition(spec).Fingerprint;

    /// <summary>
    /// Renders one stored row for display. A null or unparsable row gives "fit.none". Each layout
    /// is checked for its minimum length, and anything that doesn't fit falls through to plain
    /// DisplayText at the end.
    /// </summary>
    public static string FitValue(string key, string? json)
    {
        if (json is null) return Phrase("fit.none");
        var v = BearingHousingFitCondition.Parse(json);
        if (v is null) return Phrase("fit.none");
        // Example: sh = ["12.5","1","3"] shows a diameter of R(25, 3) with chamfer 1 and T 3.
        if (key == "sh" && v is List<object?> sh && sh.Count >= 3)
            return Phrase("fit.sh", R(2 * AsNumber(sh[0]), 3), DisplayText(sh[1]), DisplayText(sh[2]));
        // A face row needs at least four elements. Its fourth element picks "fit.forbid" when it
        // reads "forbid", otherwise "fit.unk".
        if (key is "cr" or "cf" && v is List<object?> side && side.Count >= 4)
            return Phrase("fit.face", DisplayText(side[0]), DisplayText(side[1]), DisplayText(side[2]),
                          Phrase(DisplayText(side[3]) == "forbid" ? "fit.forbid" : "fit.unk"));
        if (key == "entry" && v is List<object?> en && en.Count >= 3)
            return Phrase("fit.entry", DisplayText(en[0]), DisplayText(en[1]))
                 + (en[2] is List<object?> lip
                        ? Phrase("fit.lip", BearingHousingFitCondition.Write(lip))
                        : Phrase("fit.noLip"));
        if (key == "front" && v is List<object?> fr && fr.Count >= 1)
        {
            var kind = DisplayText(fr[0]);
            if (kind == "none") return Phrase("fit.front.none");
            // Both "ret" and "half" need five elements. A shorter front row of either kind ends in
            // the generic DisplayText below.
            if (kind == "ret" && fr.Count >= 5)
                return Phrase("fit.front.ret", R(2 * AsNumber(fr[1]), 3), DisplayText(fr[2]), DisplayText(fr[3]), DisplayText(fr[4]));
            if (fr.Count >= 5)
                return Phrase("fit.front.half", R(2 * AsNumber(fr[1]), 3), DisplayText(fr[2]), DisplayText(fr[3]), DisplayText(fr[4]));
        }
        if (key == "proc" && v is List<object?> pr)
            return string.Join(" / ", pr.Select(DisplayText));
        if (key == "dir") return BearingHousingTemplateDefinition.DirectionName(DisplayText(v));
        // Only the three known mode values get a localised name. Any other mode is shown as
        // stored.
        if (key == "mode") return DisplayText(v) is "clear" or "zero" or "press"
            ? BearingHousingTemplateDefinition.FitModeName(DisplayText(v)) : DisplayText(v);
        return DisplayText(v);
    }

    /// <summary>
    /// Formats a double so equal values always produce the same row text. Non-finite values get
    /// fixed words, and both 0 and -0 become "0".
    /// </summary>
    public static string JsNumber(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "Infinity";
        if (double.IsNegativeInfinity(value)) return "-Infinity";
        if (value == 0) return "0";
        // "R" gives round-trip text; values shown without an exponent, such as 0.1, are returned
        // as is.
        var raw = value.ToString("R", CultureInfo.InvariantCulture);
        var e = raw.IndexOf('E', StringComparison.Ordinal);
        if (e < 0) return raw;
        // The exponent is rewritten in lower case with an explicit sign and no padding. Example:
        // 1.5E-07 parses to -7 and becomes "1.5e-7".
        var exp = int.Parse(raw[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return raw[..e] + "e" + (exp >= 0 ? "+" : "-")
             + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 参照した嵌合プロファイルと今の条件を突き合わせ、J03 の状態を決める。
    /// </summary>
    public static BearingHousingJ03Result J03State(
        BearingHousingSpec spec,
        string? reference,
        BearingHousingFitProfile? profile,
        BearingHousingFitServiceStatus service,
        BearingHousingOutputCondition? process = null,
        string? direction = null)
    {
        // Early returns cover no reference, no profile, no stored condition and an unknown format.
        // After that the row comparison decides, with precedence Geometry, Process, unknown-device
        // Condition, incomplete Condition, Unfit, Match.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(service);
        var reff = (reference ?? "").Trim();
        // Service disconnection is recorded in every result, whichever state is chosen.
        var svc = !service.Connected;
        // Fills null lists with empty ones. Profile and current are passed with null-forgiving, so
        // early results can carry null for both.
        BearingHousingJ03Result sim(BearingHousingJ03State state, string why, BearingHousingFitCondition? current,
            IReadOnlyList<string>? diffs, IReadOnlyList<string>? processDiffs, IReadOnlyList<string>? missing,
            IReadOnlyList<string>? unchecked0, IReadOnlyList<string>? checkedKeys, bool formatUnknown, bool deviceUnknown) =>
            new(state, reff, profile!, current!, diffs ?? [], processDiffs ?? [], missing ?? [], unchecked0 ?? [],
                checkedKeys ?? [], formatUnknown, deviceUnknown, svc, service.Why, why);
        // A missing or whitespace-only reference gives None before the profile is looked at.
        if (reff.Length == 0)
            return sim(BearingHousingJ03State.None, Phrase("j03.why.none"), null, null, null, null, null, null, false, false);
        // With no profile, a readable service means the referenced profile is absent (Missing).
        // Otherwise the service itself is the cause (Service).
        if (profile is null)
            return service.CanRead
                ? sim(BearingHousingJ03State.Missing, Phrase("j03.why.missing", reff), null, null, null, null, null, null, false, false)
                : sim(BearingHousingJ03State.Service, Phrase("j03.why.svc", service.Why, reff), null, null, null, null, null, null, false, false);
        var cond = FitCondition(spec, process, direction);
        var fit = profile.Total;
        // Device-unknown handling applies only when an output process was passed, never to the
        // spec's own process.
        var devUnk = (object?)process is not null && cond.DeviceUnknown;
        // Written keys are the AllKeys that the current condition actually contains, kept in
        // AllKeys order.
        var written = BearingHousingFitCondition.AllKeys.Where(cond.Has).ToList();
        var stored = profile.Condition;
        // A profile with no stored condition reports every written key as missing.
        if (stored is null)
            return sim(BearingHousingJ03State.Condition, Phrase("j03.why.noCond"), cond,
                null, null, written.Select(BearingHousingFitCondition.KeyName).ToList(), null, null, false, devUnk);
        // An unrecognised stored format stops comparison entirely and sets the formatUnknown flag
        // that ComparedScope reports.
        if (!profile.ConditionFormatKnown)
        {
            var unrec = profile.ConditionFormatText is { } q ? Phrase("j03.fmt.quoted", q) : Phrase("j03.fmt.unrecorded");
            return sim(BearingHousingJ03State.Condition,
                       Phrase("j03.why.format", unrec),
                       cond, null, null, null, null, null, true, devUnk);
        }
        // Written keys split into those the stored condition lacks (reported by name) and those it
        // has (compared below).
        var missing = written.Where(k => !stored.Has(k)).ToList().Select(BearingHousingFitCondition.KeyName).ToList();
        var checkd = written.Where(stored.Has).ToList();
        var fixable = checkd.Select(BearingHousingFitCondition.KeyName).ToList();
        var geometry = new List<string>();
        var process2 = new List<string>();
        var unchecked1 = new List<string>();
        foreach (var k in checkd)
        {
            // When the device is unknown, the proc row is compared only by material (index 0) and
            // layer height (index 2). The stored device (index 1) is listed as unchecked instead.
            if (k == "proc" && devUnk)
            {
                var a0 = BearingHousingFitCondition.ParseArray(stored[k]) ?? System.Array.Empty<object?>();
                var b0 = BearingHousingFitCondition.ParseArray(cond[k]) ?? System.Array.Empty<object?>();
                var diffs = new List<string>();
                if (JsonAt(a0, 0) != JsonAt(b0, 0)) diffs.Add(Phrase("j03.procMat", TextAt(a0, 0), TextAt(b0, 0)));
                if (JsonAt(a0, 2) != JsonAt(b0, 2)) diffs.Add(Phrase("j03.procLh", TextAt(a0, 2), TextAt(b0, 2)));
                if (diffs.Count > 0) process2.Add(Phrase("j03.procDiff", string.Join("、", diffs)));
                unchecked1.Add(Phrase("j03.devUnchecked", TextAt(a0, 1), process!.DeviceWhy));
                continue;
            }
            // Rows are compared as exact text, which is why every number goes through JsNumber.
            if (stored[k] == cond[k]) continue;
            // A dD difference is reported from the profile's total, and "rad" semantics also quote
            // profile.Value. A spec difference gets an extra note. The message goes to the process
            // list for ProcessKeys and to the geometry list otherwise.
            var s = k == "dD"
                ? profile.Semantics == "rad"
                    ? Phrase("j03.totalDiff.rad", R(fit, 3), R(profile.Value, 3), R(spec.Chain.DeltaD, 3))
                    : Phrase("j03.totalDiff", R(fit, 3), R(spec.Chain.DeltaD, 3))
                : Phrase("j03.diff", BearingHousingFitCondition.KeyName(k),
                         FitValue(k, stored[k]), FitValue(k, cond[k]))
                  + (k == "spec" ? Phrase("j03.specNote") : "");
            (BearingHousingFitCondition.ProcessKeys.Contains(k) ? process2 : geometry).Add(s);
        }
        // Checks the profile's total against its own stored dD. If dD is absent or not a number,
        // other stays NaN, the comparison with NaN is false, and nothing is added.
        double other = double.NaN;
        if (stored["dD"] is { } dj && BearingHousingFitCondition.Parse(dj) is double d) other = d;
        if (Math.Abs(fit - other) > 1e-9)
            if (!geometry.Any(x => x.StartsWith(Phrase("j03.totalHead"), StringComparison.Ordinal)))
                geometry.Add(Phrase("j03.inconsistent", R(fit, 3), JsNumber(other)));
        var also = missing.Count > 0 ? Phrase("j03.alsoMissing", string.Join("、", missing)) : "";
        var noteUnchecked = unchecked1.Count > 0 ? Phrase("j03.alsoUnchecked", string.Join("、", unchecked1)) : "";
        // Geometry differences win even when process differences, missing keys or unchecked items
        // also exist. Those are appended to the reason.
        if (geometry.Count > 0)
            return sim(BearingHousingJ03State.Geometry,
                       Phrase("j03.why.geo", string.Join("；", geometry))
                       + (process2.Count > 0 ? Phrase("j03.alsoProc", string.Join("；", process2)) : "")
                       + also + noteUnchecked + Phrase("j03.geoTail"),
                       cond, geometry, process2, missing, unchecked1, fixable, false, devUnk);
        if (process2.Count > 0)
            return sim(BearingHousingJ03State.Process,
                       Phrase("j03.why.proc", string.Join("；", process2)) + also + noteUnchecked,
                       cond, geometry, process2, missing, unchecked1, fixable, false, devUnk);
        // Reached only when no compared row differs but the device could not be checked.
        if (devUnk)
            return sim(BearingHousingJ03State.Condition,
                       Phrase("j03.why.devUnk", process!.DeviceWhy,
                              process.ProjectDevice is { Length: > 0 } pd ? pd : Phrase("j03.unrecorded"), fixable.Count)
                       + also + Phrase("j03.devUnkTail"),
                       cond, geometry, process2, missing, unchecked1, fixable, false, true);
        // Missing keys or a non-current format both mean the comparison is incomplete. A null
        // format number prints as "0".
        if (missing.Count > 0 || !profile.ConditionFormatCurrent)
            return sim(BearingHousingJ03State.Condition,
                       Phrase("j03.why.incomplete",
                              JsNumber(profile.ConditionFormatNumber.GetValueOrDefault()), missing.Count > 0 ? string.Join("、", missing) : Phrase("j03.currentNeeds")),
                       cond, geometry, process2, missing, unchecked1, fixable, false, false);
        // A profile without a result is Unfit even though every compared row matched.
        if (profile.Result is null)
            return sim(BearingHousingJ03State.Unfit, Phrase("j03.why.unfit", profile.Name),
                       cond, geometry, process2, missing, unchecked1, fixable, false, false);
        // Every written key matched. The fixture tail quotes the profile result's condition.
        return sim(BearingHousingJ03State.Match,
                   Phrase("j03.why.match", written.Count)
                   + (profile.Fixture ? Phrase("j03.fixtureTail", profile.Result.Condition) : ""),
                   cond, geometry, process2, missing, unchecked1, fixable, false, false);
    }

    /// <summary>
    /// Four outcomes: no target ("none"), a target with no process id ("space", Id null), a process
    /// id different from the target id ("map"), and an identical one ("same"). Example: target "A"
    /// with process "B" gives map.
    /// </summary>
    public static BearingHousingProcessDevice ProcessDeviceOf(BearingHousingTargetDevice? target)
    {
        if (target is null || target.Id.Length == 0)
            return new BearingHousingProcessDevice(null, "none", Phrase("dev.none"));
        var process = target.ProcessId;
        if (process is null || process.Length == 0)
        {
            var why = target.SpaceOnlyWhy;
            return new BearingHousingProcessDevice(null, "space", why is { Length: > 0 }
                ? Phrase("dev.space.why", target.Id, why)
                : Phrase("dev.space", target.Id));
        }
        if (process != target.Id)
            return new BearingHousingProcessDevice(process, "map",
                Phrase("dev.map", target.Id, process));
        return new BearingHousingProcessDevice(process, "same",
            Phrase("dev.same", target.Id, process));
    }

    /// <summary>事前設定の装置が今回も候補にあるか（届け先に依らない）。</summary>
    public static (string State, string Why) ProcessDeviceStatus(
        BearingHousingSpec spec,
        IReadOnlyCollection<string> available)
    {
        // Device membership is checked with ordinal, case-sensitive comparison. For "listed", the
        // second value is the device itself rather than a phrase.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(available);
        var dev = spec.Process.Device;
        // A device that is empty or only whitespace counts as unset.
        if (dev.Trim().Length == 0) return ("unset", Phrase("dev.unset"));
        if (!available.Contains(dev, StringComparer.Ordinal)) return ("unlisted", Phrase("dev.unlisted", dev));
        return ("listed", dev);
    }

    /// <summary>出力先で決まる加工条件。</summary>
    public static BearingHousingOutputCondition OutputCondition(
        BearingHousingSpec spec, BearingHousingTargetDevice? target, string direction)
    {
        // The output device is the resolved process id, null for "none" and "space". An empty
        // project device is stored as null ProjectDevice.
        ArgumentNullException.ThrowIfNull(spec);
        var p = ProcessDeviceOf(target);
        return new BearingHousingOutputCondition(target?.Id, p.Id, p.How, p.Why,
            spec.Process.Device.Length == 0 ? null : spec.Process.Device,
            spec.Process.Material, spec.Process.LayerHeight, direction);
    }

    /// <summary>出力先での嵌合判定（装置が決まらないときは指紋なし）。</summary>
    public static BearingHousingOutputFit OutputFit(
        BearingHousingSpec spec,
        BearingHousingTargetDevice? target,
        string direction,
        BearingHousingFitProfile? profile,
        BearingHousingFitServiceStatus service)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var cond = OutputCondition(spec, target, direction);
        // A fingerprint is made only when a device was resolved. The J03 result is always
        // computed, using the spec's own reference.
        var fp = cond.Device is null ? null : FitCondition(spec, cond, direction).Fingerprint;
        return new BearingHousingOutputFit(cond, fp, J03State(spec, spec.J03Reference, profile, service, cond, direction));
    }

    public static string ComparedScope(BearingHousingJ03Result j03)
    {
        ArgumentNullException.ThrowIfNull(j03);
        // The early-exit states are checked before the format flag and the checked list, which are
        // empty for those states.
        if (j03.State == BearingHousingJ03State.None) return Phrase("cmp.none");
        if (j03.State == BearingHousingJ03State.Missing) return Phrase("cmp.missing");
        if (j03.State == BearingHousingJ03State.Service) return Phrase("cmp.svc");
        if (j03.FormatUnknown) return Phrase("cmp.format");
        if (j03.Checked.Count == 0) return Phrase("cmp.noCond");
        // The unchecked note has no list, while lacking keys are listed by name.
        return Phrase("cmp.checked", j03.Checked.Count, string.Join("、", j03.Checked))
            + (j03.Unchecked.Count > 0 ? Phrase("cmp.unchecked") : "")
            + (j03.Missing.Count > 0 ? Phrase("cmp.lacking", string.Join("、", j03.Missing)) : "");
    }

    public static string OutputJ03Short(BearingHousingOutputFit fit)
    {
        ArgumentNullException.ThrowIfNull(fit);
        // Label, device (or the unknown-device phrase) and direction name, joined by
        // ReadingSeparator.
        return fit.J03.Label + ReadingSeparator + Phrase("out.dev", fit.Condition.Device ?? Phrase("out.devUnk"))
             + ReadingSeparator + BearingHousingTemplateDefinition.DirectionName(fit.Condition.Direction);
    }

    public static string OutputConditionNote(BearingHousingOutputCondition cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // A null project device shows as "j03.unrecorded".
        var projDev = cond.ProjectDevice ?? Phrase("j03.unrecorded");
        if (cond.Device is null)
            return Phrase("out.note.unk", cond.DeviceWhy, projDev);
        return Phrase("out.note", cond.DeviceWhy, BearingHousingTemplateDefinition.MaterialName(cond.Material),
                      JsNumber(cond.LayerHeight), BearingHousingTemplateDefinition.DirectionName(cond.Direction))
             + (cond.Device != cond.ProjectDevice ? Phrase("out.note.differs", projDev) : "");
    }

    // ------------------------------------------------------------------ 写像と指紋

    /// <summary>内容指紋（16 進 16 字）。</summary>
    private static string Hash16(string text)
        => SHA256.HashData(Encoding.UTF8.GetBytes(text))[..8]
               .Aggregate(new StringBuilder(), (b, x) => b.Append(x.ToString("x2"))).ToString();

    /// <summary>姿勢と加工条件の指紋。</summary>
    public static string PoseFingerprint(BearingHousingSpec spec, string role)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A role with no chosen pose falls back to the default pose definition's id for the spec's
        // structure.
        var p = spec.Poses.TryGetValue(role, out var id) ? id
            : BearingHousingTemplateDefinition.PoseDef(role, null, spec.Structure).Id;
        // The hash input is "E01pose|role|pose|" plus [material, device, layer height]. A
        // non-finite layer height is written as null.
        return Hash16("E01pose|" + role + "|" + p + "|" + BearingHousingFitCondition.Write(
            new List<object?> { spec.Process.Material, spec.Process.Device, NumberOrNull(spec.Process.LayerHeight) }));
    }

    /// <summary>届け先で決まる姿勢の指紋。</summary>
    public static string OutputPoseFingerprint(
        BearingHousingSpec spec, string role, string poseId,
        BearingHousingTargetDevice? target, string signature)
        => OutputPoseFingerprint(spec, role, poseId, target, signature, null);

    /// <summary>実際の姿勢行列つき（9 要素でないときは既定の行列を使う）。</summary>
    public static string OutputPoseFingerprint(
        BearingHousingSpec spec, string role, string poseId,
        BearingHousingTargetDevice? target, string signature,
        IReadOnlyList<double>? actual)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Direction "H" is only there to fill the condition. Direction is not part of the hash
        // input, which takes material, device and layer height.
        var cond = OutputCondition(spec, target, "H");
        // An actual matrix is used only when it has exactly nine elements. Any other length falls
        // back to the template's output matrix.
        var m = actual is { Count: 9 } a
            ? a
            : BearingHousingTemplateDefinition.OutputMatrix(role, poseId, spec.Structure);
        // The nine values are written as three rows of three, in order.
        var msig = BearingHousingFitCondition.Write(new List<object?>
        {
            new List<object?> { m[0], m[1], m[2] },
            new List<object?> { m[3], m[4], m[5] },
            new List<object?> { m[6], m[7], m[8] },
        });
        // An unresolved device is replaced by the "out.devUnk.paren" phrase, so it still hashes to
        // a stable value.
        var cfp = BearingHousingFitCondition.Write(new List<object?> { cond.Material, cond.Device ?? Phrase("out.devUnk.paren"), NumberOrNull(cond.LayerHeight) });
        // A null target contributes empty text after the last separator.
        return Hash16("E01out|" + role + "|" + poseId + "|" + msig + "|" + signature + "|" + cfp + "|" + target?.Id);
    }

    /// <summary>
    /// Maps NaN and infinities to null so Write records them as null.
    /// </summary>
    private static double? NumberOrNull(double v) => double.IsFinite(v) ? v : null;
}
