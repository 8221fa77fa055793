/*
 * Holds a JSON string reader that returns null instead of throwing, plus immutable records
 * describing photo plaque evidence and per-record facts, which compare by value.
 */
using TorviNia.AiServer.Contracts;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class PhotoPlaqueParameterResolver {
    internal static string ReadString(JsonElement o, string name) {
        // Yields null when the property is absent or not a JSON string, so a value like 5 or true
        // reads as null rather than "5".
        return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}

public sealed record PhotoPlaqueEvidenceChange(
    string Key, string Name, string Group, string From, string To, string Detail);

public sealed record PhotoPlaqueEvidence(
    string Kind,
    string State,
    IReadOnlyList<PhotoPlaqueEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Expected)> Missing,
    string Broken,
    string Link,
    int? CheckRule);

public sealed record PhotoPlaqueRecordFacts(
    string PanelSignature,
    string SupportSignature,
    bool Valid,
    bool SourceEditable = true,
    string ResourceToken = "#unk",
    string AdoptToken = "full",
    (double Px, double Py)? ModelLoad = null)
{
    /// <summary>
    /// Shared placeholder with null signatures and Valid false, while the other parameters keep
    /// their declared defaults.
    /// </summary>
    public static PhotoPlaqueRecordFacts None { get; } = new(null, null, false);
}
