namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Fields accepted by Prusa Core One firmware G-code preview metadata.
/// MissingFields identifies the values that were not provided.
/// </summary>
internal sealed record FirmwareGCodeMetadata(
    string? MachineType,
    string? FilamentType,
    double? LayerHeight,
    double? InfillDensity,
    double? NozzleTemperature,
    double? BedTemperature,
    long? EstimatedPrintTimeSeconds,
    double? FilamentUsedMillimeters,
    bool MultipleExtruders,
    IReadOnlyList<string> MissingFields);

/// <summary>
/// Result of writing Slicer-owned Core One metadata into a copy of ordered finals.
/// </summary>
internal sealed record FirmwareMetadataWriteResult(bool Applied, IReadOnlyList<string> MissingFields)
{
    /// <summary>
    /// Shared instance for when no metadata is written: Applied is false and the missing list is
    /// empty, so callers can tell "nothing to write" apart from a failed write that reports missing
    /// fields.
    /// </summary>
    internal static FirmwareMetadataWriteResult NotApplicable { get; } =
        new FirmwareMetadataWriteResult(false, Array.Empty<string>());
}

/// <summary>
/// Authoritative Slicer-owned values observed after ordering and finishing G-code finals.
/// </summary>
internal sealed record FirmwareMetadataSource(
    string FilamentType,
    double? LayerHeight,
    double? InfillDensity,
    double? NozzleTemperature,
    double? BedTemperature,
    IReadOnlySet<int> UsedExtruders);

/// <summary>
/// Values read back from written output. Fallback temperatures and used extruders sit beside the
/// raw key/value map, so they can be supplied when the map lacks an entry.
/// </summary>
internal sealed record FirmwareMetadataProbe(
    IReadOnlyDictionary<string, string> Values,
    double? FallbackNozzleTemperature,
    double? FallbackBedTemperature,
    IReadOnlySet<int> UsedExtruders);
