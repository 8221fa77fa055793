/*
 * Reads and writes the JSON text kept in a photo plaque template's parameters: a migration log
 * under "id.log", an image reference under "im.res" and an adoption record under "im.adopt". It
 * also checks whether an image needs and has a matching adoption, and builds preview text and new
 * values for switching one dimension or applying a preset. The readers turn any unreadable or
 * wrongly shaped input into null or an empty result rather than throwing. The writers sort members
 * and lossy codes, so equal data always serializes to the same string.
 */
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// 迁移日志/图像引用/采纳登记/维度切换/预设套用的纯函数。
public static partial class PhotoPlaqueParameterResolver
{
    // MARK: 参数迁移
    //
    // 空日志 ⇒ (空, true)；日志不可读或任一条目不合形 ⇒ (空, false)
    public static (IReadOnlyList<PhotoPlaqueMigration>, bool) MigrationLog(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key or a value that is not a TemplateTextValue counts as empty text, so it
        // yields the valid empty result below.
        var text = values.TryGetValue("id.log", out var raw) && raw is TemplateTextValue textValue
            ? textValue.Value
            : "";
        if (text.Length == 0)
        {
            return (Array.Empty<PhotoPlaqueMigration>(), true);
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            // A root that is not an array rejects the whole log, even if it is well-formed JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (Array.Empty<PhotoPlaqueMigration>(), false);
            }

            var records = new List<PhotoPlaqueMigration>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Each item must be an object with string "at" and "how", Int32 "r1", "v0" and
                // "v1", and an object "m". "r0" is optional and read later as null when absent.
                // One bad item discards every record, not just itself.
                if (item.ValueKind != JsonValueKind.Object
                    || S(item, "at") is not { } at
                    || S(item, "how") is not { } how
                    || I(item, "r1") is not { } ruleTo
                    || I(item, "v0") is not { } instanceFrom
                    || I(item, "v1") is not { } instanceTo
                    || !item.TryGetProperty("m", out var members)
                    || members.ValueKind != JsonValueKind.Object)
                {
                    return (Array.Empty<PhotoPlaqueMigration>(), false);
                }

                // Ordinal keys; if the JSON repeats a member name, the indexer below keeps the
                // last one.
                var diffs = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var member in members.EnumerateObject())
                {
                    var diff = member.Value;
                    // Every diff needs string "g0" and "g1", a JSON boolean "same", and Int32 "b0"
                    // and "b1"; AppendMigration writes these from From, To, Admitted, SigV and
                    // CompV.
                    if (diff.ValueKind != JsonValueKind.Object
                        || S(diff, "g0") is not { } beforeGroup
                        || S(diff, "g1") is not { } afterGroup
                        || Bo(diff, "same") is not { } same
                        || I(diff, "b0") is not { } beforeSize
                        || I(diff, "b1") is not { } afterSize)
                    {
                        return (Array.Empty<PhotoPlaqueMigration>(), false);
                    }

                    diffs[member.Name] = (beforeGroup, afterGroup, same, beforeSize, afterSize);
                }

