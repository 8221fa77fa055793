/*
 * Reads, checks, normalizes and edits the cookie cutter template's parameter dictionary. Content
 * parameters are JSON text held as TemplateTextValue under keys such as i.items, o.draw, o.svg,
 * i.svg and tr; each reader fetches the text with T, parses it with CookieCutterJson and returns
 * null when it cannot be read. CanonItem gives items that differ only in defaulted fields the same
 * JSON, which SameItem, CanonicalContent, CropKey and ToggleItemKind all rely on. AdoptSet reads
 * set SVG, scales and centres the outer rings to o.L and returns a new dictionary. The typed
 * getters N, T, Flag and Pick return NaN, an empty string or a fallback for missing or mistyped
 * entries instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// 曲奇模板的内核侧解析规则。参数初始化、实时联动和脚本预览共用同一入口。
/// </summary>
public static partial class CookieCutterParameterResolver
{
    private const double Eps = 1e-09;
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// CanonicalContent puts this in front of text that fails to parse, so the result carries the
    /// raw input rather than a canonical form.
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    /// <summary>用户内容参数的稳定翻译资源前缀。</summary>
    public const string ResourcePrefix = "TemplateUi.CookieCutter.";

    /// <summary>
    /// 曲奇内容参数中库条目的命名空间；图集用 set:，SVG 资源用 svg:。
    /// </summary>
    public const string DrawNamespace = "draw";

    /// <summary>图集命名空间。</summary>
    public static string SetNamespace(string setId) => "set:" + setId + "@1";

    public static string SvgNamespace(string resource) => "svg:" + resource;

    /// <summary>命名空间内的稳定 id。</summary>
    public static string ItemId(string ns, string path) => ns + "/" + path;

    /// <summary>解析 i.items 的 JSON 数组；空白返回空表，任一条目不可读返回 null。</summary>
    public static IReadOnlyList<CookieCutterItem>? ParseItems(string? text)
    {
        // Blank text gives an empty list, while null is kept for unreadable input, so callers can
        // tell "not filled" apart from "broken".
        if (string.IsNullOrWhiteSpace(text)) return [];
        // Valid JSON that is not an array, such as an object, also counts as unreadable.
        if (CookieCutterJson.Parse(text) is not { ValueKind: JsonValueKind.Array } root) return null;
        var result = new List<CookieCutterItem>(root.GetArrayLength());
        foreach (var element in root.EnumerateArray())
        {
            // All or nothing: one bad element throws away the whole list, including items already
            // read.
            if (CookieCutterItem.FromJson(element) is not { } item) return null;
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// A missing or non-text i.items entry reads as "", so this returns an empty list rather than
    /// null.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem>? Items(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ParseItems(T(values, "i.items"));

    /// <summary>
    /// Each item's Json is joined as is, with no canonicalization; an empty sequence gives "[]".
    /// </summary>
    public static string FormatItems(IEnumerable<CookieCutterItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return "[" + string.Join(",", items.Select(i => i.Json)) + "]";
    }

    /// <summary>读取 o.draw 的绘图文档；不可读时返回 null。</summary>
    public static CookieCutterDrawing? Drawing(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // No check on the JSON kind is made here; whether the parsed value forms a drawing is left
        // to CookieCutterDrawing.FromJson.
        if (CookieCutterJson.Parse(T(values, "o.draw")) is not { } json)
            return null;
        return CookieCutterDrawing.FromJson(json);
    }

    public static CookieCutterSvgOutline? SvgOutline(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (CookieCutterJson.Parse(T(values, "o.svg")) is not { } json)
            return null;
        return CookieCutterSvgOutline.FromJson(json);
    }

    public static CookieCutterSvgReference? SvgReference(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (CookieCutterJson.Parse(T(values, "i.svg")) is not { } json)
            return null;
        return CookieCutterSvgReference.FromJson(json);
    }

    /// <summary>
    /// Same pattern as the other readers, applied to the tr key.
    /// </summary>
    public static CookieCutterTraceReference? Trace(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (CookieCutterJson.Parse(T(values, "tr")) is not { } json)
            return null;
        return CookieCutterTraceReference.FromJson(json);
    }

    /// <summary>
    /// 已填写的内容参数若不可读，为该参数产生点名诊断。
    /// 空串是“未填”，不是错误。
    /// </summary>
    public static IReadOnlyList<(string Key, string Message)> ContentErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new List<(string, string)>();
        foreach (var key in CookieCutterTemplateDefinition.ContentKeys)
        {
            var raw = T(values, key);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // i.items must parse fully as a list of items; every other content key must hold a
            // JSON object, so a valid array or scalar is still reported as unreadable.
            var readable = key == "i.items"
                ? ParseItems(raw) is not null
                : CookieCutterJson.Parse(raw) is { ValueKind: JsonValueKind.Object };
            if (!readable)
                errors.Add((key, Phrase("content.unreadable", CookieCutterTemplateDefinition.FieldLabel(key))));
        }
        return errors;
    }

    // ---- 图线编辑 ----

    /// <summary>规范化条目：线补出 w，填充规则 nonzero 省略；填充的空 lw 省略。</summary>
    public static CookieCutterItem CanonItem(CookieCutterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var canonical = item;
        // For a line, a missing w is added as null, and fr is dropped when it equals the default
        // rule "nonzero". For example, a line with fr "nonzero" and one with no fr or w end up
        // with the same JSON.
        if (canonical.Kind == "line")
        {
            if (!canonical.Has("w")) canonical = canonical.With("w", CookieCutterJson.Null);
            if (CookieCutterJson.ReadText(canonical.Get("fr")) == "nonzero") canonical = canonical.Without("fr");
        }
        // A fill's lw is removed only when it is present and nullish; a real width stays.
        if (canonical.Kind == "fill" && canonical.Has("lw") &&
            CookieCutterJson.IsNullish(canonical.Get("lw"))) canonical = canonical.Without("lw");
        return canonical;
    }

    /// <summary>按规范化后的 JSON 比较两个条目。</summary>
    public static bool SameItem(CookieCutterItem a, CookieCutterItem b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Ordinal string equality on the Json of the two canonical forms.
        return CanonItem(a).Json == CanonItem(b).Json;
    }

    /// <summary>内容参数的规范文本：条目表逐条规范化，其它 JSON 整体规范化，不可读原料带 #raw: 前缀。</summary>
    public static string CanonicalContent(string key, string text)
    {
        // Blank text and an explicit "[]" both give "[]" for i.items, so an unset list and an
        // empty list compare equal.
        if (string.IsNullOrWhiteSpace(text)) return key == "i.items" ? "[]" : "null";
        if (key == "i.items")
        {
            // An unreadable list keeps its original text behind the raw prefix rather than being
            // partly normalized.
            if (ParseItems(text) is not { } items) return EvidenceRawPrefix + text;
            return "[" + string.Join(",", items.Select(CanonItem).Select(item => item.Json)) + "]";
        }
        if (CookieCutterJson.Parse(text) is not { } json) return EvidenceRawPrefix + text;
        return CookieCutterJson.Canonical(json);
    }

    /// <summary>裁剪键：规范化条目、绘图 id 与闭合环组成的 JSON。</summary>
    public static string CropKey(
        IEnumerable<CookieCutterItem>? items,
        IEnumerable<IEnumerable<CookieCutterPoint>>? rings,
        IEnumerable<string>? ids)
    {
        // Null arguments count as empty. The result nests the items and the draw ids and rings
        // under i and o, matching the shape of the i.items and o.draw parameters.
        var itemJson = string.Join(",", (items ?? []).Select(CanonItem).Select(item => item.Json));
        var data = new StringBuilder("{\"i\":{\"items\":[").Append(itemJson).Append("]},\"o\":{\"draw\":{")
            .Append("\"ids\":").Append(CookieCutterJson.Canonical(CookieCutterJson.Texts(ids ?? [])))
            .Append(",\"rings\":").Append(CookieCutterJson.Canonical(CookieCutterJson.Rings(rings ?? []))).Append("}}}");
        return data.ToString();
    }

    /// <summary>线与填充互转：闭合线连同子环转为填充，填充的有效环转回闭合线。</summary>
    public static CookieCutterToggleResult ToggleItemKind(CookieCutterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only non-geometry fields are copied, with ordinal keys; geometry is rebuilt below for
        // the target kind.
        var fields = item.Fields.Where(p => !GeometryFields.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (item.Kind == "line")
        {
            // A subs value that is not an array counts as having no sub-rings.
            List<JsonElement> subs = item.Get("subs") is { ValueKind: JsonValueKind.Array } subsArray
                ? subsArray.EnumerateArray().ToList()
                : [];
            var points = item.Get("pts");
            var pointCount = points is { ValueKind: JsonValueKind.Array } pointArray ? pointArray.GetArrayLength() : 0;
            // Conversion is refused with reason "open" if the line is not closed, has fewer than 3
            // points, or has any sub-ring that is not an array of at least 3 points.
            if (!item.Closed || pointCount < 3 ||
                subs.Any(x => x.ValueKind != JsonValueKind.Array || x.GetArrayLength() < 3))
                return new CookieCutterToggleResult(false, "open", null, 0, "", null);
            // A missing or empty fr falls back to "nonzero".
            var rule = RuleOr(CookieCutterJson.ReadText(item.Get("fr")));
            fields["k"] = CookieCutterJson.Text("fill");
            // The rings are the outer pts followed by each sub-ring, built by joining their raw
            // JSON text and parsing it again; points is non-null here because pointCount is at
            // least 3.
            fields["rings"] = CookieCutterJson.Parse(
                "[" + string.Join(",", new[] { points.Value }.Concat(subs).Select(e => e.GetRawText())) + "]").Value;
            fields["rule"] = CookieCutterJson.Text(rule);
            // The stroke width moves to lw only when w is not nullish.
            if (!CookieCutterJson.IsNullish(item.Get("w"))) fields["lw"] = item.Get("w").Value;
            // Ring count is 1 plus the number of subs, so a closed line with two sub-rings becomes
            // a fill with 3 rings.
            return new CookieCutterToggleResult(true, null, "fill", 1 + subs.Count, rule,
                CanonItem(CookieCutterItem.FromFields(fields)));
        }
        // Going from fill to line, rings that are not arrays or have fewer than 3 points are
        // dropped quietly rather than failing the toggle.
        List<JsonElement> rings = item.Get("rings") is { ValueKind: JsonValueKind.Array } ringArray
            ? ringArray.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 3).ToList()
            : [];
        // Reason "empty" when no valid ring is left.
        if (rings.Count == 0)
            return new CookieCutterToggleResult(false, "empty", null, 0, "", null);
        var fillRule = RuleOr(CookieCutterJson.ReadText(item.Get("rule")));
        fields["k"] = CookieCutterJson.Text("line");
        // The first valid ring becomes the closed outline and the rest become subs. For example,
        // rings [A, B with 2 points, C] give pts A, subs [C] and a count of 2.
        fields["pts"] = rings[0];
        fields["closed"] = CookieCutterJson.Bool(true);
        // w is always written, as null when lw is nullish, matching what CanonItem adds.
        fields["w"] = CookieCutterJson.IsNullish(item.Get("lw")) ? CookieCutterJson.Null : item.Get("lw").Value;
        fields["fr"] = CookieCutterJson.Text(fillRule);
        // subs is written only when there is more than one valid ring.
        if (rings.Count > 1)
            fields["subs"] = CookieCutterJson.Parse(
                "[" + string.Join(",", rings.Skip(1).Select(e => e.GetRawText())) + "]").Value;
        // CanonItem drops fr again when the rule is "nonzero", so a default rule does not show up
        // in the returned item.
        return new CookieCutterToggleResult(true, null, "line", rings.Count, fillRule,
            CanonItem(CookieCutterItem.FromFields(fields)));
    }

    /// <summary>
    /// Only null or empty strings fall back; any other rule text passes through unchecked.
    /// </summary>
    private static string RuleOr(string? rule) => string.IsNullOrEmpty(rule) ? "nonzero" : rule;

    /// <summary>读取绘图 id；数量与环数不符时按序号生成 r1…rn 占位，不补写用户可见 JSON。</summary>
    public static IReadOnlyList<string> DrawIds(CookieCutterDrawing? drawing)
    {
        // A null drawing counts as zero rings and yields an empty list.
        var count = drawing?.Rings.Count ?? 0;
        var ids = drawing?.RawIds;
        // Raw ids are used only when their count matches the rings exactly; otherwise all of them
        // are replaced. For example, 3 rings with 2 ids give r1, r2, r3.
        if (ids is not null && ids.Count == count) return ids;
        return [.. Enumerable.Range(1, count).Select(i => "r" + i.ToString(
            System.Globalization.CultureInfo.InvariantCulture))];
    }

    /// <summary>返回未被占用的最小 r 加数字 id。</summary>
    public static string NextDrawId(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicates in the input are harmless because of the set. For example, {r1, r3, x} yields
        // r2.
        var occupied = ids.ToHashSet(StringComparer.Ordinal);
        var number = 1;
        while (occupied.Contains("r" + number.ToString(System.Globalization.CultureInfo.InvariantCulture))) number++;
        return "r" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 采纳图集：外圈按 o.L 归一长边并居中，内圈的线与填充转成条目表；
    /// 没有内圈时条目表为空。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? AdoptSet(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string setId, string outerSvg, string? innerSvg)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(setId);
        ArgumentNullException.ThrowIfNull(outerSvg);
        // A missing or non-number o.L reads as NaN and is rejected along with zero and negative
        // lengths.
        var l = N(values, "o.L");
        if (!double.IsFinite(l) || l <= 0) return null;
        // One tolerance, taken from the outer SVG, is used to read both the outer and the inner
        // SVG, so both are sampled on the same scale.
        var tolerance = AssetTolerance(outerSvg, l);
        // Only fill rings make up the outline; any lines in the outer SVG are ignored.
        var outerRings = ReadSvg(outerSvg, tolerance).Fills.SelectMany(f => f.Rings).ToList();
        if (outerRings.Count == 0) return null;
        var (left, right, bottom, top) = Bounds(outerRings.SelectMany(r => r));
        // The longer side of the bounding box is scaled to o.L. For example, outer bounds 200 by
        // 100 with o.L 50 give a scale of 0.25, and the point (160, 80) around the centre (100,
        // 50) maps to (15, 7.5).
        var scale = l / Math.Max(right - left, top - bottom);
        var cx = (left + right) / 2d;
        var cy = (bottom + top) / 2d;
        CookieCutterPoint Vb(CookieCutterPoint p) => new(
            Fixed1((p.X - cx) * scale),
            Fixed1((p.Y - cy) * scale));
        // Item ids come from the SVG element ids with any leading '#' removed, inside the set
        // namespace.
        var ns = SetNamespace(setId);
        List<CookieCutterItem> items = [];
        if (innerSvg is not null)
        {
            var inner = ReadSvg(innerSvg, tolerance);
            foreach (var line in inner.Lines)
                items.Add(CookieCutterItem.Line(
                    ItemId(ns, line.Id.TrimStart('#')), ns, line.Points.Select(Vb), line.Closed));
            foreach (var fill in inner.Fills)
                items.Add(CookieCutterItem.Fill(
                    ItemId(ns, fill.Id.TrimStart('#')), ns, fill.Rings.Select(r => r.Select(Vb)), fill.Rule));
        }
        // This is a copy of the input with overrides, so the caller's dictionary is untouched;
        // offset, rotation and a scale of 100 are reset for the newly adopted set.
        Dictionary<string, TemplateParameterValue> update = new(values, StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(FormatItems(items)),
            ["i.set"] = new TemplateTextValue(setId),
            ["i.src"] = new TemplateEnumValue("set"),
            ["i.dx"] = new TemplateNumberValue(0d),
            ["i.dy"] = new TemplateNumberValue(0d),
            ["i.sc"] = new TemplateNumberValue(100d),
            ["i.rot"] = new TemplateNumberValue(0d),
        };
        // 图集库条目带文字槽时，按新尺度换算文字高度与位置；文字为空时填入默认文字。
        if (CookieCutterTemplateDefinition.LibraryEntry("set:" + setId)?.TextSlot is { } slot)
        {
            // Default text is filled in only when the current text is empty; text the user already
            // typed is kept.
            if (TextSource(values).Length == 0) update["t.s"] = new TemplateTextValue(slot.Default);
            // Floor of x plus 0.5 rounds half up to an integer height; a slot height of 40 at
            // scale 0.25 gives 10.
            update["t.h"] = new TemplateNumberValue(Math.Floor(slot.Height * scale + 0.5));
            update["t.x"] = new TemplateNumberValue(
                Fixed1((slot.X - cx) * scale));
            update["t.y"] =
                new TemplateNumberValue(Fixed1(-slot.Y * scale - cy * scale));
        }
        return update;
    }

    /// <summary>按原件到目标长边的缩放把 0.02 的容差折回原生尺寸，取两位有效数字；读不出边界时用 0.05。</summary>
    public static double AssetTolerance(string svg, double targetLongSide)
    {
        // This first read uses a fixed 0.05 only to get the native bounds.
        var bounds = ReadSvg(svg, 0.05).Bounds;
        if (bounds is null) return 0.05;
        var scale = targetLongSide / Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0);
        // A native long side of 1000 fitted to 50 gives a scale of 0.05 and a tolerance of 0.4. A
        // non-positive scale is replaced by 1, giving 0.02.
        return ToPrecision2(0.02 / (scale > 0 ? scale : 1d));
    }

    /// <summary>等同 toPrecision(2)：首个有效数字起两位（2.5163 → 2.5）。</summary>
    public static double ToPrecision2(double value)
    {
        // Zero, NaN and infinities are returned unchanged.
        if (!double.IsFinite(value) || value == 0) return value;
        // The value is rounded by formatting with G2 and parsing back. Float style accepts
        // exponent output such as "1.2E+03".
        return double.Parse(value.ToString("G2", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>保留一位小数并抹掉负零。</summary>
    private static double Fixed1(double v)
    {
        // The value goes through F1 text and is parsed back.
        var result = double.Parse(v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);
        // Rounding can give -0 (for example -0.04), which equals 0, so positive zero is returned
        // instead.
        return result == 0 ? 0d : result;
    }

    public static (double Left, double Right, double Bottom, double Top) Bounds(
        IEnumerable<CookieCutterPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Starting from the infinities means an empty input leaves left infinite, and all four
        // bounds are returned as NaN.
        var left = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.PositiveInfinity;
        var top = double.NegativeInfinity;
        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            right = Math.Max(right, point.X);
            bottom = Math.Min(bottom, point.Y);
            top = Math.Max(top, point.Y);
        }
        return double.IsFinite(left) ? (left, right, bottom, top) : (double.NaN, double.NaN, double.NaN, double.NaN);
    }

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Both number and integer values are read as double; missing or other types give NaN,
        // which callers test with double.IsFinite.
        return values.TryGetValue(id, out var value)
            ? value switch { TemplateNumberValue number => number.Value,
                TemplateIntegerValue integer => integer.Value, _ => double.NaN }
            : double.NaN;
    }

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or non-text entry gives "".
        return values.TryGetValue(id, out var value) && value is TemplateTextValue text ? text.Value : "";
    }

    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The fallback is used for missing or non-boolean entries, not for an explicit false.
        return values.TryGetValue(id, out var value) && value is TemplateBooleanValue flag ? flag.Value : fallback;
    }

    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id,
        IReadOnlyList<string> allowed, string fallback)
    {
        // A stored enum value outside the allowed list falls back, just like a missing one.
        return values.TryGetValue(id, out var value) && value is TemplateEnumValue enumeration &&
               allowed.Contains(enumeration.Value) ? enumeration.Value : fallback;
    }

    /// <summary>可选参数只有其开关开启时才算已填；非可选参数总是已填。</summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        !CookieCutterTemplateDefinition.IsOptional(key) ||
        Flag(values, CookieCutterTemplateDefinition.SetId(key),
            CookieCutterTemplateDefinition.Field(key)?.Optional ?? false);

    /// <summary>
    /// A value counts only if it is filled and holds a finite number.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && double.IsFinite(N(values, key));

    /// <summary>
    /// Falls back to structure S01.
    /// </summary>
    public static string Structure(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "mt", CookieCutterTemplateDefinition.Structures, "S01");

    public static bool IsS02(IReadOnlyDictionary<string, TemplateParameterValue> values) => Structure(values) == "S02";

    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterTemplateDefinition.MembersOf(Structure(values));
    /// <summary>
    /// Falls back to the library outline source.
    /// </summary>
    public static string OuterSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "o.src", CookieCutterTemplateDefinition.OuterSources, "lib");

    public static string LibraryKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "o.lib").Trim();

    /// <summary>外形来自库时返回库条目的参数形状，否则返回 null。</summary>
    public static CookieCutterParamShape? ParamShapeOf(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        OuterSource(values) is not "lib" ? null : CookieCutterTemplateDefinition.ParamShape(LibraryKey(values));

    /// <summary>
    /// The lock is on unless o.lock is explicitly false.
    /// </summary>
    public static bool Locked(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "o.lock", true);

    /// <summary>
    /// Falls back to no inner content.
    /// </summary>
    public static string InnerSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "i.src", CookieCutterTemplateDefinition.InnerSources, "none");

    public static string Font(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "t.f", CookieCutterTemplateDefinition.Fonts, "sans");

    public static string TextSource(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "t.s");

    /// <summary>
    /// Unicode scalar values are counted, so a surrogate-pair character counts once; null counts as
    /// 0.
    /// </summary>
    public static int ScalarLength(string? text) => (text ?? "").EnumerateRunes().Count();

    /// <summary>结构为 S02 且文字非空时才出文字。</summary>
    public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        IsS02(values) && ScalarLength(TextSource(values)) > 0;

    /// <summary>
    /// Only "demo" and "meas" count as sources with known dimensions.
    /// </summary>
    public static bool SourceKnown(string source) => source is "demo" or "meas";

    /// <summary>
    /// A missing source falls back to "unrec", which SourceKnown rejects.
    /// </summary>
    public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Pick(values, reference + ".src", CookieCutterTemplateDefinition.Sources, "unrec");

    /// <summary>参考项开关；m 与 sp 默认开，其余默认关。</summary>
    public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Flag(values, reference + ".use", reference is "m" or "sp");

    /// <summary>
    /// Dimensions apply only when the reference is on and its source is known.
    /// </summary>
    public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        RefOn(values, reference) && SourceKnown(Source(values, reference));

    /// <summary>自动 B 默认开。</summary>
    public static bool AutoB(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Flag(values, "m.Bauto", true);

    /// <summary>
    /// Falls back to the flange pose.
    /// </summary>
    public static string CutterPose(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "out.cpose", CookieCutterTemplateDefinition.CutterPoses,
            "flange");

    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";
}
