using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// Reads, writes, inserts, removes, reorders and renumbers the per-slot `r1…` route records of the cable organizer
/// template, and groups routes that share identical dimensions.
/// </summary>
public static class CableOrganizerRoutes
{
    /// <summary>
    /// Route count from "n", accepting an integer or a rounded number and clamped to 0..8; a
    /// missing key or any other value type counts as 0.
    /// </summary>
    public static int Count(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Math.Clamp(values.TryGetValue("n", out var v)
            ? (v is TemplateIntegerValue iv ? iv.Value : v is TemplateNumberValue nv ? (int)Math.Round(nv.Value) : 0)
            : 0, 0, 8);

    /// <summary>
    /// Reads one 1-based slot. A missing id gives "", but every number and flag key must exist or
    /// the indexer throws; a number key holding a non-number value reads as NaN.
    /// </summary>
    public static CableOrganizerSlot Read(IReadOnlyDictionary<string, TemplateParameterValue> values, int slot)
    {
        string Id() => values.TryGetValue(CableOrganizerTemplateDefinition.SlotId(slot, "id"), out var v) && v is TemplateTextValue t ? t.Value : "";
        double N(string f) => values[CableOrganizerTemplateDefinition.SlotId(slot, f)] is TemplateNumberValue v ? v.Value : double.NaN;
        bool B(string f) => values[CableOrganizerTemplateDefinition.SlotId(slot, f)] is TemplateBooleanValue v && v.Value;
        return new CableOrganizerSlot(Id(), N("d"), N("D"), N("wo"), N("wn"), B("own"), B("conn.on"), N("conn.w"), N("conn.h"), N("conn.bd"));
    }

    public static IReadOnlyList<CableOrganizerSlot> ReadAll(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var list = new List<CableOrganizerSlot>();
        // Only the first Count slots are read, so records in higher slots stay hidden until n
        // grows.
        list.AddRange(Enumerable.Range(1, Count(values)).Select(k => Read(values, k)));
        return list.AsReadOnly();
    }

    public static void Write(IDictionary<string, TemplateParameterValue> values, int slot, CableOrganizerSlot record)
    {
        values[CableOrganizerTemplateDefinition.SlotId(slot, "id")] = new TemplateTextValue(record.Id);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "d")] = new TemplateNumberValue(record.D);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "D")] = new TemplateNumberValue(record.Hole);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "wo")] = new TemplateNumberValue(record.Wo);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "wn")] = new TemplateNumberValue(record.Wn);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "own")] = new TemplateBooleanValue(record.Own);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "conn.on")] = new TemplateBooleanValue(record.ConnOn);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "conn.w")] = new TemplateNumberValue(record.ConnW);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "conn.h")] = new TemplateNumberValue(record.ConnH);
        values[CableOrganizerTemplateDefinition.SlotId(slot, "conn.bd")] = new TemplateNumberValue(record.ConnBoot);
    }

    /// <summary>The sequence number of an `r1…` id, 0 when unparseable.</summary>
    public static long Sequence(string id)
        => id.Length > 1 && id[0] == 'r' && long.TryParse(id.AsSpan(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    public static string IdOf(long sequence) => "r" + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Every non-empty id across ALL slots (not just the first `n`).</summary>
    public static IEnumerable<string> AllIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Enumerable.Range(1, 8)
            .Select(k => values.TryGetValue(CableOrganizerTemplateDefinition.SlotId(k, "id"), out var v) && v is TemplateTextValue t ? t.Value : "")
            .Where(s => s.Length > 0);

    /// <summary>
    /// Callers get a new dictionary and the input is never mutated; the operations below return
    /// this copy.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>
    /// Gives every used slot a new id from `allocate` in slot order and clears the ids of unused slots,
    /// keeping every other value unchanged.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Renumber(IReadOnlyDictionary<string, TemplateParameterValue> values, Func<string> allocate)
    {
        ArgumentNullException.ThrowIfNull(allocate);

        var result = Copy(values);
        var count = Count(values);
        for (var k = 1; k <= 8; k++)
        {
            // allocate is called exactly once per used slot, in slot order, so the new ids rise
            // from slot 1 upward.
            result[CableOrganizerTemplateDefinition.SlotId(k, "id")] = new TemplateTextValue(k <= count ? allocate() : "");
        }
        return result;
    }

    /// <summary>
    /// Inserts `count` routes AFTER 1-based `after` (`0`=front), duplicated from 1-based `source`, each with a FRESH id from
    /// `allocate` and `Own` set when the routes are in mixed mode. Returns null when the request is out of range.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? Insert(IReadOnlyDictionary<string, TemplateParameterValue> values, int after, int source, int count, Func<string> allocate)
    {
        ArgumentNullException.ThrowIfNull(allocate);

        var existing = Count(values);
        // The result must stay within 8 slots, and source must be an existing route; after may
        // equal existing to append.
        if (count < 1 || existing + count > 8 || after < 0 || after > existing || source < 1 || source > existing) return null;

        var list = ReadAll(values).ToList();
        // Indexing "dmode" directly means Insert throws when the key is absent.
        var mixed = values["dmode"] is TemplateEnumValue e && e.Value == "mixed";
        var src = list[source - 1];
        // Each copy gets its own allocate() call, so inserting 3 copies consumes 3 fresh ids; the
        // source record keeps its id.
        var copies = Enumerable.Range(0, count).Select(_ => src with { Id = allocate(), Own = mixed }).ToList();
        // InsertRange at index after puts the copies behind route after, so after=0 prepends them.
        list.InsertRange(after, copies);
        return WriteList(values, list);
    }

    private static Dictionary<string, TemplateParameterValue>? WriteList(IReadOnlyDictionary<string, TemplateParameterValue> values, List<CableOrganizerSlot> list)
    {
        var result = Copy(values);
        // All 8 slots are rewritten, so slots beyond the new count are reset to Empty instead of
        // keeping stale records.
        for (var k = 1; k <= 8; k++) Write(result, k, k <= list.Count ? list[k - 1] : Empty);
        result["n"] = new TemplateIntegerValue(list.Count);
        return result;
    }

    public static Dictionary<string, TemplateParameterValue>? Remove(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyCollection<int> indices)
    {
        var existing = Count(values);
        // At least one route must remain, and every index must name an existing route. Duplicate
        // indices count twice here, so removing {2,2} from 3 routes is refused even though only
        // one route would go.
        if (indices.Count == 0 || existing - indices.Count < 1 || indices.Any(i => i < 1 || i > existing)) return null;
        // Indices are 1-based, hence i + 1.
        var list = ReadAll(values).Where((_, i) => !indices.Contains(i + 1)).ToList();
        return WriteList(values, list);
    }

    public static Dictionary<string, TemplateParameterValue>? Move(IReadOnlyDictionary<string, TemplateParameterValue> values, int index, int dir)
    {
        var n = Count(values);
        // dir is added as is, so with dir = -1 or +1 this swaps with a neighbour; for example
        // index 1 with dir -1 gives j = 0 and returns null.
        var j = index + dir;
        if (index < 1 || index > n || j < 1 || j > n) return null;
        var list = ReadAll(values).ToList();
        (list[index - 1], list[j - 1]) = (list[j - 1], list[index - 1]);
        return WriteList(values, list);
    }

    /// <summary>The record written into unused slots.</summary>
    public static CableOrganizerSlot Empty { get; } = new("", 6.0, 6.7, 6.5, 3.2, false, false, 11.0, 6.5, 5.0);

    /// <summary>
    /// True when the route has a connector, the routes are in mixed mode, or the route owns nominals that differ
    /// from the equipment's.
    /// </summary>
    public static bool HasOwnSettings(IReadOnlyDictionary<string, TemplateParameterValue> values, int slot)
    {
        double Eq(string f) => ((TemplateNumberValue)values["eq." + f]).Value;
        var s = Read(values, slot);
        // A connector or mixed mode counts as its own settings, whatever Own says.
        if (s.ConnOn) return true;
        if (values["dmode"] is TemplateEnumValue ms && ms.Value == "mixed") return true;
        if (!s.Own) return false;
        // Only the four nominals are compared with the eq.* values, each within 1e-9; all four eq
        // keys must hold numbers or the cast throws.
        return Math.Abs(s.D - Eq("d")) > 1e-9 || Math.Abs(s.Hole - Eq("D")) > 1e-9 || Math.Abs(s.Wo - Eq("wo")) > 1e-9 || Math.Abs(s.Wn - Eq("wn")) > 1e-9;
    }

    /// <summary>
    /// Groups rows by an IDENTICAL four-number code (d, D, wo, wn rounded to 4 decimals), in order of first
    /// appearance; rows need not be contiguous to share a group.
    /// </summary>
    public static IReadOnlyList<CableOrganizerValueGroup> ValueGroups(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var groups = new List<(string Key, List<int> Indices, CableOrganizerSlot Section)>();
        var list = ReadAll(values);
        for (var i = 0; i < list.Count; i++)
        {
            var s = list[i];
            // Rounding to 4 decimals before formatting makes 6.00001 and 6.0 share the key "6".
            var key = string.Join("|", new[] { s.D, s.Hole, s.Wo, s.Wn }.Select(v => Math.Round(v, 4).ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            // A default tuple has null Indices, which marks "no group yet". The search is linear,
            // so grouping costs O(n²) over at most 8 rows.
            var candidate = groups.FirstOrDefault(x => x.Key == key);
            // Indices are 0-based list positions, and Section is the first row seen with that key.
            if (candidate.Indices is null) groups.Add((key, new List<int> { i }, s));
            else candidate.Indices.Add(i);
        }
        var result = new List<CableOrganizerValueGroup>();
        result.AddRange(groups.Select(g => new CableOrganizerValueGroup(g.Indices, g.Section)));
        return result.AsReadOnly();
    }
}
