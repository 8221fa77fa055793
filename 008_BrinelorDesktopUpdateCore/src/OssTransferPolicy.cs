using System.Net;

namespace Brinelor.Desktop.Update.Core;

/// <summary>A ticketed download broke off in a way that a new ticket and a resume can mend.</summary>
public sealed class OssTransientException : IOException
{
    public OssTransientException(Exception? innerException = null)
        : base("OSS 下载暂时中断。", innerException)
    {
    }
}

/// <summary>
/// Ticketed (OSS) downloads: network failures, server errors and an expired ticket become
/// <see cref="OssTransientException"/>, so the caller asks for a new ticket and resumes.
/// </summary>
internal static class OssTransferPolicy
{
    public static async Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new OssTransientException(exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new OssTransientException(exception);
        }
    }

    public static Task CheckAsync(HttpResponseMessage response, DateTimeOffset ticketExpiresAt, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var status = (int)response.StatusCode;
        // OSS answers 403 once the signed URL has expired; the server's Date decides that.
        var expired = response.StatusCode == HttpStatusCode.Forbidden
            && (response.Headers.Date ?? DateTimeOffset.UtcNow) >= ticketExpiresAt;
        if (expired || status >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
        {
            throw new OssTransientException();
        }
        return Task.CompletedTask;
    }

    public static async Task<int> ReadAsync(Stream input, byte[] buffer, CancellationToken cancellationToken)
    {
        try
        {
            return await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            throw new OssTransientException(exception);
        }
        catch (HttpRequestException exception)
        {
            throw new OssTransientException(exception);
        }
    }
}
