/*
 * Carries one glTF material's texture image, with an optional name, base colour and opacity, plus
 * optional physically based maps and factors. Metalness, roughness, normal scale and occlusion
 * strength default to 1.
 */
namespace TorviNia.Core.Importing;

public sealed record GlbMaterialTextureResource(
    string FileName,
    byte[] Data,
    string? MaterialName = null,
    string? BaseColorHex = null,
    double? Opacity = null)
{
    /// <summary>
    /// The extra settings are init-only, so they are set with object initializers or `with`.
    /// </summary>
    public bool UsePhysicallyBasedRendering { get; init; }
    public double Metalness { get; init; } = 1;
    public double Roughness { get; init; } = 1;
    public string? MetallicRoughnessFileName { get; init; }
    public byte[]? MetallicRoughnessData { get; init; }
    public string? NormalFileName { get; init; }
    public byte[]? NormalData { get; init; }
    public double NormalScale { get; init; } = 1;
    public string? OcclusionFileName { get; init; }
    public byte[]? OcclusionData { get; init; }
    public double OcclusionStrength { get; init; } = 1;
}
