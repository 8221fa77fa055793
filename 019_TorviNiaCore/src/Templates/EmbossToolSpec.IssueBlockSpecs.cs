/*
 * Declares immutable records, most of them bound by System.Text.Json attributes to short or
 * snake_case JSON keys. A condition carries four boolean flags that can be queried by kind string,
 * issue and block specs tie keys to native codes, and a hole holds grid position, coordinates and
 * a diameter.
 */
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

public sealed record EmbossToolRecordCondition(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("group")] string Group,
    [property: JsonPropertyName("ck")] bool Ck,
    [property: JsonPropertyName("pr")] bool Pr,
    [property: JsonPropertyName("fit")] bool Fit,
    [property: JsonPropertyName("us")] bool Us)
{
    /// <summary>
    /// Matches the kind exactly and case-sensitively against the four flag keys; any other string,
    /// such as "CK", falls through to false.
    /// </summary>
    public bool In(string kind) => kind switch
    {
        "ck" => Ck,
        "pr" => Pr,
        "fit" => Fit,
        "us" => Us,
        _ => false,
    };
}

public sealed record EmbossToolIssueSpec(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("native_code")] string NativeCode,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("tab")] string Tab,
    [property: JsonPropertyName("group")] string Group,
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("tag")] string Tag,
    [property: JsonPropertyName("source")] string Source);

public sealed record EmbossToolBlockSpec(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("native_code")] string NativeCode,
    [property: JsonPropertyName("phrase_key")] string PhraseKey);

public sealed record FlowerFrogHole(string Id, string Key, int Ring, int Row, int Col, string Zone, double X, double Y, double D, string Name)
{
    /// <summary>
    /// The radius is derived on each read as half the diameter, so D = 3.0 gives R = 1.5.
    /// </summary>
    public double R => D / 2.0;
}
