/*
 * Interprets the parameter dictionary of a photo-frame template that has a desk branch and a wall
 * branch. The typed readers (E, N, B, T) and the switch tests feed ActiveKeys and VisibleKeys,
 * which decide which numeric fields the current assembly uses and which fields the form shows.
 * FieldErrors and DormantErrors then validate those fields against the registered ranges. Record
 * kinds are linked by writing a status, a format marker, a JSON snapshot of condition tokens, a
 * SHA-256 signature and a summary; RecordState later recomputes the current tokens through
 * RecordCurrent and RecordToken, compares them with the snapshot, and RecordWhy and RecordLabel
 * render the verdict. The identity, version and migration-log helpers are pure functions of their
 * arguments, and the only shared state is the phrase dictionary that Phrase reads for every user
 * message, built once on first use.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>相框模板的参数读取、字段适用性、记录条件判定与用户文案。</summary>
public static class PictureFrameParameterResolver {
    /// <summary>
    /// Tolerance for the range checks in FieldErrors. With a registered maximum of 10, a stored
    /// 10.0000000005 still passes, while 10.001 is reported out of range.
    /// </summary>
    const double Eps = 1e-9;
    /// <summary>
    /// Token that RecordToken returns when RecordApplies rejects a key. RecordState never counts
    /// such keys as missing, and RecordShow turns this token into the not-applicable phrase.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    /// <summary>
    /// Token for a value that applies but is not known: an unfilled optional number, an empty text
    /// value, an unset geo signature, or a value of an unhandled type. RecordShow shows it as no
    /// valid geometry for geo. and x. keys, and as not entered for other keys.
    /// </summary>
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// Marks a token that carries input text verbatim (taken from the raw map) or a non-finite
    /// number. RecordShow strips the prefix and quotes the rest, so a saved token of this form
    /// compares unequal to any later valid number.
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    /// <summary>
    /// Public separators for composing user text: list items, clauses, and the parts of one reading
    /// line.
    /// </summary>
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>
    /// Strict enum read. A missing id throws KeyNotFoundException and a value of another type
    /// throws InvalidCastException, so callers use it only for keys known to be present and
    /// enum-typed, such as the .st status keys that RecordState reads.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Reads a numeric field as a double, widening integer values. Any other value type throws
    /// InvalidCastException carrying the id, and a missing id throws KeyNotFoundException.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        values[id] switch {
            TemplateNumberValue n => n.Value,
            TemplateIntegerValue n => n.Value,
            _ => throw new InvalidCastException(id)
        };

    /// <summary>
    /// Strict boolean read with the same failure behaviour as E. On is the lenient form, which
    /// treats missing or mistyped values as false.
    /// </summary>
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Strict text read. Record fields such as .fmt and .lk are read through it, so when they are
    /// absent it throws rather than returning an empty string.
    /// </summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        ((TemplateTextValue)values[id]).Value;

    /// <summary>可选字段只有在其开关打开时才算已填。</summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) {
        // Whether a key is optional comes from the template definition. For such keys the fill
        // state is the value of the companion switch named by SetId, and a missing or non-boolean
        // switch counts as off.
        if (PictureFrameTemplateDefinition.IsOptional(key)) {
            var on = values.GetValueOrDefault(PictureFrameTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;
            return on;
        }
        // A non-optional key counts as filled even when the dictionary lacks it; Known adds the
        // presence and finiteness checks on top of this.
        return true;
    }

    /// <summary>当前采用区里"填了且能读"。</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && values.ContainsKey(key) && double.IsFinite(N(values, key));

    /// <summary>可空数值读取（未填或不可读为 null）。</summary>
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Known(values, key) ? N(values, key) : null;

    /// <summary>只有 wall 才是壁挂（其它值按桌面）。</summary>
    public static string Use(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        values.TryGetValue("use", out var v) && v is TemplateEnumValue e && e.Value == "wall" ? "wall" : "desk";

    /// <summary>
    /// Maps the current use to a style through the definition. Because Use collapses every value
    /// other than wall to desk, only the styles of those two uses can come back.
    /// </summary>
    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) => PictureFrameTemplateDefinition.StyleOf(Use(values));

    /// <summary>
    /// True only when use holds the enum value wall; a missing or mistyped use means desk.
    /// </summary>
    public static bool IsWall(IReadOnlyDictionary<string, TemplateParameterValue> values) => Use(values) == "wall";

    /// <summary>
    /// A uniform mask is the default. The result is false only when k.same holds an explicit
    /// boolean false, so a missing or non-boolean k.same selects the single k.a field in both
    /// ActiveKeys and VisibleKeys.
    /// </summary>
    public static bool MaskSame(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        values.GetValueOrDefault("k.same") is not TemplateBooleanValue same || same.Value;

    /// <summary>可核对的附带参考：勾选 ∧ 来源可核对（示例/实测）。</summary>
    public static bool SourceOk(IReadOnlyDictionary<string, TemplateParameterValue> values, string group) =>
        values.GetValueOrDefault(group + ".use") is TemplateBooleanValue u && u.Value
        && values.GetValueOrDefault(group + ".src") is TemplateEnumValue s && s.Value is not ("unk" or "unrec");

    /// <summary>
    /// Applies the same test as SourceOk to the cg group: the centre reference switch must be on,
    /// and its source must be neither unk nor unrec.
    /// </summary>
    public static bool CentreKnown(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        values.GetValueOrDefault("cg.use") is TemplateBooleanValue u && u.Value
        && values.GetValueOrDefault("cg.src") is TemplateEnumValue s && s.Value is not ("unk" or "unrec");

    /// <summary>
    /// Lenient switch test: only a stored boolean true counts, and a missing key or any other value
    /// type reads as off.
    /// </summary>
    public static bool On(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        values.GetValueOrDefault(id) is TemplateBooleanValue b && b.Value;

    /// <summary>数字默认按 2 位小数显示；非有限值显示 —。</summary>
    public static string R(double value, int digits = 2) {
        // NaN and the infinities would otherwise print as text, so they are shown as an em dash.
        if (!double.IsFinite(value)) {
            return "\u2014";
        }
        // Rounding is away from zero, so R(2.5, 0) gives 3 instead of the banker's result 2. When
        // digits is above zero, the pattern is 0. followed by that many # signs, which drops
        // trailing zeros: R(3.10) gives 3.1 and R(4.0) gives 4.
        var s = (digits == 0 ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture));
        // A small negative value can round to negative zero, which formats as -0 (R(-0.004) is
        // such a case), so that string is normalised to 0.
        return s == "-0" ? "0" : s;
    }

    /// <summary>净距显示：小于 1e-4 的非零值保留 7 位小数，其余 4 位。</summary>
    public static string G(double? gap) =>
        gap is { } g && double.IsFinite(g) ? g == 0 || Math.Abs(g) >= 1e-4 ? R(g, 4) : R(g, 7) : "\u2014";

    /// <summary>
    /// Joins each dimension, rounded to two decimals, with a multiplication sign, so [100, 150.5,
    /// 2] becomes 100×150.5×2.
    /// </summary>
    public static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v)));

    /// <summary>按 9 位小数四舍五入（非有限值原样返回）。</summary>
    public static double Dec(double v) => !double.IsFinite(v) ? v : Math.Round(v, 9, MidpointRounding.AwayFromZero);

    /// <summary>字段标签。</summary>
    public static string Label(string id) => PictureFrameTemplateDefinition.FieldLabel(id);

    /// <summary>当前装配会使用的数值字段 key。</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        // Photo size, thickness and corner radius are used in both branches and come first. The
        // order of this list is the order in which FieldErrors reports problems.
        var list = new List<string> { "ph.w", "ph.h", "ph.t", "ph.cr" };
        // With a uniform mask only k.a is active; otherwise the four per-side keys replace it.
        // Whichever choice is not selected falls into the dormant set.
        if (MaskSame(values)) {
            list.Add("k.a");
        }
        else {
            list.AddRange(["k.l", "k.r", "k.b", "k.t"]);
        }
        // Frame and pocket fields, which are used in either branch.
        list.AddRange(["f.e", "f.R", "f.rw", "f.tf", "s.cx", "s.cy", "s.d", "s.rc"]);
        // The relief radius s.rr counts only while the s.rel switch is on. Turning the switch off
        // makes s.rr dormant but does not erase it.
        if (On(values, "s.rel")) {
            list.Add("s.rr");
        }
        // Back, rail, keeper and fastener-geometry fields that every configuration uses.
        list.AddRange(["b.t", "b.ca", "b.cl", "b.sh", "b.en", "b.tr", "b.cv", "b.gw", "b.gh", "b.gy", "b.gd", "r.w", "r.d", "kp.h", "kp.c", "kp.hd", "kp.nw", "kp.nh", "kp.nd", "kp.hb", "kp.cb"]);
        // kp.cd depends on the value of kp.cb: it is dormant when kp.cb is unknown or 0, and
        // active when kp.cb is, for example, 1.5. Known is checked first so that N only runs on a
        // filled value that is present.
        if (Known(values, "kp.cb") && N(values, "kp.cb") > 0) {
            list.Add("kp.cd");
        }
        // Reference measurements join only when SourceOk holds, that is, the group is switched on
        // and its source can be checked. An unknown or unrecorded source leaves them dormant.
        if (SourceOk(values, "hw")) {
            list.AddRange(["hw.sd", "hw.hD", "hw.hH", "hw.L", "hw.nA", "hw.nE", "hw.nM", "hw.td"]);
        }
        if (SourceOk(values, "pm")) {
            list.AddRange(["pm.w", "pm.h", "pm.t"]);
        }
        // pm.e follows the pm.use switch alone. It therefore stays active even when the source is
        // unknown and pm.w, pm.h and pm.t are dormant.
        if (On(values, "pm.use")) {
            list.Add("pm.e");
        }
        if (SourceOk(values, "sv")) {
            list.AddRange(["sv.w", "sv.h", "sv.t"]);
        }
        // Wall branch: the keyhole fields, plus the wall-screw reference fields under the same
        // SourceOk and switch rules as the pm group.
        if (IsWall(values)) {
            list.AddRange(["w.sx", "w.y", "w.Lk", "w.De", "w.ws", "w.tl", "w.hp", "w.wp"]);
            if (SourceOk(values, "ws")) {
                list.AddRange(["ws.sd", "ws.hD", "ws.hH", "ws.Lu", "ws.sx"]);
            }
            if (On(values, "ws.use")) {
                list.Add("ws.e");
            }
        }
        else {
            // Desk branch: the base fields. The second foot width d.fw is added only when d.foot
            // is the enum value two, the desk bump fields only with dk.use on, and the centre
            // fields only when CentreKnown holds.
            list.AddRange(["d.th", "d.L", "d.c", "d.ce", "d.Ff", "d.Fr", "d.we", "d.tb"]);
            if (values.GetValueOrDefault("d.foot") is TemplateEnumValue f && f.Value == "two") {
                list.Add("d.fw");
            }
            if (On(values, "dk.use")) {
                list.AddRange(["dk.h", "dk.y0", "dk.y1"]);
            }
            // cg.y and cg.z need both the switch and a checkable source, which matches the rule
            // RecordApplies uses for x.cg.
            if (CentreKnown(values)) {
                list.AddRange(["cg.y", "cg.z"]);
            }
        }
        // Distinct keeps each key at its first occurrence, so the result stays in the order built
        // above.
        return [.. list.Distinct()];
    }

    /// <summary>数字输入的前门检查。只列当前将使用的字段；休眠旧输入由 DormantErrors 单独给出。</summary>
    public static List<(string Key, string Text)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null) {
        ArgumentNullException.ThrowIfNull(values);
        var result = new List<(string, string)>();
        // Without explicit keys, the current active set is checked; DormantErrors passes the
        // complement of that set instead.
        foreach (var key in keys ?? ActiveKeys(values)) {
            // Non-numeric keys, and optional fields whose switch is off, are skipped. A
            // switched-off field with bad input therefore raises nothing here.
            if (!PictureFrameTemplateDefinition.IsNumber(key) || !Filled(values, key)) {
                continue;
            }
            // Any entry in raw for the key is treated as input that did not become a value, and it
            // takes precedence over the stored number.
            var text = raw is not null && raw.TryGetValue(key, out var r) ? r : null;
            // An absent key reads as NaN, so it produces the required message instead of throwing
            // inside N.
            var value = values.ContainsKey(key) ? N(values, key) : double.NaN;
            if (text is not null || !double.IsFinite(value)) {
                // Blank or whitespace-only text yields the required message, and any other text is
                // quoted in the format message. For example, raw text 12,5 produces a format error
                // that shows 12,5, while the stored value is left untouched.
                result.Add((key, text is null || text.Trim().Length == 0 ? Phrase("field.required") : Phrase("field.format", text)));
                continue;
            }
            var range = PictureFrameTemplateDefinition.FieldRange(key);
            // The bounds are widened by Eps on both sides. A value that still fails is reported
            // with the bounds rounded to three decimals and followed by the field unit, so a range
            // of 0.25…40 prints as 0.25…40.
            if (value < range.Minimum - Eps || value > range.Maximum + Eps) {
                result.Add((key, Phrase("field.range", R(range.Minimum, 3), R(range.Maximum, 3), PictureFrameTemplateDefinition.FieldUnit(key))));
            }
        }
        // An empty list means that no checked field failed.
        return result;
    }

    /// <summary>休眠附带输入的"仍需处理"清单（不改编辑串、不静默清空）。</summary>
    public static IReadOnlyList<string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null) {
        ArgumentNullException.ThrowIfNull(values);
        // The active set decides what counts as dormant. Both are computed from the same values,
        // so changing use or a reference switch moves keys between this list and FieldErrors.
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        // Dormant candidates are all registered numeric keys outside the active set, taken in
        // NumberKeys order. FieldErrors still skips optional fields whose switch is off, and only
        // the keys are kept; the message text is dropped.
        return [.. FieldErrors(values, PictureFrameTemplateDefinition.NumberKeys.Where(k => !active.Contains(k)), raw).Select(e => e.Key)];
    }

    /// <summary>当前界面应显示的字段 key。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var wall = IsWall(values);
        // Unlike ActiveKeys, the visible set includes enum and boolean controls such as use,
        // k.same and s.rel, because it drives the form rather than the geometry.
        var parts = new HashSet<string>(StringComparer.Ordinal) { "use", "ph.w", "ph.h", "ph.t", "ph.cr", "k.same", "f.e", "f.R", "f.rw", "f.tf", "s.cx", "s.cy", "s.d", "s.rc", "s.rel" };
        // The mask and relief fields follow the same switches as in ActiveKeys, so for these
        // fields hidden and dormant agree.
        if (MaskSame(values)) {
            parts.Add("k.a");
        }
        else {
            parts.UnionWith(["k.l", "k.r", "k.b", "k.t"]);
        }
        if (On(values, "s.rel")) {
            parts.Add("s.rr");
        }
        parts.UnionWith(["b.t", "b.ca", "b.cl", "b.sh", "b.en", "b.tr", "b.cv", "b.gw", "b.gh", "b.gy", "b.gd", "r.w", "r.d", "kp.h", "kp.c", "kp.hd", "kp.nw", "kp.nh", "kp.nd", "kp.hb", "kp.cb"]);
        // The kp.cd rule is the same as in ActiveKeys: the field is shown only when kp.cb is known
        // and positive.
        if (Known(values, "kp.cb") && N(values, "kp.cb") > 0) {
            parts.Add("kp.cd");
        }
        // The fastener reference controls and fields are shown in both branches whatever the state
        // of the switch and source, whereas ActiveKeys uses the fields only when SourceOk holds.
        parts.UnionWith(["hw.use", "hw.src", "hw.sd", "hw.hD", "hw.hH", "hw.L", "hw.nA", "hw.nE", "hw.nM", "hw.td"]);
        if (wall) {
            // Wall-only controls, including the wall-screw reference group and the wall.use
            // switch; none of these is visible on the desk branch.
            parts.UnionWith(["w.sx", "w.y", "w.Lk", "w.De", "w.ws", "w.tl", "w.hp", "w.wp", "ws.use", "ws.src", "ws.sd", "ws.hD", "ws.hH", "ws.Lu", "ws.sx", "ws.e", "wall.use"]);
        }
        else {
            // Desk-only controls, including o.base and the desk bump and centre references. The
            // rule for d.fw matches the one in ActiveKeys.
            parts.UnionWith(["d.th", "d.L", "d.c", "d.ce", "d.Ff", "d.Fr", "d.we", "d.tb", "d.foot", "dk.use", "dk.h", "dk.y0", "dk.y1", "cg.use", "cg.src", "cg.y", "cg.z", "o.base"]);
            if (values.GetValueOrDefault("d.foot") is TemplateEnumValue f && f.Value == "two") {
                parts.Add("d.fw");
            }
        }
        // The photo measurement and protective-sheet groups, plus the frame, back and keeper pose
        // keys, are shown in both branches.
        parts.UnionWith(["pm.use", "pm.src", "pm.w", "pm.h", "pm.t", "pm.e", "sv.use", "sv.src", "sv.w", "sv.h", "sv.t", "o.frame", "o.back", "o.keep"]);
        parts.Add("ck.note");
        // The fields of the pr, as and ev record groups, together with ck.note added above, are
        // visible in every configuration.
        parts.UnionWith(["pr.mat", "pr.dev", "pr.proc", "pr.obs"]);
        parts.UnionWith(["as.mat", "as.dev", "as.proc", "as.photo", "as.hw", "as.cnt", "as.obs", "as.lim"]);
        parts.UnionWith(["ev.mat", "ev.dev", "ev.proc", "ev.place", "ev.test", "ev.when", "ev.obs", "ev.lim"]);
        // Returned as an ordinal set, which carries no order.
        return parts;
    }

    /// <summary>字段所属的区与卡：先查登记，再按记录种类前缀与固定表。</summary>
    public static (string Zone, string Card) PlaceOf(string key) {
        // A registry entry wins when one exists; the fallbacks below only handle keys that the
        // registry does not place.
        if (PictureFrameTemplateDefinition.FieldPlace(key) is { } place) {
            return place;
        }
        // The remaining lookups use the key as reduced by BaseOf.
        key = PictureFrameTemplateDefinition.BaseOf(key);
        // Any key starting with an evidence kind followed by a dot lands in the check zone under
        // that kind. If pr is listed, for example, pr.mat maps to (check, pr).
        foreach (var kind in PictureFrameTemplateDefinition.EvidenceKinds) {
            if (key.StartsWith(kind + '.', StringComparison.Ordinal)) {
                return ("check", kind);
            }
        }
        // Fixed table for switches and enum controls. Any key it does not match falls back to the
        // shape zone, photo card.
        return key switch {
            "use" => ("shape", "use"),
            "k.same" => ("shape", "mask"),
            "s.rel" => ("shape", "slot"),
            "pm.use" or "pm.src" => ("mount", "pm"),
            "sv.use" or "sv.src" => ("mount", "sv"),
            "hw.use" or "hw.src" => ("mount", "hw"),
            "d.foot" => ("mount", "desk"),
            "dk.use" or "cg.use" or "cg.src" => ("mount", "deskref"),
            "ws.use" or "ws.src" or "wall.use" => ("mount", "wsref"),
            "o.frame" or "o.back" or "o.keep" or "o.base" => ("check", "out"),
            _ => ("shape", "photo")
        };
    }

    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // A new ordinal dictionary is built from values, so the input is never modified and the
        // caller owns the result.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        // Changes overwrite existing keys or add new ones, and no key is ever removed, so dormant
        // fields survive a patch.
        foreach (var (key, value) in changes) {
            result[key] = value;
        }
        return result;
    }

    /// <summary>稳定的输入指纹（不含 id.log），按 key 排序。</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new System.Text.StringBuilder();
        // Ordinal key order makes the string independent of the order in which the dictionary was
        // filled.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            // id.log is skipped, so appending to the migration log does not alter the fingerprint
            // that MigrationToken derives from a draft.
            if (key == "id.log") {
                continue;
            }
            // Each entry is key=value followed by the 0x1F unit separator. For example, a number
            // 1.5 under a and a boolean true under b give a=1.5, the separator, b=1, and the
            // separator again.
            builder.Append(key).Append('=');
            // Values carry no type tag, so a text value 1 and a boolean true both print as 1;
            // InputKey is the tagged variant. Doubles use the R round-trip format, so parsing the
            // digits back gives the same double.
            builder.Append(value switch {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?"
            }).Append('\x1f');
        }
        return builder.ToString();
    }

    /// <summary>全部输入的指纹：每个值带类型标记与 round-trip 形态，"1" 与 1 不会碰撞。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        // The capacity is only an initial estimate of 16 characters per entry.
        var builder = new System.Text.StringBuilder(values.Count * 16);
        // Uses the same ordinal ordering as Canonical, but id.log is included, so every change to
        // the input alters this key.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            builder.Append(key).Append('=');
            // Each arm appends a type tag before the value and returns the builder, which is then
            // discarded. A number 1 gives n1, an integer 1 gives i1, the enum wall gives ewall,
            // and booleans give b1 or b0. Text is length-prefixed, so text 1 becomes t1:1 and text
            // containing = or 0x1F cannot run into the next entry. Any other value prints ? plus
            // its type name, and a null value prints ? alone.
            _ = value switch {
                TemplateNumberValue n => builder.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)),
                TemplateIntegerValue i => builder.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)),
                TemplateEnumValue e => builder.Append('e').Append(e.Value),
                TemplateBooleanValue b => builder.Append(b.Value ? "b1" : "b0"),
                TemplateTextValue t => builder.Append('t').Append(t.Value.Length).Append(':').Append(t.Value),
                _ => builder.Append('?').Append(value?.GetType().Name)
            };
            // A separator is written after every entry, including the last.
            builder.Append('\x1f');
        }
        return builder.ToString();
    }

    /// <summary>条件 key 在当前使用分支与采用状态下是否适用于该记录种类。</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind) {
        ArgumentNullException.ThrowIfNull(values);
        // Looks up the condition by exact key. A key that is not in the list yields the default
        // element, whose Key is null.
        var rule = PictureFrameTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        // Unknown keys, and keys not listed for this record kind, never apply.
        if (rule.Key is null || !PictureFrameTemplateDefinition.ConditionIn(rule, kind)) {
            return false;
        }
        var desk = !IsWall(values);
        // Desk-only conditions, all of which are inapplicable on the wall branch. x.dk
        // additionally needs dk.use on and x.cg needs CentreKnown, so on the desk branch with
        // dk.use off, x.dk returns false.
        if (key is "geo.base" or "o.base" or "dk.use" or "cg.use" or "d.th" or "x.dk" or "x.cg") {
            return desk && (key != "x.dk" || On(values, "dk.use")) && (key != "x.cg" || CentreKnown(values));
        }
        // Wall-only conditions: ws.src and ws.e need ws.use on, and x.ws needs a checkable ws
        // source. On the desk branch every one of them is inapplicable.
        if (key is "ws.use" or "ws.src" or "x.ws" or "ws.e" or "wall.use") {
            return !desk && (key is not ("ws.src" or "ws.e") || On(values, "ws.use")) && (key != "x.ws" || SourceOk(values, "ws"));
        }
        // The photo-measurement source and margin follow the pm.use switch only; the summarised
        // x.pm below also needs a checkable source.
        if (key is "pm.src" or "pm.e") {
            return On(values, "pm.use");
        }
        if (key == "x.pm") { return SourceOk(values, "pm"); }
        if (key == "sv.src") { return On(values, "sv.use"); }
        if (key == "x.sv") { return SourceOk(values, "sv"); }
        if (key == "hw.src") { return On(values, "hw.use"); }
        // Every other condition applies, except x.hw when the fastener source cannot be checked.
        return key != "x.hw" || SourceOk(values, "hw");
    }

    /// <summary>按 4 位小数显示。</summary>
    public static string Q4(double v) => R(v, 4);

    /// <summary>数值条件 token：有原文用原文前缀，未填为未知，非有限值也按原文前缀。</summary>
    static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw) {
        // Raw input wins over the stored value, so unparsed text is snapshotted exactly as it was
        // typed.
        if (raw is not null && raw.TryGetValue(key, out var r)) { return EvidenceRawPrefix + r; }
        // A switched-off optional number is reported as unknown rather than by its dormant value.
        if (!Filled(values, key)) { return EvidenceUnknown; }
        var v = N(values, key);
        // Finite values use the round-trip format, so 0.1 gives 0.1 and two tokens compare equal
        // only for the same double. A non-finite value gets the raw prefix, so NaN becomes
        // #raw:NaN.
        return double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture)
            : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 text, cut to its first 16 characters, which is 64
    /// bits. It is used for multi-field summaries whose exact text is not kept.
    /// </summary>
    static string Digest(string text) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>多值判定 key 的指纹：稳定顺序、原文保留。</summary>
    public static string FieldsSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys, IReadOnlyDictionary<string, string>? raw = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(keys);
        // Tokens are joined with commas in the order the keys are given, so the same fields in
        // another order give a different digest. Raw and unknown tokens are hashed as they are.
        return Digest(string.Join(",", keys.Select(k => NumberToken(values, k, raw))));
    }

    /// <summary>汇总型条件 key 对应的数值字段（其它 key 为空）。</summary>
    public static IReadOnlyList<string> SummaryKeys(string key) => key switch {
        "x.photo" => ["ph.w", "ph.h", "ph.t", "ph.cr"],
        "x.pm" => ["pm.w", "pm.h", "pm.t"],
        "x.sv" => ["sv.w", "sv.h", "sv.t"],
        "x.hw" => ["hw.sd", "hw.hD", "hw.hH", "hw.L", "hw.nA", "hw.nE", "hw.nM", "hw.td"],
        "x.ws" => ["ws.sd", "ws.hD", "ws.hH", "ws.Lu", "ws.sx"],
        "x.dk" => ["dk.h", "dk.y0", "dk.y1"],
        "x.cg" => ["cg.y", "cg.z"],
        _ => Array.Empty<string>()
    };

    /// <summary>当前安装点身份。</summary>
    public static string MountIdentity(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        IsWall(values) ? "wall:K1+K2" : "desk:slot";

    /// <summary>单个判定 key 的当前 token。geo.* 先取调用方传入的 official 签名，再退回 facts.Signatures，都缺为未知；
    /// 其余取安装点身份、数值汇总、数值或原值。</summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, PictureFrameRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Applicability is checked first, so an inapplicable key never reaches the value readers
        // below, which can throw on absent keys.
        if (!RecordApplies(values, key, kind)) {
            return EvidenceNotApplied;
        }
        // For geo. keys, the suffix names the signature, so geo.frame looks up frame. A non-empty
        // official signature from the caller wins, then one from facts.Signatures; if neither
        // exists, the token is unknown.
        if (key.StartsWith("geo.", StringComparison.Ordinal)) {
            var b = key[4..];
            return official?.GetValueOrDefault(b) is { Length: > 0 } o ? o
                : facts.Signatures?.GetValueOrDefault(b) is { Length: > 0 } s ? s : EvidenceUnknown;
        }
        // x.mount records the mount identity string, which changes exactly when use switches
        // branch.
        if (key == "x.mount") {
            return MountIdentity(values);
        }
        // Summary keys such as x.photo collapse their field group into one 16-character digest.
        // Any other key has an empty list and falls through to the checks below.
        if (SummaryKeys(key) is { Count: > 0 } geo) {
            return FieldsSummary(values, geo, raw);
        }
        // Plain numeric keys keep their readable token.
        if (PictureFrameTemplateDefinition.IsNumber(key)) {
            return NumberToken(values, key, raw);
        }
        // The remaining keys are read by value type: booleans as true or false, enums as their
        // value, and text as itself unless it is empty. An absent wall.use reads as true, the same
        // token an explicit true gives; other absent keys, and unhandled value types, are unknown.
        return values.GetValueOrDefault(key) switch {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
            null => key == "wall.use" ? "true" : EvidenceUnknown,
            _ => EvidenceUnknown
        };
    }

    /// <summary>当前条件 token 列表（按该记录种类的 key 顺序）。</summary>
    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Produces one pair per key of RecordKeys(kind), in that order; SnapshotJson stores this
        // order and RecordHash hashes it.
        return [.. PictureFrameTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official)))];
    }

    /// <summary>
    /// Full 64-character lowercase SHA-256 hex over a fixed prefix that embeds the kind, followed
    /// by the key=token pairs joined by 0x1F. Because the kind is in the prefix, identical
    /// conditions under two record kinds do not share a signature, and the order of the pairs
    /// matters. RecordState recomputes this hash from the saved snapshot rather than from the
    /// current tokens, so it detects edits to the stored snapshot or signature, not changes in the
    /// conditions.
    /// </summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"F25{kind}1|1|" +
            string.Join("\x1f", cond.Select(c => c.Key + '=' + c.Token)))));

    /// <summary>条件快照的 JSON（[key, token] 数组）。</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond) {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so that it flushes into the stream before
        // ToArray; reading the stream inside the block could return incomplete JSON.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream)) {
            writer.WriteStartArray();
            // Each condition becomes a two-element string array, as in
            // [["use","desk"],["ph.w","100"]]; order and any duplicate keys are kept.
            foreach (var (k, t) in cond) {
                writer.WriteStartArray();
                writer.WriteStringValue(k);
                writer.WriteStringValue(t);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>读取链接时保存的条件快照；缺失或无法解析时为 null，不退回当前几何。</summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or non-text cond entry reads as empty and gives null, the same result as a
        // deleted snapshot.
        var text = values.GetValueOrDefault(kind + ".cond") is TemplateTextValue t ? t.Value : "";
        if (text.Length == 0) {
            return null;
        }
        try {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            // The root must be a JSON array.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) {
                return null;
            }
            var result = new List<(string, string)>();
            foreach (var element in document.RootElement.EnumerateArray()) {
                // Every element must be exactly two strings. One bad element rejects the whole
                // snapshot rather than leaving a partial list, and RecordState then reports the
                // snapshot as unreadable.
                if (element.ValueKind != System.Text.Json.JsonValueKind.Array || element.GetArrayLength() != 2
                    || element[0].ValueKind != System.Text.Json.JsonValueKind.String || element[1].ValueKind != System.Text.Json.JsonValueKind.String) {
                    return null;
                }
                result.Add((element[0].GetString()!, element[1].GetString()!));
            }
            return result;
        }
        catch (System.Text.Json.JsonException) {
            // Malformed JSON also yields null. Exception types other than JsonException are not
            // caught here.
            return null;
        }
    }

    /// <summary>当初链接记录时的检查口径编号（ck.lk 的 ckRule=）；缺失/非数字为 null（坏记录）。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        // Only ck.lk is inspected, because the check kind is the one whose link RecordLink gives a
        // ckRule part.
        var summary = values.GetValueOrDefault("ck.lk") is TemplateTextValue t ? t.Value : "";
        // The link summary is split on ASCII semicolons. RecordLink replaces semicolons in the
        // summary text with a full-width comma, so the summary cannot add a fake part. For
        // example, fmt=1;geo=…;n=12;ckRule=1 yields 1.
        foreach (var part in summary.Split(';')) {
            // The first part that has the prefix and whose remainder parses as an invariant
            // integer wins. A part such as ckRule=x is skipped, and the search continues.
            if (part.StartsWith("ckRule=", StringComparison.Ordinal) && int.TryParse(part[7..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) {
                return v;
            }
        }
        // If no such part exists, or ck.lk is empty or missing, the result is null.
        return null;
    }

    /// <summary>记录状态分类：未验证、适用、失效或不完整。</summary>
    public static PictureFrameEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The link summary is read before the status check so that it is returned even for
        // unverified records, for example after RecordUnlink has left it in place.
        var link = values.GetValueOrDefault(kind + ".lk") is TemplateTextValue lt ? lt.Value : "";
        // 只有已链接的检查记录才读当初口径
        var ruleAtLink = kind == "ck" && E(values, "ck.st") == "rec" ? CheckRuleOf(values) : null;
        // E requires kind.st to exist as an enum value. Any status other than rec short-circuits
        // to unverified, with empty lists and no rule.
        if (E(values, kind + ".st") != "rec") {
            return new PictureFrameEvidence(kind, "unverified", [], [], "", link, null);
        }
        // Current tokens use the raw and official inputs given here. A raw entry turns a numeric
        // token into a raw token, which then counts as a change.
        var cond = RecordCurrent(values, facts, kind, raw, official);
        var saved = RecordSnapshot(values, kind);
        // T requires kind.fmt to exist as text, and only the value 1 counts as a readable format.
        var format = T(values, kind + ".fmt");
        var fmtOk = format == "1";
        var broken = "";
        var changes = new List<PictureFrameEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // The conditions of this kind, in registry order. Each must also appear in
        // RecordKeys(kind), because First below looks it up in cond and throws if it is absent.
        var conds = PictureFrameTemplateDefinition.RecordConditions.Where(c => PictureFrameTemplateDefinition.ConditionIn(c, kind)).ToArray();
        // Without a readable snapshot nothing can be compared. The record is marked broken and
        // every currently applicable condition is listed as missing, which yields incomplete and
        // never stale.
        if (saved is null) {
            broken = Phrase("ev.unreadable");
            foreach (var c in conds) {
                if (cond.First(x => x.Key == c.Key).Token == EvidenceNotApplied) {
                    continue;
                }
                missing.Add((c.Key, c.Name, c.Group));
            }
        }
        else {
            // The format is checked before the signature. When the format is not recognised, the
            // hash is not checked at all, and an empty format is printed as a dash.
            if (!fmtOk) {
                broken = Phrase("ev.format", format.Length == 0 ? "—" : format);
            }
            else if (RecordHash(saved, kind) != T(values, kind + ".sig")) {
                // The signature is recomputed from the saved snapshot and compared with kind.sig.
                // A mismatch marks the record broken, but the comparison of conditions still goes
                // on.
                broken = Phrase("ev.hashMismatch");
            }
            // When a snapshot has duplicate keys, the first token wins, as in RecordConditionText.
            var savedByKey = saved.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
            foreach (var c in conds) {
                var t = cond.First(x => x.Key == c.Key).Token;
                if (!savedByKey.TryGetValue(c.Key, out var s)) {
                    // 记录本身缺项：不按当前值补上，显示缺项
                    if (t != EvidenceNotApplied) {
                        missing.Add((c.Key, c.Name, c.Group));
                    }
                    continue;
                }
                // Tokens are compared as exact strings. A saved desk against a current wall, or a
                // saved #na against a value that now applies, records a change from the saved
                // token to the current one.
                if (s != t) {
                    changes.Add(new(c.Key, c.Name, c.Group, s, t));
                }
            }
        }
        // Any change makes the record stale, even when it is also broken or has missing keys;
        // those details are still carried along for RecordWhy.
        if (changes.Count > 0) {
            return new PictureFrameEvidence(kind, "stale", changes, missing, broken, link, ruleAtLink);
        }
        // With no changes, a broken snapshot or any missing key gives incomplete.
        if (broken.Length > 0 || missing.Count > 0) {
            return new PictureFrameEvidence(kind, "incomplete", changes, missing, broken, link, ruleAtLink);
        }
        // Only a readable, correctly signed snapshot that matches every applicable condition is
        // reported as record.
        return new PictureFrameEvidence(kind, "record", [], [], "", link, ruleAtLink);
    }

    /// <summary>条件 token 的显示文字。</summary>
    public static string RecordShow(string key, string token) {
        // A null token is shown with the not-saved phrase.
        if (token == null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        // For geo. and x. keys, whose tokens are signatures or digests, an unknown token shows as
        // no valid geometry; for other keys it shows as not entered.
        if (token == EvidenceUnknown) return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
            ? Phrase("ev.noGeo") : Phrase("ev.unk");
        // A raw token shows its original text in quotes, so #raw:12,5 is displayed as 12,5 inside
        // the quote marks of the raw phrase.
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // Mount identities map to their display names, and an unexpected identity is shown as it
        // is.
        if (key == "x.mount") return token switch { "desk:slot" => Phrase("mount.desk"), "wall:K1+K2" => Phrase("mount.wall"), _ => token };
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)) {
            // 签名很长，只展示前 8 位
            return token.Length > 8 ? token[..8] : token;
        }
        // Booleans show as yes or no. This check comes after the signature branch, so only
        // non-signature keys reach it.
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // 标量数值按 4 位小数显示
        if (PictureFrameTemplateDefinition.IsNumber(key) && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) {
            // Under a numeric key, a token such as 12.34567 shows as 12.3457. A numeric key whose
            // token does not parse falls through unchanged.
            return R(d, 4);
        }
        // Enum-like tokens. use shows its branch name, treating anything except wall as desk. .src
        // and o. keys use a src. or pose. phrase only when one exists, and the material keys
        // translate the value other. Anything else is shown verbatim.
        return key switch {
            "use" => Phrase("use." + (token == "wall" ? "wall" : "desk")),
            _ when key.EndsWith(".src", StringComparison.Ordinal) && Phrases.ContainsKey("src." + token) => Phrase("src." + token),
            _ when key.StartsWith("o.", StringComparison.Ordinal) && Phrases.ContainsKey("pose." + token) => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token
        };
    }

    /// <summary>某块的陈旧原因：固化快照 vs 当前将使用的条件。</summary>
    public static string RecordWhy(PictureFrameEvidence evidence) {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // Changes are grouped by their condition group in first-seen order. Each group becomes one
        // clause listing the name, the saved value and the current value, with both values
        // rendered through RecordShow.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group)) {
            parts.Add(Phrase("ev.group", group.Key, string.Join("、", group.Select(c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        }
        var info = new List<string>();
        // When there are changes, the broken text is left out and any missing keys are appended as
        // a second clause.
        if (parts.Count > 0) {
            var why = Phrase("ev.changes", string.Join("；", parts));
            if (evidence.Missing.Count > 0) {
                why += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(m => m.Name)));
            }
            info.Add(why);
        }
        else {
            // Without changes, the broken reason and the missing list become separate clauses; a
            // clean record gives an empty string.
            if (evidence.Broken.Length > 0) {
                info.Add(evidence.Broken);
            }
            if (evidence.Missing.Count > 0) {
                info.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(m => m.Name))));
            }
        }
        return string.Join("；", info);
    }

    /// <summary>按钮与复核单共用：状态 + 仍然受支持的依据。full=false 只给按钮行。</summary>
    public static string RecordLabel(PictureFrameEvidence evidence, bool full = true) {
        ArgumentNullException.ThrowIfNull(evidence);
        // The phrase key rec.kind.state must exist. The base table provides it for ck, pr, as and
        // ev with the states unverified, record, stale, incomplete and na; any other combination
        // throws in Phrase.
        var label = Phrase("rec." + evidence.Kind + "." + evidence.State);
        // The reason is computed even in short mode, but it is appended, as label (reason), only
        // when full is true and the reason is non-empty.
        var why = RecordWhy(evidence);
        if (full && why.Length > 0) {
            label = Phrase("ev.labelWhy", label, why);
        }
        // For ck records in any state other than unverified or na, a rule other than 1 (including
        // a missing one) appends a rule note. A legacy fixture link with ckRule=0 shows version 0,
        // and a link without ckRule shows not recorded.
        if (evidence.Kind == "ck" && evidence.State is not "unverified" and not "na" && evidence.CheckRule is not 1) {
            label += Phrase("ev.ckRule", evidence.CheckRule?.ToString(CultureInfo.InvariantCulture) ?? Phrase("ev.ckRuleMissing"));
        }
        return label;
    }

    /// <summary>链接记录时要写入的值。kind: 记录种类。</summary>
    static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Key, string Token)> cond, string lk) => new(StringComparer.Ordinal) {
        [kind + ".st"] = new TemplateEnumValue("rec"),
        [kind + ".fmt"] = new TemplateTextValue("1"),
        [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
        [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
        [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk)
    };

    /// <summary>按当前条件链接记录；几何事实无效或仍有待处理原文时返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "") {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Linking is refused when the facts are invalid or any raw input is pending, so a snapshot
        // never records unparsed text as a condition.
        if (!facts.Valid || (raw is not null && raw.Count > 0)) {
            return null;
        }
        // raw is known to be empty at this point, so null is passed in its place.
        var cond = RecordCurrent(values, facts, kind, null, official);
        // Shortens a token for the summary. Special tokens starting with # and tokens of up to 16
        // characters stay whole; longer tokens keep their first 16 characters; a missing key gives
        // an empty string.
        string Short(string key) {
            var t = cond.FirstOrDefault(g => g.Key == key).Token;
            return t is null || t.Length <= 16 || t.StartsWith('#')
                ? cond.FirstOrDefault(g => g.Key == key).Token ?? ""
                : t[..16];
        }
        // Only the frame geometry token goes into the summary.
        var geo = Short("geo.frame");
        // The summary layout is fmt=1;geo=…;n=count. For ck it continues with ;ckRule=1 and an
        // optional ;sum= part in which semicolons become a full-width comma, so that CheckRuleOf
        // cannot mistake pieces of the summary for parts. The caller's info comes last. For
        // example, a ck link with 20 conditions and no summary or info ends with n=20;ckRule=1.
        var lk = "fmt=1"
               + ";geo=" + geo
               + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
               + (kind == "ck"
                   ? ";ckRule=1"
                   + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "")
                   : "")
               + (info.Length > 0 ? ";" + info : "");
        // LinkPatch writes status rec, format 1, the JSON snapshot, its signature, and the link
        // summary cut to 1600 characters; the caller applies the patch.
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>仅人工测试夹具：去掉旧记录缺失的 key、格式记为 0 的旧式记录。</summary>
    public static Dictionary<string, TemplateParameterValue> LegacyRecordFixture(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameRecordFacts facts, string kind) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Takes the current conditions minus the keys listed in LegacyMissingKeys, so those keys
        // are absent from the snapshot.
        var cond = RecordCurrent(values, facts, kind).Where(c => !PictureFrameTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        // The link summary is marked fmt=0, with ckRule=0 for ck, and is tagged as a fixture.
        var patch = LinkPatch(kind, cond, $"fmt=0;n={cond.Count.ToString(CultureInfo.InvariantCulture)}" + (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        // The format is overwritten to 0 after LinkPatch. RecordState then reports an unrecognised
        // format, skips the hash check, and lists the removed keys that currently apply as
        // missing. The result is incomplete unless some condition has changed since, and
        // RecordLabel adds the rule-0 note for ck.
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>失效/不完整的记录按当前条件重新链接，并把旧状态、链接摘要与原因写进 .prev。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "") {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The state is taken from the values before relinking; it drives both the guard below and
        // the reason saved in .prev.
        var state = RecordState(values, facts, kind, raw, official);
        // Only stale or incomplete records are relinked. null tells the caller that nothing was
        // done.
        if (state.State is "record" or "unverified" or "na") {
            return null;
        }
        // RecordLink may refuse because of invalid facts or pending raw input, and that also
        // returns null.
        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null) {
            return null;
        }
        // The previous state, the old link summary and the reason are joined with |, as in
        // stale|fmt=1;…|reason, then cut to 8000 characters and stored in .prev alongside the new
        // link fields.
        var why = state.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(state);
        patch[kind + ".prev"] = new TemplateTextValue(why.Length > 8000 ? why[..8000] : why);
        return patch;
    }

    /// <summary>
    /// Resets only the status, to none. The snapshot, signature and link summary remain, so
    /// RecordState reports unverified while still returning the old link text.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) => new(StringComparer.Ordinal) {
        [kind + ".st"] = new TemplateEnumValue("none")
    };

    /// <summary>复制时清掉所有记录与迁移日志——复制不继承历史记录。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy() {
        // id.log is emptied, so the copy starts with no migration history.
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue("") };
        // For every evidence kind, the status is set to none and each hidden suffix field is
        // blanked. Applying this patch over copied values with Apply clears the record fields it
        // names.
        foreach (var kind in PictureFrameTemplateDefinition.EvidenceKinds) {
            result[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in PictureFrameTemplateDefinition.RecordHiddenSuffixes) {
                result[kind + "." + suffix] = new TemplateTextValue("");
            }
        }
        return result;
    }

    /// <summary>条件链接时固化的各簇条件（key + 链接时的 token），供详情显示。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind) {
        ArgumentNullException.ThrowIfNull(values);
        // When there is no readable snapshot, a fixed phrase is returned.
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) {
            return Phrase("ev.noSnapshot");
        }
        // For duplicate keys the first token wins, as in RecordState.
        var saved = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
        var count = 0;
        var groups = new List<(string Name, List<string> Items)>();
        foreach (var c in PictureFrameTemplateDefinition.RecordConditions.Where(c => PictureFrameTemplateDefinition.ConditionIn(c, kind))) {
            if (!saved.TryGetValue(c.Key, out var s)) {
                continue;
            }
            // The count covers every condition of this kind present in the snapshot, including
            // those filtered out of the text below.
            count++;
            // Not shown: conditions saved as not applicable, the record's own fields (keys that
            // start with an evidence kind), and the .use and .src switches.
            if (s == EvidenceNotApplied || PictureFrameTemplateDefinition.EvidenceKinds.Any(k => c.Key.StartsWith(k + ".", StringComparison.Ordinal))
                || c.Key.EndsWith(".use", StringComparison.Ordinal) || c.Key.EndsWith(".src", StringComparison.Ordinal)) {
                continue;
            }
            // Groups keep their first-seen order. The tuple is copied, but its list is shared, so
            // items added to at.Items after groups.Add still land in the stored group.
            var at = groups.FirstOrDefault(x => x.Name == c.Group);
            if (at.Items is null) {
                at = (c.Group, new List<string>());
                groups.Add(at);
            }
            at.Items.Add(c.Name + " " + RecordShow(c.Key, s));
        }
        // The output is the count followed by clauses of the form group name value / name value,
        // joined by the full-width semicolon. Phrase passes the integer count through unchanged.
        return Phrase("ev.condText", count, string.Join("；", groups.Select(g => g.Name + " " + string.Join(" / ", g.Items))));
    }

    /// <summary>实例身份的纯决策：只由"打开时读到的规则 + 结构是否有效 + 保存的签名"定。</summary>
    public static PictureFrameIdentityState IdentityDecide(int rule, bool structureValid,
        IReadOnlyDictionary<string, string> saved, Func<int, IReadOnlyDictionary<string, string>?> rebuild) {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // The rule check comes first. An unrecognised rule gives unknown, with the missing-rule
        // reason for 0 or a negative rule and the unknown-rule reason otherwise. The fourth
        // argument is set only when the structure is invalid, and a rebuild under the current rule
        // is attached only when the structure is valid.
        if (!PictureFrameGeometryRules.IsKnown(rule)) return new("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null, structureValid ? rebuild(PictureFrameGeometryRules.Current) : null);
        // A recognised rule with an invalid structure is reported as invalid, with no rebuild.
        if (!structureValid) return new("invalid", rule, "id.why.invalid", true, saved, null, null);
        // Saved signatures must be present, and every one must be a 64-character hex fingerprint.
        // Otherwise the state is unknown, with a current-rule rebuild attached for preview but no
        // rebuild from the recorded rule.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s))) return new("unknown", rule, "id.why.savedMissing", false, saved, null, rebuild(PictureFrameGeometryRules.Current));
        // Rebuilds with the recorded rule. When that rule is already current, the same result is
        // reused as current, which avoids a second rebuild.
        var rebuilt = rebuild(rule);
        var current = rule == PictureFrameGeometryRules.Current ? rebuilt : rebuild(PictureFrameGeometryRules.Current);
        // An exact match is required in both directions. A null rebuild, any saved signature that
        // differs, or any extra rebuilt key gives unknown with the mismatch reason.
        if (rebuilt == null || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) != p.Value) || rebuilt.Keys.Any(k => !saved.ContainsKey(k))) return new("unknown", rule, "id.why.mismatch", false, saved, rebuilt, current);
        // Matching signatures under an older rule mean the geometry is verified but needs
        // migration. For example, rule 1 when the current rule is 2 gives pending, with both
        // results attached.
        if (rule != PictureFrameGeometryRules.Current) return new("pending", rule, "id.why.pending", false, saved, rebuilt, current);
        // A match under the current rule is normal and has no reason key.
        return new("normal", rule, "", false, saved, rebuilt, current);
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case, the length of a SHA-256 hex string. null, or
    /// any other length, fails.
    /// </summary>
    public static bool IsFingerprint(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static PictureFrameVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Member, bool Migration)> members) {
        ArgumentNullException.ThrowIfNull(members);
        var result = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        // For each member role, an existing number m stays m unless that member already needs
        // migration or migration is confirmed; in those cases it becomes m+1. The flag is true
        // only for members moved by the confirmation alone. A role with no number gets (1, 1,
        // false). For example, m=4 with no migration of its own and migration confirmed gives (4,
        // 5, true).
        foreach (var (role, state) in members) result[role] = state.Member is { } m ? (m, state.Migration || migrationConfirmed ? m + 1 : m, migrationConfirmed && !state.Migration) : (1, 1, false);
        // The instance number goes up by one when the parameters changed or migration is
        // confirmed, so 3 becomes 4; otherwise it stays the same.
        return new(instance, parametersChanged || migrationConfirmed ? instance + 1 : instance, result);
    }

    /// <summary>
    /// The first 32 hex characters (128 bits) of the SHA-256 over, separated by |, four parts:
    /// confirm or edit plus Canonical(draft), the saved signatures as key:value in ordinal key
    /// order, the rule, and the instance number. Any change to the draft other than id.log, or to a
    /// signature, the rule or the instance, gives a different token.
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value)) +
            "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture))))[..32];

    /// <summary>读取迁移日志（id.log）；空为合法空日志，结构不对时返回空列表与 false。</summary>
    public static (IReadOnlyList<PictureFrameMigration> Log, bool Ok) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        // Accepts only a JSON number that fits in an Int32. A missing, null, fractional or
        // out-of-range value gives null.
        static int? Int(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
        // Accepts only JSON true or false; anything else gives null.
        static bool? Bool(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        ArgumentNullException.ThrowIfNull(values);
        // A missing or non-text id.log counts as an empty log, which is valid.
        var text = values.GetValueOrDefault("id.log") is TemplateTextValue t ? t.Value : "";
        if (text.Length == 0) {
            return (Array.Empty<PictureFrameMigration>(), true);
        }
        try {
            using var document = JsonDocument.Parse(text);
            // Validation is all-or-nothing. A non-array root, a non-object entry or any missing
            // field discards the whole log and reports false.
            if (document.RootElement.ValueKind != JsonValueKind.Array) {
                return (Array.Empty<PictureFrameMigration>(), false);
            }
            var result = new List<PictureFrameMigration>();
            foreach (var element in document.RootElement.EnumerateArray()) {
                if (element.ValueKind != JsonValueKind.Object) {
                    return (Array.Empty<PictureFrameMigration>(), false);
                }
                // Each entry requires the strings at and how, the integers r1, v0 and v1, and an
                // object m. r0 is read later and may be absent or null.
                if (TextOf(element, "at") is not { } at || TextOf(element, "how") is not { } how
                    || Int(element, "r1") is not { } ruleTo || Int(element, "v0") is not { } instanceFrom || Int(element, "v1") is not { } instanceTo
                    || !element.TryGetProperty("m", out var m) || m.ValueKind != JsonValueKind.Object) {
                    return (Array.Empty<PictureFrameMigration>(), false);
                }
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var property in m.EnumerateObject()) {
                    var member = property.Value;
                    // Each member must be an object with the strings g0 and g1, the boolean same,
                    // and the integers b0 and b1; these become the member tuple stored under the
                    // role name.
                    if (member.ValueKind != JsonValueKind.Object || TextOf(member, "g0") is not { } g0 || TextOf(member, "g1") is not { } g1
                        || Bool(member, "same") is not { } same || Int(member, "b0") is not { } b0 || Int(member, "b1") is not { } b1) {
                        return (Array.Empty<PictureFrameMigration>(), false);
                    }
                    members[property.Name] = (g0, g1, same, b0, b1);
                }
                // The optional r0 is read through Int, so a null written by AppendMigration comes
                // back as null.
                result.Add(new PictureFrameMigration(at, how, Int(element, "r0"), ruleTo, instanceFrom, instanceTo, members));
            }
            return (result, true);
        }
        catch (JsonException) {
            return (Array.Empty<PictureFrameMigration>(), false);
        }
    }

    /// <summary>追加一条迁移记录：最多保留 8 条，超过 8000 字符时从最旧的开始丢弃（至少保留一条）。</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, PictureFrameMigration record) {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // The existing log is read with MigrationLog. An unreadable log comes back empty, so in
        // that case the result holds only the new record. At most the newest 8 entries are kept,
        // so 8 old entries plus 1 new one leave the 8 newest.
        var log = MigrationLog(values).Log.Append(record).TakeLast(8).ToList();
        // Serialises the log; if the JSON exceeds 8000 characters, the oldest entry is dropped and
        // the log serialised again, until it fits or only one entry is left.
        while (true) {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream)) {
                writer.WriteStartArray();
                foreach (var entry in log) {
                    writer.WriteStartObject();
                    writer.WriteString("at", entry.At);
                    writer.WriteString("how", entry.How);
                    // When r0 is absent it is written as an explicit null, which MigrationLog
                    // reads back as null.
                    if (entry.RuleFrom is { } ruleFrom) {
                        writer.WriteNumber("r0", ruleFrom);
                    }
                    else {
                        writer.WriteNull("r0");
                    }
                    writer.WriteNumber("r1", entry.RuleTo);
                    writer.WriteNumber("v0", entry.InstanceFrom);
                    writer.WriteNumber("v1", entry.InstanceTo);
                    writer.WriteStartObject("m");
                    // Members are written in ordinal role order, so the same record always
                    // serialises to the same text.
                    foreach (var (role, (g0, g1, same, b0, b1)) in entry.Members.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                        writer.WriteStartObject(role);
                        writer.WriteString("g0", g0);
                        writer.WriteString("g1", g1);
                        writer.WriteBoolean("same", same);
                        writer.WriteNumber("b0", b0);
                        writer.WriteNumber("b1", b1);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // The writer block has closed at this point, so the stream holds the complete JSON.
            var json = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // Length is measured in UTF-16 characters of the string. A single remaining entry is
            // returned even if it is longer than 8000.
            if (json.Length <= 8000 || log.Count <= 1) {
                return json;
            }
            log.RemoveAt(0);
        }
    }

    public static Dictionary<string, TemplateParameterValue> SwitchedValues(IReadOnlyDictionary<string, TemplateParameterValue> values, string toStyle) {
        ArgumentNullException.ThrowIfNull(values);
        // Only use changes, mapped from the target style through UseOf; every dormant field of the
        // other branch stays in the dictionary.
        return Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) {
            ["use"] = new TemplateEnumValue(PictureFrameTemplateDefinition.UseOf(toStyle))
        });
    }

    /// <summary>
    /// A title built from both style names, as looked up in the definition.
    /// </summary>
    public static string SwitchTitle(string from, string to) =>
        Phrase("switch.title", PictureFrameTemplateDefinition.StyleName(from), PictureFrameTemplateDefinition.StyleName(to));

    /// <summary>切换使用方式时的说明行。</summary>
    public static List<string> SwitchLines(IReadOnlyDictionary<string, TemplateParameterValue> values, string to) {
        ArgumentNullException.ThrowIfNull(values);
        // The branch is judged by the target style, not by the current values.
        var wall = PictureFrameTemplateDefinition.UseOf(to) == "wall";
        // The keyhole spacing is shown only when w.sx is stored as a number value, rounded to one
        // decimal; an integer value or a missing key shows an em dash.
        var spacing = values.GetValueOrDefault("w.sx") is TemplateNumberValue sx ? R(sx.Value, 1) : "\u2014";
        // Five lines in a fixed order: head, base, frame, mount identity and dormant fields. Each
        // line picks its wall or desk wording according to the target.
        return [
            Phrase("switch.head", PictureFrameTemplateDefinition.UseName(Use(values)), PictureFrameTemplateDefinition.UseName(PictureFrameTemplateDefinition.UseOf(to))),
            Phrase(wall ? "switch.baseOut" : "switch.baseIn"),
            wall ? Phrase("switch.frameWall", spacing) : Phrase("switch.frameDesk"),
            Phrase(wall ? "switch.mountWall" : "switch.mountDesk"),
            Phrase(wall ? "switch.dormantWall" : "switch.dormantDesk")
        ];
    }

    /// <summary>开关某个采用项时的说明行（结构开关与参考开关用不同措辞）。</summary>
    public static List<string> UseSwitchLines(string key, bool on) {
        // s.rel and k.same change the geometry and use the structure wording; every other key uses
        // the reference wording.
        var structure = key is "s.rel" or "k.same";
        // The key needs both a useref. name phrase and a .what phrase. These exist for each key in
        // UseSwitchKeys; any other key throws in Phrase.
        var name = Phrase("useref." + key);
        var what = Phrase("useref." + key + ".what");
        // A single line. The on wording says what is rechecked; the off wording says the values
        // stay and what becomes unused or closed.
        return [
            on ? Phrase(structure ? "useref.onStructure" : "useref.onRef", name, what)
               : Phrase(structure ? "useref.offStructure" : "useref.offRef", name, what)
        ];
    }

    /// <summary>
    /// Shared read-only view of all phrases; the first read builds the dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    static Dictionary<string, string> BuildPhrases() {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Dictionary.Add throws on a duplicate key, so a key repeated across the five tables fails
        // on the first use of Phrases.
        foreach (var (key, text) in BasePhrases.Concat(IssuePhrases).Concat(GeometryPhrases).Concat(PathPhrases).Concat(StatusPhrases)) {
            result.Add(key, text);
        }
        // For each issue phrase, a head. entry is added holding its title part. It is skipped when
        // the head is the whole text, is empty, or contains only placeholders: C-PFR-RANGE has the
        // head {0}, which strips to nothing, so it gets no head entry.
        foreach (var (key, text) in IssuePhrases) {
            var head = Head(text);
            if (head != text && head.Length > 0 && System.Text.RegularExpressions.Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0) {
                result["head." + key] = head;
            }
        }
        return result;
    }

    /// <summary>消息的标题部分：括号/引号之外第一个全角冒号或"——"之前的文字；没有则整句。</summary>
    public static string Head(string message) {
        // Tracks bracket and quote depth, so text inside ASCII or full-width parentheses, corner
        // brackets or curly quotes is never split.
        var depth = 0;
        for (var i = 0; i < message.Length; i++) {
            var c = message[i];
            if (c is '(' or '“' or '「' or '（') {
                depth++;
            }
            else if (c is ')' or '”' or '」' or '）') {
                // Depth never goes below zero, so a stray closing mark does not leave later text
                // stuck in a bracketed state.
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0) {
                // At the top level, the first full-width colon or a double em dash ends the head;
                // a single em dash does not. For example, N-PFR-DEF90 splits at the colon after
                // {1}, and its parenthesised part stays inside the head.
                if (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—')) {
                    return message[..i];
                }
            }
        }
        // Without a separator, the whole message is its own head.
        return message;
    }

    /// <summary>按 key 取文案；double 参数按 4 位小数显示。</summary>
    public static string Phrase(string key, params object[] args) {
        // An unknown key throws KeyNotFoundException.
        var text = Phrases[key];
        // Without arguments the text is returned unformatted, so placeholders and braces stay
        // literal.
        if (args.Length == 0) {
            return text;
        }
        // Formatting uses the invariant culture. Double arguments become four-decimal strings
        // through R, so 0.123456 becomes 0.1235, while integers and strings are passed through as
        // they are.
        return string.Format(CultureInfo.InvariantCulture, text, args.Select(a => a is double d ? (object)R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// The switch keys that UseSwitchLines can describe; each one has both useref. phrases.
    /// </summary>
    public static IReadOnlyList<string> UseSwitchKeys { get; } = ["pm.use", "sv.use", "hw.use", "ws.use", "wall.use", "dk.use", "cg.use", "s.rel", "k.same"];

    /// <summary>
    /// Base phrase table: field errors, names, record labels, identity reasons, and fix and
    /// suggestion texts. Phrase fills the {n} placeholders, and keys must be unique across all the
    /// phrase tables.
    /// </summary>
    static readonly (string Key, string Text)[] BasePhrases = [
        ("field.required", "请输入数值（必填）"),
        ("field.format", "格式错误：「{0}」不是数字（原文保留，不改成 0 或旧值）"),
        ("field.range", "超出本轮候选支持域 {0}…{1} {2}（原值保留，不夹成合法值）"),
        ("use.desk", "桌面"),
        ("use.wall", "壁挂"),
        ("pair", "{0} ↔ {1}"),
        ("st.itemSep", "，"),
        ("style.D", "桌面插片相框"),
        ("style.W", "壁挂插片相框"),
        ("role.frame", "前框"),
        ("role.back", "背板"),
        ("role.keep", "封条"),
        ("role.base", "底座"),
        ("src.demo", "示例"),
        ("src.meas", "用户实测"),
        ("src.unk", "未知"),
        ("src.unrec", "来源未记录／待确认"),
        ("foot.full", "整面着地"),
        ("foot.two", "前后两条支脚"),
        ("pose.stand", "底边贴床（竖立打印）"),
        ("pose.front", "正面贴床"),
        ("pose.flat", "前面贴床（凸筋朝上）"),
        ("pose.top", "顶面贴床（舌片朝上）"),
        ("pose.bottom", "底面贴床"),
        ("pose.stand.sup", "前框竖立：窗口上沿是一段跨桥（跨度＝窗口宽，打印质量待切片与实物确认）；空区与导轨都朝上开口，无封闭悬空腔；螺母槽是 1.9 mm 高的横向窄槽（短跨桥）"),
        ("pose.front.sup", "前表面贴床（外观面最平整）；后唇与后侧筋在导轨上方水平悬空，可能需要支撑且支撑难以取出——由切片与实物决定，不预填“免支撑”"),
        ("pose.flat.sup", "背板平放；推板凸筋竖直向上生长，无悬垂"),
        ("pose.top.sup", "封条倒置：顶面贴床，舌片向上生长，无悬垂；螺钉孔为竖直通孔"),
        ("pose.bottom.sup", "底座按使用方向放置：倾斜槽的前壁为 12° 级的倒斜面（小于 45°），通常无需支撑——由切片确认"),
        ("device.name", "当前机型 · 名义 {0}×{1}×{2}"),
        ("mount.desk", "底座插槽（desk:slot）"),
        ("mount.wall", "两个挂孔（wall:K1＋wall:K2）"),
        ("corner.0", "左下"),
        ("corner.1", "右下"),
        ("corner.2", "右上"),
        ("corner.3", "左上"),
        ("dim.w", "宽"),
        ("dim.h", "高"),
        ("dim.t", "厚"),
        ("switch.title", "切换使用方式：{0} → {1}"),
        ("switch.head", "使用方式：{0} → {1}（同一模板的两个使用分支；照片上插、背板导轨与封条结构不变）"),
        ("switch.baseOut", "底座：退出当前装配并在完成时明确移除（编号退役、不复用；撤销则恢复原底座身份）；隐藏后不会悄悄输出"),
        ("switch.baseIn", "底座：完成时作为新成员创建（新编号）；若本次编辑开始时已有底座，则沿用原编号"),
        ("switch.frameWall", "前框：后侧筋上增加两个葫芦挂孔（安装点 wall:K1、wall:K2，中心距 {0}，固定不随外形重排）——前框几何签名改变"),
        ("switch.frameDesk", "前框：去掉两个挂孔，恢复底座插槽安装点 desk:slot——前框几何签名改变"),
        ("switch.mountWall", "安装点身份：desk:slot → wall:K1＋wall:K2——不同语义，不按显示名互相绑定；按安装点记录的实物使用记录将失效（原记录保留）"),
        ("switch.mountDesk", "安装点身份：wall:K1＋wall:K2 → desk:slot——不同语义，不按显示名互相绑定；按安装点记录的实物使用记录将失效（原记录保留）"),
        ("switch.dormantWall", "休眠保留：底座参数（倾角、槽深、间隙、壁厚）、桌面凸起与重心参考原值保留，切回时恢复并重新校验"),
        ("switch.dormantDesk", "休眠保留：挂孔参数与墙面螺钉参考原值保留，切回时恢复并重新校验"),
        ("switch.envelope", "正常装配外形：{0} → {1}；打印成员 {2} → {3} 件"),
        ("switch.dormantInput", "休眠字段中仍有待处理输入：{0}（不被静默清掉）"),
        ("switch.todo", "切换后需处理：{0}"),
        ("switch.okWall", "切换后几何可生成；墙面螺钉与挂装检查按壁挂分支重新求值（检查结论以切换后的读数为准）"),
        ("switch.okDesk", "切换后几何可生成；底座插槽与着地检查按桌面分支重新求值（检查结论以切换后的读数为准）"),
        ("useref.pm.use", "照片实测参考"),
        ("useref.pm.use.what", "实物照片的平面、角部、叠层与压边检查"),
        ("useref.sv.use", "保护片"),
        ("useref.sv.use.what", "保护片叠层与保持（采用后与照片共用照片空区）"),
        ("useref.hw.use", "紧固件参考"),
        ("useref.hw.use.what", "螺钉、螺母配合与接合"),
        ("useref.ws.use", "墙面螺钉参考"),
        ("useref.ws.use.what", "挂装、头下空间与贴墙"),
        ("useref.wall.use", "墙面参考"),
        ("useref.wall.use.what", "贴墙与撞墙"),
        ("useref.dk.use", "桌面凸起参考"),
        ("useref.dk.use.what", "底座着地"),
        ("useref.cg.use", "已知重心"),
        ("useref.cg.use.what", "静态倾倒判断"),
        ("useref.s.rel", "角部避空"),
        ("useref.s.rel.what", "照片空区下角（几何会改变）"),
        ("useref.k.same", "四边相同压边"),
        ("useref.k.same.what", "窗口（几何会改变）"),
        ("useref.onRef", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
        ("useref.onStructure", "重新开启{0}：{1}立即重新检查（原值原样保留）"),
        ("useref.offRef", "{0}原值保留；{1}变为“未采用”（不是通过）；相关记录按条件重新判断（不自动重新链接）"),
        ("useref.offStructure", "{0}原值保留；{1}变为“关闭”；相关记录按条件重新判断（不自动重新链接）"),
        ("ev.na", "不适用／未采用"),
        ("ev.unk", "未输入"),
        ("ev.noGeo", "无有效几何"),
        ("ev.lkEmpty", "未知（留空）"),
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
        ("recName.as", "实物装配／换片记录"),
        ("recName.ev", "实物使用记录"),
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
        ("rec.as.unverified", "无实物装配／换片记录"),
        ("rec.as.record", "装配／换片记录适用于当前条件"),
        ("rec.as.stale", "装配／换片记录已失效／不适用于当前条件"),
        ("rec.as.incomplete", "装配／换片记录历史条件不完整／待确认"),
        ("rec.as.na", "不适用"),
        ("rec.ev.unverified", "待实物验证（无使用记录）"),
        ("rec.ev.record", "已链接使用记录（适用于当前条件）"),
        ("rec.ev.stale", "使用记录已失效／不适用于当前条件"),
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
        ("Fix.rc0", "空区下角圆角改为 0（直角，让开直角照片）"),
        ("Fix.rc0.2", "空区下角圆角改为 0"),
        ("Fix.relOn", "开启角部避空（半径 {0}，与圆角相同）"),
        ("Fix.rr", "角部避空半径改为 {0}"),
        ("Fix.outerR", "外圆角改为 {0}"),
        ("Fix.mask2", "统一压边改为 2"),
        ("Fix.windowR", "窗口圆角改为 {0}"),
        ("Fix.holeSd", "螺钉孔径改为 {0}（杆径＋0.4）"),
        ("Fix.cbOff", "取消沉孔（螺钉头压在封条顶面）"),
        ("Fix.cbOff.2", "取消沉孔"),
        ("Fix.nutRot", "螺母槽宽改为 {0}（介于对边与对角之间，防转）"),
        ("Fix.keyCentre", "两挂孔中心距改为 {0}（侧筋中线；安装点改变须你确认，不自动重排）"),
        ("Fix.slotW", "窄槽宽改为 {0}（介于杆径与头径之间）"),
        ("Fix.foot6", "支脚宽改为 6"),
        ("Fix.footFull", "底面改为整面着地"),
        ("Fix.suggest", "按当前实测照片生成建议尺寸（先列出改变的设计值）"),
        ("Fix.unusePm", "明确不采用照片实测（原值保留；不是通过）"),
        ("fix.verified", "已按完整组合复核"),
        ("fix.rest", "已消除此项；仍有 {0} 项需另处理"),
        ("fix.newNotes", "；新增提示：{0}"),
        ("sug.none", "没有可用的实测照片（未采用、来源未知或宽高厚不全）：不生成建议"),
        ("sug.w", "设计照片宽 {0} → {1}（＝实测）"),
        ("sug.h", "设计照片高 {0} → {1}（＝实测）"),
        ("sug.t", "设计照片厚 {0} → {1}（＝实测）"),
        ("sug.depth", "照片容纳深度 {0} → {1}（叠层＋轴向余量 0.3）"),
        ("sug.same", "设计照片已与实测一致：无需改动"),
        ("sug.derived", "派生：窗口 {0} → {1}；照片空区 {2} → {3}；前框外轮廓 {4} → {5}（背板、封条、底座随之改变）"),
        ("sug.derived.2", "派生：窗口 {0} → {1}；照片空区 {2} → {3}；前框外轮廓 {4} → {5}（背板、封条随之改变）"),
        ("sug.todo", "应用后仍需处理：{0}"),
        ("sug.ok", "应用后几何与适配检查可通过（仍需实物验证）")
    ];

    /// <summary>
    /// BuildPhrases reads the phrase tables only on the first Value read, after all static fields,
    /// including the tables declared below this one, have been initialised. Lazy with a factory
    /// runs the factory once.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases);

    /// <summary>
    /// Issue messages keyed by issue code. Variants with a .2 or .3 suffix carry a different set of
    /// placeholders, and BuildPhrases derives a head. entry for each message whose title part
    /// qualifies.
    /// </summary>
    static readonly (string Key, string Text)[] IssuePhrases = [
        ("C-PFR-TPL-UNKNOWN", "不是 F25 完整相框参数"),
        ("C-PFR-GEO-RULE", "生成规则 {0} 无法识别：不按当前规则替身生成"),
        ("C-PFR-RANGE", "{0}：{1}"),
        ("N-PFR-DORMANT", "休眠字段有待处理输入（不影响本次生成与检查；重新启用时需要修正）：{0}"),
        ("N-PFR-FIXTURE", "人工测试夹具：{0}——只用于测试，不是预设，也不是用户功能"),
        ("C-PFR-OUTER-R", "外轮廓圆角 {0} 大于外轮廓短边的一半 {1}：轮廓不成立（不自动改小）"),
        ("C-PFR-WINDOW-NONE", "压边过大：窗口 {0}×{1} 不成立（照片 {2}×{3} 减去两侧压边）"),
        ("C-PFR-WINDOW-R", "窗口圆角 {0} 大于窗口短边的一半 {1}：窗口轮廓不成立"),
        ("C-PFR-WINDOW-OUT", "窗口超出或贴近前框外轮廓（负压边过大）：前唇不成环"),
        ("C-PFR-WINDOW-OUT.2", "窗口角到外圆角轮廓只剩 {0}（外圆角 R{1}，本模板候选最小 {2}）：前唇角部不成环"),
        ("C-PFR-POCKET-NONE", "照片空区不成立（间隙为负且超过照片尺寸）"),
        ("C-PFR-WALL-BREAK", "导轨保持区（导轨底到舌片下沿）到实际外轮廓最小 {0}（侧壁 {1}、底壁 {2}；外圆角 R{3} 处只剩 {4}）：导轨越出前框外轮廓——外圆角切进导轨（照片与背板在此没有侧边约束）"),
        ("C-PFR-WALL-BREAK.2", "导轨保持区（导轨底到舌片下沿）到实际外轮廓最小 {0}（侧壁 {1}、底壁 {2}）：导轨越出前框外轮廓——外伸不足以容纳照片空区与导轨"),
        ("C-PFR-WALL-THIN", "导轨保持区（导轨底到舌片下沿）到实际外轮廓最小 {0}（侧壁 {1}、底壁 {2}；外圆角 R{3} 处只剩 {4}）小于本模板候选最小壁厚 {5}：外框不成立（不自动加大外伸或改小圆角）"),
        ("C-PFR-WALL-THIN.2", "导轨保持区（导轨底到舌片下沿）到实际外轮廓最小 {0}（侧壁 {1}、底壁 {2}）小于本模板候选最小壁厚 {3}：外框不成立（不自动加大外伸或改小圆角）"),
        ("C-PFR-SHOULDER-NONE", "承托肩宽为 {0}：导轨不比照片空区宽，背板会压进照片空区——照片空区深度不再由前框决定（不能把背板算进照片空区）"),
        ("C-PFR-BACK-NONE", "背板尺寸不成立（{0}×{1}）"),
        ("C-PFR-REAR-CLOSED", "后唇咬合量过大：后唇开口宽 {0} 不成立——推板凸筋无处露出、背板无法从背面推出"),
        ("C-PFR-RAIL-WIDE", "后侧筋宽 {0} 超过半个外框宽：左右侧筋重叠"),
        ("N-PFR-RAIL-OVER-OPEN", "后侧筋内侧 x＝±{0} 伸进后唇开口（开口半宽 {1}）：筋前面在开口上方悬空一段（推板凸筋通道另查）"),
        ("C-PFR-TONGUE-NONE", "封条舌片不成立（照片空区部分厚 {0}、导轨部分厚 {1}）：照片或背板上方没有挡块，入口不能关闭"),
        ("C-PFR-TONGUE-SHORT", "照片空区上沿 y＝{0} 不低于前框顶面 {1}：没有舌片位置"),
        ("C-PFR-FAST-BREAK", "螺母槽或螺钉孔越出后侧筋／破入导轨或外轮廓（最小壁厚 {0}）：该处没有约束螺母、承受拧紧力的实体材料"),
        ("C-PFR-FAST-BREAK.2", "螺母槽或螺钉孔越出后侧筋／破入导轨或外轮廓（最小壁厚 {0}；外圆角 R{1} 切到后侧筋上端：螺母槽到实际外轮廓 {2}、孔到轮廓 {3}）：该处没有约束螺母、承受拧紧力的实体材料"),
        ("C-PFR-FAST-THIN", "螺母槽或螺钉孔周围最小壁厚 {0} 小于本模板候选 {1}（螺母槽 {2}、孔 {3}）"),
        ("C-PFR-FAST-THIN.2", "螺母槽或螺钉孔周围最小壁厚 {0} 小于本模板候选 {1}（螺母槽 {2}、孔 {3}；外圆角 R{4} 切到后侧筋上端：螺母槽到实际外轮廓 {5}、孔到轮廓 {6}）"),
        ("C-PFR-NUT-TOP", "螺母槽上方到实际前框顶面只剩 {0}（＜{1}）：拧紧时螺母顶面没有可靠承压材料"),
        ("C-PFR-NUT-TOP.2", "螺母槽上方到实际前框顶面只剩 {0}（＜{1}；外圆角 R{2} 使槽外侧边处顶面降到 y＝{3}）：拧紧时螺母顶面没有可靠承压材料"),
        ("N-PFR-KEEP-SEAT", "封条座：前框顶面平直段只到 |x|≤{0}，螺钉孔口外缘 x＝{1} 在外圆角上，孔口处顶面低 {2}——拧紧时封条在此悬空受弯（本模板候选判断，以实物为准）"),
        ("C-PFR-HOLE-SHORT", "螺钉孔深 {0} 没有穿过螺母槽（孔底 y＝{1}，槽底 y＝{2}）：螺钉到不了螺母"),
        ("C-PFR-KEY-OUT", "挂孔（入口 ⌀{0}、头部空区宽 {1}）在 x＝±{2} 越出后侧筋或撞到螺母槽／螺钉孔（最小壁厚 {3}）——安装点位置固定，外形改变时不静默重排"),
        ("C-PFR-KEY-THIN", "挂孔周围最小壁厚 {0} 小于本模板候选 {1}"),
        ("C-PFR-KEY-DEEP", "挂耳板厚 {0} ＋ 头部容纳深度 {1} 超过后侧筋深 {2}：头部空区破入前框本体"),
        ("C-PFR-KEY-POCKET-W", "头部容纳宽 {0} 不大于窄槽宽 {1}：螺钉头在空区里没有落座面"),
        ("C-PFR-FOOT-LINE", "支脚宽为 0：前后支脚只剩边线接触（面积为零）——不能按整块底面计接触"),
        ("C-PFR-FOOT-WIDE", "两条支脚宽 {0}×2 超过底座深 {1}"),
        ("C-PFR-BASE-FLOOR", "支脚之间底面上抬 {0}：槽底最低处只剩 {1}（＜{2}）"),
        ("N-PFR-THIN-LIP", "前唇厚 {0} 小于 {1}（本模板候选）：易断；以实物为准"),
        ("N-PFR-THIN-BACK", "背板厚 {0} 小于 {1}（本模板候选）：易弯"),
        ("C-PFR-MESH-OPEN", "{0}网格不闭合（{1} 条未成对边）"),
        ("C-PFR-DISCONNECTED", "{0}不是一个连续实体（{1} 个分量）"),
        ("C-PFR-MESH-INVALID", "{0}网格面不合法（{1}）"),
        ("N-PFR-DEF90", "正常装配 {0} mm（或某个打印件）超过默认推荐 {1}：合法自定义照常建模、完成、保存与普通导出；不缩照片、不截断、不缩放；当前设备资格按各件本次输出姿态另判"),
        ("C-PFR-PHOTO-FIT", "设计照片 {0}×{1} 装不进照片空区 {2}×{3}（单边间隙 {4}／{5}）"),
        ("C-PFR-PHOTO-CORNER", "设计照片下角在空区下角圆角 R{0} 处落不到底止挡：落到底（居中）时角点距圆角圆心 {1} ＞ R，侵入 {2}；中置时距圆心 {3}——不能只按长宽判可装；不自动剪照片角"),
        ("C-PFR-PHOTO-CORNER.2", "设计照片下角在空区下角圆角 R{0} 处落不到底止挡：落到底（居中）时角点距圆角圆心 {1} ＞ R，侵入 {2}；中置时距圆心 {3}，也侵入 {4}——不能只按长宽判可装；不自动剪照片角"),
        ("C-PFR-PHOTO-CORNER.3", "角部避空半径 {0} 小于下角圆角 {1}：避空没有完全让开圆角材料"),
        ("N-PFR-PHOTO-CORNER-TOUCH", "设计照片下角与空区圆角名义接触"),
        ("C-PFR-STACK-DEEP", "照片空区深度不足：{0}，穿透 {1}（叠层按实际厚度计；背板在独立导轨里，不计入照片空区）——不按纸张可压缩解释"),
        ("N-PFR-STACK-TOUCH", "照片空区深度与叠层厚度相等（名义接触）：照片被夹紧，柔性照片的实际装入待实物验证"),
        ("C-PFR-PM-FIT", "实测照片 {0}×{1} 装不进照片空区（单边间隙 {2}／{3}）：已采用的实测条件下确定冲突"),
        ("N-PFR-PM-FIT-UNK", "实测照片与照片空区的间隙落在测量偏差 ±{0} 内：未确认"),
        ("C-PFR-PM-CORNER", "实测照片下角在空区下角圆角处落不到底止挡（落到底时侵入 {0}）"),
        ("C-PFR-PM-STACK", "照片空区深度不足以装下实测照片与保护片：{0}，穿透 {1}"),
        ("C-PFR-PM-STACK.2", "照片空区深度不足以装下实测照片：{0}，穿透 {1}"),
        ("N-PFR-PM-STACK-TOUCH", "实测叠层与照片容纳深度相等（名义接触）"),
        ("N-PFR-PM-STACK-UNK", "实测叠层与容纳深度之差落在测量偏差内：未确认"),
        ("N-PFR-PM-PART", "实测照片已采用，但 {0} 未知：相关检查未确认（不用设计值或休眠旧值代替）"),
        ("N-PFR-PM-UNKNOWN", "实测照片已采用但来源为{0}：实物照片适配未确认（旧值休眠，不当已知）"),
        ("N-PFR-SV-UNKNOWN", "保护片已采用，但来源为{0}：保护片平面适配与保持未确认"),
        ("N-PFR-SV-UNKNOWN.2", "保护片已采用，但外形未知：保护片平面适配与保持未确认"),
        ("C-PFR-SV-FIT", "保护片 {0}×{1} 装不进照片空区"),
        ("N-PFR-SV-THK", "保护片厚度未知：照片空区叠层未确认"),
        ("C-PFR-BACK-LAT", "背板宽大于导轨宽（单边 {0}）：装不进"),
        ("N-PFR-BACK-LAT-TOUCH", "背板与导轨侧壁名义接触（单边 0）：不保证打印后能滑入"),
        ("C-PFR-BACK-AX", "背板厚大于导轨深（余量 {0}）：装不进"),
        ("N-PFR-BACK-AX-TOUCH", "背板厚与导轨深相等（名义接触）"),
        ("C-PFR-BACK-TOP", "背板装到底后上沿高出舌片下沿 {0}：封条装不下"),
        ("C-PFR-RIB-OFF", "推板凸筋超出背板范围（y {0}…{1}，背板 {2}…{3}）"),
        ("C-PFR-RIB-WIDE", "推板凸筋比后唇开口宽（单边 {0}）：背板装不进也推不出"),
        ("N-PFR-RIB-TOUCH", "推板凸筋与后唇开口侧边名义接触（滑动全程贴边）"),
        ("C-PFR-RIB-LOW", "推板凸筋下沿 y＝{0} 低于后唇开口下沿 {1}：装到底时凸筋压在后唇上"),
        ("N-PFR-RIB-FINGER", "推板凸筋下方只有 {0} 的开口（本模板候选 ≥ {1}，供指尖向上推）：抓取可能困难——以实物为准"),
        ("N-PFR-RIB-OUT", "推板凸筋向后超出前框后表面 {0}（背板推到后唇时）：桌面插槽与贴墙按实际凸起另查"),
        ("C-PFR-MASK-NONE", "{0}最小压边 {1}（窗口在最不利位置露出照片边——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("C-PFR-MASK-NONE.2", "{0}最小压边 {1}（零宽覆盖——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("C-PFR-PM-MASK-NONE", "{0}最小压边 {1}（窗口在最不利位置露出照片边——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("C-PFR-PM-MASK-NONE.2", "{0}最小压边 {1}（零宽覆盖——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("C-PFR-SV-MASK-NONE", "{0}最小压边 {1}（窗口在最不利位置露出照片边——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("C-PFR-SV-MASK-NONE.2", "{0}最小压边 {1}（零宽覆盖——{2}）：前唇不能挡住照片，不能宣称保持（不以“待实物验证”掩盖）"),
        ("N-PFR-MASK-LOW", "{0}最小压边 {1} 小于本模板候选 {2}：柔性照片可能从窗口边翘出（待实物验证）"),
        ("N-PFR-PM-MASK-LOW", "{0}最小压边 {1} 小于本模板候选 {2}：柔性照片可能从窗口边翘出（待实物验证）"),
        ("N-PFR-SV-MASK-LOW", "{0}最小压边 {1} 小于本模板候选 {2}：柔性照片可能从窗口边翘出（待实物验证）"),
        ("N-PFR-MASK-LOW-UNK", "{0}最小压边落在测量偏差内：未确认"),
        ("N-PFR-PM-MASK-LOW-UNK", "{0}最小压边落在测量偏差内：未确认"),
        ("N-PFR-SV-MASK-LOW-UNK", "{0}最小压边落在测量偏差内：未确认"),
        ("C-PFR-SHOULDER-LOW", "背板在最不利横向位置时与承托肩的单边覆盖 {0}（＝肩宽 {1} − 2×导轨间隙 {2}）：背板可从一侧压进照片空区"),
        ("N-PFR-SHOULDER-THIN", "背板与承托肩最小单边覆盖 {0} 小于本模板候选 {1}"),
        ("C-PFR-REAR-LOW", "后唇对背板的最小咬合 {0}：背板可从背面脱出"),
        ("N-PFR-REAR-THIN", "后唇对背板最小咬合 {0} 小于本模板候选 {1}"),
        ("C-PFR-TONGUE-FIT", "封条舌片比照片空区／导轨宽（单边 {0}）：封条装不下"),
        ("N-PFR-TONGUE-TOUCH", "封条舌片与空区侧壁名义接触（单边 0）"),
        ("C-PFR-HW-SHANK", "螺钉杆 ⌀{0} 大于通孔 ⌀{1}：穿不过封条与侧筋"),
        ("C-PFR-HW-HEAD", "螺钉头 ⌀{0} 不大于通孔 ⌀{1}：头部会穿过封条，没有落座面"),
        ("C-PFR-HW-CB", "螺钉头比沉孔大（单边 {0}）：头部进不了沉孔"),
        ("C-PFR-HW-NUT-W", "螺母对边 {0} 大于螺母槽宽 {1}：螺母推不进"),
        ("C-PFR-HW-NUT-H", "螺母厚 {0} 大于螺母槽高 {1}"),
        ("C-PFR-HW-NUT-D", "螺母对角 {0} 过大：居中时角部顶到螺母槽前端（{1}）"),
        ("C-PFR-HW-NUT-ROT", "螺母槽宽 {0} 不小于螺母对角 {1}：螺母能在槽里转动，拧不紧"),
        ("C-PFR-HW-ENGAGE", "螺钉头下 {0} 只接合螺母 {1}／{2}（末端 y＝{3}，螺母底 y＝{4}）：有效接合不足，不能叫拧紧完成"),
        ("N-PFR-HW-TAIL", "螺钉穿出螺母只 {0}（本模板候选 ≥ {1}）"),
        ("C-PFR-HW-BOTTOM", "螺钉末端低于孔底 {0}：顶到底，拧不到位（孔深 {1}）"),
        ("C-PFR-HW-TOOL", "螺丝刀杆 ⌀{0} 进不了沉孔 ⌀{1}：工具不可接近螺钉，封条拆不下（换片受阻）"),
        ("N-PFR-HW-PART", "紧固件参考部分数据未知：{0}——相关配合未确认（名义规格名不自动补齐）"),
        ("C-PFR-GUARD-OPEN", "封条装好时{0}仍能向上抽出：入口没有被封条约束"),
        ("C-PFR-PATH-HIT", "{0}：{1}——{2}：正确流程本身受阻，不能用最后一帧看起来到位放行"),
        ("C-PFR-PATH-HIT.2", "{0}：{1}——{2} 等 {3} 处：正确流程本身受阻，不能用最后一帧看起来到位放行"),
        ("N-PFR-PATH-TOUCH", "{0}：{1} ↔ {2} 名义接触（零间隙）——不保证打印后能顺畅移动"),
        ("N-PFR-PATH-UNK", "{0}：{1} 在{2}内可能干涉——未确认（不阻止完成，也不保证装得进）"),
        ("N-PFR-PATH-UNK.2", "{0}：{1} 在{2}内可能接触——未确认（不阻止完成，也不保证装得进）"),
        ("C-PFR-DESK-SLOT", "插入截面比底座槽厚（单边 {0}）：插不进"),
        ("N-PFR-DESK-SLOT-TOUCH", "插入截面与槽前后壁名义接触（单边 0）"),
        ("C-PFR-DESK-END", "前框宽于底座槽长（单边 {0}）"),
        ("N-PFR-DESK-BUMP-UNK", "桌面凸起参考已采用但数据无效或未知：着地情况未确认"),
        ("N-PFR-DESK-LIFT", "桌面凸起（高 {0}）在底座下方：底座前侧抬起约 {1}°——实际只剩后底边与凸起边缘两条线接触（面积为零，不按整块底面计）"),
        ("N-PFR-DESK-LIFT.2", "桌面凸起（高 {0}）在底座下方：底座后侧抬起约 {1}°——实际只剩前底边与凸起边缘两条线接触（面积为零，不按整块底面计）"),
        ("C-PFR-CG-OUT", "已知重心投影在支撑范围之外 {0}：按这一静态模型会倾倒（已采用的重心条件下确定失败）"),
        ("N-PFR-CG-EDGE", "已知重心投影正好落在支撑边线上（临界）：静态模型下处于倾倒临界"),
        ("N-PFR-WS-UNKNOWN", "{0}"),
        ("C-PFR-W-SPACING", "墙面螺钉中心距与挂孔中心距相差过大：杆部进不了窄槽（{0}）"),
        ("N-PFR-W-SPACING-UNK", "{0}：落在测量偏差内，未确认"),
        ("N-PFR-W-SPACING-TOUCH", "{0}：名义接触（零间隙）"),
        ("C-PFR-W-ENTRY", "螺钉头过不了大入口（{0}）"),
        ("N-PFR-W-ENTRY-UNK", "{0}：落在测量偏差内，未确认"),
        ("N-PFR-W-ENTRY-TOUCH", "{0}：名义接触（零间隙）"),
        ("C-PFR-W-RETAIN", "螺钉头 ⌀{0} 不大于窄槽宽 {1}（覆盖 {2}）：头部能从窄槽脱出，挂不住"),
        ("C-PFR-W-UNDER", "头下空间不足：螺钉头压在挂耳板里，滑不进窄槽（{0}）"),
        ("N-PFR-W-UNDER-UNK", "{0}：落在测量偏差内，未确认"),
        ("N-PFR-W-UNDER-TOUCH", "{0}：名义接触（零间隙）"),
        ("C-PFR-W-POCKET", "头部空区不够深：螺钉头顶到空区底，侧筋贴不到墙（{0}）"),
        ("N-PFR-W-POCKET-UNK", "{0}：落在测量偏差内，未确认"),
        ("N-PFR-W-POCKET-TOUCH", "{0}：名义接触（零间隙）"),
        ("C-PFR-W-POCKET-W", "螺钉头比头部空区宽（{0}）"),
        ("N-PFR-W-POCKET-WUNK", "{0}：落在测量偏差内，未确认"),
        ("N-PFR-W-POCKET-WTOUCH", "{0}：名义接触（零间隙）"),
        ("C-PFR-WALL-HIT", "后部凸起撞墙：推板凸筋（背板推到后唇时超出 {0}）——侧筋与挂耳贴不到墙"),
        ("N-PFR-CK-STALE", "软件检查记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PFR-PR-STALE", "实际打印记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PFR-AS-STALE", "实物装配／换片记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PFR-EV-STALE", "实物使用记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-PFR-CK-INCOMPLETE", "软件检查记录：{0}"),
        ("N-PFR-PR-INCOMPLETE", "实际打印记录：{0}"),
        ("N-PFR-AS-INCOMPLETE", "实物装配／换片记录：{0}"),
        ("N-PFR-EV-INCOMPLETE", "实物使用记录：{0}"),
        ("N-PFR-REAL-UNVERIFIED", "实物未验证：照片装入、保持、取出、换片、桌放稳定、壁挂承载与持续使用都没有实物证据；名义接触与软件检查不等于照片不会掉落或相框不会倾倒"),
        ("B-PFR-MESH", "完整相框实体未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。"),
        ("B-PFR-MEMBERS", "完整相框成员不完整或编号重复：每个成员角色须恰有一个有效物品，本次未写入（不过滤空编号了事）。")
    ];

    /// <summary>
    /// Labels for the fit, hold, fastener, desk and wall readings.
    /// </summary>
    static readonly (string Key, string Text)[] GeometryPhrases = [
        ("fx.default", "（空）"),
        ("lab.design", "设计照片"),
        ("lab.pm", "实测照片"),
        ("lab.sv", "保护片"),
        ("cov.mid", "中置"),
        ("cov.xp", "x 正极限"),
        ("cov.xn", "x 负极限"),
        ("cov.yp", "y 正极限"),
        ("cov.yn", "y 负极限"),
        ("cov.rt", "右上对角"),
        ("cov.lt", "左上对角"),
        ("cov.rb", "右下对角"),
        ("cov.lb", "左下对角"),
        ("cov.rot", "转 {0}° · 平移 {1}"),
        ("fit.pw", "{0}宽 {1} ↔ 照片空区宽 {2}"),
        ("fit.ph", "{0}高 {1} ↔ 照片空区高 {2}（底止挡到舌片下沿）"),
        ("fit.corner", "{0}下角（落到底止挡）↔ 空区下角圆角 R{1}"),
        ("fit.stack", "{0}厚 {1} ＝ {2} ↔ 照片容纳深度 {3}"),
        ("fit.stackSv", "{0}厚 {1} ＋ 保护片厚 {2} ＝ {3} ↔ 照片容纳深度 {4}"),
        ("fit.stackUnk", "{0}叠层（含已采用但厚度未知的保护片）↔ 照片容纳深度 {1}"),
        ("fit.stackUnkWhy", "保护片已采用但厚度未知：叠层未确认（不按 0 计算）"),
        ("fit.bl", "背板宽 {0} ↔ 导轨宽 {1}（单边）"),
        ("fit.ba", "背板厚 {0} ↔ 导轨深 {1}（总余量）"),
        ("fit.bv", "背板上沿 ↔ 舌片下沿"),
        ("fit.rib", "推板凸筋宽 {0} ↔ 后唇开口宽 {1}（单边）"),
        ("hold.mask", "{0}最小压边"),
        ("hold.shoulder", "背板压在承托肩上（最不利横向位置，单边）"),
        ("hold.rear", "后唇挡住背板（最不利横向位置，单边）"),
        ("hold.rearB", "后唇底边挡住背板（背板上浮到舌片时）"),
        ("hold.tongue", "封条舌片 ↔ 照片空区与导轨侧壁（单边）"),
        ("fast.off", "紧固件参考未采用：螺钉与螺母配合未核对（不是通过）"),
        ("fast.unknown", "紧固件来源为{0}：配合未确认"),
        ("fast.shank", "螺钉杆 ⌀{0} ↔ 通孔 ⌀{1}（径向单边）"),
        ("fast.head", "螺钉头 ⌀{0} 落座宽（头径与孔径之差的一半）"),
        ("fast.cb", "螺钉头 ⌀{0} ↔ 沉孔 ⌀{1}"),
        ("fast.nutW", "螺母对边 {0} ↔ 螺母槽宽 {1}（单边）"),
        ("fast.nutH", "螺母厚 {0} ↔ 螺母槽高 {1}（单边）"),
        ("fast.nutD", "螺母对角 {0} ↔ 槽前端（螺母居中时）"),
        ("fast.nutRotOk", "防转：螺母槽宽 {0} ＜ 螺母对角 {1}"),
        ("fast.nutRotBad", "防转：螺母槽宽 {0} ≥ 螺母对角 {1}"),
        ("fast.eng", "有效螺纹接合（螺母厚内）"),
        ("fast.tail", "螺钉穿出螺母的端部余量"),
        ("fast.bottom", "螺钉末端 ↔ 孔底（封闭）"),
        ("fast.tool", "螺丝刀杆 ⌀{0} · 封条顶面上方无遮挡"),
        ("fast.toolCb", "螺丝刀杆 ⌀{0} ↔ 沉孔 ⌀{1}"),
        ("desk.slot", "插入截面厚（前框前面 0 → 后侧筋后面 {0}）↔ 槽厚 {1}（单边）"),
        ("desk.end", "前框宽 {0} ↔ 槽长 {1}（单边）"),
        ("desk.rib", "推板凸筋超出前框后表面，但在后侧筋后面之内（不碰槽后壁）"),
        ("desk.bumpOut", "凸起在底座着地范围之外：不影响着地"),
        ("desk.line", "支脚宽 0：只剩边线接触，面积为零"),
        ("cg.unknown", "重心未知（质量与密度未知）：不宣称抗倾倒通过"),
        ("cg.part", "已采用重心但数据未知：未确认"),
        ("cg.ok", "已知重心的水平投影在实际支撑范围内（距边 {0}）——只说明这一静态模型条件；摩擦、抗滑、碰撞与长期使用未验证"),
        ("cg.edge", "已知重心投影正好落在支撑边线上（临界）：静态模型下处于倾倒临界"),
        ("cg.out", "已知重心投影在支撑范围之外 {0}：按这一静态模型会倾倒"),
        ("wall.off", "墙面螺钉参考未采用：挂装与取下未核对（不是通过）"),
        ("wall.part", "墙面螺钉部分尺寸未知（{0}）：挂装未确认"),
        ("wall.src", "墙面螺钉来源为{0}：挂装未确认"),
        ("wall.spacing", "墙面螺钉中心距 {0} ↔ 挂孔中心距 {1}：每侧偏移 {2}"),
        ("wall.entry", "螺钉头 ⌀{0} ↔ 大入口 ⌀{1}（含中心距偏移，单边）"),
        ("wall.shank", "螺钉杆 ⌀{0} ↔ 窄槽宽 {1}（含偏移，单边）"),
        ("wall.retain", "头部在窄槽两侧的覆盖（较小一侧）"),
        ("wall.under", "头下外露 {0} ↔ 挂耳板厚 {1}"),
        ("wall.depth", "头下外露＋头高 {0} ↔ 板厚＋头部空区深 {1}"),
        ("wall.pocketW", "螺钉头 ↔ 头部空区宽 {0}（含偏移，单边）"),
        ("wall.wallOff", "墙面参考未采用：贴墙与撞墙未核对（隐藏不等于不采用）"),
        ("wall.endBad", "到位关系不成立（杆净距 {0}、头净距 {1}：杆或头已与挂孔轮廓干涉，见挂孔问题）"),
        ("wall.end", "到位（实际接触，杆心 y＝{0}）：{1}；杆净距 {2}、头净距 {3}"),
        ("wall.endBoth", "螺杆贴{0}、头部同时贴头部空区上端"),
        ("wall.endShaft", "螺杆先贴{0}，头部距头部空区上端 {1}"),
        ("wall.endHead", "头部先贴头部空区上端，螺杆未接触（杆距挂孔轮廓 {0}）"),
        ("piece.slot", "窄槽上端"),
        ("piece.entry", "大入口圆边（窄槽上端被大入口覆盖）"),
        ("piece.corner", "窄槽与大入口的交角"),
        ("piece.other", "挂孔轮廓"),
        ("piece.none", "挂孔轮廓"),
        ("key.K1", "左挂孔"),
        ("key.K2", "右挂孔"),
        ("mesh.badFaces", "面朝向或退化面")
    ];

    /// <summary>
    /// Assembly sequence steps, process names, object names and path-check labels.
    /// </summary>
    static readonly (string Key, string Text)[] PathPhrases = [
        ("seq.prep", "准备：前框单独放置；其余成员、照片与紧固件在旁"),
        ("seq.nutIn", "装入螺母（−z）：两颗螺母从后侧筋背面推入螺母槽"),
        ("seq.photoIn", "装入照片（−y）：照片（保护片在前，一起）从顶部入口沿照片空区插到底止挡"),
        ("seq.backIn", "装入背板（−y）：背板沿导轨插到底，推板凸筋经后唇开口滑下"),
        ("seq.keepIn", "装封条（−y）：舌片插入入口，横梁落在前框顶面"),
        ("seq.screwIn", "拧入螺钉（−y）：两颗螺钉穿过封条与侧筋，拧入螺母"),
        ("seq.mountIn", "装入底座（−y）：整框沿相框 −y（倾斜 θ）插进底座槽，落在槽底"),
        ("seq.wallTo", "贴墙（+z）：整框对准两颗墙面螺钉，螺钉头穿过挂孔大入口，侧筋后面贴到墙"),
        ("seq.wallDown", "下挂（−y）：整框向下滑，螺钉杆进入窄槽，头部卡在挂耳板后面"),
        ("seq.use", "正常使用"),
        ("seq.mountOut", "从底座取出（+y）"),
        ("seq.wallUp", "上提（+y）：整框向上滑回大入口"),
        ("seq.wallOff", "离墙（−z）"),
        ("seq.screwOut", "拧出螺钉（+y）"),
        ("seq.keepOut", "取下封条（+y）"),
        ("seq.backOut", "取出背板（+y）：手指从后唇开口下方向上推凸筋"),
        ("seq.photoOut", "取出照片（+y）"),
        ("seq.end", "换片：按 10–48% 同一路径重新装配（螺母留在槽内）"),
        ("proc.nutIn", "装入螺母"),
        ("proc.photoIn", "装入照片"),
        ("proc.backIn", "装入背板"),
        ("proc.keepIn", "装封条"),
        ("proc.screwIn", "拧入螺钉"),
        ("proc.mountIn", "装入底座"),
        ("proc.wallTo", "贴墙"),
        ("proc.wallDown", "下挂"),
        ("proc.use", "正常使用"),
        ("proc.mountOut", "从底座取出"),
        ("proc.wallUp", "上提"),
        ("proc.wallOff", "离墙"),
        ("proc.screwOut", "拧出螺钉"),
        ("proc.keepOut", "取下封条"),
        ("proc.backOut", "取出背板"),
        ("proc.photoOut", "取出照片"),
        ("obj.lipL", "前唇·左"),
        ("obj.lipR", "前唇·右"),
        ("obj.lipB", "前唇·下"),
        ("obj.lipT", "前唇·上"),
        ("obj.pocketL", "照片空区侧壁·左"),
        ("obj.pocketR", "照片空区侧壁·右"),
        ("obj.pocketStop", "照片空区底止挡"),
        ("obj.railL", "导轨侧壁·左"),
        ("obj.railR", "导轨侧壁·右"),
        ("obj.railStop", "导轨底止挡"),
        ("obj.rearL", "后唇·左"),
        ("obj.rearR", "后唇·右"),
        ("obj.rearB", "后唇·下"),
        ("obj.rear", "后唇"),
        ("obj.ribL", "后侧筋·左"),
        ("obj.ribR", "后侧筋·右"),
        ("obj.rib", "后侧筋"),
        ("obj.blob", "入口异物（人工夹具）"),
        ("obj.encl", "包住前框的盒形障碍（人工夹具）"),
        ("obj.photo", "照片"),
        ("obj.sheet", "保护片"),
        ("obj.back", "背板"),
        ("obj.backRib", "推板凸筋"),
        ("obj.keepBar", "封条横梁"),
        ("obj.tongueA", "舌片·照片空区部分"),
        ("obj.tongueB", "舌片·导轨部分"),
        ("obj.tongue", "舌片"),
        ("obj.keepSeat", "前框顶面（封条落座）"),
        ("obj.nutR", "螺母·右"),
        ("obj.nutL", "螺母·左"),
        ("obj.baseFloor", "底座槽底"),
        ("obj.baseFront", "底座前壁"),
        ("obj.baseRear", "底座后壁"),
        ("obj.baseEndL", "底座端壁·左"),
        ("obj.baseEndR", "底座端壁·右"),
        ("obj.wall", "墙面"),
        ("obj.screwR", "螺钉·右"),
        ("obj.screwL", "螺钉·左"),
        ("obj.screwHeadR", "螺钉·右头"),
        ("obj.screwHeadL", "螺钉·左头"),
        ("obj.screwEndR", "螺钉·右末端"),
        ("obj.screwEndL", "螺钉·左末端"),
        ("obj.screwHole", "通孔（封条与侧筋）"),
        ("obj.cb", "沉孔"),
        ("obj.keepTop", "封条顶面"),
        ("obj.keepTopCb", "封条顶面（沉孔底）"),
        ("obj.holeBottom", "孔底（封闭）"),
        ("obj.screws", "螺钉×2"),
        ("obj.keepPart", "封条"),
        ("obj.framePart", "前框"),
        ("obj.nutPart", "螺母"),
        ("obj.basePart", "底座"),
        ("obj.allParts", "全部已装成员"),
        ("obj.wsHeadR", "墙面螺钉·右头"),
        ("obj.wsHeadL", "墙面螺钉·左头"),
        ("obj.wsShaftR", "墙面螺钉·右杆"),
        ("obj.wsShaftL", "墙面螺钉·左杆"),
        ("obj.earEntryD", "挂耳板（大入口 ⌀{0}）"),
        ("obj.earEntry", "挂耳板（大入口）"),
        ("obj.pocketW", "头部空区（宽 {0}）"),
        ("obj.pocketBottomD", "头部空区底（深 {0}）"),
        ("obj.pocketBottom", "头部空区底"),
        ("obj.slotW", "窄槽（宽 {0}）"),
        ("obj.slot", "窄槽"),
        ("obj.slotSide", "窄槽侧边"),
        ("obj.pocketSide", "头部空区侧边"),
        ("obj.earUnder", "挂耳板（头下空间不足：外露 {0} ＜ 板厚 {1}）"),
        ("obj.earUnderUnk", "挂耳板（头下外露 {0}±{1} 与板厚 {2} 之差在偏差内）"),
        ("obj.earFlush", "挂耳板（头下外露＝板厚：头部贴着挂耳板滑）"),
        ("obj.slotTop", "窄槽上端（挂点承力）"),
        ("obj.slotCorner", "窄槽与大入口的交角（不是窄槽上端）"),
        ("obj.entryEdge", "大入口圆边（窄槽上端被大入口覆盖，不是窄槽上端）"),
        ("obj.pocketTopBoth", "头部空区上端（与挂点同时贴上）"),
        ("obj.pocketTopShaft", "头部空区上端（与螺杆同时贴上）"),
        ("obj.pocketTopHead", "头部空区上端（螺杆未贴窄槽上端：承力落在头部空区端壁）"),
        ("obj.photoCornerR", "照片右下角"),
        ("obj.photoCornerL", "照片左下角"),
        ("obj.pocketCorner", "照片空区下角圆角 R{0}"),
        ("obj.pocketTop", "头部空区上端"),
        ("obj.lip", "前唇"),
        ("obj.pocketWall", "照片空区侧壁"),
        ("obj.railWall", "导轨侧壁"),
        ("obj.nut", "螺母"),
        ("obj.baseEnd", "底座端壁"),
        ("obj.frameTop", "前框顶面"),
        ("obj.screwBase", "螺钉"),
        ("obj.wsBase", "墙面螺钉"),
        ("note.screwOff", "紧固件参考未采用：螺钉拧入／拧出未核对（不是通过）"),
        ("note.screwUnk", "螺钉尺寸未知：拧入／拧出未确认"),
        ("note.screwOk", "螺钉与螺母是预期的螺纹接合（不按碰撞计）；接合长度见“封条紧固”"),
        ("note.pmUnk", "实测照片已采用但尺寸未知：按设计照片核对几何，实物照片的装入／取出未确认"),
        ("note.pmOff", "实测照片未采用：按设计照片核对（实物照片未核对）"),
        ("note.svUnk", "保护片已采用但外形或厚度未知：保护片的装入未确认"),
        ("note.nutUnk", "螺母尺寸未知：按螺母槽尺寸减 0.3 的示意螺母显示，装入未确认"),
        ("note.nutOff", "紧固件参考未采用：螺母装入未核对"),
        ("note.wallOff", "墙面参考未采用：贴墙与撞墙未核对"),
        ("note.wallInPlace", "壁挂换片须先整框取下：挂墙时螺母槽开口朝墙，不支持贴墙原位换片"),
        ("note.devLoc", "{0}：部分关系在偏差内，未确认（不是确定干涉，也不保证装得进）"),
        ("dev.why", "实测照片偏差 ±{0}（宽 {1}…{2}、高 {3}…{4}、厚 {5}…{6}）"),
        ("dev.hit", "内可能干涉"),
        ("dev.touch", "内可能接触"),
        ("dev.notNested", "上下限结果不嵌套（单调前提不成立）：两端求值推不出中间尺寸，整段未确认"),
        ("pw.wall", "贴墙到位后一直存在"),
        ("pw.members", "已装成员之间"),
        ("path.hitItem", "{0} ↔ {1}（行程 {2}…{3}）"),
        ("path.hitUse", "{0} ↔ {1}（使用状态）"),
        ("path.pair", "{0} ↔ {1}"),
        ("lbl.persist", "持续干涉（{0}：{1}；本步运动本身无干涉）"),
        ("lbl.useHit", "使用状态干涉"),
        ("lbl.useTouch", "使用状态名义接触"),
        ("lbl.useUnk", "使用状态未确认"),
        ("lbl.useOk", "使用状态无干涉"),
        ("lbl.useExp", "（{0}：预期承托／落座）"),
        ("lbl.midEndHit", "中途干涉、到位干涉"),
        ("lbl.endHit", "到位干涉"),
        ("lbl.midTouch", "中途干涉，到位接触"),
        ("lbl.midUnk", "中途干涉，到位未确认"),
        ("lbl.midClear", "中途干涉，到位分离"),
        ("lbl.touch", "名义接触（零间隙）"),
        ("lbl.unk", "未确认"),
        ("lbl.off", "未核对（参考未采用）"),
        ("lbl.ok", "无干涉"),
        ("lbl.okExp", "（到位：{0}，预期止挡／落座）"),
        ("pv.none", "结构无效：过程未核对"),
        ("pv.hitItem", "{0} {1}"),
        ("pv.more", "另有 {0} 步未确认／未核对"),
        ("pv.ok", "{0} 步全部有依据且无干涉（预期止挡与落座单列）；防脱：封条装好时背板与照片都被挡住"),
        ("pv.touch", "有零间隙名义接触：{0}"),
        ("pv.partial", "部分检查：{0}"),
        ("pv.unkItem", "{0}（未确认）"),
        ("pv.offItem", "{0}（未核对）"),
        ("pv.hintHit", "干涉 {0} 步"),
        ("pv.hintOk", "全程无干涉"),
        ("pv.hintTouch", "名义接触"),
        ("pv.hintPartial", "部分检查"),
        ("pv.lim", "仍有未确认／未核对范围"),
        ("path.now.hit", "当前干涉"),
        ("path.now.unk", "当前未确认"),
        ("path.now.touch", "当前名义接触"),
        ("path.now.partial", "当前无已知干涉（有未核对／未确认项）"),
        ("path.now.clear", "当前无干涉"),
        ("path.now.none", "静止")
    ];

    /// <summary>
    /// State words, layer names and status summary templates.
    /// </summary>
    static readonly (string Key, string Text)[] StatusPhrases = [
        ("state.ok", "成立"),
        ("state.partial", "部分（有未确认或提示）"),
        ("state.bad", "不成立"),
        ("state.unknown", "未确认"),
        ("state.off", "未采用（未核对）"),
        ("state.na", "不适用"),
        ("state.unverified", "待实物验证"),
        ("state.record", "有记录"),
        ("state.out", "放不下"),
        ("status.lim", "{0}（{1}）"),
        ("status.item", "{0} {1}"),
        ("layer.geom", "参数与基础几何"),
        ("layer.fit", "照片／保护片／背板适配"),
        ("layer.hold", "承托与保持"),
        ("layer.path", "装配／换片过程"),
        ("layer.mount", "桌面或壁挂"),
        ("layer.mountDesk", "桌面支撑"),
        ("layer.mountWall", "壁挂"),
        ("layer.mfg", "当前设备资格"),
        ("layer.real", "实物验证"),
        ("st.noSolid", "实体未生成"),
        ("st.geom.field", "几何字段无效：实体暂不生成（上次有效模型另标）"),
        ("st.geom.bad", "实体不成立"),
        ("st.geom.ok", "{0} 个打印成员（{1}）：每件网格闭合、单一连通、面合法；照片空区与背板导轨分开；壁厚 ≥ 本模板候选 {2}"),
        ("st.fit", "设计照片 {0}×{1}×{2} ↔ 照片空区 {3}×{4}×{5}（单边 {6}／{7}，轴向余量 {8}）；背板 {9}×{10}×{11} 在独立导轨里；实测照片 {12}；保护片 {13}"),
        ("st.pmOff", "未采用"),
        ("st.pmUnk", "未知"),
        ("st.pmOk", "已核对"),
        ("st.svOn", "已采用"),
        ("st.svUnk", "未知"),
        ("st.svOff", "未采用"),
        ("st.hold", "最小压边 {0}；承托肩 {1}、后唇咬合 {2}；封条舌片挡住照片与背板向上退出；紧固 {3}；照片保持依赖柔性照片的实物验证"),
        ("st.holdCov", "{0}（平移极限 {1}）"),
        ("st.holdCovRot", "{0}（平移极限 {1}；含可能转动 ≤{2}° 时 {3}）"),
        ("fastSt.ok", "有依据"),
        ("fastSt.partial", "部分"),
        ("fastSt.off", "未核对"),
        ("fastSt.unknown", "未确认"),
        ("fastSt.bad", "不成立"),
        ("fastSt.na", "—"),
        ("st.desk", "槽深 {0}（后壁侧 {1}）· 倾角 {2}°（槽间隙允许 {3}°…{4}°）· 着地 {5} · {6}"),
        ("st.contactFull", "整面 {0} mm²"),
        ("st.contactFeet", "两条支脚 {0} mm²"),
        ("st.contactLifted", "一侧抬起，只剩线接触"),
        ("st.contactLine", "线接触（面积 0）"),
        ("st.wall", "两挂孔（wall:K1、wall:K2，中心距 {0}）· 头部覆盖 {1} · 贴墙 {2} · 不承诺承重、锚固或抗碰撞"),
        ("st.wallCover", "{0}／{1}"),
        ("st.wallOk", "侧筋与封条后面"),
        ("st.wallOff", "未核对"),
        ("st.wallHit", "撞墙"),
        ("st.mfgItem", "{0} {1}"),
        ("st.mfgOk", "{0}：{1} 均可放"),
        ("st.mfgBad", "{0}：{1}——{2}放不下（阻止该设备切片，不阻止保存与普通导出）"),
        ("st.realCk", "。软件检查记录（{0}）不属于实物验证"),
        ("realKind.pr", "实际打印"),
        ("realKind.as", "实物装配／换片"),
        ("realKind.ev", "实物使用"),
        ("word.fitPmOff", "设计照片成立；实测照片未采用（未核对）"),
        ("word.fitUnk", "部分检查（有未确认项）"),
        ("word.fitTouch", "名义接触（零间隙）"),
        ("word.touch", "名义接触"),
        ("word.holdFastOff", "部分（封条紧固未采用：未核对）"),
        ("word.holdFastUnk", "部分（紧固件未知：未确认）"),
        ("word.holdFastPart", "部分（紧固件部分数据未知或余量偏小）"),
        ("word.holdLow", "部分（压边或咬合低于本模板候选）"),
        ("word.pathPartial", "部分检查（仍有未确认／未核对范围）"),
        ("word.pathUnk", "未确认"),
        ("word.deskCgUnk", "已知几何成立（重心未知：不宣称抗倾倒）"),
        ("word.realRec", "有记录：{0}"),
        ("word.realPending", "（{0}待验证）"),
        ("word.realStale", "{0}记录失效或待确认"),
        ("word.realStaleOnly", "{0}记录失效或待确认（当前无适用实物记录）")
    ];

    /// <summary>
    /// Returns the property only when it is a JSON string. A missing property or any other kind
    /// gives null, which MigrationLog treats as a malformed entry.
    /// </summary>
    internal static string? TextOf(System.Text.Json.JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
}
