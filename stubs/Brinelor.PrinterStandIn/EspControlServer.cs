// STAND-IN: the stand-in printer's legacy ESP control port (Protocol=esp; see Program.cs): one UDP
// datagram in, one out, as part 006's BelrarenEspProtocol frames them (0xEB, length, command, data,
// CRC-8, 0x0A). It answers the status, temperature and version queries, cancel, and a G-code line
// with the firmware's reply text (StandInPrinter.GCode.cs); the reply carries the request's command.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Brinelor.PrinterStandIn;

public sealed class EspControlServer(IPEndPoint endpoint, StandInPrinter printer) : BackgroundService
{
    private const byte Status = 48, Cancel = 65, GCode = 71, Temperature = 84, Version = 86;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient(endpoint);
        while (!stoppingToken.IsCancellationRequested)
        {
            var request = await udp.ReceiveAsync(stoppingToken);
            if (!TryDecode(request.Buffer, out var command, out var data))
                continue;
            var reply = command switch
            {
                Status => printer.EspStatus(),
                Temperature => printer.EspTemperatures(),
                Version => printer.EspVersion(),
                GCode => printer.ExecuteGCode(Encoding.ASCII.GetString(data)),
                Cancel => printer.Execute("job.cancel", default).Error ?? "ok",
                _ => null
            };
            if (reply is null)
                continue;
            var bytes = Encoding.ASCII.GetBytes(reply);
            await udp.SendAsync(Encode(command, bytes.AsSpan(0, Math.Min(bytes.Length, 254))), request.RemoteEndPoint, stoppingToken);
        }
    }

    private static bool TryDecode(byte[] frame, out byte command, out byte[] data)
    {
        (command, data) = (0, []);
        if (frame.Length < 5 || frame[0] != 0xEB || frame[1] == 0 || frame.Length != frame[1] + 4
            || frame[^2] != Crc8(frame.AsSpan(2, frame[1])) || frame[^1] != 0x0A)
            return false;
        (command, data) = (frame[2], frame[3..^2]);
        return true;
    }

    private static byte[] Encode(byte command, ReadOnlySpan<byte> data)
    {
        var frame = new byte[data.Length + 5];
        (frame[0], frame[1], frame[2]) = (0xEB, (byte)(data.Length + 1), command);
        data.CopyTo(frame.AsSpan(3));
        frame[^2] = Crc8(frame.AsSpan(2, data.Length + 1));
        frame[^1] = 0x0A;
        return frame;
    }

    /// <summary>Reflected CRC-8, polynomial 0x8C, over the command and data.</summary>
    private static byte Crc8(ReadOnlySpan<byte> payload)
    {
        byte crc = 0;
        foreach (var value in payload)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (byte)((crc >> 1) ^ 0x8C) : (byte)(crc >> 1);
        }
        return crc;
    }
}
