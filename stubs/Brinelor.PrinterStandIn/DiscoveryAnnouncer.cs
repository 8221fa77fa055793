// STAND-IN: the stand-in printer's discovery announcement (see Program.cs): every few seconds one
// UDP datagram "WTIP:… WTNAME:… WTTYPE:… WTID:… WTPV:2", sent from the printer's address to the
// announce endpoint, where the desktop app's UdpPrinterDiscoveryService listens.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Brinelor.PrinterStandIn;

public sealed class DiscoveryAnnouncer(IPAddress address, IPEndPoint announceTo, TimeSpan interval, string message) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var client = new UdpClient(new IPEndPoint(address, 0)) { EnableBroadcast = true };
        var datagram = Encoding.UTF8.GetBytes(message);
        using var timer = new PeriodicTimer(interval);
        do
        {
            await client.SendAsync(datagram, announceTo, stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
