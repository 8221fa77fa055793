/*
 * Exercises the device layer against local loopback endpoints: a G-code upload to an HttpListener,
 * UDP discovery from announcement messages, identification of an external G-code file, and reading
 * a serial number from a USB identity reply. Free ports come from binding to port 0 and reading
 * back the port the system assigned; the socket is then disposed so the test can bind that port
 * itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices.Tests;

public sealed class SendAndDiscoveryTests
{
    [Fact]
    public async Task UploadGoesToTheStandInHttpPrinter()
    {
        var port = FreeTcpPort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The task answers only the first request, records its method, path and body, and replies
        // 201 with an empty JSON object so the upload sees a successful reply.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var request = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, Body: await reader.ReadToEndAsync());
            context.Response.StatusCode = 201;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync("{}"u8.ToArray());
            context.Response.Close();
            return request;
        });
        var gcode = Path.Combine(Path.GetTempPath(), $"devices-test-{Guid.NewGuid():N}.gcode");
        await File.WriteAllTextAsync(gcode, "G28\nG1 X10 Y10\n");
        try
        {
            // The target points the legacy HTTP protocol at the listener's address, with identity
            // and protocol already marked as confirmed.
            var target = new PrintDispatchTarget(
                "Stand-in",
                "TINA2S",
                new BelrarenProtocolSelection(BelrarenProtocolKind.LegacyOctoLikeHttp, $"127.0.0.1:{port}", "ID1", true, "test"),
                IdentityConfirmed: true,
                LegacyProtocolVerified: true);
            using var http = new HttpClient();
            await using var adapter = new DefaultPrintTransportAdapterFactory(http).Create(target);

            var receipt = await adapter.UploadAsync(gcode, PrintSubmissionMode.UploadOnly, null!, CancellationToken.None);

            var request = await received;
            // The adapter must POST to /api/files/local with the file's text in the body, and the
            // receipt's remote name keeps the .gcode extension.
            Assert.Equal(("POST", "/api/files/local"), (request.HttpMethod, request.AbsolutePath));
            Assert.Contains("G1 X10 Y10", request.Body);
            Assert.EndsWith(".gcode", receipt.RemoteName);
        }
        finally
        {
            File.Delete(gcode);
        }
    }

    [Fact]
    public async Task DiscoveryCollectsPrinterAnnouncements()
    {
        var port = FreeUdpPort();
        var discovery = new UdpPrinterDiscoveryService(new IPEndPoint(IPAddress.Loopback, port));
        var scan = discovery.ScanAsync(TimeSpan.FromSeconds(2));
        using var sender = new UdpClient();
        // The first message does not parse; the other two differ only in the case of WTID, yet the
        // scan must return one printer, and its id must be the later "abc123".
        foreach (var message in new[] { "garbage", "WTIP:127.0.0.1 WTNAME:Tina2S WTTYPE:TP17 WTID:ABC123", "WTIP:127.0.0.1 WTNAME:Tina2S WTTYPE:TP17 WTID:abc123" })
        {
            // Sends 200 ms apart finish after about 600 ms, well inside the two-second scan.
            await Task.Delay(200);
            await sender.SendAsync(Encoding.UTF8.GetBytes(message), new IPEndPoint(IPAddress.Loopback, port));
        }

        var printer = Assert.Single(await scan);
        Assert.Equal("abc123", printer.Record.DeviceId);
        // The announced type TP17 must resolve to the machine type TINA2S.
        Assert.Equal("TINA2S", printer.ResolvedMachineType);
    }

    private static int FreeTcpPort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task ExternalGCodeIsIdentifiedByHashAndHeaderMachineType()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("external-gcode-").FullName, "part.gcode");
        // The machine type comes from a commented header block, not from the file name.
        await File.WriteAllTextAsync(path, ";BRINELOR_FIRMWARE_METADATA_BEGIN\n;machine_type=TINA2S\nG28\n");

        var prepared = await new ExternalGCodeArtifactService().PrepareAsync(path);

        Assert.Equal("TINA2S", prepared.MachineType);
        // The artifact's hash must be the uppercase hex SHA-256 of the file's exact bytes, the
        // form Convert.ToHexString returns.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), prepared.Artifact.GCodeSha256);
        var text = Path.ChangeExtension(path, ".txt");
        File.Copy(path, text);
        // The same content under a .txt name is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => new ExternalGCodeArtifactService().PrepareAsync(text));
    }

    /// <summary>
    /// SerialNumber is the UUID field of the M115 reply: ABC123 in the first case, null when the
    /// reply has no UUID.
    /// </summary>
    [Theory]
    [InlineData("FIRMWARE_NAME:Marlin MACHINE_TYPE:TINA2S UUID:ABC123 EXTRUDER_COUNT:1", "ABC123")]
    [InlineData("FIRMWARE_NAME:Marlin MACHINE_TYPE:TINA2S", null)]
    public void UsbIdentitySerialNumberIsTheM115Uuid(string reply, string? serial) =>
        Assert.Equal(serial, new UsbPrinterIdentity("TINA2S", "Marlin", null, 0, reply).SerialNumber);
}
