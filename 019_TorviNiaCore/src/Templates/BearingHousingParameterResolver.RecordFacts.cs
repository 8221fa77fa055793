/*
 * Helpers that turn values into the text and list forms used for housing record facts, plus two
 * records that carry those facts. Numbers pass through BearingHousingFitCondition.R9 and Write, so
 * rows built here match that class's output.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver
{
    private static string? LookupString(string name, JsonObject? lookup)
    {
        var s = lookup?[name] as JsonValue;
        return s is not null && s.TryGetValue<string>(out var v) ? v : null;
    }
    internal static object RoundedNumber(double v)
        => BearingHousingFitCondition.R9(v);
    /// <summary>
    /// An unresolved bearing gives no row; otherwise the row holds the source, Ri, Ro and a forbid
    /// or unk band, in that order.
    /// </summary>
    private static object? FaceRow(BearingHousingFaceData f, BearingHousingBearing bearing)
        => bearing.Unresolved ? null
        : new List<object?> { f.Source, RoundedNumber(f.Ri), RoundedNumber(f.Ro), (f.Outside == BearingHousingOutsideBand.Forbid ? "forbid" : "unk") };
    private static void AddRow(string key, object? value, List<KeyValuePair<string, string>> rows)
        => rows.Add(new(key, BearingHousingFitCondition.Write(value)));
    internal static string DisplayText(object? x)
        => x switch
        {
            double n => JsNumber(n),
            bool b => b ? "true" : "false",
            List<object?> l => BearingHousingFitCondition.Write(l),
            null => "",
            _ => x.ToString() ?? ""
        };
    internal static double AsNumber(object? x)
        => x is double n ? n : double.NaN;
    /// <summary>
    /// An index past the end gives the JSON text null, while TextAt gives an empty string there and
    /// for a null item.
    /// </summary>
    internal static string JsonAt(IReadOnlyList<object?> l, int i)
        => i >= l.Count ? "null" : BearingHousingFitCondition.Write(l[i]);
    internal static string TextAt(IReadOnlyList<object?> l, int i)
        => i >= l.Count || l[i] is not { } o ? ""
        : o is double n ? JsNumber(n) : o.ToString() ?? "";
    /// <summary>
    /// Null becomes a dash, and longer ids are cut to their first eight characters.
    /// </summary>
    internal static string ShortId(string? s)
        => s is null ? "—" : (s.Length <= 8 ? s : s[..8]);
}

public sealed record BearingHousingRecordFacts(IReadOnlyDictionary<string, string> Signatures, bool Valid)
{
    /// <summary>
    /// A shared empty instance, with no signatures and Valid false.
    /// </summary>
    public static BearingHousingRecordFacts None { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal), false);
}

public sealed record BearingHousingEvidenceChange(string Key, string Name, string Group, string From, string To, string Detail);
