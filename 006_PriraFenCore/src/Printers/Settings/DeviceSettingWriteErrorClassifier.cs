namespace PriraFen.Core.Printers.Settings;

/// <summary>
/// Converts technical print-settings transport failures into stable safe error codes.
/// </summary>
public static class DeviceSettingWriteErrorClassifier
{
    /// <summary>
    /// Classifies an HTTP/protocol outcome without exposing credentials, paths, or object identifiers.
    /// </summary>
    /// <param name="statusCode">The HTTP status of the printer request, or 0 before an HTTP response exists.</param>
    /// <param name="transportError">An already normalized transport family, when the request failed before HTTP completion.</param>
    public static string? Classify(int statusCode, string? transportError)
    {
        // Any 2xx status counts as success and yields no error code, even when a transport error
        // string was also supplied.
        if (statusCode is >= 200 and < 300)
        {
            return null;
        }

        // Preserve the specific reason explicitly supplied by the transport/authentication layer.
        if (!string.IsNullOrWhiteSpace(transportError))
        {
            return transportError;
        }

        // Zero or negative means no HTTP response arrived; otherwise the status is embedded, so
        // 404 becomes "http_404".
        return statusCode <= 0
            ? "request_rejected"
            : "http_" + statusCode;
    }
}
