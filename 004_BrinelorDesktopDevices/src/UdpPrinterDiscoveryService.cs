/*
 * Binds one IPv4 UDP socket to the listen endpoint and collects printer discovery messages until
 * the requested duration elapses. Both public scans run the same loop; the incremental one also
 * awaits a callback with a fresh name-sorted list after each accepted message. The window's
 * timeout ends the scan normally, while a caller cancellation escapes as an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Finds LAN printers by listening on the Belraren discovery UDP port for the printers' discovery
/// messages for the given duration. Each device id is kept once, the latest message winning;
/// messages that do not parse are ignored.
/// </summary>
public sealed class UdpPrinterDiscoveryService : IIncrementalPrinterDiscoveryService
{
    /// <summary>
    /// Datagrams that are empty or longer than this many bytes are dropped before decoding.
    /// </summary>
    private const int MaximumMessageBytes = 1024;
    private readonly IPEndPoint _listenEndPoint;

    /// <summary>
    /// Listens on every local IPv4 interface at the discovery protocol's port.
    /// </summary>
    public UdpPrinterDiscoveryService()
        : this(new IPEndPoint(IPAddress.Any, BelrarenDiscoveryProtocol.Port))
    {
    }

    public UdpPrinterDiscoveryService(IPEndPoint listenEndPoint)
    {
        _listenEndPoint = listenEndPoint ?? throw new ArgumentNullException(nameof(listenEndPoint));
    }

    public Task<IReadOnlyList<DiscoveredPrinter>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken = default)
        => ScanCoreAsync(duration, null, cancellationToken);

    public Task<IReadOnlyList<DiscoveredPrinter>> ScanIncrementallyAsync(
        TimeSpan duration,
        Func<IReadOnlyList<DiscoveredPrinter>, CancellationToken, Task> onChanged,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        return ScanCoreAsync(duration, onChanged, cancellationToken);
    }

    private async Task<IReadOnlyList<DiscoveredPrinter>> ScanCoreAsync(
        TimeSpan duration,
        Func<IReadOnlyList<DiscoveredPrinter>, CancellationToken, Task>? onChanged,
        CancellationToken cancellationToken)
    {
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        // Ids differ only by case, such as "AB1" and "ab1", and count as one printer.
        var found = new Dictionary<string, DiscoveredPrinter>(StringComparer.OrdinalIgnoreCase);
        using var client = new UdpClient(AddressFamily.InterNetwork);
        // The option is set before Bind because it only affects a later bind.
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        client.EnableBroadcast = true;
        client.Client.Bind(_listenEndPoint);
        // The window ends either when the duration passes or when the caller cancels.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(duration);
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await client.ReceiveAsync(window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the window's timeout is caught here; a caller cancellation propagates, so
                // no partial list is returned.
                break;
            }
            if (received.Buffer.Length is 0 or > MaximumMessageBytes) continue;
            var message = Encoding.UTF8.GetString(received.Buffer);
            if (!BelrarenDiscoveryProtocol.TryParse(message, out var record, out _) || record is null) continue;
            // The printer's address is the sender of this datagram, stamped with the time it
            // arrived.
            found[record.DeviceId] = new DiscoveredPrinter(record, received.RemoteEndPoint.Address.ToString(), DateTimeOffset.UtcNow);
            // The callback is awaited before the next receive and gets the caller's token, not the
            // window's.
            if (onChanged is not null)
                await onChanged(Snapshot(found), cancellationToken).ConfigureAwait(false);
        }
        return Snapshot(found);
    }

    /// <summary>
    /// The list is copied to an array, so later changes to the dictionary don't reach a list
    /// already handed out.
    /// </summary>
    private static IReadOnlyList<DiscoveredPrinter> Snapshot(Dictionary<string, DiscoveredPrinter> found)
        => found.Values.OrderBy(printer => printer.Record.Name, StringComparer.OrdinalIgnoreCase).ToArray();
}
