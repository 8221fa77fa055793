using System.Text.Json.Serialization;

namespace PriraFen.Modeling.Contracts;

/// <summary>
/// A source mesh a template offers ("srcMeshes"); absent strings read as empty.
/// </summary>
public sealed record ModelingSourceMeshContract
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("imageUrl")]
    public string ImageUrl { get; init; } = string.Empty;
}

/// <summary>
/// An assembly part ("parts") and the choices it offers; a missing "items" field reads as an
/// empty list.
/// </summary>
public sealed record ModelingAssemblyPartContract
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("items")]
    public IReadOnlyList<ModelingSourceMeshContract> Items { get; init; } = [];
}
