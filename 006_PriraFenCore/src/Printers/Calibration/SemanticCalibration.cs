/*
 * Immutable records for a calibration snapshot and for a command tagged with a request id, where a
 * command defaults to zero delta and no final offset.
 */
namespace PriraFen.Core.Printers.Calibration;

public sealed record SemanticCalibrationSnapshot(
    uint RequestId,
    SemanticCalibrationPhase Phase,
    SemanticCalibrationStatus Status,
    decimal ZOffset,
    bool IsActive,
    DateTimeOffset UpdatedAt);

public sealed record SemanticCalibrationCommand(
    uint RequestId,
    SemanticCalibrationAction Action,
    decimal DeltaMm = 0m,
    decimal? FinalOffset = null);
