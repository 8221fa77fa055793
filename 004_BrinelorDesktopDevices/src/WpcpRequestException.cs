using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Raised when the LAN gateway returns a non-success response. Unlike the
/// base exception it retains the WPC-P error code, field, and detail so
/// callers can distinguish compatibility mismatches from transport failures.
/// </summary>
public sealed class WpcpRequestException(
    string message,
    HttpStatusCode statusCode,
    string? errorCode,
    string? errorField,
    string? errorDetail)
    : HttpRequestException(message, null, statusCode)
{
    /// <summary>
    /// Each of these three may be null when the gateway's error body carries no such value; the
    /// exception is still raised with the status code.
    /// </summary>
    public string? ErrorCode { get; } = errorCode;
    public string? ErrorField { get; } = errorField;
    public string? ErrorDetail { get; } = errorDetail;
}
