/*
 * Reads Countly connection settings from environment variables and accepts them only when they
 * pass basic format checks. A null result turns telemetry off.
 */
using System;
using System.Linq;

namespace Brinelor.Desktop.App.Services;

internal sealed record SlicingTelemetryOptions(string ServerUrl, string AppKey, bool EnableSdkLogging)
{
    public static SlicingTelemetryOptions? FromEnvironment()
    {
        return TryCreate(
            Environment.GetEnvironmentVariable("BRINELOR_COUNTLY_SERVER_URL"),
            Environment.GetEnvironmentVariable("BRINELOR_COUNTLY_APP_KEY"),
            string.Equals(Environment.GetEnvironmentVariable("BRINELOR_COUNTLY_SDK_LOGGING"), "1", StringComparison.Ordinal));
    }

    public static SlicingTelemetryOptions? TryCreate(string? serverUrl, string? appKey, bool enableSdkLogging = false)
    {
        // Requires an absolute HTTPS URL and a key of 32 to 128 hex digits.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(appKey)
            || appKey.Length is < 32 or > 128
            || !appKey.All(Uri.IsHexDigit))
        {
            return null;
        }

        return new SlicingTelemetryOptions(uri.AbsoluteUri, appKey, enableSdkLogging);
    }
}
