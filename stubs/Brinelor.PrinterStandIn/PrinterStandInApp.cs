// STAND-IN: builds the printer stand-in (see Program.cs), so that tests can start it in-process.
using System.Net;
using System.Text.Json;

namespace Brinelor.PrinterStandIn;

public static class PrinterStandInApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var settings = builder.Configuration;
        var address = IPAddress.Parse(settings["Address"] ?? "127.0.0.1");
        // Protocol=usb: a printer on a USB serial line (UsbSerialLine); it has no network service, so its HTTP port is any free one.
        var usb = string.Equals(settings["Protocol"], "usb", StringComparison.OrdinalIgnoreCase);
        builder.WebHost.UseUrls($"http://{address}:{settings.GetValue("HttpPort", usb ? 0 : 80)}");
        var dataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(settings["DataDirectory"])
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor.PrinterStandIn")
            : settings["DataDirectory"]!);
        var printer = new StandInPrinter(dataDirectory, TimeSpan.FromSeconds(settings.GetValue("PrintSeconds", 300)),
            settings.GetValue("FirmwareBytesPerSecond", 64 * 1024));
        var model = settings["Model"] ?? "TINA2SV14";
        // Protocol=esp: a legacy printer that answers the ESP control protocol on UDP (EspPort) instead of WPCP.
        var esp = string.Equals(settings["Protocol"], "esp", StringComparison.OrdinalIgnoreCase);
        if (esp)
            builder.Services.AddHostedService(_ => new EspControlServer(new IPEndPoint(address, settings.GetValue("EspPort", 5060)), printer));
        if (usb)
            builder.Services.AddHostedService(services => new UsbSerialLine(printer, dataDirectory, settings.GetValue("BaudRate", 115200),
                settings["MachineType"] ?? "TINA2S", settings["Uuid"], settings["UsbPort"], services.GetRequiredService<ILogger<UsbSerialLine>>()));
        else
            builder.Services.AddHostedService(_ => new DiscoveryAnnouncer(
                address,
                IPEndPoint.Parse(settings["AnnounceTo"] ?? "127.255.255.255:5090"),
                TimeSpan.FromSeconds(settings.GetValue("AnnounceSeconds", 2)),
                $"WTIP:{address} WTNAME:{settings["Name"] ?? "StandIn-Printer"} WTTYPE:{settings["MachineType"] ?? "TP34"} WTID:{settings["DeviceId"] ?? "STANDIN0001"} WTPV:{(esp ? 1 : 2)}"));

        var app = builder.Build();
        if (!usb)
            app.Logger.LogInformation("Printer stand-in {Model} at http://{Address}/, files in {Directory}", model, address, dataDirectory);
        // The legacy printer answers on its ESP port only, the USB printer on its serial line; their HTTP port serves nothing.
        if (esp || usb)
            return app;

        // What the printer is and what it answers; the commands are the ones StandInPrinter.Execute carries out.
        app.MapGet("/api/v2/manifest", () => Results.Json(new
        {
            protocol = new { name = "wpcp", major = 2, minor = 1 },
            device = new { model, firmware_family = "standin" },
            auth = new { local_access_mode = "public", private_supported = false },
            commands = StandInPrinter.Commands,
            features = new { files = true, timelapse = true, camera_live = true, heated_bed = true, firmware_update = true },
            firmware = new { wifi = printer.FirmwareVersions["wifi"], core = printer.FirmwareVersions["core"] },
            manifest_revision = 1
        }));
        app.MapGet("/api/v2/state", () => Results.Json(printer.ReadState()));
        app.MapPost("/api/v2/command", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            var requestId = root.TryGetProperty("request_id", out var id) ? id.GetString() : null;
            var command = root.TryGetProperty("command", out var name) ? name.GetString() : null;
            var parameters = root.TryGetProperty("params", out var values) && values.ValueKind == JsonValueKind.Object ? values : default;
            var (status, error) = printer.Execute(command, parameters);
            return error is null
                ? Results.Json(new { request_id = requestId, status })
                : Error(status == "not_found" ? 404 : 409, status.ToUpperInvariant(), error);
        });

        // Files: the card (storage=tf) and the timelapse videos (storage=timelapse), as files in the data folder.
        app.MapPut("/api/v2/file", async (HttpRequest request, string storage, string path) =>
        {
            if (storage != "tf" || printer.Resolve(storage, path) is not { } file)
                return Error(400, "INVALID_PATH", "Only card files under / can be written.");
            if (!printer.CanWriteFiles)
                return Error(409, "BUSY", "The printer is printing.");
            await using (var target = File.Create(file))
                await request.Body.CopyToAsync(target);
            return Results.Json(new { path, size = new FileInfo(file).Length }, statusCode: 201);
        });
        app.MapGet("/api/v2/file", (string storage, string path) =>
            printer.Resolve(storage, path) is { } file && File.Exists(file)
                ? Results.File(file, storage == "timelapse" ? "video/mp4" : "application/octet-stream")
                : Error(404, "NOT_FOUND", "No such file."));
        app.MapGet("/api/v2/files", (string storage, string path, int page, int page_size) =>
        {
            if (path != "/" || printer.StorageRoot(storage) is not { } root || page < 0 || page_size <= 0)
                return Error(400, "INVALID_PATH", "Only the storage root can be listed.");
            var files = new DirectoryInfo(root).GetFiles()
                .OrderBy(file => file.Name, StringComparer.Ordinal).ToArray();
            return Results.Json(new
            {
                entries = files.Skip(page * page_size).Take(page_size).Select(file => new
                {
                    name = file.Name,
                    type = "file",
                    size = file.Length,
                    mtime = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds()
                }),
                has_more = (page + 1) * page_size < files.Length
            });
        });

        // Camera signalling: a session offers a video stream from this address; the printer has no
        // camera picture to send, so no media ever flows.
        var cameraSessions = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset>();
        app.MapPost("/api/v2/camera/session", () =>
        {
            var session = Guid.NewGuid().ToString("N");
            cameraSessions[session] = DateTimeOffset.UtcNow;
            return Results.Json(new
            {
                session_id = session,
                sdp = $"v=0\r\no=- {DateTimeOffset.UtcNow.ToUnixTimeSeconds()} 1 IN IP4 {address}\r\ns=camera\r\nt=0 0\r\n"
                    + $"m=video 9 UDP/TLS/RTP/SAVPF 96\r\nc=IN IP4 {address}\r\na=sendonly\r\na=rtpmap:96 H264/90000\r\n"
                    + $"a=candidate:1 1 udp 2130706431 {address} 9 typ host\r\n",
                keepalive_s = 5
            });
        });
        // Any answer body is accepted here. A real WebRTC peer would read the SDP the app sends
        // back, but this code never reads it. The answer action only refreshes the session's time,
        // as keepalive does, so no connection is ever set up.
        app.MapPost("/api/v2/camera/{action}", async (string action, HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var session = body.RootElement.TryGetProperty("session_id", out var id) ? id.GetString() ?? string.Empty : string.Empty;
            var known = action == "close" ? cameraSessions.TryRemove(session, out _) : cameraSessions.ContainsKey(session);
            if (action is not ("answer" or "keepalive" or "close"))
                return Results.NotFound();
            if (known && action != "close")
                cameraSessions[session] = DateTimeOffset.UtcNow;
            return known ? Results.Json(new { session_id = session }) : Error(404, "NO_SESSION", "No such camera session.");
        });
        return app;
    }

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);
}
