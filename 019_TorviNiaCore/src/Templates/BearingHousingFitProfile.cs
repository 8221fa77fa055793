/*
 * Holds one selected fit profile, built from a JSON object by FromJson and read through computed
 * properties. FromJson returns null unless id is non-empty, ver is an Int32 number, val is a
 * number, and sem is "dia" or "rad". Optional nested objects are read leniently through Str and
 * Num, so missing or wrongly typed fields become empty strings, null or NaN instead of failing the
 * parse. The condV value is kept as raw JSON text, which ConditionFormatNumber,
 * ConditionFormatKnown, ConditionFormatCurrent and ConditionFormatText then interpret for
 * comparison and display.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// Immutable selected fit profile.
/// </summary>
public sealed record BearingHousingFitProfile
{
    public required string Id { get; init; }
    public required int Version { get; init; }
    public required string Name { get; init; }
    public bool Fixture { get; init; }
    public string Trial { get; init; } = "";
    public BearingHousingFitTarget? Target { get; init; }
    public required string Semantics { get; init; }
    public required double Value { get; init; }
    public double? GeneratedSeatDiameter { get; init; }
    public string SeatForm { get; init; } = "";
    public double? SeatLength { get; init; }
    public BearingHousingFitProfileProcess? Process { get; init; }
    public BearingHousingFitResult? Result { get; init; }
    public string At { get; init; } = "";
    public string? ConditionFormatToken { get; init; }
    /// <summary>
    /// Joins Id and Version with "@" using the invariant culture so the key does not vary with
    /// locale, for example "h7@3".
    /// </summary>
    public string Key => Id + "@" + Version.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A "rad" value is doubled to give the full amount, so 0.015 becomes 0.03; any other semantics
    /// returns Value unchanged.
    /// </summary>
    public double Total => Semantics == "rad" ? 2 * Value : Value;

    /// <summary>The FORMAT VALUE the condition text holds as a number, or null
    /// when the token is text.</summary>
    public double? ConditionFormatNumber
    {
        get
        {
            var t = ConditionFormatToken;
            // A token starting with a quote is raw JSON string text, so it never counts as a
            // number: "2" gives 2, while "\"2\"" and an empty token give null.
            return t is { Length: > 0 } && t[0] != '"'
                && double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? n : null;
        }
    }

    /// <summary>The condition text uses a FORMAT-VALUE wire type this version
    /// recognizes.</summary>
    public bool ConditionFormatKnown =>
        ConditionFormatNumber is { } c
        && BearingHousingTemplateDefinition.FitConditionFormats
            .Any(f => f == (double)c);

    /// <summary>Stored as the current format number (2).</summary>
    public bool ConditionFormatCurrent => ConditionFormatKnown
        && ConditionFormatNumber == 2;

    public BearingHousingFitCondition? Condition { get; init; }

    /// <summary>The condition text itself (bounded so a crafted record
    /// cannot blow up the UI), or null when there is no token.</summary>
    public string? ConditionFormatText
    {
        get
        {
            var t = ConditionFormatToken;
            if (t is null) return null;
            // A token that is unquoted or shorter than two characters is shown as-is, while a
            // quoted token is JSON-decoded first, so "\"abc\"" displays as abc; a decoded null
            // shows as empty.
            return t.Length < 2 || t[0] != '"'
                ? Clip(t)
                : Clip(JsonSerializer.Deserialize<string>(t) ?? "");
        }
    }

    /// <summary>
    /// Keeps at most the first 12 characters, so a 20-character text is cut to 12 and shorter text
    /// is unchanged.
    /// </summary>
    static string Clip(string s) => s.Length > 12 ? s[..12] : s;

    /// <summary>Canonical JSON for operation params, history and capture.</summary>
    public static BearingHousingFitProfile? FromJson(JsonElement profile)
    {
        if (profile.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = Str(profile, "id");
        // These are the only fields that make the whole record invalid; a non-integer ver such as
        // 2.5 fails TryGetInt32 and rejects the profile.
        if (id.Length == 0
            || !profile.TryGetProperty("ver", out var ver) || ver.ValueKind != JsonValueKind.Number
            || !ver.TryGetInt32(out var version)
            || Num(profile, "val") is not { } val)
        {
            return null;
        }

        var semantics = Str(profile, "sem");
        // Only these two tokens are accepted, which Total relies on to decide whether to double
        // Value.
        if (semantics is not ("dia" or "rad"))
        {
            return null;
        }

        // Missing or non-numeric D or B become NaN rather than rejecting the profile, so callers
        // must check for NaN.
        BearingHousingFitTarget? target = profile.TryGetProperty("target", out var tg)
            && tg.ValueKind == JsonValueKind.Object
            ? new(Str(tg, "spec"), Num(tg, "D") ?? double.NaN, Num(tg, "B") ?? double.NaN)
            : null;

        BearingHousingFitProfileProcess? process = profile.TryGetProperty("proc", out var pr)
            && pr.ValueKind == JsonValueKind.Object
            ? new(Str(pr, "mat"), Str(pr, "dev"), Num(pr, "lh") ?? double.NaN, Str(pr, "dir"))
            : null;

        BearingHousingFitResult? result = profile.TryGetProperty("result", out var rs)
            && rs.ValueKind == JsonValueKind.Object
                ? new(Str(rs, "st"), Str(rs, "at"), Str(rs, "cond"))
                : null;

        // Dseat is read only when gen is an object, and is null if it is absent there.
        var gen = profile.TryGetProperty("gen", out var gn) && gn.ValueKind == JsonValueKind.Object
            ? Num(gn, "Dseat")
            : null;
        // Seat form and length are read only from an object, otherwise they default to an empty
        // string and null.
        var hasSeat = profile.TryGetProperty("seat", out var se) && se.ValueKind == JsonValueKind.Object;

        // The stamped number's presence is NOT implied by cond's presence (a
        // project file may carry cond without it, or even with a null value),
        // so parse it on its own.
        var condNum = profile.TryGetProperty("condV", out var cnv)
            && cnv.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                ? cnv.GetRawText() : null;

        // The cond property is handed over whatever its JSON kind, and it is parsed separately
        // from the condV token read above.
        var cond = profile.TryGetProperty("cond", out var cn)
            ? BearingHousingFitCondition.FromJson(cn)
            : null;

        return new BearingHousingFitProfile
        {
            Id = id,
            Version = version,
            Name = Str(profile, "n"),
            Fixture = profile.TryGetProperty("fixture", out var fix)
                && fix.ValueKind == JsonValueKind.True,
            Trial = Str(profile, "trial"),
            Target = target,
            Semantics = semantics,
            Value = val,
            GeneratedSeatDiameter = gen,
            SeatForm = hasSeat ? Str(se, "form") : "",
            SeatLength = hasSeat ? Num(se, "L") : null,
            Process = process,
            Result = result,
            At = Str(profile, "at"),
            ConditionFormatToken = condNum,
            Condition = cond,
        };
    }

    /// <summary>
    /// Gives an empty string for a missing property or any non-string kind, including JSON null.
    /// </summary>
    internal static string Str(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Gives null for a missing or non-number property, and reads numbers through GetDouble.
    /// </summary>
    internal static double? Num(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
