/*
 * Defines the download ticket a provider issues for a component hash and release sequence. It also
 * loads the optional download host configuration from the recovery folder. The ticket's expiry is
 * in server time, and ClockOffset lets callers read a corrected server clock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Update.Core;

public sealed record SoftwareDownloadTicket(
    string Url,
    Dictionary<string, string>? RequiredHeaders,
    DateTimeOffset ExpiresAtUtc,
    long Size,
    string Sha256,
    string VersionId,
    long PolicyRevision)
{
    /// <summary>
    /// Excluded from JSON. ServerNow adds it to local UTC, so an offset of +2 minutes turns local
    /// 12:00 into 12:02.
    /// </summary>
    [JsonIgnore]
    public TimeSpan ClockOffset { get; init; }

    public DateTimeOffset ServerNow() => DateTimeOffset.UtcNow + ClockOffset;
}

public interface ISoftwareDownloadTicketProvider
{
    Task<SoftwareDownloadTicket> RequestDownloadTicketAsync(
        string componentId,
        string sha256,
        string channel,
        long releaseSequence,
        CancellationToken token);

    /// <summary>
    /// This default overload drops the session ID and forwards the call, so an implementation only
    /// has to supply the first method.
    /// </summary>
    Task<SoftwareDownloadTicket> RequestDownloadTicketAsync(
        string componentId,
        string sha256,
        string channel,
        long releaseSequence,
        Guid downloadSessionId,
        CancellationToken token) =>
        RequestDownloadTicketAsync(componentId, sha256, channel, releaseSequence, token);
}

public sealed record OssDownloadConfiguration(
    bool Enabled,
    string Host,
    string Prefix)
{
    public static async Task<OssDownloadConfiguration?> LoadAsync(
        UpdatePaths paths,
        CancellationToken token)
    {
        string path = Path.Combine(paths.Recovery, "oss-download.json");
        // A missing file means there is no configuration, and null is returned instead of an
        // error.
        if (!File.Exists(path))
        {
            return null;
        }
        if (new FileInfo(path).Length > 4096)
        {
            throw new InvalidDataException("OSS 下载配置过大。");
        }
        OssDownloadConfiguration configuration = JsonSerializer.Deserialize<OssDownloadConfiguration>(
            await File.ReadAllBytesAsync(path, token),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("OSS 下载配置无效。");
        // Host and prefix are checked only when the configuration is enabled; a disabled
        // configuration is returned even if they do not match the allowed pattern.
        if (configuration.Enabled &&
            (!Regex.IsMatch(configuration.Host, @"\A[a-z0-9-]+\.oss-[a-z0-9-]+\.aliyuncs\.com\z") ||
             configuration.Prefix != "desktop/v1/"))
        {
            throw new InvalidDataException("OSS 下载白名单无效。");
        }
        return configuration;
    }
}
