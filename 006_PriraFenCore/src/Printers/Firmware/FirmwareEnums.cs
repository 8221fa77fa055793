/*
 * Firmware update enumerations covering capability blockers, catalog results per channel and
 * overall, channels and connection modes, device families, state parsing, submission decisions,
 * trigger modes, the update lifecycle and transports.
 */
namespace PriraFen.Core.Printers.Firmware;

public enum FirmwareCapabilityReason
{
  None = 0,
  UnsupportedDevice = 1,
  LocalBootstrapRequired = 2,
  SafeProtocolRequired = 3,
  ServerPolicyRequired = 4,
  RemoteDeviceOffline = 5,
  IncompleteInventory = 6,
  WifiLocalDisabled = 7,
  CloudPolicyRequired = 8,
}

public enum FirmwareCatalogChannelStatus
{
  Unknown = 0,
  NotAvailable = 1,
  UpToDate = 2,
  UpdateAvailable = 3,
  UnknownVersion = 4,
}

public enum FirmwareCatalogStatus
{
  Available = 0,
  UpToDate = 1,
  NotPublished = 2,
  Incompatible = 3,
  UnknownCurrentVersion = 4,
  Error = 5,
}

public enum FirmwareChannel
{
  Motor = 0,
  Wifi = 1,
}

public enum FirmwareConnectionMode
{
  Local = 0,
  Remote = 1,
}

public enum FirmwareFamily
{
  Unknown = 0,
  Tina2025Legacy = 1,
  Tina2C = 2,
  PlusV4 = 3,
}

public enum FirmwareStateParseKind
{
  NoState = 0,
  Recognized = 1,
  Invalid = 2,
}

/// <summary>
/// Result for a new request: start one, resume the active one, or block because of the other
/// channel.
/// </summary>
public enum FirmwareSubmissionDecision
{
  CreateNew = 0,
  ResumeActive = 1,
  BlockedByOtherChannel = 2,
}

public enum FirmwareTriggerMode
{
  None = 0,
  Automatic = 1,
  StagedManualConfirmation = 2,
}

/// <summary>
/// States run from checking and validation through sending, downloading, verifying, installing and
/// rebooting to reconnect or printer confirmation.
/// </summary>
public enum FirmwareUpdateState
{
  NotChecked = 0,
  Checking = 1,
  UpToDate = 2,
  Available = 3,
  Validating = 4,
  Sending = 5,
  Accepted = 6,
  Downloading = 7,
  Verifying = 8,
  Installing = 9,
  Rebooting = 10,
  AwaitingReconnect = 11,
  AwaitingPrinterConfirmation = 12,
  Completed = 13,
  Failed = 14,
  Unsupported = 15,
  Cancelled = 16,
}

public enum FirmwareUpdateTransport
{
  None = 0,
  LocalRest = 1,
  CloudFirmwareRpc = 2,
  CloudFileStaging = 3,
  LocalFirmwareRpc = 4,
}
