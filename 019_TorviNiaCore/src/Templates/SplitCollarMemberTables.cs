using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>A dormant (未登記) print member: its part id, version and stored content signature.</summary>
public sealed record SplitCollarDormantPrintMember(Guid ItemId, int Version, string Signature);

/// <summary>
/// SplitCollarMemberTable — what the member-reference rows stand for: the purchased member part ids, per dormant print
/// member its part id, version and stored content signature, and the dormant purchased member part ids.
/// Persisted under one parameter key "mem.ids" as JSON.
/// </summary>
public sealed record SplitCollarMemberTable(
    IReadOnlyDictionary<string, Guid> Purchased,
    IReadOnlyDictionary<string, SplitCollarDormantPrintMember> DormantPrint,
    IReadOnlyDictionary<string, Guid> DormantPurchased)
{
    /// <summary>No member ids recorded.</summary>
    public static SplitCollarMemberTable Empty { get; } = new(
        new Dictionary<string, Guid>(), new Dictionary<string, SplitCollarDormantPrintMember>(),
        new Dictionary<string, Guid>());

    /// <summary>Every recorded member part id.</summary>
    public IEnumerable<Guid> AllIds
        => Purchased.Values.Concat(DormantPrint.Values.Select(d => d.ItemId)).Concat(DormantPurchased.Values);

    /// <summary>
    /// The JSON persisted under the "mem.ids" parameter (format version 1). Ids are 32-digit lower-case hex; the sets
    /// are order-independent (written sorted by role) — no ambient culture → deterministic and idempotent.
    /// </summary>
    public string ToJson()
    {
        static string Id(Guid id) => id.ToString("N", CultureInfo.InvariantCulture);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("fmt", 1);
            writer.WriteStartObject("pur");
            // Ordinal ordering keeps the output independent of dictionary order and culture, so
            // writing the same table twice gives byte-identical JSON.
            foreach (var (role, id) in Purchased.OrderBy(p => p.Key, StringComparer.Ordinal))
                writer.WriteString(role, Id(id));
            writer.WriteEndObject();
            writer.WriteStartObject("dormantPrint");
            foreach (var (role, d) in DormantPrint.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Fields are written in key order (id, sig, v); Parse looks them up by name, so
                // the order only matters for stable output.
                writer.WriteStartObject(role);
                writer.WriteString("id", Id(d.ItemId));
                writer.WriteString("sig", d.Signature);
                writer.WriteNumber("v", d.Version);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteStartObject("dormantPur");
            foreach (var (role, id) in DormantPurchased.OrderBy(p => p.Key, StringComparer.Ordinal))
                writer.WriteString(role, Id(id));
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The writer is disposed before this line, which flushes it; reading the buffer inside the
        // using block could return partial JSON.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}

/// <summary>The persisted reading of "mem.ids": the table when readable, and what state the param was in otherwise.</summary>
public sealed record SplitCollarMemberTableRead(SplitCollarMemberTableStatus Status, SplitCollarMemberTable? Table, string? Problem);

public static class SplitCollarMemberTables
{
    /// <summary>Read the member-table param: none recorded / unknown format (≠1) / readable / unreadable. Deterministic; never writes.</summary>
    public static SplitCollarMemberTableRead Read(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (!parameters.TryGetValue("mem.ids", out var value))
            return new(SplitCollarMemberTableStatus.Missing, null, "成员编号表 mem.ids 缺失");
        // A parameter under this key that is not text is never parsed.
        if (value is not TemplateTextValue text)
            return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 mem.ids 不是文本");

        return Parse(text.Value);
    }

    /// <summary>
    /// Parse the persisted JSON (format 1 known; others → UnknownFormat, unreadable text → Unreadable, a role outside
    /// the template's catalogued roles or an invalid id, version or signature → InvalidEntry).
    /// </summary>
    public static SplitCollarMemberTableRead Parse(string json)
    {
        // A blank value is reported as Missing rather than Unreadable, so an empty parameter reads
        // the same as an absent one.
        if (string.IsNullOrWhiteSpace(json))
            return new(SplitCollarMemberTableStatus.Missing, null, "成员编号表 mem.ids 为空");

        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 mem.ids 不是可读的 JSON"); }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 mem.ids 不是 JSON 对象");
            // A fractional or out-of-range "fmt" such as 1.5 fails TryGetInt32 and counts as
            // Unreadable, not UnknownFormat.
            if (!root.TryGetProperty("fmt", out var fmt) || fmt.ValueKind != JsonValueKind.Number || !fmt.TryGetInt32(out var fmtValue))
                return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 mem.ids 缺少格式号");
            // A table with any other version is returned without contents, so callers never
            // compare it or write over it.
            if (fmtValue != 1)
                return new(SplitCollarMemberTableStatus.UnknownFormat, null,
                    "成员编号表格式 " + fmtValue.ToString(CultureInfo.InvariantCulture) + " 未登记（不比较、不改写）");

            var purchased = new Dictionary<string, Guid>(StringComparer.Ordinal);
            var dormantPrint = new Dictionary<string, SplitCollarDormantPrintMember>(StringComparer.Ordinal);
            var dormantPurchased = new Dictionary<string, Guid>(StringComparer.Ordinal);
            // Sections are checked in the order pur, dormantPur, dormantPrint, and only the first
            // failure is reported. An absent section is not an error; it just yields an empty map.
            var purchasedRead = ReadIds(root, "pur", purchased);
            if (purchasedRead is not null)
                return purchasedRead;
            var dormantRead = ReadIds(root, "dormantPur", dormantPurchased);
            if (dormantRead is not null)
                return dormantRead;
            if (root.TryGetProperty("dormantPrint", out var dormant))
            {
                if (dormant.ValueKind != JsonValueKind.Object)
                    return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 dormantPrint 不是对象");
                foreach (var entry in dormant.EnumerateObject())
                {
                    if (!SplitCollarTemplateDefinition.IsPrintRole(entry.Name))
                        return Invalid("休眠打印成员角色「" + entry.Name + "」未登记");
                    // All four checks share one message, so the first missing or ill-typed field
                    // of an entry makes the whole table InvalidEntry and discards everything read
                    // so far.
                    if (entry.Value.ValueKind != JsonValueKind.Object
                        || !entry.Value.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out var guid) || guid == Guid.Empty
                        || !entry.Value.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var version) || version < 1
                        || !entry.Value.TryGetProperty("sig", out var sig) || sig.ValueKind != JsonValueKind.String)
                        return Invalid("休眠打印成员「" + entry.Name + "」的编号、版本或签名无效");

                    // Assigning by key means a role repeated in the JSON keeps its last entry
                    // rather than failing. Any string is accepted as a signature, including an
                    // empty one.
                    dormantPrint[entry.Name] = new SplitCollarDormantPrintMember(guid, version, sig.GetString() ?? "");
                }
            }

            return new(SplitCollarMemberTableStatus.Ok,
                new SplitCollarMemberTable(purchased, dormantPrint, dormantPurchased), null);
        }
    }

    /// <summary>The parameter map WITH the member-table param set — the one place the key and the serialization meet.</summary>
    public static Dictionary<string, TemplateParameterValue> Write(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters, SplitCollarMemberTable table)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(table);
        // This returns a copy with an ordinal comparer; the caller's map is not changed, and any
        // existing "mem.ids" is replaced.
        return new Dictionary<string, TemplateParameterValue>(parameters, StringComparer.Ordinal)
        {
            ["mem.ids"] = new TemplateTextValue(table.ToJson())
        };
    }

    /// <summary>
    /// Every entry-level failure shares this prefix and the InvalidEntry status.
    /// </summary>
    private static SplitCollarMemberTableRead Invalid(string why)
        => new(SplitCollarMemberTableStatus.InvalidEntry, null, "成员编号表：" + why);

    /// <summary>
    /// Read a "pur"/"dormantPur" object into a role→guid map; null = absent or read fine, otherwise the failure.
    /// </summary>
    private static SplitCollarMemberTableRead? ReadIds(JsonElement root, string name, Dictionary<string, Guid> into)
    {
        // Returning null for an absent section lets Parse treat the section as empty.
        if (!root.TryGetProperty(name, out var element))
            return null;
        if (element.ValueKind != JsonValueKind.Object)
            return new(SplitCollarMemberTableStatus.Unreadable, null, "成员编号表 " + name + " 不是对象");
        foreach (var entry in element.EnumerateObject())
        {
            // Both "pur" and "dormantPur" are limited to purchased roles; dormant print roles are
            // checked separately.
            if (!SplitCollarTemplateDefinition.IsPurchasedRole(entry.Name))
                return Invalid("另备角色「" + entry.Name + "」未登记");
            if (entry.Value.ValueKind != JsonValueKind.String || !Guid.TryParse(entry.Value.GetString(), out var guid) || guid == Guid.Empty)
                return Invalid("另备件「" + entry.Name + "」的编号无效");

            // A duplicate role is overwritten, so the last one wins. The caller throws away a
            // partly filled map when an error is returned.
            into[entry.Name] = guid;
        }

        return null;
    }
}
