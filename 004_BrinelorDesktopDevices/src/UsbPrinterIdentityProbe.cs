using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>The baud rate at which a USB printer answered M115 with the expected machine type.</summary>
public sealed record UsbPrinterIdentityProbeResult(int BaudRate, UsbPrinterIdentity Identity);

/// <summary>
/// Reads a USB printer's M115 identity at each candidate baud rate in turn, with the same serial
/// settings the USB print adapter uses, and returns the first rate whose machine type matches.
/// </summary>
public sealed class UsbPrinterIdentityProbe(Func<IBelrarenUsbSerialPort>? serialPortFactory = null)
{
    private readonly Func<IBelrarenUsbSerialPort> _serialPortFactory = serialPortFactory ?? (() => new SystemSerialPortAdapter());

    public async Task<UsbPrinterIdentityProbeResult> ProbeFirstMatchingAsync(
        string portName,
        IReadOnlyList<int> baudRates,
        string? expectedMachineType,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentNullException.ThrowIfNull(baudRates);
        Exception? lastFailure = null;
        UsbPrinterIdentity? lastIdentity = null;
        foreach (var baudRate in baudRates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var client = new RepRapUsbPrintClient(_serialPortFactory());
            try
            {
                var identity = await client.ConnectAsync(
                    new BelrarenSerialPortSettings(
                        portName,
                        baudRate,
                        DataBits: 8,
                        Parity: BelrarenSerialParity.None,
                        StopBits: BelrarenSerialStopBits.One,
                        ResetMode: BelrarenSerialResetMode.Disabled),
                    maximumReconnectAttempts: 0,
                    cancellationToken).ConfigureAwait(false);
                if (UsbPrinterIdentityMatcher.IsMatch(identity, expectedMachineType))
                {
                    return new UsbPrinterIdentityProbeResult(baudRate, identity);
                }
                lastIdentity = identity;
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
            {
                // A wrong baud rate shows up as garbage or silence; the next rate is tried.
                lastFailure = exception;
            }
        }

        throw lastIdentity is not null
            ? new InvalidDataException(
                $"USB M115 机型不匹配：期望 {expectedMachineType}，实际 {lastIdentity.MachineType ?? "未报告"}。")
            : new IOException($"USB 端口 {portName} 在所有波特率下都没有返回打印机身份。", lastFailure);
    }
}
