/*
 * Immutable record bundling a design's source inputs, assets, lineage and optional AI context into
 * init-only properties set from the constructor.
 */
using System.Text.Json.Serialization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal sealed record SelritiaxDesignContext(
    CadDesignInput[] SourceInputs,
    CadDesignAsset[] Assets,
    CadDesignLineage Lineage,
    CadDesignAiContext? AiContext = null)
{
    public CadDesignInput[] SourceInputs { get; init; } = SourceInputs;

    public CadDesignAsset[] Assets { get; init; } = Assets;

    public CadDesignLineage Lineage { get; init; } = Lineage;

    /// <summary>
    /// System.Text.Json skips this property when writing a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadDesignAiContext? AiContext { get; init; } = AiContext;
}
