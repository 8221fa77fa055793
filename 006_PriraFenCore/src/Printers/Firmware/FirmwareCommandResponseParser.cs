// ReSharper disable once CheckNamespace
namespace PriraFen.Core.Printers.Firmware;

using System.Text.Json;

/// <summary>Provides fail-closed parsing for Weedo firmware update responses.</summary>
public static class FirmwareCommandResponseParser
{
    /// <summary>Parses the high-level Weedo update response contract.</summary>
    /// <param name="requestId">Request ID provided by the caller.</param>
    /// <param name="body">Firmware response body.</param>
    /// <returns>The parsed result.</returns>
    public static FirmwareCommandResult ParseStructured(string requestId, string body)
    {
        // Blank or whitespace bodies are rejected before parsing, so a silent printer never counts
        // as having accepted the update.
        if (string.IsNullOrWhiteSpace(body))
            return Rejected(requestId, "empty_update_response", body);

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            // Without a boolean "accepted" or "result" the response is rejected even when the JSON
            // is well formed; the parser fails closed.
            if (!TryReadAccepted(root, out var accepted))
                return Rejected(requestId, "missing_accepted_field", body);

            // A missing or non-string request_id falls back to the caller's ID so the result can
            // still be correlated.
            var responseRequestId = GetString(root, "request_id") ?? requestId;
            var state = GetString(root, "state") ?? string.Empty;
            var error = GetString(root, "error") ?? string.Empty;

            // Accepted results carry an empty error; a rejection with no error text gets
            // "update_rejected" so the error is never blank.
            return new(
                accepted,
                responseRequestId,
                accepted ? FirmwareUpdateState.Accepted : FirmwareUpdateState.Failed,
                accepted
                    ? string.Empty
                    : string.IsNullOrWhiteSpace(error) ? "update_rejected" : error,
                state);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; a valid JSON root that is not an object makes
            // TryGetProperty throw InvalidOperationException, which propagates.
            return Rejected(requestId, "invalid_update_json", body);
        }
    }

    /// <summary>Parses a legacy printer attempt that did not reject the command.</summary>
    /// <param name="requestId">Request ID provided by the caller.</param>
    /// <param name="body">Firmware response body.</param>
    /// <returns>The parsed result.</returns>
    public static FirmwareCommandResult ParseLegacySuccess(string requestId, string body) => new(
        true,
        requestId,
        FirmwareUpdateState.Accepted,
        string.Empty,
        body ?? string.Empty);

    private static bool TryReadAccepted(JsonElement root, out bool accepted)
    {
        // "accepted" is checked before "result", so when both are booleans, "accepted" wins; a
        // non-boolean "accepted" falls through to "result".
        foreach (var propertyName in new[] { "accepted", "result" })
        {
            if (!root.TryGetProperty(propertyName, out var value)) continue;
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) continue;

            accepted = value.GetBoolean();
            return true;
        }

        accepted = false;
        return false;
    }

    private static string? GetString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static FirmwareCommandResult Rejected(string requestId, string error, string? body) =>
        new(false, requestId, FirmwareUpdateState.Failed, error, body ?? string.Empty);
}
