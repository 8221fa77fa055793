/*
 * Parses and prints fit references of the form id@version#grade, registers the snapshot formats
 * with their condition keys and labels, and loads fit profiles from JSON. FromJson turns one JSON
 * object into grades, an optional result, a raw condition-format token and a flat condition
 * dictionary, and skips malformed grade entries instead of failing. The condition format is
 * checked by ConditionFormatNumber against HoleShaftFitFormats.Registered. Condition values are
 * compared by SameValue, which uses a tolerance between doubles and ECMAScript-style text
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates.Engineering;

/// <summary>配合档引用的稳态文本，如 <c>GB/T 1801 H7@1#6</c>。</summary>
public sealed record HoleShaftFitReference(string Id, int Version, int? Grade)
{
    /// <summary>规格书标准配合代码正则，捕获标准代码、规格书版本和档号。</summary>
    private static readonly Regex Pattern = new(@"^(.+)@(\d+)(?:#(\d+))?$", RegexOptions.CultureInvariant);

    public static HoleShaftFitReference? Parse(string? reference)
    {
        // Null becomes the empty string, which never matches, so null input yields null. The first
        // group is greedy, so "a@b@3" gives Id "a@b", Version 3 and Grade null.
        var m = Pattern.Match(reference ?? "");
        if (!m.Success) return null;
        // NumberStyles.None accepts digits only, and TryParse fails on overflow, so a version
        // beyond int range rejects the whole reference.
        if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var version)) return null;
        // An overflowing grade does not reject the reference; it just leaves Grade null.
        int? grade = m.Groups[3].Success &&
                     int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
        return new HoleShaftFitReference(m.Groups[1].Value, version, grade);
    }

    public string ProfileKey => Id + "@" + Version.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The grade suffix appears only when a grade exists, and numbers are reprinted, so "X@01#06"
    /// comes back as "X@1#6".
    /// </summary>
    public string Text => ProfileKey + (Grade is { } g ? "#" + g.ToString(CultureInfo.InvariantCulture) : "");
}

/// <summary>已登记的孔—轴快照格式字面量。</summary>
public static class HoleShaftFitFormats
{
    /// <summary>当前孔—轴快照格式版本。</summary>
    public const int Current = 2;

    /// <summary>“bore-shaft”接口字面量。</summary>
    public const string BoreShaftInterface = "bore-shaft";

    /// <summary>
    /// ConditionFormatKnown tests membership in this list.
    /// </summary>
    public static IReadOnlyList<int> Registered => [1, 2];

    /// <summary>
    /// Unregistered formats get an empty description.
    /// </summary>
    public static string Description(int format) => format switch
    {
        1 => "格式 1（旧）：接口、名义孔径、补偿、工艺设备、材料",
        Current => "格式 2（当前）：接口、名义孔径、补偿（直径语义）、配合轴来源与实际尺寸、工艺设备、材料、层高、孔轴相对床面方向",
        _ => ""
    };

    /// <summary>
    /// Unregistered formats get no keys.
    /// </summary>
    public static IReadOnlyList<string> Keys(int format) => format switch
    {
        1 => ["iface", "d0", "comp", "dev", "mat"],
        Current => ["iface", "d0", "comp", "shaft", "dev", "mat", "lh", "dir"],
        _ => []
    };

    /// <summary>
    /// Together with ProcessKeys, this splits every format 2 key into a size group and a process
    /// group.
    /// </summary>
    public static IReadOnlyList<string> SizeKeys => ["iface", "d0", "comp", "shaft"];
    public static IReadOnlyList<string> ProcessKeys => ["dev", "mat", "lh", "dir"];

    /// <summary>
    /// Unknown keys fall back to the key itself as their label.
    /// </summary>
    public static string KeyName(string key) => key switch
    {
        "iface" => "接口类型（内孔—轴）",
        "d0" => "名义孔径",
        "comp" => "实际应用补偿（直径语义）",
        "shaft" => "配合轴来源与实际尺寸",
        "dev" => "工艺设备",
        "mat" => "材料",
        "lh" => "层高",
        "dir" => "孔轴相对床面方向",
        _ => key
    };

    public static IReadOnlyList<string> NotCovered =>
    [
        "外圆—孔座配合",
        "法兰止挡与支承环",
        "总长与套筒段",
        "倒角与端口材料",
        "整件网格与输出条件",
        "摩擦、磨损、润滑与寿命"
    ];

    /// <summary>
    /// Every value other than Miss and Unk, including undefined enum values, maps to "checked".
    /// </summary>
    public static string ComparisonKey(HoleShaftFitComparison comparison) => comparison switch
    {
        HoleShaftFitComparison.Miss => "miss",
        HoleShaftFitComparison.Unk => "unk",
        _ => "checked"
    };
}

/// <summary>配合规格书摘录，用作轴径确定性规则与孔—轴快照的数据来源。</summary>
public sealed record HoleShaftFitProfile
{
    /// <summary>
    /// SameValue applies this tolerance only when both values are doubles.
    /// </summary>
    public const double CompareEps = 1e-9;

    public required string Id { get; init; }
    public required int Version { get; init; }
    public string Name { get; init; } = "";
    public bool Fixture { get; init; }
    public string? Source { get; init; }
    public string Trial { get; init; } = "";
    public IReadOnlyList<HoleShaftFitGrade> Grades { get; init; } = Array.Empty<HoleShaftFitGrade>();
    public HoleShaftFitResult? Result { get; init; }
    public string At { get; init; } = "";

    /// <summary>条件格式版本字面量，保存原始 JSON 文本。</summary>
    public string? ConditionFormatToken { get; init; }
    public IReadOnlyDictionary<string, object?>? Condition { get; init; }

    /// <summary>
    /// Built like HoleShaftFitReference.ProfileKey, so a parsed reference can find its profile by
    /// string equality.
    /// </summary>
    public string Key => Id + "@" + Version.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A null number yields null; if grade numbers repeat, the first in list order wins.
    /// </summary>
    public HoleShaftFitGrade? Grade(int? no) => no is { } n ? Grades.FirstOrDefault(g => g.No == n) : null;

    /// <summary>条件格式数值版本号；当前支持格式与未来格式均以整数判断。</summary>
    public int? ConditionFormatNumber =>
        ConditionFormatToken is { Length: > 0 } token && token[0] != '"' &&
        int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var fmt)
            ? fmt
            : null;

    /// <summary>条件格式已登记且条件存在。</summary>
    public bool ConditionFormatKnown =>
        ConditionFormatNumber is { } f && HoleShaftFitFormats.Registered.Contains(f) && Condition is not null;

    /// <summary>
    /// A quoted token is decoded as a JSON string and any other token is shown raw; both are cut to
    /// 12 characters.
    /// </summary>
    public string? ConditionFormatText
    {
        get
        {
            if (ConditionFormatToken is not { } token) return null;
            if (token.Length >= 2 && token[0] == '"')
                return Clip(JsonSerializer.Deserialize<string>(token) ?? "");
            return Clip(token);
        }
    }

    /// <summary>
    /// Length counts UTF-16 code units, so a cut can split a surrogate pair.
    /// </summary>
    private static string Clip(string s) => s.Length <= 12 ? s : s[..12];

    /// <summary>
    /// A non-null fixture argument overrides the JSON "fixture" flag. Otherwise the flag is true
    /// only for a literal JSON true.
    /// </summary>
    public static HoleShaftFitProfile? FromJson(JsonElement profile, bool? fixture = null)
    {
        // Missing or non-string properties read as "", and Num reads missing or non-number
        // properties as null.
        string Str(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        double? Num(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        if (profile.ValueKind != JsonValueKind.Object) return null;
        var id = Str(profile, "id");
        // Returns null unless id is non-empty and ver is an integer within int range; ver 1.5
        // fails TryGetInt32.
        if (id.Length == 0 || !profile.TryGetProperty("ver", out var verV) ||
            verV.ValueKind != JsonValueKind.Number || !verV.TryGetInt32(out var ver))
            return null;
        var grades = new List<HoleShaftFitGrade>();
        if (profile.TryGetProperty("grades", out var gradesV) && gradesV.ValueKind == JsonValueKind.Array)
            foreach (var g in gradesV.EnumerateArray())
                if (g.ValueKind == JsonValueKind.Object &&
                    g.TryGetProperty("no", out var noV) && noV.ValueKind == JsonValueKind.Number && noV.TryGetInt32(out var no) &&
                    Num(g, "val") is { } val)
                {
                    var sem = Str(g, "sem");
                    // A grade is kept only with an integer no, a numeric val and sem exactly "dia"
                    // or "rad". Other entries are skipped, and list order is preserved.
                    if (sem is not ("dia" or "rad")) continue;
                    grades.Add(new HoleShaftFitGrade(no, Str(g, "mark"), sem, val));
                }
        HoleShaftFitResult? result = null;
        // A result is built whenever "result" is an object, even an empty one. A non-integer grade
        // becomes null.
        if (profile.TryGetProperty("result", out var resV) && resV.ValueKind == JsonValueKind.Object)
        {
            var st = Str(resV, "st");
            int? grade = resV.TryGetProperty("grade", out var gv) && gv.ValueKind == JsonValueKind.Number && gv.TryGetInt32(out var g) ? g : null;
            result = new HoleShaftFitResult(st, grade, Str(resV, "at"), Str(resV, "obs"));
        }
        // The raw JSON text is kept so ConditionFormatNumber can tell the number 2 from the string
        // "2". An absent or null condV gives a null token.
        string? condFormat = profile.TryGetProperty("condV", out var cfV) &&
                             cfV.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? cfV.GetRawText()
            : null;
        Dictionary<string, object?>? cond = null;
        if (profile.TryGetProperty("cond", out var condV) && condV.ValueKind == JsonValueKind.Object)
        {
            cond = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Numbers become doubles, booleans become the text "true" or "false", and arrays,
            // objects and null become null. A repeated name keeps its last value.
            foreach (var kv in condV.EnumerateObject())
                cond[kv.Name] = kv.Value.ValueKind switch
                {
                    JsonValueKind.Number => kv.Value.GetDouble(),
                    JsonValueKind.String => kv.Value.GetString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null
                };
        }
        // An empty src string is treated as absent.
        string? src = profile.TryGetProperty("src", out var srcV) && srcV.ValueKind == JsonValueKind.String && (srcV.GetString() ?? "").Length > 0
            ? srcV.GetString()
            : null;
        return new HoleShaftFitProfile
        {
            Id = id, Version = ver, Name = Str(profile, "n"),
            Fixture = fixture ?? (profile.TryGetProperty("fixture", out var f) && f.ValueKind == JsonValueKind.True),
            Source = src, Trial = Str(profile, "trial"), Grades = grades, Result = result,
            At = Str(profile, "at"), ConditionFormatToken = condFormat, Condition = cond
        };
    }

    /// <summary>
    /// Mixed types compare by text, so 2.0 and "2" are equal because ValueText(2.0) is "2".
    /// </summary>
    public static bool SameValue(object? a, object? b) =>
        a is double da && b is double db ? Math.Abs(da - db) <= CompareEps : ValueText(a) == ValueText(b);

    /// <summary>
    /// Null prints as "", so null and "" compare equal.
    /// </summary>
    public static string ValueText(object? value) => value is double d ? JsNumber(d) : value?.ToString() ?? "";

    /// <summary>以 ECMAScript 的写法输出特殊值与科学计数法指数。</summary>
    private static string JsNumber(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "Infinity" : "-Infinity";
        // Negative zero also prints "0", as in ECMAScript.
        if (value == 0) return "0";
        var s = value.ToString("R", CultureInfo.InvariantCulture);
        var exponent = s.IndexOf('E', StringComparison.Ordinal);
        if (exponent < 0) return s;
        var exp = int.Parse(s[(exponent + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        // Only the exponent is rewritten: "1E-07" becomes "1e-7", and "1E+21" becomes "1e+21".
        return s[..exponent] + "e" + (exp >= 0 ? "+" : "-") + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>登记档声明的 FDM 作用条件；拟合结论只属于这些条件。</summary>
    public string? ProcessDevice => Condition?.GetValueOrDefault("dev") as string;
    public string? ProcessMaterial => Condition?.GetValueOrDefault("mat") as string;
    /// <summary>
    /// Only a JSON number gives a value here; a layer height stored as a string reads as null.
    /// </summary>
    public double? ProcessLayerHeight => Condition?.GetValueOrDefault("lh") as double?;
    public string? ProcessDirection => Condition?.GetValueOrDefault("dir") as string;
}
