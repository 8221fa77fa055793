/*
 * Holds an immutable calibration session snapshot and an exit result record, and starts each new
 * session in the preparing-inspection phase with no offsets and no error.
 */
namespace PriraFen.Core.Printers.Calibration;

public sealed record CalibrationSessionState(
    CalibrationDeviceTarget Target,
    CalibrationCapability Capability,
    CalibrationPagePhase Phase,
    uint RequestId,
    DateTimeOffset StartedAt,
    decimal? CurrentOffset,
    decimal? DraftOffset,
    CalibrationError Error)
{
    public static CalibrationSessionState CreatePreparing(
        CalibrationDeviceTarget target,
        CalibrationCapability capability,
        uint requestId,
        DateTimeOffset startedAt)
    {
        // The current and draft offsets start null, so readers must handle their absence until
        // values are set.
        return new CalibrationSessionState(
            target,
            capability,
            CalibrationPagePhase.PreparingInspection,
            requestId,
            startedAt,
            null,
            null,
            CalibrationError.None);
    }
}

public sealed record CalibrationExitResult(bool Accepted, CalibrationError Error);
