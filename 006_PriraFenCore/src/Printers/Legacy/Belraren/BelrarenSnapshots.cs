/*
 * Immutable records for temperatures and firmware identity, plus a response record that bundles
 * both with its kind, raw text and optional line and version numbers.
 */
namespace PriraFen.Core.Printers.Legacy.Belraren;

public sealed record BelrarenTemperatureSnapshot(
    double? Tool,
    double? Tool0,
    double? Tool1,
    double? Bed,
    double? Cavity)
{
    /// <summary>
    /// Shared instance with every reading null, so its HasValue is false.
    /// </summary>
    public static BelrarenTemperatureSnapshot Empty { get; } = new(null, null, null, null, null);

    /// <summary>
    /// True when at least one of the five readings is present; a reading of zero still counts as
    /// present.
    /// </summary>
    public bool HasValue => Tool.HasValue || Tool0.HasValue || Tool1.HasValue || Bed.HasValue || Cavity.HasValue;
}

public sealed record BelrarenFirmwareIdentity(
    string? FirmwareName,
    string? FirmwareUrl,
    string? ProtocolVersion,
    string? MachineType,
    int? ExtruderCount);

public sealed record BelrarenRepRapResponse(
    BelrarenRepRapResponseKind Kind,
    string Raw,
    int? RequestedLine,
    int? BinaryProtocolVersion,
    BelrarenTemperatureSnapshot Temperatures,
    BelrarenFirmwareIdentity Firmware);
