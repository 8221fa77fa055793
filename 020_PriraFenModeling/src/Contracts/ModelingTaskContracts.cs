using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraFen.Modeling.Contracts;

/// <summary>
/// A task snapshot read back from the modeling service; Result stays null until the task has one.
/// </summary>
public sealed record ModelingTaskContract
{
    [JsonPropertyName("status")]
    public ModelingStatus Status { get; init; }

    [JsonPropertyName("result")]
    public ModelingTaskResultContract? Result { get; init; }
}

/// <summary>
/// The generated meshes of a finished task: their unit and download URLs.
/// </summary>
public sealed record ModelingTaskResultContract
{
    [JsonPropertyName("unit")]
    public string Unit { get; init; } = string.Empty;

    [JsonPropertyName("meshUrls")]
    public IReadOnlyList<string> MeshUrls { get; init; } = [];
}

/// <summary>
/// Reads a status name ignoring case; any other name or token reads as Unknown rather than
/// failing, and a status is written as its name.
/// </summary>
public sealed class ModelingStatusJsonConverter : JsonConverter<ModelingStatus>
{
    public override ModelingStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            reader.Skip();
            return ModelingStatus.Unknown;
        }

        var value = reader.GetString();
        return Enum.TryParse<ModelingStatus>(value, ignoreCase: true, out var status) && Enum.IsDefined(status)
            ? status
            : ModelingStatus.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, ModelingStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
