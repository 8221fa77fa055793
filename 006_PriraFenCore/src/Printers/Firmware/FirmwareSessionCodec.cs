/*
 * Converts a firmware update request to a versioned JSON session string and back. Serialize copies
 * the request into the private SessionData record with the current schema version. Deserialize
 * returns null instead of throwing for blank text, malformed JSON, a different schema version, or
 * a blank request or device ID. Two constructor arguments are not stored, so a restored request
 * gets empty strings for them.
 */
using System.Text.Json;

namespace PriraFen.Core.Printers.Firmware;

public static class FirmwareSessionCodec
{
    /// <summary>
    /// Written into every session and checked on read, so a session saved under any other schema
    /// number restores as null.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read;
    /// enums are stored as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static string Serialize(FirmwareUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        SessionData data = new(
            CurrentSchemaVersion,
            request.RequestId,
            request.DeviceId,
            request.ReleaseId,
            request.Family,
            request.Channel,
            request.UpdateProtocol,
            request.Transport,
            request.TriggerMode,
            request.TargetVersion,
            request.TargetHardware,
            request.SubmittedAtUtc,
            request.BaselineFirmwareUpdatedAt,
            request.BaselineDownloadUpdatedAt);
        return JsonSerializer.Serialize(data, Options);
    }

    public static FirmwareUpdateRequest? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            SessionData? dto = JsonSerializer.Deserialize<SessionData>(json, Options);
            // The JSON literal null yields a null dto, and a RequestId or DeviceId missing from
            // the JSON is left null; the blank checks reject both cases.
            if (dto is null || dto.SchemaVersion != CurrentSchemaVersion ||
                string.IsNullOrWhiteSpace(dto.RequestId) || string.IsNullOrWhiteSpace(dto.DeviceId))
            {
                return null;
            }

            return new FirmwareUpdateRequest(
                dto.RequestId,
                dto.DeviceId,
                dto.ReleaseId,
                dto.Family,
                dto.Channel,
                dto.UpdateProtocol,
                dto.Transport,
                dto.TriggerMode,
                string.Empty,
                dto.TargetVersion,
                dto.TargetHardware,
                string.Empty,
                dto.SubmittedAtUtc,
                dto.BaselineFirmwareUpdatedAt,
                dto.BaselineDownloadUpdatedAt);
        }
        catch (JsonException)
        {
            // Only JSON parse or conversion errors become null; any other exception propagates to
            // the caller.
            return null;
        }
    }

    private sealed record SessionData(
        int SchemaVersion,
        string RequestId,
        string DeviceId,
        string ReleaseId,
        FirmwareFamily Family,
        FirmwareChannel Channel,
        int UpdateProtocol,
        FirmwareUpdateTransport Transport,
        FirmwareTriggerMode TriggerMode,
        string TargetVersion,
        string TargetHardware,
        DateTimeOffset SubmittedAtUtc,
        long BaselineFirmwareUpdatedAt,
        long BaselineDownloadUpdatedAt);
}
