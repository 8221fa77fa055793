using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver
{
    /// <summary>Each parameter as (key, canonical text), sorted by key, without id.log and res.lost; then the
    /// typed raw inputs as ("raw:" key, text), sorted by key.</summary>
    public static IEnumerable<(string key, string text)> CanonicalRows(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (pair.Key is "id.log" or "res.lost") continue;
            yield return (pair.Key, ValueText(pair.Value));
        }
        if (raw is null) yield break;
        foreach (var pair in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
            yield return ("raw:" + pair.Key, pair.Value);
    }

    /// <summary>Canonical text of the parameters and raw inputs; equal text means equal semantics.</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        var s = new StringBuilder();
        foreach (var (key, text) in CanonicalRows(values, raw))
            s.Append(key).Append('=').Append(text).Append('\u001F');
        return s.ToString();
    }

    /// <summary>
    /// A copied housing starts unlinked, with its record states, hidden record fields and history
    /// emptied (same form as the bushing's), so copies never share a trail.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var set = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var kind in BearingHousingTemplateDefinition.RecordKinds)
        {
            set[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in BearingHousingTemplateDefinition.RecordHiddenSuffixes)
                set[kind + "." + suffix] = new TemplateTextValue("");
            set[BearingHousingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue("");
        }
        return set;
    }

    /// <summary>Equal canonical text of both sides, each with its own raw inputs.</summary>
    public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b,
        IReadOnlyDictionary<string, string>? rawA = null, IReadOnlyDictionary<string, string>? rawB = null)
        => Canonical(a, rawA) == Canonical(b, rawB);

    /// <summary>Key of the parameter inputs: every pair sorted by key, with a type tag and the length-prefixed value text.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var b = new StringBuilder(values.Count * 16);
        foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var text = ValueText(pair.Value);
            b.Append(pair.Key).Append('=')
             .Append(pair.Value is TemplateNumberValue ? 'n' : pair.Value is TemplateIntegerValue ? 'i' : pair.Value is TemplateEnumValue ? 'e' :
                     pair.Value is TemplateBooleanValue ? 'b' : pair.Value is TemplateTextValue ? 't' : '?')
             .Append(text.Length).Append(':').Append(text).Append('\u001F');
        }
        return b.ToString();
    }

    /// <summary>The inputs one member's geometry depends on: the structure and every geometry or source row,
    /// numeric fields only where the field names the member.</summary>
    public static string MemberInputKey(IReadOnlyDictionary<string, TemplateParameterValue> values, string role,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        var s = new StringBuilder(role).Append('|');
        foreach (var (key, text) in CanonicalRows(values, raw))
        {
            var k = key.StartsWith("raw:", StringComparison.Ordinal) ? key[4..] : key;
            var uses = BearingHousingTemplateDefinition.Field(k) is { } f
                ? f.Members.Contains(role, StringComparison.Ordinal)
                : ChangeDependency(k) is "geo" or "src";
            if (uses) s.Append(key).Append('=').Append(text).Append('\u001F');
        }
        return s.ToString();
    }

    /// <summary>Whether one numeric field is in effect, by the field table's structure and "in effect when" columns.</summary>
    private static bool FieldActive(IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingFieldSpec f,
        IReadOnlyDictionary<string, string>? raw)
    {
        var structure = StructureKey(values);
        if (!f.Structures.Split('／').Contains(structure)) return false;
        double V(string key) => Value(values, key, raw);
        return f.Dormant switch
        {
            "后端面资料已知时生效" => SourceKnown(T(values, "brg.cr.src")),
            "前端面资料已知时生效" => SourceKnown(T(values, "brg.cf.src")),
            "开启入口卡边时生效" => LipOn(values),
            "开启轴向限位盖时生效" or "S02 开启限位盖时生效" => RetainerOn(values),
            "盖鼻投影＞0 时生效" => RetainerOn(values) && V("ret.pN") > 1e-9,
            "S02 四孔时生效" => T(values, "fl.pat") != "2",
            "沉台深＞0 时生效" => V("mnt.cbH") > 1e-9,
            "采用轴段参考时生效" => Flag(values, "env.shaft.use", false),
            _ => true,
        };
    }

    /// <summary>The numeric fields in effect for these values, in field-table order.</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        return BearingHousingTemplateDefinition.Fields.Where(f => FieldActive(values, f, raw)).Select(f => f.Key).ToList();
    }

    /// <summary>The numeric fields not in effect (kept, but not used by the current geometry).</summary>
    public static IReadOnlyList<string> DormantKeys(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        var active = ActiveKeys(values, raw).ToHashSet(StringComparer.Ordinal);
        return BearingHousingTemplateDefinition.NumberKeys.Where(k => !active.Contains(k)).ToList();
    }

    /// <summary>Range error of one numeric field, or null: an empty optional field is no error, a blank or unreadable
    /// one is, and so is a value outside the field's supported domain (boundaries included).</summary>
    public static string? RangeError(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        if (BearingHousingTemplateDefinition.Field(key) is not { } f) return null;
        string? text = raw != null && raw.TryGetValue(key, out var t) ? t : null;
        var v = Value(values, key, raw);
        if (!double.IsFinite(v))
        {
            if (f.Optional && (text is null || IsBlank(text))) return null;
            return text is null || IsBlank(text) ? Phrase("field.blank") : Phrase("field.format", text);
        }
        return v < f.Min - 1e-9 || v > f.Max + 1e-9
            ? Phrase("field.range", R(f.Min, 3), R(f.Max, 3), f.Unit, f.Dynamic)
            : null;
    }

    /// <summary>Range errors of the given (active) fields, keyed by field.</summary>
    public static IReadOnlyDictionary<string, string> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string> keys, IReadOnlyDictionary<string, string>? raw = null)
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in keys)
            if (RangeError(values, key, raw) is { } e) errors[key] = e;
        return errors;
    }

    /// <summary>Range errors of the fields not in effect.</summary>
    public static IReadOnlyDictionary<string, string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null) =>
        FieldErrors(values, DormantKeys(values, raw), raw);

    /// <summary>Findings on the chosen configuration: an unsupported structure and a switched-off rear shoulder block;
    /// a retainer asked for on S03 only lies dormant.</summary>
    public static IReadOnlyList<BearingHousingStructureIssue> StructureIssues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var issues = new List<BearingHousingStructureIssue>();
        var key = StructureKey(values);
        if (!BearingHousingTemplateDefinition.IsStructure(key)) issues.Add(new("struct.bad", Phrase("struct.bad", key), true));
        if (!Flag(values, "sh.on", true)) issues.Add(new("struct.shoulderOff", Phrase("struct.shoulderOff"), true));
        if (key == "S03" && T(values, "fr.mode") == "ret") issues.Add(new("struct.s03ret", Phrase("struct.s03ret"), false));
        return issues;
    }
}
