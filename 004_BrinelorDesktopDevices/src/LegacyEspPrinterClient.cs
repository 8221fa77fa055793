/*
 * Talks to a networked printer over two channels. Short UDP request/reply exchanges on the control
 * port carry status, temperature, version, cancel, raw G-code and jog commands. Uploads use a TCP
 * connection on the file port and send a prepared file as a series of frames. Each UDP call opens
 * its own socket, sends one datagram and waits for exactly one reply, which the Belraren protocol
 * types build and parse. An upload sends a frame, waits for a framed reply, and moves on only once
 * that frame is accepted.
 */
using System.Net;
using System.Net.Sockets;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

public sealed class LegacyEspPrinterClient
{
    private readonly IPAddress _address;
    private readonly int _controlPort;
    private readonly int _filePort;
    /// <summary>
    /// Bounds each single UDP reply wait and each single TCP read separately, so a whole upload has
    /// no overall time limit.
    /// </summary>
    private readonly TimeSpan _responseTimeout;

    /// <summary>
    /// Ports default to 5060 for control and 5050 for files. The timeout falls back to five seconds
    /// when null is passed.
    /// </summary>
    public LegacyEspPrinterClient(IPAddress address, int controlPort = 5060, int filePort = 5050, TimeSpan? responseTimeout = null)
    {
        _address = address ?? throw new ArgumentNullException(nameof(address));
        _controlPort = ValidatePort(controlPort, nameof(controlPort));
        _filePort = ValidatePort(filePort, nameof(filePort));
        _responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(5);
    }

    public async Task<BelrarenPrinterState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        return (await QueryAsync(BelrarenEspCommand.Status, cancellationToken).ConfigureAwait(false)).State!;
    }

    public async Task<BelrarenTemperatureSnapshot> GetTemperaturesAsync(CancellationToken cancellationToken = default)
    {
        return (await QueryAsync(BelrarenEspCommand.Temperature, cancellationToken).ConfigureAwait(false)).Temperatures!;
    }

    public Task<BelrarenEspResponse> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        return QueryAsync(BelrarenEspCommand.Version, cancellationToken);
    }

    public Task<BelrarenEspResponse> CancelAsync(CancellationToken cancellationToken = default)
    {
        return ExchangeUdpAsync(BelrarenEspProtocol.CreateCancelCommand(), cancellationToken);
    }

    public Task<BelrarenEspResponse> SendGCodeAsync(string gcode, CancellationToken cancellationToken = default)
    {
        return ExchangeUdpAsync(BelrarenEspProtocol.CreateRawGCodeCommand(gcode), cancellationToken);
    }

    public async Task JogAsync(char axis, double distanceMillimeters, CancellationToken cancellationToken = default)
    {
        // The sign sets the direction and the magnitude is passed separately. For example, -2.5
        // gives direction -1 with distance 2.5. Zero throws because it describes no move.
        var direction = Math.Sign(distanceMillimeters);
        if (direction == 0)
            throw new ArgumentOutOfRangeException(nameof(distanceMillimeters));

        // Each jog command waits for its reply before the next one is sent, which keeps the
        // commands in order on the device.
        foreach (var command in BelrarenEspProtocol.CreateJogCommands(axis, Math.Abs(distanceMillimeters), direction))
        {
            await ExchangeUdpAsync(command, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<BelrarenEspFileTransfer> UploadAsync(
        string fileName,
        IEnumerable<string> gcodeLines,
        IProgress<DeviceTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var transfer = BelrarenEspFileTransferProtocol.Build(fileName, gcodeLines, 1);
        using var client = new TcpClient(_address.AddressFamily);
        await client.ConnectAsync(_address, _filePort, cancellationToken).ConfigureAwait(false);
        await using var stream = client.GetStream();

        // The total is computed before sending so that each progress report can relate the bytes
        // sent so far to the whole file.
        var totalBytes = transfer.Frames.Sum(frame => (long)frame.Length);
        var sentBytes = 0L;

        foreach (var frame in transfer.Frames)
        {
            var retries = 0;
            while (true)
            {
                await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

                var reply = BelrarenEspFileTransferProtocol.ParseReply(await ReadPacketAsync(stream, cancellationToken).ConfigureAwait(false));
                if (reply.Kind == BelrarenEspTransferReplyKind.Accepted)
                    break;

                // The post-increment allows three resends after the first attempt. With retries at
                // 0, 1 and 2 the loop continues; at 3 it falls through to the exception, so a
                // frame is written at most four times.
                if (reply.Kind == BelrarenEspTransferReplyKind.Retry && retries++ < 3)
                    continue;

                throw new IOException($"ESP file transfer failed with reply {reply.Kind}.");
            }

            // Only accepted frames count toward progress, so resending a frame never adds its
            // bytes twice.
            sentBytes += frame.Length;
            progress?.Report(new DeviceTransferProgress(sentBytes, totalBytes));
        }

        return transfer;
    }

    private Task<BelrarenEspResponse> QueryAsync(BelrarenEspCommand command, CancellationToken cancellationToken)
    {
        return ExchangeUdpAsync(BelrarenEspProtocol.CreateCommand(command), cancellationToken);
    }

    private async Task<BelrarenEspResponse> ExchangeUdpAsync(byte[] request, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(_address.AddressFamily);
        await udp.SendAsync(request, new IPEndPoint(_address, _controlPort), cancellationToken).ConfigureAwait(false);

        // The timer starts after the send completes, so it limits only the wait for the reply.
        using var timeout = new CancellationTokenSource(_responseTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        UdpReceiveResult result;
        // The filter turns timer expiry into a TimeoutException. Cancellation by the caller still
        // surfaces as OperationCanceledException.
        try
        {
            result = await udp.ReceiveAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("ESP UDP response timed out.");
        }

        BelrarenEspResponse? parsed = null;
        BelrarenPacketError error = default;
        // The parser's error value is put into the message, so the failure reason is not lost.
        if (!BelrarenEspProtocol.TryParseResponse(result.Buffer, out parsed, out error) || parsed is null)
            throw new InvalidDataException($"Invalid ESP response: {error}.");

        return parsed;
    }

    private async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var header = new byte[2];
        await ReadExactlyWithTimeoutAsync(stream, header, cancellationToken).ConfigureAwait(false);
        var payloadLength = header[1];
        // Byte 0 must equal a fixed marker value and byte 1 gives the payload length. A zero
        // length is rejected.
        if (header[0] != 0xEB || payloadLength == 0)
            throw new InvalidDataException("ESP packet header is invalid.");

        // The packet holds the two header bytes, the payload and two further bytes. For a payload
        // length of 10, that is a 14-byte packet with 12 bytes read after the header.
        var packet = new byte[payloadLength + 4];
        header.CopyTo(packet, 0);
        await ReadExactlyWithTimeoutAsync(stream, packet.AsMemory(header.Length, packet.Length - header.Length), cancellationToken).ConfigureAwait(false);
        return packet;
    }

    private async Task ReadExactlyWithTimeoutAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // A fresh timer per call gives the header read and the body read in ReadPacketAsync each a
        // full timeout of their own.
        using var timeout = new CancellationTokenSource(_responseTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            await stream.ReadExactlyAsync(buffer, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("ESP TCP response timed out.");
        }
    }

    private static int ValidatePort(int value, string parameterName)
    {
        // Only ports 1 through 65535 are accepted, so 0 and negative values throw.
        if (value <= 0 || value > 65535) throw new ArgumentOutOfRangeException(parameterName);
        return value;
    }
}
