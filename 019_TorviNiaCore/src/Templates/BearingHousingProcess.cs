namespace TorviNia.Core.Templates;

/// <summary>
/// Materiál, zařízení a výška vrstvy tisku.
/// </summary>
public sealed record BearingHousingProcess(
    string Material,
    string Device,
    double LayerHeight);
