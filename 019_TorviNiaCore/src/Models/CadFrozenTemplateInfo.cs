using System.Text.Json.Serialization;

namespace TorviNia.Core.Models;

/// <summary>
/// Identité + sources visuelles d'un gabarit figé. Le geometryFingerprint épingle l'exacte
/// version de la géométrie ; templateId + generatorVersion épinglent la décision.
/// </summary>
public sealed record CadFrozenTemplateInfo(string TemplateId, string Role, int GeneratorVersion, string GeometryFingerprint)
{
    /// <summary>
    /// Image sources are keyed by string; System.Text.Json writes each byte array as a Base64
    /// string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }

    /// <summary>
    /// Null means no restriction list was given and the key is left out; an empty list is still
    /// written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ManufacturingRestrictions { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? SourceConditions { get; init; }
}