                records.Add(new PhotoPlaqueMigration(
                    at, how, I(item, "r0"), ruleTo, instanceFrom, instanceTo, diffs));
            }

            return (records, true);
        }
        catch (JsonException)
        {
            // Malformed JSON text lands here and gives the same failure result as a badly shaped
            // item.
            return (Array.Empty<PhotoPlaqueMigration>(), false);
        }

        // Null for a missing or non-string property, which makes the "is not { }" patterns above
        // fail.
        static string? S(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        // Only numbers that fit an Int32 pass; 1.5 or 3000000000 give null.
        static int? I(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n)
                ? n
                : null;

        // Only JSON true or false count; a string such as "true" gives null.
        static bool? Bo(JsonElement element, string name) =>
            element.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : null;
    }

    // 最多留 8 条；序列化超过 8000 字符时从最旧的一条起丢弃（至少留 1 条）
    public static string AppendMigration(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PhotoPlaqueMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // If the stored log is unreadable, MigrationLog returns an empty list, so the old log is
        // dropped and only the new record is written.
        var all = MigrationLog(values).Item1.Append(record).ToList();
        // Keeps the newest 8; for example, 8 stored records plus this one make 9, and the oldest
        // is dropped.
        var kept = all.TakeLast(8).ToList();
        while (true)
        {
            // A fresh stream and writer on each pass, disposed at the end of the pass, so each
            // retry serializes from scratch.
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartArray();
            foreach (var item in kept)
            {
                writer.WriteStartObject();
                writer.WriteString("at", item.At);
                writer.WriteString("how", item.How);
                if (item.RuleFrom is { } ruleFrom) { writer.WriteNumber("r0", ruleFrom); }
                else { writer.WriteNull("r0"); }
                writer.WriteNumber("r1", item.RuleTo);
                writer.WriteNumber("v0", item.InstanceFrom);
                writer.WriteNumber("v1", item.InstanceTo);
                // 成员按键排序（Ordinal）
                writer.WriteStartObject("m");
                // Ordinal key order makes the output independent of the dictionary's enumeration
                // order.
                foreach (var (key, diff) in item.Members
                    .OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WriteStartObject(key);
                    writer.WriteString("g0", diff.From);
                    writer.WriteString("g1", diff.To);
                    writer.WriteBoolean("same", diff.Admitted);
                    writer.WriteNumber("b0", diff.SigV);
                    writer.WriteNumber("b1", diff.CompV);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // Flush pushes buffered bytes into the stream; without it ToArray could miss the tail
            // of the JSON.
            writer.Flush();
            var appended = Encoding.UTF8.GetString(stream.ToArray());
            // The limit counts UTF-16 chars of the string, not bytes. A single record is returned
            // even if it exceeds 8000. For example, 3 records at 9000 chars drop the oldest and
            // retry with 2.
            if (appended.Length <= 8000 || kept.Count <= 1)
            {
                return appended;
            }

            kept.RemoveAt(0);
        }
    }

    // MARK: 图像引用
    public static PhotoPlaqueImageRef? ImageResource(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseImageRef(T(values, "im.res"));
    }

    // 非 JSON：只接受图像 id 本身。JSON：id 须为图像 id，sha 为空或 64 位十六进制；
    // lossy 只取字符串项。
    public static PhotoPlaqueImageRef? ParseImageRef(string text)
    {
        // Null, empty or whitespace-only text means no image.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        if (!trimmed.StartsWith('{'))
        {
            // A bare id becomes a reference with empty sha, name and type, 0×0 size, and ori and
            // rule both 1. These match the JSON defaults below, and the list of lossy codes is
            // empty.
            return IsImageId(trimmed)
                ? new PhotoPlaqueImageRef(trimmed, "", "", "", 0, 0, 1, Array.Empty<string>(), 1)
                : null;
        }

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var root = doc.RootElement;
            var id = Str(root, "id");
            var sha = Str(root, "sha");
            // The id must pass IsImageId (lowercase hex only), while the sha may be empty or 64
            // hex digits; Uri.IsHexDigit accepts both letter cases.
            if (!IsImageId(id)
                || !(sha.Length == 0 || sha.Length == 64)
                || sha.Any(c => !Uri.IsHexDigit(c)))
            {
                return null;
            }

            // Non-string entries are skipped. Order and duplicates are kept here; ImageRefJson and
            // AdoptionMatches normalize them through SortLossy.
            var lossy = root.TryGetProperty("lossy", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!)
                    .ToArray()
                : Array.Empty<string>();
            // Missing or non-string name and type become ""; missing or non-Int32 w and h become
            // 0, and ori and rule become 1.
            return new PhotoPlaqueImageRef(
                id, sha, Str(root, "name"), Str(root, "type"),
                Int(root, "w"), Int(root, "h"), Int(root, "ori", 1),
                lossy, Int(root, "rule", 1));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // 键序 id/sha/name/type/w/h/ori/lossy/rule,无空白。
    public static string ImageRefJson(PhotoPlaqueImageRef image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("id", image.Id);
        writer.WriteString("sha", image.Sha);
        writer.WriteString("name", image.Name);
        writer.WriteString("type", image.Type);
        writer.WriteNumber("w", image.Width);
        writer.WriteNumber("h", image.Height);
        writer.WriteNumber("ori", image.Orientation);
        writer.WriteStartArray("lossy");
        // SortLossy removes duplicates and orders the codes, so a parse-then-write round trip
        // normalizes the lossy list.
        foreach (var code in SortLossy(image.Lossy))
        {
            writer.WriteStringValue(code);
        }
        writer.WriteEndArray();
        writer.WriteNumber("rule", image.Rule);
        writer.WriteEndObject();
        // Flush before reading the stream, as in AppendMigration.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    // MARK: 采纳登记（im.adopt）
    //
    // 键序 key/sha/rule/lossy,无空白。lossy 数组按同一顺序排序。
    public static PhotoPlaqueAdoptDecision? AdoptDecision(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Unlike ParseImageRef there is no bare-id form: anything not starting with '{' after
        // trimming means no decision.
        var text = T(values, "im.adopt").Trim();
        if (text.Length == 0 || !text.StartsWith('{'))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var root = doc.RootElement;
            var key = Str(root, "key");
            // Only "key" is required; sha is not checked for length or hex here.
            if (key.Length == 0)
            {
                return null;
            }

            // A missing rule defaults to 1, the same default ParseImageRef uses. Lossy codes keep
            // their input order and duplicates.
            return new PhotoPlaqueAdoptDecision(
                key,
                Str(root, "sha"),
                Int(root, "rule", 1),
                root.TryGetProperty("lossy", out var lossy) && lossy.ValueKind == JsonValueKind.Array
                    ? lossy.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!)
                        .ToArray()
                    : Array.Empty<string>());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes key, sha, rule and the deduplicated, sorted lossy codes, the order AdoptDecision
    /// reads; Flush runs before the stream is read.
    /// </summary>
    public static string AdoptJson(PhotoPlaqueAdoptDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("key", decision.Key);
        writer.WriteString("sha", decision.Sha);
        writer.WriteNumber("rule", decision.Rule);
        writer.WriteStartArray("lossy");
        foreach (var code in SortLossy(decision.Lossy))
        {
            writer.WriteStringValue(code);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    // MARK: 采纳安全（无损图总是可用；有损图须有同 sha/rule/lossy 的采纳登记）
    public static bool AdoptionMatches(PhotoPlaqueImageRef image, PhotoPlaqueAdoptDecision? decision)
    {
        ArgumentNullException.ThrowIfNull(image);
        // An image with no lossy codes passes even with a null decision. Otherwise sha must match
        // exactly (ordinal, so hex case matters) and rule must match. The lossy codes are compared
        // after SortLossy, so image ["b","a","a"] matches decision ["a","b"].
        return image.Lossy.Count == 0
            || (decision is not null
                && decision.Sha == image.Sha
                && decision.Rule == image.Rule
                && SortLossy(decision.Lossy).SequenceEqual(
                    SortLossy(image.Lossy), StringComparer.Ordinal));
    }

    // MARK: 字段与 id 形态
    public static string FieldId(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The trimmed text is returned as is; it is not checked with IsFieldId.
        return T(values, "im.fld").Trim();
    }

    public static bool IsImageId(string id)
    {
        // "img-" plus 16 or 24 lowercase hex digits (20−4 or 28−4); uppercase letters fail.
        return id.StartsWith("img-", StringComparison.Ordinal)
            && id.Length is 20 or 28
            && id["img-".Length..]
                .All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    public static bool IsFieldId(string id)
    {
        // "fld-" plus exactly 16 lowercase hex digits.
        return id.StartsWith("fld-", StringComparison.Ordinal)
            && id.Length == 20
            && id["fld-".Length..]
                .All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    // MARK: 词表内排序（不在词表内的码排末尾，再按 Ordinal）
    private static IEnumerable<string> SortLossy(IEnumerable<string> lossy)
    {
        // Deduplicates, then orders by position in LossyItems, with unknown codes last in ordinal
        // order. For example, if LossyItems is [x, y], the input [z, y, x, y] becomes x, y, z.
        return lossy.Distinct(StringComparer.Ordinal)
            .OrderBy(x => IndexOf(LossyItems, x) is var n && n >= 0 ? n : int.MaxValue)
            .ThenBy(x => x, StringComparer.Ordinal);
    }

    // 缺键/非字符串 ⇒ ""
    private static string Str(JsonElement r, string name)
    {
        // GetString is non-null here because the kind was checked to be String.
        return r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : "";
    }

    // 缺键/非数值/超出 int ⇒ fallback
    private static int Int(JsonElement r, string name, int fallback = 0)
    {
        return r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt32(out var n)
            ? n
            : fallback;
    }

    /// <summary>
    /// A linear scan using ordinal == equality; it returns the first match, or -1 when the value is
    /// absent.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return i;
            }
        }

        return -1;
    }

    // MARK: 单条改维度
    //
    // 外显值名:mode→ModeName;mt→MountName;
    // im.fit cover→fit.cover,其它→fit.contain;
    // 其它键（im.keep）true→dim.keep.on,其它→dim.keep.off
    public static string DimensionValueName(string key, string value)
    {
        // Any key not listed falls to the keep-phrase branch, and only the exact values "cover"
        // and "true" pick the first phrase.
        return key switch
        {
            "mode" => PhotoPlaqueTemplateDefinition.ModeName(value),
            "mt" => PhotoPlaqueTemplateDefinition.MountName(value),
            "im.fit" => Phrase(value == "cover" ? "fit.cover" : "fit.contain"),
            _ => Phrase(value == "true" ? "dim.keep.on" : "dim.keep.off"),
        };
    }

    public static (string Action, string Accept, List<string> Lines, Dictionary<string, TemplateParameterValue> Values)
        DimensionSwitch(
            IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only keys in DimensionKeys are accepted; any other key throws ArgumentException before
        // anything is built.
        if (!DimensionKeys.Contains(key))
        {
            throw new ArgumentException("不是维度切换键。", nameof(key));
        }

        // "im.keep" is stored as a boolean (only "true" is on); every other key stores `to`
        // unchanged as an enum value.
        var newValue = key == "im.keep"
            ? (TemplateParameterValue)new TemplateBooleanValue(to == "true")
            : new TemplateEnumValue(to);
        // The new values come from Apply with this single override and are returned as the fourth
        // item; the text below is still built from the original values.
        var target = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = newValue });
        var lines = new List<string>();
        string action;
        switch (key)
        {
            case "mode":
                action = Phrase(
                    "dim.mode.title",
                    PhotoPlaqueTemplateDefinition.ModeName(Mode(values)),
                    PhotoPlaqueTemplateDefinition.ModeName(to));
                lines.Add(Phrase("dim.mode.keepImage"));
                // Any `to` other than "L" takes the R wording.
                lines.Add(to == "L"
                    ? Phrase(
                        "dim.mode.toL",
                        V("l.tmin"),
                        V("l.tmax"),
                        V("r.tb"),
                        V("r.a"))
                    : Phrase(
                        "dim.mode.toR",
                        V("r.tb"),
                        V("r.a")));
                lines.Add(to == "L"
                    ? Phrase(
                        "dim.mode.meaningL",
                        Flag(values, "l.tmOn", false)
                            ? Phrase("dim.mode.tmManual", V("l.tm"))
                            : "tmax")
                    : Phrase(
                        "dim.mode.meaningR",
                        Flag(values, "r.tmOn", false)
                            ? Phrase(
                                "dim.mode.tmManual",
                                V("r.tm"))
                            : "tb＋a"));
                break;
            case "mt":
                action = Phrase(
                    "dim.mt.title",
                    PhotoPlaqueTemplateDefinition.MountName(Mount(values)),
                    PhotoPlaqueTemplateDefinition.MountName(to));
                {
                    // Member lists are taken for the current mount and the target; removed and
                    // added keep those lists' order.
                    var before = PhotoPlaqueTemplateDefinition.MembersOf(Mount(values));
                    var after = PhotoPlaqueTemplateDefinition.MembersOf(to);
                    var removed = before.Where(r => !after.Contains(r)).ToList();
                    var added = after.Where(r => !before.Contains(r)).ToList();
                    var line = Phrase(
                        "dim.mt.members",
                        string.Join("＋", before.Select(PhotoPlaqueTemplateDefinition.RoleName)),
                        string.Join("＋", after.Select(PhotoPlaqueTemplateDefinition.RoleName)));
                    // The removed and added suffixes are appended only when non-empty, so a switch
                    // between mounts with equal members shows only the before and after line.
                    if (removed.Count > 0)
                    {
                        line += Phrase(
                            "dim.mt.removed",
                            string.Join("、", removed.Select(PhotoPlaqueTemplateDefinition.RoleName)));
                    }

                    if (added.Count > 0)
                    {
                        line += Phrase(
                            "dim.mt.added",
                            string.Join("、", added.Select(PhotoPlaqueTemplateDefinition.RoleName)));
                    }

                    lines.Add(line);
                }

                lines.Add(Phrase("dim.mt.roles"));
                break;
            case "im.fit":
                // The current fit is looked up as the phrase key "fit." plus its value, while any
                // target other than "cover" is shown as contain.
                action = Phrase("dim.fit.title", Phrase("fit." + Fit(values)), Phrase(to == "cover" ? "fit.cover" : "fit.contain"));
                lines.Add(
                    to == "cover"
                        ? Phrase("dim.fit.toCover")
                        : Phrase("dim.fit.toContain", Phrase("bg." + Background(values))));
                lines.Add(Phrase("dim.fit.crop"));
                break;
            default: // im.keep
                action = Phrase(to == "true" ? "dim.keep.titleOn" : "dim.keep.titleOff");
                lines.Add(Phrase(to == "true" ? "dim.keep.linesOn" : "dim.keep.linesOff"));
                lines.Add(Phrase("dim.keep.note"));
                break;
        }

        // The confirm text names the target value the same way DimensionValueName does for a
        // single value.
        var accept = Phrase("dim.confirm", DimensionValueName(key, to));

        return (action, accept, lines, target);

        // V formats a numeric field read from the values before the switch, not from the target.
        string V(string field) => R(N(values, field), 3);
    }

    // 开关校对行:词条 use.<键的前两字符>.on/.off
    public static List<string> UseSwitchLines(string key, bool on)
    {
        // The phrase key takes the first two characters of the key; for example, "im.x" with on
        // gives "use.im.on". A key shorter than two characters throws.
        return [Phrase($"use.{key[..2]}{(on ? ".on" : ".off")}")];
    }

    public static
        (string Action, string Accept, Dictionary<string, TemplateParameterValue> Values, List<string> Lines)
        PresetPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId, bool importPending)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The target starts from the preset's own values and is then overlaid with the groups kept
        // from the current values.
        var target = PhotoPlaqueTemplateDefinition.CreatePreset(presetId);
        // 非 demo 来源或已启用的引用组随值带过去
        var carrying = new HashSet<string>(
            PhotoPlaqueTemplateDefinition.ReferenceKeys.Where(
                r => Source(values, r) != "demo"
                     || Flag(values, r + ".use", false)),
            StringComparer.Ordinal);
        // 载入来源不是 model 时 q 组也保留
        var adoptedModelMap = LoadSource(values) != "model";
        foreach (var (name, value) in values)
        {
            // The group is the text before the first '.', or the whole name; "im.res" gives "im".
            var group = name.Contains('.') ? name[..name.IndexOf('.')] : name;
            if (group is "im" or "mv" or "id" or "s" or "smp" or "out" or "res"
                || PhotoPlaqueTemplateDefinition.EvidenceKinds.Contains(group)
                || carrying.Contains(group)
                || (group == "q" && adoptedModelMap))
            {
                // A kept value overwrites any value the preset set under the same name.
                target[name] = value;
            }
        }

        // Without a recognized current preset, the line names it with the custom label.
        var before = PresetOf(values) ?? Phrase("preset.custom");
        var lines = new List<string>
        {
            Phrase("preset.line", before, presetId, PhotoPlaqueTemplateDefinition.PresetName(presetId)),
            Phrase("preset.dims", DimsLabel(values), DimsLabel(target)),
            Phrase("preset.keep", ImageLabel(values)),
            Phrase("preset.mapping"),
        };
        if (importPending)
        {
            lines.Add(Phrase("preset.import"));
        }

        // The order is action, accept, values, lines, unlike DimensionSwitch, where lines come
        // before values.
        return (
            Phrase("preset.title", presetId, PhotoPlaqueTemplateDefinition.PresetName(presetId)),
            Phrase("preset.confirm", presetId),
            target,
            lines);
    }
}
