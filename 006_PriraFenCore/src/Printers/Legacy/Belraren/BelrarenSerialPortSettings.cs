/*
 * Describes one serial connection. Port name and baud rate are required; the rest default to 8
 * data bits, no parity, one stop bit and LowHighLow reset.
 */
namespace PriraFen.Core.Printers.Legacy.Belraren;

public sealed record BelrarenSerialPortSettings(
    string PortName,
    int BaudRate,
    int DataBits = 8,
    BelrarenSerialParity Parity = BelrarenSerialParity.None,
    BelrarenSerialStopBits StopBits = BelrarenSerialStopBits.One,
    BelrarenSerialResetMode ResetMode = BelrarenSerialResetMode.LowHighLow);
