/*
 * Contracts and states for printer offset calibration. The service starts a session for a target
 * with InitializeAndPrepareAsync. Its later calls take no target, so they act on that session and
 * each returns the updated state; ExitAndHomeAsync closes it. The transport offers legacy G-code
 * calls (raw G-code, offset read, Z move, offset save) and semantic calls that submit commands and
 * read snapshots, and the protocol enum names which applies.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printers.Calibration;

public enum CalibrationConnectionKind
{
  Local = 0,
  Remote = 1,
}

/// <summary>
/// None is zero, so a default CalibrationError means no error.
/// </summary>
public enum CalibrationError
{
  None = 0,
  Unsupported = 1,
  FirmwareUpgradeRequired = 2,
  DeviceNotReady = 3,
  DeviceConnectionLost = 4,
  TransportRejected = 5,
  CurrentOffsetUnavailable = 6,
  InvalidStep = 7,
  OffsetOutOfRange = 8,
  MoveRejected = 9,
  PersistRejected = 10,
  SessionInvalidated = 11,
  SessionCancelled = 12,
  CancelRejected = 13,
  HomeRejected = 14,
}

public enum CalibrationPagePhase
{
  Initializing = 0,
  PreparingInspection = 1,
  InspectionReady = 2,
  LoadingOffset = 3,
  AdjustingOffset = 4,
  AwaitingMoveFeedback = 5,
  SavingOffset = 6,
  Saved = 7,
  HomingOnExit = 8,
  Unsupported = 9,
  Failed = 10,
}

/// <summary>
/// Unknown is zero, so an unset model never reads as a real printer.
/// </summary>
public enum CalibrationPrinterModel
{
  Unknown = 0,
  Tina2S = 1,
  Tina2C = 2,
  Tina2PlusV4 = 3,
}

/// <summary>
/// Unsupported is zero, so a default protocol selects neither the legacy nor the semantic path.
/// </summary>
public enum CalibrationProtocol
{
  Unsupported = 0,
  LegacyGCode = 1,
  SemanticV1 = 2,
}

public interface ICalibrationService
{
  Task<CalibrationSessionState> InitializeAndPrepareAsync(CalibrationDeviceTarget target, CancellationToken cancellationToken);

  Task<CalibrationSessionState> RefreshAsync(CancellationToken cancellationToken);

  Task<CalibrationSessionState> ConfirmInspectionPositionAsync(CancellationToken cancellationToken);

  Task<CalibrationSessionState> OpenAdjustmentAsync(CancellationToken cancellationToken);

  /// <summary>
  /// Relative step in millimetres; decimal keeps step sums exact, so 0.1 plus 0.2 is exactly 0.3.
  /// </summary>
  Task<CalibrationSessionState> MoveAsync(decimal deltaMm, CancellationToken cancellationToken);

  Task<CalibrationSessionState> ConfirmAsync(CancellationToken cancellationToken);

  Task<CalibrationExitResult> ExitAndHomeAsync(CancellationToken cancellationToken);
}

public interface ICalibrationTransport
{
  Task<bool> SendLegacyGCodeAsync(CalibrationDeviceTarget target, string gcode, CancellationToken cancellationToken);

  Task<CalibrationDeviceObservation> ReadDeviceObservationAsync(CalibrationDeviceTarget target, CancellationToken cancellationToken);

  /// <summary>
  /// Nullable so that an offset that was not read differs from a real offset of 0.
  /// </summary>
  Task<decimal?> ReadLegacyOffsetAsync(CalibrationDeviceTarget target, CancellationToken cancellationToken);

  Task<bool> MoveLegacyZAsync(CalibrationDeviceTarget target, decimal deltaMm, CancellationToken cancellationToken);

  Task<bool> SaveLegacyOffsetAsync(CalibrationDeviceTarget target, decimal finalOffset, CancellationToken cancellationToken);

  Task<SemanticCalibrationSnapshot> ReadSemanticStateAsync(CalibrationDeviceTarget target, CancellationToken cancellationToken);

  Task<bool> SubmitSemanticCommandAsync(CalibrationDeviceTarget target, SemanticCalibrationCommand command, CancellationToken cancellationToken);

  Task<bool> HomeAsync(CalibrationDeviceTarget target, CancellationToken cancellationToken);
}

public enum SemanticCalibrationAction
{
  Prepare = 0,
  Move = 1,
  Confirm = 2,
  Cancel = 3,
}

public enum SemanticCalibrationPhase
{
  Idle = 0,
  Homing = 1,
  Heating = 2,
  Cleaning = 3,
  Leveling = 4,
  Moving = 5,
  Adjusting = 6,
  Verifying = 7,
  Done = 8,
}

public enum SemanticCalibrationStatus
{
  Progress = 0,
  Success = 1,
  Failed = 2,
  Cancelled = 3,
}
