/*
 * Contracts and states for filament change, load and unload. The service starts an operation for a
 * device, model and material, then names it by a uint operation id when reading status or sending
 * session controls. The transport either sends raw G-code or drives semantic start, control and
 * state reads.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printers.Filament;

public enum FilamentMaterial
{
  Pla = 0,
  Tpu = 1,
  Petg = 2,
  Abs = 3,
}

/// <summary>
/// None is zero, so a default error value means no error.
/// </summary>
public enum FilamentOperationError
{
  None = 0,
  CloudBindingRequired = 1,
  FirmwareUpgradeRequired = 2,
  UnsupportedMaterial = 3,
  OperationAlreadyActive = 4,
  TransportRejected = 5,
}

public enum FilamentOperationKind
{
  Change = 0,
  Load = 1,
  Unload = 2,
}

/// <summary>
/// Working phases include heating, unloading, waiting for insertion, loading, purging and waiting
/// for confirmation; Completed and Failed are separate values.
/// </summary>
public enum FilamentOperationPhase
{
  Idle = 0,
  Accepted = 1,
  Heating = 2,
  Unloading = 3,
  WaitingInsert = 4,
  Loading = 5,
  Purging = 6,
  WaitingConfirm = 7,
  Resuming = 8,
  Cooling = 9,
  Completed = 10,
  Failed = 11,
}

/// <summary>
/// Has no Unknown member, so the default is Tina2S. Tina2S is 0 here but 1 in
/// CalibrationPrinterModel, so the two do not convert by number.
/// </summary>
public enum FilamentPrinterModel
{
  Tina2S = 0,
  Tina2C = 1,
  Tina2Plus = 2,
}

public enum FilamentSessionControl
{
  Confirm = 0,
  PurgeMore = 1,
  Resume = 2,
  Sync = 3,
}

public interface IFilamentOperationService
{
  Task<FilamentOperationStartResult> StartAsync(
    string deviceId,
    FilamentPrinterModel model,
    FilamentOperationKind operation,
    FilamentMaterial material,
    CancellationToken cancellationToken = default);

  Task<bool> ClearLegacyCompletionMarkerAsync(string deviceId, CancellationToken cancellationToken = default);

  Task<FilamentOperationSnapshot> ReadStatusAsync(string deviceId, uint operationId, CancellationToken cancellationToken = default);

  Task<bool> ControlAsync(string deviceId, uint operationId, FilamentSessionControl control, CancellationToken cancellationToken = default);
}

public interface IFilamentOperationTransport
{
  Task<bool> SendGCodeAsync(string deviceId, string gcode, CancellationToken cancellationToken);

  Task<bool> StartSemanticOperationAsync(SemanticFilamentStart request, CancellationToken cancellationToken);

  Task<bool> ControlSemanticOperationAsync(SemanticFilamentControl request, CancellationToken cancellationToken);

  Task<FilamentOperationSnapshot> ReadSemanticStateAsync(string deviceId, CancellationToken cancellationToken);
}
