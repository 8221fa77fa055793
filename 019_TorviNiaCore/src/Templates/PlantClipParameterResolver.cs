/*
 * Interprets the plant-clip template's parameter dictionary. Typed readers and gates (Filled,
 * Known, Mode, SourceOk) decide which fields are active, visible and in range. EffectiveDims and
 * ModeSwitch turn reference diameters plus gaps into the cavity sizes Dc and Dp. A second strand
 * keeps evidence records: RecordCurrent builds one token per condition, RecordLink stores them as
 * a JSON snapshot and SHA256 signature under kind-prefixed keys, and RecordState later compares
 * that snapshot with fresh tokens. Identity, version and migration helpers hash geometry and keep
 * a bounded JSON log in id.log. Every method is static and builds new dictionaries or strings
 * instead of changing its input, and most text comes from Phrase's lazily merged table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static class PlantClipParameterResolver
{
    /// <summary>
    /// Absolute tolerance for range checks and for the P0-versus-P comparison. With lo 0 and hi 10,
    /// a value of 10.0000000005 still passes FieldErrors, while 10.001 is reported.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Token stored when a condition does not apply under the current parameters. RecordState never
    /// lists such a condition as missing, and RecordShow renders it with the ev.na phrase.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    /// <summary>
    /// Token for an applicable condition that has no usable value, such as empty text or a number
    /// whose optional gate is off. RecordShow picks a key-specific phrase for it.
    /// </summary>
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// Prefix put before verbatim invalid input text, or before the round-trip text of a non-finite
    /// number, so a record keeps what was actually held. RecordShow strips the prefix for display.
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    /// <summary>
    /// Separators exposed to callers for joining list items, clauses and readings in display text.
    /// </summary>
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>
    /// Reads an enum field. It throws KeyNotFoundException when the id is absent and
    /// InvalidCastException when another value type is stored, so it suits only keys that hold
    /// enums.
    /// </summary>
    public static string E(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Reads a numeric field, widening integer values to double. Any other value type throws
    /// InvalidCastException carrying the id. NaN and infinity pass through unchanged, which is why
    /// Known tests finiteness separately.
    /// </summary>
    public static double N(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch
        {
            TemplateNumberValue n => n.Value,
            TemplateIntegerValue i => i.Value,
            _ => throw new System.InvalidCastException(id),
        };

    /// <summary>
    /// Reads a boolean field; a missing id or a non-boolean value throws, so every .use flag read
    /// through B must be present.
    /// </summary>
    public static bool B(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Reads a text field with the same throwing behaviour as E and B.
    /// </summary>
    public static string T(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateTextValue)values[id]).Value;

    /// <summary>选填字段只有“启用”为真时才参与计算。</summary>
    public static bool Filled(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key)
        => !PlantClipTemplateDefinition.IsOptional(key)
            || values.GetValueOrDefault(PlantClipTemplateDefinition.SetId(key)) is TemplateBooleanValue
                { Value: true };

    /// <summary>
    /// A number is usable only when its optional gate is on, the key exists and the value is
    /// finite. The checks short-circuit in that order, so N never runs on a missing key, but a
    /// present non-numeric value still throws from N.
    /// </summary>
    public static bool Known(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key) => Filled(values, key) && values.ContainsKey(key)
                  && double.IsFinite(N(values, key));

    /// <summary>数值不可用时为 null。</summary>
    public static double? Optional(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key) => Known(values, key) ? N(values, key) : null;

    /// <summary>
    /// The S01, S02 and S03 codes read here steer ActiveKeys, VisibleKeys, RecordApplies and
    /// SwitchLines.
    /// </summary>
    public static string Style(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "style");

    /// <summary>
    /// True only for S03, the style that uses c.hs and c.ex instead of c.t and c.k.
    /// </summary>
    public static bool IsSeat(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Style(values) == "S03";

    /// <summary>
    /// Only an enum value of meas or goal selects a derived mode. A missing m.src, a non-enum value
    /// or any other text all fall back to direct, so later branches only ever see one of three
    /// strings.
    /// </summary>
    public static string Mode(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.TryGetValue("m.src", out var m) && m is TemplateEnumValue { Value: "meas" or "goal" }
            ? ((TemplateEnumValue)m).Value
            : "direct";

    /// <summary>参考可用＝“用”为真且来源不是未知或未记录。</summary>
    public static bool SourceOk(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string group)
        => B(values, group + ".use") && E(values, group + ".src") is not ("unk" or "unrec");

    /// <summary>窗口仅在 S02 且启用时有效。</summary>
    public static bool WindowOn(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Style(values) == "S02" && B(values, "s.win");

    /// <summary>
    /// Formats a number for display, rounding away from zero and dropping trailing zeros. R(2.345)
    /// gives 2.35, R(3.10) gives 3.1 and R(7.5, 0) gives 8. Non-finite input shows as a dash.
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        string formatted = digits == 0
            ? System.Math.Round(value, 0, MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture)
            : System.Math.Round(value, digits, MidpointRounding.AwayFromZero)
                .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // Rounding a small negative such as -0.001 to two digits yields negative zero, which
        // formats as -0; this maps it to 0.
        return formatted is "-0" ? "0" : formatted;
    }

    /// <summary>
    /// Joins dimensions with a multiplication sign at two decimals, so [10, 2.5, 3.333] becomes
    /// 10×2.5×3.33.
    /// </summary>
    public static string Size(System.Collections.Generic.IReadOnlyList<double> size)
        => string.Join("×", size.Select(v => R(v)));

    /// <summary>
    /// Removes binary noise by rounding to nine decimals, so 0.1 + 0.2, stored as
    /// 0.30000000000000004, becomes 0.3. Non-finite values are returned untouched.
    /// </summary>
    public static double Dec(double v)
        => double.IsFinite(v) ? System.Math.Round(v, 9, MidpointRounding.AwayFromZero) : v;

    /// <summary>
    /// Display label of a field id; SwitchLines uses it to name dormant fields.
    /// </summary>
    public static string Label(string id) => PlantClipTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Lists the fields that currently feed the calculation. Mode picks Dc/Dp or the two gaps,
    /// style adds its own fields, and each reference group adds fields only while its .use flag is
    /// true. Source, node and cap enums gate the sub-fields within a group. In goal mode r.Dg stays
    /// active even with the plant reference off, because EffectiveDims reads it there.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ActiveKeys(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new System.Collections.Generic.List<string>();
        string style = Style(values);
        string mode = Mode(values);
        keys.AddRange(mode == "direct" ? new[] { "c.Dc", "c.Dp" } : new[] { "c.gs", "c.gp" });
        keys.AddRange(new[] { "c.P", "c.b", "s.W" });
        if (style == "S01") keys.AddRange(new[] { "c.t", "c.eh", "c.k", "s.H", "s.res" });
        if (style == "S02") keys.AddRange(new[] { "c.t", "c.wb", "c.k" });
        if (style == "S03") keys.AddRange(new[] { "c.hs", "c.ex", "s.H", "s.res" });
        // c.kw depends on the value of c.k, so it is left out when c.k is gated off, non-finite or
        // not above zero, and always for S03.
        if (style != "S03" && Known(values, "c.k") && N(values, "c.k") > 0) keys.Add("c.kw");
        // Every .use flag read here must exist as a boolean, otherwise B throws.
        if (B(values, "r.use"))
        {
            // An unknown plant source drops the measured diameter Ds but keeps the guide, offset
            // and Z-range fields active.
            if (E(values, "r.src") != "unk") keys.Add("r.Ds");
            keys.AddRange(new[] { "r.Dg", "r.dx", "r.dy", "r.z0", "r.z1" });
            // Node diameter and Z range count only when the node enum says its size is known; the
            // other node values leave them dormant.
            if (E(values, "r.nn") == "known") keys.AddRange(new[] { "r.Dn", "r.zn0", "r.zn1" });
        }
        else if (mode == "goal") keys.Add("r.Dg");
        if (B(values, "k.use"))
        {
            if (E(values, "k.src") != "unk") keys.Add("k.Dr");
            keys.AddRange(new[] { "k.P0", "k.dy", "k.z0", "k.z1" });
            if (E(values, "k.cap") == "known") keys.AddRange(new[] { "k.Dc", "k.zc", "k.hc" });
        }
        if (B(values, "t.use"))
        {
            // With an unknown strap source the band and buckle dimensions drop out, while the
            // three length fields stay active.
            if (E(values, "t.src") != "unk")
                keys.AddRange(new[] { "t.B", "t.T", "t.hw", "t.hh", "t.hl" });
            keys.AddRange(new[] { "t.Lb", "t.Lt", "t.La" });
        }
        if (B(values, "ob.use"))
            keys.AddRange(new[] { "ob.x0", "ob.x1", "ob.y0", "ob.y1", "ob.z0", "ob.z1" });
        // Distinct keeps the first occurrence of each key, so the output order follows the order
        // in which the branches above added them.
        return keys.Distinct().ToArray();
    }

    /// <summary>只报告会参与计算的字段；返回 (字段, 原因)。</summary>
    public static System.Collections.Generic.List<(string Key, string Reason)> FieldErrors(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        System.Collections.Generic.IEnumerable<string>? keys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new System.Collections.Generic.List<(string, string)>();
        // Without explicit keys the active set is checked. Only number fields whose optional gate
        // is on are considered, so a disabled optional field never reports an error.
        foreach (string key in keys ?? ActiveKeys(values))
        {
            if (!PlantClipTemplateDefinition.IsNumber(key) || !Filled(values, key)) continue;
            double v = N(values, key);
            (double lo, double hi) = PlantClipTemplateDefinition.FieldRange(key);
            // Non-finite values report field.nan. Finite values outside [lo − Eps, hi + Eps]
            // report field.range with the bounds at three decimals plus the unit. Values are
            // reported, not changed.
            if (!double.IsFinite(v))
                errors.Add((key, Phrase("field.nan")));
            else if (v < lo - Eps || v > hi + Eps)
                errors.Add((key, Phrase("field.range", R(lo, 3), R(hi, 3),
                    PlantClipTemplateDefinition.FieldUnit(key))));
        }
        return errors;
    }

    /// <summary>当前未启用的数值字段中有错误的键。</summary>
    public static System.Collections.Generic.IReadOnlyList<string> DormantErrors(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Runs FieldErrors over every number key outside the active set. Out-of-range input kept
        // in inactive fields can then be surfaced without blocking the current calculation.
        // Inactive optional fields whose gate is off are still skipped by FieldErrors.
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        var bad = new System.Collections.Generic.List<string>();
        bad.AddRange(FieldErrors(values, PlantClipTemplateDefinition.NumberKeys
            .Where(k => !active.Contains(k))).Select(e => e.Key));
        return bad;
    }

    /// <summary>当前生效的 Dc／Dp。推导模式下不读取休眠中的 Dc／Dp 输入；
    /// 参考不可用时返回 null 与原因。</summary>
    public static PlantClipEffectiveDims EffectiveDims(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string mode = Mode(values);
        // In direct mode the stored c.Dc and c.Dp are returned as they are, with no reasons and
        // without finiteness checks.
        if (mode == "direct")
            return new PlantClipEffectiveDims(mode, N(values, "c.Dc"), N(values, "c.Dp"), Array.Empty<string>());
        var reasons = new System.Collections.Generic.List<string>();
        double? dc = null, dp = null;
        // Derived modes compute Dc = D + 2·gs, with D taken from r.Dg in goal mode or r.Ds in meas
        // mode. For example, Ds 10 and gs 0.6 give Dc 11.2 after Dec.
        string dField = mode == "goal" ? "r.Dg" : "r.Ds";
        // Only meas mode requires the plant reference to be in use with a known source. Goal mode
        // needs only a usable r.Dg.
        if (mode == "meas" && !SourceOk(values, "r"))
            reasons.Add(Phrase(B(values, "r.use") ? "eff.plantUnk" : "eff.plantOff"));
        else if (!Known(values, dField))
            reasons.Add(Phrase(mode == "goal" ? "eff.goalBad" : "eff.dsBad"));
        else
            dc = Dec(N(values, dField) + 2 * N(values, "c.gs"));
        // Both derived modes require the stake reference in use with a known source and a usable
        // k.Dr, then set Dp = Dr + 2·gp. Each side that fails leaves its size null and adds
        // exactly one reason phrase.
        if (!SourceOk(values, "k"))
            reasons.Add(Phrase(B(values, "k.use") ? "eff.stakeUnk" : "eff.stakeOff"));
        else if (!Known(values, "k.Dr"))
            reasons.Add(Phrase("eff.drBad"));
        else
            dp = Dec(N(values, "k.Dr") + 2 * N(values, "c.gp"));
        return new PlantClipEffectiveDims(mode, dc, dp, reasons);
    }

    /// <summary>切换来源前的最后有效值（可能继续为 null）。</summary>
    public static (double? Dc, double? Dp) LastEffective(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Recomputes D + 2·gap from stored inputs without the SourceOk gate. Values saved before a
        // reference was switched off or marked unknown can therefore still seed c.Dc and c.Dp when
        // ModeSwitch moves to direct. Both gaps must also be known. Direct mode has nothing to
        // recover and returns two nulls.
        if (Mode(values) == "direct") return (null, null);
        string dField = Mode(values) == "goal" ? "r.Dg" : "r.Ds";
        double? dc = Known(values, dField) && Known(values, "c.gs")
            ? Dec(N(values, dField) + 2 * N(values, "c.gs")) : null;
        double? dp = Known(values, "k.Dr") && Known(values, "c.gp")
            ? Dec(N(values, "k.Dr") + 2 * N(values, "c.gp")) : null;
        return (dc, dp);
    }

    /// <summary>
    /// Any mode other than meas or goal is named as direct, matching Mode's fallback.
    /// </summary>
    public static string ModeName(string mode)
        => Phrase(mode is "meas" or "goal" ? "mode." + mode : "mode.direct");

    /// <summary>切换 Dc／Dp 来源：返回是否可切、变更补丁与说明行。</summary>
    public static PlantClipModeSwitch ModeSwitch(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        string from = Mode(values);
        var patch = new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // Switching to the current mode succeeds with an empty patch and a single note.
        if (to == from)
            return new PlantClipModeSwitch(true, patch, new[] { Phrase("mode.same") });
        // Effective sizes are taken under the old mode before m.src changes, so the current
        // geometry is what gets carried across the switch.
        var eff = EffectiveDims(values);
        patch["m.src"] = new TemplateEnumValue(to);
        if (to == "direct")
        {
            var last = LastEffective(values);
            // Into direct mode, each size uses the effective value first and LastEffective second.
            double? dc = eff.Dc ?? last.Dc;
            double? dp = eff.Dp ?? last.Dp;
            if (dc is { } a) patch["c.Dc"] = new TemplateNumberValue(a);
            if (dp is { } b) patch["c.Dp"] = new TemplateNumberValue(b);
            // A size with neither value is left out of the patch, and the message shows the kept
            // c.Dc or c.Dp instead. When only the fallback was available, a suffix names the
            // reference diameter it came from.
            string ds = dc is { } a2 ? R(a2, 4) : Phrase("mode.keep", R(N(values, "c.Dc"), 4));
            if (dc is not null && eff.Dc is null) ds += Phrase("mode.lastDc", from == "goal" ? "Dg" : "Ds");
            string ps = dp is { } b2 ? R(b2, 4) : Phrase("mode.keep", R(N(values, "c.Dp"), 4));
            if (dp is not null && eff.Dp is null) ps += Phrase("mode.lastDp");
            return new PlantClipModeSwitch(true, patch, new[] { Phrase("mode.toDirect", ds, ps) });
        }
        string dField = to == "goal" ? "r.Dg" : "r.Ds";
        // Deriving needs the new reference to be usable. Goal only needs a known r.Dg, while meas
        // also needs the plant reference in use with a known source. The stake side needs the same
        // in both modes.
        bool refOk = to == "goal" ? Known(values, "r.Dg")
            : SourceOk(values, "r") && Known(values, "r.Ds");
        bool stakeOk = SourceOk(values, "k") && Known(values, "k.Dr");
        // The current effective sizes must also exist, since the new gaps are solved from them. On
        // failure the returned patch is empty, so m.src does not change. The message lists each
        // unusable reference, or mode.noDims when both references pass but the sizes do not.
        if (!(refOk && stakeOk && eff.Dc is { } effDc && eff.Dp is { } effDp))
        {
            var why = new System.Collections.Generic.List<string>();
            if (!refOk) why.Add(Phrase(to == "goal" ? "mode.noGoal" : "mode.noPlant"));
            if (!stakeOk) why.Add(Phrase("mode.noStake"));
            if (why.Count == 0) why.Add(Phrase("mode.noDims"));
            return new PlantClipModeSwitch(false,
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal),
                new[] { Phrase("mode.cannot", ModeName(to), string.Join("；", why)) });
        }
        // Gaps are solved so the geometry stays unchanged: gs = (Dc − D)/2, so Dc 11.2 and Ds 10
        // give gs 0.6. gp comes from Dp and k.Dr in the same way.
        double g = Dec((effDc - N(values, dField)) / 2);
        double r = Dec((effDp - N(values, "k.Dr")) / 2);
        patch["c.gs"] = new TemplateNumberValue(g);
        patch["c.gp"] = new TemplateNumberValue(r);
        var lines = new System.Collections.Generic.List<string>
        {
            Phrase("mode.toDerive", ModeName(to), R(effDc, 4), to == "goal" ? "Dg" : "Ds",
                R(N(values, dField), 4), R(g, 4), R(effDp, 4), R(N(values, "k.Dr"), 4), R(r, 4),
                Phrase(to == "goal" ? "mode.what.goal" : "mode.what.meas")),
        };
        // A negative gap means the current design already overlaps the reference. The switch still
        // succeeds, with a warning line added.
        if (g < 0 || r < 0) lines.Add(Phrase("mode.negative"));
        return new PlantClipModeSwitch(true, patch, lines);
    }

    /// <summary>当前款式与模式下可见的键集合。</summary>
    public static System.Collections.Generic.IReadOnlySet<string> VisibleKeys(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string style = Style(values);
        string mode = Mode(values);
        // Unlike ActiveKeys, visibility ignores the .use flags and the source, node and cap enums,
        // so every reference, evidence and output key is listed. Mode and style still choose the
        // size fields and style-specific inputs. c.kw is visible for S01 and S02 whatever c.k
        // holds.
        var shared = new HashSet<string>(StringComparer.Ordinal)
        {
            "style", "m.src", "c.P", "c.b", "s.W", "o.pb",
        };
        shared.UnionWith(mode == "direct" ? new[] { "c.Dc", "c.Dp" } : new[] { "c.gs", "c.gp" });
        if (style == "S01")
            shared.UnionWith(new[] { "c.t", "c.eh", "c.k", "c.kw", "s.H", "s.res", "o.pc" });
        if (style == "S02")
            shared.UnionWith(new[] { "c.t", "c.wb", "c.k", "c.kw", "s.win", "o.pc" });
        if (style == "S03")
            shared.UnionWith(new[] { "c.hs", "c.ex", "s.H", "s.res", "t.pm" });
        shared.UnionWith(new[] { "r.use", "r.src", "r.Ds", "r.Dg", "r.dx", "r.dy", "r.z0", "r.z1",
            "r.nn", "r.Dn", "r.zn0", "r.zn1" });
        shared.UnionWith(new[] { "k.use", "k.src", "k.Dr", "k.P0", "k.dy", "k.z0", "k.z1",
            "k.cap", "k.Dc", "k.zc", "k.hc" });
        shared.UnionWith(new[] { "t.use", "t.src", "t.B", "t.T", "t.hw", "t.hh", "t.hl",
            "t.ord", "t.Lb", "t.Lt", "t.La" });
        shared.UnionWith(new[] { "ob.use", "ob.x0", "ob.x1", "ob.y0", "ob.y1", "ob.z0", "ob.z1" });
        shared.Add("ck.note");
        shared.UnionWith(new[] { "pr.mat", "pr.dev", "pr.proc", "pr.obs" });
        shared.UnionWith(new[] { "as.mat", "as.dev", "as.proc", "as.plant", "as.cnt", "as.obs", "as.lim" });
        shared.UnionWith(new[] { "ev.mat", "ev.dev", "ev.proc", "ev.plant", "ev.place", "ev.test",
            "ev.when", "ev.hold", "ev.contact", "ev.obs", "ev.lim" });
        return shared;
    }

    public static (string Group, string Kind) PlaceOf(string key)
    {
        // An explicit placement from the template definition wins. Otherwise the base key is
        // matched first against evidence-kind prefixes, which go to the check group under that
        // kind, then against a fixed table. Anything unmatched lands in shape/main.
        if (PlantClipTemplateDefinition.FieldPlace(key) is var p && p.HasValue) return p.Value;
        key = PlantClipTemplateDefinition.BaseOf(key);
        if (PlantClipTemplateDefinition.EvidenceKinds.FirstOrDefault(k => key.StartsWith(k + ".", StringComparison.Ordinal))
            is { } ev)
            return ("check", ev);
        return key switch
        {
            "style" or "m.src" => ("shape", "main"),
            "s.win" => ("shape", "slot"),
            "r.src" or "r.use" or "r.nn" => ("mount", "plant"),
            "k.src" or "k.use" or "k.cap" => ("mount", "stake"),
            "t.src" or "t.use" or "t.ord" or "t.pm" => ("mount", "strap"),
            "ob.use" => ("mount", "obst"),
            "o.pb" or "o.pc" => ("check", "out"),
            _ => ("shape", "main"),
        };
    }

    /// <summary>把一份变更补丁应用到当前参数上（原参数不改）。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> Apply(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The copy uses ordinal keys whatever comparer the input has. Changes overwrite or add
        // entries and nothing is removed, so a field can only be cleared by writing a new value
        // such as empty text.
        var next = new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(
            values, StringComparer.Ordinal);
        foreach ((string key, TemplateParameterValue value) in changes)
            next[key] = value;
        return next;
    }

    /// <summary>不含运行日志（id.log）的参数规范文本，按键排序。</summary>
    public static string Canonical(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new System.Text.StringBuilder();
        // Ordinal key sorting makes the text independent of dictionary order. id.log is skipped,
        // so appending a migration record does not change the text MigrationToken hashes. Numbers
        // use round-trip format. No type tag is written, so a number 2 and an integer 2 both
        // appear as 2.
        foreach ((string key, TemplateParameterValue value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (key == "id.log") continue;
            sb.Append(key).Append('=');
            sb.Append(value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            });
            // Each entry ends with the unit separator U+001F rather than a printable delimiter.
            sb.Append('\u001f');
        }
        return sb.ToString();
    }

    /// <summary>参数集合的规范编码：每个值带类型标签，文本带长度前缀。</summary>
    public static string InputKey(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Uses the same ordering as Canonical, but keeps id.log and tags each value. A number 2.5
        // becomes n2.5, an integer 3 becomes i3, true becomes b1, and text ab becomes t2:ab. The
        // length prefix stops text containing the separator from imitating a following entry.
        var sb = new System.Text.StringBuilder(values.Count * 16);
        foreach ((string key, TemplateParameterValue value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append(key).Append('=');
            switch (value)
            {
                case TemplateNumberValue n:
                    sb.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case TemplateIntegerValue i:
                    sb.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case TemplateEnumValue e:
                    sb.Append('e').Append(e.Value);
                    break;
                case TemplateBooleanValue b:
                    sb.Append(b.Value ? "b1" : "b0");
                    break;
                case TemplateTextValue t:
                    sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value);
                    break;
                default:
                    // 未知类型带类型名：格式漂移不与任一已知类型碰撞。
                    sb.Append('?').Append(value?.GetType().Name);
                    break;
            }
            sb.Append('\u001f');
        }
        return sb.ToString();
    }

    /// <summary>该条件在当前参数下是否适用于这类记录。</summary>
    public static bool RecordApplies(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The condition must exist in RecordConditions and belong to this record kind.
        // FirstOrDefault on the tuple array yields a default tuple whose Key is null when nothing
        // matches.
        var spec = PlantClipTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        if (spec.Key is null || !PlantClipTemplateDefinition.ConditionIn(spec, kind)) return false;
        string style = Style(values);
        // Style-bound keys are decided by style alone. c.kw also needs a known positive c.k,
        // mirroring ActiveKeys, and t.pm needs S03 with the strap in use.
        switch (key)
        {
            case "geo.closure" or "o.pc" or "c.t" or "c.k":
                return style != "S03";
            case "c.kw":
                return style != "S03" && Known(values, "c.k") && N(values, "c.k") > 0;
            case "c.eh":
                return style == "S01";
            case "c.wb" or "s.win":
                return style == "S02";
            case "c.hs" or "c.ex":
                return style == "S03";
            case "t.pm":
                return style == "S03" && B(values, "t.use");
            case "s.H" or "s.res":
                return style != "S02";
        }
        // Reference sub-keys apply only while their group's .use flag is on, with the same source,
        // node and cap gates as ActiveKeys. The .use flags themselves, and keys outside these
        // prefixes other than x.ob, always apply.
        if (key.StartsWith("r.", StringComparison.Ordinal) && key != "r.use")
        {
            if (!B(values, "r.use")) return false;
            if (key == "r.Ds") return E(values, "r.src") != "unk";
            if (key is "r.Dn" or "r.zn0" or "r.zn1") return E(values, "r.nn") == "known";
            return true;
        }
        if (key.StartsWith("k.", StringComparison.Ordinal) && key != "k.use")
        {
            if (!B(values, "k.use")) return false;
            if (key == "k.Dr") return E(values, "k.src") != "unk";
            if (key is "k.Dc" or "k.zc" or "k.hc") return E(values, "k.cap") == "known";
            return true;
        }
        if (key.StartsWith("t.", StringComparison.Ordinal) && key != "t.use")
        {
            if (!B(values, "t.use")) return false;
            if (key is "t.B" or "t.T" or "t.hw" or "t.hh" or "t.hl") return E(values, "t.src") != "unk";
            return true;
        }
        if (key == "x.ob") return B(values, "ob.use");
        return true;
    }

    /// <summary>
    /// Four-decimal display format used for dimension texts.
    /// </summary>
    public static string Q4(double v) => R(v, 4);

    /// <summary>枝叶占位当前尺寸的稳定摘要（SHA256 前 16 位十六进制）。</summary>
    public static string ObstacleSummary(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Builds one token per axis in x0, x1, y0, y1, z0, z1 order. Raw text is used if supplied,
        // the round-trip number when known, and otherwise the raw prefix plus the number.
        var text = ObstacleAxes.Select(q =>
        {
            string axisKey = "ob." + q;
            if (raw != null && raw.TryGetValue(axisKey, out string? axisRaw))
                return EvidenceRawPrefix + axisRaw;
            return Known(values, axisKey)
                ? N(values, axisKey).ToString("R", CultureInfo.InvariantCulture)
                : EvidenceRawPrefix + N(values, axisKey).ToString("R", CultureInfo.InvariantCulture);
        });
        // The tokens are comma-joined, hashed with SHA256 over UTF-8 and cut to the first 16
        // lowercase hex characters. RecordShow displays only 8 of them.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", text))))[..16];
    }

    /// <summary>单个条件的稳定令牌（全量比较，无容差）。<paramref name="official"/> 给出几何项的
    /// 正式标识；为空时退回几何签名。</summary>
    public static string RecordToken(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, PlantClipRecordFacts facts, string kind,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Order matters: a condition that does not apply yields #na even when raw text exists, and
        // for applicable conditions raw text wins over computed values.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        if (raw != null && raw.TryGetValue(key, out string? r))
            return EvidenceRawPrefix + r;
        switch (key)
        {
            case "geo.body":
            {
                // Geometry tokens prefer a non-empty official id, then the non-empty signature
                // from facts, and otherwise #unk.
                var id = official?.GetValueOrDefault("body");
                return id is { Length: > 0 } ? id
                    : (facts.BodySignature is { Length: > 0 } b ? b : EvidenceUnknown);
            }
            case "geo.closure":
            {
                var id = official?.GetValueOrDefault("closure");
                return id is { Length: > 0 } ? id
                    : (facts.ClosureSignature is { Length: > 0 } c ? c : EvidenceUnknown);
            }
            case "x.Dc" or "x.Dp":
            {
                // x.Dc and x.Dp come from EffectiveDims, so they follow the current mode. A null
                // or non-finite size becomes #unk; otherwise the token is the nine-decimal rounded
                // value in round-trip form.
                var eff = EffectiveDims(values);
                double? v = key == "x.Dc" ? eff.Dc : eff.Dp;
                return v is { } x && double.IsFinite(x)
                    ? Dec(x).ToString("R", CultureInfo.InvariantCulture) : EvidenceUnknown;
            }
            case "x.ob":
                return ObstacleSummary(values, raw);
        }
        // A number field with its optional gate off reads as #unk. A non-finite value keeps its
        // text behind the raw prefix, so NaN becomes #raw:NaN.
        if (PlantClipTemplateDefinition.IsNumber(key))
        {
            if (!Filled(values, key)) return EvidenceUnknown;
            double v = N(values, key);
            return double.IsFinite(v)
                ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
        }
        // Remaining fields are rendered by value type: booleans as true or false, enums by value,
        // and empty text as #unk. Tokens are compared exactly later, so 1 and 1.0000000001 count
        // as different.
        return values[key] switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>当前条件值集合（按记录键顺序）。</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Key, string Value)> RecordCurrent(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipRecordFacts facts, string kind,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Tokens follow the RecordKeys order for the kind. That order is what RecordHash signs, so
        // reordering the keys changes every signature.
        return PlantClipTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, RecordToken(values, k, facts, kind, raw, official))).ToArray();
    }

    /// <summary>整体条件哈希（格式号前缀、全量 64 位十六进制 SHA256）。</summary>
    public static string RecordHash(System.Collections.Generic.IReadOnlyList<(string Key, string Value)> cond,
        string kind)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "F23" + kind + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001f", cond.Select(c => c.Key + "=" + c.Value)))));

    /// <summary>条件快照 JSON：[[键,值],...]。</summary>
    public static string SnapshotJson(System.Collections.Generic.IReadOnlyList<(string Key, string Value)> cond)
    {
        // Writes the pairs as an array of two-string arrays, the only shape RecordSnapshot
        // accepts. The writer is disposed before the stream is read, so its buffered output has
        // been flushed.
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            foreach (var (k, v) in cond)
            {
                w.WriteStartArray();
                w.WriteStringValue(k);
                w.WriteStringValue(v);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>解析失败或不是 [["键","值"],...] 严格形状 → null。</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Key, string Value)>? RecordSnapshot(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing, non-text or empty kind.cond field gives null, the same as malformed JSON or a
        // non-array root. Any element that is not exactly two strings rejects the whole snapshot.
        // Duplicate keys are kept here; callers take the first.
        string cond = values.TryGetValue(kind + ".cond", out var c) && c is TemplateTextValue t ? t.Value : "";
        if (cond.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(cond);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var result = new System.Collections.Generic.List<(string, string)>();
            foreach (var pair in doc.RootElement.EnumerateArray())
            {
                if (pair.ValueKind != JsonValueKind.Array || pair.GetArrayLength() != 2
                    || pair[0].ValueKind != JsonValueKind.String
                    || pair[1].ValueKind != JsonValueKind.String) return null;
                result.Add((pair[0].GetString()!, pair[1].GetString()!));
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>检查记录链接摘要中记录的检查口径；未记录或不可解析时为 null。</summary>
    public static int? CheckRuleOf(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string lk = values.TryGetValue("ck.lk", out var t) && t is TemplateTextValue tv ? tv.Value : "";
        // Scans the semicolon-separated ck.lk summary for the first ckRule= part, so
        // fmt=1;n=12;ckRule=1 yields 1. Slicing from index 7 drops the prefix. A tail that is not
        // an integer is ignored and scanning continues, and an empty summary returns null.
        foreach (string part in lk.Split(';'))
        {
            if (part.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(part[7..], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int r))
                return r;
        }
        return null;
    }

    /// <summary>单条记录状态：unverified／stale／incomplete／record。</summary>
    public static PlantClipEvidence RecordState(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipRecordFacts facts, string kind,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The .lk summary is passed through unchanged in every result. The check rule is read only
        // for a ck record whose status is rec.
        string lk = values.TryGetValue(kind + ".lk", out var t) && t is TemplateTextValue tv ? tv.Value : "";
        int? ckRule = kind == "ck" && E(values, "ck.st") == "rec" ? CheckRuleOf(values) : null;
        // Any status other than rec means unverified, and nothing else is compared.
        if (E(values, kind + ".st") != "rec")
            return new PlantClipEvidence(kind, "unverified", Array.Empty<PlantClipEvidenceChange>(),
                Array.Empty<(string, string, string)>(), "", lk, null);
        // cur holds freshly computed tokens and snap the tokens saved at link time. The format
        // must be the text 1 before the signature is checked.
        var cur = RecordCurrent(values, facts, kind, raw, official);
        var snap = RecordSnapshot(values, kind);
        string fmt = T(values, kind + ".fmt");
        bool versionOk = fmt == 1.ToString(CultureInfo.InvariantCulture);
        string broken = "";
        var changes = new System.Collections.Generic.List<PlantClipEvidenceChange>();
        var missing = new System.Collections.Generic.List<(string, string, string)>();
        // applicable lists the conditions of this kind in definition order; conditions whose
        // current token is #na are never reported missing.
        var applicable = PlantClipTemplateDefinition.RecordConditions
            .Where(c => PlantClipTemplateDefinition.ConditionIn(c, kind)).ToArray();

        // Without a readable snapshot, every condition that currently applies counts as missing
        // and broken carries the unreadable note, which leads to incomplete.
        if (snap is null)
        {
            broken = Phrase("ev.unreadable");
            foreach (var c in applicable)
                if (cur.First(x => x.Key == c.Key).Value != EvidenceNotApplied)
                    missing.Add((c.Key, c.Item2, c.Item3));
        }
        else
        {
            // A wrong or empty format takes precedence over the signature check. The hash is
            // recomputed from the parsed pairs, so the comparison does not depend on how the JSON
            // text was escaped.
            if (!versionOk)
                broken = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            else if (RecordHash(snap, kind) != T(values, kind + ".sig"))
                broken = Phrase("ev.hashMismatch");
            // Duplicate saved keys keep their first value. A condition absent from the snapshot is
            // missing only if it applies now. A present one whose saved token differs from the
            // current token, including #na against a value, is a change.
            var saved = snap.GroupBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            foreach (var c in applicable)
            {
                string hasVal = cur.First(x => x.Key == c.Key).Value;
                if (!saved.TryGetValue(c.Key, out string? sv))
                {
                    if (hasVal != EvidenceNotApplied) missing.Add((c.Key, c.Item2, c.Item3));
                }
                else if (sv != hasVal)
                {
                    changes.Add(new PlantClipEvidenceChange(c.Key, c.Item2, c.Item3, sv, hasVal));
                }
            }
        }
        // Any change makes the record stale, even if the snapshot is also broken or incomplete.
        // Otherwise a broken note or missing conditions give incomplete, and only a clean match
        // gives record, with empty lists and no broken text.
        if (changes.Count > 0)
            return new PlantClipEvidence(kind, "stale", changes, missing, broken, lk, ckRule);
        if (broken.Length > 0 || missing.Count > 0)
            return new PlantClipEvidence(kind, "incomplete", changes, missing, broken, lk, ckRule);
        return new PlantClipEvidence(kind, "record", Array.Empty<PlantClipEvidenceChange>(),
            Array.Empty<(string, string, string)>(), "", lk, ckRule);
    }

    /// <summary>条件行的值文案。</summary>
    public static string RecordShow(string key, string token)
    {
        // Turns a stored token into display text. Null shows the not-saved phrase, #na and #unk
        // get key-specific phrases, and raw tokens show their text with the prefix stripped.
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        if (token == EvidenceUnknown)
        {
            if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
                return Phrase("ev.noGeo");
            if (key == "r.Dg") return Phrase("ev.dgEmpty");
            if (key == "t.La") return Phrase("ev.laEmpty");
            return Phrase("ev.unk");
        }
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // Geometry ids and the obstacle summary are cut to 8 characters for display; shorter
        // tokens are shown whole.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key == "x.ob")
            return token.Length <= 8 ? token : token[..8];
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // Number tokens are parsed again and shown at four decimals, so 11.199999999 shows as
        // 11.2. A token that does not parse falls through to the key table below.
        if ((PlantClipTemplateDefinition.IsNumber(key) || key is "x.Dc" or "x.Dp")
            && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            return R(number, 4);
        // Enum-like keys look up a phrase built from their value, and Phrase throws for a value
        // with no entry. Material keys translate only other; all remaining tokens are shown as
        // stored.
        return key switch
        {
            "style" => token + " " + PlantClipTemplateDefinition.StyleName(token),
            "m.src" => ModeName(token),
            "r.src" or "k.src" or "t.src" => Phrase("src." + token),
            "r.nn" => Phrase("node." + token),
            "k.cap" => Phrase("cap." + token),
            "t.ord" => Phrase("ord." + token),
            "t.pm" => Phrase("pm." + token),
            "o.pb" or "o.pc" => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }

    /// <summary>合并后的单行摘要：按变化或缺失分组。</summary>
    public static string RecordWhy(PlantClipEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new System.Collections.Generic.List<string>();
        // Changes are grouped by condition group in first-seen order, and each is shown as name,
        // saved value and current value, all rendered through RecordShow.
        foreach (var g in evidence.Changes.GroupBy(c => c.Group))
        {
            parts.Add(Phrase("ev.group", g.Key, string.Join("、",
                g.Select(c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        }
        var lines = new System.Collections.Generic.List<string>();
        // When changes exist, the missing names are appended to the same clause and the broken
        // note is left out. Without changes, the broken note and the missing list become separate
        // clauses.
        if (parts.Count > 0)
        {
            string line = Phrase("ev.changes", string.Join("；", parts));
            if (evidence.Missing.Count > 0)
                line += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Item2)));
            lines.Add(line);
        }
        else
        {
            if (evidence.Broken.Length > 0) lines.Add(evidence.Broken);
            if (evidence.Missing.Count > 0)
                lines.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Item2))));
        }
        return string.Join("；", lines);
    }

    /// <summary>条件行标签；检查记录的口径不是 1 时附加口径说明。</summary>
    public static string RecordLabel(PlantClipEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label key combines kind and state, for example rec.ck.stale. The full form wraps it
        // together with the RecordWhy text only when that text is non-empty.
        string label = Phrase("rec." + evidence.Kind + "." + evidence.State);
        string why = RecordWhy(evidence);
        string msg = full && why.Length > 0
            ? Phrase("ev.labelWhy", label, why)
            : label;
        // A ck record in any evaluated state whose rule is not 1, including a missing rule, gets
        // the rule suffix. The unverified and na states never do.
        if (evidence.Kind == "ck" && evidence.State is not ("unverified" or "na")
            && evidence.CheckRule != 1)
            msg += Phrase("ev.ckRule", evidence.CheckRule?.ToString(CultureInfo.InvariantCulture)
                ?? Phrase("ev.ckRuleMissing"));
        return msg;
    }

    /// <summary>
    /// Writes the five fields RecordState reads back: status rec, format 1, the JSON snapshot, the
    /// signature of the same pairs, and the summary cut to 1600 characters. Because snapshot and
    /// signature come from one list, a fresh link reads as record while later tokens match.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind, System.Collections.Generic.IReadOnlyList<(string Key, string Value)> cond, string lk)
        => new(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk),
        };

    /// <summary>把当前条件链接到记录（紧凑摘要写 .lk）。原字典不变；主体无效或带原文时返回 null。
    /// <paramref name="summary"/> 仅用于检查记录。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue>? RecordLink(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipRecordFacts facts, string kind, string info = "",
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Linking is refused when facts are invalid or any raw text is supplied, so no raw input
        // text enters a snapshot; RecordCurrent is therefore called without raw.
        if (!facts.Valid || raw is { Count: > 0 }) return null;
        var cond = RecordCurrent(values, facts, kind, official: official);
        // Returns a key's token cut to 16 characters, unless it is 16 or shorter or starts with #,
        // which keeps #unk and #na whole. A missing key gives empty text.
        string Short(string key)
        {
            string? s = cond.FirstOrDefault(g => g.Key == key).Value;
            return (s is not { Length: > 16 } || s.StartsWith('#'))
                ? cond.FirstOrDefault(g => g.Key == key).Value ?? ""
                : s[..16];
        }
        string geo = Short("geo.body");
        // For kind ck with 12 conditions and summary a;b, the result is fmt=1;geo=<16
        // chars>;n=12;ckRule=1;sum=a，b. Semicolons in the summary become full-width commas so the
        // split in CheckRuleOf stays intact; info is appended verbatim.
        string lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";geo=" + geo
            + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck" ? ";ckRule=" + 1.ToString(CultureInfo.InvariantCulture)
                + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "")
            + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>旧格式（fmt＝0）测试夹具：去掉旧快照缺失的键后链接。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue>? LegacyRecordFixture(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipRecordFacts facts, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Drops the keys listed as missing from old snapshots and signs what remains, then
        // overwrites the format with 0. RecordState then reports the format note as incomplete, or
        // stale if any kept token differs.
        var cond = RecordCurrent(values, facts, kind)
            .Where(c => !PlantClipTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        var patch = LinkPatch(kind, cond, "fmt=0;n=" + cond.Count.ToString(CultureInfo.InvariantCulture) +
            (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>重新链接失效或不完整的记录，并把旧状态写入 .prev。原字典不变。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue>? RecordRelink(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipRecordFacts facts, string kind, string info = "",
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var rec = RecordState(values, facts, kind, raw, official);
        // Only stale or incomplete records are relinked. record, unverified and na return null,
        // and so does a RecordLink that refuses.
        if (rec.State is "record" or "unverified" or "na") return null;
        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null) return null;
        // The previous state, old summary and explanation are stored in .prev as state|lk|why, cut
        // to 8000 characters.
        string prev = rec.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(rec);
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return patch;
    }

    /// <summary>
    /// Setting the status to none is enough for RecordState to report unverified; the snapshot,
    /// signature and summary fields are left in place.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordUnlink(
        string kind) => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>复制前清除继承来的条件记录与运行日志。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // Clears id.log and, for every evidence kind, resets the status and empties each hidden
        // suffix field, so a copy starts with no linked records or migration history.
        var patch = new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["id.log"] = new TemplateTextValue(""),
        };
        foreach (string k in PlantClipTemplateDefinition.EvidenceKinds)
        {
            patch[k + ".st"] = new TemplateEnumValue("none");
            foreach (string suffix in PlantClipTemplateDefinition.RecordHiddenSuffixes)
                patch[k + "." + suffix] = new TemplateTextValue("");
        }
        return patch;
    }

    /// <summary>记录快照中保存的条件，按组列出。</summary>
    public static string RecordConditionText(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snap = RecordSnapshot(values, kind);
        if (snap is null) return Phrase("ev.noSnapshot");
        var saved = snap.GroupBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
        // count covers every saved condition of this kind, including ones then skipped from the
        // text: #na values, evidence-kind fields and .use flags.
        int count = 0;
        var groups = new System.Collections.Generic.List<(string Group, System.Collections.Generic.List<string> Items)>();
        foreach (var c in PlantClipTemplateDefinition.RecordConditions
            .Where(x => PlantClipTemplateDefinition.ConditionIn(x, kind)))
        {
            if (!saved.TryGetValue(c.Key, out string? value)) continue;
            count++;
            if (value == EvidenceNotApplied
                || PlantClipTemplateDefinition.EvidenceKinds.Any(k => c.Key.StartsWith(k + ".", StringComparison.Ordinal))
                || c.Key.EndsWith(".use", StringComparison.Ordinal))
                continue;
            // Groups keep first-seen order. The tuple is a copy, but its Items list is the same
            // object stored in groups, so adding through it updates the stored group.
            var group = groups.FirstOrDefault(x => x.Group == c.Item3);
            if (group.Items is null)
            {
                group = (c.Item3, new System.Collections.Generic.List<string>());
                groups.Add(group);
            }
            group.Items.Add(c.Item2 + " " + RecordShow(c.Key, value));
        }
        return Phrase("ev.condText", count,
            string.Join("；", groups.Select(g => g.Group + " " + string.Join(" / ", g.Items))));
    }

    /// <summary>几何身份判定：unknown／invalid／pending／normal。</summary>
    public static PlantClipIdentityState IdentityDecide(int rule, bool structureValid,
        System.Collections.Generic.IReadOnlyDictionary<string, string> saved,
        Func<int, System.Collections.Generic.IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // Checks run in a fixed order. An unknown rule gives unknown, with the missing-rule reason
        // when rule ≤ 0, and a current-rule preview only when the structure is valid. An invalid
        // structure gives invalid with no rebuild. Saved identities that are empty or not 64-hex
        // fingerprints give unknown with a preview.
        if (!PlantClipGeometryRules.IsKnown(rule))
            return new PlantClipIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                !structureValid, saved, null, structureValid ? rebuild(PlantClipGeometryRules.Current) : null);
        if (!structureValid)
            return new PlantClipIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new PlantClipIdentityState("unknown", rule, "id.why.savedMissing", false, saved, null,
                rebuild(PlantClipGeometryRules.Current));
        var rebuilt = rebuild(rule);
        // When the saved rule is already current, its rebuild is reused, so rebuild runs only once
        // in that case.
        var current = rule == PlantClipGeometryRules.Current ? rebuilt : rebuild(PlantClipGeometryRules.Current);
        // Saved and rebuilt maps must match exactly: every saved key present with an equal value,
        // and no extra rebuilt keys. A match under an older rule is pending migration; under the
        // current rule it is normal.
        if (rebuilt is null
            || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) is not { } got || got != p.Value)
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new PlantClipIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt, current);
        if (rule != PlantClipGeometryRules.Current)
            return new PlantClipIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, current);
        return new PlantClipIdentityState("normal", rule, "", false, saved, rebuilt, current);
    }

    /// <summary>64 位十六进制指纹。</summary>
    public static bool IsFingerprint(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>实例与各成员的版本变化计划。</summary>
    public static PlantClipVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        System.Collections.Generic.IReadOnlyDictionary<string, (int?, bool)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var plan = new System.Collections.Generic.Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        // Each member maps to (old, new, raised only by migration). A versioned member is raised
        // when it changed or migration is confirmed, so version 3, unchanged with migration
        // confirmed, gives (3, 4, true). A member without a version starts at (1, 1, false).
        foreach (var (name, (version, changed)) in members)
            plan[name] = version is { } v
                ? (v, changed | migrationConfirmed ? v + 1 : v, migrationConfirmed && !changed)
                : (1, 1, false);
        // The instance number is raised by one when parameters changed or migration is confirmed,
        // so 5 becomes 6; otherwise it stays.
        return new PlantClipVersionPlan(instance,
            parametersChanged | migrationConfirmed ? instance + 1 : instance, plan);
    }

    /// <summary>迁移确认令牌（SHA256 前 32 位十六进制）。</summary>
    public static string MigrationToken(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        System.Collections.Generic.IReadOnlyDictionary<string, string> saved, int rule, int instance)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value))
            + "|" + rule.ToString(CultureInfo.InvariantCulture)
            + "|" + instance.ToString(CultureInfo.InvariantCulture))))[..32];

    /// <summary>读取 id.log 中的迁移记录；格式不符时返回空列表与 false。</summary>
    public static (System.Collections.Generic.IReadOnlyList<PlantClipMigration>, bool) MigrationLog(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Int accepts only JSON numbers that fit in an int, and Bool only true or false. Anything
        // else, including JSON null or a missing property, yields null.
        static int? Int(JsonElement e, string name)
            => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v)
                ? v : null;
        static bool? Bool(JsonElement e, string name)
            => e.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? p.GetBoolean() : null;

        ArgumentNullException.ThrowIfNull(values);
        string log = values.TryGetValue("id.log", out var t) && t is TemplateTextValue tv ? tv.Value : "";
        // An empty or missing log is a valid empty history. Any parse error or malformed entry
        // rejects the whole log, returning an empty list and false.
        if (log.Length == 0) return (Array.Empty<PlantClipMigration>(), true);
        (System.Collections.Generic.IReadOnlyList<PlantClipMigration>, bool) failed =
            (Array.Empty<PlantClipMigration>(), false);
        try
        {
            using var doc = JsonDocument.Parse(log);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return failed;
            var list = new System.Collections.Generic.List<PlantClipMigration>();
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return failed;
                // at, how, r1, v0, v1 and an object m are required. r0 is optional, so the null
                // that AppendMigration writes for an unknown source rule reads back as null.
                if (StringProperty(item, "at") is not { } at || StringProperty(item, "how") is not { } how
                    || Int(item, "r1") is not { } ruleTo || Int(item, "v0") is not { } instanceFrom
                    || Int(item, "v1") is not { } instanceTo
                    || !item.TryGetProperty("m", out JsonElement m) || m.ValueKind != JsonValueKind.Object)
                    return failed;
                var members = new System.Collections.Generic.Dictionary<string, (string, string, bool, int, int)>(
                    StringComparer.Ordinal);
                foreach (JsonProperty p in m.EnumerateObject())
                {
                    JsonElement v = p.Value;
                    // Each member entry needs string g0 and g1, a boolean same, and integers b0
                    // and b1; one bad member fails the whole log.
                    if (v.ValueKind != JsonValueKind.Object
                        || StringProperty(v, "g0") is not { } g0 || StringProperty(v, "g1") is not { } g1
                        || Bool(v, "same") is not { } same
                        || Int(v, "b0") is not { } b0 || Int(v, "b1") is not { } b1)
                        return failed;
                    members[p.Name] = (g0, g1, same, b0, b1);
                }
                list.Add(new PlantClipMigration(at, how, Int(item, "r0"), ruleTo, instanceFrom, instanceTo, members));
            }
            return (list, true);
        }
        catch (JsonException)
        {
            return failed;
        }
    }

    /// <summary>追加一条迁移记录（最多保留 8 条，文本超过 8000 字时再丢弃最旧的）。</summary>
    public static string AppendMigration(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlantClipMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // An unreadable existing log yields no entries here, so in that case only the new record
        // is written. The new record joins the end, and at most the last 8 entries are kept.
        var log = MigrationLog(values).Item1.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var ms = new System.IO.MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartArray();
                foreach (PlantClipMigration entry in log)
                {
                    w.WriteStartObject();
                    w.WriteString("at", entry.At);
                    w.WriteString("how", entry.How);
                    // A missing source rule is written as an explicit JSON null, which
                    // MigrationLog accepts for r0.
                    if (entry.RuleFrom is { } ruleFrom) w.WriteNumber("r0", ruleFrom);
                    else w.WriteNull("r0");
                    w.WriteNumber("r1", entry.RuleTo);
                    w.WriteNumber("v0", entry.InstanceFrom);
                    w.WriteNumber("v1", entry.InstanceTo);
                    w.WriteStartObject("m");
                    // Members are written in ordinal key order, so the same record always
                    // serializes to the same text.
                    foreach (var (name, (g0, g1, same, b0, b1)) in entry.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        w.WriteStartObject(name);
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
            string json = Encoding.UTF8.GetString(ms.ToArray());
            // If the text exceeds 8000 characters, the oldest entry is dropped and the array is
            // rewritten. A single remaining entry is returned whatever its length.
            if (json.Length <= 8000 || log.Count <= 1) return json;
            log.RemoveAt(0);
        }
    }

    /// <summary>改款时新增与移除的成员。</summary>
    public static PlantClipMemberPlan MemberPlan(string from, string to)
    {
        var m0 = PlantClipTemplateDefinition.Members(from);
        var m1 = PlantClipTemplateDefinition.Members(to);
        // Added lists members of the target style that the source lacks, and Removed the reverse,
        // each in its own list order; shared members appear in neither.
        return new PlantClipMemberPlan(from, to,
            m1.Where(r => !m0.Contains(r)).ToArray(),
            m0.Where(r => !m1.Contains(r)).ToArray());
    }

    /// <summary>改款确认框的说明行。</summary>
    public static System.Collections.Generic.List<string> SwitchLines(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        string from = Style(values);
        // The remaining checks run on a copy with only the style replaced, so DormantErrors
        // reflects the new style while the caller's values stay untouched.
        var next = Apply(values, new System.Collections.Generic.Dictionary<string, TemplateParameterValue>
        {
            ["style"] = new TemplateEnumValue(to),
        });
        var plan = MemberPlan(from, to);
        var lines = new System.Collections.Generic.List<string>
        {
            Phrase("switch.style", PlantClipTemplateDefinition.StyleName(from), PlantClipTemplateDefinition.StyleName(to)),
            Phrase("switch.body", PlantClipTemplateDefinition.RoleName("body", to), PlantClipTemplateDefinition.StyleLabel(to)),
        };
        // The closure line appears only when both styles have a closure.
        if (PlantClipTemplateDefinition.HasClosure(from) && PlantClipTemplateDefinition.HasClosure(to))
            lines.Add(Phrase("switch.closure"));
        if (plan.Added.Count > 0)
            lines.Add(Phrase("switch.add", string.Join("、",
                plan.Added.Select(r => PlantClipTemplateDefinition.RoleName(r, to)))));
        if (plan.Removed.Count > 0)
            lines.Add(Phrase("switch.remove", string.Join("、",
                plan.Removed.Select(r => PlantClipTemplateDefinition.RoleName(r, from)))));
        lines.Add(Phrase("switch.keep", R(N(next, "c.P"), 3)));
        // A reference centre distance P0 that differs from design P by more than Eps adds a note;
        // neither value is changed.
        if (B(next, "k.use") && System.Math.Abs(N(next, "k.P0") - N(next, "c.P")) > Eps)
            lines.Add(Phrase("switch.p0", R(N(next, "k.P0"), 3), R(N(next, "c.P"), 3)));
        // Fields that become inactive under the new style but still hold bad input are named, so
        // they are not silently dropped.
        var dormant = DormantErrors(next);
        if (dormant.Count > 0)
            lines.Add(Phrase("switch.dormant", string.Join("、", dormant.Select(Label))));
        return lines;
    }

    public static string SwitchTitle(string from, string to)
        => Phrase("switch.title", PlantClipTemplateDefinition.StyleName(from), PlantClipTemplateDefinition.StyleName(to));

    /// <summary>开关参考或窗口时的说明行。</summary>
    public static System.Collections.Generic.List<string> UseSwitchLines(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string key, bool on)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Phrase keys are built from the field key, for example use.r.use and use.r.use.what; the
        // s.win toggle picks window-specific wording.
        string name = Phrase("use." + key);
        string what = Phrase("use." + key + ".what");
        var lines = new System.Collections.Generic.List<string>
        {
            on
                ? Phrase(key == "s.win" ? "use.on.window" : "use.on.ref", name, what)
                : Phrase("use.off", name, what, Phrase(key == "s.win" ? "use.offWindow" : "use.offRef")),
        };
        string mode = Mode(values);
        // Turning off the plant or stake reference while in a derived mode adds a line naming that
        // mode.
        if (!on && mode != "direct" && key is "r.use" or "k.use")
            lines.Add(Phrase("use.offDerive", ModeName(mode)));
        return lines;
    }

    /// <summary>
    /// Read-only view of the merged table; the first access builds it through LazyPhrases.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    private static System.Collections.Generic.Dictionary<string, string> BuildPhrases()
    {
        var phrases = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        // Dictionary.Add throws on a repeated key, so keys must be unique across all four tables.
        foreach ((string key, string text) in BasePhrases.Concat(IssuePhrases).Concat(GeometryPhrases).Concat(StatusPhrases))
            phrases.Add(key, text);
        // An issue message gets a head.* entry when Head finds a shorter title that still holds
        // text besides {n} placeholders. A message like {0}：{1} gets none, since its head is just
        // {0}.
        foreach ((string key, string text) in IssuePhrases)
        {
            string head = Head(text);
            if (head != text && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0)
                phrases["head." + key] = head;
        }
        return phrases;
    }

    /// <summary>消息的标题部分：括号外第一个全角冒号或破折号之前的文字。</summary>
    public static string Head(string message)
    {
        // depth counts four kinds of opening bracket, so separators inside parentheses or quotes
        // are ignored, and closing never drops it below zero. A full-width colon or a double em
        // dash at depth 0 ends the head: abc：def gives abc, and x——y gives x. a（b：c）d has no cut
        // and is returned whole.
        int depth = 0;
        for (int i = 0; i < message.Length; i++)
        {
            char c = message[i];
            if (c is '(' or '“' or '「' or '（')
                depth++;
            else if (c is ')' or '”' or '」' or '）')
                depth = System.Math.Max(0, depth - 1);
            else if (depth == 0
                && (c == '：' || c == '—' && i + 1 < message.Length && message[i + 1] == '—'))
                return message[..i];
        }
        return message;
    }

    public static string Phrase(string key, params object[] args)
    {
        // Unknown keys throw from the dictionary indexer. Arguments are formatted with the
        // invariant culture. Each double first goes through R at four decimals, so 1.23456 appears
        // as 1.2346 and NaN as a dash, while other types, including preformatted strings, pass
        // unchanged.
        string text = Phrases[key];
        if (args.Length == 0) return text;
        return string.Format(CultureInfo.InvariantCulture, text,
            args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// Axis suffixes in the fixed order ObstacleSummary hashes; reordering them changes every
    /// stored x.ob token.
    /// </summary>
    private static readonly string[] ObstacleAxes = { "x0", "x1", "y0", "y1", "z0", "z1" };

    /// <summary>
    /// General phrases covering field errors, mode and source names, reference labels, record
    /// states and fix suggestions. Their {n} placeholders are filled by Phrase.
    /// </summary>
    private static readonly (string Key, string Text)[] BasePhrases =
    {
        ("field.nan", "请输入数字"),
        ("field.range", "超出本轮候选支持域 {0}…{1} {2}（原值保留，不夹成合法值）"),
        ("mode.direct", "直接设计尺寸"),
        ("mode.meas", "按当前实测推导"),
        ("mode.goal", "按预留目标推导"),
        ("src.demo", "示例"),
        ("src.meas", "用户实测"),
        ("src.unk", "未知"),
        ("src.unrec", "来源未记录／待确认"),
        ("node.none", "无粗节"),
        ("node.known", "已知粗节"),
        ("node.unk", "有粗节，尺寸未知"),
        ("cap.none", "无杆帽"),
        ("cap.known", "已知杆帽"),
        ("cap.unk", "有杆帽，尺寸未知"),
        ("ord.tail", "自由端穿孔，扣头留在外侧"),
        ("ord.head", "扣头须经过孔槽"),
        ("pm.loose", "松绑限位"),
        ("pm.contact", "要求接触"),
        ("pose.b-flat", "端面贴床（轴向朝上）"),
        ("pose.b-flat45", "端面贴床 · 绕 Z 转 45°"),
        ("pose.c-flat", "端面贴床（轴向朝上）"),
        ("pose.c-flat45", "端面贴床 · 绕 Z 转 45°"),
        ("pose.b-flat.sup", "轴向端面 z＝0 贴床；穿带槽顶为跨 Hslot 的短桥，是否需要支撑由切片与实物决定（不预填“无需支撑”）"),
        ("pose.b-flat45.sup", "与“端面贴床”相同的贴床面，只在平台内转 45°；包络按真实旋转后的几何重新求"),
        ("pose.c-flat.sup", "闭合件轴向端面贴床；截面竖直拉伸，是否需要支撑由切片与实物决定"),
        ("pose.c-flat45.sup", "与“端面贴床”相同的贴床面，只在平台内转 45°"),
        ("device.name", "当前机型 · 名义 {0}×{1}×{2}"),
        ("def.member", "{0} {1}"),
        ("def.asm", "正常闭合整体 {0}"),
        ("z.range", "Z {0}…{1}"),
        ("z.none", "无"),
        ("seg.text", "{0} ⌀{1}（{2}）"),
        ("seg.none", "无已知截面"),
        ("loc", "⌀{0}，{1}"),
        ("at", "{0} {1}"),
        ("part.basePlant", "基础茎"),
        ("part.baseStake", "基础杆"),
        ("part.node", "粗节"),
        ("part.cap", "杆帽"),
        ("spec.unk", "尺寸与位置未知"),
        ("spec.bad", "输入无效"),
        ("ref.plant", "植物茎"),
        ("ref.stake", "支杆"),
        ("ref.ob", "枝叶占位"),
        ("ref.stem", "茎"),
        ("web.cav", "槽 B 到植物腔"),
        ("web.AB", "槽 B 与槽 A 之间"),
        ("web.pad", "槽 A 到支杆贴合面"),
        ("web.lig", "两腔之间材料"),
        ("web.PS", "槽 P 与槽 S 之间"),
        ("web.stk", "槽 S 到支杆鞍口"),
        ("web.botP", "植物鞍口下方"),
        ("web.botS", "支杆鞍口下方"),
        ("web.notch", "两鞍口之间"),
        ("fx.noStop", "闭合止挡挖空 {0}（主体止挡面整体下沉）"),
        ("mesh.dup", "重复有向边 {0} 条（重复面或零厚度接触）"),
        ("mesh.neg", "体积为负（面法向朝内／反向面）"),
        ("mesh.hole", "孔环不在外环内或互相接触"),
        ("mesh.cross", "同面孔环相交、接触或互相包含"),
        ("mesh.triangulate", "面不能保坐标三角化"),
        ("eff.plantUnk", "茎径来源为未知"),
        ("eff.plantOff", "植物茎参考未采用"),
        ("eff.goalBad", "预留目标茎径 Dg 未输入或无效"),
        ("eff.dsBad", "当前茎径 Ds 无效"),
        ("eff.stakeUnk", "杆径来源为未知"),
        ("eff.stakeOff", "支杆参考未采用"),
        ("eff.drBad", "支杆外径 Dr 无效"),
        ("mode.same", "尺寸来源未变"),
        ("mode.keep", "保留原值 {0}"),
        ("mode.lastDc", "（＝参考停用前保存的 {0}＋2gs）"),
        ("mode.lastDp", "（＝参考停用前保存的 Dr＋2gp）"),
        ("mode.toDirect", "转为直接设计：Dc＝{0}、Dp＝{1}（取当前有效设计尺寸，实体不变；不偷用停用参考继续推导）；以后实测变化只更新适配判断"),
        ("mode.noGoal", "预留目标茎径 Dg 未输入"),
        ("mode.noPlant", "植物茎参考未采用、来源未知或茎径无效"),
        ("mode.noStake", "支杆参考未采用、来源未知或杆径无效"),
        ("mode.noDims", "当前生效尺寸不完整"),
        ("mode.cannot", "不能切到{0}：{1}（不偷用未采用的参考推导设计）"),
        ("mode.toDerive", "转为{0}：gs＝(Dc {1} − {2} {3})/2＝{4}、gp＝(Dp {5} − Dr {6})/2＝{7}（当前实体不变）；此后改{8}或杆径会改变实体与制造版本"),
        ("mode.what.goal", "目标茎径"),
        ("mode.what.meas", "实测茎径"),
        ("mode.negative", "注意：派生间隙为负（当前设计已与参考干涉），切换后仍报告穿插"),
        ("switch.title", "切换款式：{0} → {1}"),
        ("switch.style", "款式：{0} → {1}（成员与几何同一事务提交，一步撤销）"),
        ("switch.body", "{0} body：编号保留，几何整体改写（{1}）"),
        ("switch.closure", "闭合件 closure：编号保留，几何改写"),
        ("switch.add", "新增成员：{0}（新身份；不复用曾退役成员的编号）"),
        ("switch.remove", "移除成员：{0}（退役：从物品树与输出中删除，编号不再复用；款式专属参数休眠保留）"),
        ("switch.keep", "保留：尺寸来源、Dc／Dp、设计中心距 P {0}、轴向宽度、通道、参考（茎、杆、绑带、占位的采用状态、来源与数值）、输出姿态、记录（按条件重新判断适用性）"),
        ("switch.p0", "注意：参考实际中心距 P0 {0} 与设计 P {1} 不同——不移动参考、不暗改 P，两侧按真实相对位置重新核对"),
        ("switch.envelope", "正常闭合／完整外形：{0} → {1}"),
        ("switch.dormant", "休眠字段中仍有待处理输入：{0}（不被静默清掉）"),
        ("switch.todo", "切换后需处理：{0}"),
        ("switch.ok", "切换后可直接生成"),
        ("use.r.use", "植物茎参考"),
        ("use.r.use.what", "植物净空间、目标余量与植物侧路径"),
        ("use.k.use", "支杆参考"),
        ("use.k.use.what", "支杆适配、固定回路与支杆侧路径"),
        ("use.t.use", "另备绑带"),
        ("use.t.use.what", "保持回路、支杆固定回路、穿带与带长"),
        ("use.ob.use", "枝叶占位"),
        ("use.ob.use.what", "安装／取下路径与扣头空间"),
        ("use.s.win", "支杆窗口"),
        ("use.s.win.what", "经窗口压住支杆的固定回路"),
        ("use.on.ref", "重新采用{0}：{1}立即恢复检查（原值原样保留）"),
        ("use.on.window", "重新开启{0}：{1}立即恢复检查（原值原样保留）"),
        ("use.off", "{0}原值保留；{1}变为“{2}”（不是通过）；相关记录按条件重新判断（不自动重新链接）"),
        ("use.offRef", "未采用"),
        ("use.offWindow", "未建立"),
        ("use.offDerive", "当前为“{0}”：不采用该参考后不能继续推导，需另行明确转为直接设计（保留当前有效设计尺寸）"),
        ("ev.na", "不适用／未采用"),
        ("ev.unk", "未输入"),
        ("ev.noGeo", "无有效几何"),
        ("ev.dgEmpty", "未设（留空）"),
        ("ev.laEmpty", "未知／未设"),
        ("ev.notSaved", "（旧记录未保存）"),
        ("ev.raw", "「{0}」（无效原文）"),
        ("ev.yes", "是"),
        ("ev.no", "否"),
        ("evmat.other", "其他"),
        ("ev.group", "{0}：{1}"),
        ("ev.change", "{0} {1} → {2}"),
        ("ev.changes", "记录时 → 当前：{0}"),
        ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"),
        ("ev.missingAlso", "另：记录缺少 {0}"),
        ("ev.unreadable", "记录没有可读的条件快照"),
        ("ev.hashMismatch", "记录快照校验不符"),
        ("ev.format", "记录格式 {0} 无法识别"),
        ("ev.labelWhy", "{0}（{1}）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"),
        ("ev.condText", "{0} 项 · {1}"),
        ("ev.ckRule", "（检查口径版本 {0}；当时结论保留原文，当前结论以本次检查为准）"),
        ("ev.ckRuleMissing", "未记录"),
        ("recName.ck", "软件检查记录"),
        ("recName.pr", "实际打印记录"),
        ("recName.as", "实物安装／取下记录"),
        ("recName.ev", "实物保持／植物接触／持续使用记录"),
        ("rec.ck.unverified", "无软件检查记录"),
        ("rec.ck.record", "软件检查记录适用于当前条件"),
        ("rec.ck.stale", "软件检查记录已失效"),
        ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
        ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"),
        ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"),
        ("rec.pr.stale", "实际打印记录不适用于当前条件"),
        ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
        ("rec.pr.na", "不适用"),
        ("rec.as.unverified", "无实物安装／取下记录"),
        ("rec.as.record", "安装／取下记录适用于当前条件"),
        ("rec.as.stale", "安装／取下记录已失效／不适用于当前条件"),
        ("rec.as.incomplete", "安装／取下记录历史条件不完整／待确认"),
        ("rec.as.na", "不适用"),
        ("rec.ev.unverified", "待实物验证（无保持／植物接触／持续使用记录）"),
        ("rec.ev.record", "已链接保持／接触／使用记录（适用于当前条件）"),
        ("rec.ev.stale", "保持／接触／使用记录已失效／不适用于当前条件"),
        ("rec.ev.incomplete", "历史条件不完整／当前适用性待确认"),
        ("rec.ev.na", "不适用"),
        ("ck.noGeo", "无有效几何"),
        ("id.why.missing", "生成规则缺失（保存的实例没有记录生成规则）"),
        ("id.why.unknownRule", "生成规则无法识别（记录的规则 {0} 不在当前规则表中）"),
        ("id.why.savedMissing", "保存的几何身份缺失或格式错（不以当前规则重算的签名补上）"),
        ("id.why.mismatch", "签名不匹配（按记录的生成规则重建的几何与保存的几何身份不同）"),
        ("id.why.invalid", "当前检查下结构无效"),
        ("id.why.pending", "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"),
        ("id.preview", "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"),
        ("id.histBad", "旧规则与签名已核对，但历史网格不合法；保留诊断，不能输出"),
        ("Fix.seek", "{0}改为 {1}"),
        ("Fix.C-PCL-DERIVE", "明确转为直接设计（保留当前有效设计尺寸 Dc {0}、Dp {1}）"),
        ("Fix.unusePlant", "明确不采用植物茎参考（原值保留；不是通过）"),
        ("Fix.unuseStake", "明确不采用支杆参考（原值保留；不是通过）"),
        ("Fix.pToP0", "设计中心距 P 改为参考 P0 {0}（调整设计；不移动参考）"),
        ("Fix.ribZero", "内凸筋高改为 0（去掉内凸筋）"),
        ("Fix.headTail", "改为“自由端穿孔、扣头留在外侧”（须确认实物能这样穿）"),
        ("Fix.lenShort", "换用可用带长 ≥ {0} 的绑带（请按实物输入；不静默拉伸）"),
        ("Fix.unuseOb", "明确不采用枝叶占位（原值保留）"),
        ("Fix.unuseObPath", "明确不采用枝叶占位（原值保留；不是通过）"),
        ("Fix.loose", "植物回路改为“松绑限位”（按设计净空圆）"),
        ("fix.verified", "已按完整组合复核"),
        ("fix.rest", "已消除此项；仍有 {0} 项需另处理"),
        ("fix.newNotes", "；新增提示：{0}"),
    };

    /// <summary>
    /// Static initializers run in textual order, and IssuePhrases, GeometryPhrases and
    /// StatusPhrases are declared after this field. The Lazy wrapper defers BuildPhrases until
    /// first use, when all four arrays exist.
    /// </summary>
    private static readonly Lazy<System.Collections.Generic.Dictionary<string, string>> LazyPhrases = new(BuildPhrases);

    /// <summary>
    /// Issue messages keyed by code. A .2 to .4 suffix marks another wording for the same code, and
    /// each entry with a distinct title also gets a head.* key in BuildPhrases.
    /// </summary>
    private static readonly (string Key, string Text)[] IssuePhrases =
    {
        ("C-PCL-TPL-UNKNOWN", "不是 F23 植物支撑夹参数"),
        ("C-PCL-GEO-RULE", "生成规则 {0} 无法识别：不按当前规则替身生成"),
        ("C-PCL-RANGE", "{0}：{1}"),
        ("C-PCL-PLANT-RANGE", "茎已知区间止 Z 不大于起 Z：区间无效（原值保留）"),
        ("C-PCL-STAKE-RANGE", "杆已知区间止 Z 不大于起 Z：区间无效（原值保留）"),
        ("C-PCL-NODE-RANGE", "粗节区间止 Z 不大于起 Z：粗节无效（原值保留）"),
        ("C-PCL-OB-RANGE", "枝叶占位的上界须大于下界：占位无效（原值保留）"),
        ("C-PCL-DERIVE", "{0}缺少必要参考：{1}——不偷用未采用或未知的参考推导设计；请明确转为直接设计（保留当前有效设计尺寸）或恢复参考"),
        ("C-PCL-CAV-SMALL", "生效腔径过小（Dc {0}、Dp {1}）"),
        ("C-PCL-BAND-OVER", "通道净宽 Wslot {0} 不小于轴向宽度 b {1}：带区上下没有材料（槽或窗口会切穿整个夹体）"),
        ("C-PCL-RIB-BIG", "内凸筋 k {0}／宽 {1} 越过植物腔半径 {2}：超出本轮支持域"),
        ("C-PCL-EAR-TALL", "贴合耳半高 eh/2＝{0} 不小于植物腔半径 {1}：耳部越过腔口（闭合件右端无处落位）——超出本轮支持域"),
        ("C-PCL-EAR-SHORT", "支杆贴合面 X＝P−Dp/2＝{0} 不在环外径 {1} 之外：没有贴合耳（不自动加长 P）"),
        ("C-PCL-SEAT-THIN", "座高 Hs {0} 不大于鞍口半径（植物 {1}、支杆 {2}）：鞍口切穿座底"),
        ("C-PCL-CAV-MERGE", "两腔相通（重叠 {0}）：连接桥／两腔间材料消失——分离孔腔不能按原功能提交；保留输入"),
        ("C-PCL-NOTCH-MERGE", "两鞍口相通（重叠 {0}）：连接桥／两腔间材料消失——分离孔腔不能按原功能提交；保留输入"),
        ("C-PCL-CAV-TOUCH", "两腔相切：零厚度连接（非流形），不能作为合格结构提交"),
        ("C-PCL-NOTCH-TOUCH", "两鞍口相切：零厚度连接（非流形），不能作为合格结构提交"),
        ("C-PCL-SLOT-OVERLAP", "{0}重叠 {1}：两条穿带槽合成一个空区——分离槽不能按原功能提交；保留输入（槽位由目标残厚与耳长派生）"),
        ("C-PCL-SLOT-TOUCH", "{0}残厚为 0（相切）：零厚度材料，不能提交"),
        ("C-PCL-MESH-OPEN", "{0}网格不闭合（{1} 条边未成对）：自检门禁，不输出"),
        ("C-PCL-MESH-INVALID", "{0}网格面不合法（{1}）"),
        ("C-PCL-DISCONNECTED", "{0}不是一个连续实体（{1} 个分离部分）：同一成员内部必须真实求并"),
        ("C-PCL-PLANT-PEN", "当前茎（{0}）与{1}穿插 {2}——植物软组织不按可压缩处理；保留输入"),
        ("C-PCL-NODE-PEN", "已知粗节（{0}）与{1}穿插 {2}——粗节落在夹体轴向范围内；保留输入"),
        ("C-PCL-PLANT-SEAT", "植物茎（{0}）不在设计{1}内：茎轴偏离设计腔心 {2}（ΔX {3}，ΔY {4}），超出设计夹持区 {5}——已知实体与夹体实际材料{6}，这是定位不满足，不是穿插；不移动参考、不改偏移或腔径来“通过”"),
        ("C-PCL-STAKE-PEN", "支杆（{0}）与{1}穿插 {2}——不移动参考、不暗改 P 来对齐；保留输入"),
        ("C-PCL-CAP-PEN", "已知杆帽（{0}）与{1}穿插 {2}——杆帽落在夹体轴向范围内；保留输入"),
        ("C-PCL-STAKE-SEAT", "支杆（{0}）不在设计{1}内：中心偏离设计轴 {2}（ΔX {3}，ΔY {4}），超出设计容纳区 {5}——已知实体与夹体实际材料{6}，这是定位／容纳不满足，不是穿插；不移动参考、不暗改 P"),
        ("C-PCL-CLOSE-PEN", "闭合件与主体材料穿插：闭合界面不合法"),
        ("C-PCL-STOP-MISSING", "闭合件在设计位置没有止挡承托（与主体最小净距 {0}，无接触）：绑带张紧时可继续下移 {1} 才碰到主体——无碰撞不等于有止挡；植物净空间不能由止挡保证"),
        ("C-PCL-STOP-MISSING.2", "闭合件在设计位置没有止挡承托（与主体最小净距 {0}，无接触）：沿 −Y 无限位——无碰撞不等于有止挡；植物净空间不能由止挡保证"),
        ("C-PCL-STRAP-WIDE", "带宽 B {0} 不小于通道净宽 Wslot {1}：带身不能通过（不把宽带画进更窄的槽）"),
        ("C-PCL-STRAP-WIDE.2", "带宽 B {0} 不小于窗口净宽 Wslot {1}：带身不能通过（不把宽带画进更窄的槽）"),
        ("C-PCL-STRAP-THICK", "带厚 T {0} 不小于通道净厚 Hslot {1}：带身不能通过"),
        ("C-PCL-HEAD-BLOCK", "扣头 {0}×{1} 不能通过通道 {2}×{3}（两种朝向都不行）：按“扣头须经过孔槽”的顺序无法穿带"),
        ("C-PCL-LEN-SHORT", "{0}：带长不足——所需 {1}（回路中心线 {2}＋扣头内消耗 {3}＋尾端 {4}）＞ 可用 {5}；不静默拉伸带长"),
        ("C-PCL-HEAD-SPACE", "{0}：扣头外侧空间不足（扣头占位与 {1} 重叠）"),
        ("C-PCL-STRAP-PLANT", "{0}：绑带与{1}（{2}）接触／挤压 {3}——回路不能穿过已知实体或压住茎"),
        ("C-PCL-STRAP-PLANT.2", "{0}：绑带与{1}（{2}）穿插 {3}——回路不能穿过已知实体或压住茎"),
        ("C-PCL-STRAP-STAKE", "{0}：绑带与{1}（{2}）接触／挤压 {3}——回路不能穿过已知实体或压住支杆"),
        ("C-PCL-STRAP-STAKE.2", "{0}：绑带与{1}（{2}）穿插 {3}——回路不能穿过已知实体或压住支杆"),
        ("C-PCL-STRAP-HIT", "{0}：绑带与枝叶占位相交"),
        ("C-PCL-STRAP-CROSS", "两条绑带回路相互重叠：{0}／{1}"),
        ("C-PCL-PATH-HIT", "{0}装入过程与{1}干涉：{2}（到位位置本身也干涉）（按理想几何精确求区间；取下为同一路径反向）"),
        ("C-PCL-PATH-HIT.2", "{0}装入过程与{1}干涉：{2}——起点与终点都不碰撞也不放行（按理想几何精确求区间；取下为同一路径反向）"),
        ("C-PCL-PATH-HIT.3", "{0}装上过程与{1}干涉：{2}（到位位置本身也干涉）（按理想几何精确求区间；取下为同一路径反向）"),
        ("C-PCL-PATH-HIT.4", "{0}装上过程与{1}干涉：{2}——起点与终点都不碰撞也不放行（按理想几何精确求区间；取下为同一路径反向）"),
        ("N-PCL-Z-RES-THIN", "带区上下残厚 (b−Wslot)/2＝{0} 低于目标残厚 {1}（本轮设计建议）"),
        ("N-PCL-Z-RES-THIN.2", "窗口上下残厚 (b−Wslot)/2＝{0} 低于 {1}（候选）"),
        ("N-PCL-WALL-THIN", "环壁厚 {0} 小于 {1}（本模板候选）：易裂；以实物为准"),
        ("N-PCL-LIG-THIN", "{0} {1} 小于 {2}（候选）"),
        ("N-PCL-FLOOR-THIN", "{0}残厚 {1} 小于 {2}（候选）"),
        ("N-PCL-SLOT-WEB", "{0}残厚 {1} 低于目标残厚 {2}（本轮设计建议，不是强度标准）"),
        ("N-PCL-BRIDGE-THIN", "连接桥高 wb {0} 小于 {1}（候选）"),
        ("N-PCL-PLANT-TOUCH", "当前茎（{0}）与{1}名义边界接触（余量 0）：不是间隙，也不是穿插；不换算成接触压力"),
        ("N-PCL-PLANT-NEAR", "当前茎（{0}）与{1}小正间隙 {2}（未接触；不是接触通过）"),
        ("N-PCL-NODE-TOUCH", "已知粗节（{0}）与{1}名义边界接触（余量 0）：不是间隙，也不是穿插；不换算成接触压力"),
        ("N-PCL-NODE-NEAR", "已知粗节（{0}）与{1}小正间隙 {2}（未接触；不是接触通过）"),
        ("N-PCL-GOAL-UNMET", "目标茎径 {0} 未满足：有效净空间只核对到同心净径 {1}（{2}，超出 {3}）——目标保留，不改成可满足的值"),
        ("N-PCL-GOAL-EDGE", "目标茎径 {0} 与{1}名义边界接触（剩余单侧空间 0）"),
        ("N-PCL-STAKE-TOUCH", "支杆（{0}）与{1}名义边界接触（余量 0）：不是间隙，也不是穿插；不换算成接触压力"),
        ("N-PCL-STAKE-NEAR", "支杆（{0}）与{1}小正间隙 {2}（未接触；不是接触通过）"),
        ("N-PCL-CAP-TOUCH", "已知杆帽（{0}）与{1}名义边界接触（余量 0）：不是间隙，也不是穿插；不换算成接触压力"),
        ("N-PCL-CAP-NEAR", "已知杆帽（{0}）与{1}小正间隙 {2}（未接触；不是接触通过）"),
        ("N-PCL-STAKE-TIGHT", "支杆侧余量 {0}（{1}）小于 {2}（候选）：偏紧"),
        ("N-PCL-STOP-LINE", "闭合件与主体只有边界线接触（面积 0）：止挡没有正的面接触面积"),
        ("N-PCL-STRAP-WIDE-NEAR", "带宽余隙每侧 {0} 小于 {1}（候选）"),
        ("N-PCL-STRAP-THICK-NEAR", "带厚余隙 {0} 小于 {1}（候选）"),
        ("N-PCL-GROW-BLOCKED", "目标茎径 Dg {0} 下取下受阻：{1}——当前茎可安装不外推为长粗后仍能取下"),
        ("N-PCL-AS-STALE", "实物安装／取下记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PCL-EV-STALE", "实物保持／植物接触／持续使用记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PCL-AS-INCOMPLETE", "实物安装／取下记录：{0}"),
        ("N-PCL-EV-INCOMPLETE", "实物保持／植物接触／持续使用记录：{0}"),
        ("N-PCL-DORMANT", "休眠字段有待处理输入（不影响本次生成；重新启用时需要修正）：{0}"),
        ("N-PCL-FIXTURE", "人工测试夹具：{0}——只用于测试，不是预设，也不是用户功能"),
        ("N-PCL-GEO-WAIT", "几何字段无效：实体暂不生成；植物、支杆、绑带等独立条件照常列出"),
        ("N-PCL-WIN-OFF", "支杆窗口关闭：外侧绑带只保持闭合件，不接触支杆——支杆只容纳／导向，固定保持未确认"),
        ("N-PCL-DEF90", "超过默认推荐 90：{0}——合法自定义照常建模、完成、保存与普通导出；不截断、不缩放"),
        ("N-PCL-PLANT-OFF", "未采用植物茎参考：植物净空间与植物侧路径“未采用”（原值保留）；不是通过"),
        ("N-PCL-PLANT-ECC", "茎轴偏心 {0}：最小余量 {1}（{2}）——不按平均间隙 {3} 报告"),
        ("N-PCL-PLANT-ECC.2", "茎轴偏心 {0}：最小余量 {1}（{2}）——不按平均间隙报告"),
        ("N-PCL-PLANT-NO-COVER", "夹体 Z 0…{0} 内没有已知茎截面{1}：夹体位置的植物净空间未确认（检查范围不足）——不把区间外的截面外推到夹体，也不当作无障碍"),
        ("N-PCL-PLANT-PARTIAL", "夹体 Z 0…{0} 内只知道 {1}，{2} 未知：最小余量只代表已知部分（部分检查），不向未知部分外推"),
        ("N-PCL-RIB-IN", "闭合件内凸筋侵入植物腔 {0}：有效净空间按真实轮廓重算（同心有效净径 {1}，不再用名义 Dc {2} 下结论）"),
        ("N-PCL-NODE-UNK", "有粗节但尺寸、位置未知：植物净空间只核对已知截面（部分检查）；包住茎的回路（S03 要求接触）无法排除粗节落在带宽内，回路、包角与带长未确认；松绑限位的“不压茎”未确认（已知部位的确定碰撞照常报告；休眠的旧粗节尺寸不使用）"),
        ("N-PCL-STAKE-OFF", "未采用支杆参考：支杆适配与支杆侧路径“未采用”；支杆固定回路不能建立"),
        ("N-PCL-STAKE-OFF2", "参考支杆轴相对设计轴偏移（ΔX {0}，ΔY {1}）：两侧按真实相对位置重新核对，不把参考吸附到孔中心"),
        ("N-PCL-STAKE-NO-COVER", "夹体 Z 0…{0} 内没有已知支杆截面{1}：夹体位置的支杆容纳／导向未确认（检查范围不足）——不外推，也不当作无障碍"),
        ("N-PCL-STAKE-PARTIAL", "夹体 Z 0…{0} 内只知道 {1}，{2} 未知：部分检查"),
        ("N-PCL-CAP-UNK", "有杆帽但尺寸、位置未知：支杆容纳只核对已知截面（部分检查）；包住支杆的回路无法排除杆帽落在带宽内，回路、包角、带长与固定未确认（已知部位的确定碰撞照常报告；休眠的旧杆帽尺寸不使用）"),
        ("N-PCL-STRAP-OFF", "未采用另备绑带：保持回路与支杆固定回路未建立（闭合件可沿 +Y 脱出）；不是通过"),
        ("N-PCL-STRAP-OFF.2", "未采用另备绑带：植物回路与支杆固定回路未建立；不是通过"),
        ("N-PCL-HEAD-OUT", "自由端穿孔、扣头留在外侧：扣头不经过孔槽，不检查其通过（带身另查）"),
        ("N-PCL-LOOP-UNK", "{0}：{1}——回路未建立，长度未确认"),
        ("N-PCL-LOOP-MIXED", "{0}：绑带宽度 {1} 内截面不一致（{2}）——按带宽内最大已知截面 ⌀{3}（{4}）形成回路；较细段处带边悬空、不计接触；带边翘曲与压痕未建模（待实物验证）"),
        ("N-PCL-LEN-UNK", "{0}：可用带长未知（所需 {1}）——带长结论未确认，不假设足够"),
        ("N-PCL-LEN-UNK.2", "{0}：扣头内消耗或尾端余量无效，所需长度未确认"),
        ("N-PCL-HEAD-UNK", "{0}：扣头外侧空间只核对已知部分——{1}"),
        ("N-PCL-LOOP-CONTACT", "{0}：按绑带宽度内实际截面紧贴（{1}；几何接触）——接触压力、夹力未知，不显示数值、不宣称不伤茎"),
        ("N-PCL-STRAP-AXIAL", "无支杆窗口：外侧绑带在夹体外表面没有轴向几何限位（只靠摩擦，待实物验证）"),
        ("N-PCL-CK-STALE", "软件检查记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PCL-PR-STALE", "实际打印记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PCL-CK-INCOMPLETE", "软件检查记录：{0}"),
        ("N-PCL-PR-INCOMPLETE", "实际打印记录：{0}"),
        ("N-PCL-REAL-UNVERIFIED", "实物未验证：装配、闭合件保持、支杆抗滑、绑带操作、植物接触、长粗后取下与持续使用都没有实物证据；几何接触不换算成夹力或防伤茎结论"),
    };

    /// <summary>
    /// Fragments that describe boundaries, seat checks, reference coverage, strap loops, install
    /// paths and phases; other phrases and callers combine them.
    /// </summary>
    private static readonly (string Key, string Text)[] GeometryPhrases =
    {
        ("by.plantWall", "植物腔壁（Dc {0}）"),
        ("by.rib", "闭合件内凸筋（k {0}）"),
        ("by.saddle", "植物鞍口（Dc {0}）"),
        ("by.ringOuter", "植物环外壁（外径 {0}）"),
        ("by.ring", "植物环材料"),
        ("by.idealFull", "夹体实际材料（全层理想截面：真实圆弧与直边）"),
        ("by.idealBand", "夹体实际材料（带区理想截面：真实圆弧与直边）"),
        ("by.pad", "支杆贴合面（X {0}）"),
        ("by.ringWall", "环体外壁"),
        ("by.stakeWall", "支杆腔壁（Dp {0}）"),
        ("by.stakeWallHalf", "支杆腔壁（带区开窗处只剩 −X 半侧，Dp {0}）"),
        ("by.window", "开窗带区剩余材料（窗口切面 X {0}）"),
        ("by.stakeRing", "支杆环材料（外径 {0}）"),
        ("by.stakeSaddle", "支杆鞍口（Dp {0}）"),
        ("seat.cavity", "植物腔"),
        ("seat.saddle", "植物鞍口"),
        ("seat.stakeCavity", "支杆腔"),
        ("seat.stakeSaddle", "支杆鞍口"),
        ("seat.at", "{0} ⌀{1}，{2}"),
        ("seat.colNone", "没有碰撞（最小净距 {0}，{1}）"),
        ("seat.colTouch", "名义边界接触、没有穿插（余量 0，{0}）"),
        ("unk.plantPos", "茎轴偏移输入无效"),
        ("unk.plantSrc", "茎径来源为{0}"),
        ("unk.plantD", "茎径输入无效"),
        ("unk.stakePos", "支杆位置输入无效"),
        ("unk.stakeSrc", "杆径来源为{0}"),
        ("unk.stakeD", "杆径输入无效"),
        ("kz.only", "（已知：{0}）"),
        ("kz.withNode", "（已知：{0}；粗节 {1}）"),
        ("kz.withCap", "（已知：{0}；杆帽 {1}）"),
        ("kz.plant", "茎 {0}"),
        ("kz.plantBad", "茎区间无效"),
        ("kz.plantUnk", "茎径未知"),
        ("kz.stake", "杆 {0}"),
        ("kz.stakeBad", "杆区间无效"),
        ("kz.stakeUnk", "杆径未知"),
        ("st.kz.plant", "茎已知 {0}"),
        ("st.kz.stake", "杆已知 {0}"),
        ("goal.empty", "未设（留空）"),
        ("goal.invalid", "输入无效：「{0}」（原文保留，不参与计算）——目标预留空间未核验"),
        ("goal.invalidShort", "预留目标 Dg 输入无效（未核验）"),
        ("goal.held", "Dg {0} mm，已保留；{1}，目标预留空间未核验。"),
        ("goal.heldShort", "Dg {0} mm 已保留、目标预留空间未核验"),
        ("goal.held.seat", "当前植物位置不满足设计夹持条件"),
        ("goal.held.pos", "茎轴偏移输入无效"),
        ("goal.held.unknown", "茎径来源未知或茎径无效"),
        ("goal.held.other", "目标预留空间未核验"),
        ("goal.unmet", "Dg {0} · 目标未满足：同心有效净径只到 {1}（超 {2}；目标保留、不改成可满足的值）"),
        ("goal.unmetShort", "目标 Dg {0} 未满足（同心有效净径 {1}）"),
        ("goal.ok", "Dg {0} · 剩余单侧 {1}（名义几何下的预留，不推算可用天数）"),
        ("strap.unkSrc", "绑带来源为{0}（带身与扣头尺寸不可用）"),
        ("strap.unkBad", "带身或扣头尺寸输入无效"),
        ("loop.hold", "保持回路（槽 B 绕环）"),
        ("loop.stake1", "支杆回路（槽 A 绕支杆）"),
        ("loop.bothWin", "外侧回路（保持闭合件＋经窗口压住支杆）"),
        ("loop.bothClosed", "外侧回路（只保持闭合件）"),
        ("loop.plantContact", "植物回路（槽 P，要求接触）"),
        ("loop.plantLoose", "植物回路（槽 P，松绑限位）"),
        ("loop.stake3", "支杆回路（槽 S 绕支杆）"),
        ("loop.objUnknown", "对象未知"),
        ("loopShort.hold", "保持"),
        ("loopShort.stake", "支杆"),
        ("loopShort.both", "外侧"),
        ("loopShort.plant", "植物"),
        ("enc.hold", "环主体＋闭合件（不进入植物腔）"),
        ("enc.stake1", "耳端＋支杆"),
        ("enc.bothWin", "整个双腔夹体（带区）＋支杆外侧（窗口）"),
        ("enc.bothClosed", "整个双腔夹体"),
        ("enc.plantContact", "座左段＋植物茎（紧贴带宽内实际截面）"),
        ("enc.plantLoose", "座左段＋设计净空圆 Dc（不压茎）"),
        ("enc.stake3", "座右段＋支杆"),
        ("env.off.plant", "植物茎参考未采用"),
        ("env.off.stake", "支杆参考未采用"),
        ("env.pos.plant", "茎位置输入无效"),
        ("env.pos.stake", "支杆位置输入无效"),
        ("envS.none.plant", "带宽内茎截面未知"),
        ("envS.part.plant", "带宽内茎截面部分未知"),
        ("envS.none.stake", "带宽内支杆截面未知"),
        ("envS.part.stake", "带宽内支杆截面部分未知"),
        ("env.none.plant", "绑带宽度 {0} 内茎截面未知：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.noneUnk.plant", "绑带宽度 {0} 内茎截面未知（茎径未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.part.plant", "绑带宽度 {0} 内茎截面只知道 {1}（{2} 未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.partUnk.plant", "绑带宽度 {0} 内茎截面只知道 {1}（{2} 未知；茎径未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.none.stake", "绑带宽度 {0} 内支杆截面未知：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.noneUnk.stake", "绑带宽度 {0} 内支杆截面未知（杆径未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.part.stake", "绑带宽度 {0} 内支杆截面只知道 {1}（{2} 未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.partUnk.stake", "绑带宽度 {0} 内支杆截面只知道 {1}（{2} 未知；杆径未知）：包绕、接触、包角与所需带长未确认（不外推区间外截面，也不当作空）"),
        ("env.spec.plant.unk", "有粗节（尺寸与位置未知）：无法排除它落在绑带宽度 {0} 内——包绕、接触、包角与所需带长未确认（不按基础茎截面代替，也不使用休眠的旧粗节尺寸）"),
        ("env.spec.plant.bad", "有粗节（输入无效）：无法排除它落在绑带宽度 {0} 内——包绕、接触、包角与所需带长未确认（不按基础茎截面代替，也不使用休眠的旧粗节尺寸）"),
        ("env.spec.stake.unk", "有杆帽（尺寸与位置未知）：无法排除它落在绑带宽度 {0} 内——包绕、接触、包角与所需带长未确认（不按基础支杆截面代替，也不使用休眠的旧杆帽尺寸）"),
        ("env.spec.stake.bad", "有杆帽（输入无效）：无法排除它落在绑带宽度 {0} 内——包绕、接触、包角与所需带长未确认（不按基础支杆截面代替，也不使用休眠的旧杆帽尺寸）"),
        ("envS.spec.plant.unk", "带宽内可能有尺寸未知的粗节"),
        ("envS.spec.plant.bad", "带宽内可能有输入无效的粗节"),
        ("envS.spec.stake.unk", "带宽内可能有尺寸未知的杆帽"),
        ("envS.spec.stake.bad", "带宽内可能有输入无效的杆帽"),
        ("env.window", "窗口回路须绕支杆——{0}"),
        ("env.contact", "“要求接触”须在绑带宽度内知道茎截面——{0}"),
        ("env.contactNeed", "“要求接触”须采用且已知茎径"),
        ("hu.spec.plant.unk", "植物茎（扣头 {0} 内可能有尺寸未知的粗节）"),
        ("hu.spec.plant.bad", "植物茎（扣头 {0} 内可能有输入无效的粗节）"),
        ("hu.spec.stake.unk", "支杆（扣头 {0} 内可能有尺寸未知的杆帽）"),
        ("hu.spec.stake.bad", "支杆（扣头 {0} 内可能有输入无效的杆帽）"),
        ("hu.part.plant", "植物茎（扣头 {0} 内只知道 {1}）"),
        ("hu.part.stake", "支杆（扣头 {0} 内只知道 {1}）"),
        ("pref.plant", "植物茎 Ds {0}"),
        ("pref.node", "粗节 ⌀{0}"),
        ("pref.grow", "长粗后的茎 Dg {0}"),
        ("pref.stake", "支杆 Dr {0}"),
        ("pref.cap", "杆帽 ⌀{0}"),
        ("pref.at", "{0}（{1}）"),
        ("pref.bodyStop", "{0}（已到位）"),
        ("pref.gap", "{0} 最小净距 {1}（理想几何）"),
        ("pref.gapTouch", "{0} 最小净距 {1}（理想几何；名义边界接触）"),
        ("pref.gapNear", "{0} 最小净距 {1}（理想几何；小正间隙（未接触））"),
        ("ppart.plantOff", "植物茎未采用（植物侧路径不核对）"),
        ("ppart.plantPos", "茎轴位置未知"),
        ("ppart.plantNone", "夹体 Z 0…{0} 内没有已知茎截面（区间外不外推）"),
        ("ppart.plantNoneUnk", "夹体 Z 0…{0} 内没有已知茎截面（茎径未知；区间外不外推）"),
        ("ppart.plantPart", "茎截面只知道 {0}（区间外不外推）"),
        ("ppart.plantPartUnk", "茎截面只知道 {0}（茎径未知；区间外不外推）"),
        ("ppart.nodeUnk", "粗节尺寸未知"),
        ("ppart.stakeOff", "支杆未采用（支杆侧路径不核对）"),
        ("ppart.stakePos", "支杆位置未知"),
        ("ppart.stakeNone", "夹体内没有已知支杆截面"),
        ("ppart.stakeNoneUnk", "夹体内没有已知支杆截面（杆径未知）"),
        ("ppart.stakePart", "支杆截面只知道 {0}"),
        ("ppart.stakePartUnk", "支杆截面只知道 {0}（杆径未知）"),
        ("ppart.capUnk", "杆帽尺寸未知"),
        ("phit.iv", "距到位 {0} → {1}"),
        ("grow.hit", "{0}取下时与{1}干涉（距到位 {2}…{3}）"),
        ("grow.na.off", "植物茎参考未采用"),
        ("grow.na.empty", "未设预留目标（留空）"),
        ("grow.na.invalid", "预留目标 Dg 输入无效（未核验）"),
        ("grow.na.unknown", "茎径或茎轴位置无效（未核验）"),
        ("grow.na.small", "目标茎径不大于当前茎径"),
        ("pwhere.final", "到位也干涉"),
        ("pwhere.mid", "中途：距到位 {0}"),
        ("pwhere.iv", "{0}→{1}"),
        ("pkind.hit", "干涉：{0}"),
        ("pkind.hitItem", "{0}（{1}）"),
        ("pkind.clear", "全程无穿插：{0}"),
        ("pkind.none", "全程无穿插：没有参与核对的参考"),
        ("psum.body", "{0}自 −Y 装入 行程 {1}：{2}"),
        ("psum.closure", "{0}自 +Y 装上 行程 {1}：{2}"),
        ("psum.reverse", "取下＝反向"),
        ("grow.view.blocked", "受阻：{0}（当前可安装不外推为以后可取下）"),
        ("grow.view.item", "{0}与{1}"),
        ("grow.view.touch", "不受阻；名义边界接触（理想几何，余量 0）：{0}"),
        ("grow.view.clear", "按目标 Dg 取下不受阻（闭合件先拆、主体再退）"),
        ("grow.view.clear3", "按目标 Dg 取下不受阻（连接座沿 −Y 退出）"),
        ("grow.short.blocked", "长粗后取下：受阻"),
        ("grow.short.touch", "长粗后取下：名义接触"),
        ("grow.short.clear", "长粗后取下：不受阻"),
        ("grow.sum.blocked", "长粗后取下受阻"),
        ("grow.sum.touch", "长粗后（Dg）取下不受阻（名义边界接触）"),
        ("grow.sum.clear", "长粗后（Dg）取下不受阻"),
        ("phase.open", "打开／分离（主体在下方、闭合件在上方，完全离开参考）"),
        ("phase.open1", "分离（连接座在下方，完全离开参考）"),
        ("phase.bodyIn", "放置主体：主体沿 +Y 平移，植物与支杆不动"),
        ("phase.bodyIn1", "放置连接座：沿 +Y 平移，植物与支杆落入鞍口"),
        ("phase.hold1", "围入植物和支杆：主体到位"),
        ("phase.hold11", "围入：连接座到位"),
        ("phase.clIn", "装上闭合件：闭合件沿 −Y 平移到止挡"),
        ("phase.strap", "穿带／固定：绑带按回路穿过孔槽（非刚体，单独检查）"),
        ("phase.strap1", "穿带／固定：两条回路分别穿过槽 P、槽 S（非刚体，单独检查）"),
        ("phase.use", "正常使用"),
        ("phase.unstrap", "解开：剪断或松开绑带"),
        ("phase.unstrap1", "解开两条回路"),
        ("phase.clOut", "拆下闭合件：沿 +Y 离开"),
        ("phase.bodyOut", "移除主体：沿 −Y 离开"),
        ("phase.bodyOut1", "移除连接座：沿 −Y 离开"),
        ("phase.label", "阶段{0} {1}"),
        ("action.open", "分离"),
        ("action.placeBody", "放置主体"),
        ("action.placeSeat", "放置连接座"),
        ("action.closure", "装闭合件"),
        ("action.strap", "穿带固定"),
        ("action.use", "正常使用"),
        ("action.remove", "取下"),
    };

    /// <summary>
    /// State words, layer names and per-layer status texts, merged last into the table.
    /// </summary>
    private static readonly (string Key, string Text)[] StatusPhrases =
    {
        ("state.ok", "成立"),
        ("state.bad", "已知失败"),
        ("state.partial", "部分检查"),
        ("state.unknown", "未知"),
        ("state.off", "未采用"),
        ("state.na", "不适用"),
        ("state.out", "超出本轮支持域"),
        ("state.unverified", "待实物验证"),
        ("state.record", "有记录"),
        ("state.path.partial", "部分检查／完整路径未确认"),
        ("layer.geom", "打印几何"),
        ("layer.plant", "植物净空间"),
        ("layer.stake", "支杆适配"),
        ("layer.close", "闭合／止挡"),
        ("layer.hold", "保持结构"),
        ("layer.strap", "穿带条件"),
        ("layer.path", "安装／取下路径"),
        ("layer.mfg", "当前设备资格"),
        ("layer.real", "实物记录适用性"),
        ("status.lim", "{0}（{1}）"),
        ("status.item", "{0} {1}"),
        ("word.touch", "名义边界接触"),
        ("word.near", "小正间隙（未接触）"),
        ("st.geom.out", "{0}（超出本轮支持域，保留输入）"),
        ("st.geom.ok", "{0}网格闭合、连通、面合法"),
        ("st.geom.okWeb", "{0}网格闭合、连通、面合法；最小残厚 {1}"),
        ("st.cov", "已知部分的最小值（{0} 未知）"),
        ("st.also", "另：{0}"),
        ("st.plant.off", "未采用植物茎参考（不是通过）"),
        ("st.plant.noGeo", "几何无效：植物净空间未核对"),
        ("st.plant.unkNode", "{0}（只核对已知粗节）"),
        ("st.plant.nodeUnk", "粗节尺寸未知"),
        ("st.plant.cur", "最小余量 {0}（{1}，{2}，同心）"),
        ("st.plant.curEcc", "最小余量 {0}（{1}，{2}，偏心）"),
        ("st.plant.base", "基础段余量 {0}（单列，不代表最小）"),
        ("st.plant.specOut", "尺寸未知的粗节未计入（只代表已知截面）"),
        ("st.seat.colNone", "实体碰撞：无（{0}）；设计夹持／定位：不满足（{1}）"),
        ("st.seat.colTouch", "实体碰撞：名义边界接触（{0}）；设计夹持／定位：不满足（{1}）"),
        ("st.seat.limNone", "定位不满足，无实体碰撞"),
        ("st.seat.limTouch", "定位不满足，名义边界接触、无穿插"),
        ("st.plant.unk", "{0}：植物净空间未确认"),
        ("st.plant.noCover", "夹体 Z 0…{0} 内没有已知茎截面（{1}）：植物净空间未确认（检查范围不足）"),
        ("st.lim.unk", "未确认：{0}"),
        ("st.lim.cover", "检查范围不足"),
        ("st.plant.stopGap", "止挡缺失：闭合件可继续下移，净空间不能由止挡保证"),
        ("st.lim.stopGap", "止挡缺失"),
        ("st.plant.goal", "目标 Dg {0} 剩余单侧 {1}"),
        ("st.plant.noGoal", "未设预留目标"),
        ("st.plant.nominal", "名义几何预留，不推算可用天数"),
        ("st.stake.off", "未采用支杆参考（不是通过）"),
        ("st.stake.noGeo", "几何无效：支杆适配未核对"),
        ("st.stake.unkCap", "{0}（只核对已知杆帽）"),
        ("st.stake.capUnk", "杆帽尺寸未知"),
        ("st.fix.seat", "固定不成立（支杆不在设计{0}内：回路即使包住支杆，也不能按设计把它压向孔壁；不按“包角”宣称固定）"),
        ("st.fix.ok", "固定回路几何成立（{0}，按带宽内 {1}，绑带包角 {2}°）；抗滑与夹力待实物验证"),
        ("st.fix.unk", "固定保持未确认（{0}）"),
        ("st.fix.noWindow", "无支杆窗口，绑带不接触支杆"),
        ("st.fix.noLoop", "没有建立真实可达的固定回路"),
        ("st.fix.noStrap", "未采用绑带"),
        ("st.fix.strapUnk", "绑带尺寸未知"),
        ("st.fix.strapBad", "固定回路的穿带条件失败"),
        ("st.stake.cur", "余量 {0}（{1}，{2}）"),
        ("st.stake.base", "基础段余量 {0}（单列）"),
        ("st.stake.specOut", "尺寸未知的杆帽未计入（只代表已知截面）"),
        ("st.stakeSeat.colNone", "实体碰撞：无（{0}）；设计容纳／定位：不满足（{1}）；{2}"),
        ("st.stakeSeat.colTouch", "实体碰撞：名义边界接触（{0}）；设计容纳／定位：不满足（{1}）；{2}"),
        ("st.stake.unk", "{0}：支杆容纳／导向未确认"),
        ("st.stake.noCover", "夹体 Z 0…{0} 内没有已知支杆截面（{1}）：支杆容纳／导向未确认（检查范围不足）"),
        ("st.lim.fixUnk", "固定保持未确认"),
        ("st.stake.fit", "容纳／导向{0}（{1}）"),
        ("st.close.na", "一体连接座：没有闭合件"),
        ("st.close.noGeo", "几何无效：闭合未核对"),
        ("st.close.line", "只有边界线接触（面积 0）"),
        ("st.lim.line", "无面接触"),
        ("st.close.ok", "能闭合：止挡面接触 {0} mm²（{1} 处，按真实截面扣除槽与窗口）；无保持回路时可沿 +Y 脱出"),
        ("st.hold.seat", "保持不成立（植物茎不在设计{0}内：闭合件保持回路即使成立，也不能把植物茎保持在设计位置；不按回路宣称保持）"),
        ("st.hold.seat3", "保持不成立（植物茎不在设计{0}内：植物回路即使成立，也不能把植物茎保持在设计位置；不按回路宣称保持）"),
        ("st.lim.seat", "定位不满足"),
        ("st.hold.off", "未采用另备绑带：闭合件没有保持（可沿 +Y 脱出）"),
        ("st.hold.off3", "未采用绑带：植物侧没有限位回路"),
        ("st.hold.strapUnk", "绑带尺寸未知：保持回路未确认"),
        ("st.lim.strap", "未确认：绑带尺寸"),
        ("st.loopNone", "回路未建立"),
        ("st.hold.strapBad", "保持回路的穿带条件失败：{0}"),
        ("st.hold.stopGap", "止挡缺失：保持回路张紧会把闭合件压向植物空间（不能判闭合可靠）"),
        ("st.hold.contact", "{0}：按绑带宽度内实际截面紧贴（{1}；接触压力未知）"),
        ("st.hold.loose", "{0}：按设计净空圆 Dc 计算，不要求接触、不压茎"),
        ("st.hold.looseSpec", "{0}：按设计净空圆 Dc 计算，不要求接触；可能有尺寸未知的粗节落在绑带宽度内，不压茎未确认"),
        ("st.hold.loosePart", "{0}：按设计净空圆 Dc 计算，不要求接触；绑带宽度内茎截面部分未知，不压茎未确认"),
        ("st.hold.looseNone", "{0}：按设计净空圆 Dc 计算，不要求接触；绑带宽度内茎截面未知，不压茎未确认"),
        ("st.hold.ring", "{0}：经过闭合件外侧，约束 +Y（绑带）、−Y（止挡）、±X（包绕 {1}°）；Z 向只靠摩擦（待实物验证）"),
        ("st.lim.len", "带长未确认"),
        ("st.lim.specBand", "带宽内可能有尺寸未知的粗节"),
        ("st.lim.stemBand", "带宽内茎截面未知"),
        ("st.lim.head", "扣头空间只核对已知部分"),
        ("st.strap.off", "未采用另备绑带"),
        ("st.strap.unk", "绑带尺寸未知"),
        ("st.strap.window", "带身 {0}×{1} 在窗口 {2} 内"),
        ("st.strap.slot", "带身 {0}×{1} 通过 {2}×{3} 槽"),
        ("st.strap.headPass", "扣头可通过孔槽"),
        ("st.strap.headOut", "扣头留在外侧（不经过孔槽）"),
        ("st.strap.need", "{0} 需 {1}"),
        ("st.strap.needAvail", "{0} ≤ 可用 {1}"),
        ("st.strap.loopUnk", "回路未建立：{0}"),
        ("st.strap.lenUnk", "部分长度未确认"),
        ("st.strap.headUnk", "扣头空间只核对已知部分"),
        ("st.lim.loop", "回路未建立"),
        ("st.lim.headPart", "扣头空间部分检查"),
        ("st.path.noGeo", "几何无效：路径未核对"),
        ("st.path.off", "没有采用任何参考：路径只含成员自身"),
        ("st.path.grow", "长粗后取下受阻（目标 Dg）"),
        ("st.path.zero", "路径上有名义边界接触（理想几何，余量 0）"),
        ("st.path.all", "按全程（理想几何精确区间，含交接点）：{0}"),
        ("st.mfg.bad", "{0} 放不下：{1}（按本次姿态真实几何；不阻止合法编辑与普通导出）"),
        ("st.mfg.ok", "{0}：各件按本次姿态可放（逐件；整套同板另判）"),
        ("st.real.item", "{0}：{1}"),
    };

    /// <summary>
    /// Returns the property's value only when it exists and is a JSON string. A number, null or
    /// missing property gives null, which makes MigrationLog reject the entry.
    /// </summary>
    internal static string? StringProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
