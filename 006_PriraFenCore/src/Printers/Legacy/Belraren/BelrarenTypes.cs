using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printers.Legacy.Belraren;

/// <summary>
/// USB serial port for legacy printers; ReadAsync yields chunks as they arrive until cancelled.
/// </summary>
public interface IBelrarenUsbSerialPort : IAsyncDisposable
{
  Task OpenAsync(BelrarenSerialPortSettings settings, CancellationToken cancellationToken);

  Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

  IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAsync(CancellationToken cancellationToken);

  Task CloseAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Byte values are wire command codes and must match the device exactly.
/// </summary>
public enum BelrarenEspCommand : byte
{
  Heartbeat = 32,
  Status = 48,
  Cancel = 65,
  FileData = 68,
  FileEnd = 69,
  GCode = 71,
  PrintDetail = 83,
  Temperature = 84,
  Version = 86,
  FileStart = 87,
}

public enum BelrarenEspTransferReplyKind
{
  Accepted = 0,
  Retry = 1,
  Error = 2,
  Invalid = 3,
}

/// <summary>
/// Upload mode for the legacy HTTP upload. The paced mode writes small flushed chunks with
/// short pauses and is the default; the continuous mode copies the file in one pass.
/// </summary>
public enum BelrarenLegacyUploadMode
{
  CompatibilityPaced = 0,
  Continuous = 1,
}

public enum BelrarenLegacyWifiKind
{
  Unknown = 0,
  EspUdpTcp = 1,
  OctoLikeHttp = 2,
}

/// <summary>
/// Packet parse errors, listed roughly in the order checks run on a frame.
/// </summary>
public enum BelrarenPacketError
{
  None = 0,
  TooShort = 1,
  InvalidStart = 2,
  EmptyPayload = 3,
  InvalidLength = 4,
  CrcMismatch = 5,
  InvalidEnd = 6,
}

public enum BelrarenPrinterState
{
  Unknown = 0,
  Idle = 1,
  Starting = 2,
  Printing = 3,
  Paused = 4,
  Cancelling = 5,
  Finished = 6,
  Offline = 7,
  Error = 8,
  // Names part 011 uses: a pause asked for and not yet confirmed (its PauseRequested).
  Pausing = 9,
  // A resume asked for and not yet confirmed (011's parameter rules name it).
  Resuming = 10,
}

public enum BelrarenProtocolKind
{
  Unsupported = 0,
  WpcpV2 = 1,
  LegacyRepRapUsb = 2,
  LegacyEspUdpTcp = 3,
  LegacyOctoLikeHttp = 4,
  CloudIot = 5,
  // Names part 011 uses for printer lines with their own limits (bed cap, jog timeout); no
  // resolver or transport here selects them.
  DuxR1100 = 6,
  First = 7,
}

/// <summary>
/// Kinds of RepRap serial reply; Other covers lines not matched to a known kind.
/// </summary>
public enum BelrarenRepRapResponseKind
{
  Empty = 0,
  Start = 1,
  Ok = 2,
  Wait = 3,
  Resend = 4,
  BinaryProtocol = 5,
  FirmwareInfo = 6,
  Temperature = 7,
  Error = 8,
  Other = 9,
}

public enum BelrarenSerialParity
{
  None = 0,
  Odd = 1,
  Even = 2,
}

/// <summary>
/// Line reset pattern applied when the serial port opens.
/// </summary>
public enum BelrarenSerialResetMode
{
  Disabled = 0,
  LowHigh = 1,
  LowHighLow = 2,
  Toggle = 3,
}

public enum BelrarenSerialStopBits
{
  One = 0,
  Two = 1,
}
