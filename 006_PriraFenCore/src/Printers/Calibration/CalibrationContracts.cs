/*
 * Shared data types for printer calibration: enums for bed surfaces, outcomes, suggested actions
 * and session failure codes, plus immutable records for a calibration job, an uploaded trace, a
 * print file and what the firmware can do. The records use init-only and required members, so
 * callers fill them with object initializers and copy them with `with`.
 */
namespace PriraFen.Core.Printers.Calibration;

public enum BedType
{
    /// <summary>
    /// Explicit numbering starts at 1, so `default(BedType)` is 0, which is not a named member and
    /// is not `Unknown` (3).
    /// </summary>
    SmoothPei = 1,
    TexturedPei,
    Unknown,
    PlainSpringSteel,
    TexturedSpringSteel,
}

public enum CalibrationVerdictKind
{
    Unknown = 0,
    Perfect,
    Marginal,
    HighRisk,
    InspectionFailed,
    Cancelled,
    DeviceFault,
    DataStale,
}

public enum CalibrationRecommendedAction
{
    None = 0,
    Maintain,
    RetryWithWiperClean,
    InspectHardware,
    Cancel,
    Redo,
    FailPermanently,
    VerifyConnection,
    MeasureArtifact,
}

public enum CalibrationSessionFailureCode
{
    None = 0,
    DeviceBusy,
    DeviceActive,
    NotCalibrationPayload,
    IoError,
    ConfidenceTooLow,
    LayerListTooShort,
    ConstraintPointsTooFew,
    NoLineData,
    ClockDrift,
    NoMatch,
    PullToolOutOfRange,
    RightBandsMissing,
    ZoffsetLimit,
    ParseError,
    LineAreaPrintError,
    UserStop,
    ExcessiveGcodeInterventionFrequency,
    SomeFilamentHaveLowRemainingFlow,
    MotionTrajectoryVibration,
    Timeout,
}

public sealed record CalibrationJob
{
    public required string DeviceId { get; init; }

    public string? ProductId { get; init; }

    public required Guid CalibrationSessionId { get; init; }

    /// <summary>
    /// Each record built without an explicit id gets its own version 7 Guid, which sorts by
    /// creation time.
    /// </summary>
    public Guid CommandId { get; init; } = Guid.CreateVersion7();

    public required string FileName { get; init; }

    /// <summary>
    /// An unset bed falls back to smooth PEI, not to `Unknown`.
    /// </summary>
    public BedType Bed { get; init; } = BedType.SmoothPei;
}

public sealed record CalibrationTraceUpload
{
    public string? ProductId { get; init; }
    public required Guid CalibrationSessionId { get; init; }
    public required string FileName { get; init; }
    /// <summary>
    /// Record equality compares this `ReadOnlyMemory&lt;byte&gt;` with its default comparer, which
    /// checks the same memory region, not byte-by-byte content.
    /// </summary>
    public required ReadOnlyMemory<byte> Content { get; init; }
}

public sealed record CalibrationPrintFile
{
    public required string FileName { get; init; }
    public string? LocalFilePath { get; init; }
}

/// <summary>
/// Generated record equality compares `AdjustmentSteps` by list reference, so two capabilities with
/// equal step values in different lists are not equal.
/// </summary>
public sealed record CalibrationFirmwareCapability(
    int ProtocolVersion,
    bool SupportsInspection,
    bool SupportsManualZOffset,
    bool CanReadCurrentOffset,
    bool CanPersistOffset,
    IReadOnlyList<decimal> AdjustmentSteps,
    decimal MinOffset,
    decimal MaxOffset,
    bool RequiresCancelBeforeHome)
{
    /// <summary>
    /// One shared instance: protocol 1, every feature flag on, steps of 0.05 and 0.10, offsets
    /// limited to -20 through 20.
    /// </summary>
    public static CalibrationFirmwareCapability PlusV4Default { get; } = new(
        ProtocolVersion: 1,
        SupportsInspection: true,
        SupportsManualZOffset: true,
        CanReadCurrentOffset: true,
        CanPersistOffset: true,
        AdjustmentSteps: [0.05m, 0.10m],
        MinOffset: -20m,
        MaxOffset: 20m,
        RequiresCancelBeforeHome: true);
}
