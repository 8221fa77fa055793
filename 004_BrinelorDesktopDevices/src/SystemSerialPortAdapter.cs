/*
 * Exposes a System.IO.Ports serial port through the Belraren USB serial interface as open, write,
 * read-stream and close operations. Opening validates the settings, configures an ASCII port,
 * opens it, optionally pulses DTR and RTS, waits three seconds and only then publishes the port in
 * a shared field. One gate serializes open and close, and a second serializes writes; close takes
 * both, so it waits for a write in progress before disposing. On Windows, blocking SerialPort
 * calls run on the thread pool, while other systems use the base stream's async methods. Reads
 * take no gate and stop once the captured port reports closed.
 */
using System.IO.Ports;
using System.Threading.Channels;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

public sealed class SystemSerialPortAdapter :
    IBelrarenUsbSerialPort,
    IAsyncDisposable
{
    /// <summary>
    /// Held by OpenAsync and CloseAsync so they cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate =
        new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Held by each write and by CloseAsync, which keeps a port from being disposed during a write.
    /// </summary>
    private readonly SemaphoreSlim _writeGate =
        new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Null means closed; set only after open, reset and settling all succeed, and read or swapped
    /// through Volatile and Interlocked.
    /// </summary>
    private SerialPort? _serialPort;

    public async Task OpenAsync(
        BelrarenSerialPortSettings settings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!BelrarenRepRapSerialProtocol.IsValidSettings(settings))
        {
            throw new ArgumentException(
                "Invalid serial settings.",
                nameof(settings));
        }

        await _lifecycleGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // A second open without a close throws instead of replacing the current port.
            if (Volatile.Read(ref _serialPort) is not null)
            {
                throw new InvalidOperationException(
                    "Serial port is already open.");
            }

            // The 500 ms read timeout makes the blocking Windows read return periodically, so the
            // read loop can see cancellation or closure.
            var serialPort = new SerialPort(
                settings.PortName,
                settings.BaudRate,
                MapParity(settings.Parity),
                settings.DataBits,
                MapStopBits(settings.StopBits))
            {
                ReadTimeout = 500,
                WriteTimeout = 5000,
                DtrEnable = false,
                RtsEnable = false,
                Encoding = System.Text.Encoding.ASCII,
                NewLine = "\n"
            };

            try
            {
                serialPort.Open();

                await ApplyResetAsync(
                        serialPort,
                        settings.ResetMode,
                        cancellationToken)
                    .ConfigureAwait(false);

                // If this wait is cancelled, the catch below closes and disposes the port and the
                // field stays null.
                await Task.Delay(
                        TimeSpan.FromSeconds(3),
                        cancellationToken)
                    .ConfigureAwait(false);

                Volatile.Write(ref _serialPort, serialPort);
            }
            catch
            {
                // Any failure after construction closes and disposes the unpublished port before
                // rethrowing.
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                serialPort.Dispose();
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task WriteAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            var serialPort = EnsureOpen();

            if (OperatingSystem.IsWindows())
            {
                // SerialPort.Write takes an array, so the memory is copied; the token only stops a
                // write that has not yet started, and the 5 s write timeout bounds one that has.
                var buffer = data.ToArray();

                await Task.Run(
                        () => serialPort.Write(
                            buffer,
                            offset: 0,
                            count: buffer.Length),
                        cancellationToken)
                    .ConfigureAwait(false);

                return;
            }

            await serialPort.BaseStream.WriteAsync(
                    data,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Openness is checked once here; later the loop watches the captured instance, so
        // CloseAsync ends it on the next pass.
        var serialPort = EnsureOpen();

        // The buffer is reused across reads, so each yielded chunk is a fresh copy that the next
        // read cannot overwrite.
        var buffer = new byte[1024];

        while (serialPort.IsOpen &&
               !cancellationToken.IsCancellationRequested)
        {
            int bytesRead;

            if (OperatingSystem.IsWindows())
            {
                bytesRead = await Task.Run(
                        () =>
                        {
                            try
                            {
                                return serialPort.Read(
                                    buffer,
                                    offset: 0,
                                    count: buffer.Length);
                            }
                            catch (TimeoutException)
                            {
                                // A timeout becomes zero bytes, handled below like any empty read.
                                return 0;
                            }
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                bytesRead = await serialPort.BaseStream.ReadAsync(
                        buffer,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // An empty read waits 10 ms before retrying; cancellation during this delay throws
            // instead of ending the sequence quietly.
            if (bytesRead == 0)
            {
                await Task.Delay(
                        TimeSpan.FromMilliseconds(10),
                        cancellationToken)
                    .ConfigureAwait(false);

                continue;
            }

            yield return buffer
                .AsMemory(start: 0, bytesRead)
                .ToArray();
        }
    }

    public async Task CloseAsync(
        CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // Taken after the lifecycle gate, so a write already running finishes before the port
            // is closed.
            await _writeGate.WaitAsync(cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // Swapping in null clears the field in one step, so one caller alone gets the port
                // to close; a second close finds null and does nothing.
                var serialPort = Interlocked.Exchange(
                    ref _serialPort,
                    null);

                if (serialPort is not null)
                {
                    serialPort.Close();
                    serialPort.Dispose();
                }
            }
            finally
            {
                _writeGate.Release();
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Uses no cancellation, so disposal waits for both gates.
        await CloseAsync(CancellationToken.None)
            .ConfigureAwait(false);
    }

    private SerialPort EnsureOpen()
    {
        var serialPort = Volatile.Read(ref _serialPort);

        if (serialPort is null || !serialPort.IsOpen)
        {
            throw new InvalidOperationException(
                "Serial port is not open.");
        }

        return serialPort;
    }

    private static async Task ApplyResetAsync(
        SerialPort serialPort,
        BelrarenSerialResetMode resetMode,
        CancellationToken cancellationToken)
    {
        if (resetMode == BelrarenSerialResetMode.Disabled)
        {
            return;
        }

        // OpenAsync creates the port with DTR off, so Toggle there yields one step to true.
        var originalDtr = serialPort.DtrEnable;

        // Each level is applied to both DTR and RTS and held 80 ms; LowHighLow takes three steps,
        // 240 ms, and an unlisted mode gives no steps.
        bool[] pulse = resetMode switch
        {
            BelrarenSerialResetMode.LowHigh => [false, true],
            BelrarenSerialResetMode.LowHighLow => [false, true, false],
            BelrarenSerialResetMode.Toggle => [!originalDtr],
            _ => Array.Empty<bool>()
        };

        foreach (var level in pulse)
        {
            serialPort.DtrEnable = level;
            serialPort.RtsEnable = level;

            await Task.Delay(
                    TimeSpan.FromMilliseconds(80),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called while the SerialPort is being constructed, so an unmapped value throws before any
    /// port exists.
    /// </summary>
    private static System.IO.Ports.Parity MapParity(
        BelrarenSerialParity parity) =>
        parity switch
        {
            BelrarenSerialParity.None =>
                System.IO.Ports.Parity.None,

            BelrarenSerialParity.Even =>
                System.IO.Ports.Parity.Even,

            BelrarenSerialParity.Odd =>
                System.IO.Ports.Parity.Odd,

            _ => throw new ArgumentOutOfRangeException(
                nameof(parity))
        };

    /// <summary>
    /// Only one or two stop bits map; any other value throws.
    /// </summary>
    private static StopBits MapStopBits(
        BelrarenSerialStopBits stopBits) =>
        stopBits switch
        {
            BelrarenSerialStopBits.One => StopBits.One,
            BelrarenSerialStopBits.Two => StopBits.Two,
            _ => throw new ArgumentOutOfRangeException(
                nameof(stopBits))
        };
}
