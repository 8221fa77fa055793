/*
 * Immutable record of an object's base color, opacity and optional imported material.
 */
namespace TorviNia.Core.Services;

internal sealed record CadProjectV2Appearance
{
    public string BaseColorHex { get; init; } = "#27C6D9";
    public double Opacity { get; init; } = 1.0;
    public CadProjectV2MaterialData? ImportedMaterial { get; init; }
}
