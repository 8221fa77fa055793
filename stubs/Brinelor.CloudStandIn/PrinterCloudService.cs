// STAND-IN: not the product's printer cloud (an IoT service of the ThingsBoard kind). It answers the
// calls the desktop app's ThingsBoardPrinterAccessService makes to list the signed-in account's
// printers (base address <https root>/iot-service/, set by BRINELOR_DESKTOP_GLOBAL_IOT_BASE_URL):
//   GET api/auth/user  -> {id: {id, entityType: "USER"}, customerId: {id, entityType: "CUSTOMER"},
//        tenantId: {id, entityType: "TENANT"}, email}; the customer is the signed-in user
//   GET api/customer/{customerId}/devicesWithMore?limit=&idOffset=  (the caller's own customer only)
//        -> {data: [{id: {id, entityType: "DEVICE"}, name, label, type, active, lastActivityTime}],
//            hasNext, nextPageLink: {idOffset}}, limit printers a page, the next page after idOffset
//   GET plugins/telemetry/DEVICE/{id}/values/timeseries?keys=&limit=&startTs=&endTs=  (the
//        account's own printers only) -> {<key>: [{ts, value}]}, newest first: a printer's logs
//        (keys BootEvent, PrintingRecord, ErrorRecord), read when a LAN printer that is one of the
//        account's is connected
// The printers are read on each call from <DataDirectory>/iot/users/<userId>/devices.json:
// [{id, name, label, type, active, lastActivityTime, timeseries}], one per printer bound to the
// account: id its cloud device id, name its serial number (the app lists a printer by it, and a LAN
// printer whose device id is that serial is the same printer), label its display name, type its
// machine type, active whether it is online, lastActivityTime when it was last seen (Unix
// milliseconds), timeseries its logs ({<key>: [{ts, value}]}, value the record's text). A caller
// is signed in when it sends an access token of the stand-in's sign-in service (DoorService).
using System.Text.Json;

namespace Brinelor.CloudStandIn;

public sealed class PrinterCloudService(string dataDirectory, DoorService door)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root = Path.Combine(dataDirectory, "iot", "users");

    public void Map(IEndpointRouteBuilder app)
    {
        var iot = app.MapGroup("/iot-service/api");
        iot.MapGet("/auth/user", (HttpRequest request) => door.UserIdOf(request) is not { } userId
            ? Unauthorized()
            : Results.Json(new
            {
                id = new { id = userId, entityType = "USER" },
                customerId = new { id = userId, entityType = "CUSTOMER" },
                tenantId = new { id = "stand-in", entityType = "TENANT" },
                email = userId
            }));
        iot.MapGet("/customer/{customerId}/devicesWithMore", (HttpRequest request, string customerId, int limit, string? idOffset) =>
        {
            if (door.UserIdOf(request) is not { } userId)
                return Unauthorized();
            if (customerId != userId || customerId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || customerId.Contains(".."))
                return Results.Json(new { message = "You don't have permission to perform this operation!" }, statusCode: 403);
            var devices = Devices(customerId);
            var start = string.IsNullOrEmpty(idOffset) ? 0 : Array.FindIndex(devices, device => device.Id == idOffset) + 1;
            var page = devices.Skip(start).Take(Math.Max(limit, 1)).ToArray();
            var hasNext = start + page.Length < devices.Length;
            return Results.Json(new
            {
                data = page.Select(device => new
                {
                    id = new { id = device.Id, entityType = "DEVICE" },
                    name = device.Name,
                    label = device.Label,
                    type = device.Type,
                    active = device.Active,
                    lastActivityTime = device.LastActivityTime
                }),
                hasNext,
                nextPageLink = hasNext ? new { idOffset = page[^1].Id } : null
            });
        });
        iot.MapGet("/plugins/telemetry/DEVICE/{deviceId}/values/timeseries", (HttpRequest request, string deviceId, string keys, int limit, long startTs, long endTs) =>
        {
            if (door.UserIdOf(request) is not { } userId)
                return Unauthorized();
            if (userId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Devices(userId).FirstOrDefault(device => device.Id == deviceId) is not { } printer)
                return Results.Json(new { message = $"Device with id [{deviceId}] is not found" }, statusCode: 404);
            return Results.Json(keys.Split(',', StringSplitOptions.RemoveEmptyEntries).Distinct().ToDictionary(key => key, key =>
                (printer.Timeseries?.GetValueOrDefault(key) ?? []).Where(point => point.Ts >= startTs && point.Ts <= endTs)
                    .OrderByDescending(point => point.Ts).Take(limit).Select(point => new { ts = point.Ts, value = point.Value })));
        });
    }

    private DeviceFile[] Devices(string userId)
    {
        var file = Path.Combine(_root, userId, "devices.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<DeviceFile[]>(File.ReadAllText(file), Json) ?? [] : [];
    }

    private static IResult Unauthorized() =>
        Results.Json(new { message = "Authentication failed", errorCode = 10 }, statusCode: 401);

    private sealed record DeviceFile(string Id, string Name, string? Label, string? Type, bool Active, long? LastActivityTime,
        Dictionary<string, SeriesPoint[]>? Timeseries);

    private sealed record SeriesPoint(long Ts, string Value);
}
