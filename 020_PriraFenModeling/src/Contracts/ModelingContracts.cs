/*
 * Describes the JSON shape of a modeling template catalog: categories hold templates, and each
 * template carries display text, font and slicing defaults, a 2D drawing layout, source meshes and
 * assembly parts. Each property binds a JSON key through JsonPropertyName, so C# names can differ
 * from wire names; for example, maxLineCharCount binds to MaximumLineCharacterCount. All records
 * are immutable, with init-only properties.
 */
using System.Text.Json.Serialization;

namespace PriraFen.Modeling.Contracts;

public sealed record ModelingCategoryContract
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so a category whose JSON omits templates can still be enumerated
    /// without a null check.
    /// </summary>
    [JsonPropertyName("templates")]
    public IReadOnlyList<ModelingTemplateContract> Templates { get; init; } = [];
}

public sealed record ModelingTemplateContract
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("modelingType")]
    public string ModelingType { get; init; } = string.Empty;

    [JsonPropertyName("helpUrl")]
    public string HelpUrl { get; init; } = string.Empty;

    [JsonPropertyName("thumbnailUrl")]
    public string ThumbnailUrl { get; init; } = string.Empty;

    [JsonPropertyName("validFonts")]
    public IReadOnlyList<string> ValidFonts { get; init; } = [];

    [JsonPropertyName("defaultSlicingSetting")]
    public string DefaultSlicingSetting { get; init; } = string.Empty;

    /// <summary>
    /// Starts as a fresh Draw2D record, so an absent draw2D key yields an instance whose own
    /// members are null or zero rather than a null Draw2D.
    /// </summary>
    [JsonPropertyName("draw2D")]
    public ModelingDraw2DContract Draw2D { get; init; } = new();

    /// <summary>
    /// The JSON key srcMeshes binds here; like the other lists in this record, it defaults to empty
    /// when the key is missing.
    /// </summary>
    [JsonPropertyName("srcMeshes")]
    public IReadOnlyList<ModelingSourceMeshContract> SourceMeshes { get; init; } = [];

    [JsonPropertyName("parts")]
    public IReadOnlyList<ModelingAssemblyPartContract> Parts { get; init; } = [];
}

/// <summary>
/// None of these members have initializers, unlike the other contracts: missing keys leave the
/// lists and strings null and the numbers zero, so readers must check before indexing into
/// ImageSize, TextRect or RectOrigin.
/// </summary>
public sealed record ModelingDraw2DContract
{
    [JsonPropertyName("imageSize")]
    public IReadOnlyList<double> ImageSize { get; init; }

    [JsonPropertyName("textRect")]
    public IReadOnlyList<double> TextRect { get; init; }

    [JsonPropertyName("rectOrigin")]
    public IReadOnlyList<double> RectOrigin { get; init; }

    [JsonPropertyName("imageUrl")]
    public string ImageUrl { get; init; }

    [JsonPropertyName("overflow")]
    public string Overflow { get; init; }

    [JsonPropertyName("fontSize")]
    public double FontSize { get; init; }

    [JsonPropertyName("maxLineCharCount")]
    public int MaximumLineCharacterCount { get; init; }

    [JsonPropertyName("maxLineCount")]
    public int MaximumLineCount { get; init; }
}
