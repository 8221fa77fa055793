/*
 * Downloads a cover image as a byte array and returns null instead of throwing. It does this for
 * an unapproved URL, a failed or non-image response, an oversized or empty body, a transport or IO
 * error, and a timeout.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Brinelor.Desktop.Content;

public sealed class AcademyCoverService(HttpClient client)
{
    public const int MaximumBytes = 8 * 1024 * 1024;

    public async Task<byte[]?> LoadAsync(string? url, CancellationToken cancellationToken = default)
    {
        if (!DesktopAcademyService.TryGetApprovedUri(url, out var uri))
        {
            return null;
        }

        try
        {
            // Reading only the headers first lets the status, size and type checks reject a
            // response before its body is pulled.
            using var response = await client
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentLength is > MaximumBytes
                || response.Content.Headers.ContentType?.MediaType?
                    .StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            {
                return null;
            }

            using var source = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            using var destination = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The running total is checked because Content-Length may be missing or too small.
                // A body of exactly 8,388,608 bytes is kept, but one byte more returns null.
                if (destination.Length + bytesRead > MaximumBytes)
                {
                    return null;
                }

                destination.Write(buffer, 0, bytesRead);
            }

            return destination.Length == 0 ? null : destination.ToArray();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only cancellation the caller did not request, such as an HttpClient timeout, becomes
            // null; the caller's own cancellation propagates.
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
